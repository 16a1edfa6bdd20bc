/*
 * Builds a graded footprint for each filled path, groups paths whose footprints meet at matching
 * heights, and turns each group into one shared grading surface with traced 3D contours and, on
 * request, a triangulated mesh. ApplyDeferredGradingWithBoundary drives the work. It first
 * clusters the paths with a union-find over pairwise overlap tests. It then grades each cluster
 * with the GradedPath entries prepared during clustering and writes the resulting strokes and
 * holes into the owning sketches. Paths outside any cluster get their own per-path contours.
 * BuildGradingResult changes the prepared entries in place at junctions, so they hold the trimmed
 * state afterwards. BuildMesh depends on that result, since its contours and height sampler both
 * come from it.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;
using Rhino;
using Rhino.Geometry;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using App.Resources;
using App.Commands;
using App.RampRules;
using MeshPrimitives;

namespace App.Contours;

/// <summary>
/// Joins graded paths whose footprints meet into one shared grading
/// surface, traces its contours and builds a terrain mesh from it.
/// </summary>
public static class GradingGeometry
{
    /// <summary>
    /// Groups the paths whose footprints are connected through pairwise
    /// overlaps. Only groups of two or more paths are returned.
    /// </summary>
    public static List<List<int>> ClusterOverlaps(IReadOnlyList<TerrainPath> paths)
    {
        // The per-path graded array is thrown away; only the index groups reach the caller.
        return ClusterOverlapsWithSegments(paths, out _);
    }

    /// <summary>
    /// Same as <see cref="ClusterOverlaps"/>; graded holds one entry per
    /// path in the same order, null for paths without usable geometry.
    /// </summary>
    internal static List<List<int>> ClusterOverlapsWithSegments(IReadOnlyList<TerrainPath> paths, out GradedPath[] graded)
    {
        // Entries line up with paths by index. BuildGradedPath leaves a null slot for any path
        // that cannot be graded, and later loops skip those slots.
        graded = new GradedPath[paths.Count];
        for (int i = 0; i < paths.Count; i++)
        {
            TerrainPath path = paths[i];
            graded[i] = BuildGradedPath(in path);
        }

        // Union-find forest: each path starts as its own root, and Union merges the roots of any
        // two paths found to overlap.
        int[] parent = new int[paths.Count];
        for (int i = 0; i < parent.Length; i++)
            parent[i] = i;

        // Every pair is tested once. The cheap bounding-box check runs first, so ComputeOverlap,
        // with its Clipper intersection and distance scans, only runs for pairs whose padded boxes
        // touch. Null entries never join a group.
        for (int i = 0; i < graded.Length; i++)
        {
            if (graded[i] == null) continue;
            for (int j = i + 1; j < graded.Length; j++)
            {
                if (graded[j] != null && BoundsOverlap(graded[i], graded[j]) && ComputeOverlap(graded[i], graded[j]).IsOverlapping)
                    Union(i, j);
            }
        }

        // Groups are keyed by root but listed in the order their first member is met. Because i
        // rises, the members of each group are also in ascending index order.
        var rootToMembers = new Dictionary<int, List<int>>();
        var orderedRoots = new List<int>();
        for (int i = 0; i < paths.Count; i++)
        {
            if (graded[i] == null) continue;
            int root = Find(i);
            if (!rootToMembers.TryGetValue(root, out var members))
            {
                members = new List<int>();
                rootToMembers[root] = members;
                orderedRoots.Add(root);
            }
            members.Add(i);
        }

        var groups = new List<List<int>>();
        foreach (int root in orderedRoots)
        {
            // Singletons are dropped. With paths 0 and 2 overlapping and path 1 alone, the result
            // is [[0, 2]].
            if (rootToMembers[root].Count >= 2)
                groups.Add(rootToMembers[root]);
        }
        return groups;

        // Path halving: each visited node is re-pointed at its grandparent while walking up, which
        // keeps later lookups short.
        int Find(int index)
        {
            while (parent[index] != index)
            {
                parent[index] = parent[parent[index]];
                index = parent[index];
            }
            return index;
        }

        // The root of b is hung under the root of a, with no rank or size balancing; halving in
        // Find keeps the depth low.
        void Union(int a, int b)
        {
            a = Find(a);
            b = Find(b);
            if (a != b)
                parent[b] = a;
        }
    }

    /// <summary>
    /// Grades the paths from scratch. Returns null when fewer than two paths can be graded, when
    /// none overlap, or when the union comes out empty.
    /// </summary>
    public static GradingResult BuildGrading(IReadOnlyList<TerrainPath> paths)
    {
        return BuildGradingResult(paths, null);
    }

    /// <summary>
    /// When prepared is given, it must be parallel to paths. Its entries are reused without
    /// rebuilding, and the junction step below overwrites their caps, centerline, flares, Area and
    /// flags.
    /// </summary>
    internal static GradingResult BuildGradingResult(IReadOnlyList<TerrainPath> paths, GradedPath[] prepared)
    {
        double scale = PluginSettings.MetersToDocScale();
        var graded = new List<GradedPath>(paths.Count);
        // Maps each input index to its position in the compacted graded list, or -1. This keeps
        // SegmentContours aligned with the caller's paths even when some paths drop out.
        int[] gradedIndex = new int[paths.Count];

        for (int i = 0; i < paths.Count; i++)
        {
            GradedPath entry;
            if (prepared == null)
            {
                TerrainPath path = paths[i];
                entry = BuildGradedPath(in path);
            }
            else
            {
                entry = prepared[i];
            }
            gradedIndex[i] = entry != null ? graded.Count : -1;
            if (entry != null)
                graded.Add(entry);
        }
        if (graded.Count < 2)
            return null;

        // Relief is Spacing scaled to the document and clamped at zero. The second, wider union
        // and the hole contours are only built when at least one path has relief.
        bool hasRelief = false;
        foreach (GradedPath entry in graded)
            hasRelief |= entry.Relief > 1e-9;

        // Pair indices refer to the compacted graded list, not to paths.
        List<OverlapPair> pairs = FindOverlapPairs(graded);
        if (pairs.Count == 0)
            return null;

        // StartEdges holds samples taken at the ends of the first path of a pair that touch the
        // second, and EndEdges holds the reverse. Each sample's IsStart flag says which end of its
        // own path lies at the junction.
        bool[] startsAtJunction = new bool[graded.Count];
        bool[] endsAtJunction = new bool[graded.Count];
        foreach (OverlapPair pair in pairs)
        {
            foreach (EdgeSample sample in pair.Overlap.StartEdges)
            {
                if (sample.IsStart) startsAtJunction[pair.FirstIndex] = true;
                else endsAtJunction[pair.FirstIndex] = true;
            }
            foreach (EdgeSample sample in pair.Overlap.EndEdges)
            {
                if (sample.IsStart) startsAtJunction[pair.SecondIndex] = true;
                else endsAtJunction[pair.SecondIndex] = true;
            }
        }

        for (int k = 0; k < graded.Count; k++)
        {
            // A path with neither end at a junction keeps the outline built in BuildGradedPath.
            if (!startsAtJunction[k] && !endsAtJunction[k]) continue;

            GradedPath entry = graded[k];
            // Only a junction end that carries an end-cap curve changes the caps. Start ends map
            // to LeftCurve and LeftCapped, and finish ends map to RightCurve and RightCapped. The
            // cap is removed at the junction end and kept at the free end.
            bool capsChanged = (startsAtJunction[k] && entry.EdgeSettings?.LeftCurve != null) ||
                               (endsAtJunction[k] && entry.EdgeSettings?.RightCurve != null);
            if (capsChanged)
            {
                var caps = new GradingGeometry2.GradingResult
                {
                    LeftCurve = startsAtJunction[k] ? null : entry.EdgeSettings.LeftCurve,
                    RightCurve = endsAtJunction[k] ? null : entry.EdgeSettings.RightCurve,
                    LeftCapped = !startsAtJunction[k] && entry.EdgeSettings.LeftCapped,
                    RightCapped = !endsAtJunction[k] && entry.EdgeSettings.RightCapped,
                };
                // If no curve survives, EdgeSettings becomes null. The centerline is then
                // re-trimmed from the untrimmed raw centerline and the flares are measured again,
                // so the outline below uses the new caps.
                entry.EdgeSettings = caps.HasCurve ? caps : null;
                entry.GradedCenterline = GradingGeometry2.TrimToCaps(entry.RawCenterline, entry.Path, entry.EdgeSettings);
                entry.SlopeMetrics = GradingGeometry2.MeasureFlares(entry.GradedCenterline, entry.Path, scale);
            }

            GradingGeometry2.Flares flares = entry.SlopeMetrics;
            // The outline is rebuilt when caps changed, when Path.Count is nonzero, or when a
            // junction end has a near or far flare. The junction flags passed to BuildOutline are
            // also stored, because the relief offset in UnionFootprints needs them.
            bool rebuild = capsChanged || entry.Path.Count != 0 ||
                           (startsAtJunction[k] && (flares.LeftNearFlare > 0 || flares.LeftFarFlare > 0)) ||
                           (endsAtJunction[k] && (flares.RightNearFlare > 0 || flares.RightFarFlare > 0));
            if (rebuild)
            {
                entry.Area = GradingGeometry2.BuildOutline(entry.GradedCenterline, entry.Path, entry.HalfWidth, scale, in flares, entry.EdgeSettings, startsAtJunction[k], endsAtJunction[k], out _, out _, out _);
                entry.Clipped = true;
                entry.StartsAtTerminal = startsAtJunction[k];
                entry.EndsAtTerminal = endsAtJunction[k];
            }
        }

        // This first union uses the plain footprints plus the junction patches; with no outline
        // left, there is no grading.
        PathsD outline = UnionFootprints(graded, pairs, false);
        if (outline == null || outline.Count == 0)
            return null;
        PathsD reliefOutline = hasRelief ? UnionFootprints(graded, pairs, true) : null;

        // Every blend distance is zero. BlendWeight is therefore 1 inside a path's Area and 0
        // outside it, and points outside every area fall through to the sampler's inverse-distance
        // branch.
        var sampler = new SurfaceSampler(graded, new double[graded.Count]);
        // Both values scale with MetersToDocScale: with a scale of 1000, the height tolerance is 3
        // and the sample spacing is 100.
        double heightTolerance = 0.003 * scale;
        double spacing = 0.1 * scale;

        // One entry per graded path: its graded centerline, plus two side lines for two-step
        // paths. These lines are traced as segment contours and also stop refinement near other
        // paths.
        var exclusionLines = new List<List<List<(double X, double Y)>>>(graded.Count);
        foreach (GradedPath entry in graded)
            exclusionLines.Add(BuildExclusionLines(entry));
        // Refinement stops at any midpoint that lies within half a sample spacing of an exclusion
        // line.
        double exclusionTolerance = 0.5 * spacing;

        var boundaryContours = new List<List<Point3d>>();
        foreach (PathD ring in outline)
        {
            // Outer boundary rings use smoothed surface heights. A skip index of -1 means
            // midpoints near any path's lines stop refinement.
            List<Point3d> contour = TraceRing(ring, sampler, true, heightTolerance, spacing, (x, y) => IsNearOtherLine(x, y, -1));
            if (contour != null)
                boundaryContours.Add(contour);
        }

        var holeContours = new List<List<Point3d>>();
        if (reliefOutline != null)
        {
            foreach (PathD ring in reliefOutline)
            {
                // Relief rings are traced with raw centerline elevations rather than the smoothed
                // surface.
                List<Point3d> contour = TraceRing(ring, sampler, false, heightTolerance, spacing, (x, y) => IsNearOtherLine(x, y, -1));
                if (contour != null)
                    holeContours.Add(contour);
            }
        }

        // One list per input path, left empty for paths that were not graded. Each path's own
        // lines skip themselves in the exclusion test, so they refine freely until they approach
        // another path's lines.
        var segmentContours = new List<List<List<Point3d>>>(paths.Count);
        for (int i = 0; i < paths.Count; i++)
        {
            var contours = new List<List<Point3d>>();
            if (gradedIndex[i] >= 0)
            {
                int lineIndex = gradedIndex[i];
                foreach (List<(double X, double Y)> line in exclusionLines[lineIndex])
                    contours.Add(TraceLine(line, sampler, true, heightTolerance, spacing, (x, y) => IsNearOtherLine(x, y, lineIndex)));
            }
            segmentContours.Add(contours);
        }

        return new GradingResult
        {
            Outline = outline,
            BoundaryLines = GradingGeometry2.ToCoordinateLists(outline),
            BoundaryContours = boundaryContours,
            HoleContours = holeContours,
            SegmentContours = segmentContours,
            Heightfield = sampler,
        };

        // A linear scan over every segment of every exclusion line except those of skipIndex; it
        // returns on the first segment closer than exclusionTolerance.
        bool IsNearOtherLine(double x, double y, int skipIndex)
        {
            for (int h = 0; h < exclusionLines.Count; h++)
            {
                if (h == skipIndex) continue;
                foreach (List<(double X, double Y)> line in exclusionLines[h])
                {
                    for (int o = 0; o < line.Count - 1; o++)
                    {
                        if (DistanceToSegment(x, y, line[o].X, line[o].Y, line[o + 1].X, line[o + 1].Y) < exclusionTolerance)
                            return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Same as the boundary variant, with no boundary curves used for end caps.
    /// </summary>
    public static void ApplyDeferredGrading(List<Sketch> sketches, List<(Sketch, PolylineCurve, PathData)> deferredPaths)
    {
        ApplyDeferredGradingWithBoundary(sketches, deferredPaths, null);
    }

    /// <summary>
    /// Each deferred entry pairs a sketch with its curve and path data. End caps are found once per
    /// path against the optional boundaries and reused by both the cluster grading and the per-path
    /// fallback.
    /// </summary>
    public static void ApplyDeferredGradingWithBoundary(List<Sketch> sketches, List<(Sketch, PolylineCurve, PathData)> deferredPaths, IReadOnlyList<PolylineCurve> boundaries)
    {
        if (deferredPaths.Count == 0)
            return;

        var paths = new List<TerrainPath>(deferredPaths.Count);
        foreach (var (sketch, curve, data) in deferredPaths)
        {
            paths.Add(new TerrainPath
            {
                Id = sketch.GetId(),
                Curve = curve,
                Data = data,
                Profile = GradingGeometry2.FindEndCaps(curve, data, boundaries),
            });
        }

        // Marks paths whose strokes came from a cluster grading. The rest go through the per-path
        // fallback below.
        bool[] handled = new bool[deferredPaths.Count];
        List<List<int>> clusters = null;
        GradedPath[] prepared = null;
        // A failure during clustering is logged with the exception message. clusters then stays
        // null, and every path falls back to per-path contours.
        try
        {
            clusters = ClusterOverlapsWithSegments(paths, out prepared);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine(StringTable.GetString272() + ex.Message);
        }

        if (clusters != null)
        {
            foreach (List<int> cluster in clusters)
            {
                GradingResult result = null;
                var members = new List<TerrainPath>(cluster.Count);
                // memberGraded follows cluster order, so result.SegmentContours[j] belongs to the
                // path at cluster[j].
                var memberGraded = new GradedPath[cluster.Count];
                for (int j = 0; j < cluster.Count; j++)
                {
                    members.Add(paths[cluster[j]]);
                    memberGraded[j] = prepared[cluster[j]];
                }

                // A failure in one cluster is logged and leaves result null. Those members stay
                // unhandled and get per-path contours instead.
                try
                {
                    result = BuildGradingResult(members, memberGraded);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine(StringTable.GetString273() + ex.Message);
                }
                if (result == null) continue;

                // The shared outline becomes holes when any member is visible, not just the first.
                bool anyVisible = false;
                foreach (int index in cluster)
                    anyVisible |= deferredPaths[index].Item3.Visible;

                for (int j = 0; j < cluster.Count; j++)
                {
                    int index = cluster[j];
                    handled[index] = true;
                    Sketch sketch = deferredPaths[index].Item1;
                    // Each member's sketch gets only its own centerline and side-line contours.
                    foreach (List<Point3d> contour in result.SegmentContours[j])
                        sketch.Strokes.Add(ToTuples(contour));

                    // The shared boundary and relief contours and the holes go only into the first
                    // member's sketch, the lowest index in the cluster, so they are written once
                    // per cluster.
                    if (j == 0)
                    {
                        foreach (List<Point3d> contour in result.BoundaryContours)
                            sketch.Strokes.Add(ToTuples(contour));
                        foreach (List<Point3d> contour in result.HoleContours)
                            sketch.Strokes.Add(ToTuples(contour));
                        if (anyVisible && result.BoundaryLines != null)
                            sketch.Holes = result.BoundaryLines;
                    }
                }
            }
        }

        // Every deferred sketch ends here. A sketch left without data is removed from the list;
        // otherwise its hash is recomputed after the strokes and holes added above.
        for (int i = 0; i < deferredPaths.Count; i++)
        {
            var (sketch, curve, data) = deferredPaths[i];
            if (!handled[i])
            {
                // Fallback path: contours and an optional outline are built from this path alone,
                // using the end-cap profile found earlier.
                GradingGeometry2.GradingResult profile = paths[i].Profile;
                foreach (List<Point3d> contour in GradingGeometry2.BuildContours(curve, data, profile))
                    sketch.Strokes.Add(ToTuples(contour));
                if (data.Visible)
                {
                    List<List<(double, double)>> holes = GradingGeometry2.BuildOutline2D(curve, data, profile);
                    if (holes != null)
                        sketch.Holes = holes;
                }
            }

            if (!sketch.HasData())
                sketches.Remove(sketch);
            else
                sketch.ComputeHash();
        }
    }

    /// <summary>
    /// Flattens points into coordinate triples, the form sketch strokes use.
    /// </summary>
    private static List<(double, double, double)> ToTuples(List<Point3d> points)
    {
        var result = new List<(double, double, double)>(points.Count);
        foreach (Point3d point in points)
            result.Add((point.X, point.Y, point.Z));
        return result;
    }

    /// <summary>
    /// Returns null without boundary contours. Boundary loops become the mesh outline, segment
    /// contours become constraint lines, and heights come from the result's sampler.
    /// </summary>
    public static Mesh BuildMesh(IReadOnlyList<TerrainPath> paths, GradingResult result)
    {
        if (result == null || result.BoundaryContours == null || result.BoundaryContours.Count == 0)
            return null;

        double scale = PluginSettings.MetersToDocScale();
        double maxHeight = 0;
        bool anyClosed = false;
        double margin = 0;
        double minArea = double.MaxValue;
        // maxHeight covers every path with data. margin and minArea come only from closed paths,
        // with minArea = halfWidth² × Scale: a width of 4 document units and a Scale of 3 give 2 ×
        // 2 × 3 = 12.
        foreach (TerrainPath path in paths)
        {
            if (path.Data == null) continue;
            double halfWidth = path.Data.Width * scale / 2;
            maxHeight = Math.Max(maxHeight, path.Data.Height * scale);
            if (path.Data.Closed)
            {
                anyClosed = true;
                margin = Math.Max(margin, path.Data.Margin);
                minArea = Math.Min(minArea, halfWidth * halfWidth * path.Data.Scale);
            }
        }

        int capacity = 0;
        foreach (List<Point3d> contour in result.BoundaryContours)
            capacity += contour.Count;

        var builder = new MeshBuilder(capacity);
        // Coordinates are rounded to 1e-9 to form the key, so a constraint point that lands on a
        // boundary vertex or on an earlier line reuses the same Vertex2D.
        var vertexCache = new Dictionary<(long, long), Vertex2D>();

        foreach (List<Point3d> contour in result.BoundaryContours)
        {
            // Traced rings repeat their first point at the end, so the closing duplicate is
            // dropped. A ring with fewer than three distinct points is skipped.
            int count = contour.Count - 1;
            if (count < 3) continue;

            var loop = new List<Vertex2D>(count);
            // Shoelace sum, equal to twice the signed area. The square (0,0),(1,0),(1,1),(0,1)
            // gives +2, which is counter-clockwise, so false is passed; a clockwise loop passes
            // true.
            double signedArea = 0;
            for (int j = 0; j < count; j++)
            {
                loop.Add(GetVertex(contour[j].X, contour[j].Y, out _));
                int next = (j + 1) % count;
                signedArea += contour[j].X * contour[next].Y - contour[next].X * contour[j].Y;
            }
            builder.Add(new VertexLoop(loop), signedArea < 0);
        }

        // Constraint lines are the per-path segment contours flattened to 2D. Null contours and
        // those with fewer than two points are skipped.
        var constraints = new List<List<(double X, double Y)>>();
        foreach (List<List<Point3d>> contours in result.SegmentContours)
        {
            foreach (List<Point3d> contour in contours)
            {
                if (contour == null || contour.Count < 2) continue;
                var line = new List<(double X, double Y)>(contour.Count);
                foreach (Point3d point in contour)
                    line.Add((point.X, point.Y));
                constraints.Add(line);
            }
        }

        // Lines are split where they cross or touch, so the triangulation sees shared vertices
        // instead of overlapping segments.
        InsertIntersections(constraints);

        foreach (List<(double X, double Y)> line in constraints)
        {
            var vertices = new Vertex2D[line.Count];
            for (int j = 0; j < line.Count; j++)
            {
                // Only points not already in the cache are added as free vertices. Points shared
                // with a boundary loop or an earlier line are reused.
                vertices[j] = GetVertex(line[j].X, line[j].Y, out bool created);
                if (created)
                    builder.Add(vertices[j]);
            }
            for (int j = 0; j < line.Count - 1; j++)
            {
                // Neighbouring points that round to the same key would make a zero-length segment,
                // so no segment is added for them.
                if (!ReferenceEquals(vertices[j], vertices[j + 1]))
                    builder.Add(new Segment2D(vertices[j], vertices[j + 1]), false);
            }
        }

        IProgressReporter options = null;
        // Margin and minimum-area settings are only passed when at least one closed path exists;
        // otherwise options stays null.
        if (anyClosed)
        {
            options = new IProgressReporter();
            options.SetMargin(margin);
            options.SetMinArea(minArea);
        }
        return GradingGeometry2.TriangulateSolid(builder, SampleHeight, maxHeight, options, StringTable.GetString274());

        Vertex2D GetVertex(double x, double y, out bool created)
        {
            // Rounding x × 1e9: 1.0000000004 gives 1000000000 and 1.0000000006 gives 1000000001,
            // so points closer than about a nanounit share a key.
            var key = ((long)Math.Round(x * 1e9), (long)Math.Round(y * 1e9));
            if (vertexCache.TryGetValue(key, out Vertex2D vertex))
            {
                created = false;
                return vertex;
            }
            vertex = new Vertex2D(x, y);
            vertexCache[key] = vertex;
            created = true;
            return vertex;
        }

        double SampleHeight(double x, double y)
        {
            // Mesh heights come from the smoothed sampler surface, the same one used for the
            // boundary contours.
            return result.Heightfield.GetHeight(x, y);
        }
    }

    private static GradedPath BuildGradedPath(in TerrainPath path)
    {
        // A path is dropped when it lacks a curve or data, has fewer than two points, is not
        // filled, or has a half width under 1e-9, and later when its outline comes out empty.
        if (path.Curve == null || path.Data == null || path.Curve.PointCount < 2)
            return null;
        if (!path.Data.Filled)
            return null;

        double scale = PluginSettings.MetersToDocScale();
        double halfWidth = path.Data.Width * scale / 2;
        if (halfWidth < 1e-9)
            return null;

        // Steps run in a fixed order: fillet the corners, trim to the end caps, then measure
        // flares on the trimmed centerline. The outline is built from that centerline, with both
        // junction flags false at this stage.
        PolylineCurve rawCenterline = GradingGeometry2.FilletCorners(path.Curve, path.Data);
        PolylineCurve centerline = GradingGeometry2.TrimToCaps(rawCenterline, path.Data, path.Profile);
        GradingGeometry2.Flares flares = GradingGeometry2.MeasureFlares(centerline, path.Data, scale);

        PathsD area = GradingGeometry2.BuildOutline(centerline, path.Data, halfWidth, scale, in flares, path.Profile, false, false, out _, out _, out bool clipped);
        if (area == null || area.Count == 0)
            return null;

        // Outline is used for overlap tests. With an end-cap profile it is a plain offset of the
        // untrimmed raw centerline, so capped ends still meet other paths; without one it is the
        // same as Area.
        PathsD outline = path.Profile == null ? area : GradingGeometry2.OffsetPolyline(rawCenterline, halfWidth, path.Data.Divisions, path.Data.Count);

        var graded = new GradedPath
        {
            GradedCenterline = centerline,
            RawCenterline = rawCenterline,
            Outline = outline,
            Path = path.Data,
            HalfWidth = halfWidth,
            Relief = Math.Max(0, path.Data.Spacing * scale),
            SlopeMetrics = flares,
            EdgeSettings = path.Profile,
            Area = area,
            Clipped = clipped,
            MinX = double.MaxValue,
            MinY = double.MaxValue,
            MaxX = double.MinValue,
            MaxY = double.MinValue,
        };

        // Bounds start inverted and widen over every ring point of Area.
        foreach (PathD ring in area)
        {
            foreach (PointD point in ring)
            {
                if (point.x < graded.MinX) graded.MinX = point.x;
                if (point.x > graded.MaxX) graded.MaxX = point.x;
                if (point.y < graded.MinY) graded.MinY = point.y;
                if (point.y > graded.MaxY) graded.MaxY = point.y;
            }
        }

        // Padding by the half width keeps BoundsOverlap from ruling out pairs whose raw outlines
        // or end tolerances reach past the trimmed area.
        graded.MinX -= halfWidth;
        graded.MinY -= halfWidth;
        graded.MaxX += halfWidth;
        graded.MaxY += halfWidth;
        return graded;
    }

    /// <summary>
    /// Comparisons are inclusive, so boxes that only share an edge still count as overlapping.
    /// </summary>
    private static bool BoundsOverlap(GradedPath a, GradedPath b)
    {
        return a.MinX <= b.MaxX && b.MinX <= a.MaxX && a.MinY <= b.MaxY && b.MinY <= a.MaxY;
    }

    public static double GetSampleSpacing()
    {
        // Matches the spacing used for contour tracing in BuildGradingResult.
        return 0.1 * PluginSettings.MetersToDocScale();
    }

    public static double GetModelTolerance()
    {
        // Twice the active document's absolute tolerance, or twice 0.001 × scale when no document
        // is active.
        double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001 * PluginSettings.MetersToDocScale();
        return 2 * tolerance;
    }

    private static PathOverlap ComputeOverlap(GradedPath a, GradedPath b)
    {
        // The sample spacing is passed as the height tolerance below, so paths meet only where
        // their elevations differ by no more than one spacing.
        double spacing = GetSampleSpacing();
        double tolerance = GetModelTolerance();
        var overlap = new PathOverlap();
        // The three tests short-circuit: an end of a on b, an end of b on a, then a crossing test
        // on the shared outline.
        overlap.HasOverlap = EndpointsMeet(a, b, tolerance, spacing) || EndpointsMeet(b, a, tolerance, spacing) || CrossingsMeet(a, b, tolerance, spacing);
        if (!overlap.HasOverlap)
            return overlap;

        // For edge samples, the centerline tolerance grows to at least the path's own half width,
        // so an end whose centerline sits inside the other path's width is still recorded.
        CollectEdgeSamples(a, b, Math.Max(tolerance, a.HalfWidth), tolerance, spacing, overlap.StartEdges);
        CollectEdgeSamples(b, a, Math.Max(tolerance, b.HalfWidth), tolerance, spacing, overlap.EndEdges);
        return overlap;
    }

    private static bool IsNearPath(Point3d point, GradedPath other, double centerTolerance, double outlineTolerance)
    {
        // Near means close to the other's raw centerline or within outlineTolerance of, or inside,
        // its outline.
        return DistanceToPolyline(point.X, point.Y, other.RawCenterline) <= centerTolerance ||
               SignedDistanceToPaths(point.X, point.Y, other.Outline) <= outlineTolerance;
    }

    private static bool EndpointsMeet(GradedPath a, GradedPath b, double distanceTolerance, double heightTolerance)
    {
        // Only the first and last raw centerline points are tested. Each must be near b in plan
        // and within heightTolerance of b's centerline elevation at the same plan position.
        int count = a.RawCenterline.PointCount;
        for (int end = 0; end < 2; end++)
        {
            Point3d point = end == 0 ? a.RawCenterline.Point(0) : a.RawCenterline.Point(count - 1);
            if (IsNearPath(point, b, distanceTolerance, distanceTolerance))
            {
                double height = GradingGeometry2.ElevationAt(point.X, point.Y, b.RawCenterline);
                if (Math.Abs(point.Z - height) <= heightTolerance)
                    return true;
            }
        }
        return false;
    }

    private static bool CrossingsMeet(GradedPath a, GradedPath b, double distanceTolerance, double heightTolerance)
    {
        var points = new List<(double X, double Y)>();
        // Without a level crossing of the centerlines there is no shared region to check, so the
        // Clipper intersection is skipped.
        CollectCrossingPoints(a, b, distanceTolerance, heightTolerance, points);
        if (points.Count == 0)
            return false;

        // Outline intersection rounded to two decimal places, as Clipper2's PathsD API does with
        // precision 2.
        PathsD shared = Clipper.Intersect(a.Outline, b.Outline, FillRule.NonZero, 2);
        if (shared == null)
            return false;

        foreach (PathD ring in shared)
        {
            // Slivers with fewer than three points or near-zero area are ignored.
            if (ring.Count < 3 || Math.Abs(Clipper.Area(ring)) < 1e-9) continue;

            double cx = 0;
            double cy = 0;
            foreach (PointD point in ring)
            {
                cx += point.x;
                cy += point.y;
            }
            // Vertex average, not an area centroid; it only serves as one more height probe inside
            // the ring.
            cx /= ring.Count;
            cy /= ring.Count;

            // A shared ring counts only when both paths agree in height at its vertex average and
            // at every vertex.
            bool level = HeightDifference(a, b, cx, cy) <= heightTolerance;
            for (int j = 0; level && j < ring.Count; j++)
                level = HeightDifference(a, b, ring[j].x, ring[j].y) <= heightTolerance;
            if (!level) continue;

            var single = new PathsD { ring };
            foreach (var (x, y) in points)
            {
                // A crossing point inside the level ring, or within 0.02 of it, confirms the
                // overlap.
                if (SignedDistanceToPaths(x, y, single) <= 0.02)
                    return true;
            }
        }
        return false;
    }

    private static void CollectCrossingPoints(GradedPath a, GradedPath b, double distanceTolerance, double heightTolerance, List<(double X, double Y)> points)
    {
        // Crossing points closer together than the larger of four distance tolerances and 0.1 ×
        // scale are treated as one. Collection stops at 64 points.
        double minSpacing = Math.Max(distanceTolerance * 4, 0.1 * PluginSettings.MetersToDocScale());
        double minSpacingSq = minSpacing * minSpacing;
        PolylineCurve first = a.RawCenterline;
        PolylineCurve second = b.RawCenterline;
        int firstCount = first.PointCount;
        int secondCount = second.PointCount;

        for (int s = 0; s < firstCount - 1; s++)
        {
            Point3d p0 = first.Point(s);
            Point3d p1 = first.Point(s + 1);
            // Segment boxes are widened by the tolerance, so near-misses within distanceTolerance
            // still reach the exact test.
            double minX = Math.Min(p0.X, p1.X) - distanceTolerance;
            double maxX = Math.Max(p0.X, p1.X) + distanceTolerance;
            double minY = Math.Min(p0.Y, p1.Y) - distanceTolerance;
            double maxY = Math.Max(p0.Y, p1.Y) + distanceTolerance;

            for (int t = 0; t < secondCount - 1; t++)
            {
                Point3d q0 = second.Point(t);
                Point3d q1 = second.Point(t + 1);
                if (Math.Max(q0.X, q1.X) < minX || Math.Min(q0.X, q1.X) > maxX ||
                    Math.Max(q0.Y, q1.Y) < minY || Math.Min(q0.Y, q1.Y) > maxY)
                    continue;

                // The midpoint of the closest pair is the crossing location, and the height check
                // is made there.
                var (distance, mx, my) = ClosestSegmentPoints(p0.X, p0.Y, p1.X, p1.Y, q0.X, q0.Y, q1.X, q1.Y);
                if (distance > distanceTolerance || HeightDifference(a, b, mx, my) > heightTolerance)
                    continue;

                bool duplicate = false;
                foreach (var (px, py) in points)
                {
                    double dx = px - mx;
                    double dy = py - my;
                    if (dx * dx + dy * dy < minSpacingSq)
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (duplicate) continue;

                points.Add((mx, my));
                if (points.Count >= 64)
                    return;
            }
        }
    }

    /// <summary>
    /// Returns the gap between the closest points of two plane segments and the midpoint between
    /// them. s is solved and clamped, t follows from s, and then s is solved again from t. For
    /// (0,0)-(2,0) and (1,-1)-(1,1): uu = vv = 4, uv = 0, uw = -2, vw = 2, so s = t = 0.5, giving
    /// distance 0 at (1,0).
    /// </summary>
    internal static (double Distance, double X, double Y) ClosestSegmentPoints(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
    {
        double ux = bx - ax;
        double uy = by - ay;
        double vx = dx - cx;
        double vy = dy - cy;
        double wx = ax - cx;
        double wy = ay - cy;
        double uu = ux * ux + uy * uy;
        double uv = ux * vx + uy * vy;
        double vv = vx * vx + vy * vy;
        double uw = ux * wx + uy * wy;
        double vw = vx * wx + vy * wy;
        double denominator = uu * vv - uv * uv;

        // A near-zero denominator means the segments are parallel, and s starts at 0 before t is
        // solved. A zero-length segment pins its parameter at 0.
        double s = denominator > 1e-18 ? Math.Max(0, Math.Min(1, (uv * vw - vv * uw) / denominator)) : 0;
        double t = vv > 1e-18 ? Math.Max(0, Math.Min(1, (uv * s + vw) / vv)) : 0;
        s = uu > 1e-18 ? Math.Max(0, Math.Min(1, (uv * t - uw) / uu)) : 0;

        double px = ax + s * ux;
        double py = ay + s * uy;
        double qx = cx + t * vx;
        double qy = cy + t * vy;
        double ex = px - qx;
        double ey = py - qy;
        return (Math.Sqrt(ex * ex + ey * ey), (px + qx) / 2, (py + qy) / 2);
    }

    internal static double DistanceToPolyline(double x, double y, PolylineCurve curve)
    {
        // Uses the closest point on whichever segment GradingGeometry2.ClosestSegment returns.
        var (cx, cy) = ClosestPointOnPolyline(curve, x, y);
        double dx = x - cx;
        double dy = y - cy;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    internal static bool PolylinesNear(PolylineCurve a, PolylineCurve b, double tolerance)
    {
        // True as soon as any segment of a comes within tolerance of any segment of b.
        int count = a.PointCount;
        for (int i = 0; i < count - 1; i++)
        {
            Point3d p0 = a.Point(i);
            Point3d p1 = a.Point(i + 1);
            if (SegmentNearPolyline(p0.X, p0.Y, p1.X, p1.Y, b, tolerance))
                return true;
        }
        return false;
    }

    internal static bool SegmentNearPolyline(double ax, double ay, double bx, double by, PolylineCurve curve, double tolerance)
    {
        // Box rejection on the widened segment bounds comes before the exact closest-points test.
        double minX = Math.Min(ax, bx) - tolerance;
        double maxX = Math.Max(ax, bx) + tolerance;
        double minY = Math.Min(ay, by) - tolerance;
        double maxY = Math.Max(ay, by) + tolerance;
        int count = curve.PointCount;
        for (int i = 0; i < count - 1; i++)
        {
            Point3d q0 = curve.Point(i);
            Point3d q1 = curve.Point(i + 1);
            if (Math.Max(q0.X, q1.X) < minX || Math.Min(q0.X, q1.X) > maxX ||
                Math.Max(q0.Y, q1.Y) < minY || Math.Min(q0.Y, q1.Y) > maxY)
                continue;
            if (ClosestSegmentPoints(ax, ay, bx, by, q0.X, q0.Y, q1.X, q1.Y).Distance <= tolerance)
                return true;
        }
        return false;
    }

    private static void CollectEdgeSamples(GradedPath path, GradedPath other, double centerTolerance, double outlineTolerance, double heightTolerance, List<EdgeSample> samples)
    {
        // For each end of path that lies near other at a matching height, records the flare values
        // of that end and the unit direction and length of the end segment, pointing into the
        // path.
        int count = path.RawCenterline.PointCount;
        for (int end = 0; end < 2; end++)
        {
            bool isStart = end == 0;
            Point3d point = isStart ? path.RawCenterline.Point(0) : path.RawCenterline.Point(count - 1);
            if (!IsNearPath(point, other, centerTolerance, outlineTolerance)) continue;

            // Height matching uses the raw centerline elevation of the other path at the end's
            // plan position.
            double height = GradingGeometry2.ElevationAt(point.X, point.Y, other.RawCenterline);
            if (Math.Abs(point.Z - height) > heightTolerance) continue;

            // Reading index 1 or count - 2 relies on the raw centerline having at least two
            // points, which BuildGradedPath requires.
            Point3d next = isStart ? path.RawCenterline.Point(1) : path.RawCenterline.Point(count - 2);
            double dx = next.X - point.X;
            double dy = next.Y - point.Y;
            // A zero-length end segment leaves the direction at (0,0), and AddJunctionPatches then
            // skips the connecting stroke.
            double length = Math.Sqrt(dx * dx + dy * dy);
            samples.Add(new EdgeSample
            {
                IsStart = isStart,
                Point = point,
                OffsetA = isStart ? path.SlopeMetrics.LeftNearFlare : path.SlopeMetrics.RightNearFlare,
                OffsetB = isStart ? path.SlopeMetrics.LeftFarFlare : path.SlopeMetrics.RightFarFlare,
                DirectionX = length > 1e-9 ? dx / length : 0,
                DirectionY = length > 1e-9 ? dy / length : 0,
                Length = length,
            });
        }
    }

    private static double HeightDifference(GradedPath a, GradedPath b, double x, double y)
    {
        // Compares raw centerline elevations only, not the smoothed surface.
        return Math.Abs(GradingGeometry2.ElevationAt(x, y, a.RawCenterline) - GradingGeometry2.ElevationAt(x, y, b.RawCenterline));
    }

    /// <summary>
    /// Distance from a point to the rings of the given paths; zero inside.
    /// </summary>
    internal static double SignedDistanceToPaths(double x, double y, PathsD paths)
    {
        // All rings share one even-odd crossing count, so a point inside a hole ring toggles back
        // to outside. The result is never negative: 0 when inside, else the nearest edge distance.
        // Empty input returns double.MaxValue.
        bool inside = false;
        double minDistance = double.MaxValue;
        foreach (PathD ring in paths)
        {
            int count = ring.Count;
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                double yi = ring[i].y;
                double yj = ring[j].y;
                // Counts edges that straddle the horizontal line through y and cross it to the
                // right of x.
                if ((yi > y) != (yj > y) && x < (ring[j].x - ring[i].x) * (y - yi) / (yj - yi) + ring[i].x)
                    inside = !inside;

                double distance = DistanceToSegment(x, y, ring[j].x, ring[j].y, ring[i].x, ring[i].y);
                if (distance < minDistance)
                    minDistance = distance;
            }
        }
        return inside ? 0 : minDistance;
    }

    /// <summary>
    /// Projects the point onto the segment and clamps to its ends. A zero-length segment measures
    /// from its start.
    /// </summary>
    private static double DistanceToSegment(double px, double py, double ax, double ay, double bx, double by)
    {
        double dx = bx - ax;
        double dy = by - ay;
        double lengthSq = dx * dx + dy * dy;
        // For a = (0,0), b = (2,0) and the point (3,1), t = 1.5 is clamped to 1, so the distance
        // is 1.
        double t = lengthSq < 1e-24 ? 0 : ((px - ax) * dx + (py - ay) * dy) / lengthSq;
        if (t < 0)
            t = 0;
        else if (t > 1)
            t = 1;
        double ex = px - (ax + t * dx);
        double ey = py - (ay + t * dy);
        return Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>
    /// Repeats the clustering overlap test on the compacted list, keeping each pair's overlap
    /// samples for the junction steps.
    /// </summary>
    private static List<OverlapPair> FindOverlapPairs(List<GradedPath> graded)
    {
        var pairs = new List<OverlapPair>();
        for (int i = 0; i < graded.Count; i++)
        {
            for (int j = i + 1; j < graded.Count; j++)
            {
                if (!BoundsOverlap(graded[i], graded[j])) continue;
                PathOverlap overlap = ComputeOverlap(graded[i], graded[j]);
                if (overlap.IsOverlapping)
                    pairs.Add(new OverlapPair { FirstIndex = i, SecondIndex = j, Overlap = overlap });
            }
        }
        return pairs;
    }

    private static PathsD UnionFootprints(List<GradedPath> graded, List<OverlapPair> pairs, bool withRelief)
    {
        var all = new PathsD();
        var footprints = new PathsD[graded.Count];
        for (int i = 0; i < graded.Count; i++)
        {
            GradedPath entry = graded[i];
            // With relief, each footprint is widened by GradingGeometry2.OffsetWithFlares, using
            // the junction flags stored earlier. Without relief, the path's Area is used directly.
            PathsD footprint = withRelief
                ? GradingGeometry2.OffsetWithFlares(entry.GradedCenterline, entry.Path, entry.HalfWidth, entry.Relief, PluginSettings.MetersToDocScale(), entry.EdgeSettings, entry.Area, entry.Clipped, entry.StartsAtTerminal, entry.EndsAtTerminal)
                : entry.Area;
            footprints[i] = footprint;
            if (footprint != null)
                all.AddRange(footprint);
        }

        foreach (OverlapPair pair in pairs)
        {
            // Both directions are patched: the first path's touching ends against the second, and
            // the second's against the first. Each uses the other path's matching footprint.
            AddJunctionPatches(all, pair.Overlap.StartEdges, graded[pair.FirstIndex], graded[pair.SecondIndex], withRelief, footprints[pair.SecondIndex]);
            AddJunctionPatches(all, pair.Overlap.EndEdges, graded[pair.SecondIndex], graded[pair.FirstIndex], withRelief, footprints[pair.FirstIndex]);
        }
        // NonZero union merges overlapping footprints and patches into the final rings.
        return Clipper.Union(all, FillRule.NonZero);
    }

    private static void AddJunctionPatches(PathsD target, List<EdgeSample> samples, GradedPath path, GradedPath other, bool withRelief, PathsD otherFootprint)
    {
        foreach (EdgeSample sample in samples)
        {
            Point3d point = sample.Point;
            // Reaches grow by the relief amount when building the relief union, so patches stay as
            // wide as the widened footprints.
            double reach = withRelief ? path.HalfWidth + path.Relief : path.HalfWidth;
            double otherReach = withRelief ? other.HalfWidth + other.Relief : other.HalfWidth;

            // The connecting stroke is only added when the end sits outside the other path's area,
            // closing the gap between them.
            if (SignedDistanceToPaths(point.X, point.Y, other.Area) > 0 && (sample.DirectionX != 0 || sample.DirectionY != 0))
            {
                var (cx, cy) = ClosestPointOnPolyline(other.GradedCenterline, point.X, point.Y);
                // Stroke radius 0.999 × min(reach, otherReach); step capped at 90% of the end
                // segment. Reach 1, otherReach 1.5, segment 0.5 → radius 0.999, step 0.45.
                double radius = Math.Min(reach, otherReach) * 0.999;
                double step = Math.Min(radius, sample.Length * 0.9);
                var stroke = new PathD(2)
                {
                    new PointD(point.X + sample.DirectionX * step, point.Y + sample.DirectionY * step),
                    new PointD(cx, cy),
                };
                // Round joins and ends; miter limit 2, precision 2, arc tolerance 0 as Clipper2's
                // default.
                PathsD patch = Clipper.InflatePaths(new PathsD { stroke }, radius, JoinType.Round, EndType.Round, 2.0, 2, 0.0);
                if (patch != null)
                    target.AddRange(patch);
            }

            // Flare shapes at the junction end are added whenever the path has a near or far flare
            // there, whether or not the end was outside the other area.
            if (sample.OffsetA > 0 || sample.OffsetB > 0)
            {
                PathsD flare = GradingGeometry2.BuildJunctionFlares(path.GradedCenterline, sample.IsStart, reach, sample.OffsetA, sample.OffsetB, other.GradedCenterline, otherReach, otherFootprint);
                if (flare != null)
                    target.AddRange(flare);
            }
        }
    }

    private static (double X, double Y) ClosestPointOnPolyline(PolylineCurve curve, double x, double y)
    {
        // Interpolates along the segment that ClosestSegment returns, so index + 1 must be a valid
        // point.
        var (index, t, _) = GradingGeometry2.ClosestSegment(x, y, curve);
        Point3d p0 = curve.Point(index);
        Point3d p1 = curve.Point(index + 1);
        return (p0.X + t * (p1.X - p0.X), p0.Y + t * (p1.Y - p0.Y));
    }

    private static List<Point3d> TraceRing(PathD ring, SurfaceSampler sampler, bool useSmooth, double heightTolerance, double spacing, Func<double, double, bool> stop)
    {
        // Rings under three points give null, and callers skip them.
        if (ring.Count < 3)
            return null;

        var line = new List<(double X, double Y)>(ring.Count + 1);
        foreach (PointD point in ring)
            line.Add((point.x, point.y));
        // The first point is repeated at the end so the closing edge is traced too; BuildMesh
        // drops that repeat again.
        line.Add((ring[0].x, ring[0].y));
        return TraceLine(line, sampler, useSmooth, heightTolerance, spacing, stop);
    }

    private static List<List<(double X, double Y)>> BuildExclusionLines(GradedPath path)
    {
        var lines = new List<List<(double X, double Y)>> { ToPlanarPoints(path.GradedCenterline) };
        // Two-step paths get two side lines, each offset by a quarter of the full width (half of
        // the half width) along the point normals.
        if (path.Path.Steps == 2 && path.GradedCenterline.PointCount >= 2)
        {
            List<Vector3d> normals = StairBuilder.ComputePointNormals(path.GradedCenterline);
            double offset = path.HalfWidth / 2;
            var left = new List<(double X, double Y)>(path.GradedCenterline.PointCount);
            var right = new List<(double X, double Y)>(path.GradedCenterline.PointCount);
            for (int i = 0; i < path.GradedCenterline.PointCount; i++)
            {
                Point3d point = path.GradedCenterline.Point(i);
                Vector3d normal = normals[i];
                left.Add((point.X + normal.X * offset, point.Y + normal.Y * offset));
                right.Add((point.X - normal.X * offset, point.Y - normal.Y * offset));
            }
            lines.Add(left);
            lines.Add(right);
        }
        return lines;
    }

    private static List<Point3d> TraceLine(List<(double X, double Y)> line, SurfaceSampler sampler, bool useSmooth, double heightTolerance, double spacing, Func<double, double, bool> stop)
    {
        // Chooses the smoothed sampler surface or raw centerline elevation for every sample.
        return TraceLineRefined(line, (x, y) => useSmooth ? sampler.GetHeight(x, y) : sampler.GetRawHeight(x, y), heightTolerance, spacing, stop);
    }

    /// <summary>
    /// Samples heights along a polyline and inserts midpoints wherever the
    /// height between two samples deviates by more than the tolerance.
    /// </summary>
    internal static List<Point3d> TraceLineRefined(List<(double X, double Y)> line, Func<double, double, double> heightAt, double tolerance, double spacing, Func<double, double, bool> stop)
    {
        // Each input vertex is kept. Between neighbours, midpoints are inserted recursively, left
        // half first, so points stay in order. line must be non-empty, since line[0] is read.
        double spacingSq = spacing * spacing;
        var points = new List<Point3d>(line.Count * 2);

        double x0 = line[0].X;
        double y0 = line[0].Y;
        double z0 = Sample(x0, y0);
        points.Add(new Point3d(x0, y0, z0));
        for (int i = 1; i < line.Count; i++)
        {
            double x1 = line[i].X;
            double y1 = line[i].Y;
            double z1 = Sample(x1, y1);
            Refine(x0, y0, z0, x1, y1, z1, 8);
            points.Add(new Point3d(x1, y1, z1));
            x0 = x1;
            y0 = y1;
            z0 = z1;
        }
        return points;

        double Sample(double x, double y)
        {
            return heightAt(x, y);
        }

        void Refine(double ax, double ay, double az, double bx, double by, double bz, int depth)
        {
            double dx = bx - ax;
            double dy = by - ay;
            // Splitting stops below twice the spacing. With a spacing of 0.1, a 1-unit segment
            // splits at lengths 1, 0.5 and 0.25 but not 0.125, giving at most 7 midpoints; depth 8
            // caps it at 255.
            if (depth <= 0 || dx * dx + dy * dy < 4 * spacingSq)
                return;

            double mx = (ax + bx) / 2;
            double my = (ay + by) / 2;
            double mz = Sample(mx, my);
            // A midpoint within tolerance of the straight-line height ends that branch, so
            // deviations only at quarter points go unnoticed.
            if (Math.Abs(mz - (az + bz) / 2) <= tolerance)
                return;
            // The stop test runs only after a midpoint is found to deviate, so points near other
            // lines are left out along with their sub-splits.
            if (stop != null && stop(mx, my))
                return;

            Refine(ax, ay, az, mx, my, mz, depth - 1);
            points.Add(new Point3d(mx, my, mz));
            Refine(mx, my, mz, bx, by, bz, depth - 1);
        }
    }

    private static List<(double X, double Y)> ToPlanarPoints(PolylineCurve curve)
    {
        var points = new List<(double X, double Y)>(curve.PointCount);
        for (int i = 0; i < curve.PointCount; i++)
        {
            Point3d point = curve.Point(i);
            points.Add((point.X, point.Y));
        }
        return points;
    }

    /// <summary>
    /// Splits the given lines at every crossing and touching point so that
    /// all lines share vertices where they meet.
    /// </summary>
    internal static void InsertIntersections(List<List<(double X, double Y)>> lines)
    {
        // Collects pending splits per line as (segment, t, point), then inserts them in one pass
        // per line. Every pair of lines is compared segment against segment.
        var pending = new List<(int Segment, double T, double X, double Y)>[lines.Count];
        for (int i = 0; i < lines.Count; i++)
            pending[i] = new List<(int Segment, double T, double X, double Y)>();

        for (int c = 0; c < lines.Count; c++)
        {
            List<(double X, double Y)> first = lines[c];
            for (int m = c + 1; m < lines.Count; m++)
            {
                List<(double X, double Y)> second = lines[m];
                for (int o = 0; o < first.Count - 1; o++)
                {
                    for (int p = 0; p < second.Count - 1; p++)
                    {
                        if (TrySegmentIntersection(first[o], first[o + 1], second[p], second[p + 1], out var point, out double ta, out double tb))
                        {
                            // A proper crossing is queued on both lines with each line's own
                            // parameter.
                            pending[c].Add((o, ta, point.X, point.Y));
                            pending[m].Add((p, tb, point.X, point.Y));
                        }
                    }
                }
                // Vertices of one line lying on the interior of the other's segments are queued in
                // both directions, covering touching points that the crossing test rejects.
                CollectTouchingPoints(first, second, pending[m]);
                CollectTouchingPoints(second, first, pending[c]);
            }
        }

        for (int x = 0; x < lines.Count; x++)
        {
            var inserts = pending[x];
            if (inserts.Count == 0) continue;

            // Sorted by segment, then t, so inserts run left to right. shift counts earlier
            // inserts: splits at t = 0.3 and 0.7 on segment 0 land at indices 1 and 2.
            inserts.Sort((left, right) =>
            {
                if (left.Segment == right.Segment)
                    return left.T.CompareTo(right.T);
                return left.Segment.CompareTo(right.Segment);
            });

            List<(double X, double Y)> line = lines[x];
            int shift = 0;
            foreach (var insert in inserts)
            {
                (double X, double Y) point = (insert.X, insert.Y);
                // After shifting, the two neighbours are the previous point and the segment end. A
                // point already present, such as the same crossing queued from two lines, is
                // skipped.
                if (DistanceSquared(point, line[insert.Segment + shift]) < 1e-18 ||
                    DistanceSquared(point, line[insert.Segment + 1 + shift]) < 1e-18)
                    continue;
                line.Insert(insert.Segment + 1 + shift, point);
                shift++;
            }
        }
    }

    private static double DistanceSquared((double X, double Y) a, (double X, double Y) b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    private static void CollectTouchingPoints(List<(double X, double Y)> src, List<(double X, double Y)> dst, List<(int Segment, double T, double X, double Y)> pendingDst)
    {
        // Each vertex of src is tested against the interior of every non-degenerate segment of
        // dst. Endpoints are excluded by the t range, and the point must lie on the segment within
        // 1e-9.
        foreach (var point in src)
        {
            for (int c = 0; c < dst.Count - 1; c++)
            {
                var p0 = dst[c];
                var p1 = dst[c + 1];
                double dx = p1.X - p0.X;
                double dy = p1.Y - p0.Y;
                double lengthSq = dx * dx + dy * dy;
                if (lengthSq < 1e-18) continue;

                double t = ((point.X - p0.X) * dx + (point.Y - p0.Y) * dy) / lengthSq;
                if (t < 1e-9 || t > 0.999999999) continue;

                double ex = point.X - (p0.X + t * dx);
                double ey = point.Y - (p0.Y + t * dy);
                if (ex * ex + ey * ey > 1e-18) continue;

                pendingDst.Add((c, t, point.X, point.Y));
            }
        }
    }

    /// <summary>
    /// Parametric crossing of two segments. Parallel and collinear pairs give false, as do
    /// crossings at or very near either segment's ends. For (0,0)-(2,0) and (1,-1)-(1,1): cross = 4
    /// and ta = tb = 0.5, so p = (1,0).
    /// </summary>
    private static bool TrySegmentIntersection((double X, double Y) a0, (double X, double Y) a1, (double X, double Y) b0, (double X, double Y) b1, out (double X, double Y) p, out double ta, out double tb)
    {
        p = default;
        ta = 0;
        tb = 0;
        double ux = a1.X - a0.X;
        double uy = a1.Y - a0.Y;
        double vx = b1.X - b0.X;
        double vy = b1.Y - b0.Y;
        double cross = ux * vy - uy * vx;
        if (Math.Abs(cross) < 1e-18)
            return false;

        double rx = b0.X - a0.X;
        double ry = b0.Y - a0.Y;
        ta = (rx * vy - ry * vx) / cross;
        tb = (rx * uy - ry * ux) / cross;
        if (ta < 1e-12 || ta > 0.999999999999 || tb < 1e-12 || tb > 0.999999999999)
            return false;

        p = (a0.X + ta * ux, a0.Y + ta * uy);
        return true;
    }

    public sealed class GradingResult
    {
        /// <summary>
        /// Union of all footprints and junction patches.
        /// </summary>
        public PathsD Outline;
        /// <summary>
        /// The same outline rings as coordinate lists; ApplyDeferredGradingWithBoundary stores them
        /// as sketch holes.
        /// </summary>
        public List<List<(double, double)>> BoundaryLines;
        /// <summary>
        /// The outline rings traced in 3D with smoothed heights and closed by a repeated first
        /// point.
        /// </summary>
        public List<List<Point3d>> BoundaryContours;
        /// <summary>
        /// The relief outline traced with raw heights; empty when no path has relief.
        /// </summary>
        public List<List<Point3d>> HoleContours;
        /// <summary>
        /// One list per input path, in input order, holding that path's traced exclusion lines.
        /// </summary>
        public List<List<List<Point3d>>> SegmentContours;
        /// <summary>
        /// The sampler the contours were traced on; BuildMesh reuses it for vertex heights.
        /// </summary>
        public SurfaceSampler Heightfield;
    }

    /// <summary>
    /// Blends the heights of the graded paths covering a point, taking the
    /// lowest height and lifting it by the weighted excess of the others.
    /// </summary>
    public sealed class SurfaceSampler
    {
        /// <summary>
        /// The compacted graded paths, indexed the same way as blendDistances and the bounds
        /// arrays.
        /// </summary>
        private readonly List<GradedPath> paths;
        private readonly double[] blendDistances;
        private readonly double scale;
        /// <summary>
        /// Scratch buffers filled anew on each Sample call; only the first count slots are used, so
        /// calls on one sampler must not overlap.
        /// </summary>
        private readonly double[] weights;
        private readonly double[] heights;
        /// <summary>
        /// Area bounds widened by each path's blend distance. Points outside them skip that path's
        /// distance test.
        /// </summary>
        private readonly double[] minX;
        private readonly double[] minY;
        private readonly double[] maxX;
        private readonly double[] maxY;

        internal SurfaceSampler(List<GradedPath> paths, double[] blendDistances)
        {
            this.paths = paths;
            this.blendDistances = blendDistances;
            scale = PluginSettings.MetersToDocScale();
            weights = new double[paths.Count];
            heights = new double[paths.Count];
            minX = new double[paths.Count];
            minY = new double[paths.Count];
            maxX = new double[paths.Count];
            maxY = new double[paths.Count];

            for (int c = 0; c < paths.Count; c++)
            {
                double lowX = double.MaxValue;
                double lowY = double.MaxValue;
                double highX = double.MinValue;
                double highY = double.MinValue;
                foreach (PathD ring in paths[c].Area)
                {
                    foreach (PointD point in ring)
                    {
                        if (point.x < lowX) lowX = point.x;
                        if (point.x > highX) highX = point.x;
                        if (point.y < lowY) lowY = point.y;
                        if (point.y > highY) highY = point.y;
                    }
                }
                minX[c] = lowX - blendDistances[c];
                minY[c] = lowY - blendDistances[c];
                maxX[c] = highX + blendDistances[c];
                maxY[c] = highY + blendDistances[c];
            }
        }

        public double GetHeight(double x, double y)
        {
            return Sample(x, y, true);
        }

        public double GetRawHeight(double x, double y)
        {
            return Sample(x, y, false);
        }

        /// <summary>
        /// Covering paths are those with positive blend weight. The result is the lowest covering
        /// height plus the largest weight × excess. Inside two areas with heights 2 and 5, both
        /// weights are 1, so the result is 2 + 3 = 5.
        /// </summary>
        private double Sample(double x, double y, bool smooth)
        {
            double lowest = double.MaxValue;
            int count = 0;
            for (int i = 0; i < paths.Count; i++)
            {
                if (x < minX[i] || x > maxX[i] || y < minY[i] || y > maxY[i]) continue;

                GradedPath path = paths[i];
                double weight = BlendWeight(SignedDistanceToPaths(x, y, path.Area), blendDistances[i]);
                if (weight <= 0) continue;

                double height = HeightOf(path, x, y, smooth);
                weights[count] = weight;
                heights[count] = height;
                count++;
                if (height < lowest)
                    lowest = height;
            }

            // Outside every covering path, heights are blended by inverse distance to each Area; a
            // point on an area returns that height. No paths at all gives 0.
            if (count == 0)
            {
                double weightSum = 0;
                double heightSum = 0;
                for (int i = 0; i < paths.Count; i++)
                {
                    double distance = SignedDistanceToPaths(x, y, paths[i].Area);
                    double height = HeightOf(paths[i], x, y, smooth);
                    if (distance <= 1e-9)
                        return height;
                    double inverse = 1 / distance;
                    weightSum += inverse;
                    heightSum += inverse * height;
                }
                return weightSum > 0 ? heightSum / weightSum : 0;
            }

            double lift = 0;
            for (int i = 0; i < count; i++)
            {
                double candidate = weights[i] * (heights[i] - lowest);
                if (candidate > lift)
                    lift = candidate;
            }
            // A path half a blend distance outside the area has t = 0.5 and weight 0.5; with
            // heights 2 and 5 the result is 2 + 1.5 = 3.5.
            return lowest + lift;
        }

        private double HeightOf(GradedPath path, double x, double y, bool smooth)
        {
            // Raw mode reads the centerline elevation, while smooth mode evaluates the
            // cross-section surface using the path data and half width.
            if (!smooth)
                return GradingGeometry2.ElevationAt(x, y, path.GradedCenterline);
            return GradingGeometry2.SurfaceElevationAt(x, y, path.GradedCenterline, path.Path, path.HalfWidth, scale);
        }

        private static double BlendWeight(double distance, double blend)
        {
            // Smoothstep falloff: 1 inside the area, 0 beyond the blend distance or when the blend
            // is zero, and 3t² − 2t³ in between.
            if (distance <= 0)
                return 1;
            if (blend <= 1e-9)
                return 0;
            double t = 1 - distance / blend;
            if (t <= 0)
                return 0;
            if (t >= 1)
                return 1;
            return t * t * (3 - 2 * t);
        }
    }

    internal sealed class GradedPath
    {
        /// <summary>
        /// Centerline after filleting and end-cap trimming; junction handling may trim it again.
        /// </summary>
        public PolylineCurve GradedCenterline;
        /// <summary>
        /// Filleted centerline before trimming; overlap tests and raw heights use it.
        /// </summary>
        public PolylineCurve RawCenterline;
        public PathData Path;
        public double HalfWidth;
        /// <summary>
        /// Extra width added to both reaches and footprints when building the relief outline.
        /// </summary>
        public double Relief;
        public GradingGeometry2.Flares SlopeMetrics;
        /// <summary>
        /// End-cap profile; set to null once junctions remove every cap curve.
        /// </summary>
        public GradingGeometry2.GradingResult EdgeSettings;
        /// <summary>
        /// Graded footprint used for unions, sampling and sampler bounds.
        /// </summary>
        public PathsD Area;
        /// <summary>
        /// Footprint used only for overlap tests; for capped paths it ignores the caps.
        /// </summary>
        public PathsD Outline;
        /// <summary>
        /// Set by the outline builders; passed on to the relief offset.
        /// </summary>
        public bool Clipped;
        /// <summary>
        /// True when that end meets another path in a graded cluster; both flags go to the relief
        /// offset.
        /// </summary>
        public bool StartsAtTerminal;
        public bool EndsAtTerminal;
        /// <summary>
        /// Area bounds padded by the half width, used by BoundsOverlap.
        /// </summary>
        public double MinX;
        public double MinY;
        public double MaxX;
        public double MaxY;
    }

    private sealed class PathOverlap
    {
        /// <summary>
        /// Set when an endpoint or a level crossing links the two paths; the edge lists are only
        /// filled when it is true.
        /// </summary>
        public bool HasOverlap;

        public bool IsOverlapping => HasOverlap;

        /// <summary>
        /// Samples at ends of the pair's first path that touch the second; EndEdges holds the
        /// reverse.
        /// </summary>
        public readonly List<EdgeSample> StartEdges = new List<EdgeSample>();
        public readonly List<EdgeSample> EndEdges = new List<EdgeSample>();
    }

    private sealed class OverlapPair
    {
        /// <summary>
        /// Indices into the compacted graded list.
        /// </summary>
        public int FirstIndex;
        public int SecondIndex;
        public PathOverlap Overlap;
    }

    private struct EdgeSample
    {
        /// <summary>
        /// True for the start of the sampled path's raw centerline, false for its finish.
        /// </summary>
        public bool IsStart;
        public Point3d Point;
        /// <summary>
        /// Near flare of that end (left for starts, right for finishes); OffsetB holds the far
        /// flare.
        /// </summary>
        public double OffsetA;
        public double OffsetB;
        /// <summary>
        /// Unit direction from the end point toward its neighbour; zero for a degenerate end
        /// segment.
        /// </summary>
        public double DirectionX;
        public double DirectionY;
        /// <summary>
        /// Length of the end segment; it caps the patch step at 90% of this value.
        /// </summary>
        public double Length;
    }
}
