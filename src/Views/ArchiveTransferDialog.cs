/*
 * Shows a modal WinUI dialog for a two-stage archive transfer, downloading and then installing,
 * and gives the worker an IProgress sink and a CancellationToken. ShowDownloading and then
 * ShowInstalling reuse the same dialog, which is opened only once. Progress reports are applied
 * only when they match the current stage and no close or cancel has started. Pressing Cancel
 * requests cancellation but leaves the dialog open until the caller calls Close.
 */
using System;
using System.Threading;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MineTec.Services;

namespace MineTec.Views;

public sealed class ArchiveTransferDialog
{
    private const string CancelText = "Cancel";

    private readonly string _fileName;
    private readonly ContentDialog _dialog;
    private readonly ProgressBar _progressBar;
    private readonly TextBlock _statusText;
    private readonly CancellationTokenSource _cancellation = new();

    private ArchiveTransferStage _stage;
    private bool _canCancel;
    private bool _isShown;
    private bool _isClosing;

    public ArchiveTransferDialog(string fileName, XamlRoot xamlRoot)
    {
        _fileName = fileName;

        _progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Width = 300,
            IsIndeterminate = true,
        };
        _statusText = new TextBlock
        {
            Margin = new() { Top = 8 },
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var panel = new StackPanel();
        panel.Children.Add(_progressBar);
        panel.Children.Add(_statusText);

        _dialog = new ContentDialog
        {
            Content = panel,
            XamlRoot = xamlRoot,
        };
        _dialog.Closing += OnClosing;

        // Progress<T> posts reports to the synchronization context current at construction, so
        // building this on the UI thread lets Show update controls.
        Progress = new Progress<ArchiveTransferProgress>(Show);
    }

    public IProgress<ArchiveTransferProgress> Progress { get; }

    public CancellationToken CancellationToken => _cancellation.Token;

    public void ShowDownloading()
    {
        _stage = ArchiveTransferStage.Downloading;
        _dialog.Title = $"Downloading {_fileName}";
        _statusText.Text = "Starting download...";

        SetCancellable(canCancel: true);
        ShowDialog();
    }

    public void ShowInstalling()
    {
        _stage = ArchiveTransferStage.Extracting;
        _dialog.Title = $"Installing {_fileName}";
        _progressBar.IsIndeterminate = true;
        _statusText.Text = "Installing...";

        SetCancellable(canCancel: true);
        ShowDialog();
    }

    public void Close()
    {
        // Set before Hide so OnClosing lets this close go through instead of cancelling it.
        _isClosing = true;
        _dialog.Hide();
    }

    private void ShowDialog()
    {
        if (_isShown)
        {
            return;
        }

        _isShown = true;
        // Not awaited; the dialog stays open until Close hides it.
        _dialog.ShowAsync();
    }

    private void SetCancellable(bool canCancel)
    {
        _canCancel = canCancel;
        // An empty CloseButtonText hides the button, so no cancel is offered.
        _dialog.CloseButtonText = canCancel ? CancelText : string.Empty;
    }

    private void Show(ArchiveTransferProgress progress)
    {
        // Drops late reports from an earlier stage, such as a Downloading report arriving after
        // ShowInstalling.
        if (_isClosing
            || _cancellation.IsCancellationRequested
            || progress.Stage != _stage)
        {
            return;
        }

        _progressBar.IsIndeterminate = !progress.IsDeterminate;
        _progressBar.Value = progress.Percent;

        // When extraction reports, say, 500 of 500 bytes done, cancelling is switched off for the
        // last step.
        if (progress.Stage == ArchiveTransferStage.Extracting
            && progress.IsDeterminate
            && progress.CompletedBytes >= progress.TotalBytes)
        {
            SetCancellable(canCancel: false);
            _statusText.Text = "Finishing...";
            return;
        }

        _statusText.Text = progress.Describe();
    }

    private void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
    {
        if (_isClosing)
        {
            return;
        }

        // Keep the dialog up so the caller can tear work down first; Close() then hides it.
        args.Cancel = true;

        // Once cancel has been requested, or during finishing, further close attempts are simply
        // swallowed.
        if (!_canCancel)
        {
            return;
        }

        SetCancellable(canCancel: false);
        _progressBar.IsIndeterminate = true;
        _statusText.Text = "Cancelling...";
        _cancellation.Cancel();
    }
}
