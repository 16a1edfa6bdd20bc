/*
 * Compares two sketch lists matched by id and reports three things: whether anything changed,
 * whether every change is confined to records with one specific label, and whether the unchanged
 * records kept their relative order. Change detection uses each record's stored hash, so records
 * are expected to have run ComputeHash first; a hash that was never computed stays 0.
 */
using System;
using System.Collections.Generic;
using App.Resources;

namespace App.Contours;
public static class SketchDiff
{
    public static DiffResult Compare(List<Sketch> current, List<Sketch> previous)
    {
        var outcome = new DiffResult();
        // Null input, or a repeated id in either list, ends the comparison at once and leaves
        // Added and Removed empty.
        if (current == null || previous == null)
        {
            outcome.Differs = true;
            outcome.Compatible = false;
            return outcome;
        }

        var currentById = new Dictionary<Guid, Sketch>(current.Count);
        foreach (var record in current)
        {
            if (currentById.ContainsKey(record.GetId()))
            {
                outcome.Differs = true;
                outcome.Compatible = false;
                return outcome;
            }
            currentById[record.GetId()] = record;
        }

        var previousById = new Dictionary<Guid, Sketch>(previous.Count);
        foreach (var record in previous)
        {
            if (previousById.ContainsKey(record.GetId()))
            {
                outcome.Differs = true;
                outcome.Compatible = false;
                return outcome;
            }
            previousById[record.GetId()] = record;
        }

        // New records and records whose hash changed go to AddSceneRecord, and a changed record
        // passes both its versions.
        foreach (var record in current)
        {
            if (!previousById.TryGetValue(record.GetId(), out var old))
            {
                AddSceneRecord(record, null, outcome);
                continue;
            }

            if (old.GetHash() != record.GetHash())
                AddSceneRecord(record, old, outcome);
        }

        foreach (var record in previous)
        {
            if (!currentById.ContainsKey(record.GetId()))
                AddSceneRecord(null, record, outcome);
        }

        // Walks the unchanged records of previous in order while a cursor in current skips new and
        // changed records; the next unchanged record the cursor reaches must have the same id.
        // With previous [A,B] and current [B,A], A meets B first, so Ordered becomes false. With
        // current [A,C,B] and C new, the order holds.
        var currentIndex = 0;
        foreach (var record in previous)
        {
            if (!currentById.TryGetValue(record.GetId(), out var unchanged) || unchanged.GetHash() != record.GetHash())
                continue;
            var matched = false;
            while (currentIndex < current.Count)
            {
                var candidateRecord = current[currentIndex++];
                if (!previousById.TryGetValue(candidateRecord.GetId(), out var candidate))
                    continue;
                if (candidate.GetHash() != candidateRecord.GetHash())
                    continue;
                matched = candidateRecord.GetId() == record.GetId();
                break;
            }

            if (!matched)
            {
                outcome.Ordered = false;
                break;
            }
        }

        return outcome;
    }

    private static void AddSceneRecord(Sketch current, Sketch previous, DiffResult result)
    {
        result.Differs = true;
        if (current != null)
        {
            // A changed record with this label lands in both Added (new version) and Removed (old
            // version); any other label clears Compatible.
            if (current.GetLabel() == StringTable.GetString14())
                result.Added().Add(current);
            else
                result.Compatible = false;
        }
        if (previous != null)
        {
            if (previous.GetLabel() == StringTable.GetString14())
            {
                result.Removed().Add(previous);
                return;
            }
            result.Compatible = false;
        }
    }

    /// <summary>
    /// Differs starts false and the other flags start true. Two lists with the same distinct ids
    /// and hashes in the same order give false, true, true. Added and Removed return the live
    /// lists.
    /// </summary>
    public sealed class DiffResult
    {
        public bool Differs;
        public bool Compatible = true;
        public bool Ordered = true;
        private readonly List<Sketch> added = new List<Sketch>();
        private readonly List<Sketch> removed = new List<Sketch>();

        public List<Sketch> Added()
        {
            return added;
        }

        public List<Sketch> Removed()
        {
            return removed;
        }
    }
}
