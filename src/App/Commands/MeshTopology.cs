using System;
using System.Numerics;
using App.RampRules;

// Records of the plug-in's triangulation engine: triangles, oriented edge cursors, subsegments, predicates.
namespace App.Commands
{
    public sealed class TriangleFace : IRangeValues
    {
        // Edge i lies opposite V[i]; Neighbors[i] and Segments[i] belong to that edge. Vertices run counter-clockwise.
        internal readonly Vertex2D[] V = new Vertex2D[3];
        internal readonly FaceRecord[] Segments = new FaceRecord[3];
        internal bool Infected;

        public EdgeCursor[] Neighbors { get; } = new EdgeCursor[3];
        public int Id { get; set; }
        public int Label { get; set; }
        public double AreaBound { get; set; }

        /// <summary>
        /// Signed area, positive for counter-clockwise vertices. For example, (0,0), (1,0), (0,1)
        /// gives 0.5.
        /// </summary>
        public double Area => 0.5 * ((V[1].X - V[0].X) * (V[2].Y - V[0].Y) - (V[2].X - V[0].X) * (V[1].Y - V[0].Y));

        public int GetVertex(int index) => V[index].Id;
        public int GetVertexIndex(int index) => V[index].Index;
        public int VertexAt(int index) => V[index].Index;

        // The neighbour across edge index, or null on the mesh boundary.
        public IRangeValues Slice(int index) => Neighbors[index].Triangle.Id == -1 ? null : Neighbors[index].Triangle;

        public int Sum(int index) => V[index].Id;
        public int Rank(int index) => Neighbors[index].Triangle.Id;
        public IIndexedStore Lookup(int index) => Segments[index];

        /// <summary>
        /// The IRangeValues members are views onto Id, Label and AreaBound; setting one sets the
        /// other.
        /// </summary>
        int IRangeValues.Minimum { get => Id; set => Id = value; }
        int IRangeValues.Maximum { get => Label; set => Label = value; }
        double IRangeValues.Step { get => AreaBound; set => AreaBound = value; }
        Vertex2D IRangeValues.VertexAt(int index) => V[index];

        // data[0], data[1]: squared cosines of the smallest and the largest angle; data[2]: -1 if obtuse, else 1.
        public void ComputeAngles(double[] data)
        {
            // The smallest angle has the largest cosine, so data[0] squares max. Example: a right
            // isosceles triangle has cosines 0, 0.707 and 0.707, giving 0.5, 0 and 1.
            double min = double.MaxValue, max = double.MinValue;
            for (int i = 0; i < 3; i++)
            {
                Vertex2D o = V[i], a = V[(i + 1) % 3], b = V[(i + 2) % 3];
                double ux = a.X - o.X, uy = a.Y - o.Y, vx = b.X - o.X, vy = b.Y - o.Y;
                double cos = (ux * vx + uy * vy) / Math.Sqrt((ux * ux + uy * uy) * (vx * vx + vy * vy));
                min = Math.Min(min, cos);
                max = Math.Max(max, cos);
            }
            data[0] = max * max;
            data[1] = min * min;
            data[2] = min < 0 ? -1 : 1;
        }
    }

    // An oriented edge of a triangle: origin V[(o+1)%3], destination V[(o+2)%3], apex V[o].
    public struct EdgeCursor
    {
        /// <summary>
        /// Next[i] is (i+1)%3 and Prev[i] is (i+2)%3.
        /// </summary>
        private static readonly int[] Next = { 1, 2, 0 };
        private static readonly int[] Prev = { 2, 0, 1 };

        public EdgeCursor(TriangleFace triangle, int orient)
        {
            Triangle = triangle;
            Orient = orient;
        }

        public TriangleFace Triangle { get; set; }
        public int Orient { get; set; }

        public Vertex2D Org() => Triangle.V[Next[Orient]];
        public Vertex2D Dest() => Triangle.V[Prev[Orient]];
        public Vertex2D Apex() => Triangle.V[Orient];

        // The same edge seen from the neighbouring triangle.
        public void Sym(ref EdgeCursor other) => other = Triangle.Neighbors[Orient];

