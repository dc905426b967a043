/*
 * Manages a single Discord Rich Presence client and sets its visible status while enabled. Enable
 * creates and initializes the client on first use, Disable clears the presence but keeps the
 * client, and Shutdown disables and disposes it. The _isEnabled flag and the client's own
 * initialized state together gate IsActive and UpdateStatus.
 */
using DiscordRPC;
using Microsoft.Extensions.Logging;

namespace Welvedex.Infrastructure.Discord;

/// <summary>
/// Implémentation du service Discord Rich Presence.
/// </summary>
public class DiscordRpcService : IDiscordRpcService
{
    private readonly ILogger<DiscordRpcService> _logger;
    private DiscordRpcClient? _client;
    /// <summary>
    /// Kept separate from the client's lifetime so Disable can hide the status without disposing
    /// the client.
    /// </summary>
    private bool _isEnabled;

    public DiscordRpcService(ILogger<DiscordRpcService> logger)
    {
        _logger = logger;
        _isEnabled = false;
    }

    public bool IsActive => _client?.IsInitialized == true && _isEnabled;

    public void Initialize(string clientId)
    {
        Enable(clientId);
    }

    /// <summary>
    /// Creates the client at most once; a later Enable after Disable only sets the flag again and
    /// reuses the existing client. If construction or initialization throws, the service stays
    /// disabled and the client is dropped, so the next Enable builds a new one.
    /// </summary>
    public void Enable(string clientId)
    {
        // Returns early only when the flag is set and an initialized client also exists.
        if (IsActive)
        {
            _logger.LogInformation("Discord RPC already active");
            return;
        }

        try
        {
            if (_client == null)
            {
                _client = new DiscordRpcClient(clientId);
                _client.Initialize();
                _logger.LogInformation("Discord RPC client created and initialized");
            }

            _isEnabled = true;
            _logger.LogInformation("Discord RPC enabled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error enabling Discord RPC");
            _isEnabled = false;
            _client?.Dispose();
            _client = null;
        }
    }

    public void Disable()
    {
        if (!_isEnabled)
        {
            _logger.LogInformation("Discord RPC already disabled");
            return;
        }

        try
        {
            // ClearPresence is sent only through an initialized client; if it throws, the flag
            // stays set and the service still counts as enabled.
            if (_client?.IsInitialized == true)
            {
                _client.ClearPresence();
            }

            _isEnabled = false;
            _logger.LogInformation("Discord RPC disabled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error disabling Discord RPC");
        }
    }

    public void UpdateStatus(string details, string state)
    {
        // Ignored while disabled or before the client is initialized, so callers may update the
        // status at any time.
        if (_client?.IsInitialized != true || !_isEnabled)
            return;

        try
        {
            // Timestamps.Now takes the current time as the start, so each update restarts the
            // elapsed time shown in Discord.
            var presence = new RichPresence
            {
                Details = details,
                State = state,
                Assets = new Assets
                {
                    LargeImageKey = "launcher_icon", // Vous pouvez personnaliser cette clé
                    LargeImageText = "Poppy Playtime VF Mod Launcher"
                },
                Timestamps = Timestamps.Now
            };

            _client.SetPresence(presence);
            _logger.LogDebug("Discord RPC updated: {Details} | {State}", details, state);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating Discord RPC status");
        }
    }

    public void Shutdown()
    {
        try
        {
            // Disable runs first so the presence is cleared before disposal; the client is then
            // nulled so a later Enable creates a fresh one.
            Disable();
            _client?.Dispose();
            _client = null;
            _logger.LogInformation("Discord RPC shutdown");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error shutting down Discord RPC");
        }
    }
}
