using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Welvedex.Core.Models;

/// <summary>
/// Política remota de comando do launcher.
/// Este objeto existe para permitir rollout gradual e segurança operacional.
/// </summary>
public sealed record LauncherControlPolicy
{
    /// <summary>
    /// Se download de capítulos (novos ou repair) é permitido.
    /// </summary>
    [JsonPropertyName("allowChapterDownloads")]
    public bool AllowChapterDownloads { get; init; } = true;

    /// <summary>
    /// Se update de capítulos instalados é permitido.
    /// </summary>
    [JsonPropertyName("allowChapterUpdates")]
    public bool AllowChapterUpdates { get; init; } = true;

    /// <summary>
    /// Se update do binário do launcher é permitido.
    /// </summary>
    [JsonPropertyName("allowLauncherUpdates")]
    public bool AllowLauncherUpdates { get; init; } = true;

    /// <summary>
    /// Se maintenance mode está ativo.
    /// </summary>
    [JsonPropertyName("maintenanceMode")]
    public bool MaintenanceMode { get; init; }

    /// <summary>
    /// Mensagem de manutenção a exibir.
    /// </summary>
    [JsonPropertyName("message")]
    public string? Message { get; init; }

    /// <summary>
    /// Probabilidade de rick roll a sortear.
    /// </summary>
    [JsonPropertyName("rickRollProbability")]
    public double RickRollProbability { get; init; } = 0.01;

    /// <summary>
    /// Lista de restrições por capítulo.
    /// </summary>
    [JsonPropertyName("chapterRestrictions")]
    public IReadOnlyList<ChapterRestriction> ChapterRestrictions { get; init; } = [];

    /// <summary>
    /// Verifica se download de um capítulo específico é permitido.
    /// </summary>
    public bool IsChapterDownloadAllowed(int chapterId)
    {
        // Unlocked mode overrides every remote rule, including per-chapter ones.
        if (App.IsUnlockedMode) return true;
        // The global switch is checked before the chapter rule, so a chapter entry cannot re-allow
        // what the policy blocks globally.
        if (!AllowChapterDownloads) return false;

        var restriction = GetChapterRestriction(chapterId);
        // A chapter with no entry in the restrictions list is allowed.
        return restriction?.AllowDownload ?? true;
    }

    /// <summary>
    /// Verifica se update de um capítulo específico é permitido.
    /// </summary>
    public bool IsChapterUpdateAllowed(int chapterId)
    {
        if (App.IsUnlockedMode) return true;
        if (!AllowChapterUpdates) return false;

        var restriction = GetChapterRestriction(chapterId);
        return restriction?.AllowUpdate ?? true;
    }

    /// <summary>
    /// Verifica se repair de um capítulo específico é permitido.
    /// </summary>
    public bool IsChapterRepairAllowed(int chapterId)
    {
        if (App.IsUnlockedMode) return true;
        // Repair is gated by the download switch, not a separate one, because a repair downloads
        // again.
        if (!AllowChapterDownloads) return false;

        var restriction = GetChapterRestriction(chapterId);
        return restriction?.AllowRepair ?? true;
    }

    /// <summary>
    /// Busca as regras de um capítulo específico.
    /// </summary>
    public ChapterRestriction? GetChapterRestriction(int chapterId)
    {
        // With duplicate entries for one chapter id, only the first in the list counts.
        foreach (var restriction in ChapterRestrictions)
        {
            if (restriction.ChapterId == chapterId)
            {
                return restriction;
            }
        }

        return null;
    }

    /// <summary>
    /// Retorna a mensagem a exibir para um capítulo específico.
    /// </summary>
    public string? GetChapterMessage(int chapterId)
    {
        var restriction = GetChapterRestriction(chapterId);
        // A chapter-specific message wins; otherwise the global message is used, which may also be
        // null.
        return restriction?.Message ?? Message;
    }
}
