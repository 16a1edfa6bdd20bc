/*
 * Implements a Rhino command that lets the user click out a closed boundary polygon and hands it
 * to BoundaryCurveFactory. It stops early if the plugin is unlicensed or if a terrain object
 * already carries BoundaryData. A point-picking loop collects vertices while a DynamicDraw handler
 * previews the polygon. The handler and the loop share the captured points list and segmentLength,
 * so the preview matches what a click will add. Once the user finishes, the polygon needs at least
 * three points; it is then closed and added to the document.
 */
using App.Contours;
using App.Resources;
using DxfExport;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;
using System.Drawing;

namespace LandArchGrade.Commands
{
    public class AddBoundaryCommand : Command
    {
        /// <summary>
        /// Each constructor call overwrites this static field, so GetInstance returns the most
        /// recently constructed command.
        /// </summary>
        private static AddBoundaryCommand instance;

        public AddBoundaryCommand()
        {
            SetInstance(this);
        }

        public static AddBoundaryCommand GetInstance()
        {
            return instance;
        }

        private static void SetInstance(AddBoundaryCommand command)
        {
            instance = command;
        }

        public override string EnglishName => StringTable.GetString121();

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!LicenseManager.GetInstance().IsLicensed())
            {
                RhinoApp.WriteLine(StringTable.CachedString747());
                return Result.Cancel;
            }

            // Only one boundary is allowed. Objects whose Geometry is null are passed over by the
            // null-conditional lookup.
            foreach (RhinoObject obj in TerrainFeatureManager.GetTerrainObjects(doc))
            {
                if (obj.Geometry?.UserData.Find(typeof(BoundaryData)) != null)
                {
                    RhinoApp.WriteLine(StringTable.CachedString748());
                    return Result.Nothing;
                }
            }

            List<Point3d> points = new();
            GetPoint gp = new();
            gp.SetCommandPrompt(StringTable.CachedString749());
            gp.ConstrainToConstructionPlane(false);

            // Zero means free placement. A positive value comes from a typed number and constrains
            // only the next click, after which it is reset.
            double segmentLength = 0;
            OptionToggle termsToggle = new(false, StringTable.CachedString750(), StringTable.CachedString751());

            gp.DynamicDraw += delegate (object sender, GetPointDrawEventArgs e)
            {
                PluginSettings.BoundarySettings settings = PluginSettings.Instance.Boundary;
                Color drawColor = System.Drawing.ColorTranslator.FromHtml(settings.Color);

                // The node radius is in screen pixels, so dividing by pixels per world unit gives
                // a world radius. For example, a radius of 5 at a scale of 10 gives 0.5. A
                // non-positive scale disables node circles.
                e.Viewport.GetWorldToScreenScale(e.CurrentPoint, out double screenScale);
                double worldR = screenScale > 0 ? settings.NodeRadius / screenScale : 0;

                Point3d cursor = e.CurrentPoint;

                // Live Segment Length Preview
                if (segmentLength > 0 && points.Count > 0)
                {
                    Point3d lastP = points[points.Count - 1];
                    Vector3d v = cursor - lastP;
                    // Unitize fails when the cursor sits exactly on the last point; the cursor is
                    // then left where it is.
                    if (v.Unitize())
                    {
                        cursor = lastP + v * segmentLength;
                    }

                    Circle previewCircle = new(new Plane(lastP, Vector3d.ZAxis), segmentLength);
                    e.Display.DrawCircle(previewCircle, System.Drawing.Color.FromArgb(120, drawColor), 1);
                }

                cursor = ElevationSnapper.DrawSnapMarker(cursor, e.Display, e.Viewport);

                if (points.Count > 0)
                {
                    for (int i = 0; i < points.Count - 1; i++)
                    {
                        e.Display.DrawLine(points[i], points[i + 1], drawColor, settings.Thickness);
                    }
                    e.Display.DrawLine(points[points.Count - 1], cursor, drawColor, settings.Thickness);

                    // With two or more points, a line from the cursor back to the first point
                    // previews the closed shape.
                    if (points.Count >= 2)
                    {
                        e.Display.DrawLine(cursor, points[0], drawColor, settings.Thickness);
                    }

                    if (worldR > 0)
                    {
                        foreach (Point3d node in points)
                        {
                            e.Display.DrawCircle(new Circle(new Plane(node, Vector3d.ZAxis), worldR), drawColor, 1);
                        }
                    }
                }

                // Render Cursor Snap Node
                if (worldR > 0)
                {
                    e.Display.DrawCircle(new Circle(new Plane(cursor, Vector3d.ZAxis), worldR), drawColor, 1);
                }
            };

            while (true)
            {
                // From the first point onward, Enter (Nothing) finishes input, and a typed
                // positive number sets a fixed length for the next segment. The last point becomes
                // the rubber-band base.
                if (points.Count >= 1)
                {
                    gp.SetCommandPrompt(StringTable.CachedString752());
                    gp.AcceptNothing(true);
                    gp.AcceptNumber(true, false);
                    gp.SetBasePoint(points[points.Count - 1], true);
                }

                gp.AddOptionToggle(StringTable.CachedString753(), ref termsToggle);
                GetResult getResult = gp.Get();

                // Toggling the option just re-prompts. Typing 5 and then clicking anywhere places
                // the point exactly 5 units from the last point, along the click direction. A
                // typed value of zero or less restores free placement.
                if (getResult == GetResult.Option) continue;
                if (getResult == GetResult.Nothing) break;
                if (getResult == GetResult.Number)
                {
                    segmentLength = gp.Number();
                    if (segmentLength <= 0) segmentLength = 0;
                    continue;
                }
                // Cancel or any other unexpected result aborts without creating anything.
                if (getResult != GetResult.Point) return Result.Cancel;

                Point3d pt = gp.Point();

                if (segmentLength > 0 && points.Count > 0)
                {
                    Point3d lastP = points[points.Count - 1];
                    Vector3d v = pt - lastP;
                    if (v.Unitize())
                    {
                        pt = lastP + v * segmentLength;
                    }
                    segmentLength = 0;
                }

                // Snapping runs after the length constraint, so the stored point is whatever
                // SnapToViewport returns for the constrained point.
                pt = ElevationSnapper.SnapToViewport(pt, gp.View().ActiveViewport);
                points.Add(pt);
            }

            // Fewer than three vertices cannot enclose an area.
            if (points.Count < 3)
            {
                RhinoApp.WriteLine(StringTable.CachedString754());
                return Result.Cancel;
            }

            // Seamlessly exact closure enforcement before saving
            if (points[0].DistanceTo(points[points.Count - 1]) > 2.3283064365386963E-10)
            {
                points.Add(points[0]);
            }

            BoundaryCurveFactory.AddBoundaryCurve(doc, points, StringTable.GetString128(), StringTable.GetString128(), termsToggle.CurrentValue);
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
