/*
 * Builds wall geometry from a polyline profile and a WallData record, with every metric value
 * scaled from metres to document units by MetersToDocScale. For the plan outline, the profile is
 * shifted sideways by half the wall offset and then inflated into a band with Clipper2. The band
 * is split into two side polylines by matching its vertices to the four end corners. Z values come
 * from projecting a point onto the profile and interpolating vertex Z, depth and height arrays
 * along the nearest segment. WallBasePoints and WallTopPoints use per-vertex offsets only, the
 * segment functions use the band outline, and WallGeometryParts and CreateWallMesh also
 * triangulate the band into a closed mesh with two layers and side walls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using Rhino.Geometry;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using App.Commands;
using App.RampRules;
using DxfExport;
using MeshPrimitives;

namespace App.Contours
{
    /// <summary>墙几何计算工具：  -轮廓偏移  -顶部Z与带状高程  -墙体网格</summary>
    public static class WallBuilder
    {
        // ──── 轮廓偏移 ────

        /// <summary>InflatePaths偏移polyline，得到墙带闭合轮廓</summary>
        /// <returns>Clipper2路径（单位为doc单位）</returns>
        private static PathsD InflateOffset(PolylineCurve polyline, double offsetDistance)
        {
            // Only X and Y are copied because Clipper2 works in 2D; Z is recovered later by
            // projecting outline points back onto the profile with InterpolateIndexT.
            int count = polyline.PointCount;
            var path = new PathD(count);
            for (int i = 0; i < count; i++)
            {
                var pt = polyline.Point(i);
                path.Add(new PointD(pt.X, pt.Y));
            }

            // Butt ends offset the open path on both sides and close it flush at the ends. A miter
            // limit of 1000 keeps sharp corners mitred rather than squared, and a precision of 2
            // rounds to two decimals. The result may hold more than one path, so callers pick the
            // largest.
            var paths = new PathsD { path };

            // Open path, miter join, butt ends
            return Clipper.InflatePaths(
                paths,
                offsetDistance,
                JoinType.Miter,
                EndType.Butt,
                1000.0,
                2,
                0.0);
        }

        /// <summary>找到offset path上离给定点最近的顶点索引</summary>
        private static int FindNearestVertexIndexT(PathD offsetPath, double wx, double wy)
        {
            // Linear scan over all vertices by squared distance; ties keep the earlier index, and
            // an empty path returns 0.
            int bestIdx = 0;
            double bestDistSq = double.MaxValue;
            for (int i = 0; i < offsetPath.Count; i++)
            {
                double dx = offsetPath[i].x - wx;
                double dy = offsetPath[i].y - wy;
                double d = dx * dx + dy * dy;
                if (d < bestDistSq)
                {
                    bestDistSq = d;
                    bestIdx = i;
                }
            }
            return bestIdx;
        }

        /// <summary>提取从fromIdx到toIdx（环形）的顶点序列</summary>
        private static List<PointD> ExtractArcT(PathD closedPath, int fromIdx, int toIdx)
        {
            // Walks forward and wraps modulo n, including both end indices. For example, n = 6,
            // from 4 to 1 gives 4, 5, 0, 1, and fromIdx == toIdx gives a single vertex. The loop
            // condition caps the output at n + 2 entries.
            int n = closedPath.Count;
            var result = new List<PointD>();
            int i = fromIdx;
            do
            {
                result.Add(closedPath[i]);
                if (i == toIdx) break;
                i = (i + 1) % n;
            } while (result.Count <= n + 1);
            return result;
        }

        /// <summary>计算墙起点处单位方向（左法线）返回(nx,ny)</summary>
        private static (double nx, double ny) ComputeStartNormalT(PolylineCurve curve)
        {
            // The left normal is the first segment's direction rotated by +90°, (dx, dy) → (-dy,
            // dx). A segment along +X gives (0, 1), and a zero-length first segment falls back to
            // (0, 1).
            var p0 = curve.Point(0);
            var p1 = curve.Point(1);
            double ddx = p1.X - p0.X, ddy = p1.Y - p0.Y;
            double len = Math.Sqrt(ddx * ddx + ddy * ddy);
            if (len < 1e-12) return (0, 1);
            return (-ddy / len, ddx / len);
        }

        /// <summary>计算墙终点处单位方向（左法线）返回(nx,ny)</summary>
        private static (double nx, double ny) ComputeEndNormalT(PolylineCurve curve)
        {
            // Same rotation as the start case but on the last segment, so it needs at least two
            // points, which ComputeWallOutline checks.
            int n = curve.PointCount;
            var p0 = curve.Point(n - 2);
            var p1 = curve.Point(n - 1);
            double ddx = p1.X - p0.X, ddy = p1.Y - p0.Y;
            double len = Math.Sqrt(ddx * ddx + ddy * ddy);
            if (len < 1e-12) return (0, 1);
            return (-ddy / len, ddx / len);
        }

        /// <summary>检查farIdx是否位于start→end（环形正向）区间上</summary>
        private static bool IsFromStartToFarPathT(int iStart, int iEnd, int farIdx, int pathLength)
        {
            // 两种情况：start < end 且 start < far < end；或 start > end 且 (far > start 或 far < end)
            if (iStart == farIdx || iEnd == farIdx) return true; // 平凡情况
            // Tests whether farIdx lies strictly inside the forward ring interval from start to
            // end. Without wrap, start 2 and end 7 contain 5; with wrap, start 8 and end 2 on a
            // 10-vertex path contain 9, 0 and 1 but not 5.
            if (iStart <= iEnd)
            {
                return farIdx > iStart && farIdx < iEnd;
            }
            else
            {
                return farIdx > iStart || farIdx < iEnd;
            }
        }

        /// <summary>计算墙两侧轮廓</summary>
        private static (List<PointD> outer, List<PointD> inner) ComputeWallContour(
            PolylineCurve wallCurve, PathD offsetPath, double sidePx)
        {
            // The tuple parts are the x and y of each unit normal; sidePx is the half width, the
            // same distance the band was inflated by, so the corner estimates fall near the band's
            // butt-end vertices.
            var (sn, so) = ComputeStartNormalT(wallCurve);
            var (en, eo) = ComputeEndNormalT(wallCurve);

            var p0 = wallCurve.Point(0);
            var pn = wallCurve.Point(wallCurve.PointCount - 1);

            // 墙端点→四个偏移端点大致坐标
            int iA = FindNearestVertexIndexT(offsetPath, p0.X + sn * sidePx, p0.Y + so * sidePx);
            int iB = FindNearestVertexIndexT(offsetPath, pn.X + en * sidePx, pn.Y + eo * sidePx);
            int iC = FindNearestVertexIndexT(offsetPath, pn.X - en * sidePx, pn.Y - eo * sidePx);
            int iD = FindNearestVertexIndexT(offsetPath, p0.X - sn * sidePx, p0.Y - so * sidePx);

            // 检查Arc1（A→B）是否经过C/D
            bool arc1Far = IsFromStartToFarPathT(iA, iB, iD, offsetPath.Count) ||
                            IsFromStartToFarPathT(iA, iB, iC, offsetPath.Count);

            var arc1 = ExtractArcT(offsetPath, iA, iB);
            List<PointD> outer;
            // If walking forward from A to B passes C or D, the walk went around a wall end. In
            // that case the other way is taken, B to A, and reversed so the side still runs from
            // the wall start to its end.
            if (!arc1Far)
            {
                outer = arc1;
            }
            else
            {
                var tmp = ExtractArcT(offsetPath, iB, iA);
                tmp.Reverse();
                outer = tmp;
            }

            // Arc2（D→C）同理
            bool arc2Far = IsFromStartToFarPathT(iD, iC, iA, offsetPath.Count) ||
                            IsFromStartToFarPathT(iD, iC, iB, offsetPath.Count);

            var arc2 = ExtractArcT(offsetPath, iD, iC);
            List<PointD> inner;
            // Same test for the right side: a forward walk D→C that meets A or B is replaced by
            // the reversed C→D walk.
            if (!arc2Far)
            {
                inner = arc2;
            }
            else
            {
                var tmp = ExtractArcT(offsetPath, iC, iD);
                tmp.Reverse();
                inner = tmp;
            }

            // Both sides are ordered from the wall start to its end: outer follows the left
            // (+normal) side and inner the right side.
            return (outer, inner);
        }

        // ──── 顶部Z与带状高程 ────

        /// <summary>投影到多段线：返回最近段索引、段参数t与带符号垂距</summary>
        private static (int lowerIdx, double left, double right) InterpolateIndexT(
            PolylineCurve curve, double wx, double wy)
        {
            // Projects onto every segment, clamps t to [0, 1], and keeps the nearest. The returned
            // tuple is the segment index, t, and the signed perpendicular distance, which is
            // positive on the left. For segment (0,0)→(10,0) and point (4,3): t = 0.4, the
            // projection is (4,0), and the distance is (10·3 − 0)/10 = 3.
            int count = curve.PointCount;
            int bestIdx = 0;
            double bestT = 0.0;
            double bestDistSq = double.MaxValue;
            double bestPerpDist = 0.0;

            for (int i = 0; i < count - 1; i++)
            {
                var p0 = curve.Point(i);
                var p1 = curve.Point(i + 1);
                double sx = p1.X - p0.X;
                double sy = p1.Y - p0.Y;
                double segLenSq = sx * sx + sy * sy;
                // Zero-length segments are skipped; if every segment is skipped the result stays
                // (0, 0, 0).
                if (segLenSq < 1e-24) continue;

                double t = ((wx - p0.X) * sx + (wy - p0.Y) * sy) / segLenSq;
                // Clamping snaps points beyond a segment end to that end vertex, while the signed
                // distance is still measured from the segment's infinite line.
                t = Math.Max(0.0, Math.Min(1.0, t));

                double projX = p0.X + t * sx;
                double projY = p0.Y + t * sy;
                double dx = wx - projX, dy = wy - projY;
                double distSq = dx * dx + dy * dy;

                if (distSq < bestDistSq)
                {
                    bestDistSq = distSq;
                    bestIdx = i;
                    bestT = t;
                    double segLen = Math.Sqrt(segLenSq);
                    bestPerpDist = (sx * (wy - p0.Y) - sy * (wx - p0.X)) / segLen;
                }
            }
            return (bestIdx, bestT, bestPerpDist);
        }

        /// <summary>插值扫描向量</summary>
        private static double SampleToVec(double[]? source, int idx, double t, int count, double fallback)
        {
            // The array must hold exactly one value per profile vertex, otherwise fallback is
            // used. idx1 is clamped so the last vertex stays in range. For example, [1, 3] with
            // idx 0 and t 0.25 gives 1.5.
            if (source == null || source.Length != count) return fallback;
            int idx1 = System.Math.Min(idx + 1, count - 1);
            return source[idx] + t * (source[idx1] - source[idx]);
        }

        // ──── 各类顶面Z ────

        /// <summary>逐点侧向法线，side为false时取反</summary>
        private static List<Vector3d> ComputeSideNormals(PolylineCurve curve, bool side)
        {
            // The normals are reversed in place when side is false, which flips every offset and
            // band side derived from them.
            var normals = StairBuilder.ComputePointNormals(curve);
            if (!side)
            {
                for (int i = 0; i < normals.Count; i++)
                    normals[i] = -normals[i];
            }
            return normals;
        }

        /// <summary>沿曲线插值底面Z，IsClosed时减去墙深</summary>
        private static double SampleBaseZ(PolylineCurve curve, WallData wall, int idx, double t, double scale)
        {
            // Interpolates vertex Z along the segment; for example, Z 10 and 12 at t 0.5 give 11.
            // Walls that are not IsClosed use this directly. Closed walls subtract a depth taken
            // from Path or, when Path does not match the vertex count, from WallHeight scaled; a
            // depth of 3 turns 11 into 8.
            int count = curve.PointCount;
            int idx1 = Math.Min(idx + 1, count - 1);
            double z = curve.Point(idx).Z + t * (curve.Point(idx1).Z - curve.Point(idx).Z);
            if (!wall.IsClosed)
                return z;

            double depth = SampleToVec(wall.Path, idx, t, count, wall.WallHeight * scale);
            return z - depth;
        }

        /// <summary>逐点高度数组（长度不符时为null）与默认高度</summary>
        private static (double[]? heights, double defaultHeight) ResolveHeightSource(WallData wall, int count, double scale)
        {
            // Curved walls read per-vertex heights from Path and the others from Profile. The
            // default is WallHeight or WallThickness respectively, scaled, and an array whose
            // length differs from count is treated as absent.
            double[]? heights = wall.IsCurved
                ? (wall.Path != null && wall.Path.Length == count ? wall.Path : null)
                : (wall.Profile != null && wall.Profile.Length == count ? wall.Profile : null);
            double defaultHeight = (wall.IsCurved ? wall.WallHeight : wall.WallThickness) * scale;
            return (heights, defaultHeight);
        }

        /// <summary>侧向平移半个偏移量的中心线</summary>
        private static PolylineCurve ShiftCenterline(PolylineCurve curve, WallData wall)
        {
            double scale = PluginSettings.MetersToDocScale();
            // Each vertex moves half the Offset along its side normal, and closed walls move the
            // other way. Once the later inflation adds the same half width on both sides, the band
            // spans roughly from the original line to one full Offset away. Z is kept unchanged.
            double half = wall.Offset * scale / 2.0;
            if (wall.IsClosed)
                half = -half;

            var normals = ComputeSideNormals(curve, wall.IsVisible);
            var points = new Point3d[curve.PointCount];
            for (int i = 0; i < curve.PointCount; i++)
            {
                var pt = curve.Point(i);
                var normal = normals[i];
                points[i] = new Point3d(pt.X + normal.X * half, pt.Y + normal.Y * half, pt.Z);
            }
            return new PolylineCurve(points);
        }

        // ──── 公开访问 ────

        /// <summary>构建墙底面轮廓点</summary>
        public static List<Point3d> WallBasePoints(PolylineCurve profile, WallData wall)
        {
            // Null input gives an empty list. Open walls use the profile's own vertices as the
            // base, matching the open branch of ApplyUnifiedOffsetHeights, while closed walls take
            // its lowered and offset base.
            if (profile == null || wall == null)
                return new List<Point3d>();

            if (!wall.IsClosed)
            {
                var pts = new List<Point3d>(profile.PointCount);
                for (int i = 0; i < profile.PointCount; i++)
                    pts.Add(profile.Point(i));
                return pts;
            }

            return ApplyUnifiedOffsetHeights(profile, wall).basePoints;
        }

        /// <summary>构建墙顶面带状轮廓点</summary>
        public static List<Point3d> WallTopPoints(PolylineCurve profile, WallData wall)
        {
            // Unlike WallBasePoints, both open and closed walls take the offset top points from
            // ApplyUnifiedOffsetHeights.
            if (profile == null || wall == null)
                return new List<Point3d>();

            return ApplyUnifiedOffsetHeights(profile, wall).topPoints;
        }

        // ──── 统一组件构建输入点 ────

        /// <summary>单侧轮廓点投影到底面Z</summary>
        private static List<Point3d> ProjectClipperPathToWorldZ(
            List<PointD> path, PolylineCurve curve, WallData wall)
        {
            // Each 2D outline point keeps its XY and takes the base Z of its nearest position on
            // the profile, with any closed-wall depth already subtracted.
            double scale = PluginSettings.MetersToDocScale();
            var result = new List<Point3d>(path.Count);
            foreach (var pd in path)
            {
                var (idx, t, _) = InterpolateIndexT(curve, pd.x, pd.y);
                double z = SampleBaseZ(curve, wall, idx, t, scale);
                result.Add(new Point3d(pd.x, pd.y, z));
            }
            return result;
        }

        /// <summary>单侧带状offset面顶部轮廓点（底面Z + 插值高度）</summary>
        private static List<Point3d> ApplySideOffsets(
            List<PointD> outerPath, PolylineCurve top, WallData wall)
        {
            // Like the base projection, but each point is raised by the height interpolated at the
            // same segment and t, from Path or Profile or the default.
            double scale = PluginSettings.MetersToDocScale();
            int count = top.PointCount;
            var (heights, defaultHeight) = ResolveHeightSource(wall, count, scale);

            var result = new List<Point3d>(outerPath.Count);
            foreach (var pd in outerPath)
            {
                var (idx, t, _) = InterpolateIndexT(top, pd.x, pd.y);
                double baseZ = SampleBaseZ(top, wall, idx, t, scale);
                double rise = SampleToVec(heights, idx, t, count, defaultHeight);
                result.Add(new Point3d(pd.x, pd.y, baseZ + rise));
            }
            return result;
        }

        /// <summary>底面与顶面带状轮廓点</summary>
        /// <returns>底面轮廓点列表 + 顶面带状轮廓点列表</returns>
        private static (List<Point3d> basePoints, List<Point3d> topPoints) ApplyUnifiedOffsetHeights(
            PolylineCurve profile, WallData wall)
        {
            // Works per vertex with no band outline. Closed walls move the base point against the
            // normal by Offset and lower it by depth, with the top above the vertex. Open walls
            // keep the vertex as base and move the top along the normal. For example, open, pt
            // (0,0,5), normal (0,1), offset 2 and rise 1.5 give a top of (0,2,6.5).
            int count = profile.PointCount;
            double scale = PluginSettings.MetersToDocScale();
            double offset = wall.Offset * scale;
            var (heights, defaultHeight) = ResolveHeightSource(wall, count, scale);
            var normals = ComputeSideNormals(profile, wall.IsVisible);

            var basePoints = new List<Point3d>(count);
            var topPoints = new List<Point3d>(count);

            for (int i = 0; i < count; i++)
            {
                var pt = profile.Point(i);
                var normal = normals[i];
                // Indexing heights[i] is safe because ResolveHeightSource only returns arrays
                // whose length equals count.
                double rise = heights != null ? heights[i] : defaultHeight;

                if (wall.IsClosed)
                {
                    double depth = wall.Path != null && wall.Path.Length == count
                        ? wall.Path[i]
                        : wall.WallHeight * scale;
                    double baseZ = pt.Z - depth;
                    basePoints.Add(new Point3d(pt.X - normal.X * offset, pt.Y - normal.Y * offset, baseZ));
                    topPoints.Add(new Point3d(pt.X, pt.Y, baseZ + rise));
                }
                else
                {
                    basePoints.Add(pt);
                    topPoints.Add(new Point3d(pt.X + normal.X * offset, pt.Y + normal.Y * offset, pt.Z + rise));
                }
            }

            return (basePoints, topPoints);
        }

        /// <summary>墙带闭合轮廓与两侧轮廓</summary>
        private static (List<PointD>? baseSide, List<PointD>? topSide, PathD? closedPath,
            PolylineCurve? centerline, PathsD? offsetPaths) ComputeWallOutline(
            PolylineCurve curve, WallData wall)
        {
            // Every failure returns an all-null tuple, so callers only need to test the parts they
            // use.
            if (curve == null || wall == null || curve.PointCount < 2)
                return (null, null, null, null, null);

            double scale = PluginSettings.MetersToDocScale();
            double halfWidth = wall.Offset * scale / 2.0;
            // Zero or negative Offset gives no band.
            if (halfWidth < 1e-9)
                return (null, null, null, null, null);

            var centerline = ShiftCenterline(curve, wall);
            var offsetPaths = InflateOffset(centerline, halfWidth);
            // Only the largest Clipper path is used as the outline; fewer than three vertices
            // cannot enclose an area.
            var closedPath = GradingGeometry2.LargestPath(offsetPaths);
            if (closedPath == null || closedPath.Count < 3)
                return (null, null, null, null, null);

            var (outer, inner) = ComputeWallContour(centerline, closedPath, halfWidth);
            if (outer.Count < 2 || inner.Count < 2)
                return (null, null, null, null, null);

            // IsVisible decides which side is the base: visible walls put the base on the right
            // side and the top on the left, and invisible walls swap them.
            var baseSide = wall.IsVisible ? inner : outer;
            var topSide = wall.IsVisible ? outer : inner;
            return (baseSide, topSide, closedPath, centerline, offsetPaths);
        }

        /// <summary>任意点处的Z：底面Z，addHeight时再加插值墙高</summary>
        private static double SampleCurveZToVec(
            WallData wall, double scale, PolylineCurve curve, double x, double y, bool addHeight)
        {
            // Always reads heights from Path, whichever IsCurved says, falling back to WallHeight
            // scaled.
            int count = curve.PointCount;
            var (idx, t, _) = InterpolateIndexT(curve, x, y);
            double z = SampleBaseZ(curve, wall, idx, t, scale);
            if (!addHeight)
                return z;

            return z + SampleToVec(wall.Path, idx, t, count, wall.WallHeight * scale);
        }

        /// <summary>墙体网格：三角化轮廓并生成上下面与侧面</summary>
        private static Mesh? ApplyTerrainMesh(
            PolylineCurve topProfile, WallData wall,
            PolylineCurve outerPath, PathD closedPath)
        {
            // The parameter named outerPath receives the shifted centerline from both callers. Its
            // vertices and segments are added as interior constraints inside the band loop, so the
            // triangulation follows the centerline.
            double scale = LandArchGrade.Settings.PluginSettings.MetersToDocScale();

            var vertices = new MeshBuilder(closedPath.Count + outerPath.PointCount);

            // 外轮廓
            var groundPoints = new List<Vertex2D>(closedPath.Count);
            foreach (var pd in closedPath)
                groundPoints.Add(new Vertex2D(pd.x, pd.y));

            vertices.Add(new VertexLoop(groundPoints), false);

            int pointCount = outerPath.PointCount;
            var outerContourPts = new Vertex2D[pointCount];
            for (int i = 0; i < pointCount; i++)
            {
                var pt = outerPath.Point(i);
                outerContourPts[i] = new Vertex2D(pt.X, pt.Y);
                vertices.Add(outerContourPts[i]);
            }

            for (int i = 0; i < pointCount - 1; i++)
            {
                vertices.Add(new Segment2D(outerContourPts[i], outerContourPts[i + 1]), false);
            }

            // 三角化
            IReportWriter triangulation;
            try
            {
                var cfg = new TriangulationOptions();
                // Failures other than out-of-memory are written to the Rhino command line and give
                // a null mesh instead of throwing.
                cfg.SetExceptionOnCrossingConstraint(false);
                triangulation = Triangulator.Triangulate(vertices, cfg, null, default);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Rhino.RhinoApp.WriteLine($"[LandArchGrade] Terrain mesh: {ex.Message}");
                return null;
            }

            if (triangulation == null)
                return null;

            // Get mesh
            var mesh = new Mesh();
            // Maps the triangulator's vertex index to the mesh index so faces can be rebuilt; the
            // mesh starts empty, so the mapped indices run 0..count-1.
            var vertexMap = new Dictionary<int, int>(triangulation.Rows.Count);

            // Add ground vertices
            foreach (Vertex2D pt in triangulation.Rows)
            {
                // The first layer takes base Z plus the interpolated wall height.
                double z = SampleCurveZToVec(wall, scale, topProfile, pt.X, pt.Y, true);
                vertexMap[pt.Index] = mesh.Vertices.Count;
                mesh.Vertices.Add(pt.X, pt.Y, z);
            }

            foreach (TriangleFace face in triangulation.Groups)
            {
                mesh.Faces.AddFace(
                    vertexMap[face.VertexAt(0)],
                    vertexMap[face.VertexAt(1)],
                    vertexMap[face.VertexAt(2)]);
            }

            // Records how many faces the first layer has; the orientation test later sums only
            // these.
            int layerFaceCount = mesh.Faces.Count;

            // Add top vertices
            int topOffset = mesh.Vertices.Count;
            foreach (Vertex2D pt in triangulation.Rows)
            {
                // The second layer repeats the XY of the first in the same order at base Z only,
                // so index k in the first layer pairs with k + topOffset.
                double z = SampleCurveZToVec(wall, scale, topProfile, pt.X, pt.Y, false);
                mesh.Vertices.Add(pt.X, pt.Y, z);
            }

            foreach (TriangleFace face in triangulation.Groups)
            {
                int v0 = vertexMap[face.VertexAt(0)] + topOffset;
                int v1 = vertexMap[face.VertexAt(1)] + topOffset;
                int v2 = vertexMap[face.VertexAt(2)] + topOffset;
                // Reversed winding makes this layer face the opposite way from the first, closing
                // the solid.
                mesh.Faces.AddFace(v0, v2, v1); // Flip for correct winding
            }

            // Add side surfaces (boundary edges between top and bottom)
            var pairEdges = new HashSet<(int, int)>();
            foreach (TriangleFace face in triangulation.Groups)
            {
                int a = vertexMap[face.VertexAt(0)];
                int b = vertexMap[face.VertexAt(1)];
                int c = vertexMap[face.VertexAt(2)];
                pairEdges.Add((a, b));
                pairEdges.Add((b, c));
                pairEdges.Add((c, a));
            }
            
            // Keyed by start vertex, so each vertex keeps one outgoing boundary edge, the last one
            // seen.
            var boundaryEdges = new Dictionary<int, int>();
            foreach (var (a, b) in pairEdges)
            {
                if (!pairEdges.Contains((b,a)))
                    boundaryEdges[a] = b;
            }
            
            if (boundaryEdges.Count > 0)
            {
                // Starting from any boundary vertex, follows next links around one loop and adds
                // two triangles per edge, linking layer-one vertices ci and next to their
                // layer-two copies. Only the loop that contains the first key is walked.
                int startIdx = boundaryEdges.Keys.First();
                int ci = startIdx;
                do
                {
                    int next = boundaryEdges[ci];
                    int gi = ci + topOffset;
                    int gj = next + topOffset;
                    mesh.Faces.AddFace(ci, gi, gj);
                    mesh.Faces.AddFace(ci, gj, next);
                    ci = next;
                } while (ci != startIdx);
            }

            // Flip if inverted
            if (mesh.Faces.Count > 0)
            {
                // Sums twice the signed XY area of the first-layer faces. The triangle
                // (0,0),(1,0),(0,1) adds +1, and a negative total means clockwise in plan, so the
                // whole mesh is flipped.
                double signedArea = 0;
                for (int i = 0; i < layerFaceCount; i++)
                {
                    var f = mesh.Faces[i];
                    var v0 = mesh.Vertices[f.A];
                    var v1 = mesh.Vertices[f.B];
                    var v2 = mesh.Vertices[f.C];
                    signedArea += (v1.X - v0.X) * (v2.Y - v0.Y) - (v1.Y - v0.Y) * (v2.X - v0.X);
                }
                if (signedArea < 0) mesh.Flip(true, true, true);
            }

            // Coincident vertices, such as where height is zero and both layers meet, are merged
            // first, which lets the collapsed faces be culled next.
            mesh.Vertices.CombineIdentical(true, true);
            mesh.Faces.CullDegenerateFaces();

            if (mesh.Faces.Count == 0)
                return null;

            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }

        // ──── 内部工具：外部入口 ────

        /// <summary>墙段侧边（Clipper2路径，底侧与顶侧）——用于组件builder</summary>
        public static List<List<Point3d>> WallSegments(
            PolylineCurve top, WallData wall)
        {
            // Returns two lists or none: the first is the base side at base Z, the second the top
            // side raised by the wall height.
            var result = new List<List<Point3d>>();
            if (top == null || wall == null || top.PointCount < 2)
                return result;

            var (leftBase, rightTop, _, _, _) = ComputeWallOutline(top, wall);
            if (leftBase == null || rightTop == null)
                return result;

            result.Add(ProjectClipperPathToWorldZ(leftBase, top, wall));
            result.Add(ApplySideOffsets(rightTop, top, wall));
            return result;
        }

        /// <summary>墙段侧边 + 偏移轮廓的归一化坐标</summary>
        public static (
            List<List<Point3d>> sides,
            List<List<(double x, double y)>>? normalizedSides) WallSegmentsWithUvs(
                PolylineCurve top, WallData wall)
        {
            (List<List<Point3d>> sides, List<List<(double x, double y)>>? normalizedSides) emptyResult =
                (new List<List<Point3d>>(), null);
            if (top == null || wall == null || top.PointCount < 2)
                return emptyResult;

            // Normalised coordinates come from every Clipper path, not only the largest one used
            // for the sides.
            var (leftBase, rightTop, _, _, offsetPaths) = ComputeWallOutline(top, wall);
            if (leftBase == null || rightTop == null)
                return emptyResult;

            var sides = new List<List<Point3d>>
            {
                ProjectClipperPathToWorldZ(leftBase, top, wall),
                ApplySideOffsets(rightTop, top, wall)
            };
            var normalizedSides = GradingGeometry2.ToCoordinateLists(offsetPaths);

            return (sides, normalizedSides);
        }

        /// <summary>偏移轮廓的归一化坐标</summary>
        public static List<List<(double x, double y)>>? WallUvPaths(
            PolylineCurve top, WallData wall)
        {
            if (top == null || wall == null || top.PointCount < 2)
                return null;

            // Goes through the full outline computation, even though only the raw offset paths are
            // read.
            return GradingGeometry2.ToCoordinateLists(ComputeWallOutline(top, wall).offsetPaths);
        }

        /// <summary>底面点、顶面点、墙体网格及带高度的侧边点</summary>
        public static (
            List<Point3d> basePoints,
            List<Point3d> topPoints,
            Mesh? mesh,
            List<Point3d>? edgePoints) WallGeometryParts(PolylineCurve top, WallData wall)
        {
            // Base and top points are always returned. The mesh and edge points are built only for
            // IsInterior walls that have a non-zero height or a non-empty Path.
            if (top == null || wall == null)
                return (new List<Point3d>(), new List<Point3d>(), null, null);

            var (basePoints, topPoints) = ApplyUnifiedOffsetHeights(top, wall);
            if (!wall.IsInterior)
                return (basePoints, topPoints, null, null);

            double scale = PluginSettings.MetersToDocScale();
            // Zero WallHeight together with no Path values means the wall has no volume to mesh.
            if (System.Math.Abs(wall.WallHeight * scale) < 1e-6 &&
                (wall.Path == null || wall.Path.Length == 0))
                return (basePoints, topPoints, null, null);

            var (baseSide, _, closedPath, wallCurve, _) = ComputeWallOutline(top, wall);
            if (closedPath == null || wallCurve == null)
                return (basePoints, topPoints, null, null);

            // The mesh may be null when triangulation fails, while edge points are still computed
            // from the base side.
            var mesh = ApplyTerrainMesh(top, wall, wallCurve, closedPath);

            List<Point3d>? edgePoints = null;
            if (baseSide != null && baseSide.Count >= 2)
            {
                edgePoints = new List<Point3d>(baseSide.Count);
                foreach (var pd in baseSide)
                {
                    // Edge points lie on the base side, raised to base Z plus the interpolated
                    // height, which matches the first mesh layer.
                    double z = SampleCurveZToVec(wall, scale, top, pd.x, pd.y, true);
                    edgePoints.Add(new Point3d(pd.x, pd.y, z));
                }
            }

            return (basePoints, topPoints, mesh, edgePoints);
        }

        /// <summary>墙体网格</summary>
        public static Mesh? CreateWallMesh(PolylineCurve top, WallData wall)
        {
            if (top == null || wall == null || top.PointCount < 2)
                return null;

            double scale = PluginSettings.MetersToDocScale();
            // Same volume gate as WallGeometryParts, but with no IsInterior check, so any wall
            // with a usable outline gets a mesh.
            if (System.Math.Abs(wall.WallHeight * scale) < 1e-6 &&
                (wall.Path == null || wall.Path.Length == 0))
                return null;

            var (outerClosedPath, innerClosedPath, closedPath, wallCurve, outerDouble) =
                ComputeWallOutline(top, wall);

            // Only the largest closed path and the shifted centerline feed the mesh; the side
            // lists and raw offset paths are unused here.
            if (closedPath == null || wallCurve == null)
                return null;

            return ApplyTerrainMesh(top, wall, wallCurve, closedPath);
        }
    }
}
