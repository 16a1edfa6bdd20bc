/*
 * Two interactive commands share the same GetPoint loop and live preview. AddPadCommand closes the
 * clicked points into a pad outline for PadCurveFactory, and AddPathCommand keeps them as an open
 * path for PathCurveBuilder. In both commands, the loop and the DynamicDraw handler share the
 * points list and gatePreviewRadius, so a typed number pins the next point at that distance from
 * the last one. The path command also offers a Close toggle, stored as PathData.Filled, and sets a
 * width when the model uses imperial units.
 */
namespace LandArchGrade.Commands;

using System;
using System.Collections.Generic;
using App.Contours;
using App.Resources;
using DxfExport;
using LandArchGrade.Settings;
using LandArchGrade.Utilities;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

/// <summary>
/// Follows the same steps as the hole command, using the Pad settings, pad prompts and
/// PadCurveFactory. A pad needs at least three points and is stored closed.
/// </summary>
public class AddPadCommand : Command
{
    public AddPadCommand()
    {
        Instance = this;
    }

    public static AddPadCommand Instance { get; private set; }

    public override string EnglishName => StringTable.GetString123();

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // When the license check fails, the command stops with Cancel before any prompt.
        if (!LicenseManager.GetInstance().IsLicensed())
        {
            RhinoApp.WriteLine(Loc.T("lic.addLineFail"));
            return Result.Cancel;
        }

        var points = new List<Point3d>();
        var gp = new GetPoint();
        gp.SetCommandPrompt(Loc.T("cmd.addPad.prompt.point1"));
        gp.ConstrainToConstructionPlane(false);

        // The gate distance is shared with the draw handler; zero means the next point is placed
        // freely.
        double gatePreviewRadius = 0.0;
        gp.DynamicDraw += (sender, e) =>
        {
            var settings = PluginSettings.Instance.Pad;
            var color = System.Drawing.ColorTranslator.FromHtml(settings.Color);
            double pixelScale;
            e.Viewport.GetWorldToScreenScale(e.CurrentPoint, out pixelScale);
            // The pixel NodeRadius is divided by pixels per world unit, so 6 px at 3 px per unit
            // gives a world radius of 2. Node circles are skipped when the scale is zero.
            double nodeWorld = pixelScale > 0 ? settings.NodeRadius / pixelScale : 0;

            var previewPoint = e.CurrentPoint;
            if (gatePreviewRadius > 0 && points.Count > 0)
            {
                var last = points[^1];
                var toPoint = previewPoint - last;
                // When the cursor is on the last point, Unitize fails and the preview point keeps
                // its position.
                if (toPoint.Unitize())
                    previewPoint = last + toPoint * gatePreviewRadius;
                e.Display.DrawCircle(new Circle(new Plane(last, Vector3d.ZAxis), gatePreviewRadius), System.Drawing.Color.FromArgb(120, color), 1);
            }

            previewPoint = ElevationSnapper.DrawSnapMarker(previewPoint, e.Display, e.Viewport);

            if (points.Count > 0)
            {
                for (int i = 0; i < points.Count - 1; i++)
                    e.Display.DrawLine(points[i], points[i + 1], color, settings.Thickness);
                e.Display.DrawLine(points[^1], previewPoint, color, settings.Thickness);
                // The closing edge back to the first point appears only once there are two points
                // to close between.
                if (points.Count >= 2)
                    e.Display.DrawLine(previewPoint, points[0], color, settings.Thickness);
                if (nodeWorld > 0)
                {
                    foreach (var pt in points)
                        e.Display.DrawCircle(new Circle(new Plane(pt, Vector3d.ZAxis), nodeWorld), color, 1);
                }
            }
            if (nodeWorld > 0)
                e.Display.DrawCircle(new Circle(new Plane(previewPoint, Vector3d.ZAxis), nodeWorld), color, 1);
        };

        while (true)
        {
            // Finishing with Enter, typing a distance and showing the distance readout are allowed
            // only after the first point.
            if (points.Count >= 1)
            {
                gp.SetCommandPrompt(Loc.T("cmd.addPad.prompt.point2"));
                gp.AcceptNothing(true);
                gp.AcceptNumber(true, acceptZero: false);
                gp.SetBasePoint(points[^1], showDistanceInStatusBar: true);
            }

            var gr = gp.Get();
            if (gr == GetResult.Nothing) break;
            if (gr == GetResult.Number)
            {
                gatePreviewRadius = gp.Number();
                // A typed number only sets the gate for the next click; values at or below zero
                // turn it off.
                if (gatePreviewRadius <= 0) gatePreviewRadius = 0;
                continue;
            }
            if (gr != GetResult.Point) return Result.Cancel;
            
            var pt = gp.Point();
            // Example: with last point (1,1,0), gate 2 and a click at (1,11,0), the direction
            // (0,1,0) times 2 places the point at (1,3,0). The gate is then reset.
            if (gatePreviewRadius > 0 && points.Count > 0)
            {
                var last = points[^1];
                var toPt = pt - last;
                if (toPt.Unitize())
                    pt = last + toPt * gatePreviewRadius;
                gatePreviewRadius = 0;
            }

            // Snapping runs after the gate adjustment, matching the preview order, so the stored
            // point is what the snapper returns.
            pt = ElevationSnapper.SnapToViewport(pt, gp.View().ActiveViewport);
            points.Add(pt);
        }

        // The count is checked before the first point is repeated, so three distinct points are
        // required.
        if (points.Count < 3)
        {
            RhinoApp.WriteLine(Loc.T("cmd.addPad.insufficient"));
            return Result.Cancel;
        }
        
