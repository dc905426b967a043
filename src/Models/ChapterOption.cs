namespace Welvedex.Models;

/// <summary>
/// Option d'un chapitre ; its files are served under a folder named by its id.
/// </summary>
public class ChapterOption
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool Required { get; set; }
    public long Size { get; set; }
    public List<ChapterFile> Files { get; set; } = [];
}
