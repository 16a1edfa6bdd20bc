/*
 * Reads terrain objects from a Rhino document, turns each classified object into a Sketch of
 * points, strokes and optional holes, and then partitions those sketches into a GeometryBuffer.
 * That buffer is repaired, triangulated in plan, and converted into a Rhino mesh whose heights
 * come back from the source points and are then snapped onto breaklines. BuildMeshWithCache wraps
 * this in an optional incremental cache, using the static FallbackMode flag, which each full
 * triangulation resets and the retry path sets, to decide whether a result may be cached.
 * ColorMeshByGrade and ColorEdgesByGrade then measure slope per face or per edge, pick range
 * colors, and emit grading nodes only where the centroid or midpoint lies outside every footprint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using App.Commands;
using App.RampRules;
using App.Resources;
using DxfExport;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using MeshPrimitives;
using Rhino;
using Rhino.Geometry;

namespace App.Contours
{
    /// <summary>
    /// Builds terrain meshes from the document's terrain features and colors them by grade.
    /// </summary>
    public static class TerrainMeshBuilder
    {
        /// <summary>
        /// Default tolerance used when no document tolerance is given, and on both cache paths. It
        /// sets the repair weld, the breakline snap radius (0.001 gives a squared radius of 1e-6)
        /// and the boundary clipping tolerance.
        /// </summary>
        private const double WeldTolerance = 0.001;

        /// <summary>
        /// True after the latest triangulation had to retry unconstrained over deduplicated points.
        /// Triangulate clears it on entry and an incremental rebuild clears it too;
        /// BuildMeshWithCache reads it to refuse caching a fallback result.
        /// </summary>
        public static bool FallbackMode { get; private set; }

        /// <summary>
        /// Returns the same instance when the geometry already is a PolylineCurve, and wraps a
        /// polyline-shaped curve in a new one otherwise. Non-curves and curves that TryGetPolyline
        /// rejects yield null, which every caller in ExtractTerrainFeatures treats as "skip this
        /// object".
        /// </summary>
        internal static PolylineCurve ToPolylineCurve(GeometryBase geometry)
        {
            if (geometry is PolylineCurve polylineCurve)
            {
                return polylineCurve;
            }

            if (geometry is Curve curve && curve.TryGetPolyline(out Polyline polyline))
            {
                return new PolylineCurve(polyline);
            }

            return null;
        }

        /// <summary>
        /// Extraction followed by partitioning; no tolerance or repair is applied at this stage.
        /// </summary>
        public static GeometryBuffer BuildTerrainModel(RhinoDoc doc)
        {
            return SketchPartitioner.Partition(ExtractTerrainFeatures(doc));
        }

        /// <summary>
        /// Walks every terrain object once, picks a branch by the classification string, and fills
        /// one Sketch per object. Path entries are held back with their curve and PathData, and
        /// every outline curve is collected with its Id. Both lists then go to deferred grading,
        /// which receives the same Sketch instances that are in the returned list.
        /// </summary>
        public static List<Sketch> ExtractTerrainFeatures(RhinoDoc doc)
        {
            List<Sketch> surveyData = new List<Sketch>();
            List<(Sketch Data, PolylineCurve Curve, PathData Props)> pathCurves =
                new List<(Sketch, PolylineCurve, PathData)>();
            List<(Guid Id, PolylineCurve Curve)> outlineCurves = new List<(Guid, PolylineCurve)>();

            foreach (var rhinoObj in TerrainFeatureManager.GetTerrainObjects(doc))
            {
                string surfaceType = TerrainFeatureManager.ClassifyObject(rhinoObj);
                // Objects with no classification produce no entry at all.
                if (surfaceType == null)
                    continue;

                var entry = new Sketch();
                entry.SetId(rhinoObj.Id);
                entry.SetLabel(surfaceType);

                if (surfaceType == StringTable.GetString14())
                {
                    // An invalid or non-point geometry leaves this entry empty, so the HasData
                    // check below decides whether it survives.
                    if (rhinoObj.Geometry is Rhino.Geometry.Point p && p.Location.IsValid)
                        entry.Points.Add((p.Location.X, p.Location.Y, p.Location.Z));
                }
                else if (surfaceType == StringTable.GetString277())
                {
                    PolylineCurve brk = ToPolylineCurve(rhinoObj.Geometry);
                    // This branch accepts open two-point strokes, whereas the next three branches
                    // need at least three vertices.
                    if (brk != null && brk.PointCount >= 2)
                    {
                        var pts = new List<(double, double, double)>(brk.PointCount);
                        for (int j = 0; j < brk.PointCount; j++)
                        {
                            Point3d pt = brk.Point(j);
                            pts.Add((pt.X, pt.Y, pt.Z));
                        }
                        entry.Strokes.Add(pts);
                        // The Id is kept next to the curve only so that the outlines can be sorted
                        // deterministically further down.
                        outlineCurves.Add((rhinoObj.Id, brk));
                    }
                }
                else if (surfaceType == StringTable.GetString275())
                {
                    PolylineCurve bPl = ToPolylineCurve(rhinoObj.Geometry);
                    if (bPl != null && bPl.PointCount >= 3)
                    {
                        var bPts = new List<(double, double, double)>(bPl.PointCount);
                        for (int j = 0; j < bPl.PointCount; j++)
                        {
                            Point3d pt = bPl.Point(j);
                            bPts.Add((pt.X, pt.Y, pt.Z));
                        }
                        entry.Strokes.Add(bPts);
                        outlineCurves.Add((rhinoObj.Id, bPl));
                        // Missing BoundaryData leaves the flag false rather than failing.
                        var bData = rhinoObj.Geometry.UserData.Find(typeof(BoundaryData)) as BoundaryData;
                        entry.SetFlag(bData?.IsLegacy ?? false);
                    }
                }
                else if (surfaceType == StringTable.GetString276())
                {
                    PolylineCurve cPl = ToPolylineCurve(rhinoObj.Geometry);
                    if (cPl != null && cPl.PointCount >= 3)
                    {
                        var cPts = new List<(double, double, double)>(cPl.PointCount);
                        for (int j = 0; j < cPl.PointCount; j++)
                        {
                            Point3d pt = cPl.Point(j);
                            cPts.Add((pt.X, pt.Y, pt.Z));
                        }
                        entry.Strokes.Add(cPts);
                        outlineCurves.Add((rhinoObj.Id, cPl));
                    }
                }
                else if (surfaceType == StringTable.GetString281())
                {
                    PolylineCurve dPl = ToPolylineCurve(rhinoObj.Geometry);
                    if (dPl != null && dPl.PointCount >= 3)
                    {
                        var dPts = new List<(double, double, double)>(dPl.PointCount);
                        for (int j = 0; j < dPl.PointCount; j++)
                        {
                            Point3d pt = dPl.Point(j);
                            dPts.Add((pt.X, pt.Y, pt.Z));
                        }
                        entry.Strokes.Add(dPts);
                        outlineCurves.Add((rhinoObj.Id, dPl));
                    }
                }
                else if (surfaceType == StringTable.GetString278()) // Wall
                {
                    PolylineCurve wPl = ToPolylineCurve(rhinoObj.Geometry);
                    if (wPl != null && wPl.PointCount >= 2)
                    {
                        var wData = rhinoObj.Geometry.UserData.Find(typeof(WallData)) as WallData;
                        // A wall without WallData adds no strokes from this branch.
                        if (wData != null)
                        {
                            // Each returned point group becomes its own stroke, so one wall can
                            // add several strokes to a single entry.
                            var (wGroups, wElev) = WallBuilder.WallSegmentsWithUvs(wPl, wData);
                            foreach (var wGroup in wGroups)
                            {
                                var wPts = new List<(double, double, double)>(wGroup.Count);
                                foreach (var ppt in wGroup)
                                    wPts.Add((ppt.X, ppt.Y, ppt.Z));
                                entry.Strokes.Add(wPts);
                            }

                            // Holes are set only for interior walls that also came back with an
                            // elevation result.
                            if (wData.IsInterior && wElev != null)
                            {
                                entry.Holes = wElev;
                            }
                        }
                    }
                }
                else if (surfaceType == StringTable.GetString279()) // Path
                {
                    PolylineCurve pathPl = ToPolylineCurve(rhinoObj.Geometry);
                    if (pathPl != null && pathPl.PointCount >= 2)
                    {
                        var pathData = rhinoObj.Geometry.UserData.Find(typeof(PathData)) as PathData;
                        if (pathData != null)
                        {
                            // Paths with PathData skip ComputeHash and the HasData test; they are
                            // added straight away and graded later through pathCurves. A path
                            // without PathData falls through to the normal HasData check.
                            pathCurves.Add((entry, pathPl, pathData));
                            surveyData.Add(entry);
                            continue;
                        }
                    }
                }
                else if (surfaceType == StringTable.GetString282()) // Stairs
                {
                    PolylineCurve stairsPl = ToPolylineCurve(rhinoObj.Geometry);
                    if (stairsPl != null && stairsPl.PointCount >= 2)
                    {
                        var stairsData = rhinoObj.Geometry.UserData.Find(typeof(StairData)) as StairData;
                        if (stairsData != null)
                        {
                            // Every offset polyline becomes a separate stroke; the landing outline
                            // below is added only when the stair data is enabled.
                            foreach (var sPts in StairBuilder.ComputeOffsetPolylines(stairsPl, stairsData))
                            {
                                var sTuples = new List<(double, double, double)>(sPts.Count);
                                foreach (var sPt in sPts)
                                    sTuples.Add((sPt.X, sPt.Y, sPt.Z));
                                entry.Strokes.Add(sTuples);
                            }

                            if (stairsData.IsEnabled)
                            {
                                var stairsLanding = StairBuilder.BuildOutlinePoints(stairsPl, stairsData);
                                if (stairsLanding != null)
                                {
                                    entry.Holes = stairsLanding;
                                }
                            }
                        }
                    }
                }
                else if (surfaceType == StringTable.GetString280()) // Ramp
                {
                    PolylineCurve rampPl = ToPolylineCurve(rhinoObj.Geometry);
                    if (rampPl != null && rampPl.PointCount >= 2)
                    {
                        var rampData = rhinoObj.Geometry.UserData.Find(typeof(RampData)) as RampData;
                        if (rampData != null)
                        {
                            // Same pattern as stairs: one stroke per ramp outline, and a landing
                            // polygon as Holes only when Enabled is set and the builder returns
                            // one.
                            foreach (var rPts in RampBuilder.BuildRampOutlines(rampPl, rampData))
                            {
                                var rTuples = new List<(double, double, double)>(rPts.Count);
                                foreach (var rPt in rPts)
                                    rTuples.Add((rPt.X, rPt.Y, rPt.Z));
                                entry.Strokes.Add(rTuples);
                            }

                            if (rampData.Enabled)
                            {
                                var rampLanding = RampBuilder.BuildOffsetPolygon(rampPl, rampData);
                                if (rampLanding != null)
                                {
                                    entry.Holes = rampLanding;
                                }
                            }
                        }
                    }
                }

                // The hash is computed only for entries that are kept, after all strokes and holes
                // have been set.
                if (entry.HasData())
                {
                    entry.ComputeHash();
                    surveyData.Add(entry);
                }
            }

            // Sort outlines by Guid so identical geometry yields identical state regardless of
            // document iteration order.
            outlineCurves.Sort((a, b) => a.Id.CompareTo(b.Id));
            // Drops the Ids once sorted; only the curve order matters to deferred grading.
            var orderedOutlines = new List<PolylineCurve>(outlineCurves.Count);
            foreach (var (_, curve) in outlineCurves)
                orderedOutlines.Add(curve);
            // Runs after every object has been read, because it needs all outlines and paths
            // together. Path Sketches are shared with surveyData, so any changes it makes to them
            // appear in the returned list.
            GradingGeometry.ApplyDeferredGradingWithBoundary(surveyData, pathCurves, orderedOutlines);

            return surveyData;
        }

        /// <summary>
        /// Uses the document's absolute tolerance as the weld tolerance, or WeldTolerance when doc
        /// is null.
        /// </summary>
        public static Mesh BuildMeshFromDocument(RhinoDoc doc)
        {
            return Triangulate(BuildTerrainModel(doc), doc?.ModelAbsoluteTolerance ?? WeldTolerance);
        }

        public static Mesh BuildMesh(GeometryBuffer earthCalc)
        {
            return Triangulate(earthCalc, WeldTolerance);
        }

        /// <summary>
        /// Convenience overload that discards the triangulation and the preprocessed buffer.
        /// </summary>
        private static Mesh Triangulate(GeometryBuffer earthCalc, double weldTolerance)
        {
            return Triangulate(earthCalc, weldTolerance, out _, out _);
        }

        /// <summary>
        /// Repairs the buffer, triangulates it, and builds the mesh. The out values stay null on
        /// every early return, so callers can tell an empty input, too few points and a
        /// triangulation failure apart from a usable result only by checking them.
        /// </summary>
        private static Mesh Triangulate(
            GeometryBuffer earthCalc,
            double weldTolerance,
            out IReportWriter triangulation,
            out GeometryBuffer preprocessedCalc)
        {
            triangulation = null;
            preprocessedCalc = null;
            // Reset before any early return, so the flag always reflects this call and never an
            // earlier one.
            FallbackMode = false;

            if (earthCalc == null)
            {
                return null;
            }

            List<string> repairLog = new List<string>();

            // Clamps the repair tolerance to stay positive: a document tolerance of 0 becomes
            // 1e-10.
            double effectiveRepairWeldTolerance = Math.Max(weldTolerance, 1e-10);
            earthCalc = SurfaceBuilder.BuildSurface(earthCalc, effectiveRepairWeldTolerance, repairLog);
            // The repaired buffer is exposed so that the cache stores the same geometry the mesh
            // was built from, not the raw input.
            preprocessedCalc = earthCalc;

            // Fewer than three points after repair cannot form a triangle. Returning here also
            // keeps SafeTriangulate's argument exceptions from firing.
            if (earthCalc.AllPoints.Count < 3)
            {
                return null;
            }

            IReportWriter result = SafeTriangulate(earthCalc);
            if (result == null)
            {
                return null;
            }
            triangulation = result;

            // The mesh is built with the unclamped tolerance, so a zero tolerance gives a zero
            // snap radius and only vertices lying exactly on a breakline are moved.
            return BuildTriangulatedMesh(result, earthCalc, weldTolerance);
        }

        /// <summary>
        /// Order matters: heights come from the source points first, breakline snapping then
        /// overrides them, and clipping follows. Face normals are computed last so they match the
        /// final faces that ColorMeshByGrade indexes by face.
        /// </summary>
        private static Mesh BuildTriangulatedMesh(IReportWriter triangulation, GeometryBuffer geometry, double weldTolerance)
        {
            Mesh mesh = TranslateToMesh(triangulation, geometry.AllPoints);
            IntegrateBreaklines(mesh, geometry.PointGroups, weldTolerance);
            // When UseExtraPoints is true, the boundary was already a constraint loop during
            // triangulation, so clipping is needed only when the boundary exists but was not used
            // there.
            if (geometry.ExtraPoints != null && !geometry.UseExtraPoints)
            {
                mesh = BoundaryClipper.ClipToBoundary(mesh, geometry.ExtraPoints, Math.Max(weldTolerance, 1e-10));
            }
            mesh.FaceNormals.ComputeFaceNormals();
            return mesh;
        }

        /// <summary>
        /// Three routes. With no cache it does a plain build. An incremental update reuses the
        /// cached triangulation with the modified buffer. A full rebuild refills the cache only
        /// when it produced a mesh, a triangulation and no fallback; otherwise it resets the cache
        /// so stale state is not reused.
        /// </summary>
        internal static Mesh BuildMeshWithCache(GeometryBuffer geometry, List<Sketch> sketches, Triangulator2 cache, bool allowIncremental)
        {
            if (cache == null)
            {
                return Triangulate(geometry, WeldTolerance);
            }

            if (allowIncremental && cache.TryModify(geometry, sketches, out GeometryBuffer modified))
            {
                try
                {
                    // No triangulation runs on this route, so the flag is cleared here instead of
                    // in Triangulate.
                    FallbackMode = false;
                    return BuildTriangulatedMesh((IReportWriter)cache.GetMesh(), modified, WeldTolerance);
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException) && !(ex is StackOverflowException))
                {
                    // On failure the cache is reset and control drops through to the full rebuild
                    // below, so a broken incremental state still yields a mesh.
                    RhinoApp.WriteLine(StringTable.GetString283() + ex.Message + StringTable.GetString255());
                    cache.Reset();
                }
            }

            Mesh mesh = Triangulate(geometry, WeldTolerance, out IReportWriter triangulation, out GeometryBuffer preprocessed);
            // A fallback triangulation has lost its constraints, so it is never stored as the
            // cache baseline.
            if (mesh != null && !FallbackMode && triangulation != null)
            {
                cache.Build(triangulation, preprocessed, sketches);
                return mesh;
            }

            cache.Reset();
            return mesh;
        }

        /// <summary>
        /// Feeds the builder with an optional outer loop, free points, breakline segments and
        /// outline rings, validates it, and triangulates it. If triangulation throws, it sets
        /// FallbackMode and retries with only the deduplicated points and no constraints. A null
        /// result means validation failed or both attempts failed.
        /// </summary>
        private static IReportWriter SafeTriangulate(GeometryBuffer geometry)
        {
            if (geometry == null)
            {
                // Triangulate checks both conditions before calling, so these throws act only as
                // guards.
                throw new ArgumentNullException(StringTable.GetString284());
            }

            if (geometry.AllPoints.Count < 3)
            {
                throw new ArgumentException(StringTable.GetString285());
            }

            MeshBuilder builder = new MeshBuilder();
            // The boundary acts as a constraint only when it has at least three points and
            // UseExtraPoints is set; otherwise BuildTriangulatedMesh clips to it afterwards.
            bool isConstrained = geometry.ExtraPoints != null
                && geometry.ExtraPoints.Count >= 3
                && geometry.UseExtraPoints;

            if (isConstrained)
            {
                var closingPts = new List<Vertex2D>();
                // Z is dropped because triangulation works in plan; TranslateToMesh restores the
                // heights by coordinate key.
                foreach (var (cx, cy, _) in geometry.ExtraPoints)
                {
                    closingPts.Add(new Vertex2D(cx, cy));
                }
                DropTrailingDuplicateClose(closingPts);
                builder.Add(new VertexLoop(closingPts), false);
            }

            foreach (var (px, py, _) in geometry.Points)
            {
                builder.Add(new Vertex2D(px, py));
            }

            foreach (var line in geometry.PointGroups)
            {
                var linePts = new List<Vertex2D>();
                foreach (var (lx, ly, _) in line)
                {
                    linePts.Add(new Vertex2D(lx, ly));
                }
                // Each consecutive pair becomes one segment, so a four-point line adds three
                // segments and a one-point line adds none.
                for (int j = 0; j < linePts.Count - 1; j++)
                {
                    builder.Add(new Segment2D(linePts[j], linePts[j + 1]), true);
                }
            }

            foreach (var outline in geometry.Outlines)
            {
                var ringPts = new List<Vertex2D>();
                foreach (var (rx, ry, _) in outline)
                {
                    ringPts.Add(new Vertex2D(rx, ry));
                }
                DropTrailingDuplicateClose(ringPts);

                // Rings left with fewer than three points after the closing duplicate is removed
                // are skipped.
                if (ringPts.Count >= 3)
                {
                    try
                    {
                        builder.Add(new VertexLoop(ringPts), true);
                    }
                    catch (InvalidOperationException)
                    {
                        RhinoApp.WriteLine(StringTable.GetString286());
                        builder.Add(new VertexLoop(ringPts), false);
                    }
                }
            }

            // A validation failure returns null without setting FallbackMode and without trying
            // the unconstrained retry.
            if (!TriangulationValidator.Validate(builder))
            {
                RhinoApp.WriteLine(StringTable.GetString287());
                return null;
            }

            try
            {
                var options = new TriangulationOptions();
                options.SetUnconstrained(!isConstrained);
                return Triangulator.Triangulate(builder, options, null, CancellationToken.None);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException) && !(ex is StackOverflowException))
            {
                // Set before the retry, so it stays true even when the retry also fails or returns
                // null.
                FallbackMode = true;
                RhinoApp.WriteLine(StringTable.GetString288() + ex.Message);
                RhinoApp.WriteLine(StringTable.GetString289());

                try
                {
                    MeshBuilder retryBuilder = new MeshBuilder();
                    HashSet<(long, long)> seenKeys = new HashSet<(long, long)>();
                    // Keys on the scaled cell, so points that fall in the same cell are added
                    // once; all loops and segments are left out of this attempt.
                    foreach (var (rx, ry, _) in geometry.AllPoints)
                    {
                        if (seenKeys.Add(ToCellKey(rx, ry)))
                        {
                            retryBuilder.Add(new Vertex2D(rx, ry));
                        }
                    }

                    // With fewer than three distinct cells there is nothing to triangulate.
                    if (retryBuilder.PointCount() < 3)
                    {
                        return null;
                    }

                    var retryOptions = new TriangulationOptions();
                    retryOptions.SetUnconstrained(true);
                    return Triangulator.Triangulate(retryBuilder, retryOptions, null, CancellationToken.None);
                }
                catch (Exception retryEx) when (!(retryEx is OutOfMemoryException) && !(retryEx is StackOverflowException))
                {
                    RhinoApp.WriteLine(StringTable.GetString290() + retryEx.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Removes a repeated closing vertex so the loop is not closed twice. It acts only on four
        /// or more points: A,B,C,A becomes A,B,C, while a three-point A,B,A is left as it is.
        /// Matching uses an absolute 1e-12 in X and Y.
        /// </summary>
        private static void DropTrailingDuplicateClose(List<Vertex2D> ringPts)
        {
            if (ringPts.Count < 4)
            {
                return;
            }
            var first = ringPts[0];
            var last = ringPts[ringPts.Count - 1];
            if (Math.Abs(first.GetX() - last.GetX()) < 1e-12 &&
                Math.Abs(first.GetY() - last.GetY()) < 1e-12)
            {
                ringPts.RemoveAt(ringPts.Count - 1);
            }
        }

        /// <summary>
        /// Maps each triangulation vertex back to a source height through ToCellKey. It copies
        /// vertices and faces through an index map, then welds, culls degenerate faces, computes
        /// normals and compacts the mesh.
        /// </summary>
        private static Mesh TranslateToMesh(IReportWriter triangulation, IList<(double X, double Y, double Z)> sourcePoints)
        {
            if (triangulation == null)
            {
                throw new ArgumentNullException(StringTable.GetString291());
            }
            if (sourcePoints == null)
            {
                throw new ArgumentNullException(StringTable.GetString292());
            }

            // Build z-lookup from the full source point set, including vertices that
            // the triangulation merged into another site.
            Dictionary<(long, long), double> zLookup = new Dictionary<(long, long), double>(sourcePoints.Count);
            // When several source points share a key, the last one written decides that key's Z.
            foreach (var (x, y, z) in sourcePoints)
            {
                zLookup[ToCellKey(x, y)] = z;
            }

            Mesh mesh = new Mesh();
            Dictionary<int, int> indexMap = new Dictionary<int, int>(triangulation.Rows.Count);

            foreach (Vertex2D v in triangulation.Rows)
            {
                double z;
                // A failed lookup leaves z at 0, so a vertex that maps to no source key sits at
                // elevation zero.
                zLookup.TryGetValue(ToCellKey(v.GetX(), v.GetY()), out z);
                indexMap[v.GetIndex()] = mesh.Vertices.Count;
                mesh.Vertices.Add(v.GetX(), v.GetY(), z);
            }

            foreach (TriangleFace triangle in triangulation.Groups)
            {
                // indexMap throws KeyNotFoundException if a face refers to a vertex index that is
                // not in Rows.
                mesh.Faces.AddFace(indexMap[triangle.GetVertexIndex(0)], indexMap[triangle.GetVertexIndex(1)], indexMap[triangle.GetVertexIndex(2)]);
            }

            // Welds coincident vertices before degenerate faces are culled, so faces collapsed by
            // the weld are removed as well.
            mesh.Vertices.CombineIdentical(true, true);
            mesh.Faces.CullDegenerateFaces();
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }

        /// <summary>
        /// Sets the Z of every vertex within weldTolerance, in plan, of a breakline segment to the
        /// Z interpolated along that segment; X and Y never change. Vertices are bucketed in a
        /// square grid so each segment scans only nearby cells. Where segments overlap, later
        /// segments overwrite earlier snaps.
        /// </summary>
        private static void IntegrateBreaklines(Mesh mesh, IList<List<(double X, double Y, double Z)>> breaklines, double weldTolerance)
        {
            ArgumentNullException.ThrowIfNull(mesh, StringTable.GetString293());

            if (breaklines == null || breaklines.Count == 0)
                return;

            // Squared search radius in planar units.
            double radiusSq = weldTolerance * weldTolerance;
            int nv = mesh.Vertices.Count;
            // An empty mesh returns before the grid is built and without recomputing normals.
            if (nv == 0) return;

            // Bucket vertices by XY cell and walk only nearby cells per segment.
            BoundingBox meshBBox = mesh.GetBoundingBox(false);
            double gridExtent = Math.Max(meshBBox.Max.X - meshBBox.Min.X, meshBBox.Max.Y - meshBBox.Min.Y);
            int gridTargetCells = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(nv)));
            // About sqrt(nv) cells per side: an extent of 100 with 400 vertices gives 20 cells of
            // size 5. The size is raised to at least twice the tolerance so a snap radius never
            // spans more than two cells.
            double cellSize = gridExtent / gridTargetCells;
            if (cellSize < weldTolerance * 2) cellSize = weldTolerance * 2;
            double invCell = 1.0 / cellSize;

            var grid = new Dictionary<(int cx, int cy), List<int>>();
            for (int vi = 0; vi < nv; vi++)
            {
                var pt = mesh.Vertices[vi];
                var key = ((int)Math.Floor(pt.X * invCell), (int)Math.Floor(pt.Y * invCell));
                if (!grid.TryGetValue(key, out var bucket))
                {
                    bucket = new List<int>();
                    grid[key] = bucket;
                }
                bucket.Add(vi);
            }

            foreach (var breakline in breaklines)
            {
                if (breakline == null || breakline.Count < 2) continue;

                for (int pi = 0; pi < breakline.Count - 1; pi++)
                {
                    var p1 = breakline[pi];
                    var p2 = breakline[pi + 1];
                    double dx = p2.X - p1.X;
                    double dy = p2.Y - p1.Y;
                    double lenSq = dx * dx + dy * dy;
                    // Zero-length segments are skipped because lenSq is the divisor of the
                    // projection below.
                    if (lenSq < double.Epsilon) continue;

                    // Only walk cells whose AABB overlaps the segment+radius AABB.
                    double segMinX = Math.Min(p1.X, p2.X) - weldTolerance;
                    double segMaxX = Math.Max(p1.X, p2.X) + weldTolerance;
                    double segMinY = Math.Min(p1.Y, p2.Y) - weldTolerance;
                    double segMaxY = Math.Max(p1.Y, p2.Y) + weldTolerance;

                    // Cell ranges cover the segment's bounding box widened by the tolerance, so a
                    // vertex just off either end is still visited.
                    int cxMin = (int)Math.Floor(segMinX * invCell);
                    int cxMax = (int)Math.Floor(segMaxX * invCell);
                    int cyMin = (int)Math.Floor(segMinY * invCell);
                    int cyMax = (int)Math.Floor(segMaxY * invCell);

                    for (int cx = cxMin; cx <= cxMax; cx++)
                    {
                        for (int cy = cyMin; cy <= cyMax; cy++)
                        {
                            if (!grid.TryGetValue((cx, cy), out var bucket)) continue;
                            for (int bi = 0; bi < bucket.Count; bi++)
                            {
                                int vi = bucket[bi];
                                var vp = mesh.Vertices[vi];
                                double ox = vp.X - p1.X;
                                double oy = vp.Y - p1.Y;
                                // Clamping t measures distance to the nearest point on the
                                // segment, not the infinite line. For p1 (0,0,10), p2 (10,0,20)
                                // and a vertex at (4,0.0005), t is 0.4, the distance is 0.0005,
                                // which is within 0.001, and Z becomes 14.
                                double t = (ox * dx + oy * dy) / lenSq;
                                if (t < 0.0) t = 0.0;
                                else if (t > 1.0) t = 1.0;
                                double projX = p1.X + t * dx;
                                double projY = p1.Y + t * dy;
                                double ddx = vp.X - projX;
                                double ddy = vp.Y - projY;
                                if (ddx * ddx + ddy * ddy > radiusSq) continue;
                                double projZ = p1.Z + t * (p2.Z - p1.Z);
                                mesh.Vertices[vi] = new Point3f(vp.X, vp.Y, (float)projZ);
                            }
                        }
                    }
                }
            }

            // Vertex normals are refreshed because the heights changed; face normals are computed
            // later by BuildTriangulatedMesh.
            mesh.Normals.ComputeNormals();
        }

        /// <summary>
        /// For each face it takes a cached or freshly computed slope entry keyed on the face's
        /// corners. Only faces whose centroid lies outside every footprint, where IsValid is false,
        /// produce a GradingNode and a separate colored triangle. It then returns the edges between
        /// two faces whose slopes differ by more than one percentage point, and the indices of
        /// nodes painted with the third range color.
        /// </summary>
        public static (GradingNode[] Grade, Mesh Cut, Line[] Outlines, int[] Flagged) ColorMeshByGrade(
            Mesh trimmed,
            bool isGradeMode,
            List<PluginSettings.GradeRange> gradeRanges,
            List<PluginSettings.GradeRange> cutFillRanges,
            List<List<List<(double X, double Y)>>> footprints = null,
            MeshEdgeCache attributionCache = null)
        {
            if (trimmed == null) return (null, null, null, null);

            List<PluginSettings.GradeRange> activeRanges = isGradeMode ? gradeRanges : cutFillRanges;
            // Null active ranges give an empty color array, and GetRangeColor then answers Gray.
            Color[] rangeColors = new Color[activeRanges?.Count ?? 0];
            for (int i = 0; i < rangeColors.Length; i++)
            {
                rangeColors[i] = ColorTranslator.FromHtml(activeRanges[i].Color);
            }

            var footprintBounds = BuildFootprintBounds(footprints);

            var gradeVertices = new List<GradingNode>(trimmed.Faces.Count);

            var cutMesh = new Mesh();
            var cutColors = new List<Color>(trimmed.Faces.Count * 3);

            for (int i = 0; i < trimmed.Faces.Count; i++)
            {
                MeshFace face = trimmed.Faces[i];
                Point3f p1 = trimmed.Vertices[face.A];
                Point3f p2 = trimmed.Vertices[face.B];
                Point3f p3 = trimmed.Vertices[face.C];

                double cx = (p1.X + p2.X + p3.X) / 3.0;
                double cy = (p1.Y + p2.Y + p3.Y) / 3.0;
                double cz = (p1.Z + p2.Z + p3.Z) / 3.0;
                Point3d center = new Point3d(cx, cy, cz);

                // With no cache the key stays default, and the null-conditional SetTriangle below
                // makes no call.
                MeshEdgeCache.TriangleKey triKey = default;
                bool cacheHit = false;
                MeshEdgeCache.TriangleEntry normalResult = default;
                if (attributionCache != null)
                {
                    // Quad faces are keyed on all four corners, although only A, B and C feed the
                    // centroid and the cut mesh.
                    triKey = face.IsQuad
                        ? MeshEdgeCache.TriangleKey.FromQuad(p1, p2, p3, trimmed.Vertices[face.D])
                        : MeshEdgeCache.TriangleKey.FromTriangle(p1, p2, p3);
                    cacheHit = attributionCache.TryGetTriangle(in triKey, out normalResult);
                }

                if (!cacheHit)
                {
                    normalResult = ComputeNormalResult(
                        trimmed.FaceNormals[i],
                        cx,
                        cy,
                        isGradeMode,
                        rangeColors,
                        activeRanges,
                        footprints,
                        footprintBounds);

                    attributionCache?.SetTriangle(in triKey, in normalResult);
                }

                if (!normalResult.IsValid)
                {
                    Color colorToApply = Color.FromArgb(normalResult.Index);

                    GradingNode dv = new GradingNode();
                    dv.Location = center;
                    // Gradient receives the unit face normal and Direction receives the horizontal
                    // slope axis, because ComputeNormalResult stores them in the entry's Direction
                    // and Normal fields respectively.
                    dv.Gradient = normalResult.Direction;
                    dv.Direction = normalResult.Normal;
                    dv.Slope = normalResult.Elevation;
                    dv.Color = colorToApply;
                    gradeVertices.Add(dv);

                    // Each emitted face gets three new vertices, so no two faces share a vertex
                    // and each face keeps one flat color.
                    int idx = cutMesh.Vertices.Count;
                    cutMesh.Vertices.Add(p1);
                    cutMesh.Vertices.Add(p2);
                    cutMesh.Vertices.Add(p3);
                    cutMesh.Faces.AddFace(idx, idx + 1, idx + 2);
                    cutColors.Add(colorToApply);
                    cutColors.Add(colorToApply);
                    cutColors.Add(colorToApply);
                }
            }

            cutMesh.VertexColors.SetColors(cutColors.ToArray());

            var gradeVerticesArray = gradeVertices.ToArray();

            List<Line> outlineEdges = new List<Line>();
            // Uses the same formula as ComputeNormalResult but covers every face, including those
            // inside footprints. A normal of (0.6, 0, 0.8) gives 0.6 / 0.8 × 100 = 75.
            double[] faceSlopes = new double[trimmed.Faces.Count];
            for (int i = 0; i < trimmed.Faces.Count; i++)
            {
                Vector3f normal = trimmed.FaceNormals[i];
                double nz = normal.Z;
                if (Math.Abs(nz) < 1e-9)
                    faceSlopes[i] = 0.0;
                else
                    faceSlopes[i] = (Math.Sqrt((double)(normal.X * normal.X + normal.Y * normal.Y)) / Math.Abs(nz)) * 100.0;
            }

            var edgeList = trimmed.TopologyEdges;
            for (int i = 0; i < edgeList.Count; i++)
            {
                int[] connected = edgeList.GetConnectedFaces(i);
                // Naked edges with one face and non-manifold edges with more than two faces never
                // become outline edges.
                if (connected.Length == 2)
                {
                    if (Math.Abs(faceSlopes[connected[0]] - faceSlopes[connected[1]]) > 1.0)
                    {
                        outlineEdges.Add(edgeList.EdgeLine(i));
                    }
                }
            }

            var flaggedList = new List<int>();
            // With fewer than three ranges the value compared is 0, which matches only a color
            // whose ARGB value is zero.
            int redArgb = rangeColors.Length > 2 ? rangeColors[2].ToArgb() : 0;
            for (int i = 0; i < gradeVerticesArray.Length; i++)
            {
                if (gradeVerticesArray[i].Color.ToArgb() == redArgb)
                {
                    flaggedList.Add(i);
                }
            }

            return (
                gradeVerticesArray,
                cutMesh,
                outlineEdges.ToArray(),
                flaggedList.ToArray()
            );
        }

        /// <summary>
        /// Grade percent is the horizontal length of the normal over its absolute Z, times 100. The
        /// axis is the normal's horizontal direction, which for an upward-facing normal points
        /// downhill. In grade mode the value painted is 100 / grade, so 5 % is looked up as 20.
        /// Near-vertical normals keep grade 0, the X axis and Gray; a flat face keeps the X axis
        /// and is colored as grade 0.
        /// </summary>
        private static MeshEdgeCache.TriangleEntry ComputeNormalResult(
            Vector3f normal, double cx, double cy,
            bool isGradeMode, Color[] rangeColors,
            List<PluginSettings.GradeRange> activeRanges,
            List<List<List<(double X, double Y)>>> footprints,
            List<(double MinX, double MinY, double MaxX, double MaxY)> footprintBounds)
        {
            double nx = normal.X;
            double ny = normal.Y;
            double nz = normal.Z;

            double gradePercent = 0.0;
            Vector3d axis = Vector3d.XAxis;
            Color color = Color.Gray;

            if (Math.Abs(nz) >= 1e-9)
            {
                gradePercent = (Math.Sqrt(nx * nx + ny * ny) / Math.Abs(nz)) * 100.0;

                Vector3d horiz = new Vector3d(nx, ny, 0.0);
                if (horiz.Unitize())
                {
                    axis = horiz;
                }

                double painted = isGradeMode && gradePercent > 0.0 ? (100.0 / gradePercent) : gradePercent;
                color = GetRangeColor(painted, rangeColors, activeRanges);
            }

            var uVec = new Vector3d(normal.X, normal.Y, normal.Z);
            uVec.Unitize();

            MeshEdgeCache.TriangleEntry normalResult;
            normalResult = default;
            // Elevation carries the grade percent, and Index carries the color as an ARGB integer.
            normalResult.Elevation = gradePercent;
            normalResult.Normal = axis;
            normalResult.Direction = uVec;
            normalResult.Index = color.ToArgb();
            // IsValid here means the centroid is inside a footprint; callers emit output only when
            // it is false.
            normalResult.IsValid = IsPointInFootprint(cx, cy, footprints, footprintBounds);

            return normalResult;
        }

        /// <summary>
        /// Returns false when footprints is null. Otherwise it rejects by bounding box first and
        /// runs the even-odd ring test only inside it. footprintBounds must have one entry per
        /// footprint in the same order, which BuildFootprintBounds provides.
        /// </summary>
        private static bool IsPointInFootprint(double cx, double cy, List<List<List<(double X, double Y)>>> footprints, List<(double MinX, double MinY, double MaxX, double MaxY)> footprintBounds)
        {
            if (footprints == null)
            {
                return false;
            }

            for (int i = 0; i < footprints.Count; i++)
            {
                var bounds = footprintBounds[i];
                var minX = bounds.MinX;
                var minY = bounds.MinY;
                var maxX = bounds.MaxX;
                var maxY = bounds.MaxY;
                if (cx < minX || cx > maxX || cy < minY || cy > maxY)
                {
                    continue;
                }

                if (IsPointInPolygon(cx, cy, footprints[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// One plan bounding box per footprint group across all of its rings. A group with no
        /// points keeps MaxValue minima and MinValue maxima, so that box rejects every point.
        /// </summary>
        internal static List<(double MinX, double MinY, double MaxX, double MaxY)> BuildFootprintBounds(
            List<List<List<(double X, double Y)>>> footprints)
        {
            var bounds = new List<(double MinX, double MinY, double MaxX, double MaxY)>(footprints?.Count ?? 0);
            if (footprints == null)
            {
                return bounds;
            }

            foreach (var group in footprints)
            {
                var minX = double.MaxValue;
                var minY = double.MaxValue;
                var maxX = double.MinValue;
                var maxY = double.MinValue;
                foreach (var ring in group)
                {
                    foreach (var pt in ring)
                    {
                        var x = pt.X;
                        var y = pt.Y;
                        if (x < minX)
                        {
                            minX = x;
                        }
                        if (x > maxX)
                        {
                            maxX = x;
                        }
                        if (y < minY)
                        {
                            minY = y;
                        }
                        if (y > maxY)
                        {
                            maxY = y;
                        }
                    }
                }
                bounds.Add((minX, minY, maxX, maxY));
            }

            return bounds;
        }

        /// <summary>
        /// Edge version of ColorMeshByGrade that takes slope from each topology edge's end points
        /// and tests its midpoint against the footprints. Like the face version, it emits a node
        /// only for edges outside every footprint, and Gradient is always the Z axis.
        /// </summary>
        public static GradingNode[] ColorEdgesByGrade(
            Mesh unifiedModel,
            bool isGradeMode,
            List<PluginSettings.GradeRange> gradeRanges,
            List<PluginSettings.GradeRange> cutFillRanges,
            List<List<List<(double X, double Y)>>> footprints = null,
            MeshEdgeCache attributionCache = null)
        {
            if (unifiedModel == null) return null;

            List<PluginSettings.GradeRange> activeRanges = isGradeMode ? gradeRanges : cutFillRanges;
            Color[] rangeColors = new Color[activeRanges?.Count ?? 0];
            for (int i = 0; i < rangeColors.Length; i++)
            {
                rangeColors[i] = ColorTranslator.FromHtml(activeRanges[i].Color);
            }

            var footprintBounds = BuildFootprintBounds(footprints);

            var edgeList = unifiedModel.TopologyEdges;
            var gradeVertices = new List<GradingNode>(edgeList.Count);

            for (int i = 0; i < edgeList.Count; i++)
            {
                Line edgeLine = edgeList.EdgeLine(i);
                Point3d p0 = edgeLine.From;
                Point3d p1 = edgeLine.To;

                double cx = (p0.X + p1.X) / 2.0;
                double cy = (p0.Y + p1.Y) / 2.0;
                double cz = (p0.Z + p1.Z) / 2.0;
                Point3d center = new Point3d(cx, cy, cz);

                MeshEdgeCache.EdgeKey edgeKey = default;
                bool cacheHit = false;
                MeshEdgeCache.EdgeEntry outlineResult = default;
                if (attributionCache != null)
                {
                    // Reordering gives the same key whichever way the edge is walked. The midpoint
                    // was computed before the swap, and ComputeOutlineResult's grade and direction
                    // do not depend on end order, so cached and uncached results agree.
                    MeshEdgeCache.EdgeKey.OrderPoints(ref p0, ref p1);
                    edgeKey = new MeshEdgeCache.EdgeKey(p0, p1);
                    cacheHit = attributionCache.TryGetEdge(in edgeKey, out outlineResult);
                }

                if (!cacheHit)
                {
                    outlineResult = ComputeOutlineResult(
                        p0, p1, cx, cy,
                        isGradeMode,
                        rangeColors,
                        activeRanges, footprints, footprintBounds);

                    attributionCache?.SetEdge(in edgeKey, in outlineResult);
                }

                if (!outlineResult.IsValid)
                {
                    GradingNode dv = new GradingNode();
                    dv.Location = center;
                    dv.Gradient = Vector3d.ZAxis;
                    dv.Direction = outlineResult.Direction;
                    dv.Slope = outlineResult.Elevation;
                    dv.Color = Color.FromArgb(outlineResult.Index);
                    gradeVertices.Add(dv);
                }
            }

            return gradeVertices.ToArray();
        }

        /// <summary>
        /// For p0 (0,0,0) and p1 (10,0,1) the rise is 1 over a run of 10, a grade of 10 %. Because
        /// p0 is the lower end, the axis is p0 − p1 unitized, which is (−1,0,0) and points from the
        /// higher end toward the lower. Edges with a run below 1e-9 keep grade 0, the X axis and
        /// Gray.
        /// </summary>
        private static MeshEdgeCache.EdgeEntry ComputeOutlineResult(
            Point3d p0, Point3d p1, double cx, double cy,
            bool isGradeMode, Color[] rangeColors,
            List<PluginSettings.GradeRange> activeRanges,
            List<List<List<(double X, double Y)>>> footprints,
            List<(double MinX, double MinY, double MaxX, double MaxY)> footprintBounds)
        {
            double deltaZ = Math.Abs(p0.Z - p1.Z);
            double dx = p1.X - p0.X;
            double dy = p1.Y - p0.Y;
            double dist2D = Math.Sqrt(dx * dx + dy * dy);

            double gradePercent = 0.0;
            Vector3d axis = Vector3d.XAxis;
            Color color = Color.Gray;

            if (dist2D >= 1e-9)
            {
                gradePercent = (deltaZ / dist2D) * 100.0;

                Vector3d dir = (p0.Z <= p1.Z) ? new Vector3d(p0.X - p1.X, p0.Y - p1.Y, 0.0) : new Vector3d(p1.X - p0.X, p1.Y - p0.Y, 0.0);
                if (dir.Unitize())
                {
                    axis = dir;
                }

                double painted = isGradeMode && gradePercent > 0.0 ? (100.0 / gradePercent) : gradePercent;
                color = GetRangeColor(painted, rangeColors, activeRanges);
            }

            MeshEdgeCache.EdgeEntry outlineResult;
            outlineResult = default;
            outlineResult.Elevation = gradePercent;
            outlineResult.Direction = axis;
            outlineResult.Index = color.ToArgb();
            outlineResult.IsValid = IsPointInFootprint(cx, cy, footprints, footprintBounds);

            return outlineResult;
        }

        /// <summary>
        /// Even-odd ray test toward +X, with an implicit closing edge from the last point to the
        /// first. For the square (0,0),(10,0),(10,10),(0,10) and the point (5,5), only the edge at
        /// x = 10 crosses to the right of the point, so it toggles once and the result is true. An
        /// empty list returns false.
        /// </summary>
        internal static bool IsPointInPolygon(double x, double y, List<(double X, double Y)> poly)
        {
            bool inPoly = false;
            int count = poly.Count;
            int currentIndex = 0;
            int previousIndex = count - 1;
            while (currentIndex < count)
            {
                double currentY = poly[currentIndex].Y;
                double previousY = poly[previousIndex].Y;
                if ((currentY > y) != (previousY > y))
                {
                    if (x < (poly[previousIndex].X - poly[currentIndex].X) * (y - currentY) / (previousY - currentY) + poly[currentIndex].X)
                    {
                        inPoly = !inPoly;
                    }
                }
                previousIndex = currentIndex++;
            }
            return inPoly;
        }

        /// <summary>
        /// Rings combine by even-odd too: a point inside an outer ring and inside one ring nested
        /// in it toggles twice and counts as outside.
        /// </summary>
        internal static bool IsPointInPolygon(double x, double y, List<List<(double X, double Y)>> group)
        {
            bool inPoly = false;
            foreach (List<(double X, double Y)> poly in group)
            {
                if (IsPointInPolygon(x, y, poly))
                {
                    inPoly = !inPoly;
                }
            }
            return inPoly;
        }

        /// <summary>
        /// Ranges are half-open, from Min inclusive to Max exclusive, and the first match wins. A
        /// value that matches no range gets the last color. Null or empty ranges give Gray. colors
        /// must be indexed like ranges, which both callers build one to one.
        /// </summary>
        private static Color GetRangeColor(double val, Color[] colors, List<PluginSettings.GradeRange> ranges)
        {
            if (ranges == null || ranges.Count == 0) return Color.Gray;
            for (int i = 0; i < ranges.Count; i++)
            {
                if (val >= ranges[i].Min && val < ranges[i].Max)
                {
                    return colors[i];
                }
            }
            return colors[colors.Length - 1];
        }

        /// <summary>
        /// Points that map to the same scaled key are treated as one location, both by the Z lookup
        /// and by the fallback deduplication.
        /// </summary>
        internal static (long, long) ToCellKey(double x, double y)
        {
            return CoordinateScale.ToScaledValue(x, y);
        }
    }
}
