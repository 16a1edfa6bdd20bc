// Stand-in for GeometryGym.Ifc (GeometryGymIFC, the .NET IFC toolkit): the database, its factory and the STEP writer.
// Every instance registers with its DatabaseIfc when constructed and gets the next #id; WriteFile writes them all, in
// creation order, as an ISO 10303-21 file (zipped for .ifczip) of schema IFC4 (Ifc4Reference) or IFC4X3_ADD2 (Ifc4X3NotAssigned).
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;

namespace GeometryGym.Ifc;

/// <summary>
/// Only two view values exist here, whereas GeometryGym's ModelView has many more.
/// </summary>
public enum ModelView { Ifc4Reference, Ifc4X3NotAssigned }

public class FactoryOptions { public bool GenerateOwnerHistory { get; set; } }   // no owner history is ever written

public class FactoryIfc
{
    readonly DatabaseIfc db;
    IfcGeometricRepresentationContext model;
    IfcGeometricRepresentationSubContext body;
    internal FactoryIfc(DatabaseIfc db) => this.db = db;
    public string ApplicationDeveloper { get; set; } = "";
    public string ApplicationFullName { get; set; } = "";
    public FactoryOptions Options { get; } = new();
    /// <summary>
    /// The nature argument is ignored, and every call returns the same single context, whereas
    /// GeometryGym keeps a separate context for each identifier, such as Model or Plan.
    /// </summary>
    public IfcGeometricRepresentationContext GeometricRepresentationContext(IfcGeometricRepresentationContext.GeometricContextIdentifier nature) =>
        model ??= new IfcGeometricRepresentationContext(db);
    internal IfcGeometricRepresentationSubContext Body =>
        body ??= new IfcGeometricRepresentationSubContext(GeometricRepresentationContext(IfcGeometricRepresentationContext.GeometricContextIdentifier.Model));
}

public class DatabaseIfc
{
    readonly List<BaseClassIfc> items = new();
    internal readonly bool Ifc4X3;
    internal IfcProject Project;
    public DatabaseIfc(ModelView view) { Ifc4X3 = view == ModelView.Ifc4X3NotAssigned; Factory = new FactoryIfc(this); }
    public FactoryIfc Factory { get; }
    internal int Register(BaseClassIfc item) { items.Add(item); return items.Count; }

    /// <summary>Writes the STEP file; a name ending in .ifczip gets a zip holding it as one &lt;name&gt;.ifc.</summary>
    public bool WriteFile(string path)
    {
        if (!path.EndsWith(".ifczip", StringComparison.OrdinalIgnoreCase))
        {
            using var file = new StreamWriter(path, false, new UTF8Encoding(false));
            Write(file, Path.GetFileName(path));
            return true;
        }
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        string name = Path.GetFileNameWithoutExtension(path) + ".ifc";
        using var entry = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        Write(entry, name);
        return true;
    }

    void Write(StreamWriter w, string fileName)
    {
        w.NewLine = "\n";
        w.WriteLine("ISO-10303-21;");
        w.WriteLine("HEADER;");
        w.WriteLine($"FILE_DESCRIPTION(('ViewDefinition [{(Ifc4X3 ? "NotAssigned" : "ReferenceView_V1.2")}]'),'2;1');");
        w.WriteLine($"FILE_NAME({Step.Format(fileName)},'{DateTime.Now:yyyy-MM-ddTHH:mm:ss}',(''),({Step.Format(Factory.ApplicationDeveloper)}),"
            + $"'GeometryGym.Ifc stand-in',{Step.Format(Factory.ApplicationFullName)},'');");
        w.WriteLine($"FILE_SCHEMA(('{(Ifc4X3 ? "IFC4X3_ADD2" : "IFC4")}'));");
        w.WriteLine("ENDSEC;");
        w.WriteLine("DATA;");
        foreach (var item in items)
            w.WriteLine($"#{item.StepId}={item.GetType().Name.ToUpperInvariant()}({string.Join(",", item.StepArgs().Select(Step.Format))});");
        w.WriteLine("ENDSEC;");
        w.WriteLine("END-ISO-10303-21;");
    }
}

/// <summary>Every IFC instance: registered with its database on construction, written with its attributes in schema order.</summary>
public abstract class BaseClassIfc
{
    internal readonly DatabaseIfc Database;
    internal readonly int StepId;
    protected BaseClassIfc(DatabaseIfc db) { Database = db; StepId = db.Register(this); }
    internal abstract object[] StepArgs();
}

/// <summary>STEP literal text (ISO 10303-21 clause 6.3), <c>$</c> for unset (null or NaN).</summary>
static class Step
{
    internal readonly record struct Raw(string Text);
    internal static Raw Enum(string name) => new("." + name + ".");
    internal static readonly Raw Derived = new("*");

    internal static string Format(object o) => o switch
    {
        null => "$",
        Raw r => r.Text,
        string s => Quote(s),
        bool b => b ? ".T." : ".F.",
        System.Enum e => "." + e + ".",
        int i => i.ToString(CultureInfo.InvariantCulture),
        double d => Real(d),
        BaseClassIfc b => "#" + b.StepId,
        IfcValue v => v.GetType().Name.ToUpperInvariant() + "(" + Format(v.Value) + ")",
        ITuple t => "(" + string.Join(",", Enumerable.Range(0, t.Length).Select(k => Format(t[k]))) + ")",
        System.Collections.IEnumerable list => "(" + string.Join(",", list.Cast<object>().Select(Format)) + ")",
        _ => throw new ArgumentException("no STEP form for " + o.GetType()),
    };

    static string Real(double d)
    {
        if (!double.IsFinite(d)) return "$";
        string s = d.ToString("R", CultureInfo.InvariantCulture);
        int e = s.IndexOf('E');
        return s.Contains('.') ? s : e < 0 ? s + "." : s.Insert(e, ".");
    }

    static string Quote(string s)
    {
        var b = new StringBuilder("'");
        foreach (char c in s)
        {
            if (c == '\'') b.Append("''");
            else if (c == '\\') b.Append(@"\\");
            else if (c < 32 || c > 126) b.Append(@"\X2\").Append(((int)c).ToString("X4")).Append(@"\X0\");
            else b.Append(c);
        }
        return b.Append('\'').ToString();
    }

    /// <summary>A new GUID in the 22-character IFC base-64 form.</summary>
    internal static string NewGlobalId()
    {
        const string digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
        var n = UInt128.Parse(Guid.NewGuid().ToString("N"), NumberStyles.HexNumber);
        var id = new char[22];
        for (int i = 21; i >= 0; i--, n >>= 6) id[i] = digits[(int)(n & 63)];
        return new string(id);
    }
}

/// <summary>Typed measure or label values of property single values, written as e.g. <c>IFCLABEL('x')</c>.</summary>
public abstract class IfcValue
{
    internal readonly object Value;
    protected IfcValue(object value) => Value = value;
}
public class IfcLabel : IfcValue { public IfcLabel(string v) : base(v ?? "") { } }
public class IfcText : IfcValue { public IfcText(string v) : base(v ?? "") { } }
public class IfcLengthMeasure : IfcValue { public IfcLengthMeasure(double v) : base(v) { } }
public class IfcAreaMeasure : IfcValue { public IfcAreaMeasure(double v) : base(v) { } }
public class IfcVolumeMeasure : IfcValue { public IfcVolumeMeasure(double v) : base(v) { } }
public class IfcReal : IfcValue { public IfcReal(double v) : base(v) { } }
