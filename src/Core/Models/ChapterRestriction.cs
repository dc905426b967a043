using System.Text.Json.Serialization;

namespace Welvedex.Core.Models;

/// <summary>
/// Regras de restrição para um capítulo específico.
/// </summary>
public sealed record ChapterRestriction
{
    /// <summary>
    /// ID do capítulo.
    /// </summary>
    [JsonPropertyName("chapterId")]
    public int ChapterId { get; init; }

    /// <summary>
    /// Se download do capítulo é permitido.
    /// </summary>
    [JsonPropertyName("allowDownload")]
    public bool AllowDownload { get; init; } = true;

    /// <summary>
    /// Se update do capítulo é permitido.
    /// </summary>
    [JsonPropertyName("allowUpdate")]
    public bool AllowUpdate { get; init; } = true;

    /// <summary>
    /// Se repair do capítulo é permitido.
    /// </summary>
    [JsonPropertyName("allowRepair")]
    public bool AllowRepair { get; init; } = true;

    /// <summary>
    /// Mensagem customizada para este capítulo quando restrito.
    /// </summary>
    [JsonPropertyName("message")]
    public string? Message { get; init; }
}
