/*
 * Exposes a scaling matrix built from a vector parameter, and forwards updates, validation and the
 * time range to that vector.
 */
using Lorsara.Frontend4.VecMath;

namespace Lorsara.Frontend4.Psg
{
	public class Scale : Param<Matrix4>
	{
		public Param<Vector3> Factor;

		public Scale(Param<Vector3> factor)
		{
			Factor = factor;
		}

		public override Matrix4 Value
		{
			// The matrix is rebuilt on every read instead of being cached.
			get { return Matrix4.Scaling(Factor.Value); }
		}

		public override bool IsAnimated
		{
			get { return Factor.IsAnimated; }
		}

		public override bool Update(double time)
		{
			return Factor.Update(time);
		}

		public override void Validate()
		{
			Factor.Validate();
		}

		public override double StartTime
		{
			get { return Factor.StartTime; }
		}

		public override double EndTime
		{
			get { return Factor.EndTime; }
		}
	}
}
