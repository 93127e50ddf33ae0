/*
 * A four-component float vector with component-wise addition and subtraction, and scaling by a
 * float from either side. DrawCall's Vector4 Set overload sends X, Y, Z and W in that order, and
 * Quaternion has a constructor that copies the same four fields.
 */
namespace Lorsara.Frontend4.VecMath
{
    public struct Vector4
    {
        public float X, Y, Z, W;

        public Vector4(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public static Vector4 operator +(Vector4 a, Vector4 b) { return new Vector4(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W); }
        public static Vector4 operator -(Vector4 a, Vector4 b) { return new Vector4(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.W - b.W); }
        public static Vector4 operator *(Vector4 a, float f) { return new Vector4(a.X * f, a.Y * f, a.Z * f, a.W * f); }
        public static Vector4 operator *(float f, Vector4 a) { return a * f; }
    }
}
