using System;
using System.Globalization;

namespace MineTec.Services;

/// <summary>
/// Rules for normalizing durations and deciding whether a setting value
/// differs from its default.
/// </summary>
public static class SettingHighlightPolicy
{
    /// <summary>
    /// Returns the duration when it is one of the supported values
    /// (-1, 5, 10, 30, 60, 120); otherwise falls back to 30 seconds.
    /// </summary>
    public static int NormalizeDuration(int seconds)
    {
        // Any unsupported value, including 0, falls back to 30. -1 passes through unchanged.
        return seconds is -1 or 5 or 10 or 30 or 60 or 120 ? seconds : 30;
    }

    /// <summary>
    /// True only when the candidate value differs from the default. A missing
    /// value or a missing default means there is no baseline to diff against,
    /// and absence is never reported as a change.
    /// </summary>
    public static bool DiffersFromDefault(string? value, string? defaultValue)
    {
        // A whitespace-only value is not treated as missing here. It is compared against the
        // default, and it counts as a change.
        if (value == null || string.IsNullOrWhiteSpace(defaultValue))
            return false;

        // The comparison is numeric only when both sides parse with the invariant culture. So
        // "1.0" equals "1", while "1,0" is compared as text.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var numericValue)
            && double.TryParse(defaultValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var numericDefault))
        {
            return numericValue != numericDefault;
        }

        return !string.Equals(value.Trim(), defaultValue.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
