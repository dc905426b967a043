/*
 * Locates a Windows Epic Games install of the game by reading the launcher's JSON ".item"
 * manifests under CommonApplicationData. A manifest counts only when its DisplayName or AppName
 * contains one of KnownNames, ignoring case. Each public lookup scans the manifest folder again on
 * its own, and they share nothing but KnownNames. GetGameInstallPath prefers a manifest's
 * InstallLocation and falls back to probing folders under Program Files (x86)\Epic Games, and
 * IsInstalled is just that lookup. Every public method catches any exception and returns null.
 */
using System.IO;
using System.Text.Json;

namespace Welvedex.Core.Services.Detection;

/// <summary>
/// Detector Epic Games
/// </summary>
public class EpicDetector : IGameDetector
{
    /// <summary>
    /// Matched as substrings in IsKnownGameName, so a manifest name that only contains one of these
    /// still counts. Their order matters only in the fallback folder probe, where the first folder
    /// that exists wins.
    /// </summary>
    private static readonly string[] KnownNames =
    [
        "Poppy Playtime",
        "Poppy Playtime VF",
        "PoppyPlaytimeVF",
        "poppy-playtime-vf",
    ];

    /// <summary>
    /// Retorna o caminho de instalação do jogo via Epic Games
    /// </summary>
    public string? GetGameInstallPath()
    {
        try
        {
            // On a typical machine this resolves to
            // C:\ProgramData\Epic\EpicGamesLauncher\Data\Manifests.
            string epicManifestPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Epic", "EpicGamesLauncher", "Data", "Manifests"
            );

            string? manifestPath = TryFindInstallFromManifest(epicManifestPath);
            // A manifest hit is returned as is, because TryFindInstallFromManifest has already
            // checked that the folder exists.
            if (!string.IsNullOrWhiteSpace(manifestPath))
            {
                return manifestPath;
            }

            // Fallback para instalações mais comuns da Epic em Windows x64.
            string defaultInstallDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "Epic Games"
            );

            // If the Epic Games parent folder is missing, none of the candidate folders can exist,
            // so the probe stops here.
            if (!Directory.Exists(defaultInstallDirectory))
            {
                return null;
            }

