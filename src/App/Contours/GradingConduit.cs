/*
 * Draws a graded terrain mesh in Rhino viewports as a transparent false-color surface, with slope
 * arrows and slope labels at grading nodes when zoomed in. The single shared instance holds
 * meshes, nodes and mode flags that callers replace through the setters, and the display callbacks
 * read them each frame. PostDrawObjects treats a steeply downward parallel view as a plan. It
 * draws an alpha-faded copy of the active mode mesh or overlay mesh there, or a plain shaded base
 * mesh when neither exists. DrawForeground adds arrows and labels only outside plan view, only
 * over the overlay, and only below a zoom threshold. Faded mesh copies and materials are cached
 * per plan or non-plan path and rebuilt only when their source reference or transparency changes.
 */
using System;
using System.Drawing;
using App.Resources;
using LandArchGrade;
using LandArchGrade.Settings;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace App.Contours
{
    /// <summary>
    /// Display conduit that overlays the graded mesh as a false-color mesh,
    /// together with slope arrows and slope labels at the grading nodes.
    /// </summary>
    public class GradingConduit : DisplayConduit
    {
        /// <summary>
        /// The constructor is private, so this is the only instance and all state below is shared
        /// by every caller.
        /// </summary>
        public static readonly GradingConduit Instance = new GradingConduit();

        // Base grading mesh
        private volatile Mesh baseMesh;

        // False-color overlay mesh
        private volatile Mesh overlayMesh;

        // Mesh shown instead of the overlay while plan mode is on
        private volatile Mesh planMesh;

        /// <summary>
        /// Plan and section flags are independent and both may be true; GetActiveModeMesh then
        /// returns the plan mesh.
        /// </summary>
        private volatile bool planMode;

        // Mesh shown instead of the overlay while section mode is on
        private volatile Mesh sectionMesh;

        private volatile bool sectionMode;

        // Nodes used for arrows (and labels when no label points are set)
        private volatile GradingNode[] gradePoints;

        // Nodes used for labels
        private volatile GradingNode[] labelPoints;

        // Reference lines drawn with the overlay
        private volatile Line[] contourLines;

        // Cached shaded material for the perspective view
        private DisplayMaterial baseMaterial;
        /// <summary>
        /// The -1.0 start value, together with the null check in GetBaseMaterial, makes the first
        /// call always build a material.
        /// </summary>
        private double baseMaterialTransparency = -1.0;

        // Cached vertex-alpha copies of the overlay mesh, keyed by source mesh and alpha
        private Mesh fadedMesh;
        /// <summary>
        /// Compared by reference, so assigning a new mesh forces a rebuild, while editing the same
        /// mesh object in place keeps the stale copy.
        /// </summary>
        private Mesh fadedMeshSource;
        /// <summary>
        /// -1 lies outside the 0 to 255 alpha range, so the first call never matches the cache.
        /// </summary>
        private int fadedMeshAlpha = -1;

        /// <summary>
        /// Plan view keeps its own cache so that alternating between plan and other views does not
        /// rebuild the other path's copy every frame.
        /// </summary>
        private Mesh planFadedMesh;
        private Mesh planFadedMeshSource;
        private int planFadedMeshAlpha = -1;

        // Cached shaded material for the plan view
        private DisplayMaterial planMaterial;
        private double planMaterialTransparency = -1.0;

        // Screen-space spacing filters for arrows and labels
        private readonly PointSpacingFilter arrowSpacing = new PointSpacingFilter();
        /// <summary>
        /// Each filter is restarted with Begin at the start of its pass in DrawNodeOverlays, so
        /// spacing applies only within one frame.
        /// </summary>
        private readonly PointSpacingFilter labelSpacing = new PointSpacingFilter();

        private GradingConduit()
        {
        }

        // Gets a duplicate of the base mesh
        public Mesh CloneBaseMesh()
        {
            // Returns null when no base mesh is set; the duplicate can be edited without changing
            // what is drawn.
            return baseMesh?.DuplicateMesh();
        }

        internal Mesh GetBaseMesh()
        {
            // Unlike CloneBaseMesh this hands out the live reference, so changes to it show in the
            // viewport.
            return baseMesh;
        }

        public void SetBaseMesh(Mesh a)
        {
            // Setters only swap references and clear no cache; the faded mesh caches notice a new
            // overlay or mode mesh by reference.
            baseMesh = a;
        }

        public void SetOverlayMesh(Mesh a)
        {
            overlayMesh = a;
        }

        public GradingNode[] GetGradePoints()
        {
            return gradePoints;
        }

        public void SetGradePoints(GradingNode[] a)
        {
            // A null or empty array turns off both arrows and the fallback labels in
            // DrawForeground.
            gradePoints = a;
        }

        public void SetContourLines(Line[] a)
        {
            contourLines = a;
        }

        public void SetLabelPoints(GradingNode[] a)
        {
            // Null makes labels fall back to the grade points, but a non-null empty array means
            // labels are drawn nowhere.
            labelPoints = a;
        }

        public void SetPlanMesh(Mesh a)
        {
            planMesh = a;
        }

        public bool IsPlanMode()
        {
            return planMode;
        }

        public void SetPlanMode(bool a)
        {
            planMode = a;
        }

        public void SetSectionMesh(Mesh a)
        {
            sectionMesh = a;
        }

        public bool IsSectionMode()
        {
            return sectionMode;
        }

        public void SetSectionMode(bool a)
        {
            sectionMode = a;
        }

        // True when plan or section mode is on
        public bool HasActiveMode()
        {
            return planMode || sectionMode;
        }

        // Mesh of the active mode; plan mode takes priority over section mode
        private Mesh GetActiveModeMesh()
        {
            if (planMode)
            {
                return planMesh;
            }
            if (sectionMode)
            {
                return sectionMesh;
            }
            return null;
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e_)
        {
            if (!DisplayGuard.IsOwnDocument(e_))
            {
                return;
            }
            if (baseMesh == null)
            {
                return;
            }
            // Adding the base mesh box keeps it inside the view's clipping range; false requests
            // the fast, non-accurate box.
            e_.IncludeBoundingBox(baseMesh.GetBoundingBox(false));
        }

        protected override void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e_)
        {
            if (!DisplayGuard.IsOwnDocument(e_))
            {
                return;
            }
            if (baseMesh == null)
            {
                return;
            }
            // Zoom extents likewise take in the base mesh, even when only the overlay or a mode
            // mesh is drawn.
            e_.IncludeBoundingBox(baseMesh.GetBoundingBox(false));
        }

        private static readonly Color WireColor = Color.FromArgb(80, 40, 40, 40);
        private static readonly Color MaterialWireColor = Color.FromArgb(120, 100, 100, 100);
        private static readonly Color LabelDotColor = Color.FromArgb(160, 33, 37, 41);

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (!DisplayGuard.IsOwnDocument(e))
            {
                return;
            }

            if (LandArchGradePlugin.IsTurningOff())
            {
                return;
            }

            try
            {
                // The field is read once so the null check and the drawing below use the same mesh
                // even if SetBaseMesh is called meanwhile.
                Mesh a = baseMesh;

                if (a == null)
                {
                    return;
                }

                // Top-down parallel view is drawn as a plan
                Vector3d vector3d = e.Viewport.CameraDirection;
                // A parallel projection whose camera direction has a Z below -0.9 points steeply
                // down and is drawn as a plan; perspective views never count.
                bool flag = e.Viewport.IsParallelProjection && vector3d.Z < -0.9;

                // The active mode mesh takes priority over the overlay mesh
                Mesh a2 = GetActiveModeMesh();
                // A mode mesh replaces the overlay; with neither, shadowMesh is null and the
                // shaded base mesh is drawn instead.
                Mesh shadowMesh = a2 ?? overlayMesh;

                PluginSettings.GradingSettings g = PluginSettings.Instance.Grading;

                if (flag)
                {
                    double transparency = g.PlanMeshTransparency;
                    // Converts transparency to alpha with rounding, e.g. 0.25 gives 0.75 * 255 +
                    // 0.5 = 191.75, truncated to 191; the clamps catch settings outside 0 to 1,
                    // e.g. 1.2 gives -50.
                    int num = (int)((1.0 - transparency) * 255.0 + 0.5);
                    if (num < 0)
                    {
                        num = 0;
                    }
                    if (num > 255)
                    {
                        num = 255;
                    }

                    if (shadowMesh != null)
                    {
                        // Wires come from the unfaded mesh, and plan view draws no contour lines.
                        Mesh mesh = GetPlanFadedMesh(shadowMesh, num);
                        e.Display.DrawMeshFalseColors(mesh);
                        e.Display.DrawMeshWires(shadowMesh, WireColor);
                    }
                    else
                    {
                        DisplayMaterial mat = GetPlanMaterial(transparency);
                        e.Display.DrawMeshShaded(a, mat);
                        e.Display.DrawMeshWires(a, MaterialWireColor);
                    }
                    // Returning here skips the non-plan drawing below.
                    return;
                }

                double transparency2 = g.MeshTransparency;
                // Same alpha conversion as the plan branch, but from the non-plan MeshTransparency
                // setting.
                int num2 = (int)((1.0 - transparency2) * 255.0 + 0.5);
                if (num2 < 0)
                {
                    num2 = 0;
                }
                if (num2 > 255)
                {
                    num2 = 255;
                }

                if (shadowMesh != null)
                {
                    Mesh displayMesh = GetFadedMesh(shadowMesh, num2);
                    e.Display.DrawMeshFalseColors(displayMesh);
                    // Contour lines go only with the overlay; a plan or section mode mesh is drawn
                    // with wires alone.
                    if (a2 == null)
                    {
                        e.Display.DrawMeshWires(shadowMesh, WireColor);
                        Line[] array = contourLines;
                        if (array != null && array.Length != 0)
                        {
                            e.Display.DrawLines(array, MaterialWireColor, 1);
                        }
                    }
                    else
                    {
                        e.Display.DrawMeshWires(shadowMesh, WireColor);
                    }
                }
                else
                {
                    DisplayMaterial mat2 = GetBaseMaterial(transparency2);
                    e.Display.DrawMeshShaded(a, mat2);
                    e.Display.DrawMeshWires(a, MaterialWireColor);
                }
            }
            catch (Exception ex)
            {
                // Errors are written to the command line and swallowed, so one failed frame does
                // not escape the draw callback.
                RhinoApp.WriteLine(StringTable.CachedString448() + ex.Message);
            }
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            if (!DisplayGuard.IsOwnDocument(e))
            {
                return;
            }

            if (LandArchGradePlugin.IsTurningOff())
            {
                return;
            }

            try
            {
                if (baseMesh == null)
                {
                    return;
                }

                // No arrows or labels in the top-down parallel view
                Vector3d vector3d = e.Viewport.CameraDirection;
                // Same plan-view test as PostDrawObjects, so arrows and labels never appear where
                // the plan is drawn.
                if (e.Viewport.IsParallelProjection && vector3d.Z < -0.9)
                {
                    return;
                }

                // Arrows and labels belong to the overlay only, so any active mode mesh or a
                // missing overlay suppresses them.
                if (GetActiveModeMesh() != null || overlayMesh == null)
                {
                    return;
                }

                GradingNode[] a = gradePoints;
                if (a == null || a.Length == 0)
                {
                    return;
                }

                // Only drawn when zoomed in closely enough
                PluginSettings.GradingSettings cgradingSettings = PluginSettings.Instance.Grading;
                // A non-positive world width means the viewport size cannot be used.
                double num = ViewportMath.GetWorldWidth(e.Viewport);
                if (num <= 0.0)
                {
                    return;
                }
                // Hidden while the view spans the threshold or more, e.g. with a threshold of 50,
                // a width of 80 skips drawing and a width of 30 draws.
                if (num >= cgradingSettings.GradingLabelThreshold)
                {
                    return;
                }

                DrawNodeOverlays(e, a, labelPoints, cgradingSettings);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine(StringTable.CachedString449() + ex.Message);
            }
        }

        /// <summary>
        /// Returns a solid 200,200,200 DisplayMaterial at the given transparency,
        /// reusing the cached instance when the transparency is unchanged.
        /// </summary>
        private DisplayMaterial GetBaseMaterial(double a)
        {
            // Exact double comparison, so any change in the transparency setting builds a new
            // material.
            if (baseMaterial != null && baseMaterialTransparency == a)
            {
                return baseMaterial;
            }

            // Transparency 0 gives 255.5, truncated to 255, i.e. an opaque color.
            int num = (int)((1.0 - a) * 255.0 + 0.5);
            if (num < 0)
            {
                num = 0;
            }
            if (num > 255)
            {
                num = 255;
            }

            DisplayMaterial displayMaterial = new DisplayMaterial(Color.FromArgb(num, 200, 200, 200));
            // The transparency is set both in the color's alpha and on the material itself.
            displayMaterial.Transparency = a;
            baseMaterial = displayMaterial;
            baseMaterialTransparency = a;
            return displayMaterial;
        }

        /// <summary>
        /// Returns a copy of the mesh with the alpha of its vertex colors set to
        /// the given value, reusing the cached copy when neither the source mesh
        /// nor the alpha have changed since the last call.
        /// </summary>
        private Mesh GetFadedMesh(Mesh mesh, int alpha)
        {
            // Only one entry is cached, so alternating between two source meshes rebuilds a copy
            // on every switch.
            if (fadedMesh != null && fadedMeshSource == mesh && alpha == fadedMeshAlpha)
            {
                return fadedMesh;
            }

            // Works on a duplicate so the caller's mesh keeps its own vertex colors.
            Mesh displayMesh = mesh.DuplicateMesh();
            MeshVertexColorList vertexColors = displayMesh.VertexColors;
            // A mesh without vertex colors has a count of zero and its copy is returned unchanged.
            for (int i = 0; i < vertexColors.Count; i++)
            {
                Color color = vertexColors[i];
                // Keeps each vertex's RGB and replaces only its alpha.
                vertexColors[i] = Color.FromArgb(alpha, (int)color.R, (int)color.G, (int)color.B);
            }

            fadedMesh = displayMesh;
            fadedMeshSource = mesh;
            fadedMeshAlpha = alpha;
            return displayMesh;
        }

        /// <summary>
        /// Plan-view counterpart of GetFadedMesh with its own cache.
        /// </summary>
        private Mesh GetPlanFadedMesh(Mesh mesh, int alpha)
        {
            if (planFadedMesh != null && planFadedMeshSource == mesh && alpha == planFadedMeshAlpha)
            {
                return planFadedMesh;
            }

            // Same alpha rewrite as GetFadedMesh, stored in the plan fields.
            Mesh displayMesh = mesh.DuplicateMesh();
            MeshVertexColorList vertexColors = displayMesh.VertexColors;
            for (int i = 0; i < vertexColors.Count; i++)
            {
                Color color = vertexColors[i];
                vertexColors[i] = Color.FromArgb(alpha, (int)color.R, (int)color.G, (int)color.B);
            }

            planFadedMesh = displayMesh;
            planFadedMeshSource = mesh;
            planFadedMeshAlpha = alpha;
            return displayMesh;
        }

        /// <summary>
        /// Plan-view counterpart of GetBaseMaterial with its own cache.
        /// </summary>
        private DisplayMaterial GetPlanMaterial(double a)
        {
            if (planMaterial != null && planMaterialTransparency == a)
            {
                return planMaterial;
            }

            // Same transparency-to-alpha conversion as GetBaseMaterial, cached in the plan fields.
            int num = (int)((1.0 - a) * 255.0 + 0.5);
            if (num < 0)
            {
                num = 0;
            }
            if (num > 255)
            {
                num = 255;
            }

            DisplayMaterial displayMaterial = new DisplayMaterial(Color.FromArgb(num, 200, 200, 200));
            displayMaterial.Transparency = a;
            planMaterial = displayMaterial;
            planMaterialTransparency = a;
            return displayMaterial;
        }

        // Draws slope arrows at the grade points and slope labels at the label points
        // (or at the grade points when no label points are set).
        private void DrawNodeOverlays(DrawEventArgs drawEventArgs_0, GradingNode[] nodes, GradingNode[] vertexVectors, PluginSettings.GradingSettings gr)
        {
            // The scale is taken at the camera target, so every node gets the same world offset
            // and arrow length, and in perspective nodes far from the target appear larger or
            // smaller on screen.
            drawEventArgs_0.Viewport.GetWorldToScreenScale(drawEventArgs_0.Viewport.CameraTarget, out var worldSizeOfPixel);
            if (worldSizeOfPixel <= 0.0)
            {
                return;
            }

            // Nodes outside these cached polygon bounds are skipped for both arrows and labels.
            PolygonBounds bounds = PolygonCache.Bounds();
            bool arrowsEnabled = gr.PerspArrowsEnabled;
            bool labelsEnabled = gr.PerspLabelsEnabled;

            // Ratio mode formats labels as "1:n".
            bool ratioGr = PluginSettings.Instance.General.RatioGrading;

            // Null versus non-null decides whether labels come from the grade points or from a
            // separate pass.
            bool hasLabelPoints = vertexVectors != null;

            // Offset of about 14 px beside each node
            double num = 14.0 / worldSizeOfPixel;

            // ArrowLength is divided like the 14 px offset, e.g. a length of 30 at a scale of 2
            // gives a 15 unit arrow.
            double num2 = gr.ArrowLength / worldSizeOfPixel;
            int arrowSize = gr.ArrowSize;

            arrowSpacing.Begin(gr.NodeDotMinScreenDistancePx, 0.6);
            for (int i = 0; i < nodes.Length; i++)
            {
                GradingNode node = nodes[i];
                // A node is skipped when it does not project to the screen, lies outside the
                // bounds, or is too close on screen to a node already accepted; in the fallback
                // case its label is skipped with its arrow.
                if (!ViewportMath.TryProjectToScreen(drawEventArgs_0.Viewport, node.Location, out Point2d screenPt)
                    || PolygonCache.IsOutside(node.Location, bounds)
                    || !arrowSpacing.TryAcceptKeyed(screenPt, i))
                {
                    continue;
                }
                if (arrowsEnabled)
                {
                    // (Y, -X) turns the direction a quarter turn clockwise in plan, placing the
                    // arrow on one side of the node, while DrawSlopeLabel uses the opposite side
                    // so the two do not overlap.
                    Vector3d vector = new Vector3d(node.Direction.Y, 0.0 - node.Direction.X, 0.0) * num;
                    Point3d point = node.Location + vector;
                    // The arrow starts at the offset point and runs along the node direction for
                    // the scaled length, so a non-unit direction lengthens it.
                    drawEventArgs_0.Display.DrawArrow(new Line(point, point + node.Direction * num2), Color.Black, arrowSize, 0.0);
                }
                if (labelsEnabled && !hasLabelPoints)
                {
                    DrawSlopeLabel(drawEventArgs_0, node, ratioGr, num);
                }
            }

            if (labelsEnabled && hasLabelPoints)
            {
                // Separate label points get their own spacing pass, independent of which arrows
                // were accepted.
                labelSpacing.Begin(gr.NodeDotMinScreenDistancePx, 0.6);
                for (int j = 0; j < vertexVectors.Length; j++)
                {
                    GradingNode labelNode = vertexVectors[j];
                    if (ViewportMath.TryProjectToScreen(drawEventArgs_0.Viewport, labelNode.Location, out Point2d labelPt)
                        && !PolygonCache.IsOutside(labelNode.Location, bounds)
                        && labelSpacing.TryAcceptKeyed(labelPt, j))
                    {
                        DrawSlopeLabel(drawEventArgs_0, labelNode, ratioGr, num);
                    }
                }
            }
        }

        private void DrawSlopeLabel(DrawEventArgs e, GradingNode node, bool ratioGr, double perpOffset)
        {
            string itemText;
            // Slopes below 0.001 take the fixed text, avoiding division by a near-zero slope in
            // ratio mode; NaN fails the comparison and is formatted.
            if (!(node.Slope < 0.001))
            {
                itemText = (!ratioGr)
                    ? node.Slope.ToString(StringTable.GetString51()) + StringTable.GetString52()
                    : StringTable.GetString53() + (100.0 / node.Slope).ToString(StringTable.GetString54());
            }
            else
            {
                itemText = StringTable.CachedString441();
            }
            string text = itemText;

            Vector3d localZ = new Vector3d(0.0 - node.Direction.Y, node.Direction.X, 0.0) * perpOffset;

            // Depth testing is off so the mesh cannot hide the dot, and the finally block restores
            // it even if drawing throws.
            e.Display.PushDepthTesting(false);
            try
            {
                e.Display.DrawDot(node.Location + localZ, text, LabelDotColor, Color.White);
            }
            finally
            {
                e.Display.PopDepthTesting();
            }
        }
    }
}
