/*
 * Holds the editable state of one AI-generated project plan: its prompts, its scenes with their
 * messages, its voices, its music candidates, the cover settings, and the media jobs behind them.
 * The project chooses a default scene video source, and each scene may use "Same as project" to
 * follow it. When the project source or its catalog id or reference path changes, scenes whose own
 * settings still equal the old project values are reset to "Same as project", so they follow the
 * new default. Completion flags are worked out from every job in the plan. Job state changes reach
 * the UI only after `RefreshGenerationState` is called. Small static option classes turn free-text
 * values, including a few alias spellings, into fixed constants.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Rentator.App.Infrastructure;

namespace Rentator.App.ViewModels;

public sealed class AiProjectCompositionPlanViewModel : ObservableObject
{
    private string _id = Guid.NewGuid().ToString("N");
    private string _sourcePrompt = "";
    private string _generalPlan = "";
    private string _videoApproach = "";
    private string _instrumentalMusicPrompt = "";
    private string _tikTokSocialCopy = "";
    private string _facebookSocialCopy = "";
    private string _sceneVideoSource = AiProjectVideoSourceOptions.AiGeneration;
    /// <summary>
    /// Starts as null and is stored as null again whenever a blank id is set, so "no catalog id" is
    /// always null and never an empty string.
    /// </summary>
    private string _sceneVideoCatalogId;
    private string _sceneVideoReferenceImagePath = "";
    private string _sceneVideoReferenceVideoPath = "";
    private string _finalVideoPath = "";
    private string _coverImagePrompt = "";
    private string _coverImageReferenceMode = AiProjectCoverReferenceOptions.None;
    private string _coverImageReferencePath = "";
    private string _coverHeadline = "";
    private string _coverSupportingText = "";
    private string _coverPrimaryTextColor = "#FFFFFF";
    private string _coverAccentTextColor = "#FFD21F";
    private string _coverOutlineColor = "#000000";
    private string _coverBackplateColor = "#0B4A2D";
    private string _coverSupportingTextColor = "#0B321F";
    private string _voiceAssignmentMethod = AiProjectVoiceAssignmentOptions.InOrder;
    private string _selectedMusicJobId;
    private bool _hasStartedMediaGeneration;
    private bool _hasBeenAddedToProject;

    public string Id { get => _id; set => SetProperty(ref _id, value); }
    public ObservableCollection<AiProjectScenePlanViewModel> Scenes { get; } = new();
    public string SourcePrompt { get => _sourcePrompt; set => SetProperty(ref _sourcePrompt, value); }
    public string GeneralPlan { get => _generalPlan; set => SetProperty(ref _generalPlan, value); }
    public string VideoApproach { get => _videoApproach; set => SetProperty(ref _videoApproach, value); }
    public string InstrumentalMusicPrompt { get => _instrumentalMusicPrompt; set => SetProperty(ref _instrumentalMusicPrompt, value); }
    public string TikTokSocialCopy { get => _tikTokSocialCopy; set => SetProperty(ref _tikTokSocialCopy, value); }
    public string FacebookSocialCopy { get => _facebookSocialCopy; set => SetProperty(ref _facebookSocialCopy, value); }
    public string SceneVideoSource
    {
        get => _sceneVideoSource;
        set
        {
            // Keeps the old source and its references before the change. After the change they are
            // needed to find the scenes that were copying the old project settings.
            var previousSource = _sceneVideoSource;
            var previousCatalogId = _sceneVideoCatalogId;
            var previousReferenceImagePath = _sceneVideoReferenceImagePath;
            var previousReferenceVideoPath = _sceneVideoReferenceVideoPath;
            // Project-level values can never be "Same as project". With `allowSameAsProject:
            // false`, such a value becomes "AI generation".
            if (SetProperty(ref _sceneVideoSource, AiProjectVideoSourceOptions.Normalize(value, allowSameAsProject: false)))
            {
                // Example: the project uses Catalog with id "a" and is switched to AI generation.
                // A scene set to Catalog "a" is reset to "Same as project", while a scene set to
                // Catalog "b" keeps its own setting.
                ConvertMatchingSceneSourcesToProjectDefault(previousSource, previousCatalogId, previousReferenceImagePath, previousReferenceVideoPath);
                OnPropertyChanged(nameof(UsesCatalogSource));
                OnPropertyChanged(nameof(UsesCustomImageSource));
                OnPropertyChanged(nameof(UsesVideoExtensionSource));
            }
        }
    }
    public string SceneVideoCatalogId
    {
        get => _sceneVideoCatalogId;
        set
        {
            // Reads the current source, which this setter does not change. Scenes are reset only
            // while the project actually uses Catalog, so changing an unused id leaves every scene
            // alone.
            var previousSource = SceneVideoSource;
            var previousCatalogId = _sceneVideoCatalogId;
            if (SetProperty(ref _sceneVideoCatalogId, string.IsNullOrWhiteSpace(value) ? null : value.Trim())
                && previousSource.Equals(AiProjectVideoSourceOptions.Catalog, StringComparison.OrdinalIgnoreCase))
            {
                ConvertMatchingSceneSourcesToProjectDefault(AiProjectVideoSourceOptions.Catalog, previousCatalogId);
            }
        }
    }
    public string SceneVideoReferenceImagePath
    {
        get => _sceneVideoReferenceImagePath;
        set
        {
            var previousSource = SceneVideoSource;
            var previousPath = _sceneVideoReferenceImagePath;
            // Null becomes "" and other values are trimmed. Because of this, a value that only
            // differs by spaces does not count as a change and does not reset any scene.
            if (SetProperty(ref _sceneVideoReferenceImagePath, value?.Trim() ?? "")
                && previousSource.Equals(AiProjectVideoSourceOptions.CustomImage, StringComparison.OrdinalIgnoreCase))
            {
                ConvertMatchingSceneSourcesToProjectDefault(AiProjectVideoSourceOptions.CustomImage, referenceImagePath: previousPath);
            }
        }
    }
    public string SceneVideoReferenceVideoPath
    {
        get => _sceneVideoReferenceVideoPath;
        set
        {
            var previousSource = SceneVideoSource;
            var previousPath = _sceneVideoReferenceVideoPath;
            if (SetProperty(ref _sceneVideoReferenceVideoPath, value?.Trim() ?? "")
                && previousSource.Equals(AiProjectVideoSourceOptions.VideoExtension, StringComparison.OrdinalIgnoreCase))
            {
                ConvertMatchingSceneSourcesToProjectDefault(AiProjectVideoSourceOptions.VideoExtension, referenceVideoPath: previousPath);
            }
        }
    }
    public string FinalVideoPath { get => _finalVideoPath; set => SetProperty(ref _finalVideoPath, value?.Trim() ?? ""); }
    public AiProjectMediaJobViewModel CoverImageJob { get; } = new("Cover image");
    public string CoverImagePrompt { get => _coverImagePrompt; set => SetProperty(ref _coverImagePrompt, value); }
    public string CoverImageReferenceMode
    {
        get => _coverImageReferenceMode;
        set
        {
            if (SetProperty(ref _coverImageReferenceMode, AiProjectCoverReferenceOptions.Normalize(value)))
                OnPropertyChanged(nameof(UsesCoverImageReference));
        }
    }
    public string CoverImageReferencePath { get => _coverImageReferencePath; set => SetProperty(ref _coverImageReferencePath, value?.Trim() ?? ""); }
    public bool UsesCoverImageReference => CoverImageReferenceMode.Equals(AiProjectCoverReferenceOptions.CustomImage, StringComparison.OrdinalIgnoreCase);
    public string CoverHeadline { get => _coverHeadline; set => SetProperty(ref _coverHeadline, value); }
    public string CoverSupportingText { get => _coverSupportingText; set => SetProperty(ref _coverSupportingText, value); }
    public string CoverPrimaryTextColor { get => _coverPrimaryTextColor; set => SetProperty(ref _coverPrimaryTextColor, value); }
    public string CoverAccentTextColor { get => _coverAccentTextColor; set => SetProperty(ref _coverAccentTextColor, value); }
    public string CoverOutlineColor { get => _coverOutlineColor; set => SetProperty(ref _coverOutlineColor, value); }
    public string CoverBackplateColor { get => _coverBackplateColor; set => SetProperty(ref _coverBackplateColor, value); }
    public string CoverSupportingTextColor { get => _coverSupportingTextColor; set => SetProperty(ref _coverSupportingTextColor, value); }
    public bool UsesCatalogSource => SceneVideoSource.Equals(AiProjectVideoSourceOptions.Catalog, StringComparison.OrdinalIgnoreCase);
    public bool UsesCustomImageSource => SceneVideoSource.Equals(AiProjectVideoSourceOptions.CustomImage, StringComparison.OrdinalIgnoreCase);
    public bool UsesVideoExtensionSource => SceneVideoSource.Equals(AiProjectVideoSourceOptions.VideoExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Resets a scene only when its source matches `previousSource` and, for Catalog, Custom image
    /// and Video extension, its matching id or path also equals the old project value. All
    /// comparisons, paths included, ignore case. For AI generation and Custom, a matching source is
    /// enough.
    /// </summary>
    private void ConvertMatchingSceneSourcesToProjectDefault(
        string previousSource,
        string previousCatalogId = null,
        string referenceImagePath = null,
        string referenceVideoPath = null)
    {
        foreach (var scene in Scenes)
        {
            if (!scene.VideoSource.Equals(previousSource, StringComparison.OrdinalIgnoreCase))
                continue;
            // `string.Equals` treats two nulls as equal. So when the old project catalog id was
            // null, a Catalog scene whose id is also null is reset too.
            if (previousSource.Equals(AiProjectVideoSourceOptions.Catalog, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(scene.VideoCatalogId, previousCatalogId, StringComparison.OrdinalIgnoreCase))
                continue;
            if (previousSource.Equals(AiProjectVideoSourceOptions.CustomImage, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(scene.VideoReferenceImagePath, referenceImagePath, StringComparison.OrdinalIgnoreCase))
                continue;
            if (previousSource.Equals(AiProjectVideoSourceOptions.VideoExtension, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(scene.VideoReferenceVideoPath, referenceVideoPath, StringComparison.OrdinalIgnoreCase))
                continue;

            // Clears every scene-level reference along with the source, so the scene keeps no
            // stale id or path while it follows the project.
            scene.VideoSource = AiProjectVideoSourceOptions.SameAsProject;
            scene.VideoCatalogId = null;
            scene.VideoReferenceImagePath = "";
            scene.VideoReferenceVideoPath = "";
        }
    }
    public string VoiceAssignmentMethod { get => _voiceAssignmentMethod; set => SetProperty(ref _voiceAssignmentMethod, AiProjectVoiceAssignmentOptions.Normalize(value)); }
    public ObservableCollection<AiProjectMediaJobViewModel> MusicJobs { get; } = new();
    /// <summary>
    /// Setting the same id again does nothing. A new id updates `IsSelectedForProject` on every
    /// music job, marking only the jobs whose id matches, ignoring case.
    /// </summary>
    public string SelectedMusicJobId
    {
        get => _selectedMusicJobId;
        set
        {
            if (!SetProperty(ref _selectedMusicJobId, value)) return;
            OnPropertyChanged(nameof(SelectedMusicJob));
            foreach (var job in MusicJobs)
                job.IsSelectedForProject = string.Equals(job.Id, value, StringComparison.OrdinalIgnoreCase);
        }
    }
    /// <summary>
    /// Searched again on every read, so it stays correct when jobs are added or removed. It gives
    /// null when nothing matches.
    /// </summary>
    public AiProjectMediaJobViewModel SelectedMusicJob =>
        MusicJobs.FirstOrDefault(job => string.Equals(job.Id, SelectedMusicJobId, StringComparison.OrdinalIgnoreCase));
    public ObservableCollection<AiProjectVoicePlanViewModel> Voices { get; } = new();
    public bool HasStartedMediaGeneration
    {
        get => _hasStartedMediaGeneration;
        set
        {
            if (SetProperty(ref _hasStartedMediaGeneration, value))
            {
                OnPropertyChanged(nameof(IsMediaGenerationFinished));
                OnPropertyChanged(nameof(CanAddToProject));
            }
        }
    }
    public bool HasBeenAddedToProject
    {
        get => _hasBeenAddedToProject;
        set
        {
            if (SetProperty(ref _hasBeenAddedToProject, value))
                OnPropertyChanged(nameof(CanAddToProject));
        }
    }
    /// <summary>
    /// Evaluated lazily each time it is read, from the collections as they are at that moment. The
    /// order is: cover, music jobs, each scene's video job, then each message's audio job, scene by
    /// scene.
    /// </summary>
    public IEnumerable<AiProjectMediaJobViewModel> AllJobs =>
        new[] { CoverImageJob }
            .Concat(MusicJobs)
            .Concat(Scenes.Select(scene => scene.VideoJob))
            .Concat(Scenes.SelectMany(scene => scene.Messages.Select(message => message.AudioJob)));
    /// <summary>
    /// True only after generation has been marked started and every job is terminal. One job still
    /// running keeps it false.
    /// </summary>
    public bool IsMediaGenerationFinished => HasStartedMediaGeneration && AllJobs.Any() && AllJobs.All(job => job.IsTerminal);
    /// <summary>
    /// Becomes true as soon as any single job is ready, without waiting for the other jobs.
    /// </summary>
    public bool CanAddToProject => AllJobs.Any(job => job.IsReady);

    /// <summary>
    /// Jobs do not notify this object when they change. The UI sees new job states, scene navigator
    /// states and the two completion flags only when this method is called.
    /// </summary>
    public void RefreshGenerationState()
    {
        foreach (var job in AllJobs)
            job.RefreshState();
        foreach (var scene in Scenes)
            scene.RefreshNavigatorGenerationStatus();
        OnPropertyChanged(nameof(IsMediaGenerationFinished));
        OnPropertyChanged(nameof(CanAddToProject));
    }
}

public sealed class AiProjectScenePlanViewModel : ObservableObject
{
    private string _title = "Scene";
    private string _description = "";
    private string _videoPrompt = "";
    private string _videoSource = AiProjectVideoSourceOptions.SameAsProject;
    private string _videoCatalogId;
    private string _videoReferenceImagePath = "";
    private string _videoReferenceVideoPath = "";
    /// <summary>
    /// New scenes follow the project-level video source and voice until they are given their own.
    /// </summary>
    private string _voiceId = AiProjectVoiceSelectionOptions.SameAsProject;
    private int _durationSeconds = 4;
    private bool _isNavigatorSelected;

    public int Number { get; init; }
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get => _title; set => SetProperty(ref _title, value); }
    public string Description { get => _description; set => SetProperty(ref _description, value); }
    public string VideoPrompt { get => _videoPrompt; set => SetProperty(ref _videoPrompt, value); }
    public string VideoSource
    {
        get => _videoSource;
        set
        {
            // Scenes may keep "Same as project". Any value that is not recognised, including null,
            // becomes "AI generation".
            if (SetProperty(ref _videoSource, AiProjectVideoSourceOptions.Normalize(value, allowSameAsProject: true)))
            {
                OnPropertyChanged(nameof(UsesCatalogSource));
                OnPropertyChanged(nameof(UsesCustomImageSource));
                OnPropertyChanged(nameof(UsesVideoExtensionSource));
            }
        }
    }
    public string VideoCatalogId { get => _videoCatalogId; set => SetProperty(ref _videoCatalogId, string.IsNullOrWhiteSpace(value) ? null : value.Trim()); }
    public bool UsesCatalogSource => VideoSource.Equals(AiProjectVideoSourceOptions.Catalog, StringComparison.OrdinalIgnoreCase);
    public bool UsesCustomImageSource => VideoSource.Equals(AiProjectVideoSourceOptions.CustomImage, StringComparison.OrdinalIgnoreCase);
    public bool UsesVideoExtensionSource => VideoSource.Equals(AiProjectVideoSourceOptions.VideoExtension, StringComparison.OrdinalIgnoreCase);
    public string VideoReferenceImagePath { get => _videoReferenceImagePath; set => SetProperty(ref _videoReferenceImagePath, value?.Trim() ?? ""); }
    public string VideoReferenceVideoPath { get => _videoReferenceVideoPath; set => SetProperty(ref _videoReferenceVideoPath, value?.Trim() ?? ""); }
    public string VoiceId { get => _voiceId; set => SetProperty(ref _voiceId, AiProjectVoiceSelectionOptions.Normalize(value)); }
    /// <summary>
    /// Only 6 and 8 are kept; any other value becomes 4. Example: 5 gives 4, and 10 gives 4.
    /// </summary>
    public int DurationSeconds { get => _durationSeconds; set => SetProperty(ref _durationSeconds, value is 6 or 8 ? value : 4); }
    public bool IsNavigatorSelected { get => _isNavigatorSelected; set => SetProperty(ref _isNavigatorSelected, value); }
    public string DurationLabel => $"{DurationSeconds}s";
    public ObservableCollection<AiProjectMessagePlanViewModel> Messages { get; } = new();
    public AiProjectMediaJobViewModel VideoJob { get; } = new("Video");
    /// <summary>
    /// Checks the scene's video job and all of its message audio jobs, in this order of priority:
    /// Failed, then Generating, then Ready, then Waiting. Example: the video is ready but one audio
    /// job is still "Downloading", so the result is "Generating".
    /// </summary>
    public string NavigatorGenerationStatus
    {
        get
        {
            var jobs = new[] { VideoJob }.Concat(Messages.Select(message => message.AudioJob)).ToList();
            if (jobs.Any(job => job.DisplayStatus.Equals("Failed", StringComparison.OrdinalIgnoreCase))) return "Failed";
            if (jobs.Any(job => job.DisplayStatus is "Queued" or "Generating" or "Downloading")) return "Generating";
            return jobs.Any(job => job.IsReady) ? "Ready" : "Waiting";
        }
    }
    public void RefreshNavigatorGenerationStatus() => OnPropertyChanged(nameof(NavigatorGenerationStatus));
}

public static class AiProjectVideoSourceOptions
{
    public const string SameAsProject = "Same as project";
    public const string AiGeneration = "AI generation";
    public const string Catalog = "Catalog";
    public const string CustomImage = "Custom image";
    public const string VideoExtension = "Video extension";
    public const string Custom = "Custom";
    /// <summary>
    /// `SceneOptions` includes "Same as project" and `ProjectOptions` does not. This matches the
    /// `allowSameAsProject` flag that each level passes to `Normalize`.
    /// </summary>
    public static readonly IReadOnlyList<string> SceneOptions = new[] { SameAsProject, AiGeneration, Catalog, CustomImage, VideoExtension, Custom };
    public static readonly IReadOnlyList<string> ProjectOptions = new[] { AiGeneration, Catalog, CustomImage, VideoExtension, Custom };
    /// <summary>
    /// Maps free text to one of the constants, ignoring case. Several alias spellings are accepted,
    /// and anything unmatched, including null, falls back to `AiGeneration`.
    /// </summary>
    public static string Normalize(string value, bool allowSameAsProject)
    {
        // When `allowSameAsProject` is false, "Same as project" matches none of the checks below
        // and ends up as `AiGeneration`.
        if (allowSameAsProject && string.Equals(value, SameAsProject, StringComparison.OrdinalIgnoreCase)) return SameAsProject;
        if (string.Equals(value, Catalog, StringComparison.OrdinalIgnoreCase)) return Catalog;
        if (string.Equals(value, CustomImage, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Custom imagen", StringComparison.OrdinalIgnoreCase))
            return CustomImage;
        if (string.Equals(value, VideoExtension, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Reference video", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Custom video", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Extend video", StringComparison.OrdinalIgnoreCase))
            return VideoExtension;
        if (string.Equals(value, Custom, StringComparison.OrdinalIgnoreCase)) return Custom;
        return AiGeneration;
    }
}

public static class AiProjectVoiceAssignmentOptions
{
    public const string InOrder = "In order";
    public const string Random = "Random";
    public static readonly IReadOnlyList<string> All = new[] { InOrder, Random };
    /// <summary>
    /// Only "Random" (in any letter case) is kept. Every other value, including null, becomes "In
    /// order".
    /// </summary>
    public static string Normalize(string value) => string.Equals(value, Random, StringComparison.OrdinalIgnoreCase) ? Random : InOrder;
}

public static class AiProjectCoverReferenceOptions
{
    public const string None = "None";
    public const string CustomImage = "Custom image";
    public static readonly IReadOnlyList<string> All = new[] { None, CustomImage };
    /// <summary>
    /// Only "Custom image" (in any letter case) turns the reference on. Anything else, including
    /// null, means no cover reference.
    /// </summary>
    public static string Normalize(string value) => string.Equals(value, CustomImage, StringComparison.OrdinalIgnoreCase) ? CustomImage : None;
}
