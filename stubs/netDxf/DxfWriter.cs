// Stand-in for netDxf (the .NET DXF library): the writer behind DxfDocument.Save. Written from the DXF reference: an ASCII
// DXF of AutoCAD 2004 (AC1018) with HEADER, TABLES, BLOCKS, ENTITIES and OBJECTS, a handle on every object and the owner
// handles readers check. Table entries that entities reference are written even when never added to the document;
// each dimension gets an anonymous block (*D<n>) holding its drawn lines, arrows and measurement text.
using System.Globalization;
using System.Text;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Tables;
using Attribute = netDxf.Entities.Attribute;

namespace netDxf
{
    internal sealed class DxfWriter
    {
        private sealed class Table<T> where T : TableObject
        {
            public Table(string name) { Name = name; }
            public string Name { get; }
            public string Handle;
            public readonly Dictionary<string, T> Items = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, string> Handles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public void Add(T item) { if (item != null) Items.TryAdd(item.Name, item); }
        }

        private readonly record struct DimLines(Vector2 A1, Vector2 A2, Vector2 Dir, Vector2 TextMid, double Measure);

        private const string ModelSpace = "*Model_Space", PaperSpace = "*Paper_Space";
        private readonly DxfDocument _doc;
        private readonly StringBuilder _sb = new StringBuilder();
        private int _nextHandle = 1;
        private readonly Table<Layer> _layers = new Table<Layer>("LAYER");
        private readonly Table<Linetype> _linetypes = new Table<Linetype>("LTYPE");
        private readonly Table<TextStyle> _styles = new Table<TextStyle>("STYLE");
        private readonly Table<ApplicationRegistry> _appIds = new Table<ApplicationRegistry>("APPID");
        private readonly Table<DimensionStyle> _dimStyles = new Table<DimensionStyle>("DIMSTYLE");
        private readonly Table<Block> _blocks = new Table<Block>("BLOCK_RECORD");
        private readonly List<Dimension> _dimensions = new List<Dimension>();
        private readonly Dictionary<string, string> _records = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly string _vportTable, _viewTable, _ucsTable, _vport, _rootDictionary, _groupDictionary;

        public DxfWriter(DxfDocument doc)
        {
            _doc = doc;
            // The document's own entries first: a default of the same name does not replace them.
            foreach (var layer in doc.Layers) _layers.Add(layer);
            _layers.Add(new Layer("0"));
            _linetypes.Add(Linetype.ByBlock);
            _linetypes.Add(Linetype.ByLayer);
            _linetypes.Add(Linetype.Continuous);
            _styles.Add(TextStyle.Default);
            foreach (var app in doc.ApplicationRegistries) _appIds.Add(app);
            _appIds.Add(new ApplicationRegistry("ACAD"));
            foreach (var style in doc.DimensionStyles) _dimStyles.Add(style);
            _dimStyles.Add(new DimensionStyle("Standard"));
            foreach (var block in doc.Blocks) _blocks.Add(block);
            foreach (var entity in doc.Entities) Collect(entity);
            foreach (var block in _blocks.Items.Values.ToList())
                foreach (var entity in block.Entities.Concat(block.AttributeDefinitions)) Collect(entity);
            foreach (var layer in _layers.Items.Values) _linetypes.Add(layer.Linetype);

            _vportTable = NewHandle(); _vport = NewHandle(); _viewTable = NewHandle(); _ucsTable = NewHandle();
            AssignHandles(_linetypes); AssignHandles(_layers); AssignHandles(_styles); AssignHandles(_appIds);
            AssignHandles(_dimStyles); AssignHandles(_blocks);
            foreach (var name in RecordNames()) _records[name] = _blocks.Handles.TryGetValue(name, out var h) ? h : NewHandle();
            _rootDictionary = NewHandle(); _groupDictionary = NewHandle();
        }

        private void Collect(EntityObject e)
        {
            _layers.Add(e.Layer);
            _linetypes.Add(e.Linetype);
            foreach (var xdata in e.XData) _appIds.Add(xdata.ApplicationRegistry);
            switch (e)
            {
                case AttributeDefinition def: _styles.Add(def.Style); break;
                case Attribute att: _styles.Add(att.Definition.Style); break;
                case Dimension dim: _dimStyles.Add(dim.Style); _dimensions.Add(dim); break;
                case Insert ins:
                    _blocks.Add(ins.Block);
                    foreach (var att in ins.Attributes) Collect(att);
                    break;
            }
        }

