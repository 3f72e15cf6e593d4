using Rentator.App.Services;
using Rentator.App.ViewModels;
using Rentator.Persistence.Projects;
using Rentator.Rendering.Preview;

namespace Rentator.App;

/// <summary>
/// The composition root: the services that live on the app data root (%LOCALAPPDATA%\Rentator\Studio,
/// as ProjectStorageService defaults) are made once and shared; every main window gets its own view
/// model, with its own editing services (undo history, render queue, timeline audio, which the view
/// model disposes).
/// </summary>
public sealed class RentatorServices
{
    public RentatorServices(
        string appDataRoot,
        DesktopPortalAuthService? portalAuthService,
        DesktopPortalSession? portalSession)
    {
        AppDataRoot = appDataRoot;
        PortalAuthService = portalAuthService;
        PortalSession = portalSession;
        ProjectStorage = new ProjectStorageService(appDataRoot);
        Preferences = new AppPreferencesService(appDataRoot);
        CredentialReferences = new ProviderCredentialReferenceService(appDataRoot);
        InstallerPlanning = new InstallerPlanningService(appDataRoot);
        DesktopDiagnostics = new DesktopDiagnosticsService(appDataRoot);
        PortalCredentialCache = new DesktopPortalCredentialCache(appDataRoot);
        GenerationConfigurationCache = new DesktopGenerationConfigurationCache(appDataRoot);
    }

    public static string DefaultAppDataRoot { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rentator", "Studio");

    public string AppDataRoot { get; }
    public DesktopPortalAuthService? PortalAuthService { get; }
    public DesktopPortalSession? PortalSession { get; }
    public ProjectStorageService ProjectStorage { get; }
    public AppPreferencesService Preferences { get; }
    public ProviderCredentialReferenceService CredentialReferences { get; }
    public InstallerPlanningService InstallerPlanning { get; }
    public DesktopDiagnosticsService DesktopDiagnostics { get; }
    public DesktopPortalCredentialCache PortalCredentialCache { get; }
    public DesktopGenerationConfigurationCache GenerationConfigurationCache { get; }
    public IFileDialogService FileDialog { get; } = new FileDialogService();
    public IThemeService Theme { get; } = new ThemeService();

    /// <summary>
    /// The remote generation node for a main window's view model, on the signed-in portal session
    /// (none without a portal). The start switches it with the view model's node setting.
    /// </summary>
    public RemoteGenerationPlanExecutor? CreateRemoteGenerationNode(MainWindowViewModel viewModel) => PortalAuthService is null
        ? null
        : new RemoteGenerationPlanExecutor(PortalAuthService, new RemoteGenerationNodeHost(
            () => viewModel.Preferences,
            viewModel.UpdateRemoteGenerationNodeStatus,
            viewModel.ApplyRemoteGenerationNodeDisabled,
            viewModel.ExecuteRemotePlanningAsync,
            viewModel.ExecuteRemoteGenerationAsync,
            viewModel.ExecuteRemoteMediaGenerationAsync,
            viewModel.ExecuteRemoteCatalogCandidateGenerationAsync,
            viewModel.ExecuteRemoteTikTokDraftPublishAsync));

    public MainWindowViewModel CreateMainWindowViewModel() => new(
        ProjectStorage,
        new MediaLibraryService(),
        new PreviewRenderService(),
        new WaveformService(),
        new RecorderService(),
        new DoodlePreviewService(),
        new PreviewExportConsistencyService(),
        new VoiceoverWorkflowService(),
        new LipsyncEngineService(),
        new AiAssistedToolService(),
        new BackgroundRenderQueueService(),
        new CommandHistoryService(),
        new WorkspaceCustomizationService(),
        new CacheMaintenanceService(),
        new PackageLibraryService(),
        Preferences,
        CredentialReferences,
        new FirstLaunchService(),
        InstallerPlanning,
        DesktopDiagnostics,
        FileDialog,
        Theme,
        new TimelineAudioPlaybackService(),
        PortalAuthService,
        PortalCredentialCache,
        GenerationConfigurationCache,
        PortalSession);
}
