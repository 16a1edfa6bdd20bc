/*
 * Drives the plug-in end to end in a test document. Spot heights and a boundary are added, idle
 * handlers build the graded mesh, and background work fills the contours and sections. Edits and
 * the terrain flag then change what the conduits return. Each test starts from
 * TestHost.NewDocument, and TestHost.Idle stands in for the host's wait, so the order add, Idle,
 * read matters. Shared settings and flags are restored in finally blocks because later tests see
 * the same singletons.
 */
using App.Commands;
using App.Contours;
using DxfExport;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace LandArchGrade.Tests;

public class TerrainPipelineTests
{
    /// <summary>
    /// Compares x and y to 1e-6 but z only to 1e-4.
    /// </summary>
    static bool HasVertexAt(Mesh mesh, double x, double y, double z) =>
        mesh.Vertices.Any(v => Math.Abs(v.X - x) < 1e-6 && Math.Abs(v.Y - y) < 1e-6 && Math.Abs(v.Z - z) < 1e-4);

    [Fact]
    public void FeaturesReachTheIndexAndTheGradedMeshFollowsTheirEdits()
    {
        RhinoDoc doc = TestHost.NewDocument();
        // The rest of this test runs with no licence.
        Assert.False(LicenseManager.GetInstance().IsLicensed());

        var corners = new[] { new Point3d(0, 0, 0), new Point3d(20, 0, 1), new Point3d(20, 20, 2), new Point3d(0, 20, 1) };
        foreach (var corner in corners)
            SpotHeightBuilder.AddSpotHeight(doc, corner);
        // Four corners plus a raised middle point make the five spot heights counted below. The
        // middle point's id is kept so it can be moved later.
        Guid middle = SpotHeightBuilder.AddSpotHeight(doc, new Point3d(10, 10, 5));
        var site = new[] { new Point3d(2, 2, 0), new Point3d(18, 2, 0), new Point3d(18, 18, 0), new Point3d(2, 18, 0), new Point3d(2, 2, 0) };
        // The polyline repeats its first point, which closes the 2–18 site square.
        BoundaryCurveFactory.AddBoundaryCurve(doc, site);

        Assert.Equal(5, TerrainFeatureManager.Instance.SpotHeights.Count);
        Assert.Single(TerrainFeatureManager.Instance.Boundaries);

        TestHost.Idle();
        Mesh mesh = GradingConduit.Instance.GetBaseMesh();
        Assert.NotNull(mesh);
        Assert.True(HasVertexAt(mesh, 10, 10, 5));
        Assert.NotNull(GradingConduit.Instance.GetGradePoints());
        // Every vertex lies in x 2–18, so the mesh is limited to the boundary and not to the
        // corner spot heights at 0 and 20.
        Assert.All(mesh.Vertices, v => Assert.InRange(v.X, 2 - 1e-6, 18 + 1e-6));

        // Contours and flow lines are built in the background from the same mesh.
        for (int i = 0; i < 400 && (ContourConduit.Instance.GetMinorCurves() == null || TerrainHost.Current.Sections == null); i++)
            Thread.Sleep(50);
        // The polling loop above waits at most 400 × 50 ms = 20 s for both results to appear.
        Assert.NotNull(ContourConduit.Instance.GetMinorCurves());
        Assert.NotNull(TerrainHost.Current.Sections);

        // Moving the middle spot height updates the mesh once the host is idle.
        doc.Objects.Transform(new ObjRef(doc, middle), Transform.Translation(0, 0, -3), true);
        TestHost.Idle();
        mesh = GradingConduit.Instance.GetBaseMesh();
        // Translating by −3 moves the middle point from z 5 to z 2, and the old vertex at z 5 must
        // be gone.
        Assert.True(HasVertexAt(mesh, 10, 10, 2));
        Assert.False(HasVertexAt(mesh, 10, 10, 5));

        // Contours lie on multiples of the interval, every fifth one major, whatever the terrain's lowest point.
        var slope = new Mesh();
        // The heights run from 3.4 to 11.6. With interval 2 that gives levels 4, 6, 8 and 10.
        // Level 10 is a multiple of 2 × 5, so it goes to the major set.
        slope.Vertices.Add(0, 0, 3.4);
        slope.Vertices.Add(10, 0, 11.6);
        slope.Vertices.Add(0, 10, 7);
        slope.Faces.AddFace(0, 1, 2);
        double interval = PluginSettings.Instance.Contour.Interval;
        // The interval is a process-wide setting, so the finally block restores it even if
        // RunContours throws.
        PluginSettings.Instance.Contour.Interval = 2;
        try
        {
            ContourRunner.RunContours(slope, doc);
        }
        finally
        {
            PluginSettings.Instance.Contour.Interval = interval;
        }
        // Each curve group is reduced to the z of its first curve's start point, rounded to 3
        // places, giving one level per group.
        double[] Levels(Curve[][] groups) => groups.Select(g => Math.Round(g[0].PointAtStart.Z, 3)).OrderBy(z => z).ToArray();
        Assert.Equal(new[] { 4.0, 6, 8 }, Levels(ContourConduit.Instance.GetMinorCurves()));
        Assert.Equal(new[] { 10.0 }, Levels(ContourConduit.Instance.GetMajorCurves()));
    }

    [Fact]
    public void TurningTheTerrainOffClearsTheMeshAndSkipsDrawing()
    {
        RhinoDoc doc = TestHost.NewDocument();
        foreach (var p in new[] { new Point3d(0, 0, 0), new Point3d(5, 0, 0), new Point3d(0, 5, 1) })
            SpotHeightBuilder.AddSpotHeight(doc, p);
        // Recalculate builds the mesh directly here, without an Idle call.
        LandArchGradePlugin.Recalculate(doc, false);
        Assert.NotNull(GradingConduit.Instance.GetBaseMesh());

        try
        {
            // Turning the flag off clears the mesh at once and IsTurningOff reports it. The
            // finally block switches the terrain back on for the tests that follow.
            LandArchGradePlugin.SetTerrainFlag(false);
            Assert.Null(GradingConduit.Instance.GetBaseMesh());
            Assert.True(LandArchGradePlugin.IsTurningOff());
        }
        finally
        {
            LandArchGradePlugin.SetTerrainFlag(true);
        }
        // Switching back on restores the mesh without another Recalculate call.
        Assert.NotNull(GradingConduit.Instance.GetBaseMesh());
    }

    /// <summary>A stair whose treads fall 2 %, in a millimetre document: its mesh stays within the rise, and walked down it has
    /// as many risers as walked up.</summary>
    [Fact]
    public void StairTreadFallStaysWithinTheRiseEitherWay()
    {
        RhinoDoc doc = TestHost.NewDocument();
        doc.ModelUnitSystem = UnitSystem.Millimeters;
        var stair = new StairData { Landing = 2 };
        var up = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(4000, 0, 1000) });
        var down = new PolylineCurve(new[] { new Point3d(4000, 0, 1000), new Point3d(0, 0, 0) });
        // The run is 4000 and the rise is 1000 in millimetres. With the 2 % tread fall included,
        // the mesh top must still stay within the rise.
        Assert.InRange(StairBuilder.BuildStairMesh(up, stair).GetBoundingBox(true).Max.Z, 0, 1000 + 1e-6);
        // Walking the same line in reverse must give the same number of risers.
        Assert.Equal(StairBuilder.ComputeRiserPoints(up, stair).Count, StairBuilder.ComputeRiserPoints(down, stair).Count);
    }
}
