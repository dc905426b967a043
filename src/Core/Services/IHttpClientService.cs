using Welvedex.Core.Models;

namespace Welvedex.Core.Services;

/// <summary>
/// Service HTTP pour communiquer avec le serveur.
/// </summary>
public interface IHttpClientService
{
    /// <summary>
    /// Télécharge un fichier depuis une URL avec suivi de progression.
    /// </summary>
    Task DownloadFileAsync(
        string url,
        string destinationPath,
        IProgress<OperationProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Récupère le contenu d'une URL en tant que JSON.
    /// </summary>
    Task<T?> GetJsonAsync<T>(string url, CancellationToken cancellationToken = default);

    /// <summary>
    /// Vérifie si un serveur est accessible.
    /// </summary>
    Task<bool> IsReachableAsync(string url, CancellationToken cancellationToken = default);
}
