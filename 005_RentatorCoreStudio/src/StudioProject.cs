namespace Rentator.Core.Studio;

/// <summary>
/// The root document, saved as the project file (JSON, enums as numbers). Templates are not
/// seeded here: every template carries a starter project of its own, so the catalogs are filled
/// by <see cref="ProjectFactory.SeedEditorCatalogs"/>.
/// </summary>
public sealed class StudioProject
{
    public string ProjectId { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string SchemaVersion { get; set; } = "1.0";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public ProjectSettings Settings { get; set; } = new();
    public CanvasSettings Canvas { get; set; } = new();
    public SelectionState Selection { get; set; } = new();
    public TimelinePlaybackState TimelineState { get; set; } = new();
    public InspectorDrawerState Inspector { get; set; } = new();
    public CommandHistoryState CommandHistory { get; set; } = new();
    public List<Scene> Scenes { get; set; } = [];
    public List<TimelineTrack> TimelineTracks { get; set; } = [];
    public List<MediaAsset> MediaAssets { get; set; } = [];
    public List<CharacterAvatar> Characters { get; set; } = [];
    public List<AudioClipState> AudioClips { get; set; } = [];
    public List<VoiceoverSegment> VoiceoverSegments { get; set; } = [];
    public List<LipsyncAssignment> LipsyncAssignments { get; set; } = [];
    public List<AiAssistRequest> AiAssistRequests { get; set; } = [];
    public List<ExportQualityProfile> ExportProfiles { get; set; } = [];
    public List<SocialPlatformPreset> SocialPresets { get; set; } = [];
    public List<TextStylePreset> TextStyles { get; set; } = [];
    public List<CaptionStylePreset> CaptionStyles { get; set; } = [];
    public List<AnimationPreset> AnimationPresets { get; set; } = [];
    public List<CharacterAssetPackage> CharacterPackages { get; set; } = [];
    public List<TemplatePackage> Templates { get; set; } = [];
    public List<string> FavoriteTemplateIds { get; set; } = [];
    public List<TemplateUsageEntry> TemplateHistory { get; set; } = [];
    public List<AssetPackageManifest> AssetPackages { get; set; } = [];
    public List<ProjectSnapshot> Snapshots { get; set; } = [];
    public List<RenderQueueItem> RenderQueue { get; set; } = [];
    public List<ExportHistoryEntry> ExportHistory { get; set; } = [];
    public List<ProjectVariant> Variants { get; set; } = [];
    public List<CaptionTrackDocument> Captions { get; set; } = [];
    /// <summary>
    /// Lines of "time (ISO 8601)\tsource\tmessage", oldest first.
    /// </summary>
    public List<string> History { get; set; } = [];
    public string LastExportOutputPath { get; set; } = "";
    public AiProjectCompositionDocument? AiProjectComposition { get; set; }
    /// <summary>
    /// The scene generator's current plan; null when there is none.
    /// </summary>
    public SceneGeneratorCompositionDocument? SceneGeneratorComposition { get; set; }
}

public sealed class ProjectSettings
{
    public WorkspacePreferences Workspace { get; set; } = new();
    public VoiceoverProviderSettings VoiceoverProviders { get; set; } = new();
    public AiAssistSettings AiAssist { get; set; } = new();
    public PerformanceSettings Performance { get; set; } = new();
    public LayoutSettings Layout { get; set; } = new();
    public bool ReducedMotion { get; set; }
    public string Theme { get; set; } = "Dark";
}

/// <summary>
/// Canvas size in pixels, the view (zoom, pan) and snapping. <see cref="Background"/> is
/// #RRGGBB or #AARRGGBB.
/// </summary>
public sealed class CanvasSettings
{
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public string Background { get; set; } = "#111827";
    public string ActiveSocialPresetId { get; set; } = "";
    public List<SafeZone> SafeZones { get; set; } = [];
    public double Zoom { get; set; } = 1;
    public double PanX { get; set; }
    public double PanY { get; set; }
    public string PreviewBackgroundMode { get; set; } = "Solid";
    public bool TransparentPreview { get; set; }
    public bool SnapToGuides { get; set; } = true;
    public double SnapTolerance { get; set; } = 8;
    public bool ShowGrid { get; set; }
    public bool ShowGuides { get; set; }
    public bool ShowSafeZones { get; set; }
}

/// <summary>
/// Insets are fractions of the canvas, e.g. 0.08 keeps 8 % clear on that side.
/// </summary>
public sealed class SafeZone
{
    public string Name { get; set; } = "";
    public double Left { get; set; }
    public double Top { get; set; }
    public double Right { get; set; }
    public double Bottom { get; set; }
}

public sealed class SelectionState
{
    public string? ActiveLayerId { get; set; }
    public string? ActiveClipId { get; set; }
    public List<string> SelectedLayerIds { get; set; } = [];
    public List<string> SelectedClipIds { get; set; } = [];
}

/// <summary>
/// A new instance is the default layout; workspace reset replaces the project's layout with one.
/// </summary>
public sealed class LayoutSettings
{
    public double LeftPanelWidth { get; set; } = 320;
    public double InspectorWidth { get; set; } = 320;
    public double TimelineHeight { get; set; } = 240;
    public bool IsInspectorOpen { get; set; } = true;
    public string ActiveModule { get; set; } = "Studio";
}

public sealed class WorkspaceProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public LayoutSettings Layout { get; set; } = new();
}
