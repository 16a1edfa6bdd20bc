/*
 * Exercises LagPanel's feature, selection, region and material messages inside the Rhino test
 * host. Some messages go through LagPanel.HandleCommand with a query collection, where the
 * licensed ones only print the refusal. Others reach their private static handler, found by name
 * and argument types through reflection, to run the code that sits past the licence check. Each
 * test starts from TestHost.NewDocument and builds features with the plug-in's factories. It then
 * reads heights, user data, attributes, selection and grips back from the document, and captures
 * Console output to see what the panel printed.
 */
using System.Collections.Specialized;
using System.Reflection;
using App.Contours;
using LandArchGrade.Commands;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;

namespace LandArchGrade.Tests;

/// <summary>The panel's feature, selection and material messages. The licensed ones are refused
/// here; the code behind the licence check is the handler HandleCommand would call, run by name.</summary>
public class PanelFeatureTests
{
    const string NotLicensed = "LandArchGrade is not licensed. Activate a licence in the panel.";

    /// <summary>
    /// Picks the single non-public static LagPanel method whose name matches and whose parameter
    /// types equal the runtime types of the arguments. A Guid argument therefore selects a Guid
    /// overload, a string argument a string one, and a boxed double a double parameter. Arguments
    /// must be non-null, since each one's GetType is read.
    /// </summary>
    static object Handler(string name, params object[] args) =>
        typeof(LagPanel).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
            .Single(m => m.Name == name && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(args.Select(a => a.GetType())))
            .Invoke(null, args);

    /// <summary>
    /// Builds the query the way the page would send it, passes it to HandleCommand, then lets the
    /// host idle twice so that work deferred to idle time can run before the test checks the
    /// document.
    /// </summary>
    static void Send(string message, params (string Key, string Value)[] query)
    {
        var collection = new NameValueCollection();
        foreach (var (key, value) in query) collection[key] = value;
        LagPanel.HandleCommand(message, collection);
        TestHost.Idle();
        TestHost.Idle();
    }

    /// <summary>
    /// Captures everything written to Console.Out while the action runs and restores the earlier
    /// writer even if the action throws.
    /// </summary>
    static string Printed(Action action)
    {
        var saved = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try { action(); }
        finally { Console.SetOut(saved); }
        return writer.ToString();
    }

