using MineTec.Models;
using MineTec.Services;
using MineTec.ViewModels;
using Xunit;

namespace MineTec.Tests;

[Collection("stub server")]
public class PresetSharingTests
{
    /// <summary>
    /// ConfigService reads no config file on Linux (PathResolutionService turns every path into a
    /// backslash path), so the view model gets a path that resolves nowhere, reads and writes
    /// nothing, and takes its settings from the test.
    /// </summary>
    private static ConfigViewModel OpenTarget()
    {
        var target = new ConfigViewModel("\0", "GameB");
        target.Settings.Add(new ConfigSetting { Key = "Quality", Options = ["Low", "High"], Value = "Low" });
        target.Settings.Add(new ConfigSetting { Key = "Sharpness", Type = "numeric", Min = 0, Max = 2, Value = "1" });
        return target;
    }

    [Fact]
    public async Task A_shared_preset_comes_back_by_its_code_and_a_value_out_of_range_is_skipped_on_import()
    {
        var sharing = new PresetSharingService();
        var code = await sharing.SharePreset(
            [new ConfigSetting { Key = "Quality", Value = "High" }, new ConfigSetting { Key = "Sharpness", Value = "5" }], "GameA");

        Assert.Equal(new Dictionary<string, string> { ["Quality"] = "High", ["Sharpness"] = "5" }, await sharing.ImportPreset(code));
        var target = OpenTarget();
        Assert.True(await target.ImportPreset(code));
        Assert.Equal(["High", "1"], target.Settings.Select(setting => setting.Value));
    }

    [Fact]
    public async Task An_unknown_code_fails()
    {
        await Assert.ThrowsAsync<HttpRequestException>(() => new PresetSharingService().ImportPreset("NOSUCHCODE"));
        var target = OpenTarget();
        Assert.False(await target.ImportPreset("NOSUCHCODE"));
        Assert.Equal("Low", target.Settings[0].Value);
    }
}
