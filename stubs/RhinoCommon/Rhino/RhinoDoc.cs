// Stand-in for RhinoCommon (Rhino's API): Rhino.RhinoDoc, an in-memory document with its tables,
// undo records and the object/selection/document events.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public class RhinoDoc
    {
        static uint s_lastSerial;
        uint m_undoSerial, m_openUndo;
        /// <summary>
        /// Only the descriptions are kept here and no change is recorded with them, so nothing in
        /// this stub can be undone, unlike Rhino, whose undo records hold the changes made while
        /// they are open.
        /// </summary>
        internal readonly List<string> UndoRecords = new();

        RhinoDoc()
        {
            RuntimeSerialNumber = ++s_lastSerial;
            Objects = new ObjectTable(this);
            Layers = new LayerTable();
            Strings = new StringTable();
            Views = new ViewTable(this);
        }

        /// <summary>Creates an empty document and makes it the active one.</summary>
        public static RhinoDoc Create(string modelTemplateFileName) => ActiveDoc = new RhinoDoc();

        public static RhinoDoc ActiveDoc { get; private set; }

        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        /// <summary>Raised when an undo brings a deleted object back; this document keeps no undo history, so it never is.</summary>
#pragma warning disable CS0067
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
#pragma warning restore CS0067
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
        public static event EventHandler<DocumentEventArgs> CloseDocument;

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public StringTable Strings { get; }
        public ViewTable Views { get; }
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180.0;
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Meters;
        public string Name { get; set; } = "";
        public uint RuntimeSerialNumber { get; }

        public uint BeginUndoRecord(string description)
        {
            if (m_openUndo != 0) return 0;
            UndoRecords.Add(description);
            return m_openUndo = ++m_undoSerial;
        }

        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (undoRecordSerialNumber == 0 || undoRecordSerialNumber != m_openUndo) return false;
            m_openUndo = 0;
            return true;
        }

        /// <summary>Closes the document: closes its panels and raises CloseDocument.</summary>
        internal void Close()
        {
            UI.Panels.CloseAll(RuntimeSerialNumber);
            CloseDocument?.Invoke(this, new DocumentEventArgs(this));
            if (ActiveDoc == this) ActiveDoc = null;
        }

        internal void OnAdd(RhinoObject obj) => AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
        internal void OnDelete(RhinoObject obj) => DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
        internal void OnModifyAttributes(RhinoObject obj) => ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(obj));

        internal void OnReplace(RhinoObject oldObject, RhinoObject newObject)
        {
            ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(oldObject, newObject));
            OnDelete(oldObject);
            OnAdd(newObject);
        }

        internal void OnSelect(RhinoObject obj, bool selected) =>
            (selected ? SelectObjects : DeselectObjects)?.Invoke(this, new RhinoObjectSelectionEventArgs(this, selected, obj));

        internal void OnDeselectAll(int count) =>
            DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs(this, count));
    }

    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
        public uint DocumentSerialNumber => Document.RuntimeSerialNumber;
    }
}
