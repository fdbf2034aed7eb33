using MineTec.Services;
using MineTec.Services.Initialization;
using MineTec.ViewModels;
using Xunit;

namespace MineTec.Tests;

/// <summary>
/// Program start as App runs it: the initializer's phases against the stub server as update host.
/// </summary>
[Collection("stub server")]
public sealed class AppInitializerTests : IDisposable
{
    private readonly DataPersistenceService _data = new();

    /// <summary>
    /// Deletes what the initializer leaves in the shared data folder, so later tests start without
    /// saved preferences or manifests.
    /// </summary>
    public void Dispose()
    {
        foreach (var file in new[] { "preferences.json", "mods_manifest.json", "addons_manifest.json" })
            File.Delete(_data.GetDataPath(file));
    }

    [Fact]
    public async Task Runs_every_phase_to_the_view_model_and_runs_again_after_reset()
    {
        var made = 0;
        // The counter shows that Reset lets the factory run again, so two starts make two view
        // models.
        var initializer = new AppInitializer { MainViewModelFactory = () => { made++; return new MainViewModel(); } };

        var result = await initializer.InitializeAsync();

        Assert.True(result.Success);
        Assert.False(result.IsOfflineMode);
        Assert.Equal(InitializationPhase.Complete, initializer.State.CurrentPhase);
        Assert.NotNull(initializer.MainViewModel);
        Assert.NotNull(initializer.DataPersistenceService);

        initializer.Reset();
        Assert.True((await initializer.InitializeAsync()).Success);
        Assert.Equal(2, made);
    }

    [Fact]
    public async Task A_cancelled_start_throws_and_an_unreachable_update_host_means_offline_mode()
    {
        var initializer = new AppInitializer { MainViewModelFactory = () => new MainViewModel() };
        // An already-cancelled token must throw rather than come back as a failed result.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => initializer.InitializeAsync(new CancellationToken(true)));

        var host = Environment.GetEnvironmentVariable("MINETEC_UPDATES_URL");
        // Nothing normally listens on loopback port 1, so the update check fails at once. Start-up
        // must still succeed, flagged as offline.
        Environment.SetEnvironmentVariable("MINETEC_UPDATES_URL", "http://127.0.0.1:1/");
        try
        {
            initializer.Reset();
            var result = await initializer.InitializeAsync();
            Assert.True(result.Success);
            Assert.True(result.IsOfflineMode && initializer.State.IsOfflineMode);
            Assert.NotNull(initializer.MainViewModel);
        }
        finally
        {
            // Putting back a null value removes the variable again, so the override never outlives
            // the test.
            Environment.SetEnvironmentVariable("MINETEC_UPDATES_URL", host);
        }
    }
}
