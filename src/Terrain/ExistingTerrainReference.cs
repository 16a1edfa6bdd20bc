/*
 * Stores an existing-terrain mesh and its capture metadata in the document's string table, and
 * reads them back. SaveToDocument writes the mesh under one key as a Base64-encoded in-memory 3dm
 * file, and a JSON DTO holding the capture time, source and bounds under a second key.
 * LoadFromDocument needs both entries present and rebuilds the object, returning null when a piece
 * is missing or malformed. ClearFromDocument deletes both entries, HasStoredTerrain checks only
 * the mesh entry, and BuildSummaryText formats an instance for display.
 */
using System.Text.Json;
using App.Resources;
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;

namespace LandArchGrade.Terrain;

/// <summary>
/// Typed wrapper pro stored Existing Terrain reference (mesh + metadata).
/// Mesh uložen přes Rhino.FileIO.File3dm.ToByteArray + Convert.ToBase64String
/// do doc.Strings, metadata přes System.Text.Json serialize.
/// </summary>
public class ExistingTerrainReference
{
    private const string Section = "LandArchGrade";
    private const string MeshKey = "ExistingTerrainMesh";
    private const string MetaKey = "ExistingTerrainMeta";

    public Mesh? TerrainMesh
    {
        get;
        set;
    }

    public DateTime CaptureTime
    {
        get;
        set;
    }

    public BoundingBox TerrainBounds
    {
        get;
        set;
    }

    public int SourceVersion
    {
        get;
        set;
    }

    public string? SourceName
    {
        get;
        set;
    }

    /// <summary>
    /// Uloží existing-terrain mesh do doc.Strings (Base64 .3dm bytes + JSON
    /// metadata).
    /// </summary>
    public static void SaveToDocument(RhinoDoc? doc, ExistingTerrainReference? reference)
    {
        // Nothing is written when the reference has no mesh, so any entries saved earlier stay as
        // they were.
        if (doc == null || reference?.TerrainMesh == null)
            return;

        // The mesh goes into an in-memory File3dm so Rhino's 3dm writer produces the bytes; Base64
        // turns them into a string that doc.Strings can hold.
        var wrapper = new File3dm();
        wrapper.Objects.AddMesh(reference.TerrainMesh);
        var meshBase64 = Convert.ToBase64String(wrapper.ToByteArray(new File3dmWriteOptions()));
        doc.Strings.SetString(StringTable.GetString1(), StringTable.GetString298(), meshBase64);

        // The bounding box is split into six doubles and the time into text with a fixed format,
        // so the DTO holds only JSON-friendly primitives; LoadFromDocument rebuilds each field
        // from them.
        var metaDto = new StoredTerrainMeta
        {
            CaptureTimeText = reference.CaptureTime.ToString(StringTable.GetString299()),
            SourceVersion = reference.SourceVersion,
            SourceName = reference.SourceName,
            MinX = reference.TerrainBounds.Min.X,
            MinY = reference.TerrainBounds.Min.Y,
            MinZ = reference.TerrainBounds.Min.Z,
            MaxX = reference.TerrainBounds.Max.X,
            MaxY = reference.TerrainBounds.Max.Y,
            MaxZ = reference.TerrainBounds.Max.Z,
        };
        var metaJson = JsonSerializer.Serialize(metaDto);
        doc.Strings.SetString(StringTable.GetString1(), StringTable.GetString300(), metaJson);
    }

