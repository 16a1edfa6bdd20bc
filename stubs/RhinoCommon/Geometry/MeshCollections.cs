// Stand-in for RhinoCommon (Rhino's API): Rhino.Geometry.Collections, the lists a Mesh exposes.
using System.Collections;
using System.Drawing;

namespace Rhino.Geometry.Collections
{
    /// <summary>
    /// Wrappers that give a Mesh's vertex, face, normal, colour and topology lists by reading and
    /// writing the mesh's own V, F, N, FN, C and Topo data in place rather than holding copies.
    /// Vertex and face edits mostly call m.Dirty(), and face edits also clear FN; the face-normal
    /// indexer then rebuilds FN whenever its count no longer matches the face count.
    /// </summary>
    public class MeshVertexList : IEnumerable<Point3f>
    {
        readonly Mesh m;
        internal MeshVertexList(Mesh mesh) { m = mesh; }
        public int Count => m.V.Count;

        public Point3f this[int index]
        {
            get { var p = m.V[index]; return new Point3f((float)p.X, (float)p.Y, (float)p.Z); }
            set { m.V[index] = new Point3d(value.X, value.Y, value.Z); m.Dirty(); }
        }

        public int Add(Point3d vertex) { m.V.Add(vertex); m.Dirty(); return m.V.Count - 1; }
        public int Add(Point3f vertex) => Add(new Point3d(vertex.X, vertex.Y, vertex.Z));
        public int Add(double x, double y, double z) => Add(new Point3d(x, y, z));
        public void AddVertices(IEnumerable<Point3f> vertices) { foreach (var v in vertices.ToList()) Add(v); }

        public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
        {
            bool n = !ignoreNormals && m.N.Count == m.V.Count, c = !ignoreAdditional && m.C.Count == m.V.Count;
            int before = m.V.Count;
            m.Merge(i => (m.V[i].X, m.V[i].Y, m.V[i].Z, n ? (m.N[i].X, m.N[i].Y, m.N[i].Z) : default, c ? m.C[i].ToArgb() : 0));
            m.FN.Clear();
            return m.V.Count < before;
        }

        /// <summary>Moves naked vertices that lie within distance of each other to their common average.</summary>
        public int Align(double distance, IEnumerable<bool> whichVertices)
        {
            var t = m.Topo;
            var which = whichVertices?.ToArray();
            var naked = new HashSet<int>();
            for (int e = 0; e < t.Edges.Count; e++)
                if (t.EdgeFaces[e].Count == 1)
                    foreach (int tv in new[] { t.Edges[e].Item1, t.Edges[e].Item2 })
                        foreach (int v in t.TvVerts[tv]) if (which == null || (v < which.Length && which[v])) naked.Add(v);
            var todo = naked.OrderBy(v => v).ToList();
            var done = new HashSet<int>();
            int moved = 0;
            foreach (int v in todo)
            {
                if (done.Contains(v)) continue;
                var group = todo.Where(w => !done.Contains(w) && m.V[w].DistanceTo(m.V[v]) <= distance).ToList();
                done.UnionWith(group);
                if (group.Count < 2) continue;
                var avg = new Vector3d();
                foreach (int w in group) avg += m.V[w] - new Point3d(0, 0, 0);
                var target = new Point3d(0, 0, 0) + avg / group.Count;
                foreach (int w in group)
                    if (m.V[w].DistanceTo(target) > 0) { m.V[w] = target; moved++; }
            }
            if (moved > 0) m.Dirty();
            return moved;
        }

