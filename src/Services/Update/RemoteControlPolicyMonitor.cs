/*
 * Keeps the latest control policy taken from one channel's update manifest and, once started,
 * rechecks it on a timer, raising PolicyChanged when its content differs. CheckNowAsync is the
 * only place the stored policy is updated; the polling loop calls it and compares the policies
 * from before and after the call. StartAsync and StopAsync own a linked cancellation source and
 * the loop task, and StopAsync waits for the loop to end before releasing them.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Welvedex.Core.Configuration;
using Welvedex.Core.Models;
using Welvedex.Core.Services.Update;

namespace Welvedex.Services.Update;

/// <summary>
/// Relit la politique de contrôle du manifeste de mise à jour du canal choisi, every
/// RemoteControlPolicyPollingIntervalSeconds once started.
/// </summary>
public class RemoteControlPolicyMonitor : IRemoteControlPolicyMonitor
{
    private readonly IUpdateService _updateService;
    private readonly ServerOptions _serverOptions;
    private readonly ILogger<RemoteControlPolicyMonitor> _logger;
    /// <summary>
    /// Used as the URL segment until SetUpdateChannel is called; UpdateChannel.Beta, for example,
    /// becomes "beta".
    /// </summary>
    private string _channel = "stable";
    /// <summary>
    /// Callers get a default policy even before the first manifest is read.
    /// </summary>
    private LauncherControlPolicy _policy = new();
    private CancellationTokenSource? _pollingCts;
    private Task? _pollingTask;

    public RemoteControlPolicyMonitor(IUpdateService updateService, IOptions<ServerOptions> serverOptions, ILogger<RemoteControlPolicyMonitor> logger)
    {
        _updateService = updateService;
        _serverOptions = serverOptions.Value;
        _logger = logger;
    }

    public event EventHandler<LauncherControlPolicy>? PolicyChanged;

    public void SetUpdateChannel(UpdateChannel channel)
    {
        _channel = channel.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// The manifest's policy, or the last one known when the manifest can't be had.
    /// </summary>
    public async Task<LauncherControlPolicy> CheckNowAsync(CancellationToken cancellationToken = default)
    {
        var result = await _updateService.CheckForUpdateAsync(_channel, cancellationToken);
        if (result != null)
        {
            // A null result, meaning the manifest was unavailable, keeps the previous policy
            // instead of resetting it.
            _policy = result.ControlPolicy;
        }
        return _policy;
    }

    /// <summary>
    /// A second call while polling starts no second loop.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_pollingTask is { IsCompleted: false })
        {
            return Task.CompletedTask;
        }

        // Linked to the caller's token, so either that token or StopAsync ends the loop.
        _pollingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _pollingCts.Token;
        _pollingTask = Task.Run(() => PollAsync(token), token);
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (_pollingCts == null || _pollingTask == null)
        {
            return;
        }

        // Cancelling makes WaitForNextTickAsync throw OperationCanceledException, which is
        // swallowed so that the stop completes normally.
        _pollingCts.Cancel();
        try { await _pollingTask; } catch (OperationCanceledException) { }
        _pollingCts.Dispose();
        _pollingCts = null;
        _pollingTask = null;
    }

    private async Task PollAsync(CancellationToken cancellationToken)
    {
        // The first check comes one interval after start, not at once.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(_serverOptions.RemoteControlPolicyPollingIntervalSeconds));
        while (await timer.WaitForNextTickAsync(cancellationToken))
        {
            try
            {
                // Captured before CheckNowAsync, which overwrites _policy. When the manifest is
                // unavailable the same policy comes back and no event is raised.
                var previous = _policy;
                var current = await CheckNowAsync(cancellationToken);
                if (!HasSameContent(previous, current))
                {
                    _logger.LogInformation("Politique de contrôle distante modifiée");
                    // Raised from the polling loop started by Task.Run, so handlers run off the UI
                    // thread.
                    PolicyChanged?.Invoke(this, current);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Other errors are logged and the loop waits for the next tick.
                _logger.LogWarning(ex, "Erreur lors de la vérification de la politique de contrôle");
            }
        }
    }

    /// <summary>
    /// A record compares its restriction list by reference, so the list is compared item by item.
    /// </summary>
    private static bool HasSameContent(LauncherControlPolicy previous, LauncherControlPolicy current)
    {
        // The with-copy gives previous the current list, so == tests only the remaining members;
        // SequenceEqual then covers the list using its items' own equality.
        return previous with { ChapterRestrictions = current.ChapterRestrictions } == current
            && previous.ChapterRestrictions.SequenceEqual(current.ChapterRestrictions);
    }
}
