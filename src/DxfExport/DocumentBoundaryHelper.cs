/*
 * Gathers the material regions and site outline the DXF export needs, reducing every point to (X,
 * Y) and dropping Z. LoadBoundaryData reads region polygons from the objects in the stored region
 * order, and copies the outline of a user boundary when one exists. EnsureBoundary then fills the
 * boundary only when there is no user outline. It uses the largest closed outline of the mesh's
 * naked edges, or else the mesh's bounding-box rectangle. CreateBoundaryData runs the two steps in
 * that order.
 */
using System;
using System.Collections.Generic;
using App.Contours;
using LandArchGrade.Settings;
using Rhino;
using Rhino.Geometry;

namespace DxfExport;

/// <summary>
/// Collects the material regions and the site boundary of a document for export.
/// </summary>
public static class DocumentBoundaryHelper
{
    /// <summary>
    /// Any other-feature makes this true even with no region objects. Otherwise it is true only
    /// when an object in the saved region order still exists and carries RegionData.
    /// </summary>
    public static bool HasMaterialRegions(RhinoDoc doc)
    {
        if (doc == null) return false;
        var features = TerrainFeatureManager.Instance;
        if (features?.OtherFeatures != null && features.OtherFeatures.Count > 0) return true;
        foreach (Guid id in MaterialRegionOrder.Load(doc))
        {
            var obj = doc.Objects.Find(id);
            if (obj?.Geometry != null && obj.Geometry.UserData.Find(typeof(RegionData)) is RegionData) return true;
        }
        return false;
    }

    public static BoundaryData2 CreateBoundaryData(RhinoDoc doc, Mesh mesh, Curve[] outlineCurves = null)
    {
        var data = LoadBoundaryData(doc);
        EnsureBoundary(data, mesh, outlineCurves);
        return data;
    }

    public static BoundaryData2 LoadBoundaryData(RhinoDoc doc)
    {
        // The lists and material table are set before the null check, so a null document still
        // yields empty, non-null lists.
        var data = new BoundaryData2();
        data.Regions = new List<RegionClipper.ExclusionRegion>();
        data.BoundaryPoints = new List<(double, double)>();
        data.MaterialTable = LandArchGrade.Settings.MaterialTable.Load(doc);
        if (doc == null) return data;

        foreach (Guid id in MaterialRegionOrder.Load(doc))
        {
            var obj = doc.Objects.Find(id);
            // Deleted objects, objects without RegionData and objects that cannot become a
            // polyline are skipped silently.
            if (obj?.Geometry == null) continue;
            if (!(obj.Geometry.UserData.Find(typeof(RegionData)) is RegionData region)) continue;
            PolylineCurve polyline = TerrainMeshBuilder.ToPolylineCurve(obj.Geometry);
            if (polyline == null) continue;
            var points = new List<(double, double)>(polyline.PointCount);
            for (int i = 0; i < polyline.PointCount; i++)
            {
                Point3d pt = polyline.Point(i);
                points.Add((pt.X, pt.Y));
            }
            data.Regions.Add(new RegionClipper.ExclusionRegion(region.RegionId, points));
        }

        var features = TerrainFeatureManager.Instance;
        // Only the first user boundary is read.
        var boundary = features.Boundaries != null && features.Boundaries.Count > 0 ? features.Boundaries[0] : null;
        if (boundary?.Outline != null)
        {
            // This flag is what stops EnsureBoundary from adding a mesh-derived outline.
            data.HasUserBoundary = true;
            for (int i = 0; i < boundary.Outline.PointCount; i++)
            {
                Point3d pt = boundary.Outline.Point(i);
                data.BoundaryPoints.Add((pt.X, pt.Y));
            }
        }
        return data;
    }

