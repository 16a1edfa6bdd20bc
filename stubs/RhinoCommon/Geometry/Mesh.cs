// Stand-in for RhinoCommon (Rhino's API): Rhino.Geometry.Mesh, MeshFace, MeshPoint.
// Vertices are kept in double precision; topology is derived on demand (coincident vertices share a topology vertex).
using System.Drawing;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public struct MeshFace
    {
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public bool IsQuad => C != D;
        public bool IsTriangle => C == D;
        internal int[] Corners => IsQuad ? new[] { A, B, C, D } : new[] { A, B, C };
        internal IEnumerable<(int, int, int)> Triangles()
        {
            yield return (A, B, C);
            if (IsQuad) yield return (A, C, D);
        }
    }

    public class MeshPoint
    {
        public int FaceIndex { get; internal set; }
        public Point3d Point { get; internal set; }
        public double[] T { get; internal set; }
    }

    public class Mesh : GeometryBase
    {
        internal readonly List<Point3d> V = new();
        internal readonly List<MeshFace> F = new();
        internal readonly List<Vector3f> N = new();
        internal readonly List<Vector3f> FN = new();
        internal readonly List<Color> C = new();
        Topology topo;

        public Mesh()
        {
            Vertices = new MeshVertexList(this);
            Faces = new MeshFaceList(this);
            Normals = new MeshVertexNormalList(this);
            FaceNormals = new MeshFaceNormalList(this);
            VertexColors = new MeshVertexColorList(this);
        }

        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshVertexNormalList Normals { get; }
        public MeshFaceNormalList FaceNormals { get; }
        public MeshVertexColorList VertexColors { get; }
        public MeshTopologyEdgeList TopologyEdges => new(Topo);
        public MeshTopologyVertexList TopologyVertices => new(Topo);

        internal TriangleGrid Grid;
        internal void Dirty() { topo = null; Grid = null; }
        internal Topology Topo => topo ??= new Topology(this);

        public Mesh DuplicateMesh() => (Mesh)Duplicate();

        public void Append(Mesh other)
        {
            int off = V.Count;
            bool normals = N.Count == V.Count && other.N.Count == other.V.Count;
            bool colors = C.Count == V.Count && other.C.Count == other.V.Count;
            V.AddRange(other.V);
            foreach (var f in other.F) F.Add(new MeshFace(f.A + off, f.B + off, f.C + off, f.D + off));
            if (normals) N.AddRange(other.N); else N.Clear();
            if (colors) C.AddRange(other.C); else C.Clear();
            FN.Clear();
            Dirty();
        }

        /// <summary>Drops faces with bad indices and vertices that no face uses.</summary>
        public bool Compact()
        {
            F.RemoveAll(f => f.Corners.Any(i => i < 0 || i >= V.Count));
            var used = new bool[V.Count];
            foreach (var f in F) foreach (int i in f.Corners) used[i] = true;
            Remap(i => used[i] ? i : -1);
            return true;
        }

        /// <summary>Merges the vertices that key to the same value; keeps the first of each group.</summary>
        internal void Merge(Func<int, object> key)
        {
            var first = new Dictionary<object, int>();
            Remap(i => { var k = key(i); if (!first.TryGetValue(k, out int j)) first[k] = j = i; return j; });
        }

        // map: old vertex -> old vertex it becomes (itself to keep, -1 to drop); renumbers all per-vertex data.
        void Remap(Func<int, int> map)
        {
            int n = V.Count;
            var target = new int[n];
            var index = new int[n];
            int kept = 0;
            for (int i = 0; i < n; i++)
            {
                target[i] = map(i);
                index[i] = target[i] == i ? kept++ : -1;
            }
            int New(int i) => target[i] < 0 ? -1 : index[target[i]];
            for (int k = 0; k < F.Count; k++)
            {
                var f = F[k];
                F[k] = new MeshFace(New(f.A), New(f.B), New(f.C), New(f.D));
            }
            F.RemoveAll(f => f.A < 0 || f.B < 0 || f.C < 0 || f.D < 0);
            Keep(V, target); Keep(N, target); Keep(C, target);
            Dirty();
        }

        static void Keep<T>(List<T> list, int[] target)
        {
            if (list.Count != target.Length) { list.Clear(); return; }
            var kept = new List<T>();
            for (int i = 0; i < target.Length; i++) if (target[i] == i) kept.Add(list[i]);
            list.Clear();
            list.AddRange(kept);
        }

        /// <summary>Joins coincident vertices (the angle tolerance is not applied: every call site welds at pi).</summary>
        public void Weld(double angleToleranceRadians)
        {
            bool normals = N.Count == V.Count;
            Merge(i => (V[i].X, V[i].Y, V[i].Z));
            if (normals) Normals.ComputeNormals();
        }

        public void Flip(bool vertices, bool normals, bool faces)
        {
            if (vertices) for (int i = 0; i < N.Count; i++) N[i] = Vector3f.From(-N[i].D);
            if (normals) for (int i = 0; i < FN.Count; i++) FN[i] = Vector3f.From(-FN[i].D);
            if (faces)
            {
                for (int i = 0; i < F.Count; i++) F[i] = Reversed(F[i]);
                Dirty();
            }
        }

        static MeshFace Reversed(MeshFace f) => f.IsQuad ? new MeshFace(f.A, f.D, f.C, f.B) : new MeshFace(f.A, f.C, f.B);

        /// <summary>Orients faces consistently with their neighbours across shared edges; returns the number flipped.</summary>
        public int UnifyNormals()
        {
            var t = Topo;
            var seen = new bool[F.Count];
            int flipped = 0;
            for (int s = 0; s < F.Count; s++)
            {
                if (seen[s]) continue;
                seen[s] = true;
                var queue = new Queue<int>();
                var part = new List<int>();
                int partFlips = 0;
                queue.Enqueue(s);
                while (queue.Count > 0)
                {
                    int f = queue.Dequeue();
                    part.Add(f);
                    foreach (int e in t.FaceEdges[f])
                        foreach (int g in t.EdgeFaces[e])
                        {
                            if (seen[g]) continue;
                            seen[g] = true;
                            if (t.SameDirection(f, g, e)) { F[g] = Reversed(F[g]); partFlips++; }
                            queue.Enqueue(g);
                        }
                }
                // keep the orientation most faces of the piece already had
                if (partFlips * 2 > part.Count)
                {
                    foreach (int f in part) F[f] = Reversed(F[f]);
                    partFlips = part.Count - partFlips;
                }
                flipped += partFlips;
            }
            if (flipped > 0)
            {
                Dirty();
                if (FN.Count > 0) FaceNormals.ComputeFaceNormals();
                if (N.Count > 0) Normals.ComputeNormals();
            }
            return flipped;
        }

        internal Vector3d FaceNormal(MeshFace f)
        {
            var n = f.IsQuad ? Vector3d.CrossProduct(V[f.C] - V[f.A], V[f.D] - V[f.B])
                             : Vector3d.CrossProduct(V[f.B] - V[f.A], V[f.C] - V[f.A]);
            n.Unitize();
            return n;
        }

        public Vector3d NormalAt(int faceIndex, double t0, double t1, double t2, double t3)
        {
            var f = F[faceIndex];
            if (N.Count != V.Count) return FaceNormal(f);
            var n = N[f.A].D * t0 + N[f.B].D * t1 + N[f.C].D * t2 + (f.IsQuad ? N[f.D].D * t3 : Vector3d.Zero);
            n.Unitize();
            return n;
        }

        /// <summary>The closest point on the faces; null when none is within maximumDistance (0 or less = no limit).</summary>
        public MeshPoint ClosestMeshPoint(Point3d testPoint, double maximumDistance)
        {
            MeshPoint best = null;
            double bestD = maximumDistance > 0 ? maximumDistance * maximumDistance : double.MaxValue;
            if (F.Count == 0) return null;
            var grid = Grid ??= new TriangleGrid(this);
            IEnumerable<(int, int, int, int)> ring;
            // rings of plan cells outwards; a cell r rings away is at least (r-1) cells from the test point
            for (int r = 0; (ring = grid.Ring(testPoint.X, testPoint.Y, r)) != null; r++)
            {
                double gap = (r - 1) * grid.cell;
                if (r > 1 && gap * gap > bestD) break;
                foreach (var (fi, a, b, c) in ring)
                {
                    var (p, u, v, w) = ClosestOnTriangle(testPoint, V[a], V[b], V[c]);
                    double d = testPoint.DistanceToSquared(p);
                    if (d > bestD || (best != null && d == bestD)) continue;
                    bestD = d;
                    var corners = F[fi].Corners;
                    var T = new double[4];
                    T[Array.IndexOf(corners, a)] += u;
                    T[Array.IndexOf(corners, b)] += v;
                    T[Array.IndexOf(corners, c)] += w;
                    best = new MeshPoint { FaceIndex = fi, Point = p, T = T };
                }
            }
            return best;
        }

        // Closest point of triangle abc to p, with its barycentric weights (Ericson, Real-Time Collision Detection 5.1.5).
        internal static (Point3d, double, double, double) ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) return (a, 1, 0, 0);
            Vector3d bp = p - b;
            double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) return (b, 0, 1, 0);
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) { double t = d1 / (d1 - d3); return (a + ab * t, 1 - t, t, 0); }
            Vector3d cp = p - c;
            double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) return (c, 0, 0, 1);
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) { double t = d2 / (d2 - d6); return (a + ac * t, 1 - t, 0, t); }
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
            {
                double t = (d4 - d3) / (d4 - d3 + (d5 - d6));
                return (b + (c - b) * t, 0, 1 - t, t);
            }
            double den = va + vb + vc;
            if (!(Math.Abs(den) > 0)) return (a, 1, 0, 0);
            double v = vb / den, w = vc / den;
            return (a + ab * v + ac * w, 1 - v - w, v, w);
        }

        /// <summary>Naked edges (used by one face) chained into polylines; null when there are none.</summary>
        public Polyline[] GetNakedEdges()
        {
            var t = Topo;
            var edges = Enumerable.Range(0, t.Edges.Count).Where(e => t.EdgeFaces[e].Count == 1).ToList();
            if (edges.Count == 0) return null;
            var result = new List<Polyline>();
            foreach (var chain in Topology.Chain(edges.Select(e => t.Edges[e])))
                result.Add(new Polyline(chain.Select(t.At)));
            return result.ToArray();
        }

        /// <summary>Sections of the mesh by planes perpendicular to contourStart→contourEnd, every interval from the start.</summary>
        public static Curve[] CreateContourCurves(Mesh meshToContour, Point3d contourStart, Point3d contourEnd, double interval, double tolerance)
        {
            // The tolerance argument is never read in this stub, while Rhino's contouring uses it.
            var m = meshToContour;
            var dir = contourEnd - contourStart;
            double len = dir.Length;
            if (m == null || !(interval > 0) || !dir.Unitize()) return Array.Empty<Curve>();
            var t = m.Topo;
            var h = m.V.Select(p => (p - contourStart) * dir).ToArray();
            int levels = (int)Math.Floor(len / interval + 1e-9);
            var segs = new Dictionary<int, List<((int, int), (int, int))>>();
            foreach (var f in m.F)
                foreach (var (a, b, c) in f.Triangles())
                {
                    double lo = Math.Min(h[a], Math.Min(h[b], h[c])), hi = Math.Max(h[a], Math.Max(h[b], h[c]));
                    for (int k = Math.Max(0, (int)Math.Ceiling(lo / interval)); k <= levels && k * interval <= hi; k++)
                    {
                        double s = k * interval;
                        var cut = new List<(int, int)>();
                        foreach (var (u, w) in new[] { (a, b), (b, c), (c, a) })
                            if ((h[u] >= s) != (h[w] >= s)) cut.Add(t.Tv[u] < t.Tv[w] ? (u, w) : (w, u));
                        if (cut.Count != 2) continue;
                        if (!segs.TryGetValue(k, out var list)) segs[k] = list = new();
                        list.Add((cut[0], cut[1]));
                    }
                }
            var curves = new List<Curve>();
            foreach (var (k, list) in segs.OrderBy(p => p.Key))
            {
                double s = k * interval;
                Point3d At((int u, int w) e)
                {
                    double f = (s - h[e.u]) / (h[e.w] - h[e.u]);
                    return m.V[e.u] + (m.V[e.w] - m.V[e.u]) * f;
                }
                // chain by topological edge, so that unwelded neighbours still join
                var keys = list.Select(p => (t.Key(p.Item1), t.Key(p.Item2))).ToList();
                var where = new Dictionary<(int, int), (int, int)>();
                foreach (var p in list) { where[t.Key(p.Item1)] = p.Item1; where[t.Key(p.Item2)] = p.Item2; }
                foreach (var chain in Topology.Chain(keys))
                {
                    var pts = new List<Point3d>();
                    foreach (var key in chain)
                    {
                        var p = At(where[key]);
                        if (pts.Count == 0 || pts[^1].DistanceTo(p) > RhinoMath.ZeroTolerance) pts.Add(p);
                    }
                    if (pts.Count >= 2) curves.Add(new PolylineCurve(pts));
                }
            }
            return curves.ToArray();
        }

        private protected override GeometryBase Copy()
        {
            var m = new Mesh();
            m.V.AddRange(V); m.F.AddRange(F); m.N.AddRange(N); m.FN.AddRange(FN); m.C.AddRange(C);
            return m;
        }

        private protected override IEnumerable<Point3d> Locations() => V;

        private protected override void Map(Func<Point3d, Point3d> f)
        {
            for (int i = 0; i < V.Count; i++) V[i] = f(V[i]);
            if (FN.Count > 0) FaceNormals.ComputeFaceNormals();
            if (N.Count > 0) Normals.ComputeNormals();
            Dirty();
        }

        private protected override string Problem()
        {
            if (V.Count == 0) return "Mesh has no vertices.";
            if (F.Count == 0) return "Mesh has no faces.";
            int bad = F.FindIndex(f => f.Corners.Any(i => i < 0 || i >= V.Count));
            if (bad >= 0) return $"Mesh face {bad} has an invalid vertex index.";
            int badV = V.FindIndex(p => !p.IsValid);
            return badV >= 0 ? $"Mesh vertex {badV} is not valid." : null;
        }
    }

    /// <summary>Topology of a mesh: vertices grouped by location, and the edges between those groups.</summary>
    internal sealed class Topology
    {
        internal readonly int[] Tv;                       // mesh vertex -> topology vertex
        internal readonly List<int[]> TvVerts = new();    // topology vertex -> mesh vertices
        internal readonly List<(int, int)> Edges = new(); // topology edge -> (tv, tv), smaller first
        internal readonly List<List<int>> EdgeFaces = new();
        internal readonly int[][] FaceEdges;
        readonly Mesh m;

        internal Topology(Mesh mesh)
        {
            m = mesh;
            Tv = new int[m.V.Count];
            var byPos = new Dictionary<(double, double, double), int>();
            var groups = new List<List<int>>();
            for (int i = 0; i < m.V.Count; i++)
            {
                var p = (m.V[i].X, m.V[i].Y, m.V[i].Z);
                if (!byPos.TryGetValue(p, out int g)) { byPos[p] = g = groups.Count; groups.Add(new List<int>()); }
                groups[g].Add(i);
                Tv[i] = g;
            }
            TvVerts.AddRange(groups.Select(g => g.ToArray()));
            var edgeOf = new Dictionary<(int, int), int>();
            FaceEdges = new int[m.F.Count][];
            for (int f = 0; f < m.F.Count; f++)
            {
                var c = m.F[f].Corners;
                var list = new List<int>();
                for (int k = 0; k < c.Length; k++)
                {
                    var key = Key((c[k], c[(k + 1) % c.Length]));
                    if (key.Item1 == key.Item2) continue;
                    if (!edgeOf.TryGetValue(key, out int e)) { edgeOf[key] = e = Edges.Count; Edges.Add(key); EdgeFaces.Add(new List<int>()); }
                    if (!EdgeFaces[e].Contains(f)) EdgeFaces[e].Add(f);
                    list.Add(e);
                }
                FaceEdges[f] = list.ToArray();
            }
        }

        internal Point3d At(int tv) => m.V[TvVerts[tv][0]];
        internal (int, int) Key((int u, int w) e) => Tv[e.u] < Tv[e.w] ? (Tv[e.u], Tv[e.w]) : (Tv[e.w], Tv[e.u]);

        // whether faces f and g run along edge e in the same direction (i.e. are inconsistently oriented)
        internal bool SameDirection(int f, int g, int e) => Dir(f, e) == Dir(g, e);

        int Dir(int f, int e)
        {
            var c = m.F[f].Corners;
            for (int k = 0; k < c.Length; k++)
            {
                int a = Tv[c[k]], b = Tv[c[(k + 1) % c.Length]];
                if ((a, b) == Edges[e]) return 1;
                if ((b, a) == Edges[e]) return -1;
            }
            return 0;
        }

        /// <summary>Chains undirected links into node sequences (closed chains repeat their first node).</summary>
        internal static List<List<T>> Chain<T>(IEnumerable<(T, T)> links)
        {
            var adj = new Dictionary<T, List<int>>();
            var list = links.ToList();
            for (int i = 0; i < list.Count; i++)
                foreach (var n in new[] { list[i].Item1, list[i].Item2 })
                {
                    if (!adj.TryGetValue(n, out var l)) adj[n] = l = new List<int>();
                    l.Add(i);
                }
            var used = new bool[list.Count];
            var result = new List<List<T>>();
            // open chains start at nodes of odd degree, then the remaining loops
            var starts = adj.Where(p => p.Value.Count % 2 == 1).Select(p => p.Key).Concat(list.Select(l => l.Item1)).ToList();
            foreach (var start in starts)
            {
                while (adj[start].Any(i => !used[i]))
                {
                    var chain = new List<T> { start };
                    var node = start;
                    int next;
                    while ((next = adj[node].FirstOrDefault(i => !used[i], -1)) >= 0)
                    {
                        used[next] = true;
                        node = EqualityComparer<T>.Default.Equals(list[next].Item1, node) ? list[next].Item2 : list[next].Item1;
                        chain.Add(node);
                    }
                    result.Add(chain);
                }
            }
            return result;
        }
    }
}
