namespace Welvedex.Infrastructure.Settings;

/// <summary>
/// Emplacement des paramètres de l'utilisateur.
/// </summary>
public class UserSettingsService
{
    /// <summary>
    /// settings.json in the launcher's own folder under the user's application data.
    /// </summary>
    public string SettingsPath { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Welvedex",
        "settings.json");
}
