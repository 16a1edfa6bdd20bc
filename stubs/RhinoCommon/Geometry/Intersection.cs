// Stand-in for RhinoCommon (Rhino's API): Rhino.Geometry.Intersect.Intersection (mesh against line and ray).
namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>Points where the finite line crosses the mesh faces, sorted along the line.</summary>
        public static Point3d[] MeshLine(Mesh mesh, Line line)
        {
            var hits = Hits(mesh, line.From, line.To - line.From, 1.0);
            var pts = new List<Point3d>();
            foreach (double t in hits.OrderBy(t => t))
            {
                var p = new Ray3d(line.From, line.To - line.From).PointAt(t);
                if (pts.Count == 0 || pts[^1].DistanceTo(p) > RhinoMath.ZeroTolerance) pts.Add(p);
            }
            return pts.ToArray();
        }

        /// <summary>Ray parameter of the first hit (point = position + t·direction), or -1 on a miss.</summary>
        public static double MeshRay(Mesh mesh, Ray3d ray)
        {
            var hits = Hits(mesh, ray.Position, ray.Direction);
            return hits.Count > 0 ? hits.Min() : -1.0;
        }

        // parameters t >= 0 where origin + t·dir meets a face (Möller–Trumbore, edges included); for a line
        // (maxT finite) only the triangles whose grid cells its plan extent touches are tried
        static List<double> Hits(Mesh mesh, Point3d origin, Vector3d dir, double maxT = double.PositiveInfinity)
        {
            var result = new List<double>();
            if (mesh == null || mesh.F.Count == 0) return result;
            var end = origin + dir * (double.IsInfinity(maxT) ? 0 : maxT);
            var tris = double.IsInfinity(maxT) ? TriangleGrid.All(mesh)
                : (mesh.Grid ??= new TriangleGrid(mesh)).Near(Math.Min(origin.X, end.X), Math.Min(origin.Y, end.Y), Math.Max(origin.X, end.X), Math.Max(origin.Y, end.Y));
            const double eps = 1e-12;
            foreach (var (_, a, b, c) in tris)
            {
                Point3d p0 = mesh.V[a];
                Vector3d e1 = mesh.V[b] - p0, e2 = mesh.V[c] - p0;
                var pv = Vector3d.CrossProduct(dir, e2);
                double det = e1 * pv;
                if (Math.Abs(det) < eps * Math.Max(1, e1.Length * e2.Length * dir.Length)) continue;
                var tv = origin - p0;
                double u = tv * pv / det;
                if (u < -1e-9 || u > 1 + 1e-9) continue;
                var qv = Vector3d.CrossProduct(tv, e1);
                double v = dir * qv / det;
                if (v < -1e-9 || u + v > 1 + 1e-9) continue;
                double t = e2 * qv / det;
                if (t >= 0 && t <= maxT) result.Add(t);
            }
            return result;
        }
    }
}

namespace Rhino.Geometry
{
    /// <summary>A plan (XY) grid of a mesh's triangles (face, a, b, c), for line and closest-point queries;
    /// dropped when the mesh changes.</summary>
    internal sealed class TriangleGrid
    {
        internal readonly double x0, y0, cell;
        readonly int nx, ny;
        readonly List<(int, int, int, int)>[] cells;

        internal static IEnumerable<(int, int, int, int)> All(Mesh m) =>
            m.F.SelectMany((f, i) => f.Triangles().Select(t => (i, t.Item1, t.Item2, t.Item3)));

        internal TriangleGrid(Mesh m)
        {
            var tris = All(m).ToList();
            var bb = m.GetBoundingBox(true);
            x0 = bb.Min.X; y0 = bb.Min.Y;
            int k = Math.Max(1, (int)Math.Sqrt(tris.Count));
            cell = Math.Max(Math.Max(bb.Diagonal.X, bb.Diagonal.Y) / k, 1e-9);
            nx = Math.Min(k, (int)(bb.Diagonal.X / cell)) + 1;
            ny = Math.Min(k, (int)(bb.Diagonal.Y / cell)) + 1;
            cells = new List<(int, int, int, int)>[nx * ny];
            foreach (var t in tris)
            {
                var (_, a, b, c) = t;
                foreach (int i in Cells(Math.Min(m.V[a].X, Math.Min(m.V[b].X, m.V[c].X)), Math.Min(m.V[a].Y, Math.Min(m.V[b].Y, m.V[c].Y)),
                                        Math.Max(m.V[a].X, Math.Max(m.V[b].X, m.V[c].X)), Math.Max(m.V[a].Y, Math.Max(m.V[b].Y, m.V[c].Y))))
                    (cells[i] ??= new()).Add(t);
            }
        }

        IEnumerable<int> Cells(double xa, double ya, double xb, double yb)
        {
            int i0 = Clamp((xa - x0) / cell, nx), i1 = Clamp((xb - x0) / cell, nx);
            int j0 = Clamp((ya - y0) / cell, ny), j1 = Clamp((yb - y0) / cell, ny);
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++) yield return j * nx + i;
        }

        static int Clamp(double v, int n) => (int)Math.Clamp(Math.Floor(v), 0, n - 1);

        internal IEnumerable<(int, int, int, int)> Near(double xa, double ya, double xb, double yb) =>
            Cells(xa - cell * 1e-6, ya - cell * 1e-6, xb + cell * 1e-6, yb + cell * 1e-6).SelectMany(i => cells[i] ?? new()).Distinct();

        /// <summary>Triangles of the cells r rings around the cell of (x, y); null once the ring leaves the grid.</summary>
        internal IEnumerable<(int, int, int, int)> Ring(double x, double y, int r)
        {
            int ci = Clamp((x - x0) / cell, nx), cj = Clamp((y - y0) / cell, ny);
            if (r > Math.Max(Math.Max(ci, nx - 1 - ci), Math.Max(cj, ny - 1 - cj))) return null;
            var result = new List<(int, int, int, int)>();
            for (int j = cj - r; j <= cj + r; j++)
                for (int i = ci - r; i <= ci + r; i++)
                    if (i >= 0 && j >= 0 && i < nx && j < ny && (Math.Abs(i - ci) == r || Math.Abs(j - cj) == r) && cells[j * nx + i] != null)
                        result.AddRange(cells[j * nx + i]);
            return result;
        }
    }
}
