// Stand-in for netDxf (the .NET DXF library): the entities LandArchGrade draws (lines, circles, 2D polylines, multiline
// text, attribute definitions, block inserts with their attributes, linear and aligned dimensions, hatches), with only
// the members it uses. Geometry is kept as given; DxfWriter.cs turns it into DXF.
using netDxf.Blocks;
using netDxf.Tables;

namespace netDxf.Entities
{
    public abstract class EntityObject
    {
        public Layer Layer { get; set; }
        public Linetype Linetype { get; set; }
        public List<XData> XData { get; } = new List<XData>();
    }

    public class Line : EntityObject
    {
        public Line(Vector2 startPoint, Vector2 endPoint) { StartPoint = startPoint; EndPoint = endPoint; }
        internal Vector2 StartPoint { get; }
        internal Vector2 EndPoint { get; }
    }

    public class Circle : EntityObject
    {
        public Circle(Vector2 center, double radius) { Center = center; Radius = radius; }
        internal Vector2 Center { get; }
        internal double Radius { get; }
    }

    public class Polyline2DVertex
    {
        public Polyline2DVertex(double x, double y) { Position = new Vector2(x, y); }
        internal Vector2 Position { get; }
    }

    public class Polyline2D : EntityObject
    {
        public Polyline2D(IEnumerable<Polyline2DVertex> vertexes) { Vertexes = vertexes.Select(v => v.Position).ToList(); }
        public Polyline2D(IEnumerable<Vector2> vertexes) { Vertexes = vertexes.ToList(); }
        internal List<Vector2> Vertexes { get; }
        public bool IsClosed { get; set; }
    }

    /// <summary>The DXF values (group 71).</summary>
    public enum MTextAttachmentPoint { TopLeft = 1, TopCenter = 2, MiddleCenter = 5, BottomCenter = 8 }

    public class MText : EntityObject
    {
        public MText(string text) : this(text, Vector2.Zero, 1.0, 0.0) { }

        public MText(string text, Vector2 position, double height, double rectangleWidth)
        {
            Value = text;
            Position = new Vector3(position.X, position.Y, 0);
            Height = height;
            RectangleWidth = rectangleWidth;
        }

        internal string Value { get; }
        internal double RectangleWidth { get; }
        public Vector3 Position { get; set; }
        public double Height { get; set; }
        /// <summary>In degrees.</summary>
        public double Rotation { get; set; }
        public MTextAttachmentPoint AttachmentPoint { get; set; } = MTextAttachmentPoint.TopLeft;
    }

    public enum TextAlignment { MiddleLeft }

    public class AttributeDefinition : EntityObject
    {
        public AttributeDefinition(string tag, double height, TextStyle style) { Tag = tag; Height = height; Style = style; }
        internal string Tag { get; }
        internal double Height { get; }
        internal TextStyle Style { get; }
        public string Prompt { get; set; } = "";
        public string Value { get; set; } = "";
        public Vector3 Position { get; set; }
        public TextAlignment Alignment { get; set; }
    }

    /// <summary>An attribute of an insert, made from its block's attribute definition.</summary>
    public class Attribute : EntityObject
    {
        internal Attribute(AttributeDefinition definition, Vector2 insertionPoint)
        {
            Definition = definition;
            Tag = definition.Tag;
            Value = definition.Value;
            Layer = definition.Layer;
            Position = new Vector3(definition.Position.X + insertionPoint.X, definition.Position.Y + insertionPoint.Y, definition.Position.Z);
        }

        internal AttributeDefinition Definition { get; }
        internal Vector3 Position { get; }
        public string Tag { get; }
        public string Value { get; set; }
    }

    public class Insert : EntityObject
    {
        public Insert(Block block, Vector2 position)
        {
            Block = block;
            Position = position;
            Attributes = block.AttributeDefinitions.Select(d => new Attribute(d, position)).ToList();
        }

        internal Block Block { get; }
        internal Vector2 Position { get; }
        public List<Attribute> Attributes { get; }
    }

    /// <summary>A dimension measuring from FirstPoint to SecondPoint, its line at Offset to the left of the measuring direction.</summary>
    public abstract class Dimension : EntityObject
    {
        private protected Dimension(Vector2 firstPoint, Vector2 secondPoint, double offset, DimensionStyle style)
        {
            FirstPoint = firstPoint;
            SecondPoint = secondPoint;
            Offset = offset;
            Style = style;
        }