    /// <summary>
    /// Three points along x from 0 to 10 at constant height z; for example, Line(1) gives vertex
    /// heights {1, 1, 1}.
    /// </summary>
    static Point3d[] Line(double z) => new[] { new Point3d(0, 0, z), new Point3d(5, 0, z), new Point3d(10, 0, z) };
    /// <summary>
    /// A closed 4 by 4 square at z 0, with the first point repeated at the end to close it.
    /// </summary>
    static PolylineCurve Square() => new(new[] { new Point3d(0, 0, 0), new Point3d(4, 0, 0), new Point3d(4, 4, 0), new Point3d(0, 4, 0), new Point3d(0, 0, 0) });
    /// <summary>
    /// Reads the Z of every vertex. The cast means it only works for objects whose geometry is a
    /// PolylineCurve.
    /// </summary>
    static double[] Heights(RhinoDoc doc, Guid id) => ((PolylineCurve)doc.Objects.FindId(id).Geometry).ToPolyline().Select(p => p.Z).ToArray();
    /// <summary>
    /// Returns the user data of type T attached to the object's geometry, or null when none of that
    /// type is attached.
    /// </summary>
    static T Data<T>(RhinoDoc doc, Guid id) where T : class => doc.Objects.FindId(id).Geometry.UserData.Find(typeof(T)) as T;
    /// <summary>
    /// Sorted so that comparisons do not depend on the order in which objects were selected.
    /// </summary>
    static Guid[] Selected(RhinoDoc doc) => doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).OrderBy(g => g).ToArray();

    [Fact]
    public void RunScriptMessagesRunTheCommandOfThatNameBehindTheLicence()
    {
        TestHost.NewDocument();
        // Registers every concrete Command subclass in the plug-in assembly so that each name in
        // the list below resolves to a command.
        foreach (var type in typeof(LagPanel).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract))
            Command.Register((Command)Activator.CreateInstance(type));
        string[] names = { "LagAddSpotHeight", "LagAddBreakLine", "LagAddBoundary", "LagAddHole", "LagAddPad", "LagAddWall", "LagAddStair",
            "LagAddRamp", "LagAddPath", "LagMeasureGrade", "LagProbeHeight", "LagPromoteCurves", "LagInsertGradeNode", "LagPromoteToTerrain" };

        // Clearing the kind first shows that the refused promote message handed no kind to the
        // command.
        PromoteToTerrainCommand.SetSelectedKind(null);
        string refused = Printed(() => Send("LagPromoteToTerrain", ("kind", "Wall")));
        Assert.Contains(NotLicensed, refused);
        Assert.Null(PromoteToTerrainCommand.GetSelectedKind());

        // Behind the check: the promote message hands its kind to the command, then each message runs its command.
        PromoteToTerrainCommand.SetSelectedKind("Wall");
        foreach (string name in names)
        {
            // Each command is found and run, then refuses with its own text pointing to the panel,
            // which differs from the panel's NotLicensed text.
            string printed = Printed(() => { Handler("RunScriptCommand", name); TestHost.Idle(); });
            Assert.DoesNotContain("Unknown command", printed);
            Assert.Contains("LandArchGrade is not licensed. Open the LandArchGrade panel", printed);
        }
        Assert.Equal("Wall", PromoteToTerrainCommand.GetSelectedKind());
    }

    [Fact]
    public void SelectionMessagesSelectZoomHighlightAndShowGrips()
    {
        RhinoDoc doc = TestHost.NewDocument();
        Guid line = BreakLineCurveFactory.AddBreakLineCurve(doc, Line(1), "b");
        Guid wall = WallCurves.AddWallCurve(doc, Line(0), 2.0);
        Guid spot = SpotHeightBuilder.AddSpotHeight(doc, new Point3d(30, 40, 3));
        TestHost.Idle();

        string page = null, refused = null;
        // The panel is closed in the finally block so that opening it here does not carry over
        // into other tests.
        Panels.OpenPanel(Guid.Empty, typeof(LagPanel), true);
        try
        {
            page = Printed(() => Send("selectObjects", ("ids", $"{line},{wall}")));
            Assert.Equal(new[] { line, wall }.OrderBy(g => g), Selected(doc));
            // selectObject replaces the selection instead of adding to it, so only spot remains
            // selected.
            Send("selectObject", ("id", spot.ToString()));
            Assert.Equal(new[] { spot }, Selected(doc));
            page += Printed(() => Send("syncSelection"));
            // Both delete messages are licensed and refused, so the feature count below stays at
            // the three features added above.
            refused = Printed(() => { Send("deleteItems", ("ids", $"{line},{wall}")); Send("deleteObject", ("id", spot.ToString())); });
        }
        finally
        {
            Panels.ClosePanel(typeof(LagPanel).GUID);
        }
        // The page receives the data of each selected feature.
        Assert.All(new[] { line, wall, spot }, id => Assert.Contains(id.ToString(), page));
        Assert.Contains(NotLicensed, refused);
        Assert.Equal(3, TerrainFeatureManager.Instance.AllFeatures.Count());

        Send("zoomObject", ("id", wall.ToString()));
        // The wall runs from x 0 to x 10, so zooming to it puts the camera target at x 5, compared
        // to six decimal places.
        Assert.Equal(5, doc.Views.ActiveView.ActiveViewport.CameraTarget.X, 6);
        Send("highlightId", ("id", wall.ToString()));
        Assert.Equal(wall, LagPanel.lastSelectionId);
        Send("highlightNone");
        Assert.Null(LagPanel.lastSelectionId);

        // A segment selects its two end grips; no id turns the grips off.
        Send("selectGripPoints", ("id", line.ToString()), ("sub", "0"));
        var grips = doc.Objects.FindId(line).GetGrips();
        Assert.Equal(new[] { 1, 1, 0 }, grips.Select(g => g.IsSelected(false)));
        Assert.Equal(line, LandArchGradePlugin.GripsObjectId);
        // With no id the grips go off, and both the plug-in's grips object id and the panel's
        // selected id are cleared.
        Send("selectGripPoints");
        Assert.False(doc.Objects.FindId(line).GripsOn);
        Assert.Null(LandArchGradePlugin.GripsObjectId);
        Assert.Null(LagPanel.selectedObjectId);
    }

    [Fact]
    public void DeleteMessagesRemoveTheObjectsAndTheirGripSelection()
    {
        RhinoDoc doc = TestHost.NewDocument();
        Guid a = BreakLineCurveFactory.AddBreakLineCurve(doc, Line(0));
        Guid b = BreakLineCurveFactory.AddBreakLineCurve(doc, Line(1));
        Guid c = BreakLineCurveFactory.AddBreakLineCurve(doc, Line(2));
        // Gives a a grip selection first, so deleting a can show that the panel's selected id is
        // cleared.
        LagPanel.SetSelectedGrips(a, 1, -1);

        Handler("DeleteObject", a.ToString());
        Assert.Null(LagPanel.selectedObjectId);
        // DeleteObjects takes a comma-separated list of ids. After idling, no break line is left
        // in the feature manager.
        Handler("DeleteObjects", $"{b},{c}");
        TestHost.Idle();
        Assert.Empty(TerrainFeatureManager.Instance.BreakLines);
    }

    [Fact]
    public void FeatureEditsRebuildTheFeatureFromThePanelData()
    {
        RhinoDoc doc = TestHost.NewDocument();
        Guid wall = WallCurves.AddWallCurve(doc, Line(0), 2.0);
        Guid spot = SpotHeightBuilder.AddSpotHeight(doc, new Point3d(1, 1, 3));
        Guid b1 = BreakLineCurveFactory.AddBreakLineCurve(doc, Line(1));
        Guid b2 = BreakLineCurveFactory.AddBreakLineCurve(doc, Line(2));
        Data<WallData>(doc, wall).HasEndCap = Data<BreakLineData>(doc, b1).IsVisible = true;   // promoted, as MarkPromoted marks them

        // updateObject: edits are gathered until idle, the last one per object wins.
        Handler("QueueMaterialValue", wall.ToString(), "{\"thickness\":0.3}");
        // The second edit to the same wall replaces the first, so thickness ends at 0.4 rather
        // than 0.3. The label becomes the object name with a "Wall: " prefix.
        Handler("QueueMaterialValue", wall.ToString(), "{\"label\":\"North\",\"thickness\":0.4,\"height\":1.5}");
        TestHost.Idle();
        Assert.Equal((0.4, 1.5), (Data<WallData>(doc, wall).WallThickness, Data<WallData>(doc, wall).WallHeight));
        Assert.Equal("Wall: North", doc.Objects.FindId(wall).Attributes.Name);
        // HasEndCap was set before the edit and survives it, so fields the JSON does not mention
        // are kept.
        Assert.True(Data<WallData>(doc, wall).HasEndCap);

        // A spot height is replaced by a new point.
        var moved = (Guid)Handler("ApplyObjectJson", spot, "{\"label\":\"A\",\"z\":7}");
        Assert.Null(doc.Objects.FindId(spot));
        Assert.Equal(new Point3d(1, 1, 7), ((Point)doc.Objects.FindId(moved).Geometry).Location);

        // updateAttrs: the patch merges into each object's current data; locking locks the object.
        Handler("UpdateAttributes", $"{b1},{b2}", "{\"group\":\"kerb\",\"locked\":true}");
        TestHost.Idle();
        foreach (var id in new[] { b1, b2 })
        {
            Assert.Equal("kerb", Data<BreakLineData>(doc, id).Group);
            Assert.Equal(ObjectMode.Locked, doc.Objects.FindId(id).Attributes.Mode);
        }
        // An attribute patch leaves geometry alone: b2 keeps its heights of 2, and each line's
        // IsVisible stays as it was before the patch.
        Assert.Equal(new double[] { 2, 2, 2 }, Heights(doc, b2));
        Assert.Equal((true, false), (Data<BreakLineData>(doc, b1).IsVisible, Data<BreakLineData>(doc, b2).IsVisible));

        // A locked feature is unlocked to take an edit; between height-control vertices heights are interpolated.
        Handler("ApplyObjectJson", b1, "{\"locked\":false,\"points\":[[0,0,0],[5,0,9],[10,0,4],[15,0,9],[20,0,0]],\"heightControlIndices\":[2]}");
        // The ends keep 0 and control index 2 keeps 4. Vertices 1 and 3 lie halfway between, so
        // they become 2 instead of the 9 that was sent.
        Assert.Equal(new double[] { 0, 2, 4, 2, 0 }, Heights(doc, b1));
        Assert.Equal(ObjectMode.Normal, doc.Objects.FindId(b1).Attributes.Mode);
    }

    [Fact]
    public void ShiftHeightMovesFeaturesOrOnlyTheirSelectedNodes()
    {
        RhinoDoc doc = TestHost.NewDocument();
        Guid line = BreakLineCurveFactory.AddBreakLineCurve(doc, Line(1));
        Guid spot = SpotHeightBuilder.AddSpotHeight(doc, new Point3d(1, 1, 3));
        // A fresh material id, used only to check that the region keeps its material tag through
        // the offset.
        Guid material = Guid.NewGuid();
        Guid region = RegionCurveFactory.AddRegionCurve(doc, Square(), material, "bed");
        Guid wall = WallCurves.AddWallCurve(doc, Square().ToPolyline(), new WallData { IsClosed = true, IsCurved = false });
        // Added straight to the document with its own BreakLineData rather than through a factory;
        // the offset below leaves its heights at 0.
        var lockedCurve = new PolylineCurve(Line(0));
        lockedCurve.UserData.Add(new BreakLineData("", "") { IsEnabled = true });
        Guid locked = doc.Objects.AddCurve(lockedCurve, null);

        // An offset of 2 applied to all five ids: the line goes from 1 to 3, the spot from 3 to 5,
        // and the region and wall from 0 to 2.
        Handler("ApplyElevationOffset", $"{line},{spot},{region},{wall},{locked}", 2.0);
        Assert.Equal(new double[] { 3, 3, 3 }, Heights(doc, line));
        Assert.Equal(5, ((Point)doc.Objects.FindId(spot).Geometry).Location.Z);
        Assert.Equal(2, Heights(doc, region)[0]);
        Assert.Equal(material, Data<RegionData>(doc, region).RegionId);
        // Besides moving, the wall keeps its closed and not-curved flags.
        Assert.Equal((2d, true, false), (Heights(doc, wall)[0], Data<WallData>(doc, wall).IsClosed, Data<WallData>(doc, wall).IsCurved));
        Assert.Equal(new double[] { 0, 0, 0 }, Heights(doc, locked));

        var curve = doc.Objects.FindId(line);
        // With grips on and only grip 0 selected, the offset moves just that node: -1 takes it
        // from 3 to 2, the other nodes stay at 3, and grip 0 remains selected.
        curve.GripsOn = true;
        curve.GetGrips()[0].Select(true);
        Handler("ApplyElevationOffset", line.ToString(), -1.0);
        Assert.Equal(new double[] { 2, 3, 3 }, Heights(doc, line));
        Assert.Equal(1, doc.Objects.FindId(line).GetGrips()[0].IsSelected(false));
    }

    [Fact]
    public void MaterialMessagesEditTheLibraryAndRetagRegions()
    {
        RhinoDoc doc = TestHost.NewDocument();
        // getMaterials is licensed, so without a licence it only prints the refusal.
        Assert.Contains(NotLicensed, Printed(() => Send("getMaterials")));

        Guid clay = Guid.NewGuid();
        Handler("UpsertMaterial", $"{{\"id\":\"{clay}\",\"name\":\"Clay\",\"displayColor\":\"#aa3300\"}}");
        // Names clash regardless of case, so "clay" is refused against "Clay" and the first
        // material's colour is kept.
        string duplicate = Printed(() => Handler("UpsertMaterial", $"{{\"id\":\"{Guid.NewGuid()}\",\"name\":\"clay\"}}"));
        Assert.Contains("another material already uses that name", duplicate);
        Assert.Equal("#aa3300", MaterialTable.Load(doc).Materials.Single(m => m.Name == "Clay").DisplayColor);

        Guid region = RegionCurveFactory.AddRegionCurve(doc, Square(), clay, "bed");
        // Removing a material that a region uses retags that region with MaterialTable.UntaggedId.
        Handler("RemoveMaterial", clay.ToString());
        Assert.Null(MaterialTable.Load(doc).Get(clay));
        Assert.Equal(MaterialTable.UntaggedId, Data<RegionData>(doc, region).RegionId);
    }

    [Fact]
    public void RegionMessagesSetMaterialFieldsOrderAndOverlay()
    {
        RhinoDoc doc = TestHost.NewDocument();
        Guid r1 = RegionCurveFactory.AddRegionCurve(doc, Square(), MaterialTable.UntaggedId, "a");
        Guid r2 = RegionCurveFactory.AddRegionCurve(doc, Square(), MaterialTable.UntaggedId, "b");
        Guid stone = Guid.NewGuid();

        // The region takes the stone id even though no material with that id was added to the
        // table.
        Handler("SetRegionMaterial", r1.ToString(), stone.ToString());
        Assert.Equal(stone, Data<RegionData>(doc, r1).RegionId);
        // The value "none" clears the tag back to UntaggedId.
        Handler("SetRegionMaterial", r2.ToString(), "none");
        Assert.Equal(MaterialTable.UntaggedId, Data<RegionData>(doc, r2).RegionId);

        Handler("SetRegionName", r1.ToString(), "Lawn");
        // PatchRegion keys land in differently named fields: Label in Category, Pattern in Source,
        // Finish in Label and MaterialId in Comment. A Height of -1 leaves Tolerance at 0.
        Handler("PatchRegion", r1.ToString(), "{\"Label\":\"Soft\",\"Height\":-1,\"Pattern\":\"Grass\",\"Finish\":\"Turf\",\"MaterialId\":\"T1\"}");
        var data = Data<RegionData>(doc, r1);
        Assert.Equal(("Lawn", "Soft", 0d, "Grass", "Turf", "T1"), (data.Name, data.Category, data.Tolerance, data.Source, data.Label, data.Comment));

        // The stored order lists the bottom region first: moving r2 to the bottom gives {r2, r1},
        // and moving it to the top gives {r1, r2}.
        Handler("MoveRegionToBottom", r2.ToString());
        Assert.Equal(new[] { r2, r1 }, MaterialRegionOrder.Load(doc));
        Handler("MoveRegionToTop", r2.ToString());
        Assert.Equal(new[] { r1, r2 }, MaterialRegionOrder.Load(doc));
        // A repeated id counts only once, so r2,r1,r2 is stored as {r2, r1}.
        Handler("ReorderRegions", $"{r2},{r1},{r2}");
        Assert.Equal(new[] { r2, r1 }, MaterialRegionOrder.Load(doc));

        try
        {
            Handler("SetRegionDisplayMode", "highlight");
            Assert.True(RegionOverlayConduit.Instance.Enabled);
            Handler("SetRegionDisplayMode", "normal");
            Assert.False(RegionOverlayConduit.Instance.Enabled);
            // Highlighting region ids turns the overlay back on even after normal mode was set.
            // The shared conduit is cleared in the finally block for the tests that follow.
            Send("highlightRegionIds", ("ids", r1.ToString()));
            Assert.True(RegionOverlayConduit.Instance.Enabled);
        }
        finally
        {
            RegionOverlayConduit.Instance.Clear();
        }
    }

    [Fact]
    public void EditMessagesBakeAPlainMeshOfTheFeature()
    {
        RhinoDoc doc = TestHost.NewDocument();
        Guid stair = StairDocumentWriter.AddDefaultStairCurve(doc, Square().ToPolyline());
        Guid wall = WallCurves.AddWallCurve(doc, Line(0), 2.0);
        Guid path = PathCurveBuilder.AddPathCurve(doc, Line(0));
        Guid ramp = RampCurveWriter.AddRampCurve(doc, Line(0));

        // The Guid arguments select the Refresh handlers' Guid overloads, and each refresh bakes
        // the feature as a mesh.
        Handler("RefreshStair", stair);
        Handler("RefreshWall", wall);
        Handler("RefreshPath", path);
        Handler("RefreshRamp", ramp);
        // Passing the stair to RefreshWall prints an error instead of baking, so exactly four
        // meshes exist, one per feature.
        Assert.Contains("has no wall data", Printed(() => Handler("RefreshWall", stair)));

        var meshes = TerrainFeatureManager.GetTerrainObjects(doc).Select(o => o.Geometry).OfType<Mesh>().ToList();
        Assert.Equal(4, meshes.Count);
        Assert.All(meshes, m => Assert.True(m.Faces.Count > 0));
    }
}
