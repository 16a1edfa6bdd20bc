/*
 * A ramp rule that lets the allowed drop grow with ramp length through a lookup table and sets a
 * minimum width for each material. Build passes the material, Tags and Source to
 * RampMath.MatchOption, fills a RampVerdict with the limits, check flags, notes and warnings, and
 * finally ANDs the flags into IsValid.
 */
using System;
using System.Linq;
using App.Contours;
using App.Resources;
using LandArchGrade.Terrain;

namespace App.RampRules;
public class BandedRampRule : ITerrainSource
{
    private const double MaxLength = 12.0;
    private const double MaxLanding = 2.0;
    private const double MinLanding = 1.2;
    private const double MinTolerance = 0.1;
    private const double SteepRise = 0.3;
    /// <summary>
    /// Pairs of (length, allowed drop) passed to RampMath.Interpolate; from 12 to 20, each extra
    /// unit of length allows one more unit of drop.
    /// </summary>
    private static readonly (double, double)[] LengthTable =
    {
        (12, 2),
        (13, 3),
        (14, 4),
        (15, 5),
        (16, 6),
        (17, 7),
        (18, 8),
        (19, 9),
        (20, 10)
    };

    public string Name => StringTable.CachedString387();
    public string Description => StringTable.CachedString388();
    public string[] Tags => new[] { StringTable.CachedString1083(), StringTable.CachedString1084(), StringTable.CachedString1085() };
    public string Source => StringTable.CachedString1083();

    public RampVerdict Build(RampInput a, RampData b)
    {
        var c = NormalizeMaterial(b.Material);
        var h = MinWidthFor(c);
        var m = LabelFor(c);
        var n = new RampVerdict
        {
            Span = a.Length,
            Rise = a.Width,
            Run = a.Drop,
            Slope = a.Rise,
            Code = c,
            Limit = MaxLength,
            Tolerance = h,
            Margin = MaxLanding,
            Step = MinTolerance,
            Cap = MinLanding
        };
        // Below 11.5 the table is skipped: IsWide is false, which makes the verdict invalid
        // whatever the other flags are, while HasSide and IsShallow are set true.
        if (a.Length < 11.5)
        {
            n.IsWide = false;
            n.Offset = 0.0;
            n.Ratio = 0.0;
            n.Label = m + StringTable.CachedString1086();
            n.HasSide = true;
            n.IsShallow = true;
        }
        else
        {
            var o = RampMath.Interpolate(a.Length, LengthTable);
            // A non-positive interpolation result falls back to 10, the table's largest drop.
            if (o <= 0.0)
            {
                o = 10;
            }
            // The allowed rise is the drop divided by the length. For example, o = 6 at Length 16
            // gives p = 0.375, so the ramp passes HasSide when Drop <= 6 and IsShallow when Rise
            // <= 0.375.
            var p = o / a.Length;
            n.Offset = o;
            n.Ratio = p;
            // The length in the label is capped at 20 and rounded, so longer ramps show 20.
            var r = (int)Math.Round(Math.Min(a.Length, 20.0));
            n.Label = m + StringTable.CachedString1087() + r + StringTable.CachedString570()
                + o.ToString(StringTable.CachedString508()) + StringTable.CachedString1088();
            n.IsWide = true;
            // The 1E-06 slack lets values equal to a limit pass despite floating-point error; the
            // checks below use the same pattern.
            n.HasSide = a.Drop <= o + 1E-06;
            n.IsShallow = a.Rise <= p + 1E-06;
        }
        // The limit here is written as a literal, MaxLanding plus the slack.
        n.IsLengthOk = b.LandingLength <= 2.000001;
        n.IsGradeOk = b.Width >= h - 1E-06;
        // The Tolerance check applies only when Reversed is set, and the SlopeFactor check only
        // when Closed is set.
        n.IsClear = !b.Reversed || b.Tolerance >= MinTolerance - 1E-06;
        n.IsSurfaceOk = !b.Closed || b.SlopeFactor >= MinLanding - 1E-06;
        n.Notes.Add(StringTable.CachedString1089());
        RampMath.AddWarnings(n, b, false);
        // The steep-rise note is advisory and does not feed into IsValid.
        if (a.Rise > SteepRise + 1E-06)
        {
            n.Notes.Add(StringTable.CachedString1090());
        }
        n.IsValid = n.IsWide && n.HasSide && n.IsShallow && n.IsLengthOk && n.IsGradeOk && n.IsClear && n.IsSurfaceOk && !n.IsRejected;
        return n;
    }

    private double MinWidthFor(string a)
    {
        if (a == StringTable.CachedString1084())
        {
            return 0.9;
        }
        if (a == StringTable.CachedString1085())
        {
            return 1.2;
        }
        return 1.5;
    }

    private string LabelFor(string a)
    {
        if (a == StringTable.CachedString1084())
        {
            return StringTable.CachedString1091();
        }
        if (a == StringTable.CachedString1085())
        {
            return StringTable.CachedString1092();
        }
        return StringTable.CachedString1093();
    }

    private string NormalizeMaterial(string a)
    {
        return RampMath.MatchOption(a, Tags, Source);
    }
}
