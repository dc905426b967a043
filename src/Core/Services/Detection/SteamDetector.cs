/*
 * Locates a Steam install of the game in three stages: it reads the Steam root from the Windows
 * registry, collects library folders from steamapps\libraryfolders.vdf, and probes each library's
 * steamapps\common for a fixed set of folder names. The first existing folder is returned. Missing
 * registry values or a missing vdf file simply shorten the search. Any exception during detection
 * makes GetGameInstallPath return null.
 */
using Microsoft.Win32;

namespace Welvedex.Core.Services.Detection;

/// <summary>
/// Detector Steam
/// </summary>
public class SteamDetector : IGameDetector
{
    private const string GameAppId = "2557570";

    /// <summary>
    /// Tried in this order, per-user key first. Within each key, InstallPath is read before
    /// SteamPath, and the first non-blank string value wins.
    /// </summary>
    private static readonly string[] SteamRegistryPaths =
    [
        @"HKEY_CURRENT_USER\SOFTWARE\Valve\Steam",
        @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam",
        @"HKEY_LOCAL_MACHINE\SOFTWARE\Valve\Steam",
    ];

    private static readonly string[] SteamRegistryValues =
    [
        "InstallPath",
        "SteamPath",
    ];

    /// <summary>
    /// Retorna o caminho de instalação do jogo via Steam
    /// </summary>
    public string? GetGameInstallPath()
    {
        try
        {
            string? steamPath = GetSteamPathFromRegistry();
            if (string.IsNullOrWhiteSpace(steamPath))
            {
                return null;
            }

            // The Steam root is always in this set, so the root's own steamapps\common is searched
            // even when the vdf file is absent.
            foreach (string libraryPath in GetSteamLibraryPaths(steamPath))
            {
                string commonPath = Path.Combine(libraryPath, "steamapps", "common");
                // Names are checked in this order within each library, and the first folder found
                // in any library is the result.
                List<string> possibleInstallPaths =
                [
                    Path.Combine(commonPath, "Poppy Playtime VF"),
                    Path.Combine(commonPath, "PoppyPlaytimeVF"),
                    Path.Combine(commonPath, "Poppy Playtime"),
                    Path.Combine(commonPath, "poppy-playtime-vf"),
                ];

                foreach (var path in possibleInstallPaths)
                {
                    if (Directory.Exists(path))
                    {
                        return path;
                    }
                }
            }
            return null;
        }
        catch
        {
            // Registry access or file read errors end detection as not found rather than
            // propagating.
            return null;
        }
    }

    /// <summary>
    /// Verifica se o jogo está instalado
    /// </summary>
    public bool IsInstalled()
    {
        return GetGameInstallPath() is not null;
    }

    /// <summary>
    /// Retorna o caminho de instalação do Steam
    /// </summary>
    private static string? GetSteamPathFromRegistry()
    {
        foreach (string registryPath in SteamRegistryPaths)
        {
            foreach (string registryValue in SteamRegistryValues)
            {
                // Registry.GetValue returns null for a missing key or value, and a non-string
                // value fails the pattern match, so both fall through to the next combination.
                if (Registry.GetValue(registryPath, registryValue, null) is string path && !string.IsNullOrWhiteSpace(path))
                {
                    return path;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Retorna a coleção do caminho de instalação da Steam e das bibliotecas
    /// </summary>
    private static IEnumerable<string> GetSteamLibraryPaths(string steamPath)
    {
        // The case-insensitive comparer collapses library entries that differ only in letter case,
        // for example "D:\Lib" and "d:\lib".
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase)
        {
            steamPath,
        };

        string vdfPath = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(vdfPath))
        {
            return paths;
        }

        // Each line is inspected on its own rather than parsed as a VDF tree. Any quoted key/value
        // line whose value looks like a path is accepted.
        foreach (string rawLine in File.ReadLines(vdfPath))
        {
            string? libraryPath = TryParseLibraryPath(rawLine);
            if (string.IsNullOrWhiteSpace(libraryPath))
            {
                continue;
            }

            // The vdf escapes backslashes, so a stored "D:\\SteamLibrary" becomes D:\SteamLibrary.
            string normalizedPath = libraryPath.Replace(@"\\", @"\").Trim();
            if (!string.IsNullOrWhiteSpace(normalizedPath))
            {
                paths.Add(normalizedPath);
            }
        }

        return paths;
    }

    /// <summary>
    /// Extrai o caminho de uma biblioteca a partir de uma linha do libraryfolders.vdf
    /// </summary>
    private static string? TryParseLibraryPath(string line)
    {
        string trimmed = line.Trim();
        // Braces, blank lines and other lines that do not start with a quote are rejected.
        if (!trimmed.StartsWith('"') || !trimmed.Contains('"'))
        {
            return null;
        }

        // The whitespace between quoted tokens trims to empty and is dropped. Example: a line with
        // "path", tabs, then "D:\\SteamLibrary" splits into ["path", "D:\\SteamLibrary"].
        string[] parts = trimmed.Split('"', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 2)
        {
            return null;
        }

        // With two pieces the value is the second one. With three or more, the third piece is
        // taken instead.
        string candidate = parts.Length >= 3 ? parts[2] : parts[1];
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return null;
        }

        // Keeps only values that look like a drive path (containing a colon) or a Unix path. A
        // line with the value "123" has neither, so it is rejected.
        if (!candidate.Contains(':') && !candidate.StartsWith("/", StringComparison.Ordinal))
        {
            return null;
        }

        return candidate;
    }
}
