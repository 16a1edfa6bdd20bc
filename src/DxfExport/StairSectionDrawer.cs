/*
 * Draws a stepped elevation section of a stair into a DXF document, with a quarter-scale detail of
 * one step beside it. The outline's horizontal run and end-to-end elevation change fix the overall
 * size. The stair's scaled riser height sets the step count, and a percentage slope tilts each
 * tread. Entities go onto five layers taken from the passed dictionary, and spot-elevation blocks,
 * dimensions and titles are added around the profile. The method returns zero when it draws
 * nothing.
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
    public static class StairSectionDrawer
    {
        public static double DrawStairSection(DxfDocument doc, OverlayGeometry section, Dictionary<string, Layer> layers, Block spotBlock, DimensionStyle dimStyle, double textHeight, double originY, int decimals, double scale)
        {
            // With fewer than two points there is no length to measure, so nothing is drawn and 0
            // is returned.
            if (section.Outline == null || section.Outline.PointCount < 2)
            {
                return 0.0;
            }

            // The stair parameters come from the geometry's user data; any other object, or none,
            // ends the drawing with 0.
            var stair = section.UserData as StairData;
            if (stair == null)
            {
                return 0.0;
            }

            // Each lookup uses the dictionary indexer, so a missing layer key throws
            // KeyNotFoundException.
            Layer stairLayer = layers[StringTable.CachedString505()];
            Layer dimLayer = layers[StringTable.CachedString500()];
            Layer textLayer = layers[StringTable.CachedString501()];
            Layer spotLayer = layers[StringTable.CachedString535()];
            Layer annotationLayer = layers[StringTable.CachedString507()];

            // The last cumulative station is the total run along the outline's points, and it
            // becomes the section's horizontal length.
            double[] stations = DimensionHelpers.ComputeCumulativeLengths(section.Outline, out Point3d[] points);
            int count = points.Length;
            double length = stations[count - 1];
            if (length <= 0.0)
            {
                return 0.0;
            }

            double startZ = points[0].Z;
            double endZ = points[count - 1].Z;
            double rise = endZ - startZ;
            // A rise below 1e-06 leaves no steps to draw.
            if (Math.Abs(rise) < 1e-06)
            {
                return 0.0;
            }

            // The profile always rises upward from originY. A descending outline is mirrored so
            // that its low end sits at x = length.
            bool descending = rise < 0.0;
            double totalRise = Math.Abs(rise);
            double baseZ = descending ? endZ : startZ;
            // A zero or negative RiserHeight or scale would make the step count undefined, so the
            // method stops here.
            double targetRiser = stair.RiserHeight * scale;
            if (targetRiser <= 0.0)
            {
                return 0.0;
            }

            // Landing is read as a percentage fall per tread, so a value of 2 becomes 0.02.
            double treadSlope = stair.Landing / 100.0;
            // The rise left after subtracting the tread falls is divided by the target riser and
            // rounded, with a minimum of 1. Example: totalRise 1.5, length 3, Landing 2 and
            // targetRiser 0.15 give |1.5 − 0.06| / 0.15 = 9.6, which rounds to 10 steps.
            int stepCount = Math.Max(1, (int)Math.Round(Math.Abs(totalRise - treadSlope * length) / targetRiser));
            // The last tread stays level, so only stepCount − 1 treads fall, and the risers absorb
            // the rest. Continuing the example: treadDepth 0.3, treadFall 0.006 and riserHeight =
            // (1.5 − 9 × 0.006) / 10 = 0.1446. Then 10 × 0.1446 + 9 × 0.006 = 1.5.
            double riserHeight = (totalRise - (stepCount - 1) * treadSlope * (length / stepCount)) / stepCount;
            double treadDepth = length / stepCount;
            double treadFall = treadSlope * treadDepth;
            double titleGap = textHeight * 2.5;
            double spacing = textHeight * 2.0;

            double x = descending ? length : 0.0;
            double direction = descending ? -1 : 1;
            double y = 0.0;

            var vertices = new List<Polyline2DVertex>();
            vertices.Add(new Polyline2DVertex(x, originY + y));
            // Each step adds two vertices: one up the riser, then one across and up by the tread
            // fall. That gives 2 × stepCount + 1 vertices in all.
            for (int i = 0; i < stepCount; i++)
            {
                double riserTop = y + riserHeight;
                vertices.Add(new Polyline2DVertex(x, originY + riserTop));
                double nextX = x + direction * treadDepth;
                // Keeping the final tread flat makes the profile end exactly at totalRise, where
                // the top spot block is placed.
                double nextY = i == stepCount - 1 ? riserTop : riserTop + treadFall;
                vertices.Add(new Polyline2DVertex(nextX, originY + nextY));
                x = nextX;
                y = nextY;
            }

            var profile = new Polyline2D(vertices)
            {
                Layer = stairLayer
            };
            doc.Entities.Add(profile);

            double bottomX = descending ? length : 0.0;
            double topX = descending ? 0.0 : length;
            // The spot blocks carry real elevations: baseZ at the low end and baseZ + totalRise at
            // the high end, on whichever side each falls.
            DimensionHelpers.AddBlockInsert(doc, spotBlock, spotLayer, bottomX, originY, baseZ, decimals, StringTable.CachedString582());
            DimensionHelpers.AddBlockInsert(doc, spotBlock, spotLayer, topX, originY + totalRise, baseZ + totalRise, decimals, StringTable.CachedString583());

            // The rise dimension stands at x = 0 even when the profile is mirrored, because it
            // measures only the vertical distance.
            var riseDim = new LinearDimension(new Vector2(0.0, originY), new Vector2(0.0, originY + totalRise), spacing, 90.0, dimStyle)
            {
                Layer = dimLayer
            };
            doc.Entities.Add(riseDim);

            // The negative offset places the length dimension below the profile baseline.
            var lengthDim = new AlignedDimension(new Vector2(0.0, originY), new Vector2(length, originY), -textHeight * 1.5, dimStyle)
            {
                Layer = dimLayer
            };
            doc.Entities.Add(lengthDim);

            double detailX = length + spacing * 5.0;
            // The boxed dimension is drawn first because its returned width decides where the step
            // detail begins.
            double detailWidth = DimensionHelpers.DrawBoxedDimension(doc, layers, dimStyle, textHeight, detailX, originY, stair.Width, stair.RiserHeight, scale);

            // The detail redraws one computed step at quarter size. Its text is a sixteenth of
            // textHeight (0.25 × 0.25) and uses a derived dimension style.
            double detailScale = 0.25;
            double detailRiser = riserHeight * detailScale;
            double detailTread = treadDepth * detailScale;
            double detailFall = treadFall * detailScale;
            double detailLeft = detailX + detailWidth + spacing;
            double detailBase = originY;
            double detailText = textHeight * detailScale * 0.25;
            DimensionStyle detailStyle = DimensionHelpers.GetOrCreateDimensionStyle(doc, dimStyle, StringTable.CachedString584(), detailText);

            var detailVertices = new List<Polyline2DVertex>();
            // A floor lead-in of 40% of a tread comes before the riser, and the next riser is cut
            // off at 60% of its height.
            double leadX = detailLeft - detailTread * 0.4;
            detailVertices.Add(new Polyline2DVertex(leadX, detailBase));
            detailVertices.Add(new Polyline2DVertex(detailLeft, detailBase));
            detailVertices.Add(new Polyline2DVertex(detailLeft, detailBase + detailRiser));
            double nosingY = detailBase + detailRiser + detailFall;
            detailVertices.Add(new Polyline2DVertex(detailLeft + detailTread, nosingY));
            double nextRiserY = nosingY + detailRiser * 0.6;
            detailVertices.Add(new Polyline2DVertex(detailLeft + detailTread, nextRiserY));

            var detailProfile = new Polyline2D(detailVertices)
            {
                Layer = stairLayer
            };
            doc.Entities.Add(detailProfile);

            var riserDim = new LinearDimension(new Vector2(detailLeft, detailBase), new Vector2(detailLeft, detailBase + detailRiser), -detailText * 4.0, 90.0, detailStyle)
            {
                Layer = dimLayer
            };
            doc.Entities.Add(riserDim);

            var treadDim = new LinearDimension(new Vector2(detailLeft, detailBase + detailRiser), new Vector2(detailLeft + detailTread, detailBase + detailRiser), detailText * 5.0, 0.0, detailStyle)
            {
                Layer = dimLayer
            };
            doc.Entities.Add(treadDim);

            // The fall label appears only when the slope's magnitude exceeds 0.01 percent. It is
            // centred above the middle of the detail tread.
            if (Math.Abs(stair.Landing) > 0.01)
            {
                string fallLabel = stair.Landing.ToString(StringTable.CachedString508()) + StringTable.GetString52();
                double fallX = detailLeft + detailTread / 2.0;
                double fallY = detailBase + detailRiser + detailFall / 2.0;
                doc.Entities.Add(new MText(fallLabel, new Vector2(fallX, fallY + detailText * 1.5), detailText * 0.8, 0.0)
                {
                    Layer = annotationLayer,
                    AttachmentPoint = MTextAttachmentPoint.BottomCenter
                });
            }

            // Without a name a fixed title is used; otherwise the name is appended to a prefix.
            string title = string.IsNullOrEmpty(stair.Name) ? StringTable.CachedString586() : StringTable.CachedString585() + stair.Name;
            double titleY = originY - textHeight * 5.0;
            var titleText = new MText(title, new Vector2(0.0, titleY), textHeight * 1.2, 0.0)
            {
                Layer = textLayer,
                AttachmentPoint = MTextAttachmentPoint.TopLeft
            };
            doc.Entities.Add(titleText);

            var detailTitle = new MText(StringTable.CachedString587(), new Vector2(detailLeft, detailBase - detailText * 2.0), detailText * 1.2, 0.0)
            {
                Layer = textLayer,
                AttachmentPoint = MTextAttachmentPoint.TopLeft
            };
            doc.Entities.Add(detailTitle);

            // With textHeight 0.2 this returns totalRise + 0.5 + 0.3 + 0.4, which is totalRise
            // plus six text heights.
            return totalRise + titleGap + textHeight * 1.5 + spacing;
        }
    }
}
