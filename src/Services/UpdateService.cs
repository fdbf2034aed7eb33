/*
 * Keeps a local data folder in step with files published under one base URL, and finds, downloads
 * and starts newer app installers. Most remote files have a check method and an update method. The
 * check reads only response headers and compares Last-Modified with the local file's write time.
 * The update downloads the file, sometimes parses it as a test, and overwrites the cached copy.
 * Manifests do both steps in one call, stamp the remote time onto the file and raise
 * ManifestUpdated. All methods share one HttpClient that has no timeout of its own; each call
 * links the caller's token to its own deadline, turns failures into false or null, and lets
 * cancellation escape.
 */
using MineTec.Models;
using System.Net.Http;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Diagnostics;
using MineTec.Services.Initialization;

namespace MineTec.Services;

/// <summary>
/// The only state is the shared client, the base URL and the IsInitialized flag; no method caches
/// downloaded content in memory.
/// </summary>
public class UpdateService : IInitializableService
{
    /// <summary>
    /// A single client is reused for every request, so the default headers set in the constructor
    /// go out with every call, the installer download included.
    /// </summary>
    private readonly HttpClient _httpClient;
    public bool IsInitialized { get; private set; }
    private readonly string _s3BaseUrl;
    /// <summary>
    /// Recomputed on each access; the update methods add a "?t=" query to it, but the local file
    /// name stays "gamedata.json".
    /// </summary>
    private string _gameDataUrl => _s3BaseUrl + "gamedata.json";
    private string _gamesTableUrl => _s3BaseUrl + "GAMES_TABLE.html";
    private string _versionUrl => _s3BaseUrl + "version.json";
    private string _descriptionOverridesUrl => _s3BaseUrl + "description_overrides.json";
    private string _nameOverridesUrl => _s3BaseUrl + "name_overrides.json";
    private string _uiCategoriesUrl => _s3BaseUrl + "ui_categories.json";
    private string _faqUrl => _s3BaseUrl + "faq.json";

    // Default manifest file names
    private readonly string _modsManifestFile = "mods_manifest.json";
    /// <summary>
    /// Each name serves as both the path under the base URL and the file name in the local data
    /// folder.
    /// </summary>
    private readonly string _addonsManifestFile = "addons_manifest.json";

    /// <summary>
    /// Raised with the manifest file name, such as "mods_manifest.json", only after
    /// DownloadManifest has written that file and set its time; a skipped, up-to-date manifest
    /// raises nothing.
    /// </summary>
    public event Action<string>? ManifestUpdated;

