/*
 * Models one editable configuration entry for data binding: its key and display name, its current
 * and default values, numeric limits, and flags that show or hide the default value and the
 * performance cost. Values of numeric settings are normalized on assignment, rounded according to
 * Step. Highlighting stays off until ConfigureHighlighting runs. After that, each real change to
 * Value calls HighlightChange. In one mode the highlight lasts for a set time; in the other, a
 * duration of -1, it stays on for as long as Value differs from the default.
 */
using System;
using System.Globalization;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using System.Security.Cryptography;
using MineTec.Services;

namespace MineTec.Models;

public class ConfigSetting : INotifyPropertyChanged
{
    /// <summary>
    /// Turns highlighting on and stores the duration as normalized by SettingHighlightPolicy. Any
    /// running timer is stopped so an earlier timed highlight cannot clear the state later. With -1
    /// the highlight is set at once from whether Value differs from the normalized default; with
    /// any other duration it starts off until the next change.
    /// </summary>
    public void ConfigureHighlighting(int seconds)
    {
        _highlightingEnabled = true;
        _highlightDurationSeconds = SettingHighlightPolicy.NormalizeDuration(seconds);
        _highlightTimer?.Stop();
        IsHighlighted = _highlightDurationSeconds == -1 && SettingHighlightPolicy.DiffersFromDefault(Value, NormalizeNumericValue(DefaultValue));
    }

    /// <summary>
    /// Does nothing before ConfigureHighlighting. In -1 mode it recomputes the highlight from the
    /// default. Otherwise it highlights and restarts a single reused timer, so rapid changes extend
    /// the highlight instead of stacking timers.
    /// </summary>
    public void HighlightChange()
    {
        if (!_highlightingEnabled) return;
        _highlightTimer?.Stop();
        if (_highlightDurationSeconds == -1)
        {
            IsHighlighted = SettingHighlightPolicy.DiffersFromDefault(Value, NormalizeNumericValue(DefaultValue));
            return;
        }
        IsHighlighted = true;
        if (_highlightTimer == null)
        {
            _highlightTimer = new Microsoft.UI.Xaml.DispatcherTimer();
            // The handler stops the timer on its first tick, so each highlight clears once rather
            // than repeating.
            _highlightTimer.Tick += (_, _) => { _highlightTimer.Stop(); IsHighlighted = false; };
        }
        // Set on every call because ConfigureHighlighting may have changed the duration since the
        // timer was created.
        _highlightTimer.Interval = TimeSpan.FromSeconds(_highlightDurationSeconds);
        _highlightTimer.Start();
    }
        private string _friendlyName;
        public string Key { get; set; }
        public string FriendlyName
        {
            get => _friendlyName;
            set { if (_friendlyName == value) return; _friendlyName = value; OnPropertyChanged(nameof(FriendlyName)); OnPropertyChanged(nameof(DisplayName)); }
        }

        private bool _useFriendlyName = true;
        public bool UseFriendlyName
        {
            get => _useFriendlyName;
            set { if (_useFriendlyName == value) return; _useFriendlyName = value; OnPropertyChanged(nameof(UseFriendlyName)); OnPropertyChanged(nameof(DisplayName)); }
        }

        /// <summary>
        /// Falls back to Key when friendly names are off or FriendlyName is blank.
        /// </summary>
        public string DisplayName => UseFriendlyName && !string.IsNullOrWhiteSpace(FriendlyName) ? FriendlyName : Key;
        private string _value;
        public string Value
        {
            get => _value;
            set
            {
                // Comparison uses the normalized text. With Type "numeric" and Step 0.1, assigning
                // "0.50" stores "0.5", and assigning it again counts as no change, so no
                // highlight. PropertyChanged for Value is still raised either way.
                var normalized = NormalizeNumericValue(value);
                bool changed = _value != normalized;
                _value = normalized;
                if (changed) HighlightChange();
                OnPropertyChanged(nameof(Value));
            }
        }