    /// <summary>
    /// Fills the boundary from the largest closed mesh outline, or from the mesh's bounding box,
    /// unless the user drew one.
    /// </summary>
    public static void EnsureBoundary(BoundaryData2 data, Mesh mesh, Curve[] outlineCurves = null)
    {
        if (data == null || data.HasUserBoundary || mesh == null) return;
        // Precomputed outline curves save extracting the naked edges again; a null array extracts
        // them here.
        if (!TryAddLargestClosedOutline(outlineCurves ?? MeshBoundaryExtractor.ExtractOutlineCurves(mesh), data.BoundaryPoints))
        {
            // The fallback rectangle runs counter-clockwise from the lower-left corner. For
            // example, a box from (0,0) to (10,5) gives (0,0), (10,0), (10,5), (0,5).
            BoundingBox box = mesh.GetBoundingBox(false);
            data.BoundaryPoints.Add((box.Min.X, box.Min.Y));
            data.BoundaryPoints.Add((box.Max.X, box.Min.Y));
            data.BoundaryPoints.Add((box.Max.X, box.Max.Y));
            data.BoundaryPoints.Add((box.Min.X, box.Max.Y));
        }
    }

    private static bool TryAddLargestClosedOutline(Curve[] curves, List<(double, double)> outBoundary)
    {
        if (curves == null || curves.Length == 0) return false;
        Polyline largest = null;
        double largestArea = 0;
        foreach (Curve curve in curves)
        {
            // Four points is the least a closed triangle has, with its first point repeated at the
            // end. The absolute area ignores winding. The strict comparison keeps the first of
            // equal outlines and never picks one of zero area.
            if (curve != null && curve.IsClosed && curve.TryGetPolyline(out Polyline polyline) && polyline.Count >= 4)
            {
                double area = Math.Abs(SignedArea(polyline));
                if (area > largestArea)
                {
                    largestArea = area;
                    largest = polyline;
                }
            }
        }
        if (largest == null) return false;

        int count = largest.Count;
        // Drops the repeated closing point (within 1e-6 units) so the boundary is stored open; a
        // closed square's five points become four.
        if (count > 1 && largest[0].DistanceToSquared(largest[count - 1]) < 1e-12)
            count--;
        for (int i = 0; i < count; i++)
            outBoundary.Add((largest[i].X, largest[i].Y));
        return outBoundary.Count >= 3;
    }

    /// <summary>
    /// Shoelace area from sums of (xj + xi)(yi − yj), which is positive for counter-clockwise
    /// order. For the closed unit square (0,0),(1,0),(1,1),(0,1),(0,0), only the step from (1,0) to
    /// (1,1) adds 2, giving 0.5 × 2 = 1.
    /// </summary>
    private static double SignedArea(Polyline polyline)
    {
        double sum = 0;
        int count = polyline.Count;
        for (int i = 0, j = count - 1; i < count; j = i++)
            sum += (polyline[j].X + polyline[i].X) * (polyline[i].Y - polyline[j].Y);
        return 0.5 * sum;
    }

    public class BoundaryData2
    {
        public List<RegionClipper.ExclusionRegion> Regions;
        public List<(double, double)> BoundaryPoints;
        public LandArchGrade.Settings.MaterialTable MaterialTable;
        internal bool HasUserBoundary;
    }
}

/// <summary>Joins a mesh's naked edges into outline curves.</summary>
public static class MeshBoundaryExtractor
{
    /// <summary>
    /// An edge with exactly one adjacent face is naked. Joining the naked edges gives a curve for
    /// the outer border and one for each hole, which is why the caller keeps only the largest.
    /// </summary>
    public static Curve[] ExtractOutlineCurves(Mesh mesh)
    {
        if (mesh == null) return Array.Empty<Curve>();
        var edges = mesh.TopologyEdges;
        if (edges == null || edges.Count == 0) return Array.Empty<Curve>();
        var nakedEdges = new List<Curve>();
        for (int i = 0; i < edges.Count; i++)
        {
            if (edges.GetConnectedFaces(i).Length == 1)
                nakedEdges.Add(new LineCurve(edges.EdgeLine(i)));
        }
        return Curve.JoinCurves(nakedEdges) ?? Array.Empty<Curve>();
    }
}
