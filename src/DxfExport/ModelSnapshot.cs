/*
 * Builds a ModelSnapshot from the document, plugin settings, the feature manager and the display
 * conduits. Units, scales, tolerance, name and contour interval are always set. Every other field
 * is filled only when its display flag is set, and stays null otherwise. Geometry is duplicated
 * rather than shared, so later edits to live features or conduit curves don't alter the snapshot.
 * CopySection and the DuplicateItems overloads do the per-item copying and keep nulls in place.
 */
using System.Collections.Generic;
using App.Contours;
using App.Resources;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using Rhino;
using Rhino.Geometry;

namespace DxfExport;

/// <summary>
/// Copy of the model data an export needs, taken so the export can run off the document.
/// </summary>
public sealed class ModelSnapshot
{
    public double ContourInterval;
    public IReadOnlyList<OverlayGeometry> BaseSections;
    public IReadOnlyList<OverlayGeometry> ExistingSections;
    public IReadOnlyList<OverlayGeometry> ProposedSections;
    public IReadOnlyList<OverlayGeometry> CutSections;
    public IReadOnlyList<OverlayGeometry> FillSections;
    public IReadOnlyList<OverlayGeometry> DrainSections;
    public IReadOnlyList<OverlayGeometry> PavementSections;
    public IReadOnlyList<OverlayGeometry> KerbSections;
    public Curve[][] ContourCurves;
    public Curve[][] BreakCurves;
    public Mesh TerrainMesh;
    public Mesh ExistingMesh;
    public DocumentBoundaryHelper.BoundaryData2 Boundary;
    public List<List<List<(double, double)>>> RegionPolygons;
    public GeoReference Georeferencing;
    /// <summary>
    /// These defaults apply when a snapshot is built by hand. BuildSnapshot uses the same values
    /// for a null document.
    /// </summary>
    public UnitSystem ModelUnits = UnitSystem.Meters;
    public double MetersToDocScale = 1d;
    public double DocToMetersScale = 1d;
    public double ModelTolerance = 0.001;
    public string ModelName = StringTable.GetString128();
}

public static class ModelSnapshotFactory
{
    public static ModelSnapshot BuildSnapshot(RhinoDoc doc, DisplayFlags flags)
    {
        var features = TerrainFeatureManager.Instance;
        var snapshot = new ModelSnapshot();
        // Every document access uses ?., so a null document is accepted; sections, curves, the
        // terrain mesh and footprints come from singletons instead.
        snapshot.ModelUnits = doc?.ModelUnitSystem ?? UnitSystem.Meters;
        snapshot.MetersToDocScale = PluginSettings.MetersToDocScale();
        snapshot.DocToMetersScale = PluginSettings.DocToMetersScale();
        snapshot.ModelTolerance = doc?.ModelAbsoluteTolerance ?? 0.001;
        snapshot.ModelName = string.IsNullOrEmpty(doc?.Name) ? StringTable.GetString128() : doc.Name;
        snapshot.ContourInterval = PluginSettings.Instance.Contour.Interval;

        // Each section field copies the feature list beside it. The first four never carry meshes.
        // The last four copy meshes only when their own mesh flag is also set.
        if (flags.HasFlag(DisplayFlags.Sections))
        {
            snapshot.BaseSections = CopySections(features.SpotHeights, false);
            snapshot.ExistingSections = CopySections(features.BreakLines, false);
            snapshot.ProposedSections = CopySections(features.Holes, false);
            snapshot.CutSections = CopySections(features.Pads, false);
            snapshot.FillSections = CopySections(features.Walls, flags.HasFlag(DisplayFlags.WallMeshes));
            snapshot.DrainSections = CopySections(features.Stairs, flags.HasFlag(DisplayFlags.StairMeshes));
            snapshot.PavementSections = CopySections(features.Paths, flags.HasFlag(DisplayFlags.PathMeshes));
            snapshot.KerbSections = CopySections(features.Ramps, flags.HasFlag(DisplayFlags.RampMeshes));
        }
        if (flags.HasFlag(DisplayFlags.ContourCurves))
            snapshot.ContourCurves = DuplicateItems(ContourConduit.Instance.GetMinorCurves());
        if (flags.HasFlag(DisplayFlags.BreakCurves))
            snapshot.BreakCurves = DuplicateItems(ContourConduit.Instance.GetMajorCurves());
        if (flags.HasFlag(DisplayFlags.TerrainMesh))
            snapshot.TerrainMesh = GradingConduit.Instance.CloneBaseMesh();
        // Loaded only when material regions exist, and without EnsureBoundary. BoundaryPoints
        // therefore stays empty here when no user boundary was drawn.
        if (flags.HasFlag(DisplayFlags.Boundary) && doc != null && DocumentBoundaryHelper.HasMaterialRegions(doc))
            snapshot.Boundary = DocumentBoundaryHelper.LoadBoundaryData(doc);
        if (flags.HasFlag(DisplayFlags.ExistingMesh) && doc != null)
            snapshot.ExistingMesh = ExistingTerrainReference.LoadFromDocument(doc)?.TerrainMesh;
        if (flags.HasFlag(DisplayFlags.RegionPolygons))
            snapshot.RegionPolygons = FootprintMeshCutter.CollectFootprints(features);
        if (flags.HasFlag(DisplayFlags.Georeferencing) && doc != null)
            snapshot.Georeferencing = GeoReference.LoadFromDocument(doc);
        return snapshot;
    }

