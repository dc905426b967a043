/*
 * Immutable snapshot of a download's state, built through four factory methods for start,
 * intermediate progress, success and failure; the Completed and Failed flags let a consumer
 * recognise the final update.
 */
namespace Welvedex.Core.Models;

/// <summary>
/// Download progress payload.
/// </summary>
public sealed record ProgressUpdate
{
    public double Percent { get; init; }

    public long BytesReceived { get; init; }

    public long? TotalBytes { get; init; }

    public string? Status { get; init; }

    public string? LocalPath { get; init; }

    public bool Completed { get; init; }

    public bool Failed { get; init; }

    public Exception? Error { get; init; }

    public static ProgressUpdate Starting(string status)
    {
        return new ProgressUpdate
        {
            Status = status,
            Percent = 0,
            BytesReceived = 0,
            TotalBytes = 0,
            Completed = false,
            Failed = false
        };
    }

    public static ProgressUpdate FromProgress(long bytes, long? totalBytes, string status)
    {
        // A null or non-positive total makes the comparison false, so percent stays 0 instead of
        // dividing by zero; 512 of 2048 bytes gives 25.
        var percent = totalBytes > 0 ? (double)bytes / totalBytes.Value * 100 : 0;
        return new ProgressUpdate
        {
            BytesReceived = bytes,
            TotalBytes = totalBytes,
            Percent = percent,
            Status = status,
            Completed = false,
            Failed = false
        };
    }

    /// <summary>
    /// Percent is forced to 100, but the byte counts keep their defaults.
    /// </summary>
    public static ProgressUpdate CompletedSuccess(string localPath)
    {
        return new ProgressUpdate
        {
            Completed = true,
            LocalPath = localPath,
            Percent = 100,
            Status = "Téléchargement terminé"
        };
    }

    /// <summary>
    /// Percent and byte counts stay at defaults, so a failure carries only the error and the status
    /// text.
    /// </summary>
    public static ProgressUpdate FailedWith(Exception error, string status)
    {
        return new ProgressUpdate
        {
            Failed = true,
            Error = error,
            Status = status
        };
    }
}
