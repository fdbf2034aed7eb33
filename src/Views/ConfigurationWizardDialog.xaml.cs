#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MineTec.Models;

#endregion

namespace MineTec.Views;

/// <summary>
/// Multi-step configuration wizard with tabbed navigation using TabView.
/// </summary>
public sealed partial class ConfigurationWizardDialog : ContentDialog
{
    private const string DefaultsPreset = "uplus_recommended";
    private const string NoQualityPresetTag = "";

    // Space reserved around the content for the dialog's own chrome.
    private const double TargetContentWidth = 820;
    private const double TargetContentHeight = 820;
    private const double VerticalChrome = 220;
    private const double HorizontalChrome = 80;
    private const double MinContentWidth = 360;
    private const double MinContentHeight = 320;

    private readonly bool _hasDefaults;
    private readonly List<RadioButton> _qualityButtons = [];
    private readonly List<CheckBox> _otherPresetCheckBoxes = [];
    private readonly List<ConfigSetting> _primarySettings = [];
    private readonly Dictionary<string, string> _originalValues = new();
    private readonly List<ConfigSetting> _customSettings;
    private readonly List<ConfigSetting> _postProcessingSettings;
    private readonly List<ConfigSetting> _systemSettings;

    public ConfigurationWizardDialog(
        bool hasDefaults,
        bool canReset,
        IReadOnlyList<string> qualityPresets,
        IReadOnlyList<string> otherPresets,
        bool hasHdrSetting,
        bool hasDenoiserSetting,
        FaqEntry denoiserFaq,
        IReadOnlyList<ConfigSetting> systemSettings,
        IReadOnlyList<ConfigSetting> customSettings,
        IReadOnlyList<ConfigSetting> postProcessingSettings)
    {
        InitializeComponent();
        _hasDefaults = hasDefaults;
        // Null input lists become empty copies, so later code can iterate them without null
        // checks.
        _systemSettings = (systemSettings ?? []).ToList();
        _customSettings = (customSettings ?? []).ToList();
        _postProcessingSettings = (postProcessingSettings ?? []).ToList();

        if (!canReset) {
            ResetSettingsCheckBox.IsChecked = false;
            ResetSection.Visibility = Visibility.Collapsed;
        }

        if (!hasDefaults) {
            ApplyDefaultsCheckBox.IsChecked = false;
            DefaultsSection.Visibility = Visibility.Collapsed;
        }

        BuildSystemTab(hasHdrSetting, hasDenoiserSetting, denoiserFaq);
        BuildQualityOptions(qualityPresets ?? []);
        BuildSettingsTab(CustomTab, CustomSettingsItems, _customSettings);
        BuildSettingsTab(PostProcessingTab, PostProcessingSettingsItems, _postProcessingSettings);
        BuildOtherPresetOptions(otherPresets ?? []);
        // This runs after any empty tabs are removed, so the Next button reflects the final tab
        // count.
        UpdateNavButtons();
        Opened += OnOpened;
    }

    /// <summary>
    /// Populates the System tab's HDR recommendation, denoiser explainer, and dynamic settings list.
    /// </summary>
    private void BuildSystemTab(bool hasHdrSetting, bool hasDenoiserSetting, FaqEntry denoiserFaq)
    {
        if (hasHdrSetting) {
            HdrOptionRecommendation.Visibility = Visibility.Visible;
        }

        // The explainer needs both the flag and an FAQ entry. If either is missing, the section
        // stays collapsed.
        if (hasDenoiserSetting && denoiserFaq != null) {
            DenoiserQuestion.Text = denoiserFaq.Question;
            DenoiserAnswer.Text = denoiserFaq.Answer;
            DenoiserSection.Visibility = Visibility.Visible;
        }

        // With no system settings, no original values are registered for this tab. Nothing from it
        // can then appear in GetChangedSettings.
        if (_systemSettings.Count == 0) {
            SystemSettingsSection.Visibility = Visibility.Collapsed;
            return;
        }

        foreach (var setting in _systemSettings) {
            _originalValues[setting.Key] = setting.Value;
        }

        SystemSettingsItems.ItemsSource = _systemSettings;
    }

