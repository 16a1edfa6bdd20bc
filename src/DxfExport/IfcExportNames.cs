namespace DxfExport;

/// <summary>
/// Fixed names written into the IFC file: application, type objects and CRS prefix.
/// </summary>
public static class IfcExportNames
{
    /// <summary>
    /// These strings are written into the exported file, so changing one changes the names other
    /// tools read.
    /// </summary>
    public const string ApplicationDeveloper = "LandArchGrade";
    public const string ApplicationFullName = "LandArchGrade for Rhino 8";
    public const string SiteSurface = "Site Surface";
    /// <summary>
    /// Prefixed to the numeric code, e.g. 28356 becomes "EPSG:28356".
    /// </summary>
    public const string ProjectedCrsPrefix = "EPSG:";
    public const string WallType = "Site Wall";
    public const string StairType = "Site Stair";
    public const string RampType = "Site Ramp";
    public const string PavementType = "Paved Area";
}
