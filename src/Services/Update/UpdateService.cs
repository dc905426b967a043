/*
 * Reads a channel's update manifest through the cache store, reports whether it offers a newer
 * launcher version along with its control policy, downloads the package to a temporary file while
 * reporting progress, and starts it. CheckForUpdateAsync builds the LauncherUpdateInfo that
 * DownloadAsync consumes. DownloadAsync runs DownloadToFileAsync as a producer writing to an
 * unbounded channel and yields each update as it is read. ApplyAsync needs DownloadedFilePath to
 * name an existing file, such as the path carried by the CompletedSuccess update.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Welvedex.Core.Configuration;
using Welvedex.Core.Models;
using Welvedex.Core.Services.Update;
using Welvedex.Infrastructure.Http;

namespace Welvedex.Services.Update;

/// <summary>
/// Mises à jour du launcher depuis {server}/{channel}/{UpdateManifestFileName}, whose "control"
/// section is the server's control policy.
/// </summary>
public class UpdateService : IUpdateService
{
    /// <summary>
    /// Web defaults match manifest property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly JsonCacheStore _cacheStore;
    private readonly ServerOptions _serverOptions;
    private readonly LauncherOptions _launcherOptions;
    private readonly ILogger<UpdateService> _logger;

    public UpdateService(
        HttpClient httpClient,
        JsonCacheStore cacheStore,
        IOptions<ServerOptions> serverOptions,
        IOptions<LauncherOptions> launcherOptions,
        ILogger<UpdateService> logger)
    {
        _httpClient = httpClient;
        _cacheStore = cacheStore;
        _serverOptions = serverOptions.Value;
        _launcherOptions = launcherOptions.Value;
        _logger = logger;
    }

    /// <summary>
    /// Null when the manifest can't be had; UpdateInfo only when its version is newer than
    /// LauncherOptions.Version.
    /// </summary>
    public async Task<LauncherUpdateCheckResult?> CheckForUpdateAsync(string channel, CancellationToken cancellationToken = default)
    {
        LauncherUpdateManifest? manifest;
        try
        {
            // Channel "beta", for example, reads {server}/beta/{UpdateManifestFileName}, with the
            // text reused for up to UpdateManifestCacheSeconds.
            var url = ResolveUrl($"{channel}/{_serverOptions.UpdateManifestFileName}");
            var json = await _cacheStore.GetStringAsync(_httpClient, url, _serverOptions.UpdateManifestCacheSeconds, cancellationToken);
            manifest = JsonSerializer.Deserialize<LauncherUpdateManifest>(json, SerializerOptions);
        }
        catch (Exception ex)
        {
            // Network, cache and JSON failures, and cancellation, all end here as null.
            _logger.LogWarning(ex, "Manifeste de mise à jour indisponible pour le canal {Channel}", channel);
            return null;
        }

        if (manifest == null)
        {
            return null;
        }

        LauncherUpdateInfo? updateInfo = null;
        // Versions compare component by component: remote "1.4.0" beats current "1.3.9", and
        // "1.2.0" beats "1.2" because a missing build number ranks lower. If either string fails
        // to parse, no UpdateInfo is offered but the policy is still returned.
        if (Version.TryParse(manifest.Version, out var remoteVersion) &&
            Version.TryParse(_launcherOptions.Version, out var currentVersion) &&
            remoteVersion > currentVersion)
        {
            // A relative PackageUrl resolves against the server base, not the channel folder:
            // "packages/x.exe" becomes {server}/packages/x.exe.
            updateInfo = new LauncherUpdateInfo
            {
                Channel = channel,
                RemoteVersion = remoteVersion,
                PackageUrl = ResolveUrl(manifest.PackageUrl),
                PackageSize = manifest.PackageSize,
                Sha256 = manifest.Sha256,
                ReleaseNotesUrl = manifest.ReleaseNotesUrl
            };
        }

        // A manifest without a control section yields a default policy instead of null.
        return new LauncherUpdateCheckResult
        {
            UpdateInfo = updateInfo,
            ControlPolicy = manifest.ControlPolicy ?? new LauncherControlPolicy()
        };
    }

    /// <summary>
    /// Starting, then FromProgress as bytes arrive, then CompletedSuccess with the temporary file;
    /// FailedWith, and no file left, when the download fails or its SHA-256 does not match.
    /// </summary>
    public async IAsyncEnumerable<ProgressUpdate> DownloadAsync(LauncherUpdateInfo updateInfo, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var updates = Channel.CreateUnbounded<ProgressUpdate>();
        // Started without being awaited so it fills the channel while the loop below drains it;
        // because the channel is unbounded, TryWrite in the producer neither blocks nor drops.
        var download = DownloadToFileAsync(updateInfo, updates.Writer, cancellationToken);
        await foreach (var update in updates.Reader.ReadAllAsync(cancellationToken))
        {
            yield return update;
        }
        // Awaited after the channel completes so that the producer task is observed; errors inside
        // it have already become a FailedWith update.
        await download;
    }

    public Task ApplyAsync(LauncherUpdateInfo updateInfo, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(updateInfo.DownloadedFilePath) || !File.Exists(updateInfo.DownloadedFilePath))
        {
            throw new InvalidOperationException("Aucun package de mise à jour téléchargé.");
        }

        _logger.LogInformation("Lancement de la mise à jour {Version}: {Path}", updateInfo.RemoteVersion, updateInfo.DownloadedFilePath);
        // UseShellExecute opens the package with the handler registered for its file type, and the
        // call returns without waiting for it.
        Process.Start(new ProcessStartInfo
        {
            FileName = updateInfo.DownloadedFilePath,
            UseShellExecute = true
        });
        return Task.CompletedTask;
    }

    private async Task DownloadToFileAsync(LauncherUpdateInfo updateInfo, ChannelWriter<ProgressUpdate> updates, CancellationToken cancellationToken)
    {
        // Only the last path segment is kept, so a query string never ends up in the file name.
        var fileName = Path.GetFileName(new Uri(updateInfo.PackageUrl).LocalPath);
        // A new folder for each download keeps the package's own name without clashing with an
        // earlier download.
        var directory = Path.Combine(Path.GetTempPath(), "Welvedex", $"LauncherUpdate_{Guid.NewGuid():N}");
        var path = Path.Combine(directory, fileName);
        try
        {
            updates.TryWrite(ProgressUpdate.Starting($"Téléchargement de la version {updateInfo.RemoteVersion}..."));
            Directory.CreateDirectory(directory);

            // The explicit block closes the file before the hash below reopens it.
            using (var response = await _httpClient.GetAsync(updateInfo.PackageUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                // Content-Length is used first and the manifest size is the fallback; with
                // neither, the total is null.
                var totalBytes = response.Content.Headers.ContentLength ?? (updateInfo.PackageSize > 0 ? updateInfo.PackageSize : null);
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var target = File.Create(path);
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    updates.TryWrite(ProgressUpdate.FromProgress(received, totalBytes, "Téléchargement de la mise à jour..."));
                }
            }

            if (!string.IsNullOrWhiteSpace(updateInfo.Sha256))
            {
                await using var stream = File.OpenRead(path);
                var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
                // The computed hex is uppercase, so case is ignored; the expected value is only
                // trimmed, with no prefix removed.
                if (!string.Equals(actual, updateInfo.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Le SHA-256 du package de mise à jour ne correspond pas.");
                }
            }

            updates.TryWrite(ProgressUpdate.CompletedSuccess(path));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Échec du téléchargement de la mise à jour {Version}", updateInfo.RemoteVersion);
            // Cancellation also lands here, so the folder is removed and FailedWith is reported; a
            // failed delete is ignored.
            try { Directory.Delete(directory, true); } catch { }
            updates.TryWrite(ProgressUpdate.FailedWith(ex, "Échec du téléchargement de la mise à jour"));
        }
        finally
        {
            // Completing the writer in every case ends ReadAllAsync in DownloadAsync; otherwise
            // the consumer would wait forever.
            updates.TryComplete();
        }
    }

    private string ResolveUrl(string url)
    {
        var baseUrl = _serverOptions.DefaultUrl.EndsWith('/') ? _serverOptions.DefaultUrl : _serverOptions.DefaultUrl + "/";
        return new Uri(new Uri(baseUrl), url).ToString();
    }
}
