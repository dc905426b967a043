using Welvedex.Core.Models;

namespace Welvedex.Core.Services.Installation;

/// <summary>
/// Service de gestion de l'installation et des mises à jour des modules.
/// </summary>
public interface IInstallationService
{
    /// <summary>
    /// Installe un module/chapitre depuis une source (package/dossier/archive).
    /// </summary>
    Task<bool> InstallChapterAsync(
        Chapter chapter,
        Welvedex.Models.ChapterDetailManifest detailManifest,
        string gameInstallPath,
        string installRelativePath,
        string sourceDirectory,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Met à jour un module/chapitre vers la version disponible.
    /// </summary>
    Task<bool> UpdateChapterAsync(
        Chapter chapter,
        Welvedex.Models.ChapterDetailManifest detailManifest,
        string gameInstallPath,
        string installRelativePath,
        string sourceDirectory,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Désinstalle un module/chapitre.
    /// </summary>
    Task<bool> UninstallChapterAsync(
        Chapter chapter,
        Welvedex.Models.ChapterDetailManifest detailManifest,
        string gameInstallPath,
        string installRelativePath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Répare un module en réinstallant les fichiers manquants.
    /// </summary>
    Task<bool> RepairChapterAsync(
        Chapter chapter,
        Welvedex.Models.ChapterDetailManifest detailManifest,
        string gameInstallPath,
        string installRelativePath,
        string sourceDirectory,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applique un ensemble d'options de chapitre (opt-in/opt-out) sur une installation existante.
    /// </summary>
    Task<bool> ApplyChapterOptionsAsync(
        Chapter chapter,
        Welvedex.Models.ChapterDetailManifest detailManifest,
        string gameInstallPath,
        string installRelativePath,
        string sourceDirectory,
        IReadOnlyCollection<string> selectedOptionIds,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Crée une sauvegarde du module avant modification.
    /// </summary>
    Task<string> CreateBackupAsync(
        string gameInstallPath,
        Chapter chapter,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Vérifie l'intégrité d'une installation existante.
    /// </summary>
    Task<Dictionary<string, bool>> VerifyInstalledChapterAsync(
        Chapter chapter,
        Welvedex.Models.ChapterDetailManifest detailManifest,
        string gameInstallPath,
        string installRelativePath,
        CancellationToken cancellationToken = default);
}
