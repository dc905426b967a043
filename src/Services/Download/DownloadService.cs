/*
 * Fetches the chapter list and each chapter's detail manifest as JSON through the cache store,
 * downloads a manifest's files into a fresh temporary folder, and checks file and folder SHA-256
 * sums. GetManifestAsync and GetChapterDetailManifestAsync both go through GetJsonAsync, which
 * resolves the URL against the server base and turns any failure into null. DownloadChapterAsync
 * takes a ChapterInfo with the detail manifest fetched for it, streams each file, checks it
 * against its checksum and returns the folder path. VerifyDirectoryIntegrityAsync recomputes a
 * folder checksum from whatever files are on disk.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Welvedex.Core.Configuration;
using Welvedex.Infrastructure.Http;
using Welvedex.Models;

namespace Welvedex.Services.Download;

/// <summary>
/// Lit la liste des chapitres et leurs manifestes sur le serveur, et télécharge leurs fichiers.
/// URLs in the manifests are absolute or relative to ServerOptions.DefaultUrl.
/// </summary>
public class DownloadService : IDownloadService
{
    private const string HashPrefix = "sha256:";
    /// <summary>
    /// Web defaults match property names case-insensitively and camel-case them, so "manifestUrl"
    /// in the server's JSON fills ManifestUrl.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly JsonCacheStore _cacheStore;
    private readonly ServerOptions _serverOptions;
    private readonly ILogger<DownloadService> _logger;

    public DownloadService(HttpClient httpClient, JsonCacheStore cacheStore, IOptions<ServerOptions> serverOptions, ILogger<DownloadService> logger)
    {
        _httpClient = httpClient;
        _cacheStore = cacheStore;
        _serverOptions = serverOptions.Value;
        _logger = logger;
    }

    public Task<ChapterManifest?> GetManifestAsync(CancellationToken cancellationToken = default)
    {
        // ManifestFileName is resolved against DefaultUrl like any relative URL, and the fetched
        // text is reused for up to ChapterManifestCacheSeconds.
        return GetJsonAsync<ChapterManifest>(_serverOptions.ManifestFileName, _serverOptions.ChapterManifestCacheSeconds, cancellationToken);
    }

    public Task<ChapterDetailManifest?> GetChapterDetailManifestAsync(ChapterInfo chapterInfo, CancellationToken cancellationToken = default)
    {
        return GetJsonAsync<ChapterDetailManifest>(chapterInfo.ManifestUrl, _serverOptions.ChapterDetailManifestCacheSeconds, cancellationToken);
    }

    /// <summary>
    /// Downloads every file of the manifest from {chapter path}/{subFolder}/{file path} into a new
    /// temporary folder and returns it; null, with nothing left behind, on any failure.
    /// </summary>
    public async Task<string?> DownloadChapterAsync(ChapterInfo chapterInfo, ChapterDetailManifest detailManifest, string subFolder = "base", IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        // A new GUID on each call keeps repeated or parallel downloads of the same chapter from
        // sharing a folder.
        var targetDirectory = Path.Combine(Path.GetTempPath(), "Welvedex", $"Download_{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(targetDirectory);
            // The trailing separator stops the prefix test below from accepting a sibling such as
            // Download_abc2 when the folder is Download_abc.
            var root = Path.GetFullPath(targetDirectory) + Path.DirectorySeparatorChar;
            // The trailing slash makes the relative file path append instead of replacing the last
            // segment: for Path "chapters/chapter3" and subFolder "base", "data/a.bin" becomes
            // {server}/chapters/chapter3/base/data/a.bin.
            var folderUri = new Uri(ResolveUrl(chapterInfo.Path).TrimEnd('/') + "/" + subFolder + "/");
            // Progress is measured against the sizes the manifest declares, not Content-Length; a
            // total of 0 reports 0 until the final 100.
            var totalBytes = detailManifest.Files.Sum(file => file.Size);
            long receivedBytes = 0;
            progress?.Report(0);

            foreach (var file in detailManifest.Files)
            {
                // "\data\a.bin" becomes "data/a.bin"; a leading slash would make both Path.Combine
                // and the Uri join start from the root.
                var relativePath = file.Path.Replace('\\', '/').TrimStart('/');
                var targetPath = Path.GetFullPath(Path.Combine(targetDirectory, relativePath));
                // A path that resolves outside the temporary folder, such as "../x.bin", throws
                // before anything is written, and the catch below removes the folder.
                if (!targetPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Chemin invalide dans le manifest: {file.Path}");
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

                // ResponseHeadersRead lets the body stream through an 80 KB buffer instead of
                // being loaded whole. The explicit block closes the target file before the hash
                // below reopens it.
                using (var response = await _httpClient.GetAsync(new Uri(folderUri, relativePath), HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    response.EnsureSuccessStatusCode();
                    await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                    await using var target = File.Create(targetPath);
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        receivedBytes += read;
                        // Example: sizes 200 and 300 give a total of 500, so after 250 bytes this
                        // reports 50; Min caps the value at 100 when files are larger than
                        // declared.
                        progress?.Report(totalBytes > 0 ? Math.Min(100, receivedBytes * 100d / totalBytes) : 0);
                    }
                }

                // A file with no checksum is accepted as downloaded; the comparison ignores case
                // and an optional "sha256:" prefix.
                if (!string.IsNullOrWhiteSpace(file.Checksum) &&
                    !string.Equals(await HashFileAsync(targetPath, cancellationToken), StripPrefix(file.Checksum), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"Somme de contrôle invalide pour {file.Path}");
                }
            }

            progress?.Report(100);
            _logger.LogInformation("{Count} fichiers téléchargés pour {ChapterId}/{SubFolder}", detailManifest.Files.Count, chapterInfo.Id, subFolder);
            return targetDirectory;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Échec du téléchargement de {ChapterId}/{SubFolder}", chapterInfo.Id, subFolder);
            // Any failure, cancellation included, removes the partial folder; a failed delete is
            // ignored so that null is still returned.
            try { Directory.Delete(targetDirectory, true); } catch { }
            return null;
        }
    }

    /// <summary>
    /// The folder checksum is the SHA-256 of the UTF-8 text made of one line per file, in ordinal
    /// order of the '/'-separated relative path: "{relative path}:{file SHA-256 in lowercase hex}\n".
    /// </summary>
    public async Task<bool> VerifyDirectoryIntegrityAsync(string directoryPath, string expectedChecksum, CancellationToken cancellationToken = default)
    {
        // A missing folder fails the check instead of throwing.
        if (!Directory.Exists(directoryPath))
        {
            return false;
        }

        var lines = new StringBuilder();
        // Each line reads like "data/a.bin:9f…\n". Ordinal order puts "B.txt" before "a.txt", and
        // an empty folder hashes the empty string.
        var files = Directory.GetFiles(directoryPath, "*", SearchOption.AllDirectories)
            .Select(path => (Path: path, Relative: Path.GetRelativePath(directoryPath, path).Replace('\\', '/')))
            .OrderBy(file => file.Relative, StringComparer.Ordinal);
        foreach (var file in files)
        {
            lines.Append(file.Relative).Append(':').Append(await HashFileAsync(file.Path, cancellationToken)).Append('\n');
        }

        var actual = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(lines.ToString())));
        // The computed hex is uppercase and the expected value may carry the "sha256:" prefix, so
        // the prefix is stripped and case is ignored.
        return string.Equals(actual, StripPrefix(expectedChecksum), StringComparison.OrdinalIgnoreCase);
    }

    private async Task<T?> GetJsonAsync<T>(string url, int maxAgeSeconds, CancellationToken cancellationToken) where T : class
    {
        try
        {
            // Network, cache and parse failures, and cancellation, are logged and become null; a
            // JSON body of "null" also yields null.
            var json = await _cacheStore.GetStringAsync(_httpClient, ResolveUrl(url), maxAgeSeconds, cancellationToken);
            return JsonSerializer.Deserialize<T>(json, SerializerOptions);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Impossible de récupérer {Url}", url);
            return null;
        }
    }

    private string ResolveUrl(string url)
    {
        // The base gets a trailing slash so relative URLs append to it: with a base ending in
        // "/api", "chapters.json" lands under "api/" instead of replacing it. An absolute url
        // replaces the base entirely.
        var baseUrl = _serverOptions.DefaultUrl.EndsWith('/') ? _serverOptions.DefaultUrl : _serverOptions.DefaultUrl + "/";
        return new Uri(new Uri(baseUrl), url).ToString();
    }

    private static string StripPrefix(string checksum)
    {
        var value = checksum.Trim();
        // Surrounding whitespace is trimmed and a "sha256:" prefix in any case is removed; any
        // other value comes back trimmed.
        return value.StartsWith(HashPrefix, StringComparison.OrdinalIgnoreCase) ? value[HashPrefix.Length..] : value;
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        // Lowercase hex, the form the lines of the folder checksum use.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).ToLowerInvariant();
    }
}
