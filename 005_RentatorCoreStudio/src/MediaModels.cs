/*
 * Data classes for media: library items with their sidecar previews, audio clip settings,
 * character avatars with their actions, and lip-sync settings. Defaults from initialisers give new
 * objects ids, empty collections and neutral values such as volume 1, scale 1 and the "idle"
 * action.
 */
namespace Rentator.Core.Studio;

/// <summary>
/// An item of the project's media library. Paths are relative to the project folder; thumbnail,
/// waveform and transparency previews are sidecar files beside the media.
/// </summary>
public sealed class MediaAsset
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public AssetKind Kind { get; set; }
    public string SourcePath { get; set; } = "";
    public string ProjectRelativePath { get; set; } = "";
    public string? ThumbnailPath { get; set; }
    public string? WaveformPreviewPath { get; set; }
    public string? TransparencyPreviewPath { get; set; }
    public string? Folder { get; set; }
    public List<string> Tags { get; set; } = [];
    public bool HasTransparency { get; set; }
    public bool IsFavorite { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    /// <summary>
    /// Width, Height and Duration are nullable, so an unset value stays distinguishable from a real
    /// zero.
    /// </summary>
    public TimeSpan? Duration { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = [];
    public bool IsMissing { get; set; }
    public string MissingReason { get; set; } = "";
    public DateTimeOffset? LastVerifiedAt { get; set; }
    /// <summary>
    /// Set to the UTC time at construction. A deserialized asset overwrites it with the stored
    /// value through the setter.
    /// </summary>
    public DateTimeOffset ImportedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class AudioClipState
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string SourceAssetId { get; set; } = "";
    /// <summary>
    /// 1 is the neutral level. Nothing here bounds Volume or DuckingAmount.
    /// </summary>
    public double Volume { get; set; } = 1;
    public double DuckingAmount { get; set; }
    public TimeSpan FadeIn { get; set; }
    public TimeSpan FadeOut { get; set; }
    public List<float> WaveformPeaks { get; set; } = [];
    public string? VoiceoverSegmentId { get; set; }
}

public sealed class CharacterAvatar
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Body { get; set; } = "";
    public string Face { get; set; } = "";
    public string Hair { get; set; } = "";
    public string Clothing { get; set; } = "";
    public List<string> Accessories { get; set; } = [];
    public string PrimaryColor { get; set; } = "";
    public string AccentColor { get; set; } = "";
    public List<CharacterActionDefinition> Actions { get; set; } = [];
    public string AssetPackageId { get; set; } = "";
    public string RigKind { get; set; } = "";
    /// <summary>
    /// A new avatar points at an action id "idle" even though its Actions list starts empty.
    /// </summary>
    public string ActiveActionId { get; set; } = "idle";
    public LipsyncMetadata Lipsync { get; set; } = new();
    public double HeadScale { get; set; } = 1;
    public double BodyScale { get; set; } = 1;
}

/// <summary>
/// PhonemeMap maps phoneme codes (AA, EH, OW, M, F, L, UW, REST) to mouth-shape names.
/// </summary>
public sealed class LipsyncMetadata
{
    public bool Enabled { get; set; }
    public string VoiceProfile { get; set; } = "";
    /// <summary>
    /// The dictionary uses the default ordinal string comparer, so lookups are case-sensitive. "M"
    /// maps to "MBP", but "m" finds nothing. The initialiser gives eight entries.
    /// </summary>
    public Dictionary<string, string> PhonemeMap { get; set; } = new()
    {
        ["AA"] = "AI", ["EH"] = "E", ["OW"] = "O", ["M"] = "MBP", ["F"] = "FV", ["L"] = "L", ["UW"] = "U", ["REST"] = "Rest"
    };
}
