/*
 * Holds material data for export as an immutable record. The constructor turns every null string
 * into an empty string. MaterialResolver.Resolve fills the record from a material table entry.
 * When a region is given, some of the region's fields replace the entry's values.
 */
namespace App.Contours;

/// <summary>
/// Materiálové údaje pro export (IFC materiál, klasifikace, vrstva, tloušťka, popis,
/// kategorie, výrobce). Null hodnoty se ukládají jako prázdný řetězec.
/// </summary>
public readonly struct ResolvedMaterial
{
    public string IfcMaterialName { get; }
    public string IfcClassificationSystem { get; }
    public string IfcClassificationCode { get; }
    public string LayerName { get; }
    public double Thickness { get; }
    public string Description { get; }
    public string Category { get; }
    public string Manufacturer { get; }

    /// <summary>
    /// Thickness is stored exactly as passed. Unlike the string fields, it gets no null or range
    /// handling.
    /// </summary>
    public ResolvedMaterial(string? ifcMaterialName, string? ifcClassificationSystem, string? ifcClassificationCode,
              string? layerName, double thickness, string? description, string? category, string? manufacturer)
    {
        IfcMaterialName = ifcMaterialName ?? string.Empty;
        IfcClassificationSystem = ifcClassificationSystem ?? string.Empty;
        IfcClassificationCode = ifcClassificationCode ?? string.Empty;
        LayerName = layerName ?? string.Empty;
        Thickness = thickness;
        Description = description ?? string.Empty;
        Category = category ?? string.Empty;
        Manufacturer = manufacturer ?? string.Empty;
    }
}

/// <summary>
/// Helper na převod <see cref="LandArchGrade.Settings.MaterialTable.MaterialEntry"/>
/// + per-region runtime overrides do <see cref="ResolvedMaterial"/> záznamu pro export.
/// </summary>
public static class MaterialResolver
{
    public static ResolvedMaterial Resolve(RegionData? region,
                                        LandArchGrade.Settings.MaterialTable.MaterialEntry? entry)
    {
        // With no region, every field comes straight from the entry. A null entry as well yields
        // all empty strings and thickness 0.0.
        if (region == null)
        {
            return new ResolvedMaterial(entry?.IfcMaterialName,
                              entry?.IfcClassificationSystem,
                              entry?.IfcClassificationCode,
                              entry?.LayerName,
                              entry?.Thickness ?? 0.0,
                              entry?.Description,
                              entry?.Category,
                              entry?.Manufacturer);
        }

        // The region's Category, Source, Label and Comment override the entry's IFC material name,
        // description, category and manufacturer. Classification system, classification code and
        // layer name always come from the entry. Thickness uses region.Tolerance only when it is
        // positive: a Tolerance of 0 or -1 falls back to the entry's Thickness, or to 0.0 when
        // there is no entry.
        return new ResolvedMaterial(PreferOverride(region.Category, entry?.IfcMaterialName),
                      entry?.IfcClassificationSystem,
                      entry?.IfcClassificationCode,
                      entry?.LayerName,
                      region.Tolerance > 0.0 ? region.Tolerance : (entry?.Thickness ?? 0.0),
                      PreferOverride(region.Source, entry?.Description),
                      PreferOverride(region.Label, entry?.Category),
                      PreferOverride(region.Comment, entry?.Manufacturer));
    }

    /// <summary>
    /// An override that is whitespace-only counts as absent, so a value of "  " with fallback
    /// "Steel" returns "Steel". If both are null, the result is an empty string.
    /// </summary>
    private static string PreferOverride(string? value, string? fallback)
    {
        if (!string.IsNullOrWhiteSpace(value))
            return value!;
        return fallback ?? string.Empty;
    }
}
