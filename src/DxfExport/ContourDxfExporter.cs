/*
 * Converts overlay geometry into netDxf entities and adds them to a DxfDocument: open and closed
 * 2D polylines, dashed loops, hatches, plain lines, arrow-shaped slope indicators and spot-height
 * block inserts. Each public method takes a list of overlays and returns at once on null or empty
 * input. Points are flattened to X and Y, and Z survives only as the text of spot-height labels.
 * Shaded overlays that have a mesh contribute their Curves and Contours loops. Other overlays are
 * treated as bands bounded by InnerCurve and OuterCurve, or Trace and Silhouette, which are
 * stitched into one closed ring. Spot heights are placed by FindGradeBreaks, which keeps the
 * endpoints plus points where slope percent drifts past the configured tolerance, and
 * AddCornerSpotHeights adds turn detection for closed loops.
 */
using System;
using System.Collections.Generic;
using App.Contours;
using App.Resources;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using netDxf;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Tables;
using Rhino.Geometry;

namespace DxfExport;

/// <summary>
/// Writes contour overlay geometry to a DXF drawing: outline and band
/// polylines, dashed contours, hatches, slope indicators, connecting lines
/// and spot-height labels.
/// </summary>
public static class ContourDxfExporter
{
    /// <summary>
    /// Places one spot-height insert at each overlay's Origin and skips overlays without one. The
    /// label text comes from SpotHeightData in UserData when that object is present.
    /// </summary>
    public static void AddSpotHeightsFromPoints(DxfDocument document, IReadOnlyList<OverlayGeometry> overlays, Block labelBlock, Layer labelLayer, PluginSettings.ExportSettings settings)
    {
        if (overlays == null || overlays.Count == 0) return;

        foreach (var overlay in overlays)
        {
            if (overlay.Origin.HasValue)
            {
                Point3d origin = overlay.Origin.Value;
                string? label = (overlay.UserData as SpotHeightData)?.Label;
                // Blank or whitespace labels become null, so AddSpotHeight writes only the
                // elevation and never a separator with nothing in front of it.
                if (string.IsNullOrWhiteSpace(label))
                    label = null;
                AddSpotHeight(document, labelBlock, labelLayer, origin.X, origin.Y, origin.Z, settings.SpotHeightDecimals, label);
            }
        }
    }

    /// <summary>
    /// Writes each overlay's Outline as a 2D polyline that is closed only if the curve itself
    /// reports IsClosed. Overlays without an Outline, or with fewer than two points, add nothing.
    /// </summary>
    public static void AddContourPolylines(
        DxfDocument document,
        IReadOnlyList<OverlayGeometry> overlays,
        Layer layer)
    {
        if (overlays == null || overlays.Count == 0) return;

        foreach (var overlay in overlays)
        {
            if (overlay.Outline == null) continue;

            var pline = CreatePolyline(overlay.Outline, layer);
            if (pline != null)
                document.Entities.Add(pline);
        }
    }

    /// <summary>
    /// Curves that are neither a PolylineCurve nor convertible through TryGetPolyline are dropped
    /// without notice, so smooth curves produce no entity.
    /// </summary>
    public static void AddCurvePolylines(DxfDocument document, Curve[] curves, Layer layer)
    {
        if (curves == null || curves.Length == 0) return;

        foreach (var curve in curves)
        {
            var pline = CreatePolylineFromCurve(curve, layer);
            if (pline != null)
                document.Entities.Add(pline);
        }
    }

    /// <summary>
    /// Emits one closed band per overlay, made from Outline and ControlPoints. Overlays where those
    /// two point counts differ are skipped inside CreateBandPolyline.
    /// </summary>
    public static void AddPolylines(
        DxfDocument document,
        IReadOnlyList<OverlayGeometry> overlays,
        Layer layer)
    {
        if (overlays == null || overlays.Count == 0) return;

        foreach (var overlay in overlays)
        {
            var pline = CreateBandPolyline(overlay, layer);
            if (pline != null)
                document.Entities.Add(pline);
        }
    }

    /// <summary>
    /// For shaded overlays, each loop in Curves becomes its own closed polyline, but only when the
    /// overlay also has a mesh. A shaded overlay without a mesh adds nothing, because the band
    /// branch is reached only when IsShaded is false.
    /// </summary>
    public static void AddBoundaryPolylines(
        DxfDocument document,
        IReadOnlyList<OverlayGeometry> overlays,
        Layer layer)
    {
        if (overlays == null || overlays.Count == 0) return;

        foreach (var overlay in overlays)
        {
            if (overlay.IsShaded)
            {
                if (overlay.HasMesh && overlay.Curves != null)
                {
                    // The foreach casts every element to PolylineCurve, so an element of another
                    // curve type would throw InvalidCastException.
                    foreach (PolylineCurve loop in overlay.Curves)
                    {
                        var pline = CreateClosedLoop(loop, layer);
                        if (pline != null)
                            document.Entities.Add(pline);
                    }
                }
            }
            else if (overlay.InnerCurve != null && overlay.OuterCurve != null && overlay.InnerCurve.PointCount >= 2 && overlay.OuterCurve.PointCount >= 2)
            {
                // Inner runs forward and outer runs backward, closing the band into one ring. Both
                // curves were required to have at least two points.
                var pline = CreateClosedPolyline(overlay.InnerCurve, overlay.OuterCurve, layer);
                if (pline != null)
                    document.Entities.Add(pline);
            }
        }
    }

