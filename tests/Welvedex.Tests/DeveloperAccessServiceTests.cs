/*
 * Tests how DeveloperAccessService validates a developer key read from a file on disk against a
 * key list. The list is either served by FolderHandler or read from a local path. CreateService
 * points the key file at a per-instance temp path and the server URL at FolderHandler.BaseUrl.
 * Each test therefore writes the key file first and then builds the service with the list location
 * it wants.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Welvedex.Core.Configuration;
using Welvedex.Core.Services;

namespace Welvedex.Tests;

public class DeveloperAccessServiceTests
{
    private readonly FolderHandler _server = new();
    private readonly string _keyPath = Path.Combine(FolderHandler.NewTempFolder(), "dev.key");

    private DeveloperAccessService CreateService(string keyListFileName) => new(
        Options.Create(new DeveloperOptions { KeyFileName = _keyPath, KeyFileSuffix = string.Empty, KeyListFileName = keyListFileName }),
        Options.Create(new ServerOptions { DefaultUrl = FolderHandler.BaseUrl }),
        new HttpClientService(new HttpClient(_server), NullLogger<HttpClientService>.Instance),
        NullLogger<DeveloperAccessService>.Instance);

    [Theory]
    [InlineData("sk_0123456789abcdef0123456789abcdef")]
    [InlineData("dev-sk_0123456789")]
    public async Task AMalformedKeyIsRefusedWithoutReadingTheList(string key)
    {
        File.WriteAllText(_keyPath, key);
        _server.Write("api/dev-keys.json", "[]");
        var service = CreateService("api/dev-keys.json");

        Assert.False(await service.ValidateWithServerAsync());
        Assert.False(service.IsDevelopmentChannelAvailable);
        // No recorded request means these keys are refused before the list is fetched. Neither key
        // has the 'dev-sk_' plus 32 hex digits form used by the next test.
        Assert.Empty(_server.Requests);
    }

    [Fact]
    public async Task AWellFormedKeyThatNoActiveEntryMatchesIsRefused()
    {
        File.WriteAllText(_keyPath, "dev-sk_" + Guid.NewGuid().ToString("N"));
        // The list is written to a local file rather than the fake server. Its single active entry
        // hashes a different GUID, so the key cannot match it.
        var listPath = Path.Combine(FolderHandler.NewTempFolder(), "dev-keys.json");
        File.WriteAllText(listPath, $$"""
            [{"hash":"sha256:{{FolderHandler.Sha256(Guid.NewGuid().ToString())}}","salt":"s","active":true,"owner":"autre"}]
            """);

        var service = CreateService(listPath);

        Assert.False(await service.ValidateWithServerAsync());
        Assert.False(service.IsDeveloper);
    }
}
