/*
 * Holds a named preset of setting values for one game key, with a hotkey and timestamps, and a
 * library of presets with a schema version.
 */
using System;
using System.Collections.Generic;

namespace MineTec.Models
{
    public class SavedGamePreset
    {
        public string GameKey { get; set; } = string.Empty;
        public string GameDisplayName { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public uint HotkeyModifiers { get; set; }
        public uint HotkeyKey { get; set; }
        public DateTimeOffset CreatedAtUtc { get; set; }
        public DateTimeOffset UpdatedAtUtc { get; set; }
        /// <summary>
        /// Keys are matched case-insensitively, so "Quality" and "quality" are the same setting.
        /// </summary>
        public Dictionary<string, string> Settings { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Shows UpdatedAtUtc in local time in the short "g" date-and-time format.
        /// </summary>
        public string UpdatedDisplay => $"Updated {UpdatedAtUtc.ToLocalTime():g}";
        /// <summary>
        /// A null Settings dictionary counts as zero settings.
        /// </summary>
        public string SettingCountDisplay => $"{Settings?.Count ?? 0} settings";
        public string DescriptionDisplay => string.IsNullOrWhiteSpace(Description) ? "No description" : Description;

        /// <summary>
        /// Copies Settings into a new case-insensitive dictionary, so editing the clone's settings
        /// leaves the original unchanged, and a null Settings becomes an empty one.
        /// </summary>
        public SavedGamePreset Clone()
        {
            return new SavedGamePreset
            {
                GameKey = GameKey,
                GameDisplayName = GameDisplayName,
                Name = Name,
                Description = Description,
                HotkeyModifiers = HotkeyModifiers,
                HotkeyKey = HotkeyKey,
                CreatedAtUtc = CreatedAtUtc,
                UpdatedAtUtc = UpdatedAtUtc,
                Settings = new Dictionary<string, string>(Settings ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
            };
        }
    }

    public class SavedGamePresetLibrary
    {
        /// <summary>
        /// New libraries start at schema version 1.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public List<SavedGamePreset> Presets { get; set; } = new();
    }
}
