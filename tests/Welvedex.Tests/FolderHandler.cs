/*
 * Lets service tests use HTTP without a network. Tests write files into Root with Write, hand the
 * handler to an HttpClient, and read Requests afterwards.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace Welvedex.Tests;

/// <summary>
/// Serves the files of a temporary folder to an HttpClient as a static file server does, with an
/// ETag per file and 304 on a matching If-None-Match, and records each request.
/// </summary>
public sealed class FolderHandler : HttpMessageHandler
{
    /// <summary>
    /// The handler ignores the host and maps only the URL path onto Root.
    /// </summary>
    public const string BaseUrl = "http://server.test/";

    public string Root { get; } = NewTempFolder();

    /// <summary>
    /// One entry per request in arrival order. Each holds the URL path, the status sent, and the
    /// raw If-None-Match text, which is empty when none was sent.
    /// </summary>
    public List<(string Path, HttpStatusCode Status, string IfNoneMatch)> Requests { get; } = [];

    /// <summary>
    /// Each call creates a new, uniquely named folder under the temp directory, and nothing here
    /// deletes it.
    /// </summary>
    public static string NewTempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "welvedex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Gives the lowercase hex form the manifests embed. The ETag below uses uppercase hex of the
    /// raw bytes instead.
    /// </summary>
    public static string Sha256(string content) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();

    public void Write(string relativePath, string content)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The leading slash is trimmed because Path.Combine would otherwise return the rooted path
        // alone and drop Root.
        var path = Path.Combine(Root, Uri.UnescapeDataString(request.RequestUri!.AbsolutePath).TrimStart('/'));
        var response = new HttpResponseMessage(HttpStatusCode.NotFound);
        if (File.Exists(path))
        {
            var bytes = File.ReadAllBytes(path);
            var etag = new EntityTagHeaderValue($"\"{Convert.ToHexString(SHA256.HashData(bytes))}\"");
            // The ETag is recomputed from the current bytes. Rewriting a file therefore changes
            // its ETag, and an old If-None-Match gets a 200 again.
            response.StatusCode = request.Headers.IfNoneMatch.Contains(etag) ? HttpStatusCode.NotModified : HttpStatusCode.OK;
            response.Headers.ETag = etag;
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // Only a 200 gets a body; a 304 is sent without content.
                response.Content = new ByteArrayContent(bytes);
            }
        }

        Requests.Add((request.RequestUri.AbsolutePath, response.StatusCode, request.Headers.IfNoneMatch.ToString()));
        return Task.FromResult(response);
    }
}
