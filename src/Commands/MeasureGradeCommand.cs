// MeasureGradeCommand.cs
using System;
using System.Drawing;
using App.Contours;
using App.Resources;
using DxfExport;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using LandArchGrade.Settings;

namespace LandArchGrade.Commands;

/// <summary>
/// 测量坡度命令：由用户选择起点和终点，测量并显示坡度、坡比和距离信息。
/// </summary>
public class MeasureGradeCommand : Command
{
    private static readonly Color MeasureColor = Color.White;
    private static readonly Color PreviewTextColor = Color.White;
    private static readonly Color PreviewBackgroundColor = Color.FromArgb(160, 255, 255, 255);
    private static readonly Color PreviewShadowColor = Color.FromArgb(30, 30, 30);

    /// <summary>
    /// Holds the most recently constructed instance of this command, so GetInstance returns null
    /// until the constructor has run at least once.
    /// </summary>
    private static MeasureGradeCommand? _instance;

    public MeasureGradeCommand()
    {
        _instance = this;
    }

    public static MeasureGradeCommand? GetInstance() => _instance;

    public override string EnglishName => "LagMeasureGrade";

    /// <summary>
    /// 绘制虚线效果，沿着直线方向在指定距离内绘制实线片段。
    /// </summary>
    /// <param name="e">绘制事件参数。</param>
    /// <param name="start">虚线起点。</param>
    /// <param name="end">虚线终点。</param>
    /// <param name="color">线条颜色。</param>
    /// <param name="thickness">线条粗细。</param>
    private static void DrawDashedLine(DrawEventArgs e, Point3d start, Point3d end, Color color, int thickness)
    {
        // A near-zero length returns before the direction is normalised, which avoids dividing by
        // zero and drawing an endless run of empty dashes.
        var direction = end - start;
        var totalLength = direction.Length;
        if (totalLength < 0.0001)
            return;

        direction /= totalLength;

        // 根据视图比例计算虚线的长度，确保不同缩放下一致视觉效果
        e.Viewport.GetWorldToScreenScale(start, out var screenScale);
        var pixel = 8.0;
        var dashLength = screenScale > 0 ? pixel / screenScale : totalLength * 0.05;
        var gapLength = dashLength * 0.6;
        var step = dashLength + gapLength;

        double traveled = 0;
        while (traveled < totalLength)
        {
            var segmentStart = traveled;
            // The last dash is clipped to the line end so it never overshoots the end point.
            var segmentEnd = Math.Min(segmentStart + dashLength, totalLength);

            var p0 = start + direction * segmentStart;
            var p1 = start + direction * segmentEnd;

            e.Display.DrawLine(p0, p1, color, thickness);
            traveled += step;
        }
    }

    /// <summary>
    /// 执行测量坡度命令的主流程。
    /// </summary>
    /// <param name="doc">Rhino 文档。</param>
    /// <param name="mode">运行模式。</param>
    /// <returns>命令执行结果。</returns>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The license check runs before any prompt, so an unlicensed run cancels without asking
        // for points.
        if (!LicenseManager.GetInstance().IsLicensed())
        {
            RhinoApp.WriteLine(LandArchGradePlugin.LicenseErrorMessage);
            return Result.Cancel;
        }

        var gpStart = new GetPoint();
        gpStart.SetCommandPrompt(SR.PickStartPoint.Loc());
        gpStart.ConstrainToConstructionPlane(false);
        if (gpStart.Get() != GetResult.Point)
            return Result.Cancel;

        // The start point is snapped in the viewport where it was picked. Every later calculation
        // measures from this snapped point.
        var startPoint = ElevationSnapper.SnapToViewport(gpStart.Point(), gpStart.View().ActiveViewport);
        var unitAbbreviation = PluginSettings.GetUnitAbbreviation(doc.ModelUnitSystem);

        var gpEnd = new GetPoint();
        gpEnd.SetCommandPrompt(SR.PickEndPoint.Loc());
        // Setting the base point makes Rhino show the live distance from the start point while the
        // end point is being picked.
        gpEnd.SetBasePoint(startPoint, showDistanceInStatusBar: true);
        gpEnd.ConstrainToConstructionPlane(false);
        // Accepting nothing lets the user press Enter without picking. That returns a non-Point
        // result, which cancels the command further down.
        gpEnd.AcceptNothing(true);
        // These two locals are shared by the dynamic-draw handler, which writes them, and the
        // overlay callback, which reads them. They are how the labels learn the cursor point.
        var currentPoint = Point3d.Unset;
        var hasCurrentPoint = false;

