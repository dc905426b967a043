namespace Welvedex.Core.Models;

/// <summary>
/// Launcher update check result including policy metadata.
/// </summary>
public sealed record LauncherUpdateCheckResult
{
    /// <summary>
    /// Null when no update applies; the policy is still returned either way.
    /// </summary>
    public LauncherUpdateInfo? UpdateInfo { get; init; }
    
    public LauncherControlPolicy ControlPolicy { get; init; } = new();
}
