using System.Text.Json;
using App.Resources;
using Rhino;

namespace LandArchGrade.Terrain;

/// <summary>
/// Georeferenční metadata uložená jako JSON v <c>doc.Strings</c>.
/// Default instance (bez setu) = no-op.
/// </summary>
public class GeoReference
{
    private const string Section = "LandArchGrade";
    private const string Key = "GeoReference";

    /// <summary>EPSG kód CRS.</summary>
    public int EpsgCode
    {
        get;
        set;
    }

    /// <summary>Easting počátku.</summary>
    public double OriginEasting
    {
        get;
        set;
    }

    /// <summary>Northing počátku.</summary>
    public double OriginNorthing
    {
        get;
        set;
    }

    /// <summary>Rotace [°].</summary>
    public double RotationDegrees
    {
        get;
        set;
    }

    /// <summary>Měřítko.</summary>
    public double ScaleFactor
    {
        get;
        set;
    }

    /// <summary>
    /// Serializuje <see cref="GeoReference"/> do <c>doc.Strings</c>.
    /// </summary>
    public static void SaveToDocument(RhinoDoc? doc, GeoReference? reference)
    {
        if (doc == null)
            return;
        // A null reference is serialized as JSON null. LoadFromDocument then deserializes it to
        // null and returns an empty instance, so saving null acts like clearing.
        var json = JsonSerializer.Serialize(reference);
        doc.Strings.SetString(StringTable.GetString1(), StringTable.GetString312(), json);
    }

    /// <summary>
    /// Načte <see cref="GeoReference"/> z <c>doc.Strings</c>. Pokud klíč neexistuje nebo
    /// je deserializace neúspěšná, vrací prázdnou instanci (no-op).
    /// </summary>
    public static GeoReference LoadFromDocument(RhinoDoc? doc)
    {
        if (doc == null)
            return new GeoReference();
        var json = doc.Strings.GetValue(StringTable.GetString1(), StringTable.GetString312());
        if (string.IsNullOrEmpty(json))
            return new GeoReference();

        try
        {
            return JsonSerializer.Deserialize<GeoReference>(json) ?? new GeoReference();
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException)
        {
            RhinoApp.WriteLine(StringTable.GetString313() + ex.Message);
            return new GeoReference();
        }
    }
}
