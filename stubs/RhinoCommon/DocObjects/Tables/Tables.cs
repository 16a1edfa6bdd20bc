// Stand-in for RhinoCommon (Rhino's API): Rhino.DocObjects.Tables layer, string and view tables of the
// in-memory document.
using Rhino.Display;

namespace Rhino.DocObjects.Tables
{
    /// <summary>Layers with parent ids; full paths join the names with "::". Index 0 is "Default".</summary>
    public class LayerTable
    {
        readonly List<Layer> m_layers = new();

        internal LayerTable() { Add(new Layer { Name = "Default" }); }

        public Layer this[int index] => index >= 0 && index < m_layers.Count ? m_layers[index] : null;

        /// <summary>Adds a copy of the layer with a new id; -1 when the name is empty or the full path exists.</summary>
        public int Add(Layer layer)
        {
            if (string.IsNullOrEmpty(layer?.Name)) return -1;
            var copy = new Layer { Name = layer.Name, Color = layer.Color, ParentLayerId = layer.ParentLayerId, Id = Guid.NewGuid() };
            if (FindByFullPath(FullPath(copy), -1) >= 0) return -1;
            m_layers.Add(copy);
            return m_layers.Count - 1;
        }

        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            int index = m_layers.FindIndex(l => string.Equals(FullPath(l), layerPath, StringComparison.OrdinalIgnoreCase));
            return index < 0 ? notFoundReturnValue : index;
        }

        /// <summary>
        /// quiet is ignored in this stub, while Rhino uses it to suppress warning messages.
        /// </summary>
        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            var layer = this[layerIndex];
            if (layer == null || string.IsNullOrEmpty(newSettings?.Name)) return false;
            layer.Name = newSettings.Name;
            layer.Color = newSettings.Color;
            layer.ParentLayerId = newSettings.ParentLayerId;
            return true;
        }

        string FullPath(Layer layer)
        {
            var parent = layer.ParentLayerId == Guid.Empty ? null : m_layers.Find(l => l.Id == layer.ParentLayerId);
            return parent == null ? layer.Name : FullPath(parent) + "::" + layer.Name;
        }
    }

    /// <summary>The document's named strings (section, entry).</summary>
    public class StringTable
    {
        readonly Dictionary<(string, string), string> m_values = new();

        internal StringTable() { }

        /// <summary>Sets the value and returns the previous one (null if none).</summary>
        public string SetString(string section, string entry, string value)
        {
            var previous = GetValue(section, entry);
            m_values[(section, entry)] = value;
            return previous;
        }

        public string GetValue(string section, string entry) => m_values.TryGetValue((section, entry), out var v) ? v : null;

        public void Delete(string section, string entry) => m_values.Remove((section, entry));
    }

    /// <summary>One view ("Top"); Redraw runs the enabled display conduits, which draw nothing.</summary>
    public class ViewTable
    {
        internal ViewTable(RhinoDoc doc) { ActiveView = new RhinoView(doc); }

        public RhinoView ActiveView { get; }

        public void Redraw() => DisplayConduit.DrawAll(ActiveView);
    }
}
