/*
 * Keeps the material-region stack order in the Rhino document's string table and changes it in
 * load, modify and save steps: every mutator parses the stored list, edits that copy and writes
 * the whole list back. Writes made through Save are skipped while the plugin reports saving as
 * suppressed for the document, whereas SelfHealOnLoad writes through SaveCore regardless, so its
 * repair is stored even then.
 */
using System;
using System.Collections.Generic;
using App.Contours;
using Rhino;
using Rhino.DocObjects;

namespace LandArchGrade.Settings
{
    /// <summary>
    /// Stores the stacking order of material regions in the document's string table
    /// as a comma-separated list of object ids; the last entry is the top.
    /// </summary>
    public static class MaterialRegionOrder
    {
        /// <summary>
        /// Section and key under which the list is stored in doc.Strings.
        /// </summary>
        private const string Section = "LandArchGrade";
        private const string Key = "MaterialRegionOrder";

        public static List<Guid> Load(RhinoDoc doc)
        {
            if (doc is null)
                return new List<Guid>();

            return ParseCsv(doc.Strings.GetValue(Section, Key));
        }

        public static void Save(RhinoDoc doc, IReadOnlyList<Guid> ordered)
        {
            if (doc is null)
                return;

            // While saving is suppressed, a change made by any public mutator is not written, and
            // it is lost rather than queued.
            if (LandArchGradePlugin.IsSaveSuppressed(doc))
                return;

            SaveCore(doc, ordered);
        }

        private static void SaveCore(RhinoDoc doc, IReadOnlyList<Guid> ordered)
        {
            if (doc is null)
                return;

            string csv = FormatCsv(ordered);
            doc.Strings.SetString(Section, Key, csv);
        }

        /// <summary>
        /// Adds id as the new top; an id already in the list keeps its place instead of moving.
        /// </summary>
        public static void AppendTop(RhinoDoc doc, Guid id)
        {
            if (doc is null || id == Guid.Empty)
                return;

            List<Guid> order = Load(doc);
            if (order.Contains(id))
                return;

            order.Add(id);
            Save(doc, order);
        }

        public static void Remove(RhinoDoc doc, Guid id)
        {
            if (doc is null || id == Guid.Empty)
                return;

            List<Guid> order = Load(doc);
            if (order.Remove(id))
                Save(doc, order);
        }

        /// <summary>
        /// Clamps index into 0..Count, so with three entries −5 inserts at the bottom and 10
        /// appends at the top. Does nothing if id is already present.
        /// </summary>
        public static void InsertAt(RhinoDoc doc, Guid id, int index)
        {
            if (doc is null || id == Guid.Empty)
                return;

            List<Guid> order = Load(doc);
            if (order.Contains(id))
                return;

            int position = index < 0 ? 0 : index > order.Count ? order.Count : index;
            order.Insert(position, id);
            Save(doc, order);
        }

        /// <summary>
        /// Stores ordered after dropping Guid.Empty and any later duplicates, so the first
        /// occurrence of each id keeps its position.
        /// </summary>
        public static void ReplaceAll(RhinoDoc doc, IEnumerable<Guid> ordered)
        {
            if (doc is null || ordered is null)
                return;

            var seen = new HashSet<Guid>();
            var order = new List<Guid>();
            foreach (Guid id in ordered)
            {
                if (id != Guid.Empty && seen.Add(id))
                    order.Add(id);
            }

            Save(doc, order);
        }

        /// <summary>
        /// Does nothing when id is absent; otherwise it moves the id to the end of the list, the
        /// top.
        /// </summary>
        public static void MoveToTop(RhinoDoc doc, Guid id)
        {
            if (doc is null || id == Guid.Empty)
                return;

            List<Guid> order = Load(doc);
            if (!order.Remove(id))
                return;

            order.Add(id);
            Save(doc, order);
        }

        /// <summary>
        /// Does nothing when id is absent; otherwise it moves the id to index 0, the bottom.
        /// </summary>
        public static void MoveToBottom(RhinoDoc doc, Guid id)
        {
            if (doc is null || id == Guid.Empty)
                return;

            List<Guid> order = Load(doc);
            if (!order.Remove(id))
                return;

            order.Insert(0, id);
            Save(doc, order);
        }

        /// <summary>
        /// Returns -1 when id is absent or doc is null, since Load yields an empty list for a null
        /// doc.
        /// </summary>
        public static int IndexOf(RhinoDoc doc, Guid id)
        {
            return Load(doc).IndexOf(id);
        }

        /// <summary>
        /// Drops ids that no longer belong to a material region and appends regions
        /// missing from the stored order.
        /// </summary>
        public static void SelfHealOnLoad(RhinoDoc doc)
        {
            if (doc is null)
                return;

            // Material regions are terrain objects whose geometry carries RegionData user data.
            var regionIds = new HashSet<Guid>();
            foreach (RhinoObject obj in TerrainFeatureManager.GetTerrainObjects(doc))
            {
                if (obj?.Geometry != null && obj.Geometry.UserData.Find(typeof(RegionData)) != null)
                    regionIds.Add(obj.Id);
            }

            List<Guid> stored = Load(doc);
            if (stored.Count == 0 && regionIds.Count > 0)
            {
                RhinoApp.WriteLine($"[LandArchGrade] MaterialRegionOrder missing for document with {regionIds.Count} "
                    + "material region(s). If the file had a saved stack order, it may need to be re-applied in the LandArchGrade panel.");
            }

            var healed = new List<Guid>(stored.Count);
            bool droppedStale = false;
            // Valid stored ids keep their relative order. Each kept id is removed from regionIds,
            // so a repeated id in the stored list is treated as stale and dropped.
            foreach (Guid id in stored)
            {
                if (regionIds.Contains(id))
                {
                    healed.Add(id);
                    regionIds.Remove(id);
                }
                else
                {
                    droppedStale = true;
                }
            }

            // Regions with no stored entry go on top in HashSet enumeration order, which is not
            // defined.
            bool appendedMissing = regionIds.Count > 0;
            foreach (Guid id in regionIds)
                healed.Add(id);

            // Writes only when something changed, so an order that is already consistent leaves
            // the string table untouched.
            if (droppedStale || appendedMissing)
            {
                SaveCore(doc, healed);
                RhinoApp.WriteLine("[LandArchGrade] MaterialRegionOrder repaired on load "
                    + $"(stale entries dropped: {droppedStale}, missing regions appended: {appendedMissing}).");
            }
        }

        /// <summary>
        /// Blank parts, unparsable parts and Guid.Empty are skipped; duplicates are kept.
        /// </summary>
        private static List<Guid> ParseCsv(string csv)
        {
            var ids = new List<Guid>();
            if (string.IsNullOrEmpty(csv))
                return ids;

            foreach (string part in csv.Split(',', StringSplitOptions.None))
            {
                if (Guid.TryParse(part.Trim(), out Guid id) && id != Guid.Empty)
                    ids.Add(id);
            }

            return ids;
        }

        /// <summary>
        /// A null or empty list is stored as an empty string, which ParseCsv reads back as no
        /// entries.
        /// </summary>
        private static string FormatCsv(IReadOnlyList<Guid> ordered)
        {
            if (ordered is null || ordered.Count == 0)
                return string.Empty;

            var parts = new string[ordered.Count];
            for (int i = 0; i < ordered.Count; i++)
                parts[i] = ordered[i].ToString();

            return string.Join(",", parts);
        }
    }
}
