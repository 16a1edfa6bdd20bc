/*
 * Builds netDxf entities for cross-section drawings. It draws profile polylines from height arrays
 * and places attributed block inserts at grade-break points. It also draws four schematic panels
 * (hatched span, plain box, sloped band, level shape), each with linear dimensions and a note.
 * Every panel method follows the same sequence: fetch layers by key from the supplied dictionary,
 * get a shared small dimension style through GetOrCreateDimensionStyle, scale model values by
 * placementScale, add closed polylines, dimensions and MText to doc.Entities, and return the
 * horizontal space it used so a caller can advance originX to the next panel. AddBlockInserts
 * depends on FindBreakIndices, which compares segment grades from ComputeSlopePercent.
 */
namespace DxfExport {

    using System.Collections.Generic;
    using Rhino.Geometry;
    using System;
    using netDxf.Entities;
    using netDxf.Collections;
    using netDxf;
    using netDxf.Tables;
    using netDxf.Blocks;
    using App.Resources;

    public static class DimensionHelpers {
    /// <summary>
    /// When a style with this name already exists, it is returned unchanged and textHeight is
    /// ignored, so the first caller fixes its sizes. Otherwise baseDim is cloned under the new name
    /// and its sizes are scaled from the text height. For example, textHeight 2.5 gives arrows 1.5,
    /// extension-line offset 0.75, extension 0.5 and text gap 0.75.
    /// </summary>
    internal static DimensionStyle GetOrCreateDimensionStyle(DxfDocument doc, DimensionStyle baseDim, string name, double textHeight) {
      if (doc.DimensionStyles.Contains(name)) return doc.DimensionStyles[name];
      var ds = (DimensionStyle)baseDim.Clone(name);
      ds.TextHeight = textHeight;
      ds.ArrowSize = textHeight * 0.6;
      ds.ExtLineOffset = textHeight * 0.3;
      ds.ExtLineExtend = textHeight * 0.2;
      ds.TextOffset = textHeight * 0.3;
      ds.LengthPrecision = 3;
      doc.DimensionStyles.Add(ds);
      return ds;
    }

    // 断面線から DXF 用の座標と累積距離を算出
    // 戻り値: crossDists (各点の累積距離)
    internal static double[] ComputeCumulativeLengths(PolylineCurve sectionLine, out Point3d[] refPtsOut) {
      // Distances use only X and Y, so elevation changes along the polyline do not lengthen the
      // stations; points (0,0,5) and (3,4,9) give 0 and 5. The line needs at least one point
      // because index 0 is written unconditionally, and crossDists[0] stays at its default of 0.
      int n = sectionLine.PointCount;
      double[] crossDists = new double[n];
      refPtsOut = new Point3d[n];
      refPtsOut[0] = sectionLine.Point(0);
      for (int k = 1; k < n; k++) {
        refPtsOut[k] = sectionLine.Point(k);
        double dx = refPtsOut[k].X - refPtsOut[k - 1].X;
        double dy = refPtsOut[k].Y - refPtsOut[k - 1].Y;
        crossDists[k] = crossDists[k - 1] + Math.Sqrt(dx*dx + dy*dy);
      }
      return crossDists;
    }


    // 線ポリライン描画ヘルパー
    internal static void AddOffsetPolyline(DxfDocument doc,
      double[] xCoords, double[] heights,
      double baseY, double drawOriginY,
      Layer layer, Linetype linetype = null) {
      // x is kept as given, and each height is shifted so that baseY lands on drawOriginY. For
      // example, baseY 100, drawOriginY 20 and height 103.5 give y 23.5. heights must be at least
      // as long as xCoords.
      int n = xCoords.Length;
      var verts = new System.Collections.Generic.List<Polyline2DVertex>(n);
      for (int k = 0; k < n; k++) {
        double lx = xCoords[k];
        double ly = drawOriginY + heights[k] - baseY;
        verts.Add(new Polyline2DVertex(lx, ly));
      }
      var poly = new Polyline2D(verts) { Layer = layer };
      // With a null linetype the entity keeps the linetype it was created with.
      if (linetype != null) ((EntityObject)poly).Linetype = linetype;
      doc.Entities.Add(poly);
    }

