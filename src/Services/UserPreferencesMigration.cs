using System.Text.Json;
using MineTec.Models;

namespace MineTec.Services;

/// <summary>
/// Idempotent, pure migrations applied to a <see cref="UserPreferences"/>
/// instance when it is loaded from disk. Kept separate from the model class
/// so the contract is explicit and independently reasoned about.
/// </summary>
public static class UserPreferencesMigration
{
    /// <summary>
    /// Any stored ConfigViewModeMigrationVersion below this value makes Migration B run once;
    /// raising it would run Migration B again on every older prefs file.
    /// </summary>
    private const int FullViewDefaultMigrationVersion = 1;

    /// <summary>
    /// Applies every pending migration. Returns true when any change was made
    /// (caller persists). Safe to invoke repeatedly: each migration either
    /// finds its source value already cleared or is guarded by its dedicated
    /// version field, so re-running never flips an already-migrated value.
    /// </summary>
    public static bool Apply(UserPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);

        var changed = false;

        // Migration A: legacy DefaultGameKey -> LastSelectedGameKey.
        // Move preserves the user's choice as "last seen game" while freeing
        // DefaultGameKey (now shared with the rest of the app as a true
        // default-game concept) to resolve via GameData's configured default.
        if (string.IsNullOrWhiteSpace(preferences.LastSelectedGameKey) &&
            !string.IsNullOrWhiteSpace(preferences.DefaultGameKey))
        {
            preferences.LastSelectedGameKey = preferences.DefaultGameKey;
            preferences.DefaultGameKey = null;
            changed = true;
        }

        // Migration B: named version bump for the Reloaded-mods power-user
        // default flip (quick -> full). Stamping the version is unconditional
        // so older prefs files stop re-triggering this logic.
        if (preferences.ConfigViewModeMigrationVersion < FullViewDefaultMigrationVersion)
        {
            // PURE migration: intentionally does NOT touch
            // LastSelectedGameKey / LastSelectedConfigGameKey or
            // LastSelectedTab. A game selection (and its tab) persisting
            // across app restarts is the correct, intended behavior — this
            // migration is unrelated to "always reset to default on launch",
            // which the settings-panel toggle still provides explicitly.
            preferences.ConfigViewMode = "Full";
            preferences.ConfigViewModeMigrationVersion = FullViewDefaultMigrationVersion;
            changed = true;
        }

        // True if either migration changed something, so the caller knows to save.
        return changed;
    }
}
