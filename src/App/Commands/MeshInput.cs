using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using App.RampRules;
using MeshPrimitives;

// Input side of the plug-in's triangulation engine: points, contours, segments, options.
namespace App.Commands
{
    public class HullPoint
    {
        public HullPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }

        /// <summary>
        /// Equality is by coordinates only. Vertex2D inherits this, so vertices with different Id
        /// or Label at the same point compare equal. Two nulls are equal, and null never equals a
        /// point.
        /// </summary>
        public static bool operator ==(HullPoint a, HullPoint b)
        {
            return ReferenceEquals(a, b) || (a is not null && b is not null && a.X == b.X && a.Y == b.Y);
        }

        public static bool operator !=(HullPoint a, HullPoint b) => !(a == b);

        public override bool Equals(object obj) => obj is HullPoint p && this == p;

        /// <summary>
        /// HashCode.Combine is seeded per process, so hash values must not be stored or compared
        /// across runs.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(X, Y);
    }

    public class Vertex2D : HullPoint
    {
        internal Priority Kind = Priority.Normal;

        public Vertex2D(double x, double y) : base(x, y) { }

        public Vertex2D(double x, double y, int label) : base(x, y)
        {
            Label = label;
        }

        public int Id { get; set; }
        public int Index => Id;
        public int Hash { get; set; }
        public int Label { get; set; }

        // A cursor on a triangle whose origin is this vertex (default when the vertex is in no triangle).
        public EdgeCursor Edge { get; set; }

        public Priority GetPriority() => Kind;
        public double GetX() => X;
        public double GetY() => Y;
        public int GetId() => Id;
        public int GetIndex() => Index;
    }

    public class VertexLoop
    {
        public VertexLoop(IEnumerable<Vertex2D> points)
        {
            Points = new List<Vertex2D>(points);
        }

        public List<Vertex2D> Points { get; }

        // A point strictly inside the loop: the middle of the widest inside span on a horizontal line
        // that passes between two vertex heights.
        internal HullPoint FindInteriorPoint()
        {
            // Takes y halfway between the two middle distinct heights, so no vertex lies on the
            // line. For example, heights {0, 1, 3, 4} give y = 2.
            var ys = Points.Select(p => p.Y).Distinct().OrderBy(y => y).ToList();
            // Fewer than three points, or all points at one height, means there is no area.
            if (Points.Count < 3 || ys.Count < 2)
                throw new InvalidOperationException("The contour encloses no area.");
            double y = (ys[ys.Count / 2 - 1] + ys[ys.Count / 2]) / 2;
            var xs = new List<double>();
            for (int i = 0; i < Points.Count; i++)
            {
                Vertex2D p = Points[i], q = Points[(i + 1) % Points.Count];
                // Half-open crossing test: horizontal edges never count, so the division below
                // never has q.Y equal to p.Y.
                if ((p.Y < y) != (q.Y < y))
                    xs.Add(p.X + (y - p.Y) * (q.X - p.X) / (q.Y - p.Y));
            }
            xs.Sort();
            double best = 0, x = 0;
            // Sorted crossings pair up as entries and exits, so each even-odd pair is an inside
            // span.
            for (int i = 0; i + 1 < xs.Count; i += 2)
            {
                if (xs[i + 1] - xs[i] > best)
                {
                    best = xs[i + 1] - xs[i];
                    x = (xs[i] + xs[i + 1]) / 2;
                }
            }
            if (best <= 0)
                throw new InvalidOperationException("The contour encloses no area.");
            return new HullPoint(x, y);
        }
    }

    public sealed class SiteSummary
    {
        /// <summary>
        /// The extremes start inverted so the first Expand replaces them. With no points, Left
        /// stays above Right.
        /// </summary>
        public double Left { get; private set; } = double.MaxValue;
        public double Bottom { get; private set; } = double.MaxValue;
        public double Right { get; private set; } = double.MinValue;
        public double Top { get; private set; } = double.MinValue;

        internal void Expand(HullPoint p)
        {
            Left = Math.Min(Left, p.X);
            Bottom = Math.Min(Bottom, p.Y);
            Right = Math.Max(Right, p.X);
            Top = Math.Max(Top, p.Y);
        }
    }

    // Named only by interfaces: regions are never added, and IGeometryBuilder and ISegmentCollection are unused.
    public sealed class SiteRegion { }
    public sealed class DxfPoint { }
    public sealed class ExtendResult { }
    public sealed class MeasureResult { }
    public sealed class SegmentEntry { }

    public class TriangulationOptions
    {
        internal bool Convex;
        internal bool Conforming;
        internal bool ThrowOnCrossing;

        // Keep the whole convex hull instead of removing what lies outside the constraint boundary.
        public void SetUnconstrained(bool value) => Convex = value;

        // Split encroached segments until every segment is a Delaunay edge.
        public void SetRefine(bool value) => Conforming = value;

        public void SetExceptionOnCrossingConstraint(bool value) => ThrowOnCrossing = value;

        // Whether refinement may put new vertices on segments of the mesh boundary.
        public bool SplitBoundary { get; set; } = true;
    }

    // The quality bounds of a refinement (a class, despite its name).
    public class IProgressReporter
    {
        // Degrees; refinement stops at 33.
        public double MinimumAngle { get; set; }
        public double MaximumArea { get; set; }

        public void SetMargin(double value) => MinimumAngle = value;
        public void SetMinArea(double value) => MaximumArea = value;
    }

    public class MeshBuilder : ISiteModel
    {
        public MeshBuilder() : this(3) { }

        public MeshBuilder(int capacity)
        {
            // A negative capacity is clamped to zero, because List rejects negative capacities.
            Vertices = new List<Vertex2D>(Math.Max(capacity, 0));
        }

        public List<Vertex2D> Vertices { get; }
        public List<IIndexedStore> Levels { get; } = new List<IIndexedStore>();
        public List<HullPoint> Features { get; } = new List<HullPoint>();
        public List<SiteRegion> Regions { get; } = new List<SiteRegion>();
        public bool IsLocked { get; set; }
        public bool IsVisible { get; set; }

        public int PointCount() => Vertices.Count;

        public SiteSummary Report()
        {
            var summary = new SiteSummary();
            foreach (Vertex2D v in Vertices)
                summary.Expand(v);
            return summary;
        }

        public void Add(Vertex2D vertex) => Vertices.Add(vertex);

        // withEndpoints: also add both endpoints to the points.
        public void Add(IIndexedStore store, bool withEndpoints = false)
        {
            if (withEndpoints)
            {
                // Endpoints are appended even if already present, so the point list may hold
                // duplicates.
                Vertices.Add(store.Get(0));
                Vertices.Add(store.Get(1));
            }
            Levels.Add(store);
        }

        // Adds the segment and its endpoint number <paramref name="endpoint"/> to the points.
        public void Add(IIndexedStore store, int endpoint)
        {
            Vertices.Add(store.Get(endpoint));
            Levels.Add(store);
        }

        public void Add(VertexLoop loop, int label) => AddLoop(loop, label, null);

        // A hole contour gets a hole point inside it; throws InvalidOperationException when it has no inside.
        public void Add(VertexLoop loop, bool hole = false) => AddLoop(loop, 0, hole ? loop.FindInteriorPoint() : null);

        public void Add(VertexLoop loop, HullPoint hole) => AddLoop(loop, 0, hole);

        public void AddContour(VertexLoop loop, bool hole) => Add(loop, hole);

        private void AddLoop(VertexLoop loop, int label, HullPoint hole)
        {
            List<Vertex2D> points = loop.Points;
            Vertices.AddRange(points);
            for (int i = 0; i < points.Count; i++)
                Levels.Add(new Segment2D(points[i], points[(i + 1) % points.Count]) { Label = label });
            // A null hole adds no feature point.
            if (hole is not null)
                Features.Add(hole);
        }
    }

    public static class TriangulationValidator
    {
        /// <summary>
        /// Reports an unusable model by returning false rather than throwing: fewer than three
        /// points, a null or non-finite point, or a segment with a null endpoint.
        /// </summary>
        public static bool Validate(ISiteModel model)
        {
            if (model.Vertices.Count < 3)
                return false;
            foreach (Vertex2D v in model.Vertices)
            {
                if (v is null || !double.IsFinite(v.X) || !double.IsFinite(v.Y))
                    return false;
            }
            foreach (IIndexedStore s in model.Levels)
            {
                if (s is null || s.Get(0) is null || s.Get(1) is null)
                    return false;
            }
            return true;
        }
    }

    public static class Triangulator
    {
        // Constrained Delaunay triangulation of the model; quality (may be null) bounds the refinement.
        public static IReportWriter Triangulate(ISiteModel model, TriangulationOptions options, IProgressReporter quality, CancellationToken cancellationToken)
        {
            // Null options mean defaults: not convex, not conforming, and boundary splitting
            // allowed.
            options ??= new TriangulationOptions();
            var mesh = new TriangleMesh();
            mesh.Build(model, options, cancellationToken);
            mesh.Refine(quality, options.Conforming, cancellationToken);
            return mesh;
        }
    }
}

namespace MeshPrimitives
{
    using App.Commands;

    public class Segment2D : IIndexedStore
    {
        private readonly Vertex2D start;
        private readonly Vertex2D end;

        public Segment2D(Vertex2D start, Vertex2D end)
        {
            this.start = start;
            this.end = end;
        }

        public int Label { get; set; }

        public Vertex2D Get(int index) => index == 0 ? start : end;

        // An input segment belongs to no triangle.
        public IRangeValues GetRange(int index) => null;

        /// <summary>
        /// The IMetricSource mapping is start Id, end Id and Label, the same in FaceRecord and
        /// RampPath.
        /// </summary>
        int IMetricSource.Count => start.Id;
        int IMetricSource.Total => end.Id;
        int IMetricSource.Index => Label;
    }
}
