/*
 * Runs the plug-in's load and shutdown and keeps the terrain preview in step with the document.
 * OnLoad loads settings and licence state, registers the per-document panel, subscribes
 * TerrainFeatureManager and OnFeatureChanged to the document's object events and enables the
 * conduits before the first full rebuild. An edit made outside the panel queues one rebuild for
 * the next Idle. Recalculate rebuilds the mesh from the document's features, grades it and pushes
 * the mesh, grade points, contours and coloured meshes into GradingConduit, ContourConduit and the
 * contour builders. The static triangulation and grade cache persist between rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Commands;
using App.Contours;
using App.Resources;
using DxfExport;
using LandArchGrade.Commands;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

namespace LandArchGrade
{
    /// <summary>
    /// The plug-in: loads settings and licence state, registers the panel, keeps the terrain
    /// feature index in step with the document and rebuilds the graded terrain into the conduits.
    /// </summary>
    public class LandArchGradePlugin : PlugIn
    {
        public enum RegionHighlightMode { Normal, Highlighted }

        private static LandArchGradePlugin s_instance;
        /// <summary>
        /// Shared by every Recalculate and handed to the mesh builder together with the incremental
        /// flag.
        /// </summary>
        private static readonly Triangulator2 s_triangulation = new Triangulator2();
        /// <summary>
        /// Keyed and swapped once per graded rebuild in Recalculate, and it outlives each rebuild.
        /// </summary>
        private static readonly MeshEdgeCache s_gradeCache = new MeshEdgeCache();
        private static volatile bool s_turningOff;
        private static volatile bool s_labelsEnabled = true;
        /// <summary>
        /// True while one Idle rebuild is pending, so that a burst of object events queues only
        /// one.
        /// </summary>
        private static bool s_recalcQueued;

        public static RegionHighlightMode RegionMode { get; set; }

        public static Guid? GripsObjectId { get; set; }

        public static string LicenseErrorMessage => StringTable.NotLicensedMessage();

        public LandArchGradePlugin()
        {
            s_instance = this;
        }

        public static LandArchGradePlugin GetInstance() => s_instance;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            PluginSettings.Instance.Load();
            LicenseManager.GetInstance().RefreshState();
            Panels.RegisterPanel(this, typeof(LagPanel), GetType().Assembly.GetName().Name, GetType().Assembly, "LandArchGrade.EmbeddedResources.LagPanel.ico", PanelType.PerDoc);

            var features = TerrainFeatureManager.Instance;
            RhinoDoc.AddRhinoObject += features.OnObjectAdded;
            RhinoDoc.DeleteRhinoObject += features.OnObjectDeleted;
            RhinoDoc.ReplaceRhinoObject += features.OnObjectReplaced;
            RhinoDoc.UndeleteRhinoObject += features.OnObjectModified;
            // Attribute changes refresh only the index entry; unlike the add, delete and replace
            // events below, they queue no rebuild.
            RhinoDoc.ModifyObjectAttributes += (s, e) => features.RefreshObject(e.RhinoObject.Id, e.RhinoObject.Document);
            // OnFeatureChanged only queues work for Idle, so the feature index handlers above have
            // handled the event before any rebuild reads the index.
            RhinoDoc.AddRhinoObject += (s, e) => OnFeatureChanged(e.TheObject);
            RhinoDoc.DeleteRhinoObject += (s, e) => OnFeatureChanged(e.TheObject);
            // The new object is classified, falling back to the old one when the new one is null.
            RhinoDoc.ReplaceRhinoObject += (s, e) => OnFeatureChanged(e.NewRhinoObject ?? e.OldRhinoObject);
            RhinoDoc.SelectObjects += (s, e) => GetInstance()?.SyncTerrainSelection();
            RhinoDoc.DeselectAllObjects += (s, e) => TerrainDisplayConduit.Instance.ClearSelection();
            RhinoDoc.CloseDocument += (s, e) =>
            {
                // The whole index is cleared, and the panel id is dropped under serial 0 when the
                // event carries no document.
                TerrainFeatureManager.Instance.Clear();
                LagPanel.RemovePanelId(e.Document?.RuntimeSerialNumber ?? 0);
            };

            // Enabled before the first rebuild so that what it hands to them is drawn.
            TerrainDisplayConduit.Instance.Enabled = true;
            GradingConduit.Instance.Enabled = true;
            ContourConduit.Instance.Enabled = true;
            MeshPreviewConduit.Instance.Enabled = true;
            HoverPickCallback.Instance.Enabled = true;

            var doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                // The feature index and materials are brought in line first; Recalculate with
                // false then triangulates from scratch.
                SyncDocumentState(doc);
                Recalculate(doc, false);
            }
            return LoadReturnCode.Success;
        }

        protected override void OnShutdown()
        {
            // Set before the steps below so that IsTurningOff and IsSaveSuppressed already report
            // shutdown while they run.
            s_turningOff = true;
            DocumentMetadata.SaveVersionInfo(RhinoDoc.ActiveDoc);
            // This is the same null-mesh call that Recalculate makes when there is no terrain,
            // here with no document.
            ContourRunner.StartContour(null, null);
            LagPanel.DisposeAllPanels();
        }

        // A terrain feature was added, deleted or replaced outside the panel: rebuild once the host is idle.
        private static void OnFeatureChanged(RhinoObject rhinoObject)
        {
            // Skipped while LagPanel.suppressObjectEvents is set, when a rebuild is already
            // queued, and for objects that ClassifyObject does not recognise as terrain features.
            if (LagPanel.suppressObjectEvents || s_recalcQueued || rhinoObject == null || TerrainFeatureManager.ClassifyObject(rhinoObject) == null)
                return;

            s_recalcQueued = true;
            // The rebuild runs incrementally on the document that is active at Idle time, then
            // resends the selected features to the panel.
            RhinoApp.Idle += RunOnIdle(() =>
            {
                // Cleared before the rebuild, so a change made while it runs queues a new one
                // instead of being dropped.
                s_recalcQueued = false;
                Recalculate(RhinoDoc.ActiveDoc, true);
                RefreshPanelState(RhinoDoc.ActiveDoc);
            }, StringTable.GetString18());
        }

        /// <summary>
        /// Rebuilds the terrain mesh from the document's features, colours it by grade and hands
        /// mesh, grade nodes and contours to the conduits. With <paramref name="incremental"/> the
        /// kept triangulation is updated in place where the change allows it.
        /// </summary>
        public static void Recalculate(RhinoDoc doc, bool incremental)
        {
            if (doc == null)
                return;

            var settings = PluginSettings.Instance;
            Mesh mesh = null;
            GeometryBuffer buffer = null;
            // With terrain switched off the mesh stays null and every output is cleared below.
            if (settings.General.TerrainEnabled)
            {
                List<Sketch> sketches = TerrainMeshBuilder.ExtractTerrainFeatures(doc);
                buffer = SketchPartitioner.Partition(sketches);
                mesh = TerrainMeshBuilder.BuildMeshWithCache(buffer, sketches, s_triangulation, incremental);
            }

            var grading = GradingConduit.Instance;
            // Set before the null check, so the clearing branch needs no separate call for the
            // base mesh.
            grading.SetBaseMesh(mesh);
            if (mesh == null)
            {
                // Each output is nulled so that nothing from the previous build is left in the
                // conduits.
                grading.SetOverlayMesh(null);
                grading.SetGradePoints(null);
                grading.SetLabelPoints(null);
                grading.SetContourLines(null);
                grading.SetPlanMesh(null);
                grading.SetSectionMesh(null);
                ContourConduit.Instance.SetGradingNodes(null);
                ContourRunner.StartContour(null, doc);
                MeshContourBuilder.Start(null, doc);
                doc.Views.Redraw();
                return;
            }

            // buffer is set here, since a non-null mesh only comes from the terrain branch above.
            var footprints = buffer.Segments;
            // A change to the settings version, or to the partitioned geometry and its segments,
            // gives a different key.
            s_gradeCache.SetKey((ulong)settings.Version, FnvHasher.MixBundle(buffer) ^ FnvHasher.MixFootprints(footprints));
            var graded = TerrainMeshBuilder.ColorMeshByGrade(mesh, settings.General.RatioGrading,
                settings.Grading.RatioRanges, settings.Grading.PercentRanges, footprints, s_gradeCache);
            // Called after ColorMeshByGrade, which keeps the order SetKey, colour, SwapBuffers on
            // every graded rebuild.
            s_gradeCache.SwapBuffers();

            grading.SetOverlayMesh(graded.Cut);
            grading.SetGradePoints(graded.Grade);
            grading.SetContourLines(graded.Outlines);
            // Edge labels are computed only in edge grading mode; otherwise null clears any left
            // from before.
            grading.SetLabelPoints(settings.Grading.EdgeGradingMode
                ? TerrainMeshBuilder.ColorEdgesByGrade(mesh, settings.General.RatioGrading,
                    settings.Grading.RatioRanges, settings.Grading.PercentRanges, footprints)
                : null);
            grading.SetPlanMesh(HeightColorizer.Colorize(mesh));
            Mesh existing = ExistingTerrainReference.LoadFromDocument(doc)?.TerrainMesh;
            // Without an existing terrain stored in the document the section mesh is cleared;
            // otherwise it is DeviationMapper's colouring of that terrain against the new mesh.
            grading.SetSectionMesh(existing != null ? DeviationMapper.ColorizeDeviation(existing, mesh) : null);
            // The same grade points feed both GradingConduit and ContourConduit.
            ContourConduit.Instance.SetGradingNodes(graded.Grade);
            ContourRunner.StartContour(mesh, doc);
            MeshContourBuilder.Start(mesh, doc);
            doc.Views.Redraw();
        }

        /// <summary>Re-reads the terrain features of the active document.</summary>
        public static void RefreshTerrain()
        {
            TerrainFeatureManager.Instance.LoadDocument(RhinoDoc.ActiveDoc);
        }

        public static void BuildTerrain(RhinoDoc doc)
        {
            if (doc == null)
                return;
            TerrainFeatureManager.Instance.LoadDocument(doc);
            Recalculate(doc, false);
        }

        /// <summary>Makes the feature index, materials and existing-terrain preview match the document.</summary>
        public static void SyncDocumentState(RhinoDoc doc)
        {
            if (doc == null)
                return;
            // The index is reloaded only when it belongs to another document, compared by runtime
            // serial number.
            if (TerrainFeatureManager.Instance.DocSerialNumber != doc.RuntimeSerialNumber)
                TerrainFeatureManager.Instance.LoadDocument(doc);
            MaterialTable.EnsureSeeded(doc);
            MaterialRegionOrder.SelfHealOnLoad(doc);
            DocumentMetadata.SaveVersionInfo(doc);
            Mesh existing = ExistingTerrainReference.LoadFromDocument(doc)?.TerrainMesh;
            // Cleared when the document stores no existing terrain, so a preview from another
            // document is not left showing.
            if (existing != null)
                MeshPreviewConduit.Instance.SetMesh(existing);
            else
                MeshPreviewConduit.Instance.ClearMesh();
        }

        /// <summary>Sends the selected terrain features' data to the panel. Safe from any thread.</summary>
        public static void RefreshPanelState(RhinoDoc doc = null)
        {
            if (RhinoApp.InvokeRequired)
            {
                // Off the UI thread, the call is re-posted with the same document and this one
                // returns, so the body below runs only on the UI thread.
                RhinoApp.InvokeOnUiThread((Action)(() => RefreshPanelState(doc)));
                return;
            }

            doc ??= RhinoDoc.ActiveDoc;
            if (doc == null)
                return;
            // Lights and grips are left out; each selected terrain feature is serialised and sent
            // to the panel as a message of its own.
            foreach (RhinoObject rhinoObject in doc.Objects.GetSelectedObjects(false, false))
            {
                if (TerrainFeatureManager.ClassifyObject(rhinoObject) != null)
                    LagPanel.SendToPanel(LagPanel.SerializeObjectData(rhinoObject));
            }
        }

        public static void RefreshObjects(RhinoDoc doc, IEnumerable<Guid> ids)
        {
            if (doc == null || ids == null)
                return;
            // Empty ids are dropped and duplicates refreshed once, then one incremental rebuild
            // covers the batch: ids {a, a, Empty} refresh a once.
            foreach (Guid id in ids.Where(id => id != Guid.Empty).Distinct())
                TerrainFeatureManager.Instance.RefreshObject(id, doc);
            Recalculate(doc, true);
            RefreshPanelState(doc);
        }

        /// <summary>Refreshes one feature and locks or unlocks its object.</summary>
        public static void RefreshObject(RhinoDoc doc, Guid id, bool locked)
        {
            var rhinoObject = doc?.Objects.FindId(id);
            if (rhinoObject == null)
                return;
            // Attributes are touched only when the lock state differs, and a duplicate is edited
            // and passed back rather than the object's own attributes.
            if ((rhinoObject.Attributes.Mode == ObjectMode.Locked) != locked)
            {
                var attributes = rhinoObject.Attributes.Duplicate();
                attributes.Mode = locked ? ObjectMode.Locked : ObjectMode.Normal;
                // This raises ModifyObjectAttributes, whose handler from OnLoad refreshes the
                // index entry before RefreshObjects refreshes it again and rebuilds.
                doc.Objects.ModifyAttributes(rhinoObject, attributes, true);
            }
            RefreshObjects(doc, new[] { id });
        }

        public static void NotifyTerrainChanged(RhinoDoc doc)
        {
            BuildTerrain(doc);
            RefreshPanelState(doc);
        }

        public static void ApplyRegionOrder(RhinoDoc doc)
        {
            RegionOverlayConduit.Instance.Refresh(doc);
            doc?.Views.Redraw();
        }

        public static void NotifyGripSelection(RhinoObject rhinoObject)
        {
            TerrainDisplayConduit.Instance.SelectFromDocument(rhinoObject.Document);
            RefreshPanelState(rhinoObject.Document);
        }

        public void SyncTerrainSelection()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;
            TerrainDisplayConduit.Instance.SelectFromDocument(doc);
            RefreshPanelState(doc);
        }

        /// <summary>Drops the hover highlight so that an export sees the plain selection.</summary>
        public static void CaptureExportFlyoverSelection(RhinoDoc doc)
        {
            HoverPickCallback.Instance.ResetHover();
            doc?.Views.Redraw();
        }

        public static void SetTerrainFlag(bool on)
        {
            var settings = PluginSettings.Instance;
            // Saved before the rebuild; with on false, Recalculate takes its clearing branch.
            settings.General.TerrainEnabled = on;
            settings.Save();
            Recalculate(RhinoDoc.ActiveDoc, false);
        }

        public static void SetLabelsEnabled(bool on)
        {
            s_labelsEnabled = on;
        }

        public static void SetTermsAccepted(bool accepted)
        {
            // Only a refusal has an effect here: it clears the stored accepted version.
            if (accepted)
                return;
            var settings = PluginSettings.Instance;
            settings.Legal.TermsAcceptedVersion = string.Empty;
            settings.Save();
        }

        public static bool IsTurningOff() => s_turningOff || !PluginSettings.Instance.General.TerrainEnabled;

        public static bool IsLabelSuppressed() => !s_labelsEnabled;

        public static bool IsSaveSuppressed(RhinoDoc doc) => s_turningOff || doc == null;

        /// <summary>Copies every LandArchGrade user data of <paramref name="source"/> onto <paramref name="target"/>.</summary>
        public static void CopyPluginData(Curve source, PolylineCurve target)
        {
            // User data types that CloneData does not list come back null and are not copied.
            foreach (UserData data in source.UserData.ToArray())
            {
                UserData copy = CloneData(data);
                if (copy != null)
                    target.UserData.Add(copy);
            }
        }

        public static UserData CloneData(UserData data)
        {
            return data switch
            {
                SpotHeightData spot => spot.CloneData(),
                BreakLineData breakLine => breakLine.CreateCopy(),
                BoundaryData boundary => boundary.CreateCopy(),
                HoleData hole => hole.CreateCopy(),
                RegionData region => region.CreateCopy(),
                PadData pad => pad.CreateCopy(),
                WallData wall => wall.CloneWall(),
                StairData stair => stair.CloneData(),
                PathData path => path.Duplicate(),
                RampData ramp => ramp.Clone(),
                _ => null
            };
        }

        public static void RunGuarded(string label, Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                // The exception ends here, written to the command line with its label, so callers
                // such as Idle handlers carry on.
                RhinoApp.WriteLine(StringTable.GetString22() + label + StringTable.GetString368() + exception.Message);
            }
        }

        public static void RunWithGuard(string label, Action action) => RunGuarded(label, action);

        /// <summary>A one-shot Idle handler: it unsubscribes itself and runs <paramref name="action"/> guarded.</summary>
        public static EventHandler RunOnIdle(Action action, string label)
        {
            // Declared first so that the lambda can refer to itself to unsubscribe.
            EventHandler handler = null;
            handler = (sender, e) =>
            {
                // Removed before the action runs, so the handler fires once even if the action
                // throws.
                RhinoApp.Idle -= handler;
                RunGuarded(label, action);
            };
            return handler;
        }
    }
}
