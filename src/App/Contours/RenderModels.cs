/*
 * Draws contour curves, contour elevation labels, grading arrows and slope dots for the terrain's
 * document. Background code publishes arrays through the Set methods. The draw handlers read each
 * volatile field into a local, and refresh cached settings from PluginSettings when its Version
 * changes. Curves and contour labels are drawn in PostDrawObjects. Arrows and slope dots are drawn
 * in DrawOverlay, only in plan view and only once the visible width is within the grading label
 * threshold. Two PointSpacingFilter instances thin arrows and dots in screen space, keyed by array
 * index.
 */
using App.Resources;
using LandArchGrade;
using LandArchGrade.Settings;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Drawing;

namespace App.Contours
{
    /// <summary>
    /// Dynamic draw object holding the grading render data for performance optimized viewport drawing.
    /// </summary>
    public class GradingNode
    {
        public Point3d Location { get; set; }
        public Vector3d Gradient { get; set; }
        /// <summary>
        /// Used both as the arrow direction and to turn the sideways offset of arrows and dots;
        /// only its X and Y enter those offsets.
        /// </summary>
        public Vector3d Direction { get; set; }
        public double Slope { get; set; }
        public Color Color { get; set; }
    }

    /// <summary>
    /// High-performance RhinoCommon Display Conduit for rendering Contours and Grading Arrows.
    /// </summary>
    public class ContourConduit : DisplayConduit
    {
        /// <summary>
        /// Single shared conduit; the private constructor keeps it the only instance.
        /// </summary>
        public static readonly ContourConduit Instance = new ContourConduit();
        /// <summary>
        /// Semi-transparent dark fill behind the slope dots, which are drawn with white text.
        /// </summary>
        private static readonly Color DotBackground = Color.FromArgb(180, 33, 37, 41);

        // volatile so that background threads can write new preview data while the
        // viewport conduit reads it — single-reference assignment is atomic in CLR/.NET,
        // but volatile prevents the JIT/CPU from caching a stale reference.
        private volatile Curve[][] _minorCurves;
        private volatile Curve[][] _majorCurves;
        private volatile GradingNode[] _items;
        private volatile GradingNode[] _labelNodes;
        private volatile int[] _nodeKeys;

        /// <summary>
        /// Cached copies of settings, rebuilt by RecompileIfNeededCore and read only by the draw
        /// code.
        /// </summary>
        private Color _minorColor;
        private Color _majorColor;
        private Color _labelColor;
        private Color _gradingLabelColor;
        private int _minorThickness;
        private int _majorThickness;
        private int _labelSize;
        private int _gradingLabelSize;
        private string _fontName;
        private double _labelSpacing;
        private bool _labelsEnabled;
        private bool _showGradingLabels;
        private bool _arrowsEnabled;
        private int _arrowSize;
        private double _arrowLength;
        private bool _ratioGrading;

        /// <summary>
        /// Visibility buffers for grading nodes and label nodes, reused from frame to frame;
        /// ComputeVisibility grows them when they are too short.
        /// </summary>
        private bool[] _gradingVis;
        private bool[] _labelVis;

        private volatile bool _topViewEnabled = true;
        private volatile bool _perspectiveEnabled = true;
        /// <summary>
        /// Starts at -1, so the first draw loads settings unless Version itself is -1.
        /// </summary>
        private int _lastVersion = -1;

        /// <summary>
        /// Separate filters give arrow nodes and label nodes independent previous-frame key sets.
        /// </summary>
        private readonly PointSpacingFilter _nodeFilter = new PointSpacingFilter();
        private readonly PointSpacingFilter _labelFilter = new PointSpacingFilter();

        private ContourConduit() { }

        /// <summary>Enable/disable overlay drawing in plan view.</summary>
        public void SetTopViewEnabled(bool enabled) => _topViewEnabled = enabled;

        /// <summary>Enable/disable overlay drawing outside plan view.</summary>
        public void SetPerspectiveEnabled(bool enabled) => _perspectiveEnabled = enabled;

