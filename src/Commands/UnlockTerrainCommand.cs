/*
 * Unlocks the document's terrain objects and resets one flag on each of them. It walks the objects
 * from TerrainFeatureManager and skips any that ClassifyObject rejects or that have no geometry.
 * On each remaining object it changes the first matching user-data type, then unlocks the object
 * if it is locked. Only unlocks are counted; a nonzero count produces a summary, a redraw and a
 * terrain-changed notification.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using App.Contours;
using App.Resources;
using LandArchGrade.Terrain;

namespace LandArchGrade.Commands
{
    /// <summary>
    /// Unlocks the document's terrain objects and clears a flag on their terrain data
    /// </summary>
    public class UnlockTerrainCommand : Command
    {
        /// <summary>
        /// Set by the constructor; GetInstance returns the last constructed command, or null before
        /// any construction.
        /// </summary>
        private static UnlockTerrainCommand instance;
        public UnlockTerrainCommand() => instance = this;

        public static UnlockTerrainCommand GetInstance() => instance;

        public override string EnglishName => StringTable.UnlockTerrainCommandName();

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            int count = 0;
            foreach (var rhinoObj in TerrainFeatureManager.GetTerrainObjects(doc))
            {
                // Skip objects that aren't classified as terrain features.
                if (TerrainFeatureManager.ClassifyObject(rhinoObj) == null) continue;
                Rhino.Geometry.GeometryBase geom = rhinoObj.Geometry;
                if (geom == null) continue;

                // The else-if chain changes only the first user-data type found, in this order.
                // For example, an object carrying both SpotHeightData and WallData only has
                // IsHidden cleared.
                if (geom.UserData.Find(typeof(SpotHeightData)) is SpotHeightData spotData)
                {
                    spotData.IsHidden = false;
                }
                else if (geom.UserData.Find(typeof(BreakLineData)) is BreakLineData brkLine)
                {
                    brkLine.IsEnabled = false;
                }
                else if (geom.UserData.Find(typeof(BoundaryData)) is BoundaryData bndData)
                {
                    bndData.IsEnabled = false;
                }
                else if (geom.UserData.Find(typeof(HoleData)) is HoleData holeData)
                {
                    holeData.IsEnabled = false;
                }
                else if (geom.UserData.Find(typeof(WallData)) is WallData wallData)
                {
                    wallData.HasStartCap = false;
                }
                else if (geom.UserData.Find(typeof(StairData)) is StairData stairData)
                {
                    stairData.HasHandrail = false;
                }

                // Unlock if it was locked
                if (rhinoObj.Attributes.Mode == ObjectMode.Locked)
                {
                    // The true argument unlocks the object even when its layer's lock state would
                    // otherwise apply.
                    doc.Objects.Unlock(rhinoObj.Id, true);
                    count++;
                }
            }

            if (count > 0)
            {
                RhinoApp.WriteLine(StringTable.UnlockSummaryPrefix() + count + StringTable.UnlockSummarySuffix());
                doc.Views.Redraw();
                LandArchGradePlugin.NotifyTerrainChanged(doc);
            }
            else
            {
                RhinoApp.WriteLine(StringTable.NothingToUnlockMessage());
            }

            return Result.Success;
        }
    }
}
