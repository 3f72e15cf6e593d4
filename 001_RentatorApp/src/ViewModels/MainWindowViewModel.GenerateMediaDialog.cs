/*
 * Holds the bindable state behind several editor dialogs and panels: AI project planning and media
 * preview, the scene generator, the four-tab media generation dialog (image, narration, video,
 * music), library filters and searches, rename dialogs and the studio category switch. Most
 * setters go through SetProperty and run their side effects only when the stored value actually
 * changes, such as raising notifications for computed properties or re-running refresh methods.
 * Generation sizes fall back to the project canvas and model or voice identifiers fall back to
 * defaults while unset. A reference image and a reference video for video generation exclude each
 * other, and a video reference switches duration into a fixed extension mode.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO.Packaging;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Web.WebView2.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Server;
using NAudio;
using NAudio.Wave;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Modeling;
using Rentator.Core.Studio;
using Task = System.Threading.Tasks.Task;
using SkiaSharp;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Needs at least one selected text, and every selected text must be complete; the Any check
    /// matters because All over an empty selection returns true.
    /// </summary>
    public bool CanApplyCaptionSynchronization =>
        CaptionSynchronizationTexts.Where(item => item.IsSelected).Any() &&
        CaptionSynchronizationTexts.Where(item => item.IsSelected).All(item => item.IsComplete);

    public bool IsAiProjectCatalogCandidateLoading
    {
        get => _isAiProjectCatalogCandidateLoading;
        // Command availability is re-evaluated only when the loading flag really flips, so
        // repeated assignments of the same value cost nothing.
        private set { if (SetProperty(ref _isAiProjectCatalogCandidateLoading, value)) OnAiProjectCommandAvailabilityChanged(); }
    }
    /// <summary>
    /// Built from the pending candidate scene, so a scene numbered 3 gives "Choose catalog segment
    /// for scene 3"; with no candidate scene the generic title is shown.
    /// </summary>
    public string AiProjectCatalogCandidateTitle
        => _aiProjectCatalogCandidateScene is { } scene ? $"Choose catalog segment for scene {scene.Number}" : "Choose catalog segment";
    public string AiProjectCatalogCandidateStatus { get => _aiProjectCatalogCandidateStatus; private set => SetProperty(ref _aiProjectCatalogCandidateStatus, value); }
    public bool AiProjectClearExisting {
        get => _aiProjectClearExisting;
        set => SetProperty(ref _aiProjectClearExisting, value);
    }
    public string AiProjectPrompt
    {
        get => _aiProjectPrompt;
        set => SetProperty(ref _aiProjectPrompt, value);
    }
    public AiProjectCompositionPlanViewModel? AiProjectPlan
    {
        get => _aiProjectPlan;
        // Swapping the plan raises the two plan-dependent properties, then rebuilds the scene
        // voice options and the voice picker from the new plan, and finally re-checks command
        // availability.
        private set { if (SetProperty(ref _aiProjectPlan, value)) { OnPropertyChanged(nameof(IsAiProjectPlanEditable)); OnPropertyChanged(nameof(AiProjectAddButtonText)); RefreshAiProjectSceneVoiceOptions(); RefreshAiProjectVoicePicker(); OnAiProjectCommandAvailabilityChanged(); } }
    }
    /// <summary>
    /// A change of the scene being edited updates the editor title, which reads the scene number,
    /// and the availability of commands.
    /// </summary>
    public AiProjectScenePlanViewModel? EditingAiProjectScene { get => _editingAiProjectScene; private set { if (SetProperty(ref _editingAiProjectScene, value)) { OnPropertyChanged(nameof(AiProjectSceneEditorTitle)); OnAiProjectCommandAvailabilityChanged(); } } }
    public string AiProjectSceneEditorTitle => EditingAiProjectScene is { } scene ? $"Edit scene {scene.Number}" : "Edit scene";
    public AiProjectMessagePlanViewModel? EditingAiProjectMessage { get => _editingAiProjectMessage; private set => SetProperty(ref _editingAiProjectMessage, value); }
    public string AiProjectMessageEditText { get => _aiProjectMessageEditText; set => SetProperty(ref _aiProjectMessageEditText, value); }
    public bool IsAiProjectVoicePickerOpen { get => _isAiProjectVoicePickerOpen; private set => SetProperty(ref _isAiProjectVoicePickerOpen, value); }
    public string AiProjectVoiceSearchQuery
    {
        get => _aiProjectVoiceSearchQuery;
        // Every real change to the query re-filters the voice picker immediately.
        set { if (SetProperty(ref _aiProjectVoiceSearchQuery, value)) RefreshAiProjectVoicePicker(); }
    }
    /// <summary>
    /// All preview flags, the URI and the title are computed from this asset and store nothing of
    /// their own, so each one must be raised here; a new derived preview property also has to be
    /// added to this list.
    /// </summary>
    public MediaAsset? AiProjectPreviewAsset { get => _aiProjectPreviewAsset; private set { if (SetProperty(ref _aiProjectPreviewAsset, value)) { OnPropertyChanged(nameof(IsAiProjectMediaPreviewOpen)); OnPropertyChanged(nameof(AiProjectPreviewUri)); OnPropertyChanged(nameof(AiProjectPreviewTitle)); OnPropertyChanged(nameof(IsAiProjectPreviewVideo)); OnPropertyChanged(nameof(IsAiProjectPreviewImage)); OnPropertyChanged(nameof(IsAiProjectPreviewAudio)); OnPropertyChanged(nameof(IsAiProjectPreviewPlayable)); } } }
    public bool IsAiProjectMediaPreviewOpen => AiProjectPreviewAsset is not null;
    public Uri? AiProjectPreviewUri
    {
        get
        {
            // No URI is produced when there is no asset or its source path is blank, so the view
            // binds to null rather than to an invalid address.
            if (AiProjectPreviewAsset is null || string.IsNullOrWhiteSpace(AiProjectPreviewAsset.SourcePath)) return null;
            var path = ResolveMediaPath(AiProjectPreviewAsset);
            // The resolved path becomes an absolute file URI only if the file is there; a missing
            // file also yields null.
            return File.Exists(path) ? new Uri(path!, UriKind.Absolute) : null;
        }
    }
    public bool IsAiProjectPreviewVideo => AiProjectPreviewAsset?.Kind == AssetKind.Video;
    public bool IsAiProjectPreviewImage => AiProjectPreviewAsset?.Kind == AssetKind.Image;
    public bool IsAiProjectPreviewAudio => AiProjectPreviewAsset?.Kind == AssetKind.Audio;
    /// <summary>
    /// Images are previewable but not playable; only video and audio count here.
    /// </summary>
    public bool IsAiProjectPreviewPlayable => IsAiProjectPreviewVideo || IsAiProjectPreviewAudio;
    public string AiProjectPreviewTitle => ProviderNeutralMediaTitle(AiProjectPreviewAsset?.Name);
    /// <summary>
    /// AI project scenes use the default duration list, not one that depends on the chosen video
    /// model.
    /// </summary>
    public IReadOnlyList<int> AiProjectDurationOptions => DefaultGoogleVeoDurationOptions;
    public bool IsSceneGeneratorOpen
    {
        get => _isSceneGeneratorOpen;
        private set => SetProperty(ref _isSceneGeneratorOpen, value);
    }
    /// <summary>
    /// Clamped to the two tabs 0 and 1, so an assignment of 5 stores 1 and -2 stores 0.
    /// </summary>
    public int SceneGeneratorSelectedTabIndex { get => _sceneGeneratorSelectedTabIndex; set => SetProperty(ref _sceneGeneratorSelectedTabIndex, Math.Clamp(value, 0, 1)); }
    public bool IsSceneGeneratorPlanLoading
    {
        get => _isSceneGeneratorPlanLoading;
        private set { if (SetProperty(ref _isSceneGeneratorPlanLoading, value)) { OnPropertyChanged(nameof(IsSceneGeneratorPlanEditable)); OnSceneGeneratorCommandAvailabilityChanged(); } }
    }
    public bool IsSceneGeneratorMediaGenerating
    {
        get => _isSceneGeneratorMediaGenerating;
        private set { if (SetProperty(ref _isSceneGeneratorMediaGenerating, value)) { OnPropertyChanged(nameof(IsSceneGeneratorPlanEditable)); OnSceneGeneratorCommandAvailabilityChanged(); } }
    }
    /// <summary>
    /// Editing is allowed only when a plan exists and neither planning nor media generation is in
    /// progress.
    /// </summary>
    public bool IsSceneGeneratorPlanEditable => SceneGeneratorPlan is not null && !IsSceneGeneratorPlanLoading && !IsSceneGeneratorMediaGenerating;
    public string SceneGeneratorBrief
    {
        get => _sceneGeneratorBrief;
        set => SetProperty(ref _sceneGeneratorBrief, value);
    }
    public string SceneGeneratorPlanError
    {
        get => _sceneGeneratorPlanError;
        private set => SetProperty(ref _sceneGeneratorPlanError, value);
    }
    public SceneGeneratorPlanViewModel? SceneGeneratorPlan { get => _sceneGeneratorPlan; private set { if (SetProperty(ref _sceneGeneratorPlan, value)) { OnPropertyChanged(nameof(IsSceneGeneratorPlanEditable)); OnPropertyChanged(nameof(SceneGeneratorPlanSummary)); OnSceneGeneratorCommandAvailabilityChanged(); } } }
    /// <summary>
    /// For a plan with 3 elements and a blank media folder the text reads "3 image layer(s),
    /// &lt;duration label&gt;, folder Media."
    /// </summary>
    public string SceneGeneratorPlanSummary => SceneGeneratorPlan is null
        ? "Generate a scene plan before creating media."
        : $"{SceneGeneratorPlan.Elements.Count} image layer(s), {SceneGeneratorPlan.DurationLabel}, folder {(string.IsNullOrWhiteSpace(SceneGeneratorPlan.MediaFolder) ? "Media" : SceneGeneratorPlan.MediaFolder)}.";
    public bool IsGenerateVideoDialogOpen
    {
        get => _isGenerateVideoDialogOpen;
        private set => SetProperty(ref _isGenerateVideoDialogOpen, value);
    }
    public int GenerateMediaSelectedTabIndex
    {
        get => _generateMediaSelectedTabIndex;
        // Clamped to the four tabs 0 to 3; the subtitle changes with the tab, so it is raised with
        // it.
        set { if (SetProperty(ref _generateMediaSelectedTabIndex, Math.Clamp(value, 0, 3))) OnPropertyChanged(nameof(GenerateMediaDialogSubtitle)); }
    }
    /// <summary>
    /// Tab 0 and any other value fall through to the image resolution label.
    /// </summary>
    public string GenerateMediaDialogSubtitle => GenerateMediaSelectedTabIndex switch
    {
        1 => "AI narration",
        2 => GenerateVideoResolutionLabel,
        3 => GenerateMusicEstimatedCostLabel,
        _ => GenerateImageResolutionLabel
    };
    public string GenerateImagePrompt
    {
        get => _generateImagePrompt;
        set => SetProperty(ref _generateImagePrompt, value);
    }
    public int GenerateImageWidth
    {
        // A stored width of zero or less means unset and shows the canvas width; once the setter
        // has run, the stored value is at least 64.
        get => _generateImageWidth > 0 ? _generateImageWidth : Project.Canvas.Width;
        // Clamped to 64..4096, so 5000 stores 4096 and 10 stores 64; both labels that show the
        // size are raised after a change.
        set { if (SetProperty(ref _generateImageWidth, Math.Clamp(value, 64, 4096))) { OnPropertyChanged(nameof(GenerateImageResolutionLabel)); OnPropertyChanged(nameof(GenerateMediaDialogSubtitle)); } }
    }
    public int GenerateImageHeight
    {
        // Same fallback as the width: the canvas height is shown until a height has been assigned.
        get => _generateImageHeight > 0 ? _generateImageHeight : Project.Canvas.Height;
        set { if (SetProperty(ref _generateImageHeight, Math.Clamp(value, 64, 4096))) { OnPropertyChanged(nameof(GenerateImageResolutionLabel)); OnPropertyChanged(nameof(GenerateMediaDialogSubtitle)); } }
    }
    public string GenerateImageModel
    {
        // A blank stored model reads as the default model; the setter stores the default for blank
        // input and trims anything else.
        get => string.IsNullOrWhiteSpace(_generateImageModel) ? ModelsLabDefaultModel : _generateImageModel;
        set => SetProperty(ref _generateImageModel, string.IsNullOrWhiteSpace(value) ? ModelsLabDefaultModel : value.Trim());
    }
    public string GenerateImageResolutionLabel => $"{GenerateImageWidth} x {GenerateImageHeight}";
    public string GenerateAudioText
    {
        get => _generateAudioText;
        set => SetProperty(ref _generateAudioText, value);
    }
    public string GenerateAudioVoiceId
    {
        // Blank input resets to the default voice identifier and other input is trimmed, so the
        // getter never returns blank.
        get => string.IsNullOrWhiteSpace(_generateAudioVoiceId) ? FishAudioDefaultVoiceId : _generateAudioVoiceId;
        set => SetProperty(ref _generateAudioVoiceId, string.IsNullOrWhiteSpace(value) ? FishAudioDefaultVoiceId : value.Trim());
    }
    public string GenerateVideoPrompt
    {
        get => _generateVideoPrompt;
        set => SetProperty(ref _generateVideoPrompt, value);
    }
    public string GenerateVideoReferenceImagePath
    {
        get => _generateVideoReferenceImagePath;
        set
        {
            // Null becomes an empty string and whitespace is trimmed, so clearing the field stores
            // "".
            var trimmed = value?.Trim() ?? "";
            if (!SetProperty(ref _generateVideoReferenceImagePath, trimmed)) return;
            // A reference image and a reference video exclude each other: a new non-blank image
            // drops the video and returns duration to the default.
            if (!string.IsNullOrWhiteSpace(trimmed) && !string.IsNullOrWhiteSpace(_generateVideoReferenceVideoPath))
            {
                // The backing fields are written directly rather than through their setters, which
                // is why each dependent property is raised by hand below.
                _generateVideoReferenceVideoPath = "";
                _generateVideoDurationSeconds = GoogleVeoDefaultDurationSeconds;
                OnPropertyChanged(nameof(GenerateVideoReferenceVideoPath));
                OnPropertyChanged(nameof(GenerateVideoDurationSeconds));
                OnPropertyChanged(nameof(IsGenerateVideoExtensionMode));
                OnPropertyChanged(nameof(IsGenerateVideoDurationEditable));
                OnPropertyChanged(nameof(GenerateVideoDurationOptions));
            }
            // Runs on every stored change, whether or not a video reference was cleared.
            NotifyGenerateVideoOptionsChanged();
        }
    }
    public string GenerateVideoReferenceVideoPath
    {
        get => _generateVideoReferenceVideoPath;
        set
        {
            var trimmed = value?.Trim() ?? "";
            // Captured before SetProperty overwrites the field, so the code below can tell when an
            // existing video reference has just been removed.
            var previousVideoReference = !string.IsNullOrWhiteSpace(_generateVideoReferenceVideoPath);
            if (!SetProperty(ref _generateVideoReferenceVideoPath, trimmed)) return;
            if (!string.IsNullOrWhiteSpace(trimmed))
            {
                // A new video reference drops any image reference, keeping the two modes
                // exclusive.
                if (!string.IsNullOrWhiteSpace(_generateVideoReferenceImagePath))
                {
                    _generateVideoReferenceImagePath = "";
                    OnPropertyChanged(nameof(GenerateVideoReferenceImagePath));
                }
                // Extension mode uses its fixed duration in place of any user choice.
                _generateVideoDurationSeconds = GoogleVeoExtensionDurationSeconds;
                OnPropertyChanged(nameof(GenerateVideoDurationSeconds));
            }
            else if (previousVideoReference)
            {
                // Removing a video reference restores the default duration; when no video was set
                // before, the duration is left as it was.
                _generateVideoDurationSeconds = GoogleVeoDefaultDurationSeconds;
                OnPropertyChanged(nameof(GenerateVideoDurationSeconds));
            }
            // The mode flag, duration editability and the duration option list all depend on
            // whether a video reference exists, so they are raised on every change.
            OnPropertyChanged(nameof(IsGenerateVideoExtensionMode));
            OnPropertyChanged(nameof(IsGenerateVideoDurationEditable));
            OnPropertyChanged(nameof(GenerateVideoDurationOptions));
            NotifyGenerateVideoOptionsChanged();
        }
    }
    public int GenerateVideoWidth
    {
        get => _generateVideoWidth > 0 ? _generateVideoWidth : Project.Canvas.Width;
        // Clamped to 120..7680, so 8000 stores 7680; a stored zero still falls back to the canvas
        // width in the getter.
        set { if (SetProperty(ref _generateVideoWidth, Math.Clamp(value, 120, 7680))) NotifyGenerateVideoOptionsChanged(); }
    }
    public int GenerateVideoHeight
    {
        get => _generateVideoHeight > 0 ? _generateVideoHeight : Project.Canvas.Height;
        // Same clamp as the width; until assigned, the canvas height is used.
        set { if (SetProperty(ref _generateVideoHeight, Math.Clamp(value, 120, 7680))) NotifyGenerateVideoOptionsChanged(); }
    }
    public int GenerateVideoDurationSeconds
    {
        // In extension mode the fixed extension duration is reported whatever the stored value;
        // otherwise the stored value is normalized against the current resolution.
        get => IsGenerateVideoExtensionMode ? GoogleVeoExtensionDurationSeconds : NormalizeGoogleVeoDuration(_generateVideoDurationSeconds, GenerateVideoResolution);
        // The setter stores the normalized value, so an unsupported duration is replaced before it
        // reaches the field, and notification happens only if that normalized value differs.
        set { var normalized = IsGenerateVideoExtensionMode ? GoogleVeoExtensionDurationSeconds : NormalizeGoogleVeoDuration(value, GenerateVideoResolution); if (SetProperty(ref _generateVideoDurationSeconds, normalized)) NotifyGenerateVideoOptionsChanged(); }
    }
    public string GenerateVideoResolution
    {
        get => NormalizeGoogleVeoResolution(_generateVideoResolution);
        // After a resolution change the duration is passed again through its own setter, so a
        // duration invalid at the new resolution is corrected and announced.
        set { if (SetProperty(ref _generateVideoResolution, NormalizeGoogleVeoResolution(value))) { GenerateVideoDurationSeconds = NormalizeGoogleVeoDuration(GenerateVideoDurationSeconds, _generateVideoResolution); NotifyGenerateVideoOptionsChanged(); } }
    }
    public string GenerateVideoModel
    {
        // A blank stored model reads as the default video model.
        get => string.IsNullOrWhiteSpace(_generateVideoModel) ? GoogleVeoDefaultModel : _generateVideoModel;
        set
        {
            // The incoming model is normalized first; option lists and labels are refreshed only
            // if the normalized model differs from the stored one.
            if (SetProperty(ref _generateVideoModel, NormalizeGoogleVeoModel(value))) NotifyGenerateVideoOptionsChanged();
        }
    }
    public IReadOnlyList<GoogleVeoModelOption> GenerateVideoModelOptions => VideoModelOptions();
    /// <summary>
    /// A model that lists no resolutions falls back to the default resolution list.
    /// </summary>
    public IReadOnlyList<string> GenerateVideoResolutionOptions => SelectedVideoModelOption().Resolutions.Count == 0 ? DefaultGoogleVeoResolutionOptions : SelectedVideoModelOption().Resolutions;
    /// <summary>
    /// Extension mode offers only the extension durations; otherwise the selected model's durations
    /// apply, or the defaults when it lists none.
    /// </summary>
    public IReadOnlyList<int> GenerateVideoDurationOptions => IsGenerateVideoExtensionMode ? GoogleVeoExtensionDurationOptions : (SelectedVideoModelOption().DurationsSeconds.Count == 0 ? DefaultGoogleVeoDurationOptions : SelectedVideoModelOption().DurationsSeconds);
    public bool IsGenerateVideoExtensionMode => !string.IsNullOrWhiteSpace(GenerateVideoReferenceVideoPath);
    public bool IsGenerateVideoDurationEditable => !IsGenerateVideoExtensionMode;
    /// <summary>
    /// The estimate is formatted with two decimals, so a cost of 1.2 reads "Estimated cost: $1.20
    /// USD"; extension mode prices the fixed extension duration instead of the chosen one.
    /// </summary>
    public string GenerateVideoEstimatedCostLabel => IsGenerateVideoExtensionMode
        ? $"Estimated cost: ${EstimateGoogleVeoCostUsd(GenerateVideoModel, GenerateVideoResolution, GoogleVeoExtensionDurationSeconds):0.00} USD (7s extension)"
        : $"Estimated cost: ${EstimateGoogleVeoCostUsd(GenerateVideoModel, GenerateVideoResolution, NormalizeGoogleVeoDuration(GenerateVideoDurationSeconds, GenerateVideoResolution)):0.00} USD";
    public string GenerateVideoResolutionLabel
    {
        get
        {
            // Aspect ratio and resolution come from the canvas options built for the current size
            // and resolution, so the label shows what the request would use.
            var canvas = BuildGoogleVeoCanvasOptions(GenerateVideoWidth, GenerateVideoHeight, GenerateVideoResolution);
            return $"{GenerateVideoWidth} x {GenerateVideoHeight}, {canvas.AspectRatio}, {canvas.Resolution}";
        }
    }
    public string GenerateMusicPrompt
    {
        get => _generateMusicPrompt;
        set => SetProperty(ref _generateMusicPrompt, value);
    }
    public string GenerateMusicStyle
    {
        get => _generateMusicStyle;
        set => SetProperty(ref _generateMusicStyle, value);
    }
    public string GenerateMusicTitle
    {
        get => _generateMusicTitle;
        set => SetProperty(ref _generateMusicTitle, value);
    }
    public string GenerateMusicModel
    {
        // A blank stored music model reads as the default, and blank input resets to it.
        get => string.IsNullOrWhiteSpace(_generateMusicModel) ? SunoDefaultModel : _generateMusicModel;
        set => SetProperty(ref _generateMusicModel, string.IsNullOrWhiteSpace(value) ? SunoDefaultModel : value.Trim());
    }
    public bool GenerateMusicInstrumental
    {
        get => _generateMusicInstrumental;
        set => SetProperty(ref _generateMusicInstrumental, value);
    }
    /// <summary>
    /// Uses the ids of the configured music models when there are any; otherwise a fixed list
    /// headed by the default model.
    /// </summary>
    public IReadOnlyList<string> GenerateMusicModelOptions => GenerationModels("music").Select(model => model.ModelId).ToList() is { Count: > 0 } modelIds
        ? modelIds
        : new[] { SunoDefaultModel, "V4_5", "V4_5PLUS", "V5", "V5_5", "V4" };
    /// <summary>
    /// Same rule for image models: configured ids first, else the default and scene image models.
    /// </summary>
    public IReadOnlyList<string> GenerateImageModelOptions => GenerationModels("image").Select(model => model.ModelId).ToList() is { Count: > 0 } imageModelIds
        ? imageModelIds
        : new[] { ModelsLabDefaultModel, ModelsLabSceneImageModel };
    /// <summary>
    /// A fixed label that does not depend on the chosen model, prompt or instrumental flag.
    /// </summary>
    public string GenerateMusicEstimatedCostLabel => "Estimated cost: 12 credits, 2 tracks";
    public string EmojiLottieCategoryFilter
    {
        get => _emojiLottieCategoryFilter;
        set
        {
            // Blank input or any casing of All is stored as lowercase "all", other values are
            // trimmed, and the emoji list is rebuilt only when the stored filter changes.
            var normalized = string.IsNullOrWhiteSpace(value) || value.Equals("All", StringComparison.OrdinalIgnoreCase) ? "all" : value.Trim();
            if (SetProperty(ref _emojiLottieCategoryFilter, normalized)) RefreshEmojiLotties();
        }
    }
    public string EffectVideoCategoryFilter
    {
        get => _effectVideoCategoryFilter;
        set
        {
            // Blank input or any casing of All is stored as "All", and the effect list refreshes
            // only when the filter changes.
            var normalized = string.IsNullOrWhiteSpace(value) || value.Equals("All", StringComparison.OrdinalIgnoreCase) ? "All" : value.Trim();
            if (SetProperty(ref _effectVideoCategoryFilter, normalized)) RefreshEffectVideos();
        }
    }
    public string TransitionShaderCategoryFilter
    {
        get => _transitionShaderCategoryFilter;
        set
        {
            // Same normalization as the effect filter, refreshing the transition list.
            var normalized = string.IsNullOrWhiteSpace(value) || value.Equals("All", StringComparison.OrdinalIgnoreCase) ? "All" : value.Trim();
            if (SetProperty(ref _transitionShaderCategoryFilter, normalized)) RefreshTransitionShaders();
        }
    }
    public string TimelineTransitionSearchQuery
    {
        get => _timelineTransitionSearchQuery;
        set
        {
            // The search text filters the same transition list as the category filter, so both
            // changes run the same refresh.
            if (SetProperty(ref _timelineTransitionSearchQuery, value)) RefreshTransitionShaders();
        }
    }
    public bool IsTimelineTransitionPickerOpen
    {
        get => _isTimelineTransitionPickerOpen;
        private set => SetProperty(ref _isTimelineTransitionPickerOpen, value);
    }
    public string LayerSearchQuery
    {
        get => _layerSearchQuery;
        set
        {
            // Each real change to the query rebuilds the layer tree to apply the filter.
            if (SetProperty(ref _layerSearchQuery, value)) RefreshLayerTree();
        }
    }
    public string TemplateCategory
    {
        get => _templateCategory;
        // The template list is rebuilt for the new category.
        set { if (SetProperty(ref _templateCategory, value)) RefreshTemplates(); }
    }
    public string ActiveScenesLibraryTab
    {
        get => _activeScenesLibraryTab;
        set
        {
            // Only "My Scenes" in any casing selects saved groups; every other value maps to the
            // bundled "Scenes" tab.
            var normalized = value.Equals("My Scenes", StringComparison.OrdinalIgnoreCase) ? "My Scenes" : "Scenes";
            if (!SetProperty(ref _activeScenesLibraryTab, normalized)) return;
            OnPropertyChanged(nameof(IsBuiltInScenesTabActive));
            OnPropertyChanged(nameof(IsMyScenesTabActive));
            OnPropertyChanged(nameof(SceneLibrarySummary));
            // The status line is updated after the tab flags and summary are raised, and only when
            // the tab actually changed.
            StatusMessage = normalized == "My Scenes" ? "Showing your globally saved reusable groups." : "Showing bundled reusable groups.";
        }
    }
    public bool IsBuiltInScenesTabActive => ActiveScenesLibraryTab.Equals("Scenes", StringComparison.OrdinalIgnoreCase);
    public bool IsMyScenesTabActive => ActiveScenesLibraryTab.Equals("My Scenes", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Counts the collection of whichever tab is active, e.g. 4 saved groups give "4 saved reusable
    /// group(s).".
    /// </summary>
    public string SceneLibrarySummary => IsMyScenesTabActive
        ? $"{MySceneGroups.Count} saved reusable group(s)."
        : $"{BuiltInSceneGroups.Count} bundled reusable group(s).";
    public bool IsRenameMySceneDialogOpen
    {
        get => _isRenameMySceneDialogOpen;
        private set => SetProperty(ref _isRenameMySceneDialogOpen, value);
    }
    public string MySceneRenameText
    {
        get => _mySceneRenameText;
        set => SetProperty(ref _mySceneRenameText, value);
    }
    public bool IsRenameMediaDialogOpen
    {
        get => _isRenameMediaDialogOpen;
        private set => SetProperty(ref _isRenameMediaDialogOpen, value);
    }
    public string MediaRenameText
    {
        get => _mediaRenameText;
        set => SetProperty(ref _mediaRenameText, value);
    }
    public string MediaRenameTitle
    {
        get => _mediaRenameTitle;
        private set => SetProperty(ref _mediaRenameTitle, value);
    }
    public string CaptionTranscriptText
    {
        get => _captionTranscriptText;
        set => SetProperty(ref _captionTranscriptText, value);
    }
    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }
    public bool IsSettingsSaving
    {
        get => _isSettingsSaving;
        private set => SetProperty(ref _isSettingsSaving, value);
    }
    public bool IsInspectorOpen
    {
        get => _isInspectorOpen;
        // The open state is also written into the project layout settings, so it is stored with
        // the project; this happens only on a real change.
        set { if (SetProperty(ref _isInspectorOpen, value)) Project.Settings.Layout.IsInspectorOpen = value; }
    }
    public StudioCategoryViewModel ActiveStudioCategory
    {
        get => _activeStudioCategory;
        private set
        {
            // Nothing below runs when the same category is chosen again, so re-selecting it does
            // not reload its library.
            if (!SetProperty(ref _activeStudioCategory, value)) return;
            // Selection marks are set by reference, so exactly the category instance passed in is
            // marked and all others are cleared.
            foreach (var category in StudioCategories)
                category.IsSelected = ReferenceEquals(category, value);
            OnPropertyChanged(nameof(StudioSelectionSummary));
            OnPropertyChanged(nameof(IsEmojiStudioCategoryActive));
            OnPropertyChanged(nameof(IsEffectsStudioCategoryActive));
            OnPropertyChanged(nameof(IsTransitionsStudioCategoryActive));
            OnPropertyChanged(nameof(EmojiLottieSummary));
            OnPropertyChanged(nameof(EffectVideoSummary));
            OnPropertyChanged(nameof(TransitionShaderSummary));
            OnPropertyChanged(nameof(RevealTransitionSummary));
            // Only the library for the newly active category is loaded and refreshed; the Ensure
            // call comes first so the refresh has data to filter.
            if (IsEmojiStudioCategoryActive)
            {
                EnsureEmojiLottieLibraryLoaded();
                RefreshEmojiLotties();
            }
            else if (IsEffectsStudioCategoryActive)
            {
                EnsureEffectVideoLibraryLoaded();
                RefreshEffectVideos();
            }
            else if (IsTransitionsStudioCategoryActive)
            {
                EnsureTransitionShaderLibraryLoaded();
                RefreshTransitionShaders();
            }
        }
    }
    public double ImportProgress
    {
        get => _importProgress;
        // Stored as given, with no clamping; whatever range the caller uses is passed straight to
        // the binding.
        set => SetProperty(ref _importProgress, value);
    }
}
