using System.Security.Cryptography;

namespace Welvedex.Core.Models;

/// <summary>
/// Entrada de uma chave de desenvolvedor.
/// </summary>
public sealed class DeveloperKeyEntry
{
    /// <summary>
    /// Defaults to an empty string rather than null, while Salt and Owner may stay null.
    /// </summary>
    public string Hash { get; set; } = string.Empty;
    public string? Salt { get; set; }
    public bool Active { get; set; } = true;
    public string? Owner { get; set; }
}