    /// <summary>
    /// Uses the same selection as AddBoundaryPolylines, but reads Contours for shaded overlays and
    /// Trace and Silhouette for bands, and draws every result dashed.
    /// </summary>
    public static void AddDashedPolylines(
        DxfDocument document,
        IReadOnlyList<OverlayGeometry> overlays,
        Layer layer)
    {
        if (overlays == null || overlays.Count == 0) return;

        foreach (var overlay in overlays)
        {
            if (overlay.IsShaded)
            {
                if (overlay.HasMesh && overlay.Contours != null)
                {
                    foreach (PolylineCurve loop in overlay.Contours)
                    {
                        var pline = CreateClosedLoop(loop, layer);
                        if (pline != null)
                        {
                            // The linetype is set on the entity, so it overrides whatever linetype
                            // the layer carries.
                            pline.Linetype = Linetype.Dashed;
                            document.Entities.Add(pline);
                        }
                    }
                }
            }
            else if (overlay.Trace != null && overlay.Silhouette != null && overlay.Trace.PointCount >= 2 && overlay.Silhouette.PointCount >= 2)
            {
                var pline = CreateClosedPolyline(overlay.Trace, overlay.Silhouette, layer);
                if (pline != null)
                {
                    pline.Linetype = Linetype.Dashed;
                    document.Entities.Add(pline);
                }
            }
        }
    }

    /// <summary>
    /// Puts unlabelled spot heights at the grade breaks of each Outline. The first and last points
    /// are always included.
    /// </summary>
    public static void AddSpotHeightsAlongCurves(
        DxfDocument document,
        IReadOnlyList<OverlayGeometry> overlays,
        Block labelBlock,
        Layer labelLayer,
        PluginSettings.ExportSettings settings)
    {
        if (overlays == null || overlays.Count == 0) return;

        // The tolerance is measured in slope-percent points, because it is compared against
        // differences between SlopePercent results.
        double localTol = settings.CurveSpotHeightTolerance;

        foreach (var overlay in overlays)
        {
            var outline = overlay.Outline;
            if (outline == null || outline.PointCount < 2) continue;

            // The lambda reads outline points by index only when FindGradeBreaks asks for them, so
            // no point array is copied.
            foreach (int idx in FindGradeBreaks(outline.PointCount, i => outline.Point(i), localTol))
            {
                Point3d p = outline.Point(idx);
                AddSpotHeight(document, labelBlock, labelLayer, p.X, p.Y, p.Z, settings.SpotHeightDecimals, null);
            }
        }
    }

    /// <summary>
    /// Like AddSpotHeightsAlongCurves, but Outline breaks carry one StringTable prefix. Grade
    /// breaks along ControlPoints are added as well, with a second prefix, when at least two
    /// control points exist.
    /// </summary>
    public static void AddSpotHeightsAtCurvePoints(
        DxfDocument document,
        IReadOnlyList<OverlayGeometry> overlays,
        Block labelBlock,
        Layer labelLayer,
        PluginSettings.ExportSettings settings)
    {
        if (overlays == null || overlays.Count == 0) return;

        double localTol = settings.CurveSpotHeightTolerance;
        int decimals = settings.SpotHeightDecimals;

        foreach (var overlay in overlays)
        {
            var outline = overlay.Outline;
            if (outline == null || outline.PointCount < 2) continue;

            foreach (int idx in FindGradeBreaks(outline.PointCount, i => outline.Point(i), localTol))
            {
                Point3d p = outline.Point(idx);
                AddSpotHeight(document, labelBlock, labelLayer, p.X, p.Y, p.Z, decimals, StringTable.CachedString565());
            }

            var controlPoints = overlay.ControlPoints;
            if (controlPoints != null && controlPoints.Count >= 2)
            {
                foreach (int idx in FindGradeBreaks(controlPoints.Count, i => controlPoints[i], localTol))
                {
                    Point3d p = controlPoints[idx];
                    AddSpotHeight(document, labelBlock, labelLayer, p.X, p.Y, p.Z, decimals, StringTable.CachedString566());
                }
            }
        }
    }

    /// <summary>
    /// Labels both ends of each band edge with the high and low labels and puts plain spot heights
    /// on Trace and Silhouette. The direction of the slope is judged from Outline alone.
    /// </summary>
    public static void AddLabelledContours(
        DxfDocument document,
        IReadOnlyList<OverlayGeometry> overlays,
        string highLabel,
        string lowLabel,
        Block labelBlock,
        Layer labelLayer,
        PluginSettings.ExportSettings settings)
    {
        if (overlays == null || overlays.Count == 0) return;

        double localTol = settings.CurveSpotHeightTolerance;
        int decimals = settings.SpotHeightDecimals;

        foreach (var overlay in overlays)
        {
            if (overlay.Outline == null || overlay.Outline.PointCount < 2) continue;

            int last = overlay.Outline.PointCount - 1;
            // A tie counts as descending. Example: Outline Z running from 12.0 to 10.5 gives
            // descending, so the first points of InnerCurve and OuterCurve get highLabel and their
            // last points get lowLabel.
            bool descending = overlay.Outline.Point(0).Z >= overlay.Outline.Point(last).Z;
            string startLabel = descending ? highLabel : lowLabel;
            string endLabel = descending ? lowLabel : highLabel;

            // With firstIdx 0 the labels land on indices 0 and n-1. FindGradeBreaks always returns
            // both, so both labels always appear.
            AddEndLabelledSpotHeights(document, overlay.InnerCurve, startLabel, endLabel, localTol, labelBlock, labelLayer, decimals, 0);
            AddEndLabelledSpotHeights(document, overlay.OuterCurve, startLabel, endLabel, localTol, labelBlock, labelLayer, decimals, 0);
            AddGradeBreakSpotHeights(document, overlay.Trace, localTol, labelBlock, labelLayer, decimals);
            AddGradeBreakSpotHeights(document, overlay.Silhouette, localTol, labelBlock, labelLayer, decimals);
        }
    }

