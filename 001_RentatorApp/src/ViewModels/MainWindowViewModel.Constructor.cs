/*
 * Builds the starting state of the main editor view model. Field initializers run first and create
 * the locally owned services, the default blank project and the default values of every bindable
 * text, flag and list. The constructor body then works in a fixed order: store the injected
 * services, build the TikTok publishing service from the project storage root, wire the
 * caption-sync timer, the autosave tick and the filtered caption text view, apply the portal
 * session and start a credit refresh without awaiting it, and create a draft workspace for the
 * blank project. After that it builds the navigation modules, studio categories and motion phases,
 * selects the default module, and creates every command with its can-execute predicate.
 * RefreshCollections runs last, once all of that exists.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Net.Http;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;
using Rentator.Rendering.Preview;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// These helpers are created by field initializers, so they already exist when the constructor
    /// body starts, and each view model instance builds its own rather than receiving them through
    /// the constructor.
    /// </summary>
    private readonly EditorPerformanceProfiler _performanceProfiler = new();
    /// <summary>
    /// A new Stopwatch is stopped and reads zero elapsed time until Start is called.
    /// </summary>
    private readonly Stopwatch _captionSyncStopwatch = new();
    /// <summary>
    /// Initial and maximum count are both one, so only one caller can hold the gate at a time and
    /// any other caller waiting on it is held until Release is called.
    /// </summary>
    private readonly SemaphoreSlim _portalCreditMutationGate = new(1, 1);
    private readonly TemplateLibraryService _templateLibraryService = new();
    private readonly CanvasEditorService _canvasEditorService = new();
    private readonly LayerTreeService _layerTreeService = new();
    private readonly TransformToolService _transformToolService = new();
    private readonly TimelineEditingService _timelineEditingService = new();
    private readonly AnimationEngineService _animationEngineService = new();
    private readonly ObjectMotionEngineService _objectMotionEngineService = new();
    private readonly EmojiLottieLibraryService _emojiLottieLibraryService = new();
    private readonly EffectVideoLibraryService _effectVideoLibraryService = new();
    private readonly TransitionShaderLibraryService _transitionShaderLibraryService = new();
    private readonly RevealTransitionLibraryService _revealTransitionLibraryService = new();
    private readonly GlslTransitionPreviewRenderer _glslTransitionPreviewRenderer = new();
    private readonly TextEngineService _textEngineService = new();
    private readonly CaptionWorkflowService _captionWorkflowService = new();
    private readonly CharacterLibraryService _characterLibraryService = new();
    private readonly InspectorDrawerService _inspectorDrawerService = new();

    /// <summary>
    /// Field initializers run before the constructor body, so this blank project is the one passed
    /// to CreateDraftWorkspace in the constructor.
    /// </summary>
    private StudioProject _project = ProjectFactory.CreateBlankProject("Untitled Rentator Project");
    /// <summary>
    /// Empty until the constructor stores the folder returned by CreateDraftWorkspace for the
    /// initial blank project.
    /// </summary>
    private string _draftProjectFolder = "";
    private AppPreferences _preferences = DesktopExperienceCatalog.DefaultPreferences("");
    /// <summary>
    /// Starts from the reset state of the full catalog step list, which is the same state a reset
    /// produces.
    /// </summary>
    private OnboardingState _onboardingState = OnboardingWorkflow.Reset(DesktopExperienceCatalog.OnboardingSteps());
    private string _statusMessage = "Ready";
    private string _searchQuery = "";
    private string _layerSearchQuery = "";
    private string _templateCategory = "";
    private string _activeScenesLibraryTab = "My Scenes";
    private string _mySceneRenameText = "";
    private string _mediaRenameText = "";
    private string _mediaRenameTitle = "Rename media";
    private string _mediaScope = "Project";
    private string _mediaFolderFilter = "";
    private string _generateImagePrompt = "";
    /// <summary>
    /// The starting values of the image, audio, music and video generation fields come from default
    /// constants instead of literals, so changing a constant changes the dialog default too.
    /// </summary>
    private string _generateImageModel = ModelsLabDefaultModel;
    private string _generateAudioText = "";
    private string _generateAudioVoiceId = FishAudioDefaultVoiceId;
    private string _generateVideoPrompt = "";
    private string _generateVideoReferenceImagePath = "";
    private string _generateVideoReferenceVideoPath = "";
    private string _generateMusicPrompt = "";
    private string _generateMusicStyle = "";
    private string _generateMusicTitle = "";
    private string _generateMusicModel = SunoDefaultModel;
    /// <summary>
    /// Music generation starts in instrumental mode, with no lyrics expected unless the user turns
    /// this off.
    /// </summary>
    private bool _generateMusicInstrumental = true;
    /// <summary>
    /// Duration, resolution and model together form the starting video request: the duration
    /// constant in seconds, "720p", and the default model constant.
    /// </summary>
    private int _generateVideoDurationSeconds = GoogleVeoDefaultDurationSeconds;
    private string _generateVideoResolution = "720p";
    private string _generateVideoModel = GoogleVeoDefaultModel;
    private string _aiProjectPrompt = "";
    private bool _aiProjectGenerateMusic = true;
    private bool _aiProjectGenerateVideos = true;
    private bool _aiProjectGenerateAudio = true;
    private bool _aiProjectGenerateCoverImage = true;
    /// <summary>
    /// Uses the same default voice constant as the standalone audio generation field, so both
    /// pickers start on the same voice.
    /// </summary>
    private string _aiProjectAudioModelId = FishAudioDefaultVoiceId;
    private bool _aiProjectReplaceGeneratedMedia = true;
    /// <summary>
    /// Starting gap of half a second between AI project scenes, and a speech speed of 1.0.
    /// </summary>
    private double _aiProjectSceneGapSeconds = 0.5;
    private double _aiProjectSpeechSpeed = 1.0;
    private string _aiProjectNotificationTitle = "";
    private string _aiProjectNotificationMessage = "";
    /// <summary>
    /// The candidate search limit starts at one search step, which is the same constant used as the
    /// step size.
    /// </summary>
    private int _aiProjectCatalogCandidateSearchLimit = AiProjectCatalogCandidateSearchStep;
    private string _aiProjectMessageEditText = "";
    private string _aiProjectCatalogCandidateStatus = "";
    private string _aiProjectVoiceSearchQuery = "";
    private string _captionSynchronizationTextSearch = "";
    /// <summary>
    /// Both selection sets compare ids with OrdinalIgnoreCase, so "Clip1" and "clip1" count as one
    /// entry and adding the second returns false. The fields are readonly, so the set instances
    /// never change and only their contents are added or removed.
    /// </summary>
    private readonly HashSet<string> _captionSynchronizationSelectedTextClipIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _captionSynchronizationSelectedAudioClipIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Empty at start; kept next to the two selection sets above.
    /// </summary>
    private string _captionSynchronizationSelectionProjectId = "";
    private string _sceneGeneratorBrief = "";
    private string _sceneGeneratorPlanError = "";
    /// <summary>
    /// The three category filters start at "All".
    /// </summary>
    private string _emojiLottieCategoryFilter = "All";
    private string _effectVideoCategoryFilter = "All";
    private string _transitionShaderCategoryFilter = "All";
    private string _timelineTransitionSearchQuery = "";
    /// <summary>
    /// Each full library list starts as an empty collection expression and is replaced as a whole,
    /// since IReadOnlyList has no add or remove.
    /// </summary>
    private IReadOnlyList<EmojiLottieAsset> _allEmojiLotties = [];
    private IReadOnlyList<EffectVideoAsset> _allEffectVideos = [];
    private IReadOnlyList<TransitionShaderAsset> _allTransitionShaders = [];
    private IReadOnlyList<RevealTransitionAsset> _allRevealTransitions = [];
    private bool _timelineTransitionUsesOverlap = true;
    private string _activeAnimationTransformClipId = "";
    /// <summary>
    /// Uses the same case-insensitive comparer as the caption selection sets. Unlike them the field
    /// is not readonly, so the whole set can be swapped for a new instance.
    /// </summary>
    private HashSet<string> _activeGlslTransitionClipIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Default transcript shown in the caption editor before the user types anything.
    /// </summary>
    private string _captionTranscriptText = "Welcome to Rentator captions. Edit this transcript and split it on the timeline.";
    private string _settingsStatusMessage = "Settings changes are local until saved.";
    private string _tikTokConnectionStatus = "TikTok not configured.";
    private string _tikTokConnectionDetail = "Configure TikTok credentials in Rentator Portal to enable uploads.";
    private string _portalUserDisplayName = "Rentator user";
    private string _portalUserEmail = "";
    private string _portalUserInitials = "X";
    /// <summary>
    /// Placeholder balance, detail and tooltip texts. They stay in view until the portal credit
    /// refresh started by the constructor assigns new values.
    /// </summary>
    private string _portalCreditBalanceText = "Syncing credits";
    private string _portalCreditDetailText = "Rentator Portal balance";
    private string _portalCreditToolTip = "Syncing Rentator Portal credits.";
    /// <summary>
    /// The remote generation node starts reported as disabled, with a detail line telling the user
    /// how to enable it.
    /// </summary>
    private string _remoteGenerationNodeStatus = "Disabled";
    private string _remoteGenerationNodeDetail = "Enable this installation to accept jobs from Rentator Portal.";
    private string _sampleOutputPath = "";
    private string _supportBundlePath = "";
    private string _mediaGenerationErrorAssetName = "Generated media";
    private string _mediaGenerationErrorMessage = "";
    private string _exportKind = "Video";
    private string _exportVideoFormat = "MP4";
    private string _exportImageFormat = "PNG";
    private string _exportAudioFormat = "MP3";
    /// <summary>
    /// The starting quality label is one of the entries in ExportQualityOptions, and its 5 Mbps
    /// matches the 5.0 starting bitrate below.
    /// </summary>
    private string _exportQuality = "Standard (5 Mbps)";
    private double _exportBitrateMbps = 5.0;
    /// <summary>
    /// Written with double literals so the division gives 0.5625. With integer literals 9 / 16
    /// would be 0.
    /// </summary>
    private double _exportAspectRatio = 9.0 / 16.0;
    private string _exportProgressTitle = "Exporting project";
    private string _exportProgressStatus = "Preparing export...";
    private string _exportEstimatedRemaining = "Estimating remaining time...";
    private string _exportOutputPath = "";
    private string _exportOutputActionLabel = "Open output";
    private string _publishFilePath = "";
    private string _publishDestination = "TikTok";
    private string _publishCopyText = "";
    private string _publishStatusMessage = "Choose an MP4 and keep the copy ready for manual posting.";
    /// <summary>
    /// The inspector panel starts open and the home screen starts visible.
    /// </summary>
    private bool _isInspectorOpen = true;
    private bool _isHomeVisible = true;
    private string _portalProjectsStatus = "Loading Rentator Portal projects...";
    /// <summary>
    /// "In" matches the first MotionPhases entry built in the constructor, so the starting phase is
    /// one of the listed phases.
    /// </summary>
    private string _activeMotionPhase = "In";
    private string _activeMotionCategory = "Position";
    private List<string> _openGroupPath = new();
    private List<GroupEasyEditPropertyDefinition> _groupEasyEditDefinitions = new();
    private ProjectIntegrityReport _integrityReport = new();
    /// <summary>
    /// Draft avatar edited in the character tools, created with the factory defaults under the
    /// given name.
    /// </summary>
    private CharacterAvatar _draftAvatar = CharacterAvatarFactory.CreateDefault("Custom Host");
    private string _voiceoverScriptText = "Welcome to the Rentator desktop workflow.";
    private string _voiceoverCostLabel = "Manual/offline voiceover has no provider cost.";
    private string _aiPrompt = "Remove the background while preserving the subject edges.";
    /// <summary>
    /// The viewport starts on the pointer tool, and the canvas counts as the last surface where a
    /// selection was made.
    /// </summary>
    private string _activeViewportTool = "Pointer";
    private string _lastSelectionSurface = "Canvas";
    private string _voiceLibrarySearchQuery = "";
    /// <summary>
    /// Both voice gender filters start enabled, so the voice library starts unfiltered by gender.
    /// </summary>
    private bool _voiceLibraryMaleEnabled = true;
    private bool _voiceLibraryFemaleEnabled = true;
    private string _voiceLibraryNewVoiceId = "";
    private string _voicePreviewText = "This is a pronunciation example for this voice";

    /// <summary>
    /// Every collection here is get-only, so its instance is fixed for the life of the view model.
    /// Bindings follow changes through CollectionChanged, which means any update must change the
    /// contents of the same instance instead of assigning a new one.
    /// </summary>
    public ObservableCollection<StudioCategoryViewModel> FilteredStudioCategories { get; } = new();
    public ObservableCollection<EmojiLottieAssetViewModel> EmojiLotties { get; } = new();
    public ObservableCollection<string> EmojiLottieCategories { get; } = new();
    public ObservableCollection<EffectVideoAssetViewModel> EffectVideos { get; } = new();
    public ObservableCollection<EffectVideoCategoryViewModel> EffectVideoCategories { get; } = new();
    public ObservableCollection<TransitionShaderAssetViewModel> TransitionShaders { get; } = new();
    public ObservableCollection<RevealTransitionAssetViewModel> RevealTransitions { get; } = new();
    public ObservableCollection<string> TransitionShaderCategories { get; } = new();
    public ObservableCollection<MediaAsset> MediaAssets { get; } = new();
    public ObservableCollection<string> MediaFolders { get; } = new();
    public ObservableCollection<MediaBrowserItemViewModel> MediaBrowserItems { get; } = new();
    public ObservableCollection<MediaCatalog> MediaCatalogs { get; } = new();
    public ObservableCollection<VoiceLibraryItemViewModel> VoiceLibraryItems { get; } = new();
    public ObservableCollection<VoiceLibraryItemViewModel> AiProjectVoicePickerItems { get; } = new();
    public ObservableCollection<AiProjectVoiceChoiceViewModel> AiProjectSceneVoiceOptions { get; } = new();
    public ObservableCollection<AiProjectCatalogCandidateViewModel> AiProjectCatalogCandidates { get; } = new();
    public ObservableCollection<TemplatePackage> TemplatePackages { get; } = new();
    public ObservableCollection<ReusableGroupTemplate> BuiltInSceneGroups { get; } = new();
    public ObservableCollection<ReusableGroupTemplate> MySceneGroups { get; } = new();
    public ObservableCollection<Layer> ActiveLayers { get; } = new();
    public ObservableCollection<LayerPreviewViewModel> ActiveLayerPreviews { get; } = new();
    public ObservableCollection<AudioPlaybackPreviewViewModel> ActiveAudioPreviews { get; } = new();
    public ObservableCollection<LayerTreeNode> LayerTreeNodes { get; } = new();
    public ObservableCollection<GroupEasyEditPropertyViewModel> GroupEasyEditProperties { get; } = new();
    public ObservableCollection<GroupEasyEditPropertyViewModel> GroupEasyEditDialogProperties { get; } = new();
    public ObservableCollection<TimelineTrack> TimelineTracks { get; } = new();
    public ObservableCollection<TimelineTransitionAffordanceViewModel> TimelineTransitionAffordances { get; } = new();
    public ObservableCollection<TimelineTransitionPreviewViewModel> ActiveTimelineTransitionPreviews { get; } = new();
    public ObservableCollection<AnimationPreset> AnimationPresets { get; } = new();
    public ObservableCollection<MotionCategoryViewModel> MotionCategories { get; } = new();
    public ObservableCollection<MotionPresetViewModel> MotionPresets { get; } = new();
    public ObservableCollection<TextStylePreset> TextStylePresets { get; } = new();
    public ObservableCollection<CaptionTrackDocument> CaptionDocuments { get; } = new();
    public ObservableCollection<CaptionSegment> CaptionSegments { get; } = new();
    public ObservableCollection<CaptionStylePreset> CaptionStylePresets { get; } = new();
    public ObservableCollection<CharacterAssetPackage> CharacterPackages { get; } = new();
    public ObservableCollection<CharacterActionDefinition> CharacterActions { get; } = new();
    public ObservableCollection<InspectorValidationMessage> InspectorValidationMessages { get; } = new();
    public ObservableCollection<CharacterAvatar> Characters { get; } = new();
    public ObservableCollection<EffectInstance> EffectPresets { get; } = new();
    public ObservableCollection<TransitionInstance> TransitionPresets { get; } = new();
    public ObservableCollection<AudioClipState> AudioClips { get; } = new();
    public ObservableCollection<VoiceoverProviderDefinition> VoiceoverProviders { get; } = new();
    public ObservableCollection<VoiceoverSegment> VoiceoverSegments { get; } = new();
    public ObservableCollection<LipsyncAssignment> LipsyncAssignments { get; } = new();
    public ObservableCollection<AiToolDefinition> AiToolDefinitions { get; } = new();
    public ObservableCollection<AiAssistRequest> AiAssistRequests { get; } = new();
    public ObservableCollection<PerformanceScenarioResult> PerformanceScenarioResults { get; } = new();
    public ObservableCollection<ExportQualityProfile> ExportProfiles { get; } = new();
    public ObservableCollection<SocialPlatformPreset> SocialPresets { get; } = new();
    public ObservableCollection<ProjectVariant> Variants { get; } = new();
    public ObservableCollection<RenderQueueItem> RenderQueueItems { get; } = new();
    public ObservableCollection<EditorCommandEntry> UndoStack { get; } = new();
    public ObservableCollection<EditorCommandEntry> RedoStack { get; } = new();
    public ObservableCollection<ShortcutBinding> ShortcutBindings { get; } = new();
    public ObservableCollection<ShortcutConflict> ShortcutConflicts { get; } = new();
    public ObservableCollection<AssetPackageManifest> AssetPackages { get; } = new();
    public ObservableCollection<string> Diagnostics { get; } = new();
    public ObservableCollection<string> RecentProjects { get; } = new();
    public ObservableCollection<RecentProjectHomeItemViewModel> HomeRecentProjects { get; } = new();
    public ObservableCollection<PortalProjectHomeItemViewModel> HomePortalProjects { get; } = new();
    public ObservableCollection<OnboardingStep> OnboardingSteps { get; } = new();
    public ObservableCollection<SampleWorkflow> SampleWorkflows { get; } = new();
    public ObservableCollection<ContextualTip> ContextualTips { get; } = new();
    public ObservableCollection<ProviderPreference> ProviderPreferences { get; } = new();
    public ObservableCollection<MicroInteractionRule> PolishRules { get; } = new();
    public ObservableCollection<VisualQaCheck> VisualQaChecks { get; } = new();
    public ObservableCollection<FirstLaunchCheck> FirstLaunchChecks { get; } = new();
    public ObservableCollection<PrerequisitePlan> InstallerPrerequisites { get; } = new();
    public ObservableCollection<string> SupportBundleEntries { get; } = new();
    public ObservableCollection<ProjectSnapshot> Snapshots { get; } = new();
    public ObservableCollection<ProjectIntegrityFinding> IntegrityFindings { get; } = new();
    /// <summary>
    /// Fixed font family names offered to text layers. As arrays exposed through IReadOnlyList,
    /// their order and length are set here.
    /// </summary>
    public IReadOnlyList<string> TextFontFamilyOptions { get; } = new[]
    {
        "Segoe UI",
        "Segoe UI Semibold",
        "Segoe UI Black",
        "Arial",
        "Arial Black",
        "Archivo Black",
        "Georgia",
        "Impact",
        "Verdana"
    };
    public IReadOnlyList<string> TextFontWeightOptions { get; } = new[] { "Regular", "SemiBold", "Bold", "Black" };
    public IReadOnlyList<string> TextAlignmentOptions { get; } = new[] { "Left", "Center", "Right" };
    public IReadOnlyList<string> TextVerticalAlignmentOptions { get; } = new[] { "Top", "Middle", "Bottom" };
    public IReadOnlyList<string> TextCaseOptions { get; } = new[] { "Normal", "Uppercase", "Lowercase", "Title case" };
    /// <summary>
    /// The labels embed their bitrates, and "Custom" is the only entry without one.
    /// </summary>
    public IReadOnlyList<string> ExportQualityOptions { get; } = new[] { "Low (4 Mbps)", "Standard (5 Mbps)", "High (8 Mbps)", "Custom" };
    /// <summary>
    /// Four render methods, each with an enum value, a display name and a description shown to the
    /// user.
    /// </summary>
    public IReadOnlyList<ExportMotionRenderOption> ExportMotionRenderMethods { get; } = new[]
    {
        new ExportMotionRenderOption(
            MotionRenderMethod.Standard,
            "Standard",
            "Compone el canvas directamente por frames y muestra su avance."),
        new ExportMotionRenderOption(
            MotionRenderMethod.Rgb,
            "RGB / RGBA",
            "Compone las animaciones con precisión de color RGB."),
        new ExportMotionRenderOption(
            MotionRenderMethod.Yuv444,
            "YUV 4:4:4",
            "Evita el submuestreo de croma durante la composición."),
        new ExportMotionRenderOption(
            MotionRenderMethod.PixelPreciseFrames,
            "Trayectoria por frame",
            "Alinea el movimiento a una trayectoria de píxeles estable por frame.")
    };
    /// <summary>
    /// The only destination listed is "TikTok", which matches the starting value of
    /// _publishDestination.
    /// </summary>
    public IReadOnlyList<string> PublishDestinationOptions { get; } = new[] { "TikTok" };
    public ObservableCollection<CaptionSyncAudioItem> CaptionSynchronizationAudios { get; } = new();
    /// <summary>
    /// Not bound directly for display. The constructor wraps it in its default collection view with
    /// a visibility filter.
    /// </summary>
    public ObservableCollection<CaptionSyncTextItem> CaptionSynchronizationTexts { get; } = new();

    /// <summary>
    /// The four portal-related parameters are optional and default to null. The constructor passes
    /// them on as they are, and the session falls back to the auth service's current session when
    /// no session is given.
    /// </summary>
    public MainWindowViewModel(
        ProjectStorageService projectStorage,
        MediaLibraryService mediaLibrary,
        PreviewRenderService previewRender,
        WaveformService waveformService,
        RecorderService recorderService,
        DoodlePreviewService doodlePreview,
        PreviewExportConsistencyService consistency,
        VoiceoverWorkflowService voiceoverWorkflow,
        LipsyncEngineService lipsyncEngine,
        AiAssistedToolService aiTools,
        BackgroundRenderQueueService renderQueue,
        CommandHistoryService commandHistory,
        WorkspaceCustomizationService workspace,
        CacheMaintenanceService cacheMaintenance,
        PackageLibraryService packageLibrary,
        AppPreferencesService preferencesService,
        ProviderCredentialReferenceService credentialReferences,
        FirstLaunchService firstLaunchService,
        InstallerPlanningService installerPlanning,
        DesktopDiagnosticsService desktopDiagnostics,
        IFileDialogService fileDialog,
        IThemeService themeService,
        TimelineAudioPlaybackService timelineAudioPlayback,
        DesktopPortalAuthService? portalAuthService = null,
        DesktopPortalCredentialCache? portalCredentialCache = null,
        DesktopGenerationConfigurationCache? generationConfigurationCache = null,
        DesktopPortalSession? portalSession = null)
    {
        // Services are stored first because later steps read them right away: _projectStorage
        // feeds the TikTok service root and the draft workspace call, and _portalAuthService
        // supplies the fallback session.
        _projectStorage = projectStorage;
        _mediaLibrary = mediaLibrary;
        _previewRender = previewRender;
        _waveformService = waveformService;
        _recorderService = recorderService;
        _doodlePreview = doodlePreview;
        _consistency = consistency;
        _voiceoverWorkflow = voiceoverWorkflow;
        _lipsyncEngine = lipsyncEngine;
        _aiTools = aiTools;
        _renderQueue = renderQueue;
        _commandHistory = commandHistory;
        _workspace = workspace;
        _cacheMaintenance = cacheMaintenance;
        _packageLibrary = packageLibrary;
        _preferencesService = preferencesService;
        _credentialReferences = credentialReferences;
        _portalAuthService = portalAuthService;
        _portalCredentialCache = portalCredentialCache;
        _generationConfigurationCache = generationConfigurationCache;
        // The configuration resolver is passed as a method group, which creates a delegate bound
        // to this view model instance. The service therefore reaches TikTok configuration through
        // this view model's portal lookup.
        _tikTokPublishing = new TikTokPublishingService(
            _projectStorage.AppDataRoot,
            null,
            AppContext.BaseDirectory,
            ResolveTikTokConfigurationFromPortalAsync);
        _firstLaunchService = firstLaunchService;
        _installerPlanning = installerPlanning;
        _desktopDiagnostics = desktopDiagnostics;
        _fileDialog = fileDialog;
        _themeService = themeService;
        _timelineAudioPlayback = timelineAudioPlayback;
        // A DispatcherTimer does not tick until it is started, so creating it here schedules
        // nothing. At 35 ms it would fire about 28 times per second (1000 / 35 ≈ 28.6), at
        // Background priority on the dispatcher thread.
        _captionSyncPlaybackTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(35)
        };
        // The handler is attached while the timer is still stopped, so it is in place before the
        // first tick can happen.
        _captionSyncPlaybackTimer.Tick += CaptionSynchronizationPlaybackTimerTick;
        // Only the Tick handler of the autosave timer is attached here. This constructor sets
        // neither its interval nor starts it.
        _autosaveTimer.Tick += AutosaveTimerTick;
        // GetDefaultView returns the view that WPF bindings to this collection use, so the filter
        // set on it affects what the caption text list shows. The filter runs for each item when
        // the view is refreshed, and also when items are added.
        CaptionSynchronizationTextView = CollectionViewSource.GetDefaultView(CaptionSynchronizationTexts);
        CaptionSynchronizationTextView.Filter = IsCaptionSynchronizationTextVisible;
        // With no session passed in, this falls back to the auth service's current session. If
        // there is no auth service either, ApplyPortalSession receives null.
        ApplyPortalSession(portalSession ?? _portalAuthService?.CurrentSession);
        // The task is discarded on purpose, so the constructor does not wait for the credit
        // refresh, and any exception inside it does not reach this caller.
        _ = RefreshPortalCreditsAsync();
        // Runs after the field initializers have created the blank project, so the draft workspace
        // is created for that project and its folder is kept.
        _draftProjectFolder = _projectStorage.CreateDraftWorkspace(_project);

        // Nine modules are listed. The first uses DefaultEditorModule as its title, which the
        // lookup further down searches for.
        Modules = new ObservableCollection<NavigationItemViewModel>
        {
            new(DefaultEditorModule, "FaStudio", "Elements, animated presets and visual building blocks"),
            new("Media", "FaMedia", "Project and global media library"),
            new("Media catalogs", "FaFolder", "Global analyzed video moment catalogs"),
            new("Reveal / Conceal", "FaTransitions", "Reveal and conceal luma matte transitions"),
            new("Scenes", "FaTemplates", "Reusable groups and scene components"),
            new("Quick tools", "FaBolt", "AI assist requests, canvas presets, batch export and workspace commands"),
            new("Onboarding", "FaLightbulb", "Guided first steps and sample projects"),
            new("Voices", "FaAudio", "Manage global narration voices"),
            new("Settings", "FaSettings", "Preferences, privacy and providers")
        };
        // FirstOrDefault gives null when there are no categories, so ActiveStudioCategory may
        // start as null. The refresh runs after both assignments so it sees the chosen category.
        StudioCategories = CreateStudioCategories();
        ActiveStudioCategory = StudioCategories.FirstOrDefault();
        RefreshStudioCategories();
        // Three phases, with "In" first. This matches the starting _activeMotionPhase value.
        MotionPhases = new ObservableCollection<MotionPhaseViewModel>
        {
            new("In", "Entrance motion"),
            new("Out", "Exit motion"),
            new("Loop", "Repeating motion")
        };
        // Runs after MotionPhases exists, so the browser is built with the phase list already in
        // place.
        RefreshMotionBrowser();
        // If the lookup returns null, Modules.First() is used. It cannot throw here because the
        // list was filled with nine items above.
        ActiveModule = FindModuleByTitleOrAlias(DefaultEditorModule) ?? Modules.First();
        // Async commands wrap the Task-returning methods, while RelayCommand wraps synchronous
        // ones. Each predicate decides whether its command is enabled for the parameter it
        // receives.
        NewProjectCommand = new AsyncRelayCommand(NewProjectAsync);
        OpenProjectCommand = new AsyncRelayCommand(OpenProjectAsync);
        OpenClearProjectConfirmationCommand = new RelayCommand(() => IsClearProjectConfirmationOpen = true);
        ConfirmClearProjectCommand = new RelayCommand(ConfirmClearProject);
        CancelClearProjectCommand = new RelayCommand(() => IsClearProjectConfirmationOpen = false);
        ShowHomeCommand = new RelayCommand(ShowHome);
        // The extended property pattern matches only a home item whose ProjectPath is non-null
        // with length above zero. An item with ProjectPath "" or null leaves the command disabled.
        OpenRecentProjectCommand = new AsyncRelayCommand(OpenRecentProjectAsync, parameter => parameter is RecentProjectHomeItemViewModel { ProjectPath.Length: > 0 });
        RefreshPortalProjectsCommand = new AsyncRelayCommand(RefreshPortalProjectsAsync);
        OpenPortalProjectCommand = new RelayCommand(OpenPortalProject, parameter => parameter is PortalProjectHomeItemViewModel);
        ClosePortalProjectCommand = new RelayCommand(ClosePortalProject);
        ImportPortalProjectCommand = new AsyncRelayCommand(ImportPortalProjectAsync);
        SaveProjectCommand = new AsyncRelayCommand(SaveProjectAsync);
        SaveAsProjectCommand = new AsyncRelayCommand(SaveAsProjectAsync);
        ArchiveProjectCommand = new AsyncRelayCommand(ArchiveProjectAsync);
        CreateSnapshotCommand = new AsyncRelayCommand(CreateSnapshotAsync);
        RestoreLatestSnapshotCommand = new AsyncRelayCommand(RestoreLatestSnapshotAsync);
        DiagnoseProjectCommand = new RelayCommand(DiagnoseProject);
        DuplicateProjectCommand = new AsyncRelayCommand(DuplicateProjectAsync);
        RecoverProjectCommand = new AsyncRelayCommand(RecoverProjectAsync);
        ImportMediaCommand = new AsyncRelayCommand(ImportMediaAsync);
        // Cancel is only enabled while an import is running.
        CancelImportCommand = new RelayCommand(CancelImport, () => IsImporting);
        OpenGenerateVideoDialogCommand = new RelayCommand(OpenGenerateVideoDialog);
        BrowseGenerateVideoReferenceImageCommand = new RelayCommand(BrowseGenerateVideoReferenceImage);
        BrowseGenerateVideoReferenceVideoCommand = new RelayCommand(BrowseGenerateVideoReferenceVideo);
        ConfirmGenerateVideoCommand = new AsyncRelayCommand(ConfirmGenerateVideoAsync);
        CancelGenerateVideoCommand = new RelayCommand(() => IsGenerateVideoDialogOpen = false);
        OpenVoiceLibraryAddDialogCommand = new RelayCommand(OpenVoiceLibraryAddDialog);
        // Enabled only when the add dialog is open, no add is in progress, and the voice id has
        // some non-whitespace text. An id of "   " keeps it disabled.
        ConfirmVoiceLibraryAddCommand = new AsyncRelayCommand(
            ConfirmVoiceLibraryAddAsync,
            () => IsVoiceLibraryAddDialogOpen && !IsVoiceLibraryAdding && !string.IsNullOrWhiteSpace(VoiceLibraryNewVoiceId));
        CancelVoiceLibraryAddCommand = new RelayCommand(CancelVoiceLibraryAdd);
        ToggleVoiceLibraryFavoritesCommand = new RelayCommand(ToggleVoiceLibraryFavorites);
        ToggleVoiceLibraryMaleCommand = new RelayCommand(ToggleVoiceLibraryMale);
        ToggleVoiceLibraryFemaleCommand = new RelayCommand(ToggleVoiceLibraryFemale);
        ToggleVoiceLibraryFavoriteCommand = new RelayCommand(ToggleVoiceLibraryFavorite, parameter => parameter is VoiceLibraryItemViewModel);
        RemoveVoiceLibraryVoiceCommand = new RelayCommand(RemoveVoiceLibraryVoice, parameter => parameter is VoiceLibraryItemViewModel);
        CopyVoiceLibraryModelIdCommand = new RelayCommand(CopyVoiceLibraryModelId, parameter => parameter is VoiceLibraryItemViewModel);
        // Both preview commands need a voice item and are disabled while any preview is
        // generating, so a second preview cannot start during one.
        PlayVoiceLibraryPreviewCommand = new AsyncRelayCommand(PlayVoiceLibraryPreviewAsync, parameter => parameter is VoiceLibraryItemViewModel && !IsVoicePreviewGenerating);
        RegenerateVoiceLibraryPreviewCommand = new RelayCommand(OpenVoicePreviewTextDialog, parameter => parameter is VoiceLibraryItemViewModel && !IsVoicePreviewGenerating);
        // Confirming also needs a pending preview target and non-blank preview text, because the
        // dialog only edits text for a preview that was already chosen.
        ConfirmVoicePreviewTextCommand = new AsyncRelayCommand(
            ConfirmVoicePreviewTextAsync,
            () => IsVoicePreviewTextDialogOpen && !IsVoicePreviewGenerating && _pendingVoicePreview is not null && !string.IsNullOrWhiteSpace(VoicePreviewText));
        CancelVoicePreviewTextCommand = new RelayCommand(CancelVoicePreviewText);
        // The voice picker opens only when there is an AI project plan and that plan can be
        // edited.
        OpenAiProjectVoicePickerCommand = new RelayCommand(OpenAiProjectVoicePicker, () => AiProjectPlan is not null && IsAiProjectPlanEditable);
        CloseAiProjectVoicePickerCommand = new RelayCommand(CloseAiProjectVoicePicker);
        AddAiProjectVoiceCommand = new RelayCommand(AddAiProjectVoice, CanAddAiProjectVoice);
        RemoveAiProjectVoiceCommand = new RelayCommand(RemoveAiProjectVoice, CanRemoveAiProjectVoice);
        // Takes a voice plan item instead of a library item, and is blocked by the same generating
        // flag as the library preview commands.
        PlayAiProjectPlanVoicePreviewCommand = new AsyncRelayCommand(
            PlayAiProjectPlanVoicePreviewAsync,
            parameter => parameter is AiProjectVoicePlanViewModel && !IsVoicePreviewGenerating);
        CloseSettingsDialogCommand = new RelayCommand(() => IsSettingsDialogOpen = false);
        OpenMcpConnectionCommand = new RelayCommand(OpenMcpConnection);
        // While an export is processing, confirm, cancel, closing the progress view and browsing
        // for output are all disabled, so the dialog cannot close or change target mid-export.
        ConfirmExportCommand = new AsyncRelayCommand(ConfirmExportAsync, () => IsExportDialogOpen && !IsExportProcessing);
        CancelExportCommand = new RelayCommand(CloseExportDialog, () => !IsExportProcessing);
        CloseExportProgressCommand = new RelayCommand(CloseExportProgress, () => !IsExportProcessing);
        BrowseExportOutputCommand = new RelayCommand(BrowseExportOutput, () => IsExportDialogOpen && !IsExportProcessing);
        // Opening the output depends on HasSelectedExportOutput, while opening the folder only
        // needs HasExportOutput, so the two can be enabled independently.
        OpenExportOutputCommand = new RelayCommand(OpenExportOutput, () => HasSelectedExportOutput);
        OpenExportOutputFolderCommand = new RelayCommand(OpenExportOutputFolder, () => HasExportOutput);
        // The parameter is ignored. Only the processing state decides whether the export kind can
        // change.
        SelectExportKindCommand = new RelayCommand(SelectExportKind, _ => !IsExportProcessing);
        // Publishing cannot open while an export or a publish is running.
        OpenPublishDialogCommand = new RelayCommand(OpenPublishDialog, () => !IsExportProcessing && !IsPublishProcessing);
        CancelPublishCommand = new RelayCommand(ClosePublishDialog, () => !IsPublishProcessing);
        BrowsePublishFileCommand = new RelayCommand(BrowsePublishFile, () => !IsPublishProcessing);
        // Copies the current publish text with a label for the status message, and is disabled
        // while that text is null, empty or whitespace.
        CopyPublishCopyCommand = new RelayCommand(() => CopyTextToClipboard(PublishCopyText, "publish copy"), () => !string.IsNullOrWhiteSpace(PublishCopyText));
        ConfirmPublishCommand = new AsyncRelayCommand(ConfirmPublishAsync, () => CanConfirmPublish);
        // Needs a media asset that IsMediaAssetReadyForCanvas accepts. Any other parameter,
        // including null, leaves it disabled.
        AddSelectedMediaToCanvasCommand = new RelayCommand(AddSelectedMediaToCanvas, parameter => parameter is MediaAsset media && IsMediaAssetReadyForCanvas(media));
        // Disabled when the asset is already in the folder being viewed, compared ignoring case.
        // For example, if normalization gives "Clips" and the filter is "clips", the command is
        // disabled.
        MoveMediaToActiveFolderCommand = new RelayCommand(MoveMediaToActiveFolder, parameter => parameter is MediaAsset asset && !string.Equals(NormalizeMediaFolderPath(asset.Folder), MediaFolderFilter, StringComparison.OrdinalIgnoreCase));
        PreviewMediaAssetCommand = new RelayCommand(PreviewMediaAsset, parameter => parameter is MediaAsset media && CanPreviewMediaAsset(media));
        CopyMediaPathCommand = new RelayCommand(CopyMediaPath, parameter => parameter is MediaAsset media && CanCopyMediaPath(media));
        CutMediaCommand = new RelayCommand(CutMedia, parameter => parameter is MediaAsset media && IsActiveMediaAsset(media));
        // The paste predicate is passed as a method group, so CanPasteMediaIntoFolder receives the
        // same parameter as the paste action.
        PasteMediaIntoFolderCommand = new RelayCommand(PasteMediaIntoFolder, CanPasteMediaIntoFolder);
        CreateMediaFolderCommand = new RelayCommand(CreateMediaFolder);
        // Going up is disabled at the root, meaning when the folder filter is empty or whitespace.
        NavigateMediaFolderUpCommand = new RelayCommand(NavigateMediaFolderUp, () => !string.IsNullOrWhiteSpace(MediaFolderFilter));
        AddMediaCatalogCommand = new RelayCommand(AddMediaCatalog);
        OpenRenameMediaCatalogCommand = new RelayCommand(OpenRenameMediaCatalog, parameter => parameter is MediaCatalog);
        RemoveMediaCatalogCommand = new RelayCommand(RemoveMediaCatalog, parameter => parameter is MediaCatalog);
        // A parameter that is not a string falls back to "Project" for the scope and to an empty
        // folder filter.
        SetMediaScopeCommand = new RelayCommand(parameter => MediaScope = parameter as string ?? "Project");
        SetMediaFolderCommand = new RelayCommand(parameter => MediaFolderFilter = parameter as string ?? "");
        SetMediaKindFilterCommand = new RelayCommand(SetMediaKindFilter);
        // The flag is flipped before the search refresh, so the refresh already filters with the
        // new value. The status text then reports that same new state.
        ToggleMediaFavoritesFilterCommand = new RelayCommand(() =>
        {
            _mediaFavoritesOnly = !_mediaFavoritesOnly;
            RefreshMediaSearch();
            StatusMessage = _mediaFavoritesOnly ? "Media favorites filter on." : "Media favorites filter off.";
        });
        ToggleMediaFavoriteCommand = new RelayCommand(ToggleMediaFavorite, parameter => parameter is MediaAsset);
        // Retry is only enabled for assets that CanRetryGoogleVeoAsset accepts.
        RetryGoogleVeoMediaCommand = new RelayCommand(RetryGoogleVeoMedia, parameter => parameter is MediaAsset media && CanRetryGoogleVeoAsset(media));
        OpenMediaGenerationErrorCommand = new RelayCommand(OpenMediaGenerationError, parameter => parameter is MediaAsset);
        CloseMediaGenerationErrorDialogCommand = new RelayCommand(CloseMediaGenerationErrorDialog);
        OpenRenameMediaAssetCommand = new RelayCommand(OpenRenameMediaAsset, parameter => parameter is MediaAsset);
        // The property pattern matches only browser items whose CanRenameFolder is true.
        OpenRenameMediaFolderCommand = new RelayCommand(OpenRenameMediaFolder, parameter => parameter is MediaBrowserItemViewModel { CanRenameFolder: true });
        ConfirmRenameMediaCommand = new RelayCommand(ConfirmRenameMedia);
        CancelRenameMediaCommand = new RelayCommand(CancelRenameMedia);
        DeleteMediaCommand = new RelayCommand(DeleteMedia, parameter => parameter is MediaAsset);
        RelinkMediaCommand = new AsyncRelayCommand(RelinkMediaAsync, parameter => parameter is MediaAsset);
        RevealMediaCommand = new RelayCommand(RevealMedia, parameter => parameter is MediaAsset);
        ApplyTemplateCommand = new RelayCommand(ApplyTemplate, parameter => parameter is TemplatePackage);
        ToggleTemplateFavoriteCommand = new RelayCommand(ToggleTemplateFavorite, parameter => parameter is TemplatePackage);
        SaveSceneAsTemplateCommand = new RelayCommand(SaveSceneAsTemplate);
        // A parameter that is not a string selects the "Scenes" tab.
        SetScenesLibraryTabCommand = new RelayCommand(parameter => ActiveScenesLibraryTab = parameter as string ?? "Scenes");
        SaveSelectedGroupToMyScenesCommand = new RelayCommand(SaveSelectedGroupToMyScenes);
        AddReusableGroupToCanvasCommand = new RelayCommand(AddReusableGroupToCanvas, parameter => parameter is ReusableGroupTemplate);
        RenameMySceneCommand = new RelayCommand(OpenRenameMySceneDialog, parameter => parameter is ReusableGroupTemplate);
        ConfirmRenameMySceneCommand = new RelayCommand(ConfirmRenameMyScene);
        CancelRenameMySceneCommand = new RelayCommand(CancelRenameMyScene);
        DeleteMySceneCommand = new RelayCommand(DeleteMyScene, parameter => parameter is ReusableGroupTemplate);
        AddTextLayerCommand = new RelayCommand(AddTextLayer);
        // A shape layer is only added when the parameter is a string, which is passed on to
        // AddShapeLayer.
        AddShapeLayerCommand = new RelayCommand(AddShapeLayer, parameter => parameter is string);
        AddCameraLayerCommand = new RelayCommand(AddCameraLayer);
        SelectLayerCommand = new RelayCommand(SelectLayer, parameter => parameter is Layer);
        SelectStudioCategoryCommand = new RelayCommand(SelectStudioCategory, parameter => parameter is StudioCategoryViewModel);
        ShowStudioCategoriesCommand = new RelayCommand(ShowStudioCategories);
        // A parameter that is not a string resets the emoji filter to "All".
        SetEmojiLottieCategoryCommand = new RelayCommand(parameter => EmojiLottieCategoryFilter = parameter as string ?? "All");
        // The loaded flag is cleared before the Ensure call, so the Ensure call sees the library
        // as unloaded, and the visible list is rebuilt afterward from whatever it loaded.
        RefreshEmojiLottiesCommand = new RelayCommand(() =>
        {
            _isEmojiLottieLibraryLoaded = false;
            EnsureEmojiLottieLibraryLoaded();
            RefreshEmojiLotties();
        });
        ToggleEmojiLottieFavoriteCommand = new RelayCommand(ToggleEmojiLottieFavorite, parameter => parameter is EmojiLottieAssetViewModel);
        // A category view model gives its Id, a plain string is used as the id, and anything else,
        // including null, sets the filter to "all".
        SetEffectVideoCategoryCommand = new RelayCommand(parameter => EffectVideoCategoryFilter = parameter switch
        {
            EffectVideoCategoryViewModel category => category.Id,
            string categoryId => categoryId,
            _ => "all"
        });
        RefreshEffectVideosCommand = new RelayCommand(() =>
        {
            _isEffectVideoLibraryLoaded = false;
            EnsureEffectVideoLibraryLoaded();
            RefreshEffectVideos();
        });
        ToggleEffectVideoFavoriteCommand = new RelayCommand(ToggleEffectVideoFavorite, parameter => parameter is EffectVideoAssetViewModel);
        SetTransitionShaderCategoryCommand = new RelayCommand(parameter => TransitionShaderCategoryFilter = parameter as string ?? "All");
        // One refresh resets and reloads both the shader library and the reveal library, then
        // rebuilds both visible lists in the same order.
        RefreshTransitionShadersCommand = new RelayCommand(() =>
        {
            _isTransitionShaderLibraryLoaded = false;
            _isRevealTransitionLibraryLoaded = false;
            EnsureTransitionShaderLibraryLoaded();
            EnsureRevealTransitionLibraryLoaded();
            RefreshTransitionShaders();
            RefreshRevealTransitions();
        });
        ToggleTransitionShaderFavoriteCommand = new RelayCommand(ToggleTransitionShaderFavorite, parameter => parameter is TransitionShaderAssetViewModel);
        ToggleRevealTransitionFavoriteCommand = new RelayCommand(ToggleRevealTransitionFavorite, parameter => parameter is RevealTransitionAssetViewModel);
        OpenTimelineTransitionPickerCommand = new RelayCommand(OpenTimelineTransitionPicker, parameter => parameter is TimelineTransitionAffordanceViewModel);
        ApplyTimelineTransitionCommand = new RelayCommand(ApplyTimelineTransition, parameter => parameter is TransitionShaderAssetViewModel);
        // Both close commands ignore their parameter and call the parameterless method.
        CloseTimelineTransitionPickerCommand = new RelayCommand(_ => CloseTimelineTransitionPicker());
        DeleteTimelineTransitionCommand = new RelayCommand(DeleteTimelineTransition, parameter => parameter is TimelineTransitionAffordanceViewModel);
        DuplicateLayerCommand = new RelayCommand(DuplicateLayer, parameter => parameter is Layer);
        GroupSelectedLayersCommand = new RelayCommand(GroupSelectedLayers);
        OpenGroupCommand = new RelayCommand(OpenGroup);
        CloseGroupCommand = new RelayCommand(_ => CloseGroup());
        UngroupLayerCommand = new RelayCommand(UngroupLayer);
        OpenGroupEasyEditDialogCommand = new RelayCommand(OpenGroupEasyEditDialog);
        CloseGroupEasyEditDialogCommand = new RelayCommand(() => IsGroupEasyEditDialogOpen = false);
        // The direction is -1 for up and 1 for down. A parameter of the wrong type becomes null
        // through the as cast and is still passed on.
        MoveGroupEasyEditPropertyUpCommand = new RelayCommand(parameter => MoveGroupEasyEditProperty(parameter as GroupEasyEditPropertyViewModel, -1));
        MoveGroupEasyEditPropertyDownCommand = new RelayCommand(parameter => MoveGroupEasyEditProperty(parameter as GroupEasyEditPropertyViewModel, 1));
        ToggleGroupEasyEditPropertyVisibilityCommand = new RelayCommand(parameter => ToggleGroupEasyEditPropertyVisibility(parameter as GroupEasyEditPropertyViewModel));
        LinkGroupEasyEditPropertyCommand = new RelayCommand(parameter => LinkGroupEasyEditProperty(parameter as GroupEasyEditPropertyViewModel));
        UnlinkGroupEasyEditPropertyCommand = new RelayCommand(parameter => UnlinkGroupEasyEditProperty(parameter as GroupEasyEditPropertyViewModel));
        DeleteLayerCommand = new RelayCommand(DeleteLayer);
        DeleteSelectedElementCommand = new RelayCommand(DeleteSelectedElement);
        IsolateLayerCommand = new RelayCommand(IsolateLayer, parameter => parameter is Layer);
        ShowAllLayersCommand = new RelayCommand(ShowAllLayers);
        AlignCenterCommand = new RelayCommand(AlignSelectedCenter);
        DistributeHorizontalCommand = new RelayCommand(DistributeSelectedHorizontal);
        NudgeLayerCommand = new RelayCommand(NudgeSelectedLayer);
        ResetTransformCommand = new RelayCommand(ResetSelectedTransform);
        // The parameter is passed as a string through as, so any other type becomes null.
        SetViewportToolCommand = new RelayCommand(parameter => SetViewportTool(parameter as string));
        FitCanvasCommand = new RelayCommand(FitCanvasToEditor);
        // The out factor is 1 / 1.15, so one zoom in followed by one zoom out returns to the
        // starting zoom, apart from floating-point rounding.
        ZoomCanvasInCommand = new RelayCommand(() => ZoomCanvas(1.15));
        ZoomCanvasOutCommand = new RelayCommand(() => ZoomCanvas(0.8695652173913044));
        ToggleSafeZonesCommand = new RelayCommand(ToggleSafeZones);
        ToggleGuidesCommand = new RelayCommand(ToggleGuides);
        BringSelectedForwardCommand = new RelayCommand(BringSelectedForward);
        SendSelectedBackwardCommand = new RelayCommand(SendSelectedBackward);
        OrganizeSelectedElementCommand = new RelayCommand(parameter => OrganizeSelectedElement(parameter as string));
        SizeSelectedElementCommand = new RelayCommand(parameter => SizeSelectedElement(parameter as string));
        TogglePlaybackCommand = new RelayCommand(TogglePlayback);
        // The end position is read from TimelineDurationSeconds each time the command runs, not
        // once at construction.
        GoTimelineStartCommand = new RelayCommand(() => ScrubTimelineTo(TimeSpan.Zero, "Moved playhead to scene start."));
        GoTimelineEndCommand = new RelayCommand(() => ScrubTimelineTo(TimeSpan.FromSeconds(TimelineDurationSeconds), "Moved playhead to scene end."));
        // The backward and forward steps pass -1 and 1. StepFrameCommand makes the same call with
        // the same argument as the forward step.
        StepTimelineBackwardCommand = new RelayCommand(() => StepTimelineByCentisecond(-1));
        StepTimelineForwardCommand = new RelayCommand(() => StepTimelineByCentisecond(1));
        StepFrameCommand = new RelayCommand(() => StepTimelineByCentisecond(1));
        OpenCaptionSynchronizationCommand = new RelayCommand(OpenCaptionSynchronization);
        CloseCaptionSynchronizationCommand = new RelayCommand(CloseCaptionSynchronization);
        // Start and restart both need at least one selected audio item and one selected text item.
        // Playback toggling only needs the sync panel open and a selected audio item.
        StartCaptionSynchronizationCommand = new RelayCommand(
            StartCaptionSynchronization,
            () => CaptionSynchronizationAudios.Any(item => item.IsSelected)
                && CaptionSynchronizationTexts.Any(item => item.IsSelected));
        RestartCaptionSynchronizationCommand = new RelayCommand(
            RestartCaptionSynchronization,
            () => CaptionSynchronizationAudios.Any(item => item.IsSelected)
                && CaptionSynchronizationTexts.Any(item => item.IsSelected));
        ToggleCaptionSynchronizationPlaybackCommand = new RelayCommand(
            ToggleCaptionSynchronizationPlayback,
            () => IsCaptionSynchronizationOpen && CaptionSynchronizationAudios.Any(item => item.IsSelected));
        // The mark predicates are method groups and receive the command parameter directly.
        MarkCaptionSynchronizationStartCommand = new RelayCommand(MarkCaptionSynchronizationStart, CanMarkCaptionSynchronizationStart);
        MarkCaptionSynchronizationEndCommand = new RelayCommand(MarkCaptionSynchronizationEnd, CanMarkCaptionSynchronizationEnd);
        ApplyCaptionSynchronizationCommand = new RelayCommand(ApplyCaptionSynchronization, () => CanApplyCaptionSynchronization);
        // Enumerating the collection view applies its filter, so invert is enabled only when at
        // least one text item is visible. Clear is enabled only when a visible item is selected.
        InvertCaptionSynchronizationTextSelectionCommand = new RelayCommand(
            InvertCaptionSynchronizationTextSelection,
            () => CaptionSynchronizationTextView.Cast<CaptionSyncTextItem>().Any());
        ClearCaptionSynchronizationTextSelectionCommand = new RelayCommand(
            ClearCaptionSynchronizationTextSelection,
            () => CaptionSynchronizationTextView.Cast<CaptionSyncTextItem>().Any(item => item.IsSelected));
        SplitClipCommand = new RelayCommand(SplitSelectedClip);
        DuplicateClipCommand = new RelayCommand(DuplicateSelectedClip);
        // The clip is selected with the second argument false, and only when the parameter is a
        // TimelineClip.
        SelectTimelineClipCommand = new RelayCommand(parameter => SelectTimelineClip(parameter, false), parameter => parameter is TimelineClip);
        TrimClipStartCommand = new RelayCommand(_ => TrimSelectedClipStart());
        TrimClipEndCommand = new RelayCommand(_ => TrimSelectedClipEnd());
        // Zoom in multiplies the current timeline zoom by 1.2 and zoom out divides by 1.2, so one
        // of each returns to the start value. For example, 1.0 becomes 1.2, then 1.0 again.
        ZoomTimelineInCommand = new RelayCommand(() => SetTimelineZoom(Project.TimelineState.Zoom * 1.2));
        ZoomTimelineOutCommand = new RelayCommand(() => SetTimelineZoom(Project.TimelineState.Zoom / 1.2));
        // The same method adds tracks in both directions: true places the new track above the
        // given track, false below it.
        AddTimelineTrackAboveCommand = new RelayCommand(parameter => AddTimelineTrack(parameter, true), parameter => parameter is TimelineTrack);
        AddTimelineTrackBelowCommand = new RelayCommand(parameter => AddTimelineTrack(parameter, false), parameter => parameter is TimelineTrack);
        RemoveTimelineTrackCommand = new RelayCommand(RemoveTimelineTrack, parameter => parameter is TimelineTrack);
        RemoveExcessTimelineTracksCommand = new RelayCommand(_ => RemoveExcessTimelineTracks());
        ApplyAnimationPresetCommand = new RelayCommand(ApplyAnimationPreset, parameter => parameter is AnimationPreset);
        AddAnimationTimeKeyAtPlayheadCommand = new RelayCommand(_ => AddAnimationTimeKeyAtPlayhead());
        // Deleting the selected key depends on CanDeleteSelectedAnimationTimeKey, while deleting
        // from the inspector depends on the key's own CanDelete.
        DeleteSelectedAnimationTimeKeyCommand = new RelayCommand(_ => DeleteSelectedAnimationTimeKey(), _ => CanDeleteSelectedAnimationTimeKey);
        DeleteAnimationTimeKeyCommand = new RelayCommand(DeleteAnimationTimeKeyFromInspector, parameter => parameter is LayerAnimationTimeKey key && key.CanDelete);
        SelectAnimationTimeKeyCommand = new RelayCommand(SelectAnimationTimeKeyFromInspector, parameter => parameter is LayerAnimationTimeKey);
        // First and previous share the -1 check, and last and next share the 1 check, so the
        // boundary jumps are enabled exactly when a single step in that direction is.
        FirstAnimationTimeKeyCommand = new RelayCommand(() => NavigateAnimationTimeKeyToBoundary(first: true), () => CanNavigateAnimationTimeKey(-1));
        PreviousAnimationTimeKeyCommand = new RelayCommand(() => NavigateAnimationTimeKey(-1), () => CanNavigateAnimationTimeKey(-1));
        NextAnimationTimeKeyCommand = new RelayCommand(() => NavigateAnimationTimeKey(1), () => CanNavigateAnimationTimeKey(1));
        LastAnimationTimeKeyCommand = new RelayCommand(() => NavigateAnimationTimeKeyToBoundary(first: false), () => CanNavigateAnimationTimeKey(1));
        SetMotionPhaseCommand = new RelayCommand(SetMotionPhase, parameter => parameter is MotionPhaseViewModel);
        SelectMotionCategoryCommand = new RelayCommand(SelectMotionCategory, parameter => parameter is MotionCategoryViewModel);
        ApplyObjectMotionCommand = new RelayCommand(ApplyObjectMotion, parameter => parameter is MotionPresetViewModel);
        RemoveObjectMotionCommand = new RelayCommand(RemoveObjectMotion, parameter => parameter is MotionInstance);
        RemoveRevealEffectCommand = new RelayCommand(RemoveRevealEffect, parameter => parameter is RevealEffectInstance);
        ApplyTextStyleCommand = new RelayCommand(ApplyTextStyle, parameter => parameter is TextStylePreset);
        CreateCaptionDocumentCommand = new RelayCommand(CreateCaptionDocument);
        SplitCaptionCommand = new RelayCommand(SplitCaption);
        MergeCaptionCommand = new RelayCommand(MergeCaption);
        DropCharacterActionCommand = new RelayCommand(DropCharacterAction, parameter => parameter is CharacterActionDefinition);
        SelectModuleCommand = new RelayCommand(parameter => SelectModule(parameter as NavigationItemViewModel));
        ToggleInspectorCommand = new RelayCommand(() => IsInspectorOpen = !IsInspectorOpen);
        ToggleThemeCommand = new RelayCommand(ToggleTheme);
        SaveAvatarCommand = new RelayCommand(SaveAvatar);
        ApplyEffectCommand = new RelayCommand(ApplyEffect, parameter => parameter is EffectInstance);
        ApplyTransitionCommand = new RelayCommand(ApplyTransition, parameter => parameter is TransitionInstance);
        GenerateDoodleCommand = new RelayCommand(GenerateDoodle);
        RecordVoiceoverCommand = new AsyncRelayCommand(RecordVoiceoverAsync);
        QueueExportCommand = new RelayCommand(QueueExport, () => !IsExportProcessing);
        EstimateVoiceoverCommand = new RelayCommand(EstimateVoiceover);
        PrepareExternalVoiceoverCommand = new RelayCommand(PrepareExternalVoiceover);
        SyncLipsyncCommand = new RelayCommand(SyncLipsync);
        // Opening, closing and planning are all disabled while a plan is loading or media is
        // generating.
        OpenSceneGeneratorCommand = new RelayCommand(OpenSceneGenerator, () => !IsSceneGeneratorPlanLoading && !IsSceneGeneratorMediaGenerating);
        CloseSceneGeneratorCommand = new RelayCommand(CloseSceneGenerator, () => !IsSceneGeneratorPlanLoading && !IsSceneGeneratorMediaGenerating);
        GenerateScenePlanCommand = new AsyncRelayCommand(GenerateSceneGeneratorPlanAsync, () => !IsSceneGeneratorPlanLoading && !IsSceneGeneratorMediaGenerating);
        GenerateSceneMediaCommand = new AsyncRelayCommand(GenerateSceneGeneratorMediaAsync, () => IsSceneGeneratorPlanEditable);
        // Adding to the project needs a plan that reports CanAddToProject, plus no loading or
        // generation in progress.
        AddSceneGeneratorToProjectCommand = new RelayCommand(AddSceneGeneratorToProject, () => SceneGeneratorPlan?.CanAddToProject == true && !IsSceneGeneratorPlanLoading && !IsSceneGeneratorMediaGenerating);
        // Preview needs an element whose Job reports CanPreview.
        PreviewSceneGeneratorElementCommand = new RelayCommand(PreviewSceneGeneratorElement, parameter => parameter is SceneGeneratorElementViewModel { Job.CanPreview: true });
        SelectSceneGeneratorElementCommand = new RelayCommand(SelectSceneGeneratorElement, parameter => parameter is SceneGeneratorElementViewModel);
        GenerateSceneGeneratorElementMediaCommand = new AsyncRelayCommand(GenerateSceneGeneratorElementFromPlanAsync, parameter => parameter is SceneGeneratorElementViewModel && IsSceneGeneratorPlanEditable);
        PreviewSceneBuilderCommand = new RelayCommand(OpenAiProjectComposer);
        GenerateAiProjectPlanCommand = new AsyncRelayCommand(GenerateAiProjectPlanAsync, () => !IsAiProjectPlanLoading && !IsAiProjectMediaGenerating);
        SelectAiProjectSceneCommand = new RelayCommand(SelectAiProjectScene, parameter => parameter is AiProjectScenePlanViewModel);
        OpenAiProjectMediaGenerationOptionsCommand = new RelayCommand(OpenAiProjectMediaGenerationOptions, () => AiProjectPlan is not null && !IsAiProjectMediaGenerating && !IsAiProjectPlanLoading);
        // Starts generation with both arguments null. It needs a plan, the options dialog open, a
        // non-empty selection, and no generation or plan load in progress.
        StartAiProjectMediaGenerationCommand = new AsyncRelayCommand(() => StartAiProjectMediaGenerationAsync(null, null), () => AiProjectPlan is not null && IsAiProjectMediaGenerationOptionsOpen && !IsAiProjectMediaGenerating && !IsAiProjectPlanLoading && HasAiProjectMediaGenerationSelection);
        CancelAiProjectMediaGenerationOptionsCommand = new RelayCommand(() => IsAiProjectMediaGenerationOptionsOpen = false);
        OpenAiProjectSceneEditorCommand = new RelayCommand(OpenAiProjectSceneEditor, parameter => parameter is AiProjectScenePlanViewModel && IsAiProjectPlanEditable);
        // Scene video retry and cover image retry both need an editable plan and a job that
        // CanRegenerateAiProjectJob accepts.
        RetryAiProjectSceneVideoCommand = new RelayCommand(RetryAiProjectSceneVideo, parameter => parameter is AiProjectScenePlanViewModel scene && IsAiProjectPlanEditable && CanRegenerateAiProjectJob(scene.VideoJob));
        RetryAiProjectCoverImageCommand = new RelayCommand(RetryAiProjectCoverImage, () => AiProjectPlan is not null && IsAiProjectPlanEditable && CanRegenerateAiProjectJob(AiProjectPlan.CoverImageJob));
        OpenAiProjectCatalogCandidatesCommand = new AsyncRelayCommand(OpenAiProjectCatalogCandidatesAsync, parameter => parameter is AiProjectScenePlanViewModel scene && CanOpenAiProjectCatalogCandidates(scene));
        CloseAiProjectCatalogCandidatesCommand = new RelayCommand(CloseAiProjectCatalogCandidates, () => !IsAiProjectCatalogCandidateLoading);
        // Loading more candidates stops once the exhausted flag is set, and is disabled while a
        // load is running.
        AddMoreAiProjectCatalogCandidatesCommand = new AsyncRelayCommand(AddMoreAiProjectCatalogCandidatesAsync, _ => IsAiProjectCatalogCandidatesOpen && !IsAiProjectCatalogCandidateLoading && !_aiProjectCatalogCandidateExhausted);
        SelectAiProjectCatalogCandidateCommand = new RelayCommand(SelectAiProjectCatalogCandidate, parameter => parameter is AiProjectCatalogCandidateViewModel && IsAiProjectPlanEditable && !IsAiProjectCatalogCandidateLoading);
        CloseAiProjectSceneEditorCommand = new RelayCommand(CloseAiProjectSceneEditor);
        AddAiProjectMessageCommand = new RelayCommand(AddAiProjectMessage, () => EditingAiProjectScene is not null && IsAiProjectPlanEditable);
        OpenAiProjectMessageEditorCommand = new RelayCommand(OpenAiProjectMessageEditor, parameter => parameter is AiProjectMessagePlanViewModel && IsAiProjectPlanEditable);
        // A message cannot be removed while its audio job is still generating.
        RemoveAiProjectMessageCommand = new RelayCommand(RemoveAiProjectMessage, parameter => parameter is AiProjectMessagePlanViewModel message && IsAiProjectPlanEditable && !message.AudioJob.IsGenerationInProgress);
        // Regeneration needs non-blank message text and an audio job that
        // CanRegenerateAiProjectJob accepts.
        RegenerateAiProjectMessageCommand = new RelayCommand(RegenerateAiProjectMessage, parameter => parameter is AiProjectMessagePlanViewModel message && IsAiProjectPlanEditable && !string.IsNullOrWhiteSpace(message.Text) && CanRegenerateAiProjectJob(message.AudioJob));
        ConfirmAiProjectMessageEditCommand = new RelayCommand(ConfirmAiProjectMessageEdit);
        CancelAiProjectMessageEditCommand = new RelayCommand(() => IsAiProjectMessageEditorOpen = false);
        OpenAiProjectAddConfirmationCommand = new RelayCommand(OpenAiProjectAddConfirmation, () => AiProjectPlan?.CanAddToProject == true);
        BrowseAiProjectFinalVideoCommand = new RelayCommand(BrowseAiProjectFinalVideo, () => IsAiProjectPlanEditable);
        // The three reference browse commands ignore their parameter. They need an editable plan
        // and a plan that is not null.
        BrowseAiProjectVideoReferenceImageCommand = new RelayCommand(
            BrowseAiProjectVideoReferenceImage,
            _ => IsAiProjectPlanEditable && AiProjectPlan is not null);
        BrowseAiProjectVideoReferenceVideoCommand = new RelayCommand(
            BrowseAiProjectVideoReferenceVideo,
            _ => IsAiProjectPlanEditable && AiProjectPlan is not null);
        BrowseAiProjectCoverReferenceImageCommand = new RelayCommand(
            BrowseAiProjectCoverReferenceImage,
            _ => IsAiProjectPlanEditable && AiProjectPlan is not null);
        CopyAiProjectSocialCopyCommand = new RelayCommand(CopyAiProjectSocialCopy, CanCopyAiProjectSocialCopy);
        // Confirming the add uses the same CanAddToProject check as opening the confirmation.
        ConfirmAiProjectAddToProjectCommand = new AsyncRelayCommand(ConfirmAiProjectAddToProjectAsync, () => AiProjectPlan?.CanAddToProject == true);
        CancelAiProjectAddConfirmationCommand = new RelayCommand(() => IsAiProjectAddConfirmationOpen = false);
        PreviewAiProjectMediaCommand = new RelayCommand(PreviewAiProjectMedia, parameter => parameter is AiProjectMediaJobViewModel { CanPreview: true });
        SelectAiProjectMusicCommand = new RelayCommand(SelectAiProjectMusic, parameter => parameter is AiProjectMediaJobViewModel);
        // Closing the media preview clears the previewed asset by setting it to null.
        CloseAiProjectMediaPreviewCommand = new RelayCommand(() => AiProjectPreviewAsset = null);
        CloseAiProjectNotificationCommand = new RelayCommand(() => IsAiProjectNotificationOpen = false);
        // The composer cannot close while media generation, plan loading or catalog candidate
        // loading is running.
        CloseAiProjectComposerCommand = new RelayCommand(CloseAiProjectComposer, () => !IsAiProjectMediaGenerating && !IsAiProjectPlanLoading && !IsAiProjectCatalogCandidateLoading);
        PreviewAssetSuggestionsCommand = new RelayCommand(PreviewAssetSuggestions);
        PreviewImageCleanupCommand = new RelayCommand(PreviewImageCleanup);
        RunBackgroundRemovalCommand = new RelayCommand(RunBackgroundRemoval);
        AcceptAiRequestCommand = new RelayCommand(AcceptAiRequest, parameter => parameter is AiAssistRequest);
        RejectAiRequestCommand = new RelayCommand(RejectAiRequest, parameter => parameter is AiAssistRequest);
        CreateSocialVariantCommand = new RelayCommand(CreateSocialVariant);
        ApplyCanvasPresetCommand = new RelayCommand(ApplyCanvasPreset, parameter => parameter is SocialPlatformPreset);
        QueueBatchExportCommand = new AsyncRelayCommand(QueueBatchExportAsync);
        UndoCommand = new RelayCommand(Undo);
        RedoCommand = new RelayCommand(Redo);
        RunCommandPaletteCommand = new RelayCommand(RunCommandPaletteAction);
        ClearCachesCommand = new RelayCommand(ClearCaches);
        RunPerformanceProfileCommand = new RelayCommand(RunPerformanceProfile);
        LoadBundledPackageCommand = new RelayCommand(LoadBundledPackage);
        // A sample project is only created when the parameter is a SampleWorkflow.
        CreateSampleProjectCommand = new AsyncRelayCommand(CreateSampleProjectAsync, parameter => parameter is SampleWorkflow);
        CompleteOnboardingStepCommand = new AsyncRelayCommand(CompleteOnboardingStepAsync);
        SkipOnboardingCommand = new AsyncRelayCommand(SkipOnboardingAsync);
        ResetOnboardingCommand = new AsyncRelayCommand(ResetOnboardingAsync);
        SavePreferencesCommand = new AsyncRelayCommand(SavePreferencesAsync);
        // Saving a credential needs a provider preference. Testing and removing also accept a null
        // parameter through the null or ProviderPreference pattern, so they stay enabled when no
        // provider is passed.
        SaveProviderCredentialCommand = new AsyncRelayCommand(SaveProviderCredentialAsync, parameter => parameter is ProviderPreference);
        TestProviderCredentialCommand = new AsyncRelayCommand(TestProviderCredentialAsync, parameter => parameter is null or ProviderPreference);
        RemoveProviderCredentialCommand = new AsyncRelayCommand(RemoveProviderCredentialAsync, parameter => parameter is null or ProviderPreference);
        ExportProviderCredentialsCommand = new AsyncRelayCommand(ExportProviderCredentialsAsync);
        ImportProviderCredentialsCommand = new AsyncRelayCommand(ImportProviderCredentialsAsync);
        RefreshPortalCredentialsCommand = new AsyncRelayCommand(RefreshPortalCredentialsAsync);
        // Connecting needs TikTok to be configured, disconnecting needs a live connection, and all
        // three TikTok commands are disabled while a TikTok operation is busy.
        ConnectTikTokCommand = new AsyncRelayCommand(ConnectTikTokAsync, () => IsTikTokConfigured && !IsTikTokBusy);
        RefreshTikTokConnectionCommand = new AsyncRelayCommand(RefreshTikTokConnectionAsync, () => !IsTikTokBusy);
        DisconnectTikTokCommand = new AsyncRelayCommand(DisconnectTikTokAsync, () => IsTikTokConnected && !IsTikTokBusy);
        RunFirstLaunchChecksCommand = new RelayCommand(RunFirstLaunchChecks);
        RunVisualQaCommand = new RelayCommand(RunVisualQa);
        ExportSupportBundleCommand = new AsyncRelayCommand(ExportSupportBundleAsync);
        // Called last, once every service, collection, view and command above has been assigned.
        RefreshCollections();
    }
}
