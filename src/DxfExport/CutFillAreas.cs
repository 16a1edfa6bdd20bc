/*
 * Marks where a proposed terrain mesh lies above (fill) or below (cut) an existing mesh, and
 * writes those areas into a DXF document. Each terrain vertex gets a height difference from a
 * vertical ray cast onto the existing mesh. Each face is classified from the mean of its vertex
 * differences, and a breadth-first flood fill over the mesh topology joins same-kind faces into
 * regions while collecting the edges they do not share with a same-kind face. Per region, the plan
 * area, an approximate volume and an area-weighted centroid are summed. The volumes are then
 * rescaled so that all cut and all fill regions add up to the totals from
 * DeviationMapper.CompareMeshes. TraceBoundaryLoops turns each region's edges into closed XY
 * loops, which become outline polylines, optional hatches and a centred volume label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Contours;
using App.Resources;
using LandArchGrade.Settings;
using Rhino;

namespace DxfExport
{
    public static class CutFillAreas
    {
        private const double ClassificationThreshold = 0.005;
        /// <summary>
        /// Regions whose summed plan area, in document units squared, falls below this are dropped
        /// before their volume enters the cut or fill totals.
        /// </summary>
        private const double MinRegionArea = 0.01;

        /// <summary>
        /// Draws hatched cut and fill regions with volume labels. Faces of <paramref name="terrain"/> are
        /// classified as fill / cut / skip from their height difference to <paramref name="existing"/>,
        /// and adjacent faces of the same kind form one labelled region.
        /// </summary>
        public static void DrawCutFillHatches(netDxf.DxfDocument doc, Rhino.Geometry.Mesh terrain, Rhino.Geometry.Mesh existing,
            netDxf.Tables.Layer cutLayer, netDxf.Tables.Layer fillLayer, netDxf.Tables.Layer labelLayer, double textHeight, int decimals,
            netDxf.Entities.HatchPattern cutPattern, netDxf.Entities.HatchPattern fillPattern)
        {
            // Missing inputs produce no entities rather than an exception.
            if (doc == null || terrain == null || existing == null)
                return;

            // The whole-mesh comparison supplies the reference cut and fill totals used later to
            // rescale region volumes; without a result nothing is drawn. The third argument is
            // 0.25 multiplied by the meters-to-document scale.
            CutFillResult comparison = DeviationMapper.CompareMeshes(existing, terrain, 0.25 * PluginSettings.MetersToDocScale());
            if (!comparison.HasResult)
                return;

            int vertexCount = terrain.Vertices.Count;
            int faceCount = terrain.Faces.Count;
            // The per-vertex and per-face arrays below are sized from these counts, so an empty
            // terrain mesh ends here.
            if (vertexCount == 0 || faceCount == 0) return;

            // Bounding box of the existing mesh — Z range used for vertical ray casts.
            Rhino.Geometry.BoundingBox bounds = existing.GetBoundingBox(false);
            // Only the vertex X and Y are used for each ray, so reaching 100 units past the
            // existing mesh's Z range lets every ray span that mesh whatever the terrain vertex
            // height.
            double rayBottom = bounds.Min.Z - 100.0;
            double rayTop = bounds.Max.Z + 100.0;

            // --- Per-vertex height difference: positive = fill (terrain above existing), negative = cut ---
            double[] deltas = new double[vertexCount];
            for (int vertexIndex = 0; vertexIndex < vertexCount; vertexIndex++)
            {
                Rhino.Geometry.Point3f vertex = terrain.Vertices[vertexIndex];
                var ray = new Rhino.Geometry.Line(
                    new Rhino.Geometry.Point3d(vertex.X, vertex.Y, rayBottom),
                    new Rhino.Geometry.Point3d(vertex.X, vertex.Y, rayTop)
                );
                double hitZ = DeviationMapper.MaxIntersectionZ(existing, ray);
                // NaN means the ray missed the existing mesh
                deltas[vertexIndex] = double.IsNaN(hitZ) ? double.NaN : (double)vertex.Z - hitZ;
            }

            // A face's kind comes from the mean of its non-NaN vertex deltas; deltas 0.02, NaN and
            // 0.01 give a sum of 0.03 over a count of 2, a mean of 0.015, which is above 0.005, so
            // the face is Fill. A face whose vertices all missed the existing mesh gets None.
            CutFillKind[] faceKinds = new CutFillKind[faceCount];
            for (int faceIndex = 0; faceIndex < faceCount; faceIndex++)
            {
                Rhino.Geometry.MeshFace face = terrain.Faces[faceIndex];
                double sum = 0.0;
                int count = 0;
                Accumulate(deltas[face.A], ref sum, ref count);
                Accumulate(deltas[face.B], ref sum, ref count);
                Accumulate(deltas[face.C], ref sum, ref count);
                if (face.IsQuad) Accumulate(deltas[face.D], ref sum, ref count);
                if (count == 0) { faceKinds[faceIndex] = CutFillKind.None; continue; }
                double mean = sum / count;
                // The 0.005 band is in document units and exclusive at both ends, so a mean of
                // exactly plus or minus 0.005 counts as marginal.
                if (mean > 0.005) faceKinds[faceIndex] = CutFillKind.Fill;       // fill
                else if (mean < -0.005) faceKinds[faceIndex] = CutFillKind.Cut; // cut
                else faceKinds[faceIndex] = CutFillKind.None;             // marginal — skip
            }

            // --- Group adjacent faces of the same kind into regions ---
            var topologyEdges = terrain.TopologyEdges;

            bool[] visited = new bool[faceCount];
            // Each region keeps its kind, its face indices and its boundary edges as pairs of mesh
            // vertex indices.
            var regions = new List<(CutFillKind Category, List<int> Faces, List<(int A, int B)> Edges)>();

            // Every unvisited Cut or Fill face seeds a new region; faces are marked visited when
            // enqueued, so each face joins exactly one region and is dequeued once.
            for (int seed = 0; seed < faceCount; seed++)
            {
                if (visited[seed]) continue;
                if (faceKinds[seed] == CutFillKind.None) continue;

                CutFillKind kind = faceKinds[seed];
                var regionFaces = new List<int>();
                var boundaryEdges = new List<(int, int)>();
                var queue = new Queue<int>();
                queue.Enqueue(seed);
                visited[seed] = true;

                while (queue.Count > 0)
                {
                    int current = queue.Dequeue();
                    regionFaces.Add(current);
                    int[] faceEdges = topologyEdges.GetEdgesForFace(current);
                    foreach (int edgeIndex in faceEdges)
                    {
                        int[] connectedFaces = topologyEdges.GetConnectedFaces(edgeIndex);
                        // An edge is a region boundary unless some other face on it has the same
                        // kind, so naked edges with a single face and edges shared with a face of
                        // another kind both count.
                        bool isBoundary = true;
                        foreach (int neighbor in connectedFaces)
                        {
                            // A same-kind neighbour that is already visited still makes the edge
                            // interior; only unvisited ones are queued.
                            if (neighbor != current && faceKinds[neighbor] == kind)
                            {
                                isBoundary = false;
                                if (!visited[neighbor]) { visited[neighbor] = true; queue.Enqueue(neighbor); }
                            }
                        }
                        if (isBoundary)
                        {
                            var edgeVertices = topologyEdges.GetTopologyVertices(edgeIndex);
                            // A topology vertex can stand for several mesh vertices; only the
                            // first index of each end is kept, and because every boundary edge is
                            // mapped the same way, TraceBoundaryLoops can join edges by these
                            // indices.
                            int[] startIndices = terrain.TopologyVertices.MeshVertexIndices(edgeVertices.I);
                            int[] endIndices = terrain.TopologyVertices.MeshVertexIndices(edgeVertices.J);
                            boundaryEdges.Add((startIndices[0], endIndices[0]));
                        }
                    }
                }
                regions.Add((kind, regionFaces, boundaryEdges));
            }

            // --- Compute area, volume and centroid per region ---
            var measured = new List<(CutFillKind Category, double Area, double Cx, double Cy, List<(int A, int B)> Edges)>();
            double cutTotal = 0, fillTotal = 0;

            foreach (var region in regions)
            {
                // Volume is plan area times the absolute mean vertex delta, with NaN deltas
                // counted as zero but still in the divisor; the centroid sums are weighted by face
                // area.
                double volume = 0, area = 0, centroidX = 0, centroidY = 0;
                foreach (int faceIndex in region.Faces)
                {
                    Rhino.Geometry.MeshFace face = terrain.Faces[faceIndex];
                    Rhino.Geometry.Point3f a = terrain.Vertices[face.A];
                    Rhino.Geometry.Point3f b = terrain.Vertices[face.B];
                    Rhino.Geometry.Point3f c = terrain.Vertices[face.C];

                    double faceArea, faceX, faceY, deltaSum;
                    // A quad is split along the A–C diagonal into two triangles for its area, and
                    // its centre is the plain mean of its four vertices.
                    if (face.IsQuad)
                    {
                        Rhino.Geometry.Point3f dPoint = terrain.Vertices[face.D];
                        double firstArea = TriangleArea(a, b, c);
                        double secondArea = TriangleArea(a, c, dPoint);
                        faceArea = firstArea + secondArea;
                        faceX = (a.X + b.X + c.X + dPoint.X) / 4.0;
                        faceY = (a.Y + b.Y + c.Y + dPoint.Y) / 4.0;
                        deltaSum = ValueOrZero(deltas[face.A]) + ValueOrZero(deltas[face.B]) + ValueOrZero(deltas[face.C]) + ValueOrZero(deltas[face.D]);
                        volume += faceArea * Math.Abs(deltaSum / 4.0);
                    }
                    else
                    {
                        faceArea = TriangleArea(a, b, c);
                        faceX = (a.X + b.X + c.X) / 3.0;
                        faceY = (a.Y + b.Y + c.Y) / 3.0;
                        deltaSum = ValueOrZero(deltas[face.A]) + ValueOrZero(deltas[face.B]) + ValueOrZero(deltas[face.C]);
                        // A triangle of plan area 3 with deltas 0.3, 0.6 and NaN gives a deltaSum
                        // of 0.9 and a mean of 0.3, adding 0.9 to the region volume.
                        volume += faceArea * Math.Abs(deltaSum / 3.0);
                    }
                    area += faceArea;
                    centroidX += faceArea * faceX;
                    centroidY += faceArea * faceY;
                }
                // Tiny regions get no outline or label, and their volume stays out of the totals
                // used for scaling.
                if (area < MinRegionArea) continue;
                centroidX /= area; centroidY /= area;
                // None faces never seed a region, so only Cut and Fill occur here and the else
                // branch is Fill.
                if (region.Category == CutFillKind.Cut) cutTotal += volume; else fillTotal += volume;
                measured.Add((region.Category, volume, centroidX, centroidY, region.Edges));
            }

            // --- Scale region volumes so their sums match the mesh comparison totals ---
            double cutScale = cutTotal > 1e-10 ? comparison.CutVolume / cutTotal : 1.0;
            double fillScale = fillTotal > 1e-10 ? comparison.FillVolume / fillTotal : 1.0;

            // With no active Rhino document, the unit abbreviation falls back to meters.
            string unitAbbreviation = LandArchGrade.Settings.PluginSettings.GetUnitAbbreviation(
                RhinoDoc.ActiveDoc?.ModelUnitSystem ?? Rhino.UnitSystem.Meters);
            string unitSuffix = unitAbbreviation + StringTable.CachedString514();

            foreach (var entry in measured)
            {
                CutFillKind kind = entry.Category;
                // The Area slot of the tuple holds the region volume, as stored when the region
                // was measured.
                double regionVolume = entry.Area;
                double labelX = entry.Cx;
                double labelY = entry.Cy;
                List<(int A, int B)> regionEdges = entry.Edges;

                // A region whose edges form no closed loop is skipped, though its volume already
                // went into the scale totals.
                List<List<Rhino.Geometry.Point3d>> loops = TraceBoundaryLoops(regionEdges, terrain);
                if (loops.Count == 0) continue;

                // --- Hatched boundary + label ---
                netDxf.Tables.Layer layer = kind == CutFillKind.Cut ? cutLayer : fillLayer;
                netDxf.Entities.HatchPattern pattern = kind == CutFillKind.Cut ? cutPattern : fillPattern;

                var boundaryPaths = new List<netDxf.Entities.HatchBoundaryPath>();
                foreach (var loop in loops)
                {
                    // Each loop becomes one outline polyline and, when a pattern is given, one
                    // boundary path of a single hatch per region, so all of a region's loops share
                    // that hatch.
                    if (loop.Count < 3) continue;
                    var vertices = new List<netDxf.Entities.Polyline2DVertex>(loop.Count);
                    foreach (var point in loop)
                        vertices.Add(new netDxf.Entities.Polyline2DVertex(point.X, point.Y));

                    var outline = new netDxf.Entities.Polyline2D(vertices) { Layer = layer, IsClosed = true };
                    doc.Entities.Add(outline);

                    if (pattern != null)
                    {
                        // Fresh closed polyline for hatch boundary
                        var hatchOutline = new netDxf.Entities.Polyline2D(vertices) { Layer = layer, IsClosed = true };
                        var boundaryPath = new netDxf.Entities.HatchBoundaryPath(new[] { (netDxf.Entities.EntityObject)hatchOutline });
                        boundaryPaths.Add(boundaryPath);
                    }
                }
                // With a null pattern, only the outlines and the label are drawn for the region.
                if (pattern != null && boundaryPaths.Count > 0)
                {
                    var hatch = new netDxf.Entities.Hatch(pattern, boundaryPaths, false) { Layer = layer };
                    doc.Entities.Add(hatch);
                }

                // Volume label at the region centroid
                double scale = kind == CutFillKind.Cut ? cutScale : fillScale;
                double scaledVolume = regionVolume * scale;
                // The label text is the scaled volume, formatted with a string-table format prefix
                // followed by the decimals count, then a string-table separator and the unit
                // suffix.
                var label = new netDxf.Entities.MText(
                    scaledVolume.ToString(StringTable.CachedString498() + decimals.ToString()) + StringTable.GetString112() + unitSuffix)
                {
                    Position = new netDxf.Vector3(labelX, labelY, 0),
                    Height = textHeight,
                    Layer = labelLayer,
                    AttachmentPoint = netDxf.Entities.MTextAttachmentPoint.MiddleCenter,
                };
                doc.Entities.Add(label);
            }
        }

        /// <summary>
        /// NaN deltas from missed rays are left out of both the sum and the count, so they do not
        /// pull the face mean towards zero.
        /// </summary>
        private static void Accumulate(double value, ref double sum, ref int count)
        {
            if (double.IsNaN(value)) return;
            sum += value; count++;
        }

        private static double ValueOrZero(double value)
        {
            return double.IsNaN(value) ? 0.0 : value;
        }

        /// <summary>
        /// Plan area from the 2D cross product, ignoring Z: for a(0,0), b(2,0) and c(0,3) it gives
        /// |2·3 − 0·0| / 2 = 3. The absolute value makes vertex order irrelevant.
        /// </summary>
        private static double TriangleArea(Rhino.Geometry.Point3f a, Rhino.Geometry.Point3f b, Rhino.Geometry.Point3f c)
        {
            return Math.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y)) / 2.0;
        }

        /// <summary>
        /// Chains a region's boundary edges into closed point loops at Z = 0; a chain that does not
        /// return to its start vertex is dropped.
        /// </summary>
        private static List<List<Rhino.Geometry.Point3d>> TraceBoundaryLoops(List<(int A, int B)> edges, Rhino.Geometry.Mesh mesh)
        {
            var loops = new List<List<Rhino.Geometry.Point3d>>();
            if (edges.Count == 0) return loops;

            // Trace boundary polylines: build adjacency graph, walk until closed
            var adjacency = new Dictionary<int, List<(int, int)>>();
            // Each vertex maps to its neighbours together with the index of the joining edge, in
            // both directions, so the walk can mark edges as used by index.
            for (int edgeIndex = 0; edgeIndex < edges.Count; edgeIndex++)
            {
                var (start, end) = edges[edgeIndex];
                if (!adjacency.ContainsKey(start)) adjacency[start] = new List<(int, int)>();
                if (!adjacency.ContainsKey(end)) adjacency[end] = new List<(int, int)>();
                adjacency[start].Add((end, edgeIndex));
                adjacency[end].Add((start, edgeIndex));
            }

            bool[] usedEdges = new bool[edges.Count];

            // Every still-unused edge seeds a walk from its A vertex. At each vertex the walk
            // takes the first unused edge that does not lead straight back to the previous vertex.
            for (int seed = 0; seed < edges.Count; seed++)
            {
                if (usedEdges[seed]) continue;

                var loop = new List<Rhino.Geometry.Point3d>();
                int startVertex = edges[seed].A;
                int currentVertex = startVertex;
                int previousVertex = -1;
                bool closed = false;
                // The cap of one more than the mesh vertex count ends a walk that never gets back
                // to its start.
                int maxSteps = mesh.Vertices.Count + 1;

                for (int step = 0; step < maxSteps; step++)
                {
                    Rhino.Geometry.Point3f vertex = mesh.Vertices[currentVertex];
                    // Z=0: these polylines are projected to XY for hatching / DXF; keep plan-consistent.
                    loop.Add(new Rhino.Geometry.Point3d(vertex.X, vertex.Y, 0.0));
                    if (!adjacency.ContainsKey(currentVertex)) break;

                    bool moved = false;
                    foreach (var (nextVertex, edgeIndex) in adjacency[currentVertex])
                    {
                        if (!usedEdges[edgeIndex] && nextVertex != previousVertex)
                        {
                            usedEdges[edgeIndex] = true;
                            previousVertex = currentVertex;
                            currentVertex = nextVertex;
                            moved = true;
                            // Returning to the start closes the loop; the start point is not
                            // appended again, because the walk stops before adding another point.
                            if (currentVertex == startVertex) { closed = true; break; }
                            break;
                        }
                    }
                    if (closed || !moved) break;
                }

                // Edges consumed by an open chain stay marked as used, so they are not walked
                // again.
                if (closed && loop.Count >= 3)
                    loops.Add(loop);
            }

            return loops;
        }

        /// <summary>
        /// None covers marginal faces and faces with no usable vertex delta.
        /// </summary>
        private enum CutFillKind { None, Cut, Fill }
    }
}
