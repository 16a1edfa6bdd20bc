/*
 * Holds a fixed, case-insensitive table of named ramp presets that is built once when the class is
 * first used. Each entry's key is the same StringTable text that the preset uses as its Label2, so
 * a preset can be found again by its own label. FindPreset returns the matching preset, or the
 * entry keyed by GetString370 when the name is null or not found. Presets exposes every stored
 * value without copying.
 */
using System;
using System.Collections.Generic;
using App.Resources;

namespace App.Contours
{
    /// <summary>
    /// 坡道预设库
    /// </summary>
    public static class PresetLibrary
    {
        /// <summary>
        /// OrdinalIgnoreCase makes lookups ignore letter case, so "Ramp" and "RAMP" find the same
        /// entry. The indexer initializer assigns rather than adds, so if two StringTable calls
        /// returned the same text, the later preset would silently replace the earlier one instead
        /// of throwing. Only the first preset sets IsClosed2; the others keep whatever value
        /// RampSettings2 starts with.
        /// </summary>
        private static readonly Dictionary<string, RampSettings2> _presets = new(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.GetString370()] = new RampSettings2
            {
                Label2       = StringTable.GetString370(),
                Note2        = StringTable.CachedString386(),
                StartHeight2 = 14.0,
                EndHeight2   = 2.5,
                Length2      = 1.2,
                Width2       = 0.065,
                SlopePercent = 1.0,
                Offset2      = 9.0,
                Margin2      = 0.0,
                IsClosed2    = true
            },
            [StringTable.CachedString387()] = new RampSettings2
            {
                Label2       = StringTable.CachedString387(),
                Note2        = StringTable.CachedString388(),
                StartHeight2 = 12.0,
                EndHeight2   = 2.0,
                Length2      = 1.2,
                Width2       = 0.1,
                SlopePercent = 1.5,
                Offset2      = 10.0,
                Margin2      = 0.5
            },
            [StringTable.CachedString389()] = new RampSettings2
            {
                Label2       = StringTable.CachedString389(),
                Note2        = StringTable.CachedString390(),
                StartHeight2 = 12.0,
                EndHeight2   = 2.083,
                Length2      = 1.525,
                Width2       = 0.1,
                SlopePercent = 0.915,
                Offset2      = 0.0,
                Margin2      = 0.76
            },
            [StringTable.CachedString391()] = new RampSettings2
            {
                Label2       = StringTable.CachedString391(),
                Note2        = StringTable.CachedString392(),
                StartHeight2 = 16.667,
                EndHeight2   = 0.0,
                Length2      = 1.5,
                Width2       = 0.1,
                SlopePercent = 1.2,
                Offset2      = 6.0,
                Margin2      = 0.0
            },
            [StringTable.CachedString393()] = new RampSettings2
            {
                Label2       = StringTable.CachedString393(),
                Note2        = StringTable.CachedString394(),
                StartHeight2 = 20.0,
                EndHeight2   = 2.0,
                Length2      = 1.2,
                Width2       = 0.1,
                SlopePercent = 1.4,
                Offset2      = 10.0,
                Margin2      = 0.0
            },
            [StringTable.CachedString395()] = new RampSettings2
            {
                Label2       = StringTable.CachedString395(),
                Note2        = StringTable.CachedString396(),
                StartHeight2 = 12.0,
                EndHeight2   = 2.0,
                Length2      = 1.4,
                Width2       = 0.04,
                SlopePercent = 1.1,
                Offset2      = 0.0,
                Margin2      = 1.0
            }
        };

        /// <summary>
        /// 按名称查找预设，找不到时返回默认预设
        /// </summary>
        public static RampSettings2 FindPreset(string name)
        {
            // The null check has to come first, because Dictionary.TryGetValue throws
            // ArgumentNullException for a null key.
            if (name != null && _presets.TryGetValue(name, out RampSettings2 preset))
                return preset;
            // The fallback is the first preset in the table. The same RampSettings2 instance is
            // handed out on every call, so a caller that changes it also changes what later
            // callers receive.
            return _presets[StringTable.GetString370()];
        }

        /// <summary>
        /// 所有预设
        /// </summary>
        public static IEnumerable<RampSettings2> Presets => _presets.Values;
    }
}
