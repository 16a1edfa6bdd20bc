using System;
using System.Collections.Generic;
using App.Resources;
using App.RampRules;
using DxfExport;

namespace App.Commands
{
    public static class ModelValidator
    {
        private static InCircleTester tester = InCircleTester.aea();

        public static bool Validate(TriangleMesh mesh)
        {
            EdgeCursor cursor = default(EdgeCursor);
            EdgeCursor twin = default(EdgeCursor);
            EdgeCursor back = default(EdgeCursor);
            CommandList log = CommandList.Instance;
            bool flag = am.xf();
            am.xe(false);
            int num = 0;
            foreach (TriangleFace face in mesh.zy)
            {
                cursor.ahh = face;
                cursor.ahi = 0;
                while (cursor.ahi < 3)
                {
                    Vertex2D first = cursor.ahw();
                    Vertex2D second = cursor.ahx();
                    if (cursor.ahi == 0)
                    {
                        Vertex2D third = cursor.ahy();
                        if (tester.aea((HullPoint)first, (HullPoint)second, (HullPoint)third) <= 0.0)
                        {
                            if (CommandList.Enabled)
                            {
                                log.AddPair(string.Format(StringTable.GetString129(), face.aii), StringTable.GetString130());
                            }
                            num++;
                        }
                    }
                    cursor.ahl(ref twin);
                    if (twin.ahh.aii != -1)
                    {
                        twin.ahl(ref back);
                        if (!ReferenceEquals(cursor.ahh, back.ahh) || cursor.ahi != back.ahi)
                        {
                            if (ReferenceEquals(cursor.ahh, back.ahh) && CommandList.Enabled)
                            {
                                log.AddPair(StringTable.GetString131(), StringTable.GetString130());
                            }
                            num++;
                        }
                        Vertex2D twinStart = twin.ahw();
                        Vertex2D twinEnd = twin.ahx();
                        if ((HullPoint)first != (HullPoint)twinEnd || (HullPoint)second != (HullPoint)twinStart)
                        {
                            if (CommandList.Enabled)
                            {
                                log.AddPair(StringTable.GetString132(), StringTable.GetString130());
                            }
                            num++;
                        }
                    }
                    cursor.ahi++;
                }
            }
            mesh.abg();
            foreach (Vertex2D vertex in mesh.aaa.Values)
            {
                if (vertex.axz.ahh == null && CommandList.Enabled)
                {
                    log.AddPair(StringTable.GetString133() + vertex.awn.ToString() + StringTable.GetString134(), StringTable.GetString130());
                }
            }
            am.xe(flag);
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

        private static bool CheckDelaunay(TriangleMesh mesh, bool checkConstraints)
        {
            EdgeCursor cursor = default(EdgeCursor);
            EdgeCursor twin = default(EdgeCursor);
            EdgeState state = default(EdgeState);
            CommandList log = CommandList.Instance;
            bool flag = am.xf();
            am.xe(false);
            int num = 0;
            Vertex2D superA = mesh.aaq;
            Vertex2D superB = mesh.aar;
            Vertex2D superC = mesh.aas;
            using (var enumerator = mesh.zy.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    TriangleFace face = enumerator.Current;
                    cursor.ahh = face;
                    cursor.ahi = 0;
                    while (cursor.ahi < 3)
                    {
                        Vertex2D first = cursor.ahw();
                        Vertex2D second = cursor.ahx();
                        Vertex2D third = cursor.ahy();
                        cursor.ahl(ref twin);
                        Vertex2D opposite = twin.ahy();
                        bool flag2 = cursor.ahh.aii < twin.ahh.aii && !EdgeCursor.ahn(twin.ahh) && twin.ahh.aii != -1 && (HullPoint)first != (HullPoint)superA && (HullPoint)first != (HullPoint)superB && (HullPoint)first != (HullPoint)superC && (HullPoint)second != (HullPoint)superA && (HullPoint)second != (HullPoint)superB && (HullPoint)second != (HullPoint)superC && (HullPoint)third != (HullPoint)superA && (HullPoint)third != (HullPoint)superB && (HullPoint)third != (HullPoint)superC && (HullPoint)opposite != (HullPoint)superA && (HullPoint)opposite != (HullPoint)superB && (HullPoint)opposite != (HullPoint)superC;
                        if (checkConstraints && mesh.aao && flag2)
                        {
                            cursor.ahl(ref state);
                            if (state.agy.aic != -1)
                            {
                                flag2 = false;
                            }
                        }
                        if (flag2 && tester.aeb((HullPoint)first, (HullPoint)second, (HullPoint)third, (HullPoint)opposite) > 0.0)
                        {
                            if (CommandList.Enabled)
                            {
                                log.AddPair(string.Format(StringTable.GetString135(), cursor.ahh.aii, twin.ahh.aii), StringTable.GetString136());
                            }
                            num++;
                        }
                        cursor.ahi++;
                    }
                }
            }
            am.xe(flag);
            return num == 0;
        }

        public static IEnumerable<IRangeValues> EnumerateSelected(IReportWriter report, double tolerance = 1E-08)
        {
            tolerance = Math.Sqrt(tolerance);
            double[] array = new double[6];
            int i;
            foreach (TriangleFace face in report.Groups)
            {
                for (i = 0; i < 3; i++)
                {
                    if (face.Slice(i) == null)
                    {
                        cp.amr(face, array);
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
