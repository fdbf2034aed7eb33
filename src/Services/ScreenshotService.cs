/*
 * Renders UI into PNG images and puts them on the clipboard. A live element is rendered through
 * RenderTargetBitmap, copied into a BGRA8 software bitmap and PNG-encoded into an in-memory
 * stream. For a compact view of configuration settings, it builds a dark card that groups settings
 * by category and packs the category panels into fixed-width columns with a height budget. It then
 * makes that card the main window's content for a moment so it can be rendered, and afterwards
 * restores the window's previous content. The brush properties build a new brush on every read, so
 * each element gets its own instance.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Collections.Generic;
using System.Linq;
using MineTec.Models;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace MineTec.Services
{
    public class ScreenshotService
    {
        /// <summary>
        /// Category panels are measured at this width during packing, and the grid columns use it
        /// too, so the heights measured while packing match the final layout.
        /// </summary>
        private const double CompactColumnWidth = 418;
        private const double CompactColumnSpacing = 16;
        /// <summary>
        /// Caps the card's height. Each column's budget is this minus both paddings and the title
        /// height, so a 20-unit title leaves 1600 − 32 − 20 = 1548 per column.
        /// </summary>
        private const double CompactScreenshotMaxHeight = 1600;
        private const double CompactScreenshotPadding = 16;
        private static SolidColorBrush CompactCanvasBrush => CreateBrush(24, 25, 28);
        private static SolidColorBrush CompactCardBrush => CreateBrush(45, 46, 51);
        private static SolidColorBrush CompactCategoryBrush => CreateBrush(48, 44, 60);
        private static SolidColorBrush CompactAccentBrush => CreateBrush(151, 126, 240);
        private static SolidColorBrush CompactPrimaryTextBrush => CreateBrush(244, 244, 245);
        private static SolidColorBrush CompactSecondaryTextBrush => CreateBrush(202, 204, 209);

        public async Task CaptureElementToClipboard(FrameworkElement element)
        {
            var dataPackage = new DataPackage();
            dataPackage.SetBitmap(RandomAccessStreamReference.CreateFromStream(await RenderElementToPngStream(element)));
            Clipboard.SetContent(dataPackage);
        }

        /// <summary>
        /// A scaled width of 0 renders the element at its own size; any other width scales the
        /// height with it.
        /// </summary>
        internal async Task<IRandomAccessStream> RenderElementToPngStream(FrameworkElement element, int scaledWidth = 0)
        {
            var renderTargetBitmap = new RenderTargetBitmap();
            await renderTargetBitmap.RenderAsync(element, scaledWidth, 0);

            // The pixel buffer has the rendered bitmap's PixelWidth and PixelHeight, not the
            // element's layout size, so those dimensions are used to build the software bitmap.
            var pixels = await renderTargetBitmap.GetPixelsAsync();

            // Create a software bitmap from the render target bitmap
            var softwareBitmap = SoftwareBitmap.CreateCopyFromBuffer(
                pixels,
                BitmapPixelFormat.Bgra8,
                renderTargetBitmap.PixelWidth,
                renderTargetBitmap.PixelHeight);

            return await ConvertSoftwareBitmapToStream(softwareBitmap);
        }

        public async Task CaptureCompactConfigToClipboard(IEnumerable<ConfigSetting> settings, string gameName)
        {
            var dataPackage = new DataPackage();
            dataPackage.SetBitmap(RandomAccessStreamReference.CreateFromStream(await RenderCompactConfigToPngStream(settings, gameName)));
            Clipboard.SetContent(dataPackage);
        }

        /// <summary>
        /// Builds the card and hosts it on an opaque grid sized to the card, then renders only the
        /// card itself; scaledWidth is passed straight through to RenderElementToPngStream.
        /// </summary>
        internal async Task<IRandomAccessStream> RenderCompactConfigToPngStream(IEnumerable<ConfigSetting> settings, string gameName, int scaledWidth = 0)
        {
            var compactElement = CreateCompactConfigElement(settings, gameName);
            // App.MainWindow must exist and this must run on its UI thread, since its content is
            // replaced and XAML elements are created here.
            var mainWindow = App.MainWindow;

            // Temporarily host the compact card on an opaque canvas in the window
            // so that it can be rendered.
            var captureContainer = new Grid
            {
                Width = compactElement.Width,
                Height = compactElement.Height,
                Background = CompactCanvasBrush
            };
            captureContainer.Children.Add(compactElement);

            // The previous content is saved so the finally block can restore it even when
            // rendering throws.
            var originalContent = mainWindow.Content;
            // Making the card the window content puts it into the live visual tree that
            // RenderTargetBitmap renders from.
            mainWindow.Content = captureContainer;
            captureContainer.UpdateLayout();

            // During this wait and the render, the window shows the card instead of its usual
            // content.
            await Task.Delay(200);

            try
            {
                // Only the card is rendered, so the host grid does not appear in the PNG; the
                // card's own background is the same color anyway.
                return await RenderElementToPngStream(compactElement, scaledWidth);
            }
            finally
            {
                mainWindow.Content = originalContent;
            }
        }

        private Border CreateCompactConfigElement(IEnumerable<ConfigSetting> settings, string gameName)
        {
            var title = new TextBlock
            {
                Text = $"{gameName} - Ultra+ Configuration",
                FontSize = 16,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 15),
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = CompactPrimaryTextBrush
            };

            // Measuring the title at column width gives its wrapped height, which is taken from
            // the column budget because the title sits above every column.
            title.Measure(new Size(CompactColumnWidth, double.PositiveInfinity));
            double columnAvailableHeight = CompactScreenshotMaxHeight
                - (CompactScreenshotPadding * 2)
                - title.DesiredSize.Height;

            // Blank categories merge into "General". Grouping ignores case, so "Graphics" and
            // "graphics" share one panel named after the first spelling seen, and GroupBy keeps
            // categories in the order they first appear.
            var categoryPanels = settings
                .GroupBy(
                    setting => string.IsNullOrWhiteSpace(setting.Category) ? "General" : setting.Category,
                    StringComparer.OrdinalIgnoreCase)
                .Select(category => CreateCategoryPanel(category.Key, category))
                .ToList();

            // The first column is created before the loop, so with no settings the grid still has
            // one column and the width formula stays positive.
            var columns = new List<StackPanel>();
            StackPanel currentColumn = CreateCompactColumn();
            columns.Add(currentColumn);
            double currentColumnHeight = 0;

            foreach (var categoryPanel in categoryPanels)
            {
                categoryPanel.Measure(new Size(CompactColumnWidth, double.PositiveInfinity));
                double categoryHeight = categoryPanel.DesiredSize.Height;
                // A panel only starts a new column when the current one already holds something,
                // so a panel taller than the budget sits alone in a column rather than leaving an
                // empty one before it. Example: with a 1548 budget, a column at 1400 and a
                // 200-high panel, 1600 > 1548, so a new column starts.
                bool exceedsColumn = currentColumn.Children.Count > 0
                    && currentColumnHeight + categoryHeight > columnAvailableHeight;
                if (exceedsColumn)
                {
                    currentColumn = CreateCompactColumn();
                    columns.Add(currentColumn);
                    currentColumnHeight = 0;
                }

                currentColumn.Children.Add(categoryPanel);
                currentColumnHeight += categoryHeight;
            }

            // Each packed column gets a fixed-width grid column in packing order.
            var columnsGrid = new Grid { ColumnSpacing = CompactColumnSpacing };
            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                columnsGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(CompactColumnWidth)
                });
                Grid.SetColumn(columns[columnIndex], columnIndex);
                columnsGrid.Children.Add(columns[columnIndex]);
            }

            var mainContent = new StackPanel();
            mainContent.Children.Add(title);
            mainContent.Children.Add(columnsGrid);

            // The width is both paddings plus the columns plus the gaps between them: three
            // columns give 32 + 1254 + 32 = 1318.
            double cardWidth = (CompactScreenshotPadding * 2)
                + (columns.Count * CompactColumnWidth)
                + ((columns.Count - 1) * CompactColumnSpacing);
            var compactElement = new Border
            {
                Background = CompactCanvasBrush,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(CompactScreenshotPadding),
                Width = cardWidth,
                Child = mainContent
            };

            // Calculate the actual height needed
            compactElement.Measure(new Size(cardWidth, double.PositiveInfinity));
            // The height is fixed to the measured size so the host Grid in
            // RenderCompactConfigToPngStream gets a finite Height.
            compactElement.Height = compactElement.DesiredSize.Height;
            // Arranging at the measured size gives the card a completed layout before the host
            // grid receives it.
            compactElement.Arrange(new Rect(0, 0, cardWidth, compactElement.DesiredSize.Height));

            return compactElement;
        }

        private static StackPanel CreateCompactColumn()
        {
            return new StackPanel { Width = CompactColumnWidth };
        }

        /// <summary>
        /// Builds a header with an accent bar on its left edge, followed by one card per setting in
        /// the order given.
        /// </summary>
        private StackPanel CreateCategoryPanel(string categoryName, IEnumerable<ConfigSetting> settings)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };

            // Category header
            panel.Children.Add(new Border
            {
                Background = CompactCategoryBrush,
                BorderBrush = CompactAccentBrush,
                BorderThickness = new Thickness(3, 0, 0, 0),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 0, 6),
                Padding = new Thickness(9, 6, 9, 6),
                Child = new TextBlock
                {
                    Text = categoryName,
                    FontSize = 14,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = CompactPrimaryTextBrush
                }
            });

            foreach (var setting in settings)
            {
                panel.Children.Add(CreateSettingBorder(setting));
            }

            return panel;
        }

        private Border CreateSettingBorder(ConfigSetting setting)
        {
            var grid = new Grid();
            // The two star columns split the row 2:1 between name and value. A column is 418 wide,
            // and the 10-unit side padding leaves 398, giving about 265 for the name and 133 for
            // the right-aligned value.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var keyText = new TextBlock
            {
                Text = setting.DisplayName,
                FontSize = 13,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = CompactPrimaryTextBrush
            };

            var valueText = new TextBlock
            {
                Text = setting.Value,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Right,
                Foreground = CompactSecondaryTextBrush
            };
            Grid.SetColumn(valueText, 1);

            grid.Children.Add(keyText);
            grid.Children.Add(valueText);

            return new Border
            {
                Background = CompactCardBrush,
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 0, 5),
                Padding = new Thickness(10, 8, 10, 8),
                Child = grid
            };
        }

        /// <summary>
        /// Alpha is fixed at 255, so every brush is opaque.
        /// </summary>
        private static SolidColorBrush CreateBrush(byte red, byte green, byte blue)
        {
            return new SolidColorBrush(Color.FromArgb(255, red, green, blue));
        }

        /// <summary>
        /// The returned stream stays open and belongs to the caller; both clipboard methods wrap it
        /// in a stream reference.
        /// </summary>
        private async Task<IRandomAccessStream> ConvertSoftwareBitmapToStream(SoftwareBitmap softwareBitmap)
        {
            var stream = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            encoder.SetSoftwareBitmap(softwareBitmap);
            await encoder.FlushAsync();
            return stream;
        }
    }
} 
