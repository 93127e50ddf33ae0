/*
 * A colour of four floats, stored in the order red, green, blue, alpha.
 */
namespace Lorsara.Frontend4.VecMath
{
    public struct Color4
    {
        public float Red, Green, Blue, Alpha;

        public Color4(float red, float green, float blue, float alpha)
        {
            Red = red;
            Green = green;
            Blue = blue;
            Alpha = alpha;
        }
    }
}