    // ブロックインサート配置ヘルパー
    internal static void AddBlockInserts(DxfDocument doc,
      double[] xCoords, double[] heights,
      double baseY, double drawOriginY,
      Block block, Layer layer, int textFieldIndex,
      string placementSuffix) {
      // Only the first point, the last point and the grade-break points receive a block, not every
      // vertex. Positions use the same height shift as AddOffsetPolyline, while the attribute text
      // shows the unshifted height.
      var sampleIndices = FindBreakIndices(xCoords.Length, heights, xCoords);
      foreach (int k in sampleIndices) {
        double lx = xCoords[k];
        double ly = drawOriginY + heights[k] - baseY;
        AddBlockInsert(doc, block, layer, lx, ly, heights[k], textFieldIndex, placementSuffix);
      }
    }

    // ブロックを 1 つ挿入
    internal static void AddBlockInsert(DxfDocument doc,
      Block block, Layer layer,
      double x, double y, double height,
      int textFieldIndex, string placementSuffix) {
      // textFieldIndex is appended as text to a fixed format prefix, so it changes the numeric
      // format specifier rather than choosing an attribute.
      string value = height.ToString(StringTable.CachedString498() + textFieldIndex);
      // A non-null placementSuffix is put in front of the number, joined by a table-defined
      // separator.
      if (placementSuffix != null) value = placementSuffix + StringTable.GetString112() + value;
      var ins = new Insert(block, new Vector2(x, y)) { Layer = layer };
      // Only the first attribute whose tag matches receives the text. If none matches, the insert
      // is still added, without a value.
      foreach (netDxf.Entities.Attribute att in ins.Attributes) {
        if (att.Tag == StringTable.CachedString495()) { att.Value = value; break; }
      }
      doc.Entities.Add(ins);
    }


    // 勾配変化点のサンプリングインデックスを算出
    internal static List<int> FindBreakIndices(int count, double[] heights, double[] stations, double thresholdPercent = 0.5) {
      // The list always begins with 0 and ends with count - 1. With fewer than 3 points only these
      // endpoints are returned, and with count 1 index 0 appears twice.
      var indices = new List<int> { 0 };
      if (count >= 3) {
        double prevSlope = ComputeSlopePercent(stations[0], heights[0], stations[1], heights[1]);
        for (int k = 1; k < count - 1; k++) {
          double slope = ComputeSlopePercent(stations[k], heights[k], stations[k + 1], heights[k + 1]);
          // Each segment is compared with the slope at the last recorded break, not with the
          // segment just before it, so a gradual drift accumulates until it passes the threshold.
          // Example: stations 0,10,20,30 and heights 0,0.1,0.3,0.4 give slopes 1%, 2%, 1%. At k=1
          // the difference is 1 > 0.5, so 1 is added and prevSlope becomes 2; at k=2 the
          // difference is 1 again, so 2 is added. Result: [0,1,2,3].
          if (Math.Abs(slope - prevSlope) > thresholdPercent) {
            // k is the vertex where the steeper or flatter segment begins, which is where the
            // grade changes.
            indices.Add(k);
            prevSlope = slope;
          }
        }
      }
      indices.Add(count - 1);
      return indices;
    }

    /// <summary>
    /// Only the magnitude of the slope is returned, so a 2% rise followed by a 2% fall is not a
    /// break. Coincident stations give 0 instead of dividing by zero.
    /// </summary>
    private static double ComputeSlopePercent(double d1, double h1, double d2, double h2) {
      double dd = Math.Abs(d2 - d1);
      return dd < 1e-10 ? 0.0 : Math.Abs(h2 - h1) / dd * 100.0;
    }

