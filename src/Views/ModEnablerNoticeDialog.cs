/*
 * Shows a modal dialog telling the user that a game's mod enabler file is missing, naming the
 * expected path and rendering the game's config note with markdown-style links as clickable
 * hyperlinks. A download button appears only when GetDownloadUri finds an absolute URI, taken
 * first from the note's first link and otherwise from the game's NexusUrl. Pressing that button
 * opens the URI through the system launcher.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using MineTec.Models;
using MineTec.Services;
using Windows.System;

namespace MineTec.Views;

public static class ModEnablerNoticeDialog
{
    public static async Task ShowAsync(Game? game, XamlRoot? xamlRoot)
    {
        // Returns without showing anything when either the game or the XAML root is missing.
        if (game == null || xamlRoot == null) return;

        var downloadUri = GetDownloadUri(game);
        var dialog = new ContentDialog
        {
            Title = "Mod Enabler Required",
            Content = BuildContent(game),
            CloseButtonText = "OK",
            XamlRoot = xamlRoot
        };

        // Without a download URI the dialog offers only the OK button.
        if (downloadUri != null)
        {
            dialog.PrimaryButtonText = "Open Download Page";
            dialog.DefaultButton = ContentDialogButton.Primary;
        }

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary && downloadUri != null)
            await Launcher.LaunchUriAsync(downloadUri);
    }

    private static FrameworkElement BuildContent(Game game)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{game.DisplayName} needs a mod enabler installed in the game folder before Ultra+ can load. Install it, then reselect the game.",
            TextWrapping = TextWrapping.Wrap
        });

        var expected = GamePathService.GetExpectedModEnablerPath(game);
        // Falls back to the raw configured mod_enabler_path when GamePathService yields no
        // expected path.
        panel.Children.Add(new TextBlock
        {
            Text = $"Missing file: {expected ?? game.Config.mod_enabler_path}",
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            FontFamily = new FontFamily("Consolas"),
            Opacity = 0.9
        });

        if (!string.IsNullOrWhiteSpace(game.Config?.note))
            panel.Children.Add(BuildNoteText(game.Config.note));

        return panel;
    }

    private static RichTextBlock BuildNoteText(string note)
    {
        var paragraph = new Paragraph();
        // Segments are added in parser order; plain text becomes a Run, and each link becomes a
        // Hyperlink wrapping its display text.
        foreach (var segment in MarkdownLinkParser.Parse(note))
        {
            if (!segment.IsLink)
            {
                paragraph.Inlines.Add(new Run { Text = segment.Text });
                continue;
            }

            var hyperlink = new Hyperlink { NavigateUri = new Uri(segment.LinkUrl!) };
            hyperlink.Inlines.Add(new Run { Text = segment.Text });
            paragraph.Inlines.Add(hyperlink);
        }
        var textBlock = new RichTextBlock { TextWrapping = TextWrapping.Wrap };
        textBlock.Blocks.Add(paragraph);
        return textBlock;
    }

    private static Uri? GetDownloadUri(Game game)
    {
        // Only the note's first link is considered; if its URL is not absolute, NexusUrl is tried
        // next, and null means neither parsed.
        var link = MarkdownLinkParser.Parse(game.Config?.note).FirstOrDefault(segment => segment.IsLink);
        if (link is { IsLink: true } && Uri.TryCreate(link.LinkUrl, UriKind.Absolute, out var markdownUri))
            return markdownUri;
        return Uri.TryCreate(game.NexusUrl, UriKind.Absolute, out var nexusUri) ? nexusUri : null;
    }
}
