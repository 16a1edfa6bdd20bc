using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Drawing;
using System.Linq;

namespace App.Contours
{
    /// <summary>
    /// Two-surface analysis: design minus ground, as cut/fill statistics on a
    /// sampling grid and as colour-mapped deviation on the design vertices
    /// (grey → blue = cut, grey → red = fill).
    /// </summary>
    public static class DeviationMapper
    {
        /// <summary>
        /// Deviations smaller than this, in document units, are drawn neutral. If every vertex lies
        /// within it, the whole mesh is grey.
        /// </summary>
        private const double DeadBand = 0.005;

        /// <summary>
        /// Samples both surfaces over their common plan extent and integrates
        /// the signed height difference into cut and fill volumes and areas.
        /// </summary>
        public static CutFillResult CompareMeshes(Mesh ground, Mesh design, double cellSize = 0.25)
        {
            // If either surface is empty, abort early.
            if (ground == null || design == null)
            {
                var gco = new CutFillResult();
                gco.HasResult = false; // Mark as invalid
                return gco;
            }

            // Loose boxes are enough here, because they only bound the sampling window and the ray
            // length.
            var boxA = ground.GetBoundingBox(accurate: false);
            var boxB = design.GetBoundingBox(accurate: false);

            // Sample only where the two footprints overlap.
            double minX = Math.Max(boxA.Min.X, boxB.Min.X);
            double maxX = Math.Min(boxA.Max.X, boxB.Max.X);
            double minY = Math.Max(boxA.Min.Y, boxB.Min.Y);
            double maxY = Math.Min(boxA.Max.Y, boxB.Max.Y);

            // No overlap at all: return an invalid result.
            if (minX >= maxX || minY >= maxY)
            {
                var gct = new CutFillResult();
                gct.HasResult = false;
                return gct;
            }

            // Extend the Z-range of the vertical rays past both surfaces.
            double minZ = Math.Min(boxA.Min.Z, boxB.Min.Z) - 100;
            // The 100-unit margin keeps both ray ends beyond both boxes, so a surface point under
            // a node cannot fall outside the ray.
            double maxZ = Math.Max(boxA.Max.Z, boxB.Max.Z) + 100;

            // Large sites at a fine cell size would need too many samples;
            // coarsen the grid so the allocations stay bounded.
            const int cellCap = 2000 * 2000;
            // Above 4,000,000 nodes the cell size is replaced to give about 2,000,000 nodes, and
            // the caller's value is ignored. A 1000 × 1000 extent at 0.25 needs 4001² ≈ 16 M
            // nodes, so it becomes cell 0.707 with 1416² ≈ 2.0 M nodes.
            const double targetCells = 2000000;
            // Ceiling plus one makes the nodes run from the minimum to at least the maximum. The
            // last node may lie past the shared extent, where a miss leaves NaN.
            int nxEst = (int)Math.Ceiling((maxX - minX) / cellSize) + 1;
            int nyEst = (int)Math.Ceiling((maxY - minY) / cellSize) + 1;
            if ((long)nxEst * (long)nyEst > cellCap) {
                cellSize = Math.Sqrt((maxX - minX) * (maxY - minY) / targetCells);
                nxEst = (int)Math.Ceiling((maxX - minX) / cellSize) + 1;
                nyEst = (int)Math.Ceiling((maxY - minY) / cellSize) + 1;
            }

            double[] gridZ = new double[nxEst * nyEst];
            // NaN marks a node where either surface was missed, and any triangle touching such a
            // node is skipped.
            for (int j = 0; j < gridZ.Length; j++) gridZ[j] = double.NaN;

            // Row-major layout: node (i, j) is stored at j * nxEst + i.
            for (int j = 0; j < nyEst; j++) {
                double y = minY + j * cellSize;
                for (int i = 0; i < nxEst; i++) {
                    double x = minX + i * cellSize;
                    var ln = new Line(new Point3d(x, y, minZ), new Point3d(x, y, maxZ));

                    // Hit both surfaces. If either misses, the cell stays NaN.
                    double zA = MaxIntersectionZ(ground, ln);
                    if (double.IsNaN(zA)) continue;
                    double zB = MaxIntersectionZ(design, ln);
                    if (double.IsNaN(zB)) continue;

                    // Positive means the design lies above the ground (fill). Negative means it
                    // lies below (cut).
                    gridZ[j * nxEst + i] = zB - zA;
                }
            }

            // Each grid cell is split into two triangles.
            double cutVol = 0, fillVol = 0;
            double cutArea = 0, fillArea = 0, zeroArea = 0;
            double minV = 0, maxV = 0;
            // With the default 0.25 cell, each triangle covers 0.5 × 0.0625 = 0.03125 square
            // units.
            double area = 0.5 * cellSize * cellSize;   // 2D area per triangle

            // The four nodes of a cell give the triangles (00,10,01) and (10,11,01), which cover
            // the cell once without overlap.
            for (int j = 0; j < nyEst - 1; j++) {
                for (int i = 0; i < nxEst - 1; i++) {
                    double v00 = gridZ[j * nxEst + i];
                    double v10 = gridZ[j * nxEst + (i + 1)];
                    double v01 = gridZ[(j + 1) * nxEst + i];
                    double v11 = gridZ[(j + 1) * nxEst + (i + 1)];

                    AccumulateTriangle(v00, v10, v01, area, ref cutVol, ref fillVol, ref cutArea, ref fillArea, ref zeroArea, ref minV, ref maxV);
                    AccumulateTriangle(v10, v11, v01, area, ref cutVol, ref fillVol, ref cutArea, ref fillArea, ref zeroArea, ref minV, ref maxV);
                }
            }

            // No triangle had valid samples on all corners: the surfaces don't overlap.
            if (zeroArea < 1e-10) {
                var gcx = new CutFillResult();
                gcx.HasResult = false;
                return gcx;
            }

            var d = new CutFillResult();
            d.CutVolume = cutVol;
            d.FillVolume = fillVol;
            d.NetVolume = cutVol - fillVol;
            d.CutArea = cutArea;
            d.FillArea = fillArea;
            d.TotalArea = zeroArea;
            // minV holds the deepest cut as a positive number, because AccumulateTriangle stores
            // -d.
            d.MaxCut = minV;
            d.MaxFill = maxV;
            d.HasResult = true; // Mark as valid
            return d;
        }

