/*
 * Splits a mesh's triangles among 2D material regions by their XY footprint and builds one output
 * mesh per region id. ClipMeshToRegions walks the faces. ClipTriangle either hands a triangle
 * whole to the first region that covers it or intersects it with each overlapping region through
 * Clipper2. TriangulateClipped turns the resulting polygons back into triangles, by ear clipping
 * or, when holes are present, through a triangulator. Every new 2D vertex gets its height from
 * Interpolate on the source triangle's plane, and each output mesh is welded and oriented only
 * after all faces are processed. SelfIntersectionFinder separately reports where a closed polyline
 * crosses itself.
 */
using System;
using Rhino.Collections;
using Clipper2Lib;
using App.Commands;
using App.RampRules;
using DxfExport;

namespace App.Contours
{
    public static class RegionMeshClipper
    {
        /// <summary>
        /// Maps each region id to the mesh that collects that region's triangles; a region gets an
        /// entry only once a triangle is actually added for it.
        /// </summary>
        public class ClipResult
        {
            public System.Collections.Generic.Dictionary<Guid, Rhino.Geometry.Mesh> MeshesByMaterial = new System.Collections.Generic.Dictionary<Guid, Rhino.Geometry.Mesh>();
        }

        private const double Epsilon = 0.0001;
        /// <summary>
        /// Returns an empty result for a null mesh, a null clip or a clip with no regions. A
        /// positive alignDistance snaps nearby vertices of each output mesh together before
        /// welding; zero or a negative value skips that step.
        /// </summary>
        public static ClipResult ClipMeshToRegions(Rhino.Geometry.Mesh mesh, RegionClipper.ClipResult clip, double alignDistance = 0.0)
        {
            var result = new ClipResult();
            if (mesh is null || clip is null || clip.Regions.Count == 0)
            {
                return result;
            }

            // Region bounds are computed once here and reused for every triangle, in both the
            // fast-path and clipping loops of ClipTriangle, which index them in step with
            // clip.Regions.
            var bounds = new System.Collections.Generic.List<(double minX, double minY, double maxX, double maxY)>(clip.Regions.Count);
            foreach (var region in clip.Regions) bounds.Add(GetBounds(region.Paths));

            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var face = mesh.Faces[i];
                // Quads are split along the A–C diagonal into (A,B,C) and (A,C,D), so every piece
                // is a triangle whose plane Interpolate can use.
                if (face.IsQuad)
                {
                    ClipTriangle(mesh, face.A, face.B, face.C, clip, bounds, result);
                    ClipTriangle(mesh, face.A, face.C, face.D, clip, bounds, result);
                }
                else
                {
                    ClipTriangle(mesh, face.A, face.B, face.C, clip, bounds, result);
                }
            }

            // Triangles are added with unshared vertices, so CombineIdentical welds them, and
            // CullDegenerateFaces removes collapsed faces. EnsureCcw runs after UnifyNormals, so
            // the final winding follows the XY orientation, and normals are recomputed from that
            // winding before Compact.
            foreach (var m in result.MeshesByMaterial.Values)
            {
                if (alignDistance > 0.0)
                {
                    m.Vertices.Align(alignDistance, null);
                }

                m.Vertices.CombineIdentical(true, true);
                m.Faces.CullDegenerateFaces();
                m.UnifyNormals();
                EnsureCcw(m);
                m.Normals.ComputeNormals();
                m.Compact();
            }

            return result;
        }

