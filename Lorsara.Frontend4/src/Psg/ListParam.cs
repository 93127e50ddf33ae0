/*
 * Holds a list of values where chosen indices are driven by their own parameters. Update samples
 * each driver at the given time, copies any changed value into its slot, and reports true if at
 * least one slot changed. Validate clears every driver.
 */
using System;
using System.Collections.Generic;
using Lorsara.Frontend4.VecMath;


namespace Lorsara.Frontend4.Psg
{
	public class ListParam<T> : Param<List<T>>
	{
		public List<T> Values = new List<T>();
		/// <summary>
		/// Keys are indices into Values. A key outside the list makes Update throw when that driver
		/// reports a change.
		/// </summary>
		public Dictionary<int, Param<T>> AnimatedValues = new Dictionary<int, Param<T>>();
		public override bool IsList { get { return true; } }

		public override List<T> Value { get { return Values; } }

		public override bool IsAnimated { get { return AnimatedValues.Count > 0; } }

		public override bool Update(double time)
		{
			bool any = false;
			foreach(KeyValuePair<int, Param<T>> animatedValue in AnimatedValues)
			{
				if(animatedValue.Value.Update(time))
				{
					Values[animatedValue.Key] = animatedValue.Value.Value;
					any = true;
				}
			}
			return any;
		}

		public override void Validate()
		{
			foreach(KeyValuePair<int, Param<T>> animatedValue in AnimatedValues)
			{
				animatedValue.Value.Validate();
			}
		}

		public override double StartTime
		{
			get
			{
				// With no animated entries, StartTime returns double.MaxValue and EndTime returns
				// double.MinValue, so the start falls after the end.
				double min = double.MaxValue;
				foreach(KeyValuePair<int, Param<T>> animatedValue in AnimatedValues)
				{
					min = Math.Min(animatedValue.Value.StartTime, min);
				}
				return min;
			}
		}

		public override double EndTime
		{
			get
			{
				double max = double.MinValue;
				foreach(KeyValuePair<int, Param<T>> animatedValue in AnimatedValues)
				{
					max = Math.Max(animatedValue.Value.EndTime, max);
				}
				return max;			
			}
		}
	}
}
