/*
 * Traces downhill "spines" over a terrain mesh on a background task and publishes them as a
 * SectionSet. A grid of vertical rays finds the top surface, and from each hit TraceSpine walks
 * down the steepest fall line of the faces, shrinking its step when a probe does not descend and
 * following creases where two faces slope against each other. A spine that stops on near-level
 * ground away from the mesh's open edges leaves a marker, and markers are clustered so only points
 * reached by at least three spines survive. Start holds the shared cancellation source, so each
 * new build cancels the one before it.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace App.Contours
{
    internal static class MeshContourBuilder
    {
        /// <summary>
        /// Grid cells per side of the longer bounding-box axis, and the cap on total ray count.
        /// </summary>
        private const int GridResolution = 24;
        private const int MaxGridPoints = 900;
        /// <summary>
        /// Upper bound on steps per spine, which also ends spines that would wander indefinitely.
        /// </summary>
        private const int MaxSpinePoints = 600;
        /// <summary>
        /// Smallest probe reach as a fraction of the step; TryStepDown halves its reach until it
        /// falls below this.
        /// </summary>
        private const double ProfileCellFraction = 0.04;
        private const int MinClusterHits = 3;
        /// <summary>
        /// Maximum rise over run for ground counted as level, about 5.7 degrees.
        /// </summary>
        private const double LevelSlopeLimit = 0.1;
        /// <summary>
        /// StepTaken, NoStep and OffTerrain name the 1, 0 and -1 results that TryStepDown and
        /// TryDescendCrease return as literals.
        /// </summary>
        private const int StepTaken = 1;
        private const int NoStep = 0;
        private const int OffTerrain = -1;

        /// <summary>
        /// Shared across calls; each Start replaces it so that only the newest build's token is
        /// live.
        /// </summary>
        private static System.Threading.CancellationTokenSource? buildCancellation;

        public static void Start(Mesh mesh, RhinoDoc doc)
        {
            // Cancelling first lets a running build stop at its next row check and skip
            // publishing.
            buildCancellation?.Cancel();
            buildCancellation?.Dispose();
            buildCancellation = new System.Threading.CancellationTokenSource();
            System.Threading.CancellationToken ctok = buildCancellation.Token;

            // A null mesh clears the published sections synchronously, after the previous build
            // has been cancelled.
            if (mesh == null)
            {
                TerrainHost.Current.SetSections(null);
                return;
            }

            // Passing the token means a build cancelled before it is scheduled never runs.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var result = BuildContours(mesh, ctok);

                    // Checked again because cancellation can arrive after BuildContours has
                    // finished; a superseded result is then dropped.
                    if (!ctok.IsCancellationRequested)
                    {
                        TerrainHost.Current.SetSections(result);
                        // The build runs on a pool thread, so the redraw is sent to the UI thread.
                        Rhino.RhinoApp.InvokeOnUiThread(() => doc?.Views.Redraw());
                    }
                }
                catch (System.OperationCanceledException) { } // Superseded by a newer build - discard silently
                catch (Exception ex)
                {
                    RhinoApp.WriteLine(StringTable.ContourBuildFailed() + ex.Message);
                }
            }, ctok);
        }

        public static void CancelBuild() => buildCancellation?.Cancel();

        internal static SectionSet? BuildContours(Mesh? mesh, System.Threading.CancellationToken token)
        {
            if (mesh == null || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
                return null;

            BoundingBox box = mesh.GetBoundingBox(false);

            double width = box.Max.X - box.Min.X;
            double depth = box.Max.Y - box.Min.Y;
            double span = Math.Max(width, depth);
            if (span < 1e-9)
                return null;

            // Grid resolution, bounded by a point cap.
            double cell = span / GridResolution;
            // Example: a 100 by 50 box gives cell 100/24 ≈ 4.17, cols = 24+1 = 25, rows = 12+1 =
            // 13, so 325 rays.
            int cols = (int)(width / cell) + 1;
            int rows = (int)(depth / cell) + 1;
            if (cols * rows > MaxGridPoints)
            {
                // Enlarges the cell by the square root of the overshoot so cols*rows drops to
                // about MaxGridPoints.
                cell *= Math.Sqrt((double)cols * rows / MaxGridPoints);
                cols = (int)(width / cell) + 1;
                rows = (int)(depth / cell) + 1;
            }

            // Step is a quarter cell, samples are lifted 2% of a cell above the surface, and the
            // descent tolerance is a millionth of a step.
            double step = cell / 4;
            Vector3d lift = new (0, 0, cell * 0.02);                // lift above the surface
            double tolerance = step * 1e-6;

            // This mutates the caller's mesh; vertex normals are needed by NormalAt in
            // EndsOnOpenGround, and face normals by UpwardFaceNormal.
            if (mesh.Normals.Count != mesh.Vertices.Count)
                mesh.Normals.ComputeNormals();
            if (mesh.FaceNormals.Count != mesh.Faces.Count)
                mesh.FaceNormals.ComputeFaceNormals();

            // Open boundary edges, used to stop markers from being placed at the mesh border.
            Polyline[] edges = mesh.GetNakedEdges();

            // Rays run 100 units past the box at both ends so they cross the whole mesh.
            double floor = box.Min.Z - 100;
            double ceiling = box.Max.Z + 100;

            var spines = new List<CurveSamples>(cols * rows);
            var hits = new List<Point3d>();

            for (int row = 0; row < rows; row++)
            {
                token.ThrowIfCancellationRequested();
                // Rays pass through cell centres, half a cell in from the box corner.
                double y = box.Min.Y + (row + 0.5) * cell;
                for (int col = 0; col < cols; col++)
                {
                    double x = box.Min.X + (col + 0.5) * cell;
                    Line ray = new (new Point3d(x, y, ceiling), new Point3d(x, y, floor));
                    Point3d[]? crossings = Rhino.Geometry.Intersect.Intersection.MeshLine(mesh, ray);
                    if (crossings == null || crossings.Length == 0)
                        continue;

                    // The highest crossing is taken so that each spine starts on the top surface
                    // even where the mesh overlaps itself.
                    Point3d top = crossings[0];
                    for (int v = 1; v < crossings.Length; v++)
                    {
                        if (crossings[v].Z > top.Z)
                            top = crossings[v];
                    }

                    TraceSpine(mesh, top, step, lift, tolerance, edges, spines, hits);
                }
            }

            token.ThrowIfCancellationRequested();

            // Null rather than an empty set when no ray produced anything.
            if (spines.Count == 0 && hits.Count == 0)
                return null;

            // The Z maximum is raised by the lift so that lifted samples stay inside the bounds.
            BoundingBox bounds = new (box.Min, new Point3d(box.Max.X, box.Max.Y, box.Max.Z + lift.Z));

            return new SectionSet
            {
                Curves = spines.ToArray(),
                Hits = ClusterHits(hits, cell * 0.75),
                Segments = ToSegments(spines),
                Tolerance = cell,
                Bounds = bounds,
            };
        }

        /// <summary>
        /// Walks downhill from start, appending lifted samples to a new spine and, when the walk
        /// ends on open ground, a marker to hits.
        /// </summary>
        private static void TraceSpine(Mesh mesh, Point3d start, double step, Vector3d lift, double tolerance, Polyline[] edges, List<CurveSamples> spines, List<Point3d> hits)
        {
            var points = new List<Point3d>(64) { start + lift };
            Point3d current = start;
            bool endsOnGround = false;
            bool followCrease = false;  // last step came down a crease - keep following it before the normal step search

            // A maximum distance of 0 places no limit on the search, so the start always snaps to
            // the mesh.
            var meshPoint = mesh.ClosestMeshPoint(current, 0);
            for (int i = 0; i < MaxSpinePoints && meshPoint != null; i++)
            {
                if (!TryFallLine(mesh, meshPoint.FaceIndex, out Vector3d fall, out double fallX, out double fallY))
                {
                    // Level (or otherwise unusable) face - the spine ends here.
                    endsOnGround = EndsOnOpenGround(mesh, meshPoint, current, edges, step);
                    break;
                }

                // After a crease step the crease is tried again first, so the walk stays in a
                // valley instead of bouncing across it.
                if (followCrease)
                {
                    int crease = TryDescendCrease(mesh, ref current, ref meshPoint, fall, fallX, fallY, step, tolerance, points, lift);
                    if (crease == 1) continue;   // sample added along the crease
                    if (crease == -1) break;     // ran off the terrain
                    followCrease = false;        // no crease step - normal processing decides what's next
                }

                // A normal fall-line step comes first; only when it finds no descent is a crease
                // tried, and only when both fail is the end tested for open ground.
                int stepResult = TryStepDown(mesh, ref current, ref meshPoint, fall, step, tolerance, points, lift);
                if (stepResult != 1)
                {
                    if (stepResult == -1) break;     // ran off the terrain
                    stepResult = TryDescendCrease(mesh, ref current, ref meshPoint, fall, fallX, fallY, step, tolerance, points, lift);
                    if (stepResult == 1)
                    {
                        followCrease = true;
                    }
                    else
                    {
                        if (stepResult == -1) break;
                        endsOnGround = EndsOnOpenGround(mesh, meshPoint, current, edges, step);   // no step at all - done
                        break;
                    }
                }
            }

            // Only ends on near-level ground away from edges add a marker; running off the terrain
            // or hitting the step limit adds none.
            if (endsOnGround)
                hits.Add(current + lift);  // marker at the spine end

            // A start with no step at all yields no spine, though it may still have added a
            // marker.
            if (points.Count < 2)
                return;

            var samples = points.ToArray();
            var lengths = new double[samples.Length];
            // Parameters are cumulative arc length; samples 1 apart and then 2 apart give 0, 1, 3.
            for (int i = 1; i < samples.Length; i++)
                lengths[i] = lengths[i - 1] + samples[i].DistanceTo(samples[i - 1]);

            spines.Add(new CurveSamples { Points = samples, Parameters = lengths });
        }

        /// <summary>True when the ground at the spine end is near level and away from the mesh's open edges.</summary>
        private static bool EndsOnOpenGround(Mesh mesh, MeshPoint meshPoint, Point3d point, Polyline[]? edges, double step)
        {
            // Uses the interpolated vertex normal at the exact mesh point, not the face normal, so
            // the slope test is smoothed across faces.
            Vector3d normal = mesh.NormalAt(meshPoint.FaceIndex, meshPoint.T[0], meshPoint.T[1], meshPoint.T[2], meshPoint.T[3]);
            if (!normal.IsValid || normal.IsZero)
                return false;
            if (normal.Z < 0)
                normal.Reverse();

            // Horizontal over vertical normal component is the slope; for example (0.05, 0,
            // 0.9987) gives about 0.05, which is level enough.
            return Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y) / Math.Max(normal.Z, 1e-9) <= LevelSlopeLimit
                && !IsNearEdge(edges, point, step * 1.5);
        }

        /// <summary>Face normal oriented upward.</summary>
        private static Vector3d UpwardFaceNormal(Mesh mesh, int faceIndex)
        {
            // Flipped to point up so that downhill directions do not depend on face winding.
            Vector3f normal = mesh.FaceNormals[faceIndex];
            var up = new Vector3d(normal.X, normal.Y, normal.Z);
            if (up.Z < 0)
                up.Reverse();
            return up;
        }

        /// <summary>Downhill fall-line direction across a mesh face, with its horizontal unit components.</summary>
        private static bool TryFallLine(Mesh mesh, int faceIndex, out Vector3d fall, out double horizontalX, out double horizontalY)
        {
            fall = Vector3d.Zero; horizontalX = 0; horizontalY = 0;

            Vector3d normal = UpwardFaceNormal(mesh, faceIndex);
            if (!normal.IsValid || normal.IsZero) return false;

            // The downhill fall line within the face plane, as a full 3D vector.
            fall = new Vector3d(normal.Z * normal.X, normal.Z * normal.Y, (normal.Z * normal.Z) - 1.0);
            double horizontal = Math.Sqrt((fall.X * fall.X) + (fall.Y * fall.Y));
            // A level face has no horizontal fall component, so it has no fall line and the spine
            // ends there.
            if (horizontal < 1e-9) return false;

            horizontalX = fall.X / horizontal; horizontalY = fall.Y / horizontal;   // horizontal unit of the fall line
            fall.Unitize(); return true;
        }

        private static int TryStepDown(Mesh mesh, ref Point3d current, ref MeshPoint meshPoint, Vector3d direction, double step, double tolerance, List<Point3d> points, Vector3d lift)
        {
            Point3d origin = meshPoint.Point;
            double reach = step;
            // Reach goes step, 1/2, 1/4, 1/8, 1/16 of a step; 1/32 is below 0.04, so at most five
            // probes are made.
            double minReach = step * ProfileCellFraction;

            do
            {
                Point3d probe = origin + (direction * reach);
                // The snap radius is four times the reach; finding no mesh point means the probe
                // left the terrain.
                var next = mesh.ClosestMeshPoint(probe, reach * 4);
                if (next == null)
                    return -1;   // ran off the terrain

                double dz = next.Point.Z - current.Z;
                double dx = next.Point.X - current.X;
                double dy = next.Point.Y - current.Y;
                double run = Math.Sqrt((dx * dx) + (dy * dy));
                // A step counts only if it drops by more than the tolerance and moves sideways by
                // more than 1% of the reach, so near-vertical snaps are rejected.
                if (dz < -tolerance && run > reach * 0.01)
                {
                    // A face whose fall line points back toward the current
                    // point is not a step down.
                    bool fake = false;
                    if (TryFallLine(mesh, next.FaceIndex, out _, out double ux, out double uy))
                    {
                        double ox = dx / run;
                        double oy = dy / run;
                        // A dot product below -0.2 means the landing face falls back toward where
                        // the walk came from at more than about 101.5 degrees.
                        fake = (ux * ox) + (uy * oy) < -0.2;
                    }
                    if (!fake)
                    {
                        points.Add(next.Point + lift);
                        current = next.Point;
                        meshPoint = next;
                        return 1;
                    }
                }
                reach *= 0.5;
            } while (reach >= minReach);

            return 0;
        }

        /// <summary>Looks a quarter step ahead for a face sloping back against the current fall line and, if one is found, tries a step down along the crease between the two faces.</summary>
        private static int TryDescendCrease(Mesh mesh, ref Point3d current, ref MeshPoint meshPoint, Vector3d direction, double fallX, double fallY, double step, double tolerance, List<Point3d> points, Vector3d lift)
        {
            // The search radius is one step, and a hit on the same face shows there is no
            // neighbouring face to form a crease with.
            var ahead = mesh.ClosestMeshPoint(meshPoint.Point + (direction * (step * 0.25)), step);
            if (ahead == null || ahead.FaceIndex == meshPoint.FaceIndex)
                return 0;

            // The face ahead must fall back against the current direction.
            if (!TryFallLine(mesh, ahead.FaceIndex, out _, out double aheadX, out double aheadY) || (fallX * aheadX) + (fallY * aheadY) >= -0.2)
                return 0;

            // The cross product of the two face normals runs along their shared crease; it is then
            // flipped to point downhill.
            var crease = Vector3d.CrossProduct(UpwardFaceNormal(mesh, meshPoint.FaceIndex), UpwardFaceNormal(mesh, ahead.FaceIndex));
            if (!crease.Unitize())
                return 0;
            if (crease.Z > 0)
                crease.Reverse();
            // A horizontal crease offers no descent.
            if (crease.Z > -1e-9)
                return 0;

            // Crease steps use half the normal step, so the probes start shorter along the valley
            // line.
            return TryStepDown(mesh, ref current, ref meshPoint, crease, step * 0.5, tolerance, points, lift);
        }

        /// <summary>True when the point lies within the given distance (XY) of any edge segment.</summary>
        private static bool IsNearEdge(Polyline[]? edges, Point3d point, double distance)
        {
            if (edges == null) return false;
            double limit = distance * distance;
            foreach (Polyline edge in edges)
            {
                if (edge == null) continue;
                // Consecutive vertex pairs form the edge segments; a polyline with fewer than two
                // points contributes none.
                for (int i = 0; i < edge.Count - 1; i++)
                {
                    if (SegmentDistanceSquared(point, edge[i], edge[i + 1]) < limit)
                        return true;
                }
            }
            return false;
        }

        /// <summary>Squared distance from a point to a line segment (XY).</summary>
        private static double SegmentDistanceSquared(Point3d point, Point3d start, Point3d end)
        {
            double sx = end.X - start.X, sy = end.Y - start.Y;
            double px = point.X - start.X, py = point.Y - start.Y;
            double lengthSquared = (sx * sx) + (sy * sy);
            // A zero-length segment measures to its start point.
            double t = lengthSquared > 1e-18 ? ((px * sx) + (py * sy)) / lengthSquared : 0;
            // Clamping t keeps the closest point on the segment rather than on its infinite line.
            if (t < 0) t = 0; else if (t > 1) t = 1;
            double ex = px - (t * sx), ey = py - (t * sy);
            return (ex * ex) + (ey * ey);
        }

        private static PointHit[] ClusterHits(List<Point3d> points, double radius)
        {
            var clusters = new List<PointHit>();
            double limit = radius * radius;
            foreach (Point3d point in points)
            {
                // Greedy first match in list order, so the result depends on the order in which
                // markers arrive.
                PointHit? match = null;
                foreach (PointHit cluster in clusters)
                {
                    double dx = cluster.Point.X - point.X; double dy = cluster.Point.Y - point.Y;
                    if ((dx * dx) + (dy * dy) < limit)
                    {
                        match = cluster;
                        break;
                    }
                }
                if (match == null) clusters.Add(new PointHit { Point = point, Index = 1 });
                else
                {
                    match.Index++;
                    // Index is used as the hit count, and the cluster point moves to the lowest
                    // member, so later points are compared against that moved point.
                    if (point.Z < match.Point.Z) match.Point = point;
                }
            }
            // Only clusters reached by at least three spine ends are kept.
            return clusters.FindAll(cluster => cluster.Index >= 3).ToArray();
        }

        private static Line[] ToSegments(List<CurveSamples> spines)
        {
            // Each spine of n points gives n-1 segments, so the array is sized exactly once.
            int count = 0;
            foreach (CurveSamples spine in spines)
                count += spine.Points.Length - 1;

            var segments = new Line[count];
            int next = 0;
            foreach (CurveSamples spine in spines)
                for (int i = 0; i < spine.Points.Length - 1; i++)
                    segments[next++] = new Line(spine.Points[i], spine.Points[i + 1]);
            return segments;
        }
    }
}