    public static ExistingTerrainReference? LoadFromDocument(RhinoDoc? doc)
    {
        if (doc == null)
            return null;
        var meshBase64 = doc.Strings.GetValue(StringTable.GetString1(), StringTable.GetString298());
        var metaJson = doc.Strings.GetValue(StringTable.GetString1(), StringTable.GetString300());
        // Both entries must exist, so a mesh without metadata, or metadata without a mesh, loads
        // as null rather than as a partial reference.
        if (string.IsNullOrEmpty(meshBase64) || string.IsNullOrEmpty(metaJson))
            return null;

        try
        {
            var bytes = Convert.FromBase64String(meshBase64);
            var wrapper = File3dm.FromByteArray(bytes);
            if (wrapper == null || wrapper.Objects.Count == 0)
                return null;

            // The first object whose geometry is a Mesh is used and any later objects are ignored;
            // a wrapper that contains no mesh yields null.
            Mesh? mesh = null;
            foreach (var obj in wrapper.Objects)
            {
                mesh = obj.Geometry as Mesh;
                if (mesh != null)
                    break;
            }
            if (mesh == null)
                return null;

            var dto = JsonSerializer.Deserialize<StoredTerrainMeta>(metaJson);
            if (dto == null)
                return null;

            var timestampStr = dto.CaptureTimeText;
            // If the stored time cannot be parsed, the current UTC time is used instead of failing
            // the load; RoundtripKind keeps the DateTimeKind when the text encodes it.
            return new ExistingTerrainReference
            {
                TerrainMesh = mesh,
                CaptureTime = DateTime.TryParse(timestampStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var ts) ? ts : DateTime.UtcNow,
                SourceVersion = dto.SourceVersion,
                SourceName = dto.SourceName ?? StringTable.GetString128(),
                TerrainBounds = new BoundingBox(new Point3d(dto.MinX, dto.MinY, dto.MinZ), new Point3d(dto.MaxX, dto.MaxY, dto.MaxZ)),
            };
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException)
        {
            // Only format, JSON and invalid-operation exceptions are logged and turned into null;
            // any other exception type propagates to the caller.
            RhinoApp.WriteLine(StringTable.GetString301() + ex.Message);
            return null;
        }
    }

    public static void ClearFromDocument(RhinoDoc? doc)
    {
        if (doc == null)
            return;
        doc.Strings.Delete(StringTable.GetString1(), StringTable.GetString298());
        doc.Strings.Delete(StringTable.GetString1(), StringTable.GetString300());
    }

    /// <summary>
    /// Only the mesh entry is checked, so this can return true in cases where LoadFromDocument
    /// returns null because the metadata is absent or unreadable.
    /// </summary>
    public static bool HasStoredTerrain(RhinoDoc? doc)
    {
        if (doc == null)
            return false;
        var meshBase64 = doc.Strings.GetValue(StringTable.GetString1(), StringTable.GetString298());
        return !string.IsNullOrEmpty(meshBase64);
    }

    public string BuildSummaryText()
    {
        // Invariant culture fixes the number formatting for the version and bounds lines whatever
        // the user's locale is; the name and time lines are formatted without it.
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new System.Text.StringBuilder();
        sb.Append(StringTable.GetString302());
        sb.AppendFormat(ci, StringTable.GetString88(), SourceVersion);
        sb.AppendFormat(StringTable.GetString303(), EscapeMarkdown(SourceName));
        sb.AppendFormat(StringTable.GetString304(), CaptureTime.ToString(StringTable.GetString299()));
        sb.Append(StringTable.GetString305());
        sb.AppendFormat(ci, StringTable.GetString306(), TerrainBounds.Min.X, TerrainBounds.Min.Y, TerrainBounds.Min.Z);
        sb.AppendFormat(ci, StringTable.GetString307(), TerrainBounds.Max.X, TerrainBounds.Max.Y, TerrainBounds.Max.Z);
        sb.Append(StringTable.GetString308());
        return sb.ToString();
    }

    public static string GetDisplayName()
    {
        return StringTable.GetString309();
    }

    /// <summary>
    /// Null or empty text maps to a fixed string. Otherwise the two replacements run in sequence,
    /// so the second one also sees any characters that the first one inserted.
    /// </summary>
    private static string EscapeMarkdown(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return StringTable.GetString128();
        return text.Replace(StringTable.GetString310(), StringTable.GetString311())
                   .Replace(StringTable.GetString93(), StringTable.GetString94());
    }

    /// <summary>
    /// Shape used only for the metadata JSON. System.Text.Json uses its property names as the keys,
    /// so renaming a property stops that value being read from documents saved earlier.
    /// </summary>
    private sealed class StoredTerrainMeta
    {
        public string? CaptureTimeText
        {
            get;
            set;
        }

        public int SourceVersion
        {
            get;
            set;
        }

        public string? SourceName
        {
            get;
            set;
        }

        public double MinX
        {
            get;
            set;
        }

        public double MinY
        {
            get;
            set;
        }

        public double MinZ
        {
            get;
            set;
        }

        public double MaxX
        {
            get;
            set;
        }

        public double MaxY
        {
            get;
            set;
        }

        public double MaxZ
        {
            get;
            set;
        }
    }
}
