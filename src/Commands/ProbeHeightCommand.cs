/*
 * Shows the elevation under the cursor while a point is being picked, then prints the picked
 * elevation. The command stops early if the license check fails. During the pick, the GetPoint's
 * DynamicDraw handler snaps each cursor point through ElevationSnapper, stores it in local
 * variables and draws a ring and crosshair. An overlay conduit reads that stored point and draws
 * the elevation dot. The conduit is switched on only around gp.Get(). A picked point is snapped
 * again and its Z is written to the command line.
 */
using System;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using App.Contours;
using App.Resources;
using DxfExport;
using LandArchGrade.Settings;

namespace LandArchGrade.Commands
{
    /// <summary>On-demand elevation probe. Pick a point; while moving, a cursor and a dot with the
    /// elevation follow the mouse, and the picked elevation is written to the command line. No objects
    /// are left behind.</summary>
    public class ProbeHeightCommand : Command
    {
        /// <summary>
        /// Set by the constructor, so GetInstance returns the most recently constructed command, or
        /// null if none has been created.
        /// </summary>
        private static ProbeHeightCommand instance;
        public ProbeHeightCommand() { instance = this; }

        public static ProbeHeightCommand GetInstance() => instance;

        public override string EnglishName => StringTable.ProbeHeightCommandName();

        // Elevation dot: dark backing plate with a white label.
        private static readonly Color DotBackColor = Color.FromArgb(30, 30, 30);
        private static readonly Color DotTextColor = Color.White;
        // The probe cursor (crosshair + ring around the picked point).
        private static readonly Color CursorColor = Color.White;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Without a license the command returns Cancel before any prompt or drawing is set up.
            if (!LicenseManager.GetInstance().IsLicensed())
            {
                RhinoApp.WriteLine(StringTable.NotLicensedMessage());
                return Result.Cancel;
            }

            // Local state + locally-bound functions, so no field keeps an earlier run's cursor point
            // when the command runs again.
            string unitAbbreviation = PluginSettings.GetUnitAbbreviation(doc.ModelUnitSystem);
            GetPoint gp = new GetPoint();
            gp.SetCommandPrompt(StringTable.ProbeHeightPrompt());
            // The picked point is not projected onto the construction plane.
            gp.ConstrainToConstructionPlane(false);
            Point3d lastPoint = Point3d.Unset;
            bool hasPoint = false;
            void OnDynamicDraw(object sender, GetPointDrawEventArgs args)
            {
                // Any exception from snapping or drawing is swallowed so one bad frame does not
                // abort the pick; lastPoint then keeps its previous value.
                try
                {
                    Point3d pt = ElevationSnapper.SnapToViewport(args.CurrentPoint, args.Viewport);
                    lastPoint = pt;
                    hasPoint = true;
                    args.Viewport.GetWorldToScreenScale(pt, out double scale);
                    // Scale is pixels per world unit, so the ring stays 18 pixels wide on screen;
                    // for example, a scale of 4 gives a radius of 4.5 units and crosshair arms of
                    // 7.2 units. A scale of zero or less draws nothing.
                    double radius = scale > 0 ? 18.0 / scale : 0;
                    if (radius > 0)
                    {
                        args.Display.DrawCircle(new Circle(new Plane(pt, Vector3d.ZAxis), radius), CursorColor, 2);
                        double arm = radius * 1.6;
                        args.Display.DrawLine(new Point3d(pt.X - arm, pt.Y, pt.Z), new Point3d(pt.X + arm, pt.Y, pt.Z), CursorColor, 1);
                        args.Display.DrawLine(new Point3d(pt.X, pt.Y - arm, pt.Z), new Point3d(pt.X, pt.Y + arm, pt.Z), CursorColor, 1);
                    }
                }
                catch { }
            }
            void DrawPreview(DrawEventArgs args)
            {
                // Draw the elevation dot 50 px above the probed point on screen.
                if (!hasPoint)
                    return;
                Point3d pt = lastPoint;
                string label = $"{StringTable.CachedString428()}{pt.Z.ToString(StringTable.CachedString429())}{unitAbbreviation}";
                Point2d px = args.Viewport.WorldToClient(pt);
                // Client Y grows downward, so subtracting 50 moves the dot up the screen.
                px.Y -= 50;
                Line ray = args.Viewport.ClientToWorld(px);
                // The closest point on the ray through the shifted pixel gives a world point that
                // appears at that pixel at roughly the probed point's depth.
                Point3d dotPoint = ray.ClosestPoint(pt, false);
                args.Display.DrawDot(dotPoint, label, DotBackColor, DotTextColor);
            }

            EventHandler<GetPointDrawEventArgs> dynamicDraw = new EventHandler<GetPointDrawEventArgs>(OnDynamicDraw);
            gp.DynamicDraw += dynamicDraw;
            OverlayConduit overlay = new OverlayConduit();
            overlay.SetOverlayCallback(new Action<DrawEventArgs>(DrawPreview));
            overlay.Enabled = true;
            GetResult result;
            try
            {
                result = gp.Get();
            }
            finally
            {
                // Disabled in finally so the overlay stops drawing even if Get throws.
                overlay.Enabled = false;
            }
            if (result == GetResult.Point)
            {
                // The final value is re-snapped from gp.Point() in the pick view's active viewport
                // instead of reusing lastPoint from the last dynamic frame.
                Point3d picked = ElevationSnapper.SnapToViewport(gp.Point(), gp.View().ActiveViewport);
                RhinoApp.WriteLine($"{StringTable.CachedString428()}{picked.Z.ToString(StringTable.CachedString429())}{unitAbbreviation}");
                return Result.Success;
            }
            return Result.Cancel;
        }
    }
}
