/*
 * Stores stair parameters as Rhino user data on an object: name, material, riser height, width,
 * landing, length, tread depth, and flags for enabled, handrail and stringer. OnDuplicate copies
 * all ten values and is shared by Rhino duplication and CloneData. Write packs the values, plus a
 * version, into an ArchivableDictionary under StringTable keys. Read reverses this, and any key
 * that is missing falls back to the same defaults the fields start with. The result is that partly
 * written archives load to the same values as a fresh StairData. The name, material and handrail
 * keys use the same StringTable entries as SpotHeightData's label, note and hidden keys, but each
 * class writes its own dictionary.
 */
using System;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;
using Rhino.Collections;
using App.Resources;

namespace LandArchGrade.Terrain
{
    /// <summary>
    /// 台阶用户数据
    /// 存储台阶参数：名称、材质、踢面高度、宽度、平台、长度、踏面深度等
    /// </summary>
    [System.Runtime.InteropServices.Guid("8B3C4D5E-6F70-8901-BCDE-F12345678902")]
    public class StairData : UserData
    {
        #region Constants

        /// <summary>
        /// This value is written both as the dictionary version and under the version key.
        /// </summary>
        private const int DataVersion = 1;

        #endregion

        #region Fields

        private string _name = string.Empty;
        private string _material = string.Empty;
        /// <summary>
        /// These starting values match the fallbacks in Read. If one is changed here without the
        /// other, a new object and one loaded from an incomplete archive would differ.
        /// </summary>
        private double _riserHeight = 0.15;
        private double _width = 1.2;
        private double _landing = 0.0;
        private double _length = 0.0;
        private bool _isEnabled = true;
        private double _treadDepth = 0.3;
        private bool _hasHandrail = false;
        private bool _hasStringer = false;

        #endregion

        #region Properties

        /// <summary>名称</summary>
        public string Name
        {
            get => _name;
            set => _name = value;
        }

        /// <summary>材质</summary>
        public string Material
        {
            get => _material;
            set => _material = value;
        }

        /// <summary>踢面高度</summary>
        public double RiserHeight
        {
            get => _riserHeight;
            set => _riserHeight = value;
        }

        /// <summary>台阶宽度</summary>
        public double Width
        {
            get => _width;
            set => _width = value;
        }

        /// <summary>平台</summary>
        public double Landing
        {
            get => _landing;
            set => _landing = value;
        }

        /// <summary>长度</summary>
        public double Length
        {
            get => _length;
            set => _length = value;
        }

        /// <summary>是否启用</summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set => _isEnabled = value;
        }

        /// <summary>踏面深度</summary>
        public double TreadDepth
        {
            get => _treadDepth;
            set => _treadDepth = value;
        }

        /// <summary>是否有扶手</summary>
        public bool HasHandrail
        {
            get => _hasHandrail;
            set => _hasHandrail = value;
        }

        /// <summary>是否有梯梁</summary>
        public bool HasStringer
        {
            get => _hasStringer;
            set => _hasStringer = value;
        }

        #endregion

        #region Constructor

        public StairData()
        {
        }
        #endregion

        #region UserData Overrides

        public override string Description => StringTable.CachedString401();

        public override bool ShouldWrite => true;

        /// <summary>
        /// Builds the copy through OnDuplicate, so CloneData and Rhino's own duplication always
        /// copy the same set of fields.
        /// </summary>
        internal StairData CloneData()
        {
            var copy = new StairData();
            copy.OnDuplicate(this);
            return copy;
        }

        /// <summary>
        /// All ten stored values are copied. When a field is added, it must also be copied here, or
        /// duplicates will reset it to its starting value. A source of another type is ignored.
        /// </summary>
        protected override void OnDuplicate(UserData source)
        {
            if (source is StairData other)
            {
                Name = other.Name;
                Material = other.Material;
                RiserHeight = other.RiserHeight;
                Width = other.Width;
                Length = other.Length;
                Landing = other.Landing;
                TreadDepth = other.TreadDepth;
                IsEnabled = other.IsEnabled;
                HasHandrail = other.HasHandrail;
                HasStringer = other.HasStringer;
            }
        }

        /// <summary>
        /// Returns false only when no dictionary can be read. Each value that is missing takes the
        /// same default as its field initializer, for example 0.15 for RiserHeight and 0.3 for
        /// TreadDepth.
        /// </summary>
        protected override bool Read(BinaryArchiveReader archive)
        {
            var dict = archive.ReadDictionary();
            if (dict == null)
                return false;

            int version = dict.GetInteger(StringTable.GetString316(), 0);
            Name = dict.GetString(StringTable.GetString317(), string.Empty);
            Material = dict.GetString(StringTable.GetString318(), string.Empty);
            RiserHeight = dict.GetDouble(StringTable.CachedString402(), 0.15);
            Width = dict.GetDouble(StringTable.CachedString403(), 1.2);
            // Reads Length in two steps. The GetString346 key is tried first, then the
            // GetString347 key, then 0.0. Write stores Length only under the first key, so an
            // archive that held it under the second key moves it to the first after one load and
            // save.
            Length = dict.GetDouble(StringTable.GetString346(), dict.GetDouble(StringTable.GetString347(), 0.0));
            Landing = dict.GetDouble(StringTable.CachedString404(), 0.0);
            TreadDepth = dict.GetDouble(StringTable.GetString348(), 0.3);
            IsEnabled = dict.GetBool(StringTable.CachedString405(), true);
            HasHandrail = dict.GetBool(StringTable.GetString319(), false);
            HasStringer = dict.GetBool(StringTable.GetString320(), false);
            return true;
        }

        protected override bool Write(BinaryArchiveWriter archive)
        {
            // The key texts must match the ones in Read one for one. Length is written only under
            // the GetString346 key.
            var dict = new ArchivableDictionary(DataVersion, StringTable.CachedString406());
            dict.Set(StringTable.GetString316(), DataVersion);
            dict.Set(StringTable.GetString317(), Name);
            dict.Set(StringTable.GetString318(), Material);
            dict.Set(StringTable.CachedString402(), RiserHeight);
            dict.Set(StringTable.CachedString403(), Width);
            dict.Set(StringTable.GetString346(), Length);
            dict.Set(StringTable.CachedString404(), Landing);
            dict.Set(StringTable.GetString348(), TreadDepth);
            dict.Set(StringTable.CachedString405(), IsEnabled);
            dict.Set(StringTable.GetString319(), HasHandrail);
            dict.Set(StringTable.GetString320(), HasStringer);

            // Everything is written as a single dictionary, and Read expects exactly one
            // dictionary in return.
            archive.WriteDictionary(dict);
            return true;
        }

        #endregion
    }
}
