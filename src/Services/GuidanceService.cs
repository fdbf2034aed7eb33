using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using MineTec.Models;

namespace MineTec.Services;

/// <summary>The actions that explain themselves once, the first time they are used.</summary>
public enum GuidanceTopic
{
    InstallMod,
    ManualGame,
    AddonInstall,
    LaunchGame,
    SavePreset
}

/// <summary>
/// First-time guidance: each explanation is shown once and remembered in the preferences'
/// Guidance flags, so it is not shown again in later sessions.
/// </summary>
public class GuidanceService
{
    private const string PreferencesFileName = "preferences.json";

    private readonly DataPersistenceService _dataService;

    public GuidanceService()
    {
        _dataService = new DataPersistenceService();
    }

    public Task ShowInstallModGuidanceAsync() => ShowOnceAsync(GuidanceTopic.InstallMod,
        "Installing NorviVia",
        "MineTec downloads NorviVia for this game and places its files in the game's folder. " +
        "Once it is installed, the mod's settings appear here and you can change them. " +
        "Uninstall removes the mod's files again.");

    public Task ShowManualGameGuidanceAsync() => ShowOnceAsync(GuidanceTopic.ManualGame,
        "Adding a Game by Hand",
        "Pick the game's executable (.exe). MineTec recognises the game from the file's name or " +
        "from the folders above it, and works out its platform from where it is installed. " +
        "A game it does not know is added as a generic Unreal Engine game.");

    public Task ShowAddonInstallGuidanceAsync() => ShowOnceAsync(GuidanceTopic.AddonInstall,
        "Installing an Add-on from a File",
        "Choose the add-on's archive (.zip or .7z). Its file name must contain the game's name " +
        "and the add-on's name, so that an add-on cannot be installed into the wrong game. " +
        "MineTec then installs it into the game's folder.");

    public Task ShowLaunchGameGuidanceAsync() => ShowOnceAsync(GuidanceTopic.LaunchGame,
        "Launching a Game",
        "MineTec starts the game the way its platform does: Steam and Epic games through their " +
        "launcher, other games from their executable. A Steam game with DirectX launch options " +
        "first asks which DirectX version to use.");

    public Task ShowSavePresetGuidanceAsync() => ShowOnceAsync(GuidanceTopic.SavePreset,
        "Saving a Preset",
        "A preset keeps the current values of NorviVia's settings for this game under a name in " +
        "MineTec's preset library, so they can be restored after the game or mod is reinstalled. " +
        "\"Manage saved presets…\" in the preset list restores them and gives them keyboard shortcuts.");

    /// <summary>
    /// Records the topic as seen and tells whether it was new, that is whether its guidance is
    /// due now. It creates no WinRT object, so it runs in tests.
    /// </summary>
    public bool MarkSeen(GuidanceTopic topic)
    {
        // Reloaded each time, like the settings page, so values saved elsewhere since are kept.
        var preferences = _dataService.LoadData<UserPreferences>(PreferencesFileName);
        var guidance = preferences.Guidance;
        switch (topic)
        {
            case GuidanceTopic.InstallMod:
                if (guidance.HasSeenInstallModGuidance) return false;
                guidance.HasSeenInstallModGuidance = true;
                break;
            case GuidanceTopic.ManualGame:
                if (guidance.HasSeenManualGameGuidance) return false;
                guidance.HasSeenManualGameGuidance = true;
                break;
            case GuidanceTopic.AddonInstall:
                if (guidance.HasSeenAddonInstallGuidance) return false;
                guidance.HasSeenAddonInstallGuidance = true;
                break;
            case GuidanceTopic.LaunchGame:
                if (guidance.HasSeenLaunchGameGuidance) return false;
                guidance.HasSeenLaunchGameGuidance = true;
                break;
            case GuidanceTopic.SavePreset:
                if (guidance.HasSeenSavePresetGuidance) return false;
                guidance.HasSeenSavePresetGuidance = true;
                break;
        }
        _dataService.SaveData(PreferencesFileName, preferences);
        return true;
    }

    private async Task ShowOnceAsync(GuidanceTopic topic, string title, string text)
    {
        // Recorded before the dialog opens, so a dialog that fails to show is not retried on
        // every later use.
        if (!MarkSeen(topic)) return;

        var dialog = new ContentDialog
        {
            Title = title,
            Content = text,
            CloseButtonText = "OK",
            XamlRoot = App.MainWindow!.Content.XamlRoot
        };
        await dialog.ShowAsync();
    }
}
