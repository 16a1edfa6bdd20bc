/*
 * Classifies a ramp into a slope band and checks it against that band's limits, with one band
 * table for each of the two tag types. Build resolves the type from rampData.Material and sets the
 * shared landing, clearance and surface thresholds. CheckPrimary or CheckSecondary then picks the
 * band and sets Tolerance, and the common checks that depend on that Tolerance run afterwards.
 * Slopes above the last band set IsRejected, which IsValid also tests.
 */
using System;
using App.Contours;
using App.Resources;
using LandArchGrade.Terrain;

namespace App.RampRules
{
    /// <summary>
    /// 按坡度分段检测坡道：两种类型各有一组坡度分段
    /// </summary>
    public class RampRuleSlopeBand : ITerrainSource
    {
        private const double PrimaryGentleSlope = 5.0;
        private const double PrimaryModerateSlope = 8.0;
        private const double PrimaryModerateDrop = 2.0;
        private const double PrimarySteepSlope = 10.0;
        private const double PrimarySteepDrop = 0.5;
        private const double PrimaryNoteSlope = 4.0;
        private const double PrimaryMinWidth = 1.4;
        private const double SecondaryGentleSlope = 6.0;
        private const double SecondaryModerateSlope = 10.0;
        private const double SecondaryModerateDrop = 2.0;
        private const double SecondarySteepSlope = 12.0;
        private const double SecondarySteepDrop = 0.5;
        private const double SecondaryNoteSlope = 5.0;
        private const double SecondaryMinWidth = 1.2;
        private const double MaxLanding = 2.0;
        private const double MinSurface = 1.2;
        private const double MinClearance = 0.05;
        private const double NoteDropLimit = 10.0;

        public string Name => StringTable.CachedString393();
        public string Description => StringTable.CachedString394();
        /// <summary>
        /// Tags are rebuilt on each read, and the first entry doubles as Source, so an unmatched
        /// material resolves to the primary type.
        /// </summary>
        public string[] Tags => new string[] { StringTable.CachedString1056(), StringTable.CachedString1057() };
        public string Source => StringTable.CachedString1056();

        public RampVerdict Build(RampInput input, RampData rampData)
        {
            string type = ResolveType(rampData.Material);
            // MatchOption returns the tag's own spelling, so this comparison succeeds for any case
            // variant of the material.
            bool isPrimary = string.Equals(type, StringTable.CachedString1056(), StringComparison.OrdinalIgnoreCase);

            // Margin, Step and Cap are fixed across both types; Step and Cap feed the warnings
            // from RampMath.AddWarnings.
            var result = new RampVerdict
            {
                Span = input.Length,
                Rise = input.Width,
                Run = input.Drop,
                Slope = input.Rise,
                Code = type,
                Margin = MaxLanding,
                Step = MinClearance,
                Cap = MinSurface
            };

            // The branch must run first because it sets Tolerance, which the width check below
            // reads.
            if (isPrimary)
            {
                CheckPrimary(input, rampData, result);
            }
            else
            {
                CheckSecondary(input, rampData, result);
            }

            result.IsLengthOk = rampData.LandingLength <= 2.000001;
            // Width must reach 1.4 for the primary type or 1.2 for the secondary type, within
            // 1e-6.
            result.IsGradeOk = rampData.Width >= result.Tolerance - 0.000001;
            result.IsClear = !rampData.Reversed || rampData.Tolerance >= 0.049999;
            result.IsSurfaceOk = !rampData.Closed || rampData.SlopeFactor >= 1.199999;
            result.Notes.Add(StringTable.CachedString1058());
            RampMath.AddWarnings(result, rampData, false);
            // A rejected slope fails even when its other flags pass.
            result.IsValid = result.IsWide && result.HasSide && result.IsShallow && result.IsLengthOk
                && result.IsGradeOk && result.IsClear && result.IsSurfaceOk && !result.IsRejected;
            return result;
        }

