namespace Welvedex.Models;

/// <summary>
/// Liste des chapitres publiée par le serveur (chapters.json).
/// </summary>
public class ChapterManifest
{
    public List<ChapterInfo> Chapters { get; set; } = [];
}
