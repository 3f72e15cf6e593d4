/*
 * Mutable property bags for the studio's catalogs: export profiles and their history, platform
 * presets, text styles, templates with placeholders, asset packages, voiceover providers, AI tools
 * and AI asset proposals. None of them has behaviour. Initialisers make a newly constructed
 * instance hold empty strings and empty lists rather than nulls. Some Id properties get a fresh
 * Guid.NewGuid().ToString("N") per instance, which is 32 hex digits without hyphens. Others
 * default to "" and stay blank until the creator sets them, so code must not assume every catalog
 * id is unique or non-empty.
 */
namespace Rentator.Core.Studio;

/// <summary>
/// The numeric properties have no initialisers, so a new profile is 0 by 0 pixels at 0 frames per
/// second and 0 bitrate until filled in; no range is enforced here. Format starts as Mp4 and
/// MotionRenderMethod as Standard, because each is the first member of its enum.
/// </summary>
public sealed class ExportQualityProfile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public ExportFormat Format { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int FramesPerSecond { get; set; }
    public double BitrateMbps { get; set; }
    public bool MixdownAudio { get; set; }
    public bool TransparentBackground { get; set; }
    public bool ApplyWatermark { get; set; }
    public MotionRenderMethod MotionRenderMethod { get; set; }
}

public sealed class ExportHistoryEntry
{
    /// <summary>
    /// Each new entry draws its own Guid, so two entries created in a row never share an id. A
    /// deserialized entry keeps whatever id its JSON holds.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Preset { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public string Status { get; set; } = "";
    public List<string> Diagnostics { get; set; } = [];
}

public sealed class SocialPlatformPreset
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string AspectRatio { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// Reuses the canvas SafeZone type, whose insets are fractions of the frame, so the same zones
    /// apply at this preset's Width and Height.
    /// </summary>
    public List<SafeZone> SafeZones { get; set; } = [];
}

public sealed class TextStylePreset
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string UseCase { get; set; } = "";
    public TextLayerFormatting Formatting { get; set; } = new();
}

public sealed class TextRunStyle
{
}

/// <summary>
/// A template: a whole starter project plus the placeholders a user fills in.
/// </summary>
public sealed class TemplatePackage
{
    /// <summary>
    /// Unlike the profile and preset ids, which start empty, a template gets a random id when
    /// constructed.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string AspectRatio { get; set; } = "";
    public TimeSpan Duration { get; set; }
    public string PreviewMediaPath { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> Tags { get; set; } = [];
    public List<string> RequiredAssets { get; set; } = [];
    public List<TemplatePlaceholder> Placeholders { get; set; } = [];
    /// <summary>
    /// new() builds a whole StudioProject, and that project runs its own initialisers: a fresh
    /// ProjectId, timestamps and every nested settings object. Constructing one template therefore
    /// allocates a full project tree.
    /// </summary>
    public StudioProject StarterProject { get; set; } = new();
    public bool IsBundled { get; set; }
    public bool IsFavorite { get; set; }
    public DateTimeOffset? LastUsedAt { get; set; }
}

/// <summary>
/// Kind is "Text", "Media", "Audio" or a layer kind's name.
/// </summary>
public sealed class TemplatePlaceholder
{
    public string Token { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Kind { get; set; } = "";
    public string DefaultValue { get; set; } = "";
    public string TargetLayerName { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a placeholder keeps the target layer's animation unless it is
    /// explicitly set to false.
    /// </summary>
    public bool PreservesAnimation { get; set; } = true;
}

/// <summary>
/// An installable asset package; Version is a System.Version string.
/// </summary>
public sealed class AssetPackageManifest
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    /// <summary>
    /// "1.0.0" parses as System.Version with major 1, minor 0 and build 0. The Revision component
    /// is undefined and reads as -1.
    /// </summary>
    public string Version { get; set; } = "1.0.0";
    public string Category { get; set; } = "";
    public string License { get; set; } = "";
    public bool IsBundled { get; set; }
    public List<AssetPackageEntry> Assets { get; set; } = [];
}

public sealed class AssetPackageEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public AssetKind Kind { get; set; }
    public string RelativePath { get; set; } = "";
    public string Category { get; set; } = "";
    public List<string> Tags { get; set; } = [];
}

public sealed class PackageValidationResult
{
    /// <summary>
    /// IsValid defaults to false and is not derived from Errors, so an empty Errors list does not
    /// by itself make a result valid.
    /// </summary>
    public bool IsValid { get; set; }
    public List<string> Errors { get; set; } = [];
}

public sealed class VoiceoverProviderDefinition
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsExternal { get; set; }
    public bool RequiresSecureCredential { get; set; }
    public List<string> Voices { get; set; } = [];
    public List<string> Languages { get; set; } = [];
    /// <summary>
    /// Uses decimal rather than double, so per-thousand credit rates keep exact decimal fractions
    /// when multiplied out.
    /// </summary>
    public decimal EstimatedCreditsPerThousandCharacters { get; set; }
}

public sealed class AiToolDefinition
{
    public string Id { get; set; } = "";
    public AiToolKind Kind { get; set; }
    public string Name { get; set; } = "";
    public bool IsExternal { get; set; }
    public decimal EstimatedCredits { get; set; }
    public string DisabledModeFallback { get; set; } = "";
}

public sealed class AiGeneratedAssetProposal
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public AssetKind Kind { get; set; }
    public string Folder { get; set; } = "";
    public string InsertMode { get; set; } = "";
    public string PromptRationale { get; set; } = "";
    public bool Accepted { get; set; }
}
