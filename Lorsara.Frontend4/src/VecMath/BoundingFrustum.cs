/*
 * Result kinds for geometry tests: how one volume contains another, and which side of a plane
 * something lies on.
 */
namespace Lorsara.Frontend4.VecMath
{
    public enum ContainmentType 
    {
        Disjoint,
        Contains,
        Intersects
    }

    public enum PlaneIntersectionType
    {
        Back,
        Front,
        Intersecting
    }
}
