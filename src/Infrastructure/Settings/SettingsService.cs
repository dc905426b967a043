using System.Text.Json;
using System.Text.Json.Serialization;
using Welvedex.Core.Models;

namespace Welvedex.Infrastructure.Settings;

/// <summary>
/// Lit et écrit les paramètres de l'utilisateur. Every await uses ConfigureAwait(false), because
/// callers on the UI thread block on LoadAsync with .Result.
/// </summary>
public class SettingsService
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly UserSettingsService _userSettings;

    public SettingsService(UserSettingsService userSettings)
    {
        _userSettings = userSettings;
    }

    /// <summary>
    /// Defaults when no file exists yet; a broken file throws IOException or JsonException.
    /// </summary>
    public async Task<LauncherSettingsData> LoadAsync()
    {
        if (!File.Exists(_userSettings.SettingsPath))
        {
            return new LauncherSettingsData();
        }

        using var stream = File.OpenRead(_userSettings.SettingsPath);
        return await JsonSerializer.DeserializeAsync<LauncherSettingsData>(stream, SerializerOptions).ConfigureAwait(false)
            ?? new LauncherSettingsData();
    }

    public async Task SaveAsync(LauncherSettingsData settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_userSettings.SettingsPath)!);
        using var stream = File.Create(_userSettings.SettingsPath);
        await JsonSerializer.SerializeAsync(stream, settings, SerializerOptions).ConfigureAwait(false);
    }
}
