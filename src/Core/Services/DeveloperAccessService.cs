/*
 * Decides whether this copy of the program has developer access. It reads a key from a file next
 * to the executable or in the working directory, then checks it against a list of salted SHA-256
 * hashes. ValidateWithServerAsync drives the flow: LoadDeveloperKey finds and reads the key,
 * IsKeyValid checks its shape, TryGetKeyListLocation chooses between a local file and an HTTP
 * address for the list, and IsHashMatch tests each active entry. The outcome is stored together
 * with the key it was computed for. IsDeveloper only reads that stored outcome, so it stays false
 * until a call to ValidateWithServerAsync has succeeded.
 */
using Welvedex.Core.Configuration;
using Welvedex.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Welvedex.Core.Services;

public class DeveloperAccessService : IDeveloperAccessService
{
    private const string HashPrefix = "sha256:";

    private readonly DeveloperOptions _options;
    private readonly IHttpClientService _httpClientService;
    private readonly ILogger<DeveloperAccessService> _logger;
    private readonly ServerOptions _serverOptions;
    /// <summary>
    /// Holds the key that the stored outcome belongs to; a later call with the same key string
    /// reuses that outcome instead of reading the list again.
    /// </summary>
    private string? _cachedKey;
    /// <summary>
    /// Null means not validated yet, and IsDeveloper treats null the same as false.
    /// </summary>
    private bool? _cachedServerValidation;

    public DeveloperAccessService(
        IOptions<DeveloperOptions> options,
        IOptions<ServerOptions> serverOptions,
        IHttpClientService httpClientService,
        ILogger<DeveloperAccessService> logger)
    {
        _options = options.Value;
        _serverOptions = serverOptions.Value;
        _httpClientService = httpClientService;
        _logger = logger;
    }

    public bool IsDeveloper => _cachedServerValidation == true;
    public bool IsDevelopmentChannelAvailable => IsDeveloper;

    public async Task<bool> ValidateWithServerAsync(CancellationToken cancellationToken = default)
    {
        var key = LoadDeveloperKey();
        if (!IsKeyValid(key))
        {
            _cachedKey = null;
            _cachedServerValidation = false;
            return false;
        }

        // False results are reused too: after a key is rejected, or the list cannot be found or
        // read, later calls with the same key return false without another attempt for the life of
        // this instance.
        if (_cachedServerValidation.HasValue && string.Equals(_cachedKey, key, StringComparison.Ordinal))
        {
            return _cachedServerValidation.Value;
        }

        // Set before the list is read, so each failure path below records its false outcome
        // against this key.
        _cachedKey = key;

        if (!TryGetKeyListLocation(out var listLocation, out var isLocal))
        {
            _cachedServerValidation = false;
            return false;
        }

        try
        {
            _logger.LogInformation("Developer key list source: {Location} (Local={IsLocal})", listLocation, isLocal);
            List<DeveloperKeyEntry>? keys;
            if (isLocal)
            {
                keys = await ReadKeyEntriesFromFileAsync(listLocation, cancellationToken);
            }
            else
            {
                keys = await _httpClientService.GetJsonAsync<List<DeveloperKeyEntry>>(listLocation, cancellationToken);
            }
            // Null covers a missing local file, JSON whose root is null, and a failed HTTP fetch,
            // since the HttpClientService implementation returns default on any error.
            if (keys == null || keys.Count == 0)
            {
                _logger.LogWarning("Developer key list is empty or missing: {Location}", listLocation);
                _cachedServerValidation = false;
                return false;
            }

            // Inactive entries are skipped even when their hash matches; a single matching active
            // entry is enough.
            var isValid = keys.Any(entry => entry.Active && IsHashMatch(key, entry));
            _cachedServerValidation = isValid;
            _logger.LogInformation(isValid
                ? "Developer access validated by server file"
                : "Developer access rejected by server file");
            return isValid;
        }
        catch (Exception ex)
        {
            // Exceptions from opening or parsing the local file, including cancellation, end here
            // and are cached as a rejection.
            _logger.LogError(ex, "Failed to validate developer access with server file");
            _cachedServerValidation = false;
            return false;
        }
    }

