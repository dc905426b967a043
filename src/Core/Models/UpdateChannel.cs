namespace Welvedex.Core.Models;

/// <summary>
/// Launcher update channels.
/// </summary>
public enum UpdateChannel
{
    Stable,
    Beta,
    /// <summary>
    /// Development is meant for developer key holders only.
    /// </summary>
    Development
}
