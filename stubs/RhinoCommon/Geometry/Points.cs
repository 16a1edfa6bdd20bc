// Stand-in for RhinoCommon (Rhino's API): the value types of Rhino.Geometry (points, vectors, lines, rays,
// planes, circles, boxes, transforms).
namespace Rhino.Geometry
{
    /// <summary>
    /// Plain value types that do their own vector arithmetic; many members RhinoCommon makes public
    /// are internal here.
    /// </summary>
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Point3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => Ok(X) && Ok(Y) && Ok(Z);
        internal static bool Ok(double v) => v != RhinoMath.UnsetValue && double.IsFinite(v);
        public double DistanceTo(Point3d other) => (this - other).Length;
        public double DistanceToSquared(Point3d other) { var d = this - other; return d * d; }
        public static Point3d operator +(Point3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Point3f
    {
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Vector3d XAxis => new(1, 0, 0);
        public static Vector3d ZAxis => new(0, 0, 1);
        public static Vector3d Zero => new(0, 0, 0);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsValid => Point3d.Ok(X) && Point3d.Ok(Y) && Point3d.Ok(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;

        public bool Unitize()
        {
            double l = Length;
            if (!(l > double.Epsilon) || !double.IsFinite(l)) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }

        public bool Reverse() { X = -X; Y = -Y; Z = -Z; return true; }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double t) => new(a.X * t, a.Y * t, a.Z * t);
        public static Vector3d operator *(double t, Vector3d a) => a * t;
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator /(Vector3d a, double t) => new(a.X / t, a.Y / t, a.Z / t);
    }

    public struct Vector3f
    {
        /// <summary>
        /// Internal in this stub, unlike RhinoCommon, where this constructor is public.
        /// </summary>
        internal Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        internal Vector3d D => new(X, Y, Z);
        internal static Vector3f From(Vector3d v) => new((float)v.X, (float)v.Y, (float)v.Z);
    }

    public struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Point3d From { get; set; }
        public Point3d To { get; set; }

        public Point3d ClosestPoint(Point3d testPoint, bool limitToFiniteSegment)
        {
            var d = To - From;
            double dd = d * d;
            double t = dd > 0 ? (testPoint - From) * d / dd : 0;
            if (limitToFiniteSegment) t = Math.Clamp(t, 0, 1);
            return From + d * t;
        }
    }

    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
        /// <summary>
        /// Internal fields in this stub, whereas RhinoCommon exposes Position and Direction as
        /// public properties.
        /// </summary>
        internal readonly Point3d Position;
        internal readonly Vector3d Direction;
        public Point3d PointAt(double t) => Position + Direction * t;
    }

    public struct Plane
    {
        /// <summary>
        /// Internal fields in this stub, whereas RhinoCommon exposes Origin and the three axes as
        /// public properties.
        /// </summary>
        internal Point3d Origin;
        internal Vector3d XAxis, YAxis, ZAxis;

        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            ZAxis = normal; ZAxis.Unitize();
            XAxis = Vector3d.CrossProduct(Math.Abs(ZAxis.Z) < 0.9 ? Vector3d.ZAxis : new Vector3d(0, 1, 0), ZAxis);
            XAxis.Unitize();
            YAxis = Vector3d.CrossProduct(ZAxis, XAxis);
        }

        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            XAxis = xDirection; XAxis.Unitize();
            YAxis = yDirection - XAxis * (yDirection * XAxis); YAxis.Unitize();
            ZAxis = Vector3d.CrossProduct(XAxis, YAxis);
        }
    }

    public struct Circle
    {
        /// <summary>
        /// Internal in this stub, whereas RhinoCommon exposes Plane and Radius as public
        /// properties.
        /// </summary>
        internal Plane Plane;
        internal double Radius;
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        /// <summary>
        /// Internal in this stub, whereas RhinoCommon's BoundingBox.Empty is public.
        /// </summary>
        internal static BoundingBox Empty => new(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Vector3d Diagonal => Max - Min;

        public void Inflate(double amount)
        {
            if (!IsValid) return;
            var v = new Vector3d(amount, amount, amount);
            Min += -v;
            Max += v;
        }

        internal static BoundingBox Of(IEnumerable<Point3d> points)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, z0 = double.MaxValue;
            double x1 = double.MinValue, y1 = double.MinValue, z1 = double.MinValue;
            bool any = false;
            foreach (var p in points)
            {
                any = true;
                x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); z0 = Math.Min(z0, p.Z);
                x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); z1 = Math.Max(z1, p.Z);
            }
            return any ? new BoundingBox(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1)) : Empty;
        }
    }

    /// <summary>An affine transform, stored as the top three rows of a 4x4 matrix (null = identity).</summary>
    public struct Transform
    {
        readonly double[] m;
        Transform(double[] m) { this.m = m; }

        public static Transform Translation(double dx, double dy, double dz) =>
            new(new double[] { 1, 0, 0, dx, 0, 1, 0, dy, 0, 0, 1, dz });

        /// <summary>
        /// A default Transform, whose array is null, leaves points unchanged here, unlike
        /// RhinoCommon, where a default Transform is the all-zero matrix.
        /// </summary>
        internal Point3d Apply(Point3d p) => m == null ? p : new Point3d(
            m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3],
            m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7],
            m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
    }

    /// <summary>
    /// Empty in this stub, unlike RhinoCommon's ComponentIndex, which carries a component type and
    /// an index.
    /// </summary>
    public struct ComponentIndex
    {
    }
}
