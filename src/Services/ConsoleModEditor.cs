/*
 * Edits mod text with regular expressions and touches nothing else in each file. ReadEnabled and
 * SetEnabled work on the "ConsoleEnablerMod : 0|1" line of mods.txt, while ReadKeys and SetKeys
 * work on the KeysToAdd table in main.lua and add a ConsoleKeys:Empty() line after the ConsoleKeys
 * assignment. Every key list passes through ValidateKeys, and SetKeys refuses scripts that
 * ReadKeys cannot read.
 */
using System.Text.RegularExpressions;
using MineTec.Models;

namespace MineTec.Services;

/// <summary>Edits only the ConsoleEnablerMod switch and its one input key table.</summary>
public static class ConsoleModEditor
{
    /// <summary>
    /// Allows one 0/1 digit with an optional trailing ;, #, -- or // comment, and tolerates a CR
    /// because Multiline $ matches only before LF.
    /// </summary>
    private static readonly Regex ModEntry = new(
        @"^(?<prefix>[ \t]*ConsoleEnablerMod[ \t]*:[ \t]*)(?<enabled>[01])(?<suffix>[ \t]*(?:(?:;|#|--|//)[^\r\n]*)?)\r?$",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// The body may contain no braces, so only a flat table is recognized.
    /// </summary>
    private static readonly Regex KeyTable = new(
        @"^[ \t]*local[ \t]+KeysToAdd[ \t]*=[ \t]*\{(?<keys>[^{}]*)\}",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    private static readonly Regex KeyEntry = new(
        @"UEHelpers\.FindFName\(\s*[""'](?<key>[A-Za-z][A-Za-z0-9_]{0,63})[""']\s*\)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The optional second part swallows an existing marker line, so the replacement writes exactly
    /// one and repeated SetKeys calls never stack them.
    /// </summary>
    private static readonly Regex ConsoleArray = new(
        @"^(?<line>(?<indent>[ \t]*)local[ \t]+ConsoleKeys[ \t]*=[ \t]*InputSettings\.ConsoleKeys[ \t]*(?:--[^\r\n]*)?)(?<newline>\r?\n)(?:[ \t]*ConsoleKeys:Empty\(\)[ \t]*-- UPM: replace console keys\r?\n)?",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    public static string[] ParseKeys(string text)
    {
        // " Tilde , F10 " gives [Tilde, F10]; an empty entry such as in "Tilde,,F10" fails
        // validation.
        return ValidateKeys(text.Split(',').Select(key => key.Trim()).ToArray());
    }

    public static string[] ValidateKeys(string[] keys)
    {
        // The count is checked before duplicates are removed.
        if (keys.Length is < 1 or > ConsoleKeySelection.MaximumBindings
            || keys.Any(key => key is null
                || !Regex.IsMatch(key, @"\A[A-Za-z][A-Za-z0-9_]{0,63}\z")
                || key.Equals("None", StringComparison.OrdinalIgnoreCase)
                || key.Equals("AnyKey", StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("Enter 1–8 comma-separated Unreal key names, for example Tilde, F10. Use letters, digits or underscores, starting with a letter. None and AnyKey are not console bindings.");
        }
        // Keeps the first spelling: [F10, f10] becomes [F10].
        return keys.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public static bool ReadEnabled(string modsText, bool hasEnabledFile)
    {
        var matches = ModEntry.Matches(modsText);
        // Without an entry, enabled.txt alone decides.
        if (matches.Count == 0) return hasEnabledFile;

        var values = matches.Select(entry => entry.Groups["enabled"].Value).Distinct().ToArray();
        if (values.Length != 1)
            throw new InvalidDataException("mods.txt contains conflicting ConsoleEnablerMod entries. Resolve them before configuring the console.");
        // Entries must agree; either a 1 or an existing enabled.txt counts as enabled.
        return values[0] == "1" || hasEnabledFile;
    }

    public static string SetEnabled(string modsText, bool enabled)
    {
        var value = enabled ? "1" : "0";
        if (ModEntry.IsMatch(modsText))
        {
            return ModEntry.Replace(
                modsText,
                match => match.Value.Remove(match.Groups["enabled"].Index - match.Index, 1).Insert(match.Groups["enabled"].Index - match.Index, value));
        }
        // A line that names the mod but fails ModEntry throws rather than getting a second entry
        // appended.
        if (Regex.IsMatch(modsText, @"^[ \t]*ConsoleEnablerMod\b", RegexOptions.Multiline))
            throw new InvalidDataException("The ConsoleEnablerMod entry in mods.txt has an unsupported format.");

        var newLine = modsText.Contains("\r\n") ? "\r\n" : "\n";
        // Appends a new entry in the file's newline style, adding a separator first when the text
        // does not end with a newline.
        return modsText + (modsText.Length > 0 && !modsText.EndsWith("\n") ? newLine : "") + "ConsoleEnablerMod : " + value + newLine;
    }

    public static string[]? ReadKeys(string script)
    {
        var tables = KeyTable.Matches(script);
        // Zero or several tables are treated as unreadable.
        if (tables.Count != 1) return null;

        var tableBody = tables[0].Groups["keys"].Value;
        // Lua line comments are removed so commented-out calls neither count as keys nor block the
        // residue check.
        var sanitizedBody = Regex.Replace(tableBody, @"--[^\r\n]*", "");
        var keyMatches = KeyEntry.Matches(sanitizedBody);
        var keys = keyMatches.Select(match => match.Groups["key"].Value).ToArray();
        var residue = KeyEntry.Replace(sanitizedBody, "");
        // Null unless at least one key was found and only commas and whitespace remain besides the
        // FindFName calls.
        if (keys.Length == 0 || !Regex.IsMatch(residue, @"\A[\s,]*\z")) return null;
        return keys;
    }

    public static string SetKeys(string script, string[] keys)
    {
        keys = ValidateKeys(keys);
        // Both exactly one readable key table and exactly one ConsoleKeys line are required before
        // anything is rewritten.
        if (ReadKeys(script) is null || ConsoleArray.Matches(script).Count != 1)
            throw new InvalidDataException("This ConsoleEnablerMod script format is not supported for key changes. Its files were not modified; enable/disable is still available.");
        var newLine = script.Contains("\r\n") ? "\r\n" : "\n";
        var table = "local KeysToAdd = {" + newLine + string.Join("," + newLine,
            keys.Select(key => "    UEHelpers.FindFName(\"" + key + "\")")) + newLine + "}";
        var updated = KeyTable.Replace(script, _ => table, 1);

        // The Empty() line copies the ConsoleKeys line's indent and newline.
        return ConsoleArray.Replace(updated, match =>
            match.Groups["line"].Value + match.Groups["newline"].Value +
            match.Groups["indent"].Value + "ConsoleKeys:Empty() -- UPM: replace console keys" + match.Groups["newline"].Value, 1);
    }
}
