using Welvedex.Core.Models;

namespace Welvedex.Core.Services.Update;

/// <summary>
/// Vérifie et applique les mises à jour du lanceur.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Vérifie s'une mise à jour du lanceur est disponible depuis le serveur.
    /// </summary>
    /// <param name="channel">Canal de mise à jour (stable ou beta).</param>
    /// <param name="cancellationToken">Token d'annulation.</param>
    /// <returns>
    /// Informations sur la mise à jour disponible (update + politique), 
    /// ou null s'il n'y a pas de mise à jour disponible.
    /// </returns>
    Task<LauncherUpdateCheckResult?> CheckForUpdateAsync(
        string channel,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Télécharge la mise à jour du lanceur.
    /// </summary>
    /// <param name="updateInfo">Informations sur la mise à jour.</param>
    /// <param name="cancellationToken">Token d'annulation.</param>
    /// <returns>Données de progression du téléchargement.</returns>
    IAsyncEnumerable<ProgressUpdate> DownloadAsync(
        LauncherUpdateInfo updateInfo,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applique la mise à jour du lanceur et redémarre l'application.
    /// </summary>
    /// <param name="updateInfo">Informations sur la mise à jour.</param>
    /// <param name="cancellationToken">Token d'annulation.</param>
    /// <returns>Tâche de l'opération.</returns>
    Task ApplyAsync(LauncherUpdateInfo updateInfo, CancellationToken cancellationToken = default);
}