    private string? LoadDeveloperKey()
    {
        try
        {
            // The executable's folder is searched first, then the working directory if it differs
            // (compared case-insensitively); the first folder that yields a non-blank key wins.
            var candidateDirectories = new List<string>();
            var baseDirectory = AppContext.BaseDirectory;
            if (!string.IsNullOrWhiteSpace(baseDirectory))
            {
                candidateDirectories.Add(baseDirectory);
            }

            var currentDirectory = Directory.GetCurrentDirectory();
            if (!string.IsNullOrWhiteSpace(currentDirectory) &&
                !string.Equals(currentDirectory, baseDirectory, StringComparison.OrdinalIgnoreCase))
            {
                candidateDirectories.Add(currentDirectory);
            }

            foreach (var directory in candidateDirectories)
            {
                var keyPath = TryGetKeyPathFromDirectory(directory);
                if (string.IsNullOrWhiteSpace(keyPath))
                {
                    continue;
                }

                // Surrounding whitespace and line breaks are trimmed; a file that is blank after
                // trimming sends the search on to the next folder.
                var key = File.ReadAllText(keyPath).Trim();
                if (!string.IsNullOrWhiteSpace(key))
                {
                    _logger.LogInformation("Developer key file found: {Path}", keyPath);
                    return key;
                }
            }

            _logger.LogInformation("No developer key file found in executable or working directory.");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read developer key file");
            return null;
        }
    }

    /// <summary>
    /// The exact configured file name is tried first, and only then any file ending with the
    /// configured suffix.
    /// </summary>
    private string? TryGetKeyPathFromDirectory(string directory)
    {
        var exactPath = Path.Combine(directory, _options.KeyFileName);
        if (File.Exists(exactPath))
        {
            return exactPath;
        }

        return FindKeyFileBySuffix(directory, _options.KeyFileSuffix);
    }

    private static string? FindKeyFileBySuffix(string directory, string suffix)
    {
        if (string.IsNullOrWhiteSpace(suffix))
        {
            return null;
        }

        // A suffix S gives the pattern "*S", searched in the top folder only; with several
        // matches, the first name GetFiles returns is used, in whatever order the file system
        // gives.
        var pattern = "*" + suffix;
        return Directory
            .GetFiles(directory, pattern, SearchOption.TopDirectoryOnly)
            .FirstOrDefault();
    }

    /// <summary>
    /// This checks the key's shape only: it must start with "dev-sk_" and be at least 32 characters
    /// long, prefix included. The blank check runs first, so the later calls never see null.
    /// </summary>
    private static bool IsKeyValid(string? key)
    {
        return !string.IsNullOrWhiteSpace(key) &&
               key.StartsWith("dev-sk_", StringComparison.Ordinal) &&
               key.Length >= 32;
    }

    private bool TryGetKeyListLocation(out string location, out bool isLocal)
    {
        location = string.Empty;
        isLocal = false;

        // A non-null App.CustomServerUrl takes priority over the configured default; a blank
        // result leaves nowhere to look for the list.
        var serverUrl = App.CustomServerUrl ?? _serverOptions.DefaultUrl;
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return false;
        }

        // Si le chemin relatif est déjà un chemin absolu local, on l'utilise directement.
        if (Path.IsPathRooted(_options.KeyListFileName))
        {
            // A rooted KeyListFileName is used as it stands, whether the server URL is local or
            // remote.
            isLocal = true;
            location = _options.KeyListFileName;
            return true;
        }

        // Sinon, on traite l'URL comme un répertoire et on y ajoute le fichier.
        if (IsLocalPath(serverUrl))
        {
            // Local roots are file: URIs and plain paths, as judged by IsLocalPath.
            isLocal = true;
            var rootPath = NormalizeLocalPath(serverUrl);
            var localPath = Path.Combine(rootPath, _options.KeyListFileName);
            if (File.Exists(localPath))
            {
                location = localPath;
                return true;
            }

            // Tolère les noms singulier/pluriel.
            var fallback = GetFallbackKeyListFileName();
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                var fallbackPath = Path.Combine(rootPath, fallback);
                if (File.Exists(fallbackPath))
                {
                    location = fallbackPath;
                    return true;
                }
            }

