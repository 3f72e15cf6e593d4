/*
 * Runs the main window view model's startup and exposes the bindable state and commands the window
 * uses. InitializeAsync is the entry point and follows a fixed order. It prepares folders, loads
 * and repairs preferences, refreshes portal and TikTok state, and restores the last-used
 * generation inputs. It then seeds the project's defaults and layout, applies the theme, fills the
 * home screen lists, starts autosave, and runs checks and logging. Preferences are loaded first
 * because nearly every later step reads them. ApplyPortalSession turns a portal session, or its
 * absence, into the user name, email, initials and credit state shown in the shell.
 * EnsureProviderPreference repairs the provider list in the loaded preferences.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Web.WebView2.Core;
using OpenTK.Windowing.Desktop;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;
using Rentator.Persistence;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Besides its own change notification, a change also notifies CanCancelImport and re-queries
    /// the cancel command, so a bound cancel button enables when an import starts and disables when
    /// it ends.
    /// </summary>
    public bool IsImporting
    {
        get => _isImporting;
        // The setter is private, so only this view model's import code can flip the flag; bindings
        // can only read it.
        private set
        {
            // Dependents are notified only when SetProperty returns true, which ties the extra
            // notifications to this property's own change.
            if (SetProperty(ref _isImporting, value))
            {
                // CanCancelImport has no field of its own, so this line is the only thing that
                // tells bindings its value moved with IsImporting.
                OnPropertyChanged(nameof(CanCancelImport));
                (CancelImportCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Mirrors IsImporting exactly; keep the notification in IsImporting's setter if this
    /// expression changes, or bindings to it go stale.
    /// </summary>
    public bool CanCancelImport => IsImporting;

    /// <summary>
    /// The last integrity report for the open project; null means none has been produced yet.
    /// </summary>
    public ProjectIntegrityReport? IntegrityReport
    {
        get => _integrityReport;
        // Private like IsImporting's setter, so the report is set from within the view model.
        private set
        {
            // IntegritySummary is derived from this report, so a new report also refreshes the
            // summary text.
            if (SetProperty(ref _integrityReport, value))
            {
                OnPropertyChanged(nameof(IntegritySummary));
            }
        }
    }

    /// <summary>
    /// The avatar being edited before it is saved; the setter is public so the editor can bind
    /// two-way.
    /// </summary>
    public CharacterAvatar DraftAvatar
    {
        get => _draftAvatar;
        set => SetProperty(ref _draftAvatar, value);
    }

    /// <summary>
    /// Script text for the voiceover, bound two-way like the properties around it.
    /// </summary>
    public string VoiceoverScriptText
    {
        get => _voiceoverScriptText;
        set => SetProperty(ref _voiceoverScriptText, value);
    }

    /// <summary>
    /// The cost label is a plain settable string; nothing in these lines recomputes it when the
    /// script text changes.
    /// </summary>
    public string VoiceoverCostLabel
    {
        get => _voiceoverCostLabel;
        set => SetProperty(ref _voiceoverCostLabel, value);
    }

    /// <summary>
    /// Nullable, so an empty AI prompt can be represented as null as well as an empty string.
    /// </summary>
    public string? AiPrompt
    {
        get => _aiPrompt;
        set => SetProperty(ref _aiPrompt, value);
    }

    /// <summary>
    /// Every command property is get-only, so each must be assigned in a constructor or
    /// initializer; one left unassigned stays null and its bound control gets no command.
    /// </summary>
    public ICommand NewProjectCommand { get; }
    public ICommand OpenProjectCommand { get; }
    public ICommand OpenClearProjectConfirmationCommand { get; }
    public ICommand ConfirmClearProjectCommand { get; }
    public ICommand CancelClearProjectCommand { get; }
    public ICommand ShowHomeCommand { get; }
    public ICommand OpenRecentProjectCommand { get; }
    public ICommand RefreshPortalProjectsCommand { get; }
    public ICommand OpenPortalProjectCommand { get; }
    public ICommand ClosePortalProjectCommand { get; }
    public ICommand ImportPortalProjectCommand { get; }
    public ICommand SaveProjectCommand { get; }
    public ICommand SaveAsProjectCommand { get; }
    public ICommand ArchiveProjectCommand { get; }
    public ICommand CreateSnapshotCommand { get; }
    public ICommand RestoreLatestSnapshotCommand { get; }
    public ICommand DiagnoseProjectCommand { get; }
    public ICommand DuplicateProjectCommand { get; }
    public ICommand RecoverProjectCommand { get; }
    public ICommand ImportMediaCommand { get; }
    /// <summary>
    /// IsImporting's setter refreshes this command's enabled state, but only when it is a
    /// RelayCommand, because of the as-cast there.
    /// </summary>
    public ICommand CancelImportCommand { get; }
    public ICommand OpenGenerateVideoDialogCommand { get; }
    public ICommand BrowseGenerateVideoReferenceImageCommand { get; }
    public ICommand BrowseGenerateVideoReferenceVideoCommand { get; }
    public ICommand ConfirmGenerateVideoCommand { get; }
    public ICommand CancelGenerateVideoCommand { get; }
    public ICommand OpenVoiceLibraryAddDialogCommand { get; }
    public ICommand ConfirmVoiceLibraryAddCommand { get; }
    public ICommand CancelVoiceLibraryAddCommand { get; }
    public ICommand ToggleVoiceLibraryFavoritesCommand { get; }
    public ICommand ToggleVoiceLibraryMaleCommand { get; }
    public ICommand ToggleVoiceLibraryFemaleCommand { get; }
    public ICommand ToggleVoiceLibraryFavoriteCommand { get; }
    public ICommand RemoveVoiceLibraryVoiceCommand { get; }
    public ICommand CopyVoiceLibraryModelIdCommand { get; }
    public ICommand PlayVoiceLibraryPreviewCommand { get; }
    public ICommand RegenerateVoiceLibraryPreviewCommand { get; }
    public ICommand ConfirmVoicePreviewTextCommand { get; }
    public ICommand CancelVoicePreviewTextCommand { get; }
    public ICommand OpenAiProjectVoicePickerCommand { get; }
    public ICommand CloseAiProjectVoicePickerCommand { get; }
    public ICommand AddAiProjectVoiceCommand { get; }
    public ICommand RemoveAiProjectVoiceCommand { get; }
    public ICommand PlayAiProjectPlanVoicePreviewCommand { get; }
    public ICommand CloseSettingsDialogCommand { get; }
    public ICommand OpenMcpConnectionCommand { get; }
    public ICommand AddSelectedMediaToCanvasCommand { get; }
    public ICommand MoveMediaToActiveFolderCommand { get; }
    public ICommand PreviewMediaAssetCommand { get; }
    public ICommand CopyMediaPathCommand { get; }
    public ICommand CutMediaCommand { get; }
    public ICommand PasteMediaIntoFolderCommand { get; }
    public ICommand CreateMediaFolderCommand { get; }
    public ICommand NavigateMediaFolderUpCommand { get; }
    public ICommand AddMediaCatalogCommand { get; }
    public ICommand OpenRenameMediaCatalogCommand { get; }
    public ICommand RemoveMediaCatalogCommand { get; }
    public ICommand SetMediaScopeCommand { get; }
    public ICommand SetMediaFolderCommand { get; }
    public ICommand SetMediaKindFilterCommand { get; }
    public ICommand ToggleMediaFavoritesFilterCommand { get; }
    public ICommand ToggleMediaFavoriteCommand { get; }
    public ICommand RetryGoogleVeoMediaCommand { get; }
    public ICommand OpenMediaGenerationErrorCommand { get; }
    public ICommand CloseMediaGenerationErrorDialogCommand { get; }
    public ICommand OpenRenameMediaAssetCommand { get; }
    public ICommand OpenRenameMediaFolderCommand { get; }
    public ICommand ConfirmRenameMediaCommand { get; }
    public ICommand CancelRenameMediaCommand { get; }
    public ICommand DeleteMediaCommand { get; }
    public ICommand RelinkMediaCommand { get; }
    public ICommand RevealMediaCommand { get; }
    public ICommand ApplyTemplateCommand { get; }
    public ICommand ToggleTemplateFavoriteCommand { get; }
    public ICommand SaveSceneAsTemplateCommand { get; }
    public ICommand SetScenesLibraryTabCommand { get; }
    public ICommand SaveSelectedGroupToMyScenesCommand { get; }
    public ICommand AddReusableGroupToCanvasCommand { get; }
    public ICommand RenameMySceneCommand { get; }
    public ICommand ConfirmRenameMySceneCommand { get; }
    public ICommand CancelRenameMySceneCommand { get; }
    public ICommand DeleteMySceneCommand { get; }
    public ICommand AddTextLayerCommand { get; }
    public ICommand AddShapeLayerCommand { get; }
    public ICommand AddCameraLayerCommand { get; }
    public ICommand SelectLayerCommand { get; }
    public ICommand SelectStudioCategoryCommand { get; }
    public ICommand ShowStudioCategoriesCommand { get; }
    public ICommand SetEmojiLottieCategoryCommand { get; }
    public ICommand RefreshEmojiLottiesCommand { get; }
    public ICommand ToggleEmojiLottieFavoriteCommand { get; }
    public ICommand SetEffectVideoCategoryCommand { get; }
    public ICommand RefreshEffectVideosCommand { get; }
    public ICommand ToggleEffectVideoFavoriteCommand { get; }
    public ICommand SetTransitionShaderCategoryCommand { get; }
    public ICommand RefreshTransitionShadersCommand { get; }
    public ICommand ToggleTransitionShaderFavoriteCommand { get; }
    public ICommand ToggleRevealTransitionFavoriteCommand { get; }
    public ICommand OpenTimelineTransitionPickerCommand { get; }
    public ICommand ApplyTimelineTransitionCommand { get; }
    public ICommand CloseTimelineTransitionPickerCommand { get; }
    public ICommand DeleteTimelineTransitionCommand { get; }
    public ICommand DuplicateLayerCommand { get; }
    public ICommand GroupSelectedLayersCommand { get; }
    public ICommand OpenGroupCommand { get; }
    public ICommand CloseGroupCommand { get; }
    public ICommand UngroupLayerCommand { get; }
    public ICommand OpenGroupEasyEditDialogCommand { get; }
    public ICommand CloseGroupEasyEditDialogCommand { get; }
    public ICommand MoveGroupEasyEditPropertyUpCommand { get; }
    public ICommand MoveGroupEasyEditPropertyDownCommand { get; }
    public ICommand ToggleGroupEasyEditPropertyVisibilityCommand { get; }
    public ICommand LinkGroupEasyEditPropertyCommand { get; }
    public ICommand UnlinkGroupEasyEditPropertyCommand { get; }
    public ICommand DeleteLayerCommand { get; }
    public ICommand DeleteSelectedElementCommand { get; }
    public ICommand IsolateLayerCommand { get; }
    public ICommand ShowAllLayersCommand { get; }
    public ICommand AlignCenterCommand { get; }
    public ICommand DistributeHorizontalCommand { get; }
    public ICommand NudgeLayerCommand { get; }
    public ICommand ResetTransformCommand { get; }
    public ICommand SetViewportToolCommand { get; }
    public ICommand FitCanvasCommand { get; }
    public ICommand ZoomCanvasInCommand { get; }
    public ICommand ZoomCanvasOutCommand { get; }
    public ICommand ToggleSafeZonesCommand { get; }
    public ICommand ToggleGuidesCommand { get; }
    public ICommand BringSelectedForwardCommand { get; }
    public ICommand SendSelectedBackwardCommand { get; }
    public ICommand OrganizeSelectedElementCommand { get; }
    public ICommand SizeSelectedElementCommand { get; }
    public ICommand TogglePlaybackCommand { get; }
    public ICommand GoTimelineStartCommand { get; }
    public ICommand GoTimelineEndCommand { get; }
    public ICommand StepTimelineBackwardCommand { get; }
    public ICommand StepTimelineForwardCommand { get; }
    public ICommand StepFrameCommand { get; }
    public ICommand OpenCaptionSynchronizationCommand { get; }
    public ICommand CloseCaptionSynchronizationCommand { get; }
    public ICommand StartCaptionSynchronizationCommand { get; }
    public ICommand RestartCaptionSynchronizationCommand { get; }
    public ICommand ToggleCaptionSynchronizationPlaybackCommand { get; }
    public ICommand MarkCaptionSynchronizationStartCommand { get; }
    public ICommand MarkCaptionSynchronizationEndCommand { get; }
    public ICommand ApplyCaptionSynchronizationCommand { get; }
    public ICommand InvertCaptionSynchronizationTextSelectionCommand { get; }
    public ICommand ClearCaptionSynchronizationTextSelectionCommand { get; }
    public ICommand SplitClipCommand { get; }
    public ICommand DuplicateClipCommand { get; }
    public ICommand SelectTimelineClipCommand { get; }
    public ICommand TrimClipStartCommand { get; }
    public ICommand TrimClipEndCommand { get; }
    public ICommand ZoomTimelineInCommand { get; }
    public ICommand ZoomTimelineOutCommand { get; }
    public ICommand AddTimelineTrackAboveCommand { get; }
    public ICommand AddTimelineTrackBelowCommand { get; }
    public ICommand RemoveTimelineTrackCommand { get; }
    public ICommand RemoveExcessTimelineTracksCommand { get; }
    public ICommand ApplyAnimationPresetCommand { get; }
    public ICommand AddAnimationTimeKeyAtPlayheadCommand { get; }
    public ICommand DeleteSelectedAnimationTimeKeyCommand { get; }
    public ICommand DeleteAnimationTimeKeyCommand { get; }
    public ICommand SelectAnimationTimeKeyCommand { get; }
    public ICommand FirstAnimationTimeKeyCommand { get; }
    public ICommand PreviousAnimationTimeKeyCommand { get; }
    public ICommand NextAnimationTimeKeyCommand { get; }
    public ICommand LastAnimationTimeKeyCommand { get; }
    public ICommand SetMotionPhaseCommand { get; }
    public ICommand SelectMotionCategoryCommand { get; }
    public ICommand ApplyObjectMotionCommand { get; }
    public ICommand RemoveObjectMotionCommand { get; }
    public ICommand RemoveRevealEffectCommand { get; }
    public ICommand ApplyTextStyleCommand { get; }
    public ICommand CreateCaptionDocumentCommand { get; }
    public ICommand SplitCaptionCommand { get; }
    public ICommand MergeCaptionCommand { get; }
    public ICommand DropCharacterActionCommand { get; }
    public ICommand SelectModuleCommand { get; }
    public ICommand ToggleInspectorCommand { get; }
    public ICommand ToggleThemeCommand { get; }
    public ICommand SaveAvatarCommand { get; }
    public ICommand ApplyEffectCommand { get; }
    public ICommand ApplyTransitionCommand { get; }
    public ICommand GenerateDoodleCommand { get; }
    public ICommand RecordVoiceoverCommand { get; }
    public ICommand QueueExportCommand { get; }
    public ICommand ConfirmExportCommand { get; }
    public ICommand CancelExportCommand { get; }
    public ICommand CloseExportProgressCommand { get; }
    public ICommand BrowseExportOutputCommand { get; }
    public ICommand OpenExportOutputCommand { get; }
    public ICommand OpenExportOutputFolderCommand { get; }
    public ICommand SelectExportKindCommand { get; }
    public ICommand OpenPublishDialogCommand { get; }
    public ICommand CancelPublishCommand { get; }
    public ICommand BrowsePublishFileCommand { get; }
    public ICommand CopyPublishCopyCommand { get; }
    public ICommand ConfirmPublishCommand { get; }
    public ICommand EstimateVoiceoverCommand { get; }
    public ICommand PrepareExternalVoiceoverCommand { get; }
    public ICommand SyncLipsyncCommand { get; }
    public ICommand OpenSceneGeneratorCommand { get; }
    public ICommand CloseSceneGeneratorCommand { get; }
    public ICommand GenerateScenePlanCommand { get; }
    public ICommand GenerateSceneMediaCommand { get; }
    public ICommand AddSceneGeneratorToProjectCommand { get; }
    public ICommand PreviewSceneGeneratorElementCommand { get; }
    public ICommand SelectSceneGeneratorElementCommand { get; }
    public ICommand GenerateSceneGeneratorElementMediaCommand { get; }
    public ICommand PreviewSceneBuilderCommand { get; }
    public ICommand GenerateAiProjectPlanCommand { get; }
    public ICommand SelectAiProjectSceneCommand { get; }
    public ICommand OpenAiProjectMediaGenerationOptionsCommand { get; }
    public ICommand StartAiProjectMediaGenerationCommand { get; }
    public ICommand CancelAiProjectMediaGenerationOptionsCommand { get; }
    public ICommand OpenAiProjectSceneEditorCommand { get; }
    public ICommand RetryAiProjectSceneVideoCommand { get; }
    public ICommand RetryAiProjectCoverImageCommand { get; }
    public ICommand OpenAiProjectCatalogCandidatesCommand { get; }
    public ICommand CloseAiProjectCatalogCandidatesCommand { get; }
    public ICommand AddMoreAiProjectCatalogCandidatesCommand { get; }
    public ICommand SelectAiProjectCatalogCandidateCommand { get; }
    public ICommand CloseAiProjectSceneEditorCommand { get; }
    public ICommand AddAiProjectMessageCommand { get; }
    public ICommand OpenAiProjectMessageEditorCommand { get; }
    public ICommand RemoveAiProjectMessageCommand { get; }
    public ICommand RegenerateAiProjectMessageCommand { get; }
    public ICommand ConfirmAiProjectMessageEditCommand { get; }
    public ICommand CancelAiProjectMessageEditCommand { get; }
    public ICommand OpenAiProjectAddConfirmationCommand { get; }
    public ICommand BrowseAiProjectFinalVideoCommand { get; }
    public ICommand BrowseAiProjectVideoReferenceImageCommand { get; }
    public ICommand BrowseAiProjectVideoReferenceVideoCommand { get; }
    public ICommand BrowseAiProjectCoverReferenceImageCommand { get; }
    public ICommand CopyAiProjectSocialCopyCommand { get; }
    public ICommand ConfirmAiProjectAddToProjectCommand { get; }
    public ICommand CancelAiProjectAddConfirmationCommand { get; }
    public ICommand PreviewAiProjectMediaCommand { get; }
    public ICommand SelectAiProjectMusicCommand { get; }
    public ICommand CloseAiProjectMediaPreviewCommand { get; }
    public ICommand CloseAiProjectNotificationCommand { get; }
    public ICommand CloseAiProjectComposerCommand { get; }
    public ICommand PreviewAssetSuggestionsCommand { get; }
    public ICommand PreviewImageCleanupCommand { get; }
    public ICommand RunBackgroundRemovalCommand { get; }
    public ICommand AcceptAiRequestCommand { get; }
    public ICommand RejectAiRequestCommand { get; }
    public ICommand CreateSocialVariantCommand { get; }
    public ICommand ApplyCanvasPresetCommand { get; }
    public ICommand QueueBatchExportCommand { get; }
    public ICommand UndoCommand { get; }
    public ICommand RedoCommand { get; }
    public ICommand RunCommandPaletteCommand { get; }
    public ICommand ClearCachesCommand { get; }
    public ICommand RunPerformanceProfileCommand { get; }
    public ICommand LoadBundledPackageCommand { get; }
    public ICommand CreateSampleProjectCommand { get; }
    public ICommand CompleteOnboardingStepCommand { get; }
    public ICommand SkipOnboardingCommand { get; }
    public ICommand ResetOnboardingCommand { get; }
    public ICommand SavePreferencesCommand { get; }
    public ICommand SaveProviderCredentialCommand { get; }
    public ICommand TestProviderCredentialCommand { get; }
    public ICommand RemoveProviderCredentialCommand { get; }
    public ICommand ExportProviderCredentialsCommand { get; }
    public ICommand ImportProviderCredentialsCommand { get; }
    public ICommand RefreshPortalCredentialsCommand { get; }
    public ICommand ConnectTikTokCommand { get; }
    public ICommand RefreshTikTokConnectionCommand { get; }
    public ICommand DisconnectTikTokCommand { get; }
    public ICommand RunFirstLaunchChecksCommand { get; }
    public ICommand RunVisualQaCommand { get; }
    public ICommand ExportSupportBundleCommand { get; }

    /// <summary>
    /// Call once after construction and await it; the steps depend on each other's order, as noted
    /// below.
    /// </summary>
    public async Task InitializeAsync()
    {
        // CreateDirectory does nothing when a folder exists, so this is safe on every launch and
        // guarantees the project and Media folders before the cache folders are set up below.
        Directory.CreateDirectory(ProjectFolder);
        Directory.CreateDirectory(Path.Combine(ProjectFolder, "Media"));
        // Everything after this reads Preferences, so the load must finish before any of the
        // following steps run.
        Preferences = await _preferencesService.LoadPreferencesAsync();
        // Older or missing preference data may lack the generation node section; filling it here
        // keeps the next lines from dereferencing null.
        Preferences.GenerationNode ??= new GenerationNodePreferences();
        // An existing id is kept, so the device keeps one identity across launches once a
        // generated id is saved with the preferences.
        if (string.IsNullOrWhiteSpace(Preferences.GenerationNode.DeviceId))
        {
            // The "N" format gives 32 hex digits with no hyphens, so the id is a plain
            // alphanumeric token.
            Preferences.GenerationNode.DeviceId = Guid.NewGuid().ToString("N");
        }

        // The machine name is only a fallback; a display name the user already set is left alone.
        if (string.IsNullOrWhiteSpace(Preferences.GenerationNode.DisplayName))
        {
            Preferences.GenerationNode.DisplayName = Environment.MachineName;
        }

        // The field is assigned and the change raised by hand, so bindings update without going
        // through the property's setter.
        _isRemoteGenerationNodeEnabled = Preferences.GenerationNode.IsEnabled;
        OnPropertyChanged(nameof(IsRemoteGenerationNodeEnabled));
        // This runs before the portal refresh below, so a DeepSeek entry exists in
        // Preferences.Providers before portal credentials are applied.
        EnsureProviderPreference(DeepSeekProviderId, "RENTATOR_DEEPSEEK_API_KEY");
        // Portal credentials and generation configuration are refreshed before the last-used
        // prompts are restored. updateStatus: false keeps these startup refreshes from writing to
        // the status line.
        await RefreshPortalProviderCredentialsAsync(updateStatus: false);
        // Generation configuration comes from the portal too; unlike the two refreshes around it,
        // this call takes no status flag.
        await RefreshPortalGenerationConfigurationAsync();
        await RefreshTikTokConnectionStateAsync(updateStatus: false);
        // The restored prompts come from Preferences, so these assignments must stay after the
        // preferences load and are unaffected by the portal refreshes above.
        GenerateVideoPrompt = Preferences.LastGoogleVeoPrompt;
        GenerateImagePrompt = Preferences.LastModelsLabImagePrompt;
        GenerateImageModel = Preferences.LastModelsLabImageModel;
        GenerateAudioText = Preferences.LastFishAudioText;
        GenerateAudioVoiceId = Preferences.LastFishAudioVoiceId;
        // A blank or whitespace-only saved preview text falls back to the built-in sample
        // sentence, so voice previews always have text to speak.
        VoicePreviewText = string.IsNullOrWhiteSpace(Preferences.LastVoicePreviewText)
            ? "This is a pronunciation example for this voice"
            : Preferences.LastVoicePreviewText;
        GenerateMusicPrompt = Preferences.LastSunoMusicPrompt;
        GenerateMusicStyle = Preferences.LastSunoMusicStyle;
        GenerateMusicTitle = Preferences.LastSunoMusicTitle;
        GenerateMusicModel = Preferences.LastSunoMusicModel;
        GenerateMusicInstrumental = Preferences.LastSunoMusicInstrumental;
        // The AI project prompt is restored from the same preference object as the generation
        // fields above.
        AiProjectPrompt = Preferences.LastAiProjectPrompt;
        // Onboarding state is stored separately from preferences and loaded through its own call.
        OnboardingState = await _preferencesService.LoadOnboardingAsync();
        // Preferences are applied to the project before the defaults and catalogs below are seeded
        // into it.
        ApplyPreferencesToProject();
        // Cache folders live under ProjectFolder, which exists because of the CreateDirectory
        // calls at the top.
        _cacheMaintenance.EnsureCacheFolders(ProjectFolder);
        // The workspace, editor catalogs, templates and characters each get their defaults next,
        // all against the same Project instance.
        _workspace.EnsureDefaults(Project);
        ProjectFactory.SeedEditorCatalogs(Project);
        _templateLibraryService.EnsureDefaults(Project);
        _characterLibraryService.EnsureDefaults(Project);
        // A caption document is ensured after the defaults, so caption commands have a document to
        // work on.
        EnsureCaptionDocument();
        // The bundled sample package is registered on every start, so its assets are available
        // before any project is opened.
        _packageLibrary.RegisterPackage(Project, AssetPackageCatalog.BundledSample());
        // The stored layout replaces the project's layout object; the inspector flag on the next
        // line must be read after this so it reflects the saved layout.
        Project.Settings.Layout = await _projectStorage.LoadLayoutAsync();
        IsInspectorOpen = Project.Settings.Layout.IsInspectorOpen;
        // The editor workspace is activated once the layout and inspector state are in place.
        ActivateEditorWorkspace();
        // The theme uses the project's theme setting but the high-contrast flag from the
        // accessibility preferences.
        _themeService.Apply(Project.Settings.Theme, Preferences.Accessibility.HighContrast);
        // Both lists are refreshed before the home screen is shown, so it opens with recent and
        // portal projects filled in.
        await RefreshRecentProjectsAsync();
        await RefreshPortalProjectsAsync();
        IsHomeVisible = true;
        // The interval is taken in seconds from preferences; a value of 120, for example, saves
        // every two minutes. The timer starts only after the project is fully set up.
        _autosaveTimer.Interval = TimeSpan.FromSeconds(Preferences.AutosaveIntervalSeconds);
        _autosaveTimer.Start();
        // First-launch checks and a project diagnosis run once at startup; the diagnosis fills
        // IntegrityReport.
        RunFirstLaunchChecks();
        DiagnoseProject();
        // A startup log entry records the project id, theme and reduced-motion flag; the bool is
        // written as "True" or "False".
        await _desktopDiagnostics.WriteLogAsync(
            "Info",
            "App",
            "Desktop shell initialized",
            new Dictionary<string, string>
            {
                ["projectId"] = Project.ProjectId,
                ["theme"] = Preferences.Theme,
                ["reducedMotion"] = Preferences.Accessibility.ReducedMotion.ToString()
            });
        // This status text is set after the portal refreshes ran with updateStatus false, so it is
        // the message shown once startup finishes.
        StatusMessage = "Desktop shell loaded with WPF/MVVM foundation.";
        // Diagnostics, collections and the voice library refresh last, when preferences, project
        // and portal state are all loaded.
        RefreshDiagnostics();
        RefreshCollections();
        RefreshVoiceLibrary();
    }

    /// <summary>
    /// A null session and a session with no user are treated the same: the shell shows a generic
    /// placeholder identity and marks credits unavailable.
    /// </summary>
    private void ApplyPortalSession(DesktopPortalSession? session)
    {
        if (session?.User is null)
        {
            PortalUserDisplayName = "Rentator user";
            PortalUserEmail = string.Empty;
            // The placeholder initials are a fixed single letter, so the avatar badge never
            // renders empty when signed out.
            PortalUserInitials = "X";
            // The return skips the signed-in branch, so credits stay unavailable instead of
            // showing as syncing.
            SetPortalCreditsUnavailable("Connect to Rentator Portal");
            return;
        }

        // A blank display name falls back to the email; for example a user with display name "  "
        // shows their email as the name.
        PortalUserDisplayName = string.IsNullOrWhiteSpace(session.User.DisplayName)
            ? session.User.Email
            : session.User.DisplayName;
        PortalUserEmail = session.User.Email;
        // Initials are built from the chosen display name together with the email.
        PortalUserInitials = BuildPortalUserInitials(PortalUserDisplayName, PortalUserEmail);
        // With a user present, credits are put into a syncing state; this method does not itself
        // fetch the balance.
        SetPortalCreditsSyncing();
    }

    /// <summary>
    /// Adds an enabled entry for the provider when the preferences have none, and gives an entry
    /// without an environment variable the named one.
    /// </summary>
    private void EnsureProviderPreference(string providerId, string credentialEnvironmentVariable)
    {
        // The match ignores case, so an entry stored as "deepseek" counts as the same provider as
        // "DeepSeek"; only the first match is repaired.
        var provider = Preferences.Providers.FirstOrDefault(item =>
            item.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase));
        if (provider is null)
        {
            // A missing provider is added as enabled, so it is turned on by default.
            Preferences.Providers.Add(new ProviderPreference
            {
                ProviderId = providerId,
                IsEnabled = true,
                CredentialEnvironmentVariable = credentialEnvironmentVariable
            });
            // Returning here skips the repair below, which only concerns entries that already
            // existed.
            return;
        }

        // An existing entry keeps its IsEnabled value and any variable name it already has; only a
        // blank or whitespace name is replaced.
        if (string.IsNullOrWhiteSpace(provider.CredentialEnvironmentVariable))
        {
            provider.CredentialEnvironmentVariable = credentialEnvironmentVariable;
        }
    }
}