        internal Vector2 FirstPoint { get; }
        internal Vector2 SecondPoint { get; }
        internal double Offset { get; }
        internal DimensionStyle Style { get; }
    }

    public class AlignedDimension : Dimension
    {
        public AlignedDimension(Vector2 firstPoint, Vector2 secondPoint, double offset, DimensionStyle style)
            : base(firstPoint, secondPoint, offset, style) { }
    }

    public class LinearDimension : Dimension
    {
        public LinearDimension(Vector2 firstPoint, Vector2 secondPoint, double offset, double rotation, DimensionStyle style)
            : base(firstPoint, secondPoint, offset, style) { Rotation = rotation; }

        /// <summary>The measuring direction, in degrees.</summary>
        internal double Rotation { get; }
    }

    /// <summary>A named hatch pattern; SOLID fills, the others carry the line families of <see cref="Lines"/>.</summary>
    public class HatchPattern
    {
        private double _scale = 1.0;

        public HatchPattern(string name) { Name = name; }
        internal string Name { get; }
        public double Angle { get; set; }

        public double Scale
        {
            get => _scale;
            set => _scale = value > 0 ? value : throw new ArgumentOutOfRangeException(nameof(value), value, "The hatch pattern scale must be greater than zero.");
        }

        internal bool IsSolid => string.Equals(Name, "SOLID", StringComparison.OrdinalIgnoreCase);

        // Each line family: angle (degrees), base x, base y, offset along the line, offset across it, dashes
        // (positive dash, negative gap, zero dot), in pattern units before scale and angle. Unknown names get ANSI31's.
        internal double[][] Lines => Patterns.TryGetValue(Name ?? "", out var lines) ? lines : Patterns["ANSI31"];

        private static readonly Dictionary<string, double[][]> Patterns = new Dictionary<string, double[][]>(StringComparer.OrdinalIgnoreCase)
        {
            ["ANSI31"] = new[] { new[] { 45, 0, 0, 0, 0.125 } },
            ["ANSI37"] = new[] { new[] { 45, 0, 0, 0, 0.125 }, new[] { 135, 0, 0, 0, 0.125 } },
            ["LINE"] = new[] { new[] { 0, 0, 0, 0, 0.125 } },
            ["NET"] = new[] { new[] { 0, 0, 0, 0, 0.125 }, new[] { 90, 0, 0, 0, 0.125 } },
            ["DOTS"] = new[] { new[] { 0, 0, 0, 0.03125, 0.0625, 0, -0.0625 } },
            ["EARTH"] = new[]
            {
                new[] { 0, 0, 0, 0.25, 0.25, 0.25, -0.25 }, new[] { 0, 0, 0.09375, 0.25, 0.25, 0.25, -0.25 },
                new[] { 0, 0, 0.1875, 0.25, 0.25, 0.25, -0.25 }, new[] { 90, 0.03125, 0.21875, 0.25, 0.25, 0.25, -0.25 },
                new[] { 90, 0.125, 0.21875, 0.25, 0.25, 0.25, -0.25 }, new[] { 90, 0.21875, 0.21875, 0.25, 0.25, 0.25, -0.25 },
            },
            // Tufts of three blades on a triangular grid of 0.5.
            ["GRASS"] = new[]
            {
                new[] { 90, 0, 0, 0.4330127, -0.25, 0.15, -0.7160254 },
                new[] { 60, 0, 0, 0.25, -0.4330127, 0.12, -0.38 },
                new[] { 120, 0, 0, -0.25, -0.4330127, 0.12, -0.38 },
            },
        };
    }

    public class HatchBoundaryPath
    {
        /// <summary>A closed loop made of the vertices of the given polylines.</summary>
        public HatchBoundaryPath(IEnumerable<EntityObject> edges)
        {
            Vertexes = edges.OfType<Polyline2D>().SelectMany(p => p.Vertexes).ToList();
        }

        internal List<Vector2> Vertexes { get; }
    }

    public class Hatch : EntityObject
    {
        public Hatch(HatchPattern pattern, IEnumerable<HatchBoundaryPath> paths, bool associative)
        {
            Pattern = pattern ?? throw new ArgumentNullException(nameof(pattern));
            BoundaryPaths = paths.ToList();
        }

        internal HatchPattern Pattern { get; }
        internal List<HatchBoundaryPath> BoundaryPaths { get; }
    }
}
