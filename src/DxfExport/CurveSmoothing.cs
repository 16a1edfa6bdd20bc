/*
 * Smooths a point sequence by repeated Chaikin corner cutting, then can pull the new points back
 * toward the original polyline. Smooth runs ChaikinSubdivide twice per requested level, capped at
 * three levels. It then calls RelaxPoints, which asks FindNearestOnPolyline for the closest point
 * on the original segments, using ClosestPointOnSegment per segment. Distances are measured in XY
 * only; Z values are carried along, not smoothed.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace DxfExport
{
    /// <summary>
    /// 曲线平滑工具
    /// </summary>
    public static class CurveSmoothing
    {
        #region Chaikin 折线平滑

        /// <summary>
        /// Chaikin 折线细分平滑：每个顶点生成两个新顶点（1/4 和 3/4 位置），效果温和。
        /// </summary>
        /// <param name="pts">原始点序列（二维或三维，Z 会被保留）</param>
        /// <param name="iterations">迭代级数，0 = 不处理，最多取 3；每级执行两次细分</param>
        /// <param name="isClosed">true 闭合曲线（首尾相接），false 开放曲线（保留首尾点）</param>
        /// <param name="maxDeviation">平滑点相对原始折线的最大偏离，≤0 不约束</param>
        /// <returns>平滑后的点序列</returns>
        public static List<Point3d> Smooth(List<Point3d> pts, int iterations, bool isClosed, double maxDeviation)
        {
            // When nothing is to be done, the same list instance is returned, not a copy.
            if (iterations <= 0 || pts == null || pts.Count < 3) return pts;

            var result = pts;
            // 每次细分将顶点数×2，级数封顶避免点数膨胀
            int maxIter = Math.Min(iterations, 3);
            // Three levels mean six subdivisions. An open 4-point line grows to 8, 16, 32, 64, 128
            // and then 256 vertices.
            for (int iter = 0; iter < maxIter * 2; iter++)
            {
                result = ChaikinSubdivide(result, isClosed);
            }
            // Relaxation compares against the untouched input pts and edits result in place.
            if (maxDeviation > 0) RelaxPoints(result, pts, maxDeviation);
            return result;
        }

        /// <summary>执行一次 Chaikin 细分迭代</summary>
        internal static List<Point3d> ChaikinSubdivide(List<Point3d> pts, bool isClosed)
        {
            int n = pts.Count;
            if (n < 2) return pts;

            // Closed curves also cut the wrap-around edge from the last point to the first, so
            // both open and closed inputs double in count.
            int loopN = isClosed ? n : n - 1;
            var smoothed = new List<Point3d>(loopN * 2 + (isClosed ? 0 : 2));

            // 开放曲线：保留起点
            if (!isClosed) smoothed.Add(pts[0]);

            for (int i = 0; i < loopN; i++)
            {
                var p0 = pts[i];
                var p1 = pts[isClosed ? (i + 1) % n : i + 1];

                // Each edge p0-p1 yields points at one quarter and three quarters along it: edge
                // (0,0)-(4,0) gives (1,0) and (3,0). Both new points take p0's Z, so heights step
                // rather than interpolate.
                smoothed.Add(new Point3d(
                    0.75 * p0.X + 0.25 * p1.X,
                    0.75 * p0.Y + 0.25 * p1.Y,
                    p0.Z));

                smoothed.Add(new Point3d(
                    0.25 * p0.X + 0.75 * p1.X,
                    0.25 * p0.Y + 0.75 * p1.Y,
                    p0.Z));
            }

            // Open curves keep their exact end point, so both ends stay fixed through any number
            // of passes.
            if (!isClosed) smoothed.Add(pts[n - 1]);

            return smoothed;
        }

        /// <summary>偏离约束：平滑后的每个点到原始折线的距离不超过 maxDeviation，超出时收回</summary>
        internal static void RelaxPoints(List<Point3d> smoothed, List<Point3d> original, double maxDeviation)
        {
            double maxDevSq = maxDeviation * maxDeviation;
            int origCount = original.Count - 1; // 原始折线的线段数
            if (origCount < 1) return;
            int segStart = 0; // 增量邻域起点：相邻平滑点的最近线段索引通常相近

            for (int i = 0; i < smoothed.Count; i++)
            {
                var sp = smoothed[i];
                var (nearest, nearIdx) = FindNearestOnPolyline(sp, original, origCount, segStart);
                double dx = sp.X - nearest.X, dy = sp.Y - nearest.Y;
                double dsq = dx * dx + dy * dy;
                // A point farther than maxDeviation is moved along the line from its nearest point
                // toward it, to exactly maxDeviation. With limit 1 and offset (3,4), the distance
                // is 5, the ratio is 0.2, and the new offset is (0.6,0.8).
                if (dsq > maxDevSq)
                {
                    double d = Math.Sqrt(dsq);
                    double ratio = maxDeviation / d;
                    smoothed[i] = new Point3d(
                        nearest.X + dx * ratio,
                        nearest.Y + dy * ratio,
                        sp.Z);
                }
                // The next search starts one segment before this match, so the scan only moves
                // forward along the original polyline. Segments before that start are not examined
                // for later points.
                segStart = Math.Max(0, nearIdx - 1); // 预留 1 段冗余，吸收跨段查询
            }
        }

        /// <summary>
        /// 从 startSeg 开始向后搜索最近线段上的最近点；
        /// 当距离平方超过当前最小值 4 倍且已越过最近段 1 段以上时提前停止。
        /// </summary>
        private static (Point3d Pt, int Seg) FindNearestOnPolyline(Point3d sp, List<Point3d> original, int origCount, int startSeg)
        {
            double minDsq = double.MaxValue;
            Point3d nearest = original[0];
            int nearIdx = startSeg;

            for (int j = startSeg; j < origCount; j++)
            {
                var ref0 = original[j];
                var pt = ClosestPointOnSegment(sp, ref0, original[j + 1]);
                double ddx = sp.X - pt.X, ddy = sp.Y - pt.Y;
                double dsq = ddx * ddx + ddy * ddy;
                if (dsq < minDsq)
                {
                    minDsq = dsq;
                    nearest = pt;
                    nearIdx = j;
                }
                else if (dsq > minDsq * 4.0 && j > nearIdx + 1)
                {
                    break;
                }
            }
            return (nearest, nearIdx);
        }

        /// <summary>求点到线段的平面最近点坐标（Z 取自查询点）</summary>
        private static Point3d ClosestPointOnSegment(Point3d sp, Point3d segA, Point3d segB)
        {
            double dcx = segB.X - segA.X, dcy = segB.Y - segA.Y;
            double segLenSq = dcx * dcx + dcy * dcy;
            // A segment shorter than about 1e-15 collapses to its start point, which avoids
            // dividing by zero.
            if (segLenSq < 1e-30) return segA;
            // t is the point's projection onto the segment as a fraction of its length, clamped to
            // 0..1. Point (5,3) on segment (0,0)-(4,0) gives t = 1.25, which is clamped to 1,
            // giving (4,0).
            double t = ((sp.X - segA.X) * dcx + (sp.Y - segA.Y) * dcy) / segLenSq;
            t = Math.Max(0, Math.Min(1, t));
            return new Point3d(
                segA.X + t * dcx,
                segA.Y + t * dcy,
                sp.Z);
        }

        #endregion
    }
}
