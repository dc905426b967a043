namespace Welvedex.Core.Models;

/// <summary>
/// Classe que representa o modelo de configurações dos usuário
/// </summary>
public class LauncherSettingsData
{
    public GamePlatform PreferredPlatform { get; set; }
    /// <summary>
    /// Defaults apply when a saved settings file lacks a value: volume 25, three retries and a
    /// 300-second timeout.
    /// </summary>
    public int MasterVolume { get; set; } = 25;
    public UpdateChannel UpdateChannel { get; set; }
    public bool DiscordEnabled { get; set; } = true;
    public bool BackupBeforePatch { get; set; } = true;
    public bool VerifyIntegrity { get; set; } = true;
    public int RetryAttempts { get; set; } = 3;
    public int TimeoutSeconds { get; set; } = 300;
}