            // Candidates are tried in KnownNames order, and the first existing folder is returned.
            foreach (string knownName in KnownNames)
            {
                string candidate = Path.Combine(defaultInstallDirectory, knownName);
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }
        catch
        {
            // Any failure, such as access denied while enumerating, is reported as not found, so
            // callers treat the game as not installed.
            return null;
        }
    }

    /// <summary>
    /// Retorna o link de inicialização do jogo via Epic Games (caso esteja instalado)
    /// </summary>
    public string? GetEpicLaunchUri()
    {
        try
        {
            string epicManifestPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Epic", "EpicGamesLauncher", "Data", "Manifests"
            );

            if (!Directory.Exists(epicManifestPath))
            {
                return null;
            }

            // Files are visited in the order the file system returns them, and the first matching
            // manifest decides the result. Parse errors are caught per file inside the loop, so
            // one broken manifest does not end the search.
            foreach (var file in Directory.EnumerateFiles(epicManifestPath, "*.item"))
            {
                try
                {
                    using var stream = File.OpenRead(file);
                    using var doc = JsonDocument.Parse(stream);
                    var root = doc.RootElement;

                    // Only a manifest of the game itself gives the link, as in GetEpicAppName.
                    if (!IsKnownGameName(GetString(root, "DisplayName")) && !IsKnownGameName(GetString(root, "AppName")))
                    {
                        continue;
                    }

                    if (root.TryGetProperty("CatalogItemId", out var catalogItemIdProperty)
                        && catalogItemIdProperty.ValueKind == JsonValueKind.String)
                    {
                        string? catalogItemId = catalogItemIdProperty.GetString();
                        if (!string.IsNullOrWhiteSpace(catalogItemId))
                        {
                            string escapedCatalogItemId = Uri.EscapeDataString(catalogItemId);
                            return "com.epicgames.launcher://apps/" + escapedCatalogItemId + "?action=launch&silent=true";
                        }
                    }

                    // Used when CatalogItemId is missing, is not a string or is blank. If AppName
                    // is unusable too, the next manifest is tried.
                    if (root.TryGetProperty("AppName", out var appNameProperty)
                        && appNameProperty.ValueKind == JsonValueKind.String)
                    {
                        string? appName = appNameProperty.GetString();
                        if (!string.IsNullOrWhiteSpace(appName))
                        {
                            string escapedAppName = Uri.EscapeDataString(appName);
                            return "com.epicgames.launcher://apps/" + escapedAppName + "?action=launch&silent=true";
                        }
                    }
                }
                catch
                {
                    // Continua procurando em outros manifestos da Epic.
                }
            }

            // Reached when no manifest both matched a known name and had a usable id.
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Retorna o app name da Epic quando disponível no manifesto
    /// </summary>
    public string? GetEpicAppName()
    {
        try
        {
            string epicManifestPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Epic", "EpicGamesLauncher", "Data", "Manifests"
            );

            if (!Directory.Exists(epicManifestPath))
            {
                return null;
            }

            foreach (var file in Directory.EnumerateFiles(epicManifestPath, "*.item"))
            {
                try
                {
                    using var stream = File.OpenRead(file);
                    using var doc = JsonDocument.Parse(stream);
                    var root = doc.RootElement;

                    // A property that is not a JSON string reads as null, so IsKnownGameName
                    // rejects it instead of GetString throwing.
                    string? displayName = root.TryGetProperty("DisplayName", out var displayNameProperty)
                        && displayNameProperty.ValueKind == JsonValueKind.String
                            ? displayNameProperty.GetString()
                            : null;

                    string? appName = root.TryGetProperty("AppName", out var appNameProperty)
                        && appNameProperty.ValueKind == JsonValueKind.String
                            ? appNameProperty.GetString()
                            : null;

                    if (!IsKnownGameName(displayName) && !IsKnownGameName(appName))
                    {
                        continue;
                    }

                    // A manifest that matched only through DisplayName but has a blank AppName is
                    // passed over, and the search continues.
                    if (!string.IsNullOrWhiteSpace(appName))
                    {
                        return appName;
                    }
                }
                catch
                {
                    // Continua procurando em outros manifestos da Epic.
                }
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Encontra o caminho de instalação do jogo a partir de seu manifesto
    /// </summary>
    /// <param name="manifestDirectory">Diretório de manifestos</param>
    private static string? TryFindInstallFromManifest(string manifestDirectory)
    {
        if (!Directory.Exists(manifestDirectory))
        {
            return null;
        }

        foreach (var file in Directory.EnumerateFiles(manifestDirectory, "*.item"))
        {
            try
            {
                using var stream = File.OpenRead(file);
                using var doc = JsonDocument.Parse(stream);
                var root = doc.RootElement;

                // Manifests without a string InstallLocation are skipped before the name check,
                // because they cannot yield a path.
                if (!root.TryGetProperty("InstallLocation", out var installLocationProperty)
                    || installLocationProperty.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                string? displayName = root.TryGetProperty("DisplayName", out var displayNameProperty)
                    && displayNameProperty.ValueKind == JsonValueKind.String
                        ? displayNameProperty.GetString()
                        : null;

                string? appName = root.TryGetProperty("AppName", out var appNameProperty)
                    && appNameProperty.ValueKind == JsonValueKind.String
                        ? appNameProperty.GetString()
                        : null;

                if (!IsKnownGameName(displayName) && !IsKnownGameName(appName))
                {
                    continue;
                }

                string? installLocation = installLocationProperty.GetString();
                // The recorded location must still exist on disk. A manifest pointing to a removed
                // folder falls through to the next file and then to the Program Files probe.
                if (!string.IsNullOrWhiteSpace(installLocation) && Directory.Exists(installLocation))
                {
                    return installLocation;
                }
            }
            catch
            {
                // Ignora manifestos inválidos.
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null for a missing or non-string property, the same check the other methods write
    /// inline.
    /// </summary>
    private static string? GetString(JsonElement root, string propertyName)
    {
        return root.TryGetProperty(propertyName, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
    }

    /// <summary>
    /// Verifica se o nome pertence a uma das variações da VF do jogo
    /// </summary>
    /// <param name="value">Nome a ser verificado</param>
    private static bool IsKnownGameName(string? value)
    {
        // Null or blank input is never a match. Otherwise the value matches if any known name
        // appears anywhere in it, in any letter case.
        return !string.IsNullOrWhiteSpace(value)
            && KnownNames.Any(name => value.Contains(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Verifica se o jogo está instalado via Epic Games
    /// </summary>
    public bool IsInstalled()
    {
        // Runs the full manifest scan and folder probe on every call, and the result is not
        // cached.
        return GetGameInstallPath() is not null;
    }
}
