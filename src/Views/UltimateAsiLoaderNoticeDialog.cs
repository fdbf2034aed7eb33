/*
 * Tells the user that an installed add-on needs a separate loader DLL and explains where to place
 * it. It can also open the loader's release page with the system's default handler. ShowAsync
 * builds the text through BuildContent and shows a modal dialog on the given XamlRoot. The page is
 * launched only when the primary button is chosen.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using MineTec.Models;
using Windows.System;

namespace MineTec.Views;

public static class UltimateAsiLoaderNoticeDialog
{
    private static readonly Uri ReleasesUri = new("https://github.com/ThirteenAG/Ultimate-ASI-Loader/releases");

    public static async Task ShowAsync(Game game, GameAddon addon, string? binaryFolder,
        XamlRoot xamlRoot)
    {
        // Missing arguments return silently without showing anything.
        if (game is null || addon is null || xamlRoot is null) return;

        var dialog = new ContentDialog
        {
            Title = "Ultimate ASI Loader Required",
            Content = BuildContent(game, addon, binaryFolder),
            PrimaryButtonText = "Open Download Page",
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot
        };

        // Closing with OK or dismissing the dialog yields a non-primary result, so nothing is
        // launched.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            await Launcher.LaunchUriAsync(ReleasesUri);
    }

    /// <summary>
    /// Builds three wrapped text blocks: the add-on and game, the install steps, and the target
    /// folder.
    /// </summary>
    private static FrameworkElement BuildContent(Game game, GameAddon addon, string? binaryFolder)
    {
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(new TextBlock
        {
            Text = $"The installed U+ add-on '{addon.Name}' for {game.DisplayName} requires " +
                   "Ultimate ASI Loader.",
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(new TextBlock
        {
            Text = "Download Ultimate ASI Loader as either version.dll or winmm.dll, then place " +
                   "the DLL in the game's binary folder and reselect the game.",
            TextWrapping = TextWrapping.Wrap
        });
        // The folder is the given binaryFolder, else the directory of the cached executable path,
        // else "Unknown". It is selectable and monospaced so the path can be copied.
        content.Children.Add(new TextBlock
        {
            Text = "Binary folder: " + (binaryFolder ??
                Path.GetDirectoryName(game.CachedExecutablePath) ?? "Unknown"),
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            FontFamily = new FontFamily("Consolas"),
            Opacity = .9
        });
        return content;
    }
}
