using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using App.Contours;
using DxfExport;
using LandArchGrade.Commands;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace LandArchGrade.Tests;

/// <summary>
/// Each test builds its own document and temp file, and deletes the file after reading it.
/// </summary>
public class IfcExportTests
{
    /// <summary>A 30 × 30 m site (spot heights 0–3 m, a boundary) with a wall, a stair, a path and a ramp, in metres × <paramref name="k"/>
    /// document units, georeferenced, over a stored flat existing terrain; the terrain is built as the host builds it when idle.</summary>
    static RhinoDoc BuildSite(double k)
    {
        RhinoDoc doc = TestHost.NewDocument();
        // Only k = 1 keeps the default units; any other k switches the document to millimetres, so
        // callers pass 1 or 1000.
        if (k != 1) doc.ModelUnitSystem = UnitSystem.Millimeters;
        // All three coordinates scale by k, heights included: P(30, 0, 1) at k = 1000 is (30000,
        // 0, 1000).
        Point3d P(double x, double y, double z = 0) => new(x * k, y * k, z * k);
        foreach (var p in new[] { P(0, 0), P(30, 0, 1), P(30, 30, 2), P(0, 30, 1), P(15, 15, 3) })
            SpotHeightBuilder.AddSpotHeight(doc, p);
        // The boundary sits 1 m inside the spot heights and is closed by repeating its first
        // point.
        BoundaryCurveFactory.AddBoundaryCurve(doc, new[] { P(1, 1), P(29, 1), P(29, 29), P(1, 29), P(1, 1) });
        WallCurves.AddWallCurve(doc, new[] { P(5, 5), P(12, 5) }, new WallData());
        StairDocumentWriter.AddStairCurve(doc, new List<Point3d> { P(5, 20), P(9, 20) }, new StairData());
        PathCurveBuilder.AddPathCurve(doc, new[] { P(18, 5), P(25, 12) }, new PathData());
        RampCurveWriter.AddRampCurve(doc, new List<Point3d> { P(18, 20), P(26, 24) });
        // A rotation of 90° gives the map conversion an x axis of (cos 90°, sin 90°) = (0, 1),
        // which the first test reads back.
        GeoReference.SaveToDocument(doc, new GeoReference { EpsgCode = 5514, OriginEasting = -740000, OriginNorthing = -1040000, RotationDegrees = 90, ScaleFactor = 1 });
        var existing = new Mesh();
        // The existing terrain reaches 1 m past the site on every side, so exported coordinates
        // lie within −1 to 31 m.
        foreach (var v in new[] { P(-1, -1), P(31, -1), P(31, 31), P(-1, 31) })
            existing.Vertices.Add(v);
        existing.Faces.AddFace(0, 1, 2);
        existing.Faces.AddFace(0, 2, 3);
        ExistingTerrainReference.SaveToDocument(doc, new ExistingTerrainReference { TerrainMesh = existing });
        // The terrain is built in the background after idle; this waits up to 100 × 50 ms = 5 s
        // and returns even if Sections is still null.
        TestHost.Idle();
        for (int i = 0; i < 100 && TerrainHost.Current.Sections == null; i++)
            Thread.Sleep(50);
        return doc;
    }

    /// <summary>The DATA section of a STEP file: entity type by #id and its attribute text.</summary>
    static Dictionary<int, (string Type, string Args)> ReadStep(string path)
    {
        var entities = new Dictionary<int, (string, string)>();
        foreach (string line in File.ReadLines(path))
        {
            // Only entities written on one line and ending in ");" are read; a repeated #id makes
            // Add throw.
            var m = Regex.Match(line, @"^#(\d+)=([A-Z0-9]+)\((.*)\);$");
            if (m.Success) entities.Add(int.Parse(m.Groups[1].Value), (m.Groups[2].Value, m.Groups[3].Value));
        }
        return entities;
    }

    static int Count(Dictionary<int, (string Type, string Args)> step, string type) => step.Values.Count(e => e.Type == type);

    /// <summary>The values of the single-value properties (or quantities) of that name, in file order.</summary>
    static double[] Values(Dictionary<int, (string Type, string Args)> step, string name) =>
        step.Values.Select(e => Regex.Match(e.Args, $@"^'{name}',\$,(?:IFC[A-Z]+\(|\$,)([-0-9.E]+)")).Where(m => m.Success)
            .Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();

