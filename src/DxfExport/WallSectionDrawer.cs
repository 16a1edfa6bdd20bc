using System;
using System.Collections.Generic;
using App.Contours;
using App.Resources;
using LandArchGrade.Terrain;
using netDxf;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Tables;

namespace DxfExport;

/// <summary>
/// Wall cross-section block for DXF export:
/// <list type="bullet">
///   <item>closed section outline between ground and top heights;</item>
///   <item>dashed wall-thickness line;</item>
///   <item>marker blocks along the ground, thickness and top lines;</item>
///   <item>run-length dimension under the section;</item>
///   <item>span detail to the right of the section;</item>
///   <item>material label below the section.</item>
/// </list>
/// </summary>
public static class WallSectionDrawer
{
    /// <summary>
    /// Draws the section for one wall into <paramref name="doc"/>. Returns the block's
    /// vertical extent in drawing units so callers can mind the gap between blocks.
    /// </summary>
    public static double DrawWallSection(
        DxfDocument doc,
        OverlayGeometry wall,
        Dictionary<string, Layer> layerMap,
        Block dropBlock,
        DimensionStyle dimStyle,
        double textHeight,
        double blockBaseY,
        int markerColor,
        double inputScale)
    {
        // Draws nothing and returns 0 when the outline has fewer than two points or the user data
        // is not WallData, so callers add no gap for it.
        if (wall.Outline == null || wall.Outline.PointCount < 2) return 0;
        if (!(wall.UserData is WallData data)) return 0;

        // The indexer throws KeyNotFoundException if the map lacks any of these four layers.
        var outlineLayer = layerMap[StringTable.CachedString499()];
        var dimLayer = layerMap[StringTable.CachedString500()];
        var noteLayer = layerMap[StringTable.CachedString501()];
        var markerLayer = layerMap[StringTable.CachedString535()];

        // flat holds the cumulative plan length at each outline point. It becomes the section's X
        // axis, and its last entry is the whole run.
        var flat = DimensionHelpers.ComputeCumulativeLengths(wall.Outline, out Rhino.Geometry.Point3d[] ptsXYZ);
        int n = ptsXYZ.Length;
        double totalRun = flat[n - 1];
        if (totalRun < 1e-6) return 0;

        // Profile and Path are used per point only when they hold one value per outline point, and
        // then they are taken as given. Otherwise the uniform thickness and height are multiplied
        // by inputScale.
        bool hasProfile = data.Profile != null && data.Profile.Length == n;
        bool hasPath = data.Path != null && data.Path.Length == n;
        List<Rhino.Geometry.Point3d> basePoints = wall.Points ?? WallBuilder.WallBasePoints(wall.Outline, data);

        double[] yG = new double[n];
        double[] yT = new double[n];
        double[] yF = new double[n];
        for (int i = 0; i < n; i++)
        {
            // Points past the end of basePoints fall back to the outline's own Z.
            yG[i] = i < basePoints.Count ? basePoints[i].Z : ptsXYZ[i].Z;
            yT[i] = yG[i] + (hasProfile ? data.Profile[i] : data.WallThickness * inputScale);
            yF[i] = yG[i] + (hasPath ? data.Path[i] : data.WallHeight * inputScale);
        }

        double minLocalY = double.MaxValue;
        double maxLocalY = double.MinValue;
        for (int i = 0; i < n; i++)
        {
            minLocalY = Math.Min(minLocalY, yG[i]);
            maxLocalY = Math.Max(maxLocalY, yF[i]);
        }

        double sectionHeight = maxLocalY - minLocalY;
        double bottomMargin = textHeight * 2.5;
        double blockGap = textHeight * 2.0;

        // Section outline: along the top heights, then back along the ground.
        var vertices = new List<Polyline2DVertex>(n * 2);
        for (int i = 0; i < n; i++)
            vertices.Add(new Polyline2DVertex(flat[i], blockBaseY + yF[i] - minLocalY));
        for (int i = n - 1; i >= 0; i--)
            vertices.Add(new Polyline2DVertex(flat[i], blockBaseY + yG[i] - minLocalY));
        var outline = new Polyline2D(vertices);
        outline.Layer = outlineLayer;
        outline.IsClosed = true;
        doc.Entities.Add(outline);

        DimensionHelpers.AddOffsetPolyline(doc, flat, yT, minLocalY, blockBaseY, outlineLayer, Linetype.Dashed);
        DimensionHelpers.AddBlockInserts(doc, flat, yG, minLocalY, blockBaseY, dropBlock, markerLayer, markerColor, StringTable.CachedString565());
        DimensionHelpers.AddBlockInserts(doc, flat, yT, minLocalY, blockBaseY, dropBlock, markerLayer, markerColor, StringTable.CachedString588());
        DimensionHelpers.AddBlockInserts(doc, flat, yF, minLocalY, blockBaseY, dropBlock, markerLayer, markerColor, StringTable.CachedString566());

        var dim = new AlignedDimension(
            new Vector2(0, blockBaseY),
            new Vector2(totalRun, blockBaseY),
            -textHeight * 1.5, dimStyle);
        dim.Layer = dimLayer;
        doc.Entities.Add(dim);

        double spanX = totalRun + blockGap * 5.0;
        DimensionHelpers.DrawHatchedSpan(doc, layerMap, dimStyle, textHeight, spanX, blockBaseY, data.WallThickness, data.WallHeight, data.Offset, inputScale);

        // Material label below the section.
        string noteText = string.IsNullOrEmpty(data.MaterialName) ? StringTable.CachedString590() : StringTable.CachedString589() + data.MaterialName;
        double noteY = blockBaseY - textHeight * 5.0;
        var noteMText = new MText(noteText, new Vector2(0, noteY), textHeight * 1.2, 0);
        noteMText.Layer = noteLayer;
        noteMText.AttachmentPoint = MTextAttachmentPoint.TopLeft;
        doc.Entities.Add(noteMText);

        // For example, with section height 3 and textHeight 0.5 this returns 3 + 1.25 + 0.75 + 1.0
        // = 6.0.
        return sectionHeight + bottomMargin + textHeight * 1.5 + blockGap;
    }
}
