/*
 * Lets the user pick the start and end of a stair and adds a two-point stair curve to the
 * document. Two separate GetPoint objects are used. The second one's DynamicDraw reads the
 * captured firstPoint and lengthOverride locals to preview the run with its end nodes. A length
 * typed at either prompt fixes the distance from the start along the cursor direction, and both
 * points pass through ElevationSnapper.SnapToViewport. When the model uses an imperial unit, some
 * StairData defaults are replaced with fixed values.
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

namespace LandArchGrade.Commands
{
    public class AddStairCommand : Command
    {
        /// <summary>
        /// Set by the constructor; GetInstance returns the last instance built.
        /// </summary>
        private static AddStairCommand instance;

        public AddStairCommand()
        {
            instance = this;
        }

        public static AddStairCommand GetInstance()
        {
            return instance;
        }

        public override string EnglishName => StringTable.GetString784();

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!LicenseManager.GetInstance().IsLicensed())
            {
                RhinoApp.WriteLine(StringTable.GetString748());
                return Result.Cancel;
            }

            // Get the stair settings
            var shapeSettings = PluginSettings.Instance.Stair;

            // Convert color from HTML string to Color
            var shapeColor = System.Drawing.ColorTranslator.FromHtml(shapeSettings.Color);

            // Get the first point (start of the stair).
            var firstPointGet = new GetPoint();
            firstPointGet.SetCommandPrompt(StringTable.GetString785());
            firstPointGet.ConstrainToConstructionPlane(false);
            // A number typed here is not applied to the start point. It is stored as
            // lengthOverride and used when the end point is placed.
            firstPointGet.AcceptNumber(true, false);
            // Node preview drawn in DynamicDraw.

            firstPointGet.DynamicDraw += (sender, e) =>
            {
                e.Viewport.GetWorldToScreenScale(e.CurrentPoint, out var scale3);
                // This is the world-unit radius of a node with constant screen size: NodeRadius
                // divided by pixels per unit. No circle is drawn when the scale is not positive.
                double radius3 = scale3 > 0 ? (shapeSettings.NodeRadius) / scale3 : 0;

                var holePoint3 = ElevationSnapper.DrawSnapMarker(e.CurrentPoint, e.Display, e.Viewport);
                if (radius3 > 0)
                {
                    e.Display.DrawCircle(new Circle(new Plane(holePoint3, Vector3d.ZAxis), radius3), shapeColor, 1);
                }
            };

            var firstPointResult = firstPointGet.Get();
            double lengthOverride = 0.0;
            // Only one number is read before the start point. If the repeated Get returns anything
            // but a point, the command cancels.
            if (firstPointResult == GetResult.Number)
            {
                lengthOverride = firstPointGet.Number();
                if (lengthOverride <= 0)
                {
                    lengthOverride = 0;
                }
                firstPointResult = firstPointGet.Get();
            }

            if (firstPointResult != GetResult.Point)
                return Result.Cancel;

            var firstPoint = ElevationSnapper.SnapToViewport(firstPointGet.Point(), firstPointGet.View().ActiveViewport);

            // Get the second point (end of the stair)
            var secondPointGet = new GetPoint();
            secondPointGet.SetCommandPrompt(StringTable.GetString786());
            secondPointGet.ConstrainToConstructionPlane(false);
            // The start point becomes the base point, and the true argument shows the distance
            // from it in the status bar.
            secondPointGet.SetBasePoint(firstPoint, true);
            secondPointGet.AcceptNumber(true, false);

            secondPointGet.DynamicDraw += (sender, e) =>
            {
                e.Viewport.GetWorldToScreenScale(e.CurrentPoint, out var scale2);
                double radius4 = scale2 > 0 ? (shapeSettings.NodeRadius) / scale2 : 0;

                var holePoint4 = e.CurrentPoint;
                // This is the same projection as the final end point below, so the preview matches
                // what is built. For example, start (1,1,0), cursor (1,5,0) and length 2 give
                // (1,3,0).
                if (lengthOverride > 0)
                {
                    var dir = holePoint4 - firstPoint;
                    if (dir.Unitize())
                    {
                        holePoint4 = firstPoint + dir * lengthOverride;
                    }
                    e.Display.DrawCircle(new Circle(new Plane(firstPoint, Vector3d.ZAxis), lengthOverride), System.Drawing.Color.FromArgb(120, shapeColor), 1);
                }
                holePoint4 = ElevationSnapper.DrawSnapMarker(holePoint4, e.Display, e.Viewport);
                e.Display.DrawLine(firstPoint, holePoint4, shapeColor, shapeSettings.Thickness);
                if (radius4 > 0)
                {
                    e.Display.DrawCircle(new Circle(new Plane(firstPoint, Vector3d.ZAxis), radius4), shapeColor, 1);
                    e.Display.DrawCircle(new Circle(new Plane(holePoint4, Vector3d.ZAxis), radius4), shapeColor, 1);
                }
            };

            var res = secondPointGet.Get();
            // A number typed here replaces any earlier one, including one from the start prompt.
            // Zero or negative clears it, so the cursor distance is used.
            while (res == GetResult.Number)
            {
                lengthOverride = secondPointGet.Number();
                if (lengthOverride <= 0)
                {
                    lengthOverride = 0;
                }
                res = secondPointGet.Get();
            }

            if (res != GetResult.Point)
                return Result.Cancel;

            Point3d? secondPoint = secondPointGet.Point();

            if (lengthOverride > 0)
            {
                var direction = secondPoint.Value - firstPoint;
                if (direction.Unitize())
                {
                    secondPoint = firstPoint + direction * lengthOverride;
                }
            }

            // Snapping runs on the length-adjusted point, not before the length is applied.
            secondPoint = ElevationSnapper.SnapToViewport(secondPoint.Value, secondPointGet.View().ActiveViewport);

            // Prepare the stair line (two points)
            var stairLine = new List<Point3d> { firstPoint, secondPoint.Value };

            // Prepare stair data: metric values -> model units
            var unitSystem = doc.ModelUnitSystem;
            // Only these four units count as imperial; any other unit system keeps the StairData
            // defaults.
            bool isImperial = unitSystem == UnitSystem.Feet || unitSystem == UnitSystem.Inches ||
                             unitSystem == UnitSystem.Yards || unitSystem == UnitSystem.Miles;

            var stairData = new LandArchGrade.Terrain.StairData();

            // For imperial models the riser height and width are overwritten with fixed values,
            // and the other fields keep their defaults.
            if (isImperial)
            {
                stairData.RiserHeight = 0.1778;
                stairData.Width = 1.2192;
            }

            // Create the staircase
            StairDocumentWriter.AddStairCurve(doc, stairLine, stairData);

            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
