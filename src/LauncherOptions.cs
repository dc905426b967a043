/*
 * Holds the launcher's Launcher configuration section, bound in App.ConfigureServices; each string
 * defaults to empty when absent.
 */
using Welvedex.Core.Configuration;

namespace Welvedex;

public class LauncherOptions
{
    public string ModVersionsUrl { get; set; } = string.Empty;
    public string LauncherUpdateUrl { get; set; } = string.Empty;
    public string SupportUrl { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Company { get; set; } = string.Empty;
}
