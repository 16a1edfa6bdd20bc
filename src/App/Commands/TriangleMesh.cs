/*
 * Builds and edits a constrained Delaunay triangulation stored as triangles with symmetric
 * neighbour cursors and per-edge subsegments, where the Dummy triangle stands for everything
 * outside the mesh. Build registers and merges input points, triangulates the distinct ones
 * incrementally in Hilbert order, forces each input segment into the mesh by walking across it and
 * refilling the crossed triangles, then lets Carve remove the outside and the holes. Refine runs
 * after Build and splits encroached segments and poor triangles by adding Steiner vertices. Every
 * topological change goes through NewTriangle, Kill, Set, Link, Bond and SetSegment, which keep
 * neighbour links, shared segments and each vertex's Edge cursor consistent. Triangles are deleted
 * lazily by clearing their vertices and purged when Triangles is read; during Refine the touched
 * list collects each created or flipped triangle so it can be checked again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using App.RampRules;

// The plug-in's triangulation engine: incremental Delaunay insertion with edge flips, constraint segments
// by flipping, removal of holes and of the outside, vertex deletion and Ruppert-style refinement.
namespace App.Commands
{
    /// <summary>
    /// Outcome of InsertVertex: Duplicate when the point has the exact coordinates of a mesh
    /// vertex, Violating when it lies outside the mesh or on a segment that CanSplit refuses to
    /// split.
    /// </summary>
    public enum InsertResult
    {
        Successful = 0,
        Violating = 1,
        Duplicate = 2,
    }

    /// <summary>
    /// Build sets the mode to 0 or 1 from TriangulationOptions.SplitBoundary; CanSplit reads it
    /// both for InsertVertex and for every split made by Refine.
    /// </summary>
    public sealed class MeshBehavior
    {
        // 0: an inserted vertex may split any segment; 1: not a segment on the mesh boundary; 2: no segment.
        public int SplitMode { get; private set; }

        public void SetSplitMode(int mode) => SplitMode = mode;
    }

    /// <summary>
    /// Remembers where the last successful InsertVertex ended, so the next call can start its walk
    /// near it when the caller passes an unusable cursor.
    /// </summary>
    public sealed class PointLocator
    {
        internal EdgeCursor Recent;

        /// <summary>
        /// A default cursor has no triangle, which makes Locate start from AnyTriangle instead.
        /// </summary>
        public void Reset() => Recent = default;
    }

    /// <summary>
    /// Invariants kept by the private helpers: vertices of a live triangle run counter-clockwise,
    /// Neighbors is symmetric (a→b in one triangle is b→a in the other), and a subsegment sits in
    /// Segments on both sides of its edge.
    /// </summary>
    public sealed class TriangleMesh : IReportWriter
    {
        /// <summary>
        /// Result of Locate; Blocked occurs only when the walk was told to stop at segments and
        /// would have crossed one.
        /// </summary>
        private enum Where { InTriangle, OnEdge, OnVertex, Outside, Blocked }

        /// <summary>
        /// One edge a→b of a region's boundary as seen from inside the region, together with the
        /// cursor on its far side and the subsegment on it, so that a new triangle can be attached
        /// to it by Link. For the outside A and B are null; only Outer and Segment are used then.
        /// </summary>
        private readonly struct Rim
        {
            public Rim(Vertex2D a, Vertex2D b, EdgeCursor outer, FaceRecord segment)
            {
                A = a;
                B = b;
                Outer = outer;
                Segment = segment;
            }

            public Vertex2D A { get; }
            public Vertex2D B { get; }
            public EdgeCursor Outer { get; }
            public FaceRecord Segment { get; }
        }

        /// <summary>
        /// Edge i of a triangle runs from V[Next[i]] to V[Prev[i]]; a cursor with orientation
        /// Prev[i] therefore has V[i] as its origin.
        /// </summary>
        private static readonly int[] Next = { 1, 2, 0 };
        private static readonly int[] Prev = { 2, 0, 1 };

        /// <summary>
        /// Also holds killed triangles until the Triangles getter purges them; deadCount counts
        /// those waiting.
        /// </summary>
        private readonly List<TriangleFace> triangles = new List<TriangleFace>();
        private readonly InCircleTester predicates = InCircleTester.GetDefault();
        private int deadCount;
        /// <summary>
        /// Clear resets neither this counter nor nextSegmentId, so ids keep growing across builds;
        /// Paths compares ids only between live triangles.
        /// </summary>
        private int nextTriangleId;
        private int nextSegmentId;
        /// <summary>
        /// Non-null only while Refine runs; NewTriangle and Flip append to it so that Refine can
        /// queue the changed triangles again.
        /// </summary>
        private List<TriangleFace> touched;

        public TriangleMesh()
        {
            // The outside triangle has Id -1 and points to itself, so walking across any boundary
            // edge lands on it and Slice reports null there.
            Dummy = new TriangleFace { Id = -1 };
            for (int i = 0; i < 3; i++)
                Dummy.Neighbors[i] = new EdgeCursor(Dummy, 0);
        }

        // The outside: every boundary edge has it as neighbour; Neighbors[0] holds a boundary edge of the mesh.
        public TriangleFace Dummy { get; }
        /// <summary>
        /// Keyed by Id; besides mesh vertices it holds the Undead duplicates found by Build and
        /// every Steiner point made by AddSteiner.
        /// </summary>
        public Dictionary<int, Vertex2D> Vertices { get; } = new Dictionary<int, Vertex2D>();
        public Dictionary<int, FaceRecord> SubSegments { get; } = new Dictionary<int, FaceRecord>();
        public List<HullPoint> Holes { get; } = new List<HullPoint>();
        public MeshBehavior Behavior { get; } = new MeshBehavior();
        public PointLocator Locator { get; } = new PointLocator();
        public int NextVertexId { get; set; }

        // The vertices of an enclosing triangle, for engines that build inside one. This one grows the
        // convex hull instead, so there are none.
        public Vertex2D InfVertex1 => null;
        public Vertex2D InfVertex2 => null;
        public Vertex2D InfVertex3 => null;

        /// <summary>
        /// True once any edge carries a subsegment, including the halves created by splitting.
        /// </summary>
        public bool CheckSegments => SubSegments.Count > 0;

        /// <summary>
        /// Reading this property purges killed triangles; private code that iterates the raw list
        /// must skip them with EdgeCursor.IsDead.
        /// </summary>
        public ICollection<TriangleFace> Triangles
        {
            get
            {
                if (deadCount > 0)
                {
                    triangles.RemoveAll(EdgeCursor.IsDead);
                    deadCount = 0;
                }
                return triangles;
            }
        }

        /// <summary>
        /// Counts edges whose neighbour is the outside, that is the boundary edges left after
        /// Carve; it purges dead triangles first.
        /// </summary>
        public int HullSize
        {
            get
            {
                int count = 0;
                foreach (TriangleFace t in Triangles)
                    for (int i = 0; i < 3; i++)
                        if (t.Neighbors[i].Triangle == Dummy) count++;
                return count;
            }
        }

        /// <summary>
        /// Undead marks a point that Build found at the exact coordinates of an earlier one; it
        /// stays in Vertices but belongs to no triangle.
        /// </summary>
        public int UndeadCount
        {
            get
            {
                int count = 0;
                foreach (Vertex2D v in Vertices.Values)
                    if (v.Kind == Priority.Undead) count++;
                return count;
            }
        }

        public ICollection<Vertex2D> Rows => Vertices.Values;
        public ICollection<TriangleFace> Groups => Triangles;
        public ICollection<FaceRecord> Tables => SubSegments.Values;
        public IList<HullPoint> Columns => Holes;

        /// <summary>
        /// Lists each edge once: a boundary edge from its only triangle and an inner edge from the
        /// triangle with the smaller Id. Example: triangles 3 and 7 share an edge, so only triangle
        /// 3 yields it, labelled with the segment's label or 0.
        /// </summary>
        public IEnumerable<RampPath> Paths
        {
            get
            {
                foreach (TriangleFace t in Triangles)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        TriangleFace n = t.Neighbors[i].Triangle;
                        if (n == Dummy || t.Id < n.Id)
                            yield return new RampPath(t.V[Next[i]], t.V[Prev[i]], t.Segments[i]?.Label ?? 0);
                    }
                }
            }
        }

        public SiteSummary Summary
        {
            get
            {
                var summary = new SiteSummary();
                foreach (Vertex2D v in Vertices.Values)
                    summary.Expand(v);
                return summary;
            }
        }

        public IEnumerable<Vertex2D> EnumerateVertices() => Vertices.Values;

        /// <summary>
        /// Pointing the outside anchor back at itself makes AnyTriangle fall back to scanning the
        /// triangle list.
        /// </summary>
        public void Clear()
        {
            triangles.Clear();
            Vertices.Clear();
            SubSegments.Clear();
            Holes.Clear();
            deadCount = 0;
            NextVertexId = 0;
            Dummy.Neighbors[0] = new EdgeCursor(Dummy, 0);
            Locator.Reset();
        }

        // Refines with the given quality bounds; overwrite also makes every segment a Delaunay edge.
        public void WriteAsync(IProgressReporter progress, bool overwrite, CancellationToken cancellationToken = default)
        {
            // Runs Refine synchronously on the calling thread and returns when refinement has
            // finished.
            Refine(progress, overwrite, cancellationToken);
        }

        // Points every vertex's Edge at a triangle it is the origin of.
        public void MakeVertexMap()
        {
            // Resetting first leaves a default cursor on vertices that end up in no triangle, such
            // as Undead duplicates and points carved away.
            foreach (Vertex2D v in Vertices.Values)
                v.Edge = default;
            // Each corner gets a cursor whose origin is that corner; when a vertex is in several
            // triangles, the last one visited wins.
            foreach (TriangleFace t in Triangles)
                for (int i = 0; i < 3; i++)
                    t.V[i].Edge = new EdgeCursor(t, Prev[i]);
        }

        /// <summary>
        /// Only InTriangle and OnEdge lead to an insertion; the vertex is linked into triangles but
        /// is not added to the Vertices dictionary and gets no Id here.
        /// </summary>
        public InsertResult InsertVertex(Vertex2D vertex, ref EdgeCursor search, ref EdgeState segment)
        {
            // A cursor on a dead triangle or on the outside cannot start a walk, so the remembered
            // one is used instead.
            EdgeCursor start = search.Triangle is null || search.Triangle == Dummy || EdgeCursor.IsDead(search.Triangle) ? Locator.Recent : search;
            var (where, e) = Locate(vertex, start, false);
            if (where == Where.OnVertex)
                return InsertResult.Duplicate;
            if (where == Where.Outside)
                return InsertResult.Violating;
            // When the point lands on a subsegment, the segment is reported through the ref
            // argument; Insert then removes that record and puts two halves in its place.
            if (where == Where.OnEdge && e.Triangle.Segments[e.Orient] is FaceRecord split)
            {
                if (!CanSplit(e))
                    return InsertResult.Violating;
                segment.Segment = split;
            }
            Insert(vertex, where, e);
            // Set, called by NewTriangle, left the new vertex's Edge on one of its fan triangles,
            // so the caller gets a cursor whose origin is the inserted vertex.
            search = vertex.Edge;
            Locator.Recent = vertex.Edge;
            return InsertResult.Successful;
        }

        // Removes the origin of the cursor, an interior vertex, and re-triangulates its star.
        public void DeleteVertex(ref EdgeCursor edge)
        {
            // Rotates counter-clockwise around the vertex and, for each triangle, keeps the edge
            // opposite it as a rim; the rims form a closed counter-clockwise polygon around the
            // hole the removal leaves.
            Vertex2D v = edge.Org();
            var ring = new List<Rim>();
            var star = new List<TriangleFace>();
            EdgeCursor c = edge;
            do
            {
                // Meeting the outside means the vertex lies on the boundary; this throws before
                // anything is changed. The count test stops a rotation that never returns to its
                // start.
                if (c.Triangle == Dummy || star.Count > triangles.Count)
                    throw new InvalidOperationException("Only an interior vertex can be deleted.");
                EdgeCursor link = c;
                link.Lnext();
                ring.Add(Side(link.Triangle, link.Orient));
                star.Add(c.Triangle);
                c.Onext();
            } while (!c.Equals(edge));
            // The star's triangles are killed only after the whole ring has been collected, so the
            // rims still see valid neighbours.
            foreach (TriangleFace t in star)
                Kill(t);
            Vertices.Remove(v.Id);
            v.Edge = default;

            var created = new List<TriangleFace>();
            // Ear clipping: the ear (r0.A, r0.B, r1.B) takes r0 as edge 2 and r1 as edge 0, and
            // its edge 1, r1.B→r0.A, becomes the new rim r0.A→r1.B that replaces both. Example: a
            // ring of 5 rims needs two ears before the last triangle.
            while (ring.Count > 3)
            {
                int k = FindEar(ring);
                Rim r0 = ring[k], r1 = ring[(k + 1) % ring.Count];
                TriangleFace t = NewTriangle(r0.A, r0.B, r1.B);
                Link(t, 2, r0);
                Link(t, 0, r1);
                ring[k] = new Rim(r0.A, r1.B, new EdgeCursor(t, 1), null);
                // When k is the last rim the removed rim is at index 0, which shifts the others
                // down; the ring stays in cyclic order.
                ring.RemoveAt((k + 1) % ring.Count);
                created.Add(t);
            }
            // The last three rims close the triangle: their A ends are its corners and each rim is
            // linked to the edge it matches.
            TriangleFace last = NewTriangle(ring[0].A, ring[1].A, ring[2].A);
            Link(last, 2, ring[0]);
            Link(last, 0, ring[1]);
            Link(last, 1, ring[2]);
            created.Add(last);
            // Ear clipping ignores the Delaunay condition, so the new triangles and those the
            // flips reach are legalized afterwards.
            LegalizeAll(created);
            // Orientation 0 gives the caller a cursor whose origin is ring[1].A.
            edge = new EdgeCursor(last, 0);
        }

        internal void Build(ISiteModel model, TriangulationOptions options, CancellationToken cancellationToken)
        {
            // Build starts from an empty mesh, so calling it again replaces the previous result.
            Clear();
            var canonical = new Dictionary<HullPoint, Vertex2D>();
            // Tracks objects by reference, while canonical below compares by coordinates through
            // HullPoint equality.
            var seen = new HashSet<Vertex2D>(ReferenceEqualityComparer.Instance);
            var sites = new List<Vertex2D>();
            foreach (Vertex2D v in model.Vertices)
                Register(v);
            var segments = new List<(Vertex2D, Vertex2D, int)>();
            // Segment endpoints are registered too, so an endpoint missing from Vertices still
            // becomes a site; each segment keeps the canonical objects of its endpoints.
            foreach (IIndexedStore s in model.Levels)
                segments.Add((Register(s.Get(0)), Register(s.Get(1)), s.Index));
            // Counts distinct coordinates; collinear sites are rejected later by
            // TriangulatePoints.
            if (sites.Count < 3)
                throw new InvalidOperationException("At least three distinct points are needed.");

            // Segments go in after all points, because InsertSegment walks through existing
            // triangles.
            TriangulatePoints(sites, cancellationToken);
            foreach (var (a, b, label) in segments)
            {
                cancellationToken.ThrowIfCancellationRequested();
                InsertSegment(a, b, label, options.ThrowOnCrossing);
            }
            Holes.AddRange(model.Features);
            // Convex set keeps the whole hull, but holes are still removed.
            Carve(!options.Convex);
            Behavior.SetSplitMode(options.SplitBoundary ? 0 : 1);

            // Gives each new object an Id and a place in Vertices; a second object at the same
            // coordinates is marked Undead and replaced by the first. Example: A(0,0) gets Id 0; a
            // distinct B(0,0) gets Id 1, is marked Undead, and a segment B→C is inserted as A→C.
            Vertex2D Register(Vertex2D v)
            {
                // An object already seen maps to the canonical vertex at its coordinates, which is
                // itself unless it was marked Undead.
                if (!seen.Add(v))
                    return canonical[v];
                if (!double.IsFinite(v.X) || !double.IsFinite(v.Y))
                    throw new ArgumentException("A point has no finite coordinates.");
                v.Id = NextVertexId++;
                v.Kind = Priority.Normal;
                v.Edge = default;
                Vertices.Add(v.Id, v);
                if (canonical.TryGetValue(v, out Vertex2D first))
                {
                    v.Kind = Priority.Undead;
                    return first;
                }
                canonical[v] = v;
                sites.Add(v);
                return v;
            }
        }

        // Splits encroached segments and, with quality bounds, triangles with a too small angle or a too large area.
        internal void Refine(IProgressReporter quality, bool conforming, CancellationToken cancellationToken)
        {
            // The angle bound is capped at 33 degrees and converted to radians; zero or no bounds
            // turn off shape checks.
            double minAngle = Math.Min(quality?.MinimumAngle ?? 0, 33) * Math.PI / 180;
            double maxArea = quality?.MaximumArea ?? 0;
            bool shaped = minAngle > 0 || maxArea > 0;
            if (!shaped && !conforming)
                return;
            // From here on NewTriangle and Flip record changed triangles in touched.
            touched = new List<TriangleFace>();
            var segmentQueue = new Queue<FaceRecord>(SubSegments.Values);
            var triangleQueue = new Queue<TriangleFace>(shaped ? Triangles : Array.Empty<TriangleFace>());
            // Limits how many vertices refinement may add; each Split and each circumcentre
            // insertion uses one. Example: 500 vertices give 5000. The loop also ends when both
            // queues are empty, so it can stop with poor triangles left.
            int budget = 8 * Vertices.Count + 1000;
            while (budget > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Triangles created or flipped since the last step are checked again, and their
                // segments too, since flips change which apexes face a segment.
                foreach (TriangleFace t in touched)
                {
                    if (EdgeCursor.IsDead(t))
                        continue;
                    if (shaped)
                        triangleQueue.Enqueue(t);
                    for (int i = 0; i < 3; i++)
                        if (t.Segments[i] is FaceRecord s) segmentQueue.Enqueue(s);
                }
                touched.Clear();
                // Segments are handled before any triangle, so a circumcentre is never inserted
                // while a segment is known to be encroached.
                if (segmentQueue.Count > 0)
                {
                    FaceRecord s = segmentQueue.Dequeue();
                    // A queued record may have been replaced by its halves or lost its edge, so it
                    // is split only if it is still registered and its edge is found.
                    if (SubSegments.ContainsKey(s.Id) && FindEdge(s.Vertices[0], s.Vertices[1], out EdgeCursor se) && Encroached(se) && CanSplit(se))
                        Split(se, ref budget);
                }
                else if (triangleQueue.Count > 0)
                {
                    TriangleFace t = triangleQueue.Dequeue();
                    if (EdgeCursor.IsDead(t) || !IsBad(t, minAngle, maxArea))
                        continue;
                    // The walk starts at the bad triangle and stops at the first segment or hull
                    // edge between the triangle and its circumcentre.
                    HullPoint center = Circumcenter(t);
                    var (where, e) = Locate(center, new EdgeCursor(t, 0), true);
                    // A circumcentre beyond a segment or outside the hull is not inserted; the
                    // edge that blocks it is split and the triangle is queued again.
                    if (where == Where.Blocked || where == Where.Outside)
                    {
                        if (CanSplit(e))
                        {
                            Split(e, ref budget);
                            triangleQueue.Enqueue(t);
                        }
                        continue;
                    }
                    if (where == Where.OnVertex)
                        continue;
                    // Segments the circumcentre would encroach are split in its place; the
                    // triangle is queued again only if at least one split happened, otherwise it
                    // is dropped.
                    var encroached = EncroachedBy(center, e.Triangle);
                    if (encroached.Count > 0)
                    {
                        bool split = false;
                        foreach (FaceRecord s in encroached)
                        {
                            if (SubSegments.ContainsKey(s.Id) && FindEdge(s.Vertices[0], s.Vertices[1], out EdgeCursor se) && CanSplit(se))
                            {
                                Split(se, ref budget);
                                split = true;
                            }
                        }
                        if (split)
                            triangleQueue.Enqueue(t);
                        continue;
                    }
                    // The circumcentre becomes a Low-priority Steiner vertex at the place Locate
                    // found.
                    Insert(AddSteiner(center.X, center.Y), where, e);
                    budget--;
                }
                else
                {
                    break;
                }
            }
            touched = null;
            MakeVertexMap();
        }

        /// <summary>
        /// Inserts the midpoint of the cursor's edge on that edge; if it carries a segment, Insert
        /// replaces it by two halves. Example: a(0,0), b(4,2) gives (2,1).
        /// </summary>
        private void Split(EdgeCursor e, ref int budget)
        {
            Vertex2D a = e.Org(), b = e.Dest();
            Insert(AddSteiner((a.X + b.X) / 2, (a.Y + b.Y) / 2), Where.OnEdge, e);
            budget--;
        }

        /// <summary>
        /// Mode 0 allows any edge, mode 1 only edges with a triangle on both sides, and any other
        /// mode none.
        /// </summary>
        private bool CanSplit(EdgeCursor e)
        {
            return Behavior.SplitMode == 0 || (Behavior.SplitMode == 1 && e.Triangle.Neighbors[e.Orient].Triangle != Dummy);
        }

        /// <summary>
        /// A segment is encroached when the apex of either adjacent triangle lies strictly inside
        /// its diametral circle.
        /// </summary>
        private bool Encroached(EdgeCursor e)
        {
            Vertex2D a = e.Org(), b = e.Dest();
            EdgeCursor n = e.Triangle.Neighbors[e.Orient];
            return InDiametral(a, b, e.Apex()) || (n.Triangle != Dummy && InDiametral(a, b, n.Apex()));
        }

        /// <summary>
        /// The dot product of p→a and p→b is negative exactly when the angle at p exceeds 90
        /// degrees, that is when p lies strictly inside the circle with diameter ab. Example:
        /// a(0,0), b(2,0), p(1,0.5) gives -1+0.25 = -0.75, so p is inside.
        /// </summary>
        private static bool InDiametral(HullPoint a, HullPoint b, HullPoint p)
        {
            return (a.X - p.X) * (b.X - p.X) + (a.Y - p.Y) * (b.Y - p.Y) < 0;
        }

        // Segments on the boundary of the triangles whose circumcircle holds the point, that the point encroaches.
        private List<FaceRecord> EncroachedBy(HullPoint p, TriangleFace first)
        {
            // Flood-fills from the triangle containing p into neighbours whose circumcircle holds
            // p, the triangles an insertion of p would replace; segment edges stop the fill and
            // are tested against p instead.
            var found = new List<FaceRecord>();
            var visited = new HashSet<TriangleFace> { first };
            var stack = new Stack<TriangleFace>(visited);
            while (stack.Count > 0)
            {
                TriangleFace t = stack.Pop();
                for (int i = 0; i < 3; i++)
                {
                    Vertex2D a = t.V[Next[i]], b = t.V[Prev[i]];
                    TriangleFace n = t.Neighbors[i].Triangle;
                    if (t.Segments[i] is FaceRecord s)
                    {
                        if (InDiametral(a, b, p) && !found.Contains(s))
                            found.Add(s);
                    }
                    else if (n != Dummy && !visited.Contains(n) && predicates.InCircle(n.V[0], n.V[1], n.V[2], p) > 0)
                    {
                        visited.Add(n);
                        stack.Push(n);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// A triangle is bad when its area exceeds maxArea or its smallest angle is under minAngle.
        /// </summary>
        private static bool IsBad(TriangleFace t, double minAngle, double maxArea)
        {
            if (maxArea > 0 && t.Area > maxArea)
                return true;
            if (minAngle <= 0)
                return false;
            // The smallest angle lies opposite the shortest edge; squared lengths are enough for
            // the law of cosines below.
            double shortest = double.MaxValue;
            int k = 0;
            var lengths = new double[3];
            for (int i = 0; i < 3; i++)
            {
                Vertex2D a = t.V[Next[i]], b = t.V[Prev[i]];
                lengths[i] = (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);
                if (lengths[i] < shortest)
                {
                    shortest = lengths[i];
                    k = i;
                }
            }
            // Example: for a 3-4-5 triangle s = 9, p and q are 16 and 25, so cos =
            // (16+25-9)/(2·20) = 0.8, about 36.9 degrees; it is not bad for a 33-degree bound,
            // whose cosine is about 0.839.
            double p = lengths[Next[k]], q = lengths[Prev[k]];
            double cos = (p + q - shortest) / (2 * Math.Sqrt(p * q));
            return cos > Math.Cos(minAngle);
        }

        /// <summary>
        /// Works relative to V[0] to keep the numbers small. Example: (0,0), (2,0), (0,2) give d =
        /// 8, b2 = c2 = 4, and the centre (1,1).
        /// </summary>
        private static HullPoint Circumcenter(TriangleFace t)
        {
            Vertex2D a = t.V[0];
            double bx = t.V[1].X - a.X, by = t.V[1].Y - a.Y, cx = t.V[2].X - a.X, cy = t.V[2].Y - a.Y;
            double d = 2 * (bx * cy - by * cx), b2 = bx * bx + by * by, c2 = cx * cx + cy * cy;
            return new HullPoint(a.X + (cy * b2 - by * c2) / d, a.Y + (bx * c2 - cx * b2) / d);
        }

        /// <summary>
        /// Only creates and registers the vertex; the caller must insert it into the mesh.
        /// </summary>
        private Vertex2D AddSteiner(double x, double y)
        {
            var v = new Vertex2D(x, y) { Id = NextVertexId++, Kind = Priority.Low };
            v.Hash = v.Id;
            Vertices.Add(v.Id, v);
            return v;
        }

        // Incremental Delaunay triangulation in Hilbert order; points outside the hull extend it.
        private void TriangulatePoints(List<Vertex2D> sites, CancellationToken cancellationToken)
        {
            // Hilbert order keeps consecutive points close together, so each walk that starts from
            // the previous point's Edge is short.
            var points = HilbertOrder(sites);
            Vertex2D a = points[0], b = points[1];
            int k = 2;
            // The seed needs a point off the line through the first two; k is that point's index.
            while (k < points.Count && Ccw(a, b, points[k]) == 0)
                k++;
            if (k == points.Count)
                throw new InvalidOperationException("All points are collinear.");
            // The seed's corners are ordered counter-clockwise, and all three edges face the
            // outside.
            TriangleFace first = Ccw(a, b, points[k]) > 0 ? NewTriangle(a, b, points[k]) : NewTriangle(b, a, points[k]);
            for (int i = 0; i < 3; i++)
                Link(first, i, OutsideRim());
            // Indices 0 and 1 are already in the seed and k is skipped; points are distinct, so
            // Locate never reports OnVertex here.
            for (int i = 2; i < points.Count; i++)
            {
                if (i == k)
                    continue;
                // Checks for cancellation once every 1024 points.
                if ((i & 1023) == 0)
                    cancellationToken.ThrowIfCancellationRequested();
                var (where, e) = Locate(points[i], points[i - 1].Edge, false);
                Insert(points[i], where, e);
            }
        }

        /// <summary>
        /// Sorts the points by their distance along a Hilbert curve over a 65536 by 65536 grid; the
        /// Array.Sort used is not stable, so points in the same cell come in no fixed order.
        /// </summary>
        private static List<Vertex2D> HilbertOrder(List<Vertex2D> sites)
        {
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (Vertex2D v in sites)
            {
                minX = Math.Min(minX, v.X);
                minY = Math.Min(minY, v.Y);
                maxX = Math.Max(maxX, v.X);
                maxY = Math.Max(maxY, v.Y);
            }
            // One span for both axes keeps the aspect ratio; the floor of double.Epsilon avoids a
            // division by zero when all points coincide.
            double span = Math.Max(Math.Max(maxX - minX, maxY - minY), double.Epsilon);
            var keys = new long[sites.Count];
            var items = sites.ToArray();
            for (int i = 0; i < items.Length; i++)
            {
                uint x = (uint)((items[i].X - minX) / span * 65535), y = (uint)((items[i].Y - minY) / span * 65535);
                long d = 0;
                // For each level from the top bit down the quadrant gives two bits of the key, and
                // the coordinates are reflected or swapped so the next level follows the curve's
                // orientation.
                for (uint s = 1u << 15; s > 0; s >>= 1)
                {
                    uint rx = (x & s) > 0 ? 1u : 0u, ry = (y & s) > 0 ? 1u : 0u;
                    // Quadrant rank along the curve: (rx, ry) = (0,0) gives 0, (0,1) gives 1,
                    // (1,1) gives 2 and (1,0) gives 3, each weighted by s·s.
                    d += (long)s * s * ((3 * rx) ^ ry);
                    if (ry == 0)
                    {
                        if (rx == 1)
                        {
                            x = 65535 - x;
                            y = 65535 - y;
                        }
                        (x, y) = (y, x);
                    }
                }
                keys[i] = d;
            }
            Array.Sort(keys, items);
            return new List<Vertex2D>(items);
        }

        // Inserts a vertex at a located place and restores the Delaunay property by flips.
        private void Insert(Vertex2D p, Where where, EdgeCursor e)
        {
            // Collects the boundary of the region the vertex enters as a counter-clockwise chain
            // of rims, kills the old triangles, fans new triangles (rim.A, rim.B, p) around p,
            // then flips.
            var ring = new List<Rim>(4);
            bool closed = true;
            FaceRecord split = null;
            TriangleFace t = e.Triangle;
            Vertex2D origin = e.Org();
            // The rims of edges 2, 0, 1 run V0→V1, V1→V2, V2→V0, one after another
            // counter-clockwise.
            if (where == Where.InTriangle)
            {
                ring.Add(Side(t, 2));
                ring.Add(Side(t, 0));
                ring.Add(Side(t, 1));
                Kill(t);
            }
            else if (where == Where.OnEdge)
            {
                // The rims run dest→apex and apex→origin of e, then around the neighbour across e;
                // on the boundary there is no neighbour and the fan stays open.
                int o = e.Orient;
                ring.Add(Side(t, Next[o]));
                ring.Add(Side(t, Prev[o]));
                split = t.Segments[o];
                EdgeCursor f = t.Neighbors[o];
                if (f.Triangle == Dummy)
                {
                    closed = false;
                }
                else
                {
                    ring.Add(Side(f.Triangle, Next[f.Orient]));
                    ring.Add(Side(f.Triangle, Prev[f.Orient]));
                    Kill(f.Triangle);
                }
                Kill(t);
            }
            else if (where == Where.Outside)
            {
                // e is a hull edge that p lies strictly right of; the walks along the hull collect
                // every other hull edge p sees, in hull order.
                var visible = new List<EdgeCursor> { e };
                for (EdgeCursor g = NextHull(e); !g.Equals(e) && Ccw(g.Org(), g.Dest(), p) < 0; g = NextHull(g))
                    visible.Add(g);
                for (EdgeCursor g = PrevHull(e); !g.Equals(e) && Ccw(g.Org(), g.Dest(), p) < 0; g = PrevHull(g))
                    visible.Insert(0, g);
                for (int i = visible.Count - 1; i >= 0; i--)
                {
                    EdgeCursor h = visible[i];
                    // Each visible edge is reversed so that (Dest, Org, p) runs counter-clockwise,
                    // and the list is read backwards so consecutive rims share a vertex.
                    ring.Add(new Rim(h.Dest(), h.Org(), h, h.Triangle.Segments[h.Orient]));
                }
                closed = false;
            }
            else
            {
                throw new InvalidOperationException("The vertex cannot be inserted here.");
            }

            var fan = new List<TriangleFace>(ring.Count);
            foreach (Rim r in ring)
            {
                TriangleFace n = NewTriangle(r.A, r.B, p);
                Link(n, 2, r);
                fan.Add(n);
            }
            // Neighbouring fan triangles share the edge from p to rim.A; each one's edge 0 meets
            // the next one's edge 1.
            for (int i = 0; i + 1 < fan.Count; i++)
                Bond(fan[i], 0, fan[i + 1], 1);
            // An open fan ends at the outside on its first and last spoke; Link moves the outside
            // anchor to the last of these.
            if (closed)
            {
                Bond(fan[fan.Count - 1], 0, fan[0], 1);
            }
            else
            {
                Link(fan[0], 1, OutsideRim());
                Link(fan[fan.Count - 1], 0, OutsideRim());
            }
            // The halves are set after the Bond calls, which clear Segments and would otherwise
            // erase them. fan[0] edge 1 is p→ring[0].A, the old destination, and fan[1] edge 0 is
            // origin→p.
            if (split is not null)
            {
                SubSegments.Remove(split.Id);
                SetSegment(fan[0], 1, NewSegment(p, ring[0].A, split.Label));
                SetSegment(fan[1], 0, NewSegment(origin, p, split.Label));
            }

            // Only edge 2 of a fan triangle, the one opposite p, needs checking; Flip keeps p at
            // index 2 in both results, so the check stays valid after each flip.
            var stack = new Stack<TriangleFace>(fan);
            while (stack.Count > 0)
            {
                TriangleFace n = stack.Pop();
                EdgeCursor across = n.Neighbors[2];
                if (across.Triangle == Dummy || n.Segments[2] is not null)
                    continue;
                // Zero, cocircular, counts as legal, so four points on one circle cause no endless
                // flipping.
                if (predicates.InCircle(n.V[0], n.V[1], n.V[2], across.Apex()) <= 0)
                    continue;
                Flip(n, 2);
                stack.Push(n);
                stack.Push(across.Triangle);
            }
        }

        /// <summary>
        /// Returns the next hull edge counter-clockwise, the one whose origin is g's destination,
        /// by rotating around that vertex until an edge facing the outside is found.
        /// </summary>
        private EdgeCursor NextHull(EdgeCursor g)
        {
            g.Lnext();
            while (g.Triangle.Neighbors[g.Orient].Triangle != Dummy)
            {
                g = g.Triangle.Neighbors[g.Orient];
                g.Lnext();
            }
            return g;
        }

        /// <summary>
        /// The mirror of NextHull: returns the hull edge whose destination is g's origin.
        /// </summary>
        private EdgeCursor PrevHull(EdgeCursor g)
        {
            g.Lprev();
            while (g.Triangle.Neighbors[g.Orient].Triangle != Dummy)
            {
                g = g.Triangle.Neighbors[g.Orient];
                g.Lprev();
            }
            return g;
        }

        // Turns the edge (t, o) into the other diagonal of its quadrilateral. With a→b the edge and c its
        // apex, t becomes (a, d, c) and the neighbour (d, b, c), so c keeps its index.
        private void Flip(TriangleFace t1, int o)
        {
            EdgeCursor f = t1.Neighbors[o];
            TriangleFace t2 = f.Triangle;
            int q = f.Orient;
            Vertex2D a = t1.V[Next[o]], b = t1.V[Prev[o]], c = t1.V[o], d = t2.V[q];
            Rim bc = Side(t1, Next[o]), ca = Side(t1, Prev[o]), ad = Side(t2, Next[q]), db = Side(t2, Prev[q]);
            Set(t1, a, d, c);
            Set(t2, d, b, c);
            // t1's edge d→c and t2's edge c→d form the new diagonal; the four outer sides keep
            // their neighbours and segments through Link.
            Bond(t1, 0, t2, 1);
            Link(t1, 1, ca);
            Link(t1, 2, ad);
            Link(t2, 0, bc);
            Link(t2, 2, db);
            // Set has already moved the Edge cursors of the four vertices, so none keeps a cursor
            // on an edge it no longer starts.
            touched?.Add(t1);
            touched?.Add(t2);
        }

        // Flips every non-segment edge of the triangles (and of those the flips reach) until all are Delaunay.
        private void LegalizeAll(List<TriangleFace> set)
        {
            // Sweeps the growing set until a full round makes no flip or 10000 rounds have passed;
            // segment edges are never flipped.
            bool changed = true;
            for (int round = 0; changed && round < 10000; round++)
            {
                changed = false;
                for (int k = 0; k < set.Count; k++)
                {
                    TriangleFace t = set[k];
                    for (int i = 0; i < 3; i++)
                    {
                        EdgeCursor n = t.Neighbors[i];
                        if (n.Triangle == Dummy || t.Segments[i] is not null)
                            continue;
                        // The corners are passed as a cyclic rotation of V, so they stay
                        // counter-clockwise as InCircle requires.
                        if (predicates.InCircle(t.V[Next[i]], t.V[Prev[i]], t.V[i], n.Apex()) <= 0)
                            continue;
                        Flip(t, i);
                        if (!set.Contains(n.Triangle))
                            set.Add(n.Triangle);
                        changed = true;
                    }
                }
            }
        }

        // Makes a→b an edge of the mesh and marks it as a segment, splitting it at vertices it passes
        // through and at segments it crosses.
        private void InsertSegment(Vertex2D from, Vertex2D to, int segmentLabel, bool throwOnCrossing)
        {
            // Work items are pieces still to insert; a piece is split where it passes through a
            // vertex or crosses another segment, and pushed in reverse so the piece starting at a
            // is handled first.
            var work = new Stack<(Vertex2D, Vertex2D, int)>();
            work.Push((from, to, segmentLabel));
            for (int guard = 0; work.Count > 0; guard++)
            {
                if (guard > 100000 + 10 * Vertices.Count)
                    throw new InvalidOperationException("Segment insertion does not terminate.");
                var (a, b, label) = work.Pop();
                // A piece of zero length arises when a split point coincides with an endpoint.
                if (ReferenceEquals(a, b))
                    continue;
                // An existing edge only needs marking; if it already carries a segment, that
                // record and its label are kept.
                if (FindEdge(a, b, out EdgeCursor existing))
                {
                    MarkSegment(existing, a, b, label);
                    continue;
                }

                EdgeCursor x = default;
                Vertex2D on = null;
                // Looks in the star of a for a vertex on the ray towards b, or for the triangle
                // whose opposite edge the segment leaves through.
                foreach (EdgeCursor c in Star(a))
                {
                    Vertex2D d = c.Dest(), apex = c.Apex();
                    // OnRay accepts points beyond b too; since b is not a neighbour of a (FindEdge
                    // failed), any such point lies between a and b.
                    if (OnRay(a, b, d) || OnRay(a, b, apex))
                    {
                        on = OnRay(a, b, d) ? d : apex;
                        break;
                    }
                    // b lies between the rays a→d and a→apex, so a→b leaves the triangle through
                    // d→apex; Lnext turns the cursor onto that edge.
                    if (Ccw(a, d, b) > 0 && Ccw(a, apex, b) < 0)
                    {
                        x = c;
                        x.Lnext();
                        break;
                    }
                }
                if (on is not null)
                {
                    work.Push((on, b, label));
                    work.Push((a, on, label));
                    continue;
                }
                // Reached when a lies on the boundary and the segment heads out of the mesh.
                if (x.Triangle is null)
                    throw new InvalidOperationException("A segment leaves the triangulation.");

                // Walk along a→b; x runs from the right side of a→b to its left side.
                var cavity = new List<TriangleFace> { x.Triangle };
                var left = new List<Vertex2D> { x.Dest() };
                var right = new List<Vertex2D> { x.Org() };
                Vertex2D stop = b;
                bool restarted = false;
                while (true)
                {
                    // The crossed edge carries a segment: either throw, or insert the crossing
                    // point, requeue both segments as pieces through it, and abandon this walk.
                    if (x.Triangle.Segments[x.Orient] is not null)
                    {
                        if (throwOnCrossing)
                            throw new InvalidOperationException("Constraint segments cross.");
                        // The crossing becomes a vertex (an existing one if it rounds onto one) that both
                        // segments are led through.
                        Vertex2D c = x.Org(), d = x.Dest();
                        FaceRecord old = x.Triangle.Segments[x.Orient];
                        // Example: a(0,0), b(2,2) and c(0,2), d(2,0) give ca = -4, cb = 4 and s =
                        // 0.5, so the crossing is (1,1).
                        HullPoint at = Intersection(a, b, c, d);
                        // Rounding may put the point off the segment c→d; if it lands inside a
                        // triangle, Insert does not split the old segment.
                        var (where, e) = Locate(at, x, false);
                        Vertex2D p = where == Where.OnVertex ? e.Org() : null;
                        if (p is null)
                        {
                            p = AddSteiner(at.X, at.Y);
                            Insert(p, where, e);
                        }
                        // When rounding lands exactly on a or b, the whole piece is tried again.
                        if (ReferenceEquals(p, a) || ReferenceEquals(p, b))
                        {
                            work.Push((a, b, label));
                        }
                        else
                        {
                            work.Push((p, b, label));
                            work.Push((a, p, label));
                        }
                        // The old record is still registered only if Insert did not split it; then
                        // its edge is unmarked and legalized, and it is rebuilt as two pieces
                        // through p.
                        if (SubSegments.Remove(old.Id))
                        {
                            FindEdge(c, d, out EdgeCursor kept);
                            SetSegment(kept.Triangle, kept.Orient, null);
                            LegalizeAll(new List<TriangleFace> { kept.Triangle });
                            work.Push((p, d, old.Label));
                            work.Push((c, p, old.Label));
                        }
                        restarted = true;
                        break;
                    }
                    // y is the same edge seen from the next triangle along the segment; its apex q
                    // is the next vertex the walk meets.
                    EdgeCursor y = x.Triangle.Neighbors[x.Orient];
                    if (y.Triangle == Dummy)
                        throw new InvalidOperationException("A segment leaves the triangulation.");
                    cavity.Add(y.Triangle);
                    Vertex2D q = y.Apex();
                    if (ReferenceEquals(q, b))
                        break;
                    // A vertex exactly on a→b ends this walk there; the rest of the segment is
                    // pushed as a new piece.
                    double side = Ccw(a, b, q);
                    if (side == 0)
                    {
                        stop = q;
                        work.Push((q, b, label));
                        break;
                    }
                    (side > 0 ? left : right).Add(q);
                    x = y;
                    // Lnext or Lprev picks the edge of the new triangle that a→b leaves through,
                    // again running from its right side to its left side.
                    if (side > 0) x.Lnext(); else x.Lprev();
                }
                // After a crossing the cavity is left untouched; the requeued pieces redo the
                // work.
                if (!restarted)
                    Retriangulate(a, stop, cavity, left, right, label);
            }
        }

        // Replaces the triangles crossed by a→b with the constrained Delaunay triangulations of the polygons
        // on either side (left and right hold their vertices in walking order) and marks a→b.
        private void Retriangulate(Vertex2D a, Vertex2D b, List<TriangleFace> cavity, List<Vertex2D> left, List<Vertex2D> right, int label)
        {
            // Records each edge of the cavity's border together with its outside neighbour and
            // segment, keyed by its direction as seen from inside.
            var rims = new Dictionary<(Vertex2D, Vertex2D), Rim>();
            foreach (TriangleFace t in cavity)
                for (int i = 0; i < 3; i++)
                    if (!cavity.Contains(t.Neighbors[i].Triangle))
                        rims[(t.V[Next[i]], t.V[Prev[i]])] = Side(t, i);
            foreach (TriangleFace t in cavity)
                Kill(t);
            var created = new List<TriangleFace>();
            // Reversing turns the left chain into counter-clockwise order after a→b, as Fill
            // expects.
            left.Reverse();
            Fill(a, b, left, created);
            Fill(b, a, right, created);
            // Edges matching a recorded border are linked to their outside neighbour; other edges
            // pair up with their reversed twin, a→b among them, which both fills share.
            var open = new Dictionary<(Vertex2D, Vertex2D), EdgeCursor>();
            foreach (TriangleFace t in created)
            {
                for (int i = 0; i < 3; i++)
                {
                    var key = (t.V[Next[i]], t.V[Prev[i]]);
                    if (rims.TryGetValue(key, out Rim rim))
                        Link(t, i, rim);
                    else if (open.Remove((key.Item2, key.Item1), out EdgeCursor other))
                        Bond(t, i, other.Triangle, other.Orient);
                    else
                        open[key] = new EdgeCursor(t, i);
                }
            }
            // a→b must exist now because both fills have it as their base edge.
            if (!FindEdge(a, b, out EdgeCursor segment))
                throw new InvalidOperationException("Segment insertion failed.");
            MarkSegment(segment, a, b, label);
            // The fills are only locally Delaunay; legalizing leaves the new segment in place
            // since segment edges are skipped.
            LegalizeAll(created);
        }

        // Triangulates the polygon u, v, chain... (counter-clockwise, every vertex seen from u→v) by choosing
        // the chain vertex whose circle through u and v holds no other one.
        private void Fill(Vertex2D u, Vertex2D v, List<Vertex2D> chain, List<TriangleFace> created)
        {
            if (chain.Count == 0)
                return;
            // best moves to any later chain vertex inside the circle through u, v and the current
            // best, leaving a vertex whose circle contains none of the chain vertices tested after
            // it.
            int best = 0;
            for (int i = 1; i < chain.Count; i++)
                if (predicates.InCircle(u, v, chain[best], chain[i]) > 0)
                    best = i;
            Vertex2D c = chain[best];
            created.Add(NewTriangle(u, v, c));
            // The chain vertices before best close against the edge c→v, those after it against
            // u→c, each sub-polygon again counter-clockwise.
            Fill(c, v, chain.GetRange(0, best), created);
            Fill(u, c, chain.GetRange(best + 1, chain.Count - best - 1), created);
        }

        // Removes the triangles outside the constraint boundary (unless convex) and inside holes.
        private void Carve(bool eatHull)
        {
            var stack = new Stack<TriangleFace>();
            // Without segments there is no boundary to stop at, so the hull is kept; otherwise
            // each triangle with an unsegmented hull edge is infected.
            if (eatHull && SubSegments.Count > 0)
            {
                foreach (TriangleFace t in Triangles)
                    for (int i = 0; i < 3; i++)
                        if (t.Neighbors[i].Triangle == Dummy && t.Segments[i] is null) Infect(t);
            }
            foreach (HullPoint hole in Holes)
            {
                var (where, e) = Locate(hole, default, false);
                // A hole point outside the mesh infects nothing.
                if (where == Where.InTriangle || where == Where.OnEdge || where == Where.OnVertex)
                    Infect(e.Triangle); // on a vertex: a triangle of its star, inside the hole with it
            }

            // Infection spreads across every edge that is not a segment, so only segments bound
            // the removed region.
            var doomed = new List<TriangleFace>();
            while (stack.Count > 0)
            {
                TriangleFace t = stack.Pop();
                doomed.Add(t);
                for (int i = 0; i < 3; i++)
                    if (t.Neighbors[i].Triangle != Dummy && t.Segments[i] is null) Infect(t.Neighbors[i].Triangle);
            }
            // Survivors next to removed triangles get the outside as neighbour, and the outside
            // anchor points at one of them, before the removed triangles are killed.
            foreach (TriangleFace t in doomed)
            {
                for (int i = 0; i < 3; i++)
                {
                    EdgeCursor n = t.Neighbors[i];
                    if (n.Triangle != Dummy && !n.Triangle.Infected)
                    {
                        n.Triangle.Neighbors[n.Orient] = new EdgeCursor(Dummy, 0);
                        Dummy.Neighbors[0] = n;
                    }
                }
            }
            foreach (TriangleFace t in doomed)
                Kill(t);
            // Drops the subsegments that lie on no remaining triangle, such as segments inside a
            // hole.
            var kept = new HashSet<FaceRecord>();
            foreach (TriangleFace t in Triangles)
                foreach (FaceRecord s in t.Segments)
                    if (s is not null) kept.Add(s);
            foreach (FaceRecord s in new List<FaceRecord>(SubSegments.Values))
                if (!kept.Contains(s)) SubSegments.Remove(s.Id);
            // Vertices left in no triangle get a default Edge.
            MakeVertexMap();

            void Infect(TriangleFace t)
            {
                if (!t.Infected)
                {
                    t.Infected = true;
                    stack.Push(t);
                }
            }
        }

        private (Where, EdgeCursor) Locate(HullPoint p, EdgeCursor start, bool stopAtSegments)
        {
            // Starts at any live triangle when the given cursor cannot be used.
            TriangleFace t = start.Triangle;
            if (t is null || t == Dummy || EdgeCursor.IsDead(t))
                t = AnyTriangle();
            // The count includes dead triangles; the limit guards against a walk that cycles.
            int limit = triangles.Count + 16;
            for (int step = 0; step < limit; step++)
            {
                int exit = -1;
                for (int k = 0; k < 3 && exit < 0; k++)
                {
                    // Starting the edge test at a different index on each step keeps the walk from
                    // bouncing between two triangles.
                    int i = (k + step) % 3;
                    if (Ccw(t.V[Next[i]], t.V[Prev[i]], p) < 0)
                        exit = i;
                }
                if (exit < 0)
                    return Classify(p, t);
                // p lies strictly right of a hull edge, so it is outside; the cursor on that edge
                // is what Insert needs to extend the hull.
                if (t.Neighbors[exit].Triangle == Dummy)
                    return (Where.Outside, new EdgeCursor(t, exit));
                if (stopAtSegments && t.Segments[exit] is not null)
                    return (Where.Blocked, new EdgeCursor(t, exit));
                t = t.Neighbors[exit].Triangle;
            }
            // Fallback when the walk runs out of steps: scan all live triangles, then all hull
            // edges.
            foreach (TriangleFace u in Triangles)
                if (Ccw(u.V[0], u.V[1], p) >= 0 && Ccw(u.V[1], u.V[2], p) >= 0 && Ccw(u.V[2], u.V[0], p) >= 0)
                    return Classify(p, u);
            foreach (TriangleFace u in Triangles)
                for (int i = 0; i < 3; i++)
                    if (u.Neighbors[i].Triangle == Dummy && Ccw(u.V[Next[i]], u.V[Prev[i]], p) < 0)
                        return (Where.Outside, new EdgeCursor(u, i));
            throw new InvalidOperationException("Point location failed.");
        }

        private (Where, EdgeCursor) Classify(HullPoint p, TriangleFace t)
        {
            // The cursor with orientation Prev[i] has V[i] as its origin, which callers read
            // through Org().
            for (int i = 0; i < 3; i++)
                if (t.V[i].X == p.X && t.V[i].Y == p.Y)
                    return (Where.OnVertex, new EdgeCursor(t, Prev[i]));
            // The point is inside the closed triangle, so being collinear with an edge's line puts
            // it on that edge.
            for (int i = 0; i < 3; i++)
                if (Ccw(t.V[Next[i]], t.V[Prev[i]], p) == 0)
                    return (Where.OnEdge, new EdgeCursor(t, i));
            return (Where.InTriangle, new EdgeCursor(t, 0));
        }

        private TriangleFace AnyTriangle()
        {
            // The outside's Neighbors[0] is the boundary edge most recently linked to it; a dead
            // or self-pointing anchor falls through to a scan.
            TriangleFace anchor = Dummy.Neighbors[0].Triangle;
            if (anchor != Dummy && !EdgeCursor.IsDead(anchor))
                return anchor;
            foreach (TriangleFace t in Triangles)
                return t;
            throw new InvalidOperationException("The mesh has no triangles.");
        }

        // The cursors whose origin is the vertex, counter-clockwise (clockwise past the boundary).
        private List<EdgeCursor> Star(Vertex2D v)
        {
            var list = new List<EdgeCursor>();
            EdgeCursor start = v.Edge;
            // A stale cursor (no triangle, a dead one, or one whose origin has changed) causes a
            // rebuild of the whole vertex map first.
            if (start.Triangle is null || EdgeCursor.IsDead(start.Triangle) || !ReferenceEquals(start.Org(), v))
            {
                MakeVertexMap();
                start = v.Edge;
                if (start.Triangle is null)
                    return list;
            }
            // Onext stops on reaching the outside; the clockwise walk then adds the cursors on the
            // other side of the start, so a boundary vertex's star is listed in full.
            EdgeCursor c = start;
            do
            {
                list.Add(c);
                c.Onext();
            } while (c.Triangle != Dummy && !c.Equals(start));
            if (c.Triangle == Dummy)
            {
                for (c = start, c.Oprev(); c.Triangle != Dummy; c.Oprev())
                    list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// The cursor found lies on the edge u–v but may run either way: when v is the apex, Lprev
        /// gives the cursor v→u.
        /// </summary>
        private bool FindEdge(Vertex2D u, Vertex2D v, out EdgeCursor edge)
        {
            foreach (EdgeCursor c in Star(u))
            {
                edge = c;
                if (ReferenceEquals(c.Dest(), v))
                    return true;
                if (ReferenceEquals(c.Apex(), v))
                {
                    edge.Lprev();
                    return true;
                }
            }
            edge = default;
            return false;
        }

        /// <summary>
        /// True when q is collinear with a and b and lies on b's side of a, including beyond b.
        /// </summary>
        private bool OnRay(Vertex2D a, Vertex2D b, Vertex2D q)
        {
            return Ccw(a, b, q) == 0 && (q.X - a.X) * (b.X - a.X) + (q.Y - a.Y) * (b.Y - a.Y) > 0;
        }

        /// <summary>
        /// ca and cb are cross products giving the signed distances of a and b from the line
        /// through c and d; their ratio places the crossing on a→b.
        /// </summary>
        private static HullPoint Intersection(Vertex2D a, Vertex2D b, Vertex2D c, Vertex2D d)
        {
            double ca = (d.X - c.X) * (a.Y - c.Y) - (d.Y - c.Y) * (a.X - c.X);
            double cb = (d.X - c.X) * (b.Y - c.Y) - (d.Y - c.Y) * (b.X - c.X);
            double s = ca / (ca - cb);
            return new HullPoint(a.X + s * (b.X - a.X), a.Y + s * (b.Y - a.Y));
        }

        /// <summary>
        /// Returns the first rim k whose ear (r_k.A, r_k.B, r_{k+1}.B) turns strictly left and has
        /// no other ring vertex inside or on its border.
        /// </summary>
        private int FindEar(List<Rim> ring)
        {
            for (int k = 0; k < ring.Count; k++)
            {
                Vertex2D a = ring[k].A, b = ring[k].B, c = ring[(k + 1) % ring.Count].B;
                if (Ccw(a, b, c) <= 0)
                    continue;
                bool empty = true;
                foreach (Rim r in ring)
                {
                    Vertex2D p = r.A;
                    if (ReferenceEquals(p, a) || ReferenceEquals(p, b) || ReferenceEquals(p, c))
                        continue;
                    if (Ccw(a, b, p) >= 0 && Ccw(b, c, p) >= 0 && Ccw(c, a, p) >= 0)
                    {
                        empty = false;
                        break;
                    }
                }
                if (empty)
                    return k;
            }
            throw new InvalidOperationException("The star of the vertex cannot be re-triangulated.");
        }

        private double Ccw(HullPoint a, HullPoint b, HullPoint c) => predicates.CounterClockwise(a, b, c);

        /// <summary>
        /// The rim of edge i as seen from inside t, carrying the neighbour across it and its
        /// segment.
        /// </summary>
        private Rim Side(TriangleFace t, int i) => new Rim(t.V[Next[i]], t.V[Prev[i]], t.Neighbors[i], t.Segments[i]);

        /// <summary>
        /// Linking to this rim attaches an edge to the outside and makes it the outside anchor.
        /// </summary>
        private Rim OutsideRim() => new Rim(null, null, new EdgeCursor(Dummy, 0), null);

        private TriangleFace NewTriangle(Vertex2D a, Vertex2D b, Vertex2D c)
        {
            var t = new TriangleFace { Id = nextTriangleId++ };
            Set(t, a, b, c);
            triangles.Add(t);
            touched?.Add(t);
            return t;
        }

        /// <summary>
        /// Also points each corner's Edge at this triangle, with a cursor whose origin is that
        /// corner.
        /// </summary>
        private void Set(TriangleFace t, Vertex2D a, Vertex2D b, Vertex2D c)
        {
            t.V[0] = a;
            t.V[1] = b;
            t.V[2] = c;
            for (int i = 0; i < 3; i++)
                t.V[i].Edge = new EdgeCursor(t, Prev[i]);
        }

        /// <summary>
        /// Only the vertices are cleared, which marks the triangle dead; neighbours and segments
        /// stay as they were, and the list entry is removed later.
        /// </summary>
        private void Kill(TriangleFace t)
        {
            t.V[0] = t.V[1] = t.V[2] = null;
            deadCount++;
        }

        // Sets edge i of t to the rim's outer side, in both directions (the outside keeps it as its anchor).
        private static void Link(TriangleFace t, int i, Rim r)
        {
            // The new triangle takes the rim's segment on its side; the outer side already holds
            // the same record.
            t.Neighbors[i] = r.Outer;
            t.Segments[i] = r.Segment;
            // For the outside this overwrites Neighbors[0], since every cursor onto it has
            // orientation 0, so the outside's anchor follows the latest boundary link.
            r.Outer.Triangle.Neighbors[r.Outer.Orient] = new EdgeCursor(t, i);
        }

        private static void Bond(TriangleFace t, int i, TriangleFace u, int j)
        {
            t.Neighbors[i] = new EdgeCursor(u, j);
            u.Neighbors[j] = new EdgeCursor(t, i);
            // Clears the segment on both sides, so a segment on a bonded edge must be set again
            // afterwards.
            t.Segments[i] = u.Segments[j] = null;
        }

        private FaceRecord NewSegment(Vertex2D a, Vertex2D b, int label)
        {
            var s = new FaceRecord(a, b, label) { Id = nextSegmentId++ };
            SubSegments.Add(s.Id, s);
            return s;
        }

        /// <summary>
        /// Only an unmarked edge gets a new record; marking the same edge twice keeps the first
        /// segment and its label. Example: a segment given with label 1 and again with label 2
        /// keeps label 1.
        /// </summary>
        private void MarkSegment(EdgeCursor e, Vertex2D a, Vertex2D b, int label)
        {
            if (e.Triangle.Segments[e.Orient] is null)
                SetSegment(e.Triangle, e.Orient, NewSegment(a, b, label));
        }

        private void SetSegment(TriangleFace t, int i, FaceRecord s)
        {
            t.Segments[i] = s;
            EdgeCursor n = t.Neighbors[i];
            // On the boundary only the inner side holds the segment, because the outside is shared
            // by every boundary edge.
            if (n.Triangle != Dummy)
                n.Triangle.Segments[n.Orient] = s;
        }
    }
}
