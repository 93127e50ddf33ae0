/*
 * Caches one spline sample for each time. Update resamples only when the time differs from the
 * last one, and the value stays marked dirty until Validate clears it. Each typed subclass
 * supplies its spline through the abstract Spline property, backed by its Data field.
 */
using Lorsara.Frontend4.VecMath;

namespace Lorsara.Frontend4.Psg
{
	public abstract class SplineParam<T> : Param<T>
	{
		public abstract Spline<double, T> Spline { get; }
		public T CachedValue;
		public double Time;
		public bool Dirty;

		/// <summary>
		/// Reads the argument rather than the Spline property, because a subclass assigns Data only
		/// after this base constructor returns.
		/// </summary>
		public SplineParam(Spline<double, T> spline)
		{
			// Starting at the spline's start time means an Update at exactly that time neither
			// resamples nor reports a change.
			CachedValue = spline.First;
			Time = spline.Start;
			Dirty = false;
		}

		public override T Value
		{
			get { return CachedValue; }
		}

		public override bool IsAnimated
		{
			get { return true; }
		}

		public override bool Update(double time)
		{
			if(Time != time)
			{
				Time = time;
				Dirty = true;
				// The sample is written straight into CachedValue, which Value returns.
				Spline.Sample(time, out CachedValue);
			}
			// Dirty stays true across repeated calls until Validate runs, so every caller in
			// between sees the change.
			return Dirty;
		}

		public override void Validate()
		{
			Dirty = false;
		}

		public override double StartTime
		{
			get { return Spline.Start; }
		}

		public override double EndTime
		{
			get { return Spline.End; }
		}
	}

	public class LinearSplineParamFloat : SplineParam<float>
	{
		public LinearSplineFloat Data;

		public override Spline<double, float> Spline
		{
			get { return Data; }
		}

		public LinearSplineParamFloat(LinearSplineFloat spline)
			:base(spline)
		{
			Data = spline;
		}
	}

	public class LinearSplineParamVector2 : SplineParam<Vector2>
	{
		public LinearSplineVector2 Data;

		public override Spline<double, Vector2> Spline
		{
			get { return Data; }
		}

		public LinearSplineParamVector2(LinearSplineVector2 spline)
			:base(spline)
		{
			Data = spline;
		}
	}

	public class LinearSplineParamVector3 : SplineParam<Vector3>
	{
		public LinearSplineVector3 Data;

		public override Spline<double, Vector3> Spline
		{
			get { return Data; }
		}

		public LinearSplineParamVector3(LinearSplineVector3 spline)
			:base(spline)
		{
			Data = spline;
		}
	}

	public class LinearSplineParamVector4 : SplineParam<Vector4>
	{
		public LinearSplineVector4 Data;

		public override Spline<double, Vector4> Spline
		{
			get { return Data; }
		}

		public LinearSplineParamVector4(LinearSplineVector4 spline)
			:base(spline)
		{
			Data = spline;
		}
	}

	public class LinearSplineParamMatrix4 : SplineParam<Matrix4>
	{
		public LinearSplineMatrix4 Data;

		public override Spline<double, Matrix4> Spline
		{
			get { return Data; }
		}

		public LinearSplineParamMatrix4(LinearSplineMatrix4 spline)
			:base(spline)
		{
			Data = spline;
		}
	}
}
