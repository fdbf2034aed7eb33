/*
 * Two checks that share the data folder: GuidanceService records each first-time explanation once
 * in preferences.json without touching the other preferences, and lines from the static LogService
 * and from a view model's LogViewModel end up in one shared list. Dispose deletes preferences.json
 * so that no flags carry over into later tests.
 */
using MineTec.Models;
using MineTec.Services;
using MineTec.Services.Logging;
using MineTec.ViewModels;
using Xunit;

namespace MineTec.Tests;

public sealed class GuidanceAndLogTests : IDisposable
{
    private readonly DataPersistenceService _data = new();

    public void Dispose() => File.Delete(_data.GetDataPath("preferences.json"));

    [Fact]
    public void Each_explanation_is_due_once_and_recorded_in_the_preferences()
    {
        _data.SaveData("preferences.json", new UserPreferences { FontSize = 18 });
        var guidance = new GuidanceService();

        Assert.True(guidance.MarkSeen(GuidanceTopic.LaunchGame));
        // A second GuidanceService reads the flag back from preferences.json, so a topic marked
        // seen stays seen across instances.
        Assert.False(new GuidanceService().MarkSeen(GuidanceTopic.LaunchGame));
        Assert.True(guidance.MarkSeen(GuidanceTopic.SavePreset));

        var preferences = _data.LoadData<UserPreferences>("preferences.json");
        Assert.True(preferences.Guidance.HasSeenLaunchGameGuidance && preferences.Guidance.HasSeenSavePresetGuidance);
        Assert.False(preferences.Guidance.HasSeenInstallModGuidance);
        // The font size of 18 saved before the guidance was marked survives, so marking a topic
        // rewrites only the guidance flags.
        Assert.Equal(18, preferences.FontSize);
    }

    [Fact]
    public void The_log_service_and_the_view_model_write_to_the_one_log_panel()
    {
        LogService.LogInfo("service line");
        new MainViewModel().LogViewModel.LogError("view model line");

        // TakeLast(2) reads the two newest entries of the shared list; each line ends with a
        // bracketed prefix and "] ", and an error adds "ERROR: " after it.
        var lines = LogViewModel.Shared.Lines.TakeLast(2).ToList();
        Assert.EndsWith("] service line", lines[0]);
        Assert.EndsWith("] ERROR: view model line", lines[1]);
    }
}