        private void AssignHandles<T>(Table<T> table) where T : TableObject
        {
            table.Handle = NewHandle();
            foreach (var name in table.Items.Keys) table.Handles[name] = NewHandle();
        }

        private IEnumerable<string> RecordNames() =>
            new[] { ModelSpace, PaperSpace }.Concat(_blocks.Items.Keys).Concat(_dimensions.Select(DimBlockName));

        private string DimBlockName(Dimension d) => "*D" + (_dimensions.IndexOf(d) + 1);

        /// <summary>
        /// Handles are given out at save in this stub, counting up from 1; netDxf gives objects
        /// their handles when they are added to the document.
        /// </summary>
        private string NewHandle() => (_nextHandle++).ToString("X", CultureInfo.InvariantCulture);

        public string Write()
        {
            WriteTables();
            WriteBlocks();
            Section("ENTITIES");
            foreach (var e in _doc.Entities) WriteEntity(e, _records[ModelSpace]);
            G(0, "ENDSEC");
            WriteObjects();
            G(0, "EOF");
            var body = _sb.ToString();
            _sb.Clear();
            Section("HEADER");
            // The version is always AC1018 here, whatever HeaderVariables.AcadVer holds; netDxf
            // writes the version set there, and its header carries many more variables than these
            // five.
            G(9, "$ACADVER"); G(1, "AC1018");
            G(9, "$DWGCODEPAGE"); G(3, "ANSI_1252");
            G(9, "$INSBASE"); Point(10, 0, 0);
            G(9, "$INSUNITS"); G(70, (int)_doc.DrawingVariables.InsUnits);
            G(9, "$HANDSEED"); G(5, NewHandle());
            G(0, "ENDSEC");
            return _sb.Append(body).ToString();
        }

        // ---- group codes ----

