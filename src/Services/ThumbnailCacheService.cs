using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using MineTec.Models;

namespace MineTec.Services
{
    /// <summary>
    /// Keeps the game thumbnails that thumbnails_manifest.json on the update host lists in the data
    /// folder's Thumbnails folder, and points each game at its cached image.
    /// </summary>
    public class ThumbnailCacheService
    {
        private const string ManifestFileName = "thumbnails_manifest.json";

        private readonly HttpClient _httpClient;
        private readonly string _manifestUrl;
        private readonly string _manifestPath;
        private readonly string _cacheFolder;

        public ThumbnailCacheService()
        {
            _manifestUrl = (Environment.GetEnvironmentVariable("MINETEC_UPDATES_URL") ?? "https://updates.example/") + ManifestFileName;
            _manifestPath = Path.Combine(PathService.GetDataPath(), ManifestFileName);
            _cacheFolder = Path.Combine(PathService.GetDataPath(), "Thumbnails");
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "MineTec");
        }

        /// <summary>
        /// Brings the cache up to date and sets ThumbnailPath (a file URI) of each game whose key
        /// has a cached image; other games keep the bundled image. Offline, the saved manifest
        /// still vouches for the cached files. Games are changed on the caller's context, so call
        /// it from the UI thread. Only cancellation throws.
        /// </summary>
        public async Task SyncAsync(IEnumerable<Game> games, CancellationToken cancellationToken = default)
        {
            var manifest = await DownloadManifestAsync(cancellationToken) ?? LoadSavedManifest();
            if (manifest == null)
                return;

            var cached = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in manifest.thumbnails)
            {
                if (string.IsNullOrEmpty(entry.filename))
                    continue;
                var localPath = Path.Combine(_cacheFolder, Path.GetFileName(entry.filename));
                if (HasHash(localPath, entry.sha256) || await DownloadImageAsync(entry, localPath, cancellationToken))
                    cached[Path.GetFileNameWithoutExtension(entry.filename)] = new Uri(localPath).AbsoluteUri;
            }

            foreach (var game in games)
            {
                if (game.Name != null && cached.TryGetValue(game.Name, out var uri))
                    game.ThumbnailPath = uri;
            }
        }

        private async Task<ThumbnailManifest?> DownloadManifestAsync(CancellationToken cancellationToken)
        {
            try
            {
                var json = await _httpClient.GetStringAsync(_manifestUrl, cancellationToken);
                var manifest = JsonSerializer.Deserialize<ThumbnailManifest>(json);
                if (manifest == null)
                    return null;
                Directory.CreateDirectory(Path.GetDirectoryName(_manifestPath)!);
                await File.WriteAllTextAsync(_manifestPath, json, cancellationToken);
                return manifest;
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                return null;
            }
        }

        private ThumbnailManifest? LoadSavedManifest()
        {
            try
            {
                return File.Exists(_manifestPath) ? JsonSerializer.Deserialize<ThumbnailManifest>(File.ReadAllText(_manifestPath)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the image only when its bytes match the manifest's digest, so a bad download
        /// never replaces anything.
        /// </summary>
        private async Task<bool> DownloadImageAsync(ThumbnailEntry entry, string localPath, CancellationToken cancellationToken)
        {
            try
            {
                var bytes = await _httpClient.GetByteArrayAsync(entry.url, cancellationToken);
                if (!MatchesHash(bytes, entry.sha256))
                    return false;
                Directory.CreateDirectory(_cacheFolder);
                await File.WriteAllBytesAsync(localPath, bytes, cancellationToken);
                return true;
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                return false;
            }
        }

        private static bool HasHash(string path, string sha256)
        {
            try
            {
                return File.Exists(path) && MatchesHash(File.ReadAllBytes(path), sha256);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool MatchesHash(byte[] bytes, string sha256) =>
            Convert.ToHexString(SHA256.HashData(bytes)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lowercase property names match the JSON keys as written, so renaming them changes
    /// deserialization.
    /// </summary>
    public class ThumbnailManifest
    {
        public List<ThumbnailEntry> thumbnails { get; set; } = new();
    }

    public class ThumbnailEntry
    {
        public string filename { get; set; }
        public string url { get; set; }
        public long size { get; set; }
        /// <summary>
        /// Hex digest of the file, compared against a downloaded copy.
        /// </summary>
        public string sha256 { get; set; }
        public string updated { get; set; }
    }
}