    /// <summary>ハッチ付き区間描画ヘルパー（本体矩形と右隣のハッチ矩形を寸法・注記付きで描画）</summary>
    public static double DrawHatchedSpan(DxfDocument doc,
      Dictionary<string, Layer> layers,
      DimensionStyle styleLinear, double textH, double originX, double cursorY,
      double hatchDepth, double bodyDepth, double bodyWidth,
      double placementScale) {
      // Layers are read with the indexer, so a missing key throws KeyNotFoundException.
      var bodyLayer = layers[StringTable.CachedString499()];
      var dimLayer = layers[StringTable.CachedString500()];
      var legendLayer = layers[StringTable.CachedString501()];
      // All four panel methods use the same style name, so the first panel drawn fixes the small
      // text at half of its own textH.
      var dimStyleSm = GetOrCreateDimensionStyle(doc, styleLinear, StringTable.CachedString502(), textH * 0.5);
      double hd = hatchDepth * placementScale;   // ハッチ部の高さ
      double bd = bodyDepth * placementScale;    // 本体の高さ
      double bw = bodyWidth * placementScale;    // 本体の幅
      // A zero width falls back to half a text height so the rectangle stays visible. The width
      // dimension below tests the unscaled bodyWidth, so it is skipped in this case.
      if (bw < 1e-06) bw = textH * 0.5;
      // 本体の矩形
      var rect = new Polyline2D(new List<Polyline2DVertex>{
        new Polyline2DVertex(originX,      cursorY),
        new Polyline2DVertex(originX,      cursorY + bd),
        new Polyline2DVertex(originX + bw, cursorY + bd),
        new Polyline2DVertex(originX + bw, cursorY),
      }) { Layer = bodyLayer };
      rect.IsClosed = true;
      doc.Entities.Add(rect);
      // 本体の右隣にハッチ矩形
      double hatchW = textH * 3.0;
      double hatchX = originX + bw;
      var hatchRect = new Polyline2D(new List<Polyline2DVertex>{
        new Polyline2DVertex(hatchX,          cursorY),
        new Polyline2DVertex(hatchX,          cursorY + hd),
        new Polyline2DVertex(hatchX + hatchW, cursorY + hd),
        new Polyline2DVertex(hatchX + hatchW, cursorY),
      }) { Layer = bodyLayer };
      hatchRect.IsClosed = true;
      doc.Entities.Add(hatchRect);
      // The hatch reuses hatchRect as its boundary. Passing false makes it non-associative, so
      // later edits to hatchRect do not reshape it.
      var hatch = new netDxf.Entities.Hatch(new HatchPattern(StringTable.CachedString503()) { Scale = textH * 0.3, Angle = 45.0 },
        new[] { new HatchBoundaryPath(new EntityObject[] { hatchRect }) }, false) { Layer = bodyLayer };
      doc.Entities.Add(hatch);
      double lineMargin = textH * 2.0;
      // The ground line starts lineMargin to the left of the body and ends at the right edge of
      // the hatch strip.
      doc.Entities.Add(new netDxf.Entities.Line(new Vector2(originX - lineMargin, cursorY), new Vector2(hatchX + hatchW, cursorY)) { Layer = bodyLayer });
      // ハッチ部の高さ寸法（右側）
      var hatchDim = new netDxf.Entities.LinearDimension(new Vector2(hatchX + hatchW, cursorY), new Vector2(hatchX + hatchW, cursorY + hd),
        -textH, 90.0, dimStyleSm) { Layer = dimLayer };
      doc.Entities.Add(hatchDim);
      // 本体の高さ寸法（左側）
      var bodyDim = new netDxf.Entities.LinearDimension(new Vector2(originX, cursorY), new Vector2(originX, cursorY + bd),
        textH, 90.0, dimStyleSm) { Layer = dimLayer };
      doc.Entities.Add(bodyDim);
      // 本体の幅寸法（上辺）
      if (bodyWidth > 1e-06) {
        var widthDim = new netDxf.Entities.LinearDimension(new Vector2(originX, cursorY + bd), new Vector2(originX + bw, cursorY + bd),
          textH * 0.75, 0.0, dimStyleSm) { Layer = dimLayer };
        doc.Entities.Add(widthDim);
      }
      // 注記
      doc.Entities.Add(new MText(StringTable.CachedString504(),
        new Vector2(originX, cursorY - textH * 2.0), textH * 0.8, 0.0) {
        Layer = legendLayer, AttachmentPoint = MTextAttachmentPoint.TopLeft
      });
      // The advance is the body width plus the strip width, the left margin and a gap of four text
      // heights. For example, bw 10 and textH 2 give 10 + 6 + 4 + 8 = 28.
      return bw + hatchW + lineMargin + textH * 4;
    }

