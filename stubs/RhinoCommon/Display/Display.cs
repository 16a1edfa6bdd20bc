// Stand-in for RhinoCommon (Rhino's API): Rhino.Display conduits, draw event args, materials and the
// display pipeline. Nothing is drawn: the pipeline's Draw* calls do nothing.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class DisplayConduit
    {
        static readonly List<DisplayConduit> s_enabled = new();
        bool m_enabled;

        public DisplayConduit() { }

        public bool Enabled
        {
            get => m_enabled;
            set
            {
                if (value == m_enabled) return;
                m_enabled = value;
                if (value) s_enabled.Add(this);
                else s_enabled.Remove(this);
            }
        }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        protected virtual void DrawOverlay(DrawEventArgs e) { }

        /// <summary>One redraw of the view: each enabled conduit's channels in Rhino's order. An exception
        /// in a conduit is reported on standard error and the redraw goes on.</summary>
        internal static void DrawAll(RhinoView view)
        {
            foreach (var conduit in s_enabled.ToList())
            {
                try
                {
                    // Only these four channels run, once per redraw and in this order, and
                    // CalculateBoundingBoxZoomExtents is never called. Rhino calls it when zooming
                    // to extents and also runs further channels such as PreDrawObjects.
                    var box = new CalculateBoundingBoxEventArgs(view);
                    conduit.CalculateBoundingBox(box);
                    var e = new DrawEventArgs(view);
                    conduit.PostDrawObjects(e);
                    conduit.DrawForeground(e);
                    conduit.DrawOverlay(e);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(conduit.GetType().Name + ": " + ex.Message);
                }
            }
        }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoView view)
        {
            Viewport = view?.ActiveViewport;
            RhinoDoc = view?.Document;
        }

        public DisplayPipeline Display { get; } = new();
        public RhinoViewport Viewport { get; }
        public RhinoDoc RhinoDoc { get; }
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        internal CalculateBoundingBoxEventArgs(RhinoView view) : base(view) { }
        /// <summary>
        /// The box is discarded here, so conduit geometry never widens the view's bounds. In Rhino
        /// it is added to the bounding box used to set the clipping planes.
        /// </summary>
        public void IncludeBoundingBox(BoundingBox box) { }
    }

    public enum PointStyle { Simple = 1 }

    public class DisplayMaterial
    {
        public DisplayMaterial() { }
        public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
        public Color Diffuse { get; set; }
        public Color BackDiffuse { get; set; }
        public bool IsTwoSided { get; set; }
        public double Transparency { get; set; }
    }

    public class DisplayPipeline
    {
        internal DisplayPipeline() { }
        public void Draw3dText(string text, Color color, Plane textPlane, double height, string fontface) { }
        public void DrawArrow(Line line, Color color, double screenSize, double relativeSize) { }
        public void DrawCircle(Circle circle, Color color, int thickness) { }
        public void DrawCurve(Curve curve, Color color, int thickness) { }
        public void DrawDot(Point3d worldPosition, string text, Color dotColor, Color textColor) { }
        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) { }
        public void DrawLines(IEnumerable<Line> lines, Color color, int thickness) { }
        public void DrawMeshFalseColors(Mesh mesh) { }
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) { }
        public void DrawMeshWires(Mesh mesh, Color color) { }
        public void DrawMeshWires(Mesh mesh, Color color, int thickness) { }
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) { }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) { }
        public void PushDepthTesting(bool enable) { }
        public void PopDepthTesting() { }
    }
}
