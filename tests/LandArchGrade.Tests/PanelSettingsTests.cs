using App.Contours;
using DxfExport;
using Eto.Forms;
using LandArchGrade.Commands;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;

namespace LandArchGrade.Tests;

/// <summary>The panel's messages for the panel itself, terrain, display, settings, bake, terms and cancel, sent as the page sends them.</summary>
public class PanelSettingsTests
{
    const string NotLicensed = "LandArchGrade is not licensed";

    /// <summary>
    /// The LagPanel command toggles the panel, so it is run only when the panel is hidden.
    /// </summary>
    static RhinoDoc OpenPanel()
    {
        RhinoDoc doc = TestHost.NewDocument();
        Command.Register(new OpenWebPanelCommand());
        if (!Panels.IsPanelVisible(typeof(LagPanel).GUID))
            Command.RunByName("LagPanel", doc);
        TestHost.Idle();
        return doc;
    }

    /// <summary>Runs the action, lets the host idle and returns what was printed.</summary>
    static string Printed(Action action)
    {
        var output = new StringWriter();
        TextWriter saved = Console.Out;
        Console.SetOut(output);
        try
        {
            action();
            // Idling inside the capture also catches replies printed while the host idles.
            TestHost.Idle();
        }
        finally
        {
            Console.SetOut(saved);
        }
        return output.ToString();
    }

    /// <summary>Clicks the page's link rhino://panel/{message}.</summary>
    static string Send(string message) => Printed(() => WebView.Current.Navigate(new Uri("rhino://panel/" + message)));

    static string Received(string output) => output.Replace("\\u0022", "\"");

    [Fact]
    public void PanelCommandOpensThePageWhichGetsTheSettingsAndClosesItAgain()
    {
        RhinoDoc doc = TestHost.NewDocument();
        Command.Register(new OpenWebPanelCommand());
        // Here an open panel is closed first, so the run below opens it and prints the page setup.
        if (Panels.IsPanelVisible(typeof(LagPanel).GUID))
            Command.RunByName("LagPanel", doc);

        string output = Received(Printed(() => Command.RunByName("LagPanel", doc)));
        Assert.True(Panels.IsPanelVisible(typeof(LagPanel).GUID));
        Assert.Contains("window.LandArchGrade={send:", output);
        Assert.Contains("{\"settings\":{\"general\":", output);

        // Running the command a second time closes the panel and drops both the panel instance and
        // the current WebView.
        Command.RunByName("LagPanel", doc);
        Assert.False(Panels.IsPanelVisible(typeof(LagPanel).GUID));
        Assert.Null(LagPanel.GetInstance());
        Assert.Null(WebView.Current);
    }

