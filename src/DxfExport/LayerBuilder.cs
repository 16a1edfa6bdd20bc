/*
 * Builds netDxf layers for the grading export. The two dictionary factories construct fresh layers
 * keyed by name through AddLayer, taking colour and lineweight from the export settings or from
 * fixed ACI indices, and do not add them to any document. GetOrCreateLayer works against a
 * document's layer table instead: it reuses a same-named layer or creates and registers one, with
 * its colour parsed from a hex string by GetDxfColor. Every path turns millimetre lineweights into
 * netDxf values through ToLineweight. Two nested classes hold layer-name constants.
 */
using App.Resources;
using LandArchGrade.Settings;
using netDxf;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Objects;
using netDxf.Tables;

namespace DxfExport;

/// <summary>
/// DXF layer primitives for the grading output: the standard site and
/// section layer sets, per-material layers and lineweight conversion.
/// </summary>
public static class LayerBuilder
{
    /// <summary>
    /// Standard site layer set. Colors/lineweights come from the resolved
    /// <see cref="PluginSettings.ExportSettings"/>.
    /// </summary>
    public static Dictionary<string, Layer> CreateSiteLayers(PluginSettings.ExportSettings settings)
    {
        // Each call returns a new dictionary with new Layer instances. The indexer-style
        // initializer overwrites rather than throws on a repeated key, so if two table strings
        // were equal the later entry would win silently. Four entries use fixed ACI indices and
        // weights instead of settings.
        return new Dictionary<string, Layer>
        {
            [StringTable.CachedString499()] = AddLayer(StringTable.CachedString499(), settings.ColorWall, settings.LwWall),
            [StringTable.CachedString505()] = AddLayer(StringTable.CachedString505(), settings.ColorStair, settings.LwStair),
            [StringTable.CachedString506()] = AddLayer(StringTable.CachedString506(), settings.ColorRamp, settings.LwRamp),
            [StringTable.CachedString509()] = AddLayer(StringTable.CachedString509(), settings.ColorPath, settings.LwPath),
            [StringTable.CachedString500()] = AddLayer(StringTable.CachedString500(), 251, 0.13),
            [StringTable.CachedString501()] = AddLayer(StringTable.CachedString501(), 250, 0.18),
            [StringTable.CachedString535()] = AddLayer(StringTable.CachedString535(), settings.ColorSpotSymbol, settings.LwSpotSymbol),
            [StringTable.CachedString507()] = AddLayer(StringTable.CachedString507(), 251, 0.13),
        };
    }

    /// <summary>
    /// Contour-plan layer set. The hole layer is the only one given a linetype argument, which
    /// AddLayer turns into a dashed linetype. Cut and fill take their colour from settings but a
    /// fixed 0.13 mm weight.
    /// </summary>
    public static Dictionary<string, Layer> CreateContourLayers(PluginSettings.ExportSettings settings)
    {
        return new Dictionary<string, Layer>
        {
            [StringTable.CachedString536()] = AddLayer(StringTable.CachedString536(), settings.ColorMajorContour, settings.LwMajorContour),
            [StringTable.CachedString537()] = AddLayer(StringTable.CachedString537(), settings.ColorMinorContour, settings.LwMinorContour),
            [StringTable.CachedString538()] = AddLayer(StringTable.CachedString538(), settings.ColorContourText, settings.LwContourText),
            [StringTable.CachedString517()] = AddLayer(StringTable.CachedString517(), settings.ColorSpotSymbol, settings.LwSpotSymbol),
            [StringTable.CachedString518()] = AddLayer(StringTable.CachedString518(), settings.ColorSpotText, settings.LwSpotText),
            [StringTable.CachedString539()] = AddLayer(StringTable.CachedString539(), settings.ColorWall, settings.LwWall),
            [StringTable.CachedString540()] = AddLayer(StringTable.CachedString540(), settings.ColorStair, settings.LwStair),
            [StringTable.CachedString541()] = AddLayer(StringTable.CachedString541(), settings.ColorPath, settings.LwPath),
            [StringTable.CachedString542()] = AddLayer(StringTable.CachedString542(), settings.ColorPad, settings.LwPad),
            [StringTable.CachedString543()] = AddLayer(StringTable.CachedString543(), settings.ColorBreakline, settings.LwBreakline),
            [StringTable.CachedString544()] = AddLayer(StringTable.CachedString544(), settings.ColorHole, settings.LwHole, StringTable.CachedString545()),
            [StringTable.CachedString546()] = AddLayer(StringTable.CachedString546(), settings.ColorRamp, settings.LwRamp),
            [StringTable.CachedString547()] = AddLayer(StringTable.CachedString547(), settings.ColorBoundary, settings.LwBoundary),
            [StringTable.CachedString548()] = AddLayer(StringTable.CachedString548(), settings.ColorCut, 0.13),
            [StringTable.CachedString549()] = AddLayer(StringTable.CachedString549(), settings.ColorFill, 0.13),
            [StringTable.CachedString550()] = AddLayer(StringTable.CachedString550(), 250, 0.18),
        };
    }

