/*
 * Applies console-enabling mod settings to a game's UE4SS files and remembers them per game as
 * JSON under the data directory. ReadInstalled reads the current state from main.lua, mods.txt and
 * enabled.txt, and CreatePreferences decides whether the key list should be managed at all.
 * SaveAndApply and Reapply turn preferences into FileChange entries through PrepareChanges, then
 * Commit writes them in order and restores already written files in reverse if a later write
 * fails. One static lock serializes all preference and mod-file writes across every instance.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MineTec.Models;

namespace MineTec.Services;

/// <summary>Owns transactional ConsoleEnablerMod configuration and checked-device preferences.</summary>
public sealed class ConsoleConfigurationService
{
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Emits no BOM and throws on invalid bytes, so a mod file that is not valid UTF-8 fails the
    /// edit instead of being silently rewritten with replacement characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private readonly string _storageDirectory;

    public ConsoleConfigurationService(string dataDirectory)
    {
        // The folder is not created here; WriteAtomic creates it on the first save.
        _storageDirectory = Path.Combine(dataDirectory, "console_preferences");
    }

    /// <summary>
    /// Returns null when this game has no saved file; any parse or key-validation failure becomes
    /// InvalidDataException and the file is left as it is.
    /// </summary>
    public ConsolePreferences? GetSaved(string gameKey)
    {
        lock (SyncRoot)
        {
            var path = GetPreferencePath(gameKey);
            if (!File.Exists(path)) return null;

            try
            {
                var saved = JsonSerializer.Deserialize<ConsolePreferences>(File.ReadAllText(path))
                    ?? throw new InvalidDataException("Empty console preferences.");
                // Null Keys means keys are not managed; a non-null list is revalidated, which also
                // drops case-insensitive duplicates.
                if (saved.Keys is not null) saved.Keys = ConsoleModEditor.ValidateKeys(saved.Keys);
                return saved;
            }
            catch (Exception ex)
            {
                throw new InvalidDataException("Saved console preferences could not be read. They have not been overwritten.", ex);
            }
        }
    }

    /// <summary>
    /// Takes no lock and throws when main.lua or mods.txt is missing; Keys is null when the
    /// script's key table is not in a readable form.
    /// </summary>
    public static ConsolePreferences ReadInstalled(string ue4ssPath)
    {
        var (mainPath, modsPath, enabledPath) = GetModPaths(ue4ssPath);
        return new ConsolePreferences
        {
            Enabled = ConsoleModEditor.ReadEnabled(File.ReadAllText(modsPath), File.Exists(enabledPath)),
            Keys = ConsoleModEditor.ReadKeys(File.ReadAllText(mainPath))
        };
    }

    /// <summary>
    /// With unreadable installed keys, keysText is ignored and saved keys carry forward. Otherwise
    /// keys are stored only if they differ from the installed list or were already managed, e.g.
    /// installed [Tilde], text "tilde", nothing saved gives Keys null, so main.lua stays untouched.
    /// </summary>
    public static ConsolePreferences CreatePreferences(
        ConsolePreferences installed,
        ConsolePreferences? saved,
        bool enabled,
        string keysText)
    {
        if (installed.Keys is null)
            return new ConsolePreferences { Enabled = enabled, Keys = saved?.Keys };

        var keys = ConsoleModEditor.ParseKeys(keysText);
        // The comparison keeps order, so "F10, Tilde" against installed [Tilde, F10] counts as
        // changed.
        var keysChanged = !keys.SequenceEqual(installed.Keys, StringComparer.OrdinalIgnoreCase);
        return new ConsolePreferences
        {
            Enabled = enabled,
            Keys = keysChanged || saved?.Keys is not null ? keys : null
        };
    }

    public void SaveAndApply(string gameKey, string ue4ssPath, ConsolePreferences preferences)
    {
        lock (SyncRoot)
        {
            // Building the changes first means an unsupported script throws from SetKeys before
            // anything is written.
            var changes = PrepareChanges(ue4ssPath, preferences);
            var path = GetPreferencePath(gameKey);
            var json = JsonSerializer.Serialize(preferences, new JsonSerializerOptions { WriteIndented = true });
            // The preference file is last in the list, so it is written only after every mod file
            // succeeded, and a failure here rolls those mod files back.
            changes.Add(new FileChange(path, Utf8.GetBytes(json)));
            Commit(changes);
        }
    }

    public bool Reapply(string gameKey, string ue4ssPath)
    {
        lock (SyncRoot)
        {
            // C# locks are re-entrant, so taking SyncRoot again inside GetSaved on the same thread
            // does not block.
            var saved = GetSaved(gameKey);
            if (saved is null) return false;
            if (string.IsNullOrWhiteSpace(ue4ssPath))
                throw new DirectoryNotFoundException("Could not locate UE4SS to restore saved console preferences.");
            Commit(PrepareChanges(ue4ssPath, saved));
            return true;
        }
    }

    /// <summary>
    /// Removes only the stored preferences; the mod files keep whatever was last applied.
    /// </summary>
    public void StopManaging(string gameKey)
    {
        lock (SyncRoot) File.Delete(GetPreferencePath(gameKey));
    }

    private string GetPreferencePath(string gameKey)
    {
        if (string.IsNullOrWhiteSpace(gameKey)) throw new ArgumentException("A game key is required.");
        // Upper-casing before hashing makes keys that differ only in case share one file, and the
        // 64-character hex name is valid on any file system whatever the key contains.
        var safeName = Convert.ToHexString(SHA256.HashData(Utf8.GetBytes(gameKey.ToUpperInvariant())));
        return Path.Combine(_storageDirectory, safeName + ".json");
    }

    /// <summary>
    /// main.lua is edited only when Keys is set, mods.txt always passes through SetEnabled, and
    /// disabling deletes enabled.txt because ReadEnabled treats its presence as enabled.
    /// </summary>
    private static List<FileChange> PrepareChanges(string ue4ssPath, ConsolePreferences preferences)
    {
        var (mainPath, modsPath, enabledPath) = GetModPaths(ue4ssPath);

        var changes = new List<FileChange>();
        if (preferences.Keys is not null)
            changes.Add(EditText(mainPath, text => ConsoleModEditor.SetKeys(text, preferences.Keys)));
        changes.Add(EditText(modsPath, text => ConsoleModEditor.SetEnabled(text, preferences.Enabled)));

        if (!preferences.Enabled && File.Exists(enabledPath))
            changes.Add(new FileChange(enabledPath, null));
        return changes;
    }

    private static (string MainPath, string ModsPath, string EnabledPath) GetModPaths(string ue4ssPath)
    {
        if (string.IsNullOrWhiteSpace(ue4ssPath))
            throw new DirectoryNotFoundException("Could not locate this game's UE4SS directory.");

        // Each path segment is resolved separately, so any segment may differ in case on disk.
        var modsDirectory = FindChild(ue4ssPath, "Mods");
        var modDirectory = FindChild(modsDirectory, "ConsoleEnablerMod");
        var mainPath = FindChild(FindChild(modDirectory, "Scripts"), "main.lua");
        var modsPath = FindChild(modsDirectory, "mods.txt");
        if (!File.Exists(mainPath) || !File.Exists(modsPath))
            throw new FileNotFoundException("ConsoleEnablerMod/Scripts/main.lua or Mods/mods.txt is missing. Install the game's UE4SS mod first.");

        return (mainPath, modsPath, FindChild(modDirectory, "enabled.txt"));
    }

    /// <summary>
    /// Prefers the exact path, else the first entry whose name matches ignoring case; with no match
    /// or no directory it returns the exact path so later existence checks report it as missing.
    /// </summary>
    private static string FindChild(string directory, string name)
    {
        var exact = Path.Combine(directory, name);
        if (File.Exists(exact) || Directory.Exists(exact) || !Directory.Exists(directory)) return exact;
        return Directory.EnumerateFileSystemEntries(directory)
            .FirstOrDefault(child => Path.GetFileName(child).Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? exact;
    }

    /// <summary>
    /// A null Updated means delete, and a null Original means the file did not exist, so restoring
    /// it deletes it.
    /// </summary>
    private sealed class FileChange
    {
        public FileChange(string path, byte[]? updated, byte[]? original = null)
        {
            Path = path;
            // Without an explicit original, the current bytes are captured now, so rollback
            // restores the state at preparation time.
            Original = original ?? (File.Exists(path) ? File.ReadAllBytes(path) : null);
            Updated = updated;
        }

        public string Path { get; }
        public byte[]? Original { get; }
        public byte[]? Updated { get; }
    }

    private static FileChange EditText(string path, Func<string, string> edit)
    {
        var original = File.ReadAllBytes(path);
        // A UTF-8 BOM is stripped before decoding and put back after editing, so the file keeps
        // its encoding marker.
        var hasBom = original.Length >= 3 && original[0] == 0xEF && original[1] == 0xBB && original[2] == 0xBF;
        var offset = hasBom ? 3 : 0;
        var updated = Utf8.GetBytes(edit(Utf8.GetString(original, offset, original.Length - offset)));
        if (hasBom) updated = [0xEF, 0xBB, 0xBF, .. updated];
        return new FileChange(path, updated, original);
    }

    private static void Commit(List<FileChange> changes)
    {
        var written = new List<FileChange>();
        try
        {
            foreach (var change in changes)
            {
                // Unchanged files are skipped and never added to written, so rollback leaves them
                // alone.
                if (change.Original is not null && change.Updated is not null && change.Original.SequenceEqual(change.Updated)) continue;
                WriteAtomic(change.Path, change.Updated);
                written.Add(change);
            }
        }
        catch (Exception ex)
        {
            var failures = new List<Exception> { ex };
            // Restores run newest first; each failure is collected so the remaining files are
            // still attempted.
            foreach (var change in written.AsEnumerable().Reverse())
            {
                try { WriteAtomic(change.Path, change.Original); }
                catch (Exception restoreEx) { failures.Add(restoreEx); }
            }

            // Any restore failure yields an AggregateException holding the first error and every
            // restore error; otherwise an IOException reports a clean rollback.
            if (failures.Count > 1)
                throw new AggregateException("Console configuration failed and some files could not be restored. Check the game's console files before launching.", failures);
            throw new IOException("Console configuration could not be saved. Previous files were restored. " + ex.Message, ex);
        }
    }

    private static void WriteAtomic(string path, byte[]? content)
    {
        if (content is null)
        {
            File.Delete(path);
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits next to the target, so the Move is a rename within one directory
        // and the target is replaced whole rather than written in place.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporaryPath, content);
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            // Runs only when the write or move failed, leaving no stray temporary file.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