    /// <summary>
    /// A null source gives an empty list, so a set Sections flag never leaves a section field null.
    /// </summary>
    private static IReadOnlyList<OverlayGeometry> CopySections(IReadOnlyList<OverlayGeometry> sections, bool includeMeshes)
    {
        var copies = new List<OverlayGeometry>(sections != null ? sections.Count : 0);
        if (sections != null)
        {
            foreach (OverlayGeometry section in sections)
                copies.Add(CopySection(section, includeMeshes));
        }
        return copies;
    }

    /// <summary>
    /// Plain values are assigned directly and curves are duplicated. Point and segment lists are
    /// copied into new lists, so adding to or removing from either list leaves the other unchanged.
    /// Each mesh is duplicated only when includeMeshes is true, and is null otherwise. source must
    /// not be null.
    /// </summary>
    internal static OverlayGeometry CopySection(OverlayGeometry source, bool includeMeshes)
    {
        var copy = new OverlayGeometry();
        copy.Id = source.Id;
        copy.Label = source.Label;
        copy.Origin = source.Origin;
        copy.Outline = (PolylineCurve)source.Outline?.Duplicate();
        copy.UserData = LandArchGrade.LandArchGradePlugin.CloneData(source.UserData);
        copy.Points = source.Points != null ? new List<Point3d>(source.Points) : null;
        copy.ControlPoints = source.ControlPoints != null ? new List<Point3d>(source.ControlPoints) : null;
        copy.Vertices = source.Vertices != null ? new List<Point3d>(source.Vertices) : null;
        copy.BoundaryCurve = (PolylineCurve)source.BoundaryCurve?.Duplicate();
        copy.InnerCurve = (PolylineCurve)source.InnerCurve?.Duplicate();
        copy.OuterCurve = (PolylineCurve)source.OuterCurve?.Duplicate();
        copy.EdgeSegments = source.EdgeSegments != null ? new List<(Point3d, Point3d)>(source.EdgeSegments) : null;
        copy.Trace = (PolylineCurve)source.Trace?.Duplicate();
        copy.Silhouette = (PolylineCurve)source.Silhouette?.Duplicate();
        copy.Samples = source.Samples != null ? new List<Point3d>(source.Samples) : null;
        copy.SurfaceMesh = includeMeshes ? source.SurfaceMesh?.DuplicateMesh() : null;
        copy.FilledMesh = includeMeshes ? source.FilledMesh?.DuplicateMesh() : null;
        copy.ShadedMesh = includeMeshes ? source.ShadedMesh?.DuplicateMesh() : null;
        copy.WireMesh = includeMeshes ? source.WireMesh?.DuplicateMesh() : null;
        copy.MeshB = includeMeshes ? source.MeshB?.DuplicateMesh() : null;
        copy.ProxyMesh = includeMeshes ? source.ProxyMesh?.DuplicateMesh() : null;
        copy.IsShaded = source.IsShaded;
        copy.HasMesh = source.HasMesh;
        copy.Curves = DuplicateItems(source.Curves);
        copy.Contours = DuplicateItems(source.Contours);
        copy.FallbackMesh = includeMeshes ? source.FallbackMesh?.DuplicateMesh() : null;
        copy.ParameterSamples = DuplicateItems(source.ParameterSamples);
        return copy;
    }

    /// <summary>
    /// A null list stays null, and null entries stay null at the same index, so indices still match
    /// the source.
    /// </summary>
    private static List<PolylineCurve> DuplicateItems(List<PolylineCurve> curves)
    {
        if (curves == null) return null;
        var copies = new List<PolylineCurve>(curves.Count);
        foreach (PolylineCurve curve in curves)
            copies.Add(curve != null ? (PolylineCurve)curve.Duplicate() : null);
        return copies;
    }

    /// <summary>
    /// Inner lists are copied one level deep; they must not be null.
    /// </summary>
    private static List<List<(double, double)>> DuplicateItems(List<List<(double, double)>> src)
    {
        if (src == null) return null;
        var copies = new List<List<(double, double)>>(src.Count);
        foreach (List<(double, double)> item in src)
            copies.Add(new List<(double, double)>(item));
        return copies;
    }

    /// <summary>
    /// Null groups and null curves are kept in place: [[a, null], null] copies to [[a′, null],
    /// null].
    /// </summary>
    private static Curve[][] DuplicateItems(Curve[][] groups)
    {
        if (groups == null) return null;
        var copies = new Curve[groups.Length][];
        for (int i = 0; i < groups.Length; i++)
        {
            Curve[] group = groups[i];
            if (group != null)
            {
                var groupCopy = new Curve[group.Length];
                for (int j = 0; j < group.Length; j++)
                    groupCopy[j] = group[j]?.DuplicateCurve();
                copies[i] = groupCopy;
            }
        }
        return copies;
    }
}

public sealed class SelectionOptions
{
    public int Rows;
    public int Columns;
    public bool IsEnabled;
    /// <summary>
    /// Starts as an empty list so callers can add names without a null check.
    /// </summary>
    public List<string> Names = new List<string>();
}
