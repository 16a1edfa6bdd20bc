/*
 * Draws one path cross-section into a DXF document as a side profile. Horizontal position is
 * distance along the section outline and vertical position is the outline's Z level. The outline
 * points become a centre profile plus left and right edge profiles, shaped by the PathData
 * settings. The function draws a closed body of thickness `Height`, dashed edge lines, spot-level
 * blocks, a length dimension, a level-detail drawing to the right and a title. It returns the
 * vertical space it used so the caller can stack the next section below `originY`; a return of 0
 * means nothing was drawn.
 */
using System;
using System.Collections.Generic;
using App.Contours;
using App.Resources;
using LandArchGrade.Terrain;
using netDxf;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Tables;
using Rhino.Geometry;

namespace DxfExport
{
    public static class PathSectionDrawer
    {
        public static double DrawPathSection(DxfDocument doc, OverlayGeometry section, Dictionary<string, Layer> layers, Block spotBlock, DimensionStyle dimStyle, double textHeight, double originY, int decimals, double scale)
        {
            // A section needs at least two outline points to have any length; 0 tells the caller
            // to leave no space for it.
            if (section.Outline == null || section.Outline.PointCount < 2)
            {
                return 0.0;
            }

            // The path parameters travel on the section's `UserData`; without a `PathData` there
            // is nothing to shape the edges or body from.
            var path = section.UserData as PathData;
            if (path == null)
            {
                return 0.0;
            }

            // The layers come from the caller's dictionary by key, so each of these keys must
            // exist there, or the indexer throws.
            Layer outlineLayer = layers[StringTable.CachedString509()];
            Layer dimLayer = layers[StringTable.CachedString500()];
            Layer textLayer = layers[StringTable.CachedString501()];
            Layer spotLayer = layers[StringTable.CachedString535()];

            // `stations[i]` is the distance along the outline up to `points[i]`, and these
            // distances are used directly as the drawing's X coordinates.
            double[] stations = DimensionHelpers.ComputeCumulativeLengths(section.Outline, out Point3d[] points);
            int count = points.Length;
            // The last station is the full outline length; a near-zero length would give a section
            // with no width, so it is skipped.
            double totalLength = stations[count - 1];
            if (totalLength < 1e-06)
            {
                return 0.0;
            }

            double[] centre = new double[count];
            double[] left = new double[count];
            double[] right = new double[count];
            // Width and Tolerance are multiplied by the document scale, while Offset is a
            // percentage. For example, Width 2, scale 1000 and Offset 2 give halfWidth 1000,
            // crossfall 0.02 and, below, a rise of 20.
            double halfWidth = path.Width * scale / 2.0;
            double crossfall = path.Offset / 100.0;
            double drop = path.Tolerance * scale;

            for (int i = 0; i < count; i++)
            {
                centre[i] = points[i].Z;
                // `Steps` 2 lowers both edges by `drop`. `Steps` 1 tilts them in opposite
                // directions by `rise`, with `UseSmoothing` choosing which edge is raised. Any
                // other value keeps both edges level with the centre.
                if (path.Steps == 2)
                {
                    left[i] = centre[i] - drop;
                    right[i] = centre[i] - drop;
                }
                else if (path.Steps == 1)
                {
                    double rise = halfWidth * crossfall;
                    if (path.UseSmoothing)
                    {
                        left[i] = centre[i] - rise;
                        right[i] = centre[i] + rise;
                    }
                    else
                    {
                        left[i] = centre[i] + rise;
                        right[i] = centre[i] - rise;
                    }
                }
                else
                {
                    left[i] = centre[i];
                    right[i] = centre[i];
                }
            }

            // The lowest level over all three profiles becomes the datum, so subtracting `min`
            // below puts the lowest point at `originY`.
            double min = double.MaxValue;
            double max = double.MinValue;
            for (int i = 0; i < count; i++)
            {
                min = Math.Min(min, Math.Min(left[i], right[i]));
                max = Math.Max(max, Math.Max(left[i], right[i]));
                max = Math.Max(max, centre[i]);
                min = Math.Min(min, centre[i]);
            }

            double height = max - min;
            // A perfectly flat section would report zero height and collapse the caller's
            // stacking, so two text heights are used instead.
            if (height < 1e-06)
            {
                height = textHeight * 2.0;
            }

            double titleGap = textHeight * 2.5;
            double spacing = textHeight * 2.0;
            double depth = path.Height * scale;

            // The top edge runs forward along the stations and the bottom edge, `depth` lower,
            // runs backward. Joined this way, the closed polyline traces the body's outline
            // without crossing itself.
            var vertices = new List<Polyline2DVertex>(count * 2);
            for (int i = 0; i < count; i++)
            {
                vertices.Add(new Polyline2DVertex(stations[i], originY + centre[i] - min));
            }
            for (int i = count - 1; i >= 0; i--)
            {
                vertices.Add(new Polyline2DVertex(stations[i], originY + centre[i] - min - depth));
            }

            var outline = new Polyline2D(vertices)
            {
                Layer = outlineLayer,
                IsClosed = true
            };
            doc.Entities.Add(outline);

            // When `Steps` is 0 the edges coincide with the centre, so they get no dashed lines of
            // their own.
            if (path.Steps != 0)
            {
                DimensionHelpers.AddOffsetPolyline(doc, stations, left, min, originY, outlineLayer, Linetype.Dashed);
                DimensionHelpers.AddOffsetPolyline(doc, stations, right, min, originY, outlineLayer, Linetype.Dashed);
            }

            // Spot blocks sit on the centre profile, using the same `min` datum so they land on
            // the drawn top edge.
            DimensionHelpers.AddBlockInserts(doc, stations, centre, min, originY, spotBlock, spotLayer, decimals, null);

            // The overall length dimension is anchored at the body's underside at the first
            // station and drawn 1.5 text heights further down.
            double baseY = originY + centre[0] - min - depth;
            var lengthDim = new AlignedDimension(new Vector2(0.0, baseY), new Vector2(totalLength, baseY), -textHeight * 1.5, dimStyle)
            {
                Layer = dimLayer
            };
            doc.Entities.Add(lengthDim);

            // The level detail goes to the right of the profile, ten text heights past its end.
            double detailX = totalLength + spacing * 5.0;
            DimensionHelpers.DrawLevelDimension(doc, layers, dimStyle, textHeight, detailX, originY, path.Width, path.Steps, path.Offset, path.Tolerance, path.UseSmoothing, path.Height, scale);

            // The title is a fixed string when there is no label, or a prefix joined to the label,
            // placed five text heights below `originY`.
            string title = string.IsNullOrEmpty(path.Label) ? StringTable.CachedString568() : StringTable.CachedString567() + path.Label;
            double titleY = originY - textHeight * 5.0;
            var titleText = new MText(title, new Vector2(0.0, titleY), textHeight * 1.2, 0.0)
            {
                Layer = textLayer,
                AttachmentPoint = MTextAttachmentPoint.TopLeft
            };
            doc.Entities.Add(titleText);

            // The used space is the profile height plus room for the title and spacing; the body's
            // `depth` is not added.
            return height + titleGap + textHeight * 1.5 + spacing;
        }
    }
}