            // When neither name exists, the primary path is still returned;
            // ReadKeyEntriesFromFileAsync then yields null, and validation fails as if the list
            // were empty.
            location = localPath;
            return true;
        }

        // Remote case: the list name is joined to the URL with a slash between them.
        location = CombinePath(serverUrl, _options.KeyListFileName);
        return !string.IsNullOrWhiteSpace(location);
    }

    private string? GetFallbackKeyListFileName()
    {
        // Swaps between the singular and plural list names, ignoring case; any other configured
        // name has no alternative.
        if (string.Equals(_options.KeyListFileName, "dev-keys.json", StringComparison.OrdinalIgnoreCase))
        {
            return "dev-key.json";
        }

        if (string.Equals(_options.KeyListFileName, "dev-key.json", StringComparison.OrdinalIgnoreCase))
        {
            return "dev-keys.json";
        }

        return null;
    }

    private static async Task<List<DeveloperKeyEntry>?> ReadKeyEntriesFromFileAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        await using var stream = File.OpenRead(path);
        // Local parsing uses System.Text.Json with case-insensitive property names, taken from
        // KeyListSerializerOptions.
        return await JsonSerializer.DeserializeAsync<List<DeveloperKeyEntry>>(
            stream,
            KeyListSerializerOptions,
            cancellationToken);
    }

    private static bool IsHashMatch(string key, DeveloperKeyEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.Hash))
        {
            return false;
        }

        // The "sha256:" prefix is optional and matched without regard to case, so "SHA256:ab12"
        // and "ab12" compare alike.
        var hash = entry.Hash.StartsWith(HashPrefix, StringComparison.OrdinalIgnoreCase)
            ? entry.Hash[HashPrefix.Length..]
            : entry.Hash;

        // A missing salt counts as empty, so the bare key is hashed; otherwise the salt is
        // appended, e.g. key K with salt "x1" hashes the string K + "x1".
        var salt = entry.Salt ?? string.Empty;
        var computed = ComputeSha256Hex(key + salt);
        // Hex case is ignored because ComputeSha256Hex always emits lowercase.
        return string.Equals(hash, computed, StringComparison.OrdinalIgnoreCase);
    }

    private static string ComputeSha256Hex(string value)
    {
        using var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(value);
        var hash = sha256.ComputeHash(bytes);
        // SHA-256 yields 32 bytes, so the result is 64 hex characters; "x2" keeps leading zeros,
        // e.g. byte 10 becomes "0a".
        var builder = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
        {
            builder.Append(b.ToString("x2"));
        }

        return builder.ToString();
    }

    private static bool IsLocalPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // file: URIs count as local; the http/https check below stops web addresses from reaching
        // the path tests.
        if (Uri.TryCreate(path, UriKind.Absolute, out var uri) && uri.IsFile)
        {
            return true;
        }

        if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Anything else is local if it starts with a dot, slash or backslash, contains ":\\", or
        // is longer than 255 characters; a bare host name with no scheme is treated as remote.
        return path.StartsWith(".") ||
               path.StartsWith("/") ||
               path.StartsWith("\\") ||
               path.Contains(":\\") ||
               path.Length > 255;
    }

    private static string NormalizeLocalPath(string path)
    {
        if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            // Uri.LocalPath turns a file: URI into an operating-system path; other input only has
            // its forward slashes replaced with the platform separator.
            return new Uri(path).LocalPath;
        }

        return path.Replace('/', Path.DirectorySeparatorChar);
    }

    private static string CombinePath(string basePath, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative))
        {
            return basePath;
        }

        // An absolute URI in the relative part replaces the base entirely.
        if (Uri.TryCreate(relative, UriKind.Absolute, out var uri))
        {
            return uri.ToString();
        }

        // Leading slashes of the relative part are dropped, and a slash is added only if the base
        // lacks a trailing one, e.g. base "B/" or "B" with "/x.json" both give "B/x.json".
        if (basePath.EndsWith('/'))
        {
            return basePath + relative.TrimStart('/');
        }

        return basePath + "/" + relative.TrimStart('/');
    }

    /// <summary>
    /// Static and read-only, so one options instance serves every read of the local list.
    /// </summary>
    private static readonly JsonSerializerOptions KeyListSerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