        /// <summary>
        /// Returns the arrays exactly as published, the same references the conduit draws.
        /// </summary>
        public Curve[][] GetMinorCurves() => _minorCurves;

        public Curve[][] GetMajorCurves() => _majorCurves;

        /// <summary>Update contour curve data. Safe to call from any thread.</summary>
        public void SetCurves(Curve[][] minor, Curve[][] major)
        {
            _minorCurves = minor;
            _majorCurves = major;
        }

        /// <summary>Update grading arrow/label data. Safe to call from any thread.</summary>
        public void SetGradingNodes(GradingNode[] items) => _items = items;

        public void SetLabelNodes(GradingNode[] items) => _labelNodes = items;

        public void SetNodeKeys(int[] keys) => _nodeKeys = keys;

        private void RecompileIfNeededCore()
        {
            // Settings are reread only when Version changes. Colors are parsed from HTML color
            // strings, and the label spacing is converted from meters to document units.
            int version = PluginSettings.Instance.Version;
            if (version == _lastVersion)
                return;

            var s = PluginSettings.Instance;
            _minorColor = ColorTranslator.FromHtml(s.Contour.MinorColor);
            _majorColor = ColorTranslator.FromHtml(s.Contour.MajorColor);
            _minorThickness = s.Contour.MinorThickness;
            _majorThickness = s.Contour.MajorThickness;
            _labelsEnabled = s.Contour.LabelsEnabled;
            _labelColor = ColorTranslator.FromHtml(s.Contour.LabelColor);
            _labelSize = s.Contour.LabelFontSize;
            _fontName = s.General.FontName;
            _labelSpacing = s.Contour.LabelSpacing * PluginSettings.MetersToDocScale();

            _arrowsEnabled = s.Grading.ArrowsEnabled;
            _arrowLength = s.Grading.ArrowLength;
            _arrowSize = s.Grading.ArrowSize;
            _showGradingLabels = s.Grading.ShowLabels;
            _gradingLabelColor = ColorTranslator.FromHtml(s.Grading.LabelColor);
            _gradingLabelSize = s.Grading.LabelFontSize;
            _ratioGrading = s.General.RatioGrading;

            _lastVersion = version;
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (!DisplayGuard.IsOwnDocument(e)) return;
            if (LandArchGradePlugin.IsTurningOff()) return;
            // Nothing is drawn while GradingConduit reports section mode.
            if (GradingConduit.Instance.IsSectionMode()) return;
            try
            {
                if (e.Viewport == null) return;
                Vector3d camDir = e.Viewport.CameraDirection;
                // Plan view means parallel projection with the camera direction's Z below -0.9,
                // i.e. looking nearly straight down.
                bool isPlan = e.Viewport.IsParallelProjection && camDir.Z < -0.9;
                RecompileIfNeededCore();

                double worldWidth = ViewportMath.GetWorldWidth(e.Viewport);
                // Drawing in plan and non-plan views is switched separately by SetTopViewEnabled
                // and SetPerspectiveEnabled.
                if (isPlan ? _topViewEnabled : _perspectiveEnabled)
                    DrawOverlayGeometry(e, isPlan, worldWidth);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine(StringTable.CachedString438() + ex.Message);
            }
        }

