/*
 * Turns a path's centerline polyline and its PathData settings into plan outlines, edge curves, 3D
 * contour lines and a slab mesh with top, bottom and side walls. Each public builder runs the same
 * chain: FilletCorners rounds corners, TrimToCaps shortens ends that run into another path,
 * MeasureFlares reads the end widenings, and BuildOutline makes Clipper2 polygons from an
 * open-path offset plus end caps, flare patches and cap pieces joined by union. The outline is
 * then split into left and right runs and lifted to centerline elevations, traced ring by ring, or
 * triangulated and extruded downward. Meter values from PathData are multiplied by
 * PluginSettings.MetersToDocScale(), while several small tolerances are fixed document-unit
 * numbers. A GradingResult from FindEndCaps is shared state: TrimToCaps sets its capped flags and
 * BuildOutline draws cap pieces only where a flag is set, so the trim must run first.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using App.Commands;
using App.RampRules;
using App.Resources;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using Rhino;
using Rhino.Geometry;
using Clipper2Lib;

namespace App.Contours
{
    /// <summary>
    /// Builds the plan outline, edge curves, contour lines and solid mesh of a graded
    /// path from its centerline: filleted corners, flared or capped ends where the
    /// path meets other paths, cross slope or crown, and a given slab thickness.
    /// </summary>
    public static class GradingGeometry2
    {
        /// <summary>Smallest arc radius or flare that is still built.</summary>
        private const double MinFeatureSize = 0.03;

        /// <summary>
        /// Maps the integer join code to a Clipper2 join type: 1 gives mitred corners, 2 bevelled
        /// ones, and every other value, negatives included, square corners.
        /// </summary>
        private static JoinType CurveJoinType(int joinType)
        {
            switch (joinType)
            {
                case 1: return JoinType.Miter;
                case 2: return JoinType.Bevel;
                default: return JoinType.Square;
            }
        }

        /// <summary>
        /// Maps the integer end code for open-path offsets: 1 squares each end off half a width
        /// past the endpoint, 2 rounds it, and every other value gives a butt end cut flush at the
        /// endpoint; BuildOffsetPaths passes 0 when it draws the ends itself.
        /// </summary>
        private static EndType CurveEndType(int endType)
        {
            switch (endType)
            {
                case 1: return EndType.Square;
                case 2: return EndType.Round;
                default: return EndType.Butt;
            }
        }

        /// <summary>
        /// Per-point corner radii: the length must match the polyline, only finite
        /// positive values at interior points are kept. Null when there is nothing to round.
        /// </summary>
        public static double[] FilterPositiveSamples(double[] radii, int pointCount)
        {
            // A length mismatch rejects the whole array rather than guessing which point a radius
            // belongs to, and a two-point line has no interior corner. Example: radii {5, 2, NaN,
            // -1, 7} for five points becomes {0, 2, 0, 0, 0}; the endpoint values 5 and 7 are
            // ignored.
            if (radii == null || radii.Length != pointCount || pointCount < 3) return null;
            var clean = new double[pointCount];
            bool any = false;
            // Endpoints stay 0 in the result because an open polyline has no corner there.
            for (int i = 1; i < pointCount - 1; i++)
            {
                double r = radii[i];
                // The negated comparison rejects both negatives and zero.
                if (!double.IsNaN(r) && !double.IsInfinity(r) && !(r <= 0)) { clean[i] = r; any = true; }
            }
            return any ? clean : null;
        }

        /// <summary>
        /// Replaces every interior corner that has a radius with a circular arc;
        /// radii shrink so that neighbouring arcs never overlap on a segment.
        /// </summary>
        public static PolylineCurve FilletCorners(PolylineCurve curve, PathData data)
        {
            // Null input is handed back unchanged, so callers can chain this without checks; the
            // same instance also comes back when no corner has a usable radius.
            if (curve == null || data == null) return curve;
            int count = curve.PointCount;
            if (count < 3) return curve;
            double[] radii = FilterPositiveSamples(data.Samples, count);
            if (radii == null) return curve;
            // Radii are stored in meters and converted here; everything below works in document
            // units.
            double docScale = PluginSettings.MetersToDocScale();

            // The points are copied once so the many later reads don't go back through the curve.
            var pts = new Point3d[count];
            for (int i = 0; i < count; i++) pts[i] = curve.Point(i);

            // Segment lengths are plan lengths only, so a steep segment is filleted by its
            // horizontal length and Z is carried along separately.
            var segLength = new double[count - 1];
            for (int i = 0; i < count - 1; i++)
            {
                double dx = pts[i + 1].X - pts[i].X;
                double dy = pts[i + 1].Y - pts[i].Y;
                segLength[i] = Math.Sqrt(dx * dx + dy * dy);
            }

            var tangentLength = new double[count];
            var turn = new double[count];
            var halfTan = new double[count];
            var inX = new double[count];
            var inY = new double[count];
            var outX = new double[count];
            var outY = new double[count];
            // For each corner the tangent length r·tan(θ/2) is the distance from the corner back
            // along each leg to where the arc touches it, with θ the turn angle between the unit
            // incoming and outgoing directions. Example: r = 2 at a 90° turn gives tan 45° = 1, so
            // the arc touches 2 units before and after the corner.
            for (int i = 1; i < count - 1; i++)
            {
                double radius = radii[i] * docScale;
                // Corners with a zero radius after scaling or a zero-length leg stay sharp; their
                // turn stays 0, which the output loop uses as its skip marker.
                if (radius <= 1e-9 || segLength[i - 1] < 1e-9 || segLength[i] < 1e-9) continue;
                double ax = (pts[i].X - pts[i - 1].X) / segLength[i - 1];
                double ay = (pts[i].Y - pts[i - 1].Y) / segLength[i - 1];
                double bx = (pts[i + 1].X - pts[i].X) / segLength[i];
                double by = (pts[i + 1].Y - pts[i].Y) / segLength[i];
                double angle = Math.Acos(Math.Max(-1, Math.Min(1, ax * bx + ay * by)));
                // An almost straight corner gains nothing from an arc, and an almost full reversal
                // would need a tangent length near infinity, so both stay sharp.
                if (angle < 0.001 || angle > Math.PI - 0.01) continue;
                turn[i] = angle;
                halfTan[i] = Math.Tan(angle / 2);
                tangentLength[i] = radius * halfTan[i];
                inX[i] = ax;
                inY[i] = ay;
                outX[i] = bx;
                outY[i] = by;
            }

            // Each corner gets two caps on its tangent length: limitFromOutgoing[i] from the
            // segment leaving it and limitFromIncoming[i] from the segment arriving at it. Both
            // start at the requested length and are lowered only where a segment is too short for
            // the arcs at its two ends.
            var limitFromIncoming = (double[])tangentLength.Clone();
            var limitFromOutgoing = (double[])tangentLength.Clone();
            for (int s = 0; s < count - 1; s++)
            {
                // The 0.999 keeps a sliver of straight line between two arcs so they never share a
                // point. Example: a segment of length 3 whose end corners ask for 2 each needs 4 >
                // 2.997, so factor 0.74925 cuts both to about 1.498.
                double available = segLength[s] * 0.999;
                // The first and last points are not corners, so a segment starting or ending at
                // them contributes nothing from that end.
                double fromStart = s >= 1 ? tangentLength[s] : 0;
                double fromEnd = s + 1 <= count - 2 ? tangentLength[s + 1] : 0;
                double total = fromStart + fromEnd;
                if (total > available && total > 0)
                {
                    double factor = available / total;
                    if (s >= 1) limitFromOutgoing[s] = tangentLength[s] * factor;
                    if (s + 1 <= count - 2) limitFromIncoming[s + 1] = tangentLength[s + 1] * factor;
                }
            }

            var result = new List<Point3d>(count * 2) { pts[0] };
            for (int i = 1; i < count - 1; i++)
            {
                // The tighter of the two segment limits wins, and the radius is recomputed from it
                // as cut / tan(θ/2), so a shrunken corner gets a smaller true circle that still
                // meets both legs tangentially.
                double cut = Math.Min(limitFromIncoming[i], limitFromOutgoing[i]);
                if (cut <= 1e-9 || turn[i] <= 0)
                {
                    result.Add(pts[i]);
                    continue;
                }
                double radius = cut / halfTan[i];
                double ax = inX[i], ay = inY[i], bx = outX[i], by = outY[i];
                // Arc endpoints take Z by linear interpolation along their own legs, and the arc
                // points between them step Z evenly from zIn to zOut.
                double tIn = (segLength[i - 1] - cut) / segLength[i - 1];
                double zIn = pts[i - 1].Z + (pts[i].Z - pts[i - 1].Z) * tIn;
                double zOut = pts[i].Z + (pts[i + 1].Z - pts[i].Z) * (cut / segLength[i]);
                var arcStart = new Point3d(pts[i].X - ax * cut, pts[i].Y - ay * cut, zIn);
                var arcEnd = new Point3d(pts[i].X + bx * cut, pts[i].Y + by * cut, zOut);
                // The cross product of the two directions tells a left turn (positive) from a
                // right one; the centre sits one radius from the arc start along the left normal
                // (-ay, ax) for a left turn and along the right normal otherwise.
                double cross = ax * by - ay * bx;
                double nx = cross > 0 ? -ay : ay;
                double ny = cross > 0 ? ax : -ax;
                double cx = arcStart.X + nx * radius;
                double cy = arcStart.Y + ny * radius;
                // ArcStepCount gives the number of chords; only the steps-1 inner points are
                // generated because arcStart and arcEnd are added exactly.
                int steps = ArcStepCount(turn[i], radius, docScale);
                result.Add(arcStart);
                double startAngle = Math.Atan2(arcStart.Y - cy, arcStart.X - cx);
                // A left turn sweeps counter-clockwise (increasing angle) about the centre and a
                // right turn clockwise, through the full turn angle.
                double sign = cross > 0 ? 1 : -1;
                for (int k = 1; k < steps; k++)
                {
                    double a = startAngle + sign * turn[i] * k / steps;
                    double z = zIn + (zOut - zIn) * k / steps;
                    result.Add(new Point3d(cx + radius * Math.Cos(a), cy + radius * Math.Sin(a), z));
                }
                result.Add(arcEnd);
            }
            // The endpoints are kept as given, so the filleted curve starts and ends where the
            // input did.
            result.Add(pts[count - 1]);
            return new PolylineCurve(result);
        }

        /// <summary>
        /// Returns the value when it is a finite number that is zero or more, and 0 for NaN, either
        /// infinity and negatives.
        /// </summary>
        public static double ClampToNonNegative(double value)
        {
            if (!double.IsNaN(value) && !double.IsInfinity(value) && !(value < 0)) return value;
            return 0;
        }

        /// <summary>
        /// Clearance kept between a trimmed path end and the path it meets: a fixed 0.05 document
        /// units, or a quarter of the full width when the path is narrower. Example: halfWidth 1
        /// gives 0.05; halfWidth 0.06 gives 0.03.
        /// </summary>
        private static double EndTrimLength(double halfWidth)
        {
            return Math.Min(0.05, halfWidth / 2);
        }

        /// <summary>
        /// Reads the four end-flare widths in meters: MinSlope and MaxSlope size the two side
        /// flares at the start, BaseElevation and TopElevation those at the end, matching the Left
        /// and Right pairs of Flares. Each is scaled and limited by the length of its own end
        /// segment. Invalid input returns the default Flares, which has no flare.
        /// </summary>
        internal static Flares MeasureFlares(PolylineCurve curve, PathData data, double docScale)
        {
            if (curve == null || data == null || curve.PointCount < 2) return default;
            int count = curve.PointCount;
            double startLength = PlanDistance(curve.Point(0), curve.Point(1));
            double endLength = PlanDistance(curve.Point(count - 2), curve.Point(count - 1));
            return new Flares(
                FlareLength(data.MinSlope, docScale, startLength),
                FlareLength(data.MaxSlope, docScale, startLength),
                FlareLength(data.BaseElevation, docScale, endLength),
                FlareLength(data.TopElevation, docScale, endLength));
        }

        /// <summary>
        /// Non-finite or negative input counts as 0, the flare may not exceed 0.999 of the end
        /// segment, and anything below MinFeatureSize is dropped. Example: 0.5 m at docScale 1000
        /// is 500, limited to 299.7 on a 300-long end segment.
        /// </summary>
        private static double FlareLength(double meters, double docScale, double segmentLength)
        {
            double length = Math.Min(ClampToNonNegative(meters) * docScale, segmentLength * 0.999);
            return length < MinFeatureSize ? 0 : length;
        }

        /// <summary>
        /// Plan (XY) distance; Z is ignored.
        /// </summary>
        private static double PlanDistance(Point3d a, Point3d b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Chord count for an arc of the given sweep: enough chords that each stays within 0.003 m
        /// of the true arc, reduced where that would make chords shorter than about 0.1 m, and kept
        /// within 1 to 64. Radii at or below the deviation limit get one chord. Example at docScale
        /// 1, r = 1, sweep π/2: the deviation angle 2·acos(0.997) ≈ 0.155 gives 11 steps, the chord
        /// angle 2·asin(0.05) ≈ 0.100 allows 15, so 11 is used.
        /// </summary>
        private static int ArcStepCount(double sweep, double radius, double docScale)
        {
            double maxDeviation = 0.003 * docScale;
            double maxChord = 0.1 * docScale;
            int steps = 1;
            if (radius > maxDeviation)
            {
                double byDeviation = 2 * Math.Acos(Math.Max(0, 1 - maxDeviation / radius));
                if (byDeviation > 1e-6) steps = (int)Math.Ceiling(sweep / byDeviation);
                double byChord = 2 * Math.Asin(Math.Min(1, maxChord / (2 * radius)));
                if (byChord > 1e-9) steps = Math.Min(steps, Math.Max(1, (int)Math.Floor(sweep / byChord)));
                steps = Math.Max(1, Math.Min(64, steps));
            }
            return steps;
        }

        /// <summary>
        /// Depth by which an end patch reaches back into the path body so the union joins them
        /// without a gap: max(0.003·docScale, 0.02), but no more than half the half width or half
        /// the flare. Example at docScale 1 with halfWidth 1 and flare 0.5: 0.02.
        /// </summary>
        private static double CapInset(double halfWidth, double flare, double docScale)
        {
            return Math.Min(Math.Min(Math.Max(0.003 * docScale, 0.02), halfWidth / 2), flare / 2);
        }

        /// <summary>
        /// Gives the end vertex and the unit plan direction from it toward its neighbour, which
        /// points into the path. False when the end segment has zero plan length, with the
        /// direction left at 0; the curve needs at least two points.
        /// </summary>
        private static bool TryGetEndDirection(PolylineCurve curve, bool atStart, out Point3d end, out double dirX, out double dirY)
        {
            int count = curve.PointCount;
            end = atStart ? curve.Point(0) : curve.Point(count - 1);
            Point3d next = atStart ? curve.Point(1) : curve.Point(count - 2);
            double dx = next.X - end.X;
            double dy = next.Y - end.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9)
            {
                dirX = 0;
                dirY = 0;
                return false;
            }
            dirX = dx / len;
            dirY = dy / len;
            return true;
        }

        /// <summary>
        /// Builds one flare as a closed polygon in the frame of the end, where side is the outward
        /// unit normal of the widened side and dir points into the path. It runs from just inside
        /// the side edge at station flare, out to the edge, along a quarter circle of radius flare
        /// centred flare outside the edge at that station, to the end station flare beyond the
        /// edge, and back inside. The concave arc widens the end by flare on that side.
        /// </summary>
        private static PathD BuildFlarePatch(Point3d end, double dirX, double dirY, double sideX, double sideY,
            double halfWidth, double flare, double inset, double docScale)
        {
            var patch = new PathD(8)
            {
                new PointD(end.X + sideX * (halfWidth - inset) + dirX * flare, end.Y + sideY * (halfWidth - inset) + dirY * flare)
            };
            double edgeX = end.X + sideX * halfWidth + dirX * flare;
            double edgeY = end.Y + sideY * halfWidth + dirY * flare;
            patch.Add(new PointD(edgeX, edgeY));
            double centerX = edgeX + sideX * flare;
            double centerY = edgeY + sideY * flare;
            int steps = ArcStepCount(Math.PI / 2, flare, docScale);
            double startAngle = Math.Atan2(edgeY - centerY, edgeX - centerX);
            // The sign of side × dir picks the sweep direction so the quarter circle bends from
            // the edge toward the end station rather than away from it.
            double sign = sideX * dirY - sideY * dirX > 0 ? 1 : -1;
            for (int k = 1; k < steps; k++)
            {
                double angle = startAngle + sign * (Math.PI / 2) * k / steps;
                patch.Add(new PointD(centerX + flare * Math.Cos(angle), centerY + flare * Math.Sin(angle)));
            }
            patch.Add(new PointD(end.X + sideX * (halfWidth + flare), end.Y + sideY * (halfWidth + flare)));
            patch.Add(new PointD(end.X + sideX * (halfWidth - inset), end.Y + sideY * (halfWidth - inset)));
            // Orientation is normalised to non-negative signed area so every patch has the same
            // winding before the NonZero union.
            if (Clipper.Area(patch) < 0) patch.Reverse();
            return patch;
        }

        /// <summary>
        /// End cap polygon for end codes 1 (square) and 2 (round); other codes need no cap and
        /// return null. Both its first and last points lie inset inside the path along dir so the
        /// cap overlaps the butt-ended body.
        /// </summary>
        private static PathD BuildEndCap(Point3d end, double dirX, double dirY, double halfWidth, int endStyle, double inset, double docScale)
        {
            if (endStyle != 1 && endStyle != 2) return null;
            // back points away from the path, beyond the end; normal is the left normal of dir.
            double backX = -dirX;
            double backY = -dirY;
            double normalX = -dirY;
            double normalY = dirX;
            var cap = new PathD(6)
            {
                new PointD(end.X + normalX * halfWidth + dirX * inset, end.Y + normalY * halfWidth + dirY * inset)
            };
            if (endStyle == 1)
            {
                // Square cap: a rectangle reaching one half width beyond the end.
                cap.Add(new PointD(end.X + normalX * halfWidth + backX * halfWidth, end.Y + normalY * halfWidth + backY * halfWidth));
                cap.Add(new PointD(end.X - normalX * halfWidth + backX * halfWidth, end.Y - normalY * halfWidth + backY * halfWidth));
            }
            else
            {
                // Round cap: a semicircle of radius halfWidth centred on the end, from the +normal
                // side through the back direction at π/2 to the −normal side.
                int steps = ArcStepCount(Math.PI, halfWidth, docScale);
                for (int k = 0; k <= steps; k++)
                {
                    double angle = Math.PI * k / steps;
                    cap.Add(new PointD(
                        end.X + normalX * halfWidth * Math.Cos(angle) + backX * halfWidth * Math.Sin(angle),
                        end.Y + normalY * halfWidth * Math.Cos(angle) + backY * halfWidth * Math.Sin(angle)));
                }
            }
            cap.Add(new PointD(end.X - normalX * halfWidth + dirX * inset, end.Y - normalY * halfWidth + dirY * inset));
            if (Clipper.Area(cap) < 0) cap.Reverse();
            return cap;
        }

        /// <summary>
        /// Adds what closes one end of a butt-ended body: at the start the LeftNear and LeftFar
        /// flares, at the end the RightNear and RightFar ones. When this end has no flare the cap
        /// for endStyle is drawn; when it has any flare the flares replace the cap.
        /// </summary>
        private static void AddEndPatches(PathsD paths, PolylineCurve curve, double halfWidth, int endStyle, in Flares flares, double docScale, bool atStart)
        {
            // A zero-length end segment leaves this end as a bare butt end.
            if (!TryGetEndDirection(curve, atStart, out Point3d end, out double dirX, out double dirY)) return;
            double leftFlare = atStart ? flares.LeftNearFlare : flares.RightNearFlare;
            double rightFlare = atStart ? flares.LeftFarFlare : flares.RightFarFlare;
            if (leftFlare <= 0 && rightFlare <= 0)
            {
                PathD cap = BuildEndCap(end, dirX, dirY, halfWidth, endStyle, CapInset(halfWidth, halfWidth, docScale), docScale);
                if (cap != null) paths.Add(cap);
                return;
            }
            // The side normal flips between ends because dir points into the path at both; this
            // keeps the first flare of each pair on the left of the start-to-end direction.
            double sideX = atStart ? -dirY : dirY;
            double sideY = atStart ? dirX : -dirX;
            if (leftFlare > 0)
                paths.Add(BuildFlarePatch(end, dirX, dirY, sideX, sideY, halfWidth, leftFlare, CapInset(halfWidth, leftFlare, docScale), docScale));
            if (rightFlare > 0)
                paths.Add(BuildFlarePatch(end, dirX, dirY, -sideX, -sideY, halfWidth, rightFlare, CapInset(halfWidth, rightFlare, docScale), docScale));
        }

        /// <summary>
        /// Offsets the open centerline by halfWidth into closed polygons. With no flare and no
        /// skipped end that needs a cap, Clipper draws both ends itself. Otherwise the line is
        /// offset with butt ends, each end gets its own cap or flare patches, and everything is
        /// merged by a NonZero union. A skipped end gets code 0 and stays flat; since Clipper
        /// applies one end type to both ends, a single skipped end with a nonzero end code also
        /// forces this patch route.
        /// </summary>
        internal static PathsD BuildOffsetPaths(PolylineCurve curve, double halfWidth, int joinType, int endType, in Flares flares,
            double docScale, bool skipStart = false, bool skipEnd = false)
        {
            bool needsCaps = endType != 0 && (skipStart || skipEnd);
            if (!flares.HasFlare && !needsCaps) return OffsetPolyline(curve, halfWidth, joinType, endType);
            PathsD paths = OffsetPolyline(curve, halfWidth, joinType, 0);
            AddEndPatches(paths, curve, halfWidth, skipStart ? 0 : endType, in flares, docScale, true);
            AddEndPatches(paths, curve, halfWidth, skipEnd ? 0 : endType, in flares, docScale, false);
            return Clipper.Union(paths, FillRule.NonZero);
        }

        /// <summary>
        /// Grows closed polygons outward by delta with the given join code; null input, or a delta
        /// that is zero or tiny, returns the same paths object. The miter limit 2.0 and precision 2
        /// (coordinates handled to two decimals) match OffsetPolyline.
        /// </summary>
        internal static PathsD InflatePaths(PathsD paths, double delta, int joinType)
        {
            if (paths == null || delta <= 1e-9) return paths;
            return Clipper.InflatePaths(paths, delta, CurveJoinType(joinType), EndType.Polygon, 2.0, 2, 0.0);
        }

        /// <summary>
        /// Outline of the outer band at halfWidth + spacing. With caps the whole outline is rebuilt
        /// at the wider width, because the trim setback depends on width. When the base outline was
        /// assembled by union (reuseBase) it is grown by spacing so flares and caps carry over;
        /// otherwise the centerline is offset directly. data.Divisions is used as the join code and
        /// data.Count as the end code.
        /// </summary>
        internal static PathsD OffsetWithFlares(PolylineCurve curve, PathData data, double halfWidth, double spacing, double docScale,
            GradingResult caps, PathsD basePaths, bool reuseBase, bool skipStart, bool skipEnd)
        {
            if (caps?.HasCurve == true) return OffsetSide(curve, data, halfWidth + spacing, docScale, caps, skipStart, skipEnd);
            if (reuseBase) return InflatePaths(basePaths, spacing, data.Divisions);
            return OffsetPolyline(curve, halfWidth + spacing, data.Divisions, data.Count);
        }

        /// <summary>
        /// Rebuilds an outline for another half width: the curve is trimmed again for that width so
        /// the wider outline is also set back clear of the cap, and flares are re-measured on the
        /// new end segments. The same caps object is passed, so its capped flags may change.
        /// </summary>
        internal static PathsD OffsetSide(PolylineCurve curve, PathData data, double halfWidth, double docScale, GradingResult caps,
            bool skipStart, bool skipEnd)
        {
            PolylineCurve trimmed = TrimToCaps(curve, data, caps, halfWidth);
            Flares flares = MeasureFlares(trimmed, data, docScale);
            return BuildOutline(trimmed, data, halfWidth, docScale, in flares, caps, skipStart, skipEnd, out _, out _, out _);
        }

        /// <summary>
        /// Length of the straight stretch from the given end inward: from the start, everything
        /// ahead of point 0 along collinear segments; from the end, everything behind the last
        /// point, using param 1 on the last segment. Zero for fewer than two points or a
        /// zero-length end segment.
        /// </summary>
        private static double StraightRunLength(PolylineCurve curve, bool atStart)
        {
            if (curve.PointCount < 2) return 0;
            if (atStart)
                return TryGetStraightRun(curve, 0, 0, out _, out _, out _, out double forward) ? forward : 0;
            return TryGetStraightRun(curve, curve.PointCount - 2, 1, out _, out _, out double back, out _) ? back : 0;
        }

        /// <summary>
        /// Intersects the infinite line origin + dir·t with every segment and keeps the hit with
        /// the smallest |t|, so a hit behind the origin counts as well as one ahead. u is the
        /// fraction along the segment, accepted within a tiny tolerance past either end and then
        /// clamped to [0, 1]. Segments parallel to the line and hits farther than maxDistance are
        /// skipped; false when nothing is hit.
        /// </summary>
        private static bool TryRayHitPolyline(PolylineCurve curve, double originX, double originY, double dirX, double dirY,
            double maxDistance, out double hitX, out double hitY, out int segment, out double param)
        {
            hitX = hitY = param = 0;
            segment = -1;
            double best = double.MaxValue;
            int count = curve.PointCount;
            for (int i = 0; i < count - 1; i++)
            {
                Point3d a = curve.Point(i);
                Point3d b = curve.Point(i + 1);
                double ex = b.X - a.X;
                double ey = b.Y - a.Y;
                double denom = dirX * ey - dirY * ex;
                if (Math.Abs(denom) < 1e-12) continue;
                double t = ((a.X - originX) * ey - (a.Y - originY) * ex) / denom;
                double u = ((a.X - originX) * dirY - (a.Y - originY) * dirX) / denom;
                if (u < -1e-9 || u > 1.000000001 || Math.Abs(t) > maxDistance || Math.Abs(t) >= best) continue;
                best = Math.Abs(t);
                hitX = originX + dirX * t;
                hitY = originY + dirY * t;
                segment = i;
                param = Math.Max(0, Math.Min(1, u));
            }
            return segment >= 0;
        }

        /// <summary>
        /// From a point at param on a segment, measures how far the line runs straight: the rest of
        /// the segment plus following segments within 0.001 rad of its direction, and likewise
        /// backward. A zero-length segment or a bend ends each walk. Example: points (0,0), (1,0),
        /// (3,0), (3,2) with segment 0 and param 0.5 give forward 0.5 + 2 = 2.5 and back 0.5.
        /// </summary>
        private static bool TryGetStraightRun(PolylineCurve curve, int segment, double param,
            out double dirX, out double dirY, out double back, out double forward)
        {
            dirX = dirY = back = forward = 0;
            Point3d a = curve.Point(segment);
            Point3d b = curve.Point(segment + 1);
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length starting segment has no direction, so there is no run.
            if (len < 1e-9) return false;
            dirX = dx / len;
            dirY = dy / len;
            forward = (1 - param) * len;
            back = param * len;
            for (int i = segment + 1; i < curve.PointCount - 1; i++)
            {
                Point3d p = curve.Point(i);
                Point3d q = curve.Point(i + 1);
                double sx = q.X - p.X;
                double sy = q.Y - p.Y;
                double segLen = Math.Sqrt(sx * sx + sy * sy);
                if (segLen < 1e-9 || Math.Acos(Math.Max(-1, Math.Min(1, (sx * dirX + sy * dirY) / segLen))) > 0.001) break;
                forward += segLen;
            }
            for (int i = segment - 1; i >= 0; i--)
            {
                Point3d p = curve.Point(i);
                Point3d q = curve.Point(i + 1);
                double sx = q.X - p.X;
                double sy = q.Y - p.Y;
                double segLen = Math.Sqrt(sx * sx + sy * sy);
                if (segLen < 1e-9 || Math.Acos(Math.Max(-1, Math.Min(1, (sx * dirX + sy * dirY) / segLen))) > 0.001) break;
                back += segLen;
            }
            return true;
        }

        /// <summary>
        /// Vertices of an open polyline lying strictly between two positions, in travel order from
        /// the first to the second: going forward, vertices fromSegment+1 to toSegment; going
        /// backward, fromSegment down to toSegment+1. Two positions on the same segment give an
        /// empty list.
        /// </summary>
        private static List<PointD> VerticesBetween(PolylineCurve curve, int fromSegment, double fromParam, int toSegment, double toParam)
        {
            var points = new List<PointD>();
            if (fromSegment < toSegment || fromSegment == toSegment && fromParam <= toParam)
            {
                for (int i = fromSegment + 1; i <= toSegment; i++)
                    points.Add(new PointD(curve.Point(i).X, curve.Point(i).Y));
            }
            else
            {
                for (int i = fromSegment; i >= toSegment + 1; i--)
                    points.Add(new PointD(curve.Point(i).X, curve.Point(i).Y));
            }
            return points;
        }

        /// <summary>
        /// Projects a plan point to the closest place on the curve and reports the straight run
        /// through that place, giving a local straight model of the host path.
        /// </summary>
        private static bool TryProjectToStraightRun(PolylineCurve curve, double x, double y, out double projectedX, out double projectedY,
            out double dirX, out double dirY, out double back, out double forward)
        {
            projectedX = projectedY = 0;
            var (segment, param, _) = ClosestSegment(x, y, curve);
            if (!TryGetStraightRun(curve, segment, param, out dirX, out dirY, out back, out forward)) return false;
            Point3d a = curve.Point(segment);
            Point3d b = curve.Point(segment + 1);
            projectedX = a.X + param * (b.X - a.X);
            projectedY = a.Y + param * (b.Y - a.Y);
            return true;
        }

        /// <summary>
        /// Plan coordinates and cumulative plan length at every vertex of an open polyline; the
        /// total is the last cumulative value. Needs at least one point.
        /// </summary>
        private static PolylineMeasure MeasurePolyline(PolylineCurve curve)
        {
            int count = curve.PointCount;
            var xs = new double[count];
            var ys = new double[count];
            var cumulative = new double[count];
            for (int i = 0; i < count; i++)
            {
                Point3d p = curve.Point(i);
                xs[i] = p.X;
                ys[i] = p.Y;
                if (i > 0)
                {
                    double dx = xs[i] - xs[i - 1];
                    double dy = ys[i] - ys[i - 1];
                    cumulative[i] = cumulative[i - 1] + Math.Sqrt(dx * dx + dy * dy);
                }
            }
            return new PolylineMeasure(xs, ys, cumulative, cumulative[count - 1], false);
        }

        /// <summary>
        /// Same for a closed Clipper ring; the total also counts the closing edge from the last
        /// vertex back to the first, which becomes the last segment of the measure.
        /// </summary>
        private static PolylineMeasure MeasurePath(PathD path)
        {
            int count = path.Count;
            var xs = new double[count];
            var ys = new double[count];
            var cumulative = new double[count];
            for (int i = 0; i < count; i++)
            {
                xs[i] = path[i].x;
                ys[i] = path[i].y;
                if (i > 0)
                {
                    double dx = xs[i] - xs[i - 1];
                    double dy = ys[i] - ys[i - 1];
                    cumulative[i] = cumulative[i - 1] + Math.Sqrt(dx * dx + dy * dy);
                }
            }
            double closeX = xs[0] - xs[count - 1];
            double closeY = ys[0] - ys[count - 1];
            double total = cumulative[count - 1] + Math.Sqrt(closeX * closeX + closeY * closeY);
            return new PolylineMeasure(xs, ys, cumulative, total, true);
        }

        /// <summary>
        /// Closest point on a measured line found by checking every segment, the closing edge of a
        /// ring included. Besides foot, segment and clamped param it gives the distance and a
        /// signed side value, positive when the point lies left of the chosen segment's direction
        /// and zero on its line; away from segment ends its magnitude equals the distance. Ties
        /// keep the earlier segment.
        /// </summary>
        private static void ClosestOnMeasure(in PolylineMeasure measure, double x, double y, out double closestX, out double closestY,
            out int segment, out double param, out double distance, out double side)
        {
            closestX = closestY = param = 0;
            segment = 0;
            double best = double.MaxValue;
            int n = measure.Xs.Length;
            int segmentCount = measure.SegmentCount;
            for (int i = 0; i < segmentCount; i++)
            {
                int j = i < n - 1 ? i + 1 : 0;
                double ax = measure.Xs[i];
                double ay = measure.Ys[i];
                double dx = measure.Xs[j] - ax;
                double dy = measure.Ys[j] - ay;
                double lenSq = dx * dx + dy * dy;
                // A degenerate segment projects to its first point.
                double t = lenSq > 1e-18 ? Math.Max(0, Math.Min(1, ((x - ax) * dx + (y - ay) * dy) / lenSq)) : 0;
                double qx = ax + t * dx;
                double qy = ay + t * dy;
                double ex = qx - x;
                double ey = qy - y;
                double d = ex * ex + ey * ey;
                if (d < best)
                {
                    best = d;
                    closestX = qx;
                    closestY = qy;
                    segment = i;
                    param = t;
                }
            }
            distance = Math.Sqrt(best);
            int next = segment < n - 1 ? segment + 1 : 0;
            double sx = measure.Xs[next] - measure.Xs[segment];
            double sy = measure.Ys[next] - measure.Ys[segment];
            double len = Math.Sqrt(sx * sx + sy * sy);
            side = len > 1e-12 ? (sx * (y - closestY) - sy * (x - closestX)) / len : 0;
        }

        /// <summary>
        /// Point at an arc length measured from the first vertex. A closed ring wraps the length
        /// modulo its total, so negative values count back from the end; an open line clamps to its
        /// ends. Example: a ring of total 10 at distance −1 lands at 9.
        /// </summary>
        private static void PointAtDistance(in PolylineMeasure measure, double distance, out double x, out double y)
        {
            if (measure.IsClosed)
            {
                distance %= measure.TotalLength;
                if (distance < 0) distance += measure.TotalLength;
            }
            else
            {
                distance = Math.Max(0, Math.Min(measure.TotalLength, distance));
            }
            int n = measure.Xs.Length;
            int segmentCount = measure.SegmentCount;
            for (int i = 0; i < segmentCount; i++)
            {
                double segLen = measure.SegmentLength(i);
                double start = measure.Cumulative[i];
                // The last segment always accepts, which catches rounding just past the total.
                if (distance <= start + segLen + 1e-12 || i == segmentCount - 1)
                {
                    int j = i < n - 1 ? i + 1 : 0;
                    double t = segLen > 1e-12 ? Math.Max(0, Math.Min(1, (distance - start) / segLen)) : 0;
                    x = measure.Xs[i] + t * (measure.Xs[j] - measure.Xs[i]);
                    y = measure.Ys[i] + t * (measure.Ys[j] - measure.Ys[i]);
                    return;
                }
            }
            x = measure.Xs[n - 1];
            y = measure.Ys[n - 1];
        }

        /// <summary>
        /// Local tangent smoothed over a window: the unit chord between the points half a window
        /// before and after the position, so at an outline vertex it gives an averaged direction
        /// rather than one segment's. If the chord is degenerate the segment's own direction is
        /// used, and (1, 0) if that has no length either.
        /// </summary>
        private static void TangentAt(in PolylineMeasure measure, int segment, double param, double window, out double tx, out double ty)
        {
            double s = measure.DistanceAt(segment, param);
            PointAtDistance(in measure, s - window / 2, out double x0, out double y0);
            PointAtDistance(in measure, s + window / 2, out double x1, out double y1);
            double dx = x1 - x0;
            double dy = y1 - y0;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len > 1e-9)
            {
                tx = dx / len;
                ty = dy / len;
                return;
            }
            int n = measure.Xs.Length;
            int next = segment < n - 1 ? segment + 1 : 0;
            dx = measure.Xs[next] - measure.Xs[segment];
            dy = measure.Ys[next] - measure.Ys[segment];
            len = Math.Sqrt(dx * dx + dy * dy);
            tx = len > 1e-12 ? dx / len : 1;
            ty = len > 1e-12 ? dy / len : 0;
        }

        /// <summary>
        /// Arc length between two positions; on a closed ring the shorter way round.
        /// </summary>
        private static double DistanceBetween(in PolylineMeasure measure, int segmentA, double paramA, int segmentB, double paramB)
        {
            double d = Math.Abs(measure.DistanceAt(segmentA, paramA) - measure.DistanceAt(segmentB, paramB));
            return measure.IsClosed ? Math.Min(d, measure.TotalLength - d) : d;
        }

        /// <summary>
        /// Length left from a position toward the end (forward) or the start of an open line. On a
        /// closed ring it is half the total, the most DistanceBetween can return there.
        /// </summary>
        private static double RemainingLength(in PolylineMeasure measure, int segment, double param, bool forward)
        {
            if (measure.IsClosed) return measure.TotalLength / 2;
            double at = measure.DistanceAt(segment, param);
            return forward ? measure.TotalLength - at : at;
        }

        /// <summary>
        /// Collects every crossing of the line origin + dir·t with a segment whose t lies in [minT,
        /// maxT]. Cross, the product dir × edge, is positive when the line passes from the edge's
        /// left side to its right side, so on a ring whose interior lies left of its edges a
        /// positive Cross marks leaving the interior.
        /// </summary>
        private static void CollectRayHits(in PolylineMeasure measure, double originX, double originY, double dirX, double dirY,
            double minT, double maxT, List<(double T, double X, double Y, int Segment, double Param, double Cross)> hits)
        {
            int n = measure.Xs.Length;
            int segmentCount = measure.SegmentCount;
            for (int i = 0; i < segmentCount; i++)
            {
                int j = i < n - 1 ? i + 1 : 0;
                double ex = measure.Xs[j] - measure.Xs[i];
                double ey = measure.Ys[j] - measure.Ys[i];
                double denom = dirX * ey - dirY * ex;
                if (Math.Abs(denom) < 1e-12) continue;
                double t = ((measure.Xs[i] - originX) * ey - (measure.Ys[i] - originY) * ex) / denom;
                double u = ((measure.Xs[i] - originX) * dirY - (measure.Ys[i] - originY) * dirX) / denom;
                if (u < -1e-9 || u > 1.000000001 || t < minT || t > maxT) continue;
                hits.Add((t, originX + dirX * t, originY + dirY * t, i, Math.Max(0, Math.Min(1, u)), denom));
            }
        }

        /// <summary>
        /// Vertices of a closed ring lying strictly between two positions, taken the shorter way
        /// round in travel order, each with its index for later tangent lookups. The signed
        /// arc-length difference is wrapped into ±half the total to pick the direction. Forward,
        /// the walk starts at the vertex after fromSegment; backward, at fromSegment's own vertex.
        /// Vertices within 1e-9 of either position are left out, and at most n vertices are
        /// visited.
        /// </summary>
        private static List<(double X, double Y, int Index)> VerticesAlong(in PolylineMeasure measure, int fromSegment, double fromParam,
            int toSegment, double toParam)
        {
            var vertices = new List<(double X, double Y, int Index)>();
            int n = measure.Xs.Length;
            double from = measure.DistanceAt(fromSegment, fromParam);
            double delta = measure.DistanceAt(toSegment, toParam) - from;
            if (delta > measure.TotalLength / 2) delta -= measure.TotalLength;
            if (delta < -measure.TotalLength / 2) delta += measure.TotalLength;
            double span = Math.Abs(delta);
            if (delta >= 0)
            {
                int index = (fromSegment + 1) % n;
                for (int k = 0; k < n; k++)
                {
                    double along = measure.Cumulative[index] - from;
                    if (along < 0) along += measure.TotalLength;
                    if (along >= span - 1e-9) break;
                    if (!(along <= 1e-9)) vertices.Add((measure.Xs[index], measure.Ys[index], index));
                    index = (index + 1) % n;
                }
            }
            else
            {
                int index = fromSegment;
                for (int k = 0; k < n; k++)
                {
                    double along = from - measure.Cumulative[index];
                    if (along < 0) along += measure.TotalLength;
                    if (along >= span - 1e-9) break;
                    if (!(along <= 1e-9)) vertices.Add((measure.Xs[index], measure.Ys[index], index));
                    index = (index - 1 + n) % n;
                }
            }
            return vertices;
        }

        /// <summary>
        /// Finds the arc that leaves the ray (origin + dir * t) and touches the target
        /// outline tangentially, shrinking the radius when the touch point lies too far
        /// along the outline. Appends the arc to <paramref name="path"/>.
        /// </summary>
        private static bool TrySolveFlareArc(double originX, double originY, double dirX, double dirY, double sideX, double sideY,
            double startT, double maxT, in PolylineMeasure target, int segment, double param, double maxAlong, double radius,
            double docScale, PathD path, out double arcStartX, out double arcStartY, out double arcEndX, out double arcEndY,
            out int endSegment, out double endParam, out double solvedRadius)
        {
            arcStartX = arcStartY = arcEndX = arcEndY = endParam = solvedRadius = 0;
            endSegment = -1;
            // Below MinFeatureSize no arc is built, and an empty interval on the ray leaves
            // nothing to search.
            if (radius < MinFeatureSize || startT >= maxT) return false;

            PolylineMeasure outline = target;
            int pointCount = outline.Xs.Length;
            int next = segment < pointCount - 1 ? segment + 1 : 0;
            // hit is where the ray met the outline; the smoothed normal there is turned to face
            // along dir.
            double hitX = outline.Xs[segment] + param * (outline.Xs[next] - outline.Xs[segment]);
            double hitY = outline.Ys[segment] + param * (outline.Ys[next] - outline.Ys[segment]);
            TangentAt(in outline, segment, param, 0.1 * docScale, out double tx, out double ty);
            double nx = -ty;
            double ny = tx;
            if (nx * dirX + ny * dirY < 0)
            {
                nx = -nx;
                ny = -ny;
            }
            // A probe point a short way along that normal, between 0.05 and 0.25, fixes which sign
            // of ClosestOnMeasure's side value means the dir side of the outline; a probe landing
            // on the outline leaves the side undecided and fails.
            double probe = Math.Min(0.25, Math.Max(0.05, radius / 2));
            ClosestOnMeasure(in outline, hitX + nx * probe, hitY + ny * probe, out _, out _, out _, out _, out _, out double probeSide);
            if (Math.Abs(probeSide) < 1e-9) return false;
            double orientation = probeSide > 0 ? 1 : -1;

            // Up to three radii are tried; each retry shrinks the radius when the touch point lies
            // too far along the outline.
            double trialRadius = radius;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (trialRadius < MinFeatureSize) return false;
                double candidateRadius = trialRadius;
                // Residual(t) is the circle centre's signed distance from the outline, positive on
                // the dir side, minus the radius: negative while a circle of that radius at
                // station t still reaches across the outline, zero where it just touches. A
                // non-negative value at the start leaves nothing to bracket.
                if (Residual(startT) >= 0) return false;

                // Marches along the ray in strides of the radius (at least 0.25), at most 32 times
                // and never past maxT, until the residual turns positive; low is the last negative
                // station and high the first positive one.
                double low = startT;
                double high = double.NaN;
                double stride = Math.Max(candidateRadius, 0.25);
                double probeT = startT;
                for (int k = 0; k < 32; k++)
                {
                    bool atEnd = probeT >= maxT - 1e-12;
                    probeT = Math.Min(probeT + stride, maxT);
                    if (Residual(probeT) > 0)
                    {
                        high = probeT;
                        break;
                    }
                    low = probeT;
                    if (atEnd || probeT >= maxT - 1e-12) break;
                }

                double solvedT;
                // No sign change before maxT: the station is fixed at maxT and the radius is
                // bisected instead, down to the largest value that still clears the outline there,
                // which needs a positive residual at radius 0.
                if (double.IsNaN(high))
                {
                    if (CapResidual(0) <= 0) return false;
                    double lo = 0;
                    double hi = candidateRadius;
                    for (int k = 0; k < 48; k++)
                    {
                        double mid = (lo + hi) / 2;
                        if (CapResidual(mid) > 0) lo = mid;
                        else hi = mid;
                    }
                    candidateRadius = lo;
                    if (candidateRadius < MinFeatureSize) return false;
                    solvedT = maxT;
                }
                else
                {
                    // Bisection between the bracketing stations; 48 halvings narrow the interval
                    // far below any document tolerance. The last non-positive station is kept, so
                    // the circle never ends up short of the outline.
                    for (int k = 0; k < 48; k++)
                    {
                        double mid = (low + high) / 2;
                        double residual = Residual(mid);
                        if (Math.Abs(residual) <= 1e-9)
                        {
                            low = mid;
                            break;
                        }
                        if (residual < 0) low = mid;
                        else high = mid;
                    }
                    solvedT = low;
                }

                // The centre sits one radius off the ray toward side at the solved station; its
                // foot on the outline is the tangent point and the end of the arc.
                double centerX = originX + dirX * solvedT + sideX * candidateRadius;
                double centerY = originY + dirY * solvedT + sideY * candidateRadius;
                ClosestOnMeasure(in outline, centerX, centerY, out double footX, out double footY, out int footSegment,
                    out double footParam, out double footDistance, out _);
                if (footDistance < 1e-9) return false;
                double along = DistanceBetween(in outline, segment, param, footSegment, footParam);
                // A touch point farther along the outline than maxAlong from the hit scales the
                // radius by the ratio and retries. Example: along 3 with maxAlong 2 turns radius
                // 1.5 into 1.0.
                if (along > maxAlong)
                {
                    trialRadius *= maxAlong / along;
                    continue;
                }

                // u points from the centre to the arc start and v to the tangent point; their
                // angle is the sweep and the sign of their cross product the turning direction.
                double ux = (originX + dirX * solvedT - centerX) / candidateRadius;
                double uy = (originY + dirY * solvedT - centerY) / candidateRadius;
                double vx = (footX - centerX) / footDistance;
                double vy = (footY - centerY) / footDistance;
                double sweep = Math.Acos(Math.Max(-1, Math.Min(1, ux * vx + uy * vy)));
                if (sweep < 0.001) return false;
                double sign = ux * vy - uy * vx > 0 ? 1 : -1;
                int steps = ArcStepCount(sweep, candidateRadius, docScale);
                double startAngle = Math.Atan2(uy, ux);
                arcStartX = originX + dirX * solvedT;
                arcStartY = originY + dirY * solvedT;
                arcEndX = footX;
                arcEndY = footY;
                endSegment = footSegment;
                endParam = footParam;
                solvedRadius = candidateRadius;
                // Arc points are appended to the caller's path, start and end exactly and inner
                // points by ArcStepCount; the out values let the caller close the polygon.
                path.Add(new PointD(arcStartX, arcStartY));
                for (int k = 1; k < steps; k++)
                {
                    double angle = startAngle + sign * sweep * k / steps;
                    path.Add(new PointD(centerX + candidateRadius * Math.Cos(angle), centerY + candidateRadius * Math.Sin(angle)));
                }
                path.Add(new PointD(arcEndX, arcEndY));
                return true;

                // Declared inside the loop so it reads the current candidateRadius.
                double Residual(double at)
                {
                    ClosestOnMeasure(in outline, originX + dirX * at + sideX * candidateRadius, originY + dirY * at + sideY * candidateRadius,
                        out _, out _, out _, out _, out double distance, out double side);
                    return orientation * (side >= 0 ? 1 : -1) * distance - candidateRadius;
                }
            }
            return false;

            // Residual at station maxT for a trial radius r.
            double CapResidual(double r)
            {
                ClosestOnMeasure(in outline, originX + dirX * maxT + sideX * r, originY + dirY * maxT + sideY * r,
                    out _, out _, out _, out _, out double capDistance, out double capSide);
                return orientation * (capSide >= 0 ? 1 : -1) * capDistance - r;
            }
        }

        /// <summary>
        /// Appends a fillet arc at a corner whose legs leave it along the unit directions in and
        /// out at the given angle. The arc touches each leg at distance tangent from the corner,
        /// its centre lies on the bisector at radius / sin(angle/2), and it sweeps π − angle.
        /// Example: legs at 90° with radius 1 give tangent 1, centre distance about 1.414 and a 90°
        /// sweep. False when the legs point opposite ways and have no bisector.
        /// </summary>
        private static bool TryAppendCornerArc(PathD path, double cornerX, double cornerY, double inX, double inY, double outX, double outY,
            double tangent, double radius, double angle, double docScale, out double startX, out double startY, out double endX, out double endY)
        {
            startX = cornerX + inX * tangent;
            startY = cornerY + inY * tangent;
            endX = cornerX + outX * tangent;
            endY = cornerY + outY * tangent;
            double bisectorX = inX + outX;
            double bisectorY = inY + outY;
            double bisectorLength = Math.Sqrt(bisectorX * bisectorX + bisectorY * bisectorY);
            if (bisectorLength < 1e-9) return false;
            double centerDistance = radius / Math.Sin(angle / 2);
            double centerX = cornerX + bisectorX / bisectorLength * centerDistance;
            double centerY = cornerY + bisectorY / bisectorLength * centerDistance;
            double sweep = Math.PI - angle;
            int steps = ArcStepCount(sweep, radius, docScale);
            double startAngle = Math.Atan2(startY - centerY, startX - centerX);
            // The sign of start × end about the centre picks the shorter way round.
            double sign = (startX - centerX) * (endY - centerY) - (startY - centerY) * (endX - centerX) > 0 ? 1 : -1;
            path.Add(new PointD(startX, startY));
            for (int k = 1; k < steps; k++)
            {
                double a = startAngle + sign * sweep * k / steps;
                path.Add(new PointD(centerX + radius * Math.Cos(a), centerY + radius * Math.Sin(a)));
            }
            path.Add(new PointD(endX, endY));
            return true;
        }

        internal static PathsD BuildJunctionFlares(PolylineCurve curve, bool atStart, double halfWidth, double leftFlare, double rightFlare,
            PolylineCurve host, double hostHalfWidth)
        {
            return BuildJunctionFlares(curve, atStart, halfWidth, leftFlare, rightFlare, host, hostHalfWidth, null);
        }

        /// <summary>
        /// Flares at an end that meets a host path, filling the corner between this path's side
        /// edges and the host's edge. With outlines given, the host is the nearest outline ring;
        /// otherwise it is the host centerline offset by hostHalfWidth, treated as straight near
        /// the junction. Returns null when nothing could be built.
        /// </summary>
        internal static PathsD BuildJunctionFlares(PolylineCurve curve, bool atStart, double halfWidth, double leftFlare, double rightFlare,
            PolylineCurve host, double hostHalfWidth, PathsD outlines)
        {
            if ((leftFlare <= 0 && rightFlare <= 0) || curve == null || host == null) return null;
            if (curve.PointCount < 2 || host.PointCount < 2) return null;
            if (halfWidth <= 1e-9 || hostHalfWidth <= 1e-9) return null;
            if (!TryGetEndDirection(curve, atStart, out Point3d end, out double dirX, out double dirY)) return null;
            if (outlines != null)
                return BuildFlaresAgainstOutline(curve, atStart, end, dirX, dirY, halfWidth, leftFlare, rightFlare, hostHalfWidth, outlines);
            // The host is projected at this end's point, and its straight run there gives the edge
            // line and how far a flare may extend along the host either way.
            if (!TryProjectToStraightRun(host, end.X, end.Y, out double hostX, out double hostY, out double hostDirX, out double hostDirY,
                out double hostBack, out double hostForward)) return null;
            double docScale = PluginSettings.MetersToDocScale();
            double runLength = StraightRunLength(curve, atStart);
            // hostDir × dir tells which side of the host this path leaves from; a near-parallel
            // meeting (below 0.001) has no corner. orientation then picks the host edge facing
            // this path, the host's left edge when positive.
            double cross = hostDirX * dirY - hostDirY * dirX;
            if (Math.Abs(cross) < 0.001) return null;
            double orientation = cross > 0 ? 1 : -1;
            double edgeX = hostX + -hostDirY * orientation * hostHalfWidth;
            double edgeY = hostY + hostDirX * orientation * hostHalfWidth;
            double sideX = atStart ? -dirY : dirY;
            double sideY = atStart ? dirX : -dirX;
            var paths = new PathsD(2);
            AddFlare(sideX, sideY, leftFlare);
            AddFlare(-sideX, -sideY, rightFlare);
            return paths.Count <= 0 ? null : paths;

            // One side: base is the path's side edge at its end, and reach is how far along dir
            // that edge line runs until it meets the host edge line, which places the corner. A
            // negative reach means the host edge lies behind the end, and no flare is built.
            void AddFlare(double towardX, double towardY, double flare)
            {
                if (flare <= 0) return;
                double baseX = end.X + towardX * halfWidth;
                double baseY = end.Y + towardY * halfWidth;
                double denom = dirX * hostDirY - dirY * hostDirX;
                if (Math.Abs(denom) < 1e-6) return;
                double reach = ((edgeX - baseX) * hostDirY - (edgeY - baseY) * hostDirX) / denom;
                if (reach < 0) return;
                double cornerX = baseX + dirX * reach;
                double cornerY = baseY + dirY * reach;
                // out is the host direction pointing toward this side, the second leg of the
                // corner; angle lies between the leg along dir and that leg.
                double facing = hostDirX * towardX + hostDirY * towardY >= 0 ? 1 : -1;
                double outX = hostDirX * facing;
                double outY = hostDirY * facing;
                double angle = Math.Acos(Math.Max(-1, Math.Min(1, dirX * outX + dirY * outY)));
                if (angle < 0.001 || angle > Math.PI - 0.01) return;
                double halfTan = Math.Tan(angle / 2);
                // The tangent length from the flare width, flare / tan(angle/2), is cut to what
                // remains of this path's straight run past the corner and of the host's straight
                // run from the corner in the out direction, each times 0.999. The radius follows
                // as tangent·tan(angle/2), so it equals the flare unless a limit applied. Example:
                // 90° legs and flare 0.5 give tangent 0.5, kept when both runs are longer.
                double byFlare = flare / halfTan;
                double along = (cornerX - hostX) * hostDirX + (cornerY - hostY) * hostDirY;
                double byRun = (runLength - reach) * 0.999;
                double byHost = (facing > 0 ? hostForward - along : hostBack + along) * 0.999;
                double tangent = Math.Min(byFlare, Math.Min(byRun, byHost));
                if (tangent <= 1e-9) return;
                double radius = tangent * halfTan;
                if (radius < MinFeatureSize) return;
                // The inset overlap, at most 0.05, moves the closing points back toward this
                // path's centre (back) and into the host (inward, against the facing edge normal),
                // so the union meets both bodies.
                double inset = Math.Min(Math.Min(0.05, tangent / 2), Math.Min(halfWidth / 2, hostHalfWidth / 2));
                double backX = -towardX;
                double backY = -towardY;
                double inwardX = hostDirY * orientation;
                double inwardY = -hostDirX * orientation;
                var path = new PathD(8);
                if (!TryAppendCornerArc(path, cornerX, cornerY, dirX, dirY, outX, outY, tangent, radius, angle, docScale,
                    out double arcStartX, out double arcStartY, out double arcEndX, out double arcEndY)) return;
                path.Add(new PointD(arcEndX + inwardX * inset, arcEndY + inwardY * inset));
                path.Add(new PointD(cornerX + backX * inset + inwardX * inset, cornerY + backY * inset + inwardY * inset));
                path.Add(new PointD(arcStartX + backX * inset, arcStartY + backY * inset));
                if (Clipper.Area(path) < 0) path.Reverse();
                paths.Add(path);
            }
        }

        /// <summary>
        /// Flares measured against actual outline geometry rather than a straight host. The host is
        /// the outline ring nearest this end, skipping rings with fewer than three points or
        /// non-positive signed area.
        /// </summary>
        private static PathsD BuildFlaresAgainstOutline(PolylineCurve curve, bool atStart, Point3d end, double dirX, double dirY,
            double halfWidth, double leftFlare, double rightFlare, double hostHalfWidth, PathsD outlines)
        {
            PathD nearest = null;
            double best = double.MaxValue;
            foreach (PathD candidate in outlines)
            {
                if (candidate == null || candidate.Count < 3 || Clipper.Area(candidate) <= 0) continue;
                PolylineMeasure candidateMeasure = MeasurePath(candidate);
                ClosestOnMeasure(in candidateMeasure, end.X, end.Y, out _, out _, out _, out _, out double distance, out _);
                if (distance < best)
                {
                    best = distance;
                    nearest = candidate;
                }
            }
            if (nearest == null) return null;

            PolylineMeasure outline = MeasurePath(nearest);
            double docScale = PluginSettings.MetersToDocScale();
            double runLength = StraightRunLength(curve, atStart);
            var hits = new List<(double T, double X, double Y, int Segment, double Param, double Cross)>();
            // A ray from the end point along dir finds the first crossing with positive Cross
            // within 0.999 of this path's straight run; with no such crossing no flare is built.
            CollectRayHits(in outline, end.X, end.Y, dirX, dirY, -1e-9, 0.999 * runLength, hits);
            int first = -1;
            for (int k = 0; k < hits.Count; k++)
            {
                if (hits[k].Cross > 0 && (first < 0 || hits[k].T < hits[first].T)) first = k;
            }
            if (first < 0) return null;
            TangentAt(in outline, hits[first].Segment, hits[first].Param, 0.1 * docScale, out double hitTx, out double hitTy);
            // crossing is the sine of the angle between the path and the outline there; maxReach
            // lets side rays go farther on oblique meetings by (halfWidth + 1) / crossing, with
            // crossing floored at 0.2 so the extra is at most five times that. Example: halfWidth
            // 1 at crossing 0.5 adds 4.
            double crossing = Math.Abs(dirX * hitTy - dirY * hitTx);
            if (crossing < 0.001) return null;
            double maxReach = hits[first].T + (halfWidth + 1) / Math.Max(0.2, crossing);
            double sideX = atStart ? -dirY : dirY;
            double sideY = atStart ? dirX : -dirX;
            var paths = new PathsD(2);
            AddFlare(sideX, sideY, leftFlare);
            AddFlare(-sideX, -sideY, rightFlare);
            return paths.Count <= 0 ? null : paths;

            // For one side, the ray from the path's side edge keeps the farthest qualifying
            // crossing within reach, and the arc search starts at that station.
            void AddFlare(double towardX, double towardY, double flare)
            {
                if (flare <= 0) return;
                double baseX = end.X + towardX * halfWidth;
                double baseY = end.Y + towardY * halfWidth;
                var flareHits = new List<(double T, double X, double Y, int Segment, double Param, double Cross)>();
                CollectRayHits(in outline, baseX, baseY, dirX, dirY, -1e-9, Math.Min(maxReach, 0.999 * runLength), flareHits);
                bool found = false;
                (double T, double X, double Y, int Segment, double Param, double Cross) hit = default;
                foreach (var candidateHit in flareHits)
                {
                    if (candidateHit.Cross > 0 && (!found || candidateHit.T > hit.T))
                    {
                        hit = candidateHit;
                        found = true;
                    }
                }
                if (!found) return;
                TangentAt(in outline, hit.Segment, hit.Param, 0.1 * docScale, out double tx, out double ty);
                double flareCrossing = Math.Abs(dirX * ty - dirY * tx);
                if (flareCrossing < 0.001) return;
                double facing = tx * towardX + ty * towardY >= 0 ? 1 : -1;
                double outX = tx * facing;
                double outY = ty * facing;
                double angle = Math.Acos(Math.Max(-1, Math.Min(1, dirX * outX + dirY * outY)));
                if (angle < 0.001 || angle > Math.PI - 0.01) return;
                // maxAlong bounds how far along the outline the tangent point may lie: (halfWidth
                // + flare + 1) over half the crossing, floored at 0.04, and no more than 0.999 of
                // the outline remaining in the facing direction.
                double maxAlong = Math.Min((halfWidth + flare + 1) / Math.Max(0.04, flareCrossing / 2),
                    0.999 * RemainingLength(in outline, hit.Segment, hit.Param, facing > 0));
                var path = new PathD(16);
                if (!TrySolveFlareArc(baseX, baseY, dirX, dirY, towardX, towardY, hit.T, 0.999 * runLength, in outline, hit.Segment, hit.Param,
                    maxAlong, flare, docScale, path, out double arcStartX, out double arcStartY, out _, out _,
                    out int endSegment, out double endParam, out double solvedRadius)) return;
                // Inset of at most 0.05, half the solved radius, or half of either half width.
                double inset = Math.Min(Math.Min(0.05, solvedRadius / 2), Math.Min(halfWidth / 2, hostHalfWidth / 2));
                double backX = -towardX;
                double backY = -towardY;
                // The polygon closes by following the outline back from the tangent point to the
                // side hit, each vertex shifted by inset, then returns to the arc start moved back
                // toward the path centre.
                foreach (var vertex in VerticesAlong(in outline, endSegment, endParam, hit.Segment, hit.Param))
                {
                    var moved = InsetPoint(vertex.X, vertex.Y, vertex.Index, 0);
                    path.Add(new PointD(moved.X, moved.Y));
                }
                var hitMoved = InsetPoint(hit.X + backX * inset, hit.Y + backY * inset, hit.Segment, hit.Param);
                path.Add(new PointD(hitMoved.X, hitMoved.Y));
                path.Add(new PointD(arcStartX + backX * inset, arcStartY + backY * inset));
                if (Clipper.Area(path) < 0) path.Reverse();
                paths.Add(path);

                (double X, double Y) InsetPoint(double x, double y, int segment, double param)
                {
                    // Shifts by inset along the left normal (−ty, tx) of the outline's smoothed
                    // tangent at that position.
                    TangentAt(in outline, segment, param, 0.1 * docScale, out double itx, out double ity);
                    return (x - ity * inset, y + itx * inset);
                }
            }
        }

        /// <summary>
        /// Looks for other paths that the ends of this path run into: the end must lie
        /// within half the path width of the candidate at about the same elevation.
        /// </summary>
        public static GradingResult FindEndCaps(PolylineCurve curve, PathData data, IReadOnlyList<PolylineCurve> candidates)
        {
            if (curve == null || data == null || curve.PointCount < 2) return null;
            if (candidates == null || candidates.Count == 0) return null;
            // halfWidth in document units; it is also the search radius around each end tip.
            double docScale = PluginSettings.MetersToDocScale();
            double halfWidth = data.Width * docScale / 2;
            if (halfWidth <= 1e-9) return null;
            // The model tolerance is used for the end-segment test and the sample spacing serves
            // as the elevation tolerance.
            double tolerance = GradingGeometry.GetModelTolerance();
            double zTolerance = GradingGeometry.GetSampleSpacing();
            int pointCount = curve.PointCount;
            PolylineCurve startCap = FindCap(true);
            PolylineCurve endCap = FindCap(false);
            // The start end pairs with LeftCurve and the far end with RightCurve; null when
            // neither end found a candidate.
            if (startCap == null && endCap == null) return null;
            return new GradingResult { LeftCurve = startCap, RightCurve = endCap };

            // Checks candidates in list order and returns the first whose DistanceToPolyline from
            // the tip is at most halfWidth, whose centerline elevation at the nearest point is
            // within zTolerance of the tip, and for which SegmentNearPolyline accepts the segment
            // from the tip to its neighbour within the model tolerance.
            PolylineCurve FindCap(bool atStart)
            {
                Point3d tip = atStart ? curve.Point(0) : curve.Point(pointCount - 1);
                Point3d next = atStart ? curve.Point(1) : curve.Point(pointCount - 2);
                foreach (PolylineCurve candidate in candidates)
                {
                    if (candidate == null || candidate.PointCount < 2 || GradingGeometry.DistanceToPolyline(tip.X, tip.Y, candidate) > halfWidth) continue;
                    double z = ElevationAt(tip.X, tip.Y, candidate);
                    if (Math.Abs(tip.Z - z) > zTolerance || !GradingGeometry.SegmentNearPolyline(tip.X, tip.Y, next.X, next.Y, candidate, tolerance)) continue;
                    return candidate;
                }
                return null;
            }
        }

        /// <summary>
        /// Trims at the path's own width.
        /// </summary>
        internal static PolylineCurve TrimToCaps(PolylineCurve curve, PathData data, GradingResult caps)
        {
            return TrimToCaps(curve, data, caps, -1);
        }

        /// <summary>
        /// Shortens the path at each capped end so that its full width stays clear of
        /// the path it runs into.
        /// </summary>
        internal static PolylineCurve TrimToCaps(PolylineCurve curve, PathData data, GradingResult caps, double halfWidthOverride)
        {
            // The same curve instance comes back when there is nothing to trim or neither end
            // could be trimmed.
            if (caps == null || !caps.HasCurve || curve == null || data == null) return curve;
            if (curve.PointCount < 2) return curve;
            double docScale = PluginSettings.MetersToDocScale();
            // A positive override replaces the width from data, which lets OffsetSide trim for the
            // wider band.
            double halfWidth = halfWidthOverride > 0 ? halfWidthOverride : data.Width * docScale / 2;
            if (halfWidth <= 1e-9) return curve;
            double clearance = EndTrimLength(halfWidth);
            var points = new List<Point3d>(curve.PointCount);
            for (int i = 0; i < curve.PointCount; i++) points.Add(curve.Point(i));
            bool changed = false;
            // The start is trimmed first; both trims edit the shared points list, so the end trim
            // sees the shortened line and PointsLength reflects it.
            TrimToCap(true, caps.LeftCurve);
            TrimToCap(false, caps.RightCurve);
            if (!changed) return curve;
            return new PolylineCurve(points);

            // Current plan length of the working points.
            double PointsLength()
            {
                double total = 0;
                for (int j = 0; j < points.Count - 1; j++)
                {
                    double dx = points[j + 1].X - points[j].X;
                    double dy = points[j + 1].Y - points[j].Y;
                    total += Math.Sqrt(dx * dx + dy * dy);
                }
                return total;
            }

            // Trims one end against its cap curve. On success the points list is replaced and that
            // end's capped flag in caps is set; every early return leaves both untouched.
            void TrimToCap(bool atStart, PolylineCurve cap)
            {
                if (cap == null || points.Count < 2) return;
                double hitAlong = double.NaN;
                double dirX = 0;
                double dirY = 0;
                int capSegment = -1;
                double capParam = 0;
                double walked = 0;
                // Walks segments from this end inward and stops at the first that touches the cap
                // within 1e-6. On that segment the touch nearest its end-side point is kept;
                // hitAlong is the plan distance from the end to it, dir the segment direction, and
                // capSegment and capParam the touch place on the cap.
                for (int k = 0; k < points.Count - 1 && double.IsNaN(hitAlong); k++)
                {
                    int i0 = atStart ? k : points.Count - 1 - k;
                    int i1 = atStart ? k + 1 : points.Count - 2 - k;
                    Point3d a = points[i0];
                    Point3d b = points[i1];
                    double ex = b.X - a.X;
                    double ey = b.Y - a.Y;
                    double len = Math.Sqrt(ex * ex + ey * ey);
                    if (len < 1e-9) continue;
                    double best = double.MaxValue;
                    for (int j = 0; j < cap.PointCount - 1; j++)
                    {
                        Point3d c0 = cap.Point(j);
                        Point3d c1 = cap.Point(j + 1);
                        var (gap, qx, qy) = GradingGeometry.ClosestSegmentPoints(a.X, a.Y, b.X, b.Y, c0.X, c0.Y, c1.X, c1.Y);
                        if (gap > 1e-6) continue;
                        double along = ((qx - a.X) * ex + (qy - a.Y) * ey) / len;
                        if (along < best)
                        {
                            best = along;
                            hitAlong = walked + along;
                            dirX = ex / len;
                            dirY = ey / len;
                            capSegment = j;
                            double cx = c1.X - c0.X;
                            double cy = c1.Y - c0.Y;
                            double lenSq = cx * cx + cy * cy;
                            capParam = lenSq > 1e-18 ? Math.Max(0, Math.Min(1, ((qx - c0.X) * cx + (qy - c0.Y) * cy) / lenSq)) : 0;
                        }
                    }
                    walked += len;
                }

                // When the path does not reach the cap, a line through the tip along the end
                // direction is used instead; a hit behind the tip is accepted and gives a negative
                // hitAlong. The search reaches 4·halfWidth + 1.
                if (double.IsNaN(hitAlong))
                {
                    Point3d tip = atStart ? points[0] : points[points.Count - 1];
                    Point3d inner = atStart ? points[1] : points[points.Count - 2];
                    double fx = inner.X - tip.X;
                    double fy = inner.Y - tip.Y;
                    double flen = Math.Sqrt(fx * fx + fy * fy);
                    if (flen < 1e-9) return;
                    double ux = fx / flen;
                    double uy = fy / flen;
                    if (!TryRayHitPolyline(cap, tip.X, tip.Y, ux, uy, halfWidth * 4 + 1, out double hitX, out double hitY,
                        out capSegment, out capParam)) return;
                    hitAlong = (hitX - tip.X) * ux + (hitY - tip.Y) * uy;
                    dirX = ux;
                    dirY = uy;
                }

                PolylineMeasure capMeasure = MeasurePolyline(cap);
                // crossing is the sine of the meeting angle between the cap's smoothed tangent and
                // dir; below 0.05, about 3°, the meeting is too shallow to trim.
                TangentAt(in capMeasure, capSegment, capParam, 0.1 * docScale, out double tx, out double ty);
                double crossing = tx * dirY - ty * dirX;
                if (Math.Abs(crossing) < 0.05) return;
                double sign = crossing > 0 ? 1 : -1;
                // The cap normal is turned to point along dir, from the cap into the path, which
                // makes approach = dir·normal equal to |crossing|.
                double normalX = -ty * sign;
                double normalY = tx * sign;
                double approach = dirX * normalX + dirY * normalY;
                if (approach < 0.05) return;
                // spread is how far the path's side corners stand off the cut line toward the cap,
                // |side·normal|·halfWidth, zero for a square meeting; setback is the distance
                // along the path that keeps the nearer corner clearance away. Example: halfWidth 1
                // meeting at 30° has approach 0.5 and spread 0.866, so setback = (0.05 + 0.866) /
                // 0.5 ≈ 1.83.
                double sideX = atStart ? -dirY : dirY;
                double sideY = atStart ? dirX : -dirX;
                double spread = Math.Abs(sideX * normalX + sideY * normalY) * halfWidth;
                double setback = (clearance + spread) / approach;
                double baseCut = hitAlong + setback;
                // After a cut, inner vertices closer than this to the new tip are dropped so the
                // end direction used later does not come from a tiny stub; at least 0.5, or
                // 0.4·halfWidth.
                double minSpacing = Math.Max(0.5, halfWidth * 0.4);
                double extra = 0;
                double lastCut = double.NaN;
                double lastGap = double.NaN;
                // Up to ten tries: cut a copy, measure the actual gap from both new end corners to
                // the cap along the cap normal, and accept when the smaller gap reaches
                // 0.9·clearance. A negative cut, or one longer than 90% of the current length,
                // gives up.
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    double cut = baseCut + extra;
                    if (cut < 0 || cut > PointsLength() * 0.9) return;
                    var trimmed = new List<Point3d>(points);
                    // TrimEnd fails when the cut would consume the whole line.
                    if (!TrimEnd(trimmed, atStart, cut)) return;
                    while (trimmed.Count >= 3)
                    {
                        int tipIndex = atStart ? 0 : trimmed.Count - 1;
                        int nextIndex = atStart ? 1 : trimmed.Count - 2;
                        double sx = trimmed[nextIndex].X - trimmed[tipIndex].X;
                        double sy = trimmed[nextIndex].Y - trimmed[tipIndex].Y;
                        if (sx * sx + sy * sy >= minSpacing * minSpacing) break;
                        trimmed.RemoveAt(nextIndex);
                    }

                    int first = atStart ? 0 : trimmed.Count - 1;
                    int second = atStart ? 1 : trimmed.Count - 2;
                    double gx = trimmed[second].X - trimmed[first].X;
                    double gy = trimmed[second].Y - trimmed[first].Y;
                    double glen = Math.Sqrt(gx * gx + gy * gy);
                    if (glen < 1e-9) return;
                    gx /= glen;
                    gy /= glen;
                    double minGap = double.MaxValue;
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // The two end corners sit halfWidth either side of the new tip,
                        // perpendicular to the new end segment.
                        double px = trimmed[first].X - gy * side * halfWidth;
                        double py = trimmed[first].Y + gx * side * halfWidth;
                        ClosestOnMeasure(in capMeasure, px, py, out double footX, out double footY, out int footSegment,
                            out double footParam, out _, out _);
                        TangentAt(in capMeasure, footSegment, footParam, 0.1 * docScale, out double ftx, out double fty);
                        double fnx = -fty;
                        double fny = ftx;
                        if (fnx * normalX + fny * normalY < 0)
                        {
                            fnx = -fnx;
                            fny = -fny;
                        }
                        // The gap is measured along the cap normal at each corner's foot, turned
                        // the same way as normal, so a corner past the cap gives a negative gap.
                        minGap = Math.Min(minGap, (px - footX) * fnx + (py - footY) * fny);
                    }

                    if (minGap >= clearance * 0.9)
                    {
                        points.Clear();
                        points.AddRange(trimmed);
                        changed = true;
                        if (atStart) caps.LeftCapped = true;
                        else caps.RightCapped = true;
                        return;
                    }

                    // Otherwise the cut is extended by a secant step: the gap gained per unit of
                    // extra cut is estimated from the last two tries, or taken as approach on the
                    // first, and the step aims at 1.5·clearance plus 0.01. A slope at or below
                    // 0.005 means cutting no longer opens the gap, so this end stays untrimmed.
                    // Example: a first try with approach 0.5, gap 0.01 and clearance 0.05 adds
                    // (0.075 − 0.01) / 0.5 + 0.01 = 0.14.
                    double slope = approach;
                    if (!double.IsNaN(lastCut) && cut > lastCut + 1e-9)
                    {
                        slope = (minGap - lastGap) / (cut - lastCut);
                        if (slope <= 0.005) return;
                    }
                    lastCut = cut;
                    lastGap = minGap;
                    // The slope is held within 0.02 and 1, so each step lies between the shortfall
                    // and fifty times it, plus 0.01.
                    extra += (1.5 * clearance - minGap) / Math.Max(Math.Min(slope, 1), 0.02) + 0.01;
                }
            }
        }

        /// <summary>
        /// Removes a plan length from one end of the list in place, dropping whole end segments and
        /// then moving the new end point along the next one with Z interpolated. False when the
        /// length is about zero or at least the whole line, since two points always remain; the
        /// list may already be shortened by then, which is why TrimToCap works on a copy.
        /// </summary>
        private static bool TrimEnd(List<Point3d> points, bool atStart, double length)
        {
            if (length <= 1e-9) return false;
            double remaining = length;
            while (points.Count >= 2)
            {
                int endIndex = atStart ? 0 : points.Count - 1;
                int nextIndex = atStart ? 1 : points.Count - 2;
                Point3d a = points[endIndex];
                Point3d b = points[nextIndex];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (remaining < len - 1e-9)
                {
                    double t = remaining / len;
                    points[endIndex] = new Point3d(a.X + dx * t, a.Y + dy * t, a.Z + (b.Z - a.Z) * t);
                    return true;
                }
                if (points.Count == 2) return false;
                points.RemoveAt(endIndex);
                remaining -= len;
            }
            return false;
        }

        /// <summary>
        /// Builds the outline at halfWidth for a trimmed curve, returning the polygons and, through
        /// out values, the flares drawn, any cap pieces and whether a union produced the result. An
        /// end counts as capped only when it has a cap curve, its flag was set by TrimToCaps, and
        /// it is not skipped; skipped ends also lose their flares.
        /// </summary>
        internal static PathsD BuildOutline(PolylineCurve curve, PathData data, double halfWidth, double docScale, in Flares flares,
            GradingResult caps, bool skipStart, bool skipEnd, out Flares usedFlares, out PathsD capPaths, out bool merged)
        {
            bool capStart = !skipStart && caps?.LeftCurve != null && caps.LeftCapped;
            bool capEnd = !skipEnd && caps?.RightCurve != null && caps.RightCapped;
            capPaths = null;
            usedFlares = skipStart || skipEnd
                ? new Flares(skipStart ? 0 : flares.LeftNearFlare, skipStart ? 0 : flares.LeftFarFlare,
                    skipEnd ? 0 : flares.RightNearFlare, skipEnd ? 0 : flares.RightFarFlare)
                : flares;
            // Without caps, merged is true when flares exist or a skipped end forced the patch
            // route in BuildOffsetPaths; callers then grow this outline instead of offsetting the
            // centerline again.
            if (!capStart && !capEnd)
            {
                merged = flares.HasFlare || data.Count != 0 && (skipStart || skipEnd);
                return BuildOffsetPaths(curve, halfWidth, data.Divisions, data.Count, in usedFlares, docScale, skipStart, skipEnd);
            }

            merged = true;
            // A capped end's flares are left to BuildCapOutline, and the body gets a flat butt end
            // there by treating that end as skipped.
            usedFlares = new Flares(
                capStart || skipStart ? 0 : flares.LeftNearFlare,
                capStart || skipStart ? 0 : flares.LeftFarFlare,
                capEnd || skipEnd ? 0 : flares.RightNearFlare,
                capEnd || skipEnd ? 0 : flares.RightFarFlare);
            PathsD body = BuildOffsetPaths(curve, halfWidth, data.Divisions, data.Count, in usedFlares, docScale, skipStart || capStart, skipEnd || capEnd);
            capPaths = new PathsD();
            if (capStart)
            {
                PathsD startPaths = BuildCapOutline(curve, true, halfWidth, flares.LeftNearFlare, flares.LeftFarFlare, caps.LeftCurve);
                if (startPaths != null) capPaths.AddRange(startPaths);
            }
            if (capEnd)
            {
                PathsD endPaths = BuildCapOutline(curve, false, halfWidth, flares.RightNearFlare, flares.RightFarFlare, caps.RightCurve);
                if (endPaths != null) capPaths.AddRange(endPaths);
            }
            // If no cap piece could be built the body stands alone and capPaths is reported as
            // null.
            if (capPaths.Count == 0)
            {
                capPaths = null;
                return body;
            }
            var all = new PathsD(body.Count + capPaths.Count);
            all.AddRange(body);
            all.AddRange(capPaths);
            // Body and cap pieces are joined by a NonZero union.
            return Clipper.Union(all, FillRule.NonZero);
        }

        /// <summary>
        /// Builds the piece of outline that joins a trimmed path end to the path it runs into,
        /// with optional flared corners on either side.
        /// </summary>
        internal static PathsD BuildCapOutline(PolylineCurve curve, bool atStart, double halfWidth, double leftFlare, double rightFlare, PolylineCurve cap)
        {
            if (curve == null || cap == null) return null;
            if (curve.PointCount < 2 || cap.PointCount < 2) return null;
            if (halfWidth <= 1e-9) return null;
            if (!TryGetEndDirection(curve, atStart, out Point3d end, out double dirX, out double dirY)) return null;
            double docScale = PluginSettings.MetersToDocScale();
            // The ray toward the cap may reach past the straight run by 4·halfWidth + 1.
            double runLength = StraightRunLength(curve, atStart);
            double clearance = EndTrimLength(halfWidth);
            double reach = runLength + 4 * halfWidth + 1;
            PolylineMeasure capMeasure = MeasurePolyline(cap);
            // The centre ray must hit the cap, and the cap's tangent there must cross dir at a
            // sine of at least 0.05.
            if (!TryRayHitPolyline(cap, end.X, end.Y, dirX, dirY, reach, out _, out _, out int hitSegment, out double hitParam)) return null;
            TangentAt(in capMeasure, hitSegment, hitParam, 0.1 * docScale, out double capTx, out double capTy);
            double crossing = Math.Abs(capTx * dirY - capTy * dirX);
            if (crossing < 0.05) return null;
            // When DistanceToPolyline puts the end within 0.9·clearance of the cap, or
            // PolylinesNear finds the curve within 1e-6 of it, the end was not trimmed clear and
            // no piece is built.
            if (GradingGeometry.DistanceToPolyline(end.X, end.Y, cap) < clearance * 0.9) return null;
            if (GradingGeometry.PolylinesNear(curve, cap, 1e-6)) return null;
            double sideX = atStart ? -dirY : dirY;
            double sideY = atStart ? dirX : -dirX;
            // Both side edges must hit the cap, and neither hit may lie farther along the cap from
            // the centre hit than maxAlong, which grows for shallow meetings: (halfWidth + largest
            // flare + 1) over half the crossing, floored at 0.04.
            bool leftHit = TryRayHitPolyline(cap, end.X + sideX * halfWidth, end.Y + sideY * halfWidth, dirX, dirY, reach,
                out double leftX, out double leftY, out int leftSegment, out double leftParam);
            bool rightHit = TryRayHitPolyline(cap, end.X - sideX * halfWidth, end.Y - sideY * halfWidth, dirX, dirY, reach,
                out double rightX, out double rightY, out int rightSegment, out double rightParam);
            if (!leftHit || !rightHit) return null;
            double maxAlong = (halfWidth + Math.Max(leftFlare, rightFlare) + 1) / Math.Max(0.04, crossing / 2);
            if (DistanceBetween(in capMeasure, hitSegment, hitParam, leftSegment, leftParam) > maxAlong) return null;
            if (DistanceBetween(in capMeasure, hitSegment, hitParam, rightSegment, rightParam) > maxAlong) return null;

            // The body piece runs from the left hit along the cap's vertices to the right hit,
            // then back to the path's end corners moved clearance along dir, so it overlaps the
            // trimmed body by clearance.
            var paths = new PathsD(3);
            var body = new PathD(6) { new PointD(leftX, leftY) };
            foreach (PointD vertex in VerticesBetween(cap, leftSegment, leftParam, rightSegment, rightParam)) body.Add(vertex);
            body.Add(new PointD(rightX, rightY));
            body.Add(new PointD(end.X - sideX * halfWidth + dirX * clearance, end.Y - sideY * halfWidth + dirY * clearance));
            body.Add(new PointD(end.X + sideX * halfWidth + dirX * clearance, end.Y + sideY * halfWidth + dirY * clearance));
            if (Clipper.Area(body) < 0) body.Reverse();
            paths.Add(body);
            AddFlare(sideX, sideY, leftFlare, leftX, leftY, leftSegment, leftParam);
            AddFlare(-sideX, -sideY, rightFlare, rightX, rightY, rightSegment, rightParam);
            return paths.Count <= 0 ? null : paths;

            // A flare at a cap corner: the cap's tangent there, turned toward this side, is the
            // second leg, and the arc search starts at the corner's station on the side-edge line,
            // which is negative when the corner lies behind base.
            void AddFlare(double towardX, double towardY, double flare, double cornerX, double cornerY, int cornerSegment, double cornerParam)
            {
                if (flare <= 0) return;
                TangentAt(in capMeasure, cornerSegment, cornerParam, 0.1 * docScale, out double tx, out double ty);
                double facing = tx * towardX + ty * towardY >= 0 ? 1 : -1;
                double outX = tx * facing;
                double outY = ty * facing;
                double angle = Math.Acos(Math.Max(-1, Math.Min(1, dirX * outX + dirY * outY)));
                if (angle < 0.001 || angle > Math.PI - 0.01) return;
                double baseX = end.X + towardX * halfWidth;
                double baseY = end.Y + towardY * halfWidth;
                double startT = (cornerX - baseX) * dirX + (cornerY - baseY) * dirY;
                double alongLimit = Math.Min(maxAlong, 0.999 * RemainingLength(in capMeasure, cornerSegment, cornerParam, facing > 0));
                var path = new PathD(16);
                if (!TrySolveFlareArc(baseX, baseY, dirX, dirY, towardX, towardY, startT, 0.999 * runLength, in capMeasure, cornerSegment,
                    cornerParam, alongLimit, flare, docScale, path, out double arcStartX, out double arcStartY, out _, out _,
                    out int endSegment, out double endParam, out _)) return;
                double backX = -towardX;
                double backY = -towardY;
                // The polygon closes along the cap's vertices from the tangent point back to the
                // corner, then through the corner to two points moved back toward the path centre
                // by clearance and pushed clear of the cap.
                foreach (PointD vertex in VerticesBetween(cap, endSegment, endParam, cornerSegment, cornerParam)) path.Add(vertex);
                var cornerPushed = PushClear(cornerX + backX * clearance, cornerY + backY * clearance);
                var startPushed = PushClear(arcStartX + backX * clearance, arcStartY + backY * clearance);
                path.Add(new PointD(cornerX, cornerY));
                path.Add(new PointD(cornerPushed.X, cornerPushed.Y));
                path.Add(new PointD(startPushed.X, startPushed.Y));
                if (Clipper.Area(path) < 0) path.Reverse();
                paths.Add(path);
            }

            (double X, double Y) PushClear(double x, double y)
            {
                // Moves a point along the cap normal turned toward dir until it lies at least 0.01
                // on the path side of the cap; points already clear stay. Example: depth −0.02 is
                // pushed 0.03.
                ClosestOnMeasure(in capMeasure, x, y, out double qx, out double qy, out int footSegment, out double footParam, out _, out _);
                TangentAt(in capMeasure, footSegment, footParam, 0.1 * docScale, out double ptx, out double pty);
                double nx = -pty;
                double ny = ptx;
                if (nx * dirX + ny * dirY < 0)
                {
                    nx = -nx;
                    ny = -ny;
                }
                double depth = (x - qx) * nx + (y - qy) * ny;
                double push = 0.01 - depth;
                return push > 0 ? (x + nx * push, y + ny * push) : (x, y);
            }
        }

        /// <summary>
        /// Offsets the centerline as an open Clipper path, dropping Z, by halfWidth with the given
        /// join and end codes. The result can hold more than one ring.
        /// </summary>
        internal static PathsD OffsetPolyline(PolylineCurve curve, double halfWidth, int joinType, int endType)
        {
            int count = curve.PointCount;
            var path = new PathD(count);
            for (int i = 0; i < count; i++)
            {
                Point3d p = curve.Point(i);
                path.Add(new PointD(p.X, p.Y));
            }
            var paths = new PathsD { path };
            return Clipper.InflatePaths(paths, halfWidth, CurveJoinType(joinType), CurveEndType(endType), 2.0, 2, 0.0);
        }

        /// <summary>
        /// Single largest ring of the plain offset.
        /// </summary>
        private static PathD OffsetOutline(PolylineCurve curve, double halfWidth, int joinType, int endType)
        {
            return LargestPath(OffsetPolyline(curve, halfWidth, joinType, endType));
        }

        /// <summary>
        /// Ring with the largest absolute area, so orientation does not matter; null for null,
        /// empty or zero-area input.
        /// </summary>
        internal static PathD LargestPath(PathsD paths)
        {
            if (paths == null) return null;
            PathD largest = null;
            double largestArea = 0;
            foreach (PathD path in paths)
            {
                double area = Math.Abs(Clipper.Area(path));
                if (area > largestArea)
                {
                    largestArea = area;
                    largest = path;
                }
            }
            return largest;
        }

        /// <summary>
        /// Index of the ring vertex nearest a plan point; the first wins on ties.
        /// </summary>
        private static int ClosestVertex(PathD path, double x, double y)
        {
            int index = 0;
            double best = double.MaxValue;
            for (int i = 0; i < path.Count; i++)
            {
                double dx = path[i].x - x;
                double dy = path[i].y - y;
                double d = dx * dx + dy * dy;
                if (d < best)
                {
                    best = d;
                    index = i;
                }
            }
            return index;
        }

        /// <summary>
        /// Vertices from index from forward to index to inclusive, wrapping past the end of the
        /// ring; the count limit stops the walk if to is never reached.
        /// </summary>
        private static List<PointD> WalkPath(PathD path, int from, int to)
        {
            int count = path.Count;
            var points = new List<PointD>();
            int index = from;
            do
            {
                points.Add(path[index]);
                if (index == to) break;
                index = (index + 1) % count;
            } while (points.Count <= count + 1);
            return points;
        }

        /// <summary>
        /// Unit left normal of the first segment; (0, 1) when it has no length.
        /// </summary>
        private static (double X, double Y) StartNormal(PolylineCurve curve)
        {
            Point3d a = curve.Point(0);
            Point3d b = curve.Point(1);
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-12) return (0, 1);
            return (-dy / len, dx / len);
        }

        /// <summary>
        /// Unit left normal of the last segment; (0, 1) when it has no length.
        /// </summary>
        private static (double X, double Y) EndNormal(PolylineCurve curve)
        {
            int count = curve.PointCount;
            Point3d a = curve.Point(count - 2);
            Point3d b = curve.Point(count - 1);
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-12) return (0, 1);
            return (-dy / len, dx / len);
        }

        /// <summary>
        /// Whether index lies on the cyclic range from from forward to to, ends included.
        /// </summary>
        private static bool IsBetween(int from, int to, int index, int count)
        {
            if (from == index || to == index) return true;
            if (from <= to) return index > from && index < to;
            return index > from || index < to;
        }

        /// <summary>Splits a closed outline into its left and right side runs.</summary>
        private static (List<PointD> Left, List<PointD> Right) SplitOutline(PolylineCurve curve, PathD outline, double offset, in Flares flares = default)
        {
            var (startNx, startNy) = StartNormal(curve);
            var (endNx, endNy) = EndNormal(curve);
            Point3d first = curve.Point(0);
            Point3d last = curve.Point(curve.PointCount - 1);
            // The four corners are the outline vertices nearest the points offset from each
            // centerline end along the end normals by offset plus that corner's flare:
            // LeftNearFlare and LeftFarFlare at the start, RightNearFlare and RightFarFlare at the
            // end.
            int startLeft = ClosestVertex(outline, first.X + startNx * (offset + flares.LeftNearFlare), first.Y + startNy * (offset + flares.LeftNearFlare));
            int endLeft = ClosestVertex(outline, last.X + endNx * (offset + flares.RightNearFlare), last.Y + endNy * (offset + flares.RightNearFlare));
            int endRight = ClosestVertex(outline, last.X - endNx * (offset + flares.RightFarFlare), last.Y - endNy * (offset + flares.RightFarFlare));
            int startRight = ClosestVertex(outline, first.X - startNx * (offset + flares.LeftFarFlare), first.Y - startNy * (offset + flares.LeftFarFlare));
            int count = outline.Count;

            // The left run goes forward from its start corner to its end corner unless that way
            // passes a right corner; it then walks the other way and is reversed, so it still runs
            // from the start end to the far end. The right run is found the same way.
            bool leftReversed = IsBetween(startLeft, endLeft, startRight, count) || IsBetween(startLeft, endLeft, endRight, count);
            List<PointD> left = WalkPath(outline, startLeft, endLeft);
            if (leftReversed)
            {
                left = WalkPath(outline, endLeft, startLeft);
                left.Reverse();
            }

            bool rightReversed = IsBetween(startRight, endRight, startLeft, count) || IsBetween(startRight, endRight, endLeft, count);
            List<PointD> right = WalkPath(outline, startRight, endRight);
            if (rightReversed)
            {
                right = WalkPath(outline, endRight, startRight);
                right.Reverse();
            }
            return (left, right);
        }

        /// <summary>
        /// Centerline elevation under a plan point: Z interpolated at the closest point of the
        /// closest segment, whatever the sideways distance.
        /// </summary>
        internal static double ElevationAt(double x, double y, PolylineCurve curve)
        {
            var (segment, param, _) = ClosestSegment(x, y, curve);
            double z0 = curve.Point(segment).Z;
            double z1 = curve.Point(segment + 1).Z;
            return z0 + param * (z1 - z0);
        }

        /// <summary>
        /// Gives each plan point the centerline elevation under it plus a fixed vertical offset.
        /// </summary>
        private static List<Point3d> LiftToCurve(List<PointD> points, PolylineCurve curve, double offset)
        {
            var lifted = new List<Point3d>(points.Count);
            foreach (PointD p in points)
            {
                double z = ElevationAt(p.x, p.y, curve);
                lifted.Add(new Point3d(p.x, p.y, z + offset));
            }
            return lifted;
        }

        /// <summary>
        /// Heights of the left and right edges relative to the centerline for Steps 1 (cross
        /// slope); other settings give none. rise = halfWidth·Offset / 100, with UseSmoothing
        /// choosing which side is high. Example: halfWidth 1.5 and Offset 2 give 0.03: left +0.03
        /// and right −0.03 when UseSmoothing is false.
        /// </summary>
        private static (double Left, double Right) CrossSlopeOffsets(double halfWidth, PathData data)
        {
            if (data.Steps != 1) return (0, 0);
            double rise = halfWidth * (data.Offset / 100);
            return !data.UseSmoothing ? (rise, -rise) : (-rise, rise);
        }

        /// <summary>
        /// Copy of the centerline points raised by dz.
        /// </summary>
        private static List<Point3d> OffsetVertically(PolylineCurve curve, double dz)
        {
            int count = curve.PointCount;
            var points = new List<Point3d>(count);
            for (int i = 0; i < count; i++)
            {
                Point3d p = curve.Point(i);
                points.Add(new Point3d(p.X, p.Y, p.Z + dz));
            }
            return points;
        }

        /// <summary>
        /// Adds every ring other than the outer one that has at least three points as a closed 3D
        /// contour, lifted by the full surface profile or by centerline elevation alone. Nothing is
        /// added when there is at most one ring.
        /// </summary>
        private static void AddInnerLoops(List<List<Point3d>> contours, PathsD paths, PathD outer, PolylineCurve curve, PathData data,
            double halfWidth, double docScale, bool useProfile)
        {
            if (paths == null || paths.Count <= 1) return;
            foreach (PathD loop in paths)
            {
                if (ReferenceEquals(loop, outer) || loop.Count < 3) continue;
                var points = new List<Point3d>(loop.Count + 1);
                foreach (PointD p in loop)
                {
                    double z = useProfile ? SurfaceElevationAt(p.x, p.y, curve, data, halfWidth, docScale) : ElevationAt(p.x, p.y, curve);
                    points.Add(new Point3d(p.x, p.y, z));
                }
                // The first point is repeated to close the loop.
                points.Add(points[0]);
                contours.Add(points);
            }
        }

        /// <summary>
        /// Removes a plan length from both ends: new endpoints are interpolated at that distance,
        /// and inner vertices are kept when farther than it from both ends. Null when the line is
        /// not longer than twice the length.
        /// </summary>
        private static List<Point3d> TrimBothEnds(List<Point3d> points, double length)
        {
            if (points == null || points.Count < 2) return null;
            double total = 0;
            for (int i = 1; i < points.Count; i++) total += HorizontalDistance(points[i - 1], points[i]);
            if (total <= 2 * length + 1e-9) return null;
            Point3d start = PointAtLength(points, true, length);
            Point3d end = PointAtLength(points, false, length);
            var trimmed = new List<Point3d>(points.Count) { start };
            double along = 0;
            for (int i = 1; i < points.Count - 1; i++)
            {
                along += HorizontalDistance(points[i - 1], points[i]);
                if (along > length && total - along > length) trimmed.Add(points[i]);
            }
            trimmed.Add(end);
            return trimmed.Count < 2 ? null : trimmed;
        }

        public static List<List<Point3d>> BuildContours(PolylineCurve curve, PathData data)
        {
            return BuildContours(curve, data, null);
        }

        /// <summary>
        /// Edge, band and crown lines of the path, lifted onto its surface.
        /// </summary>
        public static List<List<Point3d>> BuildContours(PolylineCurve curve, PathData data, GradingResult caps)
        {
            var contours = new List<List<Point3d>>();
            if (curve == null || data == null || curve.PointCount < 2) return contours;
            // Fillet before trim, so the trim measures against the rounded line; neither step
            // edits the caller's curve.
            curve = FilletCorners(curve, data);
            curve = TrimToCaps(curve, data, caps);
            double docScale = PluginSettings.MetersToDocScale();
            double halfWidth = data.Width * docScale / 2;
            double spacing = data.Spacing * docScale;
            // A positive spacing adds an outer band around the path.
            bool hasBand = spacing > 1e-9;
            Flares flares = MeasureFlares(curve, data, docScale);
            PathsD capPaths = null;
            bool merged = false;

            if (hasBand)
            {
                double outerOffset = halfWidth + spacing;
                PathsD inner = BuildOutline(curve, data, halfWidth, docScale, in flares, caps, false, false, out Flares usedFlares, out capPaths, out merged);
                PathsD outer = OffsetWithFlares(curve, data, halfWidth, spacing, docScale, caps, inner, merged, false, false);
                // When the outline came from a union, has cap pieces or data.Count is nonzero, the
                // rings are traced whole by AddOutlineContours rather than split into left and
                // right runs. For Steps 2 the crown line is the centerline raised by
                // data.Tolerance, shortened at both ends by the end trim length.
                if (capPaths != null || merged || data.Count != 0)
                {
                    AddOutlineContours(inner, halfWidth, true);
                    AddOutlineContours(outer, outerOffset, false);
                    if (data.Steps == 2)
                    {
                        List<Point3d> crown = TrimBothEnds(OffsetVertically(curve, data.Tolerance * docScale), EndTrimLength(halfWidth));
                        if (crown != null) contours.Add(crown);
                    }
                    return contours;
                }

                // Simple case: each outline is split into side runs and contours are added across
                // the path in order outer left, inner left, crown (Steps 2), inner right, outer
                // right. Inner lines carry the cross-slope rise; outer band lines sit at
                // centerline elevation.
                PathD innerOutline = LargestPath(inner);
                PathD outerOutline = LargestPath(outer);
                if (innerOutline == null || innerOutline.Count < 3 || outerOutline == null || outerOutline.Count < 3) return contours;
                var (innerLeft, innerRight) = SplitOutline(curve, innerOutline, halfWidth, in usedFlares);
                var (outerLeft, outerRight) = SplitOutline(curve, outerOutline, outerOffset, in usedFlares);
                if (innerLeft.Count < 2 || innerRight.Count < 2 || outerLeft.Count < 2 || outerRight.Count < 2) return contours;
                var (leftRise, rightRise) = CrossSlopeOffsets(halfWidth, data);
                contours.Add(LiftToCurve(outerLeft, curve, 0));
                contours.Add(LiftToCurve(innerLeft, curve, leftRise));
                if (data.Steps == 2) contours.Add(OffsetVertically(curve, data.Tolerance * docScale));
                contours.Add(LiftToCurve(innerRight, curve, rightRise));
                contours.Add(LiftToCurve(outerRight, curve, 0));
                // Extra rings are lifted by the surface profile for the inner outline and by
                // centerline elevation for the band.
                AddInnerLoops(contours, inner, innerOutline, curve, data, halfWidth, docScale, true);
                AddInnerLoops(contours, outer, outerOutline, curve, data, outerOffset, docScale, false);
            }
            else
            {
                PathsD outline = BuildOutline(curve, data, halfWidth, docScale, in flares, caps, false, false, out Flares usedFlares, out capPaths, out merged);
                if (capPaths != null || merged || data.Count != 0)
                {
                    AddOutlineContours(outline, halfWidth, true);
                    if (data.Steps == 2)
                    {
                        double crownRise = data.Tolerance * docScale;
                        // Quarter lines at half the half width sit 0.75 of the crown above the
                        // centerline, matching the profile 1 − (1/2)² in SurfaceElevationAt.
                        double innerOffset = halfWidth / 2;
                        // The quarter-line outline gets a flat butt end at any end that has a cap
                        // curve or a flare.
                        bool openStart = caps?.LeftCurve != null || usedFlares.LeftNearFlare > 0 || usedFlares.LeftFarFlare > 0;
                        bool openEnd = caps?.RightCurve != null || usedFlares.RightNearFlare > 0 || usedFlares.RightFarFlare > 0;
                        PathD innerOutline = LargestPath(BuildOffsetPaths(curve, innerOffset, data.Divisions, data.Count, default(Flares),
                            docScale, openStart, openEnd));
                        double trim = EndTrimLength(halfWidth);
                        List<Point3d> crown = TrimBothEnds(OffsetVertically(curve, crownRise), trim);
                        if (crown != null) contours.Add(crown);
                        if (innerOutline != null && innerOutline.Count >= 3)
                        {
                            var (crownLeft, crownRight) = SplitOutline(curve, innerOutline, innerOffset);
                            if (crownLeft.Count >= 2)
                            {
                                // Quarter lines are shortened at both ends like the crown.
                                List<Point3d> leftLine = TrimBothEnds(LiftToCurve(crownLeft, curve, crownRise * 0.75), trim);
                                if (leftLine != null) contours.Add(leftLine);
                            }
                            if (crownRight.Count >= 2)
                            {
                                List<Point3d> rightLine = TrimBothEnds(LiftToCurve(crownRight, curve, crownRise * 0.75), trim);
                                if (rightLine != null) contours.Add(rightLine);
                            }
                        }
                    }
                    return contours;
                }

                PathD outlinePath = LargestPath(outline);
                if (outlinePath == null || outlinePath.Count < 3) return contours;
                var (left, right) = SplitOutline(curve, outlinePath, halfWidth, in usedFlares);
                if (left.Count < 2 || right.Count < 2) return contours;
                // Steps 2 without caps or union: edges at centerline elevation with quarter lines
                // and crown between them in cross order, or just edges and crown when the
                // quarter-line offset yields no ring.
                if (data.Steps == 2)
                {
                    double crownRise = data.Tolerance * docScale;
                    double innerOffset = halfWidth / 2;
                    PathD innerOutline = OffsetOutline(curve, innerOffset, data.Divisions, data.Count);
                    List<Point3d> leftEdge = LiftToCurve(left, curve, 0);
                    List<Point3d> rightEdge = LiftToCurve(right, curve, 0);
                    List<Point3d> crown = OffsetVertically(curve, crownRise);
                    if (innerOutline != null && innerOutline.Count >= 3)
                    {
                        var (crownLeft, crownRight) = SplitOutline(curve, innerOutline, innerOffset);
                        contours.Add(leftEdge);
                        contours.Add(LiftToCurve(crownLeft, curve, crownRise * 0.75));
                        contours.Add(crown);
                        contours.Add(LiftToCurve(crownRight, curve, crownRise * 0.75));
                        contours.Add(rightEdge);
                    }
                    else
                    {
                        contours.Add(leftEdge);
                        contours.Add(crown);
                        contours.Add(rightEdge);
                    }
                }
                else
                {
                    // Otherwise the two edges carry the cross-slope rise.
                    var (leftRise, rightRise) = CrossSlopeOffsets(halfWidth, data);
                    contours.Add(LiftToCurve(left, curve, leftRise));
                    contours.Add(LiftToCurve(right, curve, rightRise));
                }
                AddInnerLoops(contours, outline, outlinePath, curve, data, halfWidth, docScale, true);
            }
            return contours;

            // A point within a DistanceToPolyline of 0.02 from either cap curve counts as on a
            // cap.
            bool IsOnCap(PointD point)
            {
                if (caps?.LeftCurve != null && GradingGeometry.DistanceToPolyline(point.x, point.y, caps.LeftCurve) <= 0.02) return true;
                return caps?.RightCurve != null && GradingGeometry.DistanceToPolyline(point.x, point.y, caps.RightCurve) <= 0.02;
            }

            // Traces every ring as 3D lines. A ring with no edge lying along a cap is traced
            // closed. Otherwise edges with both ends on a cap are dropped and the ring is broken
            // into open runs between them; the walk starts just after such an edge so no run is
            // split across the ring's first vertex.
            void AddOutlineContours(PathsD paths, double offset, bool useProfile)
            {
                if (paths == null) return;
                double lineTolerance = 0.003 * docScale;
                double sampleLength = 0.1 * docScale;
                double crownOffset = halfWidth / 2;
                bool stepped = data.Steps == 2;
                foreach (PathD path in paths)
                {
                    int count = path.Count;
                    if (count < 3) continue;
                    var onCap = new bool[count];
                    for (int i = 0; i < count; i++) onCap[i] = IsOnCap(path[i]);
                    bool anyCapEdge = false;
                    for (int i = 0; i < count && !anyCapEdge; i++) anyCapEdge = onCap[i] && onCap[(i + 1) % count];

                    if (!anyCapEdge)
                    {
                        var closed = new List<(double, double)>(count + 1);
                        for (int i = 0; i < count; i++) closed.Add((path[i].x, path[i].y));
                        closed.Add((path[0].x, path[0].y));
                        AddLine(closed);
                        continue;
                    }

                    int startEdge = 0;
                    for (int i = 0; i < count; i++)
                    {
                        if (onCap[i] && onCap[(i + 1) % count])
                        {
                            startEdge = i;
                            break;
                        }
                    }
                    List<(double, double)> run = null;
                    for (int k = 1; k <= count; k++)
                    {
                        int a = (startEdge + k) % count;
                        int b = (a + 1) % count;
                        if (onCap[a] && onCap[b])
                        {
                            AddLine(run);
                            run = null;
                        }
                        else
                        {
                            if (run == null) run = new List<(double, double)> { (path[a].x, path[a].y) };
                            run.Add((path[b].x, path[b].y));
                        }
                    }
                    AddLine(run);
                }

                // Profile elevation for the inner outline and centerline elevation for the band;
                // offset serves as the half width that normalises the cross position.
                double Elevation(double x, double y)
                {
                    return useProfile ? SurfaceElevationAt(x, y, curve, data, offset, docScale) : ElevationAt(x, y, curve);
                }

                // Break test handed to the tracer: within half a sample length of a cap curve, and
                // for Steps 2 also near the centerline or near the quarter-line offset.
                bool IsBreak(double x, double y)
                {
                    double limit = sampleLength / 2;
                    if (caps?.LeftCurve != null && GradingGeometry.DistanceToPolyline(x, y, caps.LeftCurve) < limit) return true;
                    if (caps?.RightCurve != null && GradingGeometry.DistanceToPolyline(x, y, caps.RightCurve) < limit) return true;
                    if (stepped)
                    {
                        double d = GradingGeometry.DistanceToPolyline(x, y, curve);
                        if (d < limit || Math.Abs(d - crownOffset) < limit) return true;
                    }
                    return false;
                }

                void AddLine(List<(double, double)> line2D)
                {
                    if (line2D == null || line2D.Count < 2) return;
                    // TraceLineRefined receives the plan line, the elevation function, tolerance
                    // 0.003 m and sample length 0.1 m in document units, and the break test;
                    // results under two points are dropped.
                    List<Point3d> traced = GradingGeometry.TraceLineRefined(line2D, Elevation, lineTolerance, sampleLength, IsBreak);
                    if (traced != null && traced.Count >= 2) contours.Add(traced);
                }
            }
        }

        /// <summary>
        /// Plan outline with no caps.
        /// </summary>
        public static List<List<(double, double)>> BuildOutline2D(PolylineCurve curve, PathData data)
        {
            return BuildOutline2D(curve, data, null);
        }

        /// <summary>
        /// Plan outline rings as coordinate lists after the same fillet, trim and flare steps as
        /// the other builders.
        /// </summary>
        public static List<List<(double, double)>> BuildOutline2D(PolylineCurve curve, PathData data, GradingResult caps)
        {
            if (curve == null || data == null || curve.PointCount < 2) return null;
            curve = FilletCorners(curve, data);
            curve = TrimToCaps(curve, data, caps);
            double docScale = PluginSettings.MetersToDocScale();
            double halfWidth = data.Width * docScale / 2;
            Flares flares = MeasureFlares(curve, data, docScale);
            return ToCoordinateLists(BuildOutline(curve, data, halfWidth, docScale, in flares, caps, false, false, out _, out _, out _));
        }

        /// <summary>
        /// Converts rings to coordinate tuples, skipping rings under three points; null when none
        /// remain.
        /// </summary>
        internal static List<List<(double, double)>> ToCoordinateLists(PathsD paths)
        {
            if (paths == null || paths.Count == 0) return null;
            var lists = new List<List<(double, double)>>(paths.Count);
            foreach (PathD path in paths)
            {
                if (path.Count < 3) continue;
                var coords = new List<(double, double)>(path.Count);
                foreach (PointD p in path) coords.Add((p.x, p.y));
                lists.Add(coords);
            }
            return lists.Count <= 0 ? null : lists;
        }

        /// <summary>
        /// Edge curves with no caps.
        /// </summary>
        public static (PolylineCurve, PolylineCurve, PolylineCurve, PolylineCurve) BuildEdgeCurves(PolylineCurve curve, PathData data)
        {
            return BuildEdgeCurves(curve, data, null);
        }

        /// <summary>Left and right path edges, then left and right outer band edges.</summary>
        public static (PolylineCurve, PolylineCurve, PolylineCurve, PolylineCurve) BuildEdgeCurves(PolylineCurve curve, PathData data, GradingResult caps)
        {
            if (curve == null || data == null || curve.PointCount < 2) return (null, null, null, null);
            curve = FilletCorners(curve, data);
            curve = TrimToCaps(curve, data, caps);
            double docScale = PluginSettings.MetersToDocScale();
            double halfWidth = data.Width * docScale / 2;
            Flares flares = MeasureFlares(curve, data, docScale);
            PathsD outline = BuildOutline(curve, data, halfWidth, docScale, in flares, caps, false, false, out Flares usedFlares, out _, out bool merged);
            // Only the largest ring is used; edges are lifted to centerline elevation without
            // cross-slope rise.
            PathD outer = LargestPath(outline);
            if (outer == null || outer.Count < 3) return (null, null, null, null);
            var (left, right) = SplitOutline(curve, outer, halfWidth, in usedFlares);
            if (left.Count < 2 || right.Count < 2) return (null, null, null, null);
            List<Point3d> leftPoints = LiftToCurve(left, curve, 0);
            List<Point3d> rightPoints = LiftToCurve(right, curve, 0);
            PolylineCurve leftEdge = leftPoints.Count >= 2 ? new PolylineCurve(leftPoints) : null;
            PolylineCurve rightEdge = rightPoints.Count >= 2 ? new PolylineCurve(rightPoints) : null;
            PolylineCurve leftBand = null;
            PolylineCurve rightBand = null;
            double spacing = data.Spacing * docScale;
            if (spacing > 1e-9)
            {
                double bandOffset = halfWidth + spacing;
                // The band reuses the outline when it was merged, as in BuildContours, and is
                // split with the same flare-adjusted corner targets.
                PathD band = LargestPath(OffsetWithFlares(curve, data, halfWidth, spacing, docScale, caps, outline, merged, false, false));
                if (band != null && band.Count >= 3)
                {
                    var (bandLeft, bandRight) = SplitOutline(curve, band, bandOffset, in usedFlares);
                    if (bandLeft.Count >= 2) leftBand = new PolylineCurve(LiftToCurve(bandLeft, curve, 0));
                    if (bandRight.Count >= 2) rightBand = new PolylineCurve(LiftToCurve(bandRight, curve, 0));
                }
            }
            return (leftEdge, rightEdge, leftBand, rightBand);
        }

        /// <summary>
        /// Closest segment of the curve to a plan point, with the clamped param and the signed plan
        /// distance from the segment's line, positive to the left of its direction. Zero-length
        /// segments are skipped; if every segment is degenerate the result is segment 0, param 0
        /// and offset 0.
        /// </summary>
        internal static (int Segment, double Param, double Offset) ClosestSegment(double x, double y, PolylineCurve curve)
        {
            int count = curve.PointCount;
            int bestSegment = 0;
            double bestParam = 0;
            double best = double.MaxValue;
            double offset = 0;
            for (int i = 0; i < count - 1; i++)
            {
                Point3d a = curve.Point(i);
                Point3d b = curve.Point(i + 1);
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double lenSq = dx * dx + dy * dy;
                if (lenSq < 1e-24) continue;
                double t = ((x - a.X) * dx + (y - a.Y) * dy) / lenSq;
                t = Math.Max(0, Math.Min(1, t));
                double qx = a.X + t * dx;
                double qy = a.Y + t * dy;
                double ex = x - qx;
                double ey = y - qy;
                double d = ex * ex + ey * ey;
                if (d < best)
                {
                    best = d;
                    bestSegment = i;
                    bestParam = t;
                    double len = Math.Sqrt(lenSq);
                    offset = (dx * (y - a.Y) - dy * (x - a.X)) / len;
                }
            }
            return (bestSegment, bestParam, offset);
        }

        /// <summary>Centerline elevation plus cross slope or crown at a plan point.</summary>
        internal static double SurfaceElevationAt(double x, double y, PolylineCurve curve, PathData data, double halfWidth, double docScale)
        {
            var (segment, param, offset) = ClosestSegment(x, y, curve);
            double z0 = curve.Point(segment).Z;
            double z1 = curve.Point(segment + 1).Z;
            double z = z0 + param * (z1 - z0);
            // across runs from −1 at the right edge to +1 at the left and is clamped, so points
            // past the edges take edge values.
            double across = halfWidth > 1e-12 ? Math.Max(-1, Math.Min(1, offset / halfWidth)) : 0;
            switch (data.Steps)
            {
                // Steps 1: a plane tilted across the path, its sign chosen by UseSmoothing; the
                // rise always comes from data.Width, and halfWidth only normalises across.
                case 1:
                    double rise = data.Width * docScale / 2 * (data.Offset / 100);
                    z += data.UseSmoothing ? -across * rise : across * rise;
                    break;
                // Steps 2: a parabolic crown of height Tolerance at the centerline falling to zero
                // at the edges. Example: across 0.5 gives 0.75 of the crown.
                case 2:
                    double crown = data.Tolerance * docScale;
                    z += crown * (1 - across * across);
                    break;
            }
            return z;
        }

        /// <summary>
        /// Mesh with no caps.
        /// </summary>
        public static Mesh BuildSurfaceMesh(PolylineCurve curve, PathData data)
        {
            return BuildSurfaceMesh(curve, data, null);
        }

        /// <summary>
        /// Slab of the graded path: the plan outline bounds the triangulation, the centerline (and
        /// quarter lines for Steps 2) are added as inner constraints, the top follows
        /// SurfaceElevationAt and the bottom lies data.Height below. Null when the outline is empty
        /// or triangulation fails.
        /// </summary>
        public static Mesh BuildSurfaceMesh(PolylineCurve curve, PathData data, GradingResult caps)
        {
            if (curve == null || data == null || curve.PointCount < 2) return null;
            curve = FilletCorners(curve, data);
            curve = TrimToCaps(curve, data, caps);
            double docScale = PluginSettings.MetersToDocScale();
            double thickness = data.Height * docScale;
            double halfWidth = data.Width * docScale / 2;
            Flares flares = MeasureFlares(curve, data, docScale);
            PathsD outline = BuildOutline(curve, data, halfWidth, docScale, in flares, caps, false, false, out _, out _, out _);
            PathD outer = LargestPath(outline);
            if (outer == null || outer.Count < 3) return null;

            // Each ring is added as a vertex loop, flagged by its negative signed area.
            var builder = new MeshBuilder(outer.Count + curve.PointCount);
            foreach (PathD loop in outline)
            {
                if (loop.Count < 3) continue;
                var vertices = new List<Vertex2D>(loop.Count);
                for (int i = 0; i < loop.Count; i++) vertices.Add(new Vertex2D(loop[i].x, loop[i].y));
                builder.Add(new VertexLoop((IEnumerable<Vertex2D>)vertices), Clipper.Area(loop) < 0);
            }

            // Centerline vertices and segments become constraints, so the triangulation keeps
            // edges along the centerline.
            int count = curve.PointCount;
            var centerline = new Vertex2D[count];
            for (int i = 0; i < count; i++)
            {
                Point3d p = curve.Point(i);
                centerline[i] = new Vertex2D(p.X, p.Y);
                builder.Add(centerline[i]);
            }
            for (int i = 0; i < count - 1; i++)
                builder.Add((IIndexedStore)new MeshPrimitives.Segment2D(centerline[i], centerline[i + 1]), false);

            // For Steps 2, two constraint lines run halfWidth/2 either side of the centerline
            // along the per-point vectors from StairBuilder.ComputePointNormals.
            if (data.Steps == 2 && count >= 2)
            {
                double inset = halfWidth / 2;
                List<Vector3d> normals = StairBuilder.ComputePointNormals(curve);
                var leftLine = new Vertex2D[count];
                var rightLine = new Vertex2D[count];
                for (int i = 0; i < count; i++)
                {
                    Point3d p = curve.Point(i);
                    Vector3d n = normals[i];
                    leftLine[i] = new Vertex2D(p.X + n.X * inset, p.Y + n.Y * inset);
                    rightLine[i] = new Vertex2D(p.X - n.X * inset, p.Y - n.Y * inset);
                    builder.Add(leftLine[i]);
                    builder.Add(rightLine[i]);
                }
                for (int i = 0; i < count - 1; i++)
                {
                    builder.Add((IIndexedStore)new MeshPrimitives.Segment2D(leftLine[i], leftLine[i + 1]), false);
                    builder.Add((IIndexedStore)new MeshPrimitives.Segment2D(rightLine[i], rightLine[i + 1]), false);
                }
            }

            IProgressReporter quality = null;
            // When data.Closed is set, quality limits are passed: minimum angle data.Margin and
            // maximum area halfWidth²·data.Scale. Example: halfWidth 1.5 with Scale 0.5 caps the
            // area at 1.125.
            if (data.Closed)
            {
                double maxArea = halfWidth * halfWidth * data.Scale;
                var limits = new IProgressReporter();
                limits.MinimumAngle = data.Margin;
                limits.MaximumArea = maxArea;
                quality = limits;
            }
            // The string-table label names the object in any error message.
            return TriangulateSolid(builder, Elevation, thickness, quality, StringTable.GetString366());

            double Elevation(double x, double y)
            {
                return SurfaceElevationAt(x, y, curve, data, halfWidth, docScale);
            }
        }

        /// <summary>
        /// Triangulates the plan, lifts the top onto the surface, adds a bottom face
        /// <paramref name="thickness"/> below it and closes the open boundary with side walls.
        /// </summary>
        internal static Mesh TriangulateSolid(MeshBuilder builder, Func<double, double, double> elevation, double thickness,
            IProgressReporter quality, string label)
        {
            IReportWriter result;
            try
            {
                var options = new TriangulationOptions();
                options.SplitBoundary = false;
                result = Triangulator.Triangulate((ISiteModel)builder, options, quality, default(CancellationToken));
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                // Any failure except running out of memory is reported on the Rhino command line
                // with the label and exception message, and gives null.
                RhinoApp.WriteLine(StringTable.GetString367() + label + StringTable.GetString368() + ex.Message);
                return null;
            }
            if (result == null) return null;

            var mesh = new Mesh();
            var indexById = new Dictionary<int, int>(result.Rows.Count);
            // Top vertices follow the result's row order with Z from the elevation function;
            // indexById maps each triangulation vertex id to its mesh index.
            foreach (Vertex2D vertex in result.Rows)
            {
                double z = elevation(vertex.X, vertex.Y);
                indexById[vertex.Id] = mesh.Vertices.Count;
                mesh.Vertices.Add(vertex.X, vertex.Y, z);
            }
            foreach (var face in result.Groups)
                mesh.Faces.AddFace(indexById[face.GetVertex(0)], indexById[face.GetVertex(1)], indexById[face.GetVertex(2)]);

            // The bottom copy is added in the same order, so top index i has its twin at i +
            // bottomOffset, thickness below the top.
            int bottomOffset = mesh.Vertices.Count;
            foreach (Vertex2D vertex in result.Rows)
            {
                Point3f top = mesh.Vertices[indexById[vertex.Id]];
                mesh.Vertices.Add(vertex.X, vertex.Y, top.Z - thickness);
            }
            foreach (var face in result.Groups)
            {
                int a = indexById[face.GetVertex(0)] + bottomOffset;
                int b = indexById[face.GetVertex(1)] + bottomOffset;
                int c = indexById[face.GetVertex(2)] + bottomOffset;
                // Bottom faces use reversed winding (a, c, b) so they face the other way from the
                // top.
                mesh.Faces.AddFace(a, c, b);
            }

            // Directed edges of all top triangles; an edge whose reverse is absent belongs to one
            // triangle only and so lies on the open boundary, mapped from its start vertex to its
            // end vertex.
            var edges = new HashSet<(int, int)>();
            foreach (var face in result.Groups)
            {
                int a = indexById[face.GetVertex(0)];
                int b = indexById[face.GetVertex(1)];
                int c = indexById[face.GetVertex(2)];
                edges.Add((a, b));
                edges.Add((b, c));
                edges.Add((c, a));
            }
            var boundary = new Dictionary<int, int>();
            foreach (var (from, to) in edges)
            {
                if (!edges.Contains((to, from))) boundary[from] = to;
            }
            var visited = new HashSet<int>();
            // Each boundary loop is walked once, adding two triangles per edge between the top
            // edge and its bottom copy; the guard allows at most boundary.Count + 1 steps per
            // loop.
            foreach (int start in boundary.Keys)
            {
                if (visited.Contains(start)) continue;
                int current = start;
                int guard = boundary.Count + 1;
                do
                {
                    visited.Add(current);
                    int next = boundary[current];
                    int currentBottom = current + bottomOffset;
                    int nextBottom = next + bottomOffset;
                    mesh.Faces.AddFace(current, currentBottom, nextBottom);
                    mesh.Faces.AddFace(current, nextBottom, next);
                    current = next;
                    if (current == start || visited.Contains(current)) break;
                } while (--guard > 0);
            }

            // Identical vertices are merged and degenerate faces removed; with no faces left the
            // result is null. Normals are then computed and unused vertices dropped.
            mesh.Vertices.CombineIdentical(true, true);
            mesh.Faces.CullDegenerateFaces();
            if (mesh.Faces.Count == 0) return null;
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }

        internal static double HorizontalDistance(Point3d a, Point3d b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Point at a plan length from the start or end of a point list, with Z interpolated. The
        /// length must be less than the line's plan length, which TrimBothEnds checks first;
        /// zero-length steps are passed over.
        /// </summary>
        internal static Point3d PointAtLength(List<Point3d> points, bool fromStart, double length)
        {
            int count = points.Count;
            int index = fromStart ? 0 : count - 1;
            int step = fromStart ? 1 : -1;
            double remaining = length;
            while (true)
            {
                Point3d a = points[index];
                Point3d b = points[index + step];
                double d = HorizontalDistance(a, b);
                if (d >= remaining && d > 1e-12)
                {
                    double t = remaining / d;
                    return new Point3d(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y), a.Z + t * (b.Z - a.Z));
                }
                remaining -= d;
                index += step;
            }
        }

        /// <summary>
        /// Four end-flare widths in document units, 0 meaning none: the Left pair belongs to the
        /// start of the path and the Right pair to its end, and within each pair Near is drawn on
        /// the left of the start-to-end direction and Far on the right. The default value has no
        /// flare.
        /// </summary>
        internal readonly struct Flares
        {
            public readonly double LeftNearFlare;
            public readonly double LeftFarFlare;
            public readonly double RightNearFlare;
            public readonly double RightFarFlare;

            public Flares(double leftNear, double leftFar, double rightNear, double rightFar)
            {
                LeftNearFlare = leftNear;
                LeftFarFlare = leftFar;
                RightNearFlare = rightNear;
                RightFarFlare = rightFar;
            }

            /// <summary>
            /// True when any of the four is positive.
            /// </summary>
            public bool HasFlare => LeftNearFlare > 0 || LeftFarFlare > 0 || RightNearFlare > 0 || RightFarFlare > 0;
        }

        /// <summary>
        /// Cached plan geometry of an open polyline or closed ring for repeated closest-point and
        /// arc-length queries; Cumulative[i] is the length from the first vertex to vertex i.
        /// </summary>
        private readonly struct PolylineMeasure
        {
            public readonly double[] Xs;
            public readonly double[] Ys;
            public readonly double[] Cumulative;
            public readonly double TotalLength;
            public readonly bool IsClosed;

            public PolylineMeasure(double[] xs, double[] ys, double[] cumulative, double totalLength, bool isClosed)
            {
                Xs = xs;
                Ys = ys;
                Cumulative = cumulative;
                TotalLength = totalLength;
                IsClosed = isClosed;
            }

            /// <summary>
            /// A closed ring counts its closing edge as a segment.
            /// </summary>
            public int SegmentCount => IsClosed ? Xs.Length : Xs.Length - 1;

            public double SegmentLength(int index)
            {
                // The last index is the closing edge of a closed ring; for an open line
                // TotalLength equals the last cumulative value, so this gives 0 there.
                if (index >= Xs.Length - 1) return TotalLength - Cumulative[Xs.Length - 1];
                return Cumulative[index + 1] - Cumulative[index];
            }

            public double DistanceAt(int index, double param)
            {
                // Arc length from the first vertex to a position given by segment and param.
                return Cumulative[index] + param * SegmentLength(index);
            }
        }

        /// <summary>
        /// Caps found for the two ends: LeftCurve is the path met at the start and RightCurve the
        /// one at the end. The capped flags are set by TrimToCaps when that end was trimmed clear
        /// and stay set on the object; BuildOutline reads them to decide whether to draw cap
        /// pieces.
        /// </summary>
        public sealed class GradingResult
        {
            public PolylineCurve LeftCurve;
            public PolylineCurve RightCurve;
            public bool LeftCapped;
            public bool RightCapped;

            public bool HasCurve => LeftCurve != null || RightCurve != null;
        }
    }
}