    /// <summary>
    /// Shaded mesh overlays get corner-aware spot heights on every loop in Curves and Contours.
    /// Shaded overlays without a mesh get none. Band overlays get grade-break spot heights on all
    /// four of their curves.
    /// </summary>
    public static void AddSpotHeightsForCurves(
        DxfDocument document,
        IReadOnlyList<OverlayGeometry> overlays,
        Block labelBlock,
        Layer labelLayer,
        PluginSettings.ExportSettings settings)
    {
        if (overlays == null || overlays.Count == 0) return;

        double localTol = settings.CurveSpotHeightTolerance;
        int decimals = settings.SpotHeightDecimals;

        foreach (var overlay in overlays)
        {
            if (overlay.IsShaded)
            {
                if (overlay.HasMesh)
                {
                    if (overlay.Curves != null)
                    {
                        foreach (PolylineCurve curve in overlay.Curves)
                            AddCornerSpotHeights(document, curve, localTol, labelBlock, labelLayer, decimals);
                    }
                    if (overlay.Contours != null)
                    {
                        foreach (PolylineCurve curve in overlay.Contours)
                            AddCornerSpotHeights(document, curve, localTol, labelBlock, labelLayer, decimals);
                    }
                }
            }
            else
            {
                AddGradeBreakSpotHeights(document, overlay.InnerCurve, localTol, labelBlock, labelLayer, decimals);
                AddGradeBreakSpotHeights(document, overlay.OuterCurve, localTol, labelBlock, labelLayer, decimals);
                AddGradeBreakSpotHeights(document, overlay.Trace, localTol, labelBlock, labelLayer, decimals);
                AddGradeBreakSpotHeights(document, overlay.Silhouette, localTol, labelBlock, labelLayer, decimals);
            }
        }
    }

    /// <summary>
    /// Same as AddLabelledContours, except that on edges with four or more points the high and low
    /// labels move one vertex inward.
    /// </summary>
    public static void AddLabelledContoursWithSides(
        DxfDocument document,
        IReadOnlyList<OverlayGeometry> overlays,
        string highLabel,
        string lowLabel,
        Block labelBlock,
        Layer labelLayer,
        PluginSettings.ExportSettings settings)
    {
        if (overlays == null || overlays.Count == 0) return;

        double localTol = settings.CurveSpotHeightTolerance;
        int decimals = settings.SpotHeightDecimals;

        foreach (var overlay in overlays)
        {
            if (overlay.Outline == null || overlay.Outline.PointCount < 2) continue;

            int last = overlay.Outline.PointCount - 1;
            bool descending = overlay.Outline.Point(0).Z >= overlay.Outline.Point(last).Z;
            string startLabel = descending ? highLabel : lowLabel;
            string endLabel = descending ? lowLabel : highLabel;
            // With at least four points, the labels target index 1 and index n-2. Example: a
            // six-point InnerCurve targets 1 and 4. Those labels appear only if 1 or 4 is also a
            // grade break. Indices 0 and 5 still get spot heights, but without labels.
            int firstIdx = overlay.InnerCurve == null || overlay.InnerCurve.PointCount < 4 ? 0 : 1;
            int outerFirstIdx = overlay.OuterCurve == null || overlay.OuterCurve.PointCount < 4 ? 0 : 1;

            AddEndLabelledSpotHeights(document, overlay.InnerCurve, startLabel, endLabel, localTol, labelBlock, labelLayer, decimals, firstIdx);
            AddEndLabelledSpotHeights(document, overlay.OuterCurve, startLabel, endLabel, localTol, labelBlock, labelLayer, decimals, outerFirstIdx);
            AddGradeBreakSpotHeights(document, overlay.Trace, localTol, labelBlock, labelLayer, decimals);
            AddGradeBreakSpotHeights(document, overlay.Silhouette, localTol, labelBlock, labelLayer, decimals);
        }
    }

    /// <summary>
    /// Hatches the same Outline-plus-ControlPoints band that AddPolylines draws. The boundary
    /// polyline is used only inside the hatch and is not added as an entity of its own. A null
    /// pattern suppresses all output.
    /// </summary>
    public static void AddHatchedPolylines(
        DxfDocument document,
        IReadOnlyList<OverlayGeometry> overlays,
        Layer layer,
        HatchPattern pattern)
    {
        if (overlays == null || overlays.Count == 0 || pattern == null) return;

        foreach (var overlay in overlays)
        {
            var pline = CreateBandPolyline(overlay, layer);
            if (pline != null)
                AddHatch(document, pline, pattern, layer);
        }
    }

