/*
 * Settings for the "Server" configuration section: a base URL, manifest file names, HTTP timeout
 * and retry count, remote policy polling interval, and per-manifest HTTP cache lifetimes in
 * seconds.
 */
namespace Welvedex.Core.Configuration;

/// <summary>
/// Server connection and API configuration options.
/// </summary>
public sealed class ServerOptions
{
    public const string SectionName = "Server";

    public string DefaultUrl { get; set; } = "https://uploads.example/fichiers/welvedex/upload";

    public string ManifestFileName { get; set; } = "chapters.json";

    public string UpdateManifestFileName { get; set; } = "launcher.json";

    public int TimeoutSeconds { get; set; } = 30;

    public int MaxRetries { get; set; } = 3;

    public int RemoteControlPolicyPollingIntervalSeconds { get; set; } = 30;

    public bool EnableHttpCache { get; set; } = true;

    /// <summary>
    /// 86400 seconds is one day, while the detail manifest below keeps 600 seconds and the update
    /// manifest 30.
    /// </summary>
    public int ChapterManifestCacheSeconds { get; set; } = 86400;

    public int ChapterDetailManifestCacheSeconds { get; set; } = 600;

    public int UpdateManifestCacheSeconds { get; set; } = 30;
}