    // Maximum wall-clock time any single manifest/metadata HTTP round-trip may take
    // before being cancelled. Keeps a stalled CloudFront connection from hanging
    // startup or the update-check flyout indefinitely. Large downloads use a
    // separate, longer per-call timeout.
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The URL and client are fixed at construction; changing MINETEC_UPDATES_URL later has no
    /// effect on an existing instance.
    /// </summary>
    public UpdateService()
    {
        // The update host is a setting (with a trailing slash), so a local server can stand in for it.
        _s3BaseUrl = Environment.GetEnvironmentVariable("MINETEC_UPDATES_URL") ?? "https://updates.example/";
        // The client is created here and never disposed by this class.
        _httpClient = new HttpClient();
        // Every call sets its own ceiling; the client's default 100 s would cut the installer
        // download short of its 5 minutes.
        _httpClient.Timeout = Timeout.InfiniteTimeSpan;
        // Like the Cache-Control header below, this becomes a default request header and is sent
        // on every request.
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "MineTec");
        // Disable all caching at the HTTP client level for update checks
        _httpClient.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
        {
            NoCache = true
        };
    }

    /// <summary>
    /// Does no I/O; it only sets the flag. An already-cancelled token throws before the flag is
    /// set, so IsInitialized stays false.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Throws OperationCanceledException, so a cancelled start never reports the service as
        // ready.
        cancellationToken.ThrowIfCancellationRequested();
        IsInitialized = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends a GET but awaits only the headers, and the using declaration disposes the response
    /// without reading the body. It returns true when there is no local copy or the remote time is
    /// later than the local write time. That write time is the moment UpdateGameData wrote the
    /// file, so after an update the check stays false until the server's file changes again: remote
    /// 09:00, downloaded 09:05, and 09:00 &gt; 09:05 is false.
    /// </summary>
    public async Task<bool> CheckForGameDataUpdate(CancellationToken cancellationToken = default)
    {
        // Fail-closed: any network/parse failure means "no update".
        try
        {
            // A linked source cancels when either the caller's token fires or the 10-second
            // deadline passes.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(RequestTimeout);

            // Add cache-busting timestamp query parameter
            string urlWithCacheBust = $"{_gameDataUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";

            // Check Last-Modified header
            using var response = await _httpClient.GetAsync(urlWithCacheBust, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token);
            // A missing or failed remote answer counts as "no update", even when there is no local
            // copy.
            if (!response.IsSuccessStatusCode) return false;

            var remoteLastModified = response.Content.Headers.LastModified?.DateTime;
            // Without a Last-Modified header there is nothing to compare, so the cached file is
            // kept.
            if (!remoteLastModified.HasValue) return false;

            var localPath = GetLocalGameDataPath();
            // A first run with no cached file always asks for a download, provided the server
            // answered with a timestamp.
            if (!File.Exists(localPath)) return true;

            var localLastModified = File.GetLastWriteTimeUtc(localPath);
            return remoteLastModified.Value > localLastModified;
        }
        catch (OperationCanceledException)
        {
            // The deadline from timeoutCts also surfaces as OperationCanceledException, so a
            // stalled request escapes to the caller like a user cancellation instead of becoming
            // false.
            throw;
        }
        catch
        {
            return false; // treat as up-to-date; try again next check
        }
    }

    /// <summary>
    /// Follows the same steps as CheckForGameDataUpdate for description_overrides.json, comparing
    /// against the file UpdateDescriptionOverrides writes.
    /// </summary>
    public async Task<bool> CheckForDescriptionOverridesUpdate(CancellationToken cancellationToken = default)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(RequestTimeout);

            string urlWithCacheBust = $"{_descriptionOverridesUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";

            using var response = await _httpClient.GetAsync(urlWithCacheBust, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token);
            if (!response.IsSuccessStatusCode) return false;

            var remoteLastModified = response.Content.Headers.LastModified?.DateTime;
            if (!remoteLastModified.HasValue) return false;

            var localPath = GetLocalDescriptionOverridesPath();
            if (!File.Exists(localPath)) return true;

            var localLastModified = File.GetLastWriteTimeUtc(localPath);
            return remoteLastModified.Value > localLastModified;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Follows the same header-only comparison for name_overrides.json, inlining the local
    /// write-time read.
    /// </summary>
    public async Task<bool> CheckForNameOverridesUpdate(CancellationToken cancellationToken = default)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(RequestTimeout);

            string urlWithCacheBust = $"{_nameOverridesUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";

            using var response = await _httpClient.GetAsync(urlWithCacheBust, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token);
            if (!response.IsSuccessStatusCode) return false;

            var remoteLastModified = response.Content.Headers.LastModified?.DateTime;
            if (!remoteLastModified.HasValue) return false;

            var localPath = GetLocalNameOverridesPath();
            if (!File.Exists(localPath)) return true;

            return remoteLastModified.Value > File.GetLastWriteTimeUtc(localPath);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Mirrors CheckForNameOverridesUpdate for ui_categories.json (option→tab
    /// mapping). A stale mapping is purely cosmetic, so fail-closed ("no
    /// update") is the right bias.
    /// </summary>
    public async Task<bool> CheckForUiCategoriesUpdate(CancellationToken cancellationToken = default)
    {
        // Like the other checks, returns true with no local file only when the server sent a
        // Last-Modified header.
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(RequestTimeout);

            string urlWithCacheBust = $"{_uiCategoriesUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";

            using var response = await _httpClient.GetAsync(urlWithCacheBust, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token);
            if (!response.IsSuccessStatusCode) return false;

            var remoteLastModified = response.Content.Headers.LastModified?.DateTime;
            if (!remoteLastModified.HasValue) return false;

            var localPath = GetLocalUiCategoriesPath();
            if (!File.Exists(localPath)) return true;

            var localLastModified = File.GetLastWriteTimeUtc(localPath);
            return remoteLastModified.Value > localLastModified;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the downloaded body exactly as received, without parsing it, replacing any earlier
    /// copy. The new write time is what CheckForGameDataUpdate later compares against.
    /// </summary>
    public async Task<bool> UpdateGameData(CancellationToken cancellationToken = default)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(RequestTimeout);

            // Add cache-busting timestamp query parameter
            string urlWithCacheBust = $"{_gameDataUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";

            // GetStringAsync throws on a non-success status; the catch below turns that into
            // false, and the cached file is left untouched.
            var json = await _httpClient.GetStringAsync(urlWithCacheBust, timeoutCts.Token);
            var localPath = GetLocalGameDataPath();
            // CreateDirectory does nothing if the folder already exists, so the first download
            // also creates the data folder.
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            // The same linked token covers the disk write, so the 10-second budget spans both the
            // download and the save.
            await File.WriteAllTextAsync(localPath, json, timeoutCts.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Fetches description_overrides.json and writes it only after a trial parse succeeds.
    /// </summary>
    public async Task<bool> UpdateDescriptionOverrides(CancellationToken cancellationToken = default)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(RequestTimeout);

            string urlWithCacheBust = $"{_descriptionOverridesUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            var json = await _httpClient.GetStringAsync(urlWithCacheBust, timeoutCts.Token);

            var parseOptions = new JsonSerializerOptions { AllowTrailingCommas = true };
            // The result is discarded; the call exists only to throw JsonException on a malformed
            // body, which skips the write below. AllowTrailingCommas lets {"a":"b",} through.
            JsonSerializer.Deserialize<Dictionary<string, string>>(json, parseOptions);

            var localPath = GetLocalDescriptionOverridesPath();
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            await File.WriteAllTextAsync(localPath, json, timeoutCts.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Same as UpdateDescriptionOverrides, with the extra null check below before writing.
    /// </summary>
    public async Task<bool> UpdateNameOverrides(CancellationToken cancellationToken = default)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(RequestTimeout);

            string urlWithCacheBust = $"{_nameOverridesUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            var json = await _httpClient.GetStringAsync(urlWithCacheBust, timeoutCts.Token);

            var parseOptions = new JsonSerializerOptions { AllowTrailingCommas = true };
            // A body of literal null parses without throwing and yields null, which the next line
            // catches.
            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(json, parseOptions);
            // Reject a blank/garbage document rather than overwriting the cached copy with nothing.
            if (parsed == null) return false;

            var localPath = GetLocalNameOverridesPath();
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            await File.WriteAllTextAsync(localPath, json, timeoutCts.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Downloads ui_categories.json. Deserializes into the expected
    /// Dictionary&lt;string,List&lt;string&gt;&gt; before writing so a
    /// malformed document is rejected rather than overwriting the cached copy.
    /// </summary>
    public async Task<bool> UpdateUiCategories(CancellationToken cancellationToken = default)
    {
        // The expected shape maps each key to a list of strings, for example
        // {"Graphics":["a","b"]}; a string where a list belongs throws, and the method returns
        // false.
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(RequestTimeout);

            string urlWithCacheBust = $"{_uiCategoriesUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            var json = await _httpClient.GetStringAsync(urlWithCacheBust, timeoutCts.Token);

            var parseOptions = new JsonSerializerOptions { AllowTrailingCommas = true };
            // The parsed result is thrown away; only the exception matters.
            JsonSerializer.Deserialize<Dictionary<string, List<string>>>(json, parseOptions);

            var localPath = GetLocalUiCategoriesPath();
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            await File.WriteAllTextAsync(localPath, json, timeoutCts.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The same header-only comparison for faq.json, against the copy UpdateFaq writes.
    /// </summary>
    public async Task<bool> CheckForFaqUpdate(CancellationToken cancellationToken = default)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(RequestTimeout);

            string urlWithCacheBust = $"{_faqUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";

            using var response = await _httpClient.GetAsync(urlWithCacheBust, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token);
            if (!response.IsSuccessStatusCode) return false;

            var remoteLastModified = response.Content.Headers.LastModified?.DateTime;
            if (!remoteLastModified.HasValue) return false;

            var localPath = GetLocalFaqPath();
            if (!File.Exists(localPath)) return true;

            var localLastModified = File.GetLastWriteTimeUtc(localPath);
            return remoteLastModified.Value > localLastModified;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Downloads faq.json and writes it only if it parses as a list of FaqEntry.
    /// </summary>
    public async Task<bool> UpdateFaq(CancellationToken cancellationToken = default)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(RequestTimeout);

            string urlWithCacheBust = $"{_faqUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            var json = await _httpClient.GetStringAsync(urlWithCacheBust, timeoutCts.Token);

            // Sanity-parse before overwriting the cached file so a malformed
            // document is rejected rather than wiping the cache.
            var parseOptions = new JsonSerializerOptions { AllowTrailingCommas = true, PropertyNameCaseInsensitive = true };
            _ = JsonSerializer.Deserialize<List<FaqEntry>>(json, parseOptions);

            var localPath = GetLocalFaqPath();
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            await File.WriteAllTextAsync(localPath, json, timeoutCts.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Downloads the remote games table HTML and saves it under DataPath().
    /// The table is always downloaded, with no Last-Modified check.
    /// </summary>
    public async Task<bool> UpdateGamesTable(CancellationToken cancellationToken = default)
    {
        // The HTML is not parsed, so any successful response body replaces the cached table.
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(RequestTimeout);

            string urlWithCacheBust = $"{_gamesTableUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            var html = await _httpClient.GetStringAsync(urlWithCacheBust, timeoutCts.Token);
            var localPath = GetLocalGamesTablePath();
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            await File.WriteAllTextAsync(localPath, html, timeoutCts.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Both manifest calls are awaited before the &amp;&amp; is evaluated, so the addons manifest
    /// is still processed when the mods one fails. They run one after the other, and the result is
    /// true only if each one was current or downloaded.
    /// </summary>
    public async Task<bool> UpdateManifests(CancellationToken cancellationToken = default)
    {
        bool modsSuccess = await UpdateManifestIfNeeded(_modsManifestFile, cancellationToken);
        bool addonsSuccess = await UpdateManifestIfNeeded(_addonsManifestFile, cancellationToken);
        return modsSuccess && addonsSuccess;
    }

    /// <summary>
    /// With no local file it downloads straight away; otherwise a HEAD request decides whether to
    /// download.
    /// </summary>
    private async Task<bool> UpdateManifestIfNeeded(string manifestFile, CancellationToken cancellationToken = default)
    {
        try
        {
            var localPath = GetLocalManifestPath(manifestFile);

            if (File.Exists(localPath))
            {
                if (!await CheckManifestNeedsUpdate(manifestFile, localPath, cancellationToken))
                {
                    // An up-to-date manifest counts as success even though nothing was fetched.
                    return true;
                }
            }

            return await DownloadManifest(manifestFile, localPath, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike the public checks, this one leans toward downloading: a failed status, a missing
    /// header or an error all return true, so an uncertain state leads to a fresh copy.
    /// </summary>
    private async Task<bool> CheckManifestNeedsUpdate(string manifestFile, string localPath, CancellationToken cancellationToken)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(RequestTimeout);

            string manifestUrl = _s3BaseUrl + manifestFile;
            // The HEAD request carries no "?t=" query, unlike the download that may follow.
            using var request = new HttpRequestMessage(HttpMethod.Head, manifestUrl);
            var response = await _httpClient.SendAsync(request, timeoutCts.Token);

            if (!response.IsSuccessStatusCode)
                return true;

            // UtcDateTime turns the header into a UTC DateTime, matching GetLastWriteTimeUtc
            // below.
            var remoteLastModified = response.Content.Headers.LastModified?.UtcDateTime;
            if (!remoteLastModified.HasValue)
                return true;

            var localLastModified = File.GetLastWriteTimeUtc(localPath);
            // DownloadManifest copies the server time onto the file, so an unchanged manifest
            // compares equal. The extra second means remote 12:00:00 against local 12:00:00 gives
            // 12:00:00 > 12:00:01, which is false, so there is no download; remote 12:00:05 gives
            // true.
            return remoteLastModified.Value > localLastModified.AddSeconds(1);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Downloads the manifest from S3 and saves it to local storage,
    /// preserving the Last-Modified timestamp from the S3 response
    /// so subsequent update checks compare correctly.
    /// </summary>
    private async Task<bool> DownloadManifest(string manifestFile, string manifestPath, CancellationToken cancellationToken)
    {
        // Any failure before or during the write returns false, and ManifestUpdated is not raised.
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(RequestTimeout);

            // Add cache-busting timestamp query parameter to prevent CDN caching
            string urlWithCacheBust = $"{_s3BaseUrl}{manifestFile}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            // Without ResponseHeadersRead, GetAsync buffers the whole body before returning, so
            // the read below comes from memory.
            var response = await _httpClient.GetAsync(urlWithCacheBust, timeoutCts.Token);
            // Throws on a non-success status, which leads to the false branch without touching the
            // local file.
            response.EnsureSuccessStatusCode();

            var manifestContent = await response.Content.ReadAsStringAsync(timeoutCts.Token);

            Directory.CreateDirectory(Path.GetDirectoryName(manifestPath)!);
            await File.WriteAllTextAsync(manifestPath, manifestContent, timeoutCts.Token);

            // This must come after the write, because writing resets the file time to now. Copying
            // the server's time is what lets CheckManifestNeedsUpdate compare like with like;
            // without the header, the file keeps its write time.
            var s3LastModified = response.Content.Headers.LastModified?.UtcDateTime;
            if (s3LastModified.HasValue)
                File.SetLastWriteTimeUtc(manifestPath, s3LastModified.Value);

            // Handlers run synchronously here. An exception from a handler is caught below and
            // turns the result into false, even though the file is already saved.
            ManifestUpdated?.Invoke(manifestFile);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Every cached file sits directly in PathService.GetDataPath(), under the same name it has on
    /// the server.
    /// </summary>
    private string GetLocalGameDataPath()
    {
        return Path.Combine(PathService.GetDataPath(), "gamedata.json");
    }

    private string GetLocalDescriptionOverridesPath()
    {
        return Path.Combine(PathService.GetDataPath(), "description_overrides.json");
    }

    private string GetLocalNameOverridesPath()
    {
        return Path.Combine(PathService.GetDataPath(), "name_overrides.json");
    }

    private string GetLocalUiCategoriesPath()
    {
        return Path.Combine(PathService.GetDataPath(), "ui_categories.json");
    }

    private string GetLocalFaqPath()
    {
        return Path.Combine(PathService.GetDataPath(), "faq.json");
    }

    /// <summary>
    /// Public and static, so callers can find the cached games table without an instance of this
    /// service.
    /// </summary>
    public static string GetLocalGamesTablePath()
    {
        return Path.Combine(PathService.GetDataPath(), "GAMES_TABLE.html");
    }

    /// <summary>
    /// Gets the full local path for a manifest file in DataPath()
    /// </summary>
    private string GetLocalManifestPath(string manifestFile)
    {
        return Path.Combine(PathService.GetDataPath(), manifestFile);
    }

    /// <summary>
    /// Checks the remote version.json for a newer app version.
    /// Returns the VersionInfo if an update is available, null otherwise.
    /// </summary>
    public async Task<VersionInfo?> CheckForAppUpdate(CancellationToken cancellationToken = default)
    {
        // Any error other than cancellation (network failure, bad JSON, an unparseable version
        // string) yields null, the same answer as "no update".
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(RequestTimeout);

            // Add cache-busting timestamp query parameter
            string urlWithCacheBust = $"{_versionUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";

            // The body is read as a whole string, then matched to VersionInfo properties
            // regardless of key case.
            var json = await _httpClient.GetStringAsync(urlWithCacheBust, timeoutCts.Token);
            var versionInfo = JsonSerializer.Deserialize<VersionInfo>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (versionInfo == null)
                return null;

            // The running version comes from this assembly's own metadata.
            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
            // Version.Parse throws on a null or malformed string, and the catch below turns that
            // into null.
            var remoteVersion = Version.Parse(versionInfo.Version);

            return remoteVersion > currentVersion ? versionInfo : null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Downloads the installer from the given URL to the specified path.
    /// </summary>
    public async Task<bool> DownloadInstaller(string url, string savePath, CancellationToken cancellationToken = default)
    {
        // Unlike the metadata calls, this uses the URL as given, with no "?t=" query, though the
        // default headers still apply.
        try
        {
            // Installers are large - use a generous per-call ceiling (5 min) instead
            // of the 10 s metadata timeout so a slow-but-progressing download isn't
            // killed prematurely.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 5-minute ceiling covers both the buffered download in GetAsync and the copy to
            // disk, because both use this token.
            timeoutCts.CancelAfter(TimeSpan.FromMinutes(5));

            var response = await _httpClient.GetAsync(url, timeoutCts.Token);
            // A non-success status throws here, before any directory or file is created.
            response.EnsureSuccessStatusCode();

            Directory.CreateDirectory(Path.GetDirectoryName(savePath)!);

            // FileMode.Create truncates an existing file at savePath, so a repeated download
            // replaces the old installer.
            await using var fileStream = new FileStream(savePath, FileMode.Create);
            await response.Content.CopyToAsync(fileStream, timeoutCts.Token);

            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Launches the installer and prepares for exit.
    /// </summary>
    public void LaunchInstaller(string installerPath)
    {
        // The shell opens the file, and the method returns at once without waiting; a launch
        // failure is not caught here and reaches the caller.
        Process.Start(new ProcessStartInfo
        {
            FileName = installerPath,
            UseShellExecute = true // Let Windows handle launching
        });
    }
}
