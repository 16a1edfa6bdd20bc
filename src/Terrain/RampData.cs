/*
 * Holds ramp design parameters as Rhino user data attached to geometry, with a default for each
 * property. Copying goes through OnDuplicate, which Clone also reuses, so both copy the same set
 * of properties. Persistence stores the properties as entries of an ArchivableDictionary keyed by
 * strings from StringTable. Write puts in a schema version and each value, and Read takes each
 * back with a fallback default when a key is absent. Because ShouldWrite returns true, the data is
 * always offered for saving with its object.
 */
using App.Resources;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using System;
using System.Text;

namespace LandArchGrade.Terrain
{
    /// <summary>
    /// Stores ramp design parameters on geometry
    /// </summary>
    [System.Runtime.InteropServices.Guid("AD4E5F60-7182-A023-DEF0-123456789012")]
    public class RampData : UserData
    {
        // Schema version for forward compatibility
        private const int SchemaVersion = 7;

        /// <summary>
        /// Text properties start empty rather than null, and Read uses the same empty default when
        /// their keys are missing.
        /// </summary>
        private string profileName = string.Empty;
        public string ProfileName { get => profileName; set => profileName = value; }
        private string notes = string.Empty;
        public string Notes { get => notes; set => notes = value; }
        // Ramp parameters
        private bool includeStart = false;
        public bool IncludeStart { get => includeStart; set => includeStart = value; }
        private bool includeEnd = false;
        public bool IncludeEnd { get => includeEnd; set => includeEnd = value; }
        private double width = 1.0;
        public double Width { get => width; set => width = value; }
        private double rise = 0d;
        public double Rise { get => rise; set => rise = value; }
        private double maxGrade = 14.0;
        public double MaxGrade { get => maxGrade; set => maxGrade = value; }
        private double landingLength = 2.5;
        public double LandingLength { get => landingLength; set => landingLength = value; }
        private bool smooth = false;
        public bool Smooth { get => smooth; set => smooth = value; }
        private bool closed = false;
        public bool Closed { get => closed; set => closed = value; }
        private double slopeFactor = 1.2;
        public double SlopeFactor { get => slopeFactor; set => slopeFactor = value; }
        private bool reversed = false;
        public bool Reversed { get => reversed; set => reversed = value; }
        private double tolerance = 0.065;
        public double Tolerance { get => tolerance; set => tolerance = value; }
        private double offset = 0.15;
        public double Offset { get => offset; set => offset = value; }
        /// <summary>
        /// The default layer name comes from StringTable, matching the fallback Read uses when the
        /// layer key is missing.
        /// </summary>
        private string layer = StringTable.GetString370();
        public string Layer { get => layer; set => layer = value; }
        private string material = null;
        public string Material { get => material; set => material = value; }
        private double radius = 9.0;
        public double Radius { get => radius; set => radius = value; }
        private double margin = 0d;
        public double Margin { get => margin; set => margin = value; }

        /// <summary>
        /// Builds the copy by running OnDuplicate on a fresh instance, so it gets exactly the
        /// properties listed there; a property not copied in OnDuplicate would keep its default in
        /// the clone.
        /// </summary>
        internal RampData Clone()
        {
            var clone = new RampData();
            clone.OnDuplicate(this);
            return clone;
        }

        /// <summary>
        /// Copies each property, including Enabled, from another RampData; a source of any other
        /// type leaves this instance unchanged.
        /// </summary>
        protected override void OnDuplicate(UserData source)
        {
            if (source is RampData other)
            {
                ProfileName = other.ProfileName;
                Notes = other.Notes;
                IncludeStart = other.IncludeStart;
                IncludeEnd = other.IncludeEnd;
                Width = other.Width;
                Rise = other.Rise;
                MaxGrade = other.MaxGrade;
                LandingLength = other.LandingLength;
                Smooth = other.Smooth;
                Closed = other.Closed;
                SlopeFactor = other.SlopeFactor;
                Reversed = other.Reversed;
                Tolerance = other.Tolerance;
                Offset = other.Offset;
                Layer = other.Layer;
                Material = other.Material;
                Radius = other.Radius;
                Margin = other.Margin;
                Enabled = other.Enabled;
            }
        }

        /// <summary>
        /// Returns zero for an open ramp; for a closed one it scales the slope by SlopeFactor, so
        /// with the default 1.2 a slope of 5 gives 6.
        /// </summary>
        public double ScaledSlope(double slope)
        {
            if (!Closed)
            {
                return 0;
            }

            return SlopeFactor * slope;
        }