        /// <summary>
        /// Text that does not parse as an invariant-culture double is returned unchanged. With a
        /// step, decimals = max(0, -floor(log10(step))) + 1, one place finer than the step. Step
        /// 0.1 gives floor(-1) = -1, so 1 + 1 = 2 decimals and 0.456 becomes "0.46". Step 5 gives 0
        /// + 1 = 1 decimal and 2.34 becomes "2.3".
        /// </summary>
        public static string NormalizeNumericString(string value, double? step = null)
        {
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double num))
            {
                return value;
            }

            if (step.HasValue)
            {
                // Calculate decimal places based on step size
                int decimals = Math.Max(0, -(int)Math.Floor(Math.Log10(step.Value))) + 1;
                double rounded = Math.Round(num, decimals);
                string result = rounded.ToString(CultureInfo.InvariantCulture);
                // Trimming only when a point is present keeps integers such as "100" from losing
                // their zeros.
                if (result.Contains("."))
                    result = result.TrimEnd('0').TrimEnd('.');
                return result;
            }

            // No step provided - use reasonable default formatting
            double defaultRounded = Math.Round(num, 6);
            string defaultResult = defaultRounded.ToString(CultureInfo.InvariantCulture);
            if (defaultResult.Contains("."))
                defaultResult = defaultResult.TrimEnd('0').TrimEnd('.');
            return defaultResult;
        }

        private string NormalizeNumericValue(string value)
        {
            // Only settings of Type "numeric" with parsable text are normalized; option and
            // boolean values pass through as typed.
            if (Type == "numeric" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                return NormalizeNumericString(value, Step);
            }
            return value;
        }

        public string[] Options { get; set; }
        public string Description { get; set; }
        // Keybind from config
        public string Keybind { get; set; }
        private bool _showKeybindIndicator;
        public bool ShowKeybindIndicator
        {
            get => _showKeybindIndicator;
            set { if (_showKeybindIndicator == value) return; _showKeybindIndicator = value; OnPropertyChanged(nameof(ShowKeybindIndicator)); }
        }
        private string _defaultValue;
        public string DefaultValue 
        { 
            get => _defaultValue;
            set 
            { 
                // No equality guard here. In -1 mode a new default can change whether Value
                // differs from it, so the highlight is recomputed.
                _defaultValue = value; 
                OnPropertyChanged(nameof(DefaultValue));
                OnPropertyChanged(nameof(DefaultValueVisibility));
                if (_highlightingEnabled && _highlightDurationSeconds == -1) HighlightChange();
            }
        }
        private string _performanceCost;
        public string PerformanceCost 
        { 
            get => _performanceCost;
            set
            {
                if (_performanceCost == value) return;
                _performanceCost = value;
                OnPropertyChanged(nameof(PerformanceCost));
                OnPropertyChanged(nameof(PerformanceCostVisibility));
            }
        }
        public string Type { get; set; } // e.g. "boolean", "options", "numeric", "sectionHeader"
        public string Category { get; set; }
        public bool IsAdvanced { get; set; }
        public string ValueType { get; set; }
        // Properties for numeric support
        public double? Min { get; set; }
        public double? Max { get; set; }
        public double? Step { get; set; }
        public bool UseModDescription { get; set; }
        
        private bool _showDefaults;
        public bool ShowDefaults
        {
            get => _showDefaults;
            set
            {
                if (_showDefaults == value) return;   // guard
                _showDefaults = value;
                OnPropertyChanged(nameof(ShowDefaults));   // top‑level
                OnPropertyChanged(nameof(DefaultValueVisibility));
            }
        }
        private bool _showPerformanceCost;
        public bool ShowPerformanceCost
        {
            get => _showPerformanceCost;
            set
            {
                if (_showPerformanceCost == value) return;
                _showPerformanceCost = value;
                OnPropertyChanged(nameof(ShowPerformanceCost));
                OnPropertyChanged(nameof(PerformanceCostVisibility));
            }
        }
        public bool ShowCategoryHeader { get; set; }
        // Hidden from the settings list and its search.
        public bool AdminOnly { get; set; }

        private bool _isNew;
        // Set from the new-settings tracker; such settings are listed in their own group.
        public bool IsNew
        {
            get => _isNew;
            set { if (_isNew == value) return; _isNew = value; OnPropertyChanged(nameof(IsNew)); }
        }

        // Visibility properties for the UI
        public Visibility DefaultValueVisibility => 
            ShowDefaults && !string.IsNullOrEmpty(DefaultValue) ? Visibility.Visible : Visibility.Collapsed;
            
        /// <summary>
        /// A cost of "none" is treated like an empty one and stays hidden.
        /// </summary>
        public Visibility PerformanceCostVisibility => 
            ShowPerformanceCost && !string.IsNullOrEmpty(PerformanceCost) && PerformanceCost != "none" ? 
            Visibility.Visible : Visibility.Collapsed;

        private bool _isHighlighted;
        private Microsoft.UI.Xaml.DispatcherTimer? _highlightTimer;
        private bool _highlightingEnabled;
        private int _highlightDurationSeconds = 30;
        public bool IsHighlighted
        {
            get => _isHighlighted;
            set
            {
                // Notifies even when the value is unchanged.
                _isHighlighted = value;
                OnPropertyChanged(nameof(IsHighlighted));
            }
        }

        // Create a copy of the setting
        public ConfigSetting Clone()
        {
            // The initializer assigns in order, so Type and Step are set before Value is
            // normalized. Highlighting is not enabled on the copy, so setting Value does not
            // highlight it. Display flags, IsNew, AdminOnly, PerformanceCost and highlight state
            // are not copied. Options shares the same array reference.
            return new ConfigSetting
            {
                Key = Key,
                FriendlyName = FriendlyName,
                UseFriendlyName = UseFriendlyName,
                Options = Options,
                Description = Description,
                Keybind = Keybind,
                DefaultValue = DefaultValue,
                Type = Type,
                Category = Category,
                IsAdvanced = IsAdvanced,
                ValueType = ValueType,
                Min = Min,
                Max = Max,
                Step = Step,
                UseModDescription = UseModDescription,
                Value = Value
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    
}
