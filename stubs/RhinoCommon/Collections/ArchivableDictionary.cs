// Stand-in for RhinoCommon (Rhino's API): Rhino.Collections.ArchivableDictionary, a keyed set of
// int, string, bool and double values that BinaryArchiveWriter/Reader store.
namespace Rhino.Collections
{
    public class ArchivableDictionary
    {
        internal readonly Dictionary<string, object> Values = new();

        public ArchivableDictionary(int version, string name)
        {
            Version = version;
            Name = name;
        }

        public int Version { get; }
        public string Name { get; }

        /// <summary>
        /// Only int, string, bool and double values can be set here, while RhinoCommon's
        /// ArchivableDictionary also accepts many other types.
        /// </summary>
        public bool Set(string key, int val) => Put(key, val);
        public bool Set(string key, string val) => Put(key, val);
        public bool Set(string key, bool val) => Put(key, val);
        public bool Set(string key, double val) => Put(key, val);

        public bool GetBool(string key, bool defaultValue) => Get(key, defaultValue);
        public double GetDouble(string key, double defaultValue) => Values.TryGetValue(key, out var v) && v is int i ? i : Get(key, defaultValue);
        public int GetInteger(string key, int defaultValue) => Get(key, defaultValue);
        public string GetString(string key, string defaultValue) => Get(key, defaultValue);

        bool Put(string key, object value)
        {
            if (key == null) return false;
            Values[key] = value;
            return true;
        }

        T Get<T>(string key, T defaultValue) => key != null && Values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
    }
}
