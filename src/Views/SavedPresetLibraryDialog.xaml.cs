/*
 * Lets the user browse saved presets grouped by game, choose one to restore for the current game
 * or import from another game, and assign or clear a keyboard shortcut for the chosen preset. The
 * constructor builds the source-game choices from the presets. Changing the source game refills
 * and sorts the preset list. Selecting a preset enables the action buttons and loads its stored
 * shortcut. Key presses in the shortcut box record a pending combination, which is only stored
 * when MainWindow.AssignPresetHotkey accepts it. Preset hotkeys are suspended from OnOpened until
 * the dialog closes, and the caller reads SelectedPreset and SelectedSourceGameKey afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using MineTec.Models;
using Windows.System;

namespace MineTec.Views;

public sealed partial class SavedPresetLibraryDialog : ContentDialog
{
    /// <summary>
    /// Preferred content size; OnOpened subtracts the chrome amounts from the window size to leave
    /// room around the content before applying these as caps.
    /// </summary>
    private const double TargetContentWidth = 680;
    private const double TargetContentHeight = 480;
    private const double HorizontalChrome = 80;
    private const double VerticalChrome = 220;

    /// <summary>
    /// Game keys are compared case-insensitively throughout the dialog.
    /// </summary>
    private readonly string _currentGameKey;
    private readonly string _currentGameDisplayName;
    /// <summary>
    /// A new list built from the caller's presets; a null argument gives an empty list.
    /// </summary>
    private readonly List<SavedGamePreset> _presets;
    /// <summary>
    /// Pending shortcut shown in HotkeyBox, not yet stored: modifier bits are 0x0002 Ctrl, 0x0001
    /// Alt and 0x0004 Shift, the key is a VirtualKey value, and 0 means none.
    /// </summary>
    private uint _hotkeyModifiers;
    private uint _hotkeyKey;

    /// <summary>
    /// Null when no preset is selected; read by the caller after the dialog closes.
    /// </summary>
    public SavedGamePreset? SelectedPreset => PresetList.SelectedItem as SavedGamePreset;
    public string? SelectedSourceGameKey =>
        (SourceGameComboBox.SelectedItem as SavedPresetGameOption)?.GameKey;

    public SavedPresetLibraryDialog(string currentGameKey, string gameDisplayName,
        IReadOnlyList<SavedGamePreset> presets, string? preferredSourceGameKey = null)
    {
        InitializeComponent();

        _currentGameKey = currentGameKey ?? string.Empty;
        _currentGameDisplayName = string.IsNullOrWhiteSpace(gameDisplayName)
            ? _currentGameKey
            : gameDisplayName;
        _presets = presets?.ToList() ?? new List<SavedGamePreset>();

        // One option per game key, ignoring case, so "abc" and "ABC" presets share an option; its
        // name is the first non-blank display name in the group, else the key itself.
        var gameOptions = _presets
            .GroupBy(preset => preset.GameKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => new SavedPresetGameOption
            {
                GameKey = group.Key,
                DisplayName = group.Select(preset => preset.GameDisplayName)
                                   .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? group.Key
            })
            .ToList();

        // The current game is always offered, even with no presets, so the empty state can be
        // shown for it.
        if (!gameOptions.Any(option =>
                string.Equals(option.GameKey, _currentGameKey, StringComparison.OrdinalIgnoreCase)))
        {
            gameOptions.Add(new SavedPresetGameOption
            {
                GameKey = _currentGameKey,
                DisplayName = _currentGameDisplayName
            });
        }

        // The current game sorts first (true before false), and the rest follow alphabetically by
        // name.
        gameOptions = gameOptions
            .OrderByDescending(option => string.Equals(
                option.GameKey, _currentGameKey, StringComparison.OrdinalIgnoreCase))
            .ThenBy(option => option.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        SourceGameComboBox.ItemsSource = gameOptions;
        // Selects the preferred source game, else the current game; if neither is present, the
        // first option is used.
        SourceGameComboBox.SelectedItem = gameOptions.FirstOrDefault(option =>
            string.Equals(option.GameKey, preferredSourceGameKey ?? _currentGameKey,
                StringComparison.OrdinalIgnoreCase)) ?? gameOptions.FirstOrDefault();

        // Restore/Import and the secondary action stay off until a preset is picked.
        IsPrimaryButtonEnabled = false;
        IsSecondaryButtonEnabled = false;
        Opened += OnOpened;
        // Resumes preset hotkeys, pairing with the suspension done in OnOpened.
        Closed += (_, _) => MainWindow.SuspendPresetHotkeys(false);
        HotkeyStatusText.Text = MainWindow.PresetHotkeyStatus ?? string.Empty;
    }

    /// <summary>
    /// Shows only the chosen game's presets sorted by name and resets selection. The primary button
    /// reads Import and the info bar opens whenever the source differs from the current game.
    /// </summary>
    private void SourceGameComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var sourceGameKey = SelectedSourceGameKey;
        var sourceDisplayName = (SourceGameComboBox.SelectedItem as SavedPresetGameOption)?.DisplayName
            ?? sourceGameKey;
        var isCrossGame = !string.Equals(sourceGameKey, _currentGameKey, StringComparison.OrdinalIgnoreCase);
        var presets = _presets.Where(preset =>
                string.Equals(preset.GameKey, sourceGameKey, StringComparison.OrdinalIgnoreCase))
            .OrderBy(preset => preset.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        PresetList.ItemsSource = presets;
        // Clearing the selection also triggers PresetList_SelectionChanged, which disables the
        // preset actions.
        PresetList.SelectedItem = null;
        PrimaryButtonText = isCrossGame ? "Import" : "Restore";
        CrossGameInfoBar.IsOpen = isCrossGame;
        SummaryText.Text = presets.Count == 0
            ? $"No saved presets exist for {_currentGameDisplayName}. Select another game to import compatible settings from."
            : isCrossGame
                ? $"Choose a preset from {sourceDisplayName} to import into {_currentGameDisplayName}."
                : $"These presets for {_currentGameDisplayName} remain available after the game or mod is removed.";
        IsPrimaryButtonEnabled = false;
        IsSecondaryButtonEnabled = false;
    }

    /// <summary>
    /// Buttons and the shortcut box follow whether a preset is selected. Save stays off until a new
    /// combination is captured, and Clear is enabled only if the preset already has a key.
    /// </summary>
    private void PresetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = SelectedPreset is not null;
        IsPrimaryButtonEnabled = selected;
        IsSecondaryButtonEnabled = selected;
        HotkeyBox.IsEnabled = selected;
        SaveHotkeyButton.IsEnabled = false;
        ClearHotkeyButton.IsEnabled = selected && SelectedPreset!.HotkeyKey != 0;
        _hotkeyModifiers = SelectedPreset?.HotkeyModifiers ?? 0;
        _hotkeyKey = SelectedPreset?.HotkeyKey ?? 0;
        UpdateHotkeyText();
    }

    /// <summary>
    /// Formats the pending shortcut, for example modifiers 0x0006 and key 0x4B become
    /// "Ctrl+Shift+K"; with no key and no modifiers the box is emptied.
    /// </summary>
    private void UpdateHotkeyText()
    {
        var parts = new List<string>();
        if ((_hotkeyModifiers & 0x0002) != 0) parts.Add("Ctrl");
        if ((_hotkeyModifiers & 0x0001) != 0) parts.Add("Alt");
        if ((_hotkeyModifiers & 0x0004) != 0) parts.Add("Shift");
        if (_hotkeyKey != 0) parts.Add(((VirtualKey)_hotkeyKey).ToString());
        HotkeyBox.Text = string.Join("+", parts);
    }

    /// <summary>
    /// Modifier state is read from the keyboard at the moment of the press, not from the event, so
    /// the combination reflects every held modifier.
    /// </summary>
    private void HotkeyBox_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        bool IsDown(VirtualKey modifier) =>
            (InputKeyboardSource.GetKeyStateForCurrentThread(modifier) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;

        if (e.Key == VirtualKey.Tab) return; // Tab leaves the control normally
        // Marks every key other than Tab as handled, so key presses only build a shortcut.
        e.Handled = true;
        var key = (uint)e.Key;
        if (e.Key is VirtualKey.Shift or VirtualKey.Control or VirtualKey.Menu) return; // modifiers alone are not a shortcut

        // Rebuilt on each press, so a modifier released before the key is dropped from the
        // combination.
        _hotkeyModifiers = 0;
        if (IsDown(VirtualKey.Control)) _hotkeyModifiers |= 0x0002;
        if (IsDown(VirtualKey.Menu)) _hotkeyModifiers |= 0x0001;
        if (IsDown(VirtualKey.Shift)) _hotkeyModifiers |= 0x0004;
        _hotkeyKey = key;
        UpdateHotkeyText();
        SaveHotkeyButton.IsEnabled = SelectedPreset is not null;
    }

    private void SaveHotkey_Click(object sender, RoutedEventArgs e) =>
        SaveHotkey(_hotkeyModifiers, _hotkeyKey);

    private void ClearHotkey_Click(object sender, RoutedEventArgs e) => SaveHotkey(0, 0);

    /// <summary>
    /// AssignPresetHotkey returns null on success or an error text, which is shown as the status
    /// instead. On success, the fields are reloaded from the preset's stored values, and Clear is
    /// enabled only when a key was assigned (key 0 means clearing).
    /// </summary>
    private void SaveHotkey(uint modifiers, uint key)
    {
        if (SelectedPreset is null) return;
        var error = MainWindow.AssignPresetHotkey(SelectedPreset, modifiers, key);
        HotkeyStatusText.Text = error ?? (key == 0
            ? "Shortcut cleared."
            : "Shortcut saved. Active only while this preset's game is in the foreground.");
        if (error is null)
        {
            _hotkeyModifiers = SelectedPreset.HotkeyModifiers;
            _hotkeyKey = SelectedPreset.HotkeyKey;
            UpdateHotkeyText();
            SaveHotkeyButton.IsEnabled = false;
            ClearHotkeyButton.IsEnabled = key != 0;
        }
    }

    /// <summary>
    /// Fits the content to the window, capped at the target size and floored at 320×260. For
    /// example, a 900-wide window gives min(680, 820) = 680, a 600-wide window gives 520, and a
    /// 350-wide window gives 320.
    /// </summary>
    private void OnOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
    {
        MainWindow.SuspendPresetHotkeys(true);

        var xamlRoot = XamlRoot;
        // Without a XamlRoot, the size set in XAML is kept.
        if (xamlRoot is null) return;

        var availableWidth = Math.Max(320, xamlRoot.Size.Width - HorizontalChrome);
        ContentRoot.Width = Math.Min(TargetContentWidth, availableWidth);

        var availableHeight = Math.Max(260, xamlRoot.Size.Height - VerticalChrome);
        ContentRoot.Height = Math.Min(TargetContentHeight, availableHeight);
    }
}

/// <summary>
/// Source-game entry: GameKey filters the presets, and DisplayName is used in the summary text.
/// </summary>
public sealed class SavedPresetGameOption
{
    public string GameKey { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
