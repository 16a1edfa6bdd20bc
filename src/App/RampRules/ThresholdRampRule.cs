/*
 * A ramp rule with two regimes, chosen by the normalized material. A material equal to Source uses
 * rise bands; any other value uses fixed flat-case limits. Build seeds the verdict with the echoed
 * inputs and a Margin of -1, hands it to ApplyBandedRules or ApplyFlatRules, and then ANDs every
 * check flag and !IsRejected into IsValid. Both paths end with RampMath.AddWarnings, and only the
 * banded path can pass true, when Rise is within FlatRise.
 */
using System;
using App.Contours;
using App.Resources;
using LandArchGrade.Terrain;

namespace App.RampRules;
public class ThresholdRampRule : ITerrainSource
{
    private const double BaseWidth = 1.0;
    private const double MinClearWidth = 1.1;
    private const double MinLanding = 1.4;
    private const double MinTolerance = 0.04;
    private const double FlatRise = 0.03;
    private const double FlatLimit = 10;
    private const double FlatRatio = 1.0;
    private const double FlatClearWidth = 0.7;
    private const double FlatLanding = 0.7;
    private const double NoMargin = -1.0;
    /// <summary>
    /// Each entry is (max rise, length limit, label suffix), ordered by increasing max rise;
    /// ApplyBandedRules takes the first band whose max rise covers Rise.
    /// </summary>
    private static readonly (double, double, string)[] Bands =
    {
        (0.05, 6, StringTable.CachedString1078()),
        (0.10, 10, StringTable.CachedString1079()),
        (0.25, 12, StringTable.CachedString1080()),
        (0.50, 16, StringTable.CachedString1081()),
        (1.00, 20, StringTable.CachedString1082())
    };

    public string Name => StringTable.CachedString395();
    public string Description => StringTable.CachedString396();
    public string[] Tags => new[] { StringTable.CachedString1069(), StringTable.CachedString1070() };
    public string Source => StringTable.CachedString1069();

    public RampVerdict Build(RampInput a, RampData b)
    {
        var c = NormalizeMaterial(b.Material);
        var m = string.Equals(c, StringTable.CachedString1069(), StringComparison.OrdinalIgnoreCase);
        var h = new RampVerdict
        {
            Span = a.Length,
            Rise = a.Width,
            Run = a.Drop,
            Slope = a.Rise,
            Code = c,
            Margin = -1.0
        };
        if (m)
        {
            ApplyBandedRules(a, b, h);
        }
        else
        {
            ApplyFlatRules(a, b, h);
        }
        h.IsValid = h.IsWide && h.HasSide && h.IsShallow && h.IsLengthOk && h.IsGradeOk && h.IsClear && h.IsSurfaceOk && !h.IsRejected;
        return h;
    }

    private void ApplyBandedRules(RampInput a, RampData b, RampVerdict c)
    {
        c.Tolerance = MinClearWidth;
        c.Step = MinTolerance;
        c.Cap = MinLanding;
        // Stays -1 when no band matches, which means Rise is above 1.00 plus slack.
        var h = -1;
        for (var m = 0; m < Bands.Length; m++)
        {
            // For example, Rise 0.2 fails the 0.05 and 0.10 bands and matches 0.25, giving Limit
            // 12 and Ratio 0.25, and IsWide then needs Length >= 11.5.
            if (a.Rise <= Bands[m].Item1 + 1E-06)
            {
                h = m;
                break;
            }
        }
        if (h >= 0)
        {
            var n = Bands[h];
            c.Label = StringTable.CachedString1071() + n.Item3;
            c.Limit = n.Item2;
            c.Offset = 0.0;
            c.Ratio = n.Item1;
            // A ramp may fall up to half a unit short of the band's length.
            c.IsWide = a.Length >= n.Item2 - 0.5;
            c.IsShallow = true;
            c.HasSide = true;
        }
        else
        {
            // A rise steeper than the last band is rejected outright, so IsValid is false whatever
            // else passes.
            c.Label = StringTable.CachedString1072();
            c.Limit = 20.0;
            c.Offset = 0.0;
            c.IsWide = a.Length >= 19.5;
            c.IsShallow = false;
            c.HasSide = true;
            c.IsRejected = true;
            c.Notes.Add(StringTable.CachedString1073());
        }
        // This regime has no landing-length check.
        c.IsLengthOk = true;
        c.IsGradeOk = b.Width >= MinClearWidth - 1E-06;
        c.IsClear = !b.Reversed || b.Tolerance >= MinTolerance - 1E-06;
        // Within FlatRise the SlopeFactor check is waived, and a Closed ramp only gets a note.
        if (a.Rise <= FlatRise + 1E-06)
        {
            c.IsSurfaceOk = true;
            if (b.Closed)
            {
                c.Notes.Add(StringTable.CachedString1074());
            }
        }
        else
        {
            c.IsSurfaceOk = !b.Closed || b.SlopeFactor >= MinLanding - 1E-06;
        }
        // This note is advisory; it is added for rises in the two top bands and beyond.
        if (a.Rise > 0.25 + 1E-06)
        {
            c.Notes.Add(StringTable.CachedString1075());
        }
        c.Notes.Add(StringTable.CachedString1076());
        RampMath.AddWarnings(c, b, a.Rise <= FlatRise + 1E-06);
    }

    private void ApplyFlatRules(RampInput a, RampData b, RampVerdict c)
    {
        c.Label = StringTable.CachedString1077();
        c.Tolerance = FlatClearWidth;
        c.Step = MinTolerance;
        c.Cap = FlatLanding;
        c.Limit = FlatLimit;
        c.Ratio = FlatRatio;
        c.Offset = 0.0;
        // 9.5 is FlatLimit minus the same half-unit slack.
        c.IsWide = a.Length >= 9.5;
        // FlatRatio 1.0 matches the top band's max rise.
        c.IsShallow = a.Rise <= FlatRatio + 1E-06;
        c.HasSide = true;
        c.IsLengthOk = true;
        c.IsGradeOk = b.Width >= FlatClearWidth - 1E-06;
        c.IsClear = !b.Reversed || b.Tolerance >= MinTolerance - 1E-06;
        c.IsSurfaceOk = !b.Closed || b.SlopeFactor >= FlatLanding - 1E-06;
        RampMath.AddWarnings(c, b, false);
    }

    private string NormalizeMaterial(string a)
    {
        return RampMath.MatchOption(a, Tags, Source);
    }
}
