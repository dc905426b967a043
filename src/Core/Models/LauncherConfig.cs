using System.Collections.Generic;

namespace Welvedex.Core.Models;

/// <summary>
/// Modelo de configuração do Launcher. Alguns dos campos são definidos remotamente
/// </summary>
public class LauncherConfig
{
    public string LauncherVersion { get; set; } = string.Empty;
    public string GameVersion { get; set; } = string.Empty;
    public List<Chapter> Chapters { get; set; } = [];
    /// <summary>
    /// Collection initializer syntax gives an empty dictionary, so a config without URLs is never
    /// null.
    /// </summary>
    public Dictionary<string, string> Urls { get; set; } = [];
    public bool MaintenanceMode { get; set; }
    public string? MaintenanceMessage { get; set; }
}
