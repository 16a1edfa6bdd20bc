/*
 * Keeps an in-memory index of the terrain objects in a Rhino document, keyed by object id, and
 * derives display geometry for each one. Document events and LoadDocument pass objects through
 * ClassifyObject, which picks a label from the user-data type the geometry carries, and
 * BuildFeature, which copies outline and user data and runs the matching Compute method. Every
 * change ends in RebuildIndexes, which regroups entries into per-kind lists, reruns the path merge
 * in UpdatePaths when the hash of its inputs changes, and increments Revision. Path results depend
 * on the cut lines collected from break line, pad, hole and boundary entries, so editing such a
 * line near a path end also reruns the merge. One shared instance is reachable through Instance,
 * as the constructor is private.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using LandArchGrade;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using Rhino;
using Rhino.Geometry;

namespace App.Contours;

public class TerrainFeatureManager
{
    /// <summary>
    /// Read only by HandleReplace; the add, delete and modify handlers ignore it and keep updating
    /// the index while it is set.
    /// </summary>
    private bool suspended;
    public bool Suspended { get => suspended; set => suspended = value; }

    /// <summary>
    /// Runtime serial of the document last passed to LoadDocument, or 0 when none or null was
    /// passed; IsForeignDocument treats 0 as accepting events from any document.
    /// </summary>
    private uint docSerialNumber;
    public uint DocSerialNumber { get => docSerialNumber; private set => docSerialNumber = value; }

    /// <summary>
    /// Incremented at the end of every RebuildIndexes, even when nothing changed, so a reader can
    /// detect a new snapshot by comparing it with the value it last saw.
    /// </summary>
    private int revision;
    public int Revision { get => revision; private set => revision = value; }

    /// <summary>
    /// Hash returned by ComputePathsHash when the merge last ran; it starts at 0, so the first
    /// nonzero hash always triggers a merge.
    /// </summary>
    private ulong lastPathsHash;

    // Індекси об'єктів за типами
    private volatile List<OverlayGeometry> spotHeights = new List<OverlayGeometry>();
    /// <summary>
    /// Each per-kind list is replaced whole by RebuildIndexes and is not added to afterwards in
    /// this class; volatile makes the newly assigned reference visible to readers on other threads.
    /// </summary>
    private volatile List<OverlayGeometry> breakLines = new List<OverlayGeometry>();
    private volatile List<OverlayGeometry> boundaries = new List<OverlayGeometry>();
    private volatile List<OverlayGeometry> holes = new List<OverlayGeometry>();
    private volatile List<OverlayGeometry> pads = new List<OverlayGeometry>();
    private volatile List<OverlayGeometry> walls = new List<OverlayGeometry>();
    private volatile List<OverlayGeometry> stairs = new List<OverlayGeometry>();
    private volatile List<OverlayGeometry> paths = new List<OverlayGeometry>();
    private volatile List<OverlayGeometry> ramps = new List<OverlayGeometry>();
    private volatile List<OverlayGeometry> otherFeatures = new List<OverlayGeometry>();

    /// <summary>
    /// A caller receives the list current at the time of the call; a later rebuild assigns a new
    /// list instead of changing the one already handed out, though the entries themselves are
    /// shared and may still be updated by UpdatePaths.
    /// </summary>
    public IReadOnlyList<OverlayGeometry> SpotHeights => spotHeights;
    public IReadOnlyList<OverlayGeometry> BreakLines => breakLines;
    public IReadOnlyList<OverlayGeometry> Boundaries => boundaries;
    public IReadOnlyList<OverlayGeometry> Holes => holes;
    public IReadOnlyList<OverlayGeometry> Pads => pads;
    public IReadOnlyList<OverlayGeometry> Walls => walls;
    public IReadOnlyList<OverlayGeometry> Stairs => stairs;
    public IReadOnlyList<OverlayGeometry> Paths => paths;
    public IReadOnlyList<OverlayGeometry> Ramps => ramps;
    public IReadOnlyList<OverlayGeometry> OtherFeatures => otherFeatures;

    /// <summary>
    /// Master map from Rhino object id to entry; every per-kind list and the cut-line set are
    /// derived from it.
    /// </summary>
    private readonly Dictionary<Guid, OverlayGeometry> features = new Dictionary<Guid, OverlayGeometry>();

    /// <summary>
    /// Merge output per path id, written by MergePaths and copied onto the path entries by
    /// UpdatePaths; cleared at the start of each merge.
    /// </summary>
    private readonly Dictionary<Guid, PathResult> pathResults = new Dictionary<Guid, PathResult>();

    private TerrainFeatureManager()
    {
    }

    /// <summary>
    /// Returns the live dictionary values, so an event handler adding or removing entries while a
    /// caller enumerates makes the enumerator throw.
    /// </summary>
    public IEnumerable<OverlayGeometry> AllFeatures => features.Values;

    public bool ContainsFeature(Guid a) => features.ContainsKey(a);

    public bool IsEmpty => features.Count == 0;

    /// <summary>
    /// Returns null for an unknown id, since TryGetValue leaves the out value at its default.
    /// </summary>
    public OverlayGeometry GetFeature(Guid a)
    {
        features.TryGetValue(a, out OverlayGeometry b);
        return b;
    }

    /// <summary>Визначає тип атласного терену для Rhino-об'єкта. Повертає null, якщо не наш.</summary>
    public static string ClassifyObject(Rhino.DocObjects.RhinoObject a)
    {
        // Null object or null geometry means the object is not indexed; every caller skips a null
        // label.
        if (a == null) return null;

        var b = a.Geometry;
        if (b == null) return null;

        // Point geometry is checked only for SpotHeightData; a point carrying any other data type
        // gets no label.
        if (b is Point)
        {
            if (b.UserData.Find(typeof(SpotHeightData)) is SpotHeightData)
                return StringTable.GetString14();
        }
        else if (b is PolylineCurve || b is Curve)
        {
            // The first matching data type decides the label, so a curve carrying both
            // BreakLineData and WallData is labelled as a break-line object and never as a wall.
            if (b.UserData.Find(typeof(BreakLineData)) is BreakLineData)
                return StringTable.GetString277();
            if (b.UserData.Find(typeof(BoundaryData)) is BoundaryData)
                return StringTable.GetString275();
            if (b.UserData.Find(typeof(HoleData)) is HoleData)
                return StringTable.GetString276();
            if (b.UserData.Find(typeof(PadData)) is PadData)
                return StringTable.GetString281();
            if (b.UserData.Find(typeof(WallData)) is WallData)
                return StringTable.GetString278();
            if (b.UserData.Find(typeof(StairData)) is StairData)
                return StringTable.GetString282();
            if (b.UserData.Find(typeof(PathData)) is PathData)
                return StringTable.GetString279();
            if (b.UserData.Find(typeof(RampData)) is RampData)
                return StringTable.GetString280();
            if (b.UserData.Find(typeof(RegionData)) is RegionData)
                return StringTable.GetString16();
        }

        // Any other geometry type, or a curve with none of the nine data types, ends here.
        return null;
    }

    /// <summary>Перелічує об'єкти документа (звичайні, заблоковані та приховані).</summary>
    public static IEnumerable<Rhino.DocObjects.RhinoObject> GetTerrainObjects(RhinoDoc a)
    {
        // A null document yields an empty sequence rather than throwing.
        if (a == null) return Array.Empty<Rhino.DocObjects.RhinoObject>();

        // Locked and hidden objects are included so hidden or locked terrain still counts in the
        // index and in the cut lines used for paths.
        Rhino.DocObjects.ObjectEnumeratorSettings b = new Rhino.DocObjects.ObjectEnumeratorSettings
        {
            NormalObjects = true,
            LockedObjects = true,
            HiddenObjects = true
        };

        return a.Objects.GetObjectList(b);
    }

    /// <summary>Build a single feature entry from a Rhino object.</summary>
    private static OverlayGeometry BuildFeature(Rhino.DocObjects.RhinoObject a, string b)
    {
        // The entry key is the Rhino object id, so later events for the same object overwrite this
        // entry.
        OverlayGeometry c = new OverlayGeometry
        {
            Id = a.Id,
            Label = b
        };

        // Origin stays null when the geometry is not a Point, because of the null-conditional
        // access.
        if (b == StringTable.GetString14())
        {
            Point d = a.Geometry as Point;
            c.Origin = d?.Location;
            c.UserData = a.Geometry.UserData.Find(typeof(SpotHeightData));
        }
        else
        {
            // Outline may be null or too short; each Compute method then returns early and leaves
            // its derived fields at their defaults.
            c.Outline = TerrainMeshBuilder.ToPolylineCurve(a.Geometry);
            switch (b)
            {
                case var _ when b == StringTable.GetString278():
                    c.UserData = a.Geometry.UserData.Find(typeof(WallData));
                    ComputeWall(c);
                    break;
                case var _ when b == StringTable.GetString282():
                    c.UserData = a.Geometry.UserData.Find(typeof(StairData));
                    ComputeStair(c);
                    break;
                case var _ when b == StringTable.GetString279():
                    c.UserData = a.Geometry.UserData.Find(typeof(PathData));
                    // ComputePath is an instance method reached through Instance because
                    // BuildFeature is static; it reads cut lines from the current map, which does
                    // not yet hold the entry being built.
                    Instance.ComputePath(c);
                    break;
                case var _ when b == StringTable.GetString280():
                    c.UserData = a.Geometry.UserData.Find(typeof(RampData));
                    ComputeRamp(c);
                    break;
                case var _ when b == StringTable.GetString16():
                    c.UserData = a.Geometry.UserData.Find(typeof(RegionData));
                    ComputeRegion(c);
                    break;
                // The cut-line kinds and pads only carry their data and Outline; they get no
                // derived geometry here.
                case var _ when b == StringTable.GetString277():
                    c.UserData = a.Geometry.UserData.Find(typeof(BreakLineData));
                    break;
                case var _ when b == StringTable.GetString275():
                    c.UserData = a.Geometry.UserData.Find(typeof(BoundaryData));
                    break;
                case var _ when b == StringTable.GetString276():
                    c.UserData = a.Geometry.UserData.Find(typeof(HoleData));
                    break;
                case var _ when b == StringTable.GetString281():
                    c.UserData = a.Geometry.UserData.Find(typeof(PadData));
                    break;
            }
        }

        return c;
    }

    /// <summary>Compute wall geometry from path + settings.</summary>
    private static void ComputeWall(OverlayGeometry a)
    {
        PolylineCurve b = a.Outline;
        WallData c = a.UserData as WallData;
        // With a null outline, missing WallData or fewer than two points the entry keeps whatever
        // derived fields it already had, which in RefreshDerived are the previous values.
        if (b == null || c == null || b.PointCount < 2)
            return;

        var (d, e, f, g) = WallBuilder.WallGeometryParts(b, c);
        a.Points = d;
        a.ControlPoints = e;
        a.SurfaceMesh = f;
        a.Vertices = g;
        // BoundaryCurve is set only for at least two vertices; otherwise the previous value is
        // kept.
        if (g != null && g.Count >= 2)
            a.BoundaryCurve = new PolylineCurve(g);
    }

    /// <summary>Compute stair strips and markings from geometry + settings.</summary>
    private static void ComputeStair(OverlayGeometry a)
    {
        PolylineCurve b = a.Outline;
        StairData c = a.UserData as StairData;
        if (b == null || c == null || b.PointCount < 2)
            return;

        var (d, e, f, g) = StairBuilder.SplitOutlineCurves(b, c);
        a.InnerCurve = d;
        a.OuterCurve = e;
        a.Trace = f;
        a.Silhouette = g;

        // Riser points are computed for every valid stair, while the mesh below depends on
        // IsEnabled and is otherwise left unchanged.
        a.EdgeSegments = StairBuilder.ComputeRiserPoints(b, c);

        if (c.IsEnabled)
            a.FilledMesh = StairBuilder.BuildStairMesh(b, c);
    }

    /// <summary>Compute path strips and markings from geometry + settings.</summary>
    private void ComputePath(OverlayGeometry a)
    {
        // Cut lines are collected from the whole map on each call, so the cost grows with the
        // number of indexed entries.
        this.ComputePath(a, CollectCutLines());
    }

    /// <summary>Compute path data. b — лінії розрізу (BreakLine, Pad, Hole, Boundary) для обробки рельєфом.</summary>
    private void ComputePath(OverlayGeometry a, List<PolylineCurve> b)
    {
        PolylineCurve c = a.Outline;
        PathData d = a.UserData as PathData;
        if (c == null || d == null || c.PointCount < 2)
            return;

        // The end-cap result is stored in Mode, fed to the edge and mesh builders, and later
        // compared by UpdatePaths to decide whether a path's stored edges are stale.
        a.Mode = GradingGeometry2.FindEndCaps(c, d, b);
        var (e, f, g, h) = GradingGeometry2.BuildEdgeCurves(c, d, a.Mode);
        a.InnerCurve = e;
        a.OuterCurve = f;
        a.Trace = g;
        a.Silhouette = h;

        // ShadedMesh is built only for visible paths; for a hidden path the previous mesh, if any,
        // stays.
        if (d.Visible)
            a.ShadedMesh = GradingGeometry2.BuildSurfaceMesh(c, d, a.Mode);
    }

    /// <summary>Collect break line, pad, hole and boundary curves for terrain processing.</summary>
    private List<PolylineCurve> CollectCutLines()
    {
        // Зібрати (sort key, curve) пари
        List<(System.Guid, PolylineCurve)> collected = new List<(System.Guid, PolylineCurve)>();

        // Only entries with an Outline count, and only the four labels tested below; walls,
        // stairs, paths, ramps and region entries never act as cut lines.
        foreach (var kvp in features)
        {
            OverlayGeometry feature = kvp.Value;
            if (feature.Outline == null) continue;

            if (feature.Label == StringTable.GetString277() || feature.Label == StringTable.GetString281() || feature.Label == StringTable.GetString276() || feature.Label == StringTable.GetString275())
            {
                collected.Add((feature.Id, feature.Outline));
            }
        }

        // Сортувати за GUID для детермінованого порядку
        collected.Sort((a, b) => a.Item1.CompareTo(b.Item1));

        // Returns an empty list, never null, when no cut line exists.
        List<PolylineCurve> result = new List<PolylineCurve>(collected.Count);
        foreach (var (_, crv) in collected)
        {
            result.Add(crv);
        }

        return result;
    }

    /// <summary>Compute the self-intersection points of the outline.</summary>
    private static void ComputeRegion(OverlayGeometry a)
    {
        PolylineCurve b = a.Outline;
        // A region needs at least four points, so a closed triangle (three corners plus the
        // repeated start point) qualifies while a three-point open polyline gets an empty Samples
        // list, not null.
        if (b == null || b.PointCount < 4) { a.Samples = new List<Point3d>(); return; }

        // Only X and Y go to the intersection search; elevation is dropped.
        List<(double X, double Y)> pts = new List<(double, double)>(b.PointCount);
        for (int i = 0; i < b.PointCount; i++)
        {
            Point3d p = b.Point(i);
            pts.Add((p.X, p.Y));
        }

        List<(double X, double Y)> intersections = SelfIntersectionFinder.FindSelfIntersections(pts);

        List<Point3d> inner = new List<Point3d>(intersections.Count);
        for (int i = 0; i < intersections.Count; i++)
        {
            // Every intersection is placed at Z = 0 whatever the outline's elevation.
            inner.Add(new Point3d(intersections[i].X, intersections[i].Y, 0));
        }
        a.Samples = inner;
    }

    /// <summary>Compute ramp curves and surfaces from geometry + settings.</summary>
    private static void ComputeRamp(OverlayGeometry a)
    {
        PolylineCurve b = a.Outline;
        RampData c = a.UserData as RampData;
        if (b == null || c == null || b.PointCount < 2)
            return;

        var (d, e, f, g) = RampBuilder.BuildRampCurves(b, c);
        a.InnerCurve = d;
        a.OuterCurve = e;
        a.Trace = f;
        a.Silhouette = g;

        // Ramp curves are always rebuilt for a valid ramp, but the wire and side meshes only when
        // Enabled; otherwise the previous meshes stay.
        if (c.Enabled)
        {
            a.WireMesh = RampBuilder.BuildRampMesh(b, c);
            var (mesh, sideMesh) = RampBuilder.BuildRampSideMeshes(b, c);
            a.MeshB = mesh;
            a.ProxyMesh = sideMesh;
        }
    }

    /// <summary>Rebuild derived data after geometry change.</summary>
    private static void RefreshDerived(OverlayGeometry a, Rhino.DocObjects.RhinoObject b)
    {
        // For a spot height only Origin is refreshed; the stored SpotHeightData is not reread from
        // the new object.
        if (a.Label == StringTable.GetString14())
        {
            Point c = b.Geometry as Point;
            a.Origin = c?.Location;
            return;
        }

        // UserData of the existing entry is kept, since this runs only when the new object carries
        // no recognised data; kinds without derived geometry just get the new outline.
        a.Outline = TerrainMeshBuilder.ToPolylineCurve(b.Geometry);

        if (a.Label == StringTable.GetString278()) ComputeWall(a);
        else if (a.Label == StringTable.GetString282()) ComputeStair(a);
        else if (a.Label == StringTable.GetString279()) Instance.ComputePath(a);
        else if (a.Label == StringTable.GetString280()) ComputeRamp(a);
        else if (a.Label == StringTable.GetString16()) ComputeRegion(a);
    }

    /// <summary>Додати або оновити об'єкт в атласі.</summary>
    private void AddOrUpdate(Rhino.DocObjects.RhinoObject a)
    {
        // An unclassified object is ignored here, so an existing entry whose object lost its data
        // stays in the map.
        string b = ClassifyObject(a);
        if (b == null) return;

        OverlayGeometry c = BuildFeature(a, b);
        // Overwrites any entry with the same id, so modify events replace rather than duplicate.
        features[c.Id] = c;
        // Each single add rebuilds every index and may rerun the path merge; LoadDocument fills
        // the map first and rebuilds only once.
        RebuildIndexes();
    }

    /// <summary>Видалити об'єкт з атласу.</summary>
    private void RemoveFeature(System.Guid a)
    {
        // Rebuilds only when an entry was actually removed, so deleting an unindexed object leaves
        // Revision unchanged.
        if (features.Remove(a))
            RebuildIndexes();
    }

    /// <summary>Перебудувати індекси типів. Також оновлює спільні дані тротуарів.</summary>
    private void RebuildIndexes()
    {
        // Fresh lists are filled first and published together below, so a reader never sees a
        // half-filled list.
        List<OverlayGeometry> list0 = new List<OverlayGeometry>();
        List<OverlayGeometry> list1 = new List<OverlayGeometry>();
        List<OverlayGeometry> list2 = new List<OverlayGeometry>();
        List<OverlayGeometry> list3 = new List<OverlayGeometry>();
        List<OverlayGeometry> list4 = new List<OverlayGeometry>();
        List<OverlayGeometry> list5 = new List<OverlayGeometry>();
        List<OverlayGeometry> list6 = new List<OverlayGeometry>();
        List<OverlayGeometry> list7 = new List<OverlayGeometry>();
        List<OverlayGeometry> list8 = new List<OverlayGeometry>();
        List<OverlayGeometry> list9 = new List<OverlayGeometry>();

        foreach (OverlayGeometry value in features.Values)
        {
            switch (value.Label)
            {
                case var expr when expr == StringTable.GetString14():
                    list0.Add(value);
                    break;
                case var expr when expr == StringTable.GetString277():
                    list1.Add(value);
                    break;
                case var expr when expr == StringTable.GetString275():
                    list2.Add(value);
                    break;
                case var expr when expr == StringTable.GetString276():
                    list3.Add(value);
                    break;
                case var expr when expr == StringTable.GetString281():
                    list4.Add(value);
                    break;
                case var expr when expr == StringTable.GetString278():
                    list5.Add(value);
                    break;
                case var expr when expr == StringTable.GetString282():
                    list6.Add(value);
                    break;
                case var expr when expr == StringTable.GetString279():
                    list7.Add(value);
                    break;
                case var expr when expr == StringTable.GetString280():
                    list8.Add(value);
                    break;
                case var expr when expr == StringTable.GetString16():
                    list9.Add(value);
                    break;
            }
        }

        spotHeights = list0;
        breakLines = list1;
        boundaries = list2;
        holes = list3;
        pads = list4;
        walls = list5;
        stairs = list6;
        paths = list7;
        ramps = list8;
        otherFeatures = list9;

        // Runs after the new lists are published, so path entries already visible through Paths
        // are updated by it.
        UpdatePaths(list7);

        int num = Revision;
        Revision = num + 1;
    }

    /// <summary>Оновити спільні дані тротуарів; злиття перераховується лише при зміні вхідних даних.</summary>
    private void UpdatePaths(List<OverlayGeometry> a)
    {
        // Collected once and shared by the hash and by every path recomputation below, so all of
        // them see the same sorted cut lines.
        List<PolylineCurve> brokenLineCurves = CollectCutLines();

        // Skip the merge pass when the hash of its inputs is unchanged.
        ulong currentHash = ComputePathsHash(a, brokenLineCurves);
        if (currentHash != lastPathsHash)
        {
            lastPathsHash = currentHash;
            foreach (OverlayGeometry j_ in a)
            {
                // Paths without PathData or without an outline are neither refreshed nor passed to
                // the merge.
                if (!(j_.UserData as PathData is PathData pd) || j_.Outline == null)
                    continue;
                // End caps are recomputed with the current cut lines; when both curves compare
                // equal to those stored in Mode the stored edges are kept, otherwise ComputePath
                // rebuilds them.
                GradingGeometry2.GradingResult regen = GradingGeometry2.FindEndCaps(j_.Outline, pd, brokenLineCurves);
                if (regen?.LeftCurve == j_.Mode?.LeftCurve && regen?.RightCurve == j_.Mode?.RightCurve)
                    continue;
                // stored data is stale → refresh it before merging
                ComputePath(j_, brokenLineCurves);
            }
            // Runs after every path has been refreshed, so the merge reads current Mode and edge
            // curves.
            MergePaths(a);
        }

        // Copy the merge result to each path, or reset it when there is none.
        foreach (OverlayGeometry j3 in a)
        {
            // This copy runs on every rebuild, including when the merge was skipped, so the last
            // merge results stay attached to unchanged paths.
            if (pathResults.TryGetValue(j3.Id, out PathResult j4))
            {
                j3.IsShaded = j4.HasResult;
                j3.HasMesh = j4.IsPrimary;
                j3.ParentId = j4.GroupId;
                j3.Curves = j4.LeftEdges;
                j3.Contours = j4.RightEdges;
                j3.IdentifiedCurves = j4.LeftSegmentOwners;
                j3.TaggedCurves = j4.RightSegmentOwners;
                j3.FallbackMesh = j4.Mesh;
                j3.ParameterSamples = j4.Spans;
            }
            else
            {
                // Paths not in any merged group, including every path when fewer than two exist,
                // are reset to empty merge state.
                j3.IsShaded = false;
                j3.HasMesh = false;
                j3.ParentId = System.Guid.Empty;
                j3.Curves = null;
                j3.Contours = null;
                j3.IdentifiedCurves = null;
                j3.TaggedCurves = null;
                j3.FallbackMesh = null;
                j3.ParameterSamples = null;
            }
        }
    }

    /// <summary>Group overlapping paths, merge each group and store the result per path.</summary>
    private void MergePaths(List<OverlayGeometry> a)
    {
        // Cleared before any early return, so paths that no longer group lose their old results.
        pathResults.Clear();
        if (a.Count < 2) return;

        List<TerrainPath> infos = new List<TerrainPath>(a.Count);
        // Kept index-aligned with infos so the index lists returned by clustering map back to the
        // overlay entries.
        List<OverlayGeometry> paths = new List<OverlayGeometry>(a.Count);  // parallel to infos
        foreach (OverlayGeometry j_ in a)
        {
            if (j_.Outline == null) continue;
            if (!(j_.UserData as PathData is PathData pd) || j_.Outline.PointCount < 2) continue;
            infos.Add(new TerrainPath { Id = j_.Id, Curve = j_.Outline, Data = pd, Profile = j_.Mode });
            paths.Add(j_);
        }
        // Checked again after filtering out paths without PathData or with fewer than two points.
        if (infos.Count < 2) return;

        List<List<int>> groups;
        GradingGeometry.GradedPath[] innerXforms;
        try
        {
            // Returns groups as index lists into infos and an array aligned with infos; on failure
            // the message is logged and pathResults stays empty, so UpdatePaths resets every path.
            groups = GradingGeometry.ClusterOverlapsWithSegments(infos, out innerXforms);
        }
        catch (Exception ex) { RhinoApp.WriteLine(StringTable.CachedString463() + ex.Message); return; }

        foreach (List<int> g in groups)
        {
            List<TerrainPath> sorted = new List<TerrainPath>(g.Count);
            List<OverlayGeometry> paths1 = new List<OverlayGeometry>(g.Count);
            GradingGeometry.GradedPath[] innerXforms1 = new GradingGeometry.GradedPath[g.Count];
            bool anyVisible = false;
            for (int i = 0; i < g.Count; i++)
            {
                int src = g[i];
                sorted.Add(infos[src]);
                paths1.Add(paths[src]);
                innerXforms1[i] = innerXforms[src];
                // One visible member is enough to build the group mesh and keep its spans.
                anyVisible |= infos[src].Data.Visible;
            }

            GradingGeometry.GradingResult result = null;
            // A failure in one group is logged and only that group is skipped; other groups still
            // get results.
            try { result = GradingGeometry.BuildGradingResult(sorted, innerXforms1); }
            catch (Exception ex) { RhinoApp.WriteLine(StringTable.CachedString464() + ex.Message); }
            if (result == null) continue;

            // Mesh only when a path of the group is visible
            Mesh baselane = null;
            if (anyVisible)
            {
                try { baselane = GradingGeometry.BuildMesh(sorted, result); }
                catch (Exception ex) { RhinoApp.WriteLine(StringTable.CachedString465() + ex.Message); }
            }

            // The first member in group order is the primary; for a group [3, 1] infos[3] is
            // primary and both members get its id as GroupId.
            Guid firstId = sorted[0].Id;
            for (int i = 0; i < sorted.Count; i++)
            {
                PathResult sst = new PathResult();
                sst.HasResult = true;
                sst.IsPrimary = i == 0;
                sst.GroupId = firstId;
                // Only the primary carries edges, owners, spans and mesh; the others hold just the
                // flags and GroupId, so the merged result is stored once per group.
                if (i == 0)
                {
                    sst.LeftEdges = ToPolylineCurves(result.BoundaryContours);
                    sst.RightEdges = ToPolylineCurves(result.HoleContours);
                    // Boundary contours are split using each path's inner and outer curves, while
                    // hole contours prefer Trace and Silhouette.
                    sst.LeftSegmentOwners = SplitByOwner(sst.LeftEdges, paths1, false);
                    sst.RightSegmentOwners = SplitByOwner(sst.RightEdges, paths1, true);
                    sst.Spans = anyVisible ? result.BoundaryLines : null;
                    sst.Mesh = baselane;
                }
                pathResults[sorted[i].Id] = sst;
            }
        }
    }

    /// <summary>Converts List&lt;List&lt;Point3d&gt;&gt; to List&lt;PolylineCurve&gt;, or null if empty.</summary>
    private static List<PolylineCurve> ToPolylineCurves(List<List<Point3d>> a)
    {
        // Null or empty input gives null, not an empty list.
        if (a == null || a.Count == 0) return null;
        List<PolylineCurve> b = new List<PolylineCurve>(a.Count);
        // Point lists with fewer than two points are dropped, since they cannot form a polyline.
        foreach (List<Point3d> j_ in a)
            if (j_ != null && j_.Count >= 2)
                b.Add(new PolylineCurve(j_));
        // Returns null when every list was dropped, so callers test for null only.
        return b.Count > 0 ? b : null;
    }

    /// <summary>
    /// Splits the merged strip polylines by owning path. Each edge is credited to the path whose
    /// curves lie nearest the edge midpoint; consecutive edges of one owner form one polyline.
    /// </summary>
    private static List<(Guid, PolylineCurve)> SplitByOwner(List<PolylineCurve> mergedCurves, List<OverlayGeometry> paths, bool innerStrips)
    {
        // Null curves, null paths or no paths give null.
        if (mergedCurves == null || paths == null || paths.Count == 0) return null;

        List<(Guid, List<PolylineCurve>)> owners = new List<(Guid, List<PolylineCurve>)>(paths.Count);
        foreach (OverlayGeometry j_ in paths)
        {
            // Per path the reference curves are Trace and Silhouette for hole strips, falling back
            // to InnerCurve and OuterCurve, then to Outline; a path with none of these cannot own
            // any edge.
            List<PolylineCurve> curves = new List<PolylineCurve>(2);
            if (innerStrips)
            {
                if (j_.Trace != null) curves.Add(j_.Trace);
                if (j_.Silhouette != null) curves.Add(j_.Silhouette);
            }
            if (curves.Count == 0)
            {
                if (j_.InnerCurve != null) curves.Add(j_.InnerCurve);
                if (j_.OuterCurve != null) curves.Add(j_.OuterCurve);
            }
            if (curves.Count == 0 && j_.Outline != null) curves.Add(j_.Outline);
            if (curves.Count > 0) owners.Add((j_.Id, curves));
        }
        if (owners.Count == 0) return null;

        List<(Guid, PolylineCurve)> result = new List<(Guid, PolylineCurve)>();
        foreach (PolylineCurve strip in mergedCurves)
        {
            // Segment count; a strip with fewer than two points has none and is skipped.
            int counts = strip.PointCount - 1;
            if (counts < 1) continue;

            // Vote: nearest owner per edge midpoint
            Guid[] votes = new Guid[counts];
            for (int i = 0; i < counts; i++)
            {
                Point3d p = strip.Point(i), q = strip.Point(i + 1);
                double mx = (p.X + q.X) / 2.0, my = (p.Y + q.Y) / 2.0;
                double best = double.MaxValue;
                // Defaults to the first owner, which wins every edge when no curve yields a finite
                // distance.
                Guid bestId = owners[0].Item1;
                foreach ((Guid pid, List<PolylineCurve> curves) in owners)
                {
                    foreach (PolylineCurve cu in curves)
                    {
                        // The current best is passed as a cap and returned when nothing is closer,
                        // so only a strictly closer curve replaces the owner and ties keep the
                        // earlier path.
                        double d = SquaredDistanceToCurve(mx, my, cu, best);
                        if (d < best) { best = d; bestId = pid; }
                    }
                }
                votes[i] = bestId;
            }

            // Closed strip + mixed votes: start at the first change of owner so no run wraps around
            bool closed = strip.Point(0).DistanceTo(strip.Point(counts)) < 1e-9;
            int start = 0;
            if (closed)
            {
                // Finds the first segment whose vote differs from its predecessor, wrapping
                // around; with all votes equal start stays 0.
                for (int i = 0; i < counts; i++)
                {
                    if (votes[i] != votes[(i + counts - 1) % counts]) { start = i; break; }
                }
            }

            // Sequential runs
            List<Point3d> run = new List<Point3d>();
            // Example: closed strip with votes [A, B, B, A] starts at 1, emits B over points 1 to
            // 3, then A over points 3, 4 and 1, where point 4 coincides with point 0, so the A run
            // stays continuous.
            Guid cur = votes[start];
            for (int step = 0; step < counts; step++)
            {
                int i = (start + step) % counts;
                if (votes[i] != cur)
                {
                    result.Add((cur, new PolylineCurve(run)));
                    run = new List<Point3d>();
                    cur = votes[i];
                }
                if (run.Count == 0) run.Add(strip.Point(i));
                run.Add(strip.Point(i + 1));
            }
            // Emits the run still open when the loop ends.
            if (run.Count >= 2) result.Add((cur, new PolylineCurve(run)));
        }

        // Null, not an empty list, when no strip produced a run.
        return result.Count > 0 ? result : null;
    }

    /// <summary>Squared XY distance from (x,y) to the curve, or h if that is smaller.</summary>
    private static double SquaredDistanceToCurve(double a, double b, PolylineCurve c, double h)
    {
        // Starting from h means the result never exceeds h; a curve with one point skips the loop
        // and returns h.
        double result = h;
        int count = c.PointCount;
        Point3d point3d = c.Point(0);
        for (int i = 1; i < count; i++)
        {
            Point3d point3d2 = c.Point(i);
            double num = point3d2.X - point3d.X;
            double num2 = point3d2.Y - point3d.Y;
            double num3 = a - point3d.X;
            double num4 = b - point3d.Y;
            double num5 = num * num + num2 * num2;
            // t is the projection of the point onto the segment, clamped to 0..1; a zero-length
            // segment uses t = 0, the distance to its start. Example: segment (0,0)-(2,0) and
            // point (1,1) give t = 0.5 and squared distance 1.
            double t = ((num5 > 0.0) ? ((num3 * num + num4 * num2) / num5) : 0.0);
            if (t < 0.0) t = 0.0;
            else if (t > 1.0) t = 1.0;
            double num6 = num3 - t * num;
            double num7 = num4 - t * num2;
            double num8 = num6 * num6 + num7 * num7;
            if (num8 < result) result = num8;
            point3d = point3d2;
        }
        return result;
    }

    /// <summary>
    /// Hash of the path inputs and of the cut lines whose bounds lie near a path end;
    /// the merge pass reruns only when it changes.
    /// </summary>
    private ulong ComputePathsHash(List<OverlayGeometry> a, List<PolylineCurve> b)
    {
        // Standard 64-bit FNV offset basis as the starting value.
        ulong hash = 14695981039346656037UL;
        // The count is mixed first, so adding or removing a path changes the hash even if the
        // remaining inputs match.
        hash = FnvHasher.MixInt(hash, a.Count);
        foreach (OverlayGeometry value in a)
        {
            hash = FnvHasher.MixInt(hash, value.Id.GetHashCode());
            // A path without PathData or outline contributes only its id.
            if (value.Outline != null && value.UserData is PathData pathData)
            {
                int i = 0;
                for (int count = value.Outline.PointCount; i < count; i++)
                {
                    Point3d point = value.Outline.Point(i);
                    hash = FnvHasher.MixQuantized(hash, point.X);
                    hash = FnvHasher.MixQuantized(hash, point.Y);
                    hash = FnvHasher.MixQuantized(hash, point.Z);
                }
                hash = FnvHasher.MixQuantized(hash, pathData.Width);
                hash = FnvHasher.MixQuantized(hash, pathData.Spacing);
                hash = FnvHasher.MixQuantized(hash, pathData.Height);
                hash = FnvHasher.MixInt(hash, pathData.Steps);
                hash = FnvHasher.MixQuantized(hash, pathData.Offset);
                hash = FnvHasher.MixQuantized(hash, pathData.Tolerance);
                hash = FnvHasher.MixBool(hash, pathData.UseSmoothing);
                hash = FnvHasher.MixInt(hash, pathData.Divisions);
                hash = FnvHasher.MixInt(hash, pathData.Count);
                hash = FnvHasher.MixBool(hash, pathData.Visible);
                hash = FnvHasher.MixBool(hash, pathData.Closed);
                hash = FnvHasher.MixQuantized(hash, pathData.Margin);
                hash = FnvHasher.MixQuantized(hash, pathData.Scale);
                hash = FnvHasher.MixBool(hash, pathData.Filled);
                // The sample count is mixed before the samples so arrays of different lengths hash
                // differently.
                hash = FnvHasher.MixInt(hash, pathData.Samples?.Length ?? 0);
                if (pathData.Samples != null)
                {
                    double[] array = pathData.Samples;
                    foreach (double value2 in array)
                    {
                        hash = FnvHasher.MixQuantized(hash, value2);
                    }
                }
                hash = FnvHasher.MixQuantized(hash, pathData.MinSlope);
                hash = FnvHasher.MixQuantized(hash, pathData.MaxSlope);
                hash = FnvHasher.MixQuantized(hash, pathData.BaseElevation);
                hash = FnvHasher.MixQuantized(hash, pathData.TopElevation);
            }
        }
        List<(double X, double Y)> list = new List<(double X, double Y)>(a.Count * 2);
        double num = 0.0;
        foreach (OverlayGeometry value3 in a)
        {
            if (value3.UserData is PathData pathData2 && value3.Outline != null && value3.Outline.PointCount >= 2)
            {
                Point3d point2 = value3.Outline.Point(0);
                Point3d point3 = value3.Outline.Point(value3.Outline.PointCount - 1);
                list.Add((point2.X, point2.Y));
                list.Add((point3.X, point3.Y));
                // Margin is the largest half path width in document units, e.g. width 3 at scale 1
                // gives 1.5, before the model tolerance is added.
                num = Math.Max(num, pathData2.Width * PluginSettings.MetersToDocScale() / 2.0);
            }
        }
        num += GradingGeometry.GetModelTolerance();
        foreach (PolylineCurve polyline in b)
        {
            // A cut line with no points keeps these extreme bounds and never counts as near a
            // path.
            double boundsMinX = double.MaxValue;
            double boundsMinY = double.MaxValue;
            double boundsMaxX = double.MinValue;
            double boundsMaxY = double.MinValue;
            for (int j = 0; j < polyline.PointCount; j++)
            {
                Point3d point4 = polyline.Point(j);
                if (point4.X < boundsMinX) boundsMinX = point4.X;
                if (point4.X > boundsMaxX) boundsMaxX = point4.X;
                if (point4.Y < boundsMinY) boundsMinY = point4.Y;
                if (point4.Y > boundsMaxY) boundsMaxY = point4.Y;
            }
            bool nearPath = false;
            foreach (var item in list)
            {
                double x = item.X;
                double y = item.Y;
                // A cut line is hashed only if some path end lies in its XY bounding box grown by
                // the margin; with x bounds 10..20 and margin 1.5 an end at x = 8.6 qualifies and
                // 8.4 does not, so edits far from all path ends leave the hash and the merge
                // alone.
                if (x >= boundsMinX - num && x <= boundsMaxX + num && y >= boundsMinY - num && y <= boundsMaxY + num)
                {
                    nearPath = true;
                    break;
                }
            }
            if (nearPath)
            {
                // Point count is mixed before the points so lines of different lengths cannot
                // share a point sequence hash.
                hash = FnvHasher.MixInt(hash, polyline.PointCount);
                for (int k = 0; k < polyline.PointCount; k++)
                {
                    Point3d point5 = polyline.Point(k);
                    hash = FnvHasher.MixPoint(hash, (point5.X, point5.Y, point5.Z));
                }
            }
        }
        return hash;
    }

    private bool IsForeignDocument(RhinoDoc a)
    {
        // True only when a document was loaded, the argument is not null and its serial differs;
        // before LoadDocument, events from any document are accepted.
        return DocSerialNumber != 0 && a != null && a.RuntimeSerialNumber != DocSerialNumber;
    }

    public void OnObjectAdded(object a, Rhino.DocObjects.RhinoObjectEventArgs b)
    {
        LandArchGradePlugin.RunGuarded(StringTable.CachedString466(), () =>
        {
            if (!IsForeignDocument(b.TheObject.Document))
            {
                AddOrUpdate(b.TheObject);
            }
        });
    }

    public void OnObjectDeleted(object a, Rhino.DocObjects.RhinoObjectEventArgs b)
    {
        LandArchGradePlugin.RunGuarded(StringTable.CachedString467(), () =>
        {
            if (!IsForeignDocument(b.TheObject.Document))
            {
                // The object is deselected in the display conduit before its entry is removed.
                TerrainDisplayConduit.Instance.DeselectObject(b.TheObject.Id);
                RemoveFeature(b.TheObject.Id);
            }
        });
    }

    public void OnObjectReplaced(object a, Rhino.DocObjects.RhinoReplaceObjectEventArgs b)
    {
        LandArchGradePlugin.RunGuarded(StringTable.CachedString468(), () =>
        {
            HandleReplace(b);
        });
    }

    private void HandleReplace(Rhino.DocObjects.RhinoReplaceObjectEventArgs a)
    {
        if (Suspended) return;
        if (IsForeignDocument(a.NewRhinoObject.Document)) return;

        // An empty new id is treated as deletion
        if (a.NewRhinoObject.Id == System.Guid.Empty)
        {
            // Removed under the old id and deselected; a rebuild follows only if an entry existed.
            TerrainDisplayConduit.Instance.DeselectObject(a.OldRhinoObject.Id);
            if (features.Remove(a.OldRhinoObject.Id))
                RebuildIndexes();
            return;
        }

        // Take the entry stored under the old id, if any.
        features.TryGetValue(a.OldRhinoObject.Id, out OverlayGeometry existing);
        // The entry is taken out under the old id first, so an id change does not leave a second
        // entry behind.
        if (existing != null)
            features.Remove(a.OldRhinoObject.Id);

        string type = ClassifyObject(a.NewRhinoObject);
        if (type != null)
        {
            // New or edited atlas object
            OverlayGeometry rebuilt = BuildFeature(a.NewRhinoObject, type);
            // A classified new object gets a fresh entry built from its own data, replacing any
            // previous one.
            features[rebuilt.Id] = rebuilt;
        }
        else if (existing != null)
        {
            // Geometry change on a typed atlas object — refresh its derived data.
            RefreshDerived(existing, a.NewRhinoObject);
            // The existing entry keeps its old user data and label but is reinserted under the new
            // id.
            existing.Id = a.NewRhinoObject.Id;
            features[existing.Id] = existing;
        }

        // An unclassified new object with no previous entry changes nothing, so no rebuild and no
        // Revision step.
        if (existing != null || type != null)
            RebuildIndexes();
    }

    public void OnObjectModified(object a, Rhino.DocObjects.RhinoObjectEventArgs b)
    {
        LandArchGradePlugin.RunGuarded(StringTable.CachedString469(), () =>
        {
            if (!IsForeignDocument(b.TheObject.Document))
            {
                // Modifications go through the same path as additions, rebuilding the entry from
                // the object.
                AddOrUpdate(b.TheObject);
            }
        });
    }

    /// <summary>Повна перебудова атласу з документа. Викликати при відкритті файлу.</summary>
    public void LoadDocument(RhinoDoc a)
    {
        // The map is cleared before the serial is set, so a null document leaves an empty index
        // that accepts events from any document.
        features.Clear();
        DocSerialNumber = a?.RuntimeSerialNumber ?? 0;

        if (a == null)
        {
            RebuildIndexes();
            return;
        }

        // Entries are built while the map is only partly filled, so a path may be computed before
        // its cut lines are present; UpdatePaths in the rebuild below recomputes paths whose end
        // caps then differ.
        foreach (Rhino.DocObjects.RhinoObject item in GetTerrainObjects(a))
        {
            string type = ClassifyObject(item);
            if (type == null) continue;

            OverlayGeometry atlasItem = BuildFeature(item, type);
            features[atlasItem.Id] = atlasItem;
        }

        // A single rebuild after all objects are added.
        RebuildIndexes();
    }

    public void RefreshObject(System.Guid a, RhinoDoc b)
    {
        // A null document is ignored and the entry left as it is.
        if (b == null) return;

        Rhino.DocObjects.RhinoObject obj = b.Objects.FindId(a);
        if (obj == null)
        {
            // An object no longer in the document, or no longer classified, is removed from the
            // index.
            RemoveFeature(a);
            return;
        }

        string type = ClassifyObject(obj);
        if (type == null)
        {
            RemoveFeature(a);
            return;
        }

        OverlayGeometry atlasItem = BuildFeature(obj, type);
        features[atlasItem.Id] = atlasItem;
        RebuildIndexes();
    }

    /// <summary>Очистити атлас.</summary>
    public void Clear()
    {
        // Revision still increments even when the map was already empty.
        features.Clear();
        RebuildIndexes();
    }

    /// <summary>
    /// Created at type initialization; the static BuildFeature and RefreshDerived reach ComputePath
    /// through it.
    /// </summary>
    public static readonly TerrainFeatureManager Instance = new TerrainFeatureManager();

    /// <summary>
    /// Merge output for one path; HasResult, IsPrimary and GroupId are set for every group member,
    /// the curves, spans and mesh only for the primary.
    /// </summary>
    private sealed class PathResult
    {
        public bool HasResult;
        public bool IsPrimary;
        public Guid GroupId;
        public List<PolylineCurve> LeftEdges;
        public List<PolylineCurve> RightEdges;
        public List<(Guid, PolylineCurve)> LeftSegmentOwners;
        public List<(Guid, PolylineCurve)> RightSegmentOwners;
        public Mesh Mesh;
        public List<List<(double, double)>> Spans;
    }
}
