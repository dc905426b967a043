namespace Welvedex.Infrastructure.Discord;

/// <summary>
/// Service pour gérer Discord Rich Presence.
/// </summary>
public interface IDiscordRpcService
{
    /// <summary>
    /// Initialise la connexion Discord Rich Presence.
    /// </summary>
    void Initialize(string clientId);

    /// <summary>
    /// Active Discord Rich Presence.
    /// </summary>
    void Enable(string clientId);

    /// <summary>
    /// Désactive Discord Rich Presence.
    /// </summary>
    void Disable();

    /// <summary>
    /// Vérifie si Discord Rich Presence est actif.
    /// </summary>
    bool IsActive { get; }

    /// <summary>
    /// Met à jour le statut dans Discord.
    /// </summary>
    void UpdateStatus(string details, string state);

    /// <summary>
    /// Arrête et nettoie les ressources.
    /// </summary>
    void Shutdown();
}
