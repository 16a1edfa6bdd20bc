// Stand-in for RhinoCommon (Rhino's API): Rhino.UI panels. Panels keeps a registry of panel types (the
// panel id is the type's GUID), opens an instance per panel (its constructor taking the document serial
// number if it has one), and calls the IPanel members on show and close.
namespace Rhino.UI
{
    public enum ShowPanelReason { Show = 0, Hide = 1 }

    public enum PanelType { PerDoc = 0, System = 1 }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    public static class PanelIds
    {
        public static Guid Layers => new("3610bf83-047d-4f7f-93fd-163ea305b493");
    }

    public static class Panels
    {
        static readonly Guid s_dockBar = new("d2b9ae28-b1b4-4d8c-8b7e-1d9d1c5e1f40");
        static readonly Dictionary<Guid, Type> s_types = new();
        static readonly Dictionary<Guid, (object Panel, uint Serial)> s_open = new();

        /// <summary>Registers the panel type; the icon is not looked up (this host draws no art).</summary>
        public static void RegisterPanel(PlugIns.PlugIn plugIn, Type type, string caption, System.Reflection.Assembly iconAssembly, string iconResourceId, PanelType panelType) =>
            s_types[type.GUID] = type;

        /// <summary>The open panel instances (the host hands URI lines to their web views).</summary>
        internal static IEnumerable<object> OpenPanels => s_open.Values.Select(p => p.Panel).ToList();

        public static bool IsPanelVisible(Guid panelId) => s_open.ContainsKey(panelId);

        /// <summary>Rhino's built-in panels and the open ones sit in one dock bar.</summary>
        public static Guid PanelDockBar(Guid panelId) => panelId == PanelIds.Layers || s_open.ContainsKey(panelId) ? s_dockBar : Guid.Empty;

        public static Guid OpenPanel(Guid dockBarId, Type panelType, bool makeSelectedPanel)
        {
            s_types.TryAdd(panelType.GUID, panelType);
            return Open(panelType.GUID) ? dockBarId : Guid.Empty;
        }

        public static Guid OpenPanelAsSibling(Guid panelId, Guid siblingPanelId) => Open(panelId) ? s_dockBar : Guid.Empty;

        public static void ClosePanel(Guid panelId) => Close(panelId, false);

        internal static void CloseAll(uint documentSerialNumber)
        {
            foreach (var id in s_open.Where(p => p.Value.Serial == documentSerialNumber).Select(p => p.Key).ToList())
                Close(id, true);
        }

        static bool Open(Guid panelId)
        {
            if (s_open.ContainsKey(panelId)) return true;
            if (!s_types.TryGetValue(panelId, out var type)) return false;
            uint serial = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
            var panel = type.GetConstructor(new[] { typeof(uint) }) is { } ctor ? ctor.Invoke(new object[] { serial }) : Activator.CreateInstance(type);
            s_open[panelId] = (panel, serial);
            (panel as IPanel)?.PanelShown(serial, ShowPanelReason.Show);
            return true;
        }

        static void Close(Guid panelId, bool onCloseDocument)
        {
            if (!s_open.Remove(panelId, out var open)) return;
            if (open.Panel is not IPanel panel) return;
            panel.PanelHidden(open.Serial, ShowPanelReason.Hide);
            panel.PanelClosing(open.Serial, onCloseDocument);
        }
    }
}
