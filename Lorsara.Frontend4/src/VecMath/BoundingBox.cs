/*
 * An axis-aligned box given by its minimum and maximum corners, used by the ray's slab test.
 */
namespace Lorsara.Frontend4.VecMath
{
    public struct BoundingBox
    {
        public Vector3 Minimum, Maximum;

        public BoundingBox(Vector3 minimum, Vector3 maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }
    }
}
