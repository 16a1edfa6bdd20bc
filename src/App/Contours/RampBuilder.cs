/*
 * Turns a ramp's picked path and its RampData settings into geometry and a rating. Each builder
 * first cuts the path down to its two endpoints and stretches it in plan by the scaled slope
 * value. It then takes per-point side vectors from StairBuilder and offsets by half the width to
 * get two edges, whose heights may be tilted across the ramp. From those edges it makes outline
 * point lists, curves, a top or solid mesh, raised side strips, or a flat 2D ring. EvaluateRamp
 * instead measures the endpoints in meters and passes them to the rule registered for the ramp's
 * layer.
 */
using System;
using System.Collections.Generic;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using Rhino.Geometry;

namespace App.Contours;

public static class RampBuilder
{
    /// <summary>
    /// Keeps only the first and last vertex, so any interior bends of the picked path are ignored
    /// by every caller; curves of two or fewer points come back unchanged.
    /// </summary>
    private static PolylineCurve SimplifyToEndpoints(PolylineCurve curve)
    {
		if (curve.PointCount <= 2)
		{
			return curve;
		}
		return new PolylineCurve(new Point3d[] { curve.Point(0), curve.Point(curve.PointCount - 1) });
    }

    /// <summary>
    /// The direction is the unit vector from start to end, Z included, but only its X and Y parts
    /// move the added points, which keep the height of the end they extend. Example: start (0,0,0),
    /// end (10,0,2) and extension 1 give a direction of about (0.981,0,0.196) and a new first point
    /// near (-0.981,0,0). The plan extension is therefore a little shorter than the value when the
    /// ends differ in height. The result has 4 points with an extension and 2 without.
    /// </summary>
    private static (PolylineCurve, List<Vector3d>) BuildExtendedCenterline(PolylineCurve curve, double extension)
    {
		curve = SimplifyToEndpoints(curve);
		Point3d point3d = curve.Point(0);
		Point3d point3d2 = curve.Point(1);
		Vector3d vector3d = point3d2 - point3d;
		vector3d.Unitize();
		List<Point3d> list = new List<Point3d>();
		// An extension at or below 1e-9 adds nothing, leaving only the two endpoints.
		if (extension > 1E-09)
		{
			list.Add(new Point3d(point3d.X - vector3d.X * extension, point3d.Y - vector3d.Y * extension, point3d.Z));
		}
		list.Add(point3d);
		list.Add(point3d2);
		if (extension > 1E-09)
		{
			list.Add(new Point3d(point3d2.X + vector3d.X * extension, point3d2.Y + vector3d.Y * extension, point3d2.Z));
		}
		PolylineCurve polylineCurve = new PolylineCurve(list);
		List<Vector3d> normals = StairBuilder.ComputePointNormals(polylineCurve);
		return (polylineCurve, normals);
    }

    /// <summary>
    /// Returns the per-point height shift applied across the ramp. With endsOnly, only a 4-point
    /// centerline gets the shift, and only on its added extension points at indices 0 and 3, so the
    /// original span stays level across; any other count yields all zeros. Without endsOnly every
    /// point gets the same shift.
    /// </summary>
    private static double[] ComputeEdgeOffsets(int count, double offset, bool endsOnly)
    {
		double[] array = new double[count];
		if (endsOnly)
		{
			if (count == 4)
			{
				array[0] = offset;
				array[3] = offset;
			}
		}
		else
		{
			for (int i = 0; i < count; i++)
			{
				array[i] = offset;
			}
		}
		return array;
    }