    /// <summary>
    /// Adds a layer if one with the same name doesn't already exist on the
    /// document; otherwise returns the existing layer untouched. The layer is
    /// named after the sanitized explicit layer name when one is given, else
    /// after the constant-style form of the material name.
    /// </summary>
    public static Layer GetOrCreateLayer(DxfDocument doc, string name, string color, string layerName, double lineWeight)
    {
        // A non-blank explicit layer name wins even when the material name is empty; a null or
        // whitespace-only layer name falls through to the constant-style material name.
        var resolvedName = !string.IsNullOrWhiteSpace(layerName) ? FileNameHelper.SanitizeName(layerName) : FileNameHelper.ToConstantName(name);
        // An existing layer is returned as is, so its colour and lineweight stay as the first
        // caller set them, and the colour and weight passed here are ignored.
        if (doc.Layers.Contains(resolvedName))
            return doc.Layers[resolvedName];

        var dxfColor = GetDxfColor(color);
        var layer = new Layer(resolvedName)
        {
            Color = dxfColor,
            Lineweight = ToLineweight(lineWeight),
        };
        // Registering the layer makes later calls with the same resolved name take the
        // early-return branch, so entities of one material share one layer object.
        doc.Layers.Add(layer);
        return layer;
    }

    /// <summary>
    /// Converts a six-digit RRGGBB hex string (optionally prefixed) into a
    /// netDxf <see cref="AciColor"/>. Returns white (ACI 7) on a missing or
    /// malformed input rather than throwing.
    /// </summary>
    private static AciColor GetDxfColor(string color)
    {
        // A null or empty colour falls back to ACI 7 before any parsing.
        if (string.IsNullOrEmpty(color))
            return new AciColor(7);

        // The first character is dropped only when the string starts with the table prefix;
        // otherwise the string is parsed unchanged.
        var trimmed = color.StartsWith(StringTable.GetString213()) ? color[1..] : color;
        // The length test runs before parsing, so shorthand forms such as three digits, or eight
        // digits carrying alpha, yield white. For example "FF8000" passes both tests and parses to
        // 16744448 (0xFF8000).
        if (trimmed.Length != 6
            || !int.TryParse(trimmed, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var rgb))
            return new AciColor(7);

        // The parsed integer is the packed RRGGBB value handed to netDxf's true-colour factory.
        return AciColor.FromTrueColor(rgb);
    }

    /// <summary>
    /// The colour here is an ACI index passed straight to AciColor, unlike GetOrCreateLayer, which
    /// takes a hex string.
    /// </summary>
    private static Layer AddLayer(string name, short color, double lineWeight, string linetypeName = null)
    {
        var layer = new Layer(name)
        {
            Color = new AciColor(color),
            Lineweight = ToLineweight(lineWeight),
        };

        // Only an exact match with the table string sets the dashed linetype; null or any other
        // name leaves the layer's default linetype.
        if (linetypeName == StringTable.CachedString545())
            layer.Linetype = Linetype.Dashed;

        return layer;
    }

