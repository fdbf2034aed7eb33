/*
 * Turns the settings into a PNG file. CaptureConfigScreenshot gathers the game's own display,
 * quality and engine values through GetGameSettings, then has ScreenshotService render either one
 * compact card or the given element. In the full mode, a separate card of game values is joined
 * beneath the element with StackVertically. The result is rewound and copied to a timestamped file
 * in the data folder's Screenshots folder, and any failure is logged and returned as (false, empty
 * path) instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using MineTec.Models;
using MineTec.Services.Logging;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace MineTec.Services
{
    /// <summary>
    /// Saves a screenshot of the settings as a PNG file in the data folder's Screenshots folder,
    /// rendered by ScreenshotService, with the game's own saved settings when they were found.
    /// </summary>
    public static class ViewShareService
    {
        // Of GameUserSettings.ini's main section only what describes the display is shown.
        private static readonly string[] DisplayKeys =
            ["ResolutionSizeX", "ResolutionSizeY", "FullscreenMode", "bUseVSync", "FrameRateLimit", "bUseDynamicResolution"];

        /// <summary>
        /// Compact renders the settings card at the given width; otherwise the element is captured
        /// at that width. The game's own settings join the card, or follow the element as a card of
        /// their own.
        /// </summary>
        public static async Task<(bool success, string imagePath)> CaptureConfigScreenshot(
            string displayName,
            List<ConfigSetting> settings,
            FrameworkElement element,
            bool compact,
            int width,
            object? gameConfig,
            object? engineConfig)
        {
            try
            {
                var screenshotService = new ScreenshotService();
                // The configs arrive as object, so anything that is not a section-to-key-to-value
                // dictionary becomes null here and adds no rows.
                var gameSettings = GetGameSettings(
                    gameConfig as Dictionary<string, Dictionary<string, string>>,
                    engineConfig as Dictionary<string, Dictionary<string, string>>);

                IRandomAccessStream png;
                if (compact)
                {
                    // In compact mode the app's rows come first and the game's rows follow in the
                    // same card, and the element is not used.
                    png = await screenshotService.RenderCompactConfigToPngStream(settings.Concat(gameSettings), displayName, width);
                }
                else
                {
                    png = await screenshotService.RenderElementToPngStream(element, width);
                    // With no game values the element image is saved alone, with no second decode
                    // and encode.
                    if (gameSettings.Count > 0)
                    {
                        var gameCard = await screenshotService.RenderCompactConfigToPngStream(gameSettings, $"{displayName} game settings");
                        png = await StackVertically(png, gameCard);
                    }
                }

                var folder = Path.Combine(PathService.GetDataPath(), "Screenshots");
                Directory.CreateDirectory(folder);
                // Each character not allowed in file names acts as a split point, so "A:B" becomes
                // "A_B" and "A::B" becomes "A__B".
                var safeName = string.Join("_", displayName.Split(Path.GetInvalidFileNameChars()));
                // The name carries the mode and the local time to the second, so saves made in
                // different seconds get different files.
                var imagePath = Path.Combine(folder, $"{safeName}_{(compact ? "compact" : "full")}_{DateTime.Now:yyyyMMdd_HHmmss}.png");

                // Rendering or encoding can leave the stream positioned at its end, and copying
                // starts from the current position, so without rewinding the file would be empty.
                png.Seek(0);
                using (var file = File.Create(imagePath))
                {
                    await png.AsStreamForRead().CopyToAsync(file);
                }
                return (true, imagePath);
            }
            catch (Exception ex)
            {
                LogService.LogInfo($"Could not save the settings screenshot: {ex.Message}");
                return (false, string.Empty);
            }
        }

        private static List<ConfigSetting> GetGameSettings(
            Dictionary<string, Dictionary<string, string>>? gameConfig,
            Dictionary<string, Dictionary<string, string>>? engineConfig)
        {
            // Rows are collected in a fixed order: display keys in DisplayKeys order, then every
            // quality group, then SystemSettings and ConsoleVariables from the engine config.
            var entries = new List<(string Category, string Key, string Value)>();
            if (gameConfig != null)
            {
                if (gameConfig.TryGetValue("/Script/Engine.GameUserSettings", out var userSettings))
                    entries.AddRange(DisplayKeys.Where(userSettings.ContainsKey).Select(key => ("Game display", key, userSettings[key])));
                if (gameConfig.TryGetValue("ScalabilityGroups", out var scalability))
                    entries.AddRange(scalability.Select(pair => ("Game quality", pair.Key, pair.Value)));
            }
            if (engineConfig != null)
            {
                foreach (var section in new[] { "SystemSettings", "ConsoleVariables" })
                {
                    if (engineConfig.TryGetValue(section, out var variables))
                        entries.AddRange(variables.Select(pair => ("Engine.ini", pair.Key, pair.Value)));
                }
            }

            return entries.Select(entry => new ConfigSetting { Key = entry.Key, Value = entry.Value, Category = entry.Category }).ToList();
        }

        /// <summary>
        /// One PNG under the other; the narrower one is left-aligned on a transparent background.
        /// </summary>
        private static async Task<IRandomAccessStream> StackVertically(params IRandomAccessStream[] pngs)
        {
            // Every image is decoded to the same Bgra8 premultiplied layout the encoder writes
            // below, so rows can be copied byte for byte.
            var images = new List<(uint Width, uint Height, byte[] Pixels)>();
            foreach (var png in pngs)
            {
                png.Seek(0);
                var decoder = await BitmapDecoder.CreateAsync(png);
                var pixels = await decoder.GetPixelDataAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Premultiplied,
                    new BitmapTransform(),
                    ExifOrientationMode.IgnoreExifOrientation,
                    ColorManagementMode.DoNotColorManage);
                images.Add((decoder.PixelWidth, decoder.PixelHeight, pixels.DetachPixelData()));
            }

            // Example: an 800x600 element and a 500x200 card give an 800x800 image, and the card's
            // rows land at rows 600 to 799, filling the first 2000 bytes of each 3200-byte row.
            var width = images.Max(image => image.Width);
            var height = (uint)images.Sum(image => image.Height);
            // A new array is all zero, which in premultiplied BGRA is fully transparent, so the
            // area right of a narrower image needs no filling.
            var stacked = new byte[width * height * 4];
            uint top = 0;
            foreach (var image in images)
            {
                for (uint row = 0; row < image.Height; row++)
                    Array.Copy(image.Pixels, row * image.Width * 4, stacked, (top + row) * width * 4, image.Width * 4);
                top += image.Height;
            }

            var result = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, result);
            // Written at 96 DPI; the stream is returned without rewinding, which the caller does
            // before reading.
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, width, height, 96, 96, stacked);
            await encoder.FlushAsync();
            return result;
        }
    }
}
