/*
 * Shows the main screen over a view model shared with any page that replaced this one, and turns
 * clicks into view model commands or into dialogs whose results go back to the view model. The
 * page listens to the view model's PropertyChanged and ScrollToSettingRequested events only
 * between Loaded and Unloaded, and on each Loaded it re-reads the state it mirrors, because
 * changes made while it was unloaded were not heard. The settings screen is shown by putting a new
 * SettingsPage into SettingsHost and swapping which of SettingsHost and MainContent is visible.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using MineTec.Controls;
using MineTec.Models;
using MineTec.Services;
using MineTec.ViewModels;
using Windows.ApplicationModel.DataTransfer;

namespace MineTec.Views;

/// <summary>
/// The main screen: the games, the selected game's mod, add-ons, presets and settings. The work
/// itself is the view model's; this page only opens the dialogs that need the page.
/// </summary>
public sealed partial class MainPage : Page
{
    // The settings the wizard's System tab is about. No data file names them, so these are
    // assumptions to check against the mod's config.
    private const string UpscalerSettingKey = "Upscaler";
    private const string HdrSettingKey = "HDR";
    private const string DenoiserSettingKey = "Denoiser";

    public MainViewModel ViewModel { get; }

    /// <summary>
    /// FontSize is set here so the first layout already uses the model's size, and set again on
    /// each Loaded.
    /// </summary>
    public MainPage()
    {
        // A page that MainWindow builds again keeps the view model of the one it replaces.
        ViewModel = App.SharedViewModel ?? new MainViewModel();
        InitializeComponent();
        DataContext = ViewModel;
        FontSize = ViewModel.AppFontSize;
    }

    public void NavigateToSettings()
    {
        // A new SettingsPage is made on each visit, and NavigateBack drops it, so no settings page
        // is kept between visits.
        SettingsHost.Child = new SettingsPage();
        MainContent.Visibility = Visibility.Collapsed;
        SettingsHost.Visibility = Visibility.Visible;
    }

    public void NavigateBack()
    {
        SettingsHost.Child = null;
        SettingsHost.Visibility = Visibility.Collapsed;
        MainContent.Visibility = Visibility.Visible;
    }

    /// <summary>For x:Bind in the add-on template, which cannot negate a bool itself.</summary>
    public static Visibility CollapsedWhen(bool value) => value ? Visibility.Collapsed : Visibility.Visible;

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Each page that loads hands its own XamlRoot to the shared view model, replacing that of
        // any page before it.
        ViewModel.XamlRoot = XamlRoot;
        // Subscribed only while loaded, since the view model outlives a page that MainWindow
        // replaces.
        ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        // Removing each handler before adding it keeps a single subscription if Loaded fires again
        // without Unloaded in between, so no handler runs twice for one event.
        ViewModel.ScrollToSettingRequested -= ViewModel_ScrollToSettingRequested;
        ViewModel.ScrollToSettingRequested += ViewModel_ScrollToSettingRequested;
        // These three steps pick up font, selection and description changes made while the page
        // was not listening.
        FontSize = ViewModel.AppFontSize;
        UpdateSelectedGameState();
        ApplyDescriptionVisibility();
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        ViewModel.ScrollToSettingRequested -= ViewModel_ScrollToSettingRequested;
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // SelectedGame and ShowConfig both change whether the game panel and the restore
            // button apply, so both refresh them.
            case nameof(MainViewModel.SelectedGame):
            case nameof(MainViewModel.ShowConfig):
                UpdateSelectedGameState();
                break;
            case nameof(MainViewModel.HideDescriptions):
                ApplyDescriptionVisibility();
                break;
            case nameof(MainViewModel.AppFontSize):
                FontSize = ViewModel.AppFontSize;
                break;
        }
    }

    private void UpdateSelectedGameState()
    {
        // With no game selected, the whole game panel is collapsed.
        SelectedGamePanel.Visibility = ViewModel.SelectedGame != null ? Visibility.Visible : Visibility.Collapsed;
        // Depends on the mod's .default file, which only a game change or an install alters.
        RestoreDefaultsButton.IsEnabled = ViewModel.CanResetToDefaults();
    }

    private void ApplyDescriptionVisibility()
    {
        // Only rows that are in the visual tree now are reached; rows made later set themselves in
        // SettingRow_Loaded.
        foreach (var row in FindDescendants<SettingEditorRow>(SettingsList))
            row.ShowDescription = !ViewModel.HideDescriptions;
    }

    // Rows are made again whenever the groups are rebuilt, so each new row is told here.
    private void SettingRow_Loaded(object sender, RoutedEventArgs e)
    {
        ((SettingEditorRow)sender).ShowDescription = !ViewModel.HideDescriptions;
    }

    private void ViewModel_ScrollToSettingRequested(ConfigSetting setting)
    {
        // The request comes right after the groups were rebuilt or expanded, so the row is looked
        // for once layout has made it.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // UpdateLayout runs any pending layout first, so rows for rebuilt or expanded groups
            // are in the tree before the search.
            SettingsList.UpdateLayout();
            // Reference equality finds the row bound to this exact setting object, not to an equal
            // one; if no such row is in the tree, nothing scrolls.
            var row = FindDescendants<SettingEditorRow>(SettingsList)
                .FirstOrDefault(candidate => ReferenceEquals(candidate.DataContext, setting));
            // A ratio of 0.1 brings the row in about a tenth of the way down the visible area.
            row?.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0.1, AnimationDesired = true });
        });
    }

    /// <summary>
    /// Depth-first and lazy: a matching element is yielded and its own children are not searched,
    /// so a T inside another T is never returned.
    /// </summary>
    private static IEnumerable<T> FindDescendants<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
            {
                yield return match;
                continue;
            }

            foreach (var descendant in FindDescendants<T>(child))
                yield return descendant;
        }
    }

    private void ErrorInfoBar_Closed(InfoBar sender, InfoBarClosedEventArgs args)
    {
        // Clearing the message keeps the view model in step with the bar the user just closed.
        ViewModel.ErrorMessage = null;
    }

    private async void Faq_Click(object sender, RoutedEventArgs e)
    {
        await new FaqDialog { XamlRoot = XamlRoot }.ShowAsync();
    }

    private void NotDetectedGamesList_ItemClick(object sender, ItemClickEventArgs e)
    {
        // The clicked game item itself is the command's parameter.
        ViewModel.BrowseForManualGameCommand.Execute(e.ClickedItem);
    }

    private async void NexusLink_Click(object sender, RoutedEventArgs e)
    {
        await OpenLinkAsync(ViewModel.SelectedGame?.NexusUrl);
    }

    private async void WikiLink_Click(object sender, RoutedEventArgs e)
    {
        await OpenLinkAsync(ViewModel.SelectedGame?.WikiUrl);
    }

    private static async Task OpenLinkAsync(string? url)
    {
        // A null, empty or relative URL fails TryCreate, so the click does nothing.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            await Windows.System.Launcher.LaunchUriAsync(uri);
    }

    private async void ConsoleSettings_Click(object sender, RoutedEventArgs e)
    {
        var game = ViewModel.SelectedGame;
        if (game == null) return;

        var ue4ssPath = UE4SSUpdateService.ResolveUE4SSPath(game);
        // A null path means no console install was found for this game, so a message is shown
        // instead of the dialog.
        if (ue4ssPath == null)
        {
            await ShowMessageAsync("Console Settings", $"{NorviViaModelsAppNames.UE4SS} was not found for {game.DisplayName}.");
            return;
        }

        ContentDialog dialog;
        try
        {
            dialog = new ConsoleSettingsDialog(game.Name, game.DisplayName, ue4ssPath) { XamlRoot = XamlRoot };
        }
        catch (Exception ex)
        {
            // The dialog reads the installed console scripts when it is made.
            await ShowMessageAsync("Console Settings", ex.Message);
            return;
        }

        await dialog.ShowAsync();
    }

    // The add-on buttons sit in the item template, whose DataContext is the add-on.
    private void DownloadAddon_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.DownloadAddonCommand.Execute((sender as FrameworkElement)?.DataContext);
    }

    private void InstallAddonFromFile_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.InstallAddonFromFileCommand.Execute((sender as FrameworkElement)?.DataContext);
    }

    private void UninstallAddon_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.UninstallAddonCommand.Execute((sender as FrameworkElement)?.DataContext);
    }

    private void CategoryHeader_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ToggleConfigCategoryCommand.Execute((sender as FrameworkElement)?.DataContext);
    }

    private void CategoryMenu_Opening(object sender, object e)
    {
        CategoryMenu.Items.Clear();
        foreach (var category in ViewModel.AvailableConfigCategories)
        {
            CategoryMenu.Items.Add(new MenuFlyoutItem
            {
                Text = category,
                Command = ViewModel.NavigateToConfigCategoryCommand,
                CommandParameter = category
            });
        }
    }

    private async void PresetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Setting SelectedIndex to -1 below raises SelectionChanged again with a null
        // SelectedItem, and this check ends that second call.
        if (PresetComboBox.SelectedItem is not string choice) return;
        // The list works as a menu: the choice is cleared at once, so the same entry can be
        // chosen again. The view model also rebuilds the list whenever the config is reloaded.
        PresetComboBox.SelectedIndex = -1;

        // The three action entries are matched by their constants; any other string in the list is
        // taken as a preset name.
        switch (choice)
        {
            case MainViewModel.SavePresetAction:
                ViewModel.SavePresetCommand.Execute(null);
                break;
            case MainViewModel.ManageSavedPresetsAction:
                await ShowSavedPresetLibraryAsync();
                break;
            case MainViewModel.ImportPresetAction:
                await ImportPresetAsync();
                break;
            default:
                ViewModel.ApplyPreset(choice);
                break;
        }
    }

    private async Task ShowSavedPresetLibraryAsync()
    {
        var game = ViewModel.SelectedGame;
        if (game == null) return;

        string? sourceGameKey = null;
        // The library dialog loops: Primary restores the chosen preset and ends, Secondary deletes
        // and reopens, and any other result ends. The saved presets are read again on each pass,
        // so a deleted one is gone from the reopened list.
        while (true)
        {
            var dialog = new SavedPresetLibraryDialog(game.Name, game.DisplayName, ViewModel.GetAllSavedPresets(), sourceGameKey)
            {
                XamlRoot = XamlRoot
            };
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                // The null-forgiving operator relies on the dialog returning Primary only when a
                // preset is selected.
                await ViewModel.RestoreSavedPreset(dialog.SelectedPreset!);
                return;
            }

            if (result != ContentDialogResult.Secondary) return;

            // Deleting asks in a dialog of its own; the library then opens again on the same
            // game's presets.
            sourceGameKey = dialog.SelectedSourceGameKey;
            await ViewModel.DeleteSavedPreset(dialog.SelectedPreset);
        }
    }

    private async Task ImportPresetAsync()
    {
        var codeBox = new TextBox { PlaceholderText = "Preset code" };
        var dialog = new ContentDialog
        {
            Title = "Import Preset",
            Content = codeBox,
            PrimaryButtonText = "Import",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // Trim drops spaces and line breaks around a pasted code; a false result from the view
        // model means nothing was imported.
        if (!await ViewModel.ImportPreset(codeBox.Text.Trim()))
            await ShowMessageAsync("Import Failed", "No settings could be imported from that code.");
    }

    private void DeletePresetMenu_Opening(object sender, object e)
    {
        DeletePresetMenu.Items.Clear();
        // Only the user's own presets can be deleted; the mod's presets are not offered.
        foreach (var name in ViewModel.AvailablePresets.Where(ViewModel.IsSavedPreset))
        {
            var item = new MenuFlyoutItem { Text = name };
            // Each item's handler captures its own name, since a foreach variable is new on every
            // pass.
            item.Click += async (_, _) => await ViewModel.DeletePreset(name);
            DeletePresetMenu.Items.Add(item);
        }

        // With no saved presets, a single disabled entry says so instead of an empty flyout.
        if (DeletePresetMenu.Items.Count == 0)
            DeletePresetMenu.Items.Add(new MenuFlyoutItem { Text = "No saved presets", IsEnabled = false });
    }

    private async void SharePreset_Click(object sender, RoutedEventArgs e)
    {
        var code = await ViewModel.SharePreset();
        // A null or empty code from the view model counts as a failed share.
        if (string.IsNullOrEmpty(code))
        {
            await ShowMessageAsync("Share Failed", "The current settings could not be shared. Please try again.");
            return;
        }

        var dialog = new ContentDialog
        {
            Title = "Preset Code",
            Content = new TextBox
            {
                Header = "Others can import these settings with this code.",
                Text = code,
                IsReadOnly = true
            },
            PrimaryButtonText = "Copy",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // The code goes to the clipboard only on Copy; Close leaves the clipboard as it was.
            var package = new DataPackage();
            package.SetText(code);
            Clipboard.SetContent(package);
        }
    }

    private async void ConfigurationWizard_Click(object sender, RoutedEventArgs e)
    {
        // The != true test also returns when no game is selected, because then HasNorviVia reads
        // as null.
        if (ViewModel.SelectedGame?.HasNorviVia != true) return;

        var presets = ViewModel.GetWizardPresets();
        var dialog = new ConfigurationWizardDialog(
            hasDefaults: presets.HasDefaults,
            canReset: ViewModel.CanResetToDefaults(),
            qualityPresets: presets.QualityPresets,
            otherPresets: presets.OtherPresets,
            hasHdrSetting: ViewModel.HasSetting(HdrSettingKey),
            hasDenoiserSetting: ViewModel.HasSetting(DenoiserSettingKey),
            denoiserFaq: new FaqService().FindByQuestionContains("denoiser")!,
            systemSettings: ViewModel.GetWizardCategorySettings("System"),
            customSettings: ViewModel.GetWizardCategorySettings("Custom"),
            postProcessingSettings: ViewModel.GetWizardCategorySettings("Post-processing"))
        {
            XamlRoot = XamlRoot
        };
        // Null hides the upscaler section.
        dialog.ConfigureUpscalerSetting(ViewModel.GetWizardSetting(UpscalerSettingKey)!);

        // Only Primary applies; closing or cancelling discards the wizard's choices.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // Reset, presets and changed settings go to the view model in a single call.
        ViewModel.ApplyWizardConfiguration(dialog.GetResetRequested(), dialog.GetSelectedPresets(), dialog.GetChangedSettings());
    }

    /// <summary>
    /// Every message box is shown on this page's XamlRoot with a single OK button.
    /// </summary>
    private async Task ShowMessageAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        await dialog.ShowAsync();
    }
}
