/*
 * Checks a ramp against fixed limits. A width of 1.5 or more raises the allowed drop from 6 to 10,
 * the length must reach 16.667 less 0.5 slack, the landing length must be zero, and the clearance
 * and surface checks apply only to reversed or closed ramps. Build fills the verdict flags, adds
 * two fixed notes and the shared warnings, then ANDs its seven check flags into IsValid.
 */
using System;
using App.Contours;
using App.Resources;
using LandArchGrade.Terrain;

namespace App.RampRules
{
    /// <summary>
    /// 无障碍坡道标准：宽度不小于 1.5 时允许更大落差
    /// </summary>
    public class RampRuleAccessible : ITerrainSource
    {
        private const double MinLength = 16.667;
        private const double MaxLanding = 0.0;
        private const double MinWidth = 1.2;
        private const double MinSurface = 1.5;
        private const double NarrowDrop = 6.0;
        private const double WideDrop = 10.0;
        private const double WideWidth = 1.5;
        private const double MinClearance = 0.1;

        public string Name => StringTable.CachedString391();
        public string Description => StringTable.CachedString392();
        public string[] Tags => Array.Empty<string>();
        public string Source => StringTable.GetString128();

        public RampVerdict Build(RampInput input, RampData rampData)
        {
            var result = new RampVerdict
            {
                Span = input.Length,
                Rise = input.Width,
                Run = input.Drop,
                Slope = input.Rise,
                Code = StringTable.GetString128()
            };

            // 1.499999 is WideWidth with 1e-6 slack. Width 1.6 allows a drop of 10 and width 1.3
            // only 6, so a drop of 8 passes only in the first case.
            bool isWide = rampData.Width >= 1.499999;
            double maxDrop = isWide ? WideDrop : NarrowDrop;
            result.Label = isWide ? StringTable.CachedString1053() : StringTable.CachedString1052();
            result.Limit = MinLength;
            result.Offset = maxDrop;
            result.Ratio = 0.0;
            result.Tolerance = MinWidth;
            result.Margin = MaxLanding;
            result.Step = MinClearance;
            result.Cap = MinSurface;
            // 16.167 is MinLength minus 0.5.
            result.IsWide = input.Length >= 16.167;
            result.HasSide = input.Drop <= maxDrop + 0.000001;
            result.IsShallow = true;
            // MaxLanding is zero, so any landing length beyond 1e-6 fails.
            result.IsLengthOk = rampData.LandingLength <= 0.000001;
            result.IsGradeOk = rampData.Width >= 1.199999;
            result.IsClear = !rampData.Reversed || rampData.Tolerance >= 0.099999;
            result.IsSurfaceOk = !rampData.Closed || rampData.SlopeFactor >= 1.499999;
            result.Notes.Add(StringTable.CachedString1054());
            result.Notes.Add(StringTable.CachedString1055());
            // Step 0.1 and Cap 1.5 are positive, so the step note appears for every non-reversed
            // ramp and the cap note for every open one.
            RampMath.AddWarnings(result, rampData, false);
            result.IsValid = result.IsWide && result.HasSide && result.IsShallow && result.IsLengthOk
                && result.IsGradeOk && result.IsClear && result.IsSurfaceOk;
            return result;
        }
    }
}
