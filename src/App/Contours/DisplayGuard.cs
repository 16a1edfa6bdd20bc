using Rhino.Display;

namespace App.Contours
{
    internal static class DisplayGuard
    {
        /// <summary>True when the draw event belongs to the document the terrain data was built for.</summary>
        internal static bool IsOwnDocument(DrawEventArgs e)
        {
            uint serial = TerrainFeatureManager.Instance.DocSerialNumber;
            // A zero serial means no document is recorded, so no draw event matches.
            return serial != 0u && e.RhinoDoc.RuntimeSerialNumber == serial;
        }
    }
}
