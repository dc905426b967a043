/*
 * Builds one selectable row for each option in a chapter's detail manifest, pre-selecting the
 * options the chapter already has installed, and on Apply passes the chapter and the edited rows
 * to a callback.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Welvedex.Core.Models;
using Welvedex.Models;
using Welvedex.UI.MVVM;

namespace Welvedex.UI.ViewModels;

/// <summary>
/// Fenêtre des options d'un chapitre installé. Apply and Cancel take the dialog as parameter and
/// close it with true or false.
/// </summary>
public class ChapterOptionsViewModel : ViewModelBase
{
    public ChapterOptionsViewModel(
        Chapter chapter,
        ChapterDetailManifest detailManifest,
        Func<Chapter, ObservableCollection<ChapterOptionViewModel>, Task> onApplied)
    {
        // Installed option ids match without regard to case, so an installed "HD" selects option
        // "hd".
        Options = new ObservableCollection<ChapterOptionViewModel>(detailManifest.Options.Select(option =>
            new ChapterOptionViewModel(
                option.Id,
                option.DisplayName,
                option.Required,
                chapter.InstalledOptions.Contains(option.Id, StringComparer.OrdinalIgnoreCase))));

        ApplyCommand = new AsyncRelayCommand(async window =>
        {
            // The dialog result is set only after the callback completes, so a failing callback
            // leaves the dialog open.
            await onApplied(chapter, Options);
            if (window is Window dialog) dialog.DialogResult = true;
        });
        CancelCommand = new RelayCommand(window =>
        {
            if (window is Window dialog) dialog.DialogResult = false;
        });
    }

    public ObservableCollection<ChapterOptionViewModel> Options { get; }
    public ICommand ApplyCommand { get; }
    public ICommand CancelCommand { get; }
}
