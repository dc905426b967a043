namespace Welvedex.Infrastructure.Http;

/// <summary>
/// Métadonnées de cache pour un fichier.
/// </summary>
public sealed record CacheMetadata(
    DateTimeOffset FetchedAtUtc,
    string ETag,
    DateTimeOffset? LastModifiedUtc
);