        /// <summary>
        /// Works on the XY projection of one source triangle; Z is carried only by the original
        /// points p0, p1 and p2, which later lift every clipped point.
        /// </summary>
        private static void ClipTriangle(
            Rhino.Geometry.Mesh mesh,
            int indexA, int indexB, int indexC,
            RegionClipper.ClipResult clip,
            System.Collections.Generic.List<(double minX, double minY, double maxX, double maxY)> entryBounds,
            ClipResult result)
        {
            Rhino.Geometry.Point3f p0 = mesh.Vertices[indexA];
            Rhino.Geometry.Point3f p1 = mesh.Vertices[indexB];
            Rhino.Geometry.Point3f p2 = mesh.Vertices[indexC];
            var v0 = (x: p0.X, y: p0.Y);
            var v1 = (x: p1.X, y: p1.Y);
            var v2 = (x: p2.X, y: p2.Y);

            double triMinX = Math.Min(v0.x, Math.Min(v1.x, v2.x));
            double triMinY = Math.Min(v0.y, Math.Min(v1.y, v2.y));
            double triMaxX = Math.Max(v0.x, Math.Max(v1.x, v2.x));
            double triMaxY = Math.Max(v0.y, Math.Max(v1.y, v2.y));

            // Fast path: the first region whose bounds overlap, that is a single ring, contains
            // all three corners (inside or on its edge) and has none of its vertices inside or on
            // the triangle receives the triangle unchanged. Regions with more than one path never
            // qualify, and later regions are not checked once one matches.
            int bestEntry = -1;
            PathsD fullCoveragePath = null;
            for (int ei = 0; ei < clip.Regions.Count; ei++)
            {
                var bnd = entryBounds[ei];
                if (triMaxX < bnd.minX || triMinX > bnd.maxX || triMaxY < bnd.minY || triMinY > bnd.maxY)
                    continue;

                PathsD poly = clip.Regions[ei].Paths;
                if (poly.Count != 1)
                    continue;

                if (!PointInOrOnPath(poly, v0.x, v0.y) || !PointInOrOnPath(poly, v1.x, v1.y) || !PointInOrOnPath(poly, v2.x, v2.y))
                    continue;

                // With all three corners inside a single ring, a ring edge can only cut into the
                // triangle if one of the ring's vertices lies in it, so this check completes the
                // containment test. The test is inclusive, so a ring vertex on a triangle corner
                // or edge also sends the triangle to clipping.
                if (TriangleContainsPathVertex(poly, v0, v1, v2))
                    continue;

                bestEntry = ei;
                fullCoveragePath = poly;
                break;
            }

            if (bestEntry >= 0 && fullCoveragePath is not null)
            {
                AddTriangle(result, clip.Regions[bestEntry].RegionId, p0, p1, p2);
                return;
            }

            // Clipping path: the triangle becomes a three-point Clipper path and is intersected
            // with every region whose bounds overlap. A triangle straddling a boundary is
            // therefore split among several regions.
            var triPath = new PathD(4);
            triPath.Add(new PointD(v0.x, v0.y));
            triPath.Add(new PointD(v1.x, v1.y));
            triPath.Add(new PointD(v2.x, v2.y));
            var triPaths = new PathsD();
            triPaths.Add(triPath);

            bool produced = false;
            for (int ei = 0; ei < clip.Regions.Count; ei++)
            {
                var bnd = entryBounds[ei];
                if (triMaxX < bnd.minX || triMinX > bnd.maxX || triMaxY < bnd.minY || triMinY > bnd.maxY)
                    continue;

                var round = clip.Regions[ei];
                PathsD clipped = Clipper.Intersect(triPaths, round.Paths, FillRule.NonZero);
                if (clipped is null || clipped.Count == 0)
                    continue;

                produced |= TriangulateClipped(clipped, result, round.RegionId, p0, p1, p2);
            }
        }

