using Welvedex.UI.MVVM;

namespace Welvedex.UI.ViewModels;

/// <summary>
/// Une option de chapitre dans la fenêtre des options ; a required option stays selected.
/// </summary>
public class ChapterOptionViewModel : ViewModelBase
{
    private bool _isSelected;

    public ChapterOptionViewModel(string id, string displayName, bool isRequired, bool isSelected)
    {
        Id = id;
        DisplayName = displayName;
        IsRequired = isRequired;
        _isSelected = isSelected || isRequired;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public bool IsRequired { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value || IsRequired);
    }
}
