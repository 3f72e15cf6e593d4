namespace Rentator.App.ViewModels;

/// <summary>
/// One video model the Generate video dialog offers: the portal configuration's video models, or
/// the built-in list when there are none. Prices are USD per second of output. Empty Resolutions
/// or DurationsSeconds mean the dialog's default lists apply.
/// </summary>
public sealed record GoogleVeoModelOption(
    string ModelId,
    string DisplayName,
    double UsdPerSecond720p,
    double UsdPerSecond1080p,
    string Transport,
    string ProviderId,
    bool SupportsVideoExtension = true,
    IReadOnlyList<string>? Resolutions = null,
    IReadOnlyList<int>? DurationsSeconds = null)
{
    public IReadOnlyList<string> Resolutions { get; init; } = Resolutions ?? [];
    public IReadOnlyList<int> DurationsSeconds { get; init; } = DurationsSeconds ?? [];
}
