using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using MineTec.Models;

namespace MineTec.Services
{
    /// <summary>
    /// Reads the mod and add-on manifests from the CDN and downloads archives to temporary files.
    /// </summary>
    public class S3ModService
    {
        private readonly HttpClient _httpClient;
        private const string CloudFrontBase = "https://cdn.example";

        /// <summary>
        /// The host of the manifests and downloads: MINETEC_CDN_URL when set (read per instance),
        /// otherwise the CDN.
        /// </summary>
        public string CdnUrl { get; } = Environment.GetEnvironmentVariable("MINETEC_CDN_URL")?.TrimEnd('/') ?? CloudFrontBase;

        public S3ModService()
        {
            _httpClient = new HttpClient();
            // Without this, HttpClient's default 100-second timeout would abort long archive
            // downloads. Cancellation is then left to the caller's token.
            _httpClient.Timeout = Timeout.InfiniteTimeSpan; // For large files
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "MineTec/1.0");
        }

        /// <summary>
        /// Never throws. Any network, parse or missing-property error yields an empty list, so an
        /// empty result may also mean a failure.
        /// </summary>
        public async Task<List<ModVersion>> GetAvailableModsAsync(string gameKey, bool isAddon = false)
        {
            try
            {
                // Add-ons and mods come from separate manifests with the same shape.
                var manifestName = isAddon ? "addons_manifest" : "mods_manifest";
                var manifestUrl = $"{CdnUrl}/{manifestName}.json";
                var json = await _httpClient.GetStringAsync(manifestUrl);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Filter the manifest's files to this game's archives and
                // shape them into ModVersion objects for the UI.
                return root.GetProperty("files")
                           .EnumerateArray()
                           .Where(file =>
                           {
                               var filename = file.GetProperty("filename").GetString() ?? "";
                               // A file is kept only when its name contains both the game key and
                               // "Ultra", ignoring case. An empty game key matches every "Ultra"
                               // file.
                               return filename.Contains(gameKey, StringComparison.OrdinalIgnoreCase) &&
                                      filename.Contains("Ultra", StringComparison.OrdinalIgnoreCase);
                           })
                           .Select(file => new ModVersion
                           {
                               FileName = file.GetProperty("filename").GetString() ?? "",
                               DownloadUrl = file.GetProperty("url").GetString() ?? "",
                               GameKey = gameKey,
                               LastModified = DateTime.Parse(file.GetProperty("updated").GetString() ?? DateTime.MinValue.ToString()),
                               Size = file.GetProperty("size").GetInt64(),
                               Description = file.TryGetProperty("description", out var description) ? description.GetString() : null,
                               Version = ExtractVersionFromFileName(file.GetProperty("filename").GetString() ?? "")
                           })
                           .OrderByDescending(m => m.LastModified)
                           .ToList();
            }
            catch (Exception)
            {
                return new List<ModVersion>();
            }
        }

        /// <summary>
        /// Downloads a mod archive from the CDN into a temporary file.
        /// The caller must extract the file and delete it.
        /// </summary>
        /// <param name="mod">The mod archive to download.</param>
        /// <param name="progress">Optional progress reporter (downloaded / total bytes).</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>The full path of the temporary archive file.</returns>
        public async Task<string> DownloadModToFileAsync(
            ModVersion mod,
            IProgress<ArchiveTransferProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // A GUID name keeps parallel downloads from colliding in the shared temp folder.
            var tempFile = Path.Combine(Path.GetTempPath(), $"umm_download_{Guid.NewGuid()}.tmp");

            try
            {
                // FileShare.None keeps other processes out of the file until it is complete. The
                // buffer is 81920 bytes.
                using var fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 81920);
                // mod.Size from the manifest is passed along as the expected total for progress
                // reporting.
                await ArchiveDownload.CopyToAsync(_httpClient, mod.DownloadUrl, fileStream, mod.Size, progress, cancellationToken);
                return tempFile;
            }
            catch
            {
                // Best-effort cleanup of the partial/temp file on any failure or cancellation.
                try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
                // The original exception, including cancellation, is rethrown after cleanup.
                throw;
            }
        }

        /// <summary>
        /// Takes the first "_" or "-" separated part that starts with a lowercase "v" followed by
        /// more text. For example, "Game_Ultra_v1.0.9-beta.zip" gives "1.0.9". The "-beta" suffix
        /// is dropped because "-" also splits.
        /// </summary>
        private string ExtractVersionFromFileName(string fileName)
        {
            // Extract version from patterns like "v1.0.8", "v1.0.9-beta", etc.
            var parts = Path.GetFileNameWithoutExtension(fileName).Split('_', '-');
            foreach (var part in parts)
            {
                if (part.StartsWith("v") && part.Length > 1)
                {
                    return part.Substring(1); // Remove 'v' prefix
                }
            }
            return "Unknown";
        }
    }
} 