    /// <summary>
    /// For shaded mesh overlays, all loops in Curves feed one Hatch as separate boundary paths,
    /// rather than one hatch per loop. Band overlays get one hatch from the stitched inner and
    /// outer ring.
    /// </summary>
    public static void AddHatchedBoundaries(
        DxfDocument document,
        IReadOnlyList<OverlayGeometry> overlays,
        Layer layer,
        HatchPattern pattern)
    {
        if (overlays == null || overlays.Count == 0 || pattern == null) return;

        foreach (var overlay in overlays)
        {
            if (overlay.IsShaded)
            {
                if (overlay.HasMesh && overlay.Curves != null)
                {
                    var hatchBoundaryPaths = new List<HatchBoundaryPath>();
                    foreach (PolylineCurve loop in overlay.Curves)
                    {
                        var polyline = CreateClosedLoop(loop, layer);
                        if (polyline != null)
                            hatchBoundaryPaths.Add(new HatchBoundaryPath(new EntityObject[] { polyline }));
                    }

                    // No Hatch is created when every loop was rejected by CreateClosedLoop.
                    if (hatchBoundaryPaths.Count > 0)
                    {
                        var hatch = new Hatch(pattern, hatchBoundaryPaths, false)
                        {
                            Layer = layer
                        };
                        document.Entities.Add(hatch);
                    }
                }
            }
            else if (overlay.InnerCurve != null && overlay.OuterCurve != null && overlay.InnerCurve.PointCount >= 2 && overlay.OuterCurve.PointCount >= 2)
            {
                var pline = CreateClosedPolyline(overlay.InnerCurve, overlay.OuterCurve, layer);
                if (pline != null)
                    AddHatch(document, pline, pattern, layer);
            }
        }
    }

    /// <summary>
    /// Hatches each Outline that is already closed and has at least three points. Open outlines are
    /// skipped, not closed automatically.
    /// </summary>
    public static void AddClosedHatches(
        DxfDocument document,
        IReadOnlyList<OverlayGeometry> overlays,
        Layer layer,
        HatchPattern pattern)
    {
        if (overlays == null || overlays.Count == 0) return;

        foreach (var overlay in overlays)
        {
            if (overlay.Outline == null || overlay.Outline.PointCount < 3 || !overlay.Outline.IsClosed) continue;

            var polyline = CreatePolyline(overlay.Outline, layer);
            if (polyline != null)
            {
                polyline.IsClosed = true;
                AddHatch(document, polyline, pattern, layer);
            }
        }
    }

    /// <summary>
    /// Turns each (p0, p1) tuple in EdgeSegments into one DXF Line, dropping Z.
    /// </summary>
    public static void AddLinePairs(
        DxfDocument document,
        IReadOnlyList<OverlayGeometry> overlays,
        Layer layer)
    {
        if (overlays == null || overlays.Count == 0) return;

        foreach (var overlay in overlays)
        {
            if (overlay.EdgeSegments == null) continue;

            foreach (var (p0, p1) in overlay.EdgeSegments)
            {
                var line = new netDxf.Entities.Line(
                    new Vector2(p0.X, p0.Y),
                    new Vector2(p1.X, p1.Y))
                {
                    Layer = layer
                };
                document.Entities.Add(line);
            }
        }
    }

    /// <summary>
    /// Draws one arrow per band: a shaft between the midpoints across the band at its two ends, and
    /// two barbs at the tip. The tip sits at the end whose index matches the higher end of Outline.
    /// </summary>
    public static void AddSlopeIndicators(
        DxfDocument document,
        IReadOnlyList<OverlayGeometry> overlays,
        Layer layer)
    {
        if (overlays == null || overlays.Count == 0)
            return;

        foreach (var overlay in overlays)
        {
            var inner = overlay.InnerCurve;
            var outer = overlay.OuterCurve;
            if (inner == null || outer == null || inner.PointCount < 2 || outer.PointCount < 2 || overlay.Outline == null || overlay.Outline.PointCount < 2)
                continue;

            int iCur = overlay.Outline.PointCount - 1;
            // When ascending, index 0 is the low end, so the shaft runs from the start midpoint to
            // the end midpoint. When descending, the indices swap, so the tip stays at the high
            // end.
            bool ascending = overlay.Outline.Point(0).Z <= overlay.Outline.Point(iCur).Z;

            int beginningIdx = ascending ? 0 : inner.PointCount - 1;
            int endIdx = ascending ? inner.PointCount - 1 : 0;
            int rIdx = ascending ? 0 : outer.PointCount - 1;
            int sIdx = ascending ? outer.PointCount - 1 : 0;

            (double X, double Y) cIn = Midpoint(inner.Point(beginningIdx), outer.Point(rIdx));
            (double X, double Y) mOut = Midpoint(inner.Point(endIdx), outer.Point(sIdx));

            double cTan = mOut.X - cIn.X;
            double mTan = mOut.Y - cIn.Y;
            double tMag = Math.Sqrt(cTan * cTan + mTan * mTan);
            // A zero-length shaft has no direction, and dividing by tMag would fail, so that band
            // gets no arrow.
            if (tMag < 1e-10) continue;

            double catUnit = cTan / tMag;
            double updateUnit = mTan / tMag;
            // The vector (gui, gri) is the shaft's unit direction rotated 90 degrees
            // counterclockwise, (-y, x). The barbs use it to spread sideways.
            double gui = -updateUnit;
            double gri = catUnit;

            double segCI = HorizontalDistance(inner.Point(beginningIdx), outer.Point(rIdx));
            // The head length is the smaller of 15% of the shaft and 40% of the band's width at
            // its start. Example: a shaft of 20 and a width of 5 give min(3, 2) = 2.
            double tLen = Math.Min(tMag * 0.15, segCI * 0.4);

            // This first line is the shaft itself, from the start midpoint to the tip.
            var arrowHead1 = new netDxf.Entities.Line(
                new Vector2(cIn.X, cIn.Y),
                new Vector2(mOut.X, mOut.Y))
            {
                Layer = layer
            };
            document.Entities.Add(arrowHead1);

            // Each barb steps back tLen along the shaft and 0.4 times tLen to one side. With tLen
            // 2 that is 2 back and 0.8 sideways, mirrored for the other barb.
            var arrowHead2 = new netDxf.Entities.Line(
                new Vector2(mOut.X, mOut.Y),
                new Vector2(mOut.X - catUnit * tLen + gui * tLen * 0.4,
                    mOut.Y - updateUnit * tLen + gri * tLen * 0.4))
            {
                Layer = layer
            };
            document.Entities.Add(arrowHead2);

            var arrowHead3 = new netDxf.Entities.Line(
                new Vector2(mOut.X, mOut.Y),
                new Vector2(mOut.X - catUnit * tLen - gui * tLen * 0.4,
                    mOut.Y - updateUnit * tLen - gri * tLen * 0.4))
            {
                Layer = layer
            };
            document.Entities.Add(arrowHead3);
        }
    }

