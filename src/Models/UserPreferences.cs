using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MineTec.Models
{
    public class UserPreferences
    {
        /// <summary>
        /// Left out of the file while null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string? DefaultGameKey { get; set; }
        public string Theme { get; set; } = "Default";
        public bool ShowCategorizedConfig { get; set; } = false; // Enable categorized config view
        public string LastSelectedGameKey { get; set; } = "";
        public Dictionary<string, GenericModOverride> GenericModOverrides { get; set; } = new();
        
        /// <summary>
        /// Preset level for config UI: "Simple", "Clean", or "Full" (default)
        /// </summary>
        public string ConfigViewMode { get; set; } = "Full";
        /// <summary>
        /// Defaults to 0 when missing from an older file.
        /// </summary>
        public int ConfigViewModeMigrationVersion { get; set; }
        
        public bool ShowDefaults { get; set; } = false;
        public bool ShowPerformanceCost { get; set; } = false;
        public bool HideDescriptions { get; set; } = false;
        public bool AddonsExpanded { get; set; } = true;
        public bool ShowCategories { get; set; } = true;
        public bool UseFriendlySettingNames { get; set; } = true;
        /// <summary>When false, the Config tab shows a single list (no header/tree with check-all per group).</summary>
        public bool StickyConfigHeaderEnabled { get; set; } = true;

        /// <summary>
        /// Whether the Installed Games list is shown in the sidebar. When hidden, the embedded browser and
        /// per-game configuration fill the main window width. Toggling is available when the sidebar menu is closed (same row as the sidebar toggle).
        /// </summary>
        public bool GameSidebarVisible { get; set; } = true;
        
        /// <summary>
        /// Font size for config panel (default 14px)
        /// </summary>
        public double FontSize { get; set; } = 14;

        /// <summary>
        /// How long a setting stays highlighted after a change. -1 keeps it highlighted while it
        /// differs from its default.
        /// </summary>
        public int SettingHighlightDurationSeconds { get; set; } = 30;

        /// <summary>
        /// Whether a global hotkey toggles the active game's config overlay on/off.
        /// </summary>
        public bool OverlayHotkeyEnabled { get; set; } = true;

        /// <summary>
        /// Windows MOD_* modifier flags for the overlay toggle hotkey.
        /// </summary>
        public uint OverlayHotkeyModifiers { get; set; } = 2 | 4; // MOD_CONTROL | MOD_SHIFT

        /// <summary>
        /// Windows virtual-key code for the overlay toggle hotkey (VK_F11 by default).
        /// </summary>
        public uint OverlayHotkeyKey { get; set; } = 0x7A;
        
        /// <summary>
        /// Extra folders the user added that are searched for Game Pass installs (persisted across sessions)
        /// </summary>
        public List<string> CustomGamePassPaths { get; set; } = new();

        public FirstTimeGuidance Guidance { get; set; } = new();
    }

    public class GenericModOverride
    {
        public string ExecutablePath { get; set; } = "";
        /// <summary>
        /// Defaults to 0 when no value is stored.
        /// </summary>
        public int EngineVersion { get; set; }
    }

    public class FirstTimeGuidance
    {
        public bool HasSeenInstallModGuidance { get; set; }
        public bool HasSeenManualGameGuidance { get; set; }
        public bool HasSeenConfigChangeGuidance { get; set; }
        public bool HasSeenAddonInstallGuidance { get; set; }
        public bool HasSeenLaunchGameGuidance { get; set; }
        public bool HasSeenSavePresetGuidance { get; set; }
    }
}