        private void G(int code, string value)
        {
            _sb.Append(code.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            foreach (var c in value ?? "")   // code page 1252 holds Latin-1; other characters become \U+XXXX
            {
                if (c > 126 && (c < 0xA0 || c > 0xFF)) _sb.Append("\\U+").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                else _sb.Append(c < 32 ? ' ' : c);
            }
            _sb.Append("\r\n");
        }

        private void G(int code, int value) => G(code, value.ToString(CultureInfo.InvariantCulture));

        private void G(int code, double value) => G(code, value.ToString("0.0##############", CultureInfo.InvariantCulture));

        private void Point(int code, double x, double y, double z = 0)
        {
            G(code, x); G(code + 10, y); G(code + 20, z);
        }

        private void Point(int code, Vector2 p) => Point(code, p.X, p.Y);

        private void Section(string name) { G(0, "SECTION"); G(2, name); }

        // ---- tables ----

        private void WriteTables()
        {
            Section("TABLES");
            TableStart("VPORT", _vportTable, 1);
            Entry("VPORT", _vport, _vportTable, "AcDbViewportTableRecord", "*Active");
            // The active viewport is fixed in this stub (centre 0,0, height 100, aspect 1.5);
            // netDxf writes the document's *Active viewport with its own settings.
            G(10, 0.0); G(20, 0.0); G(11, 1.0); G(21, 1.0); G(12, 0.0); G(22, 0.0); G(40, 100.0); G(41, 1.5);
            G(0, "ENDTAB");

            TableStart(_linetypes);
            foreach (var lt in _linetypes.Items.Values)
            {
                Entry("LTYPE", _linetypes.Handles[lt.Name], _linetypes.Handle, "AcDbLinetypeTableRecord", lt.Name);
                G(3, lt.Description); G(72, 65); G(73, lt.Dashes.Length); G(40, lt.Dashes.Sum(d => Math.Abs(d)));
                foreach (var dash in lt.Dashes) { G(49, dash); G(74, 0); }
            }
            G(0, "ENDTAB");

            TableStart(_layers);
            foreach (var layer in _layers.Items.Values)
            {
                Entry("LAYER", _layers.Handles[layer.Name], _layers.Handle, "AcDbLayerTableRecord", layer.Name);
                var color = layer.Color ?? AciColor.Default;
                G(62, color.Index);
                if (color.Rgb is int rgb) G(420, rgb);
                G(6, layer.Linetype?.Name ?? "Continuous");
                G(370, (int)layer.Lineweight);
            }
            G(0, "ENDTAB");

            TableStart(_styles);
            foreach (var style in _styles.Items.Values)
            {
                Entry("STYLE", _styles.Handles[style.Name], _styles.Handle, "AcDbTextStyleTableRecord", style.Name);
                G(40, 0.0); G(41, 1.0); G(50, 0.0); G(71, 0); G(42, 2.5); G(3, style.Font); G(4, "");
            }
            G(0, "ENDTAB");

            // VIEW and UCS are always written empty here; netDxf writes the document's views and
            // user coordinate systems into them.
            TableStart("VIEW", _viewTable, 0);
            G(0, "ENDTAB");
            TableStart("UCS", _ucsTable, 0);
            G(0, "ENDTAB");

            TableStart(_appIds);
            foreach (var app in _appIds.Items.Values)
                Entry("APPID", _appIds.Handles[app.Name], _appIds.Handle, "AcDbRegAppTableRecord", app.Name);
            G(0, "ENDTAB");

            TableStart(_dimStyles);
            G(100, "AcDbDimStyleTable"); G(71, 0);
            foreach (var ds in _dimStyles.Items.Values)
            {
                Entry("DIMSTYLE", _dimStyles.Handles[ds.Name], _dimStyles.Handle, "AcDbDimStyleTableRecord", ds.Name, 105);
                // Only these dimension style variables are written in this stub; netDxf writes the
                // style's full set of DIM variables.
                G(40, ds.DimScaleOverall); G(41, ds.ArrowSize); G(42, ds.ExtLineOffset); G(44, ds.ExtLineExtend);
                G(77, 1); G(78, ds.SuppressLinearTrailingZeros ? 8 : 0);
                G(140, ds.TextHeight); G(147, ds.TextOffset);
                G(176, ds.DimLineColor?.Index ?? 0); G(177, ds.ExtLineColor?.Index ?? 0); G(178, ds.TextColor?.Index ?? 0);
                G(271, ds.LengthPrecision);
                G(340, _styles.Handles["Standard"]);
            }
            G(0, "ENDTAB");

            TableStart("BLOCK_RECORD", _blocks.Handle, _records.Count);
            foreach (var (name, handle) in _records)
            {
                Entry("BLOCK_RECORD", handle, _blocks.Handle, "AcDbBlockTableRecord", name, flags: null);
                // Each block record's layout pointer is 0 here; netDxf links the model and paper
                // space records to their layout objects.
                G(340, "0");
            }
            G(0, "ENDTAB");
            G(0, "ENDSEC");
        }

        private void TableStart<T>(Table<T> table) where T : TableObject => TableStart(table.Name, table.Handle, table.Items.Count);

        private void TableStart(string name, string handle, int count)
        {
            G(0, "TABLE"); G(2, name); G(5, handle); G(330, "0"); G(100, "AcDbSymbolTable"); G(70, count);
        }

        private void Entry(string type, string handle, string table, string subclass, string name, int handleCode = 5, int? flags = 0)
        {
            G(0, type); G(handleCode, handle); G(330, table);
            G(100, "AcDbSymbolTableRecord"); G(100, subclass); G(2, name);
            if (flags is int f) G(70, f);
        }

        // ---- blocks ----

        private void WriteBlocks()
        {
            Section("BLOCKS");
            BlockStart(ModelSpace, 0);
            BlockEnd(ModelSpace);
            BlockStart(PaperSpace, 0);
            BlockEnd(PaperSpace);
            foreach (var block in _blocks.Items.Values)
            {
                BlockStart(block.Name, block.AttributeDefinitions.Count > 0 ? 2 : 0);
                foreach (var e in block.Entities.Concat(block.AttributeDefinitions)) WriteEntity(e, _records[block.Name]);
                BlockEnd(block.Name);
            }
            foreach (var dim in _dimensions) WriteDimensionBlock(dim);
            G(0, "ENDSEC");
        }

        private void BlockStart(string name, int flags)
        {
            G(0, "BLOCK"); G(5, NewHandle()); G(330, _records[name]); G(100, "AcDbEntity"); G(8, "0");
            G(100, "AcDbBlockBegin"); G(2, name); G(70, flags); Point(10, 0, 0); G(3, name); G(1, "");
        }

        private void BlockEnd(string name)
        {
            G(0, "ENDBLK"); G(5, NewHandle()); G(330, _records[name]); G(100, "AcDbEntity"); G(8, "0"); G(100, "AcDbBlockEnd");
        }

        // The drawn dimension: dimension line, extension lines, filled arrowheads and the measurement.
        private void WriteDimensionBlock(Dimension dim)
        {
            var name = DimBlockName(dim);
            var owner = _records[name];
            var style = dim.Style ?? new DimensionStyle("Standard");
            var scale = style.DimScaleOverall > 0 ? style.DimScaleOverall : 1.0;
            var g = Geometry(dim);
            // This writer builds the block itself with fixed filled-triangle arrowheads; netDxf
            // builds it from the style, including any arrowhead blocks the style names.
            BlockStart(name, 1);
            void Line(Vector2 a, Vector2 b, AciColor color)
            {
                Common("LINE", owner, "0", null, color);
                G(100, "AcDbLine"); Point(10, a); Point(11, b);
            }
            Line(g.A1, g.A2, style.DimLineColor);
            foreach (var (p, a) in new[] { (dim.FirstPoint, g.A1), (dim.SecondPoint, g.A2) })
            {
                double dx = a.X - p.X, dy = a.Y - p.Y, len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-12) continue;
                dx /= len; dy /= len;
                double from = style.ExtLineOffset * scale, to = len + style.ExtLineExtend * scale;
                Line(new Vector2(p.X + dx * from, p.Y + dy * from), new Vector2(p.X + dx * to, p.Y + dy * to), style.ExtLineColor);
            }
            double dlen = Math.Sqrt(Math.Pow(g.A2.X - g.A1.X, 2) + Math.Pow(g.A2.Y - g.A1.Y, 2));
            if (dlen > 1e-12)
            {
                double ux = (g.A2.X - g.A1.X) / dlen, uy = (g.A2.Y - g.A1.Y) / dlen, size = style.ArrowSize * scale, w = size / 6;
                foreach (var (tip, s) in new[] { (g.A1, 1.0), (g.A2, -1.0) })
                {
                    double bx = tip.X + ux * size * s, by = tip.Y + uy * size * s;
                    Common("SOLID", owner, "0", null, style.DimLineColor);
                    G(100, "AcDbTrace");
                    Point(10, tip); Point(11, bx - uy * w, by + ux * w); Point(12, bx + uy * w, by - ux * w); Point(13, bx + uy * w, by - ux * w);
                }
            }
            Common("MTEXT", owner, "0", null, style.TextColor);
            MTextBody(g.TextMid, style.TextHeight * scale, 0, 5, FormatMeasure(g.Measure, style), g.Dir);
            BlockEnd(name);
        }

