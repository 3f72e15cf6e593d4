using Rentator.App.Services;

namespace Rentator.App.ViewModels;

/// <summary>
/// A recent project file on the Home screen.
/// </summary>
public sealed record RecentProjectHomeItemViewModel(string ProjectPath);

/// <summary>
/// A Rentator Portal project on the Home screen, with the portal it came from and its downloaded
/// cover (null when none could be fetched).
/// </summary>
public sealed record PortalProjectHomeItemViewModel(DesktopPortalGenerationProject Project, Uri PortalBaseUri, string? PreviewPath);