        /// <summary>
        /// Intersects the mesh with the line and returns the highest Z hit,
        /// or NaN when the line misses.
        /// </summary>
        internal static double MaxIntersectionZ(Mesh mesh, Line line) {
            // Taking the highest hit uses the upper sheet wherever the vertical line crosses the
            // mesh more than once.
            var hits = Intersection.MeshLine(mesh, line);
            if (hits == null || hits.Length == 0) return double.NaN;
            double maxZ = hits[0].Z;
            for (int i = 1; i < hits.Length; i++) {
                if (hits[i].Z > maxZ) maxZ = hits[i].Z;
            }
            return maxZ;
        }

        /// <summary>
        /// Adds one triangle with the given corner deviations to the running
        /// cut/fill totals. Triangles with a NaN corner are skipped.
        /// </summary>
        private static void AccumulateTriangle(
            double d0, double d1, double d2, double area,
            ref double cutVol, ref double fillVol, ref double cutArea, ref double fillArea,
            ref double totalArea, ref double maxCut, ref double maxFill)
        {
            if (double.IsNaN(d0) || double.IsNaN(d1) || double.IsNaN(d2)) return;

            if (d0 < -maxCut) maxCut = -d0;
            if (d1 < -maxCut) maxCut = -d1;
            if (d2 < -maxCut) maxCut = -d2;
            if (d0 > maxFill) maxFill = d0;
            if (d1 > maxFill) maxFill = d1;
            if (d2 > maxFill) maxFill = d2;
            // Added before the sign split, so the total always equals cut area plus fill area.
            totalArea += area;

            // A zero deviation counts as non-negative, so a triangle with three zero corners adds
            // fill area with zero volume.
            bool i0 = d0 >= 0, i1 = d1 >= 0, i2 = d2 >= 0;
            int sd = (i0 ? 1 : 0) + (i1 ? 1 : 0) + (i2 ? 1 : 0);

            if (sd == 3) {
                // Design is on or above the ground at every corner
                double vol = area * (d0 + d1 + d2) / 3;
                fillVol += vol; fillArea += area;
                return;
            }
            if (sd == 0) {
                // Design is below the ground at every corner
                double vol = area * -(d0 + d1 + d2) / 3;
                cutVol += vol; cutArea += area;
                return;
            }

            // sd is 1 or 2 here: the corners lie on both sides of zero.
            AccumulateSplitTriangle(d0, d1, d2, area, sd, ref cutVol, ref fillVol, ref cutArea, ref fillArea);
        }

