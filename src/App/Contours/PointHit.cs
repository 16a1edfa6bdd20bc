/*
 * Holds one point and an integer index as mutable fields.
 */
namespace App.Contours
{
    internal sealed class PointHit
    {
        public Rhino.Geometry.Point3d Point;
        public int Index;
    }
}
