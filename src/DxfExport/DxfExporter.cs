/*
 * Builds a DXF document from a snapshot of the active Rhino model according to export settings,
 * and saves it to a file. BuildExportFlags turns the settings into the flags passed to the
 * snapshot factory. BuildDocument prepares layers, units, text height and a symbol block, then
 * runs each enabled export step through ExportContext.RunStep. The context carries the state that
 * steps share, including the document, the snapshot, the scaled sizes and the terrain boundary
 * curves, which ComputeBoundaryCurves must set before AddMeshBoundary and AddMaterialTerrain read
 * them. A failing step is logged and counted without stopping the later ones, while cancellation
 * ends the whole export before the file is saved.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using App.Contours;
using App.Resources;
using LandArchGrade.Settings;
using netDxf;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Tables;
using netDxf.Units;
using Rhino;

namespace DxfExport
{
    public static class DxfExporter
    {
        /// <summary>
        /// Features is set when any per-feature include option is on, including the section and
        /// rollout options. Terrain is set for the mesh boundary, the material split and cut and
        /// fill, all of which use the terrain mesh.
        /// </summary>
        public static DisplayFlags BuildExportFlags(LandArchGrade.Settings.PluginSettings.ExportSettings settings)
        {
            DisplayFlags flags = 0;
            if (settings.IncludeSpotHeights || settings.IncludeWalls || settings.IncludeStairs || settings.IncludePaths ||
                settings.IncludePads || settings.IncludeBreaklines || settings.IncludeHoles || settings.IncludeRamps ||
                settings.IncludeCurveSpotHeights || settings.IncludeWallRollouts || settings.IncludeStairSections ||
                settings.IncludeRampSections || settings.IncludePathSections)
                flags |= DisplayFlags.Features;
            if (settings.IncludeMinorContours) flags |= DisplayFlags.MinorContours;
            if (settings.IncludeMajorContours) flags |= DisplayFlags.MajorContours;
            if (settings.IncludeMeshBoundary || settings.SplitTerrainByMaterial || settings.IncludeCutFillAreas)
                flags |= DisplayFlags.Terrain;
            if (settings.SplitTerrainByMaterial) flags |= DisplayFlags.Materials;
            if (settings.IncludeCutFillAreas) flags |= DisplayFlags.CutFill;
            return flags;
        }

        /// <summary>
        /// Runs the export with no cancellation and no progress reporting.
        /// </summary>
        public static void ExportToFile(string path, LandArchGrade.Settings.PluginSettings.ExportSettings settings)
        {
            ExportToFile(path, settings, System.Threading.CancellationToken.None, null);
        }

        public static void ExportToFile(string path, LandArchGrade.Settings.PluginSettings.ExportSettings settings,
            System.Threading.CancellationToken cancelToken, System.IProgress<ProgressUpdate> progress)
        {
            int errorCount;
            List<string> errors;
            // The snapshot comes from RhinoDoc.ActiveDoc, using flags derived from the same
            // settings that drive the steps.
            var snapshot = ModelSnapshotFactory.BuildSnapshot(RhinoDoc.ActiveDoc, BuildExportFlags(settings));
            var document = BuildDocument(snapshot, settings, cancelToken, progress, out errorCount, out errors);
            // Checking again after the build means a cancellation requested during the last step
            // still leaves no file written.
            cancelToken.ThrowIfCancellationRequested();
            document.Save(path);
            // Only the count of failed steps is printed; the individual messages in errors are not
            // used here.
            if (errorCount > 0)
                RhinoApp.WriteLine($"{StringTable.CachedString515()}{errorCount}{StringTable.CachedString516()}");
        }

        /// <summary>
        /// Builds the document without writing any file. errorCount and errors report the steps
        /// that threw, while cancellation propagates as OperationCanceledException.
        /// </summary>
        public static netDxf.DxfDocument BuildDocument(ModelSnapshot snapshot, LandArchGrade.Settings.PluginSettings.ExportSettings settings,
            System.Threading.CancellationToken cancelToken, System.IProgress<ProgressUpdate> progress, out int errorCount, out List<string> errors)
        {
            var exp = new ExportContext();
            exp.CancelToken = cancelToken;
            exp.Progress = progress;
            exp.Source = snapshot;
            exp.Settings = settings;
            exp.ErrorCount = 0;
            exp.CompletedSteps = 0;
            // The step total is fixed from the settings before any step runs, and progress
            // fractions are measured against it.
            exp.TotalSteps = ProgressTotalFor(exp.Settings);
            exp.Errors = new List<string>();

            // The document targets the AutoCad2004 DXF version, and its insertion units follow the
            // snapshot's model units.
            exp.Document = new DxfDocument(new netDxf.Header.HeaderVariables { AcadVer = netDxf.Header.DxfVersion.AutoCad2004 });
            exp.Document.DrawingVariables.InsUnits = ToDrawingUnits(exp.Source.ModelUnits);
            exp.UnitScale = exp.Source.MetersToDocScale;

            // Text height and label spacing from the settings are multiplied by the
            // meters-to-document scale; a setting of 0.3 with a scale of 1000 gives 300.
            exp.TextHeight = exp.Settings.TextHeight * exp.UnitScale;
            exp.ContourLabelSpacingMm = exp.Settings.ContourLabelSpacing * exp.UnitScale;

            // Layers are added to the document before any step places entities on them; steps look
            // them up by string-table keys.
            exp.Layers = LayerBuilder.CreateContourLayers(exp.Settings);
            foreach (var layer in exp.Layers.Values)
                exp.Document.Layers.Add(layer);

            // These layer lookups run outside RunStep, so a missing key aborts the whole build
            // instead of counting as a step error.
            exp.SymbolBlock = CrosshairBlockFactory.BuildCrosshairBlock(exp.Layers[StringTable.CachedString517()],
                exp.Layers[StringTable.CachedString518()], exp.TextHeight);
            // The block is added once here and then shared by every spot-height step through
            // SymbolBlock.
            exp.Document.Blocks.Add(exp.SymbolBlock);

            exp.ContourSmoothing = exp.Settings.ContourSmoothing;
            // The contour interval times the unit scale times 0.3: an interval of 0.5 with a scale
            // of 1000 gives 150. Both contour steps receive it.
            exp.DivisionScale = exp.Source.ContourInterval * exp.UnitScale * 0.3;

            // Steps run in this fixed order, each only when its include option is on;
            // ProgressTotalFor counts the same conditions.
            if (exp.Settings.IncludeMinorContours)
                exp.RunStep(StringTable.CachedString519(), exp.AddMinorContours);

            if (exp.Settings.IncludeMajorContours)
                exp.RunStep(StringTable.CachedString520(), exp.AddMajorContours);

            if (exp.Settings.IncludeSpotHeights)
                exp.RunStep(StringTable.CachedString521(), exp.AddSpotHeights);

            if (exp.Settings.IncludeWalls)
                exp.RunStep(StringTable.CachedString522(), exp.AddWalls);

            if (exp.Settings.IncludeStairs)
                exp.RunStep(StringTable.CachedString523(), exp.AddStairs);

            if (exp.Settings.IncludePaths)
                exp.RunStep(StringTable.CachedString524(), exp.AddPaths);

            if (exp.Settings.IncludePads)
                exp.RunStep(StringTable.CachedString525(), exp.AddPads);

            if (exp.Settings.IncludeBreaklines)
                exp.RunStep(StringTable.CachedString526(), exp.AddBreaklines);

            if (exp.Settings.IncludeHoles)
                exp.RunStep(StringTable.CachedString527(), exp.AddHoles);

            if (exp.Settings.IncludeRamps)
                exp.RunStep(StringTable.CachedString528(), exp.AddRamps);

            // This step reaches into several feature kinds, each guarded again by that feature's
            // own include option.
            if (exp.Settings.IncludeCurveSpotHeights)
                exp.RunStep(StringTable.CachedString529(), exp.AddAllFeatures);

            // Reset here so the boundary steps see null unless ComputeBoundaryCurves succeeds; the
            // field is only assigned after the extractor returns, so an extraction that throws
            // leaves it null.
            exp.BoundaryCurves = null;
            // The terrain mesh is kept only for the boundary and material steps; the cut and fill
            // step reads its meshes from the snapshot directly.
            exp.TerrainMesh = exp.Settings.IncludeMeshBoundary || exp.Settings.SplitTerrainByMaterial
                ? exp.Source.TerrainMesh
                : null;
            if (exp.TerrainMesh != null)
                exp.RunStep(StringTable.CachedString530(), exp.ComputeBoundaryCurves);

            // Skipped when extraction failed or found no curves.
            if (exp.Settings.IncludeMeshBoundary && exp.BoundaryCurves != null && exp.BoundaryCurves.Length > 0)
                exp.RunStep(StringTable.CachedString531(), exp.AddMeshBoundary);

            // Unlike the mesh boundary step, material export also runs when the boundary curves
            // are null or empty, and passes them to EnsureBoundary as they are.
            if (exp.Settings.SplitTerrainByMaterial && exp.TerrainMesh != null && exp.Source.Boundary != null)
                exp.RunStep(StringTable.CachedString532(), exp.AddMaterialTerrain);

            if (exp.Settings.IncludeCutFillAreas)
                exp.RunStep(StringTable.CachedString533(), exp.AddCutFillAreas);

            errorCount = exp.ErrorCount;
            errors = exp.Errors;
            return exp.Document;
        }

        /// <summary>
        /// Counts one step per enabled option, plus one for the boundary computation when the mesh
        /// boundary or the material split is on. It reads the settings only, so the data checks in
        /// BuildDocument can skip a step counted here.
        /// </summary>
        private static int ProgressTotalFor(LandArchGrade.Settings.PluginSettings.ExportSettings stg)
        {
            int steps = 0;
            if (stg.IncludeMinorContours) steps++;
            if (stg.IncludeMajorContours) steps++;
            if (stg.IncludeSpotHeights) steps++;
            if (stg.IncludeWalls) steps++;
            if (stg.IncludeStairs) steps++;
            if (stg.IncludePaths) steps++;
            if (stg.IncludePads) steps++;
            if (stg.IncludeBreaklines) steps++;
            if (stg.IncludeHoles) steps++;
            if (stg.IncludeRamps) steps++;
            if (stg.IncludeCurveSpotHeights) steps++;
            if (stg.IncludeMeshBoundary || stg.SplitTerrainByMaterial) steps++; // Boundary setup computes segments
            if (stg.IncludeMeshBoundary) steps++;
            if (stg.SplitTerrainByMaterial) steps++;
            if (stg.IncludeCutFillAreas) steps++;
            return steps;
        }

        /// <summary>
        /// A name equal to a fixed string-table entry, ignoring case, yields null, which every
        /// caller treats as no hatch. Otherwise the scale is multiplied by the unit scale and the
        /// angle is used unchanged.
        /// </summary>
        private static HatchPattern CreateHatchPattern(string name, double scale, double angle, double unitScale)
        {
            if (string.Equals(name, StringTable.CachedString534(), StringComparison.OrdinalIgnoreCase))
                return null;
            return new HatchPattern(name)
            {
                Scale = scale * unitScale,
                Angle = angle
            };
        }

        /// <summary>
        /// Any Rhino unit system not listed, such as Decimeters, maps to Unitless.
        /// </summary>
        internal static DrawingUnits ToDrawingUnits(Rhino.UnitSystem units)
        {
            switch (units)
            {
                case Rhino.UnitSystem.Millimeters: return DrawingUnits.Millimeters;
                case Rhino.UnitSystem.Centimeters: return DrawingUnits.Centimeters;
                case Rhino.UnitSystem.Meters: return DrawingUnits.Meters;
                case Rhino.UnitSystem.Kilometers: return DrawingUnits.Kilometers;
                case Rhino.UnitSystem.Inches: return DrawingUnits.Inches;
                case Rhino.UnitSystem.Feet: return DrawingUnits.Feet;
                case Rhino.UnitSystem.Yards: return DrawingUnits.Yards;
                case Rhino.UnitSystem.Miles: return DrawingUnits.Miles;
                default: return DrawingUnits.Unitless;
            }
        }

        /// <summary>
        /// Holds everything the steps share, so each step can be a parameterless method that
        /// RunStep invokes; BuildDocument fills the fields before the first step.
        /// </summary>
        private sealed class ExportContext
        {
            // Shared state for the export steps.
            public System.Threading.CancellationToken CancelToken;
            public System.IProgress<ProgressUpdate> Progress;
            /// <summary>
            /// Together with TotalSteps, gives the progress fraction reported at the start of each
            /// step.
            /// </summary>
            public int CompletedSteps;
            public int TotalSteps;
            public int ErrorCount;
            public System.Collections.Generic.List<string> Errors;
            public DxfDocument Document;
            public ModelSnapshot Source;
            public Dictionary<string, Layer> Layers;
            public double TextHeight;
            /// <summary>
            /// Already multiplied by UnitScale in BuildDocument.
            /// </summary>
            public double ContourLabelSpacingMm;
            public int ContourSmoothing;
            public double DivisionScale;
            public LandArchGrade.Settings.PluginSettings.ExportSettings Settings;
            public Block SymbolBlock;
            public double UnitScale;
            /// <summary>
            /// Set only by ComputeBoundaryCurves, and read by the mesh boundary and material steps.
            /// </summary>
            public Rhino.Geometry.Curve[] BoundaryCurves;
            public Rhino.Geometry.Mesh TerrainMesh;

            /// <summary>
            /// Checks for cancellation, reports progress, then runs the body. With 2 of 5 steps
            /// done the report is 0.4; Math.Max keeps the division defined when no steps were
            /// counted.
            /// </summary>
            internal void RunStep(string label, Action body)
            {
                CancelToken.ThrowIfCancellationRequested();
                Progress?.Report(new ProgressUpdate((double)CompletedSteps / Math.Max(1, TotalSteps), label));
                try
                {
                    body();
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other exception is recorded with the step label and message, both in
                    // Errors and on the Rhino command line, and the export moves on to the next
                    // step.
                    ErrorCount++;
                    Errors.Add($"{label}{StringTable.StepErrorSeparator()}{ex.Message}{StringTable.GetString255()}");
                    RhinoApp.WriteLine($"{StringTable.StepFailedPrefix()}{label}{StringTable.StepErrorSeparator()}{ex.Message}{StringTable.GetString255()}");
                }

                // A failed step still counts as completed, so the progress of later steps stays in
                // line with the total.
                CompletedSteps++;
            }

            internal void AddMinorContours()
            {
                // Minor contours are exported with labels off, while the major step passes the
                // IncludeContourLabels setting; both use the same label layer.
                CurveExporter.ExportCurves(Document, Source.ContourCurves, Layers[StringTable.CachedString537()],
                    Layers[StringTable.CachedString538()], TextHeight, ContourLabelSpacingMm, false,
                    ContourSmoothing, DivisionScale);
            }

            internal void AddMajorContours()
            {
                CurveExporter.ExportCurves(Document, Source.BreakCurves, Layers[StringTable.CachedString536()],
                    Layers[StringTable.CachedString538()], TextHeight, ContourLabelSpacingMm, Settings.IncludeContourLabels,
                    ContourSmoothing, DivisionScale);
            }

            internal void AddSpotHeights()
            {
                ContourDxfExporter.AddSpotHeightsFromPoints(Document, Source.BaseSections, SymbolBlock,
                    Layers[StringTable.CachedString517()], Settings);
            }

            internal void AddWalls()
            {
                // Every call in this step uses one layer, and the hatch is added only when the
                // configured pattern name does not map to null.
                ContourDxfExporter.AddContourPolylines(Document, Source.FillSections, Layers[StringTable.CachedString539()]);
                ContourDxfExporter.AddPolylines(Document, Source.FillSections, Layers[StringTable.CachedString539()]);
                var wallPattern = CreateHatchPattern(Settings.HatchPatternWall, Settings.HatchScaleWall, Settings.HatchAngleWall, UnitScale);
                if (wallPattern != null)
                    ContourDxfExporter.AddHatchedPolylines(Document, Source.FillSections, Layers[StringTable.CachedString539()], wallPattern);
            }

            internal void AddStairs()
            {
                ContourDxfExporter.AddBoundaryPolylines(Document, Source.DrainSections, Layers[StringTable.CachedString540()]);
                ContourDxfExporter.AddDashedPolylines(Document, Source.DrainSections, Layers[StringTable.CachedString540()]);
                ContourDxfExporter.AddLinePairs(Document, Source.DrainSections, Layers[StringTable.CachedString540()]);
                ContourDxfExporter.AddSlopeIndicators(Document, Source.DrainSections, Layers[StringTable.CachedString540()]);
                var stairPattern = CreateHatchPattern(Settings.HatchPatternStair, Settings.HatchScaleStair, Settings.HatchAngleStair, UnitScale);
                if (stairPattern != null)
                    ContourDxfExporter.AddHatchedBoundaries(Document, Source.DrainSections, Layers[StringTable.CachedString540()], stairPattern);
            }

            internal void AddPaths()
            {
                ContourDxfExporter.AddBoundaryPolylines(Document, Source.PavementSections, Layers[StringTable.CachedString541()]);
                ContourDxfExporter.AddDashedPolylines(Document, Source.PavementSections, Layers[StringTable.CachedString541()]);
                var pathPattern = CreateHatchPattern(Settings.HatchPatternPath, Settings.HatchScalePath, Settings.HatchAnglePath, UnitScale);
                if (pathPattern != null)
                    ContourDxfExporter.AddHatchedBoundaries(Document, Source.PavementSections, Layers[StringTable.CachedString541()], pathPattern);
            }

            internal void AddPads()
            {
                ContourDxfExporter.AddContourPolylines(Document, Source.CutSections, Layers[StringTable.CachedString542()]);
                var padPattern = CreateHatchPattern(Settings.HatchPatternPad, Settings.HatchScalePad, Settings.HatchAnglePad, UnitScale);
                if (padPattern != null)
                    ContourDxfExporter.AddClosedHatches(Document, Source.CutSections, Layers[StringTable.CachedString542()], padPattern);
            }

            internal void AddBreaklines()
            {
                ContourDxfExporter.AddContourPolylines(Document, Source.ExistingSections, Layers[StringTable.CachedString543()]);
            }

            internal void AddHoles()
            {
                ContourDxfExporter.AddContourPolylines(Document, Source.ProposedSections, Layers[StringTable.CachedString544()]);
                var holePattern = CreateHatchPattern(Settings.HatchPatternHole, Settings.HatchScaleHole, Settings.HatchAngleHole, UnitScale);
                if (holePattern != null)
                    ContourDxfExporter.AddClosedHatches(Document, Source.ProposedSections, Layers[StringTable.CachedString544()], holePattern);
            }

            internal void AddRamps()
            {
                ContourDxfExporter.AddBoundaryPolylines(Document, Source.KerbSections, Layers[StringTable.CachedString546()]);
                ContourDxfExporter.AddDashedPolylines(Document, Source.KerbSections, Layers[StringTable.CachedString546()]);
                ContourDxfExporter.AddEndpointLines(Document, Source.KerbSections, Layers[StringTable.CachedString546()]);
                ContourDxfExporter.AddInnerLines(Document, Source.KerbSections, Layers[StringTable.CachedString546()]);
                var rampPattern = CreateHatchPattern(Settings.HatchPatternRamp, Settings.HatchScaleRamp, Settings.HatchAngleRamp, UnitScale);
                if (rampPattern != null)
                    ContourDxfExporter.AddHatchedBoundaries(Document, Source.KerbSections, Layers[StringTable.CachedString546()], rampPattern);
            }

            /// <summary>
            /// Each feature's spot heights are added only if that feature's own export is on. The
            /// last three collections share one call, driven by the list below, which pairs each
            /// collection with its include option.
            /// </summary>
            internal void AddAllFeatures()
            {
                if (Settings.IncludeWalls)
                    ContourDxfExporter.AddSpotHeightsAtCurvePoints(Document, Source.FillSections, SymbolBlock, Layers[StringTable.CachedString517()], Settings);
                if (Settings.IncludeStairs)
                    ContourDxfExporter.AddLabelledContours(Document, Source.DrainSections, StringTable.CachedString583(), StringTable.CachedString582(), SymbolBlock, Layers[StringTable.CachedString517()], Settings);
                if (Settings.IncludeRamps)
                    ContourDxfExporter.AddLabelledContoursWithSides(Document, Source.KerbSections, StringTable.CachedString572(), StringTable.CachedString573(), SymbolBlock, Layers[StringTable.CachedString517()], Settings);
                if (Settings.IncludePaths)
                    ContourDxfExporter.AddSpotHeightsForCurves(Document, Source.PavementSections, SymbolBlock, Layers[StringTable.CachedString517()], Settings);

                var polylinesWithPoints = new List<(IReadOnlyList<OverlayGeometry> lines, bool enabled)>
                {
                    (Source.CutSections, Settings.IncludePads),
                    (Source.ExistingSections, Settings.IncludeBreaklines),
                    (Source.ProposedSections, Settings.IncludeHoles)
                };
                foreach (var layerEntry in polylinesWithPoints)
                {
                    if (!layerEntry.enabled) continue;
                    ContourDxfExporter.AddSpotHeightsAlongCurves(Document, layerEntry.lines, SymbolBlock, Layers[StringTable.CachedString517()], Settings);
                }
            }

            internal void ComputeBoundaryCurves()
            {
                // If this throws, RunStep catches it and BoundaryCurves stays null, which skips
                // AddMeshBoundary.
                BoundaryCurves = MeshBoundaryExtractor.ExtractOutlineCurves(TerrainMesh);
            }

            internal void AddMeshBoundary()
            {
                ContourDxfExporter.AddCurvePolylines(Document, BoundaryCurves, Layers[StringTable.CachedString547()]);
            }

            internal void AddMaterialTerrain()
            {
                DocumentBoundaryHelper.BoundaryData2 part = Source.Boundary;
                // EnsureBoundary receives the terrain mesh and boundary curves before the regions
                // and boundary points are clipped with UntaggedId.
                DocumentBoundaryHelper.EnsureBoundary(part, TerrainMesh, BoundaryCurves);
                RegionClipper.ClipResult marginBand = RegionClipper.ComputeRegionsReversed(part.Regions, part.BoundaryPoints, LandArchGrade.Settings.MaterialTable.UntaggedId);
                HatchExporter.AddMaterialEntities(Document, marginBand, part.MaterialTable, Settings, UnitScale);
            }

            internal void AddCutFillAreas()
            {
                // Both the proposed terrain and the existing mesh must be in the snapshot;
                // otherwise the step adds nothing and reports no error. A null cut or fill pattern
                // leaves only outlines and labels for that kind.
                if (Source.TerrainMesh != null && Source.ExistingMesh != null)
                {
                    CutFillAreas.DrawCutFillHatches(Document, Source.TerrainMesh, Source.ExistingMesh,
                        Layers[StringTable.CachedString548()],
                        Layers[StringTable.CachedString549()],
                        Layers[StringTable.CachedString550()],
                        TextHeight, Settings.SpotHeightDecimals,
                        CreateHatchPattern(Settings.HatchPatternCut, Settings.HatchScaleCut, Settings.HatchAngleCut, UnitScale),
                        CreateHatchPattern(Settings.HatchPatternFill, Settings.HatchScaleFill, Settings.HatchAngleFill, UnitScale));
                }
            }
        }
    }
}
