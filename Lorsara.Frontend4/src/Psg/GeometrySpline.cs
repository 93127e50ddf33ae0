/*
 * Spline data types evaluated over a float parameter to 3D points: a Bezier curve keeps only its
 * control points, while a NURBS curve adds per-point weights, a knot vector and its degree.
 */
namespace Lorsara.Frontend4.Psg
{
	using System;
	using Lorsara.Frontend4.VecMath;
	
	public abstract class GeometrySpline : Spline<float,Vector3>
	{
		public override float Start
		{
			get { throw new Exception ("Not implemented"); }
		}
		
		public override float End
		{
			get { throw new Exception ("Not implemented"); }
		}
		
		public override void Sample (float t, out Vector3 v)
		{
			throw new Exception ("Not implemented");
		}
	}
	
	public class BezierSpline : GeometrySpline
	{
		public Vector3[] ControlPoints;
	}
	
	public class NurbsSpline : GeometrySpline
	{
		public Vector3[] ControlPoints;
		public float[] Weights;
		public float[] Knots;
		public int Degree;
	}
}
