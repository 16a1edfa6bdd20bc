using System;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using App.Resources;

namespace LandArchGrade.Commands
{
    /// <summary>
    /// Command to toggle the LandArchGrade Web Panel
    /// </summary>
    public class OpenWebPanelCommand : Command
    {
        private static OpenWebPanelCommand                                instance;
        private static readonly System.Guid                               PanelId      = typeof(LagPanel).GUID;

        public OpenWebPanelCommand()
        {
            instance = this;
        }

        public static OpenWebPanelCommand GetInstance() => instance;

        public override string EnglishName => StringTable.CachedString551();

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Check if panel is already visible/open
            if (Panels.IsPanelVisible(PanelId))
            {
                // Panel is open - close it
                Panels.ClosePanel(PanelId);
            }
            else
            {
                // Panel is closed - open it as a tab in the dock bar that holds the Layers panel
                var layersPanelId = PanelIds.Layers;
                var targetPanelId = Panels.PanelDockBar(layersPanelId);
                
                if (targetPanelId != System.Guid.Empty)
                {
                    Panels.OpenPanel(targetPanelId, typeof(LagPanel), true);
                }
                else
                {
                    // Fallback: open it beside the Layers panel
                    Panels.OpenPanelAsSibling(PanelId, layersPanelId);
                }
            }

            return Result.Success;
        }
    }
}
