using System.Text.Json.Serialization;

namespace Welvedex.Core.Models;

/// <summary>
/// Launcher update manifest aligned with the remote update manifest contract.
/// </summary>
public sealed record LauncherUpdateManifest
{
    public string Channel { get; init; } = "stable";

    /// <summary>
    /// Kept as a string so the raw manifest text survives deserialization before parsing.
    /// </summary>
    public string Version { get; init; } = "0.0.0";

    public string PackageUrl { get; init; } = string.Empty;

    public long PackageSize { get; init; }

    public string Sha256 { get; init; } = string.Empty;

    public string? ReleaseNotesUrl { get; init; }

    /// <summary>
    /// Serialized under the JSON key "control", not the property name.
    /// </summary>
    [JsonPropertyName("control")]
    public LauncherControlPolicy ControlPolicy { get; init; } = new();
}
