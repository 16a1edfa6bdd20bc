/*
 * Divides a plan boundary into regions, one per exclusion polygon plus the leftover ground, using
 * Clipper2 Boolean operations. Exclusions are handled in list order: each takes the part of the
 * boundary it covers minus whatever earlier exclusions have already claimed, so the first one wins
 * where they overlap. Ground is the boundary minus the union of everything claimed. Input points
 * are snapped and de-duplicated before clipping.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace App.Contours
{
    /// <summary>
    /// Splits a plan boundary into the parts covered by each exclusion
    /// polygon (earlier polygons take precedence over later ones) and the
    /// remaining ground.
    /// </summary>
    public static class RegionClipper
    {
        /// <summary>
        /// Input coordinates are rounded to multiples of this value before clipping.
        /// </summary>
        private const double SnapGrid = 1e-6;

        public static ClipResult ComputeRegions(IReadOnlyList<ExclusionRegion> exclusions, IReadOnlyList<(double X, double Y)> boundary, Guid groundId)
        {
            var result = new ClipResult();
            // A degenerate boundary gives a result with no regions at all, not even ground.
            if (boundary == null || boundary.Count < 3)
                return result;

            PathD domain = ToPath(boundary);
            PathsD subjects = new PathsD { domain };
            PathsD claimed = new PathsD();

            if (exclusions != null)
            {
                foreach (ExclusionRegion region in exclusions)
                {
                    if (region.Polygon == null || region.Polygon.Count < 3)
                        continue;

                    PathD polygon = ToPath(region.Polygon);
                    // The final argument is Clipper2's decimal precision, so operations work to
                    // two decimal places.
                    PathsD inside = Clipper.Intersect(new PathsD { polygon }, subjects, FillRule.NonZero, 2);
                    if (inside == null || inside.Count == 0)
                        continue;

                    // Only the part not already taken by an earlier exclusion belongs to this one.
                    PathsD own = Clipper.Difference(inside, claimed, FillRule.NonZero, 2);
                    if (own != null && own.Count > 0)
                        result.Regions.Add(new ClippedRegion { RegionId = region.Id, Paths = own });

                    // Claimed grows even when own is empty; a union with already covered area
                    // leaves it unchanged.
                    claimed = Clipper.Union(claimed, inside, FillRule.NonZero, 2);
                }
            }

            // Ground is added last, after all exclusion regions, under the ground id.
            PathsD ground = Clipper.Difference(subjects, claimed, FillRule.NonZero, 2);
            if (ground != null && ground.Count > 0)
                result.Regions.Add(new ClippedRegion { RegionId = groundId, Paths = ground });

            return result;
        }

        /// <summary>Same as <see cref="ComputeRegions"/> with the exclusions taken in reverse order.</summary>
        public static ClipResult ComputeRegionsReversed(IReadOnlyList<ExclusionRegion> exclusions, IReadOnlyList<(double X, double Y)> boundary, Guid groundId)
        {
            if (exclusions == null || exclusions.Count == 0)
                return ComputeRegions(exclusions, boundary, groundId);

            var reversed = new List<ExclusionRegion>(exclusions.Count);
            // Reversing the list gives later exclusions precedence where polygons overlap.
            for (int i = exclusions.Count - 1; i >= 0; i--)
                reversed.Add(exclusions[i]);

            return ComputeRegions(reversed, boundary, groundId);
        }

        /// <summary>Snaps the points to the grid and drops consecutive and closing duplicates.</summary>
        private static PathD ToPath(IReadOnlyList<(double X, double Y)> pts)
        {
            var path = new PathD(pts.Count);
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                // Example: 1.0000004 becomes 1000000.4 grid steps, rounds to 1000000, and so snaps
                // to 1.0.
                double x = Math.Round(p.X / SnapGrid) * SnapGrid;
                double y = Math.Round(p.Y / SnapGrid) * SnapGrid;
                if (path.Count > 0)
                {
                    PointD last = path[path.Count - 1];
                    // The threshold is smaller than one grid step, so after snapping only
                    // identical consecutive points are dropped.
                    if (Math.Abs(last.x - x) < 2.5e-7 && Math.Abs(last.y - y) < 2.5e-7)
                        continue;
                }
                path.Add(new PointD(x, y));
            }

            if (path.Count > 2)
            {
                PointD first = path[0];
                PointD last = path[path.Count - 1];
                // An explicit closing point equal to the first is removed, since the path is
                // treated as closed.
                if (Math.Abs(first.x - last.x) < 2.5e-7 && Math.Abs(first.y - last.y) < 2.5e-7)
                    path.RemoveAt(path.Count - 1);
            }

            return path;
        }

        public readonly struct ExclusionRegion
        {
            public readonly Guid Id;
            public readonly IReadOnlyList<(double X, double Y)> Polygon;

            public ExclusionRegion(Guid id, IReadOnlyList<(double X, double Y)> polygon)
            {
                Id = id;
                Polygon = polygon;
            }
        }

        public class ClippedRegion
        {
            public Guid RegionId;
            public PathsD Paths;
        }

        public class ClipResult
        {
            public List<ClippedRegion> Regions = new List<ClippedRegion>();
        }
    }
}
