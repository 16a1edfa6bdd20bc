/*
 * These tests build a small graded site in a fresh Rhino document and export it to DXF in three
 * ways: through the panel, through the one-shot helpers, and through the document builder. They
 * then read each file back as raw group-code pairs and check its layers, entity kinds, attributes,
 * units and material areas. Site sets the static s_scale that P and SquareAt read, so each test
 * calls Site before drawing anything else. Dxf reads the file sequentially and offers queries over
 * the ENTITIES section and the LAYER table.
 */
using System.Reflection;
using App.Commands;
using App.Contours;
using DxfExport;
using LandArchGrade.Commands;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using netDxf;
using netDxf.Header;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace LandArchGrade.Tests;

public class DxfExportTests
{
    // A DXF file read as its records: the (group code, value) pairs from one code 0 to the next.
    sealed class Dxf
    {
        /// <summary>
        /// One inner list per record. A record starts at a code 0 pair, so the file must begin with
        /// code 0: otherwise Records[^1] is read from an empty list and throws.
        /// </summary>
        public readonly List<List<(int Code, string Value)>> Records = new();

        public Dxf(string path)
        {
            string[] lines = File.ReadAllLines(path);
            // Pairs are read two lines at a time, and a trailing unpaired line is ignored.
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                // Group codes and values are trimmed because DXF writers may pad them with spaces.
                int code = int.Parse(lines[i].Trim());
                if (code == 0) Records.Add(new());
                Records[^1].Add((code, lines[i + 1].Trim()));
            }
        }

        /// <summary>
        /// Returns the first value with that code. If the record has no such code, the default
        /// tuple's null Value comes back, so comparisons fail quietly instead of throwing.
        /// </summary>
        public static string Get(List<(int Code, string Value)> record, int code) => record.FirstOrDefault(t => t.Code == code).Value;

        /// <summary>
        /// Skip(1) drops the SECTION header itself, leaving only the entity records up to ENDSEC.
        /// </summary>
        public IEnumerable<List<(int Code, string Value)>> Entities => Records
            .SkipWhile(r => !(Get(r, 0) == "SECTION" && Get(r, 2) == "ENTITIES")).Skip(1).TakeWhile(r => Get(r, 0) != "ENDSEC");

        /// <summary>
        /// Layer names are the code 2 values of the LAYER table records.
        /// </summary>
        public HashSet<string> Layers => Records.Where(r => Get(r, 0) == "LAYER").Select(r => Get(r, 2)).ToHashSet();

        /// <summary>
        /// Collects the entity type (code 0) of every entity whose layer (code 8) matches.
        /// </summary>
        public HashSet<string> KindsOn(string layer) => Entities.Where(e => Get(e, 8) == layer).Select(e => Get(e, 0)).ToHashSet();

