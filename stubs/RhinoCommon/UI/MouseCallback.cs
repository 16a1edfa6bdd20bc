// Stand-in for RhinoCommon (Rhino's API): Rhino.UI.MouseCallback. The console host has no mouse, so the
// callbacks are never called.
using Rhino.Display;

namespace Rhino.UI
{
    public abstract class MouseCallback
    {
        public bool Enabled { get; set; }
        protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseLeave(MouseCallbackEventArgs e) { }
    }

    public class MouseCallbackEventArgs : EventArgs
    {
        internal MouseCallbackEventArgs() { }
        public RhinoView View { get; }
        public System.Drawing.Point ViewportPoint { get; }
    }
}
