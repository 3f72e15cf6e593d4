using Rentator.App.Infrastructure;
using Rentator.App.Services;

namespace Rentator.App.ViewModels;

/// <summary>
/// A built-in animated emoji as the emoji browser lists it; the favourite flag is the list's own
/// state, carried over by the view model when the list is rebuilt.
/// </summary>
public sealed class EmojiLottieAssetViewModel : ObservableObject
{
    private readonly EmojiLottieAsset _asset;
    private bool _isFavorite;

    public EmojiLottieAssetViewModel(EmojiLottieAsset asset, bool isFavorite)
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
