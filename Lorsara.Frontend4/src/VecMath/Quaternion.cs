using System;

namespace Lorsara.Frontend4.VecMath
{
    /// <summary>
    /// A rotation; q1 * q2 is q1 followed by q2, as the matrices compose.
    /// </summary>
    public struct Quaternion
    {
        public float X, Y, Z, W;

        public static readonly Quaternion Identity = new Quaternion(0, 0, 0, 1);

        public Quaternion(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public Quaternion(Vector4 v) : this(v.X, v.Y, v.Z, v.W) { }

        /// <summary>
        /// angle in radians about the axis, which need not be of unit length.
        /// </summary>
        public static Quaternion RotationAxis(Vector3 axis, float angle)
        {
            var a = Vector3.Normalize(axis) * (float)Math.Sin(angle * 0.5f);
            return new Quaternion(a.X, a.Y, a.Z, (float)Math.Cos(angle * 0.5f));
        }

        /// <summary>
        /// The Hamilton product b a: a's rotation first, then b's.
        /// </summary>
        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                b.W * a.X + b.X * a.W + b.Y * a.Z - b.Z * a.Y,
                b.W * a.Y - b.X * a.Z + b.Y * a.W + b.Z * a.X,
                b.W * a.Z + b.X * a.Y - b.Y * a.X + b.Z * a.W,
                b.W * a.W - b.X * a.X - b.Y * a.Y - b.Z * a.Z);
        }

        /// <summary>
        /// The unit rotation axis; the identity has none and gives +X.
        /// </summary>
        public Vector3 Axis
        {
            get
            {
                var v = new Vector3(X, Y, Z);
                float l = v.Length();
                return l > 0 ? v * (1.0f / l) : new Vector3(1, 0, 0);
            }
        }

        /// <summary>
        /// The rotation angle in radians, 0 to 2 pi.
        /// </summary>
        public float Angle
        {
            get { return 2.0f * (float)Math.Acos(Math.Max(-1.0f, Math.Min(1.0f, W))); }
        }

        /// <summary>
        /// Takes the shorter way round, falling back to a normalised lerp for nearly equal rotations.
        /// </summary>
        public static void Slerp(ref Quaternion a, ref Quaternion b, float t, out Quaternion result)
        {
            float cos = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
            float sign = cos < 0 ? -1.0f : 1.0f;
            cos *= sign;
            float wa = 1.0f - t, wb = t;
            if (cos < 0.9999f)
            {
                float angle = (float)Math.Acos(cos);
                float sin = (float)Math.Sin(angle);
                wa = (float)Math.Sin(wa * angle) / sin;
                wb = (float)Math.Sin(wb * angle) / sin;
            }
            wb *= sign;
            var q = new Quaternion(wa * a.X + wb * b.X, wa * a.Y + wb * b.Y, wa * a.Z + wb * b.Z, wa * a.W + wb * b.W);
            float l = (float)Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
            result = new Quaternion(q.X / l, q.Y / l, q.Z / l, q.W / l);
        }
    }
}
