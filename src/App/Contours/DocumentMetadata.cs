using System.Reflection;
using App.Resources;
using Rhino;
using Rhino.DocObjects.Custom;

namespace App.Contours;

/// <summary>
/// Verze pluginu a datového formátu ukládané do per-doc Custom strings.
/// </summary>
public static class DocumentMetadata
{
    private const string SectionName = "LandArchGrade";
    private const string PluginVersionKey = "PluginVersion";
    private const string DataFormatVersionKey = "DataFormatVersion";

    /// <summary>
    /// Skenuje všechny typy v aktuálním assembly odvozené od Rhino.DocObjects.Custom.UserData,
    /// najde jejich konstantní int field s daným názvem a vrátí max (alespoň 1).
    /// </summary>
    private static int ComputeDataFormatVersion()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            var max = 0;
            foreach (var type in assembly.GetTypes())
            {
                if (!typeof(UserData).IsAssignableFrom(type))
                    continue;
                var field = type.GetField(StringTable.GetString294(),
                                          BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                if (field == null || field.FieldType != typeof(int) || !field.IsLiteral)
                    continue;
                if (field.GetRawConstantValue() is int value && value > max)
                    max = value;
            }
            return Math.Max(max, 1);
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// Verze datového formátu = max z verzí UserData typů v plugin assembly,
    /// spočteno jednou při inicializaci typu.
    /// </summary>
    public static readonly int DataFormatVersion = ComputeDataFormatVersion();
    private static readonly string PluginVersionText = typeof(DocumentMetadata).Assembly.GetName().Version?.ToString() ?? StringTable.GetString297();
    private static readonly string DataFormatVersionText = DataFormatVersion.ToString();

    public static void SaveVersionInfo(RhinoDoc? doc)
    {
        if (doc == null) return;
        doc.Strings.SetString(StringTable.GetString1(), StringTable.GetString295(), PluginVersionText);
        doc.Strings.SetString(StringTable.GetString1(), StringTable.GetString296(), DataFormatVersionText);
    }

    public static (string pluginVersion, int dataFormatVersion) LoadVersionInfo(RhinoDoc? doc)
    {
        if (doc == null) return (StringTable.GetString128(), 0);
        var p = doc.Strings.GetValue(StringTable.GetString1(), StringTable.GetString295()) ?? StringTable.GetString128();
        int.TryParse(doc.Strings.GetValue(StringTable.GetString1(), StringTable.GetString296()) ?? StringTable.GetString54(), out var version);
        return (p, version);
    }
}
