using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;
using Rentator.Rendering.Preview;

namespace Rentator.App.ViewModels;

/// <summary>Coordinates the Rentator editor workspaces, source media, timeline state and dialogs.</summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Module shown when no other editor workspace has been chosen; it must match the name of one
    /// of the navigation modules or nothing is selected.
    /// </summary>
    private const string DefaultEditorModule = "Studio";
    /// <summary>Metadata key containing the serialized drawable-effect recipe written by group Easy Edit.</summary>
    private const string GroupEasyEditMetadataKey = "rentator.easyEditProperties";
    /// <summary>Metadata key indicating that group Easy Edit wrote a solid fill.</summary>
    private const string EasyEditFillEnabledMetadataKey = "rentator.easyEdit.fillEnabled";
    /// <summary>Metadata key indicating that group Easy Edit wrote a solid border.</summary>
    private const string EasyEditBorderEnabledMetadataKey = "rentator.easyEdit.borderEnabled";
    /// <summary>Metadata key preserving the fill replaced by the most recent Easy Edit write.</summary>
    private const string EasyEditPreviousFillMetadataKey = "rentator.easyEdit.previousFill";
    /// <summary>Metadata key preserving the border replaced by the most recent Easy Edit write.</summary>
    private const string EasyEditPreviousBorderMetadataKey = "rentator.easyEdit.previousBorder";
    /// <summary>Stable identifier for the Google Veo editor generation provider.</summary>
    private const string GoogleVeoProviderId = "google-veo";
    /// <summary>Veo model selected when a local desktop configuration does not name one.</summary>
    private const string GoogleVeoDefaultModel = "gemini-omni-1.2-flash";
    /// <summary>Veo's documented default and Fast duration for a new generated clip.</summary>
    private const int GoogleVeoDefaultDurationSeconds = 4;
    /// <summary>Veo's documented maximum duration for standard and Fast video extension.</summary>
    private const int GoogleVeoExtensionDurationSeconds = 7;
    /// <summary>Metadata key storing short, editor-facing provider progress or error details.</summary>
    private const string GoogleVeoStatusMetadataKey = "rentator.googleVeo.status";
    /// <summary>Metadata key preserving the exact prompt submitted for recovery.</summary>
    private const string GoogleVeoPromptMetadataKey = "rentator.googleVeo.prompt";
    /// <summary>Metadata key preserving the recoverable long-running Google operation name.</summary>
    private const string GoogleVeoOperationMetadataKey = "rentator.googleVeo.operation";
    /// <summary>Metadata key preserving the submitted Veo generation mode.</summary>
    private const string GoogleVeoGenerationModeMetadataKey = "rentator.googleVeo.mode";
    /// <summary>Metadata key recording whether the one-time silent audio retry has been used.</summary>
    private const string GoogleVeoAudioRetryMetadataKey = "rentator.googleVeo.audioRetryAttempted";
    /// <summary>Metadata key preserving the exact Veo model submitted for a generated clip.</summary>
    private const string GoogleVeoModelMetadataKey = "rentator.googleVeo.model";
    /// <summary>Metadata key preserving the requested Veo web output aspect ratio.</summary>
    private const string GoogleVeoAspectRatioMetadataKey = "rentator.googleVeo.aspectRatio";
    /// <summary>Metadata key preserving the requested Veo output video resolution.</summary>
    private const string GoogleVeoResolutionMetadataKey = "rentator.googleVeo.resolution";
    /// <summary>Metadata key preserving the first-and-last-frame source image path.</summary>
    private const string GoogleVeoReferenceImagePathMetadataKey = "rentator.googleVeo.referenceImagePath";
    /// <summary>Metadata key preserving the extension source video path.</summary>
    private const string GoogleVeoReferenceVideoPathMetadataKey = "rentator.googleVeo.referenceVideoPath";
    /// <summary>Metadata key preserving the provider error that interrupted a video operation.</summary>
    private const string GoogleVeoErrorMetadataKey = "rentator.googleVeo.error";
    /// <summary>Metadata key preserving the provider content-filter reason.</summary>
    private const string GoogleVeoFilterReasonMetadataKey = "rentator.googleVeo.filterReason";
    /// <summary>Metadata key preserving elapsed time across editor reloads.</summary>
    private const string GoogleVeoElapsedSecondsMetadataKey = "rentator.googleVeo.elapsedSeconds";
    /// <summary>Metadata key preserving the selected bounded wait time.</summary>
    private const string GoogleVeoTimeoutSecondsMetadataKey = "rentator.googleVeo.timeoutSeconds";
    /// <summary>Stable identifier for the ModelsLab video and audio generation provider.</summary>
    private const string ModelsLabProviderId = "modelslab";
    /// <summary>ModelsLab's documented fast default model for still-image generation.</summary>
    private const string ModelsLabDefaultModel = "z-image-turbo";
    /// <summary>Default ModelsLab text-to-image model for Scene Generator base stills.</summary>
    private const string ModelsLabSceneImageModel = "flux";
    /// <summary>Default ModelsLab image-to-image model for Studio and Scene Generator image edits.</summary>
    private const string ModelsLabSceneReferenceModel = "flux-kontext-dev";
    /// <summary>Metadata key preserving a still job's editor-facing provider state.</summary>
    private const string ModelsLabStatusMetadataKey = "rentator.modelsLab.status";
    /// <summary>Metadata key preserving the prompt used to create or most recently regenerate a still.</summary>
    private const string ModelsLabPromptMetadataKey = "rentator.modelsLab.prompt";
    /// <summary>Metadata key preserving the ModelsLab model used for a still.</summary>
    private const string ModelsLabModelMetadataKey = "rentator.modelsLab.model";
    /// <summary>Metadata key preserving the exact bounded provider request that needs queue recovery.</summary>
    private const string ModelsLabErrorMetadataKey = "rentator.modelsLab.error";
    /// <summary>Metadata key preserving the accepted provider result URL.</summary>
    private const string ModelsLabOutputUrlMetadataKey = "rentator.modelsLab.outputUrl";
    /// <summary>Editor-visible provider status while Scene Generator's final alpha-preserved preview is rendered.</summary>
    private const string SceneGeneratorAlphaStatusMetadataKey = "rentator.sceneGenerator.alphaStatus";
    /// <summary>Metadata key identifying a purpose-built Scene Generator layer without changing its provider payload.</summary>
    private const string SceneGeneratorGenerationModeMetadataKey = "rentator.sceneGenerator.generationMode";
    /// <summary>Metadata key preserving the approved document text emphasized by a generated caption image.</summary>
    private const string SceneGeneratorCaptionMetadataKey = "rentator.sceneGenerator.caption";
    /// <summary>Metadata key preserving the structured visual review for a completed Scene Generator image.</summary>
    private const string SceneGeneratorSemanticReviewMetadataKey = "rentator.sceneGenerator.semanticReview";
    /// <summary>Stable identifier for the asynchronous Fish Audio voiceover provider.</summary>
    private const string FishAudioProviderId = "fish-audio";
    /// <summary>Starter Fish Audio voice used unless the user supplies a model identifier locally.</summary>
    private const string FishAudioDefaultVoiceId = "8b26da9579d2454c91467a4870896193";
    /// <summary>Metadata key preserving the editor-facing Fish Audio request state.</summary>
    private const string FishAudioStatusMetadataKey = "rentator.fishAudio.status";
    /// <summary>Metadata key preserving the exact text submitted to Fish Audio.</summary>
    private const string FishAudioTextMetadataKey = "rentator.fishAudio.text";
    /// <summary>Metadata key preserving the model used to create or regenerate a voiceover.</summary>
    private const string FishAudioVoiceIdMetadataKey = "rentator.fishAudio.voiceId";
    /// <summary>Metadata key preserving the last provider-recovery guidance for a voiceover.</summary>
    private const string FishAudioErrorMetadataKey = "rentator.fishAudio.error";
    /// <summary>Stable identifier for the music generation and editor layer provider.</summary>
    private const string SunoProviderId = "suno-api";
    /// <summary>Music model used when no model is selected.</summary>
    private const string SunoDefaultModel = "V4_5ALL";
    /// <summary>Metadata key preserving the job state.</summary>
    private const string SunoStatusMetadataKey = "rentator.suno.status";
    /// <summary>Metadata key preserving a prompt-mode request.</summary>
    private const string SunoPromptMetadataKey = "rentator.suno.prompt";
    /// <summary>Metadata key preserving a custom style.</summary>
    private const string SunoStyleMetadataKey = "rentator.suno.style";
    /// <summary>Metadata key preserving a generated or explicit title.</summary>
    private const string SunoTitleMetadataKey = "rentator.suno.title";
    /// <summary>Metadata key preserving the selected model.</summary>
    private const string SunoModelMetadataKey = "rentator.suno.model";
    /// <summary>Metadata key preserving provider task identity across reloads.</summary>
    private const string SunoTaskMetadataKey = "rentator.suno.taskId";
    /// <summary>Metadata key preserving recovery detail for a failed job.</summary>
    private const string SunoErrorMetadataKey = "rentator.suno.error";
    /// <summary>Metadata key preserving elapsed time across editor reloads.</summary>
    private const string SunoElapsedSecondsMetadataKey = "rentator.suno.elapsedSeconds";
    /// <summary>Stable identifier for the text generation desktop provider.</summary>
    private const string DeepSeekProviderId = "deepseek";
    /// <summary>DeepSeek's current lower-cost chat model used by default.</summary>
    private const string DeepSeekDefaultModel = "deepseek-v4-flash";

    /// <summary>Metadata key preserving the editor-facing catalog request state.</summary>
    private const string CatalogVideoStatusMetadataKey = "rentator.catalog.status";
    /// <summary>Metadata key preserving a catalog video's prompt metadata independently of locally edited text.</summary>
    private const string CatalogVideoPromptMetadataKey = "rentator.catalog.prompt";
    /// <summary>Metadata key preserving catalog request error details.</summary>
    private const string CatalogVideoErrorMetadataKey = "rentator.catalog.error";
    /// <summary>Matches the persisted 256-dimensional media embeddings used by the web gallery.</summary>
    private const int CatalogEmbeddingDimensions = 256;
    /// <summary>Pixel offset that centers a full timeline cell containing the transition affordance.</summary>
    private const double TimelineTransitionRowOffset = 44d;
    /// <summary>
    /// Caption side margin as a fraction of the output frame width; on a 1080-pixel-wide vertical
    /// frame, 0.030 leaves about 32 pixels on each side.
    /// </summary>
    private const double AiProjectCaptionVisualSideMarginRatio = 0.030d;
    /// <summary>
    /// Caption distance from the bottom edge as a fraction of frame height; on a 1920-pixel-tall
    /// frame, 0.16 places the caption block about 307 pixels above the bottom.
    /// </summary>
    private const double AiProjectCaptionVisualBottomMarginRatio = 0.16d;
    /// <summary>
    /// Scale factor applied to the caption text size in AI-prepared projects; 0.69 renders captions
    /// at roughly two thirds of their base size.
    /// </summary>
    private const double AiProjectCaptionScale = 0.69d;
    /// <summary>
    /// Caption outline width in pixels, not a ratio. Unlike the margins it does not scale with the
    /// frame size.
    /// </summary>
    private const double AiProjectCaptionOutlineThickness = 12d;
    /// <summary>Default project music level below the dedicated voice fields, including FishAudio clips.</summary>
    private const double AiProjectMusicTimelineVolume = 0.55d;

    /// <summary>Provides durable desktop project directories, atomic writes and meta.json schema migration.</summary>
    private readonly ProjectStorageService _projectStorage;
    /// <summary>Copies external editor imports into durable local workspace storage.</summary>
    private readonly MediaLibraryService _mediaLibrary;
    /// <summary>Produces bounded headless equivalents of visible preview frames.</summary>
    private readonly PreviewRenderService _previewRender;
    /// <summary>Decodes amplitude samples for waveform and synchronization presentation.</summary>
    private readonly WaveformService _waveformService;
    /// <summary>Captures native desktop video, microphone and GPU screen recordings.</summary>
    private readonly RecorderService _recorderService;
    /// <summary>Provides a durable vector interpretation for a doodle still.</summary>
    private readonly DoodlePreviewService _doodlePreview;
    /// <summary>Checks that preview sizing and export resources match the saved document.</summary>
    private readonly PreviewExportConsistencyService _consistency;
    /// <summary>Coordinates recording and extracting an editable voiceover source clip.</summary>
    private readonly VoiceoverWorkflowService _voiceoverWorkflow;
    /// <summary>Finds audio onsets used for lip synchronization candidates.</summary>
    private readonly LipsyncEngineService _lipsyncEngine;
    /// <summary>Generates, transcribes, caption-tunes and prepares vertical AI projects.</summary>
    private readonly AiAssistedToolService _aiTools;
    /// <summary>Runs bounded editor jobs independently from user interface commands.</summary>
    private readonly BackgroundRenderQueueService _renderQueue;
    /// <summary>Executes reversible editor commands and clears stale redo/undo branches.</summary>
    private readonly CommandHistoryService _commandHistory;
    /// <summary>Persists layouts, presets, shortcuts, speed preferences and marker navigation.</summary>
    private readonly WorkspaceCustomizationService _workspace;
    /// <summary>Removes disposable draft, render, cache and project garbage.</summary>
    private readonly CacheMaintenanceService _cacheMaintenance;
    /// <summary>Exposes curated local fonts, presets, transitions and welcome templates.</summary>
    private readonly PackageLibraryService _packageLibrary;
    /// <summary>Persists non-secret editor defaults such as confirmation dialogs.</summary>
    private readonly AppPreferencesService _preferencesService;
    /// <summary>Stores local and Project Manager credential provenance without serializing material values.</summary>
    private readonly ProviderCredentialReferenceService _credentialReferences;
    /// <summary>Shares a portal session captured by either the markerless or legacy login scenario across windows.</summary>
    private readonly DesktopPortalAuthService _portalAuthService;
    /// <summary>Holds a fresh local authorization before the UI layer writes project references.</summary>
    private readonly DesktopPortalCredentialCache _portalCredentialCache;
    /// <summary>Holds local-only manual credentials and project-defaults consumed by AI requests.</summary>
    private readonly DesktopGenerationConfigurationCache _generationConfigurationCache;
    /// <summary>Remote project loads and manual saves supply approved defaults while preferring local keys.</summary>
    private DesktopGenerationConfigurationResponse _generationConfiguration;
    /// <summary>Exchanges the local TikTok refresh token and publishes approved destinations.</summary>
    private readonly TikTokPublishingService _tikTokPublishing;
    /// <summary>Creates namespaced launch directories and captures startup errors.</summary>
    private readonly FirstLaunchService _firstLaunchService;
    /// <summary>Applies local first-start desktop settings and records installer plans.</summary>
    private readonly InstallerPlanningService _installerPlanning;
    /// <summary>Resolves Project Manager's local bringup URL and prevents duplicate automatic presentations.</summary>
    private readonly DesktopDiagnosticsService _desktopDiagnostics;
    /// <summary>
    /// Opens native open and save dialogs through an interface, so the view model does not depend
    /// directly on the WPF dialog classes.
    /// </summary>
    private readonly IFileDialogService _fileDialog;
    /// <summary>Switches native surfaces between dark graphite Editor and light Media Generator themes.</summary>
    private readonly IThemeService _themeService;
    /// <summary>Plays single timeline audio layers without restarting on every preview tick.</summary>
    private readonly TimelineAudioPlaybackService _timelineAudioPlayback;
    /// <summary>Steps Caption Sync text and voice slices using the editor clock only during active playback.</summary>
    private readonly DispatcherTimer _captionSyncPlaybackTimer;
    /// <summary>Autosaves a project with unsaved changes every Preferences.AutosaveIntervalSeconds, from startup to close.</summary>
    private readonly DispatcherTimer _autosaveTimer = new(DispatcherPriority.Background);
    /// <summary>Currently durable local root, or null before first launch setup.</summary>
    private ProjectLocation _projectLocation;
    /// <summary>Backing field for ActiveModule.</summary>
    private NavigationItemViewModel _activeModule;
    /// <summary>Metadata identifier being renamed while the custom dialog is open.</summary>
    private string _renamingMySceneId;
    /// <summary>Backing field for IsRenameMySceneDialogOpen.</summary>
    private bool _isRenameMySceneDialogOpen;
    /// <summary>Media asset being edited in the rename dialog.</summary>
    private MediaAsset _renamingMediaAsset;
    /// <summary>Folder path being renamed while the dialog is open.</summary>
    private string _renamingMediaFolder;
    /// <summary>Catalog whose folder metadata is typed into the dialog.</summary>
    private MediaCatalog _renamingMediaCatalog;
    /// <summary>Backing field for IsCreatingMediaFolder.</summary>
    private bool _isCreatingMediaFolder;
    /// <summary>Backing field for IsRenameMediaDialogOpen.</summary>
    private bool _isRenameMediaDialogOpen;
    /// <summary>The copy/cut session currently used by Studio and Media Gallery.</summary>
    private MediaAsset _mediaClipboardAsset;
    /// <summary>Backing field for GenerateMediaSelectedTabIndex.</summary>
    private int _generateMediaSelectedTabIndex;
    /// <summary>Backing field for GenerateImageWidth.</summary>
    private int _generateImageWidth;
    /// <summary>Backing field for GenerateImageHeight.</summary>
    private int _generateImageHeight;
    /// <summary>Backing field for IsGenerateVideoDialogOpen.</summary>
    private bool _isGenerateVideoDialogOpen;
    /// <summary>Backing field for GenerateVideoWidth.</summary>
    private int _generateVideoWidth;
    /// <summary>Backing field for GenerateVideoHeight.</summary>
    private int _generateVideoHeight;
    /// <summary>
    /// Number of catalog candidates shown to the user at one time for an AI project scene.
    /// </summary>
    private const int AiProjectCatalogCandidateBatchSize = 3;
    /// <summary>
    /// How far each further search widens the catalog query when the shown candidates run out. It
    /// is larger than the batch size, so one search can fill several batches. For example, a search
    /// limit of 12 gives four batches of 3 before the limit has to grow again.
    /// </summary>
    private const int AiProjectCatalogCandidateSearchStep = 12;
    /// <summary>
    /// Upper bound for the widened catalog search limit. At a step of 12 that is eight widenings
    /// (12, 24, … 96), after which no further candidates are requested.
    /// </summary>
    private const int AiProjectCatalogCandidateMaxSearchLimit = 96;
    /// <summary>Backing field for IsAiProjectComposerOpen.</summary>
    private bool _isAiProjectComposerOpen;
    /// <summary>Backing field for AiProjectComposerSelectedTabIndex.</summary>
    private int _aiProjectComposerSelectedTabIndex;
    /// <summary>Backing field for AiProjectPlanSectionIndex.</summary>
    private int _aiProjectPlanSectionIndex;
    /// <summary>Backing field for IsAiProjectPlanLoading.</summary>
    private bool _isAiProjectPlanLoading;
    /// <summary>Backing field for IsAiProjectMediaGenerating.</summary>
    private bool _isAiProjectMediaGenerating;
    /// <summary>Backing field for IsAiProjectMediaGenerationOptionsOpen.</summary>
    private bool _isAiProjectMediaGenerationOptionsOpen;
    /// <summary>Backing field for IsAiProjectNotificationOpen.</summary>
    private bool _isAiProjectNotificationOpen;
    /// <summary>Backing field for IsAiProjectAddConfirmationOpen.</summary>
    private bool _isAiProjectAddConfirmationOpen;

    /// <summary>Backing field for IsClearProjectConfirmationOpen.</summary>
    private bool _isClearProjectConfirmationOpen;

    /// <summary>Backing field for IsAiProjectSceneEditorOpen.</summary>
    private bool _isAiProjectSceneEditorOpen;
    /// <summary>Backing field for IsAiProjectMessageEditorOpen.</summary>
    private bool _isAiProjectMessageEditorOpen;
    /// <summary>Backing field for IsAiProjectCatalogCandidatesOpen.</summary>
    private bool _isAiProjectCatalogCandidatesOpen;
    /// <summary>Backing field for IsAiProjectCatalogCandidateLoading.</summary>
    private bool _isAiProjectCatalogCandidateLoading;
    /// <summary>Backing field for AiProjectClearExisting.</summary>
    private bool _aiProjectClearExisting;
    /// <summary>Backing field for AiProjectPlan.</summary>
    private AiProjectCompositionPlanViewModel _aiProjectPlan;
    /// <summary>Backing field for EditingAiProjectScene.</summary>
    private AiProjectScenePlanViewModel _editingAiProjectScene;
    /// <summary>Backing field for AiProjectCatalogCandidateScene.</summary>
    private AiProjectScenePlanViewModel _aiProjectCatalogCandidateScene;
    /// <summary>Catalog searched for the current visual candidate cursor.</summary>
    private MediaCatalog _aiProjectCatalogCandidateCatalog;
    /// <summary>Prompt searched for the current visual candidate cursor.</summary>
    private CatalogPromptSearchQuery _aiProjectCatalogCandidateQuery;
    /// <summary>True only after a semantic search has persisted a short-result exhaustion boundary.</summary>
    private bool _aiProjectCatalogCandidateExhausted;
    /// <summary>Backing field for EditingAiProjectMessage.</summary>
    private AiProjectMessagePlanViewModel _editingAiProjectMessage;
    /// <summary>Backing field for IsAiProjectVoicePickerOpen.</summary>
    private bool _isAiProjectVoicePickerOpen;
    /// <summary>Backing field for AiProjectPreviewAsset.</summary>
    private MediaAsset _aiProjectPreviewAsset;

    /// <summary>Backing field for IsSceneGeneratorOpen.</summary>
    private bool _isSceneGeneratorOpen;
    /// <summary>Backing field for Caption Sync overlay.</summary>
    private bool _isCaptionSynchronizationOpen;
    /// <summary>Backing field for Caption Sync playback.</summary>
    private bool _isCaptionSynchronizationPlaying;
    /// <summary>Backing field for Caption Sync position.</summary>
    private TimeSpan _captionSynchronizationPosition;
    /// <summary>Backing field for the editable Caption Sync slice.</summary>
    private CaptionSyncTextItem _activeCaptionSynchronizationText;
    /// <summary>Backing field for Caption Sync text selection.</summary>
    private bool _hasCaptionSynchronizationTextSelection;
    /// <summary>Backing field for Caption Sync audio selection.</summary>
    private bool _hasCaptionSynchronizationAudioSelection;

    /// <summary>Backing field for SceneGeneratorSelectedTabIndex.</summary>
    private int _sceneGeneratorSelectedTabIndex;
    /// <summary>Backing field for IsSceneGeneratorPlanLoading.</summary>
    private bool _isSceneGeneratorPlanLoading;
    /// <summary>Backing field for IsSceneGeneratorMediaGenerating.</summary>
    private bool _isSceneGeneratorMediaGenerating;
    /// <summary>Backing field for SceneGeneratorPlan.</summary>
    private SceneGeneratorPlanViewModel _sceneGeneratorPlan;
    /// <summary>Latches after the local alpha emoji manifest has been imported.</summary>
    private bool _isEmojiLottieLibraryLoaded;
    /// <summary>Tracks local transparent MOV import.</summary>
    private bool _isEffectVideoLibraryLoaded;
    /// <summary>Tracks Transition Shaders import.</summary>
    private bool _isTransitionShaderLibraryLoaded;
    /// <summary>Tracks Transition Packs manifest import.</summary>
    private bool _isRevealTransitionLibraryLoaded;

    /// <summary>Backing field for IsTimelineTransitionPickerOpen.</summary>
    private bool _isTimelineTransitionPickerOpen;
    /// <summary>Backing field for ActiveTimelineTransitionAffordance.</summary>
    private TimelineTransitionAffordanceViewModel _activeTimelineTransitionAffordance;
    /// <summary>Backing field for ActiveAnimationTransformBefore.</summary>
    private LayerPropertyAnimation _activeAnimationTransformBefore;
    /// <summary>Backing field for ActiveAnimationTransformOriginalLayer.</summary>
    private TransformSnapshot _activeAnimationTransformOriginalLayer;

    /// <summary>Backing field for MediaKindFilter.</summary>
    private AssetKind? _mediaKindFilter;
    /// <summary>Backing field for MediaFavoritesOnly.</summary>
    private bool _mediaFavoritesOnly;

    /// <summary>Backing field for IsTikTokConfigured.</summary>
    private bool _isTikTokConfigured;
    /// <summary>Backing field for IsTikTokConnected.</summary>
    private bool _isTikTokConnected;
    /// <summary>Backing field for IsTikTokBusy.</summary>
    private bool _isTikTokBusy;
    /// <summary>Backing field for Take-home link host consent.</summary>
    private bool _isRemoteGenerationNodeEnabled;
    /// <summary>Backing field for IsBusy.</summary>
    private bool _isBusy;
    /// <summary>Backing field for IsSettingsSaving.</summary>
    private bool _isSettingsSaving;
    /// <summary>Backing field for IsSettingsDialogOpen.</summary>
    private bool _isSettingsDialogOpen;
    /// <summary>Backing field for IsMediaGenerationErrorDialogOpen.</summary>
    private bool _isMediaGenerationErrorDialogOpen;
    /// <summary>Backing field for IsExportDialogOpen.</summary>
    private bool _isExportDialogOpen;
    /// <summary>Backing field for IsExportProcessing.</summary>
    private bool _isExportProcessing;
    /// <summary>Backing field for IsExportProgressVisible.</summary>
    private bool _isExportProgressVisible;
    /// <summary>Backing field for IsExportProgressCompleted.</summary>
    private bool _isExportProgressCompleted;
    /// <summary>Backing field for IsExportProgressFailed.</summary>
    private bool _isExportProgressFailed;
    /// <summary>Backing field for SelectedExportMotionRenderMethod.</summary>
    private ExportMotionRenderOption _selectedExportMotionRenderMethod;
    /// <summary>Backing field for ExportWidth.</summary>
    private int _exportWidth;
    /// <summary>Backing field for ExportHeight.</summary>
    private int _exportHeight;
    /// <summary>Backing field for IsSynchronizingExportSize.</summary>
    private bool _isSynchronizingExportSize;
    /// <summary>Backing field for ExportProgress.</summary>
    private double _exportProgress;
    /// <summary>Backing field for UploadExportToTikTok.</summary>
    private bool _uploadExportToTikTok;
    /// <summary>Backing field for ExportStartedAt.</summary>
    private DateTimeOffset? _exportStartedAt;
    /// <summary>Backing field for IsPublishDialogOpen.</summary>
    private bool _isPublishDialogOpen;
    /// <summary>Backing field for IsPublishProcessing.</summary>
    private bool _isPublishProcessing;
    /// <summary>Backing field for PublishProgress.</summary>
    private double _publishProgress;
    /// <summary>Backing field for IsPortalProjectDetailOpen.</summary>
    private bool _isPortalProjectDetailOpen;
    /// <summary>Backing field for IsPortalProjectsLoading.</summary>
    private bool _isPortalProjectsLoading;
    /// <summary>Backing field for SelectedPortalProject.</summary>
    private PortalProjectHomeItemViewModel _selectedPortalProject;
    /// <summary>Backing field for the selected studio media category.</summary>
    private StudioCategoryViewModel _activeStudioCategory;
    /// <summary>Backing field for TimelineDragPreviewClip.</summary>
    private TimelineClip _timelineDragPreviewClip;
    /// <summary>Backing field for TimelineDragPreviewTrackIndex.</summary>
    private int _timelineDragPreviewTrackIndex;
    /// <summary>Backing field for IsGroupEasyEditDialogOpen.</summary>
    private bool _isGroupEasyEditDialogOpen;
    /// <summary>Backing field for ImportProgress.</summary>
    private double _importProgress;
    /// <summary>Backing field for IsImporting.</summary>
    private bool _isImporting;
    /// <summary>Backing field for ImportCancellation.</summary>
    private System.Threading.CancellationTokenSource _importCancellation;
    /// <summary>Backing field for VoiceLibraryFavoritesOnly.</summary>
    private bool _voiceLibraryFavoritesOnly;
    /// <summary>Backing field for IsVoiceLibraryAddDialogOpen.</summary>
    private bool _isVoiceLibraryAddDialogOpen;
    /// <summary>Backing field for IsVoiceLibraryAdding.</summary>
    private bool _isVoiceLibraryAdding;
    /// <summary>Backing field for IsVoicePreviewTextDialogOpen.</summary>
    private bool _isVoicePreviewTextDialogOpen;
    /// <summary>Backing field for IsVoicePreviewGenerating.</summary>
    private bool _isVoicePreviewGenerating;
    /// <summary>Backing field for PendingVoicePreview.</summary>
    private VoiceLibraryItemViewModel _pendingVoicePreview;
    /// <summary>Backing field for VoicePreviewPlaybackRequest.</summary>
    private VoicePreviewPlaybackRequest _voicePreviewPlaybackRequest;
}