    /// <summary>
    /// Draws two converging lines per band, one from the inner edge and one from the outer edge at
    /// the low end of Outline, both meeting at the midpoint across the band at the other end.
    /// </summary>
    public static void AddEndpointLines(
        DxfDocument document,
        IReadOnlyList<OverlayGeometry> overlays,
        Layer layer)
    {
        if (overlays == null || overlays.Count == 0)
            return;

        foreach (var overlay in overlays)
        {
            var inner = overlay.InnerCurve;
            var outer = overlay.OuterCurve;
            if (inner == null || outer == null || inner.PointCount < 2 || outer.PointCount < 2 || overlay.Outline == null || overlay.Outline.PointCount < 2)
                continue;

            int count = overlay.Outline.PointCount - 1;
            bool updateAtBottom = overlay.Outline.Point(0).Z <= overlay.Outline.Point(count).Z;

            int originN = inner.PointCount;
            int iCur2 = outer.PointCount;
            // Only when both edges have at least four points are the second and second-to-last
            // vertices used instead of the endpoints. These are the same indices that
            // AddInnerLines joins.
            bool symmetric = originN >= 4 && iCur2 >= 4;
            // Example: ascending, with six inner points and five outer points, gives uIdx 1,
            // outerIdx 1, vIdx 4 and rIdx 3. The lines run from inner[1] and outer[1] to the
            // midpoint of inner[4] and outer[3].
            int uIdx = updateAtBottom
                ? (symmetric ? 1 : 0)
                : (symmetric ? originN - 2 : originN - 1);
            int outerIdx = updateAtBottom
                ? (symmetric ? 1 : 0)
                : (symmetric ? iCur2 - 2 : iCur2 - 1);
            int vIdx = updateAtBottom
                ? (symmetric ? originN - 2 : originN - 1)
                : (symmetric ? 1 : 0);
            int rIdx = updateAtBottom
                ? (symmetric ? iCur2 - 2 : iCur2 - 1)
                : (symmetric ? 1 : 0);

            Point3d catPoint = inner.Point(uIdx);
            Point3d updatePoint = outer.Point(outerIdx);
            (double X, double Y) labelAnchor = Midpoint(
                inner.Point(vIdx),
                outer.Point(rIdx));

            var pSet = new netDxf.Entities.Line(
                new Vector2(catPoint.X, catPoint.Y),
                new Vector2(labelAnchor.X, labelAnchor.Y))
            {
                Layer = layer
            };
            document.Entities.Add(pSet);

            var updateLine = new netDxf.Entities.Line(
                new Vector2(updatePoint.X, updatePoint.Y),
                new Vector2(labelAnchor.X, labelAnchor.Y))
            {
                Layer = layer
            };
            document.Entities.Add(updateLine);
        }
    }

    /// <summary>
    /// On bands where both edges have at least four points, draws two cross lines joining the edges
    /// at their second vertices and at their second-to-last vertices. Shorter bands are skipped.
    /// </summary>
    public static void AddInnerLines(
        DxfDocument document,
        IReadOnlyList<OverlayGeometry> overlays,
        Layer layer)
    {
        if (overlays == null || overlays.Count == 0)
            return;

        foreach (var overlay in overlays)
        {
            if (overlay.InnerCurve == null || overlay.OuterCurve == null) continue;

            int innerCount = overlay.InnerCurve.PointCount;
            int outerCount = overlay.OuterCurve.PointCount;
            if (innerCount < 4 || outerCount < 4) continue;

            Point3d a0 = overlay.InnerCurve.Point(1);
            Point3d b0 = overlay.OuterCurve.Point(1);
            var first = new netDxf.Entities.Line(
                new Vector2(a0.X, a0.Y),
                new Vector2(b0.X, b0.Y))
            {
                Layer = layer
            };
            document.Entities.Add(first);

            Point3d a1 = overlay.InnerCurve.Point(innerCount - 2);
            Point3d b1 = overlay.OuterCurve.Point(outerCount - 2);
            var second = new netDxf.Entities.Line(
                new Vector2(a1.X, a1.Y),
                new Vector2(b1.X, b1.Y))
            {
                Layer = layer
            };
            document.Entities.Add(second);
        }
    }

