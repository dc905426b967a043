/*
 * Tests UpdateService against FolderHandler serving a stable-channel launcher.json, a small setup
 * package and an embedded control policy. It then tests RemoteControlPolicyMonitor polling that
 * service. The installed version lives in a mutable LauncherOptions, so a test can change it
 * between checks. ServeManifest rewrites the manifest to change the policy the server returns.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Welvedex.Core.Configuration;
using Welvedex.Core.Models;
using Welvedex.Infrastructure.Http;
using Welvedex.Services.Update;

namespace Welvedex.Tests;

public class UpdateServiceTests
{
    private readonly FolderHandler _server = new();
    /// <summary>
    /// A one-second polling interval keeps the monitor test's waits down to a few seconds.
    /// </summary>
    private readonly ServerOptions _serverOptions = new() { DefaultUrl = FolderHandler.BaseUrl, RemoteControlPolicyPollingIntervalSeconds = 1 };
    private readonly LauncherOptions _launcherOptions = new() { Version = "1.0.0" };
    private readonly UpdateService _service;

    public UpdateServiceTests()
    {
        var cacheStore = new JsonCacheStore(
            Options.Create(new PathsOptions { CacheDirectory = FolderHandler.NewTempFolder() }),
            Options.Create(_serverOptions),
            NullLogger<JsonCacheStore>.Instance);
        _service = new UpdateService(new HttpClient(_server), cacheStore, Options.Create(_serverOptions), Options.Create(_launcherOptions), NullLogger<UpdateService>.Instance);
        _server.Write("stable/setup.cmd", "@echo mise a jour");
        ServeManifest("1.1.0", FolderHandler.Sha256("@echo mise a jour"), "Maintenance du chapitre 2");
    }

    private void ServeManifest(string version, string sha256, string message) => _server.Write("stable/launcher.json", $$$"""
        {"channel":"stable","version":"{{{version}}}","packageUrl":"stable/setup.cmd","packageSize":17,"sha256":"{{{sha256}}}",
         "control":{"allowChapterDownloads":true,"chapterRestrictions":[{"chapterId":2,"allowDownload":false,"message":"{{{message}}}"}]}}
        """);

    [Fact]
    public async Task ANewerVersionGivesUpdateInfoAndEveryAnswerCarriesThePolicy()
    {
        var newer = await _service.CheckForUpdateAsync("stable");

        Assert.Equal(new Version(1, 1, 0), newer!.UpdateInfo!.RemoteVersion);
        Assert.Equal(FolderHandler.BaseUrl + "stable/setup.cmd", newer.UpdateInfo.PackageUrl);
        // The chapter 2 restriction from the server arrives in the policy alongside the update.
        Assert.False(newer.ControlPolicy.IsChapterDownloadAllowed(2));

        _launcherOptions.Version = "1.1.0";
        var same = await _service.CheckForUpdateAsync("stable");
        // With equal versions there is no UpdateInfo, but a result carrying the policy is still
        // returned.
        Assert.Null(same!.UpdateInfo);
        Assert.Equal("Maintenance du chapitre 2", same.ControlPolicy.GetChapterMessage(2));

        // No beta/launcher.json is served, so the 404 yields null rather than a result.
        Assert.Null(await _service.CheckForUpdateAsync("beta"));
    }

    [Fact]
    public async Task ADownloadEndsWithTheFileWhenItsHashMatchesAndWithNoneWhenNot()
    {
        var info = (await _service.CheckForUpdateAsync("stable"))!.UpdateInfo!;
        var downloads = Path.Combine(Path.GetTempPath(), "Welvedex");
        Directory.CreateDirectory(downloads);
        var before = Directory.GetDirectories(downloads, "LauncherUpdate_*");

        // A wrong expected hash must end in a Failed update and leave no LauncherUpdate_ folder in
        // the temp Welvedex folder.
        var failed = await _service.DownloadAsync(info with { Sha256 = FolderHandler.Sha256("autre") }).ToListAsync();
        Assert.True(failed[^1].Failed);
        Assert.Equal(before, Directory.GetDirectories(downloads, "LauncherUpdate_*"));

        var updates = await _service.DownloadAsync(info).ToListAsync();
        // The first update is a 0 percent start that is not yet complete. The last one is complete
        // and points at the saved file.
        Assert.True(updates[0].Percent == 0 && !updates[0].Completed);
        Assert.True(updates[^1].Completed);
        Assert.Equal("@echo mise a jour", File.ReadAllText(updates[^1].LocalPath!));
    }

    [Fact]
    public async Task TheMonitorRaisesPolicyChangedOnceWhenTheServedPolicyChanges()
    {
        // The HTTP cache is off so that polls are not answered from a cached manifest.
        _serverOptions.EnableHttpCache = false;
        var monitor = new RemoteControlPolicyMonitor(_service, Options.Create(_serverOptions), NullLogger<RemoteControlPolicyMonitor>.Instance);
        var changes = new List<LauncherControlPolicy>();
        // Handlers may run on a polling thread, so the list is locked.
        monitor.PolicyChanged += (_, policy) => { lock (changes) changes.Add(policy); };
        monitor.SetUpdateChannel(UpdateChannel.Stable);

        // CheckNowAsync sets the baseline before polling starts, so the unchanged polls during the
        // 1.5 s wait must raise nothing. StartAsync is called twice, and the single event expected
        // later shows no doubled notifications.
        await monitor.CheckNowAsync();
        await monitor.StartAsync();
        await monitor.StartAsync();
        await Task.Delay(1500);
        Assert.Empty(changes);

        ServeManifest("1.1.0", FolderHandler.Sha256("@echo mise a jour"), "Chapitre 2 rouvert demain");
        // 2.5 s covers at least two one-second polls after the new message, yet exactly one event
        // must be raised.
        await Task.Delay(2500);
        await monitor.StopAsync();

        var change = Assert.Single(changes);
        Assert.Equal("Chapitre 2 rouvert demain", change.GetChapterMessage(2));
    }
}
