/*
 * Keeps a bounding box and XY vertex list for the first boundary outline of
 * TerrainFeatureManager.Instance, and tests points against them. Bounds() compares the manager's
 * Revision with the last revision it saw and calls BuildBounds only when the two differ, so
 * callers share one PolygonBounds until the revision changes. IsOutside rejects by bounding box
 * first and only then runs TerrainMeshBuilder.IsPointInPolygon on the vertices.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace App.Contours;

/// <summary>
/// Shared cache for the site polyline + bbox. Rebuilt only when the
/// <see cref="TerrainFeatureManager"/> revision changes.
/// </summary>
internal static class PolygonCache
{
    /// <summary>
    /// Null when no usable outline exists; IsOutside treats a null bounds as "not outside".
    /// </summary>
    private static PolygonBounds cached;

    public static PolygonBounds Bounds()
    {
        var a = TerrainFeatureManager.Instance.Revision;
        // cachedRevision starts at -1, so the first call builds unless the manager's Revision is
        // itself -1.
        if (a != cachedRevision)
        {
            // A null result is cached too, so a missing outline is not looked up again until the
            // revision moves.
            cached = BuildBounds();
            cachedRevision = a;
        }
        return cached;
    }

    private static PolygonBounds BuildBounds()
    {
        var a = TerrainFeatureManager.Instance.Boundaries;
        if (a == null || a.Count == 0)
        {
            return null;
        }
        // Only the first boundary is used; any later entries are ignored.
        var b = a[0]?.Outline;
        if (b is null)
        {
            return null;
        }
        // Fewer than three points cannot enclose an area.
        var c = b.PointCount;
        if (c < 3)
        {
            return null;
        }
        var h = new List<(double X, double Y)>(c);
        for (var m = 0; m < c; m++)
        {
            var n = b.Point(m);
            // Z is dropped, so every containment test is 2D.
            h.Add((n.X, n.Y));
        }
        return new PolygonBounds(h);
    }

    /// <summary>
    /// True when the point lies outside the site bbox or polygon; false when no site is known.
    /// </summary>
    public static bool IsOutside(Point3d a, PolygonBounds b)
    {
        if (b is null)
        {
            return false;
        }
        // The cheap bbox rejection runs before the polygon test; points exactly on a bbox edge go
        // on to the polygon test.
        if (a.X < b.MinX
            || a.X > b.MaxX
            || a.Y < b.MinY
            || a.Y > b.MaxY)
        {
            return true;
        }
        return !TerrainMeshBuilder.IsPointInPolygon(a.X, a.Y, b.Vertices);
    }

    private static int cachedRevision = -1;
}

internal sealed class PolygonBounds
{
    public readonly List<(double X, double Y)> Vertices;
    public readonly double MinX, MinY, MaxX, MaxY;

    public PolygonBounds(List<(double X, double Y)> poly)
    {
        Vertices = poly;
        // Extreme sentinels let the first vertex set all four bounds; the list is stored by
        // reference, not copied.
        MinX = MinY = double.MaxValue;
        MaxX = MaxY = double.MinValue;
        foreach (var (c, h) in poly)
        {
            if (c < MinX) MinX = c;
            if (c > MaxX) MaxX = c;
            if (h < MinY) MinY = h;
            if (h > MaxY) MaxY = h;
        }
    }
}
