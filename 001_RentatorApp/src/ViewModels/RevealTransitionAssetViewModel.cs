using Rentator.App.Infrastructure;
using Rentator.App.Services;

namespace Rentator.App.ViewModels;

/// <summary>
/// One reveal/conceal matte in the Reveal module. The favourite flag is kept across list refreshes
/// by the caller, which passes the previous value in.
/// </summary>
public sealed class RevealTransitionAssetViewModel : ObservableObject
{
    private bool _isFavorite;

    public RevealTransitionAssetViewModel(RevealTransitionAsset asset, bool isFavorite)
    {
        Asset = asset;
        _isFavorite = isFavorite;
    }

    public RevealTransitionAsset Asset { get; }
    public string Id => Asset.Id;
    public string Name => Asset.Name;

    public bool IsFavorite
    {
        get => _isFavorite;
        set => SetProperty(ref _isFavorite, value);
    }
}
