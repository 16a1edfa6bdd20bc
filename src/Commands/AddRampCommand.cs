/*
 * Lets the user pick two points for a ramp and adds a ramp curve through them to the document. One
 * GetPoint is used twice: first for the start point, then, with a base point and number input
 * enabled, for the end point. Its DynamicDraw handler reads the captured firstPoint and
 * lengthOverride locals. Before the start is picked it previews a lone node; afterwards it
 * previews a line with both nodes. The end point can be fixed to a typed length along the cursor
 * direction, and both points pass through ElevationSnapper.SnapToViewport. The ramp values are
 * read from the preset named in the ramp settings.
 */
using System.Collections.Generic;
using App.Contours;
using App.Resources;
using DxfExport;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Display;

namespace LandArchGrade.Commands
{
    public class AddRampCommand : Command
    {
        /// <summary>
        /// Holds the most recently constructed instance; GetInstance returns it, or null if none
        /// has been constructed yet.
        /// </summary>
        private static AddRampCommand instance;

        public AddRampCommand()
        {
            instance = this;
        }

        public static AddRampCommand GetInstance()
        {
            return instance;
        }

        public override string EnglishName => StringTable.GetString779();

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Without a license the command prints a message and returns Cancel before any prompt
            // or document change.
            if (!LicenseManager.GetInstance().IsLicensed())
            {
                RhinoApp.WriteLine(StringTable.GetString748());
                return Result.Cancel;
            }

            // Get the ramp settings
            var shapeSettings = PluginSettings.Instance.Ramp;

            // Convert color from HTML string to Color
            var shapeColor = System.Drawing.ColorTranslator.FromHtml(shapeSettings.Color);

            // Handle first point placement
            Point3d? firstPoint = null;
            // Zero means no length is fixed. A positive value, set by typing a number at the
            // end-point prompt, is read by both the preview and the final point calculation.
            double lengthOverride = 0.0;
            var pointGet = new GetPoint();
            pointGet.SetCommandPrompt(StringTable.GetString780());
            pointGet.ConstrainToConstructionPlane(false);
            // Node preview and ramp body drawn in DynamicDraw below.
            pointGet.DynamicDraw += (sender, e) =>
            {
                e.Viewport.GetWorldToScreenScale(e.CurrentPoint, out var scale);
                // GetWorldToScreenScale gives pixels per world unit, so dividing the setting by it
                // gives a world radius of constant screen size. For example, NodeRadius 6 at 2
                // pixels per unit draws a circle of radius 3 units, about 6 pixels on screen. A
                // non-positive scale skips the circles.
                double radius = scale > 0 ? (shapeSettings.NodeRadius) / scale : 0;
                // firstPoint is still null during the first Get, so only the node under the cursor
                // is drawn.
                if (firstPoint == null)
                {
                    // Draw circle at current position to show where the node will be placed
                    var holePoint1 = ElevationSnapper.DrawSnapMarker(e.CurrentPoint, e.Display, e.Viewport);
                    if (radius > 0) e.Display.DrawCircle(new Circle(new Plane(holePoint1, Vector3d.ZAxis), radius), shapeColor, 1);
                    return;
                }

                Point3d holePoint2 = e.CurrentPoint;
                if (lengthOverride > 0)
                {
                    // Example: start (0,0,0), cursor (3,4,0) and length 10 unitize to direction
                    // (0.6,0.8,0), so the end becomes (6,8,0). If the cursor sits on the start,
                    // Unitize fails and the cursor point is kept.
                    var dir = holePoint2 - firstPoint.Value;
                    if (dir.Unitize())
                    {
                        holePoint2 = firstPoint.Value + dir * lengthOverride;
                    }
                    // The faint circle marks every point at the fixed length from the start.
                    e.Display.DrawCircle(new Circle(new Plane(firstPoint.Value, Vector3d.ZAxis), lengthOverride), System.Drawing.Color.FromArgb(120, shapeColor), 1);
                }
                holePoint2 = ElevationSnapper.DrawSnapMarker(holePoint2, e.Display, e.Viewport);
                e.Display.DrawLine(firstPoint.Value, holePoint2, shapeColor, shapeSettings.Thickness);
                if (radius > 0)
                {
                    e.Display.DrawCircle(new Circle(new Plane(firstPoint.Value, Vector3d.ZAxis), radius), shapeColor, 1);
                    e.Display.DrawCircle(new Circle(new Plane(holePoint2, Vector3d.ZAxis), radius), shapeColor, 1);
                }
            };

            var firstPointResult = pointGet.Get();
            if (firstPointResult != GetResult.Point)
                return Result.Cancel;

            // Assigning firstPoint here switches the shared preview to line mode for the next Get.
            firstPoint = ElevationSnapper.SnapToViewport(pointGet.Point(), pointGet.View().ActiveViewport);

            // Get the second point (end of the ramp)
            pointGet.SetCommandPrompt(StringTable.GetString781());
            pointGet.AcceptNumber(true, false);
            pointGet.SetBasePoint(firstPoint.Value, true);

            var res = pointGet.Get();
            // Each typed number replaces the previous one and the prompt is shown again; zero or
            // negative numbers clear the fixed length.
            while (res == GetResult.Number)
            {
                lengthOverride = pointGet.Number();
                if (lengthOverride <= 0)
                {
                    lengthOverride = 0;
                }
                res = pointGet.Get();
            }

            if (res != GetResult.Point)
                return Result.Cancel;

            Point3d? secondPoint = pointGet.Point();

            // The same projection as in the preview is repeated, so the stored point matches what
            // was drawn.
            if (lengthOverride > 0)
            {
                var direction = secondPoint.Value - firstPoint.Value;
                if (direction.Unitize())
                {
                    secondPoint = firstPoint.Value + direction * lengthOverride;
                }
            }

            // Snapping runs on the length-adjusted point, not before the length is applied.
            secondPoint = ElevationSnapper.SnapToViewport(secondPoint.Value, pointGet.View().ActiveViewport);

            // Get the active preset name
            string presetName = PluginSettings.Instance.Ramp.DefaultPreset;
            var preset = PresetLibrary.FindPreset(presetName);
            // Both lookups use the same preset name. Material falls back to null when the rule has
            // an empty Source.
            var curvePreset = RuleRegistry.Find(presetName);

            // Load ramp data from the preset
            var rampData = new LandArchGrade.Terrain.RampData
            {
                Width = preset.SlopePercent,
                MaxGrade = preset.StartHeight2,
                LandingLength = preset.EndHeight2,
                SlopeFactor = preset.Length2,
                Tolerance = preset.Width2,
                Radius = preset.Offset2,
                Margin = preset.Margin2,
                Layer = presetName,
                Material = curvePreset.Source.Length > 0 ? curvePreset.Source : null
            };

            // Create the ramp
            RampCurveWriter.AddRampCurve(doc, new List<Point3d> { firstPoint.Value, secondPoint.Value }, rampData);

            doc.Views.Redraw();
            return Result.Success;
        }

    }
}
