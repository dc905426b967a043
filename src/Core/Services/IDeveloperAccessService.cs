namespace Welvedex.Core.Services;

/// <summary>
/// Gère l'accès au mode développeur via fichier de clé privé.
/// </summary>
public interface IDeveloperAccessService
{
    /// <summary>
    /// Détecte si le mode développeur est actif via le fichier de clé.
    /// </summary>
    bool IsDeveloper { get; }

    /// <summary>
    /// Indique si le canal de développement est disponible.
    /// </summary>
    bool IsDevelopmentChannelAvailable { get; }

    /// <summary>
    /// Valide la clé développeur côté serveur (optionnel).
    /// </summary>
    Task<bool> ValidateWithServerAsync(CancellationToken cancellationToken = default);
}
