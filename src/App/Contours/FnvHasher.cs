/*
 * Builds 64-bit FNV-1a hashes over geometry, so inputs with equal contents give equal values. Each
 * Mix method takes the running hash and returns it with more input folded in, so callers chain
 * calls starting from OffsetBasis, and the order of calls is part of the result. Wider values are
 * broken into bytes through MixLong. Every list is preceded by its count, so [[a],[b]] and [[a,b]]
 * hash differently. MixBundle and MixFootprints are the entry points that start from the basis
 * themselves.
 */
using System;
using System.Collections.Generic;

namespace App.Contours;
public static class FnvHasher
{
    public const ulong OffsetBasis = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;

    public static ulong MixByte(ulong hash, byte value)
    {
        unchecked
        {
            // The unchecked block lets the multiply wrap modulo 2^64, which the hash arithmetic
            // relies on.
            return (hash ^ value) * FnvPrime;
        }
    }

    public static ulong MixLong(ulong hash, long value)
    {
        unchecked
        {
            // Consumes all eight bytes, lowest first; shifting a negative value keeps its sign
            // bits, but no byte past the eighth is ever read.
            for (var i = 0; i < 8; i++)
            {
                hash = (hash ^ (byte)value) * FnvPrime;
                value >>= 8;
            }
            return hash;
        }
    }

    public static ulong MixInt(ulong hash, int value)
    {
        unchecked
        {
            // Sign-extends the int, so -1 mixes eight 0xFF bytes and an int hashes the same as the
            // equal long.
            return MixLong(hash, (long)value);
        }
    }

    public static ulong MixBool(ulong hash, bool value)
    {
        unchecked
        {
            return MixByte(hash, (byte)(value ? 1 : 0));
        }
    }

    public static ulong MixFloat(ulong hash, double value)
    {
        unchecked
        {
            // Mixes the raw IEEE bit pattern, so 0.0 and -0.0 hash differently.
            return MixLong(hash, BitConverter.DoubleToInt64Bits(value));
        }
    }

    public static ulong MixString(ulong hash, string value)
    {
        unchecked
        {
            // A null string mixes a single 0xFF byte, while an empty string mixes its length 0, so
            // the two stay distinct.
            if (value == null)
                return MixByte(hash, (byte)0xFF);
            hash = MixInt(hash, value.Length);
            foreach (var ch in value)
                hash = MixLong(hash, ch);
            return hash;
        }
    }

    public static ulong MixQuantized(ulong hash, double value)
    {
        unchecked
        {
            // Hashes the long returned by CoordinateScale.ToScaledValue rather than the double's
            // own bits.
            return MixLong(hash, CoordinateScale.ToScaledValue(value));
        }
    }

    internal static ulong MixPoint(ulong hash, (double X, double Y, double Z) p)
    {
        unchecked
        {
            hash = MixQuantized(hash, p.X);
            hash = MixQuantized(hash, p.Y);
            return MixQuantized(hash, p.Z);
        }
    }

    internal static ulong MixPoints(ulong hash, List<(double X, double Y, double Z)> pts)
    {
        unchecked
        {
            hash = MixInt(hash, pts.Count);
            foreach (var p in pts)
                hash = MixPoint(hash, p);
            return hash;
        }
    }

    public static ulong MixBundle(GeometryBuffer state)
    {
        unchecked
        {
            var hash = OffsetBasis;
            if (state == null)
                return hash;

            // Section tags 1 to 4 keep neighbouring lists from running into one another in the
            // byte stream.
            hash = MixByte(hash, (byte)1);
            hash = MixInt(hash, state.Points.Count);
            foreach (var p in state.Points)
            {
                hash = MixPoint(hash, p);
            }

            hash = MixByte(hash, (byte)2);
            hash = MixInt(hash, state.PointGroups.Count);
            foreach (var pts in state.PointGroups)
            {
                hash = MixPoints(hash, pts);
            }

            hash = MixByte(hash, (byte)3);
            hash = MixInt(hash, state.Outlines.Count);
            foreach (var pts in state.Outlines)
            {
                hash = MixPoints(hash, pts);
            }

            hash = MixByte(hash, (byte)4);
            if (state.ExtraPoints != null)
                hash = MixPoints(hash, state.ExtraPoints);
            else
                hash = MixInt(hash, -1);

            hash = MixBool(hash, state.UseExtraPoints);
            return hash;
        }
    }
    public static ulong MixFootprints(List<List<List<(double X, double Y)>>> footprints)
    {
        unchecked
        {
            var hash = OffsetBasis;
            // A null list returns the bare basis, the same value as a null state in MixBundle.
            if (footprints == null)
                return hash;
            hash = MixInt(hash, footprints.Count);
            foreach (var poly in footprints)
            {
                hash = MixInt(hash, poly.Count);
                foreach (var pts in poly)
                {
                    hash = MixInt(hash, pts.Count);
                    foreach (var (X, Y) in pts)
                    {
                        hash = MixQuantized(hash, X);
                        hash = MixQuantized(hash, Y);
                    }
                }
            }
            return hash;
        }
    }
}