    /// <summary>
    /// Returns the indices where grade changes, always starting with 0 and ending with count-1.
    /// With count 2, only those two are returned. Interior index i is added when the slope of
    /// segment i to i+1 differs from gc by more than the tolerance. gc is the slope at the last
    /// accepted break, not at the previous segment, so gradual drift adds up. Example with a
    /// tolerance of 1: segment slopes of 2, 2.4 and 3.1 give differences of 0.4 and then 1.1, so
    /// index 2 is added and gc becomes 3.1.
    /// </summary>
    private static List<int> FindGradeBreaks(int count, Func<int, Point3d> pt, double localTol)
    {
        var indices = new List<int> { 0 };
        if (count >= 3)
        {
            Point3d o = pt(0), m = pt(1);
            // SlopePercent ignores the sign of the rise, so a crest going 5% up and then 5% down
            // produces no break.
            double gc = SlopePercent(o, m);
            for (int i = 1; i < count - 1; i++)
            {
                Point3d prev = m;
                m = pt(i + 1);
                double gl = SlopePercent(prev, m);
                // The comparison is strict, so a change exactly equal to the tolerance is not a
                // break.
                if (Math.Abs(gl - gc) > localTol)
                {
                    indices.Add(i);
                    gc = gl;
                }
            }
        }
        indices.Add(count - 1);
        return indices;
    }

    /// <summary>
    /// Spot heights go on every grade break of the curve. A break is labelled only when its index
    /// equals iBeginning or iEnd, and the start label is checked first. When firstIdx is 1, an
    /// inward label appears only if that vertex is itself a grade break.
    /// </summary>
    private static void AddEndLabelledSpotHeights(
        DxfDocument document,
        PolylineCurve curve,
        string startLabel,
        string endLabel,
        double localTol,
        Block labelBlock,
        Layer layer,
        int decimals,
        int firstIdx = 0)
    {
        if (curve == null || curve.PointCount < 2) return;

        int n = curve.PointCount;
        int iBeginning = firstIdx;
        int iEnd = n - 1 - firstIdx;

        foreach (int idx in FindGradeBreaks(n, i => curve.Point(i), localTol))
        {
            Point3d p = curve.Point(idx);
            string? label = null;
            if (idx == iBeginning)
                label = startLabel;
            else if (idx == iEnd)
                label = endLabel;
            AddSpotHeight(document, labelBlock, layer, p.X, p.Y, p.Z, decimals, label);
        }
    }

    private static void AddGradeBreakSpotHeights(
        DxfDocument document,
        PolylineCurve curve,
        double localTol,
        Block labelBlock,
        Layer labelLayer,
        int decimals)
    {
        if (curve == null || curve.PointCount < 2) return;

        foreach (int idx in FindGradeBreaks(curve.PointCount, i => curve.Point(i), localTol))
        {
            Point3d p = curve.Point(idx);
            AddSpotHeight(document, labelBlock, labelLayer, p.X, p.Y, p.Z, decimals, null);
        }
    }

