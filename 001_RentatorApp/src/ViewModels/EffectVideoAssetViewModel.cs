using Rentator.App.Infrastructure;
using Rentator.App.Services;

namespace Rentator.App.ViewModels;

/// <summary>
/// A built-in effect video as the effect browser lists it; the favourite flag is the list's own
/// state, carried over by the view model when the list is rebuilt.
/// </summary>
public sealed class EffectVideoAssetViewModel : ObservableObject
{
    private readonly EffectVideoAsset _asset;
    private bool _isFavorite;

    public EffectVideoAssetViewModel(EffectVideoAsset asset, bool isFavorite)
    {
        _asset = asset;
        _isFavorite = isFavorite;
    }

    public string Id => _asset.Id;
    public string Name => _asset.Name;

    public bool IsFavorite
    {
        get => _isFavorite;
        set => SetProperty(ref _isFavorite, value);
    }
}

/// <summary>
/// A browse tab of the effect library; its <see cref="Id"/> is the value the category filter takes.
/// </summary>
public sealed class EffectVideoCategoryViewModel : ObservableObject
{
    public EffectVideoCategoryViewModel(EffectVideoBrowseCategory category)
    {
        Id = category.Id;
        DisplayName = category.DisplayName;
    }

    public string Id { get; }
    public string DisplayName { get; }
}
