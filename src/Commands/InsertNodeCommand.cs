/*
 * Lets the user insert a vertex into a terrain polyline and keeps the curve's attached grade data
 * aligned with the new vertex numbering. An outer loop picks a terrain curve, skipping walls, wall
 * sections and section base lines. An inner loop then places nodes on that curve one at a time.
 * Each pick is snapped onto the live polyline and split into a segment index and a fraction. The
 * curve is then rebuilt with one more point, and every index or per-vertex array in its user data
 * is updated before the document object is replaced.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using App.Contours;
using DxfExport;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using LandArchGrade.Terrain;

namespace LandArchGrade.Commands;

/// <summary>
/// 在地形多段线上插入一个节点。
/// </summary>
public class InsertNodeCommand : Command
{
    // 绘制插入点预览时使用的颜色。
    private static readonly Color NODE_PREVIEW_COLOR = ColorTranslator.FromHtml("#FF0080");

    /// <summary>
    /// Holds the most recently constructed command, which GetInstance returns; null until the
    /// constructor has run.
    /// </summary>
    private static InsertNodeCommand? _instance;

    public InsertNodeCommand()
    {
        _instance = this;
    }

    public static InsertNodeCommand? GetInstance() => _instance;

    public override string EnglishName => "LagInsertGradeNode";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!LicenseManager.GetInstance().IsLicensed())
        {
            RhinoApp.WriteLine(LandArchGradePlugin.LicenseErrorMessage);
            return Result.Cancel;
        }

        // Each pass selects one curve; pressing Enter or cancelling at the selection prompt ends
        // the command.
        while (true)
        {
            var go = new GetObject();
            go.SetCommandPrompt(EnglishName.Loc());
            go.GeometryFilter = ObjectType.Curve;
            go.AcceptNothing(true);
            go.EnablePreSelect(false, true);
            // ClassifyObject returning null means the curve is not a terrain feature, so it cannot
            // be picked.
            go.SetCustomGeometryFilter(static (obj, geom, comp) =>
            {
                var key = TerrainFeatureManager.ClassifyObject(obj);
                return key != null &&
                       key != LAG.AG.GRADE_WALL &&
                       key != LAG.AG.GRADE_WALL_SECTION &&
                       key != LAG.AG.SECTION_BASE_LINE;
            });

            go.Get();
            if (go.CommandResult() != Result.Success || go.ObjectCount == 0)
                return Result.Success;

            var objId = go.Object(0).Object().Id;

            // Repeats insertions on the same curve; a break returns to curve selection, while
            // Enter or cancel at the point prompt ends the command.
            while (true)
            {
                var rhObj = doc.Objects.FindId(objId);
                if (rhObj == null)
                    break;

                var curve = rhObj.Geometry as Curve;
                if (curve == null || !curve.TryGetPolyline(out var polyline))
                {
                    RhinoApp.WriteLine(SR.CurveMustBePolylineForInsert.Loc());
                    break;
                }

                var gpt = new GetPoint();
                gpt.SetCommandPrompt(SR.PickPointToInsertNode.Loc());
                gpt.AcceptNothing(true);
                gpt.Constrain(curve, allowElevator: false);
                gpt.DynamicDraw += static (sender, e) =>
                {
                    var pt = e.CurrentPoint;
                    e.Viewport.GetWorldToScreenScale(pt, out var scale);
                    // GetWorldToScreenScale gives pixels per world unit, so 5 / scale draws a
                    // circle about 5 pixels wide at any zoom.
                    var radius = scale > 0 ? 5.0 / scale : 0;
                    if (radius > 0)
                    {
                        e.Display.DrawCircle(new Circle(new Plane(pt, Vector3d.ZAxis), radius), NODE_PREVIEW_COLOR, 2);
                    }
                };

                var res = gpt.Get();
                if (res == GetResult.Nothing)
                    return Result.Success;

                if (res != GetResult.Point)
                    return Result.Success;

                var pickedPoint = gpt.Point();

                // The object is looked up again after the pick, so the edit is based on the
                // geometry in the document at that moment.
                rhObj = doc.Objects.FindId(objId);
                if (rhObj == null)
                    break;

                var liveCurve = rhObj.Geometry as Curve;
                if (liveCurve == null || !liveCurve.TryGetPolyline(out polyline))
                    break;

                if (!liveCurve.ClosestPoint(pickedPoint, out var curveT))
                    continue;

                // The picked point is projected onto the curve, then converted to a polyline
                // parameter whose integer part is the segment and whose fraction is the position
                // along it.
                var t = polyline.ClosestParameter(liveCurve.PointAt(curveT));
                var tangentPoint = polyline.PointAt(t);

                var insertIndex = (int)Math.Floor(t);
                // Clamping handles a pick at the final vertex, where t equals Count - 1. For
                // example, t = 3.0 on a 4-point polyline becomes segment 2.
                insertIndex = Math.Max(0, Math.Min(insertIndex, polyline.Count - 2));

                var tol = doc.ModelAbsoluteTolerance * 2.0;
                // Picks within twice the model tolerance of either segment end would create a
                // duplicate vertex, so the user is asked to pick again.
                if (tangentPoint.DistanceTo(polyline[insertIndex]) < tol || tangentPoint.DistanceTo(polyline[insertIndex + 1]) < tol)
                {
                    RhinoApp.WriteLine(SR.InsertNodeOnLine.Loc());
                    continue;
                }

                // Example: with t = 2.3, insertIndex is 2. Points 0 to 2 are kept, the new point
                // becomes index 3, and the old points 3 and up move one place later.
                var newPoints = new List<Point3d>(polyline.Count + 1);
                for (int i = 0; i <= insertIndex; i++)
                    newPoints.Add(polyline[i]);
                newPoints.Add(tangentPoint);
                for (int i = insertIndex + 1; i < polyline.Count; i++)
                    newPoints.Add(polyline[i]);

                var newCurve = new PolylineCurve(newPoints);

                // Copy original userdata, then adjust node-indexed fields based on inserted index
                LandArchGradePlugin.CopyPluginData(liveCurve, newCurve);

                var wall = newCurve.UserData.Find(typeof(WallData)) as WallData;
                if (wall != null)
                {
                    // alpha is the fraction along the segment, 0.3 in the example above, and is
                    // used to blend the angles of the two neighbouring vertices.
                    var alpha = t - insertIndex;
                    wall.Profile = InsertInterpolatedAngle(wall.Profile, insertIndex, alpha, polyline.Count);
                    wall.Path = InsertInterpolatedAngle(wall.Path, insertIndex, alpha, polyline.Count);

                    // The new vertex occupies position insertIndex + 1, so each index list is
                    // shifted from that position.
                    wall.PointIndices = Sequences.ShiftIndicesFrom(wall.PointIndices, insertIndex + 1);
                    wall.SegmentIndices = Sequences.ShiftIndicesFrom(wall.SegmentIndices, insertIndex + 1);
                    wall.FaceIndices = Sequences.ShiftIndicesFrom(wall.FaceIndices, insertIndex + 1);
                }

                // Other typed data that uses node indices
                var breakLine = newCurve.UserData.Find(typeof(BreakLineData)) as BreakLineData;
                if (breakLine != null)
                {
                    breakLine.Indices = Sequences.ShiftIndicesFrom(breakLine.Indices, insertIndex + 1);
                }

                var boundary = newCurve.UserData.Find(typeof(BoundaryData)) as BoundaryData;
                if (boundary != null)
                {
                    boundary.Indices = Sequences.ShiftIndicesFrom(boundary.Indices, insertIndex + 1);
                }

                var hole = newCurve.UserData.Find(typeof(HoleData)) as HoleData;
                if (hole != null)
                {
                    hole.Indices = Sequences.ShiftIndicesFrom(hole.Indices, insertIndex + 1);
                }

                var pad = newCurve.UserData.Find(typeof(PadData)) as PadData;
                if (pad != null)
                {
                    pad.Indices = Sequences.ShiftIndicesFrom(pad.Indices, insertIndex + 1);
                }

                var path = newCurve.UserData.Find(typeof(PathData)) as PathData;
                if (path != null)
                {
                    path.Indices = Sequences.ShiftIndicesFrom(path.Indices, insertIndex + 1);
                    // 在新顶点 insertIndex+1 处插入 0.0
                    path.Samples = InsertAngle(path.Samples, insertIndex + 1, 0.0, newCurve.PointCount - 1);
                }

                // Replace keeps the object id, so objId still finds the edited curve on the next
                // pass of the inner loop.
                doc.Objects.Replace(new ObjRef(doc, objId), newCurve);
                doc.Views.Redraw();
                RhinoApp.WriteLine(SR.InsertedNodeSummary.Loc(newPoints.Count));
            }
        }
    }

    /// <summary>
    /// Returns a copy that is one longer, with v placed at index and later values moved up. Null
    /// input gives null. An array whose length is not origPointCount is returned unchanged. Index
    /// must lie between 0 and the array length.
    /// </summary>
    private static double[]? InsertAngle(double[]? angles, int index, double v, int origPointCount)
    {
        if (angles == null) return null;
        if (angles.Length != origPointCount) return angles; // size mismatch, skip
        var list = new double[angles.Length + 1];
        Array.Copy(angles, 0, list, 0, index);
        list[index] = v;
        Array.Copy(angles, index, list, index + 1, angles.Length - index);
        return list;
    }

    private static double[]? InsertInterpolatedAngle(double[]? angles, int index, double alpha, int origPointCount)
    {
        if (angles == null || angles.Length != origPointCount) return angles;
        // Linear blend between the values at index and index + 1. For example, [10, 20, 30, 40]
        // with index 1 and alpha 0.25 gives 22.5, which is inserted at position 2 to produce [10,
        // 20, 22.5, 30, 40].
        var value = angles[index] + alpha * (angles[Math.Min(index + 1, angles.Length - 1)] - angles[index]);
        return InsertAngle(angles, index + 1, value, origPointCount);
    }
}