        private static DimLines Geometry(Dimension dim)
        {
            Vector2 p1 = dim.FirstPoint, p2 = dim.SecondPoint;
            double ux, uy;
            if (dim is LinearDimension linear)
            {
                var r = linear.Rotation * Math.PI / 180;
                ux = Math.Cos(r); uy = Math.Sin(r);
            }
            else
            {
                double len = Math.Sqrt(Math.Pow(p2.X - p1.X, 2) + Math.Pow(p2.Y - p1.Y, 2));
                (ux, uy) = len > 1e-12 ? ((p2.X - p1.X) / len, (p2.Y - p1.Y) / len) : (1.0, 0.0);
            }
            // The dimension line passes at Offset to the left of the measuring direction, from the middle of the points.
            double bx = (p1.X + p2.X) / 2 - uy * dim.Offset, by = (p1.Y + p2.Y) / 2 + ux * dim.Offset;
            Vector2 Project(Vector2 p)
            {
                var t = (p.X - bx) * ux + (p.Y - by) * uy;
                return new Vector2(bx + t * ux, by + t * uy);
            }
            var a1 = Project(p1);
            var a2 = Project(p2);
            var measure = Math.Abs((p2.X - p1.X) * ux + (p2.Y - p1.Y) * uy);
            if (ux < -1e-9 || (Math.Abs(ux) <= 1e-9 && uy < 0)) { ux = -ux; uy = -uy; }   // text reads left to right
            var style = dim.Style ?? new DimensionStyle("Standard");
            var lift = (style.TextOffset + style.TextHeight / 2) * (style.DimScaleOverall > 0 ? style.DimScaleOverall : 1.0);
            var mid = new Vector2((a1.X + a2.X) / 2 - uy * lift, (a1.Y + a2.Y) / 2 + ux * lift);
            return new DimLines(a1, a2, new Vector2(ux, uy), mid, measure);
        }

