/*
 * Settings for the "Developer" configuration section: a default key file name, a key file suffix,
 * and a relative key-list JSON path.
 */
namespace Welvedex.Core.Configuration;

/// <summary>
/// Developer access configuration options.
/// </summary>
public class DeveloperOptions
{
    public const string SectionName = "Developer";

    public string KeyFileName { get; set; } = "dev.key";

    public string KeyFileSuffix { get; set; } = "_dev.key";

    public string KeyListFileName { get; set; } = "api/dev-keys.json";
}