        public void Lnext() => Orient = Next[Orient];
        public void Lprev() => Orient = Prev[Orient];

        // Next edge counter-clockwise around the origin.
        public void Onext()
        {
            Lprev();
            // Lprev picks the edge ending at the origin; crossing it keeps the same origin. This
            // relies on neighbours storing the opposite orientation.
            this = Triangle.Neighbors[Orient];
        }

        // Next edge clockwise around the origin.
        public void Oprev()
        {
            // Cross to the neighbour first, then turn, the mirror of Onext.
            this = Triangle.Neighbors[Orient];
            Lnext();
        }

        // The subsegment on this edge (FaceRecord with Id -1 when there is none).
        public void Pivot(ref EdgeState state) => state.Segment = Triangle.Segments[Orient] ?? FaceRecord.None;

        /// <summary>
        /// Cursors are equal only on the same triangle object and orientation, not by vertices.
        /// </summary>
        public bool Equals(EdgeCursor other) => ReferenceEquals(Triangle, other.Triangle) && Orient == other.Orient;

        /// <summary>
        /// A triangle with a null first vertex counts as dead.
        /// </summary>
        public static bool IsDead(TriangleFace triangle) => triangle.V[0] is null;
    }

    public struct EdgeState
    {
        public FaceRecord Segment { get; set; }
    }

    // A constraint segment of a mesh (a subsegment).
    public sealed class FaceRecord : IIndexedStore
    {
        /// <summary>
        /// A shared sentinel whose Get returns null for both ends.
        /// </summary>
        internal static readonly FaceRecord None = new FaceRecord(null, null, 0) { Id = -1 };

        public FaceRecord(Vertex2D start, Vertex2D end, int label)
        {
            Vertices = new[] { start, end };
            Label = label;
        }

        public Vertex2D[] Vertices { get; }
        public int Id { get; set; }
        public int Label { get; }

        public Vertex2D Get(int index) => Vertices[index];

        // The triangle left of start→end (index 0) or right of it (index 1), null outside the mesh.
        public IRangeValues GetRange(int index)
        {
            // Index 1 starts from the end vertex, which yields the triangle on the other side of
            // the segment.
            Vertex2D from = Vertices[index], to = Vertices[1 - index];
            var c = from.Edge;
            if (c.Triangle is null || EdgeCursor.IsDead(c.Triangle))
                return null;
            var start = c;
            // Walk counter-clockwise around the origin until the boundary or a full turn.
            do
            {
                if (ReferenceEquals(c.Dest(), to))
                    return c.Triangle;
                c.Onext();
            } while (c.Triangle.Id != -1 && !c.Equals(start));
            // If the boundary stopped the first walk, walk clockwise from the start to cover the
            // remaining side.
            for (c = start, c.Oprev(); c.Triangle.Id != -1 && !c.Equals(start); c.Oprev())
                if (ReferenceEquals(c.Dest(), to))
                    return c.Triangle;
            return null;
        }

        int IMetricSource.Count => Vertices[0].Id;
        int IMetricSource.Total => Vertices[1].Id;
        int IMetricSource.Index => Label;
    }

    // An edge of a mesh, as listed by IReportWriter.Paths.
    public sealed class RampPath : IMetricSource
    {
        public RampPath(Vertex2D start, Vertex2D end, int label)
        {
            Start = start;
            End = end;
            Label = label;
        }

        public Vertex2D Start { get; }
        public Vertex2D End { get; }
        public int Label { get; }

        int IMetricSource.Count => Start.Id;
        int IMetricSource.Total => End.Id;
        int IMetricSource.Index => Label;
    }

    // Orientation and in-circle predicates: a floating-point filter backed by exact integer arithmetic.
    public sealed class InCircleTester
    {
        /// <summary>
        /// The instance holds no state; NoExact is static and affects every caller.
        /// </summary>
        private static readonly InCircleTester Default = new InCircleTester();

        // When set, the filtered floating-point value is returned without the exact fallback.
        public static bool NoExact { get; set; }

