/*
 * Lists four angle units: full turns, degrees, radians and gradians.
 */
namespace Lorsara.Frontend4.VecMath
{
    public enum AngleType
    {
        Revolution,
        Degree,
        Radian,
        Gradian
    }
}
