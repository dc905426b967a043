/*
 * Loads the saved settings synchronously during construction, exposes four of them as bindable
 * properties, and writes them back into the loaded object on save. The update channels on offer
 * depend on developer access, and a saved channel that is not among them is shown as Stable.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Welvedex.Core.Models;
using Welvedex.Core.Services;
using Welvedex.Infrastructure.Settings;
using Welvedex.UI.MVVM;

namespace Welvedex.UI.ViewModels;

/// <summary>
/// Paramètres modifiables dans la fenêtre des paramètres ; Save stores the whole
/// LauncherSettingsData, the fields not shown as they were loaded.
/// </summary>
public class SettingsViewModel : ViewModelBase
{
    private readonly SettingsService _settingsService;
    private readonly LauncherSettingsData _settings;
    private GamePlatform _preferredPlatform;
    private int _masterVolume;
    private UpdateChannel _updateChannel;
    private bool _discordEnabled;

    public SettingsViewModel(SettingsService settingsService, IDeveloperAccessService developerAccessService, ILogger<SettingsViewModel> logger)
    {
        _settingsService = settingsService;
        try
        {
            // Blocks until the load finishes. Exceptions arrive wrapped in AggregateException, and
            // only an IOException or JsonException inside falls back to defaults; any other error
            // escapes the constructor.
            _settings = settingsService.LoadAsync().Result;
        }
        catch (AggregateException ex) when (ex.InnerException is IOException or JsonException)
        {
            logger.LogError(ex, "Erreur lors du chargement des parametres");
            _settings = new LauncherSettingsData();
        }

        UpdateChannels = developerAccessService.IsDevelopmentChannelAvailable
            ? [UpdateChannel.Stable, UpdateChannel.Beta, UpdateChannel.Development]
            : [UpdateChannel.Stable, UpdateChannel.Beta];
        _preferredPlatform = _settings.PreferredPlatform;
        _masterVolume = _settings.MasterVolume;
        // Example: a saved Development channel without developer access shows as Stable, and
        // saving then stores Stable.
        _updateChannel = UpdateChannels.Contains(_settings.UpdateChannel) ? _settings.UpdateChannel : UpdateChannel.Stable;
        _discordEnabled = _settings.DiscordEnabled;

        // The parameter is cast with as, so anything other than a window still saves but closes
        // nothing.
        SaveCommand = new AsyncRelayCommand(async window => await SaveAsync(window as Window));
    }

    public IReadOnlyList<GamePlatform> Platforms { get; } = [GamePlatform.Steam, GamePlatform.Epic];

    public IReadOnlyList<UpdateChannel> UpdateChannels { get; }

    public GamePlatform PreferredPlatform
    {
        get => _preferredPlatform;
        set => SetProperty(ref _preferredPlatform, value);
    }

    public int MasterVolume
    {
        get => _masterVolume;
        set => SetProperty(ref _masterVolume, value);
    }

    public UpdateChannel UpdateChannel
    {
        get => _updateChannel;
        set => SetProperty(ref _updateChannel, value);
    }

    public bool DiscordEnabled
    {
        get => _discordEnabled;
        set => SetProperty(ref _discordEnabled, value);
    }

    /// <summary>
    /// Saves, then closes the window given as parameter.
    /// </summary>
    public ICommand SaveCommand { get; }

    private async Task SaveAsync(Window? window)
    {
        _settings.PreferredPlatform = PreferredPlatform;
        _settings.MasterVolume = MasterVolume;
        _settings.UpdateChannel = UpdateChannel;
        _settings.DiscordEnabled = DiscordEnabled;
        await _settingsService.SaveAsync(_settings);
        // Reached only when the save succeeded; a failed write leaves the window open with its
        // edits.
        window?.Close();
    }
}
