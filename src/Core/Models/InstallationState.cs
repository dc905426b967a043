namespace Welvedex.Core.Models;

/// <summary>
/// Application installation state.
/// </summary>
public enum InstallationState
{
    Idle,
    Checking,
    Downloading,
    Installing,
    Updating,
    Repairing,
    /// <summary>
    /// Completed, Error and Cancelled are the terminal states.
    /// </summary>
    Completed,
    Error,
    Cancelled
}
