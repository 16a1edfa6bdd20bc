/*
 * Checks a triangle mesh for consistent structure and for the empty-circumcircle property, and
 * logs each problem to the shared command list when logging is enabled. Validate walks every edge
 * of every triangle with an edge cursor: it checks orientation once per triangle, then checks that
 * stepping to the neighbour and back returns the same edge with swapped endpoints. CheckDelaunay,
 * reached through ValidateBasic and ValidateExtended, tests each shared edge once against the
 * neighbour's opposite vertex. Both set the static InCircleTester.NoExact to false for the run and
 * put the caller's value back before returning. EnumerateSelected lazily yields report faces that
 * have a missing slice and a second computed value close to one.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using App.RampRules;
using DxfExport;

namespace App.Commands
{
    public static class ModelValidator
    {
        /// <summary>
        /// One shared tester serves the orientation and in-circle tests of both checks.
        /// </summary>
        private static InCircleTester tester = InCircleTester.GetDefault();

        public static bool Validate(TriangleMesh mesh)
        {
            EdgeCursor cursor = default(EdgeCursor);
            EdgeCursor twin = default(EdgeCursor);
            EdgeCursor back = default(EdgeCursor);
            CommandList log = CommandList.Instance;
            // The caller's NoExact value is saved here and restored just before the return.
            bool flag = InCircleTester.NoExact;
            InCircleTester.NoExact = false;
            // Fault counter; the method returns true only when it is still zero.
            int num = 0;
            foreach (TriangleFace face in mesh.Triangles)
            {
                cursor.Triangle = face;
                cursor.Orient = 0;
                while (cursor.Orient < 3)
                {
                    Vertex2D first = cursor.Org();
                    Vertex2D second = cursor.Dest();
                    // Orientation is tested only at orient 0, because all three edges share the
                    // same three vertices; a result of zero or less means clockwise or collinear.
                    if (cursor.Orient == 0)
                    {
                        Vertex2D third = cursor.Apex();
                        if (tester.CounterClockwise((HullPoint)first, (HullPoint)second, (HullPoint)third) <= 0.0)
                        {
                            if (CommandList.Enabled)
                            {
                                log.AddPair(string.Format(StringTable.GetString129(), face.Id), StringTable.GetString130());
                            }
                            num++;
                        }
                    }
                    // Sym moves to the same edge as seen from the neighbouring triangle; a
                    // neighbour Id of -1 skips both adjacency tests.
                    cursor.Sym(ref twin);
                    if (twin.Triangle.Id != -1)
                    {
                        twin.Sym(ref back);
                        // Applying Sym twice must give back the starting triangle and orientation.
                        // Any mismatch is counted, but only a same-triangle, wrong-orientation
                        // case is logged.
                        if (!ReferenceEquals(cursor.Triangle, back.Triangle) || cursor.Orient != back.Orient)
                        {
                            if (ReferenceEquals(cursor.Triangle, back.Triangle) && CommandList.Enabled)
                            {
                                log.AddPair(StringTable.GetString131(), StringTable.GetString130());
                            }
                            num++;
                        }
                        Vertex2D twinStart = twin.Org();
                        Vertex2D twinEnd = twin.Dest();
                        // The neighbour sees the edge in the opposite direction, so edge (A,B)
                        // must appear there as (B,A).
                        if ((HullPoint)first != (HullPoint)twinEnd || (HullPoint)second != (HullPoint)twinStart)
                        {
                            if (CommandList.Enabled)
                            {
                                log.AddPair(StringTable.GetString132(), StringTable.GetString130());
                            }
                            num++;
                        }
                    }
                    cursor.Orient++;
                }
            }
            // Vertices whose edge has no triangle are only logged; they do not change the return
            // value.
            mesh.MakeVertexMap();
            foreach (Vertex2D vertex in mesh.Vertices.Values)
            {
                if (vertex.Edge.Triangle == null && CommandList.Enabled)
                {
                    log.AddPair(StringTable.GetString133() + vertex.Id.ToString() + StringTable.GetString134(), StringTable.GetString130());
                }
            }
            InCircleTester.NoExact = flag;
            return num == 0;
        }

        public static bool ValidateBasic(TriangleMesh mesh)
        {
            return ModelValidator.CheckDelaunay(mesh, false);
        }

        public static bool ValidateExtended(TriangleMesh mesh)
        {
            return ModelValidator.CheckDelaunay(mesh, true);
        }

        /// <summary>
        /// When checkConstraints is true and the mesh has CheckSegments set, edges that carry a
        /// segment skip the in-circle test.
        /// </summary>
        private static bool CheckDelaunay(TriangleMesh mesh, bool checkConstraints)
        {
            EdgeCursor cursor = default(EdgeCursor);
            EdgeCursor twin = default(EdgeCursor);
            EdgeState state = default(EdgeState);
            CommandList log = CommandList.Instance;
            bool flag = InCircleTester.NoExact;
            InCircleTester.NoExact = false;
            int num = 0;
            // Any edge whose four points include one of these three infinite vertices is left out
            // of the test.
            Vertex2D superA = mesh.InfVertex1;
            Vertex2D superB = mesh.InfVertex2;
            Vertex2D superC = mesh.InfVertex3;
            using (var enumerator = mesh.Triangles.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    TriangleFace face = enumerator.Current;
                    cursor.Triangle = face;
                    cursor.Orient = 0;
                    while (cursor.Orient < 3)
                    {
                        Vertex2D first = cursor.Org();
                        Vertex2D second = cursor.Dest();
                        Vertex2D third = cursor.Apex();
                        cursor.Sym(ref twin);
                        Vertex2D opposite = twin.Apex();
                        // Requiring the smaller Id on this side means each shared edge is tested
                        // only once; the neighbour must also be live and must not have Id -1.
                        bool flag2 = cursor.Triangle.Id < twin.Triangle.Id && !EdgeCursor.IsDead(twin.Triangle) && twin.Triangle.Id != -1 && (HullPoint)first != (HullPoint)superA && (HullPoint)first != (HullPoint)superB && (HullPoint)first != (HullPoint)superC && (HullPoint)second != (HullPoint)superA && (HullPoint)second != (HullPoint)superB && (HullPoint)second != (HullPoint)superC && (HullPoint)third != (HullPoint)superA && (HullPoint)third != (HullPoint)superB && (HullPoint)third != (HullPoint)superC && (HullPoint)opposite != (HullPoint)superA && (HullPoint)opposite != (HullPoint)superB && (HullPoint)opposite != (HullPoint)superC;
                        if (checkConstraints && mesh.CheckSegments && flag2)
                        {
                            cursor.Pivot(ref state);
                            // A segment Id other than -1 marks a constrained edge, which is
                            // exempt.
                            if (state.Segment.Id != -1)
                            {
                                flag2 = false;
                            }
                        }
                        // A positive in-circle value puts the opposite vertex inside the circle
                        // through first, second and third, which breaks the Delaunay condition for
                        // this edge.
                        if (flag2 && tester.InCircle((HullPoint)first, (HullPoint)second, (HullPoint)third, (HullPoint)opposite) > 0.0)
                        {
                            if (CommandList.Enabled)
                            {
                                log.AddPair(string.Format(StringTable.GetString135(), cursor.Triangle.Id, twin.Triangle.Id), StringTable.GetString136());
                            }
                            num++;
                        }
                        cursor.Orient++;
                    }
                }
            }
            InCircleTester.NoExact = flag;
            return num == 0;
        }

        public static IEnumerable<IRangeValues> EnumerateSelected(IReportWriter report, double tolerance = 1E-08)
        {
            // The tolerance is compared after taking its square root, so the default 1E-08 becomes
            // 1E-04 and accepts array[1] values from 0.9999 to 1.0001 (exclusive).
            tolerance = Math.Sqrt(tolerance);
            // One buffer of six values is reused for every face and filled by ComputeAngles.
            double[] array = new double[6];
            int i;
            foreach (TriangleFace face in report.Groups)
            {
                // The break after the yield stops the check at the first matching side, so each
                // face is returned at most once.
                for (i = 0; i < 3; i++)
                {
                    if (face.Slice(i) == null)
                    {
                        face.ComputeAngles(array);
                        if (Math.Abs(1.0 - array[1]) < tolerance)
                        {
                            yield return face;
                            break;
                        }
                    }
                }
            }
        }
    }
}
