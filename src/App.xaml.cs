/*
 * Starts the launcher: it reads the command-line flags, loads appsettings.json, creates the
 * Serilog logger, builds the dependency-injection container and then shows the main window. The
 * static properties it sets (the container, the configuration and the three flag values) are read
 * later by ConfigureServices and by other classes. The order matters: flags are parsed before
 * services are registered, and the Windows Media Player check, the optional cache clearing and the
 * Discord setup all resolve their services from the container, so they run after it is built. Any
 * exception in this sequence is logged as fatal, shown in a message box and ends the process with
 * exit code 1.
 */
using Welvedex.Core.Configuration;
using Welvedex.Core.Services;
using Welvedex.Core.Services.Detection;
using Welvedex.Core.Services.Installation;
using Welvedex.Core.Services.Update;
using Welvedex.Core.Services.Verification;
using Welvedex.Infrastructure.Discord;
using Welvedex.Infrastructure.Http;
using Welvedex.Infrastructure.Logging;
using Welvedex.Infrastructure.Settings;
using Welvedex.Services.Download;
using Welvedex.Services.Update;
using Welvedex.UI.ViewModels;
using Welvedex.UI.Views;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Welvedex;

public partial class App : Application
{
    /// <summary>
    /// Assigned once in OnStartup and null until then; other classes reach the container through
    /// this static property.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;
    public static IConfiguration Configuration { get; private set; } = null!;
    /// <summary>
    /// Set only by ParseCommandLineArguments; stays null unless a server flag is followed by a
    /// value.
    /// </summary>
    public static string? CustomServerUrl { get; private set; }
    public static bool IsUnlockedMode { get; private set; }
    public static bool ClearCacheOnStartup { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // With explicit shutdown, the process keeps running when any window closes, including the
        // prompt or error box that can appear before the main window exists. It ends only through
        // Shutdown, which MainWindow calls when it closes and the catch block calls with exit code
        // 1.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Must come before ConfigureServices, which reads CustomServerUrl to choose how
        // ServerOptions is bound.
        ParseCommandLineArguments(e.Args);

        try
        {
            // The file is not optional, so a missing appsettings.json throws here and ends up in
            // the fatal handler below.
            Configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .Build();

            // Falls back to a relative "Logs" directory when Paths:LogsDirectory is absent.
            Log.Logger = LoggerSetup.CreateLogger(Configuration["Paths:LogsDirectory"] ?? "Logs");

            Log.Information("=== Démarrage du Launcher ===");
            Log.Information("Version: {Version}", Configuration["Launcher:Version"]);
            Log.Information("TFM: .NET 10.0-windows | WPF");
            
            if (CustomServerUrl != null)
            {
                Log.Information("Serveur personnalisé: {ServerUrl}", CustomServerUrl);
            }

            var services = new ServiceCollection();
            ConfigureServices(services);
            Services = services.BuildServiceProvider();

            Log.Information("Conteneur DI initialisé avec succès");

            // Resolves its checker from Services, so it can only run once the provider exists; its
            // own errors are logged and do not stop startup.
            CheckWindowsMediaPlayer();

            var userSettings = Services.GetRequiredService<UserSettingsService>();
            Log.Information("Paramètres utilisateur stockés dans: {SettingsPath}", userSettings.SettingsPath);

            if (ClearCacheOnStartup)
            {
                var cacheStore = Services.GetRequiredService<JsonCacheStore>();
                // .Result blocks startup until clearing finishes; the returned flag only decides
                // which log line is written.
                var cleared = cacheStore.ClearCacheAsync(CancellationToken.None).Result;
                if (cleared)
                {
                    Log.Information("Cache HTTP vidé au démarrage");
                }
                else
                {
                    Log.Warning("Échec du vidage du cache HTTP au démarrage");
                }
            }

            // The task is discarded, so the window opens without waiting for it; the method
            // catches its own exceptions, so a failure only produces a log entry.
            _ = InitializeDiscordRpcAsync();

            var mainWindow = Services.GetRequiredService<MainWindow>();
            mainWindow.Show();
            Current.MainWindow = mainWindow;
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Erreur fatale au démarrage");
            MessageBox.Show($"Erreur au démarrage:\n{ex.Message}", "Erreur", 
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// Flags are matched case-insensitively, and unknown arguments are ignored. A later -Server
    /// overrides an earlier one. The value token is not skipped, so it is also tested as a flag on
    /// the next pass: "-Server -Unlocked" stores "-Unlocked" as the URL and also turns on unlocked
    /// mode.
    /// </summary>
    private static void ParseCommandLineArguments(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].Equals("-Server", StringComparison.OrdinalIgnoreCase) || 
                args[i].Equals("--server", StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 < args.Length)
                {
                    CustomServerUrl = args[i + 1];
                    Log.Information("Argument -Server détecté: {Url}", CustomServerUrl);
                }
                else
                {
                    Log.Warning("Argument -Server spécifié sans valeur");
                }
            }
            else if (args[i].Equals("-Unlocked", StringComparison.OrdinalIgnoreCase) ||
                     args[i].Equals("--unlocked", StringComparison.OrdinalIgnoreCase) ||
                     args[i].Equals("-Unlock", StringComparison.OrdinalIgnoreCase))
            {
                IsUnlockedMode = true;
                Log.Warning("MODE DEVERROUILLE ACTIVE - Toutes les restrictions sont desactivees");
            }
            else if (args[i].Equals("--clear-cache", StringComparison.OrdinalIgnoreCase) ||
                     args[i].Equals("-clear-cache", StringComparison.OrdinalIgnoreCase))
            {
                ClearCacheOnStartup = true;
                Log.Information("Argument --clear-cache détecté: le cache sera vidé au démarrage");
            }
        }
    }

