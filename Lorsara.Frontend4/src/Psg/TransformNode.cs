/*
 * Composes a parent and a local matrix parameter into one cached product. The product is
 * recomputed only when the time changes and either input reports a change. Validate clears this
 * node and both inputs.
 */
using System;
using Lorsara.Frontend4.VecMath;

namespace Lorsara.Frontend4.Psg
{
	public class TransformNode : Param<Matrix4>
	{
		public Param<Matrix4> Parent;
		public Param<Matrix4> Local;
		public Matrix4 CachedValue;
		public double Time;
		public bool Dirty;

		public TransformNode(Param<Matrix4> parent, Param<Matrix4> local)
		{
			Parent = parent;
			Local = local;
			// Computed here so Value is valid before any Update.
			CachedValue = Parent.Value * Local.Value;
			Time = 0.0;
			Dirty = false;
		}

		public override Matrix4 Value
		{
			get { return CachedValue; }
		}

		public override bool IsAnimated
		{
			get { return Parent.IsAnimated || Local.IsAnimated; }
		}

		public override bool Update(double time)
		{
			// Time starts at 0.0, so a first Update at time 0 skips the inputs and returns false.
			if(Time != time)
			{
				Time = time;
				// Both inputs are updated into locals first, so the short-circuiting || cannot
				// skip Local.Update.
				bool parentDirty = Parent.Update(time);
				bool localDirty = Local.Update(time);
				if(parentDirty || localDirty)
				{
					CachedValue = Parent.Value * Local.Value;
					Dirty = true;
				}
			}
			return Dirty;
		}

		public override void Validate()
		{
			Parent.Validate();
			Local.Validate();
			Dirty = false;
		}

		public override double StartTime
		{
			get { return Math.Min(Parent.StartTime, Local.StartTime); }
		}

		public override double EndTime
		{
			get { return Math.Max(Parent.EndTime, Local.EndTime); }
		}
	}
}
