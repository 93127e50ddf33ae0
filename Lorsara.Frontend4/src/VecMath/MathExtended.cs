/*
 * Converts degrees to radians, as the camera's field of view needs.
 */
namespace Lorsara.Frontend4.VecMath
{
    public static class MathExtended
    {
        public static float DegreesToRadians(float degrees)
        {
            return degrees * (float)System.Math.PI / 180.0f;
        }
    }
}
