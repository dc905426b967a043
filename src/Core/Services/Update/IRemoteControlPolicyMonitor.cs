using Welvedex.Core.Models;

namespace Welvedex.Core.Services.Update;

/// <summary>
/// Service de surveillance de la politique de contrôle distant.
/// Vérifie périodiquement la politique de contrôle depuis le serveur.
/// </summary>
public interface IRemoteControlPolicyMonitor
{
    /// <summary>
    /// Se déclenche lorsque la politique de contrôle change.
    /// </summary>
    event EventHandler<LauncherControlPolicy>? PolicyChanged;

    /// <summary>
    /// Démarre la surveillance du contrôle distant.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Arrête la surveillance du contrôle distant.
    /// </summary>
    Task StopAsync();

    /// <summary>
    /// Vérifie manuellement la politique de contrôle.
    /// </summary>
    Task<LauncherControlPolicy> CheckNowAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Définit le canal de mise à jour à surveiller.
    /// </summary>
    void SetUpdateChannel(UpdateChannel channel);
}
