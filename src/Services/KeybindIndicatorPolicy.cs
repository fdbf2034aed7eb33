using System;

namespace MineTec.Services
{
    /// <summary>
    /// A setting shows its keybind only while the mod's EnableKeybinds setting is on.
    /// </summary>
    public static class KeybindIndicatorPolicy
    {
        public static bool ShouldShow(string? enableKeybindsValue, string? keybind)
        {
            if (string.IsNullOrWhiteSpace(keybind))
                return false;

            // The mod writes its switches as On/Off; 1 and true are read as on as well.
            var value = enableKeybindsValue?.Trim();
            return value == "1" ||
                   string.Equals(value, "on", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
