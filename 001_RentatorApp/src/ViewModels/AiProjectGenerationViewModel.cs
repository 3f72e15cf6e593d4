/*
 * Holds the view-model types behind an AI project generation screen: a voice-choice normalizer,
 * observable rows for voices, narration messages and media generation jobs, a read-only
 * catalog-candidate row, and plain response classes for a generated plan. Each message row creates
 * and owns its own narration job. A media job's Status string drives its derived flags, display
 * text and tag colors. RefreshState reads provider status and error entries from the attached
 * asset's metadata, maps them onto Status and Detail, and rewrites error text so that links and
 * vendor or model names become generic wording.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;

namespace Rentator.App.ViewModels;

/// <summary>
/// Turns a user's voice choice into either a trimmed voice value or the SameAsProject sentinel.
/// </summary>
public static class AiProjectVoiceSelectionOptions
{
    public const string SameAsProject = "Same as project";

    /// <summary>
    /// Null, blank, or any casing of the sentinel all return the exact sentinel text, so "same AS
    /// project" becomes "Same as project"; anything else is trimmed, so "  v1 " becomes "v1".
    /// </summary>
    public static string Normalize(string value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               !string.Equals(value, SameAsProject, StringComparison.OrdinalIgnoreCase)
            ? value.Trim()
            : SameAsProject;
    }
}

public sealed class AiProjectVoicePlanViewModel : ObservableObject
{
    private int _displayNumber;

    public int DisplayNumber
    {
        get => _displayNumber;
        // Negative values are stored as zero, so setting -3 yields 0.
        set => SetProperty(ref _displayNumber, Math.Max(0, value));
    }

    private string _voiceId = string.Empty;

    public string VoiceId
    {
        get => _voiceId;
        // Null is stored as an empty string, so VoiceId is never null.
        set => SetProperty(ref _voiceId, value?.Trim() ?? string.Empty);
    }

    private string _name = "Voice";

    public string Name
    {
        get => _name;
        // A blank name falls back to "Voice", so the row always has a label.
        set => SetProperty(ref _name, string.IsNullOrWhiteSpace(value) ? "Voice" : value.Trim());
    }

    /// <summary>
    /// HasMaleTag, HasFemaleTag, GenderIcon and GenderToolTip are recomputed from this collection
    /// each time they are read.
    /// </summary>
    public ObservableCollection<string> Tags { get; } = [];

    private string _previewAudioPath = string.Empty;

    public string PreviewAudioPath
    {
        get => _previewAudioPath;
        set
        {
            // Dependents are notified only when the stored path actually changes, because both
            // derived values are computed from it.
            if (SetProperty(ref _previewAudioPath, value?.Trim() ?? string.Empty))
            {
                OnPropertyChanged(nameof(HasPreviewAudio));
                OnPropertyChanged(nameof(PreviewToolTip));
            }
        }
    }

    /// <summary>
    /// The tag must equal the word exactly, ignoring case; a tag such as "male-ish" does not count.
    /// </summary>
    public bool HasMaleTag => Tags.Any(tag => tag.Equals("male", StringComparison.OrdinalIgnoreCase));

    public bool HasFemaleTag => Tags.Any(tag => tag.Equals("female", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Having both tags takes precedence over either tag alone; with neither tag the icon is an
    /// empty string.
    /// </summary>
    public string GenderIcon => HasMaleTag && HasFemaleTag
        ? "\uF228"
        : HasMaleTag
            ? "\uF183"
            : HasFemaleTag
                ? "\uF182"
                : string.Empty;

    public string GenderToolTip => HasMaleTag && HasFemaleTag
        ? "Male and female voice"
        : HasMaleTag
            ? "Male voice"
            : HasFemaleTag
                ? "Female voice"
                : string.Empty;

    /// <summary>
    /// The file's existence is checked on every read, so the result follows the disk rather than
    /// only the stored path.
    /// </summary>
    public bool HasPreviewAudio => !string.IsNullOrWhiteSpace(PreviewAudioPath) && File.Exists(PreviewAudioPath);

    public string PreviewToolTip => HasPreviewAudio ? "Play saved voice preview" : "Generate a voice preview";
}

public sealed class AiProjectMessagePlanViewModel : ObservableObject
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    private string _text = string.Empty;

    public string Text
    {
        get => _text;
        set => SetProperty(ref _text, value);
    }

    /// <summary>
    /// Created once per message, so every message has its own narration job.
    /// </summary>
    public AiProjectMediaJobViewModel AudioJob { get; } = new("Narration");

    public AiProjectMessagePlanViewModel(string text)
    {
        Text = text;
    }
}

/// <summary>
/// Tracks one generated media item: its status, its detail text, the asset it produced and whether
/// it is selected for the project.
/// </summary>
public sealed class AiProjectMediaJobViewModel : ObservableObject
{
    public AiProjectGeneratedMediaReference Reference { get; set; } = new();
    private string _label;
    private string _id = Guid.NewGuid().ToString("N");

    public string Id
    {
        get => _id;
        // A blank id is replaced with a fresh GUID, so Id is never empty.
        set => SetProperty(ref _id, string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N") : value);
    }

    private MediaAsset? _asset;
    private bool _isSelectedForProject;

    public bool IsSelectedForProject
    {
        get => _isSelectedForProject;
        set => SetProperty(ref _isSelectedForProject, value);
    }
    /// <summary>
    /// The initial "Waiting" status is neither terminal nor in progress.
    /// </summary>
    private string _status = "Waiting";
    private string _detail = "Waiting for media generation.";

    public AiProjectMediaJobViewModel(string label)
    {
        _label = label;
    }

    public string Label
    {
        get => _label;
        set => SetProperty(ref _label, value);
    }

    public string Status
    {
        get => _status;
        set
        {
            // Every property derived from Status is notified here so that bindings refresh
            // together.
            if (SetProperty(ref _status, value))
            {
                OnPropertyChanged(nameof(IsTerminal));
                OnPropertyChanged(nameof(IsReady));
                OnPropertyChanged(nameof(IsGenerationInProgress));
                OnPropertyChanged(nameof(CanPreview));
                OnPropertyChanged(nameof(DisplayStatus));
                OnPropertyChanged(nameof(StatusTagBackground));
                OnPropertyChanged(nameof(StatusTagForeground));
            }
        }
    }

    public string Detail
    {
        get => _detail;
        set => SetProperty(ref _detail, value);
    }

    public MediaAsset? Asset
    {
        get => _asset;
        set
        {
            if (SetProperty(ref _asset, value))
            {
                OnPropertyChanged(nameof(CanPreview));
            }
        }
    }

    public bool IsTerminal => Status is "Ready" or "Failed" or "Not requested";

    public bool IsReady => Status == "Ready";

    public bool IsGenerationInProgress => Status is "Queued" or "Generating" or "Downloading";

    /// <summary>
    /// True when any of the three clip ids on Reference is set. Changes to Reference raise no
    /// notification, so RefreshState raises this property's notification.
    /// </summary>
    public bool IsAddedToProject => !string.IsNullOrWhiteSpace(Reference.TimelineClipId) ||
                                    !string.IsNullOrWhiteSpace(Reference.AudioClipId) ||
                                    !string.IsNullOrWhiteSpace(Reference.CaptionTimelineClipId);

    public string DisplayStatus => Status;

    /// <summary>
    /// Any status not listed, including custom text, falls through to the default color.
    /// </summary>
    public string StatusTagBackground => DisplayStatus switch
    {
        "Ready" => "#166534",
        "Added" => "#155E75",
        "Failed" => "#991B1B",
        "Queued" or "Generating" or "Downloading" => "#A16207",
        "Waiting" or "Not requested" => "#475569",
        _ => "#1D4ED8"
    };

    public string StatusTagForeground => DisplayStatus is "Queued" or "Generating" or "Downloading"
        ? "#FFFBEB"
        : "#F8FAFC";

    /// <summary>
    /// Preview needs the Ready status and an asset with a non-blank source path.
    /// </summary>
    public bool CanPreview => IsReady && Asset is not null && !string.IsNullOrWhiteSpace(Asset.SourcePath);

    /// <summary>
    /// Refreshes the derived notifications, then, when an asset is attached, pulls provider status
    /// and error from its metadata.
    /// </summary>
    public void RefreshState()
    {
        OnPropertyChanged(nameof(IsAddedToProject));
        OnPropertyChanged(nameof(DisplayStatus));
        OnPropertyChanged(nameof(StatusTagBackground));
        OnPropertyChanged(nameof(StatusTagForeground));

        // With no asset only the notifications above are raised, and Status and Detail stay
        // unchanged.
        if (Asset is null)
        {
            return;
        }

        // Takes the first metadata entry whose key ends with ".status"; if none matches, the
        // default pair gives a null value.
        var providerStatus = Asset.Metadata
            .FirstOrDefault(item => item.Key.EndsWith(".status", StringComparison.OrdinalIgnoreCase)).Value;
        var providerError = Asset.Metadata
            .FirstOrDefault(item => item.Key.EndsWith(".error", StringComparison.OrdinalIgnoreCase)).Value;
        // Matching ignores case, so "DOWNLOADING" maps to "Downloading", while an unknown or
        // missing value such as "paused" leaves Status unchanged. Status is set before Detail so
        // the switch below sees the new status.
        Status = providerStatus?.ToLowerInvariant() switch
        {
            "queued" => "Queued",
            "generating" => "Generating",
            "downloading" => "Downloading",
            "ready" => "Ready",
            "failed" => "Failed",
            _ => Status
        };
        // A provider error takes priority over the per-status text; a status with no entry here
        // keeps the existing Detail.
        Detail = !string.IsNullOrWhiteSpace(providerError)
            ? ProviderNeutralError(providerError)
            : Status switch
            {
                "Queued" => "Queued for generation.",
                "Generating" => "Generating with the selected provider.",
                "Downloading" => "Downloading and importing into project media.",
                "Ready" => "Ready to preview and add to the project.",
                "Failed" => "Generation did not complete.",
                _ => Detail
            };
    }

    /// <summary>
    /// Strips links and vendor or model names from a provider error message so the user sees
    /// generic wording.
    /// </summary>
    private static string ProviderNeutralError(string message)
    {
        var result = System.Text.RegularExpressions.Regex.Replace(
                message,
                @"https?://\S+",
                "the provider documentation",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Word-bounded hyphenated model identifiers matching this pattern become "video model".
        result = System.Text.RegularExpressions.Regex.Replace(
                result,
                @"\bveo-[A-Za-z0-9_.-]+\b",
                "video model",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Multi-word and compound names are replaced before the shorter names they contain, so a
        // full phrase becomes one generic phrase and does not leave a stray fragment.
        return result
            .Replace("Google Veo", "video provider", StringComparison.OrdinalIgnoreCase)
            .Replace("google-veo", "video provider", StringComparison.OrdinalIgnoreCase)
            .Replace("Google AI", "AI provider", StringComparison.OrdinalIgnoreCase)
            .Replace("Gemini API", "provider API", StringComparison.OrdinalIgnoreCase)
            .Replace("Gemini", "AI provider", StringComparison.OrdinalIgnoreCase)
            .Replace("Google", "AI provider", StringComparison.OrdinalIgnoreCase)
            .Replace("ModelsLab", "image provider", StringComparison.OrdinalIgnoreCase)
            .Replace("SunoAPI", "music provider", StringComparison.OrdinalIgnoreCase)
            .Replace("suno-api", "music provider", StringComparison.OrdinalIgnoreCase)
            .Replace("Suno", "music provider", StringComparison.OrdinalIgnoreCase)
            .Replace("Fish Audio", "narration provider", StringComparison.OrdinalIgnoreCase)
            .Replace("FishAudio", "narration provider", StringComparison.OrdinalIgnoreCase)
            .Replace("fish-audio", "narration provider", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Read-only row for a ranked catalog segment; all display text is computed once in the
/// constructor.
/// </summary>
public sealed class AiProjectCatalogCandidateViewModel
{
    public AiProjectCatalogCandidateViewModel(
        int rank,
        string matchKey,
        string videoName,
        double startSec,
        double endSec,
        double score,
        string summary,
        MediaAsset asset,
        AiProjectMediaJobViewModel previewJob)
    {
        // Ranks below one are raised to 1, so Title is at least "Option 1".
        Rank = Math.Max(1, rank);
        MatchKey = matchKey;
        VideoName = string.IsNullOrWhiteSpace(videoName) ? "Catalog video" : videoName.Trim();
        // The start is floored at zero and the end is raised to at least the raw start: start -2,
        // end 5.5 gives "0-5.5s", and start 3, end 1 gives "3-3s".
        SegmentLabel = $"{Math.Max(0, startSec):0.##}-{Math.Max(startSec, endSec):0.##}s";
        // The score is clamped to 0..1 before scaling, so 0.873 gives "87% match" and 1.4 gives
        // "100% match".
        ScoreLabel = $"{Math.Clamp(score, 0, 1) * 100:0}% match";
        Detail = string.IsNullOrWhiteSpace(summary) ? "Catalog segment prepared for this scene." : summary.Trim();
        Asset = asset;
        PreviewJob = previewJob;
    }

    public int Rank { get; }
    public string MatchKey { get; }
    public string Title => $"Option {Rank}";
    public string VideoName { get; }
    public string SegmentLabel { get; }
    public string ScoreLabel { get; }
    public string Detail { get; }
    public MediaAsset Asset { get; }
    public AiProjectMediaJobViewModel PreviewJob { get; }
}

/// <summary>
/// Generated plan content; the initializers give every property a non-null default.
/// </summary>
internal sealed class AiProjectPlanResponse
{
    public string GeneralPlan { get; set; } = string.Empty;
    public string VideoApproach { get; set; } = string.Empty;
    public string InstrumentalMusicPrompt { get; set; } = string.Empty;
    public AiProjectSocialCopyResponse SocialCopy { get; set; } = new();
    public AiProjectCoverResponse Cover { get; set; } = new();
    public List<AiProjectPlanSceneResponse> Scenes { get; set; } = [];
}

internal sealed class AiProjectSocialCopyResponse
{
    public string TikTok { get; set; } = string.Empty;
    public string Facebook { get; set; } = string.Empty;
}

internal sealed class AiProjectCoverResponse
{
    public string ImagePrompt { get; set; } = string.Empty;
    public string Headline { get; set; } = string.Empty;
    public string SupportingText { get; set; } = string.Empty;
    /// <summary>
    /// Default cover text and backplate colors as hex strings.
    /// </summary>
    public string PrimaryTextColor { get; set; } = "#FFFFFF";
    public string AccentTextColor { get; set; } = "#FFD21F";
    public string OutlineColor { get; set; } = "#000000";
    public string BackplateColor { get; set; } = "#0B4A2D";
    public string SupportingTextColor { get; set; } = "#0B321F";
}

internal sealed class AiProjectPlanSceneResponse
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Narration { get; set; } = string.Empty;
    public List<string> MustShowFacts { get; set; } = [];
}

internal sealed class AiProjectSceneDetailResponse
{
    public string VideoPrompt { get; set; } = string.Empty;
    /// <summary>
    /// A scene defaults to 4 seconds.
    /// </summary>
    public int DurationSeconds { get; set; } = 4;
    public List<string> Messages { get; set; } = [];
}
