/*
 * Hosts the main page in a window whose Win32 message procedure is subclassed to handle global
 * hotkeys. There are two kinds: one overlay hotkey, registered from saved preferences under a
 * fixed id, and preset hotkeys owned by PresetHotkeyService. WM_HOTKEY messages for both arrive
 * through the same subclass callback. Static members reach the live window through _instance, so
 * settings code can reassign, refresh or suspend hotkeys without holding a window reference.
 * Bounds are restored from window_bounds.json at startup and saved on deactivation and on close,
 * and activation also refreshes the page's view model and starts its status timer.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using MineTec.ViewModels;
using MineTec.Services;
using MineTec.Models;
using System.Linq;

namespace MineTec.Views;

public sealed partial class MainWindow : Window
{
    private const int HOTKEY_ID = 9000;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private const uint VK_F12 = 0x7B;
    private const int WM_HOTKEY = 0x0312;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    // Subclass procedure delegate
    private delegate IntPtr SUBCLASSPROC(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam, IntPtr uIdSubclass, IntPtr dwRefData);

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(IntPtr hWnd, SUBCLASSPROC pfnSubclass, IntPtr uIdSubclass, IntPtr dwRefData);

    [DllImport("comctl32.dll")]
    private static extern IntPtr DefSubclassProc(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Keeps the callback delegate referenced for the window's lifetime; native code holds only a
    /// function pointer, so without this field the garbage collector could collect the delegate
    /// while Windows still calls it.
    /// </summary>
    private SUBCLASSPROC? _subclassProc;
    private IntPtr _hwnd;
    private readonly PresetHotkeyService _presetHotkeys;
    /// <summary>
    /// Last status text returned by the preset service's Refresh or SetSuspended, read through
    /// PresetHotkeyStatus.
    /// </summary>
    private string? _presetHotkeyStatus;
    public static string? PresetHotkeyStatus => _instance?._presetHotkeyStatus;

    public static string? AssignPresetHotkey(SavedGamePreset preset, uint modifiers, uint key)
    {
        var status = _instance?._presetHotkeys.Assign(preset, modifiers, key);
        // With a live window the service's status is returned as is, including null; only when no
        // window exists is the unavailable message returned.
        return status ?? (_instance == null ? "Main window unavailable." : null);
    }

    public static void RefreshPresetHotkeys()
    {
        if (_instance != null) _instance._presetHotkeyStatus = _instance._presetHotkeys.Refresh();
    }

    public static void SuspendPresetHotkeys(bool suspended)
    {
        if (_instance != null) _instance._presetHotkeyStatus = _instance._presetHotkeys.SetSuspended(suspended);
    }
    private readonly DataPersistenceService _dataService = new();
    /// <summary>
    /// Set to the newest instance in the constructor; the static entry points above act through it
    /// and do nothing, or report unavailability, while it is null.
    /// </summary>
    private static MainWindow? _instance;

    public MainWindow()
    {
        // Assigned first because the static RefreshPresetHotkeys call below reaches this window
        // only through _instance.
        _instance = this;
        InitializeComponent();

        _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);

        // Subclass for hotkey messages
        _subclassProc = HotkeySubclassCallback;
        // Subclassing comes before any hotkey registration so WM_HOTKEY messages for this handle
        // already reach HotkeySubclassCallback.
        SetWindowSubclass(_hwnd, _subclassProc, IntPtr.Zero, IntPtr.Zero);

        // Register hotkey if enabled
        RegisterHotkeyIfEnabled();
        // The service must exist before RefreshPresetHotkeys runs, since that call dereferences
        // it.
        _presetHotkeys = new PresetHotkeyService(_hwnd);
        RefreshPresetHotkeys();

        // Set content
        var page = new MainPage();
        Content = page;

        Activated += MainWindow_Activated;
        Closed += MainWindow_Closed;

        // Set title and icon (SetIcon accepts the .ico asset path)
        ExtendsContentIntoTitleBar = false;  // usually you want this false unless you do custom title bar
        try
        {
            AppWindow.SetIcon("Assets/Icon/U_LOGO_3.ico");

            var titleBar = AppWindow.TitleBar;

            // 1. Text & Icon
            titleBar.ForegroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255);
            titleBar.BackgroundColor = Windows.UI.Color.FromArgb(255, 32, 32, 32);

            // 2. Buttons (Minimize, Maximize, Close) x
            titleBar.ButtonForegroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255);
            titleBar.ButtonBackgroundColor = Windows.UI.Color.FromArgb(255, 32, 32, 32);
            // For buttons, you'll need to match your background color closely, 
            // often making the rounded corners of the buttons invisible.
            titleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(255, 64, 64, 64);
            titleBar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(255, 96, 96, 96);

            var bounds = _dataService.LoadData<WindowBounds>("window_bounds.json");

            // Bounds with a non-positive width or height are treated as absent and replaced by the
            // default size.
            if (bounds.Width > 0 && bounds.Height > 0)
            {
                AppWindow.MoveAndResize(new Windows.Graphics.RectInt32
                {
                    X = bounds.X,
                    Y = bounds.Y,
                    Width = bounds.Width,
                    Height = bounds.Height
                });
            }
            else
            {
                // Default size: 40% width, 80% height
                var displayArea = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
                var workArea = displayArea.WorkArea;

                // Example: a 1920x1040 work area gives 768x832, with the int casts truncating
                // fractions; only the size is set, not the position.
                int width = (int)(workArea.Width * 0.4);
                int height = (int)(workArea.Height * 0.8);

                AppWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
            }
        }
        catch { }
    }

    private void RegisterHotkeyIfEnabled()
    {
        var prefs = _dataService.LoadData<UserPreferences>("preferences.json");
        if (prefs.OverlayHotkeyEnabled)
        {
            // Modifiers and virtual key come straight from preferences, under HOTKEY_ID so the
            // callback can tell this hotkey apart from preset ones.
            RegisterHotKey(_hwnd, HOTKEY_ID, prefs.OverlayHotkeyModifiers, prefs.OverlayHotkeyKey);
        }
    }

    public static void UpdateHotkey() => _instance?.UpdateHotkeyInternal();

    public void ReloadMainPage(bool reopenSettings)
    {
        if (Content is MainPage oldPage)
        {
            // The current view model is stored in App.SharedViewModel before the replacement page
            // is constructed, so it is already set while that page is being built.
            App.SharedViewModel = oldPage.ViewModel;
        }

        var page = new MainPage();
        Content = page;

        if (reopenSettings)
        {
            page.NavigateToSettings();
        }
    }

    private void UpdateHotkeyInternal()
    {
        // Tears down both kinds of hotkey and registers them again from current settings;
        // RefreshPresetHotkeys also updates the stored status text.
        _presetHotkeys.Dispose();
        UnregisterHotKey(_hwnd, HOTKEY_ID);
        RegisterHotkeyIfEnabled();
        RefreshPresetHotkeys();
    }

    private void MainWindow_Closed(object sender, WindowEventArgs e)
    {
        (Content as MainPage)?.ViewModel?.StopStatusTimer();
        // Close releases the overlay hotkey, persists bounds, disposes preset hotkeys and closes
        // the overlay window after stopping the status timer.
        UnregisterHotKey(_hwnd, HOTKEY_ID);
        SaveWindowBounds();
        _presetHotkeys.Dispose();
        OverlayWindow.CloseInstance();
    }

    // Subclass procedure handles hotkey messages only
    private IntPtr HotkeySubclassCallback(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam, IntPtr uIdSubclass, IntPtr dwRefData)
    {
        // The overlay hotkey is matched by id first. It selects the running game and shows or
        // creates the overlay, which still happens when no MainPage is present and the view model
        // passed is null.
        if (uMsg == WM_HOTKEY && wParam.ToInt32() == HOTKEY_ID)
        {
            var page = Content as MainPage;
            page?.ViewModel?.SelectRunningGame();
            OverlayWindow.ShowOrCreate(page?.ViewModel);
            return IntPtr.Zero;
        }

        // Any other hotkey id is forwarded to the preset service along with the page's
        // ApplyPresetHotkey, but only while a MainPage is the content; returning zero marks the
        // message as handled.
        if (uMsg == WM_HOTKEY && Content is MainPage activePage)
        {
            _presetHotkeys.HandleAsync(wParam.ToInt32(), activePage.ViewModel.ApplyPresetHotkey);
            return IntPtr.Zero;
        }

        // Every other message, and hotkeys arriving with no MainPage, continue down the subclass
        // chain.
        return DefSubclassProc(hWnd, uMsg, wParam, lParam);
    }

    private void MainWindow_Activated(object sender, WindowActivatedEventArgs e)
    {
        try
        {
            var vm = (Content as MainPage)?.ViewModel;
            // Any state other than Deactivated counts as gaining focus and triggers a config
            // refresh plus the status timer.
            if (e.WindowActivationState != WindowActivationState.Deactivated)
            {
                vm?.RefreshConfigCommand?.Execute(null);
                vm?.StartStatusTimer();
            }
            else
            {
                // Bounds are saved each time focus leaves, in addition to on close.
                SaveWindowBounds();
            }
        }
        catch (System.Runtime.InteropServices.COMException) { }
    }

    private void SaveWindowBounds()
    {
        try
        {
            var pos = AppWindow.Position;
            var size = AppWindow.Size;

            // Minimized windows on Windows are at (-32000, -32000)
            if (pos.X <= -32000 || pos.Y <= -32000) return;

            // Size is floored at 400x300: a 350x200 window is stored as 400x300, larger sizes
            // unchanged.
            var bounds = new WindowBounds
            {
                X = pos.X,
                Y = pos.Y,
                Width = Math.Max(400, size.Width), // Min safety
                Height = Math.Max(300, size.Height)
            };
            _dataService.SaveData("window_bounds.json", bounds);
        }
        catch { }
    }
}
