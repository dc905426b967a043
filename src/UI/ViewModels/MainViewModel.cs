using Welvedex.Core.Models;
using Welvedex.Core.Services.Detection;
using Welvedex.Core.Services.Installation;
using Welvedex.Core.Services.Update;
using Welvedex.Models;
using Welvedex.Services.Download;
using Welvedex.UI.MVVM;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Welvedex.Infrastructure.Discord;
using Welvedex.Infrastructure.Settings;
using Welvedex.Core.Services;
using Welvedex.Core.Configuration;

namespace Welvedex.UI.ViewModels;

public class MainViewModel : ViewModelBase
{
    private readonly SteamDetector _steamDetector;
    private readonly EpicDetector _epicDetector;
    private readonly IInstallationService _installationService;
    private readonly IDownloadService _downloadService;
    private readonly IUpdateService _updateService;
    private readonly IDiscordRpcService _discordRpc;
    private readonly SettingsService _settingsService;
    private readonly IDeveloperAccessService _developerAccessService;
    private readonly ILogger<MainViewModel> _logger;
    /// <summary>
    /// Used only to resolve the settings window in OpenSettingsAsync.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Its PolicyChanged event is subscribed in the constructor; LoadChaptersAsync and
    /// InitializeAsync query it with CheckNowAsync, InitializeAsync then calls StartAsync, and it
    /// receives the update channel at startup and after the settings window closes.
    /// </summary>
    private readonly IRemoteControlPolicyMonitor _policyMonitor;
    
    /// <summary>
    /// Set by CheckLauncherUpdateAsync; null means no update was found, and after a completed
    /// download DownloadAndApplyLauncherUpdateAsync replaces it with a copy that carries the
    /// downloaded file path.
    /// </summary>
    private LauncherUpdateInfo? _launcherUpdateInfo;
    /// <summary>
    /// Taken from settings at startup and after the settings window closes; its lowercased name
    /// selects the channel for launcher update checks.
    /// </summary>
    private UpdateChannel _updateChannel;
    /// <summary>
    /// Starts as a default policy and is replaced only through ApplyRemoteControlPolicy; the
    /// Is...Allowed properties, the banner text, the splash sound choice and the download, update,
    /// repair and options predicates read it.
    /// </summary>
    private LauncherControlPolicy _remoteControlPolicy = new();
    
    private Chapter? _selectedChapter;
    private ObservableCollection<Chapter> _chapters = new();
    private InstallationState _currentState = InstallationState.Idle;
    private OperationProgress _currentProgress = new();
    private double _animatedPercentComplete;
    private string _animatedStatusMessage = string.Empty;
    /// <summary>
    /// Cancelled when a new report or ResetProgress arrives, so a superseded animation stops at its
    /// next step and only the latest one keeps writing the animated properties.
    /// </summary>
    private CancellationTokenSource? _progressAnimationCts;
    private string _gameInstallPath = string.Empty;
    private GamePlatform _detectedPlatform = GamePlatform.Unknown;
    private GamePlatform _selectedPlatform = GamePlatform.Unknown;
    /// <summary>
    /// Detector results cached by InitializeAsync; a blank value means that platform was not
    /// detected, and UpdateGameInstallPath copies one of them into GameInstallPath.
    /// </summary>
    private string _steamInstallPath = string.Empty;
    private string _epicInstallPath = string.Empty;
    /// <summary>
    /// Launch URI reported by the Epic detector; LaunchGameAsync tries it before its fixed fallback
    /// URI.
    /// </summary>
    private string _epicLaunchUri = string.Empty;
    private bool _isLauncherUpdateAvailable;
    /// <summary>
    /// Shows the remote version when an update exists, otherwise this build's file version.
    /// </summary>
    private string _remoteLauncherVersion = string.Empty;
    
    public string ProductName { get; } = GetProductName();
    public string ProductVersion { get; } = GetFileVersion();
    public string ProductCopyright { get; } = GetProductCopyright();
    public string PackageId { get; } = GetPackageId();
    public string PackageVersion { get; } = GetFileVersion();
    /// <summary>
    /// Defaults to 25 until InitializeAsync copies the saved master volume; PlaySound reads the
    /// volume from settings itself rather than from this property.
    /// </summary>
    public int MasterVolume { get; private set; } = 25;
    
    private string _initializationStatusMessage = string.Empty;
    private bool _isInitializationComplete = false;
    private Chapter? _lastCanExecuteChapterCommandChapter;
    private bool _lastCanExecuteChapterCommandState = true;
    
    public MainViewModel(
        SteamDetector steamDetector,
        EpicDetector epicDetector,
        IInstallationService installationService,
        IDownloadService downloadService,
        IUpdateService updateService,
        IDiscordRpcService discordRpc,
        SettingsService settingsService,
        IDeveloperAccessService developerAccessService,
        ILogger<MainViewModel> logger,
        IServiceProvider serviceProvider,
        IRemoteControlPolicyMonitor policyMonitor)
    {
        _steamDetector = steamDetector;
        _epicDetector = epicDetector;
        _installationService = installationService;
        _downloadService = downloadService;
        _updateService = updateService;
        _discordRpc = discordRpc;
        _settingsService = settingsService;
        _developerAccessService = developerAccessService;
        _logger = logger;
        _serviceProvider = serviceProvider;
        _policyMonitor = policyMonitor;

        // Subscribed for the view model's lifetime; OnRemotePolicyChanged applies each pushed
        // policy on the dispatcher thread.
        _policyMonitor.PolicyChanged += OnRemotePolicyChanged;
        
        // The constructor does no loading; startup runs only when this command executes.
        InitializeCommand = new AsyncRelayCommand(async _ => await InitializeAsync());
        // Chapter commands receive the chapter as their parameter; each predicate requires Idle, a
        // selected platform and a chapter with a detail manifest, and all but uninstall add a
        // remote policy rule for their action.
        InstallChapterCommand = new AsyncRelayCommand<Chapter>(async ch => await InstallChapterAsync(ch), CanExecuteChapterDownloadCommand);
        UpdateChapterCommand = new AsyncRelayCommand<Chapter>(async ch => await UpdateChapterAsync(ch), CanExecuteChapterUpdateCommand);
        UninstallChapterCommand = new AsyncRelayCommand<Chapter>(async ch => await UninstallChapterAsync(ch), CanExecuteChapterCommand);
        RepairChapterCommand = new AsyncRelayCommand<Chapter>(async ch => await RepairChapterAsync(ch), CanExecuteChapterRepairCommand);
        // Refresh rebuilds the chapter list from the manifest first, then re-checks installed
        // files, since verification walks the chapters that loading creates.
        RefreshChaptersCommand = new AsyncRelayCommand(async _ => 
        {
            await LoadChaptersAsync();
            await VerifyInstalledChaptersAsync();
        });
        // Link commands open their address through the shell via OpenUrl, which logs rather than
        // throws on failure.
        OpenDiscordCommand = new RelayCommand(_ => OpenUrl("https://discord.gg/example"));
        OpenTwitchCommand = new RelayCommand(_ => OpenUrl("https://twitch.tv/examplestreamer"));
        OpenYoutubeCommand = new RelayCommand(_ => OpenUrl("https://www.youtube.com/@ExampleChannel"));
        OpenSettingsCommand = new AsyncRelayCommand(async _ => await OpenSettingsAsync());
        // The same CanSelectPlatform check gates the command and is repeated inside
        // SelectPlatform.
        SelectPlatformCommand = new RelayCommand<GamePlatform>(SelectPlatform, CanSelectPlatform);
        // Launching requires Idle; a launcher update returns to Idle once it ends, failed or not.
        LaunchGameCommand = new AsyncRelayCommand(async _ => await LaunchGameAsync(), _ => IsPlatformSelected && CurrentState == InstallationState.Idle);
        CheckLauncherUpdateCommand = new AsyncRelayCommand(async _ => await CheckLauncherUpdateAsync());
        // The update download needs a found update, Idle, and launcher updates allowed by the
        // policy or by unlocked mode.
        DownloadLauncherUpdateCommand = new AsyncRelayCommand(
            async _ => await DownloadAndApplyLauncherUpdateAsync(),
            _ => IsLauncherUpdateAvailable && CurrentState == InstallationState.Idle && IsLauncherUpdateAllowed);
        // Options are offered only for installed chapters and only while chapter downloads are
        // allowed for that chapter.
        OpenChapterOptionsCommand = new AsyncRelayCommand<Chapter>(async ch => await OpenChapterOptionsAsync(ch), CanExecuteChapterOptionsCommand);
        // Until the first update check, the remote version shows this build's own file version.
        RemoteLauncherVersion = ProductVersion;
    }

    /// <summary>
    /// Holds the latest raw report, including byte counts and the current file; the animated
    /// properties below ease toward its percentage.
    /// </summary>
    public OperationProgress CurrentProgress
    {
        get => _currentProgress;
        set => SetProperty(ref _currentProgress, value);
    }

    /// <summary>
    /// Written only by StartProgressAnimation, AnimateProgressAsync and ResetProgress.
    /// </summary>
    public double AnimatedPercentComplete
    {
        get => _animatedPercentComplete;
        private set => SetProperty(ref _animatedPercentComplete, value);
    }

    public string AnimatedStatusMessage
    {
        get => _animatedStatusMessage;
        private set => SetProperty(ref _animatedStatusMessage, value);
    }

