/*
 * Draws terrain-grading features in Rhino viewports as overlay geometry, labels and shaded meshes,
 * and reports their extents so views can zoom to them. The features are spot heights, break lines,
 * boundaries, holes, pads, material regions, walls, stairs, paths and ramps, all read from
 * TerrainFeatureManager. Each frame, PostDrawObjects reloads the exclusion polygon, rebuilds the
 * cached styles when the settings version changes and resets the two screen-spacing filters. It
 * then draws each feature kind in a fixed order and, depending on zoom and view, draws elevation
 * labels on top. Selection comes from two places: the id set kept here, and the selection fields
 * that LagPanel exposes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using App.Resources;
using LandArchGrade;
using LandArchGrade.Commands;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace App.Contours
{
    /// <summary>
    /// 地形要素（高程点、断裂线、边界、洞口、台地、墙体、台阶、路径、坡道）的
    /// 显示通道：绘制曲线、节点图标与高程标签。
    /// </summary>
    public class TerrainDisplayConduit : DisplayConduit
    {
        /// <summary>
        /// Single shared instance; the constructor is private, so every caller enables, selects and
        /// draws through this one object.
        /// </summary>
        public static readonly TerrainDisplayConduit Instance = new TerrainDisplayConduit();

        /// <summary>样式缓存的配置版本；配置保存后 PluginSettings.Version 递增。</summary>
        private int styleVersion = -1;
        /// <summary>
        /// Built from PluginSettings in PostDrawObjects whenever the settings version differs from
        /// styleVersion. Because styleVersion starts at -1, the first frame always builds it. Code
        /// that reads styles outside a draw pass may find it null.
        /// </summary>
        private DisplayStyles styles;

        /// <summary>当前选中的要素。</summary>
        private HashSet<Guid> selectedIds = new HashSet<Guid>();

        /// <summary>
        /// Scratch list reused by DrawWalls and DrawStairs to batch many lines into one DrawLines
        /// call. Each user clears it first, so it carries nothing from one feature to the next.
        /// </summary>
        private readonly List<Line> lineBuffer = new List<Line>();
        /// <summary>
        /// Screen-spacing filter for node icons. It is reset with Begin at the start of every
        /// frame, so spacing decisions are shared across all feature kinds drawn in that frame.
        /// </summary>
        private readonly PointSpacingFilter nodeFilter = new PointSpacingFilter();
        /// <summary>
        /// Screen-spacing filter for labels. It works by key: TryDrawLabel registers or tests each
        /// label under a key from MakeLabelKey. Like nodeFilter, it is reset each frame, with a
        /// factor of 0.6 instead of 1.
        /// </summary>
        private readonly PointSpacingFilter labelFilter = new PointSpacingFilter();
        /// <summary>
        /// Exclusion polygon for the current frame, taken from PolygonCache.Bounds() at the start
        /// of PostDrawObjects. Points that PolygonCache.IsOutside reports as outside it get no
        /// nodes, labels or sample markers. RunWithoutExclusion sets it to null for a while.
        /// </summary>
        private PolygonBounds exclusionBounds;
        /// <summary>
        /// Category codes packed into bits 24–31 of a label key, so nodes with the same index on
        /// different parts of a feature (for example a wall's base and top) get distinct keys.
        /// </summary>
        private const int KeyCurve = 0;
        private const int KeyWallBase = 1;
        private const int KeyWallTop = 2;
        private const int KeyStair = 3;
        private const int KeyPath = 4;
        private const int KeyRamp = 5;
        private const int KeyRampGrade = 6;
        private const int KeySpot = 7;

        /// <summary>
        /// The MaterialTable instance last seen by DrawRegions. When LoadCached returns a different
        /// instance, materialColorCache is cleared.
        /// </summary>
        private MaterialTable materialTable;

        /// <summary>
        /// Region colours keyed by region id, parsed once from the material table's hex strings.
        /// Regions without RegionData share the Guid.Empty entry.
        /// </summary>
        private readonly Dictionary<Guid, Color> materialColorCache = new Dictionary<Guid, Color>();
        private const string MarkerPrefix = "◆ ";

        /// <summary>
        /// Private so that Instance stays the only object of this type.
        /// </summary>
        private TerrainDisplayConduit() { }

        /// <summary>把颜色向中灰靠拢，得到较暗的变体。</summary>
        private static Color DimColor(Color color)
        {
            // Averages each RGB channel with 128 and keeps alpha. For example, (255, 0, 100)
            // becomes (191, 64, 114). The result is a duller colour, used for every "Top" variant
            // of a style.
            return Color.FromArgb(color.A, (color.R + 128) / 2, (color.G + 128) / 2, (color.B + 128) / 2);
        }

        // ------------------------------------------------------------------
        //  选中状态
        // ------------------------------------------------------------------
        public void DeselectObject(Guid id)
        {
            // Works on a copy and swaps the field only if the id was removed. The set object
            // already stored is never changed in place, and an unknown id leaves the field as it
            // was.
            var selection = new HashSet<Guid>(selectedIds);
            if (selection.Remove(id))
                selectedIds = selection;
        }

        public void SelectFromDocument(RhinoDoc doc)
        {
            // Rebuilds the selection from the document's currently selected objects, keeping only
            // ids that TerrainFeatureManager knows as features. The new set replaces the old one
            // wholesale.
            var selection = new HashSet<Guid>();
            foreach (var obj in doc.Objects.GetSelectedObjects(false, false))
                if (TerrainFeatureManager.Instance.ContainsFeature(obj.Id))
                    selection.Add(obj.Id);
            selectedIds = selection;
        }

        public void ClearSelection()
        {
            // Assigns a fresh empty set instead of clearing the old one, in line with the
            // copy-and-swap used by the other selection methods.
            selectedIds = new HashSet<Guid>();
        }

        // ------------------------------------------------------------------
        //  包围盒
        // ------------------------------------------------------------------
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            // Contributes nothing for documents other than the plugin's own; DisplayGuard makes
            // that decision.
            if (!DisplayGuard.IsOwnDocument(e))
                return;
            try
            {
                TerrainFeatureManager manager = TerrainFeatureManager.Instance;
                // Feature dimensions such as heights, widths, lengths and tolerances are in
                // metres. Multiplying by this factor converts them to document units before they
                // are added to model coordinates.
                double scale = PluginSettings.MetersToDocScale();
                foreach (OverlayGeometry wallFeature in manager.Walls)
                {
                    var outline = wallFeature.Outline;
                    var wall = wallFeature.UserData as WallData;
                    if (outline != null && wall != null)
                    {
                        // Each wall outline point contributes a vertical box from the point up to
                        // point.Z + WallHeight × scale. A wall with 3 m height and scale 1
                        // therefore adds boxes 3 units tall above every outline vertex.
                        for (int i = 0; i < outline.PointCount; i++)
                        {
                            var point = outline.Point(i);
                            e.IncludeBoundingBox(new BoundingBox(point,
                                new Point3d(point.X, point.Y, point.Z + wall.WallHeight * scale)));
                        }
                        // Control points (the wall tops) are raised by WallHeight − WallThickness,
                        // so thick walls add a shorter box above their tops. Walls without control
                        // points contribute only the outline boxes.
                        if (wallFeature.ControlPoints != null)
                            foreach (var top in wallFeature.ControlPoints)
                                e.IncludeBoundingBox(new BoundingBox(top,
                                    new Point3d(top.X, top.Y,
                                        top.Z + (wall.WallHeight - wall.WallThickness) * scale)));
                    }
                }
                foreach (OverlayGeometry stairFeature in manager.Stairs)
                {
                    var outline = stairFeature.Outline;
                    var stair = stairFeature.UserData as StairData;
                    if (outline != null && stair != null)
                    {
                        // A stair's outline points are padded in X and Y by half the width plus
                        // the length. The boxes stay flat at the point's Z. For example, width 2
                        // and length 3 at scale 1 give reach = 1 + 3 = 4, a 8 × 8 square centred
                        // on each vertex.
                        double reach = (stair.Width * scale) / 2 + stair.Length * scale;
                        for (int i = 0; i < outline.PointCount; i++)
                        {
                            var point = outline.Point(i);
                            e.IncludeBoundingBox(new BoundingBox(
                                new Point3d(point.X - reach, point.Y - reach, point.Z),
                                new Point3d(point.X + reach, point.Y + reach, point.Z)));
                        }
                    }
                }
                foreach (OverlayGeometry pathFeature in manager.Paths)
                {
                    var outline = pathFeature.Outline;
                    var path = pathFeature.UserData as PathData;
                    if (outline != null && path != null)
                    {
                        // Paths are padded the same way as stairs, but with Spacing in place of
                        // Length: half width plus spacing in X and Y, with no height.
                        double reach = (path.Width * scale) / 2 + path.Spacing * scale;
                        for (int i = 0; i < outline.PointCount; i++)
                        {
                            var point = outline.Point(i);
                            e.IncludeBoundingBox(new BoundingBox(
                                new Point3d(point.X - reach, point.Y - reach, point.Z),
                                new Point3d(point.X + reach, point.Y + reach, point.Z)));
                        }
                    }
                }
                foreach (OverlayGeometry rampFeature in manager.Ramps)
                {
                    // 坡道：平面方向按宽度与升高扩展，向下按容差深度扩展。
                    var outline = rampFeature.Outline;
                    var ramp = rampFeature.UserData as RampData;
                    if (outline != null && ramp != null)
                    {
                        // Ramps use half width plus Rise as the horizontal pad and extend the box
                        // down by Tolerance × scale. The box's top stays at the point's own Z.
                        double reach = (ramp.Width * scale) / 2 + ramp.Rise * scale;
                        for (int i = 0; i < outline.PointCount; i++)
                        {
                            var point = outline.Point(i);
                            e.IncludeBoundingBox(new BoundingBox(
                                new Point3d(point.X - reach, point.Y - reach, point.Z - ramp.Tolerance * scale),
                                new Point3d(point.X + reach, point.Y + reach, point.Z)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the remaining features but keeps the boxes already included.
                // Only the message is written to the command line.
                RhinoApp.WriteLine(StringTable.CachedString450() + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        //  绘制
        // ------------------------------------------------------------------
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // Draws nothing for documents the guard rejects, which also keeps exclusionBounds and
            // the filters untouched for those views.
            if (!DisplayGuard.IsOwnDocument(e))
                return;

            try
            {
                TerrainFeatureManager manager = TerrainFeatureManager.Instance;
                // Fetched before any drawing, because every node, label and sample test below
                // reads exclusionBounds.
                exclusionBounds = PolygonCache.Bounds();

                // 仅配置版本变化时重建样式缓存（颜色/尺寸）。
                int version = PluginSettings.Instance.Version;
                // Rebuilding the styles parses every hex colour and creates materials, so it runs
                // only when PluginSettings.Instance.Version has changed since the last build.
                if (version != styleVersion)
                {
                    styles = new DisplayStyles(PluginSettings.Instance);
                    styleVersion = version;
                }

                double minDistance = PluginSettings.Instance.Grading.NodeDotMinScreenDistancePx;
                // Both filters share the configured minimum pixel distance but receive different
                // second arguments: 1 for nodes and 0.6 for labels. Begin must run before any
                // Register or TryAccept call in the frame.
                nodeFilter.Begin(minDistance, 1);
                labelFilter.Begin(minDistance, 0.6);

                // Draw order matters beyond layering. Priority nodes register their screen
                // positions as they are drawn, and ordinary nodes are accepted only if far enough
                // from everything registered so far. Kinds drawn earlier therefore claim screen
                // space first.
                DrawSpotHeights(e, manager.SpotHeights);
                DrawCurves(e, manager.BreakLines, styles.BreakLineStyle);
                // Boundaries are drawn with the exclusion polygon turned off, so their curves and
                // nodes appear even outside it. Holes and pads are drawn with it on.
                RunWithoutExclusion(() => DrawCurves(e, manager.Boundaries, styles.BoundaryStyle));
                DrawCurves(e, manager.Holes, styles.HoleStyle);
                DrawCurves(e, manager.Pads, styles.PadStyle);
                DrawRegions(e, manager.OtherFeatures);
                // 编辑模式进行中只绘制简化轮廓，避免拖拽手柄时卡顿。
                if (!GradingConduit.Instance.HasActiveMode())
                {
                    // The full feature drawing, with nodes, vertical wall lines, plan-view stair
                    // treads and shaded meshes, runs only while GradingConduit reports no active
                    // mode.
                    DrawWalls(e, manager.Walls);
                    DrawStairs(e, manager.Stairs);
                    DrawPaths(e, manager.Paths);
                    DrawRamps(e, manager.Ramps);
                }
                else
                {
                    // While a mode is active, only plain outlines of walls, stairs, paths and
                    // ramps are drawn. Nodes, highlights and meshes are left out.
                    DrawSimplified(e, manager);
                }

                var direction = e.Viewport.CameraDirection;
                // Treated as plan view when the projection is parallel and the camera direction's
                // Z component is below -0.9, meaning it looks down. This flag selects which of the
                // two label-enable settings applies.
                bool isPlanView = e.Viewport.IsParallelProjection && direction.Z < -0.9;
                if (!LandArchGradePlugin.IsLabelSuppressed() &&
                    (isPlanView
                        ? PluginSettings.Instance.Grading.PlanObjectLabelsEnabled
                        : PluginSettings.Instance.Grading.PerspObjectLabelsEnabled))
                {
                    double worldWidth = ViewportMath.GetWorldWidth(e.Viewport);
                    // showAll is true only when the viewport's world width is positive and below
                    // ObjectLabelThreshold, that is, when zoomed in. A width of 0 or less, or one
                    // at or above the threshold, falls back to labels for the most recently
                    // selected feature only, and only if there is one.
                    bool showAll = worldWidth > 0 && worldWidth < PluginSettings.Instance.Grading.ObjectLabelThreshold;
                    if (showAll || LagPanel.lastSelectionId.HasValue)
                    {
                        // Labels are drawn with depth testing off so terrain or meshes cannot hide
                        // them. The finally block always pops the state again.
                        e.Display.PushDepthTesting(false);
                        try
                        {
                            if (showAll)
                            {
                                DrawSpotHeightLabels(e, manager.SpotHeights);
                                DrawCurveLabels(e, manager.BreakLines, styles.BreakLineStyle);
                                // Of all boundaries, only those flagged IsLegacy get node labels.
                                // Like their curves, these labels ignore the exclusion polygon.
                                List<OverlayGeometry> legacyBoundaries = GetLegacyBoundaries(manager.Boundaries);
                                if (legacyBoundaries.Count > 0)
                                    RunWithoutExclusion(() => DrawCurveLabels(e, legacyBoundaries, styles.BoundaryStyle));
                                DrawCurveLabels(e, manager.Holes, styles.HoleStyle);
                                DrawCurveLabels(e, manager.Pads, styles.PadStyle);
                                DrawWallLabels(e, manager.Walls);
                                DrawStairLabels(e, manager.Stairs);
                                DrawPathLabels(e, manager.Paths);
                                DrawRampLabels(e, manager.Ramps);
                            }
                            else
                            {
                                // When zoomed out, labels come from DrawSelectedLabels, which
                                // draws only the feature whose id LagPanel.lastSelectionId holds.
                                DrawSelectedLabels(e, manager);
                            }
                        }
                        finally
                        {
                            e.Display.PopDepthTesting();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the frame is written to the command line with its message.
                // Drawing for that frame stops at the failing step.
                RhinoApp.WriteLine(StringTable.CachedString451() + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        //  节点图标
        // ------------------------------------------------------------------
        /// <summary>
        /// 绘制曲线上的节点图标：优先节点（端点、选中节点、标记节点）总是绘制，
        /// 其余节点按屏幕间距过滤。
        /// </summary>
        private void DrawNodes(DrawEventArgs e, PolylineCurve curve, int gripIndex, int subIndex, double nodeRadius, double ringRadius, Color color, int[] indices = null, int[] segmentIndices = null)
        {
            // Returns early when there is no curve or when both radii are zero or negative.
            // Callers pass 0 radii when the viewport gives no usable pixel scale.
            if (curve == null || (nodeRadius <= 0 && ringRadius <= 0))
                return;

            int count = curve.PointCount;
            if (count == 0)
                return;

            int last = count - 1;
            e.Display.PushDepthTesting(false);
            try
            {
                // First pass: priority nodes are always drawn. Each one whose screen position can
                // be computed is registered in nodeFilter, so that the second pass thins ordinary
                // nodes around it.
                for (int i = 0; i < count; i++)
                {
                    if (!IsPriorityNode(i, last, gripIndex, subIndex, indices, segmentIndices))
                        continue;
                    var point = curve.Point(i);
                    if (PolygonCache.IsOutside(point, exclusionBounds)) continue;
                    // A node that cannot be projected is still drawn, but it is not registered, so
                    // it does not block neighbours.
                    if (ViewportMath.TryProjectToScreen(e.Viewport, point, out Point2d screen)) nodeFilter.Register(screen);
                    DrawNode(e, point, i, gripIndex, subIndex, nodeRadius, ringRadius, color, segmentIndices);
                }
                // Second pass: non-priority nodes are drawn only if they project to the screen and
                // nodeFilter accepts their position against everything registered so far in this
                // frame, including nodes of earlier features.
                for (int i = 0; i < count; i++)
                {
                    if (IsPriorityNode(i, last, gripIndex, subIndex, indices, segmentIndices)) continue;
                    var point = curve.Point(i);
                    if (PolygonCache.IsOutside(point, exclusionBounds)) continue;
                    if (!ViewportMath.TryProjectToScreen(e.Viewport, point, out Point2d screen)) continue;
                    // TryAccept both tests and, on success, presumably records the point. Either
                    // way, later nodes are judged against it as the filter decides.
                    if (!nodeFilter.TryAccept(screen)) continue;
                    DrawNode(e, point, i, gripIndex, subIndex, nodeRadius, ringRadius, color, segmentIndices);
                }
            }
            finally { e.Display.PopDepthTesting(); }
        }

        /// <summary>
        /// Same two-pass logic as the curve overload, but over a plain point list. DrawWalls uses
        /// it for wall base points that are not stored as a curve.
        /// </summary>
        private void DrawNodes(DrawEventArgs e, IList<Point3d> points, int gripIndex, int subIndex, double nodeRadius, double ringRadius, Color color, int[] indices = null, int[] segmentIndices = null)
        {
            if (points == null || (nodeRadius <= 0 && ringRadius <= 0))
                return;

            int count = points.Count;
            if (count == 0)
                return;

            int last = count - 1;
            e.Display.PushDepthTesting(false);
            try
            {
                for (int i = 0; i < count; i++)
                {
                    if (!IsPriorityNode(i, last, gripIndex, subIndex, indices, segmentIndices))
                        continue;
                    var point = points[i];
                    if (PolygonCache.IsOutside(point, exclusionBounds)) continue;
                    if (ViewportMath.TryProjectToScreen(e.Viewport, point, out Point2d screen)) nodeFilter.Register(screen);
                    DrawNode(e, point, i, gripIndex, subIndex, nodeRadius, ringRadius, color, segmentIndices);
                }
                for (int i = 0; i < count; i++)
                {
                    if (IsPriorityNode(i, last, gripIndex, subIndex, indices, segmentIndices)) continue;
                    var point = points[i];
                    if (PolygonCache.IsOutside(point, exclusionBounds)) continue;
                    if (!ViewportMath.TryProjectToScreen(e.Viewport, point, out Point2d screen)) continue;
                    if (!nodeFilter.TryAccept(screen)) continue;
                    DrawNode(e, point, i, gripIndex, subIndex, nodeRadius, ringRadius, color, segmentIndices);
                }
            }
            finally { e.Display.PopDepthTesting(); }
        }

        /// <summary>节点是否位于选中线段（或任一标记线段）的两端。</summary>
        private static bool IsOnSelectedSegment(int index, int segment, int[] segments)
        {
            // Segment k joins nodes k and k+1, so segment 2 makes nodes 2 and 3 count as selected.
            // A negative segment value means no segment. The extra list lets several marked
            // segments count at once.
            if (segment >= 0 && (index == segment || index == segment + 1))
                return true;
            if (segments != null)
            {
                foreach (int other in segments)
                {
                    if (other >= 0 && (index == other || index == other + 1))
                        return true;
                }
            }
            return false;
        }

        /// <summary>优先节点：起点 / 终点 / 选中节点 / 选中线段端点 / 标记节点。</summary>
        private static bool IsPriorityNode(int index, int last, int gripIndex, int subIndex, int[] indices, int[] segmentIndices = null)
        {
            // A node is priority when it is the first or last node, the grip-selected node, an end
            // of the selected or marked segments, or listed in indices. With count 5, nodes 0 and
            // 4 are always priority.
            if (index == 0 || index == last)
                return true;
            if (index == gripIndex)
                return true;
            if (IsOnSelectedSegment(index, subIndex, segmentIndices))
                return true;
            return ContainsIndex(indices, index);
        }

        /// <summary>绘制一个节点图标：选中节点加外圈并使用强调色。</summary>
        private static void DrawNode(DrawEventArgs e, Point3d point, int index, int gripIndex, int subIndex, double nodeRadius, double ringRadius, Color color, int[] segmentIndices = null)
        {
            // The highlighted state uses the same grip and segment tests as IsPriorityNode, but
            // not the plain indices list. Marked nodes therefore keep the normal colour. The
            // accent ring is drawn before the node circle, and both lie flat in the XY plane
            // through the point.
            bool highlighted = index == gripIndex || IsOnSelectedSegment(index, subIndex, segmentIndices);
            if (highlighted && ringRadius > 0)
                e.Display.DrawCircle(
                    new Circle(new Plane(point, Vector3d.ZAxis), ringRadius),
                    DisplayStyles.AccentColor,
                    3);
            if (nodeRadius > 0)
                e.Display.DrawCircle(
                    new Circle(new Plane(point, Vector3d.ZAxis), nodeRadius),
                    highlighted ? DisplayStyles.AccentColor : color,
                    3);
        }

        private static long MakeLabelKey(Guid id, int category, int index)
        {
            // Packs three values into 64 bits. The high 32 bits hold the Guid's hash code. In the
            // low 32 bits, the category goes in bits 24–31 and the index, masked to 24 bits, in
            // bits 0–23. For example, category 2 and index 5 give a low word of 0x02000005.
            return ((long)id.GetHashCode() << 32) | (uint)((category << 24) | (index & 0xFFFFFF));
        }

        private static bool IsLastSelected(OverlayGeometry feature)
        {
            // Compares against LagPanel.lastSelectionId, a nullable Guid. When nothing has been
            // selected yet, the comparison is false.
            return LagPanel.lastSelectionId == feature.Id;
        }

        /// <summary>
        /// 在世界坐标处绘制标签点；<paramref name="force"/> 时总是绘制并登记，
        /// 否则与已绘标签过近时跳过。返回是否实际绘制。
        /// </summary>
        private bool TryDrawLabel(DrawEventArgs e, Point3d point, string text, Color color, Color textColor, bool force, long key)
        {
            // A label is skipped when its anchor lies outside the exclusion polygon or cannot be
            // projected. In both cases nothing is registered, and false is returned.
            if (PolygonCache.IsOutside(point, exclusionBounds))
                return false;
            if (!ViewportMath.TryProjectToScreen(e.Viewport, point, out Point2d screen))
                return false;
            // Forced labels register their key and position unconditionally. Unforced labels go
            // through TryAcceptKeyed and are dropped when too close to labels already placed this
            // frame.
            if (force) labelFilter.RegisterKeyed(screen, key);
            else if (!labelFilter.TryAcceptKeyed(screen, key)) return false;

            e.Display.DrawDot(point, text, color, textColor);
            return true;
        }

        // ------------------------------------------------------------------
        //  高程点
        // ------------------------------------------------------------------
        private void DrawSpotHeights(DrawEventArgs e, IReadOnlyList<OverlayGeometry> features)
        {
            var s = styles;
            // The spot crosses and rings are drawn with depth testing off, so terrain surfaces do
            // not hide them. The finally block restores the state even if a feature throws.
            e.Display.PushDepthTesting(false);
            try
            {
                foreach (OverlayGeometry feature in features)
                {
                    if (!feature.Origin.HasValue)
                        continue;

                    var point = feature.Origin.Value;
                    if (PolygonCache.IsOutside(point, exclusionBounds))
                        continue;

                    var spot = feature.UserData as SpotHeightData;
                    bool selected = selectedIds.Contains(feature.Id);
                    bool isLast = IsLastSelected(feature);
                    bool isHidden = spot != null && spot.IsHidden;

                    // Selection wins over the hidden state: a selected hidden spot uses the
                    // selected colour, and unselected hidden spots use the fixed colour.
                    var baseColor = selected ? s.SpotHeightSelectedColor :
                        (isHidden ? s.SpotHeightFixedColor : s.SpotHeightColor);

                    // Spots whose pixel scale is zero or negative are skipped entirely, since
                    // sizes below are converted from pixels to world units by dividing by this
                    // value.
                    e.Viewport.GetWorldToScreenScale(point, out double pixelsPerUnit);
                    if (pixelsPerUnit <= 0)
                        continue;

                    // Keeps the cross a constant size on screen. For example, a half size of 6 px
                    // at 0.5 px per unit gives 12 world units each side of the point.
                    double halfSize = s.SpotCrossHalfSize / pixelsPerUnit;
                    var color = (isLast && !selected) ? Color.White : baseColor;

                    // The last-selected spot, when not also in selectedIds, is drawn white over a
                    // 14-pixel halo in HighlightColor.
                    if (isLast && !selected)
                    {
                        double highlightRadius = 14 / pixelsPerUnit;
                        e.Display.DrawCircle(
                            new Circle(new Plane(point, Vector3d.ZAxis), highlightRadius),
                            DisplayStyles.HighlightColor, 4);
                    }

                    e.Display.DrawLine(
                        new Point3d(point.X - halfSize, point.Y, point.Z),
                        new Point3d(point.X + halfSize, point.Y, point.Z),
                        color, 2);
                    e.Display.DrawLine(
                        new Point3d(point.X, point.Y - halfSize, point.Z),
                        new Point3d(point.X, point.Y + halfSize, point.Z),
                        color, 2);

                    // Hidden spots get an extra ring whose radius is SpotFixedNodeRadius pixels,
                    // in the same colour as the cross.
                    if (isHidden)
                    {
                        double ringRadius = s.SpotFixedNodeRadius / pixelsPerUnit;
                        e.Display.DrawCircle(
                            new Circle(new Plane(point, Vector3d.ZAxis), ringRadius),
                            color, 2);
                    }
                }
            }
            finally
            {
                e.Display.PopDepthTesting();
            }
        }

        // ------------------------------------------------------------------
        //  断裂线 / 边界 / 洞口 / 台地
        // ------------------------------------------------------------------
        private void DrawCurves(DrawEventArgs e, IReadOnlyList<OverlayGeometry> features, LineStyle style)
        {
            // curve and lastIndex live outside the loop because the local HighlightSegment
            // function captures them. They must be set for the current feature before
            // HighlightSegment is called.
            PolylineCurve curve = null;
            int lastIndex = 0;
            foreach (OverlayGeometry feature in features)
            {
                curve = feature.Outline;
                if (curve == null)
                    continue;

                bool selected = selectedIds.Contains(feature.Id);
                bool isLast = IsLastSelected(feature);
                bool enabled = false;
                // Only the four curve data types carry IsEnabled. Any other or missing user data
                // counts as disabled.
                if (feature.UserData is BreakLineData breakLine) enabled = breakLine.IsEnabled;
                else if (feature.UserData is BoundaryData boundary) enabled = boundary.IsEnabled;
                else if (feature.UserData is HoleData hole) enabled = hole.IsEnabled;
                else if (feature.UserData is PadData pad) enabled = pad.IsEnabled;
                // Selected features use the style's selected colour. Enabled ones use TopColor, a
                // dimmed variant of the base colour, and the rest use the plain colour.
                Color color = selected ? style.SelectedColor :
                    (enabled ? style.TopColor : style.Color);

                // Grip and segment selection apply only to the feature LagPanel is editing. Other
                // features receive -1 and null, which match no node.
                bool isEdited = LagPanel.selectedObjectId == feature.Id;
                int gripIndex = isEdited ? LagPanel.selectedGripIndex : -1;
                int subIndex = isEdited ? LagPanel.selectedSubIndex : -1;
                int[] gripIndices = isEdited ? LagPanel.selectedGripIndices : null;

                // The last-selected but unselected feature gets a wider halo curve underneath and
                // is then drawn in white.
                if (isLast && !selected)
                {
                    e.Display.DrawCurve(curve, DisplayStyles.HighlightColor, style.Thickness + 4);
                    color = Color.White;
                }

                lastIndex = curve.PointCount - 1;
                // The selected segment and every segment listed in gripIndices are overdrawn in
                // the accent colour, 4 px wider than the curve.
                HighlightSegment(subIndex);
                if (gripIndices != null)
                    foreach (int index in gripIndices)
                        HighlightSegment(index);

                e.Display.DrawCurve(curve, color, style.Thickness);

                e.Viewport.GetWorldToScreenScale(curve.PointAtStart, out double pixelsPerUnit);
                double nodeRadius = pixelsPerUnit > 0 ? style.NodeRadius / pixelsPerUnit : 0;
                // Node radii come from pixels at the curve's start point only. The ring is 4 px
                // larger than the node. With no usable scale, both are 0 and DrawNodes draws
                // nothing.
                double ringRadius = pixelsPerUnit > 0 ? (style.NodeRadius + 4f) / pixelsPerUnit : 0;
                DrawNodes(e, curve, gripIndex, subIndex, nodeRadius, ringRadius, color,
                    GetIndices(feature.UserData), gripIndices);
            }

            // Skips negative indices and any index at or beyond the last point. Segment k needs
            // points k and k+1 to exist.
            void HighlightSegment(int index)
            {
                if (index >= 0 && index < lastIndex)
                    e.Display.DrawLine(
                        curve.Point(index),
                        curve.Point(index + 1),
                        DisplayStyles.AccentColor, style.Thickness + 4);
            }
        }

        // ------------------------------------------------------------------
        //  材料区域
        // ------------------------------------------------------------------
        private void DrawRegions(DrawEventArgs e, IReadOnlyList<OverlayGeometry> features)
        {
            // Empty or null region lists return before the material table is loaded or compared.
            if (features == null || features.Count == 0)
                return;
            int thickness = styles.RegionThickness;
            Color selectedColor = styles.RegionSelectedColor;
            Color defaultColor = styles.RegionColor;
            Color rejectedColor = styles.RegionRejectedColor;
            float markerRadius = styles.RegionRejectedMarkerRadius;
            var table = MaterialTable.LoadCached(e.RhinoDoc);
            // A new table instance from LoadCached invalidates every cached colour. As long as the
            // same instance comes back, parsed colours are reused across frames.
            if (!ReferenceEquals(table, materialTable))
            {
                materialTable = table;
                materialColorCache.Clear();
            }
            foreach (OverlayGeometry feature in features)
            {
                var curve = feature.Outline;
                if (curve == null)
                    continue;
                bool selected = selectedIds.Contains(feature.Id);
                bool isLast = IsLastSelected(feature);
                Color color;
                // A region with any Samples takes the rejected branch only. It gets no material
                // colour and no selected colour, even when selected.
                if (feature.Samples != null && feature.Samples.Count > 0)
                {
                    // 被拒绝的区域：加粗轮廓并标出问题点。
                    if (isLast && !selected)
                        e.Display.DrawCurve(curve, DisplayStyles.HighlightColor, thickness + 5);
                    e.Display.DrawCurve(curve, rejectedColor, thickness + 1);
                    e.Viewport.GetWorldToScreenScale(curve.PointAtStart, out double pixelsPerUnit);
                    // Marker radius is RegionRejectedMarkerRadius pixels, converted at the
                    // outline's start point. A zero or negative scale gives radius 0, and then the
                    // markers are skipped.
                    double radius = pixelsPerUnit > 0 ? markerRadius / pixelsPerUnit : 0;
                    if (radius > 0)
                    {
                        e.Display.PushDepthTesting(false);
                        try
                        {
                            foreach (var sample in feature.Samples)
                            {
                                if (PolygonCache.IsOutside(sample, exclusionBounds)) continue;
                                e.Display.DrawCircle(new Circle(new Plane(sample, Vector3d.ZAxis), radius), rejectedColor, 2);
                                e.Display.DrawPoint(sample, PointStyle.Simple, 3, rejectedColor);
                            }
                        }
                        finally
                        {
                            e.Display.PopDepthTesting();
                        }
                    }
                    // Rejected regions end here. The normal material-coloured curve below is not
                    // drawn for them.
                    continue;
                }
                if (selected)
                {
                    color = selectedColor;
                }
                else
                {
                    // Regions without RegionData are looked up under Guid.Empty, so they all share
                    // one cache entry.
                    Guid regionId = (feature.UserData as RegionData)?.RegionId ?? Guid.Empty;
                    if (!materialColorCache.TryGetValue(regionId, out color))
                    {
                        string hex = table.TryGetColorHex(regionId);
                        // A null or empty hex falls back to the configured region colour. Either
                        // way the result is cached, so each region id is looked up in the table
                        // only once per table instance.
                        color = string.IsNullOrEmpty(hex) ? defaultColor : ColorTranslator.FromHtml(hex);
                        materialColorCache[regionId] = color;
                    }
                }
                if (isLast && !selected)
                {
                    e.Display.DrawCurve(curve, DisplayStyles.HighlightColor, thickness + 4);
                    color = Color.White;
                }
                e.Display.DrawCurve(curve, color, thickness);
            }
        }

        // ------------------------------------------------------------------
        //  墙体
        // ------------------------------------------------------------------
        private void DrawWalls(DrawEventArgs e, IReadOnlyList<OverlayGeometry> features)
        {
            // Plan view uses the same test as in PostDrawObjects. Here it decides only whether the
            // wall's BoundaryCurve is drawn.
            var s = styles;
            var direction = e.Viewport.CameraDirection;
            bool isPlanView = e.Viewport.IsParallelProjection && direction.Z < -0.9;
            foreach (OverlayGeometry feature in features)
            {
                var outline = feature.Outline;
                if (outline == null || outline.PointCount < 2)
                    continue;

                // Features without WallData are drawn with the defaults of a new WallData.
                var wall = (feature.UserData as WallData) ?? new WallData();
                bool selected = selectedIds.Contains(feature.Id);
                bool isLast = IsLastSelected(feature);
                // The dimmed "Top" colours and material are used when the wall has a start cap.
                bool useTop = wall.HasStartCap;
                bool isClosed = wall.IsClosed;
                var baseColor = selected ? s.WallSelectedColor :
                    (useTop ? s.WallTopColor : s.WallColor);
                var offsetColor = selected ? s.WallSelectedColor :
                    (useTop ? s.WallOffsetTopColor : s.WallOffsetColor);

                bool isEdited = LagPanel.selectedObjectId == feature.Id;
                int gripIndex = isEdited ? LagPanel.selectedGripIndex : -1;
                int subIndex = isEdited ? LagPanel.selectedSubIndex : -1;

                // ControlPoints are the wall tops and Points the bases. Missing lists become
                // empty, so the index loops below simply draw nothing for them.
                var tops = feature.ControlPoints ?? new List<Point3d>();
                var bases = feature.Points ?? new List<Point3d>();
                // A base polyline is built only from two or more points, since a single point
                // gives no curve.
                var baseCurve = bases.Count >= 2 ? new PolylineCurve(bases) : null;

                e.Viewport.GetWorldToScreenScale(
                    outline.PointAtStart, out double pixelsPerUnit);
                double nodeRadius = pixelsPerUnit > 0 ? s.WallNodeRadius / pixelsPerUnit : 0;
                double ringRadius = pixelsPerUnit > 0 ? (s.WallNodeRadius + 4f) / pixelsPerUnit : 0;
                // For the last-selected wall, the halo goes under the outline and, for closed
                // walls, under the base curve as well. Open walls instead get the halo under the
                // top polyline.
                if (isLast && !selected)
                {
                    e.Display.DrawCurve(outline, DisplayStyles.HighlightColor,
                        s.WallThickness + 4);
                    if (isClosed && baseCurve != null)
                        e.Display.DrawCurve(baseCurve, DisplayStyles.HighlightColor,
                            s.WallThickness + 4);
                    if (!isClosed && tops.Count >= 2)
                        e.Display.DrawCurve(
                            new PolylineCurve(tops), DisplayStyles.HighlightColor, s.WallThickness + 4);
                    baseColor = Color.White;
                    offsetColor = Color.White;
                }

                // The selected segment is highlighted along the bases and, when the tops list is
                // long enough, along the tops too.
                if (subIndex >= 0 && subIndex < bases.Count - 1)
                {
                    e.Display.DrawLine(bases[subIndex], bases[subIndex + 1], DisplayStyles.AccentColor, s.WallThickness + 4);
                    if (subIndex < tops.Count - 1)
                        e.Display.DrawLine(tops[subIndex], tops[subIndex + 1],
                            DisplayStyles.AccentColor, s.WallThickness + 4);
                }

                if (baseCurve != null)
                    e.Display.DrawCurve(baseCurve, baseColor, s.WallThickness);
                // Wall base nodes use PointIndices as their marked list. The top points get no
                // node icons.
                DrawNodes(e, bases, gripIndex, subIndex, nodeRadius, ringRadius, baseColor,
                    wall.PointIndices, null);
                if (tops.Count >= 2)
                    e.Display.DrawCurve(
                        new PolylineCurve(tops), offsetColor, s.WallThickness);
                // Closed walls also draw the outline itself in the offset colour. Open walls show
                // only the top polyline.
                if (isClosed)
                    e.Display.DrawCurve(outline, offsetColor, s.WallThickness);

                // BoundaryCurve is drawn only outside plan view, 4 px wider than the wall lines.
                if (!isPlanView && feature.BoundaryCurve != null)
                    e.Display.DrawCurve(feature.BoundaryCurve, offsetColor,
                        s.WallThickness + 4);

                // 底点与顶点之间的竖线；选中节点的竖线用强调色单独绘制。
                lineBuffer.Clear();
                // Vertical lines are drawn only for indices present in both lists. The grip node
                // and both ends of the selected segment are drawn one by one in the accent colour.
                int count = Math.Min(bases.Count, tops.Count);
                for (int i = 0; i < count; i++)
                {
                    if (i == gripIndex || (subIndex >= 0 && (i == subIndex || i == subIndex + 1)))
                        e.Display.DrawLine(bases[i], tops[i], DisplayStyles.AccentColor, 1);
                    else
                        lineBuffer.Add(new Line(bases[i], tops[i]));
                }
                // The remaining verticals are sent in a single DrawLines call, in the offset
                // colour.
                if (lineBuffer.Count > 0)
                    e.Display.DrawLines(lineBuffer, offsetColor, 1);

                // The mesh is drawn shaded with a material from CreateMaterial: two-sided and 40%
                // transparent.
                if (feature.SurfaceMesh != null)
                    e.Display.DrawMeshShaded(feature.SurfaceMesh,
                        useTop ? s.WallTopMaterial : s.WallMaterial);
            }
        }

        // ------------------------------------------------------------------
        //  台阶
        // ------------------------------------------------------------------
        private void DrawStairs(DrawEventArgs e, IReadOnlyList<OverlayGeometry> features)
        {
            var s = styles;
            // When labels are suppressed, the plan-view direction arrow is hidden too.
            bool showArrow = !LandArchGradePlugin.IsLabelSuppressed();
            foreach (OverlayGeometry feature in features)
            {
                var outline = feature.Outline;
                if (outline == null || outline.PointCount < 2)
                    continue;

                // Missing StairData falls back to a new StairData. Its Width then feeds the arrow
                // size.
                var stair = (feature.UserData as StairData) ?? new StairData();
                bool selected = selectedIds.Contains(feature.Id);
                bool isLast = IsLastSelected(feature);
                // HasHandrail selects the dimmed "Top" colour set and material.
                bool useTop = stair.HasHandrail;
                var mainColor = selected ? s.StairSelectedColor :
                    (useTop ? s.StairTopColor : s.StairColor);
                var edgeColor = selected ? s.StairSelectedColor :
                    (useTop ? s.StairEdgeTopColor : s.StairEdgeColor);
                var offsetColor = selected ? s.StairSelectedColor :
                    (useTop ? s.StairOffsetTopColor : s.StairOffsetColor);

                bool isEdited = LagPanel.selectedObjectId == feature.Id;
                int gripIndex = isEdited ? LagPanel.selectedGripIndex : -1;
                int subIndex = isEdited ? LagPanel.selectedSubIndex : -1;

                // These optional curves are drawn in the edge colour (inner and outer) or the
                // offset colour (trace and silhouette), and each is haloed when the stair is last
                // selected.
                var inner = feature.InnerCurve;
                var outer = feature.OuterCurve;
                var trace = feature.Trace;
                var silhouette = feature.Silhouette;

                e.Viewport.GetWorldToScreenScale(
                    outline.PointAtStart, out double pixelsPerUnit);
                double nodeRadius = pixelsPerUnit > 0 ? s.StairNodeRadius / pixelsPerUnit : 0;
                double ringRadius = pixelsPerUnit > 0 ? (s.StairNodeRadius + 4f) / pixelsPerUnit : 0;
                if (isLast && !selected)
                {
                    e.Display.DrawCurve(outline, DisplayStyles.HighlightColor,
                        s.StairThickness + 4);
                    if (inner != null)
                        e.Display.DrawCurve(inner, DisplayStyles.HighlightColor,
                            s.StairThickness + 4);
                    if (outer != null)
                        e.Display.DrawCurve(outer, DisplayStyles.HighlightColor,
                            s.StairThickness + 4);
                    if (trace != null)
                        e.Display.DrawCurve(trace, DisplayStyles.HighlightColor,
                            s.StairThickness + 4);
                    if (silhouette != null)
                        e.Display.DrawCurve(silhouette, DisplayStyles.HighlightColor,
                            s.StairThickness + 4);
                    mainColor = Color.White;
                    edgeColor = Color.White;
                    offsetColor = Color.White;
                }

                if (subIndex >= 0 && subIndex < outline.PointCount - 1)
                    e.Display.DrawLine(outline.Point(subIndex),
                        outline.Point(subIndex + 1), DisplayStyles.AccentColor,
                        s.StairThickness + 4);

                e.Display.DrawCurve(outline, mainColor, s.StairThickness);
                // Stairs pass no marked or segment lists. Only the endpoints and the grip and
                // segment nodes count as priority.
                DrawNodes(e, outline, gripIndex, subIndex, nodeRadius, ringRadius, mainColor, null, null);
                if (inner != null)
                    e.Display.DrawCurve(inner, edgeColor, s.StairThickness);
                if (outer != null)
                    e.Display.DrawCurve(outer, edgeColor, s.StairThickness);
                if (trace != null)
                    e.Display.DrawCurve(trace, offsetColor, s.StairThickness);
                if (silhouette != null)
                    e.Display.DrawCurve(silhouette, offsetColor, s.StairThickness);

                // 平面视图：绘制每级踏步线与行进方向箭头。
                var direction = e.Viewport.CameraDirection;
                // Tread lines and the arrow appear only in a parallel top-down view, and only when
                // EdgeSegments exists.
                if (e.Viewport.IsParallelProjection
                    && direction.Z < -0.9
                    && feature.EdgeSegments != null)
                {
                    double scale = PluginSettings.MetersToDocScale();
                    // Width is converted from metres to document units, since DrawStairArrow sizes
                    // the arrow as 0.3 × this width.
                    double width = stair.Width * scale;

                    lineBuffer.Clear();
                    // The tread segments are batched into one DrawLines call in OutlineColor.
                    foreach ((Point3d start, Point3d end) in feature.EdgeSegments)
                        lineBuffer.Add(new Line(start, end));
                    if (lineBuffer.Count > 0)
                        e.Display.DrawLines(lineBuffer, DisplayStyles.OutlineColor, 1);

                    // Called only here, after the outline has been checked to have at least two
                    // points, which the arrow code needs for its first segment.
                    if (showArrow)
                        DrawStairArrow(e, outline, width, DisplayStyles.OutlineColor,
                            s.StairThickness);
                }
                // FilledMesh is drawn after the lines, with a stair material chosen by the
                // handrail flag.
                if (feature.FilledMesh != null)
                    e.Display.DrawMeshShaded(feature.FilledMesh,
                        useTop ? s.StairTopMaterial : s.StairMaterial);
            }
        }

        /// <summary>
        /// 在台阶平面投影上绘制指向下行方向的箭头：箭杆加 ±30° 的箭头两翼。
        /// </summary>
        private static void DrawStairArrow(DrawEventArgs e, PolylineCurve curve, double width, Color color, int thickness)
        {
            // A stair counts as descending when its last point is at or below its first. Equal
            // heights count as descending.
            int count = curve.PointCount;
            double startZ = curve.Point(0).Z;
            bool descending = curve.Point(count - 1).Z <= startZ;

            // Length is measured in XY only, so slope does not stretch the position of the arrow.
            double totalLength = 0;
            for (int i = 1; i < count; i++)
            {
                var previous = curve.Point(i - 1);
                var current = curve.Point(i);
                totalLength += System.Math.Sqrt(
                    (current.X - previous.X) * (current.X - previous.X)
                  + (current.Y - previous.Y) * (current.Y - previous.Y));
            }
            // The tip sits 60% along a descending curve or 40% along an ascending one. Either way
            // it lies 40% of the length from the lower end.
            double target = totalLength * (descending ? 0.6 : 0.4);

            // Arrow head size is 30% of the width. The shaft is twice that length, so a
            // 1-unit-wide stair gets 0.3-unit wings and a 0.6-unit shaft.
            double arrowSize = width * 0.3;
            double walked = 0;
            // Defaults used if the walk never reaches the target: the lower endpoint and +X.
            var tip = curve.Point(descending ? count - 1 : 0);
            var heading = Vector3d.XAxis;
            for (int i = 1; i < count; i++)
            {
                var previous = curve.Point(i - 1);
                var current = curve.Point(i);
                double segment = System.Math.Sqrt((current.X - previous.X) * (current.X - previous.X)
                                        + (current.Y - previous.Y) * (current.Y - previous.Y));
                // Finds the segment containing the target length and interpolates the tip along
                // it, Z included. A zero-length segment gives t = 0, which puts the tip at its
                // start.
                if (walked + segment >= target)
                {
                    double t = segment > 0 ? (target - walked) / segment : 0;
                    tip = new Point3d(
                        previous.X + t * (current.X - previous.X),
                        previous.Y + t * (current.Y - previous.Y),
                        previous.Z + t * (current.Z - previous.Z));
                    heading = new Vector3d(current.X - previous.X, current.Y - previous.Y, 0);
                    heading.Unitize();
                    // The heading follows the curve's own direction when descending and is flipped
                    // when ascending, so the arrow always points toward the lower end. For
                    // example, with (0,0,0) to (10,0,1), target 4 and the heading is -X.
                    if (descending) break;
                    heading = -heading;
                    break;
                }
                walked += segment;
            }

            // The shaft runs back from the tip against the heading, at the tip's height.
            var tail = new Point3d(
                tip.X - heading.X * arrowSize * 2,
                tip.Y - heading.Y * arrowSize * 2,
                tip.Z);
            e.Display.DrawLine(tail, tip, color, thickness);

            // The wings are the backward vector rotated by +30° and -30°. For heading +X, back is
            // (-1,0), so the wings are (-0.866, -0.5) and (-0.866, 0.5), each scaled by arrowSize
            // from the tip.
            double angle = System.Math.PI / 6.0;
            double cos = System.Math.Cos(angle);
            double sin = System.Math.Sin(angle);
            var back = new Vector3d(-heading.X, -heading.Y, 0);
            var leftWing = new Vector3d(back.X * cos - back.Y * sin,
                                  back.X * sin + back.Y * cos, 0);
            var rightWing = new Vector3d(back.X * cos + back.Y * sin,
                                  -back.X * sin + back.Y * cos, 0);
            var leftEnd = new Point3d(tip.X + leftWing.X * arrowSize, tip.Y + leftWing.Y * arrowSize, tip.Z);
            var rightEnd = new Point3d(tip.X + rightWing.X * arrowSize, tip.Y + rightWing.Y * arrowSize, tip.Z);
            e.Display.DrawLine(tip, leftEnd, color, thickness);
            e.Display.DrawLine(tip, rightEnd, color, thickness);
        }

        // ------------------------------------------------------------------
        //  标签
        // ------------------------------------------------------------------
        private void DrawSpotHeightLabels(DrawEventArgs e, IReadOnlyList<OverlayGeometry> features)
        {
            var s = styles;
            // Spot labels follow their own enable setting, separate from the view-level label
            // switches checked in PostDrawObjects.
            if (!s.SpotLabelsEnabled)
                return;

            // Label backgrounds reuse the spot colour's RGB at alpha 180, not the separate label
            // colour setting.
            Color labelColor = Color.FromArgb(180, s.SpotHeightColor.R, s.SpotHeightColor.G, s.SpotHeightColor.B);
            foreach (OverlayGeometry feature in features)
            {
                if (!feature.Origin.HasValue)
                    continue;
                var point = feature.Origin.Value;
                var spot = feature.UserData as SpotHeightData;
                if (spot == null)
                    continue;

                // A spot counts as grip-selected when LagPanel is editing it with any grip index
                // of 0 or more.
                bool gripSelected = LagPanel.selectedObjectId == feature.Id && LagPanel.selectedGripIndex >= 0;
                string elevation = PluginSettings.FormatElevation(point.Z);
                // With no user label the text is just the formatted Z. Otherwise it is the label,
                // a separator string from StringTable, and the elevation.
                string text = string.IsNullOrEmpty(spot.Label)
                    ? elevation
                    : spot.Label + StringTable.CachedString452() + elevation;
                bool isLast = IsLastSelected(feature);
                // Grip-selected or last-selected spots force their label past the spacing filter.
                // All others compete for room against labels already placed.
                TryDrawLabel(e, point, text, gripSelected ? DisplayStyles.AccentDimColor : labelColor, Color.White,
                    gripSelected | isLast, MakeLabelKey(feature.Id, KeySpot, 0));
            }
        }

        /// <summary>
        /// Returns the marked node list for the curve types and paths. Any other data type, walls
        /// included, yields null, meaning no marks.
        /// </summary>
        private static int[] GetIndices(object data)
        {
            if (data is BreakLineData breakLine)
                return breakLine.Indices;
            if (data is BoundaryData boundary)
                return boundary.Indices;
            if (data is HoleData hole)
                return hole.Indices;
            if (data is PadData pad)
                return pad.Indices;
            if (data is PathData path)
                return path.Indices;
            return null;
        }

        /// <summary>
        /// A null list contains nothing. The search is linear, which suits short mark lists.
        /// </summary>
        private static bool ContainsIndex(int[] indices, int index)
        {
            if (indices == null)
                return false;
            for (int i = 0; i < indices.Length; i++)
            {
                if (indices[i] == index)
                    return true;
            }
            return false;
        }

        /// <summary>在不做排除区域裁剪的情况下执行绘制。</summary>
        private void RunWithoutExclusion(Action draw)
        {
            // Saves and nulls exclusionBounds around the call. The finally block restores it even
            // if drawing throws, so later steps in the frame are clipped again.
            PolygonBounds saved = exclusionBounds;
            exclusionBounds = null;
            try
            {
                draw();
            }
            finally
            {
                exclusionBounds = saved;
            }
        }

        private static List<OverlayGeometry> GetLegacyBoundaries(IReadOnlyList<OverlayGeometry> features)
        {
            // Always returns a list, empty for null input. Features without BoundaryData, or not
            // flagged legacy, are left out.
            var result = new List<OverlayGeometry>();
            if (features == null)
                return result;
            foreach (OverlayGeometry feature in features)
            {
                if ((feature.UserData as BoundaryData)?.IsLegacy ?? false)
                    result.Add(feature);
            }
            return result;
        }

        /// <summary>缩放较远时只为最近选中的要素绘制标签。</summary>
        private void DrawSelectedLabels(DrawEventArgs e, TerrainFeatureManager manager)
        {
            // Used when zoomed out. Without a last selection, or if the id no longer resolves to a
            // feature, no labels are drawn.
            Guid? lastId = LagPanel.lastSelectionId;
            if (!lastId.HasValue)
                return;
            OverlayGeometry feature = manager.GetFeature(lastId.Value);
            if (feature == null)
                return;

            var items = new OverlayGeometry[] { feature };
            // The feature's Label string picks the label routine by comparison with StringTable
            // entries. A null label or any unmatched value draws nothing.
            string kind = feature.Label;
            if (kind == null)
                return;

            if (kind == StringTable.GetString14())
                DrawSpotHeightLabels(e, items);
            else if (kind == StringTable.GetString277())
                DrawCurveLabels(e, items, styles.BreakLineStyle);
            else if (kind == StringTable.GetString275())
            {
                if ((feature.UserData as BoundaryData)?.IsLegacy ?? false)
                    RunWithoutExclusion(() => DrawCurveLabels(e, items, styles.BoundaryStyle));
            }
            else if (kind == StringTable.GetString276())
                DrawCurveLabels(e, items, styles.HoleStyle);
            else if (kind == StringTable.GetString281())
                DrawCurveLabels(e, items, styles.PadStyle);
            else if (kind == StringTable.GetString278())
                DrawWallLabels(e, items);
            else if (kind == StringTable.GetString282())
                DrawStairLabels(e, items);
            else if (kind == StringTable.GetString279())
                DrawPathLabels(e, items);
            else if (kind == StringTable.GetString280())
                DrawRampLabels(e, items);
        }

        /// <summary>曲线类要素的节点高程标签：优先节点总是绘制，其余按间距过滤。</summary>
        private void DrawCurveLabels(DrawEventArgs e, IReadOnlyList<OverlayGeometry> features, LineStyle style)
        {
            // Off when this style's LabelsEnabled is false. The style is one of the four curve
            // styles passed in by the caller.
            if (!style.LabelsEnabled)
                return;

            // The label background is the style's base colour at alpha 180, whatever the feature's
            // enabled or selected state.
            Color labelColor = Color.FromArgb(180, style.Color.R, style.Color.G, style.Color.B);
            foreach (OverlayGeometry feature in features)
            {
                var curve = feature.Outline;
                if (curve == null)
                    continue;

                bool isEdited = LagPanel.selectedObjectId == feature.Id;
                bool isLast = IsLastSelected(feature);
                int gripIndex = isEdited ? LagPanel.selectedGripIndex : -1;
                int subIndex = isEdited ? LagPanel.selectedSubIndex : -1;
                int[] indices = GetIndices(feature.UserData);
                int count = curve.PointCount;
                int last = count - 1;
                // Priority nodes always get a forced label. Here, unlike DrawNodes, no extra
                // segment list is passed, so gripIndices marks are ignored.
                for (int i = 0; i < count; i++)
                {
                    if (!IsPriorityNode(i, last, gripIndex, subIndex, indices, null))
                        continue;
                    var point = curve.Point(i);
                    // Highlighted labels use the dimmed accent. This covers the grip node and the
                    // two ends of the selected segment.
                    bool highlighted = i == gripIndex
                        || (subIndex >= 0 && (i == subIndex || i == subIndex + 1));
                    string text = PluginSettings.FormatElevation(point.Z);
                    // Marked nodes get a StringTable prefix before the elevation.
                    if (ContainsIndex(indices, i))
                        text = StringTable.CachedString453() + text;
                    TryDrawLabel(e, point, text, highlighted ? DisplayStyles.AccentDimColor : labelColor, Color.White, true,
                        MakeLabelKey(feature.Id, KeyCurve, i));
                }
                // Ordinary nodes are labelled through the spacing filter, except on the
                // last-selected feature, where every node is forced.
                for (int i = 0; i < count; i++)
                {
                    if (IsPriorityNode(i, last, gripIndex, subIndex, indices, null))
                        continue;
                    var point = curve.Point(i);
                    string text = PluginSettings.FormatElevation(point.Z);
                    TryDrawLabel(e, point, text, labelColor, Color.White, isLast,
                        MakeLabelKey(feature.Id, KeyCurve, i));
                }
            }
        }

        /// <summary>墙体标签：底点标签在节点下方，顶点标签在节点上方。</summary>
        private void DrawWallLabels(DrawEventArgs e, IReadOnlyList<OverlayGeometry> features)
        {
            var s = styles;
            if (!s.WallLabelsEnabled)
                return;

            // Base and top labels take their backgrounds from the wall colour and the wall offset
            // colour, both at alpha 180.
            Color baseColor = Color.FromArgb(180,
                s.WallColor.R, s.WallColor.G, s.WallColor.B);
            Color topColor = Color.FromArgb(180,
                s.WallOffsetColor.R, s.WallOffsetColor.G, s.WallOffsetColor.B);

            foreach (OverlayGeometry feature in features)
            {
                var outline = feature.Outline;
                if (outline == null)
                    continue;

                var tops = feature.ControlPoints;
                int outlineCount = outline.PointCount;
                var wall = feature.UserData as WallData;
                double scale = PluginSettings.MetersToDocScale();
                // Without WallData, a height of 1.5 (converted by scale) is used for top-label
                // elevations.
                double defaultHeight = (wall?.WallHeight ?? 1.5) * scale;
                // Per-point heights from wall.Path are used only when the array length equals the
                // outline's point count. Otherwise every top uses the single wall height.
                bool hasHeights = wall?.Path != null && wall.Path.Length == outlineCount;

                bool isEdited = LagPanel.selectedObjectId == feature.Id;
                bool isLast = IsLastSelected(feature);
                int gripIndex = isEdited ? LagPanel.selectedGripIndex : -1;
                int subIndex = isEdited ? LagPanel.selectedSubIndex : -1;

                var bases = feature.Points ?? new List<Point3d>();
                // Labels cover only indices present in both the outline and the base list.
                int count = Math.Min(outlineCount, bases.Count);
                int last = count - 1;
                int[] pointIndices = wall?.PointIndices;
                int[] faceIndices = wall?.FaceIndices;

                for (int i = 0; i < count; i++)
                {
                    var basePoint = bases[i];
                    e.Viewport.GetWorldToScreenScale(basePoint, out double pixelsPerUnit);
                    if (pixelsPerUnit <= 0)
                        continue;

                    // Labels are offset by 10 pixels in world Y: bases are shifted down and tops
                    // up, so the two labels of one node do not overlap.
                    double offset = 10 / pixelsPerUnit;
                    bool highlighted = i == gripIndex
                        || (subIndex >= 0 && (i == subIndex || i == subIndex + 1));

                    // Base labels use PointIndices and top labels use FaceIndices to decide
                    // priority and the marked prefix. A node can therefore be forced at the base
                    // but filtered at the top.
                    if (IsPriorityNode(i, last, gripIndex, subIndex, pointIndices, null))
                    {
                        var labelPoint = new Point3d(basePoint.X, basePoint.Y - offset, basePoint.Z);
                        string text = StringTable.CachedString454()
                                   + PluginSettings.FormatElevation(basePoint.Z);
                        if (ContainsIndex(pointIndices, i))
                            text = StringTable.CachedString453() + text;
                        TryDrawLabel(e, labelPoint, text, highlighted ? DisplayStyles.AccentDimColor : baseColor, Color.White,
                            true, MakeLabelKey(feature.Id, KeyWallBase, i));
                    }

                    // A top label needs a top point at this index. Its XY comes from the top
                    // point, but its Z is computed from the base.
                    if (tops != null && i < tops.Count
                        && IsPriorityNode(i, last, gripIndex, subIndex, faceIndices, null))
                    {
                        var topPoint = tops[i];
                        // Top elevation is base Z plus the per-point height or the default. For
                        // example, a base at 10 with height 1.5 and scale 1 gives a label reading
                        // 11.5.
                        double topZ = basePoint.Z + (hasHeights ? wall.Path[i] : defaultHeight);
                        var labelPoint = new Point3d(topPoint.X, topPoint.Y + offset, topZ);
                        string text = StringTable.CachedString455()
                                   + PluginSettings.FormatElevation(topZ);
                        if (ContainsIndex(faceIndices, i))
                            text = StringTable.CachedString453() + text;
                        TryDrawLabel(e, labelPoint, text, highlighted ? DisplayStyles.AccentDimColor : topColor, Color.White,
                            true, MakeLabelKey(feature.Id, KeyWallTop, i));
                    }
                }

                // Second pass for non-priority base and top labels. They pass the spacing filter
                // unless the wall is last selected.
                for (int i = 0; i < count; i++)
                {
                    var basePoint = bases[i];
                    e.Viewport.GetWorldToScreenScale(basePoint, out double pixelsPerUnit);
                    if (pixelsPerUnit <= 0)
                        continue;

                    double offset = 10 / pixelsPerUnit;
                    if (!IsPriorityNode(i, last, gripIndex, subIndex, pointIndices, null))
                    {
                        var labelPoint = new Point3d(basePoint.X, basePoint.Y - offset, basePoint.Z);
                        string text = StringTable.CachedString454()
                                   + PluginSettings.FormatElevation(basePoint.Z);
                        TryDrawLabel(e, labelPoint, text, baseColor, Color.White, isLast,
                            MakeLabelKey(feature.Id, KeyWallBase, i));
                    }

                    if (tops != null && i < tops.Count
                        && !IsPriorityNode(i, last, gripIndex, subIndex, faceIndices, null))
                    {
                        var topPoint = tops[i];
                        double topZ = basePoint.Z + (hasHeights ? wall.Path[i] : defaultHeight);
                        var labelPoint = new Point3d(topPoint.X, topPoint.Y + offset, topZ);
                        string text = StringTable.CachedString455()
                                   + PluginSettings.FormatElevation(topZ);
                        TryDrawLabel(e, labelPoint, text, topColor, Color.White,
                            isLast, MakeLabelKey(feature.Id, KeyWallTop, i));
                    }
                }
            }
        }

        // ------------------------------------------------------------------
        //  路径
        // ------------------------------------------------------------------
        private void DrawPaths(DrawEventArgs e, IReadOnlyList<OverlayGeometry> features)
        {
            var s = styles;
            foreach (OverlayGeometry feature in features)
            {
                var outline = feature.Outline;
                if (outline == null || outline.PointCount < 2)
                    continue;

                // Missing PathData falls back to a new PathData, whose ShowGrid and Indices drive
                // colours and marks.
                var path = (feature.UserData as PathData) ?? new PathData();
                bool selected = selectedIds.Contains(feature.Id);
                bool isLast = IsLastSelected(feature);
                // ShowGrid selects the dimmed "Top" colours and material.
                bool useTop = path.ShowGrid;
                var mainColor = selected ? s.PathSelectedColor :
                    (useTop ? s.PathTopColor : s.PathColor);
                var edgeColor = selected ? s.PathSelectedColor :
                    (useTop ? s.PathEdgeTopColor : s.PathEdgeColor);
                var offsetColor = selected ? s.PathSelectedColor :
                    (useTop ? s.PathOffsetTopColor : s.PathOffsetColor);

                bool isEdited = LagPanel.selectedObjectId == feature.Id;
                int gripIndex = isEdited ? LagPanel.selectedGripIndex : -1;
                int subIndex = isEdited ? LagPanel.selectedSubIndex : -1;

                // Shaded paths skip their inner, outer, trace and silhouette curves, both in the
                // halo and in the normal drawing.
                bool isShaded = feature.IsShaded;
                var inner = isShaded ? null : feature.InnerCurve;
                var outer = isShaded ? null : feature.OuterCurve;
                var trace = isShaded ? null : feature.Trace;
                var silhouette = isShaded ? null : feature.Silhouette;
                // Untagged edge and offset curves are used only when the path has a mesh. They
                // serve as the fallback when the identified or tagged lists are missing.
                var edgeCurves = feature.HasMesh ? feature.Curves : null;
                var offsetCurves = feature.HasMesh ? feature.Contours : null;

                e.Viewport.GetWorldToScreenScale(
                    outline.PointAtStart, out double pixelsPerUnit);
                double nodeRadius = pixelsPerUnit > 0 ? s.PathNodeRadius / pixelsPerUnit : 0;
                double ringRadius = pixelsPerUnit > 0 ? (s.PathNodeRadius + 4f) / pixelsPerUnit : 0;
                if (isLast && !selected)
                {
                    e.Display.DrawCurve(outline, DisplayStyles.HighlightColor,
                        s.PathThickness + 4);
                    if (inner != null)
                        e.Display.DrawCurve(inner, DisplayStyles.HighlightColor,
                            s.PathThickness + 4);
                    if (outer != null)
                        e.Display.DrawCurve(outer, DisplayStyles.HighlightColor,
                            s.PathThickness + 4);
                    if (trace != null)
                        e.Display.DrawCurve(trace, DisplayStyles.HighlightColor,
                            s.PathThickness + 4);
                    if (silhouette != null)
                        e.Display.DrawCurve(silhouette, DisplayStyles.HighlightColor,
                            s.PathThickness + 4);
                    mainColor = Color.White;
                    edgeColor = Color.White;
                    offsetColor = Color.White;
                }

                if (subIndex >= 0 && subIndex < outline.PointCount - 1)
                    e.Display.DrawLine(outline.Point(subIndex),
                        outline.Point(subIndex + 1), DisplayStyles.AccentColor,
                        s.PathThickness + 4);

                e.Display.DrawCurve(outline, mainColor, s.PathThickness);
                // Path nodes use PathData.Indices as marked nodes, so marked vertices are always
                // drawn.
                DrawNodes(e, outline, gripIndex, subIndex, nodeRadius, ringRadius, mainColor, path.Indices, null);
                if (inner != null)
                    e.Display.DrawCurve(inner, edgeColor, s.PathThickness);
                if (outer != null)
                    e.Display.DrawCurve(outer, edgeColor, s.PathThickness);
                if (trace != null)
                    e.Display.DrawCurve(trace, offsetColor, s.PathThickness);
                if (silhouette != null)
                    e.Display.DrawCurve(silhouette, offsetColor, s.PathThickness);

                // 有网格时按所属要素着色各段边线；否则使用统一的边线颜色。
                if (feature.HasMesh && feature.IdentifiedCurves != null)
                {
                    // Each identified segment is coloured by the path whose id it carries, not by
                    // this feature, so shared edges reflect their owner's selection state.
                    foreach ((Guid id, PolylineCurve segment) in feature.IdentifiedCurves)
                        e.Display.DrawCurve(segment,
                            GetPathSegmentColor(id, false),
                            s.PathThickness);
                }
                else if (edgeCurves != null)
                {
                    foreach (PolylineCurve segment in edgeCurves)
                        e.Display.DrawCurve(segment, edgeColor, s.PathThickness);
                }
                // Tagged offset segments use the owner's offset colour set. Without them,
                // offsetCurves are drawn in this feature's offset colour.
                if (feature.HasMesh && feature.TaggedCurves != null)
                {
                    foreach ((Guid id, PolylineCurve segment) in feature.TaggedCurves)
                        e.Display.DrawCurve(segment,
                            GetPathSegmentColor(id, true),
                            s.PathThickness);
                }
                else if (offsetCurves != null)
                {
                    foreach (PolylineCurve segment in offsetCurves)
                        e.Display.DrawCurve(segment, offsetColor, s.PathThickness);
                }
                // GetActiveMesh picks the mesh to shade. Null means no mesh is drawn.
                var mesh = feature.GetActiveMesh();
                if (mesh != null)
                    e.Display.DrawMeshShaded(mesh,
                        useTop ? s.PathTopMaterial : s.PathMaterial);
            }
        }

        /// <summary>路径分段边线的颜色：选中 / 最近选中 / 按所属路径的样式。</summary>
        private Color GetPathSegmentColor(Guid id, bool offset)
        {
            var s = styles;
            // Priority order: selected, then last selected (white), then the owning path's
            // ShowGrid choice. An unknown id falls back to the non-top colours.
            if (selectedIds.Contains(id))
                return s.PathSelectedColor;
            if (LagPanel.lastSelectionId == id)
                return Color.White;
            bool useTop = (TerrainFeatureManager.Instance.GetFeature(id)?.UserData as PathData)?.ShowGrid ?? false;
            return offset
                ? (useTop ? s.PathOffsetTopColor : s.PathOffsetColor)
                : (useTop ? s.PathEdgeTopColor : s.PathEdgeColor);
        }

        private void DrawStairLabels(DrawEventArgs e, IReadOnlyList<OverlayGeometry> features)
        {
            var s = styles;
            if (!s.StairLabelsEnabled)
                return;

            // The stair label background is the stair colour at alpha 180.
            Color labelColor = Color.FromArgb(180, s.StairColor.R, s.StairColor.G, s.StairColor.B);
            foreach (OverlayGeometry feature in features)
            {
                var curve = feature.Outline;
                if (curve == null)
                    continue;

                bool isEdited = LagPanel.selectedObjectId == feature.Id;
                int gripIndex = isEdited ? LagPanel.selectedGripIndex : -1;
                int subIndex = isEdited ? LagPanel.selectedSubIndex : -1;
                // The heights of the first and last points decide which endpoint prefix each end
                // gets.
                int last = curve.PointCount - 1;
                double startZ = curve.Point(0).Z;
                double endZ = curve.Point(last).Z;
                for (int i = 0; i < curve.PointCount; i++)
                {
                    if (!IsPriorityNode(i, last, gripIndex, subIndex, null, null))
                        continue;
                    var point = curve.Point(i);
                    bool highlighted = i == gripIndex || (subIndex >= 0 && (i == subIndex || i == subIndex + 1));
                    string prefix = StringTable.GetString128();
                    // The higher endpoint gets one prefix string and the lower endpoint the other.
                    // On equal heights the start counts as higher. Intermediate priority nodes
                    // keep the GetString128 prefix.
                    if (i == 0 || i == last)
                        prefix = (i == 0 && startZ >= endZ) || (i == last && endZ > startZ)
                            ? StringTable.CachedString457()
                            : StringTable.CachedString456();
                    string text = prefix + PluginSettings.FormatElevation(point.Z);
                    TryDrawLabel(e, point, text, highlighted ? DisplayStyles.AccentDimColor : labelColor, Color.White, true,
                        MakeLabelKey(feature.Id, KeyStair, i));
                }
                bool isLast = IsLastSelected(feature);
                // Non-priority stair nodes show only the elevation. They are forced only when the
                // stair is last selected.
                for (int i = 0; i < curve.PointCount; i++)
                {
                    if (IsPriorityNode(i, last, gripIndex, subIndex, null, null))
                        continue;
                    var point = curve.Point(i);
                    string text = PluginSettings.FormatElevation(point.Z);
                    TryDrawLabel(e, point, text, labelColor, Color.White, isLast,
                        MakeLabelKey(feature.Id, KeyStair, i));
                }
            }
        }

        private void DrawPathLabels(DrawEventArgs e, IReadOnlyList<OverlayGeometry> features)
        {
            var s = styles;
            if (!s.PathLabelsEnabled)
                return;

            Color labelColor = Color.FromArgb(180, s.PathColor.R, s.PathColor.G, s.PathColor.B);
            foreach (OverlayGeometry feature in features)
            {
                var curve = feature.Outline;
                if (curve == null)
                    continue;

                bool isEdited = LagPanel.selectedObjectId == feature.Id;
                int gripIndex = isEdited ? LagPanel.selectedGripIndex : -1;
                int subIndex = isEdited ? LagPanel.selectedSubIndex : -1;
                int last = curve.PointCount - 1;
                // Unlike the other routines, path labels cover only the endpoints and marked
                // nodes. Unmarked intermediate nodes, including a grip-selected one, get no label
                // here.
                int[] indices = (feature.UserData as PathData)?.Indices;
                // Starts with both endpoints unmarked. For a one-point path, both entries are
                // index 0.
                var nodes = new List<(int Index, bool Marked)> { (0, false), (last, false) };
                if (indices != null)
                {
                    foreach (int index in indices)
                    {
                        // Marked indices at or beyond the ends are dropped, because the endpoints
                        // are already listed. A repeated index adds another entry.
                        if (index > 0 && index < last)
                            nodes.Add((index, true));
                    }
                }
                // Sorting by index fixes the registration order, so labels are placed from the
                // start of the path to its end.
                nodes.Sort((x, y) => x.Index.CompareTo(y.Index));
                foreach ((int index, bool marked) in nodes)
                {
                    var point = curve.Point(index);
                    bool highlighted = index == gripIndex || (subIndex >= 0 && (index == subIndex || index == subIndex + 1));
                    string text = PluginSettings.FormatElevation(point.Z);
                    if (marked)
                        text = StringTable.CachedString453() + text;
                    // Every path label is forced and registered. Marked nodes get the same
                    // StringTable prefix used for other marked nodes.
                    TryDrawLabel(e, point, text, highlighted ? DisplayStyles.AccentDimColor : labelColor, Color.White, true,
                        MakeLabelKey(feature.Id, KeyPath, index));
                }
            }
        }

        // ------------------------------------------------------------------
        //  坡道
        // ------------------------------------------------------------------
        private void DrawRamps(DrawEventArgs e, IReadOnlyList<OverlayGeometry> features)
        {
            // Ramps have their own try/catch. An exception stops the remaining ramps but lets
            // PostDrawObjects carry on to the labels.
            try
            {
                var s = styles;
                foreach (OverlayGeometry feature in features)
                {
                    var outline = feature.Outline;
                    if (outline == null || outline.PointCount < 2)
                        continue;

                    // Missing RampData falls back to a new RampData.
                    var ramp = feature.UserData as RampData;
                    if (ramp == null)
                        ramp = new RampData();
                    bool selected = selectedIds.Contains(feature.Id);
                    bool isLast = IsLastSelected(feature);
                    // IncludeStart selects the dimmed "Top" colours and material.
                    bool useTop = ramp.IncludeStart;
                    var mainColor = selected ? s.RampSelectedColor :
                        (useTop ? s.RampTopColor : s.RampColor);
                    var edgeColor = selected ? s.RampSelectedColor :
                        (useTop ? s.RampEdgeTopColor : s.RampEdgeColor);
                    var offsetColor = selected ? s.RampSelectedColor :
                        (useTop ? s.RampOffsetTopColor : s.RampOffsetColor);

                    bool isEdited = LagPanel.selectedObjectId == feature.Id;
                    int gripIndex = isEdited ? LagPanel.selectedGripIndex : -1;
                    int subIndex = isEdited ? LagPanel.selectedSubIndex : -1;

                    var inner = feature.InnerCurve;
                    var outer = feature.OuterCurve;
                    var trace = feature.Trace;
                    var silhouette = feature.Silhouette;

                    e.Viewport.GetWorldToScreenScale(
                        outline.PointAtStart, out double pixelsPerUnit);
                    double nodeRadius = pixelsPerUnit > 0 ? s.RampNodeRadius / pixelsPerUnit : 0;
                    double ringRadius = pixelsPerUnit > 0 ? (s.RampNodeRadius + 4f) / pixelsPerUnit : 0;
                    if (isLast && !selected)
                    {
                        e.Display.DrawCurve(outline, DisplayStyles.HighlightColor,
                            s.RampThickness + 4);
                        if (inner != null)
                            e.Display.DrawCurve(inner, DisplayStyles.HighlightColor,
                                s.RampThickness + 4);
                        if (outer != null)
                            e.Display.DrawCurve(outer, DisplayStyles.HighlightColor,
                                s.RampThickness + 4);
                        if (trace != null)
                            e.Display.DrawCurve(trace, DisplayStyles.HighlightColor,
                                s.RampThickness + 4);
                        if (silhouette != null)
                            e.Display.DrawCurve(silhouette, DisplayStyles.HighlightColor,
                                s.RampThickness + 4);
                        mainColor = Color.White;
                        edgeColor = Color.White;
                        offsetColor = Color.White;
                    }

                    if (subIndex >= 0 && subIndex < outline.PointCount - 1)
                        e.Display.DrawLine(outline.Point(subIndex),
                            outline.Point(subIndex + 1), DisplayStyles.AccentColor,
                            s.RampThickness + 4);

                    e.Display.DrawCurve(outline, mainColor, s.RampThickness);
                    DrawNodes(e, outline, gripIndex, subIndex, nodeRadius, ringRadius, mainColor, null, null);
                    if (inner != null)
                        e.Display.DrawCurve(inner, edgeColor, s.RampThickness);
                    if (outer != null)
                        e.Display.DrawCurve(outer, edgeColor, s.RampThickness);
                    if (trace != null)
                        e.Display.DrawCurve(trace, offsetColor, s.RampThickness);
                    if (silhouette != null)
                        e.Display.DrawCurve(silhouette, offsetColor, s.RampThickness);

                    // All three optional meshes share one material, chosen by the IncludeStart
                    // flag.
                    if (feature.WireMesh != null)
                        e.Display.DrawMeshShaded(feature.WireMesh, useTop ? s.RampTopMaterial : s.RampMaterial);
                    if (feature.MeshB != null)
                        e.Display.DrawMeshShaded(feature.MeshB, useTop ? s.RampTopMaterial : s.RampMaterial);
                    if (feature.ProxyMesh != null)
                        e.Display.DrawMeshShaded(feature.ProxyMesh, useTop ? s.RampTopMaterial : s.RampMaterial);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is written, after a StringTable prefix.
                RhinoApp.WriteLine(StringTable.CachedString458() + ex.Message);
            }
        }

        /// <summary>编辑模式期间的简化绘制：只画墙、台阶、路径、坡道的轮廓。</summary>
        private void DrawSimplified(DrawEventArgs e, TerrainFeatureManager manager)
        {
            // Used only while an edit mode is active. It draws everything at a fixed 4 px width in
            // the base colours, with no selection colours, nodes, labels or meshes.
            try
            {
                var s = styles;
                // Walls draw their outline and, with at least two tops, their top polyline.
                foreach (OverlayGeometry wall in manager.Walls)
                {
                    if (wall.Outline != null && wall.Outline.PointCount >= 2)
                    {
                        e.Display.DrawCurve(wall.Outline, s.WallColor, 4);
                        if (wall.ControlPoints != null && wall.ControlPoints.Count >= 2)
                            e.Display.DrawPolyline(wall.ControlPoints, s.WallOffsetColor, 4);
                    }
                }
                // Stairs, paths and ramps share the outline helper and show only their main and
                // edge curves.
                DrawOutlines(manager.Stairs, s.StairColor, s.StairEdgeColor);
                DrawOutlines(manager.Paths, s.PathColor, s.PathEdgeColor);
                DrawOutlines(manager.Ramps, s.RampColor, s.RampEdgeColor);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine(StringTable.CachedString459() + ex.Message);
            }

            // The local function captures e from the enclosing method. It is called from inside
            // the try, so its exceptions are caught there too.
            void DrawOutlines(IReadOnlyList<OverlayGeometry> features, Color mainColor, Color edgeColor)
            {
                foreach (OverlayGeometry feature in features)
                {
                    if (feature.Outline != null && feature.Outline.PointCount >= 2)
                    {
                        e.Display.DrawCurve(feature.Outline, mainColor, 4);
                        if (feature.InnerCurve != null)
                            e.Display.DrawCurve(feature.InnerCurve, edgeColor, 4);
                        if (feature.OuterCurve != null)
                            e.Display.DrawCurve(feature.OuterCurve, edgeColor, 4);
                    }
                }
            }
        }

        /// <summary>坡道标签：端点高程与中点处的坡度（百分比或比例）。</summary>
        private void DrawRampLabels(DrawEventArgs e, IReadOnlyList<OverlayGeometry> features)
        {
            var s = styles;
            if (!s.RampLabelsEnabled)
                return;

            // The ramp label background is the ramp colour at alpha 180.
            Color labelColor = Color.FromArgb(180, s.RampColor.R, s.RampColor.G, s.RampColor.B);
            foreach (OverlayGeometry feature in features)
            {
                var curve = feature.Outline;
                if (curve == null)
                    continue;

                bool isEdited = LagPanel.selectedObjectId == feature.Id;
                int gripIndex = isEdited ? LagPanel.selectedGripIndex : -1;
                int subIndex = isEdited ? LagPanel.selectedSubIndex : -1;
                int last = curve.PointCount - 1;
                double startZ = curve.Point(0).Z;
                double endZ = curve.Point(last).Z;
                for (int i = 0; i < curve.PointCount; i++)
                {
                    if (!IsPriorityNode(i, last, gripIndex, subIndex, null, null))
                        continue;
                    var point = curve.Point(i);
                    bool highlighted = i == gripIndex || (subIndex >= 0 && (i == subIndex || i == subIndex + 1));
                    string prefix = StringTable.GetString128();
                    // Same endpoint rule as stairs: the higher end, or the start when the heights
                    // are equal, gets one string and the lower end the other, but from a different
                    // pair of StringTable entries.
                    if (i == 0 || i == last)
                        prefix = (i == 0 && startZ >= endZ) || (i == last && endZ > startZ)
                            ? StringTable.CachedString461()
                            : StringTable.CachedString460();
                    string text = prefix + PluginSettings.FormatElevation(point.Z);
                    TryDrawLabel(e, point, text, highlighted ? DisplayStyles.AccentDimColor : labelColor, Color.White, true,
                        MakeLabelKey(feature.Id, KeyRamp, i));
                }
                bool isLast = IsLastSelected(feature);
                for (int i = 0; i < curve.PointCount; i++)
                {
                    if (IsPriorityNode(i, last, gripIndex, subIndex, null, null))
                        continue;
                    var point = curve.Point(i);
                    string text = PluginSettings.FormatElevation(point.Z);
                    TryDrawLabel(e, point, text, labelColor, Color.White, isLast,
                        MakeLabelKey(feature.Id, KeyRamp, i));
                }
                // The grade label is built from the first and last points only, so intermediate
                // vertices do not affect it.
                if (curve.PointCount >= 2)
                {
                    var start = curve.Point(0);
                    var end = curve.Point(last);
                    // The label is anchored at the straight-line midpoint of start and end, which
                    // need not lie on a bent outline.
                    var middle = new Point3d((start.X + end.X) * 0.5, (start.Y + end.Y) * 0.5, (start.Z + end.Z) * 0.5);
                    if (!PolygonCache.IsOutside(middle, exclusionBounds)
                        && ViewportMath.TryProjectToScreen(e.Viewport, middle, out Point2d screen))
                    {
                        double dx = end.X - start.X;
                        double dy = end.Y - start.Y;
                        // Run is the horizontal distance and rise the absolute height difference,
                        // so ramps up and down give the same grade.
                        double run = Math.Sqrt(dx * dx + dy * dy);
                        double rise = Math.Abs(end.Z - start.Z);
                        // Grade is in percent. For example, start (0,0,0) and end (20,0,1) give
                        // run 20 and rise 1, so a grade of 5. Runs of 1e-9 or less give 0 to avoid
                        // dividing by zero.
                        double grade = run > 1e-09 ? rise / run * 100 : 0;
                        bool useRatio = PluginSettings.Instance.General.RatioGrading;
                        string text;
                        // Grades under 0.001 get a fixed text. Otherwise the text is either the
                        // percentage or, in ratio mode, 100 / grade with a prefix, which gives 20
                        // for a grade of 5. All formats and suffixes come from StringTable.
                        if (grade < 0.001)
                            text = StringTable.CachedString441();
                        else if (!useRatio)
                            text = grade.ToString(StringTable.GetString51()) + StringTable.GetString52();
                        else
                            text = StringTable.GetString53() + (100 / grade).ToString(StringTable.GetString54());
                        // The grade label is always registered and drawn, without a spacing test.
                        // Later unforced labels must keep clear of it.
                        labelFilter.RegisterKeyed(screen, MakeLabelKey(feature.Id, KeyRampGrade, 0));
                        e.Display.DrawDot(middle, text, labelColor, Color.White);
                    }
                }
            }
        }

        // ------------------------------------------------------------------
        //  样式缓存
        // ------------------------------------------------------------------
        private class DisplayStyles
        {
            /// <summary>
            /// Settings converted once into ready-to-draw values: parsed colours, pixel sizes and
            /// materials. A new instance replaces the old one whenever the settings version
            /// changes, and nothing modifies an instance after construction.
            /// </summary>
            public Color SpotHeightColor;
            public Color SpotHeightSelectedColor;
            public Color SpotHeightFixedColor;
            public Color SpotHeightLabelColor;
            public int SpotCrossHalfSize;
            public int SpotNodeRadius;
            public int SpotFixedNodeRadius;
            public bool SpotLabelsEnabled;
            public int SpotLabelFontSize;
            public LineStyle BreakLineStyle;
            public LineStyle BoundaryStyle;
            public LineStyle HoleStyle;
            public LineStyle PadStyle;
            public int RegionThickness;
            public Color RegionSelectedColor;
            public Color RegionColor;
            public Color RegionRejectedColor;
            public float RegionRejectedMarkerRadius;
            public Color WallColor;
            public Color WallSelectedColor;
            public Color WallTopColor;
            public Color WallOffsetColor;
            public Color WallOffsetTopColor;
            public Color WallLabelColor;
            public int WallThickness;
            public float WallNodeRadius;
            public bool WallLabelsEnabled;
            public int WallLabelFontSize;
            public DisplayMaterial WallMaterial;
            public DisplayMaterial WallTopMaterial;
            public LineStyle WallStyle;
            public Color StairColor;
            public Color StairSelectedColor;
            public Color StairTopColor;
            public Color StairEdgeColor;
            public Color StairEdgeTopColor;
            public Color StairOffsetColor;
            public Color StairOffsetTopColor;
            public Color StairLabelColor;
            public int StairThickness;
            public float StairNodeRadius;
            public bool StairLabelsEnabled;
            public int StairLabelFontSize;
            public DisplayMaterial StairMaterial;
            public DisplayMaterial StairTopMaterial;
            public Color PathColor;
            public Color PathSelectedColor;
            public Color PathTopColor;
            public Color PathEdgeColor;
            public Color PathEdgeTopColor;
            public Color PathOffsetColor;
            public Color PathOffsetTopColor;
            public Color PathLabelColor;
            public int PathThickness;
            public float PathNodeRadius;
            public bool PathLabelsEnabled;
            public int PathLabelFontSize;
            public DisplayMaterial PathMaterial;
            public DisplayMaterial PathTopMaterial;
            public Color RampColor;
            public Color RampSelectedColor;
            public Color RampTopColor;
            public Color RampEdgeColor;
            public Color RampEdgeTopColor;
            public Color RampOffsetColor;
            public Color RampOffsetTopColor;
            public Color RampLabelColor;
            public int RampThickness;
            public float RampNodeRadius;
            public bool RampLabelsEnabled;
            public int RampLabelFontSize;
            public DisplayMaterial RampMaterial;
            public DisplayMaterial RampTopMaterial;

            /// <summary>
            /// Builds a LineStyle from hex strings. TopColor is the dimmed base colour, and the
            /// label colour setting is stored in OffsetColor. ColorTranslator.FromHtml throws on
            /// text it cannot parse, which PostDrawObjects then catches.
            /// </summary>
            private static LineStyle CreateStyle(string colorHex, string selectedHex, string labelHex,
                int thickness, float nodeRadius, bool labelsEnabled, int labelFontSize)
            {
                Color color = ColorTranslator.FromHtml(colorHex);
                LineStyle style = default(LineStyle);
                style.Color = color;
                style.TopColor = DimColor(color);
                style.SelectedColor = ColorTranslator.FromHtml(selectedHex);
                style.OffsetColor = ColorTranslator.FromHtml(labelHex);
                style.Thickness = thickness;
                style.NodeRadius = nodeRadius;
                style.LabelsEnabled = labelsEnabled;
                style.LabelFontSize = labelFontSize;
                return style;
            }

            /// <summary>
            /// Creates a two-sided material with the same front and back diffuse colour and 40%
            /// transparency, so meshes stay see-through from both sides.
            /// </summary>
            private static DisplayMaterial CreateMaterial(Color color)
            {
                return new DisplayMaterial
                {
                    Diffuse = color,
                    BackDiffuse = color,
                    IsTwoSided = true,
                    Transparency = 0.4
                };
            }

            /// <summary>
            /// Reads every section of the settings. Each "Top" colour is derived with DimColor
            /// rather than read from the settings, and materials are built from the already parsed
            /// colours.
            /// </summary>
            public DisplayStyles(PluginSettings settings)
            {
                var spot = settings.SpotHeight;
                SpotHeightColor = ColorTranslator.FromHtml(spot.Color);
                SpotHeightSelectedColor = ColorTranslator.FromHtml(spot.SelectedColor);
                SpotHeightFixedColor = ColorTranslator.FromHtml(spot.FixedColor);
                SpotHeightLabelColor = ColorTranslator.FromHtml(spot.LabelColor);
                SpotCrossHalfSize = spot.CrossHalfSize;
                SpotNodeRadius = spot.NodeRadius;
                SpotFixedNodeRadius = spot.FixedNodeRadius;
                SpotLabelsEnabled = spot.LabelsEnabled;
                SpotLabelFontSize = spot.LabelFontSize;

                BreakLineStyle = CreateStyle(
                    settings.BreakLine.Color, settings.BreakLine.SelectedColor, settings.BreakLine.LabelColor,
                    settings.BreakLine.Thickness, settings.BreakLine.NodeRadius,
                    settings.BreakLine.LabelsEnabled, settings.BreakLine.LabelFontSize);
                BoundaryStyle = CreateStyle(
                    settings.Boundary.Color, settings.Boundary.SelectedColor, settings.Boundary.LabelColor,
                    settings.Boundary.Thickness, settings.Boundary.NodeRadius,
                    settings.Boundary.LabelsEnabled, settings.Boundary.LabelFontSize);
                HoleStyle = CreateStyle(
                    settings.Hole.Color, settings.Hole.SelectedColor, settings.Hole.LabelColor,
                    settings.Hole.Thickness, settings.Hole.NodeRadius,
                    settings.Hole.LabelsEnabled, settings.Hole.LabelFontSize);
                PadStyle = CreateStyle(
                    settings.Pad.Color, settings.Pad.SelectedColor, settings.Pad.LabelColor,
                    settings.Pad.Thickness, settings.Pad.NodeRadius,
                    settings.Pad.LabelsEnabled, settings.Pad.LabelFontSize);

                var region = settings.MaterialRegion;
                RegionThickness = region.Thickness;
                RegionSelectedColor = ColorTranslator.FromHtml(region.SelectedColor);
                RegionColor = ColorTranslator.FromHtml(region.Color);
                RegionRejectedColor = ColorTranslator.FromHtml(region.RejectedColor);
                RegionRejectedMarkerRadius = region.RejectedMarkerRadius;

                var wall = settings.Wall;
                WallColor = ColorTranslator.FromHtml(wall.Color);
                WallSelectedColor = ColorTranslator.FromHtml(wall.SelectedColor);
                // The top colour and top material come from the parsed base colour, so changing
                // the wall colour setting changes both.
                WallTopColor = DimColor(WallColor);
                WallOffsetColor = ColorTranslator.FromHtml(wall.OffsetColor);
                WallOffsetTopColor = DimColor(WallOffsetColor);
                WallLabelColor = ColorTranslator.FromHtml(wall.LabelColor);
                WallThickness = wall.Thickness;
                WallNodeRadius = wall.NodeRadius;
                WallLabelsEnabled = wall.LabelsEnabled;
                WallLabelFontSize = wall.LabelFontSize;
                WallMaterial = CreateMaterial(WallColor);
                WallTopMaterial = CreateMaterial(WallTopColor);
                // WallStyle is built from the same wall settings through CreateStyle, so its
                // colours match the individual wall fields.
                WallStyle = CreateStyle(
                    wall.Color, wall.SelectedColor, wall.LabelColor,
                    wall.Thickness, wall.NodeRadius,
                    wall.LabelsEnabled, wall.LabelFontSize);

                var stair = settings.Stair;
                StairColor = ColorTranslator.FromHtml(stair.Color);
                StairSelectedColor = ColorTranslator.FromHtml(stair.SelectedColor);
                StairTopColor = DimColor(StairColor);
                StairEdgeColor = ColorTranslator.FromHtml(stair.EdgeColor);
                StairEdgeTopColor = DimColor(StairEdgeColor);
                StairOffsetColor = ColorTranslator.FromHtml(stair.OffsetColor);
                StairOffsetTopColor = DimColor(StairOffsetColor);
                StairLabelColor = ColorTranslator.FromHtml(stair.LabelColor);
                StairThickness = stair.Thickness;
                StairNodeRadius = stair.NodeRadius;
                StairLabelsEnabled = stair.LabelsEnabled;
                StairLabelFontSize = stair.LabelFontSize;
                StairMaterial = CreateMaterial(StairColor);
                StairTopMaterial = CreateMaterial(StairTopColor);

                var path = settings.Path;
                PathColor = ColorTranslator.FromHtml(path.Color);
                PathSelectedColor = ColorTranslator.FromHtml(path.SelectedColor);
                PathTopColor = DimColor(PathColor);
                PathEdgeColor = ColorTranslator.FromHtml(path.EdgeColor);
                PathEdgeTopColor = DimColor(PathEdgeColor);
                PathOffsetColor = ColorTranslator.FromHtml(path.OffsetColor);
                PathOffsetTopColor = DimColor(PathOffsetColor);
                PathLabelColor = ColorTranslator.FromHtml(path.LabelColor);
                PathThickness = path.Thickness;
                PathNodeRadius = path.NodeRadius;
                PathLabelsEnabled = path.LabelsEnabled;
                PathLabelFontSize = path.LabelFontSize;
                PathMaterial = CreateMaterial(PathColor);
                PathTopMaterial = CreateMaterial(PathTopColor);

                var ramp = settings.Ramp;
                RampColor = ColorTranslator.FromHtml(ramp.Color);
                RampSelectedColor = ColorTranslator.FromHtml(ramp.SelectedColor);
                RampTopColor = DimColor(RampColor);
                RampEdgeColor = ColorTranslator.FromHtml(ramp.EdgeColor);
                RampEdgeTopColor = DimColor(RampEdgeColor);
                RampOffsetColor = ColorTranslator.FromHtml(ramp.OffsetColor);
                RampOffsetTopColor = DimColor(RampOffsetColor);
                RampLabelColor = ColorTranslator.FromHtml(ramp.LabelColor);
                RampThickness = ramp.Thickness;
                RampNodeRadius = ramp.NodeRadius;
                RampLabelsEnabled = ramp.LabelsEnabled;
                RampLabelFontSize = ramp.LabelFontSize;
                RampMaterial = CreateMaterial(RampColor);
                RampTopMaterial = CreateMaterial(RampTopColor);
            }

            /// <summary>
            /// Semi-transparent white (alpha 200), drawn as the wider halo under last-selected
            /// features.
            /// </summary>
            public static readonly Color HighlightColor = Color.FromArgb(200, 255, 255, 255);
            public static readonly Color AccentColor = Color.FromArgb(255, 100, 220, 255);
            /// <summary>
            /// The accent colour at alpha 180, used as the label background for highlighted nodes.
            /// </summary>
            public static readonly Color AccentDimColor = Color.FromArgb(180, AccentColor.R, AccentColor.G, AccentColor.B);
            public static readonly Color OutlineColor = Color.FromArgb(255, 20, 30, 80);
        }

        /// <summary>
        /// A value type, so each copy passed to the drawing methods is independent of the cached
        /// style.
        /// </summary>
        private struct LineStyle
        {
            public Color Color;
            public Color TopColor;
            public Color SelectedColor;
            public Color OffsetColor;
            public int Thickness;
            public float NodeRadius;
            public bool LabelsEnabled;
            public int LabelFontSize;
        }
    }
}
