using Rhino.Geometry;
using System;
using System.Drawing;

namespace App.Contours
{
    /// <summary>
    /// Per-vertex elevation colouring. A monotonic ramp (deep olive → dark green →
    /// amber → brown → pale) is positioned by a blend of each vertex's elevation
    /// percentile and its place in the mesh's min–max range, so every elevation
    /// maps to its own colour.
    /// </summary>
    internal static class HeightColorizer
    {
        // Mix of percentile rank and min–max position. 0.7 keeps most of the
        // percentile spread while keeping the highest elevations apart.
        private const double PercentileWeight = 0.7;

        // Upper bound on the number of elevations sampled for the percentile sort.
        private const int MaxSamples = 8192;

        /// <summary>
        /// Returns a copy of the mesh coloured by vertex elevation, or null for an
        /// empty mesh or one without a finite Z value.
        /// </summary>
        public static Mesh Colorize(Mesh mesh)
        {
            int n = mesh?.Vertices.Count ?? 0;
            if (n == 0) return null;

            var zs = new double[n];
            double zMin = double.MaxValue, zMax = double.MinValue;
            int valid = 0;
            for (int i = 0; i < n; i++)
            {
                double z = mesh.Vertices[i].Z;
                zs[i] = z;
                // Non-finite values stay in zs so indices keep matching vertices, but are left out
                // of min, max and the valid count.
                if (double.IsNaN(z) || double.IsInfinity(z)) continue;
                valid++;
                if (z < zMin) zMin = z;
                if (z > zMax) zMax = z;
            }
            if (valid == 0) return null;

            var colors = new Color[n];
            double range = zMax - zMin;
            // Below this span the min–max division would blow up, so one colour is used instead.
            if (range < 1e-9)
            {
                // Flat mesh: use the middle of the ramp.
                var flat = RampColor(0.50);
                for (int i = 0; i < n; i++) colors[i] = flat;
            }
            else
            {
                // Subsample so the sort stays small on very large meshes.
                int stride = valid <= MaxSamples ? 1 : (n + MaxSamples - 1) / MaxSamples;
                // The stride is computed from n, not valid. With n = 20000 it is (20000 + 8191) /
                // 8192 = 3, giving about 6667 samples.
                var sampled = new System.Collections.Generic.List<double>(Math.Min(valid, MaxSamples + 1));
                for (int i = 0; i < n; i += stride)
                {
                    double z = zs[i];
                    if (!double.IsNaN(z) && !double.IsInfinity(z)) sampled.Add(z);
                }
                // The stride can skip every finite value, so zMin keeps sortedZ non-empty and the
                // percentile denominator non-zero.
                if (sampled.Count == 0) sampled.Add(zMin);
                var sortedZ = sampled.ToArray();
                Array.Sort(sortedZ);

                for (int i = 0; i < n; i++)
                {
                    double z = zs[i];
                    // Non-finite vertices get a fixed grey instead of a ramp colour.
                    if (double.IsNaN(z) || double.IsInfinity(z)) { colors[i] = InvalidColor; continue; }
                    colors[i] = RampColor(BlendedPosition(z, sortedZ, zMin, range));
                }
            }

            // Colours go on a copy, so the caller's mesh is left untouched.
            var tinted = mesh.DuplicateMesh();
            tinted.VertexColors.SetColors(colors);
            return tinted;
        }

        private static double BlendedPosition(double z, double[] sortedZ, double zMin, double range)
        {
            int rank = LowerBound(sortedZ, z);
            int rankInclusive = UpperBound(sortedZ, z);
            // Mid-rank, so equal elevations share one value. For sortedZ = [1, 2, 2, 3] and z = 2,
            // ranks 1 and 3 give 4 / 8 = 0.5.
            double percentile = (rank + rankInclusive) / (2.0 * sortedZ.Length);
            double minmax = (z - zMin) / range;
            // With zMin = 1 and range = 2, z = 2 gives minmax 0.5, so t = 0.7·0.5 + 0.3·0.5 = 0.5.
            double t = PercentileWeight * percentile + (1.0 - PercentileWeight) * minmax;
            // Both terms already lie in [0, 1]; the clamp only absorbs rounding.
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            return t;
        }

        private static int LowerBound(double[] sorted, double value)
        {
            int lo = 0, hi = sorted.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (sorted[mid] < value) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        private static int UpperBound(double[] sorted, double value)
        {
            int lo = 0, hi = sorted.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (sorted[mid] <= value) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        private static Color RampColor(double t)
        {
            // Stops must rise strictly in position, or the division below fails or picks the wrong
            // segment.
            if (t <= Stops[0].Item1) return Stops[0].Item2;
            for (int i = 1; i < Stops.Length; i++)
            {
                if (t <= Stops[i].Item1)
                {
                    var (p0, c0) = Stops[i - 1];
                    var (p1, c1) = Stops[i];
                    return Lerp(c0, c1, (t - p0) / (p1 - p0));
                }
            }
            return Stops[Stops.Length - 1].Item2;
        }

        private static Color Lerp(Color from, Color to, double t)
        {
            // With t in [0, 1] each channel stays within 0–255; the result is opaque.
            return Color.FromArgb(
                (int)(from.R + (to.R - from.R) * t),
                (int)(from.G + (to.G - from.G) * t),
                (int)(from.B + (to.B - from.B) * t));
        }

        private static readonly Color InvalidColor = Color.FromArgb(160, 160, 160);

        private static readonly (double, Color)[] Stops = new (double, Color)[]
        {
            (0.000, Color.FromArgb( 61, 107,  53)),
            (0.125, Color.FromArgb( 76, 122,  61)),
            (0.300, Color.FromArgb(163, 182,  90)),
            (0.500, Color.FromArgb(201, 163,  91)),
            (0.700, Color.FromArgb(140, 109,  79)),
            (0.850, Color.FromArgb(181, 173, 162)),
            (1.000, Color.FromArgb(232, 229, 224)),
        };
    }
}