    /// <summary>
    /// Returns {outer +side, edge +side, edge -side, outer -side} when the scaled Rise is positive,
    /// otherwise just {edge +side, edge -side}; a null curve or ramp gives an empty list. Edges sit
    /// half the width along each side vector, shifted up or down by the cross offset. Outer lines
    /// sit half the width plus the rise away, at centerline height, with no cross shift.
    /// </summary>
    public static List<List<Point3d>> BuildRampOutlines(PolylineCurve curve, RampData ramp)
    {
		if ((object)curve == null || (object)ramp == null)
		{
			return new List<List<Point3d>>();
		}
		double num = PluginSettings.MetersToDocScale();
		double num2 = ramp.Width * num / 2.0;
		double num3 = ramp.Rise * num;
		// LandingLength is read as a percent of the half width. Example with a scale factor of
		// 1000: Width 2 gives a half width of 1000, and LandingLength 5 gives 0.05, so num5 is 50,
		// raising the +side edge by 50 and lowering the -side edge by 50. Smooth flips the sign.
		double num4 = ramp.LandingLength / 100.0;
		double num5 = num2 * num4;
		if (ramp.Smooth)
		{
			num5 = 0.0 - num5;
		}
		// The scaled slope value is the plan extension added at each end of the centerline.
		var (polylineCurve3, collection) = BuildExtendedCenterline(curve, ramp.ScaledSlope(num));
		int pointCount = polylineCurve3.PointCount;
		bool flag = PresetLibrary.FindPreset(ramp.Layer).IsClosed2;
		double[] array = ComputeEdgeOffsets(pointCount, num5, flag);
		// Inner points are dropped only when the centerline ends are level within 1e-9 and there
		// are more than two points. They are also kept in the endsOnly 4-point case with a nonzero
		// cross shift, where the inner points have different heights from the ends.
		bool flag2 = !(flag && pointCount == 4 && Math.Abs(num5) > 1E-12) && pointCount > 2 && Math.Abs(polylineCurve3.Point(0).Z - polylineCurve3.Point(pointCount - 1).Z) < 1E-09;
		List<Point3d> list = new List<Point3d>(pointCount);
		List<Point3d> list2 = new List<Point3d>(pointCount);
		for (int i = 0; i < pointCount; i++)
		{
			Point3d point3d = polylineCurve3.Point(i);
			Vector3d vector3d = collection[i];
			list.Add(new Point3d(point3d.X + vector3d.X * num2, point3d.Y + vector3d.Y * num2, point3d.Z + array[i]));
			list2.Add(new Point3d(point3d.X - vector3d.X * num2, point3d.Y - vector3d.Y * num2, point3d.Z - array[i]));
		}
		if (flag2)
		{
			list = new List<Point3d> { list[0], list[pointCount - 1] };
			list2 = new List<Point3d> { list2[0], list2[pointCount - 1] };
		}
		// Rise becomes the extra sideways distance of the outer lines; a zero or negative rise
		// leaves them out.
		if (num3 > 1E-09)
		{
			double num6 = num2 + num3;
			List<Point3d> list3 = new List<Point3d>(pointCount);
			List<Point3d> list4 = new List<Point3d>(pointCount);
			for (int j = 0; j < pointCount; j++)
			{
				Point3d point3d2 = polylineCurve3.Point(j);
				Vector3d vector3d2 = collection[j];
				list3.Add(new Point3d(point3d2.X + vector3d2.X * num6, point3d2.Y + vector3d2.Y * num6, point3d2.Z));
				list4.Add(new Point3d(point3d2.X - vector3d2.X * num6, point3d2.Y - vector3d2.Y * num6, point3d2.Z));
			}
			if (flag2)
			{
				list3 = new List<Point3d> { list3[0], list3[pointCount - 1] };
				list4 = new List<Point3d> { list4[0], list4[pointCount - 1] };
			}
			return new List<List<Point3d>> { list3, list, list2, list4 };
		}
		return new List<List<Point3d>> { list, list2 };
    }

