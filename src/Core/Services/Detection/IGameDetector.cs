namespace Welvedex.Core.Services.Detection;

/// <summary>
/// Détecte l'installation du jeu sur le système.
/// </summary>
public interface IGameDetector
{
    /// <summary>
    /// Obtient le chemin d'installation du jeu.
    /// </summary>
    string GetGameInstallPath();

    /// <summary>
    /// Vérifie si le jeu est installé.
    /// </summary>
    bool IsInstalled();
}