        /// <summary>
        /// Positive shoelace area (counter-clockwise) marks an outer ring and negative area marks a
        /// hole; paths under three points or with an area below 1e-12 are discarded. Returns true
        /// when at least one outer ring exists, since every outer ring is then tessellated by one
        /// route or another.
        /// </summary>
        private static bool TriangulateClipped(
            PathsD clipped,
            ClipResult result,
            Guid regionId,
            Rhino.Geometry.Point3f orig0,
            Rhino.Geometry.Point3f orig1,
            Rhino.Geometry.Point3f orig2)
        {
            var ccw = new System.Collections.Generic.List<PathD>();
            var cw = new System.Collections.Generic.List<PathD>();
            foreach (PathD raw in clipped)
            {
                if (raw.Count < 3) continue;
                double area = SignedArea(raw);
                if (Math.Abs(area) < 1e-12) continue;
                if (area > 0) ccw.Add(raw);
                else cw.Add(raw);
            }

            if (ccw.Count == 0) return false;

            var holesFor = new System.Collections.Generic.List<System.Collections.Generic.List<PathD>?>(ccw.Count);
            for (int i = 0; i < ccw.Count; i++) holesFor.Add(null);

            // Each hole goes to the first outer ring that does not have the hole's first point
            // outside it. A hole that no outer ring claims is dropped.
            foreach (PathD hole in cw)
            {
                int owner = -1;
                PointD probe = hole[0];
                for (int oi = 0; oi < ccw.Count; oi++)
                {
                    var inside = Clipper.PointInPolygon(probe, ccw[oi]);
                    if (inside != PointInPolygonResult.IsOutside)
                    {
                        owner = oi;
                        break;
                    }
                }

                if (owner >= 0)
                {
                    (holesFor[owner] ?? (holesFor[owner] = new System.Collections.Generic.List<PathD>())).Add(hole);
                }
            }

            bool anyTessellated = false;
            for (int oi = 0; oi < ccw.Count; oi++)
            {
                PathD outer = ccw[oi];
                var holes = holesFor[oi];
                if (holes is null || holes.Count == 0)
                {
                    EarClip(outer, result, regionId, orig0, orig1, orig2);
                    anyTessellated = true;
                    continue;
                }

                if (TriangulateWithHoles(outer, holes, result, regionId, orig0, orig1, orig2))
                {
                    anyTessellated = true;
                    continue;
                }

                // If triangulation with holes fails, keep full coverage from the outer ring.
                EarClip(outer, result, regionId, orig0, orig1, orig2);
                anyTessellated = true;
            }

            return anyTessellated;
        }