    /// <summary>矩形描画ヘルパー（幅寸法と注記付き）</summary>
    public static double DrawBoxedDimension(DxfDocument doc,
      Dictionary<string, Layer> layers,
      DimensionStyle styleLinear, double textH, double originX, double cursorY,
      double width, double depth, double placementScale) {
      var boxLayer = layers[StringTable.CachedString505()];
      var dimLayer = layers[StringTable.CachedString500()];
      var legendLayer = layers[StringTable.CachedString501()];
      var dimStyleSm = GetOrCreateDimensionStyle(doc, styleLinear, StringTable.CachedString502(), textH * 0.5);
      // Width and depth have no minimum here, so a zero width produces a degenerate box and
      // dimension.
      double w = width * placementScale;
      double dp = depth * placementScale;
      var rect = new Polyline2D(new List<Polyline2DVertex>{
        new Polyline2DVertex(originX,     cursorY),
        new Polyline2DVertex(originX,     cursorY + dp),
        new Polyline2DVertex(originX + w, cursorY + dp),
        new Polyline2DVertex(originX + w, cursorY),
      }) { Layer = boxLayer };
      rect.IsClosed = true;
      doc.Entities.Add(rect);
      // 幅寸法（下辺）
      var widthDim = new netDxf.Entities.LinearDimension(new Vector2(originX, cursorY), new Vector2(originX + w, cursorY),
        -textH * 0.5, 0.0, dimStyleSm) { Layer = dimLayer };
      doc.Entities.Add(widthDim);
      doc.Entities.Add(new MText(StringTable.CachedString504(), new Vector2(originX, cursorY - textH * 1.5), textH * 0.8, 0.0) {
        Layer = legendLayer, AttachmentPoint = MTextAttachmentPoint.TopLeft
      });
      // The advance is the scaled width plus four text heights. For example, w 12 and textH 2 give
      // 20.
      return w + textH * 4;
    }

    /// <summary>勾配付き帯描画ヘルパー（単一勾配の帯・両端の縁・幅と厚さの寸法・勾配表示）</summary>
    public static double DrawSlopeDimension(DxfDocument doc,
      Dictionary<string, Layer> layers,
      DimensionStyle styleLinear, double textH, double originX, double cursorY,
      double width, double slopePercent, bool slopeReversed,
      double edgeHeight, double thickness,
      double placementScale) {
      var bandLayer = layers[StringTable.CachedString506()];
      var dimLayer = layers[StringTable.CachedString500()];
      var legendLayer = layers[StringTable.CachedString501()];
      var slopeLayer = layers[StringTable.CachedString507()];
      var dimStyleSm = GetOrCreateDimensionStyle(doc, styleLinear, StringTable.CachedString502(), textH * 0.5);
      double w = width * placementScale;
      double th = thickness * placementScale;
      // A positive dz means the left edge is higher, and slopeReversed flips this.
      double dz = w * (slopePercent / 100.0);   // 高さ差（負で逆勾配）
      if (slopeReversed) dz = -dz;
      double eh = edgeHeight * placementScale;
      // The lower end of the top edge sits at cursorY and the higher end is raised by |dz|. For
      // example, width 4, scale 1 and 2% give dz 0.08, so the left top is at cursorY + 0.08 and
      // the right top at cursorY.
      double leftTopY = cursorY + ((dz > 0) ? dz : 0);
      double rightTopY = cursorY + ((dz > 0) ? 0 : -dz);
      // 勾配の付いた帯
      var band = new Polyline2D(new List<Polyline2DVertex>{
        new Polyline2DVertex(originX,     leftTopY),
        new Polyline2DVertex(originX + w, rightTopY),
        new Polyline2DVertex(originX + w, rightTopY - th),
        new Polyline2DVertex(originX,     leftTopY - th),
      }) { Layer = bandLayer };
      band.IsClosed = true;
      doc.Entities.Add(band);
      // 両端の縁
      if (eh > 1e-06) {
        // The edge posts have a fixed model width of 0.05, scaled, and do not depend on text size.
        double edgeW = 0.05 * placementScale;
        var leftEdge = new Polyline2D(new List<Polyline2DVertex>{
          new Polyline2DVertex(originX - edgeW, leftTopY),
          new Polyline2DVertex(originX - edgeW, leftTopY + eh),
          new Polyline2DVertex(originX,         leftTopY + eh),
          new Polyline2DVertex(originX,         leftTopY),
        }) { Layer = bandLayer };
        leftEdge.IsClosed = true;
        doc.Entities.Add(leftEdge);
        var rightEdge = new Polyline2D(new List<Polyline2DVertex>{
          new Polyline2DVertex(originX + w,         rightTopY),
          new Polyline2DVertex(originX + w,         rightTopY + eh),
          new Polyline2DVertex(originX + w + edgeW, rightTopY + eh),
          new Polyline2DVertex(originX + w + edgeW, rightTopY),
        }) { Layer = bandLayer };
        rightEdge.IsClosed = true;
        doc.Entities.Add(rightEdge);
      }
      // 幅寸法（下端）
      double dimY = Math.Min(leftTopY - th, rightTopY - th);
      var widthDim = new netDxf.Entities.LinearDimension(new Vector2(originX, dimY), new Vector2(originX + w, dimY),
        -textH * 0.5, 0.0, dimStyleSm) { Layer = dimLayer };
      doc.Entities.Add(widthDim);
      // 厚さ寸法（右端）
      if (th > 1e-06) {
        // Thickness is measured at the right end, where the band's vertical depth equals th.
        var thickDim = new netDxf.Entities.LinearDimension(new Vector2(originX + w, rightTopY), new Vector2(originX + w, rightTopY - th),
          textH * 0.8, 90.0, dimStyleSm) { Layer = dimLayer };
        doc.Entities.Add(thickDim);
      }
      // 勾配表示
      if (Math.Abs(slopePercent) > 0.01) {
        string mLabel = slopePercent.ToString(StringTable.CachedString508()) + StringTable.GetString52();
        doc.Entities.Add(new MText(mLabel, new Vector2(originX + w / 2.0, (leftTopY + rightTopY) / 2.0 + textH), textH * 0.5, 0.0) {
          Layer = slopeLayer, AttachmentPoint = MTextAttachmentPoint.BottomCenter
        });
      }
      doc.Entities.Add(new MText(StringTable.CachedString504(), new Vector2(originX, dimY - textH), textH*0.8, 0.0) {
        Layer = legendLayer, AttachmentPoint = MTextAttachmentPoint.TopLeft
      });
      return w + textH * 4;
    }

