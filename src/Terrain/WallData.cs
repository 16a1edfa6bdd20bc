/*
 * Holds per-wall settings and geometry arrays as Rhino user data and saves them through an
 * ArchivableDictionary. Write stores every scalar field and the version, and stores each array as
 * a comma-separated string only when it is non-empty. Read reverses this and falls back to
 * defaults for missing keys. Data with no version has its three size fields scaled by the
 * document-to-meters factor. Data older than version 3 that carries a profile or path is flagged
 * for rebuild. Write always stamps CurrentVersion, so a migrated wall is not rescaled after it is
 * saved and reopened.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using App.Contours;
using App.Resources;
using LandArchGrade.Settings;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;

namespace LandArchGrade.Terrain
{
    /// <summary>
    /// Per-wall metadata, stored as UserData. Size fields of legacy
    /// data are converted with the live DocumentToMetersScale on first read.
    /// </summary>
    [Guid("7A2B3C4D-5E6F-7890-ABCD-EF1234567891")]
    public class WallData : UserData
    {
        // Reads gate on this; missing / 0 means legacy data and
        // triggers migration on first read.
        private const int CurrentVersion = 4;

        /// <summary>
        /// These are the starting values for a newly constructed wall only. Read replaces every
        /// scalar with its own fallbacks, for example height 0.6 and IsInterior false when the keys
        /// are missing.
        /// </summary>
        private string _materialName = string.Empty;
        private string _textureName = string.Empty;
        private double _wallThickness = 0.15;
        private double _wallHeight = 0.3;
        private double _offset = 0.1;
        private bool _isVisible = true;
        private bool _isInterior = true;
        private bool _hasStartCap;
        private bool _hasEndCap;
        private bool _isCurved = true;
        private bool _isClosed;
        /// <summary>
        /// Profile and Path are flat lists of doubles, stored as comma-separated text. Null means
        /// the list is absent. An empty array is not written, so it reads back as null.
        /// </summary>
        private double[] _profile;
        private double[] _path;
        private int[] _pointIndices;
        private int[] _segmentIndices;
        private int[] _faceIndices;
        // Set on read when legacy data carrying a profile was loaded.
        // Not serialized.
        private bool _needsRebuild;

        public string MaterialName { get => _materialName; set => _materialName = value; }
        public string TextureName { get => _textureName; set => _textureName = value; }
        public double WallThickness { get => _wallThickness; set => _wallThickness = value; }
        public double WallHeight { get => _wallHeight; set => _wallHeight = value; }
        public double Offset { get => _offset; set => _offset = value; }
        public bool IsVisible { get => _isVisible; set => _isVisible = value; }
        public bool IsInterior { get => _isInterior; set => _isInterior = value; }
        public bool HasStartCap { get => _hasStartCap; set => _hasStartCap = value; }
        public bool HasEndCap { get => _hasEndCap; set => _hasEndCap = value; }
        public bool IsCurved { get => _isCurved; set => _isCurved = value; }
        public bool IsClosed { get => _isClosed; set => _isClosed = value; }
        public double[] Profile { get => _profile; set => _profile = value; }
        public double[] Path { get => _path; set => _path = value; }
        public int[] PointIndices { get => _pointIndices; set => _pointIndices = value; }
        public int[] SegmentIndices { get => _segmentIndices; set => _segmentIndices = value; }
        public int[] FaceIndices { get => _faceIndices; set => _faceIndices = value; }
        internal bool NeedsRebuild { get => _needsRebuild; set => _needsRebuild = value; }

        public WallData() { }

        public override string Description => StringTable.CachedString408();
        /// <summary>
        /// Returning true means the data is saved with the object every time the document is
        /// written.
        /// </summary>
        public override bool ShouldWrite => true;

        /// <summary>
        /// The fresh instance starts with null arrays, so after OnDuplicate it holds the source's
        /// scalar values and its own copies of every non-null array.
        /// </summary>
        internal WallData CloneWall()
        {
            var clone = new WallData();
            clone.OnDuplicate(this);
            return clone;
        }

        protected override void OnDuplicate(UserData source)
        {
            if (source is WallData w)
            {
                MaterialName = w.MaterialName;
                TextureName = w.TextureName;
                WallThickness = w.WallThickness;
                WallHeight = w.WallHeight;
                Offset = w.Offset;
                IsVisible = w.IsVisible;
                IsInterior = w.IsInterior;
                HasStartCap = w.HasStartCap;
                HasEndCap = w.HasEndCap;
                IsCurved = w.IsCurved;
                IsClosed = w.IsClosed;

                // Arrays are cloned so that edits to the copy's arrays do not reach the source's
                // arrays.
                if (w.Profile != null) Profile = (double[])w.Profile.Clone();
                if (w.Path != null) Path = (double[])w.Path.Clone();
                PointIndices = w.PointIndices != null ? (int[])w.PointIndices.Clone() : null;
                SegmentIndices = w.SegmentIndices != null ? (int[])w.SegmentIndices.Clone() : null;
                FaceIndices = w.FaceIndices != null ? (int[])w.FaceIndices.Clone() : null;
            }
        }

        protected override bool Read(BinaryArchiveReader archive)
        {
            // A missing dictionary makes the read fail before any field is assigned, so the object
            // keeps its current values.
            ArchivableDictionary dict = archive.ReadDictionary();
            if (dict == null) return false;

            MaterialName = dict.GetString(StringTable.GetString317(), string.Empty);
            TextureName = dict.GetString(StringTable.GetString318(), string.Empty);
            WallHeight = dict.GetDouble(StringTable.CachedString409(), 0.6);
            // Thickness falls back to the height key and then to WallHeight. An archive with
            // height 0.5 and no thickness key gives a thickness of 0.5. With neither key, both
            // become 0.6.
            WallThickness = dict.GetDouble(StringTable.CachedString410(), dict.GetDouble(StringTable.CachedString409(), WallHeight));
            Offset = dict.GetDouble(StringTable.CachedString411(), 0.0);
            IsVisible = dict.GetBool(StringTable.CachedString412(), true);
            IsInterior = dict.GetBool(StringTable.CachedString413(), false);
            HasStartCap = dict.GetBool(StringTable.GetString319(), false);
            HasEndCap = dict.GetBool(StringTable.GetString320(), false);
            IsCurved = dict.GetBool(StringTable.CachedString414(), false);
            IsClosed = dict.GetBool(StringTable.CachedString415(), false);

            // A malformed list sets the whole array to null rather than keeping the values parsed
            // so far.
            Profile = ParseArray(dict.GetString(StringTable.CachedString416(), null), StringTable.CachedString416());
            Path = ParseArray(dict.GetString(StringTable.CachedString417(), null), StringTable.CachedString417());

            // Legacy data has its size fields scaled by the
            // doc-to-meters factor on first read.
            int storedVersion = dict.GetInteger(StringTable.GetString316(), 0);
            // Only a missing or zero version triggers scaling. For example, with a factor of 0.001
            // a stored thickness of 150 becomes 0.15. Versions 1 and above are left unscaled.
            if (storedVersion == 0)
            {
                double toMeters = PluginSettings.DocToMetersScale();
                WallThickness     *= toMeters;
                WallHeight        *= toMeters;
                Offset            *= toMeters;
            }
            // Version 0 data also passes this check, so an unversioned wall with geometry is both
            // rescaled and flagged.
            if (storedVersion < 3)
            {
                if (Profile != null || Path != null)
                    NeedsRebuild = true;
            }

            string rowCostStr = dict.GetString(StringTable.CachedString418(), null);
            // An absent or empty string leaves the index array as it was instead of clearing it.
            if (!string.IsNullOrEmpty(rowCostStr)) PointIndices = Sequences.ParseIntList(rowCostStr);

            string nlCostStr = dict.GetString(StringTable.CachedString419(), null);
            if (!string.IsNullOrEmpty(nlCostStr)) SegmentIndices = Sequences.ParseIntList(nlCostStr);

            string rigidCostStr = dict.GetString(StringTable.CachedString420(), null);
            if (!string.IsNullOrEmpty(rigidCostStr)) FaceIndices = Sequences.ParseIntList(rigidCostStr);

            return true;
        }

        private static double[] ParseArray(string str, string keyName)
        {
            // Null or empty input means the key was absent from the dictionary.
            if (string.IsNullOrEmpty(str)) return null;
            string[] parts = str.Split(',');
            double[] arr = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                // Parsing uses the invariant culture, so a dot is the decimal point in any locale.
                // NumberStyles.Float accepts spaces around a value, but an empty part, as in
                // "1,,2", fails.
                if (!double.TryParse(parts[i], NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out arr[i]))
                {
                    // The failing key and token are written to the Rhino command line before the
                    // method gives up.
                    RhinoApp.WriteLine(
                        StringTable.CachedString421()
                        + keyName
                        + StringTable.CachedString422()
                        + parts[i]
                        + StringTable.CachedString423()
                        + StringTable.CachedString424());
                    return null;
                }
            }
            return arr;
        }

        protected override bool Write(BinaryArchiveWriter archive)
        {
            // The version goes both into the dictionary header and under its own key, but Read
            // checks only the key.
            const int version = CurrentVersion;
            ArchivableDictionary dict = new ArchivableDictionary(version, StringTable.CachedString425());

            dict.Set(StringTable.GetString316(), version);
            dict.Set(StringTable.GetString317(), MaterialName);
            dict.Set(StringTable.GetString318(), TextureName);
            dict.Set(StringTable.CachedString410(), WallThickness);
            dict.Set(StringTable.CachedString409(), WallHeight);
            dict.Set(StringTable.CachedString411(), Offset);
            dict.Set(StringTable.CachedString412(), IsVisible);
            dict.Set(StringTable.CachedString413(), IsInterior);
            dict.Set(StringTable.GetString319(), HasStartCap);
            dict.Set(StringTable.GetString320(), HasEndCap);
            dict.Set(StringTable.CachedString414(), IsCurved);
            dict.Set(StringTable.CachedString415(), IsClosed);

            // Null and zero-length arrays are both omitted here, so both read back as null.
            if (Profile != null && Profile.Length > 0)
                dict.Set(StringTable.CachedString416(), Sequences.FormatDoubleList(Profile));
            if (Path != null && Path.Length > 0)
                dict.Set(StringTable.CachedString417(), Sequences.FormatDoubleList(Path));
            if (PointIndices != null && PointIndices.Length > 0)
                dict.Set(StringTable.CachedString418(), Sequences.FormatIntList(PointIndices));
            if (SegmentIndices != null && SegmentIndices.Length > 0)
                dict.Set(StringTable.CachedString419(), Sequences.FormatIntList(SegmentIndices));
            if (FaceIndices != null && FaceIndices.Length > 0)
                dict.Set(StringTable.CachedString420(), Sequences.FormatIntList(FaceIndices));

            archive.WriteDictionary(dict);
            return true;
        }
    }
}
