/*
 * Tests run the plug-in's command work against the console host, each on a fresh document from
 * TestHost.NewDocument, and check the document's objects, the feature index in
 * TerrainFeatureManager and the text printed. Commands run by name go through Run, which queues
 * answers for their prompts and captures what they print. The licensed commands are only checked
 * to refuse. The other tests call the factories and helpers those commands call after the licence
 * check, with the same inputs, and reach a few private static methods through reflection by name.
 */
using System.Reflection;
using App.Contours;
using App.Resources;
using DxfExport;
using LandArchGrade.Commands;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;

namespace LandArchGrade.Tests;

/// <summary>
/// The commands' jobs. The licence is never granted, so each licensed job runs through the code its
/// command calls after the check, with the inputs the command passes.
/// </summary>
public class CommandJobTests
{
    /// <summary>
    /// A closed square of side 10 whose fifth point repeats the first, so polylines built from it
    /// are closed.
    /// </summary>
    static readonly Point3d[] Square = { new(0, 0, 0), new(10, 0, 0), new(10, 10, 0), new(0, 10, 0), new(0, 0, 0) };

    /// <summary>
    /// Creates one instance of every concrete Command subclass in the plug-in assembly and
    /// registers it, so Command.RunByName can find the commands by name; each subclass needs a
    /// public parameterless constructor for Activator.CreateInstance.
    /// </summary>
    static void RegisterCommands()
    {
        foreach (Type type in typeof(LandArchGradePlugin).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract))
            Command.Register((Command)Activator.CreateInstance(type));
    }

    /// <summary>
    /// The answers are queued before the run so the command's prompts can read them in order.
    /// Console.Out is restored in the finally block, so a command that throws does not leave later
    /// output captured. The return value is everything the command printed.
    /// </summary>
    static string Run(string command, RhinoDoc doc, out Result? result, params string[] answers)
    {
        TestHost.Answer(answers);
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            result = Command.RunByName(command, doc);
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    /// <summary>
    /// Reads the user data of type T from the object's geometry; the cast throws if data of another
    /// type is found.
    /// </summary>
    static T Data<T>(RhinoDoc doc, Guid id) where T : UserData => (T)doc.Objects.FindId(id).Geometry.UserData.Find(typeof(T));

    /// <summary>
    /// Assumes the feature's geometry is a PolylineCurve; the cast throws for any other curve type.
    /// </summary>
    static PolylineCurve Outline(RhinoDoc doc, Guid id) => (PolylineCurve)doc.Objects.FindId(id).Geometry;

    [Fact]
    public void LicensedCommandsRefuseAndLeaveTheDocumentAsItWas()
    {
        RhinoDoc doc = TestHost.NewDocument();
        RegisterCommands();
        // One spot height and one plain curve, so a command that added, deleted or reclassified
        // anything would change the snapshot.
        SpotHeightBuilder.AddSpotHeight(doc, new Point3d(1, 1, 1));
        doc.Objects.AddCurve(new PolylineCurve(Square), null);
        // Each entry joins an object's id with its classification, so the comparison below catches
        // both new or missing objects and a changed kind.
        string[] before = doc.Objects.Select(o => o.Id + TerrainFeatureManager.ClassifyObject(o)).ToArray();

        string[] licensed =
        {
            "LagAddSpotHeight", "LagAddBreakLine", "LagAddBoundary", "LagAddHole", "LagAddPad", "LagAddPath", "LagAddWall",
            "LagAddStair", "LagAddRamp", "LagPromoteToTerrain", "LagPromoteCurves", "LagInsertGradeNode", "LagMeasureGrade", "LagProbeHeight",
        };
        foreach (string name in licensed)
        {
            // Every command gets the same three points and an empty line, enough input to finish
            // picking if it ever got past the licence check; the output must be exactly the
            // not-licensed message.
            string printed = Run(name, doc, out Result? result, "0,0", "5,0", "5,5", "");
            Assert.Equal(Result.Cancel, result);
            Assert.Equal(StringTable.NotLicensedMessage(), printed.Trim());
        }
        Assert.Equal(before, doc.Objects.Select(o => o.Id + TerrainFeatureManager.ClassifyObject(o)).ToArray());
        Assert.False(LicenseManager.GetInstance().IsLicensed());
    }

    // What each Add command (and the promotion, for regions) passes to its factory once the points are picked.
    static Guid AddAsTheCommandDoes(RhinoDoc doc, string kind)
    {
        var line = new List<Point3d> { new(0, 0, 0), new(4, 0, 1), new(8, 2, 1) };
        // Open features take the rising three-point line, stair and ramp only its first two
        // points; any other kind, Region among them, goes to the region factory with the untagged
        // material.
        return kind switch
        {
            "SpotHeight" => SpotHeightBuilder.AddSpotHeight(doc, new Point3d(2, 3, 4), "", ""),
            "BreakLine" => BreakLineCurveFactory.AddBreakLineCurve(doc, line, "", ""),
            "Boundary" => BoundaryCurveFactory.AddBoundaryCurve(doc, Square, "", "", true),
            "Hole" => HoleCurveFactory.AddHoleCurve(doc, Square, "", ""),
            "Pad" => PadCurveFactory.CreatePadCurve(doc, Square, "", ""),
            "Path" => PathCurveBuilder.AddPathCurve(doc, line, new PathData { Filled = true }),
            "Wall" => WallCurves.AddWallCurve(doc, line, new WallData()),
            "Stair" => StairDocumentWriter.AddStairCurve(doc, new List<Point3d> { line[0], line[1] }, new StairData()),
            "Ramp" => RampCurveWriter.AddRampCurve(doc, new List<Point3d> { line[0], line[1] }, new RampData { Layer = PluginSettings.Instance.Ramp.DefaultPreset }),
            _ => RegionCurveFactory.AddRegionCurve(doc, new PolylineCurve(Square), MaterialTable.UntaggedId, "", ""),
        };
    }

    [Theory]
    [InlineData("SpotHeight", "L-SITE-MESH")]
    [InlineData("BreakLine", "L-SITE-BRKL")]
    [InlineData("Boundary", "L-SITE-MESH")]
    [InlineData("Hole", "L-SITE-HOLE")]
    [InlineData("Pad", "L-SITE-PAD")]
    [InlineData("Path", "L-SITE-WALK-MESH")]
    [InlineData("Wall", "L-SITE-WALL-MESH")]
    [InlineData("Stair", "L-SITE-STRS-MESH")]
    [InlineData("Ramp", "L-SITE-RAMP-MESH")]
    [InlineData("Region", "L-SITE-GRAD")]
    public void EachFeatureIsTaggedOnItsLayerAndIndexed(string kind, string layer)
    {
        RhinoDoc doc = TestHost.NewDocument();
        Guid id = AddAsTheCommandDoes(doc, kind);

        RhinoObject obj = doc.Objects.FindId(id);
        Assert.Equal(kind, TerrainFeatureManager.ClassifyObject(obj));
        // FindByFullPath returns -1 when the layer is missing, so a missing layer can never match
        // the object's real layer index.
        Assert.Equal(doc.Layers.FindByFullPath("LAG::Site::" + layer, -1), obj.Attributes.LayerIndex);
        Assert.True(TerrainFeatureManager.Instance.ContainsFeature(id));
        // The factories were given empty names, yet the object must end up with a non-empty name.
        Assert.False(string.IsNullOrEmpty(obj.Attributes.Name));
    }

    [Fact]
    public void TheRampsDefaultPresetAndRuleAreItsOwn()
    {
        // The ramp's default preset name must be, all at once, a preset's Label2, a rule's name
        // and the default Layer of a new RampData.
        string name = PluginSettings.Instance.Ramp.DefaultPreset;
        Assert.Equal(name, PresetLibrary.FindPreset(name).Label2);
        Assert.Equal(name, RuleRegistry.Find(name).Name);
        Assert.Equal(name, new RampData().Layer);
    }

    [Fact]
    public void ASecondBoundaryIsRefusedUntilTheFirstIsDeleted()
    {
        RhinoDoc doc = TestHost.NewDocument();
        bool HasBoundary() => TerrainFeatureManager.GetTerrainObjects(doc).Any(o => o.Geometry?.UserData.Find(typeof(BoundaryData)) != null);
        Assert.False(HasBoundary());
        Assert.Empty(TerrainFeatureManager.Instance.Boundaries);

        Guid id = BoundaryCurveFactory.AddBoundaryCurve(doc, Square, "", "", false);
        Assert.True(HasBoundary());                                         // AddBoundaryCommand's rule
        Assert.Single(TerrainFeatureManager.Instance.Boundaries);           // PromoteToTerrainCommand's rule

        // Deleting the object must also clear the boundary from the feature index, or the
        // promotion would still refuse a new one.
        doc.Objects.Delete(id, true);
        Assert.False(HasBoundary());
        Assert.Empty(TerrainFeatureManager.Instance.Boundaries);
    }

    /// <summary>
    /// Wraps the points in a polyline and runs the promotion's simplifier on it with the given
    /// tolerance.
    /// </summary>
    static List<Point3d> Extract(RhinoDoc doc, IEnumerable<Point3d> points, double tolerance) =>
        PromoteToTerrainCommand.ExtractPointsWithTolerance(new PolylineCurve(points), doc, tolerance);

    [Fact]
    public void SimplificationDropsOnlyVerticesWithinTheTolerance()
    {
        RhinoDoc doc = TestHost.NewDocument();    // ModelAbsoluteTolerance 0.001
        // Two straight runs meeting 0.5 off the chord at x = 15.
        var straight = Enumerable.Range(0, 31).Select(i => new Point3d(i, 0.5 - Math.Abs(i - 15) / 30.0, 0)).ToList();

        // Each point lies exactly on one of the two straight runs, y = 0.5 - |x - 15| / 30, so
        // only the ends and the bend at x = 15 can survive.
        Assert.Equal(new[] { 0.0, 15, 30 }, Extract(doc, straight, 1).Select(p => p.X));        // 0.001: the bend stays
        Assert.Equal(new[] { 0.0, 30 }, Extract(doc, straight, 1000).Select(p => p.X));         // 1.0: it goes
        // The first 20 points still cross the bend at x = 15 and would simplify to two or three
        // points without the cutoff.
        Assert.Equal(20, Extract(doc, straight.Take(20), 1000).Count);                          // up to 20 vertices: kept as drawn

        // A closed outline keeps at least four vertices: a there-and-back loop would drop to three, so it is kept whole.
        var loop = Enumerable.Range(0, 12).Select(i => new Point3d(i, 0, 0)).Concat(Enumerable.Range(0, 12).Select(i => new Point3d(11 - i, 0.0001, 0))).ToList();
        loop.Add(loop[0]);
        // 12 points out, 12 back 0.0001 apart and the closing point make 25, all returned though
        // the loop's width is far below 1.0.
        Assert.Equal(loop.Count, Extract(doc, loop, 1000).Count);
    }

    [Fact]
    public void PromotionTagsTheSimplifiedCurveMarksItAndRemovesTheOriginal()
    {
        RhinoDoc doc = TestHost.NewDocument();
        // A closed square drawn with 24 segments: simplification keeps its corners and the closing vertex.
        var drawn = new List<Point3d>();
        // Zip pairs each corner with the next; the steps 0 to 5/6 put the corner at the start of
        // each side, and the far corner comes from the next side.
        foreach (var (a, b) in Square.Zip(Square.Skip(1)))
            for (int i = 0; i < 6; i++)
                drawn.Add(a + (b - a) * (i / 6.0));
        drawn.Add(drawn[0]);
        Guid original = doc.Objects.AddCurve(new PolylineCurve(drawn), null);

        // PromoteToTerrainCommand for the kind Hole, at the default tolerance.
        Curve curve = new ObjRef(doc, original).Curve();
        // The simplified vertices are passed to both the hole factory and, later, the region
        // factory.
        List<Point3d> verts = PromoteToTerrainCommand.ExtractPointsWithTolerance(curve, doc, PluginSettings.Instance.Promote.SimplificationTolerance);
        Guid hole = HoleCurveFactory.AddHoleCurve(doc, verts, "", "");
        // MarkPromoted is private, so it is found by its name as a string; renaming it breaks this
        // line at run time.
        typeof(PromoteToTerrainCommand).GetMethod("MarkPromoted", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { doc, hole, "Hole" });
        doc.Objects.Delete(original, true);

        // The 25 drawn points reduce to the five of Square, the closing point included.
        Assert.Equal(Square, Outline(doc, hole).ToPolyline());
        Assert.True(Data<HoleData>(doc, hole).IsVisible);
        Assert.Null(doc.Objects.FindId(original));
        Assert.Single(TerrainFeatureManager.Instance.Holes);

        // PromoteCurvesCommand: the closed curve becomes a material region on top of the stacking order.
        Guid first = RegionCurveFactory.AddRegionCurve(doc, new PolylineCurve(verts), MaterialTable.UntaggedId, "", "");
        Guid region = RegionCurveFactory.AddRegionCurve(doc, new PolylineCurve(verts), MaterialTable.UntaggedId, "", "");
        // Load lists region ids in the order they were added, the later one last, which is the top
        // of the stacking order.
        Assert.Equal(new[] { first, region }, MaterialRegionOrder.Load(doc));
        Assert.Equal(MaterialTable.UntaggedId, Data<RegionData>(doc, region).RegionId);
    }

    [Fact]
    public void InsertingANodeKeepsTheDataAndShiftsItsNodeIndices()
    {
        RhinoDoc doc = TestHost.NewDocument();
        var points = new List<Point3d> { new(0, 0, 0), new(10, 0, 1), new(20, 0, 2), new(30, 0, 3) };
        Guid id = BreakLineCurveFactory.AddBreakLineCurve(doc, points, "ridge", "north");
        Data<BreakLineData>(doc, id).Indices = new[] { 1, 2 };

        // InsertNodeCommand, picking the middle of the second segment.
        Curve live = Outline(doc, id);
        // On a polyline the parameter is 0 at the first vertex and grows by 1 per segment; (15, 0,
        // 1.5) is half-way along the segment from x = 10 to 20, so t = 1.5 and floor gives 1.
        Assert.True(live.ClosestPoint(new Point3d(15, 0, 1.5), out double t));
        int insertIndex = (int)Math.Floor(t);
        var newPoints = new List<Point3d>(points);
        // The picked point goes in after vertex 1, at index 2.
        newPoints.Insert(insertIndex + 1, live.PointAt(t));
        var newCurve = new PolylineCurve(newPoints);
        // The plug-in data is copied to the new curve first, so its name, group and indices carry
        // over into the replacement.
        LandArchGradePlugin.CopyPluginData(live, newCurve);
        var data = (BreakLineData)newCurve.UserData.Find(typeof(BreakLineData));
        // Indices from 2 upward move up by one: { 1, 2 } becomes { 1, 3 }.
        data.Indices = Sequences.ShiftIndicesFrom(data.Indices, insertIndex + 1);
        Assert.True(doc.Objects.Replace(new ObjRef(doc, id), newCurve));

        Assert.Equal(5, Outline(doc, id).PointCount);
        Assert.Equal(new Point3d(15, 0, 1.5), Outline(doc, id).Point(2));
        Assert.Equal(new[] { 1, 3 }, Data<BreakLineData>(doc, id).Indices);
        Assert.Equal(("ridge", "north"), (Data<BreakLineData>(doc, id).Name, Data<BreakLineData>(doc, id).Group));
        // The index's stored outline must follow the replacement, so the replace has to refresh
        // the feature under the same id.
        Assert.Equal(5, TerrainFeatureManager.Instance.GetFeature(id).Outline.PointCount);

        // Indices below the start stay, the rest grow by one: { 0, 1, 3 } from 1 gives { 0, 2, 4
        // }.
        Assert.Equal(new[] { 0, 2, 4 }, Sequences.ShiftIndicesFrom(new[] { 0, 1, 3 }, 1));
        Assert.Empty(Sequences.ShiftIndicesFrom(null, 1));

        // A wall passes the command's object filter, and its profile takes the value half-way along the second segment.
        Guid wall = WallCurves.AddWallCurve(doc, new List<Point3d> { new(0, 0, 0), new(10, 0, 0), new(20, 0, 0) }, new WallData());
        string kind = TerrainFeatureManager.ClassifyObject(doc.Objects.FindId(wall));
        Assert.DoesNotContain(kind, new[] { LAG.AG.GRADE_WALL, LAG.AG.GRADE_WALL_SECTION, LAG.AG.SECTION_BASE_LINE });
        object profile = typeof(InsertNodeCommand).GetMethod("InsertInterpolatedAngle", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { new[] { 1.0, 2.0, 3.0 }, 1, 0.5, 3 });
        // At segment 1 with fraction 0.5, the value half-way between 2.0 and 3.0, namely 2.5, is
        // inserted after 2.0.
        Assert.Equal(new[] { 1.0, 2.0, 2.5, 3.0 }, profile);
    }

    [Fact]
    public void GradeAndHeightAreReadOffTheTerrainMesh()
    {
        RhinoDoc doc = TestHost.NewDocument();
        // A plane rising 1 in 4 towards +x.
        foreach (var p in new[] { new Point3d(0, 0, 0), new Point3d(20, 0, 5), new Point3d(20, 20, 5), new Point3d(0, 20, 0) })
            SpotHeightBuilder.AddSpotHeight(doc, p);
        TestHost.Idle();
        var viewport = doc.Views.ActiveView.ActiveViewport;

        // MeasureGradeCommand / ProbeHeightCommand snap each pick onto the graded surface.
        Point3d start = ElevationSnapper.SnapToViewport(new Point3d(4, 10, 0), viewport);
        Point3d end = ElevationSnapper.SnapToViewport(new Point3d(8, 10, 0), viewport);
        // The plane is z = x / 4, so x = 4 gives 1.0 and x = 8 gives 2.0, checked to six decimal
        // places.
        Assert.Equal(1.0, start.Z, 6);
        Assert.Equal(2.0, end.Z, 6);

        // The texts the commands print for these picks.
        string unit = PluginSettings.GetUnitAbbreviation(doc.ModelUnitSystem);
        // Plan distance 4 and rise 1 give 1 / 4 = 25% and the ratio 1V:4H.
        Assert.Equal("Grade: Up 25.0%, ratio 1V:4H, plan distance 4.00m, rise 1.00m.",
            SR.GradeExportSummary.Loc(SR.GradeSignUp.Loc(), 25.0, SR.GradeRatio1Vto.Loc("4"), 4.0, unit, 1.0, unit));
        // The probe's text joins a cached prefix, the height in a cached number format, and the
        // unit.
        Assert.Equal("Elevation: 2.00m", $"{StringTable.CachedString428()}{end.Z.ToString(StringTable.CachedString429())}{unit}");
        // With no plan distance the grade has no finite value, so the vertical text shows only the
        // rise.
        Assert.Equal("Grade: vertical (plan distance 0m, rise -1.50m).", string.Format(SR.GradeExportVerticalInfinite.Loc(), unit, -1.5));
        Assert.Equal("Plan 4.00m", SR.GradeStatusPlanDistance.Loc("4.00m"));
    }

    [Fact]
    public void UnlockTerrainClearsTheLockFlagsAndUnlocks()
    {
        RhinoDoc doc = TestHost.NewDocument();
        RegisterCommands();
        Guid spot = SpotHeightBuilder.AddSpotHeight(doc, new Point3d(1, 2, 3));
        Guid wall = WallCurves.AddWallCurve(doc, new List<Point3d> { new(0, 0, 0), new(5, 0, 0) }, new WallData());
        Data<SpotHeightData>(doc, spot).IsHidden = true;
        Data<WallData>(doc, wall).HasStartCap = true;
        // The objects are refreshed after the flags are set; the test then expects unlocking to
        // bring their mode back to Normal and clear those flags.
        LandArchGradePlugin.RefreshObject(doc, spot, true);
        LandArchGradePlugin.RefreshObject(doc, wall, true);

        string printed = Run("LagUnlockTerrain", doc, out Result? result);

        Assert.Equal(Result.Success, result);
        Assert.Contains("Unlocked 2 terrain object(s).", printed);
        Assert.All(new[] { spot, wall }, id => Assert.Equal(ObjectMode.Normal, doc.Objects.FindId(id).Attributes.Mode));
        Assert.False(Data<SpotHeightData>(doc, spot).IsHidden);
        Assert.False(Data<WallData>(doc, wall).HasStartCap);
        // A second run finds nothing left to unlock and prints the matching message.
        Assert.Contains(StringTable.NothingToUnlockMessage(), Run("LagUnlockTerrain", doc, out _));
    }

    [Fact]
    public void OpenWebPanelOpensThenClosesThePanel()
    {
        RhinoDoc doc = TestHost.NewDocument();
        RegisterCommands();
        // The panel id is the LagPanel type's GUID, as the Panels stub keys panels by it.
        Guid panel = typeof(LagPanel).GUID;
        // The Panels registry is static, so this holds only if no earlier test left the panel
        // open.
        Assert.False(Panels.IsPanelVisible(panel));
        Run("LagPanel", doc, out Result? opened);
        Assert.True(Panels.IsPanelVisible(panel));
        // Running the command again while the panel is open closes it.
        Run("LagPanel", doc, out Result? closed);
        Assert.False(Panels.IsPanelVisible(panel));
        Assert.Equal((Result.Success, Result.Success), (opened, closed));
    }

    // Gives every settable property of a plain type a value other than its default.
    static void Fill(object data)
    {
        int n = 0;
        foreach (PropertyInfo p in data.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.CanRead))
        {
            // n counts each writable property, so values differ between properties: "v1", 0.25, 2
            // and so on; bools are flipped from their current value.
            n++;
            object value = p.PropertyType switch
            {
                Type t when t == typeof(string) => "v" + n,
                Type t when t == typeof(double) => 0.25 * n,
                Type t when t == typeof(int) => n,
                Type t when t == typeof(bool) => !(bool)p.GetValue(data),
                Type t when t == typeof(Guid) => Guid.NewGuid(),
                Type t when t == typeof(int[]) => new[] { 1, n },
                Type t when t == typeof(double[]) => new[] { 0.5, n },
                _ => null,
            };
            // Properties of any other type keep their default.
            if (value != null)
                p.SetValue(data, value);
        }
    }

    /// <summary>
    /// Collections other than strings are joined item by item, so arrays compare by content;
    /// indexers are skipped.
    /// </summary>
    static string Describe(object data) => string.Join("; ", data.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanWrite && p.CanRead && p.GetIndexParameters().Length == 0)
        .Select(p => p.Name + "=" + (p.GetValue(data) is System.Collections.IEnumerable e && p.PropertyType != typeof(string)
            ? string.Join(",", e.Cast<object>()) : p.GetValue(data))));

    [Fact]
    public void UserDataSurvivesDuplicationAndTheArchive()
    {
        // One of each plug-in data kind, built with empty names; Fill then sets every supported
        // property.
        var kinds = new UserData[]
        {
            new SpotHeightData("", ""), new BreakLineData("", ""), new BoundaryData("", ""), new HoleData("", ""), new RegionData(),
            new PadData("", ""), new WallData(), new StairData(), new PathData(), new RampData(),
        };
        foreach (UserData data in kinds)
        {
            Fill(data);
            var curve = new PolylineCurve(Square);
            curve.UserData.Add(data);

            // Duplicating the curve must bring along a copy of the data with every property equal.
            UserData duplicate = curve.Duplicate().UserData.Find(data.GetType());
            Assert.Equal(Describe(data), Describe(duplicate));

            var mesh = new Mesh();
            mesh.UserData.Add(LandArchGradePlugin.CloneData(data));
            var file = new File3dm();
            file.Objects.AddMesh(mesh);
            // The cloned data, on a mesh, is written to 3dm bytes and read back; the file holds
            // the one object.
            UserData read = File3dm.FromByteArray(file.ToByteArray(new File3dmWriteOptions())).Objects.Single().Geometry.UserData.Find(data.GetType());
            Assert.Equal(Describe(data), Describe(read));
        }
    }
}