        public static InCircleTester GetDefault() => Default;

        // Positive when a, b, c run counter-clockwise, negative when clockwise, zero when collinear.
        public double CounterClockwise(HullPoint a, HullPoint b, HullPoint c)
        {
            double left = (a.X - c.X) * (b.Y - c.Y), right = (a.Y - c.Y) * (b.X - c.X);
            double det = left - right;
            // A determinant that is large against the rounding bound has a reliable sign; anything
            // smaller is recomputed exactly.
            if (NoExact || Math.Abs(det) >= 3.3306690738754716e-16 * (Math.Abs(left) + Math.Abs(right)))
                return det;
            var v = Exact(a.X, a.Y, b.X, b.Y, c.X, c.Y);
            // The exact path returns only the sign (-1, 0 or 1), so callers may rely on the sign
            // alone.
            return ((v[0] - v[4]) * (v[3] - v[5]) - (v[1] - v[5]) * (v[2] - v[4])).Sign;
        }

        // Positive when d lies inside the circle through the counter-clockwise a, b, c.
        public double InCircle(HullPoint a, HullPoint b, HullPoint c, HullPoint d)
        {
            double adx = a.X - d.X, ady = a.Y - d.Y, bdx = b.X - d.X, bdy = b.Y - d.Y, cdx = c.X - d.X, cdy = c.Y - d.Y;
            double alift = adx * adx + ady * ady, blift = bdx * bdx + bdy * bdy, clift = cdx * cdx + cdy * cdy;
            double det = alift * (bdx * cdy - cdx * bdy) + blift * (cdx * ady - adx * cdy) + clift * (adx * bdy - bdx * ady);
            double permanent = (Math.Abs(bdx * cdy) + Math.Abs(cdx * bdy)) * alift
                + (Math.Abs(cdx * ady) + Math.Abs(adx * cdy)) * blift
                + (Math.Abs(adx * bdy) + Math.Abs(bdx * ady)) * clift;
            // Same filter as the orientation test, but measured against the permanent of absolute
            // terms.
            if (NoExact || Math.Abs(det) >= 1.1102230246251577e-15 * permanent)
                return det;
            var v = Exact(a.X, a.Y, b.X, b.Y, c.X, c.Y, d.X, d.Y);
            BigInteger ax = v[0] - v[6], ay = v[1] - v[7], bx = v[2] - v[6], by = v[3] - v[7], cx = v[4] - v[6], cy = v[5] - v[7];
            return ((ax * ax + ay * ay) * (bx * cy - cx * by) + (bx * bx + by * by) * (cx * ay - ax * cy)
                + (cx * cx + cy * cy) * (ax * by - bx * ay)).Sign;
        }

        // The values as integers on a common binary scale (every finite double is m·2^e).
        private static BigInteger[] Exact(params double[] values)
        {
            var mantissa = new long[values.Length];
            var exponent = new int[values.Length];
            int min = int.MaxValue;
            for (int i = 0; i < values.Length; i++)
            {
                // Each value is split into its IEEE parts. For example, 1.0 has e = 1023 and m =
                // 2^52, so the exponent is -52, giving 2^52 · 2^-52 = 1.
                long bits = BitConverter.DoubleToInt64Bits(values[i]);
                int e = (int)((bits >> 52) & 0x7FF);
                long m = bits & 0xFFFFFFFFFFFFFL;
                // Subnormals use exponent field 1 without the hidden bit; normal numbers get the
                // hidden bit.
                if (e == 0) e = 1; else m |= 1L << 52;
                mantissa[i] = bits < 0 ? -m : m;
                exponent[i] = e - 1075;
                // Zeros are left out of the minimum, so they do not pull the shift down.
                if (m != 0) min = Math.Min(min, exponent[i]);
            }
            var result = new BigInteger[values.Length];
            for (int i = 0; i < values.Length; i++)
                result[i] = mantissa[i] == 0 ? BigInteger.Zero : new BigInteger(mantissa[i]) << (exponent[i] - min);
            return result;
        }
    }
}
