/*
 * Draws overlays through a swappable callback, catching draw errors so they reach the command line
 * instead of escaping the frame.
 */
using Rhino.Display;
using System;
namespace App.Contours
{
    class OverlayConduit : DisplayConduit
    {
        Action<DrawEventArgs> drawCallback;
        public void SetOverlayCallback(Action<DrawEventArgs> a) { drawCallback = a; }
        protected override void DrawOverlay(DrawEventArgs a)
        {
            // With no callback set, nothing draws; an exception's message is written after a
            // prefix from the string table.
            try { drawCallback?.Invoke(a); }
            catch (Exception b) { Rhino.RhinoApp.WriteLine(App.Resources.StringTable.CachedString462() + b.Message); }
        }
    }
}
