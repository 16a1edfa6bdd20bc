/*
 * Derives stair geometry from a polyline centre line whose two end heights give the total rise:
 * horizontal left-pointing normals at each vertex, side offset lines, a stepped mesh, riser line
 * positions, a plan outline ring and side curves. Every public method recomputes normals with
 * ComputePointNormals and, where it needs distances, a running horizontal length array. Widths and
 * riser height come from StairData in metres and are scaled to document units by
 * PluginSettings.MetersToDocScale. BuildStairMesh and ComputeRiserPoints derive step count and
 * tread run with the same formula, so both must change together to stay in step. BuildStairMesh
 * hands flat centre lines to BuildOffsetMesh.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;

namespace App.Contours
{
	/// <summary>
	/// 台阶几何：边线偏移、台阶网格、踢面位置与平面轮廓。
	/// </summary>
	public static class StairBuilder
	{
		/// <summary>
		/// Averages the unit XY directions of the incoming and outgoing segments at each vertex,
		/// then rotates the result 90° counter-clockwise, so each normal points to the left of
		/// travel and ignores Z. Example: a line running along +X gives tangent (1,0) and normal
		/// (0,1). At a corner the normal lies along the bisector, and offsets use this unit vector
		/// as it is, with no miter scaling.
		/// </summary>
		public static List<Vector3d> ComputePointNormals(PolylineCurve guideline)
		{
			int n = guideline.PointCount;
			List<Vector3d> normals = new List<Vector3d>(n);
			for (int i = 0; i < n; i++)
			{
				Point3d pt = guideline.Point(i);
				Vector3d normal = Vector3d.Zero;

				if (i > 0)
				{
					Point3d prev = guideline.Point(i - 1);
					Vector3d direction = new Vector3d(pt.X - prev.X, pt.Y - prev.Y, 0);
					direction.Unitize();
					normal = normal + direction;
				}

				if (i < n - 1)
				{
					Point3d next = guideline.Point(i + 1);
					Vector3d direction = new Vector3d(next.X - pt.X, next.Y - pt.Y, 0);
					direction.Unitize();
					normal = normal + direction;
				}

				// The sum is zero when the two directions cancel (a 180° reversal), when the only
				// point has no neighbours, or when the adjacent segments have zero length; the X
				// axis is then used, so the rotated normal becomes +Y.
				if (!normal.Unitize())
				{
					normal = Vector3d.XAxis;
				}

				normals.Add(new Vector3d(-normal.Y, normal.X, 0));
			}

			return normals;
		}

		/// <summary>
		/// 计算两侧边线（高度沿中心线由起点 z 线性过渡到终点 z）；有外侧宽度时再加两条外边线：
		/// 顺序为 外左、左、右、外右，否则为 左、右。
		/// </summary>
		public static List<List<Point3d>> ComputeOffsetPolylines(PolylineCurve guideline, StairData data)
		{
			if (guideline == null || data == null)
			{
				return new List<List<Point3d>>();
			}

			int n = guideline.PointCount;
			double scale = PluginSettings.MetersToDocScale();
			// Width is the full stair width in metres, so half of it in document units is laid off
			// to each side.
			double widthDoc = data.Width * scale / 2;
			// Length is used as the extra offset beyond each side line; a value at or below 1e-9
			// gives only the two inner lines.
			double outerOffsetDoc = data.Length * scale;
			List<Vector3d> normals = ComputePointNormals(guideline);
			// Horizontal (XY) distance from the first vertex to each vertex; Z is ignored, so a
			// change in height does not lengthen the run.
			double[] cumulative = new double[n];
			cumulative[0] = 0;
			for (int i = 1; i < n; i++)
			{
				Point3d prev = guideline.Point(i - 1);
				Point3d curr = guideline.Point(i);
				cumulative[i] = cumulative[i - 1] + Math.Sqrt(
					(curr.X - prev.X) * (curr.X - prev.X) + (curr.Y - prev.Y) * (curr.Y - prev.Y));
			}

			double totalRun = cumulative[n - 1];
			double z0 = guideline.Point(0).Z;
			double z1 = guideline.Point(n - 1).Z;
			List<Point3d> leftPts = new List<Point3d>(n);
			List<Point3d> rightPts = new List<Point3d>(n);
			for (int i = 0; i < n; i++)
			{
				Point3d pt = guideline.Point(i);
				Vector3d normal = normals[i];
				// Heights are interpolated by horizontal run between the end heights, ignoring the
				// intermediate vertices' own Z. Example: run 10, z0 0, z1 2, a vertex at run 5
				// gets z 1. A zero total run puts every point at z0.
				double t = totalRun > 0 ? cumulative[i] / totalRun : 0;
				double z = z0 + t * (z1 - z0);
				leftPts.Add(new Point3d(pt.X + normal.X * widthDoc, pt.Y + normal.Y * widthDoc, z));
				rightPts.Add(new Point3d(pt.X - normal.X * widthDoc, pt.Y - normal.Y * widthDoc, z));
			}

			// Outer lines sit at half width plus Length from the centre line and share the same
			// interpolated heights.
			if (outerOffsetDoc > 1e-9)
			{
				double totalOuterOffset = widthDoc + outerOffsetDoc;
				List<Point3d> outerLeftPts = new List<Point3d>(n);
				List<Point3d> outerRightPts = new List<Point3d>(n);
				for (int i = 0; i < n; i++)
				{
					Point3d pt = guideline.Point(i);
					Vector3d normal = normals[i];
					double t = totalRun > 0 ? cumulative[i] / totalRun : 0;
					double z = z0 + t * (z1 - z0);
					outerLeftPts.Add(new Point3d(pt.X + normal.X * totalOuterOffset, pt.Y + normal.Y * totalOuterOffset, z));
					outerRightPts.Add(new Point3d(pt.X - normal.X * totalOuterOffset, pt.Y - normal.Y * totalOuterOffset, z));
				}
				return new List<List<Point3d>> { outerLeftPts, leftPts, rightPts, outerRightPts };
			}

			return new List<List<Point3d>> { leftPts, rightPts };
		}

		/// <summary>
		/// 台阶网格：每级一个竖直踢面与一个踏面；有板厚时再加底面、两侧面与首尾封面。
		/// 起终点等高时退回为平板网格。
		/// </summary>
		public static Mesh BuildStairMesh(PolylineCurve guideline, StairData data)
		{
			// Returns null for missing input, fewer than two points, zero horizontal run,
			// non-positive riser height, or when every face is culled.
			if (guideline == null || data == null || guideline.PointCount < 2)
			{
				return null;
			}

			double scale = PluginSettings.MetersToDocScale();
			double widthDoc = data.Width * scale / 2;
			List<Vector3d> normals = ComputePointNormals(guideline);
			int n = guideline.PointCount;

			// 中心线累积长度 cumulative[i]
			double[] cumulative = new double[n];
			cumulative[0] = 0;
			for (int i = 1; i < n; i++)
			{
				Point3d prev = guideline.Point(i - 1);
				Point3d curr = guideline.Point(i);
				cumulative[i] = cumulative[i - 1] + Math.Sqrt(
					(curr.X - prev.X) * (curr.X - prev.X) + (curr.Y - prev.Y) * (curr.Y - prev.Y));
			}
			double totalRun = cumulative[n - 1];
			if (totalRun <= 0)
			{
				return null;
			}
			double z0 = guideline.Point(0).Z;
			double z1 = guideline.Point(n - 1).Z;
			double totalRise = z1 - z0;
			// A rise below 1e-6 document units is treated as flat and gives a level slab instead
			// of steps.
			if (Math.Abs(totalRise) < 1e-6)
			{
				return BuildOffsetMesh(guideline, data);
			}

			// For a descending guideline, z0 and z1 are swapped so z0 is always the low end, and
			// run is measured back from the guideline end so step 0 sits at the low end.
			bool isDescending = totalRise < 0;
			if (isDescending)
			{
				totalRise = z0 - z1;
				double t = z0; z0 = z1; z1 = t;
			}

			double stepHeightDoc = data.RiserHeight * scale;
			if (stepHeightDoc <= 0)
			{
				return null;
			}

			// Landing is a percentage: the back of each tread except the last rises by this
			// fraction of the tread run, giving a gentle slope instead of a level tread.
			double landingRatio = data.Landing / 100.0;
			// The rise left for vertical risers (total rise minus the slope share), divided by the
			// requested riser height and rounded, gives the step count, never below one. Example:
			// rise 1.5, run 6, Landing 10, riser 0.15 in document units: |1.5 − 0.6| / 0.15 = 6
			// steps.
			int numSteps = Math.Max(1, (int)Math.Round(Math.Abs(totalRise - landingRatio * totalRun) / stepHeightDoc));
			// Continuing the example: stepHeight 0.25, stepTreadRun 1, landingRise 0.1, so each
			// vertical riser is 0.25 − 0.1 = 0.15 and the tops still reach z0 + 6 × 0.25 = z1.
			double stepHeight = totalRise / numSteps;
			double stepTreadRun = totalRun / numSteps;
			double landingRise = landingRatio * stepTreadRun;
			// TreadDepth serves as the slab thickness below the stair.
			double thicknessDoc = data.TreadDepth * scale;

			var mesh = new Mesh();
			// These lists record each step's corner points, so the thickness pass builds its side
			// and bottom faces from the same positions.
			var treadFrontLeftPts = new List<Point3d>();
			var treadFrontRightPts = new List<Point3d>();
			var treadBackLeftPts = new List<Point3d>();
			var treadBackRightPts = new List<Point3d>();
			var riserBottomLeftPts = new List<Point3d>();
			var riserBottomRightPts = new List<Point3d>();
			var bottomLeftPts = new List<Point3d>();
			var bottomRightPts = new List<Point3d>();

			for (int step = 0; step < numSteps; step++)
			{
				double runFrom = step * stepTreadRun;
				double runTo = (step + 1) * stepTreadRun;
				double distFrom = isDescending ? totalRun - runFrom : runFrom;
				double distTo = isDescending ? totalRun - runTo : runTo;
				bool isLast = (step == numSteps - 1);
				// The tread back adds landingRise to the riser top except on the last step, which
				// stays level so the stair ends exactly at z1.
				double zRiserTop = z0 + (step + 1) * stepHeight;
				double landingAdd = isLast ? 0.0 : landingRise;
				double zTreadBack = zRiserTop + landingAdd;
				// Each riser after the first starts at the previous tread's raised back edge, so
				// adjacent steps meet without a gap.
				double zRiserBottom = step == 0 ? z0 : z0 + step * stepHeight + landingRise;

				var (ptFrom, normFrom) = InterpolateAlongPath(guideline, normals, cumulative, distFrom);
				var (ptTo, normTo) = InterpolateAlongPath(guideline, normals, cumulative, distTo);
				// Walking the path backwards flips which side is left of travel, so the normals
				// are negated to keep the left/right vertex order, and with it the face winding,
				// the same as when ascending.
				if (isDescending)
				{
					normFrom = -normFrom;
					normTo = -normTo;
				}

				// The underside is a straight line from z0 − thickness to z1 − thickness, sampled
				// at each step's start and end.
				double zBottomFrom = z0 - thicknessDoc + totalRise * ((double)step / numSteps);
				double zBottomTo = z0 - thicknessDoc + totalRise * ((double)(step + 1) / numSteps);

				// 踢面
				Point3d leftBelowFrom = new Point3d(
					ptFrom.X + normFrom.X * widthDoc,
					ptFrom.Y + normFrom.Y * widthDoc,
					zRiserBottom);
				Point3d rightBelowFrom = new Point3d(
					ptFrom.X - normFrom.X * widthDoc,
					ptFrom.Y - normFrom.Y * widthDoc,
					zRiserBottom);
				// Each quad gets its own four vertices and two triangles; corners shared with
				// neighbouring quads are added again each time.
				int baseVertIndex = mesh.Vertices.Count;
				mesh.Vertices.Add(leftBelowFrom);
				mesh.Vertices.Add(rightBelowFrom);
				mesh.Vertices.Add(new Point3d(ptFrom.X - normFrom.X * widthDoc, ptFrom.Y - normFrom.Y * widthDoc, zRiserTop));
				mesh.Vertices.Add(new Point3d(ptFrom.X + normFrom.X * widthDoc, ptFrom.Y + normFrom.Y * widthDoc, zRiserTop));
				mesh.Faces.AddFace(baseVertIndex, baseVertIndex + 1, baseVertIndex + 2);
				mesh.Faces.AddFace(baseVertIndex, baseVertIndex + 2, baseVertIndex + 3);

				riserBottomLeftPts.Add(leftBelowFrom);
				riserBottomRightPts.Add(rightBelowFrom);

				// 踏面
				Point3d leftTopFrom = new Point3d(
					ptFrom.X + normFrom.X * widthDoc,
					ptFrom.Y + normFrom.Y * widthDoc,
					zRiserTop);
				Point3d rightTopFrom = new Point3d(
					ptFrom.X - normFrom.X * widthDoc,
					ptFrom.Y - normFrom.Y * widthDoc,
					zRiserTop);
				Point3d rightTopTo = new Point3d(
					ptTo.X - normTo.X * widthDoc,
					ptTo.Y - normTo.Y * widthDoc,
					zTreadBack);
				Point3d leftTopTo = new Point3d(
					ptTo.X + normTo.X * widthDoc,
					ptTo.Y + normTo.Y * widthDoc,
					zTreadBack);
				int stepVertIndex = mesh.Vertices.Count;
				mesh.Vertices.Add(leftTopFrom);
				mesh.Vertices.Add(rightTopFrom);
				mesh.Vertices.Add(rightTopTo);
				mesh.Vertices.Add(leftTopTo);
				mesh.Faces.AddFace(stepVertIndex, stepVertIndex + 1, stepVertIndex + 2);
				mesh.Faces.AddFace(stepVertIndex, stepVertIndex + 2, stepVertIndex + 3);

				treadFrontLeftPts.Add(leftTopFrom);
				treadFrontRightPts.Add(rightTopFrom);
				treadBackLeftPts.Add(leftTopTo);
				treadBackRightPts.Add(rightTopTo);

				bottomLeftPts.Add(new Point3d(ptFrom.X + normFrom.X * widthDoc, ptFrom.Y + normFrom.Y * widthDoc, zBottomFrom));
				bottomRightPts.Add(new Point3d(ptFrom.X - normFrom.X * widthDoc, ptFrom.Y - normFrom.Y * widthDoc, zBottomFrom));
				// Only the last step adds its end point, so the bottom lists hold numSteps + 1
				// points while the other lists hold numSteps.
				if (isLast)
				{
					bottomLeftPts.Add(new Point3d(ptTo.X + normTo.X * widthDoc, ptTo.Y + normTo.Y * widthDoc, zBottomTo));
					bottomRightPts.Add(new Point3d(ptTo.X - normTo.X * widthDoc, ptTo.Y - normTo.Y * widthDoc, zBottomTo));
				}
			}

			// 板厚：底面、两侧面、首尾封面
			if (thicknessDoc > 1e-9 && bottomLeftPts.Count > 1)
			{
				// One underside quad per step, spanning consecutive bottom points.
				for (int i = 0; i < numSteps; i++)
				{
					int vi = mesh.Vertices.Count;
					mesh.Vertices.Add(bottomLeftPts[i]);
					mesh.Vertices.Add(bottomLeftPts[i + 1]);
					mesh.Vertices.Add(bottomRightPts[i + 1]);
					mesh.Vertices.Add(bottomRightPts[i]);
					mesh.Faces.AddFace(vi, vi + 1, vi + 2);
					mesh.Faces.AddFace(vi, vi + 2, vi + 3);
				}

				for (int i = 0; i < numSteps; i++)
				{
					// Each side closes with a triangle for the step profile (riser bottom, tread
					// front, tread back) and a quad from riser bottom and tread back down to the
					// underside; the right side lists its vertices in reverse so its faces turn
					// the other way.
					int leftTriIndex = mesh.Vertices.Count;
					mesh.Vertices.Add(riserBottomLeftPts[i]);
					mesh.Vertices.Add(treadFrontLeftPts[i]);
					mesh.Vertices.Add(treadBackLeftPts[i]);
					mesh.Faces.AddFace(leftTriIndex, leftTriIndex + 1, leftTriIndex + 2);

					int leftQuadIndex = mesh.Vertices.Count;
					mesh.Vertices.Add(riserBottomLeftPts[i]);
					mesh.Vertices.Add(treadBackLeftPts[i]);
					mesh.Vertices.Add(bottomLeftPts[i + 1]);
					mesh.Vertices.Add(bottomLeftPts[i]);
					mesh.Faces.AddFace(leftQuadIndex, leftQuadIndex + 1, leftQuadIndex + 2);
					mesh.Faces.AddFace(leftQuadIndex, leftQuadIndex + 2, leftQuadIndex + 3);

					int rightTriIndex = mesh.Vertices.Count;
					mesh.Vertices.Add(treadBackRightPts[i]);
					mesh.Vertices.Add(treadFrontRightPts[i]);
					mesh.Vertices.Add(riserBottomRightPts[i]);
					mesh.Faces.AddFace(rightTriIndex, rightTriIndex + 1, rightTriIndex + 2);

					int rightQuadIndex = mesh.Vertices.Count;
					mesh.Vertices.Add(treadBackRightPts[i]);
					mesh.Vertices.Add(riserBottomRightPts[i]);
					mesh.Vertices.Add(bottomRightPts[i]);
					mesh.Vertices.Add(bottomRightPts[i + 1]);
					mesh.Faces.AddFace(rightQuadIndex, rightQuadIndex + 1, rightQuadIndex + 2);
					mesh.Faces.AddFace(rightQuadIndex, rightQuadIndex + 2, rightQuadIndex + 3);
				}

				// The start cap joins the first riser's bottom edge to the underside start; the
				// end cap joins the last tread's back edge to the underside end.
				int start = mesh.Vertices.Count;
				mesh.Vertices.Add(riserBottomRightPts[0]);
				mesh.Vertices.Add(riserBottomLeftPts[0]);
				mesh.Vertices.Add(bottomLeftPts[0]);
				mesh.Vertices.Add(bottomRightPts[0]);
				mesh.Faces.AddFace(start, start + 1, start + 2);
				mesh.Faces.AddFace(start, start + 2, start + 3);
				int end = numSteps - 1;
				int end2 = mesh.Vertices.Count;
				mesh.Vertices.Add(treadBackLeftPts[end]);
				mesh.Vertices.Add(treadBackRightPts[end]);
				mesh.Vertices.Add(bottomRightPts[numSteps]);
				mesh.Vertices.Add(bottomLeftPts[numSteps]);
				mesh.Faces.AddFace(end2, end2 + 1, end2 + 2);
				mesh.Faces.AddFace(end2, end2 + 2, end2 + 3);
			}

			mesh.Weld(Math.PI);
			// Faces that collapsed, for example a riser whose bottom and top coincide, are
			// removed; if nothing remains the method returns null.
			mesh.Faces.CullDegenerateFaces();
			if (mesh.Faces.Count == 0)
			{
				return null;
			}
			mesh.Normals.ComputeNormals();
			// Compact drops vertices no longer used by any face after welding and culling.
			mesh.Compact();
			return mesh;
		}

		/// <summary>
		/// Builds the level slab used when the rise is negligible: a strip of quads between the
		/// side lines, plus an underside, two side walls and two end caps when TreadDepth is
		/// positive.
		/// </summary>
		private static Mesh BuildOffsetMesh(PolylineCurve guideline, StairData data)
		{
			if (guideline == null || data == null || guideline.PointCount < 2)
			{
				return null;
			}

			double scale = PluginSettings.MetersToDocScale();
			double widthDoc = data.Width * scale / 2;
			double thicknessDoc = data.TreadDepth * scale;
			List<Vector3d> normals = ComputePointNormals(guideline);
			int n = guideline.PointCount;
			// Every point takes the start height; the Z of the other vertices is ignored.
			double heightDoc = guideline.Point(0).Z;

			var leftPts = new List<Point3d>();
			var rightPts = new List<Point3d>();
			for (int i = 0; i < n; i++)
			{
				Point3d pt = guideline.Point(i);
				Vector3d normal = normals[i];
				leftPts.Add(new Point3d(pt.X + normal.X * widthDoc, pt.Y + normal.Y * widthDoc, heightDoc));
				rightPts.Add(new Point3d(pt.X - normal.X * widthDoc, pt.Y - normal.Y * widthDoc, heightDoc));
			}

			var mesh = new Mesh();
			for (int i = 0; i < n - 1; i++)
			{
				int idx = mesh.Vertices.Count;
				mesh.Vertices.Add(leftPts[i]);
				mesh.Vertices.Add(rightPts[i]);
				mesh.Vertices.Add(rightPts[i + 1]);
				mesh.Vertices.Add(leftPts[i + 1]);
				mesh.Faces.AddFace(idx, idx + 1, idx + 2);
				mesh.Faces.AddFace(idx, idx + 2, idx + 3);
			}
			if (thicknessDoc > 1e-9)
			{
				var lowerLeft = new List<Point3d>();
				var lowerRight = new List<Point3d>();
				for (int i = 0; i < n; i++)
				{
					lowerLeft.Add(new Point3d(leftPts[i].X, leftPts[i].Y, heightDoc - thicknessDoc));
					lowerRight.Add(new Point3d(rightPts[i].X, rightPts[i].Y, heightDoc - thicknessDoc));
				}
				for (int i = 0; i < n - 1; i++)
				{
					int vi = mesh.Vertices.Count;
					mesh.Vertices.Add(lowerLeft[i]);
					mesh.Vertices.Add(lowerLeft[i + 1]);
					mesh.Vertices.Add(lowerRight[i + 1]);
					mesh.Vertices.Add(lowerRight[i]);
					mesh.Faces.AddFace(vi, vi + 1, vi + 2);
					mesh.Faces.AddFace(vi, vi + 2, vi + 3);
				}
				for (int i = 0; i < n - 1; i++)
				{
					int vi = mesh.Vertices.Count;
					mesh.Vertices.Add(leftPts[i]);
					mesh.Vertices.Add(leftPts[i + 1]);
					mesh.Vertices.Add(lowerLeft[i + 1]);
					mesh.Vertices.Add(lowerLeft[i]);
					mesh.Faces.AddFace(vi, vi + 1, vi + 2);
					mesh.Faces.AddFace(vi, vi + 2, vi + 3);
				}
				// Right-wall and cap vertices are listed in the opposite order to their left
				// counterparts, so those faces turn the other way.
				for (int i = 0; i < n - 1; i++)
				{
					int vi = mesh.Vertices.Count;
					mesh.Vertices.Add(rightPts[i + 1]);
					mesh.Vertices.Add(rightPts[i]);
					mesh.Vertices.Add(lowerRight[i]);
					mesh.Vertices.Add(lowerRight[i + 1]);
					mesh.Faces.AddFace(vi, vi + 1, vi + 2);
					mesh.Faces.AddFace(vi, vi + 2, vi + 3);
				}
				int vStart = mesh.Vertices.Count;
				mesh.Vertices.Add(rightPts[0]);
				mesh.Vertices.Add(leftPts[0]);
				mesh.Vertices.Add(lowerLeft[0]);
				mesh.Vertices.Add(lowerRight[0]);
				mesh.Faces.AddFace(vStart, vStart + 1, vStart + 2);
				mesh.Faces.AddFace(vStart, vStart + 2, vStart + 3);
				int end = n - 1;
				int vEnd = mesh.Vertices.Count;
				mesh.Vertices.Add(leftPts[end]);
				mesh.Vertices.Add(rightPts[end]);
				mesh.Vertices.Add(lowerRight[end]);
				mesh.Vertices.Add(lowerLeft[end]);
				mesh.Faces.AddFace(vEnd, vEnd + 1, vEnd + 2);
				mesh.Faces.AddFace(vEnd, vEnd + 2, vEnd + 3);
			}
			mesh.Weld(Math.PI);
			mesh.Faces.CullDegenerateFaces();
			if (mesh.Faces.Count == 0)
			{
				return null;
			}
			mesh.Normals.ComputeNormals();
			mesh.Compact();
			return mesh;
		}

		/// <summary>
		/// 取中心线上距起点 distance（文档单位）处的位置与单位法向量（水平）。
		/// </summary>
		internal static (Point3d pt, Vector3d normal) InterpolateAlongPath(
			PolylineCurve guideline,
			List<Vector3d> normals,
			double[] cumulative,
			double distance)
		{
			// cumulative must hold the running XY lengths for this same guideline. Returned points
			// have Z = 0; callers supply the height.
			int n = guideline.PointCount;
			// Distances outside the path are clamped to the end vertices.
			if (distance <= 0)
			{
				Point3d p0 = guideline.Point(0);
				return (new Point3d(p0.X, p0.Y, 0), normals[0]);
			}

			if (distance >= cumulative[n - 1])
			{
				Point3d pn = guideline.Point(n - 1);
				return (new Point3d(pn.X, pn.Y, 0), normals[n - 1]);
			}

			// Linear scan for the first segment whose end distance reaches the target. Example:
			// cumulative {0, 3, 7} and distance 5 pick k = 2 with t = (5 − 3) / 4 = 0.5, the
			// midpoint of the second segment.
			for (int k = 1; k < n; k++)
			{
				if (distance <= cumulative[k])
				{
					double segLen = cumulative[k] - cumulative[k - 1];
					// A zero-length segment takes its start point instead of dividing by zero.
					double t = segLen > 0 ? (distance - cumulative[k - 1]) / segLen : 0;
					Point3d a = guideline.Point(k - 1);
					Point3d b = guideline.Point(k);
					double px = a.X + t * (b.X - a.X);
					double py = a.Y + t * (b.Y - a.Y);
					Vector3d n0 = normals[k - 1];
					Vector3d n1 = normals[k];
					// The normal is blended linearly between the two vertex normals and
					// re-unitized.
					Vector3d nx = n0 + t * (n1 - n0);
					nx.Unitize();
					return (new Point3d(px, py, 0), nx);
				}
			}

			// Reached only if every comparison fails, as with a NaN distance.
			Point3d last = guideline.Point(n - 1);
			return (new Point3d(last.X, last.Y, 0), normals[n - 1]);
		}

		/// <summary>
		/// 各级踢面线的左右端点（高度取起点 z）。
		/// </summary>
		public static List<(Point3d, Point3d)> ComputeRiserPoints(PolylineCurve guideline, StairData data)
		{
			// Every invalid or flat case returns this empty list, not null.
			var risers = new List<(Point3d, Point3d)>();
			if (guideline == null || data == null || guideline.PointCount < 2)
			{
				return risers;
			}

			double scale = PluginSettings.MetersToDocScale();
			double widthDoc = data.Width * scale / 2;
			List<Vector3d> normals = ComputePointNormals(guideline);
			int n = guideline.PointCount;
			// Entries default to zero, so cumulative[0] needs no assignment.
			double[] cumulative = new double[n];
			for (int i = 1; i < n; i++)
			{
				Point3d prev = guideline.Point(i - 1);
				Point3d curr = guideline.Point(i);
				cumulative[i] = cumulative[i - 1] + Math.Sqrt(
					(curr.X - prev.X) * (curr.X - prev.X) + (curr.Y - prev.Y) * (curr.Y - prev.Y));
			}
			double totalRun = cumulative[n - 1];
			if (totalRun <= 0)
			{
				return risers;
			}

			double z0 = guideline.Point(0).Z;
			// Only the size of the rise matters, so a descending guideline gives the same count as
			// an ascending one.
			double totalRise = Math.Abs(guideline.Point(n - 1).Z - z0);
			if (Math.Abs(totalRise) < 1e-6)
			{
				return risers;
			}

			double stepHeightDoc = data.RiserHeight * scale;
			if (stepHeightDoc <= 0)
			{
				return risers;
			}
			double landingRatio = data.Landing / 100.0;
			// Same step-count formula as BuildStairMesh, so both agree on numSteps and tread run.
			int numSteps = Math.Max(1, (int)Math.Round(Math.Abs(totalRise - landingRatio * totalRun) / stepHeightDoc));
			double stepTreadRun = totalRun / numSteps;

			// Lines sit at run step × stepTreadRun for steps 1 to numSteps, measured from the
			// guideline start whatever the direction; the last one lies on the end vertex.
			// Example: run 6 with 6 steps gives lines at 1, 2, …, 6.
			for (int step = 1; step <= numSteps; step++)
			{
				double run = step * stepTreadRun;
				var (pt, normal) = InterpolateAlongPath(guideline, normals, cumulative, run);
				// All lines are flat at the start height, whatever the stair's rise.
				double z = guideline.Point(0).Z;
				Point3d left = new Point3d(pt.X + normal.X * widthDoc, pt.Y + normal.Y * widthDoc, z);
				Point3d right = new Point3d(pt.X - normal.X * widthDoc, pt.Y - normal.Y * widthDoc, z);
				risers.Add((left, right));
			}
			return risers;
		}

		/// <summary>
		/// 平面轮廓：左边线顺序 + 右边线逆序，组成一个闭合环。
		/// </summary>
		public static List<List<(double, double)>> BuildOutlinePoints(PolylineCurve guideline, StairData data)
		{
			// Returns null, not an empty list, for invalid input.
			if (guideline == null || data == null || guideline.PointCount < 2)
			{
				return null;
			}

			int n = guideline.PointCount;
			double scale = PluginSettings.MetersToDocScale();
			double widthDoc = data.Width * scale / 2;
			List<Vector3d> normals = ComputePointNormals(guideline);
			var leftPts = new List<(double, double)>(n);
			var rightPts = new List<(double, double)>(n);
			for (int i = 0; i < n; i++)
			{
				Point3d pt = guideline.Point(i);
				Vector3d normal = normals[i];
				leftPts.Add((pt.X + normal.X * widthDoc, pt.Y + normal.Y * widthDoc));
				rightPts.Add((pt.X - normal.X * widthDoc, pt.Y - normal.Y * widthDoc));
			}

			// Left points forward, then right points backward, go once around the stair; the first
			// point is not repeated at the end and heights are dropped. The single ring is wrapped
			// in an outer list.
			var outline = new List<(double, double)>(n * 2);
			foreach (var p in leftPts)
			{
				outline.Add(p);
			}
			for (int i = rightPts.Count - 1; i >= 0; i--)
			{
				outline.Add(rightPts[i]);
			}
			return new List<List<(double, double)>> { outline };
		}

		/// <summary>
		/// 边线曲线：左、右、外左、外右（无外侧宽度时外边线为 null）。
		/// </summary>
		public static (PolylineCurve leftPath, PolylineCurve rightPath, PolylineCurve outerLeftPath, PolylineCurve outerRightPath)
			SplitOutlineCurves(PolylineCurve guideline, StairData data)
		{
			if (guideline == null || data == null || guideline.PointCount < 2)
			{
				return (null, null, null, null);
			}

			List<List<Point3d>> paths = ComputeOffsetPolylines(guideline, data);
			PolylineCurve leftPath, rightPath;
			PolylineCurve outerLeftPath = null;
			PolylineCurve outerRightPath = null;
			// Four lists mean ComputeOffsetPolylines added outer lines, in the order outer left,
			// left, right, outer right.
			if (paths.Count >= 4)
			{
				outerLeftPath = paths[0].Count >= 2 ? new PolylineCurve(paths[0]) : null;
				leftPath = paths[1].Count >= 2 ? new PolylineCurve(paths[1]) : null;
				rightPath = paths[2].Count >= 2 ? new PolylineCurve(paths[2]) : null;
				outerRightPath = paths[3].Count >= 2 ? new PolylineCurve(paths[3]) : null;
			}
			else
			{
				// Otherwise only the inner pair exists and the outer curves stay null; any list
				// with fewer than two points gives a null curve.
				leftPath = paths.Count >= 1 && paths[0].Count >= 2 ? new PolylineCurve(paths[0]) : null;
				rightPath = paths.Count >= 2 && paths[1].Count >= 2 ? new PolylineCurve(paths[1]) : null;
			}
			return (leftPath, rightPath, outerLeftPath, outerRightPath);
		}
	}
}
