/*
 * Helpers shared by the contour and grading conduits that turn viewport state into world sizes and
 * screen positions. GetWorldWidth measures the view width in meters, GetLabelMode compares that
 * width with the grading label threshold, and TryProjectToScreen projects a world point to client
 * pixels with a 50-pixel margin.
 */
using LandArchGrade.Settings;
using Rhino.Display;
using Rhino.Geometry;
using System.Drawing;

namespace App.Contours
{
    public static class ViewportMath
    {
        /// <summary>
        /// Pixel offset that callers divide by the world-to-screen scale to push arrows and dots
        /// sideways off their node.
        /// </summary>
        public const double LabelOffsetPx = 14.0;
        public const double LabelOffsetFactor = 0.6;

        /// <summary>Visible world width of the viewport at the camera target, in meters.</summary>
        public static double GetWorldWidth(RhinoViewport viewport)
        {
            if (!viewport.GetFrustum(out double left, out double right,
                out double bottom, out double top, out double near, out double far))
                return 0.0;

            double width = right - left;
            // GetFrustum gives extents at the near plane, so in perspective they are scaled out to
            // the target: width 0.8 at near 1 with the target 50 away gives 40 document units.
            if (!viewport.IsParallelProjection && near > 1e-10)
            {
                double distance = viewport.CameraTarget.DistanceTo(viewport.CameraLocation);
                width *= distance / near;
            }
            return width * PluginSettings.DocToMetersScale();
        }

        public static SlopeKind GetLabelMode(double worldWidth)
        {
            // A failed frustum (width 0) counts as visible.
            if (worldWidth <= 0)
                return SlopeKind.Visible;
            double threshold = PluginSettings.Instance.Grading.GradingLabelThreshold;
            if (worldWidth > threshold)
                return SlopeKind.Hidden;
            return SlopeKind.Visible;
        }

        public static bool IsVisibleInViewport(RhinoViewport viewport, Point3d point)
        {
            return TryProjectToScreen(viewport, point, out _);
        }

        public static bool TryProjectToScreen(RhinoViewport viewport, Point3d point, out Point2d screen)
        {
            screen = default(Point2d);
            // In perspective, points on or behind the camera plane are rejected before projection.
            if (!viewport.IsParallelProjection && (point - viewport.CameraLocation) * viewport.CameraDirection <= 1e-09)
                return false;

            screen = viewport.WorldToClient(point);
            Rectangle bounds = viewport.Bounds;
            return screen.X >= bounds.Left - 50 && screen.X <= bounds.Right + 50
                && screen.Y >= bounds.Top - 50 && screen.Y <= bounds.Bottom + 50;
        }
    }
}
