// Stand-in for RhinoCommon (Rhino's API): Rhino.DocObjects.Custom.UserData and UserDataList, the plug-in
// data attached to geometry. Duplicating geometry copies each item through its class's OnDuplicate.
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino.DocObjects.Custom
{
    public abstract class UserData
    {
        internal CommonObject Owner;

        protected UserData() { }

        public virtual string Description => GetType().Name;
        public virtual bool ShouldWrite => false;

        protected virtual void OnDuplicate(UserData source) { }
        protected virtual bool Read(BinaryArchiveReader archive) => true;
        protected virtual bool Write(BinaryArchiveWriter archive) => true;

        internal void DuplicateFrom(UserData source) => OnDuplicate(source);
        internal bool ReadFrom(BinaryArchiveReader archive) => Read(archive);
        internal bool WriteTo(BinaryArchiveWriter archive) => Write(archive);
    }

    public class UserDataList : System.Collections.Generic.IEnumerable<UserData>
    {
        readonly CommonObject m_owner;
        internal readonly List<UserData> Items = new();

        internal UserDataList(CommonObject owner) { m_owner = owner; }

        /// <summary>Attaches the item; fails if it is attached elsewhere or an item of its class is already here.</summary>
        public bool Add(UserData userdata)
        {
            if (userdata == null || userdata.Owner != null || Find(userdata.GetType()) != null) return false;
            userdata.Owner = m_owner;
            Items.Add(userdata);
            return true;
        }

        public UserData Find(Type userdataType) => Items.Find(u => u.GetType() == userdataType);

        public IEnumerator<UserData> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => Items.GetEnumerator();

        public bool Remove(UserData userdata)
        {
            if (!Items.Remove(userdata)) return false;
            userdata.Owner = null;
            return true;
        }

        /// <summary>Adds to target a new instance of each item's class, filled by its OnDuplicate.</summary>
        internal void CopyTo(UserDataList target)
        {
            foreach (var item in Items)
            {
                var copy = (UserData)Activator.CreateInstance(item.GetType(), nonPublic: true);
                copy.DuplicateFrom(item);
                target.Add(copy);
            }
        }
    }
}
