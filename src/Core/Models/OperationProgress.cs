namespace Welvedex.Core.Models;

/// <summary>
/// Classe pour gérer le progress de toutes les opérations (install, update, repair, download).
/// </summary>
public class OperationProgress
{
    /// <summary>
    /// Pourcentage global (0-100).
    /// </summary>
    public double PercentComplete { get; set; }

    /// <summary>
    /// Nombre d'octets téléchargés.
    /// </summary>
    public long BytesDownloaded { get; set; }

    /// <summary>
    /// Nombre total d'octets à télécharger.
    /// </summary>
    public long TotalBytes { get; set; }

    /// <summary>
    /// Fichier en cours de téléchargement/traitement.
    /// </summary>
    public string? CurrentFileBeingProcessed { get; set; }

    /// <summary>
    /// Temps estimé restant.
    /// </summary>
    public TimeSpan? EstimatedTimeRemaining { get; set; }

    /// <summary>
    /// Message de statut.
    /// </summary>
    public string? StatusMessage { get; set; }
}