        private static string FormatMeasure(double value, DimensionStyle style)
        {
            var text = value.ToString("F" + Math.Clamp((int)style.LengthPrecision, 0, 8), CultureInfo.InvariantCulture);
            return style.SuppressLinearTrailingZeros && text.Contains('.') ? text.TrimEnd('0').TrimEnd('.') : text;
        }

        // ---- entities ----

        private string Common(string type, string owner, string layer, Linetype linetype, AciColor color = null)
        {
            var handle = NewHandle();
            G(0, type); G(5, handle); G(330, owner); G(100, "AcDbEntity"); G(8, layer ?? "0");
            if (linetype != null) G(6, linetype.Name);
            if (color != null) G(62, color.Index);
            return handle;
        }

        private void WriteEntity(EntityObject e, string owner)
        {
            // Entity types other than these nine throw here; netDxf also writes arcs, ellipses,
            // splines, single-line text and other entities.
            var type = e switch
            {
                Line => "LINE", Circle => "CIRCLE", Polyline2D => "LWPOLYLINE", MText => "MTEXT", AttributeDefinition => "ATTDEF",
                Attribute => "ATTRIB", Insert => "INSERT", Dimension => "DIMENSION", Hatch => "HATCH",
                _ => throw new NotSupportedException(e.GetType().Name),
            };
            var handle = Common(type, owner, e.Layer?.Name, e.Linetype);
            switch (e)
            {
                case Line line:
                    G(100, "AcDbLine"); Point(10, line.StartPoint); Point(11, line.EndPoint);
                    break;
                case Circle circle:
                    G(100, "AcDbCircle"); Point(10, circle.Center); G(40, circle.Radius);
                    break;
                case Polyline2D pl:
                    // Only vertex positions are written here, with a constant width of 0; netDxf
                    // also writes each vertex's bulge and widths.
                    G(100, "AcDbPolyline"); G(90, pl.Vertexes.Count); G(70, pl.IsClosed ? 1 : 0); G(43, 0.0);
                    foreach (var v in pl.Vertexes) { G(10, v.X); G(20, v.Y); }
                    break;
                case MText mt:
                    var r = mt.Rotation * Math.PI / 180;
                    MTextBody(new Vector2(mt.Position.X, mt.Position.Y), mt.Height, mt.RectangleWidth, (int)mt.AttachmentPoint,
                        mt.Value, new Vector2(Math.Cos(r), Math.Sin(r)));
                    break;
                case AttributeDefinition def:
                    TextBody(def.Position, def.Height, def.Value, def.Style);
                    G(100, "AcDbAttributeDefinition"); G(3, def.Prompt); G(2, def.Tag); G(70, 0); G(74, 2);
                    break;
                case Attribute att:
                    TextBody(att.Position, att.Definition.Height, att.Value, att.Definition.Style);
                    G(100, "AcDbAttribute"); G(2, att.Tag); G(70, 0); G(74, 2);
                    break;
                case Insert ins:
                    G(100, "AcDbBlockReference");
                    if (ins.Attributes.Count > 0) G(66, 1);
                    G(2, ins.Block.Name); Point(10, ins.Position);
                    break;
                case Dimension dim:
                    var g = Geometry(dim);
                    G(100, "AcDbDimension"); G(2, DimBlockName(dim)); Point(10, g.A2); Point(11, g.TextMid);
                    G(70, (dim is AlignedDimension ? 1 : 0) | 32); G(71, 5); G(42, g.Measure); G(3, dim.Style?.Name ?? "Standard");
                    G(100, "AcDbAlignedDimension"); Point(13, dim.FirstPoint); Point(14, dim.SecondPoint);
                    if (dim is LinearDimension linear) { G(50, linear.Rotation); G(100, "AcDbRotatedDimension"); }
                    break;
                case Hatch hatch:
                    WriteHatchBody(hatch);
                    break;
            }
            foreach (var xdata in e.XData)
            {
                G(1001, xdata.ApplicationRegistry.Name);
                foreach (var record in xdata.XDataRecord)
                    G((int)record.Code, Convert.ToString(record.Value, CultureInfo.InvariantCulture));
            }
            if (e is Insert insert && insert.Attributes.Count > 0)
            {
                foreach (var att in insert.Attributes) WriteEntity(att, handle);
                Common("SEQEND", handle, e.Layer?.Name, null);
            }
        }

