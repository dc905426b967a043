/*
 * Wraps an injected HttpClient for three kinds of request. It streams a file to disk with progress
 * reports and up to three attempts, fetches and deserializes JSON with Newtonsoft.Json, and probes
 * an address with a HEAD request. Downloads rethrow after the last attempt or when the caller
 * cancels, while JSON fetches return default and probes return false instead of throwing.
 */
using Welvedex.Core.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Welvedex.Core.Services;

/// <summary>
/// Service HTTP avec retry logic.
/// </summary>
public class HttpClientService : IHttpClientService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<HttpClientService> _logger;
    private const int MaxRetries = 3;
    private const int TimeoutSeconds = 30;

    public HttpClientService(HttpClient httpClient, ILogger<HttpClientService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        // The 30-second timeout applies to each request sent through this client; when it expires,
        // DownloadFileAsync treats it as an ordinary failure and retries.
        _httpClient.Timeout = TimeSpan.FromSeconds(TimeoutSeconds);
    }

    public async Task DownloadFileAsync(string url, string destinationPath, IProgress<OperationProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Téléchargement de {Url} vers {Path}", url, destinationPath);
        
        // The destination's parent folder is created once, before any attempt.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? ".");

        var attempt = 1;
        while (attempt <= MaxRetries)
        {
            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed in 8 KB chunks instead of being buffered whole.
                using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();

                var totalBytes = response.Content.Headers.ContentLength ?? 0;
                using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                // FileMode.Create truncates an existing file, so each retry rewrites the file from
                // the start instead of appending to a partial download.
                using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

                var buffer = new byte[8192];
                long totalRead = 0;
                int bytesRead;

                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) != 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    totalRead += bytesRead;

                    // PercentComplete is a whole-number share of the bytes so far, e.g. 3000 of
                    // 12000 bytes gives 25; without a Content-Length header TotalBytes is 0 and
                    // the percent stays 0.
                    progress?.Report(new OperationProgress
                    {
                        BytesDownloaded = totalRead,
                        TotalBytes = totalBytes,
                        PercentComplete = totalBytes > 0 ? totalRead * 100 / totalBytes : 0,
                        CurrentFileBeingProcessed = Path.GetFileName(url)
                    });
                }

                _logger.LogInformation("Téléchargement réussi : {Url}", url);
                return; // Succès
            }
            // A client timeout is an OperationCanceledException too, but without the caller's
            // token cancelled; it is retried like any other failure.
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning("Téléchargement annulé : {Url}", url);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Tentative {Attempt} échouée pour {Url}, nouvelle tentative...", attempt, url);
                
                // The wait after attempt 1 is 2^1 = 2 s and after attempt 2 it is 4 s; a failure
                // on attempt 3 is rethrown. Cancelling during the wait throws from inside this
                // catch and reaches the caller.
                if (attempt >= MaxRetries)
                {
                    _logger.LogError(ex, "Tous les téléchargements ont échoué pour {Url}", url);
                    throw;
                }

                // Backoff exponentiel
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), cancellationToken);
                attempt++;
            }
        }
    }

    public async Task<T?> GetJsonAsync<T>(string url, CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Récupération de JSON depuis {Url}", url);
        
        try
        {
            var response = await _httpClient.GetAsync(url, cancellationToken);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            // Network errors, failing status codes and JSON that does not fit T all end in the
            // catch below, so a null result means either a failed request or JSON that was null.
            var result = JsonConvert.DeserializeObject<T>(content);
            
            _logger.LogDebug("JSON reçu avec succès depuis {Url}", url);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la récupération de JSON depuis {Url}", url);
            return default;
        }
    }

    public async Task<bool> IsReachableAsync(string url, CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, url);
            var response = await _httpClient.SendAsync(request, cancellationToken);
            // Only a success status counts as reachable; any exception, including a timeout or
            // cancellation, gives false.
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
}