        private void CheckPrimary(RampInput input, RampData rampData, RampVerdict result)
        {
            result.Tolerance = PrimaryMinWidth;
            // The band is chosen from input.Width. Each threshold carries 1e-6 slack, so exactly
            // 5.0 falls in the first band.
            double slope = input.Width;
            if (slope <= 5.000001)
            {
                result.Label = StringTable.CachedString1059();
                // Each Limit equals 100 divided by the band's upper slope bound (100 / 8 = 12.5),
                // and the steepest band keeps the previous value.
                result.Limit = 20.0;
                result.Offset = 0.0;
                result.Ratio = 0.0;
                result.IsWide = true;
                result.HasSide = true;
                result.IsShallow = true;
                // The note is added only near the top of the gentle band, from 4 up to 5, when the
                // drop exceeds 10; its text embeds NoteDropLimit and PrimaryNoteSlope.
                if (slope >= 3.999999 && input.Drop > 10.000001)
                {
                    result.Notes.Add($"{StringTable.CachedString1060()}{NoteDropLimit.ToString(StringTable.CachedString511())}{StringTable.CachedString1061()}{PrimaryNoteSlope}{StringTable.CachedString571()}");
                }
            }
            else if (slope <= 8.000001)
            {
                result.Label = StringTable.CachedString1062();
                result.Limit = 12.5;
                result.Offset = PrimaryModerateDrop;
                result.Ratio = 0.0;
                result.IsWide = true;
                // For example, slope 7 with a drop of 1.5 passes, while a drop of 3 fails.
                result.HasSide = input.Drop <= 2.000001;
                result.IsShallow = true;
            }
            else if (slope <= 10.000001)
            {
                result.Label = StringTable.CachedString1063();
                result.Limit = 10.0;
                result.Offset = PrimarySteepDrop;
                result.Ratio = 0.0;
                result.IsWide = true;
                result.HasSide = input.Drop <= 0.500001;
                result.IsShallow = true;
            }
            else
            {
                result.Label = StringTable.CachedString1064();
                result.Limit = 10.0;
                result.Offset = 0.0;
                result.Ratio = 0.0;
                // Above 10 no band applies, so IsWide is cleared and IsRejected is set, and the
                // ramp is invalid whatever its other checks give.
                result.IsWide = false;
                result.HasSide = true;
                result.IsShallow = true;
                result.IsRejected = true;
            }
        }

        private void CheckSecondary(RampInput input, RampData rampData, RampVerdict result)
        {
            result.Tolerance = SecondaryMinWidth;
            // Uses the same band logic as CheckPrimary with higher thresholds of 6, 10 and 12.
            double slope = input.Width;
            if (slope <= 6.000001)
            {
                result.Label = StringTable.CachedString1065();
                // 100 / 6 gives 16.667; the later bands give 10 and 8.333.
                result.Limit = 16.667;
                result.Offset = 0.0;
                result.Ratio = 0.0;
                result.IsWide = true;
                result.HasSide = true;
                result.IsShallow = true;
                // The note range here is 5 up to 6, using SecondaryNoteSlope.
                if (slope >= 4.999999 && input.Drop > 10.000001)
                {
                    result.Notes.Add($"{StringTable.CachedString1060()}{NoteDropLimit.ToString(StringTable.CachedString511())}{StringTable.CachedString1061()}{SecondaryNoteSlope}{StringTable.CachedString571()}");
                }
            }
            else if (slope <= 10.000001)
            {
                result.Label = StringTable.CachedString1066();
                result.Limit = 10.0;
                result.Offset = SecondaryModerateDrop;
                result.Ratio = 0.0;
                result.IsWide = true;
                result.HasSide = input.Drop <= 2.000001;
                result.IsShallow = true;
            }
            else if (slope <= 12.000001)
            {
                result.Label = StringTable.CachedString1067();
                result.Limit = 8.333;
                result.Offset = SecondarySteepDrop;
                result.Ratio = 0.0;
                result.IsWide = true;
                result.HasSide = input.Drop <= 0.500001;
                result.IsShallow = true;
            }
            else
            {
                result.Label = StringTable.CachedString1068();
                result.Limit = 8.333;
                result.Offset = 0.0;
                result.Ratio = 0.0;
                // Slopes above 12 are rejected.
                result.IsWide = false;
                result.HasSide = true;
                result.IsShallow = true;
                result.IsRejected = true;
            }
        }

        private string ResolveType(string material)
        {
            // Matching is case-insensitive against Tags; an empty or unknown material gives
            // Source.
            return RampMath.MatchOption(material, Tags, Source);
        }
    }
}