        private void TextBody(Vector3 position, double height, string value, TextStyle style)
        {
            // Middle-left alignment: 72 = 0, 74 = 2, placed by the alignment point 11.
            G(100, "AcDbText"); Point(10, position.X, position.Y, position.Z); G(40, height); G(1, value);
            G(7, style?.Name ?? "Standard"); G(72, 0); Point(11, position.X, position.Y, position.Z);
        }

        private void MTextBody(Vector2 position, double height, double width, int attachment, string text, Vector2 direction)
        {
            G(100, "AcDbMText"); Point(10, position); G(40, height); G(41, width); G(71, attachment); G(72, 1);
            var escaped = (text ?? "").Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}")
                .Replace("\r\n", "\\P").Replace("\n", "\\P");
            for (; escaped.Length > 250; escaped = escaped[250..]) G(3, escaped[..250]);
            G(1, escaped);
            G(7, "Standard");
            Point(11, direction);
        }

        private void WriteHatchBody(Hatch hatch)
        {
            var pattern = hatch.Pattern;
            G(100, "AcDbHatch"); Point(10, 0, 0); Point(210, 0, 0, 1);
            G(2, pattern.IsSolid ? "SOLID" : pattern.Name); G(70, pattern.IsSolid ? 1 : 0); G(71, 0);
            G(91, hatch.BoundaryPaths.Count);
            for (var i = 0; i < hatch.BoundaryPaths.Count; i++)
            {
                var vertexes = hatch.BoundaryPaths[i].Vertexes;
                // Each boundary path is written here as a polyline of its vertexes only; netDxf
                // also writes paths made of edges (lines, arcs, ellipses, splines).
                G(92, i == 0 ? 3 : 2); G(72, 0); G(73, 1); G(93, vertexes.Count);
                foreach (var v in vertexes) { G(10, v.X); G(20, v.Y); }
                G(97, 0);
            }
            G(75, 0); G(76, 1);
            if (!pattern.IsSolid)
            {
                // Pattern lines are stored scaled, and rotated by the hatch angle; each offset is turned by its line's angle.
                double s = pattern.Scale, a = pattern.Angle * Math.PI / 180;
                var lines = pattern.Lines;
                G(52, pattern.Angle); G(41, s); G(77, 0); G(78, lines.Length);
                foreach (var line in lines)
                {
                    var la = line[0] * Math.PI / 180 + a;
                    G(53, line[0] + pattern.Angle);
                    G(43, (line[1] * Math.Cos(a) - line[2] * Math.Sin(a)) * s);
                    G(44, (line[1] * Math.Sin(a) + line[2] * Math.Cos(a)) * s);
                    G(45, (line[3] * Math.Cos(la) - line[4] * Math.Sin(la)) * s);
                    G(46, (line[3] * Math.Sin(la) + line[4] * Math.Cos(la)) * s);
                    G(79, line.Length - 5);
                    foreach (var dash in line.Skip(5)) G(49, dash * s);
                }
            }
            G(98, 0);
        }

        // ---- objects ----

        private void WriteObjects()
        {
            // OBJECTS holds only the root and group dictionaries here; netDxf also writes the
            // layout dictionary, the layouts and the other objects the document holds.
            Section("OBJECTS");
            G(0, "DICTIONARY"); G(5, _rootDictionary); G(330, "0"); G(100, "AcDbDictionary"); G(281, 1);
            G(3, "ACAD_GROUP"); G(350, _groupDictionary);
            G(0, "DICTIONARY"); G(5, _groupDictionary); G(330, _rootDictionary); G(100, "AcDbDictionary"); G(281, 1);
            G(0, "ENDSEC");
        }
    }
}
