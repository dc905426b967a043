namespace Welvedex.Core.Models;

/// <summary>
/// Available platform/store sources for the game.
/// </summary>
public enum GamePlatform
{
    Unknown,
    Steam,
    Epic,
    /// <summary>
    /// Both means the game was found on Steam and Epic together.
    /// </summary>
    Both
}
