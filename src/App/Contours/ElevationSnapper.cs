/*
 * Projects points onto the site base mesh supplied by GradingConduit and draws a crosshair, a
 * circle and an elevation dot at the projected point. DrawSnapMarker calls SnapToViewport.
 * SnapToViewport first shoots a ray through the point's screen pixel along the view direction, and
 * if that misses it falls back to SnapToMesh, a vertical line test that keeps the highest hit.
 * SnapToMesh refreshes the static ray range through RebuildRayRangeFor, which also clears the
 * cached unit name whenever a different mesh object arrives. The static fields hold shared drawing
 * state, so the label text and unit name persist between redraws.
 */
using System;
using App.Resources;
using LandArchGrade.Settings;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace App.Contours
{
    /// <summary>
    /// 将点投影到场地基础网格，并在视口中绘制高程提示。
    /// </summary>
    public static class ElevationSnapper
    {
        /// <summary>
        /// Z extent of the vertical test line, set only by RebuildRayRangeFor from the current
        /// mesh's bounding box.
        /// </summary>
        private static double _rayMinZ;
        private static double _rayMaxZ;
        /// <summary>
        /// A weak reference to the mesh the ray range was computed for, so the cache is compared by
        /// object identity without keeping the mesh alive.
        /// </summary>
        private static readonly WeakReference<Mesh> _cachedSitebase = new WeakReference<Mesh>(null);
        private static readonly System.Drawing.Color _markerColor = System.Drawing.Color.FromArgb(240, 255, 255, 255);
        private static readonly System.Drawing.Color _labelBackground = System.Drawing.Color.FromArgb(30, 30, 30);
        private static readonly System.Drawing.Color _labelForeground = System.Drawing.Color.White;
        /// <summary>
        /// Starts as NaN, and NaN compares unequal to every value, so the first drawn label always
        /// builds its text.
        /// </summary>
        private static double _lastLabelZ = double.NaN;
        /// <summary>
        /// Cleared to null when the base mesh changes and refilled lazily from the active
        /// document's model units on the next draw.
        /// </summary>
        private static string _cachedUnitName;
        private static string _labelText = StringTable.GetString128();

        public static Point3d SnapToMesh(Point3d point)
        {
            var sitebase = GradingConduit.Instance.GetBaseMesh();
            if (sitebase == null)
            {
                return point;
            }

            // Must run before the line is built, because the line's end heights come from the
            // cached range.
            RebuildRayRangeFor(sitebase);

            var ray = new Line(
                new Point3d(point.X, point.Y, _rayMinZ),
                new Point3d(point.X, point.Y, _rayMaxZ));
            var intersectionPoints = Intersection.MeshLine(sitebase, ray);
            if (intersectionPoints == null || intersectionPoints.Length == 0)
            {
                return point;
            }

            // Several hits mean overlapping mesh parts at this XY; the highest Z is kept so the
            // point lands on the top surface.
            var selectedZ = intersectionPoints[0].Z;
            for (var index = 1; index < intersectionPoints.Length; index++)
            {
                if (intersectionPoints[index].Z > selectedZ)
                {
                    selectedZ = intersectionPoints[index].Z;
                }
            }

            return new Point3d(point.X, point.Y, selectedZ);
        }

        public static Point3d SnapToViewport(Point3d point, RhinoViewport view)
        {
            var sitebase = GradingConduit.Instance.GetBaseMesh();
            if (sitebase == null)
            {
                return point;
            }

            // The round trip through screen space yields the view's frustum line through the same
            // pixel, so the hit matches what lies under that pixel on screen.
            var screenPoint = view.WorldToClient(point);
            var mouseRay = view.ClientToWorld(screenPoint);
            var direction = mouseRay.To - mouseRay.From;
            // Unitize fails on a zero-length direction, and the ray test is then skipped.
            if (direction.Unitize())
            {
                var surfaceRay = new Ray3d(mouseRay.From, direction);
                var surfaceHit = Intersection.MeshRay(sitebase, surfaceRay);
                // MeshRay returns a negative parameter when the ray misses; a non-negative value
                // is the distance along the unit direction.
                if (surfaceHit >= 0.0)
                {
                    return surfaceRay.PointAt(surfaceHit);
                }
            }

            // With no hit along the view ray, the code falls back to vertical projection, which
            // may still return the point unchanged.
            return SnapToMesh(point);
        }

        /// <summary>
        /// 投影并绘制十字标记 + 高程标签。
        /// </summary>
        public static Point3d DrawSnapMarker(Point3d point, DisplayPipeline dp, RhinoViewport view)
        {
            var projected = SnapToViewport(point, view);
            // A projection within 0.001 units of the input, as when no mesh or hit was found,
            // draws nothing and returns early.
            if (projected.DistanceToSquared(point) < 0.000001)
            {
                return projected;
            }

            // In RhinoCommon the out value is pixels per world unit, so dividing by it turns pixel
            // sizes into world lengths. At 4 pixels per unit the radius is 3, the circle radius
            // 1.8 and the label offset 10.
            view.GetWorldToScreenScale(projected, out var worldPerPixel);
            var markerRadius = worldPerPixel > 0.0 ? 12.0 / worldPerPixel : 0.0;
            if (markerRadius > 0.0)
            {
                dp.DrawLine(
                    new Point3d(projected.X - markerRadius, projected.Y, projected.Z),
                    new Point3d(projected.X + markerRadius, projected.Y, projected.Z),
                    _markerColor,
                    3);
                dp.DrawLine(
                    new Point3d(projected.X, projected.Y - markerRadius, projected.Z),
                    new Point3d(projected.X, projected.Y + markerRadius, projected.Z),
                    _markerColor,
                    3);
                dp.DrawCircle(new Circle(new Plane(projected, Vector3d.ZAxis), markerRadius * 0.6), _markerColor, 2);

                if (_cachedUnitName == null)
                {
                    var doc = RhinoDoc.ActiveDoc;
                    _cachedUnitName = doc != null ? PluginSettings.GetUnitAbbreviation(doc.ModelUnitSystem) : StringTable.GetString128();
                }

                var roundedZ = Math.Round(projected.Z, 3);
                // Rounding to three decimals means tiny Z changes while hovering reuse the cached
                // string instead of reformatting it each frame.
                if (roundedZ != _lastLabelZ)
                {
                    _lastLabelZ = roundedZ;
                    _labelText = $"{StringTable.CachedString428()}{roundedZ.ToString(StringTable.CachedString429())}{_cachedUnitName}";
                }

                // Dividing is safe here because this branch only runs when the scale is positive.
                var labelOffset = 40.0 / worldPerPixel;
                var cameraUp = view.CameraUp;
                cameraUp.Unitize();
                // Offsetting along the camera up vector keeps the dot above the marker on screen,
                // whatever the view's orientation.
                var labelAnchor = projected + cameraUp * labelOffset;

                dp.DrawDot(labelAnchor, _labelText, _labelBackground, _labelForeground);
            }

            return projected;
        }

        private static void RebuildRayRangeFor(Mesh mesh)
        {
            // If this is the same mesh instance as last time, the range and the cached unit name
            // are kept.
            if (_cachedSitebase.TryGetTarget(out var cachedMesh) && cachedMesh == mesh)
            {
                return;
            }

            _cachedSitebase.SetTarget(mesh);
            _cachedUnitName = null;
            var bounds = mesh.GetBoundingBox(false);
            // Padding by the full height plus 100 puts both ends outside the mesh. Z from 10 to 30
            // gives a range of 120 and a line from -110 to 150.
            var safeRange = (bounds.Max.Z - bounds.Min.Z) + 100.0;
            _rayMinZ = bounds.Min.Z - safeRange;
            _rayMaxZ = bounds.Max.Z + safeRange;
        }
    }
}