    /// <summary>
    /// Configures the primary setting (e.g. the upscaler method) shown at the top of
    /// the System tab; pass null to hide the section.
    /// </summary>
    public void ConfigureUpscalerSetting(ConfigSetting setting)
    {
        _primarySettings.Clear();
        UpscalerSection.Visibility = setting == null ? Visibility.Collapsed : Visibility.Visible;
        UpscalerEditor.DataContext = setting;
        if (setting == null) {
            return;
        }

        _primarySettings.Add(setting);
        // Reregistering the original here means a second call resets the baseline for this key to
        // the value it has at that moment.
        _originalValues[setting.Key] = setting.Value;
    }

    /// <summary>
    /// On open, shrinks the dialog to the largest size that still fits the window
    /// (capped at 820 x 820).
    /// </summary>
    private void OnOpened(Microsoft.UI.Xaml.Controls.ContentDialog sender, Microsoft.UI.Xaml.Controls.ContentDialogOpenedEventArgs args)
    {
        // XamlRoot can still be null when the dialog opens. In that case the size set in XAML is
        // kept.
        var size = XamlRoot?.Size;
        if (!size.HasValue) {
            return;
        }

        var availableHeight = size.Value.Height - VerticalChrome;
        var availableWidth = size.Value.Width - HorizontalChrome;
        // Clamps the content between the minimum and the 820 target. For example, a
        // 1000-pixel-high window gives 1000 - 220 = 780 pixels. A 400-pixel window gives 180,
        // which is raised to the 320 minimum, so the dialog can overflow very small windows.
        ContentRoot.Height = Math.Max(MinContentHeight, Math.Min(TargetContentHeight, availableHeight));
        ContentRoot.Width = Math.Max(MinContentWidth, Math.Min(TargetContentWidth, availableWidth));
    }

    /// <summary>
    /// Updates navigation buttons when tab selection changes.
    /// </summary>
    private void WizardTabs_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateNavButtons();

    /// <summary>
    /// Moves to the previous tab.
    /// </summary>
    private void PrevTab_Click(object sender, RoutedEventArgs e)
    {
        if (WizardTabs.SelectedIndex > 0) {
            WizardTabs.SelectedIndex--;
        }
    }

    /// <summary>
    /// Moves to the next tab.
    /// </summary>
    private void NextTab_Click(object sender, RoutedEventArgs e)
    {
        // The upper bound is read live, because empty tabs may have been removed from TabItems.
        if (WizardTabs.SelectedIndex < WizardTabs.TabItems.Count - 1) {
            WizardTabs.SelectedIndex++;
        }
    }

    /// <summary>
    /// Updates the Previous/Next button enabled state based on current tab index.
    /// </summary>
    private void UpdateNavButtons()
    {
        var currentIndex = WizardTabs.SelectedIndex;
        var lastIndex = WizardTabs.TabItems.Count - 1;

        PrevTabButton.IsEnabled = currentIndex > 0;
        NextTabButton.IsEnabled = currentIndex < lastIndex;
    }

