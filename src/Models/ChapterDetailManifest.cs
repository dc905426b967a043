namespace Welvedex.Models;

/// <summary>
/// Manifeste détaillé d'un chapitre : fichiers de base et options.
/// </summary>
public class ChapterDetailManifest
{
    public string Chapter { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string ReleaseDate { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public List<ChapterFile> Files { get; set; } = [];
    public long TotalSize { get; set; }
    public List<ChapterOption> Options { get; set; } = [];
}
