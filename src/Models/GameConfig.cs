using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MineTec.Models
{
    /// <summary>
    /// Property names are snake_case so that they bind directly to the keys in the game data JSON.
    /// </summary>
    public class GameConfig
    {
        public string? game_name { get; set; }
        public string? full_name { get; set; }
        public string? ue_game_path { get; set; }
        public string? nexus_url { get; set; }
        public string? wiki_url { get; set; }
        public string? note { get; set; }
        public bool gamepass { get; set; }
        public bool no_pak { get; set; }
        public bool no_ue4ss { get; set; }
        public bool install_root_only { get; set; }
        public string? executable_name { get; set; }
        public string? exe_path { get; set; }
        public string? gamepass_exe_path { get; set; }
        public string? install_folder { get; set; }
        public string? gamepass_install_folder { get; set; }
        public string? dlss_dll_path { get; set; }
        public string? launch_script { get; set; }
        public string? executable_directory { get; set; }
        public string? mod_enabler_path { get; set; } // Some games need a separate tool like Modengine2
        [JsonConverter(typeof(LaunchOptionsConverter))]
        public LaunchOptions? launch_options { get; set; } // Optional launch flags like -dx11, -dx12, etc.
        /// <summary>
        /// Only the first entry is read by Game.ModSourceDisplay.
        /// </summary>
        public List<string> mod_filename_prefixes { get; set; } = new(); // e.g. ["UE4_Generic"] or ["UE5_Generic"]

        public List<GameAddon> addons { get; set; } = new List<GameAddon>();
    }

    /// <summary>
    /// Represents optional launch options (DX11/DX12 selection, etc.)
    /// </summary>
    public class LaunchOptions
    {
        public bool? dx11 { get; set; }
        public bool? dx12 { get; set; }
    }

    /// <summary>
    /// Custom converter to handle launch_options as string or object
    /// </summary>
    public class LaunchOptionsConverter : JsonConverter<LaunchOptions?>
    {
        /// <summary>
        /// A string value in the JSON deserializes as null so that the whole file still loads. Only
        /// object values are bound to LaunchOptions.
        /// </summary>
        public override LaunchOptions? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                // If it's a string, ignore it and return null
                return null;
            }
            return JsonSerializer.Deserialize<LaunchOptions>(ref reader, options);
        }

        public override void Write(Utf8JsonWriter writer, LaunchOptions? value, JsonSerializerOptions options)
        {
            JsonSerializer.Serialize(writer, value, options);
        }
    }

    public class GameAddon
    {
        public string? Name { get; set; }
        public string? FileName { get; set; }
        public string? Description { get; set; }
        public bool IsInstalled { get; set; }
        public string? InstalledVersion { get; set; }
        public string? AvailableVersion { get; set; }
        public string? DownloadUrl { get; set; }
        public bool CanBeUninstalled => IsInstalled;
        public bool HasVersionMismatch => 
            IsInstalled && 
            !string.IsNullOrEmpty(AvailableVersion) && 
            IsNewerVersion(AvailableVersion, InstalledVersion ?? string.Empty);

        /// <summary>
        /// The base parts are compared as text, so "1.0.10" and "1.0.9" count as simply different.
        /// Any base difference is reported as newer, including a downgrade.
        /// </summary>
        private static bool IsNewerVersion(string available, string installed)
        {
            // Format: v1.0.5 or v2.1.1_MSI_Fix4
            var availableParts = available.TrimStart('v').Split('_', 2);
            // An installed add-on with no recorded version differs from any available one.
            var installedParts = installed.TrimStart('v').Split('_', 2);
            
            if (availableParts[0] != installedParts[0]) return true;
            if (availableParts.Length == 1) return false; // No suffix available
            if (installedParts.Length == 1) return true; // Suffix available but not installed
            return string.Compare(Game.PadNumbers(availableParts[1]), Game.PadNumbers(installedParts[1]), StringComparison.OrdinalIgnoreCase) > 0;
        }
    }
}