        /// <summary>
        /// Handles a triangle whose corners lie on both sides of the ground by
        /// separating the single corner on its own side from the other two.
        /// </summary>
        private static void AccumulateSplitTriangle(
            double d0, double d1, double d2, double area,
            int nonNegative,
            ref double cutVol, ref double fillVol, ref double cutArea, ref double fillArea)
        {
            // With one non-negative corner that corner is alone; otherwise the negative one is.
            double lone, first, second;
            // With one non-negative corner, that corner is alone. With two, the single negative
            // corner is alone.
            if (nonNegative == 1) {
                if (d0 >= 0) { lone = d0; first = d1; second = d2; }
                else if (d1 >= 0) { lone = d1; first = d0; second = d2; }
                else { lone = d2; first = d0; second = d1; }
            } else {
                if (d0 < 0) { lone = d0; first = d1; second = d2; }
                else if (d1 < 0) { lone = d1; first = d0; second = d2; }
                else { lone = d2; first = d0; second = d1; }
            }

            // Fractions along the two edges from the lone corner to the zero crossing.
            double loneAbs = Math.Abs(lone);
            // Neither denominator can be zero, because the partners of a non-negative lone corner
            // are strictly negative, and otherwise the lone corner itself is strictly negative.
            double edge1 = loneAbs / (loneAbs + Math.Abs(first));
            double edge2 = loneAbs / (loneAbs + Math.Abs(second));

            // The lone corner's triangle area relative to the full triangle.
            double fraction = edge1 * edge2;
            double loneArea = area * fraction;   // Lone corner's footprint
            double restArea = area - loneArea;   // Remaining quad footprint

            // Volume of the sub-triangle whose apex height is lone and whose other two corners sit
            // at zero on the crossings.
            double loneVol = loneArea * loneAbs / 3;
            // The quad's volume is the whole triangle's signed volume minus the lone part. In the
            // example: −area − 0.0417·area, giving 1.0417·area of cut.
            double restVol = Math.Abs(area * (lone + first + second) / 3 - loneArea * lone / 3);

            if (lone >= 0) {
                fillVol += loneVol; fillArea += loneArea;     // Fill is the lone corner
                cutVol += restVol; cutArea += restArea;       // Cut is the quad
            } else {
                cutVol += loneVol; cutArea += loneArea;       // Cut is the lone corner
                fillVol += restVol; fillArea += restArea;     // Fill is the quad
            }
        }

        /// <summary>
        /// Returns a copy of <paramref name="design"/> whose vertices are coloured
        /// by their height above or below <paramref name="ground"/>.
        /// </summary>
        public static Mesh ColorizeDeviation(Mesh ground, Mesh design)
        {
            if (ground == null || design == null) return null;

            var boxA = ground.GetBoundingBox(false);
            // The rays span only the ground's Z range plus 100, so design vertices far above or
            // below that range find no ground.
            double zLow = boxA.Min.Z - 100;
            double zHigh = boxA.Max.Z + 100;

            int vCount = design.Vertices.Count;
            double[] signed = new double[vCount];
            double maxAbs = 0.0;

            // Raycast every vertex and measure its deviation from the ground.
            for (int j = 0; j < vCount; j++) {
                var v = design.Vertices[j];
                var ln = new Line(new Point3d(v.X, v.Y, zLow), new Point3d(v.X, v.Y, zHigh));
                double zGnd = MaxIntersectionZ(ground, ln);

                // Vertices with no ground beneath them keep NaN and are coloured neutral.
                if (double.IsNaN(zGnd)) {
                    signed[j] = double.NaN;
                    continue;
                }

                // Design minus ground
                double dev = v.Z - zGnd;
                signed[j] = dev;
                double av = Math.Abs(dev);
                // maxAbs sets the deviation that gets full colour intensity.
                if (av > maxAbs) maxAbs = av;
            }

            // Within the 5 mm dead-band the surfaces count as identical.
            if (maxAbs < DeadBand) {
                // Both branches return a duplicate, so the colours of the input mesh are never
                // changed.
                var identical = design.DuplicateMesh();
                var gray = new Color[vCount];
                for (int k = 0; k < vCount; k++) gray[k] = NeutralColor;
                identical.VertexColors.SetColors(gray);
                return identical;
            }

            var colors = new Color[vCount];
            for (int k = 0; k < vCount; k++) colors[k] = DeviationColor(signed[k], maxAbs);

            var analyzed = design.DuplicateMesh();
            analyzed.VertexColors.SetColors(colors);
            return analyzed;
        }

        private static Color DeviationColor(double deviation, double maxAbs) {
            if (double.IsNaN(deviation) || Math.Abs(deviation) < DeadBand) return NeutralColor;
            // t lies within 0..1, so each channel stays between the neutral colour and the end
            // colour.
            double t = Math.Min(Math.Abs(deviation) / maxAbs, 1.0);
            if (deviation > 0) return Lerp(NeutralColor, FillColor, t);
            return Lerp(NeutralColor, CutColor, t);
        }

        private static Color Lerp(Color from, Color to, double t) {
            return Color.FromArgb(
                (int)(from.R + (to.R - from.R) * t),
                (int)(from.G + (to.G - from.G) * t),
                (int)(from.B + (to.B - from.B) * t));
        }

        private static readonly Color NeutralColor = Color.FromArgb(160, 160, 160);
        private static readonly Color CutColor = Color.FromArgb(33, 102, 172);
        private static readonly Color FillColor = Color.FromArgb(178, 24, 43);
    }
}
