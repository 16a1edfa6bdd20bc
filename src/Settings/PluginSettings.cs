/*
 * Holds every plugin setting in one in-memory SettingsData tree. It reads and writes that tree as
 * indented JSON under the user's application-data folder, and exchanges it with a settings UI as
 * camel-cased JSON. Lengths are stored in metres. SerializeForUI multiplies the scaled fields by
 * the active document's unit factor on the way out, and ApplyFromUI multiplies them by the inverse
 * factor on the way back in. ApplyFromUI, each Reset method and ImportFrom replace the tree or a
 * whole section, increment Version and then call Save, while Load only swaps data in. Save goes
 * through SaveJson, whose .bak file is what Load falls back to when the main file cannot be
 * parsed.
 */
using Rhino;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LandArchGrade.Settings
{
    /// <summary>
    /// Lazily created singleton that persists plugin settings to a JSON file and provides
    /// helpers for converting units between Rhino's model scale and meters.
    /// Settings are stored in meters internally; UI values are converted on the fly.
    /// </summary>
    public sealed class PluginSettings
    {
        /// <summary>
        /// Lazy&lt;T&gt; created with only a factory delegate is thread-safe for creation, so
        /// concurrent first accesses still build a single instance. That instance holds factory
        /// defaults until Load or ImportFrom replaces the data.
        /// </summary>
        private static readonly Lazy<PluginSettings> _lazy = new Lazy<PluginSettings>(() => new PluginSettings());
        public static PluginSettings Instance => _lazy.Value;

        // Version counter – incremented whenever the settings data is replaced or reset.
        private int _version;
        /// <summary>
        /// Incremented by ApplyFromUI, every Reset method, ImportFrom and BumpVersion, but not by
        /// Load. A caller that remembers the last value it read can compare against it to learn
        /// that section objects returned by the accessors may have been replaced.
        /// </summary>
        public int Version => _version;
        /// <summary>
        /// Raises the change signal without touching the data. Editing a section in place through
        /// an accessor does not change Version by itself, so this is the only way in this class to
        /// signal such an edit.
        /// </summary>
        public void BumpVersion() => _version++;

        // Data stored in meters. UI converts to/from active document units at the boundary.
        private SettingsData _data = new SettingsData();

        /// <summary>
        /// Private so the only instance comes from Instance; it starts with a fresh SettingsData
        /// whose sections all hold their declared defaults.
        /// </summary>
        private PluginSettings() { }

        // ------------------------------------------------------------------
        // Unit helpers
        // ------------------------------------------------------------------

        /// <summary>Returns a short label for the active document unit system (m, mm, ft…).</summary>
        public static string GetUnitAbbreviation(Rhino.UnitSystem unit)
        {
            // Maps only the unit passed in, not the active document's. Any unit not listed, such
            // as UnitSystem.None or Microns, falls through to the default branch and is labelled
            // as metres.
            switch (unit)
            {
                case Rhino.UnitSystem.Meters:       return "m";
                case Rhino.UnitSystem.Feet:         return "ft";
                case Rhino.UnitSystem.Millimeters:  return "mm";
                case Rhino.UnitSystem.Centimeters:  return "cm";
                case Rhino.UnitSystem.Inches:       return "in";
                case Rhino.UnitSystem.Yards:        return "yd";
                case Rhino.UnitSystem.Kilometers:   return "km";
                case Rhino.UnitSystem.Miles:        return "mi";
                default:                            return "m";
            }
        }

        // Cached elevation format strings indexed by decimal count (0–3).
        // Avoids allocating a new string every time elevation labels are painted.
        private static readonly string[] _elevationFormats = { "F0", "F1", "F2", "F3" };

        /// <summary>
        /// Formats an elevation value with the invariant culture, using the number of
        /// decimals appropriate for the active document unit.
        /// </summary>
        public static string FormatElevation(double z)
            => z.ToString(_elevationFormats[GradingDecimals()],
                          System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Scale factor: meters → current document unit. Multiply a metre value by this.</summary>
        public static double MetersToDocScale()
        {
            // With no active document the factor is 1.0, so values pass through as if the model
            // were in metres. Example: a millimetre document gives UnitScale(Meters, Millimeters)
            // = 1000, so the 0.1 m default contour interval is shown as 100.
            var doc = RhinoDoc.ActiveDoc;
            return doc != null ? RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem) : 1.0;
        }

        /// <summary>Scale factor: current document unit → meters. Multiply a document value by this.</summary>
        public static double DocToMetersScale()
        {
            // Inverse of MetersToDocScale for the same document; ApplyFromUI uses it to undo the
            // factor SerializeForUI applied. Example: in millimetres the factor is 0.001, so a UI
            // interval of 250 is stored as 0.25 m. If the active document or its units change
            // between the two calls, the round trip uses different factors.
            var doc = RhinoDoc.ActiveDoc;
            return doc != null ? RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters) : 1.0;
        }

        /// <summary>Number of decimal places appropriate for the active document unit for grading math.</summary>
        public static int GradingDecimals()
        {
            // A missing active document counts as metres. FormatElevation uses the result to index
            // its four cached format strings, so every branch must stay within 0–3. Example:
            // 12.3456 formats as "12" in millimetres, "12.3" in centimetres, "12.35" in inches and
            // "12.346" in metres, feet or any other unit.
            var unit = RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Meters;
            switch (unit)
            {
                case UnitSystem.Millimeters: return 0;
                case UnitSystem.Centimeters: return 1;
                case UnitSystem.Inches:      return 2;
                default:                     return 3;
            }
        }

        // ------------------------------------------------------------------
        // UI sync — all length values in meters ↔ current document units
        // ------------------------------------------------------------------

        /// <summary>
        /// Serialises settings for the UI, converting all length fields from meters to
        /// the active document unit. Temporarily mutates fields and restores them.
        /// </summary>
        public string SerializeForUI()
        {
            // One factor is read up front and applied to every scaled field, so the whole payload
            // is in a single unit. Only the fields handled below are length-scaled. Others that
            // look like lengths, such as ArrowLength, CurveSpotHeightTolerance or the hatch
            // scales, go to the UI unchanged.
            double s = MetersToDocScale();

            // Originals are kept before scaling so the finally block can restore the exact stored
            // metre values instead of recomputing them from the scaled ones.
            double interval  = _data.Contour.Interval;
            double labelSpc  = _data.Contour.LabelSpacing;
            _data.Contour.Interval      *= s;
            _data.Contour.LabelSpacing  *= s;

            double textHeight  = _data.Export.TextHeight;
            double contourSpc  = _data.Export.ContourLabelSpacing;
            _data.Export.TextHeight          *= s;
            _data.Export.ContourLabelSpacing *= s;

            double objThresh = _data.Grading.ObjectLabelThreshold;
            double gradThresh = _data.Grading.GradingLabelThreshold;
            _data.Grading.ObjectLabelThreshold *= s;
            _data.Grading.GradingLabelThreshold *= s;

            // The range objects themselves are scaled in place, so their Min and Max pairs are
            // copied into tuple lists first. The copies are taken by index and restored by index
            // below.
            var riserRanges = _data.StairCompliance.RiserRanges;
            var treadRanges = _data.StairCompliance.TreadRanges;
            var savedRisers = riserRanges.ConvertAll(r => (r.Min, r.Max));
            var savedTreads = treadRanges.ConvertAll(r => (r.Min, r.Max));
            foreach (var r in riserRanges) { r.Min *= s; r.Max *= s; }
            foreach (var r in treadRanges) { r.Min *= s; r.Max *= s; }

            // The finally block runs whether serialisation succeeds or throws, so _data leaves
            // this method holding metre values either way. Between the scaling above and the
            // restore below, the live section objects hold document-unit values.
            try
            {
                // Writes camelCase names with no indentation. ApplyFromUI reads the reply
                // case-insensitively, so the same names map back onto the SettingsData properties.
                return JsonSerializer.Serialize(_data, _uiSerializeOptions);
            }
            finally
            {
                _data.Contour.Interval         = interval;
                _data.Contour.LabelSpacing     = labelSpc;
                _data.Export.TextHeight        = textHeight;
                _data.Export.ContourLabelSpacing = contourSpc;
                _data.Grading.ObjectLabelThreshold  = objThresh;
                _data.Grading.GradingLabelThreshold = gradThresh;
                // Restores by position, which relies on neither list being resized between the
                // snapshot and this loop.
                for (int i = 0; i < riserRanges.Count; i++)
                {
                    riserRanges[i].Min = savedRisers[i].Min;
                    riserRanges[i].Max = savedRisers[i].Max;
                }
                for (int i = 0; i < treadRanges.Count; i++)
                {
                    treadRanges[i].Min = savedTreads[i].Min;
                    treadRanges[i].Max = savedTreads[i].Max;
                }
            }
        }

        /// <summary>
        /// Deserialises settings from the UI, converting all length fields from
        /// the active document unit back to meters before storing.
        /// Returns true when a display-critical setting changed.
        /// </summary>
        public bool ApplyFromUI(string json)
        {
            try
            {
                // Case-insensitive matching lets the camelCase names produced by SerializeForUI
                // bind to the PascalCase properties. A literal JSON null yields null here.
                // Malformed JSON throws and is handled by the catch below, which leaves the
                // current settings untouched.
                var data = JsonSerializer.Deserialize<SettingsData>(json, _uiDeserializeOptions);
                if (data == null)
                {
                    // A JSON null payload ends here with no change, no Version bump and no save.
                    RhinoApp.WriteLine("[LandArchGrade] Settings payload was empty.");
                    return false;
                }
                // A payload that omits a section, or sends it as null, gets that section's
                // defaults. After these lines every top-level section is non-null, so the
                // conversions and comparisons below can dereference them directly.
                data.General          ??= new GeneralSettings();
                data.Contour          ??= new ContourSettings();
                data.BreakLine        ??= new BreakLineSettings();
                data.SpotHeight       ??= new SpotHeightSettings();
                data.Boundary         ??= new BoundarySettings();
                data.MaterialRegion   ??= new MaterialRegionSettings();
                data.Hole             ??= new HoleSettings();
                data.Pad              ??= new PadSettings();
                data.Wall             ??= new WallSettings();
                data.Stair            ??= new StairSettings();
                data.Path             ??= new PathSettings();
                data.Ramp             ??= new RampSettings();
                data.NakedEdge        ??= new NakedEdgeSettings();
                data.Grading          ??= new GradingSettings();
                data.StairCompliance  ??= new StairComplianceSettings();
                data.Promote          ??= new PromoteSettings();
                data.Export           ??= new ExportSettings();
                data.RhinoExport      ??= new RhinoExportSettings();
                data.IfcExport        ??= new IfcExportSettings();
                data.Legal            ??= new LegalSettings();

                // Convert UI values (document units) back to meters for storage
                double toM = DocToMetersScale();
                // These are the same fields SerializeForUI scaled, now reversed with the inverse
                // factor. A length field added to one side must also be added to the other, or its
                // value shifts by the unit factor on each round trip.
                data.Contour.Interval         *= toM;
                data.Contour.LabelSpacing     *= toM;
                data.Export.TextHeight        *= toM;
                data.Export.ContourLabelSpacing *= toM;
                // The range lists are null-checked because a payload may carry an explicit null
                // list, which the section defaults above do not replace.
                if (data.StairCompliance.RiserRanges != null)
                    foreach (var r in data.StairCompliance.RiserRanges) { r.Min *= toM; r.Max *= toM; }
                if (data.StairCompliance.TreadRanges != null)
                    foreach (var r in data.StairCompliance.TreadRanges) { r.Min *= toM; r.Max *= toM; }
                data.Grading.ObjectLabelThreshold  *= toM;
                data.Grading.GradingLabelThreshold *= toM;

                // Palette-critical fields require a live viewport refresh.
                bool displayChanged =
                    _data.General.RatioGrading  != data.General.RatioGrading  ||
                    _data.Grading.EdgeGradingMode != data.Grading.EdgeGradingMode ||
                    Math.Abs(_data.Contour.Interval - data.Contour.Interval) > 1e-9 ||
                    _data.Contour.MajorIntervalStep != data.Contour.MajorIntervalStep ||
                    !GradeRangesEqual(_data.Grading.RatioRanges, data.Grading.RatioRanges) ||
                    !GradeRangesEqual(_data.Grading.PercentRanges, data.Grading.PercentRanges);

                // The comparison above must run before this assignment, because it reads the old
                // values from _data. The interval is compared after conversion, so both sides are
                // in metres, and the 1e-9 tolerance absorbs rounding from the unit round trip.
                // Colours, range colours and all other fields can change without setting the
                // returned flag.
                _data = data;
                // The whole tree is replaced, so section objects fetched earlier through the
                // accessors no longer belong to the stored settings. The Version bump lets callers
                // notice this.
                _version++;
                // Save catches its own I/O errors, so a failed write still leaves the new settings
                // in memory and the display flag is still returned.
                Save();
                return displayChanged;
            }
            catch (Exception ex)
            {
                // Any exception type is caught here, including ones from deserialisation or the
                // conversions. Because _data is assigned only after those steps succeed, such a
                // failure leaves the previous settings and Version as they were.
                RhinoApp.WriteLine($"[LandArchGrade] Could not apply settings from UI: {ex.Message}");
                return false;
            }
        }

        private static bool GradeRangesEqual(List<GradeRange> a, List<GradeRange> b)
        {
            // Two null lists count as equal, and one null list against a non-null one as
            // different. Otherwise both lists need the same length, and each pair of bands at the
            // same index must agree on Min and Max within 1e-9; Color is not compared. Example:
            // [0–14, 14–40] against [0–14, 14–41] differs at index 1, so ApplyFromUI reports a
            // display change.
            if (a == null || b == null) return a == b;
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (Math.Abs(a[i].Min - b[i].Min) > 1e-9) return false;
                if (Math.Abs(a[i].Max - b[i].Max) > 1e-9) return false;
            }
            return true;
        }

        // ------------------------------------------------------------------
        // Reset
        // ------------------------------------------------------------------

        /// <summary>Resets all settings except legal acceptance to factory defaults and saves.</summary>
        public void ResetDefaults()
        {
            // The existing Legal object is carried by reference into the new tree. An accepted
            // terms version therefore survives the reset, while every other section returns to its
            // declared defaults.
            var legal = _data.Legal;
            _data = new SettingsData();
            _data.Legal = legal;
            _version++;
            Save();
        }

        /// <summary>Resets only Export Site Plan settings to factory defaults and saves.</summary>
        public void ResetExportDefaults()
        {
            // Replaces only the Export section object. Any ExportSettings reference or Clone taken
            // earlier keeps the old values.
            _data.Export = new ExportSettings();
            _version++;
            Save();
        }

        /// <summary>Resets only Export to Rhino settings to factory defaults and saves.</summary>
        public void ResetRhinoExportDefaults()
        {
            // Same pattern as ResetExportDefaults, applied to the RhinoExport section: a new
            // default object, a Version bump, then a save of the whole tree.
            _data.RhinoExport = new RhinoExportSettings();
            _version++;
            Save();
        }

        /// <summary>Resets only Export to IFC settings to factory defaults and saves.</summary>
        public void ResetIfcExportDefaults()
        {
            // Same pattern again for the IfcExport section; every other section keeps its current
            // values.
            _data.IfcExport = new IfcExportSettings();
            _version++;
            Save();
        }

        // ------------------------------------------------------------------
        // Section accessors
        // ------------------------------------------------------------------

        public GeneralSettings          General         => _data.General;
        /// <summary>
        /// Each accessor reads through the current _data, so it returns the live section object
        /// rather than a copy. Edits made through it change the stored settings at once, reach disk
        /// only on the next Save, and do not change Version.
        /// </summary>
        public ContourSettings          Contour         => _data.Contour;
        public BreakLineSettings        BreakLine       => _data.BreakLine;
        public SpotHeightSettings       SpotHeight      => _data.SpotHeight;
        public BoundarySettings         Boundary        => _data.Boundary;
        public MaterialRegionSettings   MaterialRegion  => _data.MaterialRegion;
        public HoleSettings             Hole            => _data.Hole;
        public PadSettings              Pad             => _data.Pad;
        public WallSettings             Wall            => _data.Wall;
        public StairSettings            Stair           => _data.Stair;
        public PathSettings             Path            => _data.Path;
        public RampSettings             Ramp            => _data.Ramp;
        public NakedEdgeSettings        NakedEdge       => _data.NakedEdge;
        public GradingSettings          Grading         => _data.Grading;
        public StairComplianceSettings  StairCompliance => _data.StairCompliance;
        public PromoteSettings          Promote         => _data.Promote;
        public ExportSettings           Export          => _data.Export;
        public RhinoExportSettings      RhinoExport     => _data.RhinoExport;
        public IfcExportSettings        IfcExport       => _data.IfcExport;
        public LegalSettings            Legal           => _data.Legal;

        // ------------------------------------------------------------------
        // Nested settings classes
        // ------------------------------------------------------------------

        public class GeneralSettings
        {
            /// <summary>
            /// RatioGrading is one of the fields ApplyFromUI compares when deciding whether to
            /// report a display change.
            /// </summary>
            public bool   RatioGrading   { get; set; } = true;
            public bool   TerrainEnabled { get; set; } = true;
            /// <summary>
            /// Font and colour values are plain strings passed to and from the UI unchanged; this
            /// class does not check their format.
            /// </summary>
            public string FontName       { get; set; } = "Courier New";
            public string FontColor      { get; set; } = "#000000";
            public int    FontSize       { get; set; } = 18;
        }

        public class ContourSettings
        {
            /// <summary>
            /// Interval and LabelSpacing are the only fields of this section that are scaled for
            /// the UI. Example: in a centimetre document the defaults appear as 10 and 3000.
            /// </summary>
            public double Interval          { get; set; } = 0.1;   // metres
            /// <summary>
            /// Compared unscaled in ApplyFromUI; changing it sets the display flag.
            /// </summary>
            public int    MajorIntervalStep { get; set; } = 5;
            public int    MinorThickness    { get; set; } = 1;
            public int    MajorThickness    { get; set; } = 2;
            public bool   LabelsEnabled     { get; set; } = true;
            public double LabelSpacing      { get; set; } = 30.0; // metres
            public string MinorColor        { get; set; } = "#0CA678";
            public string MajorColor        { get; set; } = "#087F5B";
            public string LabelColor        { get; set; } = "#087F5B";
            public int    LabelFontSize     { get; set; } = 14;
        }

        public class BreakLineSettings
        {
            public int    Thickness      { get; set; } = 4;
            public float  NodeRadius     { get; set; } = 5f;
            public bool   LabelsEnabled  { get; set; } = true;
            public string Color          { get; set; } = "#ff922b";
            public string SelectedColor  { get; set; } = "#ffd43b";
            public string LabelColor     { get; set; } = "#e8590c";
            public int    LabelFontSize  { get; set; } = 10;
        }

        public class SpotHeightSettings
        {
            public int    CrossHalfSize    { get; set; } = 6;
            /// <summary>
            /// These radii are ints, while the other sections use float NodeRadius. A UI value with
            /// a fractional part makes System.Text.Json throw for an int property, which
            /// ApplyFromUI logs before keeping the old settings.
            /// </summary>
            public int    NodeRadius       { get; set; } = 6;
            public int    FixedNodeRadius  { get; set; } = 8;
            public bool   LabelsEnabled    { get; set; } = true;
            public string Color            { get; set; } = "#ff6b6b";
            public string SelectedColor    { get; set; } = "#ffd43b";
            public string FixedColor       { get; set; } = "#495057";
            public string LabelColor       { get; set; } = "#e03131";
            public int    LabelFontSize    { get; set; } = 10;
        }

        public class BoundarySettings
        {
            public int    Thickness      { get; set; } = 4;
            public string Color          { get; set; } = "#22b8cf";
            public string SelectedColor  { get; set; } = "#ffd43b";
            public float  NodeRadius     { get; set; } = 5f;
            public bool   LabelsEnabled  { get; set; } = true;
            public string LabelColor     { get; set; } = "#1098ad";
            public int    LabelFontSize  { get; set; } = 10;
        }

        public class MaterialRegionSettings
        {
            public int    Thickness          { get; set; } = 5;
            public string Color               { get; set; } = "#a78bfa";
            public string SelectedColor       { get; set; } = "#ffd43b";
            public float  NodeRadius          { get; set; } = 5f;
            public bool   LabelsEnabled       { get; set; } = true;
            public string LabelColor          { get; set; } = "#7048e8";
            public int    LabelFontSize       { get; set; } = 10;
            public string RejectedColor       { get; set; } = "#ff0000";
            public float  RejectedMarkerRadius { get; set; } = 6f;
        }

        public class HoleSettings
        {
            public int    Thickness      { get; set; } = 4;
            public string Color          { get; set; } = "#cc5de8";
            public string SelectedColor  { get; set; } = "#ffd43b";
            public float  NodeRadius     { get; set; } = 5f;
            public bool   LabelsEnabled  { get; set; } = true;
            public string LabelColor     { get; set; } = "#ae3ec9";
            public int    LabelFontSize  { get; set; } = 10;
        }

        public class PadSettings
        {
            public int    Thickness      { get; set; } = 4;
            public string Color          { get; set; } = "#94d82d";
            public string SelectedColor  { get; set; } = "#ffd43b";
            public float  NodeRadius     { get; set; } = 5f;
            public bool   LabelsEnabled  { get; set; } = true;
            public string LabelColor     { get; set; } = "#66a80f";
            public int    LabelFontSize  { get; set; } = 10;
        }

        public class WallSettings
        {
            public int    Thickness      { get; set; } = 4;
            public float  NodeRadius     { get; set; } = 5f;
            public bool   LabelsEnabled  { get; set; } = true;
            public string Color          { get; set; } = "#fcc419";
            public string OffsetColor    { get; set; } = "#ffe066";
            public string SelectedColor  { get; set; } = "#ffd43b";
            public string LabelColor     { get; set; } = "#f08c00";
            public int    LabelFontSize  { get; set; } = 10;
        }

        public class StairSettings
        {
            public int    Thickness      { get; set; } = 4;
            public float  NodeRadius     { get; set; } = 5f;
            public bool   LabelsEnabled  { get; set; } = true;
            public string Color          { get; set; } = "#339af0";
            public string EdgeColor      { get; set; } = "#74c0fc";
            public string OffsetColor    { get; set; } = "#d0ebff";
            public string SelectedColor  { get; set; } = "#ffd43b";
            public string LabelColor     { get; set; } = "#1c7ed6";
            public int    LabelFontSize  { get; set; } = 10;
        }

        public class PathSettings
        {
            public int    Thickness      { get; set; } = 4;
            public float  NodeRadius     { get; set; } = 5f;
            public bool   LabelsEnabled  { get; set; } = true;
            public string Color          { get; set; } = "#51cf66";
            public string EdgeColor      { get; set; } = "#8ce99a";
            public string OffsetColor    { get; set; } = "#b2f2bb";
            public string SelectedColor  { get; set; } = "#ffd43b";
            public string LabelColor     { get; set; } = "#37b24d";
            public int    LabelFontSize  { get; set; } = 10;
        }

        public class RampSettings
        {
            public int    Thickness      { get; set; } = 4;
            public float  NodeRadius     { get; set; } = 5f;
            public bool   LabelsEnabled  { get; set; } = true;
            public string Color          { get; set; } = "#9775fa";
            public string EdgeColor      { get; set; } = "#b197fc";
            public string OffsetColor    { get; set; } = "#e5dbff";
            public string KerbColor      { get; set; } = "#9775fa";
            public string SelectedColor  { get; set; } = "#ffd43b";
            public string LabelColor     { get; set; } = "#6741d9";
            public int    LabelFontSize  { get; set; } = 10;
            /// <summary>
            /// Stored as free text; this class does not check it against any list of presets.
            /// </summary>
            public string DefaultPreset  { get; set; } = "AU";
        }

        public class PromoteSettings
        {
            public bool   DeleteOriginals           { get; set; } = true;
            /// <summary>
            /// Not among the unit-converted fields, so the UI shows and returns this tolerance
            /// unchanged whatever the document unit.
            /// </summary>
            public double SimplificationTolerance   { get; set; } = 1.0;
        }

        public class LegalSettings
        {
            /// <summary>
            /// Empty means no accepted version. ResetDefaults keeps this section, ExportTo writes
            /// it as empty, and ImportFrom and ApplyFromUI take it from their input like any other
            /// section.
            /// </summary>
            public string TermsAcceptedVersion { get; set; } = "";
        }

        public class ExportSettings
        {
            // Content filters
            public bool IncludeMajorContours    { get; set; } = true;
            public bool IncludeMinorContours    { get; set; } = true;
            public bool IncludeCutFillAreas     { get; set; } = false;
            public bool IncludeContourLabels    { get; set; } = true;
            public bool IncludeSpotHeights      { get; set; } = true;
            public bool IncludeWalls            { get; set; } = true;
            public bool IncludeStairs           { get; set; } = true;
            public bool IncludeRamps            { get; set; } = true;
            public bool IncludePaths            { get; set; } = true;
            public bool IncludePads             { get; set; } = true;
            public bool IncludeBreaklines       { get; set; } = true;
            public bool IncludeHoles            { get; set; } = true;
            public bool IncludeMeshBoundary     { get; set; } = true;
            public bool IncludeCurveSpotHeights { get; set; } = true;
            /// <summary>
            /// CurveSpotHeightTolerance is not converted for the UI, unlike TextHeight and
            /// ContourLabelSpacing further down.
            /// </summary>
            public double CurveSpotHeightTolerance { get; set; } = 0.5;
            public double HatchAngleCut         { get; set; } = 0.0;
            public double HatchAngleFill        { get; set; } = 0.0;
            public bool IncludeWallRollouts       { get; set; } = false;
            public bool IncludeStairSections      { get; set; } = false;
            public bool IncludeRampSections       { get; set; } = false;
            public bool IncludePathSections       { get; set; } = false;

            // Appearance
            public short  ColorCut          { get; set; } = 150;
            /// <summary>
            /// ColorCut, ColorFill and the per-element indices below are shorts. A UI value outside
            /// the short range fails deserialisation, which ApplyFromUI logs before keeping the old
            /// settings.
            /// </summary>
            public short  ColorFill         { get; set; } = 10;
            public string HatchPatternCut        { get; set; } = "SOLID";
            public double HatchScaleCut          { get; set; } = 0.09;
            public string HatchPatternFill       { get; set; } = "SOLID";
            public double HatchScaleFill         { get; set; } = 0.09;
            /// <summary>
            /// TextHeight and ContourLabelSpacing are stored in metres and scaled for the UI. The
            /// line weights and hatch scales that follow pass through unchanged.
            /// </summary>
            public double TextHeight             { get; set; } = 0.2;
            public int    ContourSmoothing       { get; set; } = 0;
            public int    SpotHeightDecimals     { get; set; } = 2;
            public double ContourLabelSpacing    { get; set; } = 10.0;

            // Line weights (mm)
            public double LwMajorContour  { get; set; } = 0.35;
            public double LwMinorContour  { get; set; } = 0.13;
            public double LwContourText   { get; set; } = 0.13;
            public double LwSpotSymbol    { get; set; } = 0.25;
            public double LwSpotText      { get; set; } = 0.18;
            public double LwWall          { get; set; } = 0.35;
            public double LwStair         { get; set; } = 0.25;
            public double LwPath          { get; set; } = 0.25;
            public double LwPad           { get; set; } = 0.25;
            public double LwBreakline     { get; set; } = 0.18;
            public double LwHole          { get; set; } = 0.25;
            public double LwRamp          { get; set; } = 0.25;
            public double LwBoundary      { get; set; } = 0.35;

            // Per-element colors (ACI index)
            public short ColorMajorContour { get; set; } = 251;
            public short ColorMinorContour { get; set; } = 253;
            public short ColorContourText  { get; set; } = 251;
            public short ColorSpotSymbol   { get; set; } = 10;
            public short ColorSpotText     { get; set; } = 10;
            public short ColorWall         { get; set; } = 30;
            public short ColorStair        { get; set; } = 150;
            public short ColorPath         { get; set; } = 90;
            public short ColorPad          { get; set; } = 130;
            public short ColorBreakline    { get; set; } = 20;
            public short ColorHole         { get; set; } = 200;
            public short ColorRamp         { get; set; } = 180;
            public short ColorBoundary     { get; set; } = 250;

            // Hatch patterns
            public string HatchPatternWall  { get; set; } = "LINE";
            public double HatchScaleWall    { get; set; } = 0.09;
            public double HatchAngleWall    { get; set; } = 45.0;
            public string HatchPatternStair { get; set; } = "LINE";
            public double HatchScaleStair   { get; set; } = 0.09;
            public double HatchAngleStair   { get; set; } = 45.0;
            public string HatchPatternPath  { get; set; } = "NONE";
            public double HatchScalePath    { get; set; } = 0.09;
            public double HatchAnglePath    { get; set; } = 0.0;
            public string HatchPatternPad   { get; set; } = "DOTS";
            public double HatchScalePad     { get; set; } = 0.09;
            public double HatchAnglePad     { get; set; } = 0.0;
            public string HatchPatternHole  { get; set; } = "NET";
            public double HatchScaleHole    { get; set; } = 0.09;
            public double HatchAngleHole    { get; set; } = 0.0;
            public string HatchPatternRamp  { get; set; } = "NONE";
            public double HatchScaleRamp    { get; set; } = 0.09;
            public double HatchAngleRamp    { get; set; } = 0.0;

            // Material regions
            public bool SplitTerrainByMaterial     { get; set; } = true;
            public bool IncludeMaterialHatches     { get; set; } = true;
            public double MaterialHatchScaleMultiplier { get; set; } = 1.0;

            /// <summary>
            /// MemberwiseClone makes a shallow copy. Here that copy is independent because every
            /// member is a value type or an immutable string.
            /// </summary>
            public ExportSettings Clone() => (ExportSettings)MemberwiseClone();
        }

        public class RhinoExportSettings
        {
            // Content filters
            public bool IncludeTerrainMesh     { get; set; } = true;
            public bool IncludeMajorContours   { get; set; } = true;
            public bool IncludeMinorContours   { get; set; } = true;
            public bool IncludeContourLabels   { get; set; } = true;
            public bool IncludeSpotHeights     { get; set; } = true;
            public bool IncludeWalls           { get; set; } = true;
            public bool IncludeStairs          { get; set; } = true;
            public bool IncludePaths           { get; set; } = true;
            public bool IncludePads            { get; set; } = true;
            public bool IncludeBreaklines      { get; set; } = true;
            public bool IncludeHoles           { get; set; } = true;
            public bool IncludeRamps           { get; set; } = true;
            public bool IncludeGradingLabels   { get; set; } = false;
            public bool ExcludeUnderObjects    { get; set; } = true;

            // Per-element layer colors (hex)
            public string ColorTerrainMesh  { get; set; } = "#868e96";
            public string ColorMajorContour { get; set; } = "#087F5B";
            public string ColorMinorContour { get; set; } = "#0CA678";
            public string ColorContourText  { get; set; } = "#087F5B";
            public string ColorSpotHeight   { get; set; } = "#ff6b6b";
            public string ColorWall         { get; set; } = "#fcc419";
            public string ColorStair        { get; set; } = "#339af0";
            public string ColorPath         { get; set; } = "#51cf66";
            public string ColorPad          { get; set; } = "#94d82d";
            public string ColorBreakline    { get; set; } = "#ff922b";
            public string ColorHole         { get; set; } = "#cc5de8";
            public string ColorRamp         { get; set; } = "#9775fa";
            public string ColorGrading      { get; set; } = "#212529";

            /// <summary>
            /// Same shallow copy as ExportSettings.Clone; every member here is a bool or a string,
            /// so the copy shares no mutable state.
            /// </summary>
            public RhinoExportSettings Clone() => (RhinoExportSettings)MemberwiseClone();
        }

        public class IfcExportSettings
        {
            public bool IncludeTerrainMesh  { get; set; } = true;
            public bool IncludeWalls        { get; set; } = true;
            public bool IncludeStairs       { get; set; } = true;
            public bool IncludePaths        { get; set; } = true;
            public bool IncludeRamps        { get; set; } = true;
            public bool ExcludeUnderObjects { get; set; } = true;
            public bool SplitTerrainByMaterial { get; set; } = true;
            public bool UseIfc4x3           { get; set; } = false;
            public string ColorTerrain   { get; set; } = "#868e96";
            public string ColorWall      { get; set; } = "#fcc419";
            public string ColorStair     { get; set; } = "#339af0";
            public string ColorPath      { get; set; } = "#51cf66";
            public string ColorRamp      { get; set; } = "#9775fa";

            /// <summary>
            /// Shallow copy again; with only bools and strings as members, changes to the clone
            /// never reach the stored section.
            /// </summary>
            public IfcExportSettings Clone() => (IfcExportSettings)MemberwiseClone();
        }

        public class NakedEdgeSettings
        {
            public string Color     { get; set; } = "#80ced4da";
            public int    Thickness { get; set; } = 1;
        }

        public class GradeRange
        {
            /// <summary>
            /// Min and Max carry whatever unit the owning list uses: metres for the stair ranges,
            /// which are scaled for the UI, and unscaled values for the grading ranges. Nothing
            /// here checks that Min is below Max or that bands are contiguous.
            /// </summary>
            public double Min   { get; set; }
            public double Max   { get; set; }
            public string Color { get; set; } = "#69b578";
        }

        public class StairComplianceSettings
        {
            public string PalettePreset { get; set; } = "Classic";
            /// <summary>
            /// The defaults are five contiguous bands in metres, each ending where the next starts.
            /// In a millimetre document the UI sees the 0.150–0.175 band as 150–175.
            /// </summary>
            public List<GradeRange> RiserRanges { get; set; } = new List<GradeRange>
            {
                new GradeRange { Min = 0.050, Max = 0.100, Color = "#e87070" },
                new GradeRange { Min = 0.100, Max = 0.150, Color = "#f0d060" },
                new GradeRange { Min = 0.150, Max = 0.175, Color = "#69b578" },
                new GradeRange { Min = 0.175, Max = 0.220, Color = "#f0d060" },
                new GradeRange { Min = 0.220, Max = 0.300, Color = "#e87070" },
            };
            public List<GradeRange> TreadRanges { get; set; } = new List<GradeRange>
            {
                new GradeRange { Min = 0.050, Max = 0.250, Color = "#e87070" },
                new GradeRange { Min = 0.250, Max = 0.300, Color = "#f0d060" },
                new GradeRange { Min = 0.300, Max = 0.350, Color = "#69b578" },
                new GradeRange { Min = 0.350, Max = 0.420, Color = "#f0d060" },
                new GradeRange { Min = 0.420, Max = 0.600, Color = "#e87070" },
            };
        }

        public class GradingSettings
        {
            /// <summary>
            /// EdgeGradingMode is compared in ApplyFromUI; toggling it sets the display flag.
            /// </summary>
            public bool   EdgeGradingMode              { get; set; } = false;
            public bool   ShowCrossfall                { get; set; } = false;
            public bool   ArrowsEnabled                { get; set; } = true;
            public int    ArrowSize                    { get; set; } = 20;
            public double ArrowLength                  { get; set; } = 45.0;
            public bool   ShowLabels                   { get; set; } = true;
            public bool   PerspLabelsEnabled           { get; set; } = true;
            public bool   PerspArrowsEnabled           { get; set; } = true;
            public bool   PerspObjectLabelsEnabled     { get; set; } = true;
            public bool   PlanObjectLabelsEnabled      { get; set; } = true;
            public string LabelColor                   { get; set; } = "#212529";
            public int    LabelFontSize                { get; set; } = 10;
            public string PalettePreset                { get; set; } = "Classic";
            public double PlanMeshTransparency            { get; set; } = 0.5;
            public double MeshTransparency               { get; set; } = 0.0;
            /// <summary>
            /// ObjectLabelThreshold and GradingLabelThreshold are the only fields of this section
            /// scaled to document units for the UI. NodeDotMinScreenDistancePx, ArrowLength and
            /// ArrowSize pass through unchanged.
            /// </summary>
            public double ObjectLabelThreshold           { get; set; } = 60.0;
            public double GradingLabelThreshold          { get; set; } = 30.0;
            public double NodeDotMinScreenDistancePx     { get; set; } = 100.0;
            /// <summary>
            /// These ratio bands and the percent bands below are not unit-scaled. ApplyFromUI
            /// compares both lists with GradeRangesEqual to decide whether the display must
            /// refresh.
            /// </summary>
            public List<GradeRange> RatioRanges { get; set; } = new List<GradeRange>
            {
                new GradeRange { Min =   0,  Max =  14,  Color = "#e87070" },
                new GradeRange { Min =  14,  Max =  40,  Color = "#f0d060" },
                new GradeRange { Min =  40,  Max =  80,  Color = "#69b578" },
                new GradeRange { Min =  80,  Max = 100,  Color = "#f0d060" },
                new GradeRange { Min = 100,  Max = 120,  Color = "#e87070" },
            };
            /// <summary>
            /// The last default band ends at 25. NormalizeLoadedData raises a loaded last band that
            /// ends at 10 to this value.
            /// </summary>
            public List<GradeRange> PercentRanges { get; set; } = new List<GradeRange>
            {
                new GradeRange { Min =    0,   Max =    1,   Color = "#e87070" },
                new GradeRange { Min =    1,   Max = 1.25,   Color = "#f0d060" },
                new GradeRange { Min = 1.25,   Max =  2.5,   Color = "#69b578" },
                new GradeRange { Min =  2.5,   Max =    7,   Color = "#f0d060" },
                new GradeRange { Min =    7,   Max =   25,   Color = "#e87070" },
            };
        }

        // ------------------------------------------------------------------
        // File I/O
        // ------------------------------------------------------------------

        private static string GetSettingsFilePath()
        {
            // On macOS the folder is built from the user profile plus Library/Application Support;
            // elsewhere it is the ApplicationData special folder. The file is always
            // <folder>/LandArchGrade/settings.json, and SaveJson derives its .tmp and .bak names
            // from this path.
            string appData = RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
                : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return System.IO.Path.Combine(appData, "LandArchGrade", "settings.json");
        }

        /// <summary>Loads settings from disk, creating the file with defaults if absent.</summary>
        public void Load()
        {
            string settingsFile = GetSettingsFilePath();

            // With no file on disk, the current in-memory data is written so the next start finds
            // a file; on a first run that data is the defaults.
            if (!File.Exists(settingsFile))
            {
                Save();
                return;
            }

            // When TryLoadFrom returns true it has already replaced _data with the parsed and
            // normalised tree.
            if (TryLoadFrom(settingsFile, out string rawJson))
            {
                // Detect partial / out-of-date files by comparing re-serialised output.
                var normalized = JsonSerializer.Serialize(_data, _saveOptions);
                // The loaded data is re-serialised with the options Save uses. Any textual
                // difference causes a rewrite, for example properties missing from an older file
                // that were filled with defaults, a band changed by NormalizeLoadedData, or
                // different formatting. An identical file is left alone.
                if (!string.Equals(rawJson, normalized, StringComparison.Ordinal))
                    SaveJson(normalized);
                return;
            }

            // Main file corrupt — try the backup written during the last save.
            string bakPath = settingsFile + ".bak";
            // The .bak is the previous main file kept by File.Replace in SaveJson, so it holds the
            // settings as they were one save earlier. TryLoadFrom replaces _data only if the
            // backup parses.
            if (File.Exists(bakPath) && TryLoadFrom(bakPath, out _))
            {
                RhinoApp.WriteLine("[LandArchGrade] Restored settings from .bak after corrupt main file.");
                Save(); // write a fresh main file from the recovered data
                return;
            }

            // Reached when both files fail. _data keeps whatever it held before Load, and nothing
            // is written, so the unreadable main file stays on disk until the next Save replaces
            // it.
            RhinoApp.WriteLine("[LandArchGrade] Settings could not be loaded; using defaults.");
        }

        /// <summary>Attempts to load <paramref name="path"/>; returns true on success.</summary>
        private bool TryLoadFrom(string path, out string rawJson)
        {
            // rawJson is set only on success, so Load can compare the exact file text with the
            // re-serialised output.
            rawJson = null;
            try
            {
                string json = File.ReadAllText(path);
                // Default options are used, so property names must match the PascalCase names Save
                // writes. A file whose whole content is the JSON literal null returns false
                // without a log line.
                var loaded = JsonSerializer.Deserialize<SettingsData>(json);
                if (loaded != null)
                {
                    NormalizeLoadedData(loaded);
                    _data = loaded;
                    rawJson = json;
                    return true;
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                // Only JSON, I/O and access errors are logged and turned into false; any other
                // exception type propagates to the caller of Load.
                RhinoApp.WriteLine($"[LandArchGrade] Could not load settings from {System.IO.Path.GetFileName(path)}: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Migrates settings written by an earlier version to the current schema.
        /// Extends a last percent band that ends at 10 % so that it ends at 25 %.
        /// </summary>
        private static void NormalizeLoadedData(SettingsData data)
        {
            // Null-conditional access makes a tree with no Grading section or no PercentRanges
            // list a no-op. Example: a loaded last band of 7–10 becomes 7–25, while a last band
            // ending at 12 or at 10.001 is left unchanged.
            var p = data?.Grading?.PercentRanges;
            if (p != null && p.Count > 0)
            {
                var last = p[p.Count - 1];
                if (Math.Abs(last.Max - 10.0) < 1e-9)
                    last.Max = 25.0;
            }
        }

        /// <summary>
        /// Exports current settings to a user-specified path,
        /// clearing the legal acceptance so it never leaks to other users.
        /// </summary>
        public void ExportTo(string destPath)
        {
            try
            {
                // Temporarily clear legal acceptance so it can never be imported from a file
                string savedTerms = _data.Legal.TermsAcceptedVersion;
                // The finally below restores the value even if CreateDirectory or serialisation
                // throws, so only the written file carries the empty value.
                _data.Legal.TermsAcceptedVersion = "";

                string json;
                try
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destPath));
                    json = JsonSerializer.Serialize(_data, _saveOptions);
                }
                finally
                {
                    _data.Legal.TermsAcceptedVersion = savedTerms; // restore locally
                }
                // Written directly to the destination, not through the .tmp and .bak sequence
                // SaveJson uses for the settings file.
                File.WriteAllText(destPath, json);
                RhinoApp.WriteLine($"[LandArchGrade] Settings exported to: {destPath}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors are caught and logged; exceptions of other types,
                // such as argument errors from the path, propagate.
                RhinoApp.WriteLine($"[LandArchGrade] Could not export settings: {ex.Message}");
            }
        }

        /// <summary>Imports settings from a user-specified file and bumps Version.</summary>
        public void ImportFrom(string srcPath)
        {
            try
            {
                // Uses the same case-sensitive default options as Load, so files written by
                // ExportTo or Save read back. camelCase output like SerializeForUI's would bind no
                // properties and load as all defaults.
                var loaded = JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(srcPath));
                if (loaded != null)
                {
                    NormalizeLoadedData(loaded);
                    _data = loaded;
                    // Unlike Load, an import counts as a replacement, so Version is bumped and the
                    // new tree becomes the main settings file. The imported Legal section replaces
                    // the current one, so importing a file written by ExportTo leaves
                    // TermsAcceptedVersion empty.
                    _version++;
                    Save();
                    RhinoApp.WriteLine($"[LandArchGrade] Settings imported from: {srcPath}");
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                RhinoApp.WriteLine($"[LandArchGrade] Could not import settings: {ex.Message}");
            }
        }

        private class SettingsData
        {
            /// <summary>
            /// Shape of both the disk file and the UI payload. Every section starts with its
            /// defaults, so properties missing from the JSON keep default values, and unknown JSON
            /// properties are ignored.
            /// </summary>
            public GeneralSettings          General         { get; set; } = new GeneralSettings();
            public ContourSettings          Contour         { get; set; } = new ContourSettings();
            public BreakLineSettings        BreakLine       { get; set; } = new BreakLineSettings();
            public SpotHeightSettings       SpotHeight      { get; set; } = new SpotHeightSettings();
            public BoundarySettings         Boundary        { get; set; } = new BoundarySettings();
            public MaterialRegionSettings   MaterialRegion  { get; set; } = new MaterialRegionSettings();
            public HoleSettings             Hole            { get; set; } = new HoleSettings();
            public PadSettings              Pad             { get; set; } = new PadSettings();
            public WallSettings             Wall            { get; set; } = new WallSettings();
            public StairSettings            Stair           { get; set; } = new StairSettings();
            public PathSettings             Path            { get; set; } = new PathSettings();
            public RampSettings             Ramp            { get; set; } = new RampSettings();
            public NakedEdgeSettings        NakedEdge       { get; set; } = new NakedEdgeSettings();
            public GradingSettings          Grading         { get; set; } = new GradingSettings();
            public StairComplianceSettings  StairCompliance { get; set; } = new StairComplianceSettings();
            public PromoteSettings          Promote         { get; set; } = new PromoteSettings();
            public ExportSettings           Export          { get; set; } = new ExportSettings();
            public RhinoExportSettings      RhinoExport     { get; set; } = new RhinoExportSettings();
            public IfcExportSettings        IfcExport       { get; set; } = new IfcExportSettings();
            public LegalSettings            Legal           { get; set; } = new LegalSettings();
        }

        /// <summary>
        /// Compact camelCase output for the UI payload only; it never reaches disk.
        /// </summary>
        private static readonly JsonSerializerOptions _uiSerializeOptions   = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = false };
        /// <summary>
        /// Indented output with default naming, used by Save, ExportTo and the comparison in Load.
        /// Changing these options makes every existing file differ on its next Load, which triggers
        /// one rewrite.
        /// </summary>
        private static readonly JsonSerializerOptions _saveOptions          = new JsonSerializerOptions { WriteIndented = true };
        /// <summary>
        /// Case-insensitive reading, so the camelCase UI payload binds to the PascalCase
        /// properties.
        /// </summary>
        private static readonly JsonSerializerOptions _uiDeserializeOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Writes <paramref name="json"/> to disk atomically: writes to a .tmp file first,
        /// then uses File.Replace (or File.Move if no existing file) so a mid-write crash
        /// cannot leave a partial settings.json.  A .bak copy of the previous file is kept.
        /// </summary>
        private void SaveJson(string json)
        {
            // Every save targets the same path, so all callers share one .tmp and one .bak file
            // next to settings.json.
            string settingsFile = GetSettingsFilePath();
            try
            {
                // Creates the LandArchGrade folder on the first save; the call does nothing when
                // the folder already exists.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(settingsFile));

                string tmpFile = settingsFile + ".tmp";
                string bakFile = settingsFile + ".bak";

                // If this write fails, the catch below logs it and the existing settings.json is
                // not touched.
                File.WriteAllText(tmpFile, json);

                // File.Replace swaps the temporary file in and moves the previous settings.json to
                // .bak, the file Load falls back to. On the first save there is nothing to replace
                // or back up, so the temporary file is just renamed.
                if (File.Exists(settingsFile))
                    File.Replace(tmpFile, settingsFile, bakFile);
                else
                    File.Move(tmpFile, settingsFile);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors are logged. Save and every method that calls it carry
                // on with the in-memory data even when nothing reached disk.
                RhinoApp.WriteLine($"[LandArchGrade] Could not save settings: {ex.Message}");
            }
        }

        /// <summary>Persists the current in-memory settings to disk.</summary>
        public void Save() => SaveJson(JsonSerializer.Serialize(_data, _saveOptions));
    }
}