    /// <summary>
    /// Builds the ramp surface from the same edges as BuildRampOutlines. A scaled Offset above 1e-9
    /// turns it into a closed slab by adding a bottom face that many units lower, two side walls
    /// and two end caps. Returns null for null input, fewer than two points, or when no face
    /// survives culling.
    /// </summary>
    public static Mesh BuildRampMesh(PolylineCurve curve, RampData ramp)
    {
		if ((object)curve == null || (object)ramp == null || curve.PointCount < 2)
		{
			return null;
		}
		double num = PluginSettings.MetersToDocScale();
		double num2 = ramp.Width * num / 2.0;
		double num3 = ramp.LandingLength / 100.0;
		double num4 = num2 * num3;
		if (ramp.Smooth)
		{
			num4 = 0.0 - num4;
		}
		double num5 = ramp.Offset * num;
		var (polylineCurve3, collection) = BuildExtendedCenterline(curve, ramp.ScaledSlope(num));
		int pointCount = polylineCurve3.PointCount;
		bool flag = PresetLibrary.FindPreset(ramp.Layer).IsClosed2;
		double[] array = ComputeEdgeOffsets(pointCount, num4, flag);
		Mesh mesh = new Mesh();
		List<Point3d> list = new List<Point3d>(pointCount);
		List<Point3d> list2 = new List<Point3d>(pointCount);
		for (int i = 0; i < pointCount; i++)
		{
			Point3d point3d = polylineCurve3.Point(i);
			Vector3d vector3d = collection[i];
			list.Add(new Point3d(point3d.X + vector3d.X * num2, point3d.Y + vector3d.Y * num2, point3d.Z + array[i]));
			list2.Add(new Point3d(point3d.X - vector3d.X * num2, point3d.Y - vector3d.Y * num2, point3d.Z - array[i]));
		}
		// Each segment gets four new vertices and two triangles; vertices are not shared here, and
		// Weld below joins the coincident ones.
		for (int j = 0; j < pointCount - 1; j++)
		{
			Point3d point3d = list[j];
			Point3d point3d2 = list2[j];
			Point3d point3d3 = list[j + 1];
			Point3d point3d4 = list2[j + 1];
			int count = mesh.Vertices.Count;
			mesh.Vertices.Add(point3d);
			mesh.Vertices.Add(point3d2);
			mesh.Vertices.Add(point3d4);
			mesh.Vertices.Add(point3d3);
			mesh.Faces.AddFace(count, count + 1, count + 2);
			mesh.Faces.AddFace(count, count + 2, count + 3);
		}
		// Bottom quads list their corners in the reverse turning order of the top quads, so their
		// faces point the other way.
		if (num5 > 1E-09)
		{
			for (int j = 0; j < pointCount - 1; j++)
			{
				Point3d point3d5 = list[j];
				Point3d point3d6 = list2[j];
				Point3d point3d7 = list[j + 1];
				Point3d point3d8 = list2[j + 1];
				Point3d point3d9 = new Point3d(point3d5.X, point3d5.Y, point3d5.Z - num5);
				Point3d point3d10 = new Point3d(point3d6.X, point3d6.Y, point3d6.Z - num5);
				Point3d point3d11 = new Point3d(point3d7.X, point3d7.Y, point3d7.Z - num5);
				Point3d point3d12 = new Point3d(point3d8.X, point3d8.Y, point3d8.Z - num5);
				int count2 = mesh.Vertices.Count;
				mesh.Vertices.Add(point3d9);
				mesh.Vertices.Add(point3d11);
				mesh.Vertices.Add(point3d12);
				mesh.Vertices.Add(point3d10);
				mesh.Faces.AddFace(count2, count2 + 1, count2 + 2);
				mesh.Faces.AddFace(count2, count2 + 2, count2 + 3);
			}
			// Wall along the +side edge; the -side wall after it lists its corners in the opposite
			// direction along the edge, so the two walls face opposite ways.
			for (int j = 0; j < pointCount - 1; j++)
			{
				Point3d point3d13 = list[j];
				Point3d point3d14 = list[j + 1];
				Point3d point3d15 = new Point3d(point3d13.X, point3d13.Y, point3d13.Z - num5);
				Point3d point3d16 = new Point3d(point3d14.X, point3d14.Y, point3d14.Z - num5);
				int count3 = mesh.Vertices.Count;
				mesh.Vertices.Add(point3d13);
				mesh.Vertices.Add(point3d14);
				mesh.Vertices.Add(point3d16);
				mesh.Vertices.Add(point3d15);
				mesh.Faces.AddFace(count3, count3 + 1, count3 + 2);
				mesh.Faces.AddFace(count3, count3 + 2, count3 + 3);
			}
			for (int j = 0; j < pointCount - 1; j++)
			{
				Point3d point3d17 = list2[j];
				Point3d point3d18 = list2[j + 1];
				Point3d point3d19 = new Point3d(point3d17.X, point3d17.Y, point3d17.Z - num5);
				Point3d point3d20 = new Point3d(point3d18.X, point3d18.Y, point3d18.Z - num5);
				int count4 = mesh.Vertices.Count;
				mesh.Vertices.Add(point3d18);
				mesh.Vertices.Add(point3d17);
				mesh.Vertices.Add(point3d19);
				mesh.Vertices.Add(point3d20);
				mesh.Faces.AddFace(count4, count4 + 1, count4 + 2);
				mesh.Faces.AddFace(count4, count4 + 2, count4 + 3);
			}
			// Start and end caps close the slab across the ramp, again with opposite corner order.
			Point3d point3d21 = list[0];
			Point3d point3d22 = list2[0];
			Point3d point3d23 = new Point3d(point3d21.X, point3d21.Y, point3d21.Z - num5);
			Point3d point3d24 = new Point3d(point3d22.X, point3d22.Y, point3d22.Z - num5);
			int count5 = mesh.Vertices.Count;
			mesh.Vertices.Add(point3d22);
			mesh.Vertices.Add(point3d21);
			mesh.Vertices.Add(point3d23);
			mesh.Vertices.Add(point3d24);
			mesh.Faces.AddFace(count5, count5 + 1, count5 + 2);
			mesh.Faces.AddFace(count5, count5 + 2, count5 + 3);
			Point3d point3d25 = list[pointCount - 1];
			Point3d point3d26 = list2[pointCount - 1];
			Point3d point3d27 = new Point3d(point3d25.X, point3d25.Y, point3d25.Z - num5);
			Point3d point3d28 = new Point3d(point3d26.X, point3d26.Y, point3d26.Z - num5);
			int count6 = mesh.Vertices.Count;
			mesh.Vertices.Add(point3d25);
			mesh.Vertices.Add(point3d26);
			mesh.Vertices.Add(point3d28);
			mesh.Vertices.Add(point3d27);
			mesh.Faces.AddFace(count6, count6 + 1, count6 + 2);
			mesh.Faces.AddFace(count6, count6 + 2, count6 + 3);
		}
		// A weld angle of pi merges coincident vertices whatever their face normals, joining the
		// separately added quads. Culling then removes zero-area triangles, such as those from a
		// zero width, and Compact drops vertices no face uses.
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
    /// Only a Reversed ramp with a scaled Tolerance above 1e-9 gets side strips. Otherwise, or on
    /// null input or fewer than two points, both items are null. Tolerance sets the strip height,
    /// and a fixed 0.05 m in document units sets its thickness.
    /// </summary>
    public static (Mesh positiveSlopeStrip, Mesh negativeSlopeStrip) BuildRampSideMeshes(PolylineCurve curve, RampData ramp)
    {
		if ((object)curve == null || (object)ramp == null || curve.PointCount < 2)
		{
			return (positiveSlopeStrip: null, negativeSlopeStrip: null);
		}
		if (!ramp.Reversed)
		{
			return (positiveSlopeStrip: null, negativeSlopeStrip: null);
		}
		double num = PluginSettings.MetersToDocScale();
		double num2 = ramp.Width * num / 2.0;
		double num3 = ramp.LandingLength / 100.0;
		double num4 = num2 * num3;
		if (ramp.Smooth)
		{
			num4 = 0.0 - num4;
		}
		double num5 = ramp.Tolerance * num;
		double num6 = 0.05 * num;
		if (num5 <= 1E-09)
		{
			return (positiveSlopeStrip: null, negativeSlopeStrip: null);
		}
		var (polylineCurve3, collection) = BuildExtendedCenterline(curve, ramp.ScaledSlope(num));
		int pointCount = polylineCurve3.PointCount;
		bool flag = PresetLibrary.FindPreset(ramp.Layer).IsClosed2;
		double[] array = ComputeEdgeOffsets(pointCount, num4, flag);
		Point3d[] array2 = new Point3d[pointCount];
		Point3d[] array3 = new Point3d[pointCount];
		for (int i = 0; i < pointCount; i++)
		{
			Point3d point3d = polylineCurve3.Point(i);
			Vector3d vector3d = collection[i];
			array2[i] = new Point3d(point3d.X + vector3d.X * num2, point3d.Y + vector3d.Y * num2, point3d.Z + array[i]);
			array3[i] = new Point3d(point3d.X - vector3d.X * num2, point3d.Y - vector3d.Y * num2, point3d.Z - array[i]);
		}
		// Each strip grows from its edge further along the same side vector that placed the edge:
		// plus for the +side, minus for the -side.
		Mesh item = BuildSideStrip(array2, collection, pointCount, num5, num6, positiveSide: true);
		Mesh item2 = BuildSideStrip(array3, collection, pointCount, num5, num6, positiveSide: false);
		return (positiveSlopeStrip: item, negativeSlopeStrip: item2);
	}

	/// <summary>
	/// Builds a closed rail along one edge from four point rows: the edge, the edge raised by
	/// height, that raised row shifted sideways by thickness, and the edge shifted by thickness.
	/// Each segment adds the inner wall, top, outer wall and bottom, and then both ends are capped.
	/// The negative side uses mirrored corner order, so its faces turn the opposite way. Returns
	/// null if no face survives culling.
	/// </summary>
	private static Mesh BuildSideStrip(Point3d[] edge, List<Vector3d> normals, int count, double height, double thickness, bool positiveSide)
    {
		Mesh mesh = new Mesh();
		// Sign of the sideways shift: +1 for the positive side, -1 for the negative one.
		double num = (positiveSide ? 1 : (-1));
		Point3d[] array = edge;
		Point3d[] array2 = new Point3d[count];
		Point3d[] array3 = new Point3d[count];
		Point3d[] array4 = new Point3d[count];
		for (int i = 0; i < count; i++)
		{
			Vector3d vector3d = normals[i];
			double num2 = vector3d.X * thickness * num;
			double num3 = vector3d.Y * thickness * num;
			array2[i] = new Point3d(array[i].X, array[i].Y, array[i].Z + height);
			array3[i] = new Point3d(array2[i].X + num2, array2[i].Y + num3, array2[i].Z);
			array4[i] = new Point3d(array[i].X + num2, array[i].Y + num3, array[i].Z);
		}
		for (int i = 0; i < count - 1; i++)
		{
			if (positiveSide)
			{
				AddQuad(mesh, array[i], array[i + 1], array2[i + 1], array2[i]);
				AddQuad(mesh, array2[i], array2[i + 1], array3[i + 1], array3[i]);
				AddQuad(mesh, array3[i], array3[i + 1], array4[i + 1], array4[i]);
				AddQuad(mesh, array[i], array4[i], array4[i + 1], array[i + 1]);
			}
			else
			{
				AddQuad(mesh, array[i + 1], array[i], array2[i], array2[i + 1]);
				AddQuad(mesh, array3[i], array3[i + 1], array2[i + 1], array2[i]);
				AddQuad(mesh, array3[i + 1], array3[i], array4[i], array4[i + 1]);
				AddQuad(mesh, array[i], array[i + 1], array4[i + 1], array4[i]);
			}
		}
		if (positiveSide)
		{
			AddQuad(mesh, array4[0], array[0], array2[0], array3[0]);
		}
		else
		{
			AddQuad(mesh, array[0], array4[0], array3[0], array2[0]);
		}
		if (positiveSide)
		{
			AddQuad(mesh, array2[count - 1], array[count - 1], array4[count - 1], array3[count - 1]);
		}
		else
		{
			AddQuad(mesh, array2[count - 1], array3[count - 1], array4[count - 1], array[count - 1]);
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
	/// Adds four unshared vertices and splits the quad along its p0–p2 diagonal into triangles
	/// (p0,p1,p2) and (p0,p2,p3); the corner order decides which way both faces point.
	/// </summary>
	private static void AddQuad(Mesh mesh, Point3d p0, Point3d p1, Point3d p2, Point3d p3)
    {
		int count = mesh.Vertices.Count;
		mesh.Vertices.Add(p0);
		mesh.Vertices.Add(p1);
		mesh.Vertices.Add(p2);
		mesh.Vertices.Add(p3);
		mesh.Faces.AddFace(count, count + 1, count + 2);
		mesh.Faces.AddFace(count, count + 2, count + 3);
	}

	/// <summary>
	/// Gives the ramp footprint in plan as one closed ring of (x, y) pairs: the +side edge forward,
	/// then the -side edge backward, without repeating the first point. Heights and the cross shift
	/// are ignored. A 4-point extended centerline yields 8 pairs. Null input or fewer than two
	/// points returns null.
	/// </summary>
	public static List<List<(double x, double y)>> BuildOffsetPolygon(PolylineCurve curve, RampData ramp)
    {
		if ((object)curve == null || (object)ramp == null || curve.PointCount < 2)
		{
			return null;
		}
		double num = PluginSettings.MetersToDocScale();
		double num2 = ramp.Width * num / 2.0;
		var (polylineCurve3, collection) = BuildExtendedCenterline(curve, ramp.ScaledSlope(num));
		int pointCount = polylineCurve3.PointCount;
		List<(double, double)> list = new List<(double, double)>(pointCount);
		List<(double, double)> list2 = new List<(double, double)>(pointCount);
		for (int i = 0; i < pointCount; i++)
		{
			Point3d point3d = polylineCurve3.Point(i);
			Vector3d vector3d = collection[i];
			list.Add((point3d.X + vector3d.X * num2, point3d.Y + vector3d.Y * num2));
			list2.Add((point3d.X - vector3d.X * num2, point3d.Y - vector3d.Y * num2));
		}
		List<(double, double)> list3 = new List<(double, double)>(pointCount * 2);
		foreach (var item in list)
		{
			list3.Add(item);
		}
		for (int num3 = list2.Count - 1; num3 >= 0; num3 -= 1)
		{
			list3.Add(list2[num3]);
		}
		return new List<List<(double, double)>>{ list3 };
	}

	/// <summary>
	/// Wraps BuildRampOutlines as curves. With four lists, the middle two become the edges and the
	/// outer two the slope lines; with fewer lists, only the edges are set. Any list with fewer
	/// than two points yields null for that curve.
	/// </summary>
	public static (PolylineCurve leftEdge, PolylineCurve rightEdge, PolylineCurve leftSlopeLine, PolylineCurve rightSlopeLine) BuildRampCurves(PolylineCurve curve, RampData ramp)
    {
		if ((object)curve == null || (object)ramp == null || curve.PointCount < 2)
		{
			return (leftEdge: null, rightEdge: null, leftSlopeLine: null, rightSlopeLine: null);
		}
		List<List<Point3d>> list = BuildRampOutlines(curve, ramp);
		if (list.Count >= 4)
		{
			PolylineCurve item = ((list[0].Count < 2) ? null : new PolylineCurve(list[0]));
			PolylineCurve item2 = ((list[1].Count < 2) ? null : new PolylineCurve(list[1]));
			PolylineCurve item3 = ((list[2].Count < 2) ? null : new PolylineCurve(list[2]));
			PolylineCurve item4 = ((list[3].Count < 2) ? null : new PolylineCurve(list[3]));
			return (leftEdge: item2, rightEdge: item3, leftSlopeLine: item, rightSlopeLine: item4);
		}
		PolylineCurve item5 = ((list.Count >= 1 && list[0].Count >= 2) ? new PolylineCurve(list[0]) : null);
		PolylineCurve item6 = ((list.Count >= 2 && list[1].Count >= 2) ? new PolylineCurve(list[1]) : null);
		return (leftEdge: item5, rightEdge: item6, leftSlopeLine: null, rightSlopeLine: null);
	}

    /// <summary>
    /// Measures only the endpoints: the plan distance and the absolute height difference, each
    /// divided by the scale factor to get meters. These go to CreateSlopeInfo and then to the rule
    /// found for the ramp's layer. Null input or fewer than two points returns a new, unfilled
    /// RampVerdict.
    /// </summary>
    public static RampVerdict EvaluateRamp(PolylineCurve curve, RampData ramp)
    {
        RampVerdict rampVerdict = new RampVerdict();
        if ((object)curve == null || (object)ramp == null || curve.PointCount < 2)
        {
            return rampVerdict;
        }
        curve = SimplifyToEndpoints(curve);
        double num = PluginSettings.MetersToDocScale();
        Point3d point3d = curve.Point(0);
        Point3d point3d2 = curve.Point(1);
        double num2 = point3d2.X - point3d.X;
        double num3 = point3d2.Y - point3d.Y;
        double num4 = Math.Sqrt(num2 * num2 + num3 * num3);
        double num5 = num4 / num;
        double num6 = Math.Abs(point3d2.Z - point3d.Z);
        double num7 = num6 / num;
        RampInput rampInput = CreateSlopeInfo(num5, num7);
        var rule = RuleRegistry.Find(ramp.Layer);
        return rule.Build(rampInput, ramp);
    }

    /// <summary>
    /// Receives a plan length and a height difference in meters, as EvaluateRamp passes them. Drop
    /// holds the first argument and Rise the second; Length gets their ratio and Width the
    /// difference as a percent of the length. Example: 12 and 1 give Length 12 and Width about
    /// 8.33. A difference up to 1e-6 makes Length double.MaxValue, and a length up to 1e-9 makes
    /// Width 0.
    /// </summary>
    public static RampInput CreateSlopeInfo(double totalLengthM, double widthM)
    {
        double num = ((widthM > 1E-06) ? (totalLengthM / widthM) : double.MaxValue);
        double num2 = ((totalLengthM > 1E-09) ? (widthM / totalLengthM * 100.0) : 0.0);
        RampInput rampInput = new RampInput();
        rampInput.Drop = totalLengthM;
        rampInput.Rise = widthM;
        rampInput.Length = num;
        rampInput.Width = num2;
        return rampInput;
    }
}
