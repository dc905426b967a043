namespace Welvedex.Models;

/// <summary>
/// Entrée d'un chapitre dans chapters.json. Path and ManifestUrl are absolute URLs or relative to
/// the server base.
/// </summary>
public class ChapterInfo
{
    /// <summary>
    /// "chapter" followed by the chapter number, for example "chapter3".
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Path { get; set; } = string.Empty;
    public string ManifestUrl { get; set; } = string.Empty;
    public string InstallPathSteam { get; set; } = string.Empty;
    public string InstallPathEpic { get; set; } = string.Empty;
    public string? Checksum { get; set; }
}