        public IEnumerator<Point3f> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList
    {
        readonly Mesh m;
        internal MeshFaceList(Mesh mesh) { m = mesh; }
        public int Count => m.F.Count;
        public MeshFace this[int index] => m.F[index];
        public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(new MeshFace(vertex1, vertex2, vertex3));
        public int AddFace(MeshFace face) { m.F.Add(face); m.FN.Clear(); m.Dirty(); return m.F.Count - 1; }

        public bool SetFace(int index, int vertex1, int vertex2, int vertex3)
        {
            if (index < 0 || index >= m.F.Count) return false;
            m.F[index] = new MeshFace(vertex1, vertex2, vertex3);
            m.FN.Clear();
            m.Dirty();
            return true;
        }

        /// <summary>Removes faces whose corners repeat a vertex or a location; returns how many.</summary>
        public int CullDegenerateFaces()
        {
            int n = m.F.RemoveAll(f =>
            {
                var c = f.Corners;
                return c.Any(i => i < 0 || i >= m.V.Count) || c.Select(i => (m.V[i].X, m.V[i].Y, m.V[i].Z)).Distinct().Count() < c.Length;
            });
            if (n > 0) { m.FN.Clear(); m.Dirty(); }
            return n;
        }
    }

    public class MeshVertexNormalList
    {
        readonly Mesh m;
        internal MeshVertexNormalList(Mesh mesh) { m = mesh; }
        public int Count => m.N.Count;
        public Vector3f this[int index] => m.N[index];
        public int Add(Vector3f normal) { m.N.Add(normal); return m.N.Count - 1; }

        /// <summary>Vertex normals as the area-weighted average of the adjacent face normals.</summary>
        public bool ComputeNormals()
        {
            var sum = new Vector3d[m.V.Count];
            foreach (var f in m.F)
                foreach (var (a, b, c) in f.Triangles())
                {
                    var n = Vector3d.CrossProduct(m.V[b] - m.V[a], m.V[c] - m.V[a]);
                    foreach (int i in f.Corners) sum[i] += n;
                }
            m.N.Clear();
            foreach (var s in sum)
            {
                var n = s;
                m.N.Add(n.Unitize() ? Vector3f.From(n) : new Vector3f(0, 0, 1));
            }
            m.FaceNormals.ComputeFaceNormals();
            return m.F.Count > 0;
        }
    }

    public class MeshFaceNormalList
    {
        readonly Mesh m;
        internal MeshFaceNormalList(Mesh mesh) { m = mesh; }
        public int Count => m.FN.Count;

        public Vector3f this[int index]
        {
            get
            {
                if (m.FN.Count != m.F.Count) ComputeFaceNormals();
                return m.FN[index];
            }
        }

        public bool ComputeFaceNormals()
        {
            m.FN.Clear();
            foreach (var f in m.F) m.FN.Add(Vector3f.From(m.FaceNormal(f)));
            return true;
        }
    }

    public class MeshVertexColorList
    {
        readonly Mesh m;
        internal MeshVertexColorList(Mesh mesh) { m = mesh; }
        public int Count => m.C.Count;

        public Color this[int index]
        {
            get => m.C[index];
            set => m.C[index] = value;
        }

        public int Add(Color color) { m.C.Add(color); return m.C.Count - 1; }

        public bool SetColors(Color[] colors)
        {
            if (colors == null || colors.Length != m.V.Count) return false;
            m.C.Clear();
            m.C.AddRange(colors);
            return true;
        }
    }

    public class MeshTopologyEdgeList
    {
        readonly Topology t;
        internal MeshTopologyEdgeList(Topology topology) { t = topology; }
        public int Count => t.Edges.Count;
        public IndexPair GetTopologyVertices(int topologyEdgeIndex) => new(t.Edges[topologyEdgeIndex].Item1, t.Edges[topologyEdgeIndex].Item2);
        public int[] GetConnectedFaces(int topologyEdgeIndex) => t.EdgeFaces[topologyEdgeIndex].ToArray();
        public int[] GetEdgesForFace(int faceIndex) => t.FaceEdges[faceIndex];

        public Line EdgeLine(int topologyEdgeIndex)
        {
            var (a, b) = t.Edges[topologyEdgeIndex];
            return new Line(t.At(a), t.At(b));
        }
    }

    public class MeshTopologyVertexList
    {
        readonly Topology t;
        internal MeshTopologyVertexList(Topology topology) { t = topology; }
        /// <summary>
        /// This stub's topology vertex list offers only MeshVertexIndices, unlike RhinoCommon's,
        /// which also has a count, an indexer and more lookups.
        /// </summary>
        public int[] MeshVertexIndices(int topologyVertexIndex) => t.TvVerts[topologyVertexIndex];
    }
}
