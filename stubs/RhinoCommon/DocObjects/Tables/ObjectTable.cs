// Stand-in for RhinoCommon (Rhino's API): Rhino.DocObjects.Tables.ObjectTable, the document's objects in
// memory. Added geometry is copied (with its user data), as Rhino does; changes raise the RhinoDoc events.
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : CommonComponentTable<RhinoObject>
    {
        readonly RhinoDoc m_doc;
        readonly List<RhinoObject> m_objects = new();

        internal ObjectTable(RhinoDoc doc) { m_doc = doc; }

        internal override IEnumerable<RhinoObject> Items => m_objects;

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null) return Guid.Empty;
            var obj = new RhinoObject(m_doc, Guid.NewGuid(), geometry.Duplicate(), (attributes ?? new ObjectAttributes()).Duplicate());
            m_objects.Add(obj);
            m_doc.OnAdd(obj);
            return obj.Id;
        }

        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);
        public Guid AddMesh(Mesh mesh) => Add(mesh, null);
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(mesh, attributes);
        public Guid AddTextDot(TextDot dot, ObjectAttributes attributes) => Add(dot, attributes);

        public RhinoObject FindId(Guid id) => m_objects.Find(o => o.Id == id);
        public RhinoObject Find(Guid id) => FindId(id);

        /// <summary>Deletes an object; locked objects are not deleted.</summary>
        public bool Delete(Guid objectId, bool quiet)
        {
            var obj = FindId(objectId);
            if (obj == null || obj.Attributes.Mode == ObjectMode.Locked) return false;
            obj.Select(false);
            m_objects.Remove(obj);
            m_doc.OnDelete(obj);
            return true;
        }

        public bool Delete(ObjRef objref, bool quiet) => Delete(objref.ObjectId, quiet);

        /// <summary>Replaces an object's geometry by a copy of curve, keeping its id and attributes.</summary>
        public bool Replace(ObjRef objref, Curve curve) => curve != null && ReplaceGeometry(objref.ObjectId, curve.Duplicate()) != null;

        RhinoObject ReplaceGeometry(Guid id, GeometryBase geometry)
        {
            var old = FindId(id);
            if (old == null || old.Attributes.Mode == ObjectMode.Locked) return null;
            var obj = new RhinoObject(m_doc, id, geometry, old.Attributes) { SelectedState = old.SelectedState };
            m_objects[m_objects.IndexOf(old)] = obj;
            m_doc.OnReplace(old, obj);
            return obj;
        }

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            var target = obj == null ? null : FindId(obj.Id);
            if (target == null || newAttributes == null) return false;
            target.Attributes = newAttributes.Duplicate();
            if (target.Attributes.Mode != ObjectMode.Normal) target.Select(false);
            m_doc.OnModifyAttributes(target);
            return true;
        }

        /// <summary>Moves a copy of the object's geometry; replaces the object or adds the copy.</summary>
        public Guid Transform(ObjRef objref, Transform xform, bool deleteOriginal)
        {
            var obj = objref.Object();
            if (obj == null) return Guid.Empty;
            var geometry = obj.Geometry.Duplicate();
            if (!geometry.Transform(xform)) return Guid.Empty;
            if (!deleteOriginal) return Add(geometry, obj.Attributes);
            return ReplaceGeometry(obj.Id, geometry)?.Id ?? Guid.Empty;
        }

        public bool Unlock(Guid objectId, bool ignoreLayerMode)
        {
            var obj = FindId(objectId);
            if (obj == null || obj.Attributes.Mode != ObjectMode.Locked) return false;
            var attributes = obj.Attributes.Duplicate();
            attributes.Mode = ObjectMode.Normal;
            return ModifyAttributes(obj, attributes, true);
        }

        public int UnselectAll()
        {
            int count = 0;
            foreach (var obj in m_objects.Where(o => o.SelectedState))
            {
                obj.SelectedState = false;
                count++;
            }
            if (count > 0) m_doc.OnDeselectAll(count);
            return count;
        }

        /// <summary>
        /// Only the locked, hidden and normal mode flags of the settings are read here. Rhino also
        /// filters by the other settings, such as object type and layer.
        /// </summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
            m_objects.Where(o => o.Attributes.Mode switch
            {
                ObjectMode.Locked => settings.LockedObjects,
                ObjectMode.Hidden => settings.HiddenObjects,
                _ => settings.NormalObjects,
            }).ToList();

        /// <summary>
        /// Both flags are ignored. Grip objects are never stored in this table, so they are never
        /// returned, while Rhino returns selected grips when includeGrips is true.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            m_objects.Where(o => o.SelectedState).ToList();

        /// <summary>Picking needs a mouse position in a drawn view; the console host has none.</summary>
        public ObjRef[] PickObjects(PickContext pickContext) => Array.Empty<ObjRef>();
    }
}
