/*
 * Detects whether Windows Media Player is present and helps the user add it through Windows
 * Settings. IsWindowsMediaPlayerInstalled tries three checks in order and stops at the first hit:
 * an uninstall registry entry in the machine hive whose DisplayName mentions the player, the
 * player's key in the current-user hive, and wmplayer.exe under either Program Files folder. Each
 * check logs and returns false on error, so a failing check falls through to the next one.
 * PromptUserForInstallation only asks the question; opening Settings is left to
 * OpenOptionalFeaturesWindow.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using Microsoft.Win32;

namespace Welvedex.Core.Services;

/// <summary>
/// Service pour vérifier la présence de Windows Media Player et proposer son installation.
/// </summary>
public class WindowsMediaPlayerChecker
{
    private readonly ILogger<WindowsMediaPlayerChecker> _logger;

    public WindowsMediaPlayerChecker(ILogger<WindowsMediaPlayerChecker> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Vérifie si Windows Media Player est installé sur le système.
    /// </summary>
    /// <returns>True si Windows Media Player est installé, false sinon.</returns>
    public bool IsWindowsMediaPlayerInstalled()
    {
        try
        {
            // Vérifier dans le registre pour Windows Media Player
            if (CheckRegistryKey(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "Windows Media Player"))
            {
                _logger.LogInformation("Windows Media Player détecté via registre HKLM");
                return true;
            }

            // Vérifier dans HKEY_CURRENT_USER
            if (CheckRegistryKey(@"HKEY_CURRENT_USER\Software\Microsoft\MediaPlayer", null))
            {
                _logger.LogInformation("Windows Media Player détecté via registre utilisateur");
                return true;
            }

            // Vérification alternative via le fichier wmplayer.exe
            if (CheckMediaPlayerExecutable())
            {
                _logger.LogInformation("Windows Media Player détecté via fichier exécutable");
                return true;
            }

            // Reached only when all three checks return false.
            _logger.LogWarning("Windows Media Player n'a pas été détecté");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la vérification de Windows Media Player");
            return false;
        }
    }

    private bool CheckRegistryKey(string registryPath, string? searchTerm = null)
    {
        try
        {
            // The hive is chosen by whether the path contains HKEY_LOCAL_MACHINE; any other path
            // is read from the current-user hive after its HKEY_CURRENT_USER\ prefix is removed.
            var keyPath = registryPath.Contains("HKEY_LOCAL_MACHINE")
                ? registryPath.Replace(@"HKEY_LOCAL_MACHINE\", "")
                : registryPath.Replace(@"HKEY_CURRENT_USER\", "");

            // OpenSubKey with a single argument opens the key read-only, so no write access to the
            // hive is needed.
            using var key = registryPath.Contains("HKEY_LOCAL_MACHINE")
                ? Registry.LocalMachine.OpenSubKey(keyPath)
                : Registry.CurrentUser.OpenSubKey(keyPath);
            
            // A missing key means not found, so the next detection method still runs.
            if (key == null)
                return false;

            // With no search term, the key merely existing counts as a match.
            if (string.IsNullOrEmpty(searchTerm))
                return true;

            // Each child key is one uninstall entry; any DisplayName that contains the term,
            // ignoring case, is a match, so a lowercase "windows media player" matches as well.
            foreach (var subKeyName in key.GetSubKeyNames())
            {
                using var subKey = key.OpenSubKey(subKeyName);
                // A child key that cannot be opened, or has no string DisplayName, is skipped.
                var displayName = subKey?.GetValue("DisplayName") as string;
                if (displayName != null && displayName.Contains(searchTerm, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            // Logged only at Debug, since a key that is denied or unreadable just means this check
            // found nothing.
            _logger.LogDebug(ex, "Erreur lors de la vérification de la clé de registre: {RegistryPath}", registryPath);
            return false;
        }
    }

    private bool CheckMediaPlayerExecutable()
    {
        try
        {
            // Chemins possibles pour wmplayer.exe
            var possiblePaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Media Player", "wmplayer.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Windows Media Player", "wmplayer.exe"),
            };

            // The candidate paths are checked in order, and the first file that exists is enough.
            foreach (var path in possiblePaths)
            {
                if (File.Exists(path))
                {
                    _logger.LogDebug("wmplayer.exe trouvé: {Path}", path);
                    return true;
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Erreur lors de la vérification du fichier wmplayer.exe");
            return false;
        }
    }

    /// <summary>
    /// Ouvre la fenêtre des fonctionnalités optionnelles de Windows.
    /// </summary>
    public void OpenOptionalFeaturesWindow()
    {
        try
        {
            _logger.LogInformation("Ouverture de la fenêtre des fonctionnalités optionnelles de Windows");
            
            // ms-settings: is a URI scheme, so UseShellExecute must be true to let the shell
            // resolve it instead of treating it as a program name.
            var startInfo = new ProcessStartInfo
            {
                FileName = "ms-settings:optionalfeatures",
                UseShellExecute = true
            };
            
            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de l'ouverture des fonctionnalités optionnelles");
            // If Settings cannot be launched, the user is shown the manual route in a dialog and
            // no exception leaves the method.
            System.Windows.MessageBox.Show(
                "Impossible d'ouvrir les paramètres Windows.\n\nVeuillez accéder à Paramètres > Apps > Fonctionnalités optionnelles pour installer Windows Media Player.",
                "Erreur",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Affiche une boîte de dialogue demandant à l'utilisateur d'installer Windows Media Player.
    /// </summary>
    /// <returns>True si l'utilisateur accepte d'ouvrir les options, false sinon.</returns>
    public bool PromptUserForInstallation()
    {
        // Yes is the default button; the method returns true only when the user picks Yes, and it
        // does not open Settings itself.
        var result = System.Windows.MessageBox.Show(
            "Windows Media Player n'est pas installé sur votre système.\n\n" +
            "Cette application a besoin de Windows Media Player pour fonctionner correctement.\n\n" +
            "Voulez-vous ouvrir la fenêtre des fonctionnalités optionnelles de Windows pour l'installer ?",
            "Windows Media Player non détecté",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question,
            System.Windows.MessageBoxResult.Yes);

        return result == System.Windows.MessageBoxResult.Yes;
    }
}
