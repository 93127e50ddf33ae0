using System;
using Lorsara.Frontend4.VecMath;

namespace Lorsara.Frontend4.Utils
{
	/// <summary>
	/// A perspective camera with Direct3D's left-handed view and projection. FOV is the vertical
	/// field of view in degrees; Aspect is width over height.
	/// </summary>
	public class Camera
	{
		public Vector3 Position = new Vector3(0, 0, 0);
		public Vector3 Target = new Vector3(1, 0, 0);
		public Vector3 Up = new Vector3(0, 0, 1);
		public float FOV = 60;
		public float ZNear = 1;
		public float ZFar = 1000;
		public float Aspect = 16.0f / 9.0f;

		Vector3 Forward { get { return Vector3.Normalize(Target - Position); } }
		Vector3 Right { get { return Vector3.Normalize(Vector3.Cross(Up, Forward)); } }
		Vector3 TrueUp { get { return Vector3.Cross(Forward, Right); } }

		public Matrix4 View
		{
			get
			{
				Vector3 x = Right, y = TrueUp, z = Forward;
				return new Matrix4
				{
					M11 = x.X, M12 = y.X, M13 = z.X,
					M21 = x.Y, M22 = y.Y, M23 = z.Y,
					M31 = x.Z, M32 = y.Z, M33 = z.Z,
					M41 = -Vector3.Dot(x, Position), M42 = -Vector3.Dot(y, Position), M43 = -Vector3.Dot(z, Position), M44 = 1
				};
			}
		}

		public Matrix4 Projection
		{
			get
			{
				float yScale = 1.0f / (float)Math.Tan(MathExtended.DegreesToRadians(FOV) * 0.5f);
				return new Matrix4
				{
					M11 = yScale / Aspect,
					M22 = yScale,
					M33 = ZFar / (ZFar - ZNear),
					M34 = 1,
					M43 = -ZNear * ZFar / (ZFar - ZNear)
				};
			}
		}

		public Matrix4 ViewProjection { get { return View * Projection; } }

		/// <summary>
		/// A corner of the far plane in world space; x and y are -1 or 1.
		/// </summary>
		Vector3 FarCorner(float x, float y)
		{
			float halfHeight = ZFar * (float)Math.Tan(MathExtended.DegreesToRadians(FOV) * 0.5f);
			return Position + Forward * ZFar + Right * (x * halfHeight * Aspect) + TrueUp * (y * halfHeight);
		}

		public Vector3 BottomLeftFrustum { get { return FarCorner(-1, -1); } }
		public Vector3 BottomRightFrustum { get { return FarCorner(1, -1); } }
		public Vector3 TopLeftFrustum { get { return FarCorner(-1, 1); } }
	}
}
