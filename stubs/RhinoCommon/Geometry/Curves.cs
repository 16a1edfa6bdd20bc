// Stand-in for RhinoCommon (Rhino's API): CommonObject, GeometryBase, Point, TextDot and the polyline curves.
// A curve here is a polyline (only PolylineCurve and LineCurve are ever built); its parameter is the vertex
// index, linear inside a segment, as in Rhino.
using Rhino.DocObjects.Custom;

namespace Rhino.Geometry
{
    public abstract class CommonObject
    {
        UserDataList userData;
        public UserDataList UserData => userData ??= new UserDataList(this);

        public bool IsValidWithLog(out string log)
        {
            log = Problem() ?? "";
            return log.Length == 0;
        }

        private protected virtual string Problem() => null;
        private protected void CopyUserDataTo(CommonObject copy) => userData?.CopyTo(copy.UserData);
    }

    public abstract class GeometryBase : CommonObject
    {
        public GeometryBase Duplicate()
        {
            var copy = Copy();
            CopyUserDataTo(copy);
            return copy;
        }

        public BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Of(Locations());

        public bool Transform(Transform xform)
        {
            Map(xform.Apply);
            return true;
        }

        private protected abstract GeometryBase Copy();
        private protected abstract IEnumerable<Point3d> Locations();
        private protected abstract void Map(Func<Point3d, Point3d> f);
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        private protected override GeometryBase Copy() => new Point(Location);
        private protected override IEnumerable<Point3d> Locations() => new[] { Location };
        private protected override void Map(Func<Point3d, Point3d> f) => Location = f(Location);
        private protected override string Problem() => Location.IsValid ? null : "Point location is not valid.";
    }

    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        /// <summary>
        /// Text and Point are internal fields in this stub, unlike Rhino, where TextDot exposes
        /// both as public properties.
        /// </summary>
        internal string Text;
        internal Point3d Point;
        private protected override GeometryBase Copy() => new TextDot(Text, Point);
        private protected override IEnumerable<Point3d> Locations() => new[] { Point };
        private protected override void Map(Func<Point3d, Point3d> f) => Point = f(Point);
    }

    /// <summary>
    /// Derives from List&lt;Point3d&gt; here, unlike Rhino, where Polyline derives from Point3dList
    /// and has public constructors; this constructor is internal, so outside code gets a Polyline
    /// only through TryGetPolyline or PolylineCurve.ToPolyline.
    /// </summary>
    public class Polyline : List<Point3d>
    {
        internal Polyline(IEnumerable<Point3d> points) : base(points) { }

        // the parameter is the vertex index, linear inside a segment
        public double ClosestParameter(Point3d testPoint) => new PolylineCurve(this).ClosestPoint(testPoint, out var t) ? t : 0;
        public Point3d PointAt(double t) => new PolylineCurve(this).PointAt(t);
    }

    public class Curve : GeometryBase
    {
        internal readonly List<Point3d> P;
        internal Curve(IEnumerable<Point3d> points) { P = new List<Point3d>(points); }

        public bool IsClosed => P.Count >= 4 && P[0].DistanceTo(P[^1]) <= RhinoMath.ZeroTolerance;
        public Point3d PointAtStart => P.Count > 0 ? P[0] : Point3d.Unset;

        // segment index and fraction of parameter t
        (int i, double f) Seg(double t)
        {
            if (P.Count < 2) return (0, 0);
            t = Math.Clamp(t, 0, P.Count - 1);
            int i = Math.Min((int)Math.Floor(t), P.Count - 2);
            return (i, t - i);
        }

        public Point3d PointAt(double t)
        {
            if (P.Count < 2) return PointAtStart;
            var (i, f) = Seg(t);
            return P[i] + (P[i + 1] - P[i]) * f;
        }

        public Vector3d TangentAt(double t)
        {
            if (P.Count < 2) return Vector3d.Zero;
            var (i, _) = Seg(t);
            var d = P[i + 1] - P[i];
            d.Unitize();
            return d;
        }

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = 0;
            if (P.Count == 0) return false;
            double best = double.MaxValue;
            for (int i = 0; i + 1 < P.Count; i++)
            {
                var d = P[i + 1] - P[i];
                double dd = d * d;
                double f = dd > 0 ? Math.Clamp((testPoint - P[i]) * d / dd, 0, 1) : 0;
                double dist = testPoint.DistanceToSquared(P[i] + d * f);
                if (dist < best) { best = dist; t = i + f; }
            }
            return true;
        }

        public double GetLength()
        {
            double l = 0;
            for (int i = 0; i + 1 < P.Count; i++) l += P[i].DistanceTo(P[i + 1]);
            return l;
        }

        public bool LengthParameter(double segmentLength, out double t)
        {
            t = 0;
            double total = GetLength(), tol = 1e-8 * Math.Max(total, 1);
            if (P.Count < 2 || segmentLength < -tol || segmentLength > total + tol) return false;
            double run = 0;
            for (int i = 0; i + 1 < P.Count; i++)
            {
                double l = P[i].DistanceTo(P[i + 1]);
                if (run + l >= segmentLength || i + 2 == P.Count)
                {
                    t = i + (l > 0 ? Math.Clamp((segmentLength - run) / l, 0, 1) : 0);
                    return true;
                }
                run += l;
            }
            return true;
        }

        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(P);
            return P.Count >= 2;
        }

        /// <summary>The polyline itself, with segments longer than maximumLength (when &gt; 0) split evenly.</summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            // Only maximumLength has an effect: tolerance, angleTolerance and minimumLength are
            // ignored in this stub, unlike Rhino, whose method uses them to choose the segments.
            if (P.Count < 2) return null;
            var pts = new List<Point3d> { P[0] };
            for (int i = 0; i + 1 < P.Count; i++)
            {
                int n = maximumLength > 0 ? Math.Max(1, (int)Math.Ceiling(P[i].DistanceTo(P[i + 1]) / maximumLength)) : 1;
                for (int k = 1; k <= n; k++) pts.Add(P[i] + (P[i + 1] - P[i]) * ((double)k / n));
            }
            return new PolylineCurve(pts);
        }

        public Curve DuplicateCurve() => (Curve)Duplicate();

        /// <summary>Joins curves end to end (reversing where needed) into polyline curves.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves)
        {
            const double tol = 1e-6;
            var open = inputCurves.Where(c => c != null && c.P.Count >= 2).Select(c => new List<Point3d>(c.P)).ToList();
            var result = new List<Curve>();
            while (open.Count > 0)
            {
                var chain = open[0];
                open.RemoveAt(0);
                bool grown = true;
                while (grown && !(chain.Count >= 4 && chain[0].DistanceTo(chain[^1]) <= tol))
                {
                    grown = false;
                    for (int k = 0; k < open.Count && !grown; k++)
                    {
                        var c = open[k];
                        if (chain[^1].DistanceTo(c[0]) <= tol) chain.AddRange(c.Skip(1));
                        else if (chain[^1].DistanceTo(c[^1]) <= tol) chain.AddRange(Enumerable.Reverse(c).Skip(1));
                        else if (chain[0].DistanceTo(c[^1]) <= tol) chain.InsertRange(0, c.Take(c.Count - 1));
                        else if (chain[0].DistanceTo(c[0]) <= tol) chain.InsertRange(0, Enumerable.Reverse(c).Take(c.Count - 1));
                        else continue;
                        open.RemoveAt(k);
                        grown = true;
                    }
                }
                if (chain.Count >= 4 && chain[0].DistanceTo(chain[^1]) <= tol) chain[^1] = chain[0];
                result.Add(new PolylineCurve(chain));
            }
            return result.ToArray();
        }

        private protected override GeometryBase Copy() => new PolylineCurve(P);
        private protected override IEnumerable<Point3d> Locations() => P;
        private protected override void Map(Func<Point3d, Point3d> f) { for (int i = 0; i < P.Count; i++) P[i] = f(P[i]); }
        private protected override string Problem() =>
            P.Count < 2 ? "Curve has fewer than 2 points." : P.All(p => p.IsValid) ? null : "Curve has invalid points.";
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) : base(points) { }
        public int PointCount => P.Count;
        public Point3d Point(int index) => P[index];
        public Polyline ToPolyline() => new Polyline(P);
    }

    public class LineCurve : Curve
    {
        /// <summary>
        /// This stub has no Line property, unlike Rhino's LineCurve; the two end points are reached
        /// only through the Curve members such as PointAt.
        /// </summary>
        public LineCurve(Line line) : base(new[] { line.From, line.To }) { }
        private protected override GeometryBase Copy() => new LineCurve(new Line(P[0], P[1]));
    }
}
