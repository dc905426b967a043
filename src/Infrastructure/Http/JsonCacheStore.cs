/*
 * Fetches JSON over HTTP and keeps a copy of each response on disk so repeat calls can skip or
 * shorten the request. GetStringAsync either goes straight to the network when the cache is off,
 * or hashes the URL into a file key. It then answers from disk while the entry is fresh, or sends
 * a conditional GET and rewrites the entry. ClearCacheAsync deletes the whole cache folder. Both
 * methods share the cache directory and one semaphore, so a clear never overlaps a read or write
 * of entries.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Welvedex.Core.Configuration;

namespace Welvedex.Infrastructure.Http;

/// <summary>
/// Cache disque des JSON récupérés. Each URL keeps its body and its CacheMetadata in two files
/// named by the SHA-256 of the URL. Every await uses ConfigureAwait(false), because App blocks on
/// ClearCacheAsync with .Result on the UI thread.
/// </summary>
public sealed class JsonCacheStore
{
    private readonly string _cacheDirectory;
    private readonly ServerOptions _serverOptions;
    private readonly ILogger<JsonCacheStore> _logger;
    /// <summary>
    /// One permit serialises every cache operation, so fetches of different URLs also wait on each
    /// other, network time included.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public JsonCacheStore(IOptions<PathsOptions> pathsOptions, IOptions<ServerOptions> serverOptions, ILogger<JsonCacheStore> logger)
    {
        // A relative CacheDirectory is resolved against the program folder; an absolute one is
        // kept as is by Path.Combine.
        _cacheDirectory = Path.Combine(AppContext.BaseDirectory, pathsOptions.Value.CacheDirectory);
        _serverOptions = serverOptions.Value;
        _logger = logger;
    }

    /// <summary>
    /// Returns the body at url. With the cache on, an entry younger than maxAgeSeconds answers
    /// without a request, and an older one is revalidated with its ETag and Last-Modified; a 304
    /// keeps the body and renews FetchedAtUtc. An HTTP error throws HttpRequestException.
    /// </summary>
    public async Task<string> GetStringAsync(HttpClient httpClient, string url, int maxAgeSeconds, CancellationToken cancellationToken = default)
    {
        // With the cache off, the lock is not taken and no file is read or written.
        if (!_serverOptions.EnableHttpCache)
        {
            return await httpClient.GetStringAsync(url, cancellationToken).ConfigureAwait(false);
        }

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The key is 64 lowercase hex characters, so any URL maps to a valid file name.
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
            var bodyPath = Path.Combine(_cacheDirectory, key + ".json");
            var metadataPath = Path.Combine(_cacheDirectory, key + ".meta.json");

            CacheMetadata? metadata = null;
            // An entry counts only when both files exist; a body without metadata is refetched
            // without conditional headers.
            if (File.Exists(bodyPath) && File.Exists(metadataPath))
            {
                metadata = JsonSerializer.Deserialize<CacheMetadata>(await File.ReadAllTextAsync(metadataPath, cancellationToken).ConfigureAwait(false));
            }

            // For example, an entry fetched 100 s ago with maxAgeSeconds 300 is served from disk;
            // with maxAgeSeconds 0 or less, it is always revalidated.
            if (metadata != null && DateTimeOffset.UtcNow - metadata.FetchedAtUtc < TimeSpan.FromSeconds(maxAgeSeconds))
            {
                _logger.LogDebug("Cache HTTP frais pour {Url}", url);
                return await File.ReadAllTextAsync(bodyPath, cancellationToken).ConfigureAwait(false);
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // A server that sent no ETag is stored as an empty string, so no If-None-Match is
            // added.
            if (metadata != null && !string.IsNullOrEmpty(metadata.ETag))
            {
                request.Headers.IfNoneMatch.Add(EntityTagHeaderValue.Parse(metadata.ETag));
            }
            if (metadata?.LastModifiedUtc != null)
            {
                request.Headers.IfModifiedSince = metadata.LastModifiedUtc;
            }

            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            string body;
            // A 304 without stored metadata falls to the else branch, where
            // EnsureSuccessStatusCode throws because 304 is not a 2xx status.
            if (metadata != null && response.StatusCode == HttpStatusCode.NotModified)
            {
                _logger.LogDebug("Cache HTTP revalidé (304) pour {Url}", url);
                body = await File.ReadAllTextAsync(bodyPath, cancellationToken).ConfigureAwait(false);
                metadata = metadata with { FetchedAtUtc = DateTimeOffset.UtcNow };
            }
            else
            {
                response.EnsureSuccessStatusCode();
                body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                metadata = new CacheMetadata(
                    DateTimeOffset.UtcNow,
                    response.Headers.ETag?.ToString() ?? string.Empty,
                    response.Content.Headers.LastModified);
                // The directory is created before the first body write; the 304 path needs no
                // creation because the body was just read from it.
                Directory.CreateDirectory(_cacheDirectory);
                await File.WriteAllTextAsync(bodyPath, body, cancellationToken).ConfigureAwait(false);
            }

            // Metadata is written last on both paths, so the new FetchedAtUtc is saved only after
            // the body is in place.
            await File.WriteAllTextAsync(metadataPath, JsonSerializer.Serialize(metadata), cancellationToken).ConfigureAwait(false);
            return body;
        }
        finally
        {
            // Releasing in finally keeps an exception or cancellation from leaving the lock held.
            _lock.Release();
        }
    }

    /// <summary>
    /// Removes every entry; false, logged, when that fails.
    /// </summary>
    public async Task<bool> ClearCacheAsync(CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Directory.Exists(_cacheDirectory))
            {
                // Deletion is recursive, so every file under the folder goes; the next fetch
                // recreates the folder.
                Directory.Delete(_cacheDirectory, recursive: true);
            }
            // A missing folder also counts as success.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Impossible de vider le cache HTTP: {Directory}", _cacheDirectory);
            return false;
        }
        finally
        {
            _lock.Release();
        }
    }
}
