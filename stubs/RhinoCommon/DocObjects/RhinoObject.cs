// Stand-in for RhinoCommon (Rhino's API): Rhino.DocObjects document objects (ModelComponent, RhinoObject,
// GripObject, ObjRef, Layer) with selection and grips.
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public abstract class ModelComponent
    {
        public Guid Id { get; internal set; }
        public string Name { get; set; }
    }

    public class RhinoObject : ModelComponent
    {
        bool m_selected;
        GripObject[] m_grips;

        internal RhinoObject(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Id = id;
            Geometry = geometry;
            Attributes = attributes;
        }

        public RhinoDoc Document { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; internal set; }

        /// <summary>Selects or deselects; locked and hidden objects cannot be selected. Returns 1 when selected.</summary>
        public int Select(bool on)
        {
            if (on && Attributes.Mode != ObjectMode.Normal) return 0;
            if (m_selected != on)
            {
                m_selected = on;
                Document.OnSelect(this, on);
            }
            return on ? 1 : 0;
        }

        /// <summary>
        /// The argument is ignored and only 0 or 1 comes back. Rhino can also return 2 for a
        /// persistent selection and 3 when only sub-objects are selected.
        /// </summary>
        public int IsSelected(bool checkSubObjects) => m_selected ? 1 : 0;

        /// <summary>Grips are the vertices of a polyline curve, or the location of a point.</summary>
        public bool GripsOn
        {
            get => m_grips != null;
            set
            {
                if (!value) m_grips = null;
                else if (m_grips == null)
                {
                    // Only polyline curves and points get grips here; any other geometry gets an
                    // empty grip array. Rhino also gives grips to other geometry, such as NURBS
                    // curves and meshes.
                    var points = Geometry switch
                    {
                        PolylineCurve c => Enumerable.Range(0, c.PointCount).Select(c.Point).ToArray(),
                        Point p => new[] { p.Location },
                        _ => Array.Empty<Point3d>(),
                    };
                    m_grips = points.Select(p => new GripObject(this, p)).ToArray();
                }
            }
        }

        public GripObject[] GetGrips() => m_grips;

        internal bool SelectedState { get => m_selected; set => m_selected = value; }
    }

    public class GripObject : RhinoObject
    {
        internal GripObject(RhinoObject owner, Point3d location)
            : base(owner.Document, Guid.NewGuid(), new Point(location), new ObjectAttributes()) { }
    }

    public class ObjRef
    {
        readonly RhinoDoc m_doc;

        public ObjRef(RhinoDoc doc, Guid id)
        {
            m_doc = doc;
            ObjectId = id;
        }

        public Guid ObjectId { get; }
        public RhinoObject Object() => m_doc?.Objects.FindId(ObjectId);
        public Curve Curve() => Object()?.Geometry as Curve;
    }

    public class Layer : ModelComponent
    {
        public System.Drawing.Color Color { get; set; } = System.Drawing.Color.Black;
        public Guid ParentLayerId { get; set; }
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject obj) { TheObject = obj; }
        public RhinoObject TheObject { get; }
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoObject obj) { RhinoObject = obj; }
        public RhinoObject RhinoObject { get; }
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoObject oldObject, RhinoObject newObject)
        {
            OldRhinoObject = oldObject;
            NewRhinoObject = newObject;
        }
        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc doc, bool selected, RhinoObject obj)
        {
            Document = doc;
            Selected = selected;
            RhinoObjects = new[] { obj };
        }
        public RhinoDoc Document { get; }
        public bool Selected { get; }
        public RhinoObject[] RhinoObjects { get; }
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc, int count)
        {
            Document = doc;
            ObjectCount = count;
        }
        public RhinoDoc Document { get; }
        public int ObjectCount { get; }
    }
}
