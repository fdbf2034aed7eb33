using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MineTec.Models;

namespace MineTec.Views;

/// <summary>
/// A banner with a message and one button, laid over the top of a page's root panel. Clicking
/// the button runs the model's action and shows the status text it returns.
/// </summary>
public sealed class ActionBanner
{
    // How long the status stays after a click when the model asks the banner to stay (0).
    private const int StatusSeconds = 5;

    private readonly ActionBannerModel _model;
    private readonly InfoBar _infoBar;
    private Panel? _host;
    private DispatcherQueueTimer? _dismissTimer;

    public ActionBanner(ActionBannerModel model)
    {
        _model = model;
        var button = new Button { Content = model.ButtonContent };
        button.Click += OnButtonClick;
        _infoBar = new InfoBar
        {
            Severity = model.Type == ActionBannerType.Warning ? InfoBarSeverity.Warning : InfoBarSeverity.Informational,
            Message = model.Message,
            ActionButton = button,
            IsClosable = true,
            IsOpen = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12)
        };
        // Closing, by the user or by the timer, takes the banner out of the page.
        _infoBar.Closed += (_, _) => Detach();
    }

    /// <summary>
    /// Shows the banner in the parent when it is a panel, or else in its content when that is one
    /// (a Page whose Content is a Grid); any other parent shows nothing.
    /// </summary>
    public void AttachTo(FrameworkElement parent)
    {
        var panel = parent as Panel
                    ?? (parent as UserControl)?.Content as Panel
                    ?? (parent as ContentControl)?.Content as Panel;
        if (panel == null || _host != null) return;

        if (panel is Grid grid)
        {
            // Spanning the whole grid, aligned to the top, lays the banner over the page's top
            // edge instead of squeezing it into the first cell. Added last, it draws on top.
            Grid.SetRowSpan(_infoBar, Math.Max(1, grid.RowDefinitions.Count));
            Grid.SetColumnSpan(_infoBar, Math.Max(1, grid.ColumnDefinitions.Count));
            panel.Children.Add(_infoBar);
        }
        else
        {
            panel.Children.Insert(0, _infoBar);
        }
        _host = panel;

        _dismissTimer = parent.DispatcherQueue.CreateTimer();
        _dismissTimer.IsRepeating = false;
        _dismissTimer.Tick += (_, _) => _infoBar.IsOpen = false;
        if (_model.DismissSeconds > 0)
            StartDismissTimer(_model.DismissSeconds);
    }

    private async void OnButtonClick(object sender, RoutedEventArgs e)
    {
        // The button goes at once, so a second click cannot start the action again, and the
        // banner stays while the action runs.
        _infoBar.ActionButton = null;
        _dismissTimer?.Stop();

        string status;
        try
        {
            status = _model.ButtonAction == null ? string.Empty : await _model.ButtonAction();
        }
        catch (Exception ex)
        {
            // async void: an exception here would end the program, so it is shown instead.
            status = ex.Message;
        }

        _infoBar.Message = status;
        StartDismissTimer(_model.DismissSeconds > 0 ? _model.DismissSeconds : StatusSeconds);
    }

    private void StartDismissTimer(int seconds)
    {
        if (_dismissTimer == null) return;
        _dismissTimer.Stop();
        _dismissTimer.Interval = TimeSpan.FromSeconds(seconds);
        _dismissTimer.Start();
    }

    private void Detach()
    {
        _dismissTimer?.Stop();
        _host?.Children.Remove(_infoBar);
        _host = null;
    }
}
