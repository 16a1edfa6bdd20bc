/*
 * Collects wall points from repeated picks and adds one wall curve through all of them. The loop
 * appends each snapped pick to the points list. The DynamicDraw handler reads the same list to
 * draw the placed segments, their nodes and a rubber-band segment to the cursor. After the first
 * point, the prompt also accepts Enter, which finishes, and a number, which fixes the length of
 * the next segment only. At least two points are required. For imperial model units, some WallData
 * defaults are replaced with fixed values.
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
    public class AddWallCommand : Command
    {
        private static AddWallCommand instance;

        public AddWallCommand()
        {
            instance = this;
        }

        public static AddWallCommand GetInstance()
        {
            return instance;
        }

        public override string EnglishName => StringTable.GetString787();

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!LicenseManager.GetInstance().IsLicensed())
            {
                RhinoApp.WriteLine(StringTable.GetString748());
                return Result.Cancel;
            }

            // Initialize points list
            var points = new List<Point3d>();

            // Set up dynamic point getter
            var getPoint = new GetPoint();
            getPoint.SetCommandPrompt(StringTable.GetString788());
            getPoint.ConstrainToConstructionPlane(false);

            // The typed length applies to the next segment only and is reset to zero once a point
            // uses it. It is ignored while the list is empty.
            double lengthOverride = 0.0;

            // Node preview drawn in DynamicDraw.

            // Draw live wall preview in viewport
            getPoint.DynamicDraw += (sender, e) =>
            {
                // Settings and color are read on every redraw of the preview.
                var wallSettings = PluginSettings.Instance.Wall;
                var color = System.Drawing.ColorTranslator.FromHtml(wallSettings.Color);
                e.Viewport.GetWorldToScreenScale(e.CurrentPoint, out var screenScale);
                double radius = screenScale > 0 ? (wallSettings.NodeRadius) / screenScale : 0;

                // Apply length constraint if set (use current cursor as end)
                var endPoint = e.CurrentPoint;

                // The fixed length is measured from the last placed point. For example, last point
                // (2,0,0), cursor (2,-9,0) and length 3 give (2,-3,0). A cursor on the last point
                // leaves the end unchanged.
                if (lengthOverride > 0 && points.Count > 0)
                {
                    var lastPt = points[points.Count - 1];
                    var dir = endPoint - lastPt;
                    if (dir.Unitize())
                    {
                        endPoint = lastPt + dir * lengthOverride;
                    }
                    // Draw preview circle showing typed length
                    e.Display.DrawCircle(new Circle(new Plane(lastPt, Vector3d.ZAxis), lengthOverride), System.Drawing.Color.FromArgb(120, color), 1);
                }
                endPoint = ElevationSnapper.DrawSnapMarker(endPoint, e.Display, e.Viewport);

                // With one placed point the segment loop draws nothing, and only the segment to
                // the cursor appears.
                if (points.Count > 0)
                {
                    // Draw lines between all placed points
                    for (int i = 0; i < points.Count - 1; i++)
                    {
                        e.Display.DrawLine(points[i], points[i + 1], color, wallSettings.Thickness);
                    }
                    // Draw preview line from last point to current cursor
                    e.Display.DrawLine(points[points.Count - 1], endPoint, color, wallSettings.Thickness);

                    // Draw preview circles on placed points
                    if (radius > 0)
                    {
                        foreach (var pt in points)
                        {
                            e.Display.DrawCircle(new Circle(new Plane(pt, Vector3d.ZAxis), radius), color, 1);
                        }
                    }
                }

                // Draw preview circle at current cursor position
                if (radius > 0)
                {
                    e.Display.DrawCircle(new Circle(new Plane(endPoint, Vector3d.ZAxis), radius), color, 1);
                }
            };

            // Collect points
            while (true)
            {
                // Enter and numbers are enabled only once a point exists. The base point moves to
                // the last placed point on each pass.
                if (points.Count >= 1)
                {
                    getPoint.SetCommandPrompt(StringTable.GetString789());
                    getPoint.AcceptNothing(true);
                    getPoint.AcceptNumber(true, false);
                    getPoint.SetBasePoint(points[points.Count - 1], true);
                }

                var res = getPoint.Get();
                if (res == GetResult.Nothing)
                {
                    break;
                }
                // A number changes only lengthOverride and re-prompts without adding a point; zero
                // or negative clears it.
                if (res == GetResult.Number)
                {
                    lengthOverride = getPoint.Number();
                    if (lengthOverride <= 0)
                    {
                        lengthOverride = 0;
                    }
                    continue;
                }
                if (res != GetResult.Point)
                    return Result.Cancel;

                Point3d pt = getPoint.Point();
                if (lengthOverride > 0 && points.Count > 0)
                {
                    var lastPt = points[points.Count - 1];
                    var dir = pt - lastPt;
                    if (dir.Unitize())
                    {
                        pt = lastPt + dir * lengthOverride;
                    }
                    // The length is cleared here, so later segments follow the cursor again unless
                    // a new number is typed.
                    lengthOverride = 0;
                }
                // Snapping runs after the length is applied, on the adjusted point.
                pt = ElevationSnapper.SnapToViewport(pt, getPoint.View().ActiveViewport);
                points.Add(pt);
            }

            // Pressing Enter with fewer than two points prints a message and cancels without
            // adding a wall.
            if (points.Count < 2)
            {
                RhinoApp.WriteLine(StringTable.GetString790());
                return Result.Cancel;
            }

            // Prepare wall data: metric values -> model units
            var unitSystem = doc.ModelUnitSystem;
            bool isImperial = unitSystem == UnitSystem.Feet || unitSystem == UnitSystem.Inches ||
                             unitSystem == UnitSystem.Yards || unitSystem == UnitSystem.Miles;

            var wallData = new LandArchGrade.Terrain.WallData();

            // Only feet, inches, yards and miles trigger these fixed thickness, height and offset
            // values; otherwise WallData keeps its defaults. The whole list is then passed in one
            // call, giving a single wall through every point in pick order.
            if (isImperial)
            {
                wallData.WallThickness = 0.3048;
                wallData.WallHeight = 0.6096;
                wallData.Offset = 0.1016;
            }

            // Create a single wall that spans through all points
            WallCurves.AddWallCurve(doc, points, wallData);

            doc.Views.Redraw();

            return Result.Success;
        }
    }
}
