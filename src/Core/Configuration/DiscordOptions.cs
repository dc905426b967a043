namespace Welvedex.Core.Configuration;

/// <summary>
/// Discord Rich Presence configuration options.
/// </summary>
public class DiscordOptions
{
    public const string SectionName = "Discord";

    /// <summary>
    /// Empty by default, so presence needs a configured id.
    /// </summary>
    public string ClientId { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;
}