    /// <summary>
    /// Builds the quality preset radio buttons from the available presets.
    /// </summary>
    private void BuildQualityOptions(IReadOnlyList<string> qualityPresets)
    {
        // "None" is always added and checked first, so exactly one radio in the group starts
        // checked. Its empty tag is filtered out in GetSelectedPresets.
        var noneRadio = CreateQualityRadio("None", NoQualityPresetTag, true);
        QualityPresetOptions.Children.Add(noneRadio);

        foreach (var preset in qualityPresets) {
            var displayName = FormatPresetName(preset);
            var radio = CreateQualityRadio(displayName, preset, false);
            QualityPresetOptions.Children.Add(radio);
        }

        // The section is hidden when there are no presets, but the "None" radio still exists and
        // keeps selectedQuality empty.
        if (qualityPresets.Count == 0) {
            QualitySection.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Creates a radio button for a quality preset.
    /// </summary>
    private RadioButton CreateQualityRadio(string label, string presetTag, bool isChecked)
    {
        var radio = new RadioButton
        {
            Content = label,
            Tag = presetTag,
            GroupName = "QualityPreset",
            IsChecked = isChecked
        };
        _qualityButtons.Add(radio);
        return radio;
    }

    /// <summary>
    /// Builds checkboxes for the other presets.
    /// </summary>
    private void BuildOtherPresetOptions(IReadOnlyList<string> otherPresets)
    {
        if (otherPresets.Count == 0) {
            OtherPresetsSection.Visibility = Visibility.Collapsed;
            return;
        }

        foreach (var preset in otherPresets) {
            var displayName = FormatPresetName(preset);
            var checkBox = new CheckBox
            {
                Content = displayName,
                Tag = preset
            };
            _otherPresetCheckBoxes.Add(checkBox);
            OtherPresetOptions.Children.Add(checkBox);
        }
    }

    /// <summary>
    /// Shared tab population for the Custom and Post-processing wizard tabs:
    /// registers each setting's original value (driving GetChangedSettings' diff)
    /// and wires the rows, or removes the tab entirely when it has no settings.
    /// </summary>
    private void BuildSettingsTab(
        TabViewItem tab,
        ItemsControl itemsControl,
        List<ConfigSetting> settings)
    {
        if (settings.Count == 0) {
            // Removing the tab shifts the indices of later tabs. The navigation buttons read
            // TabItems.Count, so UpdateNavButtons must run after every BuildSettingsTab call.
            WizardTabs.TabItems.Remove(tab);
            return;
        }

        foreach (var setting in settings) {
            _originalValues[setting.Key] = setting.Value;
        }

        itemsControl.ItemsSource = settings;
    }

    /// <summary>
    /// Gets whether the user wants to reset settings.
    /// </summary>
    public bool GetResetRequested() => ResetSettingsCheckBox.IsChecked ?? false;

    /// <summary>
    /// Gets the list of presets selected by the user.
    /// </summary>
    public List<string> GetSelectedPresets()
    {
        var presets = new List<string>();

        // _hasDefaults is checked as well as the checkbox, because the checkbox is only unchecked
        // and hidden, not removed, when there are no defaults.
        if (_hasDefaults && (ApplyDefaultsCheckBox.IsChecked ?? false)) {
            presets.Add(DefaultsPreset);
        }

        // Only the first checked radio counts. Because of the shared GroupName, at most one is
        // checked.
        var selectedQuality = _qualityButtons.FirstOrDefault(b => b.IsChecked ?? false)?.Tag as string;
        if (!string.IsNullOrEmpty(selectedQuality)) {
            presets.Add(selectedQuality);
        }

        // Other presets follow the quality preset in the order they were supplied. Checkboxes with
        // a null or empty tag are skipped.
        presets.AddRange(_otherPresetCheckBoxes
            .Where(checkBox => checkBox.IsChecked ?? false)
            .Select(checkBox => checkBox.Tag as string)
            .Where(preset => !string.IsNullOrEmpty(preset)));

        return presets;
    }

    /// <summary>
    /// Gets all settings that differ from their original values.
    /// </summary>
    public Dictionary<string, string> GetChangedSettings()
    {
        var result = new Dictionary<string, string>();

        CollectChanges(_systemSettings, result);
        CollectChanges(_customSettings, result);
        CollectChanges(_postProcessingSettings, result);
        // Primary settings go last, so the upscaler value wins over any system, custom or
        // post-processing setting with the same key.
        CollectChanges(_primarySettings, result);

        return result;
    }

    /// <summary>
    /// Adds a setting only if its key was registered as original, its value differs from that
    /// original, and the new value is not blank. Clearing a field therefore never reports a change.
    /// A later list overwrites an earlier one on a shared key.
    /// </summary>
    private void CollectChanges(List<ConfigSetting> settings, Dictionary<string, string> result)
    {
        foreach (var setting in settings) {
            if (_originalValues.TryGetValue(setting.Key, out var original)
                && original != setting.Value
                && !string.IsNullOrWhiteSpace(setting.Value)) {
                result[setting.Key] = setting.Value;
            }
        }
    }

    /// <summary>
    /// Formats a preset name for display in the UI.
    /// </summary>
    private static string FormatPresetName(string preset)
    {
        // The suffix match ignores case, and the slice removes exactly the suffix length. For
        // example, "high_raytracing" becomes "High (Ray Tracing)".
        var isRayTracing = preset.EndsWith("_raytracing", StringComparison.OrdinalIgnoreCase);
        var baseName = isRayTracing
            ? preset[..^"_raytracing".Length]
            : preset;

        var formatted = baseName.ToLowerInvariant() switch
        {
            "low" => "Low",
            "medium" => "Medium",
            "high" => "High",
            "veryhigh" => "Very High",
            "epic" => "Epic",
            _ => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(baseName.Replace('_', ' '))
        };

        return isRayTracing
            ? $"{formatted} (Ray Tracing)"
            : formatted;
    }
}
