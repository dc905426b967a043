/*
 * Installs, updates, uninstalls, reconfigures, repairs and verifies a chapter's files under
 * gameInstallPath/installRelativePath. The work is driven by a ChapterDetailManifest that lists
 * base files and optional option sets. Base files come from the package source folder and option
 * files from a subfolder named after each option id, and each copied path is checked to stay
 * inside both the source and the install folder. A game file that a base copy would overwrite is
 * first renamed with the .BeforeTradFR suffix, and uninstall moves it back. Most public operations
 * report success as a bool and log failures instead of throwing; they update the Chapter object's
 * install state and write a .welvedex.installed JSON marker in the install folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Welvedex.Core.Models;
using Welvedex.Core.Services;
using Welvedex.Core.Services.Verification;
using Welvedex.Models;

namespace Welvedex.Core.Services.Installation
{
    /// <summary>
    /// Service pour gérer l'installation, mise à jour et désinstallation des chapitres
    /// </summary>
    public class InstallationService : IInstallationService
    {
        private readonly ILogger<InstallationService> _logger;
        private readonly IHttpClientService _httpClient;
        /// <summary>
        /// Hash checker used by repair and verify. It receives the install folder and a map from
        /// relative path to expected hash, and returns a pass/fail result for each path.
        /// </summary>
        private readonly IFileVerificationService _fileVerification;

        public InstallationService(
            ILogger<InstallationService> logger, 
            IHttpClientService httpClient,
            IFileVerificationService fileVerification)
        {
            _logger = logger;
            _httpClient = httpClient;
            _fileVerification = fileVerification;
        }

        /// <summary>
        ///     Supprime les fichiers installés correspondant aux chemins du manifest avant une mise à jour.
        ///     Supporte l'exactitude des chemins, les variantes avec/sans le dossier parent en tête,
        ///     et recherche récursivement la cible dans le dossier d'installation lorsque besoin.
        /// </summary>
        private void RemoveFilesFromManifest(IEnumerable<ChapterFile> files, string installRoot, CancellationToken cancellationToken)
        {
            // Each manifest entry is looked for in up to three candidate places, then by a
            // recursive name search, and every copy found is deleted; a file that is not found is
            // simply skipped.
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Normaliser le chemin du manifest pour l'utiliser comme chemin relatif
                var normalized = NormalizeRelativePath(file.Path).TrimStart(Path.DirectorySeparatorChar);

                // Construire des candidats possibles
                var candidates = new List<string>();

                // 1) Le chemin tel quel à l'intérieur de installRoot
                candidates.Add(Path.Combine(installRoot, normalized));

                // 2) Variante où le premier segment du chemin (ex: video_videos_48k) est supprimé
                var segments = normalized.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Example: "video_pack/sub/a.bin" also yields installRoot/sub/a.bin, while a
                // one-segment path such as "a.bin" gets no second candidate.
                if (segments.Count > 1)
                {
                    var withoutFirst = string.Join($"{Path.DirectorySeparatorChar}", segments.Skip(1));
                    candidates.Add(Path.Combine(installRoot, withoutFirst));
                }

                // 3) Résolution via la logique existante
                try
                {
                    // The resolver drops the first segment only when that entry is absent under
                    // installRoot, so its result often repeats candidate 1 or 2; the Distinct
                    // below removes such repeats. Resolution errors only cost this candidate.
                    var resolved = ResolveInstalledTargetPath(installRoot, file.Path);
                    if (!string.IsNullOrWhiteSpace(resolved))
                        candidates.Add(resolved);
                }
                catch
                {
                    // ignore résolution invalide
                }

                // Dédupliquer et ne garder que les chemins situés dans le dossier d'installation
                candidates = candidates
                    .Where(c => IsPathInsideDirectory(installRoot, c))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // 4) Certains fichiers sont installés dans le dossier Movies ou ailleurs; ajouter une tentative de recherche récursive
                var foundPaths = new List<string>();
                // Only candidates that exist as files are kept; if any is found, the recursive
                // search below is skipped.
                foreach (var c in candidates)
                {
                    if (File.Exists(c))
                        foundPaths.Add(c);
                }

                // Si nous n'avons pas trouvé, tentons une recherche récursive dans le dossier d'installation pour un fichier égal à la normalisation
                if (foundPaths.Count == 0 && Directory.Exists(installRoot))
                {
                    try
                    {
                        // Files with the same name anywhere below installRoot are listed, and only
                        // those whose full path ends with the whole normalized relative path are
                        // kept. So "sub/a.bin" matches installRoot/Movies/sub/a.bin but not
                        // installRoot/other/a.bin. An enumeration error ends the search with
                        // whatever was added so far.
                        var matches = Directory.EnumerateFiles(installRoot, Path.GetFileName(normalized), SearchOption.AllDirectories)
                            .Where(p => p.EndsWith(normalized, StringComparison.OrdinalIgnoreCase));
                        foundPaths.AddRange(matches);
                    }
                    catch
                    {
                        // ignore errors
                    }
                }

                // Supprimer toutes les occurrences trouvées
                foreach (var foundPath in foundPaths.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // A failed delete is logged as a warning and the loop goes on with the next
                    // path, so one locked file does not stop the cleanup.
                    try
                    {
                        File.Delete(foundPath);
                        _logger.LogInformation("Fichier de base supprimé avant mise à jour: {File}", foundPath);
                        // Empty parent folders are removed upward after each delete; the walk
                        // stops at the first non-empty folder or at installRoot.
                        CleanupEmptyDirectories(Path.GetDirectoryName(foundPath), installRoot);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Impossible de supprimer le fichier de base {File}", foundPath);
                    }
                }
            }
        }

        /// <summary>
        /// Installe un chapitre ou une version
        /// </summary>
        public async Task<bool> InstallChapterAsync(
            Chapter chapter,
            ChapterDetailManifest detailManifest,
            string gameInstallPath,
            string installRelativePath,
            string sourceDirectory,
            IProgress<OperationProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Steps run in order: validate the relative path, back up, create the install folder,
            // copy base files, settle and copy options, then mark the chapter installed and write
            // the marker. The chapter's install flags are only set once every copy has succeeded;
            // on failure, files already copied stay in place.
            _logger.LogInformation(
                "Installation du chapitre {ChapterId}: {ChapterName}",
                chapter.Id,
                chapter.Name);

            try
            {
                // Both checks keep installRoot a subfolder of gameInstallPath, since a rooted
                // second argument would make Path.Combine drop gameInstallPath entirely.
                if (string.IsNullOrWhiteSpace(installRelativePath))
                    throw new ArgumentException("Le chemin d'installation ne peut pas être vide.", nameof(installRelativePath));

                if (Path.IsPathRooted(installRelativePath))
                    throw new ArgumentException("Le chemin d'installation doit être relatif.", nameof(installRelativePath));

                // The backup copies gameInstallPath/Mods/Chapter_<id>, not installRoot. It returns
                // null when that folder is absent or the copy fails, and then nothing is logged
                // here.
                var backupPath = await CreateBackupAsync(
                    gameInstallPath,
                    chapter,
                    cancellationToken);
                if (backupPath != null)
                    _logger.LogInformation("Sauvegarde créée: {BackupPath}", backupPath);

                var installRoot = Path.Combine(gameInstallPath, installRelativePath);
                Directory.CreateDirectory(installRoot);

                // Progress is not cumulative. This 10% is followed by the base copy reporting its
                // own 0–100 run and then the options reporting another, so the value can go back
                // down between phases.
                progress?.Report(new OperationProgress
                {
                    StatusMessage = $"Installation du chapitre {chapter.Name}...",
                    PercentComplete = 10
                });

                // Use manifest-driven copy
                CopyFilesFromManifest(detailManifest, sourceDirectory, installRoot, progress, cancellationToken);

                // Record installed options. If caller didn't set InstalledOptions, required options
                // are installed by default.
                try
                {
                    // Options chosen before installing are kept; only an empty or null list is
                    // filled with the required options.
                    if (chapter.InstalledOptions == null || chapter.InstalledOptions.Count == 0)
                    {
                        var required = detailManifest.Options.Where(o => o.Required).Select(o => o.Id).ToList();
                        chapter.InstalledOptions = required;
                    }
                }
                catch { }

                // The recorded options' files come from sourceDirectory/<optionId>, as in an update.
                var installedOptions = detailManifest.Options.Where(o => chapter.InstalledOptions.Contains(o.Id, StringComparer.OrdinalIgnoreCase)).ToList();
                // optionsProcessed is passed by ref to every option, so the percentage runs over
                // the combined file count. For example, options with 3 and 2 files report 60%
                // after the first option.
                var optionsProcessed = 0;
                foreach (var option in installedOptions)
                    CopyOptionFiles(option, sourceDirectory, installRoot, progress, installedOptions.Sum(o => o.Files.Count), ref optionsProcessed, cancellationToken);

                progress?.Report(new OperationProgress
                {
                    StatusMessage = "Installation terminée avec succès",
                    PercentComplete = 100
                });

                // Here InstalledVersion takes the chapter's own Version, whereas update and option
                // changes prefer the manifest's Version.
                chapter.IsInstalled = true;
                chapter.InstalledVersion = chapter.Version;
                chapter.IsUpdateAvailable = false;

                // Write a local marker inside the installed directory for scanning later
                WriteInstallMarker(installRoot, chapter);

                // Reached only when the base copy and every option copy finished without throwing.
                _logger.LogInformation(
                    "Chapitre {ChapterId} installé avec succès",
                    chapter.Id);

                return true;
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Installation du chapitre {ChapterId} annulée", chapter.Id);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Erreur lors de l'installation du chapitre {ChapterId}",
                    chapter.Id);
                return false;
            }
        }

        /// <summary>
        /// Met à jour un chapitre
        /// </summary>
        public async Task<bool> UpdateChapterAsync(
            Chapter chapter,
            ChapterDetailManifest detailManifest,
            string gameInstallPath,
            string installRelativePath,
            string sourceDirectory,
            IProgress<OperationProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Updating deletes the manifest's base files from the install, recopies the base pack,
            // then copies required options plus any option whose folder exists in the source
            // package. A failure other than cancellation falls back to backup, uninstall and a
            // full install.
            _logger.LogInformation(
                "Mise à jour du chapitre {ChapterId}",
                chapter.Id);

            try
            {
                if (string.IsNullOrWhiteSpace(installRelativePath))
                    throw new ArgumentException("Le chemin d'installation ne peut pas être vide.", nameof(installRelativePath));

                if (Path.IsPathRooted(installRelativePath))
                    throw new ArgumentException("Le chemin d'installation doit être relatif.", nameof(installRelativePath));

                var installRoot = Path.Combine(gameInstallPath, installRelativePath);
                Directory.CreateDirectory(installRoot);

                // Créer une sauvegarde avant la mise à jour
                var backupPath = await CreateBackupAsync(
                    gameInstallPath,
                    chapter,
                    cancellationToken);
                if (backupPath != null)
                    _logger.LogInformation("Sauvegarde créée: {BackupPath}", backupPath);

                progress?.Report(new OperationProgress
                {
                    StatusMessage = $"Mise à jour du chapitre {chapter.Name}...",
                    PercentComplete = 5
                });
                // Supprimer les fichiers de base correspondant au manifest AVANT d'installer la version mise à jour
                try
                {
                    // Because the old files are gone, the base copy below finds no target to
                    // rename. An existing .BeforeTradFR kept from the first install is left
                    // untouched and stays the file uninstall restores. Errors here are only
                    // logged, so the copy still runs.
                    RemoveFilesFromManifest(detailManifest.Files, installRoot, cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Erreur lors de la suppression des fichiers de base avant mise à jour pour {ChapterId}", chapter.Id);
                }

                // Copier d'abord le pack de base
                CopyFilesFromManifest(detailManifest, sourceDirectory, installRoot, progress, cancellationToken);

                // Determine which options we will keep (required options)
                var optionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The option set is rebuilt from the manifest and the source package only. The
                // chapter's previous InstalledOptions are not read, so an earlier choice without a
                // folder in this package is left out and later overwritten.
                foreach (var opt in detailManifest.Options.Where(o => o.Required))
                    optionIds.Add(opt.Id);

                // Also include any options that physically exist in the source package
                foreach (var opt in detailManifest.Options)
                {
                    var srcOpt = Path.Combine(sourceDirectory, opt.Id);
                    if (Directory.Exists(srcOpt))
                        optionIds.Add(opt.Id);
                }

                // Ensuite copier les options souhaitées
                // Calculer le total de fichiers pour la mise à jour
                var totalFiles = optionIds.Sum(id => detailManifest.Options.First(o => o.Id == id).Files.Count);
                var updatedProcessed = 0;
                foreach (var optId in optionIds)
                {
                    var opt = detailManifest.Options.First(o => o.Id == optId);
                    CopyOptionFiles(opt, sourceDirectory, installRoot, progress, totalFiles, ref updatedProcessed, cancellationToken);
                }

                chapter.IsInstalled = true;
                // The manifest's Version is used when present, with the chapter's Version as
                // fallback.
                chapter.InstalledVersion = detailManifest.Version ?? chapter.Version;
                chapter.IsUpdateAvailable = false;
                // The setter is guarded so a failure here cannot turn a finished update into the
                // fallback path.
                try { chapter.InstalledOptions = optionIds.ToList(); } catch { }

                // Update marker to express the applied options and new version
                WriteInstallMarker(installRoot, chapter);

                progress?.Report(new OperationProgress
                {
                    StatusMessage = "Mise à jour terminée",
                    PercentComplete = 100
                });

                return true;
            }
            catch (OperationCanceledException)
            {
                // A cancelled update stops here; the fallback below would uninstall the chapter.
                _logger.LogWarning("Mise à jour du chapitre {ChapterId} annulée", chapter.Id);
                return false;
            }
            catch (Exception ex)
            {
                // The fallback backs up again and uninstalls with the same manifest, which also
                // restores .BeforeTradFR originals. It then runs the full install, whose bool
                // becomes the result. The uninstall result is not checked; only exceptions
                // escaping these calls reach the inner catch.
                _logger.LogWarning(ex, "Mise à jour partielle échouée pour {ChapterId}, tentative de réinstallation complète", chapter.Id);
                // Fallback: full reinstall to ensure consistent, clean state
                try
                {
                    await CreateBackupAsync(gameInstallPath, chapter, cancellationToken);
                    await UninstallChapterAsync(chapter, detailManifest, gameInstallPath, installRelativePath, cancellationToken);
                    return await InstallChapterAsync(chapter, detailManifest, gameInstallPath, installRelativePath, sourceDirectory, progress, cancellationToken);
                }
                catch (Exception ex2)
                {
                    _logger.LogError(ex2, "Échec de la réinstallation complète pour {ChapterId}", chapter.Id);
                    return false;
                }
            }
        }

        /// <summary>
        /// Désinstalle un chapitre
        /// </summary>
        public async Task<bool> UninstallChapterAsync(
            Chapter chapter,
            ChapterDetailManifest detailManifest,
            string gameInstallPath,
            string installRelativePath,
            CancellationToken cancellationToken = default)
        {
            // Base files are removed and kept originals restored, then every manifest option's
            // files, then the installed options' files and folders. Finally the marker is deleted
            // and the chapter's install state is cleared.
            _logger.LogInformation(
                "Désinstallation du chapitre {ChapterId}",
                chapter.Id);

            try
            {
                if (string.IsNullOrWhiteSpace(installRelativePath))
                    throw new ArgumentException("Le chemin d'installation ne peut pas être vide.", nameof(installRelativePath));

                if (Path.IsPathRooted(installRelativePath))
                    throw new ArgumentException("Le chemin d'installation doit être relatif.", nameof(installRelativePath));

                var installRoot = Path.Combine(gameInstallPath, installRelativePath);

                // Remove base-pack files. A game file that the install kept aside with the
                // `.BeforeTradFR` suffix gets restored.
                foreach (var file in detailManifest.Files)
                {
                    // A path with no segments, or one resolving outside installRoot, yields an
                    // empty string and is skipped with a warning instead of stopping the
                    // uninstall.
                    var targetPath = ResolveInstalledTargetPath(installRoot, file.Path);
                    if (string.IsNullOrWhiteSpace(targetPath))
                    {
                        _logger.LogWarning("Chemin de désinstallation invalide pour {File}", file.Path);
                        continue;
                    }

                    var keptOriginal = targetPath + ".BeforeTradFR";

                    if (File.Exists(targetPath))
                    {
                        File.Delete(targetPath);
                        _logger.LogInformation("Fichier supprimé: {File}", targetPath);
                    }
                    else
                    {
                        _logger.LogDebug("Fichier déjà absent: {File}", targetPath);
                    }

                    // Restore the original file if we renamed it for replacement
                    if (File.Exists(keptOriginal))
                    {
                        // Ensure target directory exists
                        var origDir = Path.GetDirectoryName(targetPath);
                        if (!string.IsNullOrEmpty(origDir)) Directory.CreateDirectory(origDir);
                        // The target was deleted just above, so the move without overwrite
                        // normally finds the spot free. If it throws, the outer catch returns
                        // false before the chapter state is reset.
                        File.Move(keptOriginal, targetPath, overwrite: false);
                        _logger.LogInformation("Fichier original restauré: {File}", targetPath);
                    }
                    else
                    {
                        // Folders are cleaned up only when no original was restored, since a
                        // restored file keeps its folder in use.
                        CleanupEmptyDirectories(Path.GetDirectoryName(targetPath), installRoot);
                    }

                }

                // Remove option-specific files and directories (best-effort)
                try
                {
                    // This pass covers every option in the manifest, installed or not, so files
                    // from options chosen outside InstalledOptions are also removed. The first
                    // failing option ends the pass, which is only logged.
                    foreach (var option in detailManifest.Options)
                    {
                        RemoveOptionFiles(option, installRoot, cancellationToken);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Erreur lors de la suppression des fichiers d'options pour le chapitre {ChapterId}", chapter.Id);
                }

                // Remove option-specific files for installed options (use installed options if present)
                try
                {
                    // The second pass repeats deletion for installed options and adds a recursive
                    // delete of installRoot/<optionId>. The path check keeps that delete inside
                    // installRoot; for example, an id of ".." resolves to the parent and is
                    // refused.
                    if (chapter.InstalledOptions != null)
                    {
                        foreach (var optId in chapter.InstalledOptions.Distinct(StringComparer.OrdinalIgnoreCase))
                        {
                            var opt = detailManifest.Options.FirstOrDefault(o => string.Equals(o.Id, optId, StringComparison.OrdinalIgnoreCase));
                            if (opt != null)
                            {
                                RemoveOptionFiles(opt, installRoot, cancellationToken);
                            }

                            // Also attempt to remove the folder if it exists
                            var optDir = Path.Combine(installRoot, optId);
                            if (IsPathInsideDirectory(installRoot, optDir) && Directory.Exists(optDir))
                            {
                                try { Directory.Delete(optDir, true); }
                                catch (Exception ex) { _logger.LogWarning(ex, "Impossible de supprimer le dossier d'option {OptDir}", optDir); }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Erreur lors de la suppression des options installées pour le chapitre {ChapterId}", chapter.Id);
                }

                // Remove local marker file if present
                RemoveInstallMarker(installRoot);

                // The state is only reset when the method gets this far. An exception in the
                // base-file loop returns false with IsInstalled still true.
                chapter.IsInstalled = false;
                chapter.InstalledVersion = null;
                try { chapter.InstalledOptions = new List<string>(); } catch { }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Erreur lors de la désinstallation du chapitre {ChapterId}",
                    chapter.Id);
                return false;
            }
        }

        /// <summary>
        /// Applying options rebuilds the install from scratch: backup, full uninstall, base copy,
        /// then the selected options plus all required ones.
        /// </summary>
        public async Task<bool> ApplyChapterOptionsAsync(
            Chapter chapter,
            ChapterDetailManifest detailManifest,
            string gameInstallPath,
            string installRelativePath,
            string sourceDirectory,
            IReadOnlyCollection<string> selectedOptionIds,
            IProgress<OperationProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            _logger.LogInformation("Application des options pour le chapitre {ChapterId}", chapter.Id);

            try
            {
                if (string.IsNullOrWhiteSpace(installRelativePath))
                    throw new ArgumentException("Le chemin d'installation ne peut pas être vide.", nameof(installRelativePath));

                if (Path.IsPathRooted(installRelativePath))
                    throw new ArgumentException("Le chemin d'installation doit être relatif.", nameof(installRelativePath));

                var installRoot = Path.Combine(gameInstallPath, installRelativePath);

                // Ensure required options are included
                var selected = new HashSet<string>(selectedOptionIds, StringComparer.OrdinalIgnoreCase);
                // Ids are matched case-insensitively, and required ids are added even if the
                // caller left them out. Ids not found in the manifest stay in the set and are
                // saved into InstalledOptions, though no files are copied for them.
                foreach (var o in detailManifest.Options.Where(o => o.Required))
                    selected.Add(o.Id);

                var selectedOptions = detailManifest.Options.Where(option => selected.Contains(option.Id)).ToList();

                var totalCounted = 0;

                try
                {
                    // Always create a backup before modifying an installed chapter
                    await CreateBackupAsync(gameInstallPath, chapter, cancellationToken);

                    // Step 1: uninstall current installation to guarantee a clean state and avoid leftover directories/files
                    var previousVersion = chapter.InstalledVersion;
                    // The version is read before this call because uninstall sets InstalledVersion
                    // to null. It is the fallback when the manifest has no Version.
                    await UninstallChapterAsync(chapter, detailManifest, gameInstallPath, installRelativePath, cancellationToken);

                    // Step 2: copy base package files
                    var baseSource = Path.Combine(sourceDirectory, "base");
                    // The base pack is read from sourceDirectory/base when that folder exists,
                    // otherwise from sourceDirectory itself. Option files still come from
                    // sourceDirectory/<optionId> either way.
                    if (!Directory.Exists(baseSource)) baseSource = sourceDirectory;
                    CopyFilesFromManifest(detailManifest, baseSource, installRoot, progress, cancellationToken);

                    // Step 3: copy selected option folder files
                    totalCounted = 0;
                    // totalFiles counts only the selected options' files; the base copy above
                    // reported its own separate 0–100 run.
                    var totalFiles = selectedOptions.Sum(o => o.Files.Count);
                    foreach (var opt in selectedOptions)
                    {
                        CopyOptionFiles(opt, sourceDirectory, installRoot, progress, totalFiles, ref totalCounted, cancellationToken);
                    }

                    chapter.IsInstalled = true;
                    chapter.InstalledVersion = detailManifest.Version ?? previousVersion;
                    chapter.IsUpdateAvailable = false;
                    try { chapter.InstalledOptions = selected.ToList(); } catch { }

                    WriteInstallMarker(installRoot, chapter);

                    progress?.Report(new OperationProgress { StatusMessage = "Options appliquées", PercentComplete = 100 });
                    return true;
                }
                catch (Exception ex)
                {
                    // Any exception in the rebuild, cancellation included, is caught here and
                    // logged as an error. The outer handlers only see failures from the checks and
                    // set-building before it.
                    _logger.LogError(ex, "Erreur lors de l'application des options pour {ChapterId}", chapter.Id);
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Application des options annulée pour le chapitre {ChapterId}", chapter.Id);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de l'application des options pour le chapitre {ChapterId}", chapter.Id);
                return false;
            }
        }

        /// <summary>
        /// Repair checks the hashes of base files and of required plus installed options, and
        /// recopies each failing file from the package. It then checks again and returns true,
        /// clearing IsCorrupted, only when the second check finds nothing invalid.
        /// </summary>
        public async Task<bool> RepairChapterAsync(
            Chapter chapter,
            ChapterDetailManifest detailManifest,
            string gameInstallPath,
            string installRelativePath,
            string sourceDirectory,
            IProgress<OperationProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            _logger.LogInformation("Réparation du chapitre {ChapterId}", chapter.Id);

            try
            {
                if (string.IsNullOrWhiteSpace(installRelativePath))
                    throw new ArgumentException("Le chemin d'installation ne peut pas être vide.", nameof(installRelativePath));

                var installRoot = Path.Combine(gameInstallPath, installRelativePath);

                // Calculer la liste des fichiers attendus
                var expectedHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var file in detailManifest.Files.Where(f => !string.IsNullOrWhiteSpace(f.Checksum)))
                {
                    var normalized = NormalizeRelativePath(file.Path);
                    // A checksum like "algo:1a2b" is split once at the first colon and keeps
                    // "1a2b"; one with no colon is kept whole. Paths are keyed after normalization
                    // and compared case-insensitively.
                    var parts = file.Checksum!.Trim().Split(':', 2);
                    expectedHashes[normalized] = parts.Length == 2 ? parts[1] : parts[0];
                }

                // Déterminer options sélectionnées
                var optionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var o in detailManifest.Options.Where(o => o.Required)) optionIds.Add(o.Id);
                if (chapter.InstalledOptions != null) foreach (var id in chapter.InstalledOptions) optionIds.Add(id);

                // Ajouter fichiers des options sélectionnées
                foreach (var opt in detailManifest.Options.Where(o => optionIds.Contains(o.Id)))
                {
                    foreach (var f in opt.Files.Where(f => !string.IsNullOrWhiteSpace(f.Checksum)))
                    {
                        var p = NormalizeRelativePath(f.Path);
                        var parts = f.Checksum!.Trim().Split(':', 2);
                        // An option file at the same normalized path replaces the base file's
                        // expected hash, since the option's copy is what ends up at that path.
                        expectedHashes[p] = parts.Length == 2 ? parts[1] : parts[0];
                    }
                }

                // Vérifier et lister fichiers invalides
                var verification = await _fileVerification.VerifyDirectoryAsync(installRoot, expectedHashes, cancellationToken);
                // Only entries with a false result are handled below; what fails is decided by the
                // verification service.
                var invalid = verification.Where(kv => !kv.Value).Select(kv => kv.Key).ToList();

                if (invalid.Count == 0)
                {
                    chapter.IsCorrupted = false;
                    _logger.LogInformation("Aucun fichier invalide trouvé pour {ChapterId}", chapter.Id);
                    return true;
                }

                _logger.LogInformation("{Count} fichiers manquants/invalides trouvés pour {ChapterId}, tentative de remplacement...", invalid.Count, chapter.Id);

                var replaced = 0;
                var total = invalid.Count;

                foreach (var missingPath in invalid)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Keys come from the verification result, and any key that would resolve
                    // outside installRoot is skipped with a warning.
                    if (!IsPathInsideDirectory(installRoot, Path.Combine(installRoot, missingPath)))
                    {
                        _logger.LogWarning("Chemin de réparation invalide pour {File}", missingPath);
                        continue;
                    }

                    string? sourcePath = null;
                    // Each selected option folder is searched first, in set order, as an option file
                    // overrides the base file at the same path; then the package root.
                    // chercher dans dossiers d'options
                    foreach (var optId in optionIds)
                    {
                        var candidate = Path.Combine(sourceDirectory, optId, missingPath);
                        if (IsPathInsideDirectory(sourceDirectory, candidate) && File.Exists(candidate)) { sourcePath = candidate; break; }
                    }
                    // Chercher source dans base
                    var baseCandidate = Path.Combine(sourceDirectory, missingPath);
                    if (sourcePath == null && IsPathInsideDirectory(sourceDirectory, baseCandidate) && File.Exists(baseCandidate)) sourcePath = baseCandidate;

                    // Prepare destination path
                    var dest = Path.Combine(installRoot, missingPath);
                    var destDir = Path.GetDirectoryName(dest);
                    if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);

                    // Backup existing file for rollback if present and a replacement exists
                    try
                    {
                        // The current file is renamed to .BeforeTradFR only when a replacement
                        // exists and no such backup is present, so the first kept original is
                        // never overwritten. A failed rename is logged, and the copy below still
                        // overwrites.
                        if (sourcePath != null && File.Exists(dest))
                        {
                            var backup = dest + ".BeforeTradFR";
                            if (!File.Exists(backup))
                            {
                                File.Move(dest, backup);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Impossible de sauvegarder l'ancien fichier avant remplacement: {File}", dest);
                    }

                    // Attempt copy from source if available
                    if (!string.IsNullOrWhiteSpace(sourcePath) && File.Exists(sourcePath))
                    {
                        File.Copy(sourcePath, dest, overwrite: true);
                        replaced++;
                        // For example, replacing 2 of 8 invalid files gives 25%. Files without a
                        // source don't advance the count, so the run can end below 100.
                        var pct = total == 0 ? 100 : Math.Clamp(((double)replaced / total) * 100, 0, 100);
                        progress?.Report(new OperationProgress { StatusMessage = $"Remplacement de {missingPath}", PercentComplete = pct });
                        continue;
                    }

                    // If no source available, leave replacement to detailManifest/package (no download implemented here)
                    _logger.LogWarning("Fichier source introuvable pour la réparation: {Source}", missingPath);
                }

                // Re-verify
                var reverification = await _fileVerification.VerifyDirectoryAsync(installRoot, expectedHashes, cancellationToken);
                // The same expected map is used, so a file left without a source fails again here
                // and makes the result false.
                var stillInvalid = reverification.Where(kv => !kv.Value).Select(kv => kv.Key).ToList();

                if (stillInvalid.Count == 0)
                {
                    chapter.IsCorrupted = false;
                    _logger.LogInformation("Réparation partielle réussie pour {ChapterId}", chapter.Id);
                    return true;
                }

                _logger.LogWarning("Réparation incomplète, {Count} fichiers restent invalides", stillInvalid.Count);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la réparation du chapitre {ChapterId}", chapter.Id);
                return false;
            }
        }

        /// <summary>
        /// Builds the same expected-hash map as repair: base entries first, then required and
        /// installed options overriding the same paths. It returns the verification service's
        /// per-path results directly. Exceptions from the service are not caught here and reach the
        /// caller.
        /// </summary>
        public async Task<Dictionary<string, bool>> VerifyInstalledChapterAsync(
            Chapter chapter,
            ChapterDetailManifest detailManifest,
            string gameInstallPath,
            string installRelativePath,
            CancellationToken cancellationToken = default)
        {
            var installRoot = Path.Combine(gameInstallPath, installRelativePath);
            var expectedHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var file in detailManifest.Files.Where(file => !string.IsNullOrWhiteSpace(file.Checksum)))
            {
                var normalized = NormalizeRelativePath(file.Path);
                var parts = file.Checksum!.Trim().Split(':', 2);
                expectedHashes[normalized] = parts.Length == 2 ? parts[1] : parts[0];
            }

            var optionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var option in detailManifest.Options.Where(option => option.Required))
                optionIds.Add(option.Id);
            if (chapter.InstalledOptions != null)
            {
                foreach (var optionId in chapter.InstalledOptions)
                    optionIds.Add(optionId);
            }

            foreach (var option in detailManifest.Options.Where(option => optionIds.Contains(option.Id)))
            {
                foreach (var file in option.Files.Where(file => !string.IsNullOrWhiteSpace(file.Checksum)))
                {
                    var normalized = NormalizeRelativePath(file.Path);
                    var parts = file.Checksum!.Trim().Split(':', 2);
                    expectedHashes[normalized] = parts.Length == 2 ? parts[1] : parts[0];
                }
            }

            return await _fileVerification.VerifyDirectoryAsync(installRoot, expectedHashes, cancellationToken);
        }
        #region Backup Methods

        /// <summary>
        /// Crée une sauvegarde du chapitre avant modification
        /// </summary>
        public async Task<string?> CreateBackupAsync(
            string gameInstallPath,
            Chapter chapter,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // Backups go to gameInstallPath/Backups/Chapter_<id>_<UTC yyyyMMdd_HHmmss>. Two
                // backups in the same second share one folder, and the later copy overwrites files
                // with the same names.
                var backupDir = Path.Combine(gameInstallPath, "Backups");
                Directory.CreateDirectory(backupDir);
                
                var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                var backupPath = Path.Combine(backupDir, $"Chapter_{chapter.Id}_{timestamp}");
                var source = Path.Combine(gameInstallPath, "Mods", $"Chapter_{chapter.Id}");
                
                // A missing source folder and an IO error both return null, so callers cannot tell
                // them apart; every caller treats the backup as optional.
                if (Directory.Exists(source))
                {
                    Directory.CreateDirectory(backupPath);
                    CopyDirectory(source, backupPath);
                    _logger.LogInformation("Sauvegarde créée : {BackupPath}", backupPath);
                    return backupPath;
                }
                
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la création de la sauvegarde");
                return null;
            }
        }

        /// <summary>
        /// Copies the files of one level, overwriting same-named files at the destination, then
        /// creates and recurses into each subfolder. The top destination folder must already exist,
        /// which the caller ensures.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destDir)
        {
            var sourceDirInfo = new DirectoryInfo(sourceDir);
            
            foreach (var file in sourceDirInfo.GetFiles())
            {
                var destPath = Path.Combine(destDir, file.Name);
                file.CopyTo(destPath, true);
            }

            foreach (var subDir in sourceDirInfo.GetDirectories())
            {
                var destSubDir = Path.Combine(destDir, subDir.Name);
                Directory.CreateDirectory(destSubDir);
                CopyDirectory(subDir.FullName, destSubDir);
            }
        }

        /// <summary>
        /// Copies every base file from sourceDirectory to the same relative path under installRoot.
        /// A bad path or a file missing from the package throws and stops the copy, leaving earlier
        /// files in place.
        /// </summary>
        private void CopyFilesFromManifest(
            ChapterDetailManifest manifest,
            string sourceDirectory,
            string installRoot,
            IProgress<OperationProgress>? progress,
            CancellationToken cancellationToken)
        {
            var manifestFiles = manifest.Files;
            var total = manifestFiles.Count;
            var processed = 0;

            foreach (var file in manifestFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Nettoyer le chemin du fichier pour éviter les caractères invalides dans le chemin source
                var cleanedSourceFilePath = NormalizeRelativePath(file.Path).TrimStart(Path.DirectorySeparatorChar);
                var sourcePath = Path.Combine(
                    sourceDirectory,
                    cleanedSourceFilePath);

                // Both sides are checked, so a path such as "../x" that leaves either folder
                // throws InvalidDataException before anything is touched for that entry.
                if (!IsPathInsideDirectory(sourceDirectory, sourcePath) || !IsPathInsideDirectory(installRoot, Path.Combine(installRoot, cleanedSourceFilePath)))
                    throw new InvalidDataException($"Chemin invalide dans le manifest: {file.Path}");

                if (!File.Exists(sourcePath))
                    throw new FileNotFoundException($"Fichier attendu manquant dans le package: {sourcePath}");
                // Utiliser le même chemin relatif pour la destination afin d'éviter que les fichiers soient placés à la racine
                var targetPath = Path.Combine(installRoot, cleanedSourceFilePath);
                
                // Vérifier si le fichier existe déjà et en faire une sauvegarde si nécessaire
                var targetBackupPath = targetPath + ".BeforeTradFR";

                var directory = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // An existing target is renamed to .BeforeTradFR only once. On a reinstall the
                // backup already exists, so the first original is kept and the current file is
                // simply overwritten by the copy.
                if (File.Exists(targetPath) && !File.Exists(targetBackupPath))
                {
                    File.Move(targetPath, targetBackupPath);
                }

                File.Copy(sourcePath, targetPath, overwrite: true);
                processed++;

                // total is at least 1 inside the loop, so there is no division by zero; for
                // example, 3 of 4 files gives 75%.
                var percent = Math.Clamp((processed / (double)total) * 100, 0, 100);
                progress?.Report(new OperationProgress
                {
                    StatusMessage = $"Copie de {cleanedSourceFilePath}",
                    PercentComplete = percent
                });
            }
        }

        /// <summary>
        /// Both paths are made absolute and compared as strings, ignoring case, with an empty base
        /// meaning the current directory. The separator appended to the base makes "...\Mods2" fail
        /// against "...\Mods". It also makes the base folder itself count as outside, which is what
        /// stops the folder cleanup at installRoot.
        /// </summary>
        private static bool IsPathInsideDirectory(string baseDirectory, string path)
        {
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
            if (!Path.EndsInDirectorySeparator(fullBase))
                fullBase += Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both slash kinds become the platform separator and leading ones are stripped, so
        /// "/a\b/c.txt" becomes "a\b\c.txt" on Windows. ".." segments are kept, so the callers'
        /// inside-folder checks still see them.
        /// </summary>
        private static string NormalizeRelativePath(string path)
        {
            return path
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Only empty folders are deleted, since the delete is not recursive. A null, blank,
        /// missing or outside path ends the walk at once.
        /// </summary>
        private void CleanupEmptyDirectories(string? directory, string installRoot)
        {
            while (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory) && IsPathInsideDirectory(installRoot, directory))
            {
                if (Directory.EnumerateFileSystemEntries(directory).Any())
                    break;

                Directory.Delete(directory);
                // The walk climbs parents inside installRoot, stopping at a folder that still
                // holds entries or at installRoot itself, which is kept.
                directory = Path.GetDirectoryName(directory);
            }
        }

        /// <summary>
        /// The marker stores version (chapter.Version, empty when null) and installedOptions as
        /// JSON, for example {"version":"1.2","installedOptions":["a"]}, replacing any earlier
        /// marker. Write errors are ignored, so a finished install still reports success.
        /// </summary>
        private static void WriteInstallMarker(string installRoot, Chapter chapter)
        {
            try
            {
                var marker = Path.Combine(installRoot, ".welvedex.installed");
                var json = JsonSerializer.Serialize(new {
                    version = chapter.Version ?? string.Empty,
                    installedOptions = chapter.InstalledOptions ?? new List<string>()
                });
                File.WriteAllText(marker, json);
            }
            catch { }
        }

        /// <summary>
        /// A missing marker and a failed delete are both ignored, so uninstall continues either
        /// way.
        /// </summary>
        private static void RemoveInstallMarker(string installRoot)
        {
            try
            {
                var marker = Path.Combine(installRoot, ".welvedex.installed");
                if (File.Exists(marker)) File.Delete(marker);
            }
            catch { }
        }

        /// <summary>
        /// Drops the first segment only when nothing with that name exists under installRoot and
        /// more segments follow. For example, "pack/data/f.bin" resolves to installRoot/data/f.bin
        /// when installRoot/pack is absent, but stays installRoot/pack/data/f.bin when it exists;
        /// "f.bin" alone is never shortened. Empty input or a result outside installRoot gives an
        /// empty string.
        /// </summary>
        private static string ResolveInstalledTargetPath(string installRoot, string manifestPath)
        {
            var normalized = NormalizeRelativePath(manifestPath);
            var segments = normalized.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
                .ToList();

            if (segments.Count == 0)
                return string.Empty;

            var candidatePath = Path.Combine(installRoot, segments[0]);
            if (!Directory.Exists(candidatePath) && !File.Exists(candidatePath) && segments.Count > 1)
            {
                segments.RemoveAt(0);
            }

            if (segments.Count == 0)
                return string.Empty;

            var relativePath = string.Join(Path.DirectorySeparatorChar, segments);
            var resolved = Path.Combine(installRoot, relativePath);
            return IsPathInsideDirectory(installRoot, resolved) ? resolved : string.Empty;
        }

        /// <summary>
        /// Copies an option's files from sourceDirectory/&lt;optionId&gt;/&lt;path&gt; to
        /// installRoot/&lt;path&gt;, overwriting without the .BeforeTradFR rename used for base
        /// files. processed is shared with the caller so several options count toward one
        /// totalFiles.
        /// </summary>
        private void CopyOptionFiles(
            ChapterOption option,
            string sourceDirectory,
            string installRoot,
            IProgress<OperationProgress>? progress,
            int totalFiles,
            ref int processed,
            CancellationToken cancellationToken)
        {
            foreach (var file in option.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Nettoyer le chemin du fichier pour éviter les caractères invalides
                var cleanedFilePath = NormalizeRelativePath(file.Path).TrimStart(Path.DirectorySeparatorChar);

                // foldered structure: sourceDirectory/<optionId>/<path>
                var sourcePath = Path.Combine(sourceDirectory, option.Id, cleanedFilePath);

                // A path leaving the package folder or installRoot throws InvalidDataException,
                // and a file missing from the option folder throws FileNotFoundException; either
                // stops the whole operation.
                if (!IsPathInsideDirectory(sourceDirectory, sourcePath) || !IsPathInsideDirectory(installRoot, Path.Combine(installRoot, cleanedFilePath)))
                    throw new InvalidDataException($"Chemin invalide dans le manifest d'option ({option.Id}): {file.Path}");

                if (!File.Exists(sourcePath))
                    throw new FileNotFoundException($"Fichier attendu manquant dans le package d'option ({option.Id}): {sourcePath}");

                var targetPath = Path.Combine(installRoot, cleanedFilePath);

                var directory = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.Copy(sourcePath, targetPath, overwrite: true);
                processed++;

                // A totalFiles of zero reports 100 instead of dividing by zero.
                var percent = totalFiles == 0 ? 100 : Math.Clamp((processed / (double)totalFiles) * 100, 0, 100);
                progress?.Report(new OperationProgress
                {
                    StatusMessage = $"Copie de {cleanedFilePath}",
                    PercentComplete = percent
                });
            }
        }

        /// <summary>
        /// Supprime les fichiers associés à une option installée.
        /// </summary>
        private void RemoveOptionFiles(ChapterOption option, string installRoot, CancellationToken cancellationToken)
        {
            // Each file is resolved the same way uninstall resolves base files, deleted if
            // present, and its empty parent folders are pruned. Unlike base files, no
            // .BeforeTradFR original is restored for option files.
            foreach (var file in option.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var filePath = ResolveInstalledTargetPath(installRoot, file.Path);
                // Unresolvable or outside paths are logged and skipped, so one bad entry does not
                // stop removing the rest.
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    _logger.LogWarning("Chemin de suppression invalide pour {File}", file.Path);
                    continue;
                }

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    _logger.LogInformation("Fichier d'option supprimé: {File}", filePath);
                }

                CleanupEmptyDirectories(Path.GetDirectoryName(filePath), installRoot);
            }
        }

        #endregion
    }
}
