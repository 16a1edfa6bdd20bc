/*
 * Holds sketch records and sorts them by label into the buckets of a GeometryBuffer. Sketch
 * carries an id, label, flag and geometry. ComputeHash folds all of these except the id into a
 * cached hash through FnvHasher. The setters and list edits do not refresh that hash, so it must
 * be recomputed after changes. Partition reads records in list order, so that order decides which
 * record supplies ExtraPoints.
 */
using System;
using System.Collections.Generic;
using App.Resources;

namespace App.Contours;
public sealed class Sketch
{
    private Guid id;
    private string label;
    private bool flag;
    private ulong hash;

    public Guid GetId()
    {
        return id;
    }

    public void SetId(Guid value)
    {
        id = value;
    }

    public string GetLabel()
    {
        return label;
    }

    public void SetLabel(string value)
    {
        label = value;
    }

    public List<(double X, double Y, double Z)> Points { get; } = new List<(double X, double Y, double Z)>();
    public List<List<(double X, double Y, double Z)>> Strokes { get; } = new List<List<(double X, double Y, double Z)>>();
    public List<List<(double X, double Y)>> Holes { get; set; }

    public bool GetFlag()
    {
        return flag;
    }

    public void SetFlag(bool value)
    {
        flag = value;
    }

    public ulong GetHash()
    {
        return hash;
    }

    private void SetHash(ulong value)
    {
        hash = value;
    }

    /// <summary>
    /// Holes set to an empty list still counts as data.
    /// </summary>
    public bool HasData() => Points.Count > 0 || Strokes.Count > 0 || Holes != null;

    public void ComputeHash()
    {
        // This is the same value as FnvHasher.OffsetBasis.
        const ulong offsetBasis = 14695981039346656037UL;
        ulong r = offsetBasis;
        r = FnvHasher.MixString(r, GetLabel());
        r = FnvHasher.MixInt(r, Points.Count);
        foreach (var p in Points)
            r = FnvHasher.MixPoint(r, p);
        r = FnvHasher.MixInt(r, Strokes.Count);
        foreach (var pts in Strokes)
            r = FnvHasher.MixPoints(r, pts);
        if (Holes != null)
        {
            r = FnvHasher.MixInt(r, Holes.Count);
            foreach (var poly in Holes)
            {
                r = FnvHasher.MixInt(r, poly.Count);
                foreach (var (X, Y) in poly)
                {
                    r = FnvHasher.MixQuantized(r, X);
                    r = FnvHasher.MixQuantized(r, Y);
                }
            }
        }
        else
            r = FnvHasher.MixInt(r, -1);
        r = FnvHasher.MixBool(r, GetFlag());
        SetHash(r);
    }
}

public static class SketchPartitioner
{
    /// <summary>
    /// A null list returns an empty buffer.
    /// </summary>
    public static GeometryBuffer Partition(List<Sketch> records)
    {
        var state = new GeometryBuffer();
        if (records == null)
            return state;

        foreach (var record in records)
        {
            var typeName = record.GetLabel();
            if (typeName == StringTable.GetString14())
            {
                foreach (var p in record.Points)
                {
                    state.Points.Add(p);
                }
                continue;
            }
            if (typeName == StringTable.GetString275())
            {
                // Only the first record with this label that has at least one stroke sets
                // ExtraPoints and UseExtraPoints; later ones are ignored. The stroke list is
                // stored by reference, so later edits to it show through the buffer.
                if (state.ExtraPoints == null && record.Strokes.Count > 0)
                {
                    state.ExtraPoints = record.Strokes[0];
                    state.UseExtraPoints = record.GetFlag();
                }
                continue;
            }
            if (typeName == StringTable.GetString276())
            {
                foreach (var pts in record.Strokes)
                    state.Outlines.Add(pts);
                continue;
            }
            // Any other label sends its strokes to PointGroups and its Holes to Segments.
            foreach (var pts in record.Strokes)
                state.PointGroups.Add(pts);
            if (record.Holes != null)
                state.Segments.Add(record.Holes);
        }

        return state;
    }
}