        /// <summary>
        /// Feeds the outer ring and every hole of three or more points to the triangulator,
        /// flagging holes with true, with refinement turned off. Output vertices are looked up by
        /// id and lifted to 3D through Interpolate. Returns false on a null result or on any thrown
        /// exception other than OutOfMemoryException and StackOverflowException, so the caller can
        /// fall back to ear clipping the outer ring.
        /// </summary>
        private static bool TriangulateWithHoles(
            PathD outer,
            System.Collections.Generic.List<PathD> holes,
            ClipResult result,
            Guid regionId,
            Rhino.Geometry.Point3f orig0,
            Rhino.Geometry.Point3f orig1,
            Rhino.Geometry.Point3f orig2)
        {
            try
            {
                var builder = new MeshBuilder();
                var outerRing = new System.Collections.Generic.List<Vertex2D>(outer.Count);
                foreach (PointD pt in outer)
                    outerRing.Add(new Vertex2D(pt.x, pt.y));
                builder.AddContour(new VertexLoop(outerRing), false);

                foreach (PathD hole in holes)
                {
                    if (hole.Count < 3)
                        continue;

                    var holeRing = new System.Collections.Generic.List<Vertex2D>(hole.Count);
                    foreach (PointD pt in hole)
                        holeRing.Add(new Vertex2D(pt.x, pt.y));
                    builder.AddContour(new VertexLoop(holeRing), true);
                }

                var options = new TriangulationOptions();
                options.SetRefine(false);
                IReportWriter res = Triangulator.Triangulate(builder, options, null, default(System.Threading.CancellationToken));

                if (res is null)
                    return false;

                var idToPoint = new System.Collections.Generic.Dictionary<int, Rhino.Geometry.Point3d>();
                foreach (Vertex2D v in res.Rows)
                {
                    idToPoint[v.GetId()] = Interpolate(v.GetX(), v.GetY(), orig0, orig1, orig2);
                }

                foreach (TriangleFace t in res.Groups)
                {
                    Rhino.Geometry.Point3d pA = idToPoint[t.GetVertex(0)];
                    Rhino.Geometry.Point3d pB = idToPoint[t.GetVertex(1)];
                    Rhino.Geometry.Point3d pC = idToPoint[t.GetVertex(2)];
                    AddTriangle(result, regionId, pA, pB, pC);
                }

                return true;
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException) && !(ex is StackOverflowException))
            {
                return false;
            }
        }

        /// <summary>
        /// Flips every triangle whose XY winding is clockwise so all faces wind counter-clockwise.
        /// </summary>
        private static void EnsureCcw(Rhino.Geometry.Mesh mesh)
        {
            var verts = mesh.Vertices;
            var faces = mesh.Faces;
            for (int i = 0; i < faces.Count; i++)
            {
                var face = faces[i];
                Rhino.Geometry.Point3f p0 = verts[face.A];
                Rhino.Geometry.Point3f p1 = verts[face.B];
                Rhino.Geometry.Point3f p2 = verts[face.C];
                // Z of (p1−p0)×(p2−p0): a negative value means clockwise seen from above, and
                // swapping B and C reverses it. Faces with a zero value, flat in XY, are left as
                // they are.
                double cross = (p1.X - p0.X) * (p2.Y - p0.Y) - (p1.Y - p0.Y) * (p2.X - p0.X);
                if (cross < 0)
                    faces.SetFace(i, face.A, face.C, face.B);
            }
        }

        /// <summary>
        /// Creates a region's mesh on first use, so only regions that actually receive triangles
        /// appear in the result.
        /// </summary>
        private static Rhino.Geometry.Mesh GetOrCreateMesh(ClipResult result, Guid regionId)
        {
            if (!result.MeshesByMaterial.TryGetValue(regionId, out Rhino.Geometry.Mesh mesh))
            {
                mesh = new Rhino.Geometry.Mesh();
                result.MeshesByMaterial[regionId] = mesh;
            }

            return mesh;
        }

        /// <summary>
        /// Appends three new vertices per triangle instead of reusing existing ones;
        /// ClipMeshToRegions welds the duplicates afterwards with CombineIdentical.
        /// </summary>
        private static void AddTriangle(
            ClipResult result, Guid regionId,
            Rhino.Geometry.Point3f pA, Rhino.Geometry.Point3f pB, Rhino.Geometry.Point3f pC)
        {
            Rhino.Geometry.Mesh output = GetOrCreateMesh(result, regionId);
            int i0 = output.Vertices.Add(pA);
            int i1 = output.Vertices.Add(pB);
            int i2 = output.Vertices.Add(pC);
            output.Faces.AddFace(i0, i1, i2);
        }

        /// <summary>
        /// Same as the Point3f overload, for points lifted by Interpolate.
        /// </summary>
        private static void AddTriangle(
            ClipResult result, Guid regionId,
            Rhino.Geometry.Point3d pA, Rhino.Geometry.Point3d pB, Rhino.Geometry.Point3d pC)
        {
            Rhino.Geometry.Mesh output = GetOrCreateMesh(result, regionId);
            int i0 = output.Vertices.Add(pA);
            int i1 = output.Vertices.Add(pB);
            int i2 = output.Vertices.Add(pC);
            output.Faces.AddFace(i0, i1, i2);
        }

        /// <summary>
        /// Tessellates a simple ring by repeatedly cutting off the first convex corner whose
        /// triangle holds no other remaining vertex. Example: the square (0,0),(1,0),(1,1),(0,1) is
        /// already counter-clockwise; at index 0 the corner (0,1),(0,0),(1,0) has a cross of 1 and
        /// does not contain (1,1), so it is stamped and removed, and the last three points form the
        /// final triangle.
        /// </summary>
        private static void EarClip(
            PathD outer,
            ClipResult result,
            Guid regionId,
            Rhino.Geometry.Point3f orig0,
            Rhino.Geometry.Point3f orig1,
            Rhino.Geometry.Point3f orig2)
        {
            var ring = new System.Collections.Generic.List<PointD>(outer);
            // Reversing clockwise input makes convex corners give a positive Cross, which the ear
            // test below relies on.
            if (SignedArea(ring) < 0.0)
            {
                ring.Reverse();
            }

            var remaining = new System.Collections.Generic.List<int>(ring.Count);
            for (int i = 0; i < ring.Count; i++) remaining.Add(i);

            // Each successful pass removes one index, so n − 3 passes suffice, and the 3n guard
            // only bounds the loop. If a pass finds no ear, the loop stops and no further
            // triangles are stamped for this ring.
            int guard = ring.Count * 3;
            while (remaining.Count > 3 && guard-- > 0)
            {
                bool earClipped = false;
                for (int ri = 0; ri < remaining.Count; ri++)
                {
                    int prev = remaining[(ri - 1 + remaining.Count) % remaining.Count];
                    int curr = remaining[ri];
                    int next = remaining[(ri + 1) % remaining.Count];

                    var a0 = ring[prev];
                    var a1 = ring[curr];
                    var a2 = ring[next];

                    // Collinear corners (zero) and reflex corners (negative) are never cut.
                    if (Cross(a0, a1, a2) <= 0.0) continue;

                    bool contains = false;
                    for (int oi = 0; oi < remaining.Count; oi++)
                    {
                        int other = remaining[oi];
                        if (other == prev || other == curr || other == next) continue;
                        // PointInTriangle counts points on edges, so a vertex lying on the
                        // candidate's boundary also blocks the ear.
                        if (PointInTriangle(ring[other], a0, a1, a2))
                        {
                            contains = true;
                            break;
                        }
                    }

                    if (contains) continue;

                    StampTriangle(result, regionId, a0, a1, a2, orig0, orig1, orig2);
                    remaining.RemoveAt(ri);
                    earClipped = true;
                    break;
                }

                if (!earClipped) break;
            }

            // The last three indices are stamped without a convexity check; when the loop stopped
            // with more than three left, nothing more is added.
            if (remaining.Count == 3)
            {
                PointD a0 = ring[remaining[0]];
                PointD a1 = ring[remaining[1]];
                PointD a2 = ring[remaining[2]];
                StampTriangle(result, regionId, a0, a1, a2, orig0, orig1, orig2);
            }
        }

        /// <summary>
        /// Lifts each clipped 2D corner onto the plane of the original mesh triangle, so every
        /// piece cut from one source triangle stays coplanar with it.
        /// </summary>
        private static void StampTriangle(
            ClipResult result,
            Guid regionId,
            PointD pA, PointD pB, PointD pC,
            Rhino.Geometry.Point3f orig0, Rhino.Geometry.Point3f orig1, Rhino.Geometry.Point3f orig2)
        {
            Rhino.Geometry.Point3d w0 = Interpolate(pA.x, pA.y, orig0, orig1, orig2);
            Rhino.Geometry.Point3d w1 = Interpolate(pB.x, pB.y, orig0, orig1, orig2);
            Rhino.Geometry.Point3d w2 = Interpolate(pC.x, pC.y, orig0, orig1, orig2);
            AddTriangle(result, regionId, w0, w1, w2);
        }

        /// <summary>
        /// Keeps px and py and takes Z from barycentric weights of (px, py) in the XY projection of
        /// the original triangle. Example: for corners (0,0,0), (1,0,1), (0,1,2) and the point
        /// (0.5,0.5), denom is 1, alpha 0, beta 0.5 and gamma 0.5, giving Z = 0.5·1 + 0.5·2 = 1.5.
        /// Points outside the triangle extrapolate along the same plane.
        /// </summary>
        private static Rhino.Geometry.Point3d Interpolate(
            double px, double py,
            Rhino.Geometry.Point3f orig0, Rhino.Geometry.Point3f orig1, Rhino.Geometry.Point3f orig2)
        {
            double denom = (orig1.Y - orig2.Y) * (orig0.X - orig2.X) + (orig2.X - orig1.X) * (orig0.Y - orig2.Y);
            // A triangle that collapses to a line or a point in XY has no usable plane, so the
            // mean of its three heights is used.
            if (Math.Abs(denom) < 1e-18)
            {
                double z0 = (orig0.Z + orig1.Z + orig2.Z) / 3.0;
                return new Rhino.Geometry.Point3d(px, py, z0);
            }

            double alpha = ((orig1.Y - orig2.Y) * (px - orig2.X) + (orig2.X - orig1.X) * (py - orig2.Y)) / denom;
            double beta = ((orig2.Y - orig0.Y) * (px - orig2.X) + (orig0.X - orig2.X) * (py - orig2.Y)) / denom;
            double gamma = 1.0 - alpha - beta;
            double wz = alpha * orig0.Z + beta * orig1.Z + gamma * orig2.Z;
            return new Rhino.Geometry.Point3d(px, py, wz);
        }

        /// <summary>
        /// Z component of (b−a)×(c−a): positive when a, b, c turn counter-clockwise, zero when they
        /// are collinear.
        /// </summary>
        private static double Cross(PointD a, PointD b, PointD c)
        {
            return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
        }

        /// <summary>
        /// Inclusive test: p on an edge yields a zero value, which counts as neither sign, so the
        /// result is true.
        /// </summary>
        private static bool PointInTriangle(PointD p, PointD a, PointD b, PointD c)
        {
            double d1 = Cross(a, b, p);
            double d2 = Cross(b, c, p);
            double d3 = Cross(c, a, p);
            bool hasNeg = d1 < 0.0 || d2 < 0.0 || d3 < 0.0;
            bool hasPos = d1 > 0.0 || d2 > 0.0 || d3 > 0.0;
            return !(hasNeg && hasPos);
        }

        /// <summary>
        /// Shoelace formula, wrapping from the last point back to the first; for example, the unit
        /// square listed counter-clockwise gives +1.
        /// </summary>
        private static double SignedArea(PathD path)
        {
            double area = 0.0;
            for (int k = 0; k < path.Count; k++)
            {
                PointD p1 = path[k];
                PointD p2 = path[(k + 1) % path.Count];
                area += (p1.x * p2.y) - (p2.x * p1.y);
            }

            return area * 0.5;
        }

        /// <summary>
        /// Same shoelace area, for the List copy EarClip works on.
        /// </summary>
        private static double SignedArea(System.Collections.Generic.List<PointD> pts)
        {
            double area = 0.0;
            for (int k = 0; k < pts.Count; k++)
            {
                PointD p1 = pts[k];
                PointD p2 = pts[(k + 1) % pts.Count];
                area += (p1.x * p2.y) - (p2.x * p1.y);
            }

            return area * 0.5;
        }

        /// <summary>
        /// Axis-aligned XY box over every point of every path, used to skip regions far from a
        /// triangle. With no points, the infinities are replaced by a zero-size box at the origin.
        /// </summary>
        private static (double minX, double minY, double maxX, double maxY) GetBounds(PathsD paths)
        {
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            foreach (PathD path in paths)
                foreach (PointD pt in path)
                {
                    if (pt.x < minX) minX = pt.x;
                    if (pt.x > maxX) maxX = pt.x;
                    if (pt.y < minY) minY = pt.y;
                    if (pt.y > maxY) maxY = pt.y;
                }
            if (minX > maxX) { minX = minY = 0.0; maxX = maxY = 0.0; }
            return (minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Tests only the first path, which is the only path a region has when the fast path calls
        /// this. IsOn counts as a hit, so corners on the region border still qualify.
        /// </summary>
        private static bool PointInOrOnPath(PathsD poly, double x, double y)
        {
            if (poly.Count == 0) return false;
            var r = Clipper.PointInPolygon(new PointD(x, y), poly[0]);
            return r == PointInPolygonResult.IsInside || r == PointInPolygonResult.IsOn;
        }

        /// <summary>
        /// True when any vertex of any path lies inside or on the triangle.
        /// </summary>
        private static bool TriangleContainsPathVertex(
            PathsD paths,
            (double x, double y) a, (double x, double y) b, (double x, double y) c)
        {
            foreach (PathD path in paths)
                foreach (PointD pt in path)
                    if (PointInTriangle(pt.x, pt.y, a, b, c))
                        return true;
            return false;
        }

        /// <summary>
        /// Same inclusive sign test as the PointD overload, working on tuples.
        /// </summary>
        private static bool PointInTriangle(
            double px, double py,
            (double x, double y) a, (double x, double y) b, (double x, double y) c)
        {
            double d1 = (b.x - a.x) * (py - a.y) - (b.y - a.y) * (px - a.x);
            double d2 = (c.x - b.x) * (py - b.y) - (c.y - b.y) * (px - b.x);
            double d3 = (a.x - c.x) * (py - c.y) - (a.y - c.y) * (px - c.x);
            bool hasNeg = d1 < 0 || d2 < 0 || d3 < 0;
            bool hasPos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(hasNeg && hasPos);
        }
    }

    /// <summary>
    /// Treats pts as a closed polyline whose last point repeats the first, and returns each point
    /// where two non-adjacent segments cross, testing every pair after a bounding-box reject.
    /// Example: the bowtie (0,0),(1,1),(1,0),(0,1),(0,0) yields only (0.5,0.5), from segments 0 and
    /// 2.
    /// </summary>
    internal static class SelfIntersectionFinder
    {
        public static System.Collections.Generic.List<(double x, double y)> FindSelfIntersections(System.Collections.Generic.IReadOnlyList<(double x, double y)> pts)
        {
            var found = new System.Collections.Generic.List<(double x, double y)>();
            if (pts is null || pts.Count < 4)
                return found;

            // Segment k runs from pts[k] to pts[k + 1].
            int segmentCount = pts.Count - 1;
            if (segmentCount < 3)
                return found;

            var seen = new System.Collections.Generic.HashSet<(long, long)>();
            for (int i = 0; i < segmentCount; i++)
            {
                var a0 = pts[i];
                var a1 = pts[i + 1];
                double minX = Math.Min(a0.x, a1.x);
                double maxX = Math.Max(a0.x, a1.x);
                double minY = Math.Min(a0.y, a1.y);
                double maxY = Math.Max(a0.y, a1.y);

                // Starting at i + 2 skips the segment that shares pts[i + 1] with segment i.
                for (int j = i + 2; j < segmentCount; j++)
                {
                    // The first and last segments meet at the closing point.
                    if (i == 0 && j == segmentCount - 1)
                        continue;

                    var b0 = pts[j];
                    var b1 = pts[j + 1];
                    if (Math.Min(b0.x, b1.x) > maxX || Math.Max(b0.x, b1.x) < minX ||
                        Math.Min(b0.y, b1.y) > maxY || Math.Max(b0.y, b1.y) < minY)
                        continue;

                    if (!TryIntersectSegments(a0, a1, b0, b1, out double t, out _))
                        continue;

                    double ix = a0.x + t * (a1.x - a0.x);
                    double iy = a0.y + t * (a1.y - a0.y);
                    // Rounding to a 1e-6 grid makes crossings found by several segment pairs at
                    // the same spot count as one entry.
                    var key = ((long)Math.Round(ix * 1e6), (long)Math.Round(iy * 1e6));
                    if (seen.Add(key))
                        found.Add((ix, iy));
                }
            }

            return found;
        }

        /// <summary>
        /// Solves a0 + t·(a1−a0) = b0 + u·(b1−b0) with 2D cross products. Parallel or collinear
        /// segments report no hit, and t and u must both lie strictly inside (0, 1) with a 1e-10
        /// margin, so segments touching at an endpoint do not count.
        /// </summary>
        private static bool TryIntersectSegments(
            (double x, double y) a0, (double x, double y) a1,
            (double x, double y) b0, (double x, double y) b1,
            out double t, out double u)
        {
            t = u = 0.0;
            double adx = a1.x - a0.x;
            double ady = a1.y - a0.y;
            double bdx = b1.x - b0.x;
            double bdy = b1.y - b0.y;
            double denom = adx * bdy - ady * bdx;
            if (Math.Abs(denom) < 1e-15)
                return false;

            double ox = b0.x - a0.x;
            double oy = b0.y - a0.y;
            t = (ox * bdy - oy * bdx) / denom;
            u = (ox * ady - oy * adx) / denom;
            return t > 1e-10 && t < 0.9999999999 && u > 1e-10 && u < 0.9999999999;
        }
    }
}
