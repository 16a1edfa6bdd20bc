/*
 * Writes grouped Rhino curves into a netDxf document as flat 2D polylines on a step layer, and can
 * add repeated elevation labels along each curve on a label layer. ExportCurves walks each branch
 * and curve, skipping nulls. For each curve, ExtractPoints turns it into vertices,
 * CurveSmoothing.Smooth optionally refines them, and BuildPolyline writes them out. Elevation is
 * read from the curve's start point, so each curve is treated as lying at a single height.
 */
using System;
using System.Collections.Generic;
using netDxf;
using netDxf.Entities;
using netDxf.Tables;
using Rhino.Geometry;

namespace DxfExport
{
    /// <summary>Rhino 多段线和文字标注 -> DXF 写出辅助方法</summary>
    public static class CurveExporter
    {
        /// <summary>将曲线组写出为 DXF 多段线，可选平滑与标高文字</summary>
        public static void ExportCurves(DxfDocument target, Curve[][] curves, Layer stepLayer,
            Layer labelLayer, double textHeight, double stepWidth, bool writeLabels,
            int smoothIterations = 0, double smoothMaxDeviation = 0)
        {
            if (curves == null) return;

            foreach (var branch in curves)
            {
                if (branch == null) continue;
                foreach (var curve in branch)
                {
                    if (curve == null) continue;

                    double zHeight = curve.PointAtStart.Z;
                    var pts = ExtractPoints(curve);
                    // Smoothing is only attempted with at least three vertices; with fewer, the
                    // extracted points are used unchanged.
                    if (smoothIterations > 0 && pts.Count >= 3)
                        pts = CurveSmoothing.Smooth(pts, smoothIterations, curve.IsClosed, smoothMaxDeviation);
                    var poly = BuildPolyline(pts, curve.IsClosed, stepLayer);
                    // A curve yielding fewer than two vertices produces no polyline but can still
                    // receive labels.
                    if (poly != null)
                        target.Entities.Add(poly);

                    // 标高文字
                    if (writeLabels)
                        AddElevationText(target, curve, zHeight, labelLayer, textHeight, stepWidth);
                }
            }
        }

        /// <summary>由点序列创建 Polyline2D，少于 2 点返回 null</summary>
        private static Polyline2D BuildPolyline(List<Point3d> pts, bool isClosed, Layer layer)
        {
            if (pts.Count < 2) return null;

            var vertexes = new List<Polyline2DVertex>(pts.Count);
            // Only X and Y are written, so the polyline lies flat and the curve height survives
            // only in the label text.
            foreach (var pt in pts)
                vertexes.Add(new Polyline2DVertex(pt.X, pt.Y));

            var poly = new Polyline2D(vertexes) { Layer = layer };
            if (isClosed) poly.IsClosed = true;
            return poly;
        }

        /// <summary>取曲线的折线顶点；非多段线曲线先转换为折线</summary>
        private static List<Point3d> ExtractPoints(Curve curve)
        {
            var result = new List<Point3d>();
            var polyline = curve as PolylineCurve;
            if (polyline != null)
            {
                for (int i = 0; i < polyline.PointCount; i++)
                    result.Add(polyline.Point(i));
            }
            else
            {
                // Other curve types are approximated with ToPolyline using fixed tolerance and
                // length limits. If conversion yields nothing, the point list stays empty and no
                // polyline is built.
                var tmp = curve.ToPolyline(0.01, 0.1, 0.01, 1000);
                var polyline2 = tmp?.ToPolyline();
                if (polyline2 != null)
                {
                    foreach (var pt in polyline2)
                        result.Add(pt);
                }
            }
            return result;
        }

        /// <summary>沿曲线按间距放置标高文字，文字方向跟随切线（间距 ≤0 时取 50）</summary>
        private static void AddElevationText(DxfDocument target, Curve curve, double z,
            Layer layer, double textHeight, double stepWidth)
        {
            double spacing = stepWidth;
            // A non-positive step width falls back to a spacing of 50 drawing units.
            if (spacing <= 0) spacing = 50;

            double length = curve.GetLength();
            // Curves shorter than half a spacing get no label at all.
            if (length < spacing * 0.5) return;

            // There is one label per full spacing, with at least one. Length 230 and spacing 50
            // give 4 labels, at distances 25, 75, 125 and 175.
            int count = Math.Max(1, (int)(length / spacing));
            // The elevation is printed with at most two decimals, so 3.456 becomes 3.46.
            string text = z.ToString("0.##");

            for (int i = 0; i < count; i++)
            {
                double dist = spacing / 2 + i * spacing;
                // Capping at 90% of the length keeps labels inside the curve. With length 30 and
                // spacing 50, the single label sits at 25, below the cap of 27.
                dist = Math.Min(dist, length * 0.9);
                if (!curve.LengthParameter(dist, out double mParam)) continue;

                var midPt = curve.PointAt(mParam);
                var tangent = curve.TangentAt(mParam);
                // The tangent is flattened to the XY plane. A vertical tangent then cannot be
                // unitized, and that label is skipped.
                tangent.Z = 0;
                if (!tangent.Unitize()) continue;

                // 文字朝向
                if (tangent.X < 0) tangent = -tangent;
                double angleDeg = Math.Atan2(tangent.Y, tangent.X) * 180.0 / Math.PI;

                var mtext = new MText(text)
                {
                    Position = new Vector3(midPt.X, midPt.Y, 0),
                    Height = textHeight,
                    Rotation = angleDeg,
                    Layer = layer,
                    AttachmentPoint = MTextAttachmentPoint.MiddleCenter
                };
                target.Entities.Add(mtext);
            }
        }
    }
}
