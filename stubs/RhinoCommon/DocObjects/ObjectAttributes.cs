// Stand-in for RhinoCommon (Rhino's API): Rhino.DocObjects object attributes, their enums and the
// object enumeration settings.
using System.Drawing;

namespace Rhino.DocObjects
{
    public enum ObjectMode { Normal = 0, Hidden = 1, Locked = 2 }

    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1 }

    /// <summary>
    /// Rhino defines many more object types, such as surfaces and breps; only these three exist in
    /// this stub, with the same flag values as in Rhino.
    /// </summary>
    [Flags]
    public enum ObjectType : uint { Point = 1, Curve = 4, Mesh = 32 }

    public class ObjectAttributes
    {
        Dictionary<string, string> m_userStrings = new();

        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public ObjectMode Mode { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;

        /// <summary>Stores a user string; a null or empty value removes the key.</summary>
        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (string.IsNullOrEmpty(value)) m_userStrings.Remove(key);
            else m_userStrings[key] = value;
            return true;
        }

        public string GetUserString(string key) => m_userStrings.TryGetValue(key, out var v) ? v : null;

        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy.m_userStrings = new Dictionary<string, string>(m_userStrings);
            return copy;
        }
    }

    public class ObjectEnumeratorSettings
    {
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
    }
}
