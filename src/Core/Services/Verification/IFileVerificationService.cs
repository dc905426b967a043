namespace Welvedex.Core.Services.Verification;

/// <summary>
/// Service de vérification d'intégrité des fichiers.
/// </summary>
public interface IFileVerificationService
{
    /// <summary>
    /// Calcule le hash SHA256 d'un fichier.
    /// </summary>
    Task<string> CalculateSha256Async(string filePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Vérifie qu'un fichier correspond au hash attendu.
    /// </summary>
    Task<bool> VerifyFileAsync(
        string filePath,
        string expectedHash,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Vérifie tous les fichiers d'un répertoire contre une liste de hash.
    /// </summary>
    Task<Dictionary<string, bool>> VerifyDirectoryAsync(
        string directoryPath,
        Dictionary<string, string> expectedHashes,
        CancellationToken cancellationToken = default);
}
