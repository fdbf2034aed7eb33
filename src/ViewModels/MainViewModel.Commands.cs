/*
 * Handles the user commands for the selected game: installing an add-on from a picked archive,
 * installing the mod, launching the game, and fetching the newest available mod version. Each
 * command returns early when SelectedGame is null and shows guidance through _guidanceService
 * before it acts. Failures are reported in ContentDialogs attached to App.MainWindow's XamlRoot.
 * Both install commands set IsLoading around the service call and clear it in finally. After a
 * successful mod install, the game's components are detected again, the dependent properties are
 * raised, the config is reloaded and LoadAvailableVersions runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using MineTec.Models;
using MineTec.Services;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace MineTec.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        public async Task InstallAddonFromFileAsync(GameAddon addon)
        {
            if (addon == null || SelectedGame == null) return;

            await _guidanceService.ShowAddonInstallGuidanceAsync();

            var picker = new FileOpenPicker();
            // The picker offers only the archive types that ModArchive lists as supported.
            foreach (var extension in ModArchive.SupportedExtensions)
                picker.FileTypeFilter.Add(extension);

            picker.SuggestedStartLocation = PickerLocationId.Downloads;
            // In a desktop WinUI app the picker must be tied to the main window's handle before
            // PickSingleFileAsync is called.
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

            var file = await picker.PickSingleFileAsync();
            if (file == null) return;

            // All three substrings must appear in the file name, ignoring case. For game "Alpha",
            // FileName "core" and Name "Pack", the name "alpha_core_pack.zip" passes, while
            // "alpha_core.zip" fails and shows the dialog below.
            if (!file.Name.Contains(SelectedGame.Name, StringComparison.OrdinalIgnoreCase)
                || !file.Name.Contains(addon.FileName, StringComparison.OrdinalIgnoreCase)
                || !file.Name.Contains(addon.Name, StringComparison.OrdinalIgnoreCase))
            {
                var invalidDialog = new ContentDialog
                {
                    Title = "Invalid Add-on File",
                    Content = $"Selected file must contain '{SelectedGame.Name}', '{addon.FileName}', and '{addon.Name}' in the filename.",
                    CloseButtonText = "OK",
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };
                await invalidDialog.ShowAsync();
                return;
            }

            // IsLoading is set only after the name check passes, so the rejection dialog never
            // appears together with the loading state.
            IsLoading = true;
            try
            {
                // InstallAddon reports success as a bool. True reloads the add-on list, and false
                // shows a generic failure dialog instead of throwing.
                if (await _modService.InstallAddon(SelectedGame, file))
                {
                    await LoadAddonsAsync();
                }
                else
                {
                    var dialog = new ContentDialog
                    {
                        Title = "Add-on Installation Failed",
                        Content = "Failed to install the add-on. Please ensure the ZIP or 7z file is valid and contains the correct PAK files.",
                        CloseButtonText = "OK",
                        XamlRoot = App.MainWindow.Content.XamlRoot
                    };
                    await dialog.ShowAsync();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Exceptions other than cancellation are shown with their message. Cancellation
                // ends the method without any dialog.
                var dialog = new ContentDialog
                {
                    Title = "Add-on Installation Error",
                    Content = $"An error occurred during add-on installation: {ex.Message}",
                    CloseButtonText = "OK",
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };
                await dialog.ShowAsync();
            }
            finally
            {
                // Runs for every outcome, including cancellation and failed dialogs, so the
                // loading state is always cleared.
                IsLoading = false;
            }
        }

        /// <summary>
        /// This is an async void command handler, so callers cannot await it. Errors from
        /// InstallMod and the refresh steps are caught here and shown in a dialog.
        /// </summary>
        private async void InstallModAsync()
        {
            if (SelectedGame == null) return;

            await _guidanceService.ShowInstallModGuidanceAsync();

            IsLoading = true;
            try
            {
                if (await _modService.InstallMod(SelectedGame))
                {
                    // Detects the pak and UE4SS components again after the install and discards
                    // the third tuple element. The results then update the game's status.
                    var (hasPak, hasUE4SS, _) = _gameDetectionService.CheckNorviViaComponents(SelectedGame, SelectedGame.Name);
                    SelectedGame.UpdateNorviViaStatus(hasPak, hasUE4SS);
                    // These notifications make the bindings re-evaluate the derived flags, so the
                    // install, update, config and keybind controls match the new status.
                    OnPropertyChanged(nameof(SelectedGame));
                    OnPropertyChanged(nameof(CanInstall));
                    OnPropertyChanged(nameof(CanUpdate));
                    OnPropertyChanged(nameof(ShowConfig));
                    OnPropertyChanged(nameof(ShowKeybindsButton));
                    LoadConfig();
                    await LoadAvailableVersions();
                }
            }
            catch (Exception ex)
            {
                var dialog = new ContentDialog
                {
                    Title = "Installation Failed",
                    Content = ex.Message,
                    CloseButtonText = "OK",
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };
                await dialog.ShowAsync();
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async void LaunchGameAsync()
        {
            // Copies the selection into a local so that the game stays the same across the awaits
            // below, even if the selection changes while a dialog is open.
            var game = SelectedGame;
            if (game == null) return;

            await _guidanceService.ShowLaunchGameGuidanceAsync();

            try
            {
                string launchOption = string.Empty;

                // Only Steam games with launch options in their config can offer a DirectX choice.
                if (game.Platform == "Steam" && game.Config?.launch_options != null)
                {
                    LaunchOptions options = game.Config.launch_options;

                    // The dialog appears only when at least one DirectX flag is true. The entries
                    // are added in DX11-then-DX12 order and index 0 is preselected, so if only
                    // dx12 is set the list is just "DirectX 12".
                    if (options.dx11 == true || options.dx12 == true)
                    {
                        var availableOptions = new List<string>();

                        if (options.dx11 == true)
                            availableOptions.Add("DirectX 11");
                        if (options.dx12 == true)
                            availableOptions.Add("DirectX 12");

                        ComboBox comboBox = new ComboBox
                        {
                            ItemsSource = availableOptions,
                            SelectedIndex = 0,
                            HorizontalAlignment = HorizontalAlignment.Stretch
                        };

                        ContentDialog dialog = new ContentDialog
                        {
                            Title = "Select Launch Option",
                            Content = comboBox,
                            PrimaryButtonText = "Launch",
                            CloseButtonText = "Cancel",
                            XamlRoot = App.MainWindow.Content.XamlRoot
                        };

                        var result = await dialog.ShowAsync();
                        // Closing or cancelling the dialog aborts the launch completely.
                        if (result != ContentDialogResult.Primary) return;

                        string? selectedOption = comboBox.SelectedItem?.ToString();
                        // Any selection other than "DirectX 11", including a null item, maps to
                        // "-dx12".
                        launchOption = selectedOption == "DirectX 11" ? "-dx11" : "-dx12";
                    }
                }

                // A non-blank launch script takes precedence. Without a script, or if
                // CreateStartInfo returns null, startInfo is null and the platform-specific path
                // below is used.
                var startInfo = string.IsNullOrWhiteSpace(game.Config?.launch_script)
                    ? null
                    : LaunchScriptService.CreateStartInfo(
                        GamePathService.GetExecutablePath(game),
                        game.Config.launch_script,
                        launchOption);

                if (startInfo == null)
                {
                    startInfo = new ProcessStartInfo();

                    if (game.Platform == "Steam")
                    {
                        // If the stored Steam app id is not valid, it is looked up from the
                        // install path and written back onto the game before the start info is
                        // built.
                        if (!SteamManifestIndex.IsValidAppId(game.SteamAppId))
                        {
                            game.SteamAppId = SteamManifestIndex.FindAppIdForPath(game.Path);
                        }

                        startInfo = SteamLaunchService.CreateStartInfo(GamePathService.GetLaunchPath(game), game.SteamAppId, launchOption);
                    }
                    else if (game.Platform == "Epic")
                    {
                        // Epic games start through the launcher's URI scheme, which needs shell
                        // execution.
                        startInfo.FileName = $"com.epicgames.launcher://apps/{GetEpicAppId()}?action=launch&silent=true";
                        startInfo.UseShellExecute = true;
                    }
                    else
                    {
                        // Other platforms run the executable directly, but only if it exists.
                        // Otherwise FileName stays empty.
                        string launchPath = GamePathService.GetLaunchPath(game);
                        if (!string.IsNullOrEmpty(launchPath) && File.Exists(launchPath))
                        {
                            startInfo.FileName = launchPath;
                            startInfo.WorkingDirectory = Path.GetDirectoryName(launchPath);
                        }
                    }
                }

                // An empty FileName means there is nothing to start, and the method returns
                // without showing an error.
                if (!string.IsNullOrEmpty(startInfo.FileName))
                {
                    Process.Start(startInfo);
                }
            }
            catch (Exception ex)
            {
                var dialog = new ContentDialog
                {
                    Title = "Game Launch Failed",
                    Content = $"Unable to launch game: {ex.Message}",
                    CloseButtonText = "OK",
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };
                await dialog.ShowAsync();
            }
        }

        private async Task LoadAvailableVersions()
        {
            if (SelectedGame == null) return;

            try
            {
                // Asks for recent versions using the game's name, platform and the first mod
                // filename prefix. The prefix is null when the config or its prefix list is
                // missing.
                var versionService = new ModVersionService();
                var versions = await versionService.GetLast5VersionsAsync(
                    SelectedGame.Name,
                    SelectedGame.Platform,
                    SelectedGame.Config?.mod_filename_prefixes?.FirstOrDefault());

                // The first returned entry is treated as the latest. An empty result leaves
                // AvailableVersion unchanged.
                var latest = versions.FirstOrDefault();

                if (latest != null)
                {
                    SelectedGame.AvailableVersion = latest.Version;
                    // The installed-version state is refreshed after AvailableVersion is set, so
                    // any comparison uses the new value.
                    SelectedGame.RefreshInstalledVersionState();
                    OnPropertyChanged(nameof(SelectedGame));
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