    /// <summary>
    /// Converts a lineweight in millimetres (e.g. 0.18) into the nearest
    /// AutoCAD-valid netDxf <see cref="Lineweight"/>. Zero or negative values
    /// give <c>Default</c>; values above 2.10 mm give <c>W211</c>.
    /// </summary>
    public static Lineweight ToLineweight(double units)
    {
        // Rounds millimetres to whole hundredths: 0.18 gives 18.5, which truncates to 18. A small
        // negative such as -0.004 gives 0.1, which truncates to 0, so it also reaches Default.
        var value = (int)(units * 100 + 0.5);

        if (value <= 0) return Lineweight.Default;
        // Each band runs from the previous threshold plus one up to its own threshold, so a
        // non-standard width snaps to a nearby standard one. For example 0.11 mm gives 11 and
        // falls in the band for W13.
        if (value <= 7) return Lineweight.W5;      // 0.05mm
        if (value <= 10) return Lineweight.W9;     // 0.09mm
        if (value <= 14) return Lineweight.W13;    // 0.13mm
        if (value <= 17) return Lineweight.W15;    // 0.15mm
        if (value <= 21) return Lineweight.W18;    // 0.18mm
        // A width of 0.22 mm gives 22 and maps to W20, while 0.24 mm gives 24 and reaches W25 on
        // the next line.
        if (value <= 23) return Lineweight.W20;    // 0.20mm
        if (value <= 28) return Lineweight.W25;    // 0.25mm
        if (value <= 33) return Lineweight.W30;    // 0.30mm
        if (value <= 38) return Lineweight.W35;    // 0.35mm
        if (value <= 43) return Lineweight.W40;    // 0.40mm
        if (value <= 53) return Lineweight.W50;    // 0.50mm
        if (value <= 58) return Lineweight.W53;    // 0.53mm
        if (value <= 63) return Lineweight.W60;    // 0.60mm
        if (value <= 73) return Lineweight.W70;    // 0.70mm
        if (value <= 83) return Lineweight.W80;    // 0.80mm
        if (value <= 93) return Lineweight.W90;    // 0.90mm
        if (value <= 105) return Lineweight.W100;  // 1.00mm
        if (value <= 115) return Lineweight.W106;  // 1.06mm
        if (value <= 130) return Lineweight.W120;  // 1.20mm
        if (value <= 155) return Lineweight.W140;  // 1.40mm
        if (value <= 185) return Lineweight.W158;  // 1.58mm
        // Widths from 1.86 to 2.10 mm map to W200. A value of 2.105 mm rounds to 211 and falls
        // through to W211.
        if (value <= 210) return Lineweight.W200;  // 2.00mm
        return Lineweight.W211;                    // 2.11mm
    }

    /// <summary>
    /// Site plan layer names.
    /// </summary>
    public static class SiteLayerNames
    {
        /// <summary>
        /// These are compile-time string constants, so they can be used in switch labels and
        /// attribute arguments.
        /// </summary>
        public const string MajorContourLayer = "L-SITE-CNTR-MAJR";
        public const string MinorContourLayer = "L-SITE-CNTR-MINR";
        public const string ContourTextLayer = "L-SITE-CNTR-TEXT";
        public const string SpotLayer = "L-SITE-SPOT";
        public const string SpotTextLayer = "L-SITE-SPOT-TEXT";
        public const string WallLayer = "L-SITE-WALL";
        public const string StairLayer = "L-SITE-STRS";
        public const string PathLayer = "L-SITE-WALK";
        public const string PadLayer = "L-SITE-PAD";
        public const string BreaklineLayer = "L-SITE-BRKL";
        public const string HoleLayer = "L-SITE-HOLE";
        public const string BoundaryLayer = "L-SITE-BNDY";
        public const string RampLayer = "L-SITE-RAMP";
        public const string CutLayer = "L-SITE-CUT";
        public const string FillLayer = "L-SITE-FILL";
        public const string CutFillVolumeLayer = "L-SITE-CFVL";
    }

    /// <summary>
    /// These are the section-drawing counterparts of the site names, sharing the L-SECT- prefix.
    /// </summary>
    public static class SectionLayerNames
    {
        public const string SectionWallLayer = "L-SECT-WALL";
        public const string SectionStairLayer = "L-SECT-STRS";
        public const string SectionRampLayer = "L-SECT-RAMP";
        public const string SectionPathLayer = "L-SECT-WALK";
        public const string SectionDimensionLayer = "L-SECT-DIMS";
        public const string SectionTextLayer = "L-SECT-TEXT";
        public const string SectionSpotLayer = "L-SECT-SPOT";
        public const string SectionAnnotationLayer = "L-SECT-ANNO";
    }
}
