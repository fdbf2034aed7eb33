/*
 * Shares a preset through PresetSharingService and the stub server, reads it back by its code,
 * then imports it into a ConfigViewModel built over a temporary ue4ss folder. OpenTarget writes
 * the settings metadata and a config holding Quality=Low and Sharpness=1. The tests check which
 * imported values reach the view model and the file, and that an unknown code or a locked config
 * makes the import return false.
 */
using MineTec.Models;
using MineTec.Services;
using MineTec.ViewModels;
using Xunit;

namespace MineTec.Tests;

[Collection("stub server")]
public sealed class PresetSharingTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, which Dispose removes along with everything in
    /// it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("minetec-share-").FullName;

    private string ConfigPath => Path.Combine(_root, "ue4ss", "NorviViaConfig.ini");

    public void Dispose() => Directory.Delete(_root, true);

    private ConfigViewModel OpenTarget()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        // The metadata gives Sharpness a range of 0 to 2 in steps of 1, and the shared value 5
        // falls outside it.
        File.WriteAllLines(Path.Combine(_root, "ue4ss", "parser_friendly_settings.ini"),
            ["Quality.Type=options", "Quality.Values=Low,High", "Sharpness.Type=numeric", "Sharpness.Min=0", "Sharpness.Max=2", "Sharpness.Step=1"]);
        File.WriteAllLines(ConfigPath, ["[Settings]", "Quality=Low", "Sharpness=1"]);
        return new ConfigViewModel(ConfigPath, "GameB");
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
        // Quality takes High, while Sharpness keeps 1 because 5 is out of range.
        Assert.Equal(["High", "1"], target.Settings.Select(setting => setting.Value));
        Assert.Equal(["[Settings]", "Quality=High", "Sharpness=1"], File.ReadAllLines(ConfigPath));

        // A config that cannot be written fails the import.
        using (new FileStream(ConfigPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.False(await target.ImportPreset(code));
    }

    [Fact]
    public async Task An_unknown_code_fails()
    {
        await Assert.ThrowsAsync<HttpRequestException>(() => new PresetSharingService().ImportPreset("NOSUCHCODE"));
        var target = OpenTarget();
        Assert.False(await target.ImportPreset("NOSUCHCODE"));
        // After the failed import, the loaded value is unchanged.
        Assert.Equal("Low", target.Settings[0].Value);
    }
}
