// Stand-in for RhinoCommon (Rhino's API): Rhino.Input.Custom.GetPoint (answer `x,y,z` or `x,y`),
// GetNumber (a number; Enter takes the default) and GetObject (object ids separated by commas; objects
// already selected are taken when pre-selection is on), plus the pick context types.
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input.Custom
{
    public class GetPoint : GetBaseClass
    {
        Point3d m_point = Point3d.Unset;
        Curve m_constraint;

        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;

        /// <summary>
        /// The base point is ignored in this stub; RhinoCommon keeps it to draw the rubber-band
        /// line and, if asked, to show the distance.
        /// </summary>
        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) { }
        /// <summary>
        /// This does nothing and always returns true here, unlike RhinoCommon, which constrains
        /// picked points to the construction plane.
        /// </summary>
        public bool ConstrainToConstructionPlane(bool throughBasePoint) => true;

        /// <summary>Picked points are moved to the closest point on the curve.</summary>
        public bool Constrain(Curve curve, bool allowElevator)
        {
            m_constraint = curve;
            return curve != null;
        }

        public GetResult Get() => Ask(null, line =>
        {
            if (line.Length == 0) return GetResult.Cancel;
            if (!CommandLine.TryParsePoint(line, out var point)) return null;
            if (m_constraint != null && m_constraint.ClosestPoint(point, out var t)) point = m_constraint.PointAt(t);
            m_point = point;
            // DynamicDraw is raised once here, after a point is accepted; in Rhino it is raised
            // again and again while the mouse moves, before the pick.
            DynamicDraw?.Invoke(this, new GetPointDrawEventArgs(View(), point));
            return GetResult.Point;
        });

        public Point3d Point() => m_point;
    }

    public class GetNumber : GetBaseClass
    {
        double? m_default;
        double m_lower = double.NegativeInfinity, m_upper = double.PositiveInfinity;
        bool m_strictLower, m_strictUpper;

        public void SetDefaultNumber(double defaultNumber) => m_default = defaultNumber;

        public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan)
        {
            m_lower = lowerLimit;
            m_strictLower = strictlyGreaterThan;
        }

        public void SetUpperLimit(double upperLimit, bool strictlyLessThan)
        {
            m_upper = upperLimit;
            m_strictUpper = strictlyLessThan;
        }

        public GetResult Get() => Ask(m_default?.ToString(System.Globalization.CultureInfo.InvariantCulture), line =>
        {
            double number;
            if (line.Length == 0)
            {
                if (m_default == null) return GetResult.Cancel;
                number = m_default.Value;
            }
            else if (!CommandLine.TryParseNumber(line, out number)) return null;
            if (number < m_lower || (m_strictLower && number == m_lower) || number > m_upper || (m_strictUpper && number == m_upper)) return null;
            m_number = number;
            return GetResult.Number;
        });
    }

    public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    public class GetObject : GetBaseClass
    {
        bool m_preSelect = true;
        GetObjectGeometryFilter m_filter;
        readonly List<ObjRef> m_objects = new();

        public ObjectType GeometryFilter { get; set; }
        public bool SubObjectSelect { get; set; }
        public bool GroupSelect { get; set; }
        public int ObjectCount => m_objects.Count;

        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => m_preSelect = enable;
        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) => m_filter = filter;
        public ObjRef Object(int index) => m_objects[index];

        public GetResult Get() => GetMultiple(1, 1);

        /// <summary>Takes between minimumNumber and maximumNumber (0 = any number) acceptable objects:
        /// unlocked, visible, of the filter's types and passing the custom filter.</summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            m_objects.Clear();
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return GetResult.Cancel;
            bool enough(int n) => n >= Math.Max(1, minimumNumber) && (maximumNumber <= 0 || n <= maximumNumber);
            if (m_preSelect)
            {
                var selected = doc.Objects.GetSelectedObjects(false, false).Where(Acceptable).ToList();
                if (selected.Count > 0 && enough(selected.Count))
                {
                    m_objects.AddRange(selected.Select(o => new ObjRef(doc, o.Id)));
                    m_result = Commands.Result.Success;
                    return GetResult.Object;
                }
            }
            return Ask(null, line =>
            {
                if (line.Length == 0) return GetResult.Cancel;
                var found = new List<RhinoObject>();
                foreach (var text in line.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var obj = Guid.TryParse(text, out var id) ? doc.Objects.FindId(id) : null;
                    if (obj == null || !Acceptable(obj) || found.Contains(obj)) return null;
                    found.Add(obj);
                }
                if (!enough(found.Count)) return null;
                m_objects.AddRange(found.Select(o => new ObjRef(doc, o.Id)));
                return GetResult.Object;
            });
        }

        bool Acceptable(RhinoObject obj)
        {
            if (obj.Attributes.Mode != ObjectMode.Normal) return false;
            var type = obj.Geometry switch { Point => ObjectType.Point, Curve => ObjectType.Curve, Mesh => ObjectType.Mesh, _ => (ObjectType)0 };
            return (GeometryFilter == 0 || (GeometryFilter & type) != 0) && (m_filter == null || m_filter(obj, obj.Geometry, default));
        }
    }

    public class GetPointDrawEventArgs : DrawEventArgs
    {
        internal GetPointDrawEventArgs(RhinoView view, Point3d currentPoint) : base(view) { CurrentPoint = currentPoint; }
        public Point3d CurrentPoint { get; }
    }

    public enum PickStyle { PointPick = 1 }

    public enum PickMode { Shaded = 2 }

    public class PickContext
    {
        public RhinoView View { get; set; }
        public PickStyle PickStyle { get; set; }
        public PickMode PickMode { get; set; }
        public bool PickGroupsEnabled { get; set; }
        /// <summary>
        /// Both methods do nothing in this stub; RhinoCommon's set the transform and clipping
        /// planes that the pick test uses.
        /// </summary>
        public void SetPickTransform(Transform transform) { }
        public void UpdateClippingPlanes() { }
    }
}
