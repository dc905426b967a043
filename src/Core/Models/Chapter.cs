/*
 * Holds one chapter's catalog data and its install state, and raises change notifications for the
 * properties that have backing fields. ThumbnailUrl is computed from IsInstalled: it returns
 * LocalizedThumbnailUrl for an installed chapter and OriginalThumbnailUrl otherwise. Because of
 * that, each of those three setters also raises a notification for ThumbnailUrl. Every notifying
 * setter goes through SetProperty, so assigning an equal value raises nothing.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Welvedex.Core.Models;

/// <summary>
/// Modelo de capítulo associado a um jogo
/// </summary>
public class Chapter : INotifyPropertyChanged
{
    private string _originalThumbnailUrl = string.Empty;
    private string _localizedThumbnailUrl = string.Empty;
    bool _isInstalled;
    bool _isUpdateAvailable;
    bool _isCorrupted;
    /// <summary>
    /// Starts as true, so a new chapter reports having a manifest until something sets it to false.
    /// </summary>
    bool _hasManifest = true;
    string _installedVersion;

    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string OriginalThumbnailUrl
    {
        get => _originalThumbnailUrl;
        set
        {
            // SetProperty returns true only when the value actually changed, so the extra
            // ThumbnailUrl notification follows the one for this property only in that case.
            if (SetProperty(ref _originalThumbnailUrl, value))
            {
                OnPropertyChanged(nameof(ThumbnailUrl));
            }
        }
    }
    public string LocalizedThumbnailUrl
    {
        get => _localizedThumbnailUrl;
        set
        {
            if (SetProperty(ref _localizedThumbnailUrl, value))
            {
                OnPropertyChanged(nameof(ThumbnailUrl));
            }
        }
    }
    /// <summary>
    /// Computed on every read with no field of its own, so bindings learn of a change only from the
    /// extra notifications in the three setters. Example: with IsInstalled true,
    /// LocalizedThumbnailUrl "a" and OriginalThumbnailUrl "b", it yields "a". An installed chapter
    /// with an empty localized URL yields an empty string.
    /// </summary>
    public string ThumbnailUrl => IsInstalled ? LocalizedThumbnailUrl : OriginalThumbnailUrl;
    /// <summary>
    /// This and the following auto-properties raise no PropertyChanged, so changing them after
    /// binding is not seen by listeners.
    /// </summary>
    public string BackgroundCardUrl { get; set; } = string.Empty;
    public string CharacterOverlayUrl { get; set; } = string.Empty;
    public string ModUrl { get; set; } = string.Empty;
    public string ManifestUrl { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public long Size { get; set; }
    public string InstallPathSteam { get; set; } = string.Empty;
    public string InstallPathEpic { get; set; } = string.Empty;
    public bool CanInstall { get; set; } = true;
    public bool CanUpdate { get; set; } = true;
    public bool CanUninstall { get; set; } = true;
    public bool IsHoverable { get; set; } = true;
    public List<string> InstalledOptions { get; set; } = [];
    public bool IsInstalled
    {
        get => _isInstalled;
        set
        {
            if (SetProperty(ref _isInstalled, value))
            {
                OnPropertyChanged(nameof(ThumbnailUrl));
            }
        }
    }
    public bool IsUpdateAvailable
    {
        get => _isUpdateAvailable;
        set => SetProperty(ref _isUpdateAvailable, value);
    }
    public bool IsCorrupted
    {
        get => _isCorrupted;
        set => SetProperty(ref _isCorrupted, value);
    }
    public bool HasManifest
    {
        get => _hasManifest;
        set => SetProperty(ref _hasManifest, value);
    }
    public string InstalledVersion
    {
        get => _installedVersion;
        set => SetProperty(ref _installedVersion, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    // O evento só é disparado caso haja assinantes
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    // Evita disparar o evento quando o valor não muda.
    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Compares with the default comparer, so strings compare by ordinal value. Example:
        // setting IsCorrupted to false when it is already false returns false and raises no event.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        // The field is stored before the event fires, so handlers that read the property see the
        // new value.
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