    [Fact]
    public void PanelExportWritesTheSiteAsIfc()
    {
        BuildSite(1);
        // The export is reached by reflection because the licence check would refuse it; this
        // asserts that the licence is indeed inactive.
        Assert.False(LicenseManager.GetInstance().IsLicensed());
        string path = Path.Combine(Path.GetTempPath(), $"lag-{Guid.NewGuid():N}.ifc");
        TextReader input = Console.In;
        TextWriter output = Console.Out;
        var printed = new StringWriter();
        try
        {
            // The panel's "exportIfc" message past its licence check: the save dialog asks on the command line, the file is
            // written in the background and moved into place.
            Console.SetIn(new StringReader(path + "\n"));
            Console.SetOut(printed);
            typeof(LagPanel).GetMethod("ExportIfc", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
            TestHost.Idle();
            // Waits up to 200 × 50 ms = 10 s for the background write to report the path.
            for (int i = 0; i < 200 && !printed.ToString().Contains(path); i++)
                Thread.Sleep(50);
        }
        finally
        {
            // The console streams are restored even when the export throws, so later tests print
            // to the real console.
            Console.SetIn(input);
            Console.SetOut(output);
        }
        Assert.Contains("IFC exported to " + path, printed.ToString());

        string text = File.ReadAllText(path);
        var step = ReadStep(path);
        File.Delete(path);
        Assert.Contains("FILE_SCHEMA(('IFC4'));", text);
        foreach (string type in new[] { "IFCPROJECT", "IFCSITE", "IFCBUILDINGSTOREY", "IFCGEOGRAPHICELEMENT", "IFCWALL", "IFCSTAIR", "IFCSTAIRFLIGHT", "IFCSLAB", "IFCRAMP", "IFCRAMPFLIGHT" })
            Assert.Equal(1, Count(step, type));
        Assert.Equal(5, Count(step, "IFCTRIANGULATEDFACESET"));
        Assert.Equal(5, Count(step, "IFCPROPERTYSET"));
        Assert.Equal(5, Count(step, "IFCELEMENTQUANTITY"));
        Assert.Equal(0.15, Values(step, "WallThickness").Single(), 6);
        // Only a loose range is checked, because the volume depends on how the designed terrain is
        // triangulated.
        Assert.InRange(Values(step, "FillVolume").Single(), 100, 1000);

        // Georeferenced: the map conversion holds the origin and the rotation's x axis.
        var map = step.Values.Single(e => e.Type == "IFCMAPCONVERSION").Args.Split(',');
        // map[2..4] holds elements 2 and 3, easting and northing, written as STEP reals with a
        // trailing dot.
        Assert.Equal(new[] { "-740000.", "-1040000." }, map[2..4]);
        // Elements 5 and 6 are the x axis abscissa and ordinate, (0, 1) for the 90° rotation.
        Assert.Equal(0, double.Parse(map[5], CultureInfo.InvariantCulture), 9);
        Assert.Equal(1, double.Parse(map[6], CultureInfo.InvariantCulture), 9);
        Assert.Contains("IFCPROJECTEDCRS('EPSG:5514'", text);
    }

    /// <summary>The schema switch (IFC4X3 writes pavements, IFC4 slabs), the split of the terrain per material region, and the
    /// scale to metres, in a millimetre document, through the one-shot export.</summary>
    [Fact]
    public void SchemaSplitAndUnitsInAMillimetreDocument()
    {
        RhinoDoc doc = BuildSite(1000);
        var table = MaterialTable.Load(doc);
        var lawn = new MaterialTable.MaterialEntry { Id = Guid.NewGuid(), Name = "Lawn", IfcClassificationSystem = "Uniclass", IfcClassificationCode = "Pr_45_31" };
        table.Upsert(lawn);
        MaterialTable.Save(doc, table);
        // Millimetre coordinates; the square covers 12 × 12 = 144 m² in plan, so the sloped
        // surface's area comes out a little above 144.
        var square = new PolylineCurve(new[] { new Point3d(2000, 2000, 0), new Point3d(14000, 2000, 0), new Point3d(14000, 14000, 0), new Point3d(2000, 14000, 0), new Point3d(2000, 2000, 0) });
        RegionCurveFactory.AddRegionCurve(doc, square, lawn.Id, lawn.Name);

        Dictionary<int, (string Type, string Args)> Export(bool ifc4x3, bool split, out string text)
        {
            string path = Path.Combine(Path.GetTempPath(), $"lag-{Guid.NewGuid():N}.ifc");
            var settings = new PluginSettings.IfcExportSettings { UseIfc4x3 = ifc4x3, SplitTerrainByMaterial = split };
            // Each export writes its own temp file, which is deleted once read, so the two schema
            // runs do not share output.
            IfcModelBuilder.ExportToFile(path, IfcExporter.ExportDocument(doc, settings));
            text = File.ReadAllText(path);
            var step = ReadStep(path);
            File.Delete(path);
            return step;
        }

        var x3 = Export(true, true, out string x3Text);
        Assert.Contains("FILE_SCHEMA(('IFC4X3_ADD2'));", x3Text);
        Assert.Equal(1, Count(x3, "IFCPAVEMENT"));
        Assert.Equal(0, Count(x3, "IFCSLAB"));
        // Per material: the lawn, classified, and the untagged rest; their areas in m² add up to the cut terrain's.
        Assert.Equal(2, Count(x3, "IFCGEOGRAPHICELEMENT"));
        Assert.Equal(2, Count(x3, "IFCMATERIAL"));
        Assert.Contains("IFCCLASSIFICATIONREFERENCE($,'Pr_45_31','Lawn'", x3Text);
        // Each region yields two GrossArea values, so [0] and [1] belong to one region and [2] and
        // [3] to the other.
        double[] areas = Values(x3, "GrossArea");   // per region: its property, then its quantity
        Assert.Equal(areas[0], areas[1], 6);
        Assert.Equal(areas[2], areas[3], 6);
        Assert.Contains(areas, a => a is > 144 and < 150);

        var ifc4 = Export(false, false, out string ifc4Text);
        Assert.Contains("FILE_SCHEMA(('IFC4'));", ifc4Text);
        Assert.Equal(1, Count(ifc4, "IFCSLAB"));
        Assert.Equal(0, Count(ifc4, "IFCPAVEMENT"));
        Assert.Equal(1, Count(ifc4, "IFCGEOGRAPHICELEMENT"));
        // Unsplit, the ground area equals the sum of the two regions' areas to 3 decimals.
        Assert.Equal(areas[0] + areas[2], Values(ifc4, "GroundArea").Single(), 3);
        // Coordinates, lengths, areas and volumes are metres however the document measures.
        Assert.Contains("IFCSIUNIT(*,.LENGTHUNIT.,$,.METRE.)", ifc4Text);
        var coordinates = ifc4.Values.Where(e => e.Type == "IFCCARTESIANPOINTLIST3D")
            .SelectMany(e => Regex.Matches(e.Args, @"-?[0-9.]+(?:E-?[0-9]+)?").Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)));
        // In millimetres these values would reach 31000; the −1 to 31 range proves they were
        // scaled to metres.
        Assert.All(coordinates, c => Assert.InRange(c, -1, 31));
        // The wall runs from (5, 5) to (12, 5): 7 m, or 7000 document millimetres.
        Assert.Equal(7, Values(ifc4, "Length").Single(), 6);
        Assert.Equal(0.15, Values(ifc4, "WallThickness").Single(), 6);
        Assert.InRange(Values(ifc4, "FillVolume").Single(), 100, 1000);
    }

    /// <summary>Cut and fill between a flat existing terrain and a plane that crosses it, as the export computes them: exact,
    /// the triangles that the zero line splits included.</summary>
    [Fact]
    public void CutAndFillOfAPlaneCrossingTheGroundAreExact()
    {
        Mesh Plane(Func<double, double> z)
        {
            var mesh = new Mesh();
            // Both triangles share the diagonal 0–2, and the zero line x = 5.1 crosses both, so
            // each is split.
            foreach (var (x, y) in new[] { (0.0, 0.0), (10.0, 0.0), (10.0, 10.0), (0.0, 10.0) })
                mesh.Vertices.Add(new Point3d(x, y, z(x)));
            mesh.Faces.AddFace(0, 1, 2);
            mesh.Faces.AddFace(0, 2, 3);
            return mesh;
        }

        // The design z = x − 5.1 lies below the flat ground for x < 5.1, giving cut 10 × 5.1² / 2
        // = 130.05, and above it beyond, giving fill 10 × 4.9² / 2 = 120.05.
        var result = DeviationMapper.CompareMeshes(Plane(x => 0), Plane(x => x - 5.1));
        Assert.Equal(10 * 5.1 * 5.1 / 2, result.CutVolume, 6);
        Assert.Equal(10 * 4.9 * 4.9 / 2, result.FillVolume, 6);
    }
}