    private static void ConfigureServices(ServiceCollection services)
    {
        services.AddSingleton(Configuration);
        services.Configure<LauncherOptions>(Configuration.GetSection("Launcher"));
        services.Configure<PathsOptions>(Configuration.GetSection(PathsOptions.SectionName));
        services.Configure<DeveloperOptions>(Configuration.GetSection(DeveloperOptions.SectionName));
        
        // When a URL was given on the command line, the ServerOptions section is not bound at all,
        // so every ServerOptions property other than DefaultUrl keeps its class default.
        if (CustomServerUrl != null)
        {
            services.Configure<ServerOptions>(options => 
            {
                options.DefaultUrl = CustomServerUrl;
            });
        }
        else
        {
            services.Configure<ServerOptions>(Configuration.GetSection(ServerOptions.SectionName));
        }

        services.AddLogging(builder =>
        {
            builder.ClearProviders();
            builder.AddSerilog();
        });

        // Each typed client gets its own timeout: 30 seconds for general requests, 10 minutes for
        // downloads and 5 minutes for update checks. All three send the same User-Agent.
        services.AddHttpClient<IHttpClientService, HttpClientService>(client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.Add("User-Agent", "Welvedex-Launcher/1.0");
        });

        services.AddHttpClient<IDownloadService, DownloadService>(client =>
        {
            client.Timeout = TimeSpan.FromMinutes(10);
            client.DefaultRequestHeaders.Add("User-Agent", "Welvedex-Launcher/1.0");
        });

        services.AddHttpClient<IUpdateService, UpdateService>(client =>
        {
            client.Timeout = TimeSpan.FromMinutes(5);
            client.DefaultRequestHeaders.Add("User-Agent", "Welvedex-Launcher/1.0");
        });

        // Singletons share one instance for the app's lifetime, while the view models and windows
        // are transient, so each resolve creates a new instance.
        services.AddSingleton<JsonCacheStore>();
        services.AddScoped<IFileVerificationService, FileVerificationService>();
        services.AddScoped<IInstallationService, InstallationService>();
        services.AddScoped<IDeveloperAccessService, DeveloperAccessService>();
        services.AddSingleton<IRemoteControlPolicyMonitor, RemoteControlPolicyMonitor>();
        
        services.AddSingleton<SteamDetector>();
        services.AddSingleton<EpicDetector>();
        services.AddSingleton<UserSettingsService>();
        services.AddSingleton<IDiscordRpcService, DiscordRpcService>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<WindowsMediaPlayerChecker>();
        services.AddTransient<MainViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<MainWindow>();
        services.AddTransient<SettingsWindow>();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("=== Fermeture du Launcher ===");
        // Flushes buffered log events before the process ends.
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    /// <summary>
    /// Checks run in order and stop early: a usable ClientId in configuration, then the user's
    /// DiscordEnabled setting, and only then the RPC client is initialized.
    /// </summary>
    private async Task InitializeDiscordRpcAsync()
    {
        try
        {
            var discordOptions = Configuration.GetSection(DiscordOptions.SectionName).Get<DiscordOptions>();
            // Treats a missing or blank ClientId, or the placeholder text, as "not configured".
            if (discordOptions?.ClientId == null || string.IsNullOrWhiteSpace(discordOptions.ClientId) || 
                discordOptions.ClientId == "YOUR_DISCORD_CLIENT_ID")
            {
                Log.Information("Discord RPC not configured (ClientId not set in appsettings.json)");
                return;
            }

            var settingsService = Services.GetRequiredService<SettingsService>();
            var settings = await settingsService.LoadAsync();

            if (!settings.DiscordEnabled)
            {
                Log.Information("Discord RPC disabled by user");
                return;
            }

            var discord = Services.GetRequiredService<IDiscordRpcService>();
            discord.Initialize(discordOptions.ClientId);
            Log.Information("Discord RPC initialized successfully");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to initialize Discord RPC");
        }
    }

    private void CheckWindowsMediaPlayer()
    {
        try
        {
            var checker = Services.GetRequiredService<WindowsMediaPlayerChecker>();
            
            if (!checker.IsWindowsMediaPlayerInstalled())
            {
                Log.Warning("Windows Media Player n'est pas installé sur ce système");
                
                // Opens the Windows optional-features window only if the user accepts the prompt.
                if (checker.PromptUserForInstallation())
                {
                    checker.OpenOptionalFeaturesWindow();
                }
            }
            else
            {
                Log.Information("Windows Media Player détecté et disponible");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur lors de la vérification de Windows Media Player");
        }
    }
}
