/*
 * A two-component float vector with component-wise addition and subtraction, and scaling by a
 * float from either side. DrawCall's Vector2 Set overload sends its X and Y as two floats.
 */
namespace Lorsara.Frontend4.VecMath
{
    public struct Vector2
    {
        public float X, Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.X + b.X, a.Y + b.Y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.X - b.X, a.Y - b.Y); }
        public static Vector2 operator *(Vector2 a, float f) { return new Vector2(a.X * f, a.Y * f); }
        public static Vector2 operator *(float f, Vector2 a) { return a * f; }
    }
}
