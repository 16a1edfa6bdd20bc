/*
 * Keeps a document's material list in memory and stores it as one compact JSON string under a
 * fixed section and key in the Rhino document's string table. Load reads and deserializes that
 * string and falls back to an empty envelope, while Save writes the whole envelope back.
 * EnsureSeeded loads the table, adds built-in presets once if the list is empty, marks it seeded
 * and saves. The empty Guid stands for a virtual Untagged entry that lookups return but the list
 * never holds. LoadCached keeps one static table so repeated reads skip deserialization.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Rhino;

namespace LandArchGrade.Settings
{
    /// <summary>
    /// Canonical representation of the material types in the 3DM-embedded material table.
    /// </summary>
    public class MaterialTable
    {
        /// <summary>
        /// Preset marks the entries added by SeedPresets and the Untagged entry; a new
        /// MaterialEntry defaults to Custom.
        /// </summary>
        public enum MaterialSource { Preset, Custom }

        /// <summary>Sentinel id representing the virtual "Untagged" material.</summary>
        public static readonly Guid UntaggedId = Guid.Empty;

        /// <summary>Virtual Untagged entry — always exists, cannot be deleted.</summary>
        private static readonly MaterialEntry UntaggedEntry = new MaterialEntry
        {
            Id = UntaggedId,
            Name = "Untagged",
            Source = MaterialSource.Preset,
            DisplayColor = "#ffffff",
            HatchPatternName = "Solid",
            LayerName = string.Empty
        };

        // ---- Entry -----------------------------------------------------------------

        public class MaterialEntry
        {
            /// <summary>
            /// Get, Upsert and Remove match entries on this id; the empty Guid is reserved for
            /// Untagged, so Upsert rejects it.
            /// </summary>
            public Guid Id { get; set; }
            public string Name { get; set; } = string.Empty;
            public MaterialSource Source { get; set; } = MaterialSource.Custom;
            /// <summary>
            /// TryGetColorHex returns this string as stored, without checking that it is valid hex.
            /// </summary>
            public string DisplayColor { get; set; } = "#808080";
            public string HatchPatternName { get; set; } = "Solid";
            public double HatchScale { get; set; } = 1.0;
            public string IfcMaterialName { get; set; } = string.Empty;
            public string IfcClassificationSystem { get; set; } = string.Empty;
            public string IfcClassificationCode { get; set; } = string.Empty;
            public string LayerName { get; set; } = string.Empty;

            public string Description { get; set; } = string.Empty;
            public string Category { get; set; } = string.Empty;
            public string Manufacturer { get; set; } = string.Empty;

            public double Thickness { get; set; }
        }

        // ---- Container -------------------------------------------------------------

        public class Envelope
        {
            /// <summary>
            /// Load deserializes with default options and Save only turns off indentation, so JSON
            /// property names are the exact C# property names.
            /// </summary>
            public List<MaterialEntry> Materials { get; set; } = new List<MaterialEntry>();
            /// <summary>
            /// Saved in the same JSON as the list, so after a reload EnsureSeeded still sees the
            /// flag and will not re-add presets, even if the list was emptied.
            /// </summary>
            public bool PresetsSeeded { get; set; }
        }

        // ---- State -----------------------------------------------------------------

        private Envelope _envelope = new Envelope();
        /// <summary>
        /// LoadCached repeats these two strings as literals, so renaming one here means changing it
        /// there too.
        /// </summary>
        private const string Section = "LandArchGrade";
        private const string Key = "MaterialTable";

        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false
        };

        // ---- Public API ------------------------------------------------------------

        public IReadOnlyList<MaterialEntry> Materials => _envelope.Materials;
        public bool PresetsSeeded => _envelope.PresetsSeeded;

        /// <summary>
        /// Returns the shared Untagged instance for the empty id, otherwise the first entry with a
        /// matching id, or null when none matches.
        /// </summary>
        public MaterialEntry Get(Guid id)
        {
            if (id == UntaggedId)
                return UntaggedEntry;
            return _envelope.Materials.Find(m => m.Id == id);
        }

        /// <summary>
        /// Never returns null: an unknown or removed id resolves to Untagged, so its colour reads
        /// "#ffffff".
        /// </summary>
        public MaterialEntry GetOrUntagged(Guid id)
        {
            return Get(id) ?? UntaggedEntry;
        }

        public string TryGetColorHex(Guid id)
        {
            return GetOrUntagged(id).DisplayColor;
        }

        /// <summary>
        /// Returns false and changes nothing for a null entry, the empty id, a blank name, the name
        /// "Untagged" in any letter case, or a name another id already uses. For example, with
        /// "Concrete" stored under id A, upserting id B named "concrete" fails, but id A named
        /// "CONCRETE" replaces A in place. The passed object itself is stored, and nothing is
        /// persisted until Save is called.
        /// </summary>
        public bool Upsert(MaterialEntry entry)
        {
            if (entry == null) return false;
            if (entry.Id == UntaggedId) return false;
            if (string.IsNullOrWhiteSpace(entry.Name)) return false;
            if (string.Equals(entry.Name, "Untagged", StringComparison.OrdinalIgnoreCase)) return false;

            // Duplicate-name check (case-insensitive) — excludes entries whose id matches the upsert target.
            foreach (MaterialEntry m in _envelope.Materials)
            {
                if (m.Id != entry.Id && string.Equals(m.Name, entry.Name, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            // An existing id keeps its list position; a new id is appended at the end.
            int idx = _envelope.Materials.FindIndex(m => m.Id == entry.Id);
            if (idx >= 0)
            {
                _envelope.Materials[idx] = entry;
            }
            else
            {
                _envelope.Materials.Add(entry);
            }
            return true;
        }

        /// <summary>
        /// Removes every entry with the id and reports whether any was removed; Untagged can never
        /// be removed. Like Upsert, this only changes memory.
        /// </summary>
        public bool Remove(Guid id)
        {
            if (id == UntaggedId) return false;
            int removed = _envelope.Materials.RemoveAll(m => m.Id == id);
            return removed > 0;
        }

        /// <summary>
        /// Reads the embedded material table from <paramref name="doc"/>'s document strings.
        /// Returns an empty envelope when no value is found or the stored value cannot be
        /// parsed, so a corrupt blob never reaches the in-memory envelope.
        /// </summary>
        public static MaterialTable Load(RhinoDoc doc)
        {
            var result = new MaterialTable();
            if (doc == null) return result;

            // A missing or empty value means the table was never saved in this document.
            string? raw = doc.Strings.GetValue(Section, Key);
            if (string.IsNullOrEmpty(raw)) return result;

            try
            {
                var envelope = JsonSerializer.Deserialize<Envelope>(raw);
                // The JSON literal null deserializes to null, which is replaced by a fresh
                // envelope.
                result._envelope = envelope ?? new Envelope();
            }
            catch (Exception ex) when
                (ex is FormatException
                 || ex is JsonException
                 || ex is InvalidOperationException)
            {
                // Only the three listed exception types are caught; any other propagates to the
                // caller.
                RhinoApp.WriteLine($"[LandArchGrade] Could not load MaterialTable: {ex.Message}");
                result._envelope = new Envelope();
            }

            return result;
        }

        /// <summary>
        /// Seeds presets exactly once. After the first call, PresetsSeeded is true
        /// and subsequent calls are no-ops, even if the user has deleted every material.
        /// </summary>
        public static MaterialTable EnsureSeeded(RhinoDoc doc)
        {
            // With no document, the result is an empty, unsaved table whose PresetsSeeded is
            // false.
            if (doc == null) return new MaterialTable();

            MaterialTable table = Load(doc);
            if (table._envelope.PresetsSeeded)
            {
                return table;
            }

            // A table that already has materials but no flag is marked seeded without adding
            // presets.
            if (table._envelope.Materials.Count == 0)
            {
                SeedPresets(table._envelope);
            }

            table._envelope.PresetsSeeded = true;
            // Saves even when no presets were added, so the flag is persisted and later calls
            // return early.
            Save(doc, table);
            return table;
        }

        public static void Save(RhinoDoc doc, MaterialTable table)
        {
            if (doc == null || table == null) return;

            // The entire envelope is rewritten on every save; there is no partial update.
            var json = JsonSerializer.Serialize(table._envelope, _jsonOptions);
            doc.Strings.SetString(Section, Key, json);
        }

        // ---- On-demand cached load -------------------------------------------------

        private static MaterialTable? _cached;
        /// <summary>
        /// These statics are shared across all documents and hold one table at a time, so switching
        /// between two documents reloads on each switch.
        /// </summary>
        private static string? _cachedJson;
        private static uint _cachedDocSerial;

        /// <summary>
        /// Cached variant of Load for hot-path callers. Re-deserializes only when
        /// the document identity or the embedded JSON string changes.
        /// </summary>
        public static MaterialTable LoadCached(RhinoDoc doc)
        {
            // A null document gives serial 0 and null JSON, and Load(null) then returns an empty
            // table.
            uint serial = doc?.RuntimeSerialNumber ?? 0u;
            string? json = doc?.Strings.GetValue("LandArchGrade", "MaterialTable");

            // Comparing the raw string catches any write to the key, including Save. Until it
            // changes, every caller gets the same instance, so edits one caller makes to it are
            // seen by the others.
            if (_cached == null || serial != _cachedDocSerial
                || !string.Equals(json, _cachedJson, StringComparison.Ordinal))
            {
                _cached = MaterialTable.Load(doc);
                _cachedJson = json;
                _cachedDocSerial = serial;
            }
            return _cached;
        }

        // ---- Preset seeding --------------------------------------------------------

        private static void SeedPresets(Envelope env)
        {
            // Each preset gets a new Guid, so the same preset name has a different id in each
            // document.
            AddPreset("Asphalt",            "#3F3F46", "Solid",      "Asphalt",            "G2020.50", "Paving", env);
            AddPreset("Concrete",           "#C8C8C8", "Solid",      "Concrete",           "G2020.10", "Paving", env);
            AddPreset("Concrete Pavers",    "#B0A99F", "Grid60",     "Concrete Pavers",    "G2020.30", "Paving", env);
            AddPreset("Stone Pavers",       "#8A8178", "Grid",       "Stone Pavers",       "G2020.30", "Paving", env);
            AddPreset("Gravel",             "#A89982", "Dots",       "Gravel",             "G2020.20", "Paving", env);
            AddPreset("Mulch",              "#6B4A2B", "Earth",      "Mulch",              "G2050.40", "Planting", env);
            AddPreset("Turf",               "#5BA13A", "Grass",      "Turf",               "G2050.10", "Planting", env);
            AddPreset("Planting Bed",       "#3E6B2A", "Earth",      "Planting Soil",      "G2050.40", "Planting", env);
            AddPreset("Decomposed Granite", "#A8906E", "Dots",       "Decomposed Granite", "G2020.20", "Paving", env);
            AddPreset("Water",              "#4E9DD0", "Solid",      "Water",              "G2040.10", "Water", env);
            AddPreset("Wood Deck",          "#8B5E34", "Plank",      "Wood Decking",       "B2010.40", "Decking", env);
        }

        /// <summary>
        /// Adds directly to the list without Upsert's checks. The classification system is set to
        /// "Uniformat II" only when a code is given, and every shown preset passes one.
        /// </summary>
        private static void AddPreset(string name, string color, string hatch,
                                      string ifcName, string ifcCode, string category, Envelope env)
        {
            env.Materials.Add(new MaterialEntry
            {
                Id = Guid.NewGuid(),
                Name = name,
                Source = MaterialSource.Preset,
                DisplayColor = color,
                HatchPatternName = hatch,
                HatchScale = 1.0,
                IfcMaterialName = ifcName,
                IfcClassificationSystem = string.IsNullOrEmpty(ifcCode) ? "" : "Uniformat II",
                IfcClassificationCode = ifcCode,
                LayerName = string.Empty,
                Category = category
            });
        }
    }
}
