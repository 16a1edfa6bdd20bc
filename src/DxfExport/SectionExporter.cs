/*
 * Builds a DXF drawing that stacks wall, stair, ramp and path sections vertically from a model
 * snapshot, then optionally saves it. `CreateDocument` decides which categories have work to do.
 * It then sets up layers, the spot-level block and a dimension style sized from the text height,
 * and passes each section to its drawer with a shared, shrinking `originY`. Each drawer returns
 * the height it used, and the next section goes that far plus a gap lower. Progress and
 * cancellation are checked once per section. A null result means nothing was drawn, and
 * `SaveToFile` then reports false without writing a file.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using App.Contours;
using App.Resources;
using LandArchGrade.Settings;
using netDxf;
using netDxf.Blocks;
using netDxf.Header;
using netDxf.Tables;
using Rhino;

namespace DxfExport
{
    public static class SectionExporter
    {
        public static bool SaveToFile(string path, PluginSettings.ExportSettings settings)
        {
            // The snapshot is taken from the active Rhino document with the sections display flag,
            // with no cancellation or progress reporting.
            DxfDocument doc = CreateDocument(ModelSnapshotFactory.BuildSnapshot(RhinoDoc.ActiveDoc, DisplayFlags.Sections), settings, CancellationToken.None, null);
            if (doc == null)
            {
                return false;
            }

            doc.Save(path);
            return true;
        }

        public static DxfDocument CreateDocument(ModelSnapshot snapshot, PluginSettings.ExportSettings settings, CancellationToken cancellationToken, IProgress<ProgressUpdate> progress)
        {
            // When every section category is turned off in the settings, no document is built.
            if (!settings.IncludeWallRollouts && !settings.IncludeStairSections && !settings.IncludeRampSections && !settings.IncludePathSections)
            {
                return null;
            }

            // A category counts only when it is enabled and the snapshot holds at least one
            // section of that kind; if none do, the result is null as well.
            bool hasWalls = settings.IncludeWallRollouts && snapshot.FillSections != null && snapshot.FillSections.Count > 0;
            bool hasStairs = settings.IncludeStairSections && snapshot.DrainSections != null && snapshot.DrainSections.Count > 0;
            bool hasRamps = settings.IncludeRampSections && snapshot.KerbSections != null && snapshot.KerbSections.Count > 0;
            bool hasPaths = settings.IncludePathSections && snapshot.PavementSections != null && snapshot.PavementSections.Count > 0;
            if (!hasWalls && !hasStairs && !hasRamps && !hasPaths)
            {
                return null;
            }

            // `total` counts every section to be visited and serves as the denominator for
            // progress.
            int total = (hasWalls ? snapshot.FillSections.Count : 0)
                + (hasStairs ? snapshot.DrainSections.Count : 0)
                + (hasRamps ? snapshot.KerbSections.Count : 0)
                + (hasPaths ? snapshot.PavementSections.Count : 0);
            int completed = 0;

            // Called before each section, so the reported fraction covers the sections already
            // finished: with 4 sections the reports are 0, 0.25, 0.5 and 0.75. A cancelled token
            // throws `OperationCanceledException` here before any further drawing.
            void ReportProgress(string stage)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // `Math.Max(1, total)` keeps the division defined even if `total` were 0.
                progress?.Report(new ProgressUpdate((double)completed / Math.Max(1, total), stage));
                completed++;
            }

            var doc = new DxfDocument(new HeaderVariables { AcadVer = DxfVersion.AutoCad2004 });
            doc.DrawingVariables.InsUnits = DxfExporter.ToDrawingUnits(snapshot.ModelUnits);

            double scale = snapshot.MetersToDocScale;
            // Settings sizes are multiplied by the snapshot's metres-to-document scale. For
            // example, TextHeight 0.0025 at scale 1000 gives 2.5 drawing units and a section gap
            // of 25.
            double textHeight = settings.TextHeight * scale;
            int decimals = settings.SpotHeightDecimals;
            double sectionGap = 10.0 * textHeight;

            // The drawers read layers from this dictionary by string-table keys, so it must
            // contain each key they use.
            Dictionary<string, Layer> layers = LayerBuilder.CreateSiteLayers(settings);
            foreach (Layer layer in layers.Values)
            {
                doc.Layers.Add(layer);
            }

            // The crosshair block is given the same spot layer for both of its layer arguments and
            // is sized from the text height.
            Block spotBlock = CrosshairBlockFactory.BuildCrosshairBlock(layers[StringTable.CachedString535()], layers[StringTable.CachedString535()], textHeight);
            doc.Blocks.Add(spotBlock);

            // Every size is already in drawing units, derived from the text height, so the overall
            // dimension scale stays at 1.0. Lengths show up to three decimals, with trailing zeros
            // suppressed.
            var dimStyle = new DimensionStyle(StringTable.CachedString577())
            {
                TextHeight = textHeight,
                ArrowSize = textHeight * 0.6,
                ExtLineOffset = textHeight * 0.3,
                ExtLineExtend = textHeight * 0.2,
                TextOffset = textHeight * 0.3,
                DimLineColor = AciColor.Default,
                ExtLineColor = AciColor.Default,
                TextColor = AciColor.Default,
                SuppressLinearTrailingZeros = true,
                DimScaleOverall = 1.0,
                LengthPrecision = 3
            };
            doc.DimensionStyles.Add(dimStyle);

            // `originY` begins at 0 and only decreases, so sections stack downward in a fixed
            // order: walls, stairs, ramps, then paths.
            double originY = 0.0;
            bool anyDrawn = false;

            if (hasWalls)
            {
                foreach (OverlayGeometry section in snapshot.FillSections)
                {
                    ReportProgress(StringTable.CachedString578());
                    double height = WallSectionDrawer.DrawWallSection(doc, section, layers, spotBlock, dimStyle, textHeight, originY, decimals, scale);
                    // A section that returns 0 was skipped by its drawer and takes no vertical
                    // space or gap.
                    if (height > 0.0)
                    {
                        originY -= height + sectionGap;
                        anyDrawn = true;
                    }
                }
            }

            if (hasStairs)
            {
                foreach (OverlayGeometry section in snapshot.DrainSections)
                {
                    ReportProgress(StringTable.CachedString579());
                    double height = StairSectionDrawer.DrawStairSection(doc, section, layers, spotBlock, dimStyle, textHeight, originY, decimals, scale);
                    if (height > 0.0)
                    {
                        originY -= height + sectionGap;
                        anyDrawn = true;
                    }
                }
            }

            if (hasRamps)
            {
                foreach (OverlayGeometry section in snapshot.KerbSections)
                {
                    ReportProgress(StringTable.CachedString580());
                    double height = RampSectionDrawer.DrawRampSection(doc, section, layers, spotBlock, dimStyle, textHeight, originY, decimals, scale);
                    if (height > 0.0)
                    {
                        originY -= height + sectionGap;
                        anyDrawn = true;
                    }
                }
            }

            if (hasPaths)
            {
                foreach (OverlayGeometry section in snapshot.PavementSections)
                {
                    ReportProgress(StringTable.CachedString581());
                    double height = PathSectionDrawer.DrawPathSection(doc, section, layers, spotBlock, dimStyle, textHeight, originY, decimals, scale);
                    if (height > 0.0)
                    {
                        originY -= height + sectionGap;
                        anyDrawn = true;
                    }
                }
            }

            // Every drawer may have skipped its sections, for example for short outlines or
            // missing data, in which case the document would be empty, so null is returned
            // instead.
            if (!anyDrawn)
            {
                return null;
            }

            return doc;
        }
    }
}
