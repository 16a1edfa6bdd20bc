/*
 * Groups sampled curves, point hits, line segments, a bounding box and tolerance.
 */
namespace App.Contours
{
    internal sealed class SectionSet
    {
        public CurveSamples[] Curves;
        public PointHit[] Hits;
        public Rhino.Geometry.Line[] Segments;
        public Rhino.Geometry.BoundingBox Bounds;
        public double Tolerance;
    }
}