    public bool IsLauncherUpdateAvailable
    {
        get => _isLauncherUpdateAvailable;
        private set
        {
            // Availability is one condition of DownloadLauncherUpdateCommand, so a change asks
            // WPF's CommandManager to re-query CanExecute.
            if (SetProperty(ref _isLauncherUpdateAvailable, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string RemoteLauncherVersion
    {
        get => _remoteLauncherVersion;
        private set => SetProperty(ref _remoteLauncherVersion, value);
    }

    /// <summary>
    /// Unlocked mode replaces any policy banner with a fixed notice; otherwise the text comes from
    /// the policy and may be null or empty, which hides the banner.
    /// </summary>
    public string RemoteControlBannerMessage
    {
        get
        {
            if (App.IsUnlockedMode)
            {
                return "MODE DEVERROUILLE - Toutes les restrictions sont desactivees";
            }
            return BuildRemoteControlBannerMessage(_remoteControlPolicy);
        }
    }

    /// <summary>
    /// Computed on each read; ApplyRemoteControlPolicy raises its change notification along with
    /// the others because it has no backing field.
    /// </summary>
    public bool HasRemoteControlBanner => !string.IsNullOrWhiteSpace(RemoteControlBannerMessage);

    /// <summary>
    /// In unlocked mode every restriction below reads as lifted, whatever the policy says.
    /// </summary>
    public bool IsMaintenanceMode => !App.IsUnlockedMode && _remoteControlPolicy.MaintenanceMode;

    public bool IsChapterDownloadAllowed => App.IsUnlockedMode || _remoteControlPolicy.AllowChapterDownloads;

    public bool IsLauncherUpdateAllowed => App.IsUnlockedMode || _remoteControlPolicy.AllowLauncherUpdates;

    public bool IsUnlockedMode => App.IsUnlockedMode;

    /// <summary>
    /// Chooses the splash sound from the policy's probability, which may be a fraction or a
    /// percentage: values of 1 or more are divided by 100 and the result is clamped to 0..1. For
    /// example 25 gives 0.25, 0.4 stays 0.4, 1 gives 0.01, 250 gives 2.5 clamped to 1, and 0 or
    /// less always returns the default sound.
    /// </summary>
    public string GetSplashSoundFileName()
    {
        var probability = _remoteControlPolicy.RickRollProbability;

        if (probability <= 0)
        {
            return "DalralinLogo_Fade.wav";
        }

        var normalizedProbability = probability >= 1 ? probability / 100d : probability;
        normalizedProbability = Math.Clamp(normalizedProbability, 0, 1);

        if (normalizedProbability <= 0)
        {
            return "DalralinLogo_Fade.wav";
        }

        // NextDouble is in [0, 1), so a clamped probability of exactly 1 always selects the
        // alternate file.
        var random = Random.Shared.NextDouble();
        return random < normalizedProbability ? "RickRoll_StudioLogo_Sound.wav" : "DalralinLogo_Fade.wav";
    }

    public ObservableCollection<Chapter> Chapters
    {
        get => _chapters;
        set => SetProperty(ref _chapters, value);
    }
    
    public Chapter? SelectedChapter
    {
        get => _selectedChapter;
        set => SetProperty(ref _selectedChapter, value);
    }
    
    public InstallationState CurrentState
    {
        get => _currentState;
        set
        {
            // The launch, launcher update and chapter command predicates require Idle, so each
            // state change asks CommandManager to re-query CanExecute.
            if (SetProperty(ref _currentState, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string GameInstallPath
    {
        get => _gameInstallPath;
        set => SetProperty(ref _gameInstallPath, value);
    }

    public GamePlatform DetectedPlatform
    {
        get => _detectedPlatform;
        set
        {
            // IsSteamDetected and IsEpicDetected derive from this value and have no backing field,
            // so their changes are announced here.
            if (SetProperty(ref _detectedPlatform, value))
            {
                OnPropertyChanged(nameof(IsSteamDetected));
                OnPropertyChanged(nameof(IsEpicDetected));
            }
        }
    }

    public GamePlatform SelectedPlatform
    {
        get => _selectedPlatform;
        set
        {
            // Order matters: GameInstallPath must be recomputed for the new platform before
            // ReloadChapterInstallationStates reads each marker file under it and under that
            // platform's relative path.
            if (SetProperty(ref _selectedPlatform, value))
            {
                OnPropertyChanged(nameof(IsPlatformSelected));
                UpdateGameInstallPath();
                ReloadChapterInstallationStates();
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Both counts as detected for each of the two platforms.
    /// </summary>
    public bool IsSteamDetected => DetectedPlatform is GamePlatform.Steam or GamePlatform.Both;
    
    public bool IsEpicDetected => DetectedPlatform is GamePlatform.Epic or GamePlatform.Both;
    
    /// <summary>
    /// Any value other than Unknown counts as a selection.
    /// </summary>
    public bool IsPlatformSelected => SelectedPlatform != GamePlatform.Unknown;
    
    public ICommand InitializeCommand { get; }
    public ICommand InstallChapterCommand { get; }
    public ICommand UpdateChapterCommand { get; }
    public ICommand UninstallChapterCommand { get; }
    public ICommand RepairChapterCommand { get; }
    public ICommand RefreshChaptersCommand { get; }
    public ICommand OpenDiscordCommand { get; }
    public ICommand OpenTwitchCommand { get; }
    public ICommand OpenYoutubeCommand { get; }
    public ICommand OpenSettingsCommand { get; }
    public ICommand SelectPlatformCommand { get; }
    public ICommand LaunchGameCommand { get; }
    public ICommand CheckLauncherUpdateCommand { get; }
    public ICommand DownloadLauncherUpdateCommand { get; }
    public ICommand OpenChapterOptionsCommand { get; }
    
    /// <summary>
    /// Puts a manifest path into the form compared in RepairChapterAsync: both slash kinds become
    /// the platform separator and leading separators are dropped, so "/data/a.bin" becomes
    /// "data\a.bin" on Windows.
    /// </summary>
    private static string NormalizeRelativePath(string path)
    {
        return path
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Overload for raw percentages; currentFile is optional and stored as the file being
    /// processed.
    /// </summary>
    private void ReportProgress(double percent, string statusMessage, string? currentFile = null)
    {
        ReportProgress(new OperationProgress
        {
            PercentComplete = percent,
            StatusMessage = statusMessage,
            CurrentFileBeingProcessed = currentFile
        });
    }

    /// <summary>
    /// Every report goes through here, so CurrentProgress and the animation always start from the
    /// same report.
    /// </summary>
    private void ReportProgress(OperationProgress progress)
    {
        CurrentProgress = progress;
        StartProgressAnimation(progress);
    }

    /// <summary>
    /// Eases AnimatedPercentComplete from its current value to the report's percentage; each call
    /// cancels the previous animation first, so a fast stream of reports chains animations from
    /// wherever the last one stopped.
    /// </summary>
    private void StartProgressAnimation(OperationProgress progress)
    {
        _progressAnimationCts?.Cancel();
        var cts = new CancellationTokenSource();
        _progressAnimationCts = cts;

        var start = AnimatedPercentComplete;
        var target = progress.PercentComplete;
        var deltaAbs = Math.Abs(target - start);

        // Changes under 0.01 points are applied at once without starting an animation.
        if (deltaAbs < 0.01)
        {
            AnimatedPercentComplete = target;
            AnimatedStatusMessage = BuildAnimatedStatus(progress, target);
            return;
        }

        // Steps grow with the distance, four per point, kept between 6 and 60; total time is 35 ms
        // per point, kept between 250 and 900 ms. From 0 to 50: 200 steps clamp to 60 and 1750 ms
        // clamps to 900, so each step waits 15 ms; from 10 to 11: 4 steps rise to 6 and 35 ms
        // rises to 250, about 41.7 ms per step.
        var steps = (int)Math.Clamp(Math.Ceiling(deltaAbs * 4), 6, 60);
        var delayMs = Math.Clamp(deltaAbs * 35, 250, 900);
        var delay = TimeSpan.FromMilliseconds(delayMs / steps);

        // The task is not awaited; its own catch absorbs the cancellation that ends it.
        _ = AnimateProgressAsync(progress, start, target, steps, delay, cts.Token);
    }

    private async Task AnimateProgressAsync(
        OperationProgress progress,
        double start,
        double target,
        int steps,
        TimeSpan delay,
        CancellationToken cancellationToken)
    {
        // Cancellation from the token check or the delay ends the loop quietly and leaves the
        // animated values where the last step put them.
        try
        {
            // Linear interpolation: step i of n sets start + (target - start) * i / n, so the last
            // step reaches the target.
            for (var i = 1; i <= steps; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var ratio = (double)i / steps;
                var value = start + (target - start) * ratio;

                AnimatedPercentComplete = value;
                AnimatedStatusMessage = BuildAnimatedStatus(progress, value);

                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay, cancellationToken);
                }
            }

            // Sets the exact target, since start + (target - start) * 1 can differ from target by
            // floating-point rounding.
            AnimatedPercentComplete = target;
            AnimatedStatusMessage = BuildAnimatedStatus(progress, target);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The range test uses the report's percentage while the displayed number is the animated value
    /// rounded to whole percent: a message "Install" at value 42.6 shows "Install (43%)", and a
    /// blank message takes a fixed default prefix. Reports outside 0..100 show only their message.
    /// </summary>
    private static string BuildAnimatedStatus(OperationProgress progress, double value)
    {
        var baseMessage = progress.StatusMessage ?? string.Empty;
        var percent = progress.PercentComplete;

        if (percent >= 0 && percent <= 100)
        {
            var prefix = string.IsNullOrWhiteSpace(baseMessage) ? "Progression" : baseMessage;
            return $"{prefix} ({value:F0}%)";
        }

        return baseMessage;
    }

    /// <summary>
    /// Stops any animation and zeroes raw and animated progress before an operation, so the new bar
    /// does not ease down from the previous operation's value.
    /// </summary>
    private void ResetProgress()
    {
        _progressAnimationCts?.Cancel();
        AnimatedPercentComplete = 0;
        AnimatedStatusMessage = string.Empty;
        CurrentProgress = new OperationProgress { PercentComplete = 0 };
    }

    /// <summary>
    /// These readers take the entry assembly, or this one when there is none, and fall back to
    /// fixed text when the attribute is missing.
    /// </summary>
    private static string GetProductName()
    {
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var attribute = (AssemblyProductAttribute?)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute));
        return attribute?.Product ?? "Welvedex";
    }

    private static string GetProductCopyright()
    {
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var attribute = (AssemblyCopyrightAttribute?)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCopyrightAttribute));
        return attribute?.Copyright ?? string.Empty;
    }

    private static string GetPackageId()
    {
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        return assembly.GetName().Name ?? "Welvedex";
    }

    private static string GetFileVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var location = assembly.Location;
        if (string.IsNullOrWhiteSpace(location))
        {
            return "0.0.0.0";
        }

        var info = FileVersionInfo.GetVersionInfo(location);
        return info.FileVersion ?? "0.0.0.0";
    }
    
    /// <summary>
    /// Holds CurrentState at Checking while it runs; any exception not handled inside ends in Error
    /// with IsInitializationComplete set, and when neither platform has the game it stops early in
    /// Error, before chapters, the update check or policy monitoring.
    /// </summary>
    private async Task InitializeAsync()
    {
        _logger.LogInformation("Initialisation du launcher...");
        CurrentState = InstallationState.Checking;

        try
        {
            LauncherSettingsData? settings = null;
            try
            {
                // Unreadable or malformed settings fall back to defaults instead of aborting
                // startup.
                settings = await _settingsService.LoadAsync();
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
            {
                _logger.LogError(ex, "Erreur lors du chargement des parametres");
                settings = new LauncherSettingsData();
            }

            // Without developer access a saved Development channel is downgraded to Stable and
            // persisted, before the channel is used for anything.
            var allowDev = await _developerAccessService.ValidateWithServerAsync();
            if (!allowDev && settings.UpdateChannel == UpdateChannel.Development)
            {
                settings.UpdateChannel = UpdateChannel.Stable;
                await _settingsService.SaveAsync(settings);
            }
            
            _updateChannel = settings.UpdateChannel;
            MasterVolume = settings.MasterVolume;
            // The policy monitor gets the channel before its first check below.
            _policyMonitor.SetUpdateChannel(_updateChannel);
            
            // A blank path from a detector means the game was not found on that platform.
            _steamInstallPath = _steamDetector.GetGameInstallPath();
            _epicInstallPath = _epicDetector.GetGameInstallPath();
            _epicLaunchUri = _epicDetector.GetEpicLaunchUri();

            var hasSteam = !string.IsNullOrWhiteSpace(_steamInstallPath);
            var hasEpic = !string.IsNullOrWhiteSpace(_epicInstallPath);

            if (!hasSteam && !hasEpic)
            {
                _logger.LogWarning("Jeu non détecté sur le système");
                CurrentState = InstallationState.Error;
                IsInitializationComplete = true;
                return;
            }

            // Steam and Epic both present gives Both; otherwise whichever one was found.
            DetectedPlatform = hasSteam && hasEpic
                ? GamePlatform.Both
                : hasSteam
                    ? GamePlatform.Steam
                    : GamePlatform.Epic;

            // Clearing the selection first makes the assignment below count as a change even when
            // it picks the platform already selected, so the setter reruns the path update and the
            // chapter state reload.
            GameInstallPath = string.Empty;
            SelectedPlatform = GamePlatform.Unknown;

            if (hasSteam && hasEpic)
            {
                // Only Steam or Epic count as a stored preference; any other saved value leads to
                // asking the user.
                var preferred = settings.PreferredPlatform is GamePlatform.Steam or GamePlatform.Epic
                    ? settings.PreferredPlatform
                    : GamePlatform.Unknown;
                
                _logger.LogInformation("Plateforme préférée depuis les settings: {Preferred}", preferred);

                if (preferred == GamePlatform.Unknown)
                {
                    _logger.LogInformation("Demande de sélection de plateforme à l'utilisateur...");
                    var choice = MessageBox.Show(
                        "Les versions Steam et Epic ont ete detectees. Quelle plateforme preferez-vous ?\nOui = Steam, Non = Epic",
                        "Plateforme preferee",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    // Yes picks Steam and any other answer picks Epic; the choice is saved so the
                    // question is not asked again.
                    preferred = choice == MessageBoxResult.Yes ? GamePlatform.Steam : GamePlatform.Epic;
                    settings.PreferredPlatform = preferred;
                    await _settingsService.SaveAsync(settings);
                    
                    _logger.LogInformation("Plateforme sélectionnée par l'utilisateur: {Preferred}", preferred);
                }

                SelectedPlatform = preferred;
            }
            else if (hasSteam)
            {
                SelectedPlatform = GamePlatform.Steam;
                _logger.LogInformation("Plateforme Steam auto-sélectionnée");
            }
            else if (hasEpic)
            {
                SelectedPlatform = GamePlatform.Epic;
                _logger.LogInformation("Plateforme Epic auto-sélectionnée");
            }

            _logger.LogInformation("Jeu détecté: {Platform}", DetectedPlatform);
            _logger.LogInformation("Plateforme sélectionnée: {SelectedPlatform}, IsPlatformSelected: {IsPlatformSelected}", SelectedPlatform, IsPlatformSelected);

            // Chapters load only after the platform is selected, since installed versions are read
            // under GameInstallPath and the platform's relative path.
            await LoadChaptersAsync();
            await VerifyInstalledChaptersAsync();

            // The update check also applies the control policy carried in its result; the direct
            // policy check right after then overrides it.
            await CheckLauncherUpdateAsync();
            
            var controlPolicy = await _policyMonitor.CheckNowAsync();
            ApplyRemoteControlPolicy(controlPolicy);
            
            // Monitoring starts only after the first policy has been applied; later changes arrive
            // through OnRemotePolicyChanged.
            await _policyMonitor.StartAsync();

            _discordRpc.UpdateStatus("Menu principal", "Prêt à installer des mods");
            CurrentState = InstallationState.Idle;
            
            IsInitializationComplete = true;
            InitializationStatusMessage = string.Empty;
            
            _logger.LogInformation("État final: {CurrentState}, Chapitres chargés: {Count}", CurrentState, Chapters.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de l'initialisation");
            CurrentState = InstallationState.Error;
            IsInitializationComplete = true;
        }
    }

    /// <summary>
    /// Startup text shown while chapters load; cleared when initialization succeeds.
    /// </summary>
    public string InitializationStatusMessage
    {
        get => _initializationStatusMessage;
        private set => SetProperty(ref _initializationStatusMessage, value);
    }

    /// <summary>
    /// Set true on every exit of InitializeAsync, whether it succeeded or failed.
    /// </summary>
    public bool IsInitializationComplete
    {
        get => _isInitializationComplete;
        private set => SetProperty(ref _isInitializationComplete, value);
    }
    
    /// <summary>
    /// Install flow: policy check, manifest fetch, base download into a staging folder, optional
    /// integrity check, downloads of required and recorded options, then the installation service,
    /// post-install verification, cleanup and a two-second hold before Idle. The guards before the
    /// try leave CurrentState untouched; every return inside the try passes through the finally.
    /// </summary>
    private async Task InstallChapterAsync(Chapter chapter)
    {
        // Without a selected platform there is no install folder, so nothing happens.
        if (string.IsNullOrEmpty(GameInstallPath))
            return;

        // Also guards the direct calls from UpdateChapterAsync and RepairChapterAsync, which
        // bypass the command predicate; a blocked chapter shows its own message or a default one.
        if (!_remoteControlPolicy.IsChapterDownloadAllowed(chapter.Id))
        {
            var message = _remoteControlPolicy.GetChapterMessage(chapter.Id)
                ?? "Ce chapitre est temporairement indisponible.";
            NotifyRemoteControlRestriction(message);
            return;
        }

        string? tempDirectory = null;

        try
        {
            // The relative path depends on the selected platform; a chapter without one for that
            // platform ends in Error.
            var installRelativePath = GetInstallRelativePath(chapter);
            if (string.IsNullOrWhiteSpace(installRelativePath))
            {
                _logger.LogError("Chemin d'installation manquant pour le chapitre {ChapterName} ({Platform})", chapter.Name, SelectedPlatform);
                CurrentState = InstallationState.Error;
                return;
            }

            var chapterInfo = BuildChapterInfo(chapter);
            var detailManifest = await _downloadService.GetChapterDetailManifestAsync(chapterInfo);

            if (detailManifest == null)
            {
                _logger.LogError("Impossible de récupérer le manifeste détaillé pour {ChapterName}", chapter.Name);
                CurrentState = InstallationState.Error;
                return;
            }

            // Progress is reset and the busy state set only once the manifest exists, so a missing
            // manifest leaves the previous bar untouched.
            ResetProgress();
            CurrentState = InstallationState.Downloading;
        
            // Download progress is rounded and clamped to whole percent in 0..100, so 57.4 shows
            // 57 and 103 shows 100; Progress<T> invokes the callback on the synchronization
            // context captured when it is created.
            var progress = new Progress<double>(p =>
            {
                var clamped = Math.Clamp(Math.Round(p), 0, 100);
                ReportProgress(clamped, "Téléchargement: " + chapter.Name, chapter.Name);
            });

            _discordRpc.UpdateStatus($"Téléchargement: {chapter.Name}", "En cours...");
            
            // "base" names the download of the base file set; the returned path is the staging
            // folder, and null means the download failed.
            tempDirectory = await _downloadService.DownloadChapterAsync(chapterInfo, detailManifest, "base", progress);
            
            if (tempDirectory == null)
            {
                _logger.LogError("Échec du téléchargement du chapitre {ChapterName}", chapter.Name);
                CurrentState = InstallationState.Error;
                _discordRpc.UpdateStatus("Erreur de téléchargement", chapter.Name);
                return;
            }

            _logger.LogInformation("Chapitre téléchargé dans: {TempDirectory}", tempDirectory);

            if (!string.IsNullOrWhiteSpace(chapterInfo.Checksum))
            {
                // Keeps the bar at its current animated value while only the status text changes.
                ReportProgress(new OperationProgress
                {
                    CurrentFileBeingProcessed = chapter.Name,
                    StatusMessage = "Vérification de l'intégrité...",
                    PercentComplete = AnimatedPercentComplete
                });

                if (!await _downloadService.VerifyDirectoryIntegrityAsync(tempDirectory, chapterInfo.Checksum))
                {
                    _logger.LogError("Échec de la vérification d'intégrité pour {ChapterName}", chapter.Name);
                    CurrentState = InstallationState.Error;
                    return;
                }
            }

            // The options that the install records are staged beside the base files, each in a
            // folder named by its id, as for an update.
            foreach (var option in detailManifest.Options.Where(o => o.Required || chapter.InstalledOptions.Contains(o.Id, StringComparer.OrdinalIgnoreCase)))
            {
                // chapter.InstalledOptions comes from the marker file read by
                // ReadInstalledVersion. Each option is downloaded as a manifest of just its files
                // and size, and one failed option aborts the whole install.
                var optionManifest = new ChapterDetailManifest { Files = option.Files, TotalSize = option.Size };
                var optionDownload = await _downloadService.DownloadChapterAsync(chapterInfo, optionManifest, option.Id, progress);
                if (optionDownload == null)
                {
                    _logger.LogError("Échec du téléchargement de l'option {OptionId}", option.Id);
                    CurrentState = InstallationState.Error;
                    return;
                }
                Directory.Move(optionDownload, Path.Combine(tempDirectory, option.Id));
            }

            CurrentState = InstallationState.Installing;
            _discordRpc.UpdateStatus($"Installation: {chapter.Name}", "En cours...");

            // Installation reports are full OperationProgress values and go straight to
            // ReportProgress.
            var installProgress = new Progress<OperationProgress>(ReportProgress);

            var success = await _installationService.InstallChapterAsync(
                chapter,
                detailManifest,
                    GameInstallPath,
                    installRelativePath,
                    tempDirectory,
                installProgress);
                
            if (success)
            {
                _logger.LogInformation("Chapitre {ChapterId} installé avec succès", chapter.Id);
                CurrentState = InstallationState.Completed;
                _discordRpc.UpdateStatus($"Chapitre installé: {chapter.Name}", "Succès");
                PlaySound("Download_Ended.wav");
                // A verification failure is only logged, so a successful install is not turned
                // into an error.
                try { await VerifyInstalledChapterAsync(chapter); } catch (Exception verEx) { _logger.LogWarning(verEx, "Erreur lors de la vérification post-installation pour {ChapterName}", chapter.Name); }
            }
            else
            {
                CurrentState = InstallationState.Error;
                _discordRpc.UpdateStatus("Erreur d'installation", chapter.Name);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de l'installation");
            CurrentState = InstallationState.Error;
        }
        finally
        {
            // The staging folder is deleted on every exit after the download, failures included; a
            // failed deletion is only logged.
            if (tempDirectory != null && Directory.Exists(tempDirectory))
            {
                try
                {
                    Directory.Delete(tempDirectory, true);
                    _logger.LogInformation("Dossier temporaire nettoyé: {TempDirectory}", tempDirectory);
                }
                catch (Exception cleanupEx)
                {
                    _logger.LogWarning(cleanupEx, "Impossible de nettoyer le dossier temporaire: {TempDirectory}", tempDirectory);
                }
            }

            // Keeps Completed or Error visible for two seconds; since chapter and launch commands
            // require Idle, they stay disabled until then.
            await Task.Delay(2000);
            CurrentState = InstallationState.Idle;
        }
    }

    /// <summary>
    /// Update flow: base files are moved into a fresh staging folder and required plus recorded
    /// options are fetched too, but a failed option is skipped instead of aborting. When the
    /// installation service reports failure the method falls back to a full InstallChapterAsync,
    /// which runs its own states and two-second hold before this finally sets Idle again.
    /// </summary>
    private async Task UpdateChapterAsync(Chapter chapter)
    {
        // Uses the policy's update rule, while the fallback install below is subject to the
        // download rule.
        if (!_remoteControlPolicy.IsChapterUpdateAllowed(chapter.Id))
        {
            var message = _remoteControlPolicy.GetChapterMessage(chapter.Id)
                ?? "Les mises à jour sont temporairement désactivées pour ce chapitre.";
            NotifyRemoteControlRestriction(message);
            return;
        }

        string? tempDirectory = null;

        try
        {
            var installRelativePath = GetInstallRelativePath(chapter);
            if (string.IsNullOrWhiteSpace(installRelativePath))
            {
                _logger.LogError("Chemin d'installation manquant pour la mise à jour du chapitre {ChapterName} ({Platform})", chapter.Name, SelectedPlatform);
                CurrentState = InstallationState.Error;
                return;
            }
            var chapterInfo = BuildChapterInfo(chapter);
        
            var detailManifest = await _downloadService.GetChapterDetailManifestAsync(chapterInfo);
            if (detailManifest == null)
            {
                _logger.LogError("Impossible de récupérer le manifeste détaillé pour la mise à jour de {Chapter}", chapter.Name);
                CurrentState = InstallationState.Error;
                return;
            }

            // Required and recorded options are merged case-insensitively, so "HD" and "hd" count
            // once.
            var optionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var required = detailManifest.Options.Where(o => o.Required);
            foreach (var o in required)
            {
                optionIds.Add(o.Id);
            }

            // InstalledOptions is filled from the marker file by ReadInstalledVersion when that
            // file lists options.
            if (chapter.InstalledOptions != null)
            {
                foreach (var opt in chapter.InstalledOptions)
                    optionIds.Add(opt);
            }

            ResetProgress();
            CurrentState = InstallationState.Downloading;

            var downloadProgress = new Progress<double>(p =>
            {
                var clamped = Math.Clamp(Math.Round(p), 0, 100);
                ReportProgress(clamped, "Téléchargement: " + chapter.Name, chapter.Name);
            });

            _discordRpc.UpdateStatus($"Mise à jour: {chapter.Name}", "Téléchargement des fichiers nécessaires...");

            // A unique folder under the system temporary path, named from the chapter id and a
            // GUID without dashes, receives everything the installation service applies.
            tempDirectory = Path.Combine(Path.GetTempPath(), "Welvedex", $"Update_{chapter.Id}_{Guid.NewGuid():N}");
            Directory.CreateDirectory(tempDirectory);

            // Base files are moved into the root of the staging folder keeping their relative
            // paths, then the download folder is removed; a failed removal is ignored.
            var baseFolder = await _downloadService.DownloadChapterAsync(chapterInfo, detailManifest, "base", downloadProgress);
            if (baseFolder != null)
            {
                foreach (var file in Directory.GetFiles(baseFolder, "*", SearchOption.AllDirectories))
                {
                    var rel = Path.GetRelativePath(baseFolder, file);
                    var dest = Path.Combine(tempDirectory, rel);
                    var destDir = Path.GetDirectoryName(dest);
                    if (!string.IsNullOrEmpty(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }
                    File.Move(file, dest);
                }

                try
                {
                    Directory.Delete(baseFolder, true);
                }
                catch { }
            }
            else
            {
                // Nothing is applied without the base files; the installed chapter stays as it is.
                _logger.LogError("Échec du téléchargement des fichiers de base pour la mise à jour de {ChapterName}", chapter.Name);
                CurrentState = InstallationState.Error;
                _discordRpc.UpdateStatus("Erreur de téléchargement", chapter.Name);
                return;
            }

            // Ids that the manifest does not list are skipped.
            foreach (var optId in optionIds)
            {
                var option = detailManifest.Options.FirstOrDefault(o => o.Id == optId);
                if (option == null) continue;

                // The option's files are copied into a standalone manifest whose total size is the
                // sum of their sizes and which lists no options of its own.
                var files = option.Files.Select(f => new ChapterFile { Path = f.Path, Checksum = f.Checksum, Size = f.Size }).ToList();
                var optManifest = new ChapterDetailManifest
                {
                    Chapter = detailManifest.Chapter,
                    Version = detailManifest.Version,
                    ReleaseDate = detailManifest.ReleaseDate,
                    Platform = detailManifest.Platform,
                    Files = files,
                    TotalSize = files.Sum(f => f.Size),
                    Options = new List<ChapterOption>()
                };

                // A failed option download is logged and skipped; the update goes on with the
                // remaining files.
                var srcOpt = await _downloadService.DownloadChapterAsync(chapterInfo, optManifest, optId, downloadProgress);
                if (srcOpt == null)
                {
                    _logger.LogWarning("Échec du téléchargement de l'option {OptionId} lors de la mise à jour", optId);
                    continue;
                }

                // Option files land in a subfolder named by the option id, keeping their relative
                // paths.
                var dstOpt = Path.Combine(tempDirectory, optId);
                Directory.CreateDirectory(dstOpt);
                foreach (var file in Directory.GetFiles(srcOpt, "*", SearchOption.AllDirectories))
                {
                    var rel = Path.GetRelativePath(srcOpt, file);
                    var dest = Path.Combine(dstOpt, rel);
                    var destDir = Path.GetDirectoryName(dest);
                    if (!string.IsNullOrEmpty(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }
                    File.Move(file, dest);
                }

                try { Directory.Delete(srcOpt, true); } catch { }
            }

            // Updating is set only after all downloads, so Downloading covers the whole fetch
            // phase.
            CurrentState = InstallationState.Updating;
            _discordRpc.UpdateStatus($"Mise à jour: {chapter.Name}", "Application des fichiers...");

            var installProgress = new Progress<OperationProgress>(ReportProgress);

            var success = await _installationService.UpdateChapterAsync(
                chapter,
                detailManifest,
                GameInstallPath,
                installRelativePath,
                tempDirectory,
                installProgress);

            if (success)
            {
                _logger.LogInformation("Mise à jour appliquée pour {ChapterId}", chapter.Id);
                _discordRpc.UpdateStatus("Mise à jour appliquée", chapter.Name);
                await VerifyInstalledChapterAsync(chapter);
            }
            else
            {
                // The fallback downloads and installs the full chapter, resetting its own progress
                // and staging its own files.
                _logger.LogWarning("Échec de la mise à jour partielle pour {ChapterId}, tentative de réinstallation complète", chapter.Id);
                await InstallChapterAsync(chapter);
                await VerifyInstalledChapterAsync(chapter);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la mise à jour");
            CurrentState = InstallationState.Error;
        }
        finally
        {
            // Removal errors are ignored here, and Idle follows without the two-second hold that
            // InstallChapterAsync applies.
            if (tempDirectory != null && Directory.Exists(tempDirectory))
            {
                try { Directory.Delete(tempDirectory, true); } catch { }
            }
            CurrentState = InstallationState.Idle;
        }
    }

    /// <summary>
    /// Recomputes IsCorrupted for one chapter against its current detail manifest; it returns
    /// without changes when there is no install folder, relative path or manifest, and only logs
    /// other errors. A chapter with an update available is never marked corrupted, since its
    /// installed version differs from the manifest being checked against.
    /// </summary>
    private async Task VerifyInstalledChapterAsync(Chapter chapter)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(GameInstallPath) || chapter == null) return;
            var installRelativePath = GetInstallRelativePath(chapter);
            if (string.IsNullOrWhiteSpace(installRelativePath)) return;
            var info = BuildChapterInfo(chapter);
            var detail = await _downloadService.GetChapterDetailManifestAsync(info);
            if (detail == null) return;
            var results = await _installationService.VerifyInstalledChapterAsync(chapter, detail, GameInstallPath, installRelativePath);
            var failures = results.Where(kv => !kv.Value).Select(kv => kv.Key).ToList();
            // Results are keyed by file path with true for a valid file; any false entry marks the
            // chapter corrupted unless an update is pending.
            chapter.IsCorrupted = failures.Count > 0 && !chapter.IsUpdateAvailable;
            _logger.LogInformation("Vérification pour {ChapterName}: {Failures} fichiers invalides (IsUpdateAvailable={IsUpdate})", chapter.Name, failures.Count, chapter.IsUpdateAvailable);
            _logger.LogDebug("Fichiers invalides pour {ChapterName}: {Files}", chapter.Name, string.Join(",", failures));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Erreur lors de la vérification du chapitre {ChapterName}", chapter.Name);
        }
    }

    /// <summary>
    /// Queries the update service on the current channel; the result carries both update
    /// information and a control policy, which is applied even when no update exists. On failure
    /// the availability flag drops to false while the previously stored update info stays.
    /// </summary>
    private async Task CheckLauncherUpdateAsync()
    {
        try
        {
            // The enum name is lowercased, so UpdateChannel.Stable is sent as "stable".
            var channel = _updateChannel.ToString().ToLowerInvariant();
            var updateResult = await _updateService.CheckForUpdateAsync(channel);
            // A result without a policy resets to a default policy rather than keeping the
            // previous one.
            ApplyRemoteControlPolicy(updateResult.ControlPolicy ?? new LauncherControlPolicy());
            _launcherUpdateInfo = updateResult.UpdateInfo;
            IsLauncherUpdateAvailable = updateResult.UpdateInfo is not null;
            RemoteLauncherVersion = updateResult.UpdateInfo?.RemoteVersion.ToString() ?? ProductVersion;
            _logger.LogInformation(updateResult.UpdateInfo is null ? "Aucune mise à jour du launcher disponible" : "Mise à jour du launcher disponible: {Version}", updateResult.UpdateInfo?.RemoteVersion);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Impossible de vérifier la mise à jour du launcher");
            IsLauncherUpdateAvailable = false;
        }
        finally
        {
            // Runs after success or failure so the update command re-evaluates its CanExecute.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Single entry point for policy changes: stores the policy, announces every property computed
    /// from it, since none has a backing field, then asks commands to re-query. Throws on a null
    /// policy.
    /// </summary>
    private void ApplyRemoteControlPolicy(LauncherControlPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);

        _remoteControlPolicy = policy;
        OnPropertyChanged(nameof(IsChapterDownloadAllowed));
        OnPropertyChanged(nameof(IsLauncherUpdateAllowed));
        OnPropertyChanged(nameof(RemoteControlBannerMessage));
        OnPropertyChanged(nameof(HasRemoteControlBanner));
        OnPropertyChanged(nameof(IsMaintenanceMode));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Streams download updates from the update service into progress; on a completed download it
    /// records the local file, applies the update and shuts the application down through the
    /// dispatcher. The guards return without touching state when no update is stored or the policy
    /// forbids it.
    /// </summary>
    private async Task DownloadAndApplyLauncherUpdateAsync()
    {
        if (_launcherUpdateInfo is null)
        {
            return;
        }

        if (!IsLauncherUpdateAllowed)
        {
            NotifyRemoteControlRestriction("Les mises à jour du launcher sont temporairement désactivées par le serveur.");
            return;
        }

        ResetProgress();
        CurrentState = InstallationState.Updating;

        try
        {
            // Each streamed item is a failure, a completion with a local path, or anything else,
            // which is reported as progress, including a completion without a path.
            await foreach (var update in _updateService.DownloadAsync(_launcherUpdateInfo))
            {
                if (update.Failed)
                {
                    ReportProgress(new OperationProgress
                    {
                        PercentComplete = 0,
                        StatusMessage = update.Status ?? "Erreur lors du téléchargement"
                    });
                    CurrentState = InstallationState.Error;
                    break;
                }

                if (update.Completed && update.LocalPath is not null)
                {
                    // The with-expression makes a copy of the update info carrying the downloaded
                    // path, and that copy is what ApplyAsync receives.
                    _launcherUpdateInfo = _launcherUpdateInfo with { DownloadedFilePath = update.LocalPath };
                    ReportProgress(new OperationProgress
                    {
                        PercentComplete = 100,
                        StatusMessage = "Téléchargement terminé"
                    });

                    await _updateService.ApplyAsync(_launcherUpdateInfo);
                    // Shutdown is requested after ApplyAsync returns; the finally below still runs
                    // and sets Idle.
                    Application.Current?.Dispatcher.Invoke(() => Application.Current?.Shutdown());
                    break;
                }

                // A missing total size is reported as 0 bytes.
                ReportProgress(new OperationProgress
                {
                    PercentComplete = update.Percent,
                    BytesDownloaded = update.BytesReceived,
                    TotalBytes = update.TotalBytes ?? 0,
                    StatusMessage = update.Status
                });
            }
        }
        catch (OperationCanceledException)
        {
            CurrentState = InstallationState.Cancelled;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la mise à jour du launcher");
            CurrentState = InstallationState.Error;
        }
        finally
        {
            // Error and Cancelled return to Idle too, so that launch and chapter actions, which
            // require Idle, are enabled again.
            CurrentState = InstallationState.Idle;
        }
    }

    /// <summary>
    /// No remote policy rule applies and no busy state is set while the installation service works;
    /// a missing path or manifest sets Error, other failures are only logged, and every path
    /// through the try ends in Idle.
    /// </summary>
    private async Task UninstallChapterAsync(Chapter chapter)
    {
        if (string.IsNullOrEmpty(GameInstallPath))
        {
            return;
        }

        try
        {
            var installRelativePath = GetInstallRelativePath(chapter);
            if (string.IsNullOrWhiteSpace(installRelativePath))
            {
                _logger.LogError("Chemin d'installation manquant pour la désinstallation du chapitre {ChapterName} ({Platform})", chapter.Name, SelectedPlatform);
                CurrentState = InstallationState.Error;
                return;
            }

            var chapterInfo = BuildChapterInfo(chapter);
            var detailManifest = await _downloadService.GetChapterDetailManifestAsync(chapterInfo);

            if (detailManifest == null)
            {
                _logger.LogError("Impossible de récupérer le manifeste détaillé pour la désinstallation de {Chapter}", chapter.Name);
                CurrentState = InstallationState.Error;
                return;
            }

            _discordRpc.UpdateStatus($"Désinstallation: {chapter.Name}", "En cours...");

            var success = await _installationService.UninstallChapterAsync(
                chapter,
                detailManifest,
                GameInstallPath,
                installRelativePath);

            if (success)
            {
                _logger.LogInformation("Chapitre {ChapterId} désinstallé", chapter.Id);
                _discordRpc.UpdateStatus("Chapitre désinstallé", chapter.Name);
                
                try
                {
                    // After a 200 ms pause, install flags are re-read from the marker files for
                    // all chapters instead of being set on this one.
                    await Task.Delay(200);
                    ReloadChapterInstallationStates();
                    CommandManager.InvalidateRequerySuggested();
                }
                catch (Exception uiEx)
                {
                    _logger.LogWarning(uiEx, "Erreur lors de la réactualisation des états des chapitres après désinstallation");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la désinstallation");
        }
        finally
        {
            CurrentState = InstallationState.Idle;
        }
    }

    /// <summary>
    /// Repair verifies the installed files, downloads only the failing ones into a staging folder
    /// and lets the installation service restore them; if that fails it falls back to a full
    /// install. When nothing fails it only clears IsCorrupted.
    /// </summary>
    private async Task RepairChapterAsync(Chapter chapter)
    {
        if (string.IsNullOrEmpty(GameInstallPath))
            return;

        if (!_remoteControlPolicy.IsChapterRepairAllowed(chapter.Id))
        {
            var message = _remoteControlPolicy.GetChapterMessage(chapter.Id)
                ?? "La reparation est temporairement desactivee pour ce chapitre.";
            NotifyRemoteControlRestriction(message);
            return;
        }

        string? tempDirectory = null;

        try
        {
            var installRelativePath = GetInstallRelativePath(chapter);
            if (string.IsNullOrWhiteSpace(installRelativePath))
            {
                _logger.LogError("Chemin d'installation manquant pour la réparation du chapitre {ChapterName} ({Platform})", chapter.Name, SelectedPlatform);
                CurrentState = InstallationState.Error;
                return;
            }
        
            var chapterInfo = BuildChapterInfo(chapter);
            var detailManifest = await _downloadService.GetChapterDetailManifestAsync(chapterInfo);
            if (detailManifest == null)
            {
                _logger.LogError("Impossible de récupérer le manifeste détaillé pour la réparation de {Chapter}", chapter.Name);
                CurrentState = InstallationState.Error;
                return;
            }

            ResetProgress();
            CurrentState = InstallationState.Repairing;

            var progress = new Progress<OperationProgress>(ReportProgress);

            _discordRpc.UpdateStatus($"Réparation: {chapter.Name}", "Analyse...");

            // Verification compares the install folder against the full detail manifest.
            var verification = await _installationService.VerifyInstalledChapterAsync(chapter, detailManifest, GameInstallPath, installRelativePath);
            
            var failures = verification.Where(kv => !kv.Value).Select(kv => kv.Key).ToList();
            if (failures.Count == 0)
            {
                chapter.IsCorrupted = false;
                _logger.LogInformation("Aucun fichier à réparer pour {ChapterName}", chapter.Name);
                _discordRpc.UpdateStatus("Aucune réparation requise", chapter.Name);
                return;
            }
            
            _logger.LogDebug("Fichiers problématiques pour {ChapterName}: {Files}", chapter.Name, string.Join(", ", failures) );
            _discordRpc.UpdateStatus($"Réparation: {chapter.Name}", "Téléchargement des fichiers manquants...");

            // Failure keys are compared with normalized manifest paths, so "a/b.bin" in the
            // manifest matches a failure reported as "a\b.bin" on Windows; a reported failure with
            // no matching manifest entry is not downloaded.
            var filesToFix = detailManifest.Files
                .Where(f => failures.Contains(NormalizeRelativePath(f.Path)))
                .ToList();

            // The repair manifest copies the chapter's metadata but lists only the failing files
            // and no options, with their summed size as total.
            var repairManifest = new ChapterDetailManifest
            {
                Chapter = detailManifest.Chapter,
                Version = detailManifest.Version,
                ReleaseDate = detailManifest.ReleaseDate,
                Platform = detailManifest.Platform,
                Files = filesToFix,
                TotalSize = filesToFix.Sum(f => f.Size),
                Options = new List<ChapterOption>()
            };

            // Downloaded without a progress reporter, so the bar shows no download progress during
            // repair.
            tempDirectory = await _downloadService.DownloadChapterAsync(
                chapterInfo,
                repairManifest,
                "base",
                null);

            if (tempDirectory == null)
            {
                _logger.LogError("Échec du téléchargement pour la réparation");
                CurrentState = InstallationState.Error;
                return;
            }

            // The installation service gets the full manifest and a staging folder holding only
            // the replacement files.
            if (await _installationService.RepairChapterAsync(
                chapter,
                detailManifest,
                GameInstallPath,
                installRelativePath,
                tempDirectory,
                progress))
            {
                _logger.LogInformation("Chapitre {ChapterId} réparé", chapter.Id);
                _discordRpc.UpdateStatus("Chapitre réparé", chapter.Name);
                await VerifyInstalledChapterAsync(chapter);
            }
            else
            {
                // The fallback install is subject to the download policy rule and handles its own
                // staging and states.
                _logger.LogWarning("Réparation partielle échouée pour {ChapterId}, tentative de réinstallation complète...", chapter.Id);
                await InstallChapterAsync(chapter);
                await VerifyInstalledChapterAsync(chapter);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la réparation");
            CurrentState = InstallationState.Error;
        }
        finally
        {
            if (tempDirectory != null && Directory.Exists(tempDirectory))
            {
                try 
                { 
                    Directory.Delete(tempDirectory, true); 
                } 
                catch (Exception cleanupEx) 
                { 
                    _logger.LogWarning(cleanupEx, "Impossible de nettoyer le dossier temporaire");
                }
            }
            // Returns to Idle without the two-second hold that InstallChapterAsync applies.
            CurrentState = InstallationState.Idle;
        }
    }
    
    /// <summary>
    /// Base rule for every chapter command: a chapter with a detail manifest, Idle state and a
    /// selected platform.
    /// </summary>
    private bool CanExecuteChapterCommand(Chapter? chapter)
    {
        return chapter != null && chapter.HasManifest && CurrentState == InstallationState.Idle && IsPlatformSelected;
    }

    private bool CanExecuteChapterDownloadCommand(Chapter? chapter)
    {
        if (!CanExecuteChapterCommand(chapter) || chapter is null)
        {
            return false;
        }
        return _remoteControlPolicy.IsChapterDownloadAllowed(chapter.Id);
    }

    private bool CanExecuteChapterUpdateCommand(Chapter? chapter)
    {
        if (!CanExecuteChapterCommand(chapter) || chapter is null)
        {
            return false;
        }
        return _remoteControlPolicy.IsChapterUpdateAllowed(chapter.Id);
    }

    /// <summary>
    /// Repair is offered only when no update is pending, matching the rule that a chapter awaiting
    /// an update is not marked corrupted.
    /// </summary>
    private bool CanExecuteChapterRepairCommand(Chapter? chapter)
    {
        if (!CanExecuteChapterCommand(chapter) || chapter is null)
        {
            return false;
        }

        if (chapter.IsUpdateAvailable)
        {
            return false;
        }

        return _remoteControlPolicy.IsChapterRepairAllowed(chapter.Id);
    }

    /// <summary>
    /// Options need the chapter installed and downloads allowed for it, because applying options
    /// downloads files.
    /// </summary>
    private bool CanExecuteChapterOptionsCommand(Chapter? chapter)
    {
        if (!CanExecuteChapterCommand(chapter) || chapter is null)
        {
            return false;
        }

        return chapter.IsInstalled && _remoteControlPolicy.IsChapterDownloadAllowed(chapter.Id);
    }

    /// <summary>
    /// Fetches the detail manifest to list options and opens a modal dialog owned by the main
    /// window; the work happens when the dialog's view model calls OnChapterOptionsAppliedAsync. A
    /// missing manifest or an empty option list shows an information box instead.
    /// </summary>
    private async Task OpenChapterOptionsAsync(Chapter chapter)
    {
        try
        {
            var chapterInfo = BuildChapterInfo(chapter);
            var detailManifest = await _downloadService.GetChapterDetailManifestAsync(chapterInfo);

            if (detailManifest == null || detailManifest.Options.Count == 0)
            {
                _logger.LogInformation("Aucune option disponible pour le chapitre {ChapterName}", chapter.Name);
                MessageBox.Show($"Aucune option disponible pour {chapter.Name}.", "Options", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var optionsViewModel = new ChapterOptionsViewModel(chapter, detailManifest, OnChapterOptionsAppliedAsync);
            var dialog = new Views.ChapterOptionsDialog
            {
                DataContext = optionsViewModel,
                Owner = Application.Current.MainWindow
            };

            // The dialog result only decides whether a log line is written.
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                _logger.LogInformation("Options appliquées pour le chapitre {ChapterName}", chapter.Name);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de l'ouverture des options pour {ChapterName}", chapter.Name);
            MessageBox.Show("Une erreur s'est produite lors de l'ouverture des options.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Applies a set of options: selected and required ids are downloaded with the base files into
    /// a fresh staging folder and handed to the installation service, and on success
    /// InstalledOptions becomes exactly that set. Here the base files sit in a "base" subfolder of
    /// the staging folder, unlike install and update.
    /// </summary>
    private async Task OnChapterOptionsAppliedAsync(Chapter chapter, ObservableCollection<ChapterOptionViewModel> options)
    {
        if (string.IsNullOrEmpty(GameInstallPath))
        {
            MessageBox.Show("Chemin d'installation du jeu introuvable.", "Options", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Uses the global download permission rather than the per-chapter rule; the notice shows
        // the policy message or a default text.
        if (!IsChapterDownloadAllowed)
        {
            NotifyRemoteControlRestriction(null);
            return;
        }

        var installRelativePath = GetInstallRelativePath(chapter);
        if (string.IsNullOrWhiteSpace(installRelativePath))
        {
            MessageBox.Show("Chemin d'installation du chapitre introuvable.", "Options", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Required options are always included, even if the user cleared them.
        var selectedOptionIds = options
            .Where(option => option.IsSelected || option.IsRequired)
            .Select(option => option.Id)
            .ToList();

        var chapterInfo = BuildChapterInfo(chapter);
        var detailManifest = await _downloadService.GetChapterDetailManifestAsync(chapterInfo);
        if (detailManifest == null)
        {
            MessageBox.Show("Impossible de récupérer le manifeste détaillé du chapitre.", "Options", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The busy state is entered only after every check passes, so the early returns above
        // leave CurrentState unchanged.
        ResetProgress();
        CurrentState = InstallationState.Installing;
        
        var progress = new Progress<OperationProgress>(ReportProgress);

        string? tempDirectory = null;

        try
        {
            tempDirectory = Path.Combine(Path.GetTempPath(), "Welvedex", $"Options_{chapter.Id}_{Guid.NewGuid():N}");
            Directory.CreateDirectory(tempDirectory);

            var baseFolder = Path.Combine(tempDirectory, "base");
            // Downloads run without a progress reporter; only the installation service reports
            // progress here.
            var baseDownload = await _downloadService.DownloadChapterAsync(chapterInfo, detailManifest, "base", null);
            if (baseDownload == null)
            {
                MessageBox.Show("Échec du téléchargement des fichiers de base.", "Options", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The download folder is moved to "base" inside the staging folder, so the finally
            // removes both together.
            Directory.Move(baseDownload, baseFolder);

            // An id missing from the manifest is skipped with a warning; a failed download of a
            // listed option aborts the whole operation with an error box.
            foreach (var optionId in selectedOptionIds)
            {
                var option = detailManifest.Options.FirstOrDefault(o => o.Id == optionId);
                if (option == null)
                {
                    _logger.LogWarning("Option {OptionId} introuvable dans le manifeste", optionId);
                    continue;
                }

                var optionFiles = option.Files.Select(f => new ChapterFile
                {
                    Path = f.Path,
                    Checksum = f.Checksum,
                    Size = f.Size
                }).ToList();

                // The total size is taken from the option entry rather than summed from its files.
                var optionManifest = new ChapterDetailManifest
                {
                    Chapter = detailManifest.Chapter,
                    Version = detailManifest.Version,
                    ReleaseDate = detailManifest.ReleaseDate,
                    Platform = detailManifest.Platform,
                    Files = optionFiles,
                    TotalSize = option.Size,
                    Options = new List<ChapterOption>()
                };

                _logger.LogInformation("Téléchargement de l'option {OptionId} ({OptionName})", optionId, option.DisplayName);

                var optionDownload = await _downloadService.DownloadChapterAsync(chapterInfo, optionManifest, optionId, null);
                if (optionDownload == null)
                {
                    _logger.LogError("Échec du téléchargement de l'option {OptionId}", optionId);
                    MessageBox.Show($"Échec du téléchargement de l'option '{option.DisplayName}'.", "Options", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var optionFolder = Path.Combine(tempDirectory, optionId);
                Directory.Move(optionDownload, optionFolder);
            }

            if (await _installationService.ApplyChapterOptionsAsync(
                chapter,
                detailManifest,
                GameInstallPath,
                installRelativePath,
                tempDirectory,
                selectedOptionIds,
                progress))
            {
                // Replaces the recorded options with the applied set, required ones included.
                chapter.InstalledOptions = selectedOptionIds;
                MessageBox.Show("Options appliquées avec succès.", "Options", MessageBoxButton.OK, MessageBoxImage.Information);
                try { await VerifyInstalledChapterAsync(chapter); } catch (Exception verEx) { _logger.LogWarning(verEx, "Erreur lors de la vérification post-options pour {ChapterName}", chapter.Name); }
            }
            else
            {
                MessageBox.Show("Erreur lors de l'application des options.", "Options", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de l'application des options pour {ChapterName}", chapter.Name);
            MessageBox.Show("Une erreur s'est produite lors de l'application des options.", "Options", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (tempDirectory != null && Directory.Exists(tempDirectory))
            {
                try
                {
                    Directory.Delete(tempDirectory, true);
                }
                catch (Exception cleanupEx)
                {
                    _logger.LogWarning(cleanupEx, "Impossible de nettoyer le dossier temporaire des options");
                }
            }
            CurrentState = InstallationState.Idle;
        }
    }
    
    /// <summary>
    /// Rebuilds Chapters from the remote manifest: the current policy is applied first, then each
    /// listed chapter gets its detail manifest, its installed version from the marker file and its
    /// action flags. A missing top-level manifest or any exception replaces the whole list with the
    /// five built-in chapters.
    /// </summary>
    private async Task LoadChaptersAsync()
    {
        try
        {
            _logger.LogInformation("Chargement du manifeste des chapitres...");
            InitializationStatusMessage = "Chargement du manifeste...";
            
            // The policy is applied before the list is built so chapter commands evaluate against
            // the current policy.
            var policy = await _policyMonitor.CheckNowAsync();
            ApplyRemoteControlPolicy(policy);
            
            var manifest = await _downloadService.GetManifestAsync();
            
            if (manifest == null)
            {
                _logger.LogWarning("Échec du chargement du manifeste, utilisation des données par défaut");
                LoadDefaultChapters();
                return;
            }

            _logger.LogInformation("Manifeste chargé: {Count} chapitres disponibles", manifest.Chapters.Count);
            // The list is cleared before loading, so entries added before an exception are
            // discarded when LoadDefaultChapters clears it again.
            Chapters.Clear();

            var chapterCount = manifest.Chapters.Count;
            var currentIndex = 0;

            foreach (var chapterInfo in manifest.Chapters)
            {
                currentIndex++;
                // Shows position and total, counting from 1, e.g. 2/5 while the second of five
                // chapters loads.
                InitializationStatusMessage = $"Chargement des informations du chapitre {currentIndex}/{chapterCount}...";
                
                // The number is parsed from the manifest id after removing "chapter": "chapter3"
                // gives 3 and artwork "ch3.png" and "ch3_fr.png"; an id that does not parse gives
                // 0, which the card images also use. Version and size stay empty until the detail
                // manifest fills them.
                var baseChapter = new Chapter
                {
                    Id = int.TryParse(chapterInfo.Id.Replace("chapter", ""), out var parsedId) ? parsedId : 0,
                    Name = chapterInfo.Name,
                    Description = chapterInfo.Description ?? string.Empty,
                    Version = string.Empty,
                    ModUrl = chapterInfo.Path,
                    ManifestUrl = chapterInfo.ManifestUrl,
                    InstallPathSteam = chapterInfo.InstallPathSteam,
                    InstallPathEpic = chapterInfo.InstallPathEpic,
                    Size = 0,
                    CanInstall = true, 
                    CanUpdate = true,
                    CanUninstall = true,
                    IsInstalled = false,
                    IsUpdateAvailable = false,
                    IsCorrupted = false,

                    OriginalThumbnailUrl = OriginalArtwork($"ch{chapterInfo.Id.Replace("chapter", "")}.png"),
                    LocalizedThumbnailUrl = FrenchArtwork($"ch{chapterInfo.Id.Replace("chapter", "")}_fr.png"),

                    BackgroundCardUrl = CardBackground(parsedId),
                    CharacterOverlayUrl = CardOverlay(parsedId)
                };

                // Detail manifests are fetched one chapter at a time; a missing one leaves the
                // chapter listed but with every install action disabled.
                var detailManifest = await _downloadService.GetChapterDetailManifestAsync(chapterInfo);
                var hasManifest = detailManifest != null;
                if (detailManifest != null)
                {
                    baseChapter.Version = detailManifest.Version;
                    baseChapter.Size = detailManifest.TotalSize;
                }

                // The marker read also sets InstalledOptions, which later install and update steps
                // use to choose options.
                var installedVersion = ReadInstalledVersion(baseChapter);
                baseChapter.IsInstalled = !string.IsNullOrWhiteSpace(installedVersion);
                baseChapter.InstalledVersion = installedVersion;
                // An update is available when the chapter has a manifest, is installed and its
                // installed version differs from the manifest's, ignoring case: installed "1.2.0"
                // against "1.3.0" is an update, "1.2.0" against "1.2.0" is not.
                baseChapter.IsUpdateAvailable = hasManifest && baseChapter.IsInstalled &&
                    !string.Equals(installedVersion, baseChapter.Version, StringComparison.OrdinalIgnoreCase);
                baseChapter.HasManifest = hasManifest;
                baseChapter.CanInstall = hasManifest;
                baseChapter.CanUpdate = hasManifest;
                baseChapter.CanUninstall = hasManifest && baseChapter.IsInstalled;

                if (!hasManifest)
                {
                    _logger.LogWarning("Manifeste détaillé introuvable pour {ChapterId}, actions d'installation désactivées", chapterInfo.Id);
                }

                Chapters.Add(baseChapter);
                _logger.LogDebug("Chapitre ajouté: {Name} - CanInstall={CanInstall}, IsInstalled={IsInstalled}, HasManifest={HasManifest}", 
                    baseChapter.Name, baseChapter.CanInstall, baseChapter.IsInstalled, baseChapter.HasManifest);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors du chargement des chapitres depuis le manifeste");
            LoadDefaultChapters();
        }
    }
    
    /// <summary>
    /// Five fixed chapters at version 1.0.0 with empty manifest URLs and install paths;
    /// GetInstallRelativePath returns empty for them, so ReadInstalledVersion returns null and
    /// install, update, uninstall and repair end at their missing-path check.
    /// </summary>
    private void LoadDefaultChapters()
    {
        _logger.LogInformation("Chargement des chapitres par défaut (fallback)");
        Chapters.Clear();
        Chapters.Add(new Chapter
        {
            Id = 1,
            Name = "Chapitre 1",
            Description = "Un Câlin étouffant",
            Version = "1.0.0",
            ManifestUrl = string.Empty,
            InstallPathSteam = "",
            InstallPathEpic = "",
            Size = 0,
            CanInstall = true,
            IsInstalled = false,
            IsUpdateAvailable = false,
            IsCorrupted = false,

            OriginalThumbnailUrl = OriginalArtwork("ch1.png"),
            LocalizedThumbnailUrl = FrenchArtwork("ch1_fr.png"),

            BackgroundCardUrl = CardBackground(1),
            CharacterOverlayUrl = CardOverlay(1)
        });
        Chapters.Add(new Chapter
        {
            Id = 2,
            Name = "Chapitre 2",
            Description = "Mouche dans une Toile",
            Version = "1.0.0",
            ManifestUrl = string.Empty,
            InstallPathSteam = "",
            InstallPathEpic = "",
            Size = 0,
            CanInstall = true,
            IsInstalled = false,
            IsUpdateAvailable = false,
            IsCorrupted = false,

            OriginalThumbnailUrl = OriginalArtwork("ch2.png"),
            LocalizedThumbnailUrl = FrenchArtwork("ch2_fr.png"),

            BackgroundCardUrl = CardBackground(2),
            CharacterOverlayUrl = CardOverlay(2)
        });
        Chapters.Add(new Chapter
        {
            Id = 3,
            Name = "Chapitre 3",
            Description = "Sommeil Profond",
            Version = "1.0.0",
            ManifestUrl = string.Empty,
            InstallPathSteam = "",
            InstallPathEpic = "",
            Size = 0,
            CanInstall = true,
            IsInstalled = false,
            IsUpdateAvailable = false,
            IsCorrupted = false,

            OriginalThumbnailUrl = OriginalArtwork("ch3.png"),
            LocalizedThumbnailUrl = FrenchArtwork("ch3_fr.png"),

            BackgroundCardUrl = CardBackground(3),
            CharacterOverlayUrl = CardOverlay(3)
        });
        Chapters.Add(new Chapter
        {
            Id = 4,
            Name = "Chapitre 4",
            Description = "Refuge",
            Version = "1.0.0",
            ManifestUrl = string.Empty,
            InstallPathSteam = "",
            InstallPathEpic = "",
            Size = 0,
            CanInstall = true,
            IsInstalled = false,
            IsUpdateAvailable = false,
            IsCorrupted = false,

            OriginalThumbnailUrl = OriginalArtwork("ch4.png"),
            LocalizedThumbnailUrl = FrenchArtwork("ch4_fr.png"),

            BackgroundCardUrl = CardBackground(4),
            CharacterOverlayUrl = CardOverlay(4)
        });
        // Chapter 5's artwork files are JPEG, unlike the PNG files of the others.
        Chapters.Add(new Chapter
        {
            Id = 5,
            Name = "Chapitre 5",
            Description = "Broken Things",
            Version = "1.0.0",
            ManifestUrl = string.Empty,
            InstallPathSteam = "",
            InstallPathEpic = "",
            Size = 0,
            CanInstall = true,
            IsInstalled = false,
            IsUpdateAvailable = false,
            IsCorrupted = false,

            OriginalThumbnailUrl = OriginalArtwork("ch5.jpg"),
            LocalizedThumbnailUrl = FrenchArtwork("ch5_fr.jpg"),

            BackgroundCardUrl = CardBackground(5),
            CharacterOverlayUrl = CardOverlay(5)
        });
    }
    
    /// <summary>
    /// Rechecks detection because ICommand.Execute can be called without a prior CanExecute; an
    /// undetected platform is ignored.
    /// </summary>
    private void SelectPlatform(GamePlatform platform)
    {
        if (!CanSelectPlatform(platform))
        {
            return;
        }

        SelectedPlatform = platform;
    }

    /// <summary>
    /// Only Steam and Epic can be selected, each only when detected; Both and Unknown are rejected.
    /// </summary>
    private bool CanSelectPlatform(GamePlatform platform)
    {
        return platform switch
        {
            GamePlatform.Steam => IsSteamDetected,
            GamePlatform.Epic => IsEpicDetected,
            _ => false
        };
    }

    /// <summary>
    /// Null detector paths become empty, and Unknown gives an empty path, which every chapter
    /// operation treats as no install folder.
    /// </summary>
    private void UpdateGameInstallPath()
    {
        GameInstallPath = SelectedPlatform switch
        {
            GamePlatform.Steam => _steamInstallPath ?? string.Empty,
            GamePlatform.Epic => _epicInstallPath ?? string.Empty,
            _ => string.Empty
        };
    }
    
    /// <summary>
    /// Starts the game through the selected platform's launcher URI via the shell and shuts the
    /// launcher down after the first start that does not throw; the shell accepting the URI counts
    /// as success. Failures show an error box and keep the launcher running.
    /// </summary>
    private async Task LaunchGameAsync()
    {
        try
        {
            if (!IsPlatformSelected || string.IsNullOrWhiteSpace(GameInstallPath))
            {
                MessageBox.Show("Chemin d'installation du jeu introuvable.", "Lancer le jeu", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Steam is started through its rungameid protocol with the fixed app id, with no
            // second attempt.
            if (SelectedPlatform == GamePlatform.Steam)
            {
                const string steamAppId = "1721470";
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = $"steam://rungameid/{steamAppId}",
                        UseShellExecute = true
                    });
                    _logger.LogInformation("Lancement du jeu via Steam (app id {AppId})", steamAppId);
                    Application.Current?.Dispatcher.Invoke(() => Application.Current?.Shutdown());
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Impossible de lancer via le protocole Steam");
                    MessageBox.Show("Impossible de lancer via Steam.", "Lancer le jeu", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            if (SelectedPlatform == GamePlatform.Epic)
            {
                // Targets are tried in order, the detector's URI first and then a fixed URI; blank
                // entries are skipped and each failure is logged before the next try.
                var launchTargets = new[]
                {
                    _epicLaunchUri,
                    "com.epicgames.launcher://apps/99e8ecbba8a34b95839498e98fbebeeb%3A47a08b0b1ff64c57be4833fe76dd9468%3A246eeb03ef15431f8ea95c6c7ae1e2ca?action=launch&silent=true"
                };

                foreach (var uri in launchTargets.Where(u => !string.IsNullOrWhiteSpace(u)))
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = uri,
                            UseShellExecute = true
                        });
                        _logger.LogInformation("Tentative de lancement via Epic URI: {Uri}", uri);
                        Application.Current?.Dispatcher.Invoke(() => Application.Current?.Shutdown());
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Echec du lancement via Epic URI: {Uri}", uri);
                    }
                }

                MessageBox.Show("Impossible de lancer via Epic Games.", "Lancer le jeu", MessageBoxButton.OK, MessageBoxImage.Error);
                _logger.LogWarning("Aucune URI Epic n'a permis de lancer le jeu");
                return;
            }

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors du lancement du jeu");
            MessageBox.Show("Une erreur est survenue lors du lancement du jeu.", "Lancer le jeu", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Installed means the marker file yields a non-blank version; the read may also set
    /// InstalledOptions.
    /// </summary>
    private bool IsChapterInstalled(Chapter chapter)
    {
        return !string.IsNullOrWhiteSpace(ReadInstalledVersion(chapter));
    }

    /// <summary>
    /// Unknown or any other platform value yields an empty path, which callers treat as missing.
    /// </summary>
    private string GetInstallRelativePath(Chapter chapter)
    {
        return SelectedPlatform switch
        {
            GamePlatform.Steam => chapter.InstallPathSteam,
            GamePlatform.Epic => chapter.InstallPathEpic,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Reads the marker file in the chapter's install folder. A JSON object with a string "version"
    /// gives that version and, when "installedOptions" is an array, sets InstalledOptions to its
    /// string entries; other content is returned whole. For example a file holding 1.4.0 gives
    /// "1.4.0", and {"version":"2.0","installedOptions":["hd"]} gives "2.0" with options ["hd"].
    /// </summary>
    private string? ReadInstalledVersion(Chapter chapter)
    {
        if (string.IsNullOrWhiteSpace(GameInstallPath)) return null;

        var relativePath = GetInstallRelativePath(chapter);
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return null;
        }

        var installedFile = Path.Combine(GameInstallPath, relativePath, ".welvedex.installed");

        if (!File.Exists(installedFile)) return null;

        try
        {
            var content = File.ReadAllText(installedFile).Trim();
            // A missing, empty or whitespace-only file counts as not installed.
            if (string.IsNullOrWhiteSpace(content)) return null;

            try
            {
                using var json = JsonDocument.Parse(content);
                if (json.RootElement.ValueKind == JsonValueKind.Object)
                {
                    if (json.RootElement.TryGetProperty("version", out var verEl) && verEl.ValueKind == JsonValueKind.String)
                    {
                        var version = verEl.GetString();

                        // Options are replaced only when the array exists; non-string entries are
                        // dropped.
                        if (json.RootElement.TryGetProperty("installedOptions", out var optsEl) && optsEl.ValueKind == JsonValueKind.Array)
                        {
                            var opts = new List<string>();
                            foreach (var opt in optsEl.EnumerateArray())
                            {
                                if (opt.ValueKind == JsonValueKind.String)
                                    opts.Add(opt.GetString() ?? string.Empty);
                            }
                            chapter.InstalledOptions = opts;
                        }

                        // A blank "version" value means not installed, without falling back to the
                        // raw text.
                        return string.IsNullOrWhiteSpace(version) ? null : version;
                    }
                }
            }
            catch
            {
            }

            // Reached for non-JSON text, a non-object root or an object without a string
            // "version"; parse errors are swallowed above so plain-text markers still work, and
            // read errors below log and give null.
            return string.IsNullOrWhiteSpace(content) ? null : content;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Impossible de lire la version installée pour {ChapterName}", chapter.Name);
            return null;
        }
    }

    /// <summary>
    /// Turns a chapter back into the manifest entry shape the download service takes; the id
    /// becomes "chapter" plus the number, the inverse of the parsing in LoadChaptersAsync, so 3
    /// gives "chapter3".
    /// </summary>
    private ChapterInfo BuildChapterInfo(Chapter chapter)
    {
        return new ChapterInfo
        {
            Id = $"chapter{chapter.Id}",
            Name = chapter.Name,
            Description = chapter.Description,
            Path = chapter.ModUrl,
            InstallPathSteam = chapter.InstallPathSteam,
            InstallPathEpic = chapter.InstallPathEpic,
            ManifestUrl = chapter.ManifestUrl,
            Checksum = null
        };
    }
    
    /// <summary>
    /// Shows the settings window modally, then re-reads the saved settings and applies the
    /// preferred platform, update channel, Discord settings and a fresh launcher update check.
    /// Errors after the window closes are only logged.
    /// </summary>
    private async Task OpenSettingsAsync()
    {
        var platformBeforeSettings = SelectedPlatform;
        
        var settings = _serviceProvider.GetRequiredService<Views.SettingsWindow>();
        settings.Owner = Application.Current.MainWindow;
        settings.ShowDialog();

        try
        {
            var data = await _settingsService.LoadAsync();
            
            // The stored preference is applied only when it is Steam or Epic and that platform was
            // detected.
            if (data.PreferredPlatform is GamePlatform.Steam or GamePlatform.Epic &&
                CanSelectPlatform(data.PreferredPlatform))
            {
                SelectedPlatform = data.PreferredPlatform;
            }
            
            _updateChannel = data.UpdateChannel;
            _policyMonitor.SetUpdateChannel(_updateChannel);
            
            // Compared with the platform captured before the window opened, so only a real change
            // is logged and triggers this reload.
            if (platformBeforeSettings != SelectedPlatform)
            {
                _logger.LogInformation("Platform changed from {OldPlatform} to {NewPlatform}. Reloading chapter states.", 
                    platformBeforeSettings, SelectedPlatform);
                ReloadChapterInstallationStates();
            }
            
            await ApplyDiscordSettingsAsync(data);
            
            // The update check runs on the channel just read, which may have changed.
            await CheckLauncherUpdateAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Impossible de recharger les parametres après la fermeture des settings");
        }
    }

    /// <summary>
    /// Re-reads install flags for every chapter under the current platform and path; IsCorrupted,
    /// HasManifest and Version stay as they were. One try surrounds the loop, so an exception stops
    /// it for the remaining chapters.
    /// </summary>
    private void ReloadChapterInstallationStates()
    {
        try
        {
            foreach (var chapter in Chapters)
            {
                var installedVersion = ReadInstalledVersion(chapter);
                var wasInstalled = chapter.IsInstalled;
                
                chapter.IsInstalled = !string.IsNullOrWhiteSpace(installedVersion);
                chapter.InstalledVersion = installedVersion;
                // Same update rule as in LoadChaptersAsync, so switching platforms can turn an
                // update on or off.
                chapter.IsUpdateAvailable = chapter.HasManifest && chapter.IsInstalled &&
                    !string.Equals(installedVersion, chapter.Version, StringComparison.OrdinalIgnoreCase);
                chapter.CanUninstall = chapter.HasManifest && chapter.IsInstalled;

                if (wasInstalled != chapter.IsInstalled)
                {
                    _logger.LogInformation("Chapter {ChapterName} installation state changed: {NewState} (on {Platform})", 
                        chapter.Name, chapter.IsInstalled ? "installed" : "not installed", SelectedPlatform);
                }
            }
            
            _logger.LogInformation("Chapter installation states reloaded for platform {Platform}", SelectedPlatform);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reloading chapter installation states");
        }
    }

    /// <summary>
    /// Verifies every installed chapter that has a manifest, one at a time; each chapter's errors
    /// are caught separately so one failure does not stop the rest. IsCorrupted follows the same
    /// rule as in VerifyInstalledChapterAsync.
    /// </summary>
    private async Task VerifyInstalledChaptersAsync()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(GameInstallPath)) return;

            var installed = Chapters.Where(c => c.IsInstalled && c.HasManifest);
            foreach (var chapter in installed)
            {
                try
                {
                    var installRelativePath = GetInstallRelativePath(chapter);
                    if (string.IsNullOrWhiteSpace(installRelativePath))
                    {
                        continue;
                    }

                    var chapterInfo = BuildChapterInfo(chapter);
                    var detail = await _downloadService.GetChapterDetailManifestAsync(chapterInfo);
                    
                    if (detail == null)
                    {
                        continue;
                    }
                    
                    var results = await _installationService.VerifyInstalledChapterAsync(chapter, detail, GameInstallPath, installRelativePath);
                    var failures = results.Where(kv => !kv.Value).Count();
                    chapter.IsCorrupted = failures > 0 && !chapter.IsUpdateAvailable;
                    _logger.LogInformation("Vérification pour {ChapterName}: {Failures} fichiers invalides (IsUpdateAvailable={IsUpdate})", chapter.Name, failures, chapter.IsUpdateAvailable);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Erreur lors de la vérification du chapitre {ChapterName}", chapter.Name);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la vérification des chapitres installés");
        }
    }
    
    /// <summary>
    /// Discord rich presence is switched only when the configuration holds a real client id; a
    /// blank or placeholder id leaves its current state untouched.
    /// </summary>
    private async Task ApplyDiscordSettingsAsync(LauncherSettingsData settings)
    {
        try
        {
            var options = App.Configuration.GetSection(DiscordOptions.SectionName).Get<DiscordOptions>();
            
            if (options?.ClientId != null && !string.IsNullOrWhiteSpace(options.ClientId) && options.ClientId != "YOUR_DISCORD_CLIENT_ID")
            {
                if (settings.DiscordEnabled)
                {
                    _discordRpc.Enable(options.ClientId);
                    _logger.LogInformation("Discord RPC enabled from settings");
                }
                else
                {
                    _discordRpc.Disable();
                    _logger.LogInformation("Discord RPC disabled from settings");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error applying Discord settings");
        }
    }
    
    private void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de l'ouverture de l'URL: {Url}", url);
        }
    }

    /// <summary>
    /// Message precedence: the given text, then the policy's message, then a default notice; it is
    /// shown in a modal box and logged.
    /// </summary>
    private void NotifyRemoteControlRestriction(string? overrideMessage = null)
    {
        var message = overrideMessage
            ?? _remoteControlPolicy.Message
            ?? "Cette action est temporairement suspendue par le serveur.";

        MessageBox.Show(
            message,
            "Restriction serveur",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        _logger.LogInformation("Police distante bloquante: {Message}", message);
    }

    /// <summary>
    /// Precedence: maintenance, then blocked chapter downloads, then blocked launcher updates, then
    /// the policy message alone; the first three use the policy message when set. With maintenance
    /// off, downloads allowed, launcher updates blocked and no message, the launcher-update text is
    /// returned; an empty, non-null message is returned as is and hides the banner.
    /// </summary>
    private static string? BuildRemoteControlBannerMessage(LauncherControlPolicy policy)
    {
        if (policy is null)
        {
            return null;
        }

        if (policy.MaintenanceMode)
        {
            return policy.Message ?? "Maintenance serveur : certaines fonctionnalités sont désactivées.";
        }

        if (!policy.AllowChapterDownloads)
        {
            return policy.Message ?? "Les téléchargements de chapitres sont temporairement désactivés.";
        }

        if (!policy.AllowLauncherUpdates)
        {
            return policy.Message ?? "Mise à jour du launcher désactivée pour tous les utilisateurs.";
        }

        return string.IsNullOrWhiteSpace(policy.Message) ? null : policy.Message;
    }

    /// <summary>
    /// Applies pushed policies on the dispatcher thread whatever thread raises the event;
    /// Dispatcher.Invoke blocks the caller until done, and with no current application nothing is
    /// applied.
    /// </summary>
    private void OnRemotePolicyChanged(object? sender, LauncherControlPolicy newPolicy)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            ApplyRemoteControlPolicy(newPolicy);
        });
    }

    /// <summary>
    /// Plays a file from Assets/Audios/Sounds under the application base directory at the saved
    /// master volume scaled from 0..100 to 0..1, so 25 gives 0.25. A missing file logs a warning,
    /// and any error is logged, never thrown.
    /// </summary>
    private void PlaySound(string soundFileName)
    {
        try
        {
            var appPath = AppDomain.CurrentDomain.BaseDirectory;
            var soundDirectory = Path.Combine(appPath, "Assets", "Audios", "Sounds");
            var soundPath = Path.Combine(soundDirectory, soundFileName);

            if (File.Exists(soundPath))
            {
                // Settings are read synchronously by waiting on LoadAsync's result.
                var settings = _settingsService.LoadAsync().Result;
                var volume = settings.MasterVolume / 100.0;

                // The MediaPlayer is created and started on the dispatcher thread; with no current
                // application the sound is not played.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    var mediaPlayer = new System.Windows.Media.MediaPlayer();
                    mediaPlayer.Open(new Uri(soundPath, UriKind.Absolute));
                    mediaPlayer.Volume = volume;
                    mediaPlayer.Play();
                });

                _logger.LogDebug("Son joué: {SoundFile} (Volume: {Volume}%)", soundFileName, settings.MasterVolume);
            }
            else
            {
                _logger.LogWarning("Fichier son non trouvé: {SoundPath}", soundPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la lecture du son: {SoundFile}", soundFileName);
        }
    }

    /// <summary>
    /// Pack URIs into the application's resources: the artwork helpers take a file name, the card
    /// helpers build it from the chapter number, e.g. CardBackground(3) points to
    /// Card_Chapter3/back_chapter3.jpg.
    /// </summary>
    internal static string OriginalArtwork(string fileName) =>
        "pack://application:,,,/Assets/Images/Chapitres/Originaux/" + fileName;

    internal static string FrenchArtwork(string fileName) =>
        "pack://application:,,,/Assets/Images/Chapitres/FR/" + fileName;

    internal static string CardBackground(int id) =>
        $"pack://application:,,,/Assets/Images/ChaptersCards/Card_Chapter{id}/back_chapter{id}.jpg";

    internal static string CardOverlay(int id) =>
        $"pack://application:,,,/Assets/Images/ChaptersCards/Card_Chapter{id}/character_chapter{id}.png";
}
