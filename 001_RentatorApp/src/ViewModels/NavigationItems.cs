using Rentator.App.Infrastructure;

namespace Rentator.App.ViewModels;

/// <summary>
/// One module in the left navigation. IsSelected is set by MainWindowViewModel.ActiveModule, which
/// keeps exactly one module selected.
/// </summary>
public sealed class NavigationItemViewModel : ObservableObject
{
    private bool _isSelected;

    public NavigationItemViewModel(string title, string icon, string description)
    {
        Title = title;
        Icon = icon;
        Description = description;
    }

    public string Title { get; }
    public string Icon { get; }
    public string Description { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

/// <summary>
/// One Studio category tile. Title, Kind, Description and Keywords are all matched by the Studio
/// search; IsSelected is set by MainWindowViewModel.ActiveStudioCategory.
/// </summary>
public sealed class StudioCategoryViewModel : ObservableObject
{
    private bool _isSelected;

    public StudioCategoryViewModel(string title, string icon, string kind, string description, string keywords)
    {
        Title = title;
        Icon = icon;
        Kind = kind;
        Description = description;
        Keywords = keywords;
    }

    public string Title { get; }
    public string Icon { get; }
    public string Kind { get; }
    public string Description { get; }
    public string Keywords { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
