// Stand-in for RhinoCommon (Rhino's API): Rhino.Display.RhinoView and RhinoViewport: one parallel top
// view, 800 x 600 pixels, looking down -Z at a target, at a scale in pixels per model unit.
using Rhino.Geometry;

namespace Rhino.Display
{
    public class RhinoView
    {
        internal RhinoView(RhinoDoc doc)
        {
            Document = doc;
            ActiveViewport = new RhinoViewport();
        }

        public RhinoViewport ActiveViewport { get; }
        public RhinoDoc Document { get; }
    }

    public class RhinoViewport
    {
        const int Width = 800, Height = 600;
        const double Depth = 1000;
        Point3d m_target = new(0, 0, 0);
        double m_scale = 10;

        internal RhinoViewport() { }

        public System.Drawing.Rectangle Bounds => new(0, 0, Width, Height);
        public Vector3d CameraDirection => new(0, 0, -1);
        public Vector3d CameraUp => new(0, 1, 0);
        public Point3d CameraTarget => m_target;
        public Point3d CameraLocation => new(m_target.X, m_target.Y, m_target.Z + Depth / 2);
        public bool IsParallelProjection => true;

        public Point2d WorldToClient(Point3d worldPoint) =>
            new((worldPoint.X - m_target.X) * m_scale + Width / 2.0, Height / 2.0 - (worldPoint.Y - m_target.Y) * m_scale);

        /// <summary>The line through the client point from the near to the far plane.</summary>
        public Line ClientToWorld(Point2d clientPoint)
        {
            double x = m_target.X + (clientPoint.X - Width / 2.0) / m_scale;
            double y = m_target.Y + (Height / 2.0 - clientPoint.Y) / m_scale;
            return new Line(new Point3d(x, y, m_target.Z + Depth / 2), new Point3d(x, y, m_target.Z - Depth / 2));
        }

        public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double nearDistance, out double farDistance)
        {
            right = Width / 2.0 / m_scale;
            left = -right;
            top = Height / 2.0 / m_scale;
            bottom = -top;
            nearDistance = 0;
            farDistance = Depth;
            return true;
        }

        public bool GetWorldToScreenScale(Point3d pointInFrustum, out double pixelsPerUnit)
        {
            pixelsPerUnit = m_scale;
            return true;
        }

        /// <summary>
        /// Only a plan translation that moves the picked point to the origin is returned. Rhino's
        /// pick transform also projects into pick clip coordinates around the cursor.
        /// </summary>
        public Transform GetPickTransform(int clientX, int clientY) =>
            Transform.Translation(-(m_target.X + (clientX - Width / 2.0) / m_scale), -(m_target.Y + (Height / 2.0 - clientY) / m_scale), 0);

        /// <summary>Centres the box and scales it to fit the view.</summary>
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            m_target = new Point3d((box.Min.X + box.Max.X) / 2, (box.Min.Y + box.Max.Y) / 2, (box.Min.Z + box.Max.Z) / 2);
            double w = box.Max.X - box.Min.X, h = box.Max.Y - box.Min.Y;
            m_scale = Math.Min(w > 0 ? Width / w : double.MaxValue, h > 0 ? Height / h : double.MaxValue);
            if (double.IsInfinity(m_scale) || m_scale == double.MaxValue) m_scale = 10;
            return true;
        }
    }
}
