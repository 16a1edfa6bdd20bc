/*
 * A ramp rule in two modes, chosen by the normalized material. The second tag selects
 * length-graded limits, and any other value uses the single basic limit. Build seeds fixed width,
 * landing and tolerance limits, and one helper then sets Label, Limit, Ratio, IsWide and
 * IsShallow. After that Build runs the shared width, landing, reversed and closed checks, adds a
 * steep-rise note, calls RampMath.AddWarnings and ANDs all the flags into IsValid.
 */
using System;
using App.Contours;
using App.Resources;
using LandArchGrade.Terrain;

namespace Profiles;
public class SimpleRampRule : ITerrainSource
{
    private const double MaxLength = 12.0;
    private const double MaxRise = 0.76;
    private const double MaxLanding = 2.083;
    private const double MinWidth = 0.915;
    private const double MinLanding = 1.525;
    private const double MinTolerance = 0.1;
    private const double MediumRise = 0.15;
    private const double MediumLength = 10.0;
    private const double WarnRise = 0.15;
    private const double ShortLength = 8.0;
    private const double ShortRise = 0.075;

    public string Name => StringTable.CachedString389();
    public string Description => StringTable.CachedString390();
    public string[] Tags => new[] { StringTable.CachedString1094(), StringTable.CachedString1070() };
    public string Source => StringTable.CachedString1094();

    public RampVerdict Build(RampInput a, RampData b)
    {
        var c = NormalizeMaterial(b.Material);
        var m = string.Equals(c, StringTable.CachedString1070(), StringComparison.OrdinalIgnoreCase);
        var h = new RampVerdict
        {
            Span = a.Length,
            Rise = a.Width,
            Run = a.Drop,
            Slope = a.Rise,
            Code = c,
            Tolerance = MinWidth,
            Margin = MaxLanding,
            Step = MinTolerance,
            Cap = MinLanding
        };
        if (m)
        {
            ApplyGradedRules(a, b, h);
        }
        else
        {
            ApplyBasicRules(a, b, h);
        }
        // These checks run after either helper, so both modes share them.
        h.IsLengthOk = b.LandingLength <= MaxLanding + 1E-06;
        h.IsGradeOk = b.Width >= MinWidth - 1E-06;
        h.IsClear = !b.Reversed || b.Tolerance >= MinTolerance - 1E-06;
        h.IsSurfaceOk = !b.Closed || b.SlopeFactor >= MinLanding - 1E-06;
        // The WarnRise note is advisory and does not affect IsValid.
        if (a.Rise > WarnRise + 1E-06)
        {
            h.Notes.Add(StringTable.CachedString1095());
        }
        RampMath.AddWarnings(h, b, false);
        h.IsValid = h.IsWide && h.HasSide && h.IsShallow && h.IsLengthOk && h.IsGradeOk && h.IsClear && h.IsSurfaceOk && !h.IsRejected;
        return h;
    }

    private void ApplyBasicRules(RampInput a, RampData b, RampVerdict c)
    {
        c.Label = StringTable.CachedString1096();
        c.Limit = MaxLength;
        c.Ratio = MaxRise;
        c.Offset = 0.0;
        // Lengths from 11.5 upward pass, half a unit under MaxLength.
        c.IsWide = a.Length >= 11.5;
        c.IsShallow = a.Rise <= MaxRise + 1E-06;
        c.HasSide = true;
    }

    private void ApplyGradedRules(RampInput a, RampData b, RampVerdict c)
    {
        // Length bands are tested from the longest down. For example, Length 10 fails 11.5 and
        // matches 9.5, so Rise must be at most 0.15, with Limit 10.
        if (a.Length >= 11.5)
        {
            c.Label = StringTable.CachedString1097();
            c.Limit = MaxLength;
            c.Ratio = MaxRise;
            c.IsWide = true;
            c.IsShallow = a.Rise <= MaxRise + 1E-06;
        }
        else if (a.Length >= 9.5)
        {
            c.Label = StringTable.CachedString1098();
            c.Limit = 10.0;
            c.Ratio = WarnRise;
            c.IsWide = true;
            c.IsShallow = a.Rise <= WarnRise + 1E-06;
        }
        else if (a.Length >= 7.5)
        {
            c.Label = StringTable.CachedString1099();
            c.Limit = ShortLength;
            c.Ratio = ShortRise;
            c.IsWide = true;
            c.IsShallow = a.Rise <= ShortRise + 1E-06;
        }
        else
        {
            // Under 7.5 the ramp is rejected and IsWide is false, so IsValid is false; IsShallow
            // is set true regardless of Rise.
            c.Label = StringTable.CachedString1100();
            c.Limit = ShortLength;
            c.Ratio = 0.0;
            c.IsWide = false;
            c.IsShallow = true;
            c.IsRejected = true;
        }
        c.Offset = 0.0;
        c.HasSide = true;
    }

    private string NormalizeMaterial(string a)
    {
        return RampMath.MatchOption(a, Tags, Source);
    }
}
