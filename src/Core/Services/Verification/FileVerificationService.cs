/*
 * Computes SHA-256 digests of files and checks them against expected values, either for one file
 * or for a map of paths under a directory. CalculateSha256Async streams the file through SHA-256
 * and returns lowercase hex. VerifyFileAsync compares that hex to an expected string, ignoring
 * case. VerifyDirectoryAsync calls VerifyFileAsync for each map entry and collects the results
 * keyed by relative path. The logger is the only state the methods share.
 */
using System.IO;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Welvedex.Core.Services.Verification;

public class FileVerificationService : IFileVerificationService
{
    private readonly ILogger<FileVerificationService> _logger;
    private const int BufferSize = 8192; // 8 KB buffer pour la lecture

    public FileVerificationService(ILogger<FileVerificationService> logger)
    {
        _logger = logger;
    }

    public async Task<string> CalculateSha256Async(string filePath, CancellationToken cancellationToken = default)
    {
        // A missing file throws here, before the try, so this case is not logged inside this
        // method.
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Fichier non trouvé : " + filePath);
        }

        try
        {
            using var sha256 = SHA256.Create();
            // The final true requests asynchronous file I/O, which suits the awaited
            // ComputeHashAsync; BufferSize sets the stream's read buffer.
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, true);
            
            var hashBytes = await sha256.ComputeHashAsync(stream, cancellationToken);
            // BitConverter gives "AB-01-…"; dropping dashes and lowercasing yields 64 hex
            // characters, e.g. bytes 0xAB, 0x01 become "ab01".
            var hashString = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
            
            _logger.LogDebug("SHA256 calculé pour {File}: {Hash}", Path.GetFileName(filePath), hashString);
            
            return hashString;
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Calcul SHA256 annulé pour {File}", filePath);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors du calcul SHA256 pour {File}", filePath);
            throw;
        }
    }

    public async Task<bool> VerifyFileAsync(string filePath, string expectedHash, CancellationToken cancellationToken = default)
    {
        try
        {
            // Any failure here but a cancellation, including a missing file, is logged and turned
            // into false rather than thrown, so callers cannot tell an error from a mismatch.
            var actualHash = await CalculateSha256Async(filePath, cancellationToken);
            // OrdinalIgnoreCase lets an uppercase expected hash match, but any surrounding
            // whitespace or prefix makes the comparison fail.
            var matches = actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
            
            if (!matches)
            {
                _logger.LogWarning("Intégrité compromise pour {File}. Attendu: {Expected}, Obtenu: {Actual}", 
                    filePath, expectedHash, actualHash);
            }
            
            return matches;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Erreur de vérification pour {File}", filePath);
            return false;
        }
    }

    public async Task<Dictionary<string, bool>> VerifyDirectoryAsync(
        string directoryPath, 
        Dictionary<string, string> expectedHashes,
        CancellationToken cancellationToken = default)
    {
        // A missing directory returns this empty map, which looks the same as verifying an empty
        // expectedHashes.
        var results = new Dictionary<string, bool>();
        
        if (!Directory.Exists(directoryPath))
        {
            _logger.LogWarning("Répertoire non trouvé : {Directory}", directoryPath);
            return results;
        }

        _logger.LogInformation("Vérification de {Count} fichiers dans {Directory}", expectedHashes.Count, directoryPath);

        foreach (var (relativePath, expectedHash) in expectedHashes)
        {
            // Cancellation is rethrown, between files or during a hash.
            cancellationToken.ThrowIfCancellationRequested();
            
            // relativePath is used as given; if it is rooted, Path.Combine discards directoryPath.
            var fullPath = Path.Combine(directoryPath, relativePath);
            var isValid = await VerifyFileAsync(fullPath, expectedHash, cancellationToken);
            results[relativePath] = isValid;
        }

        // For example, three entries with one mismatch give failedCount 1 and a single warning.
        var failedCount = results.Values.Count(v => !v);
        if (failedCount > 0)
        {
            _logger.LogWarning("{Count} fichiers ont échoué la vérification", failedCount);
        }

        return results;
    }
}
