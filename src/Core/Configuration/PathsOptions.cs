namespace Welvedex.Core.Configuration;

/// <summary>
/// Local cache paths configuration.
/// </summary>
public sealed class PathsOptions
{
    public const string SectionName = "Paths";

    /// <summary>
    /// Relative value, resolved against a base directory elsewhere.
    /// </summary>
    public string CacheDirectory { get; set; } = "Cache";
}
