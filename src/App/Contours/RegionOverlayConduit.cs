/*
 * Keeps a list of the curve outlines that carry RegionData, in the order MaterialRegionOrder
 * stores, each paired with its material colour from MaterialTable, and draws them after the
 * document's objects. Refresh rebuilds that list and redraws. Highlight replaces the highlight set
 * and then, like Show, enables the conduit and goes through Refresh. Clear empties the set and
 * disables the conduit without refreshing. Both the list and the set are swapped for new objects
 * rather than edited in place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using LandArchGrade.Settings;
using LandArchGrade.Terrain;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace App.Contours
{
    /// <summary>
    /// Draws the material-region outlines in their material colour, in stacking order,
    /// with the highlighted regions in the selection colour.
    /// </summary>
    public class RegionOverlayConduit : DisplayConduit
    {
        public static readonly RegionOverlayConduit Instance = new RegionOverlayConduit();

        /// <summary>
        /// Replaced whole by Refresh and only read by PostDrawObjects, so a draw never walks a
        /// half-built list; volatile makes the new reference visible to other threads.
        /// </summary>
        private volatile List<(Guid Id, Curve Outline, Color Color)> regions = new List<(Guid, Curve, Color)>();
        private HashSet<Guid> highlighted = new HashSet<Guid>();

        private RegionOverlayConduit()
        {
        }

        /// <summary>Re-reads the region outlines, their materials and their order from the document.</summary>
        public void Refresh(RhinoDoc doc)
        {
            var list = new List<(Guid, Curve, Color)>();
            if (doc != null)
            {
                var table = MaterialTable.Load(doc);
                foreach (Guid id in MaterialRegionOrder.Load(doc))
                {
                    var geometry = doc.Objects.FindId(id)?.Geometry;
                    // Ids whose object is gone, is not a curve or lacks RegionData are skipped, so
                    // a stale order entry draws nothing.
                    if (geometry is Curve curve && geometry.UserData.Find(typeof(RegionData)) is RegionData region)
                        list.Add((id, curve, ColorTranslator.FromHtml(table.TryGetColorHex(region.RegionId))));
                }
            }
            regions = list;
            doc?.Views.Redraw();
        }

        public void Highlight(RhinoDoc doc, List<Guid> ids)
        {
            highlighted = new HashSet<Guid>(ids ?? new List<Guid>());
            Show(doc);
        }

        public void Show(RhinoDoc doc)
        {
            Enabled = true;
            Refresh(doc);
        }

        public void Clear()
        {
            highlighted = new HashSet<Guid>();
            Enabled = false;
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            var settings = PluginSettings.Instance.MaterialRegion;
            Color selected = ColorTranslator.FromHtml(settings.SelectedColor);
            foreach (var (id, outline, color) in regions)
            {
                bool isHighlighted = highlighted.Contains(id);
                // Highlighted outlines draw 2 pixels thicker: a Thickness of 1 gives 3.
                e.Display.DrawCurve(outline, isHighlighted ? selected : color, isHighlighted ? settings.Thickness + 2 : settings.Thickness);
            }
        }
    }
}
