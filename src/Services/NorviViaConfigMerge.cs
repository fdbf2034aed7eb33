using System.Text.RegularExpressions;

namespace MineTec.Services;

/// <summary>
/// Preserves user-tuned NorviVia INI values across manager updates. The merge restores
/// each recognized setting's value onto the shipped template's own line; settings with
/// no shipped line are not reintroduced.
/// </summary>
public static class NorviViaConfigMerge
{
    private const string InlineCommentMarker = "; ";
    /// <summary>
    /// Only bare word keys directly followed by "=" match; section headers, comment lines and "key
    /// = value" with a space before "=" pass through unchanged.
    /// </summary>
    private static readonly Regex SettingPattern = new(@"^(?<indent>[ \t]*)(?<key>\w+)=(?<value>.*)$", RegexOptions.Compiled);

    /// <summary>
    /// Merges user-tuned values into the shipped template. Shipped lines whose key is
    /// absent from the user's config keep their shipped defaults; user values for keys
    /// the template no longer defines are dropped.
    /// </summary>
    public static IReadOnlyList<string> Merge(IReadOnlyList<string> shippedLines, IReadOnlyList<string> userLines)
    {
        if (shippedLines == null)
        {
            throw new ArgumentNullException(nameof(shippedLines));
        }

        IReadOnlyDictionary<string, string> userValues = ReadValues(userLines);
        if (userValues.Count == 0)
        {
            // With no recognizable user settings the result is a copy of the template.
            return shippedLines.ToList();
        }

        return shippedLines.Select(shippedLine => ApplyUserValue(shippedLine, userValues)).ToList();
    }

    public static IReadOnlyDictionary<string, string> ReadValues(IReadOnlyList<string> lines)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (lines == null)
        {
            return values;
        }

        foreach (string line in lines)
        {
            if (line == null)
            {
                continue;
            }

            Match match = SettingPattern.Match(line.TrimEnd());
            if (!match.Success)
            {
                continue;
            }

            // Later duplicates overwrite earlier ones and keys are case-insensitive, so the last
            // "Foo=" in the file wins.
            values[match.Groups["key"].Value] = StripInlineComment(match.Groups["value"].Value).Trim();
        }

        return values;
    }

    private static string ApplyUserValue(string shippedLine, IReadOnlyDictionary<string, string> userValues)
    {
        if (shippedLine == null)
        {
            return null;
        }

        Match match = SettingPattern.Match(shippedLine.TrimEnd());
        if (!match.Success)
        {
            return shippedLine;
        }

        string key = match.Groups["key"].Value;
        if (!userValues.TryGetValue(key, out string userValue))
        {
            return shippedLine;
        }

        string indent = match.Groups["indent"].Value;
        string inlineComment = GetInlineComment(match.Groups["value"].Value);
        // The key keeps the template's casing and indentation; for example, shipped "  Fov=90 ;
        // degrees" with user "fov=110" yields "  Fov=110 ; degrees".
        return indent + key + "=" + userValue + inlineComment;
    }

    // Values may carry "; ..." comments; the user's comment is dropped and the
    // shipped line's comment is kept on the merged line.
    private static string StripInlineComment(string value)
    {
        int index = value.IndexOf(InlineCommentMarker, StringComparison.Ordinal);
        // index > 0 means a value that starts with "; " is kept whole rather than treated as empty
        // plus a comment.
        return index > 0 ? value.Substring(0, index).TrimEnd() : value;
    }

    private static string GetInlineComment(string value)
    {
        int index = value.IndexOf(InlineCommentMarker, StringComparison.Ordinal);
        // The comment keeps the spacing that separates it from the value.
        return index > 0 ? value.Substring(value.Substring(0, index).TrimEnd().Length) : string.Empty;
    }
}
