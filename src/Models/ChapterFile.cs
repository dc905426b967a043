namespace Welvedex.Models;

/// <summary>
/// Fichier d'un chapitre, relatif à son dossier.
/// </summary>
public class ChapterFile
{
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// "sha256:&lt;hex&gt;", or null when the file is not checked.
    /// </summary>
    public string? Checksum { get; set; }
    public long Size { get; set; }
}