        protected override void DrawOverlay(DrawEventArgs e)
        {
            if (!DisplayGuard.IsOwnDocument(e)) return;
            if (LandArchGradePlugin.IsTurningOff()) return;
            try
            {
                if (e.Viewport == null) return;
                Vector3d camDir = e.Viewport.CameraDirection;
                bool isPlan = e.Viewport.IsParallelProjection && camDir.Z < -0.9;
                if (!isPlan) return;
                RecompileIfNeededCore();

                double worldWidth = ViewportMath.GetWorldWidth(e.Viewport);
                GradingNode[] items = _items;
                if (items == null || items.Length == 0) return;
                // Arrows and dots appear only when zoomed in: the visible width in meters must be
                // positive and no more than GradingLabelThreshold.
                if (worldWidth <= 0 || worldWidth > PluginSettings.Instance.Grading.GradingLabelThreshold) return;

                // figVis marks the items that survive screen spacing; it also drives the labels
                // when no separate label nodes are set.
                bool[] figVis = ComputeVisibility(e, items, ref _gradingVis, _nodeFilter);
                PolygonBounds bounds = PolygonCache.Bounds();

                if (_arrowsEnabled)
                {
                    // In a parallel plan view the scale is the same across the view, so the value
                    // taken at the first item serves every arrow.
                    e.Viewport.GetWorldToScreenScale(items[0].Location, out double arrowS);
                    if (arrowS > 0)
                    {
                        // A pixel size divided by pixels per unit gives a world length: an arrow
                        // length of 30 at a scale of 2 gives 15 units.
                        double alSc = _arrowLength / arrowS;
                        double dOff = ViewportMath.LabelOffsetPx / arrowS;
                        for (int i = 0; i < items.Length; i++)
                        {
                            if (!figVis[i]) continue;
                            var itm = items[i];
                            // Nodes outside the PolygonCache bounds are skipped here, for dots,
                            // and for contour labels.
                            if (PolygonCache.IsOutside(itm.Location, bounds)) continue;
                            // (Y, -X) is Direction turned clockwise. DrawGradingLabels uses the
                            // opposite turn, so arrows and dots sit on opposite sides of a node.
                            Vector3d side = new Vector3d(itm.Direction.Y, -itm.Direction.X, 0.0) * dOff;
                            Point3d start = itm.Location + side;
                            e.Display.DrawArrow(new Line(start, start + itm.Direction * alSc), Color.Black, _arrowSize, 0.0);
                        }
                    }
                }

                if (_showGradingLabels)
                {
                    GradingNode[] labelNodes = _labelNodes;
                    if (labelNodes != null)
                    {
                        // Label nodes get their own spacing pass and buffer; without them the
                        // arrow visibility is reused.
                        bool[] labelVis = ComputeVisibility(e, labelNodes, ref _labelVis, _labelFilter);
                        DrawGradingLabels(e, labelNodes, labelVis, bounds);
                    }
                    else
                    {
                        DrawGradingLabels(e, items, figVis, bounds);
                    }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine(StringTable.CachedString439() + ex.Message);
            }
        }

        private void DrawOverlayGeometry(DrawEventArgs e, bool isPlan, double worldWidth)
        {
            PolygonBounds bounds = PolygonCache.Bounds();
            // In plan view depth testing is turned off so curves and labels draw over the terrain.
            // The finally block pops it again, even after the early returns or an exception, so
            // the push and pop stay balanced.
            if (isPlan)
                e.Display.PushDepthTesting(false);
            try
            {
                SlopeKind labelMode = ViewportMath.GetLabelMode(worldWidth);
                Curve[][] minor = _minorCurves;
                Curve[][] major = _majorCurves;

                if (minor != null)
                {
                    foreach (Curve[] group in minor)
                        foreach (Curve curve in group)
                            e.Display.DrawCurve(curve, _minorColor, _minorThickness);
                }
                if (major != null)
                {
                    foreach (Curve[] group in major)
                        foreach (Curve curve in group)
                            e.Display.DrawCurve(curve, _majorColor, _majorThickness);
                }

                // Contour labels need plan view, major curves, labels enabled and a width within
                // the threshold.
                if (!isPlan || major == null || !_labelsEnabled || labelMode == SlopeKind.Hidden)
                    return;

                e.Viewport.GetWorldToScreenScale(e.Viewport.CameraTarget, out double scale);
                if (scale <= 0)
                    return;

                // The font size in pixels divided by pixels per unit gives the text height in
                // world units.
                double textHeight = _labelSize / scale;
                foreach (Curve[] group in major)
                {
                    foreach (Curve curve in group)
                    {
                        // The label shows the elevation of the curve's start point, formatted with
                        // a pattern from StringTable.
                        double elevation = curve.PointAtStart.Z;
                        string text = elevation.ToString(StringTable.CachedString440());
                        double length = curve.GetLength();
                        // Example: a length of 250 with spacing 100 gives 2 labels, at 50 and 150.
                        // A length of 30 gives 1 label, at min(50, 27) = 27.
                        int count = Math.Max(1, (int)(length / _labelSpacing));
                        for (int i = 0; i < count; i++)
                        {
                            double distance = _labelSpacing / 2.0 + i * _labelSpacing;
                            distance = Math.Min(distance, length * 0.9);
                            if (!curve.LengthParameter(distance, out double t))
                                continue;
                            Point3d pt = curve.PointAt(t);
                            if (!ViewportMath.IsVisibleInViewport(e.Viewport, pt) || PolygonCache.IsOutside(pt, bounds))
                                continue;
                            Vector3d tangent = curve.TangentAt(t);
                            // The tangent is flattened to XY; a vertical tangent fails to unitize
                            // and gets no label.
                            tangent.Z = 0.0;
                            if (!tangent.Unitize())
                                continue;
                            // Flipping the tangent so that X is at least 0 keeps the text reading
                            // left to right instead of upside down.
                            if (tangent.X < 0)
                                tangent = -tangent;
                            Vector3d normal = new Vector3d(-tangent.Y, tangent.X, 0.0);
                            // The text is lifted to the left of the tangent by 0.6 text heights.
                            Point3d origin = pt + normal * (textHeight * ViewportMath.LabelOffsetFactor);
                            Plane plane = new Plane(origin, tangent, normal);
                            e.Display.Draw3dText(text, _labelColor, plane, textHeight, _fontName);
                        }
                    }
                }
            }
            finally
            {
                if (isPlan)
                    e.Display.PopDepthTesting();
            }
        }

        private bool[] ComputeVisibility(DrawEventArgs e, GradingNode[] nodes, ref bool[] buffer, PointSpacingFilter filter)
        {
            // The buffer is reused and grown only when it is too short. Only the first
            // nodes.Length entries are cleared, and only those are read.
            if (buffer == null || buffer.Length < nodes.Length)
                buffer = new bool[nodes.Length];
            else
                Array.Clear(buffer, 0, nodes.Length);

            // Minimum spacing in pixels comes from settings. A node index accepted last frame
            // needs only 60% of it, so 40 px becomes 24 px.
            filter.Begin(PluginSettings.Instance.Grading.NodeDotMinScreenDistancePx, 0.6);
            for (int i = 0; i < nodes.Length; i++)
            {
                // Only nodes that project inside the view margin are offered to the filter.
                if (ViewportMath.TryProjectToScreen(e.Viewport, nodes[i].Location, out Point2d screen)
                    && filter.TryAcceptKeyed(screen, i))
                    buffer[i] = true;
            }
            return buffer;
        }

        private void DrawGradingLabels(DrawEventArgs e, GradingNode[] nodes, bool[] visible, PolygonBounds bounds)
        {
            e.Viewport.GetWorldToScreenScale(e.Viewport.CameraTarget, out double scale);
            if (scale <= 0)
                return;

            double dOff = ViewportMath.LabelOffsetPx / scale;
            e.Display.PushDepthTesting(false);
            try
            {
                for (int i = 0; i < nodes.Length; i++)
                {
                    if (!visible[i]) continue;
                    GradingNode node = nodes[i];
                    if (PolygonCache.IsOutside(node.Location, bounds)) continue;

                    string text;
                    // Slopes below 0.001 show a fixed text. Otherwise the slope value is shown
                    // with a suffix, or in ratio mode as 100 / Slope, so a Slope of 5 gives 20.
                    if (node.Slope < 0.001)
                        text = StringTable.CachedString441();
                    else if (!_ratioGrading)
                        text = node.Slope.ToString(StringTable.GetString51()) + StringTable.GetString52();
                    else
                        text = StringTable.GetString53() + (100.0 / node.Slope).ToString(StringTable.GetString54());

                    Vector3d side = new Vector3d(-node.Direction.Y, node.Direction.X, 0.0) * dOff;
                    e.Display.DrawDot(node.Location + side, text, DotBackground, Color.White);
                }
            }
            finally
            {
                e.Display.PopDepthTesting();
            }
        }
    }
}