        void OnDynamicDraw(object? sender, GetPointDrawEventArgs e)
        {
            try
            {
                var pt = ElevationSnapper.SnapToViewport(e.CurrentPoint, e.Viewport);
                currentPoint = pt;
                hasCurrentPoint = true;

                e.Display.DrawLine(startPoint, pt, MeasureColor, thickness: 3);

                // The projected point is at the cursor's X and Y but the start point's elevation.
                // The two dashed lines therefore draw the horizontal and vertical legs of a right
                // triangle under the solid slope line.
                var projected = new Point3d(pt.X, pt.Y, startPoint.Z);
                DrawDashedLine(e, startPoint, projected, PreviewBackgroundColor, thickness: 2);
                DrawDashedLine(e, projected, pt, PreviewBackgroundColor, thickness: 2);

                e.Viewport.GetWorldToScreenScale(startPoint, out var dotScale);
                // The 4-pixel marker radius is converted to world units. At 2 pixels per unit the
                // circles have a radius of 2 units.
                var dotRadius = dotScale > 0 ? 4.0 / dotScale : 0;
                if (dotRadius > 0)
                {
                    e.Display.DrawCircle(new Circle(new Plane(startPoint, Vector3d.ZAxis), dotRadius), MeasureColor, thickness: 2);
                    e.Display.DrawCircle(new Circle(new Plane(pt, Vector3d.ZAxis), dotRadius), MeasureColor, thickness: 2);
                }
            }
            catch
            {
                // ignore drawing exceptions in dynamic preview
            }
        }
        gpEnd.DynamicDraw += OnDynamicDraw;

        void DrawMeasurementInfo(DrawEventArgs e)
        {
            // No labels are drawn until the dynamic-draw handler has stored a first cursor point.
            if (!hasCurrentPoint)
                return;

            var targetPoint = currentPoint;
            var dx = targetPoint.X - startPoint.X;
            var dy = targetPoint.Y - startPoint.Y;
            var horizontalDistance = Math.Sqrt(dx * dx + dy * dy);
            var verticalDistance = targetPoint.Z - startPoint.Z;
            var verticalAbs = Math.Abs(verticalDistance);

            string slopeText;
            string ratioText;

            // Both distances below 0.0001 model units are treated as coincident points. A
            // horizontal distance alone below that threshold is treated as a vertical line, where
            // the slope percent would divide by zero.
            if (horizontalDistance < 0.0001 && verticalAbs < 0.0001)
            {
                slopeText = SR.GradeCalcPointReferenceStatic.Loc();
                ratioText = SR.GradeRatioEqual.Loc();
            }
            else if (horizontalDistance < 0.0001)
            {
                slopeText = SR.GradeCalcVerticalInfinite.Loc();
                ratioText = StringTable.GetString128();
            }
            else
            {
                // The percent is the rise over the run. For example, 3 units up over 20 units of
                // plan distance gives "15.0%" with the upward sign, and a drop gives the downward
                // sign with the absolute value.
                var slopePercent = verticalDistance / horizontalDistance * 100.0;

                var sign = slopePercent >= 0 ? SR.GradeSignUp.Loc() : SR.GradeSignDown.Loc();
                slopeText = $"{sign}{StringTable.GetString112()}{Math.Abs(slopePercent):F1}%";

                if (verticalAbs < 0.0001)
                    ratioText = SR.GradeRatioEqual.Loc();
                else
                {
                    // The relative value is run over rise. Below 0.5 and below 1.0 it picks fixed
                    // ratio resources. Otherwise the rounded value is used, so a run of 20 over a
                    // rise of 3 gives 6.67, which becomes 7. Math.Round rounds halves to even, so
                    // 2.5 gives 2.
                    var relative = horizontalDistance / verticalAbs;
                    if (relative < 0.5)
                        ratioText = SR.GradeRatio1Vto2H.Loc();
                    else if (relative < 1.0)
                        ratioText = SR.GradeRatio1Vto1p5H.Loc();
                    else
                        ratioText = SR.GradeRatio1Vto.Loc($"{Math.Round(relative)}");
                }
            }

            var dimension = SR.GradeStatusPlanDistance.Loc($"{horizontalDistance.ToString(StringTable.CachedString429())}{unitAbbreviation}");
            var elevation = SR.GradeStatusVerticalDistance.Loc($"{verticalDistance.ToString(StringTable.CachedString429())}{unitAbbreviation}");
            // When the ratio text is empty, the slope text is shown alone without the separator.
            var slopeLabel = string.IsNullOrEmpty(ratioText) ? slopeText : slopeText + StringTable.CachedString452() + ratioText;

            var projectedPoint = new Point3d(targetPoint.X, targetPoint.Y, startPoint.Z);

            // These three interpolators place points along the slope line, the horizontal leg and
            // the vertical leg at a fraction t from the start. For example, t = 0.5 is the
            // midpoint of each line.
            Point3d LerpFromStart(double t) => new Point3d(
                startPoint.X + (targetPoint.X - startPoint.X) * t,
                startPoint.Y + (targetPoint.Y - startPoint.Y) * t,
                startPoint.Z + (targetPoint.Z - startPoint.Z) * t);

            Point3d LerpFromStartToProjected(double t) => new Point3d(
                startPoint.X + (projectedPoint.X - startPoint.X) * t,
                startPoint.Y + (projectedPoint.Y - startPoint.Y) * t,
                startPoint.Z);

            Point3d LerpVertical(double t) => new Point3d(
                projectedPoint.X,
                projectedPoint.Y,
                startPoint.Z + (targetPoint.Z - startPoint.Z) * t);

            // The distance is measured in client-window pixels, so overlap is judged by what the
            // user sees, whatever the zoom.
            double ScreenDistance(Point3d a, Point3d b)
            {
                var pa = e.Viewport.WorldToClient(a);
                var pb = e.Viewport.WorldToClient(b);
                var sx = pa.X - pb.X;
                var sy = pa.Y - pb.Y;
                return Math.Sqrt(sx * sx + sy * sy);
            }

            var slopeAt = 0.5;
            var distanceAt = 0.5;
            var elevationAt = 0.5;

            // 检查重叠

            // 距离标签与坡度标签重叠时沿水平线移动
            if (ScreenDistance(LerpFromStart(slopeAt), LerpFromStartToProjected(distanceAt)) < 60)
                distanceAt = 0.8;
            if (ScreenDistance(LerpFromStart(slopeAt), LerpFromStartToProjected(distanceAt)) < 60)
                distanceAt = 0.92;

            // 高差标签与坡度标签重叠时沿竖直线移动
            if (ScreenDistance(LerpFromStart(slopeAt), LerpVertical(elevationAt)) < 60)
                elevationAt = 0.8;
            if (ScreenDistance(LerpFromStart(slopeAt), LerpVertical(elevationAt)) < 60)
                elevationAt = 0.92;

            e.Display.DrawDot(LerpFromStart(slopeAt), slopeLabel, PreviewShadowColor, PreviewTextColor);
            e.Display.DrawDot(LerpFromStartToProjected(distanceAt), dimension, PreviewShadowColor, PreviewTextColor);
            e.Display.DrawDot(LerpVertical(elevationAt), elevation, PreviewShadowColor, PreviewTextColor);
        }