    /// <summary>
    /// Picks spot-height positions on a closed loop. It adds sharp corners, the centres of gradual
    /// bends and grade-break clusters that fall outside both. The SortedSet removes duplicates and
    /// writes the results in index order.
    /// </summary>
    private static void AddCornerSpotHeights(
        DxfDocument document,
        PolylineCurve curve,
        double localTol,
        Block labelBlock,
        Layer labelLayer,
        int decimals)
    {
        if (curve == null || curve.PointCount < 3) return;

        Point3d first = curve.Point(0);
        Point3d last = curve.Point(curve.PointCount - 1);
        // A last point matching the first in X and Y within 1e-9 is taken as the closing duplicate
        // and left out of every later step.
        int uniqueCount = Math.Abs(first.X - last.X) < 1e-9 && Math.Abs(first.Y - last.Y) < 1e-9
            ? curve.PointCount - 1
            : curve.PointCount;
        if (uniqueCount < 3) return;

        var bearings = new double[uniqueCount];
        for (int i = 0; i < uniqueCount; i++)
        {
            // Indices wrap around, so vertex 0 uses the last unique vertex as its predecessor and
            // the last vertex uses vertex 0 as its successor.
            Point3d p0 = curve.Point((i + uniqueCount - 1) % uniqueCount);
            Point3d p1 = curve.Point(i);
            Point3d p2 = curve.Point((i + 1) % uniqueCount);
            double d1x = p1.X - p0.X, d1y = p1.Y - p0.Y;
            double d2x = p2.X - p1.X, d2y = p2.Y - p1.Y;
            double mag1 = Math.Sqrt(d1x * d1x + d1y * d1y);
            double mag2 = Math.Sqrt(d2x * d2x + d2y * d2y);
            // atan2 of cross and dot gives the signed turn in degrees, positive for a left turn.
            // Example: heading east then north, d1=(1,0) and d2=(0,1), gives cross 1, dot 0 and 90
            // degrees. A zero-length neighbouring edge counts as no turn.
            bearings[i] = (mag1 < 1e-9 || mag2 < 1e-9)
                ? 0.0
                : Math.Atan2(d1x * d2y - d1y * d2x, d1x * d2x + d1y * d2y) * 180.0 / Math.PI;
        }

        var induced = new SortedSet<int>();
        for (int i = 0; i < uniqueCount; i++)
        {
            // Any single vertex turning 45 degrees or more is a sharp corner and always gets a
            // spot height.
            if (Math.Abs(bearings[i]) >= 45.0)
                induced.Add(i);
        }

        var transitionPairs = new List<(int, int)>();
        int s = 0;
        // Groups consecutive vertices that turn the same way by 2 to 45 degrees each into one
        // bend. Vertices outside that range end a group. The scan does not continue past the last
        // index back to 0.
        while (s < uniqueCount)
        {
            double sign = bearings[s];
            if (Math.Abs(sign) < 2.0 || Math.Abs(sign) >= 45.0)
            {
                s++;
                continue;
            }

            int startLocalIdx = s;
            double localTurn = 0.0;
            while (s < uniqueCount
                   && Math.Abs(bearings[s]) >= 2.0
                   && Math.Abs(bearings[s]) < 45.0
                   && Math.Sign(bearings[s]) == Math.Sign(sign))
            {
                localTurn += Math.Abs(bearings[s]);
                s++;
            }
            int endLocalIdx = s - 1;

            // A bend counts only if its turns add up to 45 degrees or more. Example: turns of 10,
            // 12, 15 and 11 total 48. Half of that is 24, and the running sums 10, 22 and 37 first
            // reach it at the third vertex, which becomes the centre.
            if (localTurn < 45.0) continue;

            double accum = 0.0;
            int center = startLocalIdx;
            for (int i = startLocalIdx; i <= endLocalIdx; i++)
            {
                accum += Math.Abs(bearings[i]);
                if (accum >= localTurn / 2.0)
                {
                    center = i;
                    break;
                }
            }
            induced.Add(center);
            transitionPairs.Add((startLocalIdx, endLocalIdx));
        }

        // Grade breaks are found along the open sequence of unique vertices. Indices 0 and the
        // last one are removed because they only mark where the loop was cut, not a real change.
        var crinkles = FindGradeBreaks(uniqueCount, i => curve.Point(i), localTol);
        crinkles.Remove(0); crinkles.Remove(uniqueCount - 1);

        int ui = 0;
        while (ui < crinkles.Count)
        {
            int uj = ui;
            // Breaks no more than two indices apart form one cluster. Example: breaks 5, 6, 8 and
            // 15 form the clusters 5 to 8 and 15 to 15.
            while (uj + 1 < crinkles.Count && crinkles[uj + 1] - crinkles[uj] <= 2)
                uj++;
            int clusterStart = crinkles[ui], clusterEnd = crinkles[uj];
            // The inclusive range test drops clusters that touch any bend already marked by its
            // centre.
            bool overlaps = transitionPairs.Exists(t => clusterStart <= t.Item2 && clusterEnd >= t.Item1);
            bool sharp = false;
            // The loop stops at once when the cluster overlaps a bend, since the cluster is
            // dropped in that case anyway.
            for (int i = clusterStart; i <= clusterEnd && !overlaps; i++)
                if (Math.Abs(bearings[i]) >= 45.0) sharp = true;
            if (!overlaps && !sharp)
            {
                // Both ends of the cluster are marked. A single-break cluster adds only one index,
                // because the set ignores the duplicate.
                induced.Add(clusterStart);
                induced.Add(clusterEnd);
            }
            ui = uj + 1;
        }

        // The fallback to vertex 0 guarantees at least one spot height on every loop that reaches
        // this point.
        if (induced.Count == 0) induced.Add(0);
        foreach (int idx in induced)
        {
            Point3d p = curve.Point(idx);
            AddSpotHeight(document, labelBlock, labelLayer, p.X, p.Y, p.Z, decimals, null);
        }
    }

    /// <summary>
    /// Builds a closed ring from Outline forward and ControlPoints backward, using X and Y only.
    /// Example with three points each: O0, O1, O2, C2, C1, C0. Returns null when either input is
    /// missing or the counts differ.
    /// </summary>
    private static Polyline2D? CreateBandPolyline(OverlayGeometry overlay, Layer layer)
    {
        if (overlay.Outline == null || overlay.ControlPoints == null) return null;
        if (overlay.ControlPoints.Count != overlay.Outline.PointCount) return null;

        int n = overlay.Outline.PointCount;
        var vertices = new List<Polyline2DVertex>(n * 2);
        for (int i = 0; i < n; i++)
        {
            Point3d p = overlay.Outline.Point(i);
            vertices.Add(new Polyline2DVertex(p.X, p.Y));
        }
        for (int i = n - 1; i >= 0; i--)
        {
            Point3d p = overlay.ControlPoints[i];
            vertices.Add(new Polyline2DVertex(p.X, p.Y));
        }

        var pline = new Polyline2D(vertices)
        {
            Layer = layer,
            IsClosed = true
        };
        return pline;
    }

    /// <summary>
    /// Uses the same forward-then-backward stitching as CreateBandPolyline, but the two curves may
    /// have different counts. There is no null check here, so callers test both curves first.
    /// </summary>
    private static Polyline2D? CreateClosedPolyline(PolylineCurve cat, PolylineCurve mid, Layer layer)
    {
        int catCount = cat.PointCount;
        int midCount = mid.PointCount;
        var vertices = new List<Polyline2DVertex>(catCount + midCount);
        for (int i = 0; i < catCount; i++)
        {
            Point3d p = cat.Point(i);
            vertices.Add(new Polyline2DVertex(p.X, p.Y));
        }
        for (int i = midCount - 1; i >= 0; i--)
        {
            Point3d p = mid.Point(i);
            vertices.Add(new Polyline2DVertex(p.X, p.Y));
        }

        var pline = new Polyline2D(vertices)
        {
            Layer = layer,
            IsClosed = true
        };
        return pline;
    }