        public override string Description => StringTable.GetString371();

        public override bool ShouldWrite => true;

        private bool enabled = true;
        public bool Enabled { get => enabled; set => enabled = value; }

        /// <summary>
        /// Reads the dictionary written by Write. A null dictionary makes the read fail, while each
        /// missing key falls back to a literal default, so archives lacking some keys still load.
        /// </summary>
        protected override bool Read(Rhino.FileIO.BinaryArchiveReader archive)
        {
            var dict = archive.ReadDictionary();
            if (dict == null) return false;

            int version = dict.GetInteger(StringTable.GetString316(), 0);

            ProfileName = dict.GetString(StringTable.GetString317(), string.Empty);
            Notes = dict.GetString(StringTable.GetString318(), string.Empty);
            IncludeStart = dict.GetBool(StringTable.GetString319(), false);
            IncludeEnd = dict.GetBool(StringTable.GetString320(), false);
            Width = dict.GetDouble(StringTable.GetString372(), 1.0);
            // Rise is taken from the first key, failing that from a second key, or else zero, so a
            // value stored under either key is read.
            Rise = dict.GetDouble(StringTable.GetString346(),
                dict.GetDouble(StringTable.GetString347(), 0));
            MaxGrade = dict.GetDouble(StringTable.CachedString373(), 14.0);
            LandingLength = dict.GetDouble(StringTable.CachedString374(), 2.5);
            Smooth = dict.GetBool(StringTable.GetString352(), false);
            Closed = dict.GetBool(StringTable.CachedString375(), false);
            SlopeFactor = dict.GetDouble(StringTable.CachedString376(), 1.2);
            Reversed = dict.GetBool(StringTable.CachedString377(), false);
            Tolerance = dict.GetDouble(StringTable.CachedString378(), 0.065);
            Offset = dict.GetDouble(StringTable.GetString348(), 0.3);
            Layer = dict.GetString(StringTable.CachedString379(), StringTable.GetString370());
            // Material may be absent because Write skips it when null; the null default here
            // restores that state.
            Material = dict.GetString(StringTable.CachedString380(), null);
            Radius = dict.GetDouble(
                StringTable.CachedString381(), 9.0);
            Margin = dict.GetDouble(
                StringTable.CachedString382(), 0d);
            Enabled = dict.GetBool(StringTable.CachedString383(), true);
            return true;
        }

        protected override bool Write(Rhino.FileIO.BinaryArchiveWriter archive)
        {
            // The dictionary carries SchemaVersion and a name from StringTable; the version is
            // also stored as its own entry below.
            var dict = new Rhino.Collections.ArchivableDictionary(SchemaVersion, StringTable.CachedString384());

            dict.Set(StringTable.GetString316(), SchemaVersion);
            dict.Set(StringTable.GetString317(), ProfileName);
            dict.Set(StringTable.GetString318(), Notes);
            dict.Set(StringTable.GetString319(), IncludeStart);
            dict.Set(StringTable.GetString320(), IncludeEnd);
            dict.Set(StringTable.GetString372(), Width);
            // Rise is written only under the first of the two keys Read accepts.
            dict.Set(StringTable.GetString346(), Rise);
            dict.Set(StringTable.CachedString373(), MaxGrade);
            dict.Set(StringTable.CachedString374(), LandingLength);
            dict.Set(StringTable.GetString352(), Smooth);
            dict.Set(StringTable.CachedString375(), Closed);
            dict.Set(StringTable.CachedString376(), SlopeFactor);
            dict.Set(StringTable.CachedString377(), Reversed);
            dict.Set(StringTable.CachedString378(), Tolerance);
            dict.Set(StringTable.GetString348(), Offset);
            dict.Set(StringTable.CachedString379(), Layer);
            // A null Material is recorded by leaving the key out and is read back as null.
            if (Material != null) dict.Set(StringTable.CachedString380(), Material);
            dict.Set(StringTable.CachedString381(), Radius);
            dict.Set(StringTable.CachedString382(), Margin);
            dict.Set(StringTable.CachedString383(), Enabled);

            // The whole record goes into the archive as one dictionary, and Write reports success
            // once it is written.
            archive.WriteDictionary(dict);
            return true;
        }
    }
}
