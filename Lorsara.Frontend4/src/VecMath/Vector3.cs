using System;

namespace Lorsara.Frontend4.VecMath
{
    public struct Vector3
    {
        public float X, Y, Z;

        public static readonly Vector3 Zero = new Vector3(0, 0, 0);

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float LengthSquared() { return X * X + Y * Y + Z * Z; }
        public float Length() { return (float)Math.Sqrt(LengthSquared()); }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.X * f, a.Y * f, a.Z * f); }
        public static Vector3 operator *(float f, Vector3 a) { return a * f; }
        public static bool operator ==(Vector3 a, Vector3 b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }

        public override bool Equals(object obj) { return obj is Vector3 && this == (Vector3)obj; }
        public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode() * 397 ^ Z.GetHashCode() * 7919; }
        public override string ToString() { return "(" + X.ToString("0.###") + ", " + Y.ToString("0.###") + ", " + Z.ToString("0.###") + ")"; }

        public static float Dot(Vector3 a, Vector3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        /// <summary>
        /// A zero vector has no direction and comes back as zero.
        /// </summary>
        public static Vector3 Normalize(Vector3 v)
        {
            float length = v.Length();
            return length > 0 ? v * (1.0f / length) : v;
        }

        public static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)); }
        public static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)); }

        public static void Lerp(ref Vector3 a, ref Vector3 b, float t, out Vector3 result)
        {
            result = a + (b - a) * t;
        }

        /// <summary>
        /// The curve runs from p1 at t = 0 to p2 at t = 1, with tangents (p2 - p0) / 2 and (p3 - p1) / 2.
        /// </summary>
        public static void CatmullRom(ref Vector3 p0, ref Vector3 p1, ref Vector3 p2, ref Vector3 p3, float t, out Vector3 result)
        {
            float t2 = t * t, t3 = t2 * t;
            result = 0.5f * (2.0f * p1 + (p2 - p0) * t + (2.0f * p0 - 5.0f * p1 + 4.0f * p2 - p3) * t2 + (3.0f * p1 - p0 - 3.0f * p2 + p3) * t3);
        }

        /// <summary>
        /// a + u (b - a) + v (c - a): u weighs b and v weighs c.
        /// </summary>
        public static Vector3 Barycentric(Vector3 a, Vector3 b, Vector3 c, float u, float v)
        {
            return a + (b - a) * u + (c - a) * v;
        }

        /// <summary>
        /// Rotates v by the unit quaternion q (q v q*).
        /// </summary>
        public static Vector3 Transform(Vector3 v, Quaternion q)
        {
            var u = new Vector3(q.X, q.Y, q.Z);
            var t = 2.0f * Cross(u, v);
            return v + q.W * t + Cross(u, t);
        }

        /// <summary>
        /// The row vector (x, y, z, 1) times m, divided by its w.
        /// </summary>
        public static void TransformCoordinate(ref Vector3 v, ref Matrix4 m, out Vector3 result)
        {
            float x = v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + m.M41;
            float y = v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + m.M42;
            float z = v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + m.M43;
            float w = v.X * m.M14 + v.Y * m.M24 + v.Z * m.M34 + m.M44;
            result = new Vector3(x / w, y / w, z / w);
        }

        public static Vector3 TransformCoordinate(Vector3 v, Matrix4 m)
        {
            Vector3 result;
            TransformCoordinate(ref v, ref m, out result);
            return result;
        }

        /// <summary>
        /// The row vector (x, y, z, 0) times m: a direction, unmoved by the translation.
        /// </summary>
        public static void TransformNormal(ref Vector3 v, ref Matrix4 m, out Vector3 result)
        {
            float x = v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31;
            float y = v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32;
            float z = v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33;
            result = new Vector3(x, y, z);
        }
    }
}
