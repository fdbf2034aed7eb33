/*
 * A bindable model of one game that holds its catalogue config, paths, installed-mod flags and
 * versions, and raises change notifications so that derived properties such as badges, visibility
 * and update flags refresh in views. The installed version comes from GetNorviViaVersion, which
 * reads a version file next to the game's config file, looks up the install registry, and passes
 * both to NorviViaVersionResolver. Update detection compares AvailableVersion with that version
 * through IsNewerVersion. Path lookups go to GamePathService and status to a per-instance
 * GameStatusService. UpdateNorviViaStatus sets the three mod flags together and raises every
 * dependent notification.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml;
using MineTec.Services;

namespace MineTec.Models
{
    public class Game : INotifyPropertyChanged
    {
        /// <summary>
        /// Each Game owns its own status service, and UpdateStatus hands this instance to it.
        /// </summary>
        private readonly GameStatusService _statusService = new();
        private bool _hasNorviVia;
        private bool _hasNorviViaPak;
        private bool _hasNorviViaUE4SS;
        private string? _thumbnailPath;
        private string? _availableVersion;
        private bool _hasAddonUpdateAvailable;
        /// <summary>
        /// Starts as an empty GameStatus, so bindings reading Status before the first assignment
        /// get an object.
        /// </summary>
        private GameStatus _status = new GameStatus();

        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string? Path { get; set; }
        public string Platform { get; set; }
        public string Version { get; set; }
        public bool IsInstalled { get; set; }
        public string? SteamAppId { get; set; }
        public string? ModSourceError { get; set; }
        /// <summary>
        /// The project path of a generic (unsupported) game, which identifies it among manual
        /// entries; null for catalogue games.
        /// </summary>
        public string? ConfigKey { get; set; }

        /// <summary>
        /// Only the first prefix is checked: ["UE4_Generic"] shows "UE4_Generic", while ["x",
        /// "UE4_Generic"], an empty list or a missing Config (FirstOrDefault gives null) shows
        /// "Automatic (game-specific)".
        /// </summary>
        public string ModSourceDisplay =>
            Config?.mod_filename_prefixes?.FirstOrDefault() switch
            {
                var p when p == "UE5_Generic" || p == "UE4_Generic" => p,
                _ => "Automatic (game-specific)"
            };

        /// <summary>
        /// Setting this alone leaves HasNorviViaPak and HasNorviViaUE4SS as they were.
        /// UpdateNorviViaStatus keeps all three consistent.
        /// </summary>
        public bool HasNorviVia
        {
            get => _hasNorviVia;
            set
            {
                // The equality guard means notifications fire only on a real change.
                if (_hasNorviVia != value)
                {
                    _hasNorviVia = value;
                    OnPropertyChanged();
                    // NorviViaVersion reads files on every get, so raising it and the update
                    // properties that compare it makes bound views re-read the version.
                    RefreshInstalledVersionState();
                    // These three derive only from HasNorviVia, so they are raised here, while the
                    // Pak and UE4SS flags are not.
                    OnPropertyChanged(nameof(HasNoNorviVia));
                    OnPropertyChanged(nameof(ShowPakBadge));
                    OnPropertyChanged(nameof(ShowModBadge));
                }
            }
        }

        /// <summary>
        /// Its setter raises only its own change, because nothing else in this class reads it.
        /// </summary>
        public bool HasNorviViaPak
        {
            get => _hasNorviViaPak;
            set
            {
                if (_hasNorviViaPak != value)
                {
                    _hasNorviViaPak = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool HasNorviViaUE4SS
        {
            get => _hasNorviViaUE4SS;
            set
            {
                if (_hasNorviViaUE4SS != value)
                {
                    _hasNorviViaUE4SS = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Raises a change on every set, even when the value is the same.
        /// </summary>
        public string? ThumbnailPath
        {
            get => _thumbnailPath;
            set
            {
                _thumbnailPath = value;
                OnPropertyChanged();
            }
        }

        public GameConfig? Config { get; set; }
        public string? CachedUE4SSPath { get; set; }
        public string? CachedExecutablePath { get; set; }
        public string? CachedDlssDllPath { get; set; }

        /// <summary>
        /// Notifies only when the whole object is replaced, and Game raises nothing for changes
        /// made inside a GameStatus.
        /// </summary>
        public GameStatus Status
        {
            get => _status;
            set
            {
                _status = value;
                OnPropertyChanged();
            }
        }

        // Computed properties
        public string NorviViaVersion => HasNorviVia ? GetNorviViaVersion() : "Not Installed";
        
        /// <summary>
        /// Raises the three properties that read AvailableVersion, but not NorviViaVersion, which
        /// does not depend on it.
        /// </summary>
        public string? AvailableVersion
        {
            get => _availableVersion;
            set
            {
                if (_availableVersion != value)
                {
                    _availableVersion = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(ShowAvailableVersion));
                    OnPropertyChanged(nameof(HasVersionMismatch));
                    OnPropertyChanged(nameof(HasUpdateAvailable));
                }
            }
        }
        
        /// <summary>
        /// Compares against NorviViaVersion, which is "Not Installed" when the mod is absent. The
        /// HasNorviVia check keeps that text out of the comparison.
        /// </summary>
        public bool HasVersionMismatch => 
            HasNorviVia && 
            !string.IsNullOrEmpty(AvailableVersion) && 
            IsNewerVersion(AvailableVersion, NorviViaVersion);

        /// <summary>
        /// Returns a XAML Visibility so views can bind to it directly without a converter.
        /// </summary>
        public Visibility HasNoNorviVia => HasNorviVia ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// True when the mod is absent, which offers an install, or when it is installed but older.
        /// Example: with AvailableVersion "v1.0.6" and the mod absent this gives true, and with
        /// "v1.0.6" installed the mismatch is false, so it gives false.
        /// </summary>
        public bool ShowAvailableVersion => 
            !string.IsNullOrEmpty(AvailableVersion) && (!HasNorviVia || HasVersionMismatch);

        public bool HasAddonUpdateAvailable
        {
            get => _hasAddonUpdateAvailable;
            set
            {
                if (_hasAddonUpdateAvailable != value)
                {
                    _hasAddonUpdateAvailable = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(HasUpdateAvailable));
                }
            }
        }
        /// <summary>
        /// Also true when the mod is absent and a version is available, because
        /// ShowAvailableVersion covers that case.
        /// </summary>
        public bool HasUpdateAvailable => ShowAvailableVersion || HasAddonUpdateAvailable;

        /// <summary>
        /// A null Config counts as not root-only, so ShowPakBadge is the badge used and at most one
        /// of the two badges is true.
        /// </summary>
        public bool IsRootOnlyMod => Config?.install_root_only ?? false;
        public bool ShowPakBadge => !IsRootOnlyMod && HasNorviVia;
        public bool ShowModBadge => IsRootOnlyMod && HasNorviVia;

        /// <summary>
        /// Normalises an empty URL to null, so the Has*Url checks and bindings treat empty and
        /// missing alike.
        /// </summary>
        public string? NexusUrl => !string.IsNullOrEmpty(Config?.nexus_url) ? Config.nexus_url : null;
        public string? WikiUrl => !string.IsNullOrEmpty(Config?.wiki_url) ? Config.wiki_url : null;
        public bool HasNexusUrl => !string.IsNullOrEmpty(NexusUrl);
        public bool HasWikiUrl => !string.IsNullOrEmpty(WikiUrl);
        public bool HasNote => !string.IsNullOrEmpty(Config?.note);

        public bool RequiresModEnabler => !string.IsNullOrWhiteSpace(Config?.mod_enabler_path);

        /// <summary>
        /// Calls GamePathService on every read, and nothing here caches the result.
        /// </summary>
        public bool IsModEnablerInstalled =>
            GamePathService.FindModEnablerPath(this) != null;

        /// <summary>
        /// False whenever the config names no mod enabler path, whatever the file system holds.
        /// </summary>
        public bool IsModEnablerMissing =>
            RequiresModEnabler && !IsModEnablerInstalled;

        public void UpdateStatus()
        {
            _statusService.UpdateGameStatus(this);
        }

        /// <summary>
        /// Example: hasPak false and hasUE4SS true gives HasNorviVia true, and the root-only
        /// setting then picks which badge shows.
        /// </summary>
        public void UpdateNorviViaStatus(bool hasPak, bool hasUE4SS)
        {
            bool hasNorviVia = hasPak || hasUE4SS;

            // Compares the backing fields so a change to any one of the three flags raises all six
            // notifications.
            bool changed = _hasNorviVia != hasNorviVia || 
                           _hasNorviViaPak != hasPak || 
                           _hasNorviViaUE4SS != hasUE4SS;

            if (changed)
            {
                // Writes the fields directly rather than through the setters, so the HasNorviVia
                // setter's own refresh does not run on top of the one below.
                _hasNorviVia = hasNorviVia;
                _hasNorviViaPak = hasPak;
                _hasNorviViaUE4SS = hasUE4SS;

                OnPropertyChanged(nameof(HasNorviVia));
                OnPropertyChanged(nameof(HasNorviViaPak));
                OnPropertyChanged(nameof(HasNorviViaUE4SS));
                OnPropertyChanged(nameof(HasNoNorviVia));
                OnPropertyChanged(nameof(ShowPakBadge));
                OnPropertyChanged(nameof(ShowModBadge));
            }

            // Runs even when no flag changed, so a rescan still makes views re-read
            // NorviViaVersion from disk.
            RefreshInstalledVersionState();
        }

        /// <summary>
        /// Nothing watches the version file or the registry, so code that changes either must call
        /// this for views to update.
        /// </summary>
        public void RefreshInstalledVersionState()
        {
            OnPropertyChanged(nameof(NorviViaVersion));
            OnPropertyChanged(nameof(HasVersionMismatch));
            OnPropertyChanged(nameof(ShowAvailableVersion));
            OnPropertyChanged(nameof(HasUpdateAvailable));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// With no argument, CallerMemberName fills in the name of the calling property.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Path lookups are delegated to GamePathService and get this game.
        /// </summary>
        public string? GetExecutablePath()
        {
            return GamePathService.GetExecutablePath(this);
        }

        public string? GetConfigPath()
        {
            return GamePathService.GetConfigPath(this);
        }

        public string GetNorviViaVersion()
        {
            string? verString = null;
            string? registryVersion = null;
            // The version file is expected in the same folder as the game's config file.
            var configPath = GetConfigPath();
            if (configPath != null)
            {
                var configFolder = System.IO.Path.GetDirectoryName(configPath);
                if (!string.IsNullOrEmpty(configFolder))
                {
                    var versionFile = System.IO.Path.Combine(configFolder, "NorviVia_version.txt");
                    if (File.Exists(versionFile))
                    {
                        // A read failure leaves verString null, so only the registry value
                        // remains.
                        try
                        {
                            verString = File.ReadAllText(versionFile);
                        }
                        catch { }
                    }
                }
            }

            // Fallback: Registry version for launcher mods
            try
            {
                // Loads the registry from disk on each call, so every read of NorviViaVersion
                // goes through this.
                var persistenceService = new DataPersistenceService();
                var registry = persistenceService.LoadData<InstallRegistry>("install_registry.json");
                // The lookup uses Name, and a missing entry or any load failure leaves
                // registryVersion null.
                if (registry.Installations.TryGetValue(Name, out var metadata))
                {
                    registryVersion = metadata.Version;
                }
            }
            catch { }

            // Both values, either of which may be null, go to the resolver, which decides the
            // returned text.
            return NorviViaVersionResolver.Resolve(verString, registryVersion);
        }

        public string? FindWinFolder()
        {
            return GamePathService.FindWinFolder(this);
        }

        /// <summary>
        /// Example: "v2.1.1_MSI_Fix6" and "v2.1.1_MSI_Fix4" share base 2.1.1. The suffixes
        /// "MSI_Fix6" and "MSI_Fix4" are then compared, numbers by value, so the first counts as
        /// newer.
        /// </summary>
        private static bool IsNewerVersion(string available, string installed)
        {
            // Strip -gamepass suffix for comparison
            available = available.Replace("-gamepass", "");
            // Removing "-gamepass" from both sides makes a Game Pass build compare equal to the
            // same release: "v1.0.6-gamepass" and "v1.0.6" both become "v1.0.6".
            installed = installed.Replace("-gamepass", "");
            
            // Format: v1.0.6 -> 1.0.6, or v2.1.1_MSI_Fix6 -> 2.1.1
            var availableBase = available.TrimStart('v').Split('_')[0];
            // The base is the text after any leading 'v' and before the first underscore.
            // System.Version needs at least two parts, so a base such as "1" or "beta" fails and
            // the plain inequality at the end decides, where any difference counts as newer.
            var installedBase = installed.TrimStart('v').Split('_')[0];
            
            // Try parsing as version first
            if (System.Version.TryParse(availableBase, out var availVer) && 
                System.Version.TryParse(installedBase, out var instVer))
            {
                // Differing bases decide on their own: 1.0.7 against 1.0.6 is newer, and 1.0.5 is
                // not, whatever the suffixes are.
                if (availVer != instVer)
                {
                    return availVer > instVer;
                }

                // The suffix is everything after the first underscore and may itself contain
                // underscores, for example "MSI_Fix6".
                var availableFix = available.Contains('_')
                    ? available.Split('_', 2)[1]
                    : string.Empty;
                var installedFix = installed.Contains('_')
                    ? installed.Split('_', 2)[1]
                    : string.Empty;

                if (availableFix == installedFix)
                {
                    return false;
                }

                // An available build without a suffix is not newer than an installed one with a
                // suffix, so "v2.1.1" against "v2.1.1_Fix4" gives false.
                if (string.IsNullOrEmpty(availableFix))
                {
                    return false;
                }

                // Reaching the padded comparison below, "Fix9" becomes "Fix0000000009" and "Fix10"
                // becomes "Fix0000000010", so Fix10 ranks higher.
                if (string.IsNullOrEmpty(installedFix))
                {
                    return true;
                }

                // Numbers are compared by value, so "Fix10" sorts after "Fix9".
                return string.Compare(PadNumbers(availableFix), PadNumbers(installedFix), StringComparison.OrdinalIgnoreCase) > 0;
            }
            
            // Fallback to string comparison
            return available != installed;
        }

        /// <summary>
        /// Pads every run of digits to the same width, so that an ordinal comparison orders the
        /// numbers by value.
        /// </summary>
        internal static string PadNumbers(string text) =>
            Regex.Replace(text, @"\d+", match => match.Value.PadLeft(10, '0'));
    }
}