        // Plan area of the closed polylines whose material XData names this material.
        public double MaterialArea(string material) => Entities
            .Where(e => Get(e, 0) == "LWPOLYLINE" && e.Contains((1000, material)))
            .Sum(e =>
            {
                // Shoelace formula over the code 10/20 vertex coordinates, with wrap-around to the
                // first vertex. For the region at (2,2)–(12,12), the cross terms are -20, 120, 120
                // and -20, giving 200 / 2 = 100.
                var x = e.Where(t => t.Code == 10).Select(t => double.Parse(t.Value)).ToList();
                var y = e.Where(t => t.Code == 20).Select(t => double.Parse(t.Value)).ToList();
                return Math.Abs(Enumerable.Range(0, x.Count).Sum(i => x[i] * y[(i + 1) % x.Count] - x[(i + 1) % x.Count] * y[i]) / 2);
            });
    }

    /// <summary>
    /// Scale from metres to the current document's units, set by Site. In millimetres it is 1000,
    /// so P(40, 30, 2) becomes (40000, 30000, 2000).
    /// </summary>
    static double s_scale;
    static Point3d P(double x, double y, double z = 0) => new Point3d(x * s_scale, y * s_scale, z * s_scale);

    /// <summary>
    /// A closed 10 m square with its first point repeated. SquareAt offsets it in metres before
    /// scaling.
    /// </summary>
    static readonly Point3d[] Square = { new(0, 0, 0), new(10, 0, 0), new(10, 10, 0), new(0, 10, 0), new(0, 0, 0) };
    static PolylineCurve SquareAt(double x, double y) => new PolylineCurve(Square.Select(p => P(p.X + x, p.Y + y)));

    /// <summary>A site drawn as the commands draw it, in metres or millimetres: spot heights, boundary, break line,
    /// wall, stair, path, ramp, hole, pad, two overlapping material regions and a captured flat existing terrain.</summary>
    static (RhinoDoc Doc, Guid Asphalt) Site(UnitSystem units = UnitSystem.Meters)
    {
        RhinoDoc doc = TestHost.NewDocument();
        doc.ModelUnitSystem = units;
        s_scale = RhinoMath.UnitScale(UnitSystem.Meters, units);
        // Four corner heights and a 3 m centre peak. The peak is the source of the "3.00"
        // attribute checked later.
        foreach (var p in new[] { P(0, 0, 0), P(40, 0, 1), P(40, 30, 2), P(0, 30, 1), P(20, 15, 3) })
            SpotHeightBuilder.AddSpotHeight(doc, p);
        BoundaryCurveFactory.AddBoundaryCurve(doc, new[] { P(1, 1), P(39, 1), P(39, 29), P(1, 29), P(1, 1) });
        BreakLineCurveFactory.AddBreakLineCurve(doc, new[] { P(5, 5, 0.5), P(15, 25, 1.5) });
        WallCurves.AddWallCurve(doc, new[] { P(25, 5, 1), P(35, 5, 1.5) }, 1.2);
        StairDocumentWriter.AddDefaultStairCurve(doc, new[] { P(25, 10, 1), P(25, 14, 2) });
        PathCurveBuilder.AddPathCurve(doc, new[] { P(5, 20, 1), P(15, 20, 1.2), P(20, 25, 1.5) });
        RampCurveWriter.AddRampCurve(doc, new[] { P(30, 15, 1.5), P(30, 25, 2) });
        HoleCurveFactory.AddHoleCurve(doc, new[] { P(8, 20), P(12, 20), P(12, 24), P(8, 24), P(8, 20) });
        PadCurveFactory.CreatePadCurve(doc, new[] { P(14, 3, 1), P(18, 3, 1), P(18, 7, 1), P(14, 7, 1), P(14, 3, 1) });
        var materials = MaterialTable.EnsureSeeded(doc).Materials;
        // Asphalt covers (2,2)–(12,12) and Turf covers (6,6)–(16,16), so they overlap by 6 × 6 =
        // 36. The region drawn below shows 100 - 36 = 64.
        Guid asphalt = RegionCurveFactory.AddRegionCurve(doc, SquareAt(2, 2), materials.Single(m => m.Name == "Asphalt").Id);
        RegionCurveFactory.AddRegionCurve(doc, SquareAt(6, 6), materials.Single(m => m.Name == "Turf").Id);
        // A flat existing terrain at 1.2 m, two triangles reaching 5 m beyond the site on every
        // side.
        var flat = new Mesh();
        foreach (var v in new[] { P(-5, -5, 1.2), P(45, -5, 1.2), P(45, 35, 1.2), P(-5, 35, 1.2) })
            flat.Vertices.Add(v);
        flat.Faces.AddFace(0, 1, 2);
        flat.Faces.AddFace(0, 2, 3);
        ExistingTerrainReference.SaveToDocument(doc, new ExistingTerrainReference { TerrainMesh = flat });

        TestHost.Idle();
        // This site's contours, not an earlier test's still in the conduit.
        ContourRunner.RunContours(GradingConduit.Instance.CloneBaseMesh(), doc);
        return (doc, asphalt);
    }

    static string TempFolder() => Directory.CreateTempSubdirectory("lag-dxf").FullName;

    [Fact]
    public void PanelExportWritesTheSitePlanAndItsSectionSheet()
    {
        Site();
        // A fresh temporary folder per test, so the file-count assertion below sees only this
        // export.
        string folder = TempFolder(), path = Path.Combine(folder, "site.dxf");
        var export = PluginSettings.Instance.Export;
        // The clone restores the cut/fill flag afterwards. The four section flags are set back to
        // false.
        var saved = export.Clone();
        export.IncludeWallRollouts = export.IncludeStairSections = export.IncludeRampSections = export.IncludePathSections = true;
        export.IncludeCutFillAreas = true;
        try
        {
            // The panel's exportDxf message, behind its licence check: the save dialog asks for the file name.
            Console.SetIn(new StringReader(path + "\n"));
            typeof(LagPanel).GetMethod("ExportDxf", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
            TestHost.Idle();
            // Polls for up to 200 × 50 ms = 10 s and stops as soon as the section sheet exists.
            for (int i = 0; i < 200 && !File.Exists(Path.Combine(folder, "site_sections.dxf")); i++)
                Thread.Sleep(50);
        }
        finally
        {
            Console.SetIn(new StringReader(""));
            export.IncludeWallRollouts = export.IncludeStairSections = export.IncludeRampSections = export.IncludePathSections = false;
            export.IncludeCutFillAreas = saved.IncludeCutFillAreas;
        }
        // Ordinal ordering puts "site.dxf" before "site_sections.dxf" because '.' sorts before
        // '_'.
        Assert.Equal(new[] { "site.dxf", "site_sections.dxf" }, Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));

        var plan = new Dxf(path);
        var expected = new Dictionary<string, string[]>
        {
            ["L-SITE-CNTR-MINR"] = new[] { "LWPOLYLINE" },
            ["L-SITE-CNTR-MAJR"] = new[] { "LWPOLYLINE" },
            ["L-SITE-CNTR-TEXT"] = new[] { "MTEXT" },
            ["L-SITE-SPOT"] = new[] { "INSERT", "SEQEND" },
            ["L-SITE-SPOT-TEXT"] = new[] { "ATTRIB" },
            ["L-SITE-BNDY"] = new[] { "LWPOLYLINE" },
            ["L-SITE-BRKL"] = new[] { "LWPOLYLINE" },
            ["L-SITE-HOLE"] = new[] { "LWPOLYLINE", "HATCH" },
            ["L-SITE-PAD"] = new[] { "LWPOLYLINE", "HATCH" },
            ["L-SITE-WALL"] = new[] { "LWPOLYLINE", "HATCH" },
            ["L-SITE-STRS"] = new[] { "LWPOLYLINE", "LINE", "HATCH" },
            ["L-SITE-WALK"] = new[] { "LWPOLYLINE" }, // path hatch pattern NONE: no hatch
            ["L-SITE-RAMP"] = new[] { "LWPOLYLINE", "LINE" },
            ["L-SITE-CUT"] = new[] { "LWPOLYLINE", "HATCH" },
            ["L-SITE-FILL"] = new[] { "LWPOLYLINE", "HATCH" },
            ["L-SITE-CFVL"] = new[] { "MTEXT" },
            ["L-SITE-MATL-ASPHALT"] = new[] { "LWPOLYLINE", "HATCH" },
            ["L-SITE-MATL-TURF"] = new[] { "LWPOLYLINE", "HATCH" },
        };
        // The file declares no layer outside this table, and each listed layer must carry exactly
        // the listed entity kinds.
        Assert.Superset(expected.Keys.ToHashSet(), plan.Layers);
        foreach (var (layer, kinds) in expected)
            Assert.Equal(kinds.Order(), plan.KindsOn(layer).Order());

        // Each spot-height insert carries one attribute holding its height; the later region (Turf) lies on top.
        var entities = plan.Entities.ToList();
        var inserts = entities.Select((e, i) => (e, i)).Where(x => Dxf.Get(x.e, 0) == "INSERT").ToList();
        // Each INSERT must be followed immediately by one ATTRIB and then a SEQEND record.
        Assert.All(inserts, x => Assert.Equal(new[] { "ATTRIB", "SEQEND" }, entities.Skip(x.i + 1).Take(2).Select(e => Dxf.Get(e, 0))));
        Assert.Contains("3.00", entities.Where(e => Dxf.Get(e, 0) == "ATTRIB").Select(e => Dxf.Get(e, 1)));
        // Major contours every half metre, labelled with their decimals.
        Assert.Contains("1.5", entities.Where(e => Dxf.Get(e, 8) == "L-SITE-CNTR-TEXT").Select(e => Dxf.Get(e, 1)));
        // Turf was added last and is drawn whole at 100. Asphalt loses the 36 of overlap, leaving
        // 64.
        Assert.Equal(100, plan.MaterialArea("Turf"), 6);
        Assert.Equal(64, plan.MaterialArea("Asphalt"), 6);

        var sections = new Dxf(Path.Combine(folder, "site_sections.dxf"));
        foreach (var layer in new[] { "L-SECT-WALL", "L-SECT-STRS", "L-SECT-RAMP", "L-SECT-WALK" })
            Assert.Contains("LWPOLYLINE", sections.KindsOn(layer));
        Assert.Equal(new[] { "DIMENSION" }, sections.KindsOn("L-SECT-DIMS"));
        Assert.Contains("MTEXT", sections.KindsOn("L-SECT-TEXT"));
        // The low three bits of code 70 give the dimension type; the mask drops the higher flag
        // bits.
        var dimensionTypes = sections.Entities.Where(e => Dxf.Get(e, 0) == "DIMENSION").Select(e => int.Parse(Dxf.Get(e, 70)) & 7).ToHashSet();
        Assert.Equal(new[] { 0, 1 }, dimensionTypes.Order()); // linear and aligned
    }

    [Fact]
    public void OneShotHelpersWriteFilesInTheDocumentsUnits()
    {
        // The same site drawn in millimetres, so s_scale is 1000 for this test.
        var (doc, _) = Site(UnitSystem.Millimeters);
        string folder = TempFolder();
        var settings = PluginSettings.Instance.Export.Clone();
        settings.IncludeStairSections = true;

        DxfExporter.ExportToFile(Path.Combine(folder, "plan.dxf"), settings);
        // SaveToFile reports whether a section sheet was written, which requires the stair
        // sections enabled just above.
        Assert.True(SectionExporter.SaveToFile(Path.Combine(folder, "sections.dxf"), settings));
        var materials = new DxfDocument(new HeaderVariables());
        Assert.Equal(6, HatchExporter.ExportMeshMaterials(materials, doc, GradingConduit.Instance.CloneBaseMesh(), settings, 1000));
        materials.Save(Path.Combine(folder, "materials.dxf"));

        var plan = new Dxf(Path.Combine(folder, "plan.dxf"));
        // An $INSUNITS value of 4 marks the drawing as millimetres.
        Assert.Contains(plan.Records, r => r.Contains((9, "$INSUNITS")) && r.Contains((70, "4")));
        // Text heights are set in metres (0.2) and written in millimetres.
        Assert.All(plan.Entities.Where(e => Dxf.Get(e, 0) == "MTEXT"), e => Assert.Equal(200, double.Parse(Dxf.Get(e, 40)), 6));
        // With only stair sections enabled, the stair layer holds outlines alone.
        Assert.Equal(new[] { "LWPOLYLINE" }, new Dxf(Path.Combine(folder, "sections.dxf")).KindsOn("L-SECT-STRS"));
        // The 10 m Turf square is 10000 mm on a side, so its area is 1e8 mm². Turf lies on top
        // here, so the full area is expected.
        Assert.Equal(100e6, new Dxf(Path.Combine(folder, "materials.dxf")).MaterialArea("Turf"), 0);
    }

    [Fact]
    public void ExportRules()
    {
        var (doc, asphalt) = Site();
        var settings = PluginSettings.Instance.Export.Clone();
        string folder = TempFolder();
        // Builds a new snapshot on every call, so order changes and setting changes made between
        // exports are picked up.
        Dxf Export(string name)
        {
            var snapshot = ModelSnapshotFactory.BuildSnapshot(doc, DxfExporter.BuildExportFlags(settings));
            DxfExporter.BuildDocument(snapshot, settings, default, null, out _, out _).Save(Path.Combine(folder, name));
            return new Dxf(Path.Combine(folder, name));
        }

        // The region moved to the top of the order takes the overlap.
        MaterialRegionOrder.MoveToTop(doc, asphalt);
        var moved = Export("moved.dxf");
        // With Asphalt moved on top, it keeps its full 100 and Turf loses the 36 of overlap.
        Assert.Equal(100, moved.MaterialArea("Asphalt"), 6);
        Assert.Equal(64, moved.MaterialArea("Turf"), 6);

        // A step that fails (a zero hatch scale) is counted and reported; the other steps are still written.
        settings.HatchScaleWall = 0;
        // The snapshot is rebuilt so the zero wall hatch scale takes effect.
        var snapshot = ModelSnapshotFactory.BuildSnapshot(doc, DxfExporter.BuildExportFlags(settings));
        DxfDocument plan = DxfExporter.BuildDocument(snapshot, settings, default, null, out int errors, out var messages);
        plan.Save(Path.Combine(folder, "failed.dxf"));
        // Only the wall hatch step fails, so there is one error and one message.
        Assert.Equal(1, errors);
        Assert.Single(messages);
        var failed = new Dxf(Path.Combine(folder, "failed.dxf"));
        // The wall layer keeps its outline but loses its hatch.
        Assert.Equal(new[] { "LWPOLYLINE" }, failed.KindsOn("L-SITE-WALL"));
        // Other hatches, such as the stairs', are still written.
        Assert.Contains("HATCH", failed.KindsOn("L-SITE-STRS"));

        // No section sheet without a section option, nor when the chosen kind has nothing to draw.
        Assert.Null(SectionExporter.CreateDocument(snapshot, settings, default, null));
        settings.IncludeStairSections = true;
        // An empty drain-section list leaves the chosen stair kind with nothing to draw, so no
        // sheet is created.
        snapshot.DrainSections = new List<OverlayGeometry>();
        Assert.Null(SectionExporter.CreateDocument(snapshot, settings, default, null));
    }
}