    /// <summary>
    /// Drops a repeated closing vertex and lets the DXF closed flag join the last point back to the
    /// first. Returns null when fewer than three vertices remain.
    /// </summary>
    private static Polyline2D? CreateClosedLoop(PolylineCurve poly, Layer layer)
    {
        if (poly == null || poly.PointCount < 3) return null;

        Point3d first = poly.Point(0);
        Point3d last = poly.Point(poly.PointCount - 1);
        int uniqueCount = Math.Abs(first.X - last.X) < 1e-9 && Math.Abs(first.Y - last.Y) < 1e-9
            ? poly.PointCount - 1
            : poly.PointCount;
        if (uniqueCount < 3) return null;

        var vertices = new List<Polyline2DVertex>(uniqueCount);
        for (int i = 0; i < uniqueCount; i++)
        {
            Point3d p = poly.Point(i);
            vertices.Add(new Polyline2DVertex(p.X, p.Y));
        }

        var pline = new Polyline2D(vertices)
        {
            Layer = layer,
            IsClosed = true
        };
        return pline;
    }

    /// <summary>
    /// Copies the curve's points in order into a polyline that is closed only if the source curve
    /// is closed. Returns null below two points.
    /// </summary>
    private static Polyline2D? CreatePolyline(PolylineCurve poly, Layer layer)
    {
        if (poly == null || poly.PointCount < 2) return null;

        var vertices = new List<Polyline2DVertex>(poly.PointCount);
        for (int i = 0; i < poly.PointCount; i++)
        {
            Point3d p = poly.Point(i);
            vertices.Add(new Polyline2DVertex(p.X, p.Y));
        }

        var pline = new Polyline2D(vertices) { Layer = layer };
        if (poly.IsClosed) pline.IsClosed = true;
        return pline;
    }

    /// <summary>
    /// Inserts labelBlock at (x, y), with Z kept only in the text. The text is written into the
    /// first attribute whose tag matches the StringTable tag. If no attribute matches, the insert
    /// carries no text.
    /// </summary>
    private static void AddSpotHeight(
        DxfDocument document,
        Block labelBlock,
        Layer layer,
        double x,
        double y,
        double z,
        int decimals,
        string? prefix = null)
    {
        // The numeric format is a StringTable string with the decimals count appended, so the
        // number of decimals follows the export settings.
        string text = z.ToString(StringTable.CachedString498() + decimals);
        // A prefix is joined to the number by a separator string from StringTable.
        if (prefix != null) text = prefix + StringTable.GetString112() + text;

        var labelBlockInstance = new Insert(labelBlock, new Vector2(x, y))
        {
            Layer = layer
        };

        foreach (var att in labelBlockInstance.Attributes)
        {
            if (att.Tag == StringTable.CachedString495())
            {
                att.Value = text;
                break;
            }
        }

        document.Entities.Add(labelBlockInstance);
    }

    /// <summary>
    /// Returns rise over horizontal run times 100, always zero or positive. Example: 0.5 of rise
    /// over 10 of run gives 5. A segment with no horizontal length returns 0, so a purely vertical
    /// step reads as flat.
    /// </summary>
    private static double SlopePercent(Point3d a, Point3d b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var horizontalDistMeters = Math.Sqrt(dx * dx + dy * dy);
        if (horizontalDistMeters < 1e-10) return 0;

        var dz = Math.Abs(b.Z - a.Z);
        return dz / horizontalDistMeters * 100.0;
    }

    /// <summary>
    /// A PolylineCurve goes straight to CreatePolyline. Any other curve is used only if
    /// TryGetPolyline succeeds with at least two points. Otherwise the result is null.
    /// </summary>
    private static Polyline2D? CreatePolylineFromCurve(Curve curve, Layer layer)
    {
        if (curve == null) return null;

        if (curve is PolylineCurve polyCurve)
            return CreatePolyline(polyCurve, layer);

        if (curve.TryGetPolyline(out Rhino.Geometry.Polyline polyline) && polyline.Count >= 2)
        {
            var vertices = new List<Polyline2DVertex>(polyline.Count);
            foreach (var p in polyline)
            {
                vertices.Add(new Polyline2DVertex(p.X, p.Y));
            }

            var pline = new Polyline2D(vertices) { Layer = layer };
            if (curve.IsClosed) pline.IsClosed = true;
            return pline;
        }

        return null;
    }

    /// <summary>
    /// Wraps one polyline as the only boundary path of a new hatch on the given layer. Only the
    /// hatch is added to the document.
    /// </summary>
    private static void AddHatch(
        DxfDocument document,
        Polyline2D polyline,
        HatchPattern pattern,
        Layer layer)
    {
        var boundaryPath = new HatchBoundaryPath(new EntityObject[] { polyline });
        var hatch = new Hatch(pattern, new[] { boundaryPath }, false)
        {
            Layer = layer
        };
        document.Entities.Add(hatch);
    }

    /// <summary>
    /// Averages X and Y only. Z is discarded because every consumer draws in plan.
    /// </summary>
    private static (double X, double Y) Midpoint(Point3d a, Point3d b)
        => ((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);

    /// <summary>
    /// Plan distance between two points, ignoring Z. It measures the band's width for the
    /// arrow-head size.
    /// </summary>
    private static double HorizontalDistance(Point3d a, Point3d b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
