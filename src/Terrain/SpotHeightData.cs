/*
 * Stores a label, a note and a hidden flag as Rhino user data on spot-height objects, and carries
 * them through object duplication and file save and load. OnDuplicate is the single copy path,
 * used both by Rhino and by CloneData. Write stores the three values, plus a version number, in an
 * ArchivableDictionary under StringTable keys. Read gets them back from the same keys and uses
 * defaults for any key that is missing.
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
    /// 标高点用户数据
    /// 存储标高点的标签、备注和隐藏状态
    /// </summary>
    [System.Runtime.InteropServices.Guid("22A2A4E8-C7B2-4228-9714-4C80AC6DA2FD")]
    public class SpotHeightData : UserData
    {
        #region Fields

        /// <summary>
        /// This value becomes both the dictionary's own version and the value stored under the
        /// version key.
        /// </summary>
        private const int DataVersion = 1;

        private string _label = string.Empty;
        private string _note = string.Empty;
        private bool _isHidden = false;

        #endregion

        #region Properties

        /// <summary>
        /// 标签
        /// </summary>
        public string Label
        {
            get => _label;
            set => _label = value;
        }

        /// <summary>
        /// 备注
        /// </summary>
        public string Note
        {
            get => _note;
            set => _note = value;
        }

        /// <summary>
        /// 是否隐藏
        /// </summary>
        public bool IsHidden
        {
            get => _isHidden;
            set => _isHidden = value;
        }

        #endregion

        #region Constructor

        public SpotHeightData()
        {
        }

        /// <summary>
        /// A call with no arguments binds to the parameterless constructor, because C# prefers the
        /// overload that needs no default arguments. That call leaves Label and Note as empty
        /// strings.
        /// </summary>
        public SpotHeightData(string label = "", string note = "")
        {
            Label = label;
            Note = note;
        }

        #endregion

        #region UserData Overrides

        public override string Description => StringTable.CachedString397();

        /// <summary>
        /// Returning true means the data is saved with the document every time, whatever its
        /// contents.
        /// </summary>
        public override bool ShouldWrite => true;

        internal SpotHeightData CloneData()
        {
            var copy = new SpotHeightData();
            // Reusing OnDuplicate keeps the fields that CloneData copies the same as the ones
            // Rhino copies when it duplicates an object.
            copy.OnDuplicate(this);
            return copy;
        }

        protected override void OnDuplicate(UserData source)
        {
            // A source of any other type is ignored, so the target keeps its current values.
            if (source is SpotHeightData other)
            {
                Label = other.Label;
                Note = other.Note;
                IsHidden = other.IsHidden;
            }
        }

        /// <summary>
        /// Returns false only when no dictionary can be read. An archive written without some keys
        /// still loads, with an empty Label and Note and IsHidden set to false.
        /// </summary>
        protected override bool Read(BinaryArchiveReader archive)
        {
            var dict = archive.ReadDictionary();
            if (dict == null)
                return false;

            int version = dict.GetInteger(StringTable.GetString316(), 0);
            Label = dict.GetString(StringTable.GetString317(), string.Empty);
            Note = dict.GetString(StringTable.GetString318(), string.Empty);
            IsHidden = dict.GetBool(StringTable.GetString319(), false);

            return true;
        }

        /// <summary>
        /// The key texts here must match the ones Read uses, or the saved values come back as
        /// defaults.
        /// </summary>
        protected override bool Write(BinaryArchiveWriter archive)
        {
            var dict = new ArchivableDictionary(DataVersion, StringTable.CachedString398());
            dict.Set(StringTable.GetString316(), DataVersion);
            dict.Set(StringTable.GetString317(), Label);
            dict.Set(StringTable.GetString318(), Note);
            dict.Set(StringTable.GetString319(), IsHidden);

            archive.WriteDictionary(dict);
            return true;
        }

        #endregion
    }
}
