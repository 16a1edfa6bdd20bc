// Stand-in for netDxf (the .NET DXF library): table objects (layers, linetypes, text and dimension styles, application
// registries) and blocks, with only the members LandArchGrade uses.
using netDxf.Entities;

namespace netDxf.Tables
{
    /// <summary>
    /// Layers, linetypes, text and dimension styles, application registries and blocks hold only a
    /// name and the properties set on them, and DimensionStyle.Clone makes a memberwise copy under
    /// the new name through Renamed.
    /// </summary>
    public abstract class TableObject
    {
        protected TableObject(string name) { Name = name; }
        internal string Name { get; private set; }

        private protected TableObject Renamed(string newName)
        {
            var copy = (TableObject)MemberwiseClone();
            copy.Name = newName;
            return copy;
        }
    }

    public class Layer : TableObject
    {
        public Layer(string name) : base(name) { }
        public AciColor Color { get; set; } = AciColor.Default;
        public Lineweight Lineweight { get; set; } = Lineweight.Default;
        /// <summary>
        /// This starts as null in this stub, whereas a netDxf layer starts with the Continuous
        /// linetype.
        /// </summary>
        public Linetype Linetype { get; set; }
    }

    public class Linetype : TableObject
    {
        private Linetype(string name, string description, params double[] dashes) : base(name)
        {
            Description = description;
            Dashes = dashes;
        }

        internal string Description { get; }
        internal double[] Dashes { get; }   // positive: dash, negative: gap, zero: dot
        internal static Linetype ByLayer => new Linetype("ByLayer", "");
        internal static Linetype ByBlock => new Linetype("ByBlock", "");
        internal static Linetype Continuous => new Linetype("Continuous", "Solid line");
        public static Linetype Dashed => new Linetype("DASHED", "Dashed __ __ __ __ __ __ __ __", 0.5, -0.25);
    }

    public class TextStyle : TableObject
    {
        private TextStyle(string name, string font) : base(name) { Font = font; }
        internal string Font { get; }
        public static TextStyle Default => new TextStyle("Standard", "txt");
    }

    public class ApplicationRegistry : TableObject
    {
        public ApplicationRegistry(string name) : base(name) { }
    }

    /// <summary>Dimension style; the defaults are AutoCAD's Standard style.</summary>
    public class DimensionStyle : TableObject
    {
        public DimensionStyle(string name) : base(name) { }
        public double TextHeight { get; set; } = 0.18;
        public double ArrowSize { get; set; } = 0.18;
        public double ExtLineOffset { get; set; } = 0.0625;
        public double ExtLineExtend { get; set; } = 0.18;
        public double TextOffset { get; set; } = 0.09;
        public AciColor DimLineColor { get; set; } = AciColor.ByBlock;
        public AciColor ExtLineColor { get; set; } = AciColor.ByBlock;
        public AciColor TextColor { get; set; } = AciColor.ByBlock;
        public bool SuppressLinearTrailingZeros { get; set; }
        public double DimScaleOverall { get; set; } = 1.0;
        public short LengthPrecision { get; set; } = 4;

        /// <summary>An independent copy under another name.</summary>
        public DimensionStyle Clone(string newName) => (DimensionStyle)Renamed(newName);
    }
}

namespace netDxf.Blocks
{
    /// <summary>A block definition with its base point at the origin.</summary>
    public class Block : netDxf.Tables.TableObject
    {
        public Block(string name) : base(name) { }
        public List<EntityObject> Entities { get; } = new List<EntityObject>();
        public List<AttributeDefinition> AttributeDefinitions { get; } = new List<AttributeDefinition>();
    }
}
