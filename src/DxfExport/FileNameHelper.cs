/*
 * Turns user names into strings fit for file names, and into upper-case identifiers joined with
 * underscores. ToConstantName sanitizes first, so both share the same character replacement.
 */
using System.Text;
using App.Resources;

namespace DxfExport;

internal static class FileNameHelper
{
    private static readonly char[] InvalidChars = { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };

    /// <summary>Replaces characters that are not allowed in file names with underscores.</summary>
    internal static string SanitizeName(string name)
    {
        // Null and empty input both give an empty string. Trimming follows replacement, so "a:b "
        // becomes "a_b".
        if (string.IsNullOrEmpty(name)) return string.Empty;
        foreach (char c in InvalidChars)
            name = name.Replace(c, '_');
        return name.Trim();
    }

    /// <summary>Upper-cases the name and joins its words with single underscores.</summary>
    internal static string ToConstantName(string name)
    {
        string upper = SanitizeName(name).ToUpperInvariant();
        var sb = new StringBuilder(upper.Length);
        bool lastWasSeparator = false;
        foreach (char c in upper)
        {
            if (c == ' ' || c == '\t' || c == '-' || c == '_' || c == '/' || c == '\\')
            {
                // Runs of separators collapse to one underscore and leading ones are skipped. For
                // example, "my-site  plan" gives "MY_SITE_PLAN", and the Trim('_') below removes
                // any trailing underscore.
                if (!lastWasSeparator && sb.Length > 0)
                    sb.Append('_');
                lastWasSeparator = true;
            }
            else
            {
                sb.Append(c);
                lastWasSeparator = false;
            }
        }
        string result = sb.ToString().Trim('_');
        // A name made only of separators ends up empty and gets the fixed fallback string instead
        // of the prefix.
        if (!string.IsNullOrEmpty(result))
            return StringTable.CachedString601() + result;
        return StringTable.CachedString602();
    }
}