    [Fact]
    public void TerrainMessagesRebuildFromTheDocumentAndTheLicensedOnesRefuse()
    {
        RhinoDoc doc = OpenPanel();
        foreach (var p in new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 1), new Point3d(0, 10, 2) })
            SpotHeightBuilder.AddSpotHeight(doc, p);
        TestHost.Idle();

        // After clearing, each message rebuilds the manager from the document's three spot
        // heights, giving a base mesh with three vertices.
        foreach (string message in new[] { "buildTerrainFromFeatures", "reloadAll" })
        {
            TerrainFeatureManager.Instance.Clear();
            GradingConduit.Instance.SetBaseMesh(null);
            Send(message);
            Assert.Equal(3, TerrainFeatureManager.Instance.SpotHeights.Count);
            Assert.Equal(3, GradingConduit.Instance.GetBaseMesh().Vertices.Count);
        }

        TerrainFeatureManager.Instance.Clear();
        // refresh is licensed: it is refused and the cleared manager stays empty. The refused
        // terrainFlag message likewise leaves TerrainEnabled true.
        Assert.Contains(NotLicensed, Send("refresh"));
        Assert.Empty(TerrainFeatureManager.Instance.SpotHeights);
        Assert.Contains(NotLicensed, Send("terrainFlag?flagValue=inactive"));
        Assert.True(PluginSettings.Instance.General.TerrainEnabled);
    }

    [Fact]
    public void DisplayTogglesSetTheSettingsAndTheConduits()
    {
        OpenPanel();
        try
        {
            Send("setDisplay?key=arrows&value=false");
            Assert.False(PluginSettings.Instance.Grading.ArrowsEnabled);
            Send("setDisplay?key=gradingPlan&value=true");
            // gradingPlan and gradingSection each switch the grading conduit's mode, and section
            // mode keeps labels shown.
            Assert.True(GradingConduit.Instance.IsPlanMode());
            Send("setDisplay?key=gradingSection&value=true");
            Assert.True(GradingConduit.Instance.IsSectionMode());
            Assert.False(LandArchGradePlugin.IsLabelSuppressed());
            Send("setDisplay?key=gradingSection&value=false");
            Assert.False(GradingConduit.Instance.IsSectionMode());
            Send("setDisplay?key=terrainOverlay&value=false");
            Assert.False(TerrainDisplayConduit.Instance.Enabled);
        }
        finally
        {
            // Restores the toggles changed above, turns plan mode off and turns labels back on.
            Send("setDisplay?key=arrows&value=true");
            Send("setDisplay?key=gradingPlan&value=false");
            Send("setDisplay?key=terrainOverlay&value=true");
            LandArchGradePlugin.SetLabelsEnabled(true);
        }
        Assert.True(PluginSettings.Instance.Grading.ArrowsEnabled);
    }

    [Fact]
    public void CapturingAMeshStoresItAndSeedsSpotHeightsAndClearingRemovesIt()
    {
        RhinoDoc doc = OpenPanel();
        var mesh = new Mesh();
        mesh.Vertices.Add(0, 0, 0);
        mesh.Vertices.Add(10, 0, 1);
        mesh.Vertices.Add(10, 10, 2);
        mesh.Vertices.Add(0, 10, 1);
        mesh.Faces.AddFace(0, 1, 2);
        mesh.Faces.AddFace(0, 2, 3);
        // Two triangles over four vertices. The mesh is selected so that captureExistingTerrain
        // takes it.
        doc.Objects.FindId(doc.Objects.AddMesh(mesh)).Select(true);

        string output = Send("captureExistingTerrain");
        Assert.True(ExistingTerrainReference.HasStoredTerrain(doc));
        // One spot height is seeded per mesh vertex, so four in all.
        Assert.Equal(4, TerrainFeatureManager.Instance.SpotHeights.Count);
        Assert.Contains("LandArchGrade.receive(", output);

        output = Received(Send("clearExistingTerrain"));
        Assert.False(ExistingTerrainReference.HasStoredTerrain(doc));
        // After clearing, the reply names the existing terrain's display name.
        Assert.Contains(ExistingTerrainReference.GetDisplayName(), output);
    }

    [Fact]
    public void CapturingPointsAndCurvesBuildsTheExistingTerrainFromThem()
    {
        RhinoDoc doc = OpenPanel();
        foreach (var p in new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 1), new Point3d(10, 10, 2) })
            doc.Objects.FindId(doc.Objects.Add(new Point(p), null)).Select(true);
        var curve = new PolylineCurve(new[] { new Point3d(0, 10, 1), new Point3d(5, 5, 1.5) });
        doc.Objects.FindId(doc.Objects.AddCurve(curve, null)).Select(true);

        // The three selected points become three spot heights, and the selected two-point curve
        // becomes one break line.
        Send("captureExistingTerrain");
        Assert.True(ExistingTerrainReference.HasStoredTerrain(doc));
        Assert.Equal(3, TerrainFeatureManager.Instance.SpotHeights.Count);
        Assert.Single(TerrainFeatureManager.Instance.BreakLines);
    }

    [Fact]
    public void GeoreferenceIsSavedInTheDocumentAndSentBack()
    {
        OpenPanel();
        Send("saveGeoRef?epsg=2056&easting=2600000&northing=1200000.5&z=12&scale=0.9996");
        string output = Received(Send("getGeoRef"));
        // The reply echoes every value that was saved, with the numbers unquoted, for example
        // northing 1200000.5.
        Assert.Contains("{\"geoReference\":{\"epsg\":2056,\"easting\":2600000,\"northing\":1200000.5,\"z\":12,\"scale\":0.9996}}", output);
    }

    [Fact]
    public void BakeRefusesUnlicensedAndItsExporterAddsOrReplacesTaggedObjects()
    {
        RhinoDoc doc = OpenPanel();
        foreach (var p in new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 1), new Point3d(0, 10, 2) })
            SpotHeightBuilder.AddSpotHeight(doc, p);
        TestHost.Idle();
        // Waits up to 100 times 50 ms, five seconds in all, for the contour conduit to have minor
        // curves before baking.
        for (int i = 0; i < 100 && ContourConduit.Instance.GetMinorCurves() == null; i++)
            Thread.Sleep(50);
        // The licensed exportRhino message is refused and leaves no tagged objects.
        Assert.Contains(NotLicensed, Send("exportRhino?mode=replace"));
        Assert.Contains("{\"taggedObjectCount\":0}", Received(Send("countTaggedObjects")));

        // The code behind the licence check, as RunRhinoExport joins it: replace deletes the earlier bake first.
        int Bake(bool replace)
        {
            // TryStart succeeds because no other task holds the tracker, and Finish in the finally
            // block frees it for the next bake.
            Assert.True(ProgressTracker.TryStart("Rhino", true, out CancellationToken token));
            try
            {
                if (replace)
                    TerrainExporter.DeleteTaggedObjects(doc);
                // The asserts below check that the returned Rows equals the number of tagged
                // objects each bake adds.
                return TerrainExporter.Export(doc, PluginSettings.Instance.RhinoExport.Clone(), token, ProgressTracker.Reporter).Rows;
            }
            finally
            {
                ProgressTracker.Finish();
            }
        }
        int rows = Bake(false);
        Assert.True(rows > 3);
        Assert.Contains("{\"taggedObjectCount\":" + rows + "}", Received(Send("countTaggedObjects")));
        // A second add-only bake doubles the tagged count. A replace bake deletes both earlier
        // bakes first and leaves one bake's worth.
        Bake(false);
        Assert.Equal(2 * rows, TerrainExporter.CountTaggedObjects(doc));
        Bake(true);
        Assert.Equal(rows, TerrainExporter.CountTaggedObjects(doc));
    }

    [Fact]
    public void SettingsAreAppliedInDocumentUnitsResetAndSentBack()
    {
        RhinoDoc doc = OpenPanel();
        PluginSettings.Instance.ResetDefaults();
        // In millimetres, the page's interval 500 is stored as 0.5, so stored values are in metres
        // while the page shows document units; the default 0.1 appears as 100.
        doc.ModelUnitSystem = UnitSystem.Millimeters;
        try
        {
            string json = PluginSettings.Instance.SerializeForUI().Replace("\"interval\":100", "\"interval\":500");
            Send("saveSettings?data=" + Uri.EscapeDataString(json));
            Assert.Equal(0.5, PluginSettings.Instance.Contour.Interval, 9);
            Assert.Contains("\"interval\":500", Received(Send("getSettings")));

            // Each section reset touches only its own settings: the Rhino export reset restores
            // its IncludeWalls but not the IFC one, and neither touches TextHeight.
            // resetExportDefaults restores TextHeight and sends the settings back.
            PluginSettings.Instance.RhinoExport.IncludeWalls = false;
            PluginSettings.Instance.IfcExport.IncludeWalls = false;
            PluginSettings.Instance.Export.TextHeight = 9;
            Send("resetRhinoExportSettings");
            Assert.True(PluginSettings.Instance.RhinoExport.IncludeWalls);
            Assert.False(PluginSettings.Instance.IfcExport.IncludeWalls);
            Send("resetIfcExportSettings");
            Assert.True(PluginSettings.Instance.IfcExport.IncludeWalls);
            Assert.Equal(9, PluginSettings.Instance.Export.TextHeight);
            Assert.Contains("{\"settings\":", Received(Send("resetExportDefaults")));
            Assert.NotEqual(9, PluginSettings.Instance.Export.TextHeight);

            Send("resetDefaults");
            Assert.Equal(0.1, PluginSettings.Instance.Contour.Interval, 9);
        }
        finally
        {
            // Restores metres and the default settings so the other tests see the usual units.
            doc.ModelUnitSystem = UnitSystem.Meters;
            PluginSettings.Instance.ResetDefaults();
        }
    }

    [Fact]
    public void SettingsGoToAFileWithoutTheTermsAndComeBackFromIt()
    {
        OpenPanel();
        string path = Path.Combine(Path.GetTempPath(), "lag-panel-settings-" + Guid.NewGuid() + ".json");
        TextReader savedIn = Console.In;
        // Setting this lets the test show that the exported file leaves out the accepted terms
        // version while the settings in memory keep it.
        PluginSettings.Instance.Legal.TermsAcceptedVersion = "v1";
        try
        {
            PluginSettings.Instance.Contour.MajorIntervalStep = 7;
            // The file path is read from Console.In, so a path followed by a newline is supplied
            // before each export and before each import.
            Console.SetIn(new StringReader(path + "\n"));
            Send("exportSettings");
            Assert.DoesNotContain("v1", File.ReadAllText(path));
            Assert.Equal("v1", PluginSettings.Instance.Legal.TermsAcceptedVersion);

            // Resetting first proves that the 7 is read back from the file.
            PluginSettings.Instance.ResetDefaults();
            Console.SetIn(new StringReader(path + "\n"));
            Assert.Contains("\"majorIntervalStep\":7", Received(Send("importSettings")));
            Assert.Equal(7, PluginSettings.Instance.Contour.MajorIntervalStep);
        }
        finally
        {
            Console.SetIn(savedIn);
            File.Delete(path);
            PluginSettings.Instance.ResetDefaults();
        }
    }

    [Fact]
    public void TermsAcceptanceAndVersionAreSavedAndEchoed()
    {
        OpenPanel();
        // termsVersion stores the version. Accepting the terms keeps it, and rejecting them clears
        // it to an empty string.
        Send("termsVersion?version=2024-06");
        Assert.Equal("2024-06", PluginSettings.Instance.Legal.TermsAcceptedVersion);
        Assert.Contains("{\"termsAccepted\":true}", Received(Send("setTermsAccepted?value=true")));
        Assert.Equal("2024-06", PluginSettings.Instance.Legal.TermsAcceptedVersion);
        Assert.Contains("{\"termsAccepted\":false}", Received(Send("setTermsAccepted?value=false")));
        Assert.Equal("", PluginSettings.Instance.Legal.TermsAcceptedVersion);
    }

    [Fact]
    public void CancelPassesWhileAnExportRunsAndEveryOtherMessageWaits()
    {
        OpenPanel();
        // With nothing running, cancelExport only reports that no export is running.
        Assert.Contains("{\"running\":false}", Received(Send("cancelExport")));

        // While an export holds the tracker, every other message is refused as busy, and only
        // cancelExport goes through to cancel the export's token.
        Assert.True(ProgressTracker.TryStart("Rhino", true, out CancellationToken token));
        try
        {
            Assert.Contains("Busy with another task: 'getSettings'", Send("getSettings"));
            Send("cancelExport");
            Assert.True(token.IsCancellationRequested);
        }
        finally
        {
            ProgressTracker.Finish();
        }
    }
}
