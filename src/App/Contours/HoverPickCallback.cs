using App.Resources;
using LandArchGrade.Commands;
using LandArchGrade.Settings;
using Rhino;
using Rhino.Input.Custom;
using Rhino.UI;

namespace App.Contours;

/// <summary>
/// Singleton handler pro viewport mouse move → LagPanel hover highlight terénních prvků.
///
/// <para>
/// Throttle: skip pokud mouse Δ &lt; 3 px NEBO méně než ~16 ms od minulé obsluhy — omezuje
/// event-storm při hit-testech (PickObjects).
/// </para>
///
/// <para>
/// Error containment: mouse-move callback má vlastní try-catch; výjimka se zaloguje jednou
/// přes lifetime handleru, aby log nebyl zaplaven.
/// </para>
/// </summary>
internal sealed class HoverPickCallback : MouseCallback
{
    public static readonly HoverPickCallback Instance = new HoverPickCallback();

    /// <summary>
    /// Tlačítko myši je stisknuté — jsme v drag/click interakci a hit-test se přeskočí.
    /// </summary>
    private bool mouseDown;

    /// <summary>
    /// Last-observed mouse pixel position + tick pro throttle.
    /// </summary>
    private bool hasLastPosition;

    private int lastX, lastY;

    private int lastTick;

    /// <summary>
    /// One-shot exception-logging gate. Propouští singular WriteLine při prvním crashi
    /// per handler-lifetime; další crashes mlčí aby log nebyl zaplaven.
    /// </summary>
    private bool errorLogged;

    private HoverPickCallback()
    {
    }

    protected override void OnMouseDown(MouseCallbackEventArgs e) { mouseDown = true; }

    protected override void OnMouseUp(MouseCallbackEventArgs e) { mouseDown = false; }

    /// <summary>
    /// Mouse left viewport — clear hover highlight.
    /// </summary>
    protected override void OnMouseLeave(MouseCallbackEventArgs e)
    {
        LagPanel.SetSelectionHighlight(null);
    }

    protected override void OnMouseMove(MouseCallbackEventArgs e)
    {
        try
        {
            if (e == null)
                return;

            // Skip během aktivní mouse-down (drag rotate/pan, click).
            if (mouseDown)
                return;

            if (!PluginSettings.Instance.General.TerrainEnabled)
                return;

            var view = e.View;
            var viewport = view?.ActiveViewport;
            if (viewport == null)
                return;

            var service = TerrainFeatureManager.Instance;
            if (service.IsEmpty)
                return;

            var viewportPoint = e.ViewportPoint;
            var px = (int)Math.Round((double)viewportPoint.X);
            var py = (int)Math.Round((double)viewportPoint.Y);
            var now = Environment.TickCount;

            // Throttle: skip pokud mouse delta < 3 px nebo méně než ~16 ms od minulé.
            var movedFar = hasLastPosition && (Math.Abs(px - lastX) + Math.Abs(py - lastY)) < 3;
            var movedFast = hasLastPosition && (now - lastTick) < 16;
            if (movedFar || movedFast)
                return;

            hasLastPosition = true;
            lastX = px;
            lastY = py;
            lastTick = now;

            var doc = view.Document;
            if (doc == null)
                return;

            var context = new PickContext
            {
                View = view,
                PickStyle = PickStyle.PointPick,
                PickMode = PickMode.Shaded,
                PickGroupsEnabled = false
            };
            context.SetPickTransform(viewport.GetPickTransform(px, py));
            context.UpdateClippingPlanes();

            var best = Guid.Empty;
            var refs = doc.Objects.PickObjects(context);
            if (refs != null)
                foreach (var objRef in refs)
                {
                    if (objRef == null)
                        continue;
                    if (service.ContainsFeature(objRef.ObjectId)) { best = objRef.ObjectId; break; }
                }

            LagPanel.SetSelectionHighlight(best == Guid.Empty ? (Guid?)null : best);
        }
        catch (Exception ex)
        {
            if (!errorLogged)
            {
                errorLogged = true;
                RhinoApp.WriteLine(StringTable.GetString314() + ex.Message);
            }
        }
    }

    /// <summary>Clear hover selection and last-observed mouse position so next move runs through the throttle.</summary>
    internal void ResetHover()
    {
        LagPanel.lastSelectionId = null;
        hasLastPosition = false;
    }
}