        // The start point is repeated only when the last point is not already on it within
        // RhinoMath.ZeroTolerance.
        if (points[0].DistanceTo(points[^1]) > RhinoMath.ZeroTolerance)
            points.Add(points[0]);

        PadCurveFactory.CreatePadCurve(doc, points, StringTable.GetString128(), StringTable.GetString128());

        doc.Views.Redraw();

        return Result.Success;
    }
}

/// <summary>
/// Builds an open path with no closing edge in the preview and needs only two points. A toggle
/// decides whether the path is filled; the first point is never repeated.
/// </summary>
public class AddPathCommand : Command
{
    public AddPathCommand()
    {
        Instance = this;
    }

    public static AddPathCommand Instance { get; private set; }

    public override string EnglishName => Loc.T("cmd.addPath");

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!LicenseManager.GetInstance().IsLicensed())
        {
            RhinoApp.WriteLine(Loc.T("lic.addLineFail"));
            return Result.Cancel;
        }

        var points = new List<Point3d>();
        var gp = new GetPoint();
        gp.SetCommandPrompt(Loc.T("cmd.addPath.prompt.point1"));
        gp.ConstrainToConstructionPlane(false);

        double gatePreviewRadius = 0.0;
        var unitSystem = doc.ModelUnitSystem;
        // Feet, inches, yards and miles count as imperial. Every other unit system keeps the
        // default width of PathData.
        bool isImperial = unitSystem == UnitSystem.Feet || unitSystem == UnitSystem.Inches || unitSystem == UnitSystem.Yards || unitSystem == UnitSystem.Miles;
        // The toggle starts true; false shows the off text and true shows the on text.
        var optionCloseToggle = new OptionToggle(true, Loc.T("opt.off"), Loc.T("opt.on"));

        gp.DynamicDraw += (sender, e) =>
        {
            var settings = PluginSettings.Instance.Path;
            var color = System.Drawing.ColorTranslator.FromHtml(settings.Color);
            double pixelScale;
            e.Viewport.GetWorldToScreenScale(e.CurrentPoint, out pixelScale);
            double nodeWorld = pixelScale > 0 ? settings.NodeRadius / pixelScale : 0;

            var previewPoint = e.CurrentPoint;
            if (gatePreviewRadius > 0 && points.Count > 0)
            {
                var last = points[^1];
                var toPoint = previewPoint - last;
                if (toPoint.Unitize())
                    previewPoint = last + toPoint * gatePreviewRadius;
                e.Display.DrawCircle(new Circle(new Plane(last, Vector3d.ZAxis), gatePreviewRadius), System.Drawing.Color.FromArgb(120, color), 1);
            }

            previewPoint = ElevationSnapper.DrawSnapMarker(previewPoint, e.Display, e.Viewport);

            if (points.Count > 0)
            {
                for (int i = 0; i < points.Count - 1; i++)
                    e.Display.DrawLine(points[i], points[i + 1], color, settings.Thickness);
                // Unlike the pad and hole previews, no segment back to the first point is drawn,
                // even when the Close toggle is on.
                e.Display.DrawLine(points[^1], previewPoint, color, settings.Thickness);
                
                if (nodeWorld > 0)
                {
                    foreach (var pt in points)
                        e.Display.DrawCircle(new Circle(new Plane(pt, Vector3d.ZAxis), nodeWorld), color, 1);
                }
            }
            if (nodeWorld > 0)
                e.Display.DrawCircle(new Circle(new Plane(previewPoint, Vector3d.ZAxis), nodeWorld), color, 1);
        };

        while (true)
        {
            if (points.Count >= 1)
            {
                gp.SetCommandPrompt(Loc.T("cmd.addPath.prompt.point2"));
                gp.AcceptNothing(true);
                gp.AcceptNumber(true, acceptZero: false);
                gp.SetBasePoint(points[^1], showDistanceInStatusBar: true);
            }

            // The options are cleared and added again before every Get, so each pass offers
            // exactly one Close toggle.
            gp.ClearCommandOptions();
            gp.AddOptionToggle(Loc.T("opt.close"), ref optionCloseToggle);

            var gr = gp.Get();
            // Choosing the toggle flips its value through the ref binding and restarts the prompt
            // without changing the points.
            if (gr == GetResult.Option) continue;
            if (gr == GetResult.Nothing) break;
            if (gr == GetResult.Number)
            {
                gatePreviewRadius = gp.Number();
                if (gatePreviewRadius <= 0) gatePreviewRadius = 0;
                continue;
            }
            if (gr != GetResult.Point) return Result.Cancel;
            
            var pt = gp.Point();
            if (gatePreviewRadius > 0 && points.Count > 0)
            {
                var last = points[^1];
                var toPt = pt - last;
                if (toPt.Unitize())
                    pt = last + toPt * gatePreviewRadius;
                gatePreviewRadius = 0;
            }

            pt = ElevationSnapper.SnapToViewport(pt, gp.View().ActiveViewport);
            points.Add(pt);
        }

        // Two points are the minimum for an open path.
        if (points.Count < 2)
        {
            RhinoApp.WriteLine(Loc.T("cmd.addPath.insufficient"));
            return Result.Cancel;
        }

        // Filled is taken directly from the toggle, and the points are passed without being
        // closed.
        var pathData = new LandArchGrade.Terrain.PathData { Filled = optionCloseToggle.CurrentValue };
        // Only imperial models get Width set to 1.8288; other models keep the default of PathData.
        if (isImperial)
            pathData.Width = 1.8288;

        PathCurveBuilder.AddPathCurve(doc, points, pathData);

        doc.Views.Redraw();

        return Result.Success;
    }
}
