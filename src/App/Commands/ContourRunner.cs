/*
 * Generates elevation contours for a mesh and passes them to the shared contour display. The
 * contour code also keeps a cache of per-triangle and per-edge results that is invalidated by
 * fingerprint. ContourRunner cancels any earlier run and finds the mesh's Z range. It slices the
 * mesh at a fixed interval, splits the curves into major and minor sets by elevation, and hands
 * them to ContourConduit. MeshEdgeCache holds two pairs of dictionaries, keyed by the exact bit
 * patterns of vertex coordinates. SwapBuffers makes the entries touched during one batch the
 * lookup set for the next batch, and SetKey wipes everything when either fingerprint changes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using App.Contours;
using App.Resources;
using LandArchGrade.Settings;
using Rhino;
using Rhino.Geometry;

namespace App.Commands
{
    public static class ContourRunner
    {
        // Cancellation for in-flight contour generation. A new run cancels the previous one.
        private static System.Threading.CancellationTokenSource? _contourCts;

        /// <summary>
        /// Fire-and-forget contour regeneration. The contour work runs on a background thread and
        /// hands its result to the contour display; the view redraw is marshalled back to the UI thread.
        /// Any in-flight prior run is cancelled. Passing null clears the contours immediately.
        /// </summary>
        public static void StartContour(Mesh originalMesh, RhinoDoc? doc)
        {
            // Cancelling first means a prior background run sees its token set and skips its
            // SetCurves and redraw, so an older result cannot replace the newer one.
            _contourCts?.Cancel();
            _contourCts?.Dispose();
            // A fresh source is created even when the mesh is null, so a clear request also
            // supersedes any run still in flight.
            _contourCts = new System.Threading.CancellationTokenSource();
            System.Threading.CancellationToken ct = _contourCts.Token;

            if (originalMesh == null)
            {
                ContourConduit.Instance.SetCurves(null, null);
                return;
            }

            // Passing ct to Task.Run means a task cancelled before it starts never runs at all.
            Task.Run(() =>
            {
                try
                {
                    CreateContours(originalMesh, doc, ct);
                    // The redraw is skipped for a superseded run; the newer run triggers its own
                    // redraw.
                    if (!ct.IsCancellationRequested)
                        Rhino.RhinoApp.InvokeOnUiThread(() => doc?.Views.Redraw());
                }
                catch (OperationCanceledException) { }  // superseded by a later request
                catch (Exception ex) { Rhino.RhinoApp.WriteLine(StringTable.ContourErrorPrefix() + ex.Message); }
            }, ct);
        }

        /// <summary>Synchronous variant.</summary>
        public static void RunContours(Mesh originalMesh, RhinoDoc? doc)
        {
            // Cancel any in-flight async run so it can't overwrite this result later.
            _contourCts?.Cancel();
            _contourCts?.Dispose();
            // Setting the field to null stops a later StartContour from cancelling or disposing a
            // source that this call no longer owns.
            _contourCts = null;

            if (originalMesh == null)
            {
                ContourConduit.Instance.SetCurves(null, null);
                return;
            }
            // CancellationToken.None can never be cancelled, so this synchronous run always
            // completes and publishes its result.
            try { CreateContours(originalMesh, doc, System.Threading.CancellationToken.None); }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Every SetCurves call is guarded by a cancellation check, so a cancelled run never writes
        /// to the shared conduit.
        /// </summary>
        private static void CreateContours(Mesh originalMesh, RhinoDoc? doc, System.Threading.CancellationToken ct)
        {
            if (ct.IsCancellationRequested) return;

            var settings = PluginSettings.Instance;
            // The interval setting is scaled by MetersToDocScale to get the slicing step in
            // document units.
            double contourInterval = settings.Contour.Interval * PluginSettings.MetersToDocScale();
            int majorStep = settings.Contour.MajorIntervalStep;

            // With no document, a fixed tolerance of 0.01 is used both for curve creation and for
            // the major-line test below.
            double tolerance = doc?.ModelAbsoluteTolerance ?? 0.01;

            if (originalMesh.Vertices.Count == 0)
            {
                if (!ct.IsCancellationRequested)
                    ContourConduit.Instance.SetCurves(null, null);
                return;
            }

            // float.MinValue is the most negative float, so the first vertex always replaces both
            // starting bounds.
            float minTriangle = float.MaxValue, maxTriangle = float.MinValue;

            // Find the minimum and maximum elevation on vertices
            for (int n = 0; n < originalMesh.Vertices.Count; n++)
            {
                float z = originalMesh.Vertices[n].Z;
                if (z > maxTriangle)
                    maxTriangle = z;
                if (z < minTriangle)
                    minTriangle = z;
            }

            // The slice range is snapped outward to whole multiples of the interval. For example,
            // Z from 3.4 to 12.1 with interval 2 gives planes from 2 to 14, so contour levels stay
            // aligned to multiples of the interval whatever the mesh extent.
            Curve[] curve = Mesh.CreateContourCurves(originalMesh,
                                                    new Point3d(0, 0, Math.Floor(minTriangle / contourInterval) * contourInterval),
                                                    new Point3d(0, 0, Math.Ceiling(maxTriangle / contourInterval) * contourInterval),
                                                    contourInterval, tolerance);

            // An empty result clears the display, but a cancelled run returns without touching it.
            if (curve == null || curve.Length == 0 || ct.IsCancellationRequested)
            {
                if (!ct.IsCancellationRequested)
                    ContourConduit.Instance.SetCurves(null, null);
                return;
            }

            var minors = new List<Curve>();
            var majors = new List<Curve>();

            // For example, an interval of 1 with a major step of 5 gives major lines every 5
            // units.
            double majorInterval = contourInterval * majorStep;

            // Classify by the contour's own elevation.
            foreach (var c in curve)
            {
                if (ct.IsCancellationRequested) return;
                // C# % keeps the dividend's sign, so Abs folds negative elevations. For example,
                // -3 % 5 = -3, which becomes 3.
                double remainder = Math.Abs(c.PointAtStart.Z % majorInterval);
                // Both sides of a multiple count as major. With a major interval of 5 and
                // tolerance 0.01, Z = 10.0 gives remainder 0, and Z = 9.999 gives remainder 4.999,
                // which is 0.001 from 5. Both are major, while Z = 7 gives remainder 2 and is
                // minor.
                bool isMajor = remainder < tolerance || (majorInterval - remainder) < tolerance;
                if (isMajor)
                    majors.Add(c);
                else
                    minors.Add(c);
            }

            if (ct.IsCancellationRequested) return;

            var minorCurveGroups = CreateCurveGroups(minors);
            var majorCurveGroups = CreateCurveGroups(majors);

            if (ct.IsCancellationRequested) return;
            ContourConduit.Instance.SetCurves(minorCurveGroups, majorCurveGroups);
        }

        /// <summary>
        /// Each curve becomes its own one-element group, and an empty list yields an empty array.
        /// </summary>
        private static Curve[][] CreateCurveGroups(List<Curve> curveList)
        {
            Curve[][] curveGroups = new Curve[curveList.Count][];
            for (int i = 0; i < curveList.Count; i++)
            {
                curveGroups[i] = new Curve[] { curveList[i] };
            }
            return curveGroups;
        }
    }

    public sealed class MeshEdgeCache
    {
        /// <summary>
        /// Together with the geometry fingerprint, this identifies the input that the cached
        /// entries were computed from.
        /// </summary>
        private ulong _dataFingerprint;
        private ulong _geometryFingerprint;
        private bool _hasFingerprints;

        // Float32 bit patterns reinterpreted as Int32 keys. Exact float equality identifies a vertex,
        // so bit patterns are used instead of rounding.
        private static int GetBits(float value) { var u = new FloatBits { FloatValue = value }; return u.IntValue; }

        public void SetKey(ulong dataHash, ulong geometryHash)
        {
            // Matching fingerprints keep all cached entries. The first call always clears, because
            // _hasFingerprints starts false.
            if (_hasFingerprints && _dataFingerprint == dataHash && _geometryFingerprint == geometryHash)
                return;

            Clear();
            _dataFingerprint = dataHash;
            _geometryFingerprint = geometryHash;
            _hasFingerprints = true;
        }

        public void Clear()
        {
            _current.Clear();
            _previous.Clear();
            _currentVertex.Clear();
            _previousVertex.Clear();
            _hasFingerprints = false;
        }

        // Entries looked up or set during the last batch become the lookup set for the next one.
        public void SwapBuffers()
        {
            (_previous, _current) = (_current, _previous);
            // After the swap, _current holds what was read or written in the last batch. The other
            // buffer is emptied, so entries left untouched for a whole batch are dropped.
            _previous.Clear();
            (_previousVertex, _currentVertex) = (_currentVertex, _previousVertex);
            _previousVertex.Clear();
        }

        public bool TryGetTriangle(in TriangleKey key, out TriangleEntry data)
        {
            if (_current.TryGetValue(key, out data))
            {
                // A hit is copied into _previous so it survives the next SwapBuffers.
                _previous[key] = data;
                return true;
            }
            return false;
        }

        public void SetTriangle(in TriangleKey key, in TriangleEntry entry)
        {
            // New entries go only into _previous, so TryGetTriangle does not see them until after
            // SwapBuffers.
            _previous[key] = entry;
        }

        public bool TryGetEdge(in EdgeKey key, out EdgeEntry data)
        {
            if (_currentVertex.TryGetValue(key, out data))
            {
                // This keeps the entry alive across the next swap, the same way TryGetTriangle
                // does for triangles.
                _previousVertex[key] = data;
                return true;
            }
            return false;
        }

        public void SetEdge(in EdgeKey key, in EdgeEntry entry)
        {
            // As with SetTriangle, the entry is written to the pending buffer and becomes visible
            // to TryGetEdge only after SwapBuffers.
            _previousVertex[key] = entry;
        }

        /// <summary>Triangle cache key. Uses Int32 bit patterns for Equals/GetHashCode.</summary>
        public readonly struct TriangleKey : IEquatable<TriangleKey>
        {
            private readonly int _x0, _y0, _z0;
            private readonly int _x1, _y1, _z1;
            private readonly int _x2, _y2, _z2;
            /// <summary>
            /// A triangle fills this slot with its third vertex again, so triangles and quads share
            /// one key layout.
            /// </summary>
            private readonly int _x3, _y3, _z3; // W (repeated for triangles)

            private TriangleKey(Point3f v0, Point3f v1, Point3f v2, Point3f repeat)
            {
                _x0 = GetBits(v0.X);
                _y0 = GetBits(v0.Y);
                _z0 = GetBits(v0.Z);
                _x1 = GetBits(v1.X);
                _y1 = GetBits(v1.Y);
                _z1 = GetBits(v1.Z);
                _x2 = GetBits(v2.X);
                _y2 = GetBits(v2.Y);
                _z2 = GetBits(v2.Z);
                _x3 = GetBits(repeat.X);
                _y3 = GetBits(repeat.Y);
                _z3 = GetBits(repeat.Z);
            }

            /// <summary>
            /// The order is rotated to start at the lexicographically smallest vertex while keeping
            /// its winding, so every rotation of the same triangle gives one key. For example, with
            /// b smallest the key is (b, c, a, a).
            /// </summary>
            public static TriangleKey FromTriangle(Point3f a, Point3f b, Point3f c)
            {
                int start = 0;
                Point3f min = a;
                if (IsLess(b, min)) { min = b; start = 1; }
                // min is not updated here because c is the last candidate.
                if (IsLess(c, min)) { start = 2; }

                return start switch
                {
                    1 => new TriangleKey(b, c, a, a),
                    2 => new TriangleKey(c, a, b, b),
                    _ => new TriangleKey(a, b, c, c)
                };
            }

            public static TriangleKey FromQuad(Point3f a, Point3f b, Point3f c, Point3f d)
            {
                int start = 0;
                Point3f[] verts = { a, b, c, d };
                for (int i = 1; i < 4; i++)
                {
                    if (IsLess(verts[i], verts[start])) start = i;
                }
                // & 3 wraps the index modulo 4. For example, start = 2 gives vertices 2, 3, 0, 1.
                return new TriangleKey(verts[start], verts[(start + 1) & 3], verts[(start + 2) & 3], verts[(start + 3) & 3]);
            }

            /// <summary>
            /// Compares X, then Y, then Z, on the float values rather than their bits.
            /// </summary>
            private static bool IsLess(in Point3f a, in Point3f b)
            {
                if (a.X != b.X) return a.X < b.X;
                if (a.Y != b.Y) return a.Y < b.Y;
                return a.Z < b.Z;
            }

            public bool Equals(TriangleKey other) =>
                _x0 == other._x0 && _y0 == other._y0 && _z0 == other._z0 &&
                _x1 == other._x1 && _y1 == other._y1 && _z1 == other._z1 &&
                _x2 == other._x2 && _y2 == other._y2 && _z2 == other._z2 &&
                _x3 == other._x3 && _y3 == other._y3 && _z3 == other._z3;

            public override bool Equals(object? obj) => obj is TriangleKey k && Equals(k);

            /// <summary>
            /// The twelve bit-pattern fields are mixed with the usual 17/31 scheme, and overflow
            /// wraps inside unchecked.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 17;
                    hash = hash * 31 + _x0; hash = hash * 31 + _y0; hash = hash * 31 + _z0;
                    hash = hash * 31 + _x1; hash = hash * 31 + _y1; hash = hash * 31 + _z1;
                    hash = hash * 31 + _x2; hash = hash * 31 + _y2; hash = hash * 31 + _z2;
                    hash = hash * 31 + _x3; hash = hash * 31 + _y3; hash = hash * 31 + _z3;
                    return hash;
                }
            }
        }

        /// <summary>Edge cache key. Orders the two endpoints so either direction gives the same key.</summary>
        public readonly struct EdgeKey : IEquatable<EdgeKey>
        {
            private readonly long _oX, _oY, _oZ;
            private readonly long _nX, _nY, _nZ;

            /// <summary>
            /// The points are swapped when the neighbor is lexicographically smaller by X, then Y,
            /// then Z, so the key does not depend on edge direction.
            /// </summary>
            public static void OrderPoints(ref Point3d origin, ref Point3d neighbor)
            {
                if (neighbor.X < origin.X || (neighbor.X == origin.X && (neighbor.Y < origin.Y || (neighbor.Y == origin.Y && neighbor.Z < origin.Z))))
                {
                    var temp = origin;
                    origin = neighbor;
                    neighbor = temp;
                }
            }

            public EdgeKey(Point3d origin, Point3d neighbor)
            {
                OrderPoints(ref origin, ref neighbor);

                // Full 64-bit double bit patterns are used here, because edge points are Point3d
                // rather than Point3f.
                _oX = BitConverter.DoubleToInt64Bits(origin.X);
                _oY = BitConverter.DoubleToInt64Bits(origin.Y);
                _oZ = BitConverter.DoubleToInt64Bits(origin.Z);
                _nX = BitConverter.DoubleToInt64Bits(neighbor.X);
                _nY = BitConverter.DoubleToInt64Bits(neighbor.Y);
                _nZ = BitConverter.DoubleToInt64Bits(neighbor.Z);
            }

            public bool Equals(EdgeKey other) =>
                _oX == other._oX && _oY == other._oY && _oZ == other._oZ &&
                _nX == other._nX && _nY == other._nY && _nZ == other._nZ;

            public override bool Equals(object? obj) => obj is EdgeKey k && Equals(k);

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 17;
                    hash = hash * 31 + _oX.GetHashCode();
                    hash = hash * 31 + _oY.GetHashCode();
                    hash = hash * 31 + _oZ.GetHashCode();
                    hash = hash * 31 + _nX.GetHashCode();
                    hash = hash * 31 + _nY.GetHashCode();
                    hash = hash * 31 + _nZ.GetHashCode();
                    return hash;
                }
            }
        }

        public struct TriangleEntry
        {
            public double Elevation;
            public Vector3d Normal;
            public Vector3d Direction;
            public int Index;
            public bool IsValid;
        }

        public struct EdgeEntry
        {
            public double Elevation;
            public Vector3d Direction;
            public int Index;
            public bool IsValid;
        }

        /// <summary>
        /// Triangle lookup and pending buffers swapped by SwapBuffers; the two edge dictionaries
        /// below work the same way.
        /// </summary>
        private Dictionary<TriangleKey, TriangleEntry> _current = new();
        private Dictionary<TriangleKey, TriangleEntry> _previous = new();
        private Dictionary<EdgeKey, EdgeEntry> _currentVertex = new();
        private Dictionary<EdgeKey, EdgeEntry> _previousVertex = new();

        // Union used only to reinterpret float bits as Int32 without conversion
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        private struct FloatBits
        {
            /// <summary>
            /// Both fields sit at offset 0, so writing FloatValue and reading IntValue returns the
            /// same 32 bits as an integer.
            /// </summary>
            [System.Runtime.InteropServices.FieldOffset(0)] public float FloatValue;
            [System.Runtime.InteropServices.FieldOffset(0)] public int IntValue;
        }
    }
}
