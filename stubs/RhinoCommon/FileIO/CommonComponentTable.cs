// Stand-in for RhinoCommon (Rhino's API): Rhino.FileIO.CommonComponentTable<T>, the enumerable base of
// the document's object table.
using System.Collections;

namespace Rhino.FileIO
{
    public abstract class CommonComponentTable<T> : IEnumerable<T>
    {
        internal abstract IEnumerable<T> Items { get; }

        /// <summary>Enumerates a snapshot, so the table may change while it is walked.</summary>
        public IEnumerator<T> GetEnumerator() => Items.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