        // The overlay draws the text dots alongside the dynamic preview while the end-point prompt
        // is active.
        var overlay = new OverlayConduit();
        overlay.SetOverlayCallback(DrawMeasurementInfo);
        overlay.Enabled = true;
        GetResult endResult;
        try
        {
            endResult = gpEnd.Get();
        }
        finally
        {
            // The overlay is disabled in finally so the labels disappear even if the prompt throws
            // or is cancelled.
            overlay.Enabled = false;
        }

        if (endResult != GetResult.Point)
            return Result.Cancel;

        // The end point is snapped again from the view's active viewport. The printed results come
        // from this snapped point, not from the last preview point.
        var endPoint = ElevationSnapper.SnapToViewport(gpEnd.Point(), gpEnd.View().ActiveViewport);

        var deltaX = endPoint.X - startPoint.X;
        var deltaY = endPoint.Y - startPoint.Y;
        var horizontalDistanceOut = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        var verticalDistanceOut = endPoint.Z - startPoint.Z;
        var verticalAbsOut = Math.Abs(verticalDistanceOut);

        // The same thresholds and slope ratio rules as the preview are applied here, but the
        // result is written to the command line instead of drawn.
        if (horizontalDistanceOut < 0.0001 && verticalAbsOut < 0.0001)
        {
            RhinoApp.WriteLine(SR.GradeExportPointReferenceStatic.Loc(), unitAbbreviation);
        }
        else if (horizontalDistanceOut < 0.0001)
        {
            RhinoApp.WriteLine(SR.GradeExportVerticalInfinite.Loc(), unitAbbreviation, verticalDistanceOut);
        }
        else
        {
            var slopePercent = verticalDistanceOut / horizontalDistanceOut * 100.0;
            var sign = slopePercent >= 0 ? SR.GradeSignUp.Loc() : SR.GradeSignDown.Loc();
            string ratioText;
            // 垂直方向距离
            if (verticalAbsOut < 0.0001)
                ratioText = SR.GradeRatioEqual.Loc();
            else
            {
                // 水平方向距离与垂直距离的比值
                var relative = horizontalDistanceOut / verticalAbsOut;
                if (relative < 0.5)
                    ratioText = SR.GradeRatio1Vto2H.Loc();
                else if (relative < 1.0)
                    ratioText = SR.GradeRatio1Vto1p5H.Loc();
                else
                    ratioText = SR.GradeRatio1Vto.Loc($"{Math.Round(relative)}");
            }

            // The summary receives the absolute slope percent and the signed vertical distance, so
            // the direction is carried only by the sign text and the elevation value.
            RhinoApp.WriteLine(SR.GradeExportSummary.Loc(sign, Math.Abs(slopePercent), ratioText, horizontalDistanceOut, unitAbbreviation, verticalDistanceOut, unitAbbreviation));
        }

        return Result.Success;
    }
}
