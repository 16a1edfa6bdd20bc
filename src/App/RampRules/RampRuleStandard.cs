/*
 * Checks a ramp by length against one of two types chosen from rampData.Material. Each type has a
 * minimum length and a maximum drop that rises linearly with length between two anchors. Build
 * sets the shared width, clearance and surface thresholds. CheckPrimary or CheckSecondary then
 * sets the length band, drop limit, label and landing check, and Build applies the common checks
 * and combines the flags into IsValid.
 */
using System;
using App.Contours;
using App.Resources;
using LandArchGrade.Terrain;

namespace App.RampRules
{
    /// <summary>
    /// 坡道标准：按所选类型使用两组长度与落差限值
    /// </summary>
    public class RampRuleStandard : ITerrainSource
    {
        private const double PrimaryLimit = 14.0;
        private const double SecondaryLimit = 20.0;
        private const double MinWidth = 1.0;
        private const double MaxLanding = 2.5;
        private const double MinClearance = 0.065;
        private const double MinSurface = 1.2;

        /// <summary>
        /// Each pair is a length followed by its allowed drop; between anchors,
        /// RampMath.Interpolate blends linearly.
        /// </summary>
        private static readonly (double, double)[] PrimaryAnchors = { (14.0, 9.0), (20.0, 15.0) };
        private static readonly (double, double)[] SecondaryAnchors = { (20.0, 15.0), (33.0, 25.0) };

        public string Name => StringTable.GetString370();
        public string Description => StringTable.CachedString386();
        public string[] Tags => new string[] { StringTable.GetString280(), StringTable.CachedString1040() };
        public string Source => StringTable.GetString280();

        public RampVerdict Build(RampInput input, RampData rampData)
        {
            string type = ResolveType(rampData.Material);

            var result = new RampVerdict
            {
                Span = input.Length,
                Rise = input.Width,
                Run = input.Drop,
                Slope = input.Rise,
                Code = type,
                Tolerance = MinWidth,
                Step = MinClearance,
                Cap = MinSurface
            };

            // Case-sensitive equality works because MatchOption returns the tag's exact spelling.
            // Anything else, including an empty material, takes the primary path.
            if (type == StringTable.CachedString1040())
            {
                CheckSecondary(input, rampData, result);
            }
            else
            {
                CheckPrimary(input, rampData, result);
            }

            // Requires a width of at least 1.0, clearance of 0.065 only for reversed ramps and
            // surface of 1.2 only for closed ramps, each with 1e-6 slack.
            result.IsGradeOk = rampData.Width >= 0.999999;
            result.IsClear = !rampData.Reversed || rampData.Tolerance >= 0.064999;
            result.IsSurfaceOk = !rampData.Closed || rampData.SlopeFactor >= 1.199999;
            RampMath.AddWarnings(result, rampData, false);
            result.IsValid = result.IsWide && result.HasSide && result.IsShallow && result.IsLengthOk
                && result.IsGradeOk && result.IsClear && result.IsSurfaceOk && !result.IsRejected;
            return result;
        }

        private void CheckPrimary(RampInput input, RampData rampData, RampVerdict result)
        {
            result.Margin = MaxLanding;
            // 13.5 is PrimaryLimit minus 0.5 slack; shorter ramps fail IsWide but keep a nominal
            // drop of 9.
            if (input.Length < 13.5)
            {
                result.Label = StringTable.CachedString1041();
                result.Limit = PrimaryLimit;
                result.Offset = 9.0;
                result.Ratio = 0.0;
                result.IsWide = false;
                result.HasSide = true;
                result.IsShallow = true;
            }
            else if (input.Length <= 20.000001)
            {
                // Math.Max lifts lengths from 13.5 to 14 onto the first anchor, so Interpolate
                // never returns -1 here. A length of 13.7 gives a drop of 9 and 17 gives 12.
                double maxDrop = RampMath.Interpolate(Math.Max(input.Length, PrimaryAnchors[0].Item1), PrimaryAnchors);
                result.Limit = PrimaryLimit;
                result.Offset = maxDrop;
                result.Ratio = 0.0;
                // Math.Round rounds halves to even by default, so a length of 14.5 is shown as 14.
                int roundedLength = (int)Math.Round(input.Length);
                result.Label = $"{StringTable.CachedString1042()}{roundedLength}{StringTable.CachedString570()}{maxDrop.ToString(StringTable.CachedString508())}{StringTable.CachedString1043()}";
                result.IsWide = true;
                result.HasSide = input.Drop <= maxDrop + 0.000001;
                result.IsShallow = true;
            }
            else
            {
                result.Limit = PrimaryLimit;
                // Past the last anchor, the drop limit stays at 15.
                result.Offset = 15.0;
                result.Ratio = 0.0;
                result.Label = StringTable.CachedString1044();
                result.IsWide = true;
                result.HasSide = input.Drop <= 15.000001;
                result.IsShallow = true;
            }

            // Limits the landing length to MaxLanding 2.5, with 1e-6 slack.
            result.IsLengthOk = rampData.LandingLength <= 2.500001;
            result.Notes.Add(StringTable.CachedString1045());
            result.Notes.Add(StringTable.CachedString1046());
        }

        private void CheckSecondary(RampInput input, RampData rampData, RampVerdict result)
        {
            result.Limit = SecondaryLimit;
            result.Margin = MaxLanding;
            // 19.5 is SecondaryLimit minus 0.5.
            if (input.Length < 19.5)
            {
                result.Label = StringTable.CachedString1047();
                result.IsWide = false;
                result.Offset = 15.0;
                result.Ratio = 0.0;
                result.HasSide = true;
                result.IsShallow = true;
            }
            else if (input.Length <= 33.000001)
            {
                // With anchors (20, 15) and (33, 25), a length of 26.5 gives t = 0.5 and a drop
                // limit of 20.
                double maxDrop = RampMath.Interpolate(Math.Max(input.Length, SecondaryAnchors[0].Item1), SecondaryAnchors);
                result.Offset = maxDrop;
                result.Ratio = 0.0;
                int roundedLength = (int)Math.Round(input.Length);
                result.Label = $"{StringTable.CachedString1048()}{roundedLength}{StringTable.CachedString570()}{maxDrop.ToString(StringTable.CachedString508())}{StringTable.CachedString1049()}";
                result.IsWide = true;
                result.HasSide = input.Drop <= maxDrop + 0.000001;
                result.IsShallow = true;
            }
            else
            {
                // Beyond 33 no drop limit applies, and HasSide always passes.
                result.Offset = 0.0;
                result.Ratio = 0.0;
                result.Label = StringTable.CachedString1050();
                result.IsWide = true;
                result.HasSide = true;
                result.IsShallow = true;
            }

            result.IsLengthOk = rampData.LandingLength <= 2.500001;
        }

        private string ResolveType(string material)
        {
            return RampMath.MatchOption(material, Tags, Source);
        }
    }
}
