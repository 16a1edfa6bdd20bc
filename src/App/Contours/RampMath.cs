/*
 * Shared helpers for the ramp rules: piecewise-linear lookup of a limit from anchor pairs, band
 * lookup, case-insensitive option matching, and appending step and cap warnings to a verdict.
 */
using System;
using App.Resources;
using LandArchGrade.Terrain;

namespace App.Contours
{
    /// <summary>
    /// 坡道检测用的插值、分段与提示工具
    /// </summary>
    public static class RampMath
    {
        /// <summary>
        /// 在锚点之间线性插值；小于首个锚点时返回 -1。
        /// </summary>
        public static double Interpolate(double value, (double, double)[] anchors)
        {
            // Anchors must be sorted ascending by their first item. Null or empty anchors yield 0,
            // and the -1 below the first anchor marks out-of-range input, which RampRuleStandard
            // avoids by clamping up to the first anchor.
            if (anchors == null || anchors.Length == 0)
            {
                return 0.0;
            }

            if (value < anchors[0].Item1)
            {
                return -1.0;
            }

            if (anchors.Length == 1)
            {
                return anchors[0].Item2;
            }

            if (value >= anchors[anchors.Length - 1].Item1)
            {
                return anchors[anchors.Length - 1].Item2;
            }

            // Blends linearly within the bracketing segment. With anchors (14, 9) and (20, 15), a
            // value of 17 gives t = 0.5 and a result of 12.
            for (int index = 0; index < anchors.Length - 1; index++)
            {
                double lower = anchors[index].Item1;
                double upper = anchors[index + 1].Item1;
                if (value >= lower && value <= upper)
                {
                    double t = (value - lower) / (upper - lower);
                    return anchors[index].Item2 + t * (anchors[index + 1].Item2 - anchors[index].Item2);
                }
            }

            return anchors[anchors.Length - 1].Item2;
        }

        public static int FindBandIndex(double value, double[] bands)
        {
            // Returns the first band whose upper bound covers the value within 1e-9 slack, so
            // bands {5, 8, 10} map 8 to index 1 and 10.5 to -1.
            for (int index = 0; index < bands.Length; index++)
            {
                if (value <= bands[index] + 1e-09)
                {
                    return index;
                }
            }

            return -1;
        }

        public static void AddWarnings(RampVerdict verdict, RampData rampData, bool skipCap = false)
        {
            // Each warning is added only when the verdict's threshold is positive, so rules must
            // set Step and Cap before calling. The step note applies only to non-reversed ramps,
            // the cap note only to open ones.
            if (!rampData.Reversed && verdict.Step > 0.0)
            {
                verdict.Notes.Add(StringTable.CachedString429() + FormatLength(verdict.Step) + StringTable.CachedString430());
            }

            if (!rampData.Closed && verdict.Cap > 0.0 && !skipCap)
            {
                verdict.Notes.Add(StringTable.CachedString431() + FormatLength(verdict.Cap) + StringTable.CachedString430());
            }
        }

        private static string FormatLength(double value)
        {
            // Scales by 1000 and rounds, so 0.065 prints as 65; scaled values of 1000 or more use
            // the format from CachedString433.
            int scaled = (int)Math.Round(value * 1000.0);
            if (scaled < 1000)
            {
                return $"{scaled}{StringTable.CachedString432()}";
            }

            return $"{scaled.ToString(StringTable.CachedString433())}{StringTable.CachedString432()}";
        }

        public static string MatchOption(string value, string[] options, string fallback)
        {
            if (string.IsNullOrEmpty(value))
            {
                return fallback;
            }

            foreach (string option in options)
            {
                // Returns the option's own spelling rather than the input, so callers can compare
                // the result against the exact tag string.
                if (string.Equals(value, option, StringComparison.OrdinalIgnoreCase))
                {
                    return option;
                }
            }

            return fallback;
        }
    }
}
