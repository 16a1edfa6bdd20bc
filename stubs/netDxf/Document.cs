// Stand-in for netDxf (the .NET DXF library): the document, its tables' collections, colours, XData and header
// variables, with only the members LandArchGrade uses. Save writes an ASCII DXF (code page 1252) for AutoCAD 2004 (see DxfWriter.cs).
using netDxf.Blocks;
using netDxf.Collections;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Tables;

namespace netDxf
{
    public struct Vector2
    {
        public Vector2(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public static Vector2 Zero => new Vector2(0, 0);
    }

    public struct Vector3
    {
        public Vector3(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    /// <summary>An AutoCAD colour index, optionally with a true colour (0xRRGGBB).</summary>
    public class AciColor
    {
        public AciColor(short index) { Index = index; }
        internal short Index { get; }
        internal int? Rgb { get; private init; }
        internal static AciColor ByBlock => new AciColor(0);
        public static AciColor Default => new AciColor(7);
        public static AciColor FromTrueColor(int rgb) => new AciColor(7) { Rgb = rgb & 0xFFFFFF };
    }

    /// <summary>Line weights in hundredths of a millimetre.</summary>
    public enum Lineweight : short
    {
        Default = -3, W5 = 5, W9 = 9, W13 = 13, W15 = 15, W18 = 18, W20 = 20, W25 = 25, W30 = 30, W35 = 35, W40 = 40,
        W50 = 50, W53 = 53, W60 = 60, W70 = 70, W80 = 80, W90 = 90, W100 = 100, W106 = 106, W120 = 120, W140 = 140,
        W158 = 158, W200 = 200, W211 = 211,
    }

    public enum XDataCode { String = 1000 }

    public class XDataRecord
    {
        public XDataRecord(XDataCode code, object value) { Code = code; Value = value; }
        internal XDataCode Code { get; }
        internal object Value { get; }
    }

    public class XData
    {
        public XData(ApplicationRegistry appReg) { ApplicationRegistry = appReg; }
        internal ApplicationRegistry ApplicationRegistry { get; }
        public List<XDataRecord> XDataRecord { get; } = new List<XDataRecord>();
    }

    public class DxfDocument
    {
        public DxfDocument(HeaderVariables drawingVariables) { DrawingVariables = drawingVariables; }
        public HeaderVariables DrawingVariables { get; }
        public List<EntityObject> Entities { get; } = new List<EntityObject>();
        public TableObjects<Layer> Layers { get; } = new TableObjects<Layer>();
        public TableObjects<Block> Blocks { get; } = new TableObjects<Block>();
        public TableObjects<DimensionStyle> DimensionStyles { get; } = new TableObjects<DimensionStyle>();
        public TableObjects<ApplicationRegistry> ApplicationRegistries { get; } = new TableObjects<ApplicationRegistry>();

        /// <summary>Writes the drawing as an ASCII DXF; throws on I/O failure.</summary>
        public bool Save(string file)
        {
            File.WriteAllText(file, new DxfWriter(this).Write(), System.Text.Encoding.Latin1);
            return true;
        }
    }
}

namespace netDxf.Header
{
    public enum DxfVersion { AutoCad2004 }

    public class HeaderVariables
    {
        public DxfVersion AcadVer { get; set; } = DxfVersion.AutoCad2004;
        public netDxf.Units.DrawingUnits InsUnits { get; set; }
    }
}

namespace netDxf.Units
{
    /// <summary>The values of $INSUNITS.</summary>
    public enum DrawingUnits
    {
        Unitless = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7, Yards = 10,
    }
}

namespace netDxf.Collections
{
    /// <summary>A table keyed by name (case-insensitive, as in DXF); adding a taken name returns the entry already there.</summary>
    public class TableObjects<T> : IEnumerable<T> where T : TableObject
    {
        private readonly Dictionary<string, T> _items = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        public T this[string name] => _items.TryGetValue(name, out var item) ? item : null;
        public bool Contains(string name) => _items.ContainsKey(name);
        public T Add(T item) => _items.TryAdd(item.Name, item) ? item : _items[item.Name];
        public IEnumerator<T> GetEnumerator() => _items.Values.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace netDxf.Objects
{
    // LandArchGrade imports this namespace without naming a type from it; a namespace exists only through a type.
    internal static class NamespaceMarker { }
}
