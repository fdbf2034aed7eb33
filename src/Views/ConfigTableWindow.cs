using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MineTec.Services.Logging;

namespace MineTec.Views
{
    /// <summary>
    /// One window that shows the settings table (HTML) in a WebView2; it is reused while open.
    /// </summary>
    public sealed class ConfigTableWindow : Window
    {
        private static ConfigTableWindow? _instance;
        private readonly WebView2 _webView = new();

        private ConfigTableWindow()
        {
            Content = _webView;
            AppWindow.Resize(new Windows.Graphics.SizeInt32(1100, 800));
            Closed += (_, _) => _instance = null;
        }

        public static ConfigTableWindow GetOrCreate()
        {
            return _instance ??= new ConfigTableWindow();
        }

        /// <summary>
        /// A missing WebView2 runtime shows only when the control starts, after the caller has
        /// returned, so the window itself says what is needed.
        /// </summary>
        public async void LoadHtml(string html)
        {
            try
            {
                await _webView.EnsureCoreWebView2Async();
                _webView.NavigateToString(html);
            }
            catch (Exception ex)
            {
                LogService.LogInfo($"Could not show the settings table: {ex.Message}");
                Content = new TextBlock
                {
                    Text = $"WebView2 Runtime is required to show the settings table. Please install it from:\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703\n\n{ex.Message}",
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                    Margin = new Thickness(24)
                };
            }
        }
    }
}
