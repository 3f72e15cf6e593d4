using Rentator.App.Infrastructure;
using Rentator.App.Services;

namespace Rentator.App.ViewModels;

/// <summary>
/// A built-in GLSL transition as the transition browser and the timeline picker list it; applying
/// it copies these fields onto the timeline transition. The favourite flag is the list's own state,
/// carried over by the view model when the list is rebuilt.
/// </summary>
public sealed class TransitionShaderAssetViewModel : ObservableObject
{
    private readonly TransitionShaderAsset _asset;
    private bool _isFavorite;

    public TransitionShaderAssetViewModel(TransitionShaderAsset asset, bool isFavorite)
    {
        _asset = asset;
        _isFavorite = isFavorite;
    }

    public string Id => _asset.Id;
    public string Name => _asset.Name;
    public string CategoryDisplayName => _asset.CategoryDisplayName;
    public string Direction => _asset.Direction;
    public string ShaderPath => _asset.ShaderPath;
    public string? PreviewPath => _asset.PreviewPath;
    public string? PreviewVideoPath => _asset.PreviewVideoPath;
    public TimeSpan DefaultDuration => _asset.DefaultDuration;
    public string Owner => _asset.Owner;
    public string Author => _asset.Author;
    public string License => _asset.License;
    public string SourceResourceId => _asset.SourceResourceId;
    public string SourceNote => _asset.SourceNote;

    public bool IsFavorite
    {
        get => _isFavorite;
        set => SetProperty(ref _isFavorite, value);
    }
}
