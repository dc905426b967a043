/*
 * Round-trips LauncherSettingsData through SettingsService. The service is built on a
 * UserSettingsService whose SettingsPath points into a new temp folder for each test.
 */
using System.Text.Json;
using Welvedex.Core.Models;
using Welvedex.Infrastructure.Settings;

namespace Welvedex.Tests;

public class SettingsServiceTests
{
    /// <summary>
    /// The Welvedex subfolder does not exist yet, so saving has to create it for the first test to
    /// pass.
    /// </summary>
    private readonly string _settingsPath = Path.Combine(FolderHandler.NewTempFolder(), "Welvedex", "settings.json");
    private readonly SettingsService _service;

    public SettingsServiceTests()
    {
        _service = new SettingsService(new UserSettingsService { SettingsPath = _settingsPath });
    }

    [Fact]
    public async Task SavedSettingsComeBackWithTheirValues()
    {
        var settings = new LauncherSettingsData
        {
            PreferredPlatform = GamePlatform.Epic,
            MasterVolume = 80,
            UpdateChannel = UpdateChannel.Beta,
            DiscordEnabled = false,
            RetryAttempts = 5
        };

        await _service.SaveAsync(settings);
        var loaded = await _service.LoadAsync();

        // Assert.Equivalent compares property by property, so any setting lost while saving or
        // loading fails the test.
        Assert.Equivalent(settings, loaded);
    }

    [Fact]
    public async Task WithNoFileTheDefaultsComeBackAndABrokenFileThrows()
    {
        Assert.Equivalent(new LauncherSettingsData(), await _service.LoadAsync());

        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        // Truncated JSON must raise a JsonException instead of falling back to the defaults.
        File.WriteAllText(_settingsPath, "{ \"MasterVolume\": ");
        await Assert.ThrowsAnyAsync<JsonException>(_service.LoadAsync);
    }
}
