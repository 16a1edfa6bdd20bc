// Stand-in for Rhino (the application): the built-in commands a user draws input with. Each prints the
// id of what it adds.
using System.Globalization;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RhinoHost
{
    /// <summary>Point objects, one per answer, until Enter.</summary>
    class PointCommand : Command
    {
        public override string EnglishName => "Point";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var gp = new GetPoint();
            gp.SetCommandPrompt("Location of point object");
            gp.AcceptNothing(true);
            while (true)
            {
                var result = gp.Get();
                if (result == GetResult.Nothing) break;
                if (result != GetResult.Point) return Result.Cancel;
                // Each point's object id is printed to the command line, which Rhino's Point
                // command does not do.
                RhinoApp.WriteLine(doc.Objects.Add(new Point(gp.Point()), null).ToString());
            }
            doc.Views.Redraw();
            return Result.Success;
        }
    }

    /// <summary>A polyline through the points given until Enter; `C` closes it.</summary>
    class PolylineCommand : Command
    {
        public override string EnglishName => "Polyline";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var points = new List<Point3d>();
            while (true)
            {
                var line = CommandLine.ReadLine(points.Count == 0 ? "Start of polyline" : "Next point of polyline. Press Enter when done ( Close=C )");
                if (line == null || line.Equals("Cancel", StringComparison.OrdinalIgnoreCase)) return Result.Cancel;
                if (line.Length == 0) break;
                if (line.Equals("C", StringComparison.OrdinalIgnoreCase) && points.Count >= 3)
                {
                    points.Add(points[0]);
                    break;
                }
                if (CommandLine.TryParsePoint(line, out var point)) points.Add(point);
                else RhinoApp.WriteLine("Invalid input: " + line);
            }
            if (points.Count < 2) return Result.Nothing;
            RhinoApp.WriteLine(doc.Objects.AddCurve(new PolylineCurve(points), null).ToString());
            doc.Views.Redraw();
            return Result.Success;
        }
    }

    /// <summary>A mesh from an OBJ file's `v` and `f` lines (faces of more than four corners become fans).</summary>
    class ImportCommand : Command
    {
        public override string EnglishName => "Import";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var path = CommandLine.ReadLine("Name of the file to import");
            if (string.IsNullOrEmpty(path) || path.Equals("Cancel", StringComparison.OrdinalIgnoreCase)) return Result.Cancel;
            if (!File.Exists(path))
            {
                RhinoApp.WriteLine("File not found: " + path);
                return Result.Failure;
            }
            var mesh = new Mesh();
            foreach (var raw in File.ReadLines(path))
            {
                // Only v and f lines are read, so texture coordinates, normals, groups and
                // materials in the file are dropped, and no other format is read; Rhino's Import
                // reads many formats and more of an OBJ file.
                var parts = raw.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 4 && parts[0] == "v")
                    mesh.Vertices.Add(Number(parts[1]), Number(parts[2]), Number(parts[3]));
                else if (parts.Length >= 4 && parts[0] == "f")
                {
                    var corners = parts.Skip(1).Select(p => int.Parse(p.Split('/')[0], CultureInfo.InvariantCulture))
                        .Select(i => i < 0 ? mesh.Vertices.Count + i : i - 1).ToArray();
                    if (corners.Length == 4) mesh.Faces.AddFace(new MeshFace(corners[0], corners[1], corners[2], corners[3]));
                    else for (int i = 1; i + 1 < corners.Length; i++) mesh.Faces.AddFace(corners[0], corners[i], corners[i + 1]);
                }
            }
            if (mesh.Faces.Count == 0)
            {
                RhinoApp.WriteLine("No mesh faces in " + path);
                return Result.Failure;
            }
            mesh.Normals.ComputeNormals();
            RhinoApp.WriteLine(doc.Objects.AddMesh(mesh).ToString());
            doc.Views.Redraw();
            return Result.Success;
        }

        static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
    }

    class ExitCommand : Command
    {
        public override string EnglishName => "Exit";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // This only sets the flag that ends the host loop and asks nothing about saving,
            // unlike Rhino's Exit, which prompts to save changes before closing.
            Program.Exiting = true;
            return Result.Success;
        }
    }
}
