/*
 * Keeps a triangle mesh in step with a point set, so that small edits to constraint sketches can
 * be applied by deleting and inserting vertices instead of triangulating again. Build checks that
 * every input point matches a live mesh vertex. It also records keys that must not move, counts
 * constraint points per key and computes the convex hull of the input. TryModify compares the
 * stored sketches with new ones and checks every deletion and insertion before touching the mesh.
 * It then edits the mesh, checks its topology and returns a rebuilt GeometryBuffer. Build must run
 * first, and any failure that calls Reset requires Build again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Contours;
using App.RampRules;
using App.Resources;
using DxfExport;

namespace App.Commands
{
    // Holds a triangulation with its input and applies later point changes to it in place.
    // Successful modifications accumulate into the stored input; a failure after the mesh
    // was touched drops the snapshot.
    public sealed class Triangulator2
    {
        // Upper bound on added plus removed points handled by one modification.
        public const int MaxChangeCount = 64;

        // Live triangulation.
        private TriangleMesh mesh;

        // Accumulated input. Replaced after every successful modification.
        private GeometryBuffer input;

        // Constraints the current input was built from.
        private List<Sketch> constraints;

        // Vertex lookup for existing input vertices and inserted vertices.
        private Dictionary<(long, long), Vertex2D> vertexLookup;

        // Keys of extra points, point groups, outlines and segment endpoints. Changed points
        // must not fall on any of them.
        private HashSet<(long, long)> reservedKeys;

        // Number of constraint points per key.
        private Dictionary<(long, long), int> constraintCounts;

        // Topology fingerprints captured at snapshot time.
        private int snapshotHullSize;
        /// <summary>
        /// Both counts are compared in ValidateInsertedVertices; a point edit strictly inside the
        /// hull is expected to leave them unchanged.
        /// </summary>
        private int snapshotUndeadCount;

        // Convex hull of the input, used to check inserted points.
        private HullPoint[] hull;

        // Count of successful modifications since the snapshot.
        private int version;
        /// <summary>
        /// Set only by Build on failure and cleared at the start of Build; Reset leaves it, so the
        /// reason stays readable after a failed Build.
        /// </summary>
        private string errorMessage;
        public bool HasMesh()
        {
            return mesh != null;
        }

        /// <summary>
        /// Returned as object, matching the parameter type that Build accepts and casts back to
        /// TriangleMesh.
        /// </summary>
        public object GetMesh()
        {
            return mesh;
        }

        public int GetVersion()
        {
            return version;
        }

        private void SetVersion(int value)
        {
            version = value;
        }

        public string GetErrorMessage()
        {
            return errorMessage;
        }

        private void SetErrorMessage(string value)
        {
            errorMessage = value;
        }

        // Drops the snapshot.
        public void Reset()
        {
            // Clearing mesh makes HasMesh false, and TryModify then returns false until Build
            // succeeds again.
            mesh = null;
            input = null;
            constraints = null;
            vertexLookup = null;
            reservedKeys = null;
            constraintCounts = null;
            hull = null;
            SetVersion(0);
        }

        private static (long, long) ToKey(double x, double y)
        {
            // All set and dictionary lookups in this class use these scaled integer pairs, so two
            // doubles that scale to the same pair count as one point.
            return CoordinateScale.ToScaledValue(x, y);
        }

        private static Dictionary<(long, long), int> CountConstraintPoints(List<Sketch> sketches)
        {
            var counts = new Dictionary<(long, long), int>();
            foreach (var sketch in sketches)
            {
                // Only sketches whose label equals this table string contribute counts; other
                // sketches are ignored here.
                if (sketch.GetLabel() != StringTable.GetString14())
                    continue;

                foreach (var point in sketch.Points)
                {
                    // Non-finite points are skipped so that NaN or infinite coordinates never
                    // reach the scaled key conversion.
                    if (!IsFinite(point))
                        continue;

                    var key = ToKey(point.Item1, point.Item2);
                    // Counts how many constraint points share one key; a count above 1 later
                    // blocks deleting or replacing that key.
                    counts[key] = counts.TryGetValue(key, out int count) ? count + 1 : 1;
                }
            }

            return counts;
        }

        private static bool IsFinite((double, double, double) p)
        {
            return !double.IsNaN(p.Item1) && !double.IsNaN(p.Item2) && !double.IsNaN(p.Item3)
                && !double.IsInfinity(p.Item1) && !double.IsInfinity(p.Item2) && !double.IsInfinity(p.Item3);
        }

        // Captures the triangulation and its input as the baseline for later modifications.
        public void Build(object meshObject, GeometryBuffer source, List<Sketch> sketches)
        {
            // Any earlier snapshot is dropped first, so an early return leaves the object empty
            // rather than half-updated.
            Reset();
            SetErrorMessage(null);

            var triangulation = meshObject as TriangleMesh;
            if (triangulation == null || source == null || sketches == null)
            {
                SetErrorMessage(StringTable.GetString249());
                return;
            }
            if (source.Outlines.Count > 0)
            {
                SetErrorMessage(StringTable.GetString250());
                return;
            }
            if (source.ExtraPoints != null && source.UseExtraPoints)
            {
                SetErrorMessage(StringTable.GetString251());
                return;
            }

            // The vertex map is rebuilt so that each vertex's Edge is current before the vertices
            // are enumerated and later walked.
            triangulation.MakeVertexMap();

            var inputKeys = new HashSet<(long, long)>();
            foreach (var point in source.Points)
            {
                inputKeys.Add(ToKey(point.Item1, point.Item2));
            }

            var vertices = new Dictionary<(long, long), Vertex2D>(inputKeys.Count);
            foreach (var vertex in triangulation.EnumerateVertices())
            {
                // Undead vertices are skipped, so only live vertices can stand for input points.
                if (vertex.GetPriority() == Priority.Undead)
                    continue;

                var key = ToKey(vertex.X, vertex.Y);
                if (inputKeys.Contains(key))
                    vertices[key] = vertex;
            }

            // Fails when two input points scale to the same key or when a key has no live vertex.
            // For example, 5 points with two sharing a key give 4 keys, and 4 does not equal 5.
            if (vertices.Count != inputKeys.Count || inputKeys.Count != source.Points.Count)
            {
                SetErrorMessage(StringTable.GetString252() + source.Points.Count + StringTable.GetString253() + inputKeys.Count + StringTable.GetString254() + vertices.Count + StringTable.GetString255());
                return;
            }

            // Keys of points that must not be deleted or used for insertion: extra points, group
            // points, outline points and both ends of every constrained subsegment.
            var reserved = new HashSet<(long, long)>();
            if (source.ExtraPoints != null)
            {
                foreach (var point in source.ExtraPoints)
                    reserved.Add(ToKey(point.Item1, point.Item2));
            }

            foreach (var group in source.PointGroups)
            {
                foreach (var point in group)
                    reserved.Add(ToKey(point.Item1, point.Item2));
            }

            foreach (var outline in source.Outlines)
            {
                foreach (var point in outline)
                    reserved.Add(ToKey(point.Item1, point.Item2));
            }

            foreach (var segment in triangulation.SubSegments.Values)
            {
                var start = segment.Vertices[0];
                var end = segment.Vertices[1];

                if (start != null)
                    reserved.Add(ToKey(start.X, start.Y));
                if (end != null)
                    reserved.Add(ToKey(end.X, end.Y));
            }

            var counts = CountConstraintPoints(sketches);
            triangulation.Behavior.SetSplitMode(1);

            // These are assigned before the hull check; if the hull is degenerate, Reset below
            // clears them again.
            mesh = triangulation;
            input = source;
            constraints = sketches;
            // Fewer than three distinct hull corners, for example all points collinear, leaves no
            // area for inserted points to fall into.
            var convexHull = ComputeConvexHull(source.AllPoints);
            if (convexHull == null || convexHull.Length < 3)
            {
                Reset();
                SetErrorMessage(StringTable.GetString256());
                return;
            }

            hull = convexHull;
            vertexLookup = vertices;
            reservedKeys = reserved;
            constraintCounts = counts;
            snapshotHullSize = triangulation.HullSize;
            snapshotUndeadCount = triangulation.UndeadCount;
        }

        /// <summary>
        /// Monotone chain: sorts by x then y, removes exact duplicates, then builds the lower and
        /// upper chains. A turn value of zero or less pops the previous point, so collinear points
        /// are dropped and the hull runs counterclockwise.
        /// </summary>
        private static HullPoint[] ComputeConvexHull(List<(double, double, double)> points)
        {
            var sorted = new List<(double, double)>(points.Count);
            foreach (var p in points) sorted.Add((p.Item1, p.Item2));
            sorted.Sort((a, b) => a.Item1 == b.Item1 ? a.Item2.CompareTo(b.Item2) : a.Item1.CompareTo(b.Item1));

            var unique = new List<(double, double)>(sorted.Count);
            foreach (var p in sorted)
            {
                if (unique.Count != 0)
                {
                    var last = unique[unique.Count - 1];
                    if (last.Item1 == p.Item1 && last.Item2 == p.Item2) continue;
                }
                unique.Add(p);
            }
            // Fewer than three distinct points cannot enclose an area, so null is returned.
            if (unique.Count < 3) return null;

            var result = new List<(double, double)>(unique.Count + 1);
            foreach (var p in unique)
            {
                // For the square (0,0),(1,0),(1,1),(0,1), sorting gives (0,0),(0,1),(1,0),(1,1).
                // At (1,0) the turn is -1, so (0,1) is popped, and the lower chain becomes
                // (0,0),(1,0),(1,1).
                while (result.Count >= 2 && Orientation(result[result.Count - 2], result[result.Count - 1], p) <= 0.0)
                    result.RemoveAt(result.Count - 1);
                result.Add(p);
            }

            // The upper chain may only pop points it added itself, never the lower chain, which
            // ends with the rightmost point.
            var lowerLimit = result.Count + 1;
            for (var index = unique.Count - 2; index >= 0; index--)
            {
                var p = unique[index];
                while (result.Count >= lowerLimit && Orientation(result[result.Count - 2], result[result.Count - 1], p) <= 0.0)
                    result.RemoveAt(result.Count - 1);
                result.Add(p);
            }
            // The upper pass ends on the first point again, so that duplicate is removed. The
            // square then yields (0,0),(1,0),(1,1),(0,1).
            result.RemoveAt(result.Count - 1);
            if (result.Count < 3) return null;
            return result.Select(p => new HullPoint(p.Item1, p.Item2)).ToArray();
        }

        internal static double Orientation((double, double) o, (double, double) a, (double, double) b)
        {
            // Twice the signed area of triangle o,a,b. A positive value is a left turn, zero means
            // collinear.
            return (a.Item1 - o.Item1) * (b.Item2 - o.Item2) - (a.Item2 - o.Item2) * (b.Item1 - o.Item1);
        }

        /// <summary>
        /// Accepts a point only when every hull edge, from the last corner back around to the
        /// first, gives a positive test. A point on an edge gives zero and is rejected.
        /// </summary>
        private bool IsInsideHull(double x, double y)
        {
            var tester = InCircleTester.GetDefault();
            var point = new HullPoint(x, y);
            var previous = hull[hull.Length - 1];
            for (var index = 0; index < hull.Length; index++)
            {
                var current = hull[index];
                if (tester.CounterClockwise(previous, current, point) <= 0.0) return false;
                previous = current;
            }
            return true;
        }

        // Applies the points that differ between the stored constraints and the given ones: points of the
        // first group are deleted from the mesh, points of the second group are inserted, and points present
        // in both only replace the stored input point. After the mesh was touched, any failure drops the snapshot.
        public bool TryModify(GeometryBuffer source, List<Sketch> sketches, out GeometryBuffer result)
        {
            result = null;
            // Nothing is changed on these early returns, so the snapshot stays usable.
            if (!HasMesh() || source == null || sketches == null)
                return false;

            var diff = SketchDiff.Compare(constraints, sketches);
            if (!diff.Differs) return false;

            if (!diff.Compatible || !diff.Ordered) return false;
            var oldPoints = new List<(double, double, double)>();
            var newPoints = new List<(double, double, double)>();
            foreach (var sketch in diff.Added())
            {
                foreach (var point in sketch.Points)
                {
                    if (IsFinite(point))
                        oldPoints.Add(point);
                }
            }

            foreach (var sketch in diff.Removed())
            {
                foreach (var point in sketch.Points)
                {
                    if (IsFinite(point))
                        newPoints.Add(point);
                }
            }

            // An empty change or one larger than MaxChangeCount is refused before any work is
            // done.
            if (oldPoints.Count + newPoints.Count == 0)
                return false;

            if (oldPoints.Count + newPoints.Count > MaxChangeCount)
                return false;

            // A key present in both lists is not a move. The newer point only replaces the stored
            // input value, so the mesh vertex stays put. A second newer point with the same key
            // makes the change ambiguous and is refused.
            var replacedPoints = new Dictionary<(long, long), (double, double, double)>();
            var oldKeys = new HashSet<(long, long)>();
            foreach (var point in oldPoints)
            {
                oldKeys.Add(ToKey(point.Item1, point.Item2));
            }

            foreach (var point in newPoints)
            {
                var key = ToKey(point.Item1, point.Item2);
                if (!oldKeys.Contains(key))
                    continue;

                if (replacedPoints.ContainsKey(key))
                    return false;

                replacedPoints[key] = point;
            }

            if (replacedPoints.Count > 0)
            {
                oldPoints = oldPoints.Where(p => !replacedPoints.ContainsKey(ToKey(p.Item1, p.Item2))).ToList();
                newPoints = newPoints.Where(p => !replacedPoints.ContainsKey(ToKey(p.Item1, p.Item2))).ToList();
            }

            foreach (var key in replacedPoints.Keys)
            {
                // A replaced key must belong to exactly one constraint point and to a known
                // vertex.
                if (!constraintCounts.TryGetValue(key, out var count) || count != 1)
                    return false;

                if (!vertexLookup.ContainsKey(key))
                    return false;
            }

            var deletedKeys = new List<(long, long)>(oldPoints.Count);
            var deletedSet = new HashSet<(long, long)>();
            foreach (var point in oldPoints)
            {
                var key = ToKey(point.Item1, point.Item2);
                // Each deletion must avoid reserved keys, belong to exactly one constraint point,
                // have a vertex, and appear only once in the change.
                if (reservedKeys.Contains(key))
                    return false;

                if (!constraintCounts.TryGetValue(key, out var count) || count != 1)
                    return false;

                if (!vertexLookup.ContainsKey(key))
                    return false;

                if (!deletedSet.Add(key))
                    return false;

                deletedKeys.Add(key);
            }

            var insertedKeys = new HashSet<(long, long)>();
            foreach (var point in newPoints)
            {
                var key = ToKey(point.Item1, point.Item2);
                if (reservedKeys.Contains(key))
                    return false;

                // An insertion is allowed only when no stored constraint point uses the key, it is
                // not inserted twice and it lies strictly inside the hull.
                var remaining = constraintCounts.TryGetValue(key, out int count) ? count : 0;
                if (deletedSet.Contains(key))
                    remaining--;

                if (remaining != 0)
                    return false;

                if (!insertedKeys.Add(key))
                    return false;

                if (!IsInsideHull(point.Item1, point.Item2))
                    return false;
            }

            // All checks above only read state. From here on the mesh may change, which is why
            // later failures call Reset.
            mesh.MakeVertexMap();
            mesh.Locator.Reset();

            foreach (var key in deletedKeys)
            {
                // A vertex touching a constrained segment cannot be deleted. This check runs for
                // all deletions before the first one, so a refusal here leaves the mesh unchanged.
                if (!IsFanFree(vertexLookup[key]))
                    return false;
            }

            // Taken before any deletion. For example, 100 vertices with 2 deletions and 3
            // insertions expect 101.
            var expectedCount = mesh.Vertices.Count - oldPoints.Count + newPoints.Count;
            foreach (var key in deletedKeys)
            {
                // The map is rebuilt on each pass because the previous deletion can leave other
                // vertices' Edge pointing at removed triangles.
                mesh.MakeVertexMap();
                var vertex = vertexLookup[key];
                var edge = vertex.Edge;
                if (edge.Triangle == null || edge.Triangle.Id == -1 || !ReferenceEquals(edge.Org(), vertex))
                {
                    Reset();
                    return false;
                }

                // After the deletion the locator is reset and the dummy's anchor is repaired,
                // because the triangle it pointed to may have been removed.
                mesh.DeleteVertex(ref edge);
                mesh.Locator.Reset();

                if (!RestoreDummyNeighbor())
                {
                    Reset();
                    return false;
                }

                vertexLookup.Remove(key);
            }

            var insertedVertices = new List<Vertex2D>(newPoints.Count);
            foreach (var point in newPoints)
            {
                // The vertex receives the next free id and is registered in Vertices before
                // insertion, so the count check in ValidateInsertedVertices includes it.
                var vertex = new Vertex2D(point.Item1, point.Item2, 0);
                vertex.Id = mesh.NextVertexId++;
                vertex.Hash = vertex.Id;
                mesh.Vertices.Add(vertex.Id, vertex);

                // Point location starts from the mesh's dummy triangle. Any nonzero outcome is
                // treated as failure and drops the snapshot.
                var cursor = new EdgeCursor { Triangle = mesh.Dummy };
                var state = default(EdgeState);
                var outcome = mesh.InsertVertex(vertex, ref cursor, ref state);
                if (outcome != 0)
                {
                    Reset();
                    return false;
                }

                vertexLookup[ToKey(point.Item1, point.Item2)] = vertex;
                insertedVertices.Add(vertex);
            }

            if (!ValidateInsertedVertices(expectedCount, insertedVertices))
            {
                Reset();
                return false;
            }

            // Rebuilds the point list: surviving input points keep their order, replaced ones take
            // their new value in place, and inserted points are appended at the end.
            var points = new List<(double, double, double)>(input.Points.Count - oldPoints.Count + newPoints.Count);
            var replacedCount = 0;
            foreach (var point in input.Points)
            {
                var key = ToKey(point.Item1, point.Item2);
                if (deletedSet.Contains(key))
                    continue;

                if (replacedPoints.TryGetValue(key, out (double, double, double) replacement))
                {
                    points.Add(replacement);
                    replacedCount++;
                }
                else
                {
                    points.Add(point);
                }
            }

            // Confirms that exactly the deleted points were skipped and every replacement was
            // found in the stored input.
            if (points.Count != input.Points.Count - oldPoints.Count || replacedCount != replacedPoints.Count)
            {
                Reset();
                return false;
            }

            points.AddRange(newPoints);
            // Extra points, groups and outlines come from the stored input, while segments are
            // taken from the source passed to this call.
            var buffer = new GeometryBuffer { ExtraPoints = input.ExtraPoints };
            buffer.UseExtraPoints = input.UseExtraPoints;
            var updated = buffer;
            updated.Points.AddRange(points);
            foreach (var group in input.PointGroups)
                updated.PointGroups.Add(group);
            foreach (var outline in input.Outlines)
                updated.Outlines.Add(outline);
            foreach (var segment in source.Segments)
                updated.Segments.Add(segment);

            var counts = CountConstraintPoints(sketches);

            // The new buffer, sketches and counts become the baseline for the next TryModify, so
            // changes build up over time.
            input = updated;
            constraints = sketches;
            constraintCounts = counts;
            var current = GetVersion();
            SetVersion(current + 1);
            result = updated;
            return true;
        }

        /// <summary>
        /// Leaves the dummy's first neighbor alone while its triangle is still live. Otherwise it
        /// scans for any triangle edge whose neighbor has Id -1, that is, an edge on the dummy
        /// side, and anchors there. It returns false when no such edge exists.
        /// </summary>
        private bool RestoreDummyNeighbor()
        {
            var anchor = mesh.Dummy.Neighbors[0];
            if (anchor.Triangle != null && !EdgeCursor.IsDead(anchor.Triangle))
                return true;

            foreach (var triangle in mesh.Triangles)
            {
                var cursor = new EdgeCursor { Triangle = triangle };
                var neighbor = default(EdgeCursor);
                for (var orient = 0; orient < 3; orient++)
                {
                    cursor.Orient = orient;
                    cursor.Sym(ref neighbor);
                    if (neighbor.Triangle != null && neighbor.Triangle.Id == -1)
                    {
                        mesh.Dummy.Neighbors[0] = cursor;
                        return true;
                    }
                }
            }
            return false;
        }

        // Walks the fan of triangles around the vertex and checks that none of its edges is a constrained segment.
        private bool IsFanFree(Vertex2D vertex)
        {
            var start = vertex.Edge;
            if (start.Triangle == null || start.Triangle.Id == -1)
                return false;
            if (!ReferenceEquals(start.Org(), vertex))
                return false;

            var cursor = start;
            var state = default(EdgeState);
            int steps = 0;
            do
            {
                if (cursor.Triangle == null || cursor.Triangle.Id == -1)
                    return false;

                // An edge whose segment from Pivot has an Id other than -1 counts as constrained
                // and blocks the deletion.
                cursor.Pivot(ref state);
                if (state.Segment != null && state.Segment.Id != -1)
                    return false;

                cursor.Onext();
                // The step cap stops the walk if the ring around the vertex never returns to its
                // start edge.
                if (++steps > 100000) return false;
            } while (!cursor.Equals(start));

            return true;
        }

        // Checks the vertex count, hull size and triangle count against the snapshot, and that every
        // triangle around an inserted vertex is positively oriented.
        private bool ValidateInsertedVertices(int expectedCount, List<Vertex2D> inserted)
        {
            // With h hull vertices and n live vertices a triangulation has 2n-2-h triangles. For
            // example, a square with 4 hull vertices gives 2*4-2-4=2.
            if (mesh.Vertices.Count != expectedCount)
                return false;
            if (mesh.HullSize != snapshotHullSize)
                return false;
            if (mesh.UndeadCount != snapshotUndeadCount)
                return false;
            int live = mesh.Vertices.Count - mesh.UndeadCount;
            if (mesh.Triangles.Count != (2 * live) - 2 - mesh.HullSize)
                return false;

            var tester = InCircleTester.GetDefault();
            // The map is rebuilt so that each inserted vertex's Edge reflects the triangles
            // created by the insertions.
            mesh.MakeVertexMap();

            foreach (var vertex in inserted)
            {
                var start = vertex.Edge;
                if (start.Triangle == null || start.Triangle.Id == -1)
                    return false;
                if (!ReferenceEquals(start.Org(), vertex))
                    return false;
                var cursor = start;
                int steps = 0;
                do
                {
                    if (cursor.Triangle == null || cursor.Triangle.Id == -1)
                        return false;

                    Vertex2D origin = cursor.Org();
                    Vertex2D destination = cursor.Dest();
                    Vertex2D apex = cursor.Apex();
                    if (origin == null || destination == null || apex == null)
                        return false;
                    // A zero or negative result means a flat or inverted triangle around the new
                    // vertex.
                    if (tester.CounterClockwise(origin, destination, apex) <= 0.0)
                        return false;

                    cursor.Onext();
                    if (++steps > 100000) return false;
                } while (!cursor.Equals(start));
            }

            return true;
        }
    }
}