    /// <summary>高さ形状描画ヘルパー（shapeType: 2 = 山形、1 = 単一勾配、その他 = 水平）</summary>
    public static double DrawLevelDimension(DxfDocument doc,
      Dictionary<string, Layer> layers,
      DimensionStyle styleLinear, double textH, double originX, double cursorY,
      double width, int shapeType, double slopePercent, double crownHeight, bool slopeReversed,
      double thickness, double placementScale) {
      var shapeLayer = layers[StringTable.CachedString509()];
      var dimLayer = layers[StringTable.CachedString500()];
      var legendLayer = layers[StringTable.CachedString501()];
      var labelLayer = layers[StringTable.CachedString507()];
      var dimStyleSm = GetOrCreateDimensionStyle(doc, styleLinear, StringTable.CachedString502(), textH * 0.5);
      double w = width * placementScale;
      double half = w / 2.0;
      double th = thickness * placementScale;
      double leftTopY, midTopY, rightTopY;
      string label;
      // Shape 2 ignores slopePercent and slopeReversed, shape 1 ignores crownHeight, and any other
      // value ignores all three.
      if (shapeType == 2) {
        // 放物線状の山形
        double rise = crownHeight * placementScale;
        leftTopY = cursorY;
        midTopY = cursorY + rise;
        rightTopY = cursorY;
        // The label shows crownHeight multiplied by 1000, while the drawing uses the scaled rise.
        label = StringTable.CachedString510() + (crownHeight * 1000.0).ToString(StringTable.CachedString511()) + StringTable.CachedString433();
        const int segments = 16;
        var verts = new List<Polyline2DVertex>();
        for (int k = 0; k <= segments; k++) {
          // t runs from -1 to 1 in 16 steps, and rise*(1-t²) traces a parabola that peaks at
          // mid-width and returns to cursorY at both ends. For example, k=4 gives t=-0.5, so x is
          // originX + 0.25w and y is cursorY + 0.75·rise.
          double t = -1.0 + 2.0 * k / segments;
          double vx = originX + half + t * half;
          double vy = cursorY + rise * (1.0 - t * t);
          verts.Add(new Polyline2DVertex(vx, vy));
        }
        // The two bottom corners sit th below the chord, not below the curve, so the mound is
        // thicker at its crown.
        verts.Add(new Polyline2DVertex(originX + w, cursorY - th));
        verts.Add(new Polyline2DVertex(originX, cursorY - th));
        var mound = new Polyline2D(verts) { Layer = shapeLayer };
        mound.IsClosed = true;
        doc.Entities.Add(mound);
        // 頂部の高さ寸法
        var riseDim = new netDxf.Entities.LinearDimension(new Vector2(originX, cursorY), new Vector2(originX, midTopY),
          textH * 0.8, 90.0, dimStyleSm) { Layer = dimLayer };
        // The rise is dimensioned at the left edge, from cursorY up to the peak height, although
        // the peak itself is at mid-width.
        doc.Entities.Add(riseDim);
      } else if (shapeType == 1) {
        // 単一勾配
        double dz = w * (slopePercent / 100.0);
        if (slopeReversed) dz = -dz;
        leftTopY = cursorY + ((dz > 0) ? dz : 0);
        rightTopY = cursorY + ((dz > 0) ? 0 : -dz);
        // midTopY here only feeds the label height below.
        midTopY = (leftTopY + rightTopY) / 2.0;
        label = StringTable.CachedString512() + slopePercent.ToString(StringTable.CachedString508()) + StringTable.GetString52();
        var sloped = new Polyline2D(new List<Polyline2DVertex>{
          new Polyline2DVertex(originX,     leftTopY),
          new Polyline2DVertex(originX + w, rightTopY),
          new Polyline2DVertex(originX + w, rightTopY - th),
          new Polyline2DVertex(originX,     leftTopY - th),
        }) { Layer = shapeLayer };
        sloped.IsClosed = true;
        doc.Entities.Add(sloped);
      } else {
        // 水平
        leftTopY = cursorY;
        midTopY = cursorY;
        rightTopY = cursorY;
        label = StringTable.CachedString513();
        var flat = new Polyline2D(new List<Polyline2DVertex>{
          new Polyline2DVertex(originX,     cursorY),
          new Polyline2DVertex(originX + w, cursorY),
          new Polyline2DVertex(originX + w, cursorY - th),
          new Polyline2DVertex(originX,     cursorY - th),
        }) { Layer = shapeLayer };
        flat.IsClosed = true;
        doc.Entities.Add(flat);
      }
      // 幅寸法（下端）
      double dimY = Math.Min(leftTopY, rightTopY) - th;
      var widthDim = new netDxf.Entities.LinearDimension(new Vector2(originX, dimY), new Vector2(originX + w, dimY),
        -textH * 0.5, 0.0, dimStyleSm) { Layer = dimLayer };
      doc.Entities.Add(widthDim);
      // 厚さ寸法（右端）
      if (th > 1e-06) {
        // For the mound and the flat shape rightTopY equals cursorY, so this measures the slab
        // below the chord.
        var thickDim = new netDxf.Entities.LinearDimension(new Vector2(originX + w, rightTopY), new Vector2(originX + w, rightTopY - th),
          textH * 0.8, 90.0, dimStyleSm) { Layer = dimLayer };
        doc.Entities.Add(thickDim);
      }
      // 形状ラベル（最上部の上）
      double labelY = Math.Max(leftTopY, Math.Max(midTopY, rightTopY)) + textH;
      doc.Entities.Add(new MText(label, new Vector2(originX + half, labelY), textH * 0.5, 0.0) {
        Layer = labelLayer, AttachmentPoint = MTextAttachmentPoint.BottomCenter
      });
      doc.Entities.Add(new MText(StringTable.CachedString504(), new Vector2(originX, dimY - textH), textH*0.8, 0.0) {
        Layer = legendLayer, AttachmentPoint = MTextAttachmentPoint.TopLeft
      });
      // The advance matches the other single-width panels: scaled width plus four text heights.
      return w + textH * 4;
    }
  }
}
