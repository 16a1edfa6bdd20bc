/*
 * Looks up each built-in ramp rule by its Name, using case-insensitive keys, in a table built once
 * by the static constructor.
 */
using System;
using System.Collections.Generic;
using App.RampRules;
using App.Resources;
using Profiles;

namespace App.Contours;

public static class RuleRegistry
{
    private static readonly Dictionary<string, ITerrainSource> Rules;

    static RuleRegistry()
    {
        Rules = new Dictionary<string, ITerrainSource>(StringComparer.OrdinalIgnoreCase);
        Register(new RampRuleStandard());
        Register(new BandedRampRule());
        Register(new SimpleRampRule());
        Register(new RampRuleAccessible());
        Register(new RampRuleSlopeBand());
        Register(new ThresholdRampRule());
        Register(new RampRuleLevel());
    }

    private static void Register(ITerrainSource a)
    {
        // Assignment through the indexer means a later rule with a duplicate name replaces the
        // earlier one.
        Rules[a.Name] = a;
    }

    public static ITerrainSource Find(string a)
    {
        if (a != null && Rules.TryGetValue(a, out var b))
        {
            return b;
        }
        // A null or unknown name falls back to one fixed entry; the indexer throws
        // KeyNotFoundException if no rule is registered under that key.
        return Rules[StringTable.CachedString435()];
    }

    public static IEnumerable<ITerrainSource> All => Rules.Values;
}
