namespace Welvedex.Core.Models;

/// <summary>
/// Launcher package information available for download.
/// </summary>
public sealed record LauncherUpdateInfo
{
    public required string Channel { get; init; }

    /// <summary>
    /// Parsed form of the manifest's string version, used for comparison.
    /// </summary>
    public required Version RemoteVersion { get; init; }

    public required string PackageUrl { get; init; }

    public long PackageSize { get; init; }

    /// <summary>
    /// Empty means no expected hash was supplied.
    /// </summary>
    public string Sha256 { get; init; } = string.Empty;

    public string? ReleaseNotesUrl { get; init; }

    /// <summary>
    /// Chemin vers le package téléchargé localement (renseigné après téléchargement).
    /// </summary>
    public string? DownloadedFilePath { get; init; }
}
