/*
 * Exercises DownloadService against FolderHandler serving a small chapter tree under the
 * 'welvedex' prefix. The tree holds a chapter list, one detail manifest with a base file and a
 * required option, and their payloads. xUnit builds a new instance per test, so each test gets a
 * fresh server, cache folder and service from the constructor. The tests cover resolving relative
 * URLs, staging base and option files, refusing a checksum mismatch, revalidating the cache with
 * ETags and computing a whole-folder checksum.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Welvedex.Core.Configuration;
using Welvedex.Infrastructure.Http;
using Welvedex.Models;
using Welvedex.Services.Download;

namespace Welvedex.Tests;

public class DownloadServiceTests
{
    private readonly FolderHandler _server = new();
    /// <summary>
    /// DefaultUrl ends in 'welvedex' with no trailing slash, while the files are written under
    /// 'welvedex/'. The tests rely on how the service joins this base with the manifests' relative
    /// URLs.
    /// </summary>
    private readonly ServerOptions _serverOptions = new() { DefaultUrl = FolderHandler.BaseUrl + "welvedex" };
    private readonly JsonCacheStore _cacheStore;
    private readonly DownloadService _service;

    public DownloadServiceTests()
    {
        // The cache store and the service share one ServerOptions instance through Options.Create.
        // Changing ChapterManifestCacheSeconds later in a test therefore reaches both.
        _cacheStore = new JsonCacheStore(
            Options.Create(new PathsOptions { CacheDirectory = FolderHandler.NewTempFolder() }),
            Options.Create(_serverOptions),
            NullLogger<JsonCacheStore>.Instance);
        _service = new DownloadService(new HttpClient(_server), _cacheStore, Options.Create(_serverOptions), NullLogger<DownloadService>.Instance);

        // chapter2's manifest URL is never written, so its detail lookup receives a 404. It also
        // omits the optional description and checksum fields, so they may be absent.
        _server.Write("welvedex/chapters.json", """
            {"chapters":[
              {"id":"chapter1","name":"Chapitre 1","description":null,"path":"chapter1","manifestUrl":"chapter1/manifest.json","installPathSteam":"Chapter1","installPathEpic":"Chapter1","checksum":null},
              {"id":"chapter2","name":"Chapitre 2","path":"chapter2","manifestUrl":"chapter2/manifest.json","installPathSteam":"Chapter2","installPathEpic":"Chapter2"}
            ]}
            """);
        _server.Write("welvedex/chapter1/base/Paks/ch1_fr.pak", "pak fr");
        _server.Write("welvedex/chapter1/voices/Audio/voices.bank", "voix");
        // Checksums are 'sha256:' plus the lowercase hex of the exact payload text, and sizes are
        // byte counts: 'pak fr' is 6 bytes and 'voix' is 4.
        _server.Write("welvedex/chapter1/manifest.json", $$"""
            {"chapter":"chapter1","version":"1.2.0","releaseDate":"2026-11-01","platform":"windows","totalSize":6,
             "files":[{"path":"Paks/ch1_fr.pak","checksum":"sha256:{{FolderHandler.Sha256("pak fr")}}","size":6}],
             "options":[{"id":"voices","displayName":"Voix","required":true,"size":4,
                         "files":[{"path":"Audio/voices.bank","checksum":"sha256:{{FolderHandler.Sha256("voix")}}","size":4}]}]}
            """);
    }

    [Fact]
    public async Task TheListAndADetailManifestAreReadFromRelativeUrls()
    {
        var manifest = await _service.GetManifestAsync();

        Assert.NotNull(manifest);
        Assert.Equal(["chapter1", "chapter2"], manifest.Chapters.Select(chapter => chapter.Id));
        Assert.Equal("Chapter1", manifest.Chapters[0].InstallPathSteam);

        var detail = await _service.GetChapterDetailManifestAsync(manifest.Chapters[0]);
        Assert.NotNull(detail);
        Assert.Equal("1.2.0", detail.Version);
        Assert.Equal("Paks/ch1_fr.pak", Assert.Single(detail.Files).Path);
        Assert.True(Assert.Single(detail.Options).Required);

        // A manifest that is not on the server yields null rather than an exception.
        Assert.Null(await _service.GetChapterDetailManifestAsync(manifest.Chapters[1]));
    }

    [Fact]
    public async Task BaseAndOptionFilesLandAtTheirRelativePaths()
    {
        var chapter = (await _service.GetManifestAsync())!.Chapters[0];
        var detail = (await _service.GetChapterDetailManifestAsync(chapter))!;
        var option = detail.Options[0];
        // An option is downloaded as its own manifest built from the option's files and size. Its
        // id is passed as the subfolder, which maps to welvedex/chapter1/voices/ on the server,
        // just as 'base' maps to welvedex/chapter1/base/.
        var optionManifest = new ChapterDetailManifest { Version = detail.Version, Files = option.Files, TotalSize = option.Size };
        var reported = new List<double>();

        var baseFolder = await _service.DownloadChapterAsync(chapter, detail, "base", new SynchronousProgress(reported.Add));
        var optionFolder = await _service.DownloadChapterAsync(chapter, optionManifest, option.Id);

        Assert.Equal("pak fr", File.ReadAllText(Path.Combine(baseFolder!, "Paks", "ch1_fr.pak")));
        Assert.Equal("voix", File.ReadAllText(Path.Combine(optionFolder!, "Audio", "voices.bank")));
        // The last progress value reported for the finished base download must be exactly 100.
        Assert.Equal(100, reported[^1]);
    }

    [Fact]
    public async Task AChecksumMismatchGivesNullAndLeavesNoFolder()
    {
        var chapter = (await _service.GetManifestAsync())!.Chapters[0];
        var detail = (await _service.GetChapterDetailManifestAsync(chapter))!;
        // The server copy is rewritten after the manifest is read, so its hash no longer matches
        // the checksum in the manifest.
        _server.Write("welvedex/chapter1/base/Paks/ch1_fr.pak", "pak altéré");
        var downloads = Path.Combine(Path.GetTempPath(), "Welvedex");
        Directory.CreateDirectory(downloads);
        // Snapshot of the existing Download_ folders in the temp Welvedex folder. An equal list
        // afterwards means the failed download left no folder behind.
        var before = Directory.GetDirectories(downloads, "Download_*");

        Assert.Null(await _service.DownloadChapterAsync(chapter, detail));
        Assert.Equal(before, Directory.GetDirectories(downloads, "Download_*"));
    }

    [Fact]
    public async Task TheCacheAnswersFreshEntriesRevalidatesStaleOnesAndClears()
    {
        await _service.GetManifestAsync();
        await _service.GetManifestAsync();
        // The second call is answered from the still-fresh cache entry, so only one request
        // reaches the server.
        Assert.Single(_server.Requests);

        // A zero lifetime makes the cached entry stale at once. The next call sends If-None-Match,
        // gets a 304, and still returns the cached list of 2 chapters.
        _serverOptions.ChapterManifestCacheSeconds = 0;
        var revalidated = await _service.GetManifestAsync();
        Assert.Equal(2, revalidated!.Chapters.Count);
        Assert.Equal(HttpStatusCode.NotModified, _server.Requests[^1].Status);
        Assert.NotEmpty(_server.Requests[^1].IfNoneMatch);

        // After clearing, no ETag is kept. The next request therefore carries no If-None-Match and
        // gets a full 200.
        Assert.True(await _cacheStore.ClearCacheAsync(CancellationToken.None));
        await _service.GetManifestAsync();
        Assert.Equal(HttpStatusCode.OK, _server.Requests[^1].Status);
        Assert.Empty(_server.Requests[^1].IfNoneMatch);
    }

    [Fact]
    public async Task AFolderMatchesTheChecksumMadeFromItUntilOneByteChanges()
    {
        var folder = FolderHandler.NewTempFolder();
        Directory.CreateDirectory(Path.Combine(folder, "Paks"));
        File.WriteAllText(Path.Combine(folder, "Paks", "b.pak"), "bbb");
        File.WriteAllText(Path.Combine(folder, "a.txt"), "aaa");
        // The expected folder checksum is SHA-256 over 'relative/path:lowercase-file-hash' lines
        // with forward slashes, each ending in a newline. Paks/b.pak comes before a.txt, as in
        // ordinal order where 'P' sorts before 'a'. The outer hash is uppercase hex.
        var lines = $"Paks/b.pak:{FolderHandler.Sha256("bbb")}\na.txt:{FolderHandler.Sha256("aaa")}\n";
        var checksum = "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(lines)));

        Assert.True(await _service.VerifyDirectoryIntegrityAsync(folder, checksum));

        // Changing one byte ('aaa' to 'aab') changes that file's hash and with it the folder
        // checksum.
        File.WriteAllText(Path.Combine(folder, "a.txt"), "aab");
        Assert.False(await _service.VerifyDirectoryIntegrityAsync(folder, checksum));
    }

    /// <summary>
    /// Calls the callback directly inside Report, unlike Progress&lt;T&gt;, which posts to a
    /// captured context. Every value is therefore already in the list when the download's await
    /// returns.
    /// </summary>
    private sealed class SynchronousProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
