using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Geometry;

namespace App.Contours;

/// <summary>
/// Helpers for user-editable break (turn) verts on a graded panel.
/// Endpoints (verts[0] and verts[verts.Length-1]) are never user-editable —
/// only interior indices are accepted/returned.
/// </summary>
public static class Sequences
{
    public static int[] ValidInteriorIndices(int[] a, int b)
    {
        if (a == null || a.Length == 0)
        {
            return System.Array.Empty<int>();
        }
        var c = b - 1;
        var h = new SortedSet<int>();
        foreach (var m in a)
        {
            if (m > 0 && m < c)
            {
                h.Add(m);
            }
        }
        return h.ToArray();
    }

    // After inserting an interior vertex at index insIdx (points shifted right
    // by 1), every break at index >= insIdx must also shift right by 1.
    public static int[] ShiftIndicesFrom(int[] a, int b)
    {
        if (a == null || a.Length == 0)
        {
            return System.Array.Empty<int>();
        }
        var h = new int[a.Length];
        for (var m = 0; m < a.Length; m++)
        {
            h[m] = (a[m] >= b) ? a[m] + 1 : a[m];
        }
        return h;
    }

    // After the interior vertices at the given indices are removed,
    // renumber surviving break indices. Breaks AT a removed index disappear;
    // breaks above shift down by the count removed below them.
    public static int[] RemapIndices(int[] a, IEnumerable<int> b)
    {
        if (a == null || a.Length == 0)
        {
            return System.Array.Empty<int>();
        }
        var h = new SortedSet<int>(b).ToArray();
        var m = new List<int>();
        foreach (var o in a)
        {
            if (Array.IndexOf(h, o) >= 0)
            {
                continue;
            }
            var n = 0;
            foreach (var q in h)
            {
                if (q >= o)
                {
                    break;
                }
                n++;
            }
            m.Add(o - n);
        }
        m.Sort();
        return m.ToArray();
    }

    // After reversing the vertex order, each index i becomes (count - 1 - i).
    // Re-sort to keep ascending index order.
    public static int[] MirrorIndices(int[] a, int b)
    {
        if (a == null || a.Length == 0)
        {
            return System.Array.Empty<int>();
        }
        var c = b - 1;
        var h = new int[a.Length];
        for (var m = 0; m < a.Length; m++)
        {
            h[m] = c - a[m];
        }
        Array.Sort(h);
        return h;
    }

    // Between consecutive break / endpoint indices, interpolate the values read
    // at both ends onto the interior vertices, proportionally by 2D chord
    // distance, and hand each result to the setter.
    public static void InterpolateAlongPolyline(
        IList<Point3d> a,
        int[] b,
        Func<int, double> c,
        Action<int, double> h)
    {
        if (a == null || a.Count < 3)
        {
            return;
        }
        var m = a.Count;
        var n = ValidInteriorIndices(b, m);
        var o = new int[n.Length + 2];
        o[0] = 0;
        for (var p = 0; p < n.Length; p++)
        {
            o[p + 1] = n[p];
        }
        o[^1] = m - 1;
        for (var r = 0; r < o.Length - 1; r++)
        {
            var s = o[r];
            var t = o[r + 1];
            if (t - s < 2)
            {
                continue;
            }
            var x = c(s);
            var y = c(t);
            var z = 0.0;
            for (var bl = s; bl < t; bl++)
            {
                z += Distance2D(a[bl], a[bl + 1]);
            }
            if (z <= 0)
            {
                for (var by = s + 1; by < t; by++)
                {
                    h(by, x);
                }
                continue;
            }
            var @as = 0.0;
            for (var @do = s + 1; @do < t; @do++)
            {
                @as += Distance2D(a[@do - 1], a[@do]);
                var id = @as / z;
                h(@do, x + ((y - x) * id));
            }
        }
    }

    private static double Distance2D(Point3d a, Point3d b)
    {
        var h = b.X - a.X;
        var c = b.Y - a.Y;
        return Math.Sqrt((h * h) + (c * c));
    }

    public static int[] ParseIntList(string a)
    {
        if (string.IsNullOrEmpty(a))
        {
            return System.Array.Empty<int>();
        }
        var n = a.Split(',');
        var b = new List<int>(n.Length);
        foreach (var o in n)
        {
            if (int.TryParse(o, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m))
            {
                b.Add(m);
            }
        }
        return b.ToArray();
    }

    public static string FormatIntList(int[] a)
    {
        if (a == null || a.Length == 0)
        {
            return string.Empty;
        }
        var b = new string[a.Length];
        for (var c = 0; c < a.Length; c++)
        {
            b[c] = a[c].ToString(CultureInfo.InvariantCulture);
        }
        return string.Join(",", b);
    }

    public static double[] ParseDoubleList(string a)
    {
        if (string.IsNullOrEmpty(a))
        {
            return null;
        }
        var b = a.Split(',');
        var c = new double[b.Length];
        for (var h = 0; h < b.Length; h++)
        {
            if (!double.TryParse(b[h], NumberStyles.Float, CultureInfo.InvariantCulture, out c[h]))
            {
                return null;
            }
        }
        return c;
    }

    public static string FormatDoubleList(double[] a)
    {
        if (a == null || a.Length == 0)
        {
            return string.Empty;
        }
        var b = new string[a.Length];
        for (var c = 0; c < a.Length; c++)
        {
            b[c] = a[c].ToString("R", CultureInfo.InvariantCulture);
        }
        return string.Join(",", b);
    }
}
