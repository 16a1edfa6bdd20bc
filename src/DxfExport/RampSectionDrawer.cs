/*
 * Draws one ramp section into a DXF document as a straight sloped slab, optionally with a flat
 * landing at each end. Unlike the path drawer, it uses only the outline's first and last points.
 * The plan distance between them becomes the run and their Z difference becomes the rise. The
 * section is always laid out left to right from X = 0, with the low end at `originY`. After the
 * closed slab outline it adds a grade label, start and end spot blocks, a slope detail drawing, an
 * optional note, horizontal dimensions and a title. It returns the vertical space used, or 0 when
 * nothing was drawn.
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
    public static class RampSectionDrawer
    {
        public static double DrawRampSection(DxfDocument doc, OverlayGeometry section, Dictionary<string, Layer> layers, Block spotBlock, DimensionStyle dimStyle, double textHeight, double originY, int decimals, double scale)
        {
            // Fewer than two points give no start and end to measure, so the caller leaves no
            // space.
            if (section.Outline == null || section.Outline.PointCount < 2)
            {
                return 0.0;
            }

            // The ramp parameters come from `UserData`; any other type skips the section.
            var ramp = section.UserData as RampData;
            if (ramp == null)
            {
                return 0.0;
            }

            Layer rampLayer = layers[StringTable.CachedString506()];
            Layer dimLayer = layers[StringTable.CachedString500()];
            Layer textLayer = layers[StringTable.CachedString501()];
            Layer spotLayer = layers[StringTable.CachedString535()];
            Layer annotationLayer = layers[StringTable.CachedString507()];

            // Only the endpoints matter, so intermediate outline points have no effect on the
            // drawing.
            Point3d start = section.Outline.Point(0);
            Point3d end = section.Outline.Point(section.Outline.PointCount - 1);
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            // The run is the horizontal plan distance, and a near-zero run is skipped because it
            // would divide by zero in the grade below.
            double run = Math.Sqrt(dx * dx + dy * dy);
            double rise = end.Z - start.Z;
            double absRise = Math.Abs(rise);
            if (run < 1e-06)
            {
                return 0.0;
            }

            // Landings are drawn only when `Closed` is set, with `SlopeFactor * scale` as the
            // length of each. For example, run 10 and landing 1.5 give x1 = 1.5, x2 = 11.5 and
            // total length 13.
            double landing = ramp.Closed ? ramp.SlopeFactor * scale : 0.0;
            bool hasLandings = landing > 1e-09;
            double totalLength = run + (hasLandings ? 2.0 * landing : 0.0);
            bool ascending = rise >= 0.0;
            // `baseZ` is the lower end's level, which the spot labels below rebuild from.
            double baseZ = ascending ? start.Z : end.Z;

            double x0 = 0.0;
            double x1 = hasLandings ? landing : 0.0;
            double x2 = hasLandings ? landing + run : run;
            double x3 = totalLength;
            // A descending ramp starts high, at `absRise`, and ends at 0, so the lowest end always
            // sits on `originY` whichever way it slopes.
            double y0 = ascending ? 0.0 : absRise;
            double y1 = y0;
            double y2 = ascending ? absRise : 0.0;
            double y3 = y2;

            double titleGap = textHeight * 2.5;
            double spacing = textHeight * 2.0;
            double thickness = ramp.Offset * scale;

            // Top vertices go left to right and bottom vertices, `thickness` lower, go right to
            // left, so the closed polyline outlines the slab. Without landings only the four
            // corners are needed.
            var vertices = new List<Polyline2DVertex>();
            if (hasLandings)
            {
                vertices.Add(new Polyline2DVertex(x0, originY + y0));
                vertices.Add(new Polyline2DVertex(x1, originY + y1));
                vertices.Add(new Polyline2DVertex(x2, originY + y2));
                vertices.Add(new Polyline2DVertex(x3, originY + y3));
                vertices.Add(new Polyline2DVertex(x3, originY + y3 - thickness));
                vertices.Add(new Polyline2DVertex(x2, originY + y2 - thickness));
                vertices.Add(new Polyline2DVertex(x1, originY + y1 - thickness));
                vertices.Add(new Polyline2DVertex(x0, originY + y0 - thickness));
            }
            else
            {
                vertices.Add(new Polyline2DVertex(x0, originY + y0));
                vertices.Add(new Polyline2DVertex(x2, originY + y2));
                vertices.Add(new Polyline2DVertex(x2, originY + y2 - thickness));
                vertices.Add(new Polyline2DVertex(x0, originY + y0 - thickness));
            }

            var outline = new Polyline2D(vertices)
            {
                Layer = rampLayer,
                IsClosed = true
            };
            doc.Entities.Add(outline);

            // Dashed verticals mark where each landing meets the sloped part.
            if (hasLandings)
            {
                doc.Entities.Add(new netDxf.Entities.Line(new Vector2(x1, originY + y1), new Vector2(x1, originY + y1 - thickness))
                {
                    Layer = rampLayer,
                    Linetype = Linetype.Dashed
                });
                doc.Entities.Add(new netDxf.Entities.Line(new Vector2(x2, originY + y2), new Vector2(x2, originY + y2 - thickness))
                {
                    Layer = rampLayer,
                    Linetype = Linetype.Dashed
                });
            }

            // For example, absRise 0.5 over run 10 gives a grade of 5 percent and a ratio of 20.
            // The ratio is 0 when the ramp is flat, but that case uses a separate label.
            double gradePercent = absRise / run * 100.0;
            double ratio = absRise > 1e-06 ? run / absRise : 0.0;

            string gradeLabel;
            if (!(absRise > 1e-06))
            {
                gradeLabel = StringTable.CachedString569();
            }
            else
            {
                // The label joins string-table pieces with the rounded run-to-rise ratio and the
                // percentage, formatted with a format string from the table.
                gradeLabel = StringTable.GetString53()
                    + Math.Round(ratio).ToString()
                    + StringTable.CachedString570()
                    + gradePercent.ToString(StringTable.CachedString508())
                    + StringTable.CachedString571();
            }

            // The label sits at the midpoint of the sloped part, 1.5 text heights above it, so it
            // stays clear of the slab's top line.
            double labelX = (x1 + x2) / 2.0;
            double labelY = originY + (y1 + y2) / 2.0 + textHeight * 1.5;
            doc.Entities.Add(new MText(gradeLabel, new Vector2(labelX, labelY), textHeight * 0.8, 0.0)
            {
                Layer = annotationLayer,
                AttachmentPoint = MTextAttachmentPoint.BottomCenter
            });

            // The start and end levels come back from `baseZ` and `absRise`, and the tags swap
            // with direction, so each block reports the true level of its end.
            double startLevel = ascending ? baseZ : baseZ + absRise;
            double endLevel = ascending ? baseZ + absRise : baseZ;
            string startTag = ascending ? StringTable.CachedString573() : StringTable.CachedString572();
            string endTag = ascending ? StringTable.CachedString572() : StringTable.CachedString573();
            DimensionHelpers.AddBlockInsert(doc, spotBlock, spotLayer, x0, originY + y0, startLevel, decimals, startTag);
            DimensionHelpers.AddBlockInsert(doc, spotBlock, spotLayer, x3, originY + y3, endLevel, decimals, endTag);

            double detailX = totalLength + spacing * 5.0;
            // `Tolerance` reaches the detail only when `Reversed` is set; otherwise 0 is passed.
            DimensionHelpers.DrawSlopeDimension(doc, layers, dimStyle, textHeight, detailX, originY, ramp.Width, ramp.LandingLength, ramp.Smooth, ramp.Reversed ? ramp.Tolerance : 0.0, ramp.Offset, scale);

            // The note appears only when the preset found for the ramp's layer has `IsClosed2` set
            // and the landing length is over 0.01. It is centred under the detail drawing.
            if (PresetLibrary.FindPreset(ramp.Layer).IsClosed2 && ramp.LandingLength > 0.01)
            {
                double noteX = detailX + ramp.Width * scale / 2.0;
                double noteY = originY - ramp.Offset * scale - textHeight * 3.0;
                doc.Entities.Add(new MText(StringTable.CachedString574(), new Vector2(noteX, noteY), textHeight * 0.6, 0.0)
                {
                    Layer = annotationLayer,
                    AttachmentPoint = MTextAttachmentPoint.TopCenter
                });
            }

            // The dimensions hang from the lower end's underside, so they clear the whole slab.
            double dimY = originY + Math.Min(y0, y3) - thickness;
            double dimOffset = -textHeight * 1.5;
            // With landings, the width is dimensioned as three pieces: start landing, run and end
            // landing. Without them, one dimension covers the run.
            if (hasLandings)
            {
                var startLandingDim = new LinearDimension(new Vector2(x0, dimY), new Vector2(x1, dimY), dimOffset, 0.0, dimStyle)
                {
                    Layer = dimLayer
                };
                doc.Entities.Add(startLandingDim);

                var runDim = new LinearDimension(new Vector2(x1, dimY), new Vector2(x2, dimY), dimOffset, 0.0, dimStyle)
                {
                    Layer = dimLayer
                };
                doc.Entities.Add(runDim);

                var endLandingDim = new LinearDimension(new Vector2(x2, dimY), new Vector2(x3, dimY), dimOffset, 0.0, dimStyle)
                {
                    Layer = dimLayer
                };
                doc.Entities.Add(endLandingDim);
            }
            else
            {
                var totalDim = new LinearDimension(new Vector2(x0, dimY), new Vector2(x3, dimY), dimOffset, 0.0, dimStyle)
                {
                    Layer = dimLayer
                };
                doc.Entities.Add(totalDim);
            }

            string title = string.IsNullOrEmpty(ramp.ProfileName) ? StringTable.CachedString576() : StringTable.CachedString575() + ramp.ProfileName;
            double titleY = originY - textHeight * 5.0;
            var titleText = new MText(title, new Vector2(0.0, titleY), textHeight * 1.2, 0.0)
            {
                Layer = textLayer,
                AttachmentPoint = MTextAttachmentPoint.TopLeft
            };
            doc.Entities.Add(titleText);

            // The used space is based on the rise plus the title and spacing; the slab thickness
            // is not added.
            return absRise + titleGap + textHeight * 1.5 + spacing;
        }
    }
}
