/*
 * Runs the editor's workspace commands from the main window. These cover accepting, rejecting and
 * creating AI-assist previews, resizing the canvas, and adding a social variant through the
 * undoable command history. They also drive the render queue, onboarding, preferences and provider
 * credentials, and load provider credentials and generation-model settings from the portal,
 * falling back to a local cache. Most handlers change the shared Project or Preferences through an
 * injected service, then call RefreshCollections and set StatusMessage so bound views show the
 * result. The generation configuration stored by the portal refresh is read later by
 * GenerationModels, ConfiguredModelId and VideoModelOptions.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Win32;
using NAudio.Wave;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;
using Rentator.Rendering.Preview;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Applies a pending preview to the project; any parameter that is not an AiAssistRequest makes
    /// this a no-op. The tool kind selects which accept method on the AI tools service inserts the
    /// result into Project.
    /// </summary>
    private void AcceptAiRequest(object? parameter)
    {
        if (parameter is not AiAssistRequest request)
        {
            return;
        }

        try
        {
            // Accepting counts as the user's spend confirmation. The flag becomes true exactly
            // when the request requires confirmation and stays false otherwise.
            request.UserConfirmedSpend = request.RequiresConfirmation;
            // Only the two single-asset tools set this, and it is read only for their status text.
            MediaAsset? asset = null;
            switch (request.Tool)
            {
                case AiToolKind.SceneBuilder:
                    Scene scene = _aiTools.AcceptSceneBuilder(Project, request);
                    StatusMessage = $"Accepted scene-builder preview and inserted scene '{scene.Name}'.";
                    break;
                case AiToolKind.BackgroundRemoval:
                    asset = _aiTools.AcceptBackgroundRemoval(Project, request);
                    StatusMessage = $"Accepted background-removal preview and inserted '{asset.Name}'.";
                    break;
                case AiToolKind.ImageCleanup:
                    asset = _aiTools.AcceptImageCleanup(Project, request);
                    StatusMessage = $"Accepted image-cleanup preview and inserted '{asset.Name}'.";
                    break;
                case AiToolKind.AssetSuggestions:
                    IReadOnlyList<MediaAsset> suggestions = _aiTools.AcceptAssetSuggestions(Project, request);
                    StatusMessage = $"Accepted {suggestions.Count} asset helper suggestions.";
                    break;
                // Any tool kind other than the four above has no accept path here, so the request
                // is rejected with a fixed reason instead of being applied.
                default:
                    _aiTools.Reject(request, "This helper is preview-only in the current desktop build.");
                    StatusMessage = "Preview-only helper was rejected without changing the project.";
                    break;
            }

            // Runs after every branch, including the rejection one, so the preview lists and the
            // mode summary binding are re-read after the request changed state.
            RefreshCollections();
            OnPropertyChanged(nameof(AiAssistModeSummary));
        }
        catch (Exception ex)
        {
            // Because the refresh sits inside the try, a failing accept shows only the exception
            // message and skips RefreshCollections.
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Has no try block, so an exception from Reject reaches whatever invoked the command.
    /// </summary>
    private void RejectAiRequest(object? parameter)
    {
        if (parameter is not AiAssistRequest request)
        {
            return;
        }

        _aiTools.Reject(request, "User rejected preview.");
        RefreshCollections();
        StatusMessage = $"Rejected {request.Tool} preview without changing project assets.";
    }

    /// <summary>
    /// Previews generated asset helpers for the AI prompt. With AI tools turned off the request is
    /// the manual fallback; a refusal (budget) is shown as the status.
    /// </summary>
    private void PreviewAssetSuggestions()
    {
        try
        {
            // When AI assist is off, the manual fallback request is created instead of a provider
            // preview. A null prompt is passed as an empty string.
            AiAssistRequest request = Project.Settings.AiAssist.IsEnabled
                ? _aiTools.CreatePreviewRequest(Project, AiToolKind.AssetSuggestions, AiPrompt ?? "")
                : _aiTools.CreateDisabledFallbackRequest(Project, AiToolKind.AssetSuggestions, AiPrompt ?? "");
            RefreshCollections();
            StatusMessage = $"Asset suggestions preview ({request.AssetProposals.Count} proposal(s)): {request.CostEstimateMessage}";
        }
        catch (InvalidOperationException ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Previews a non-destructive cleanup of the selected layer's image; without a selected image
    /// the service picks the first image asset when the preview is accepted.
    /// </summary>
    private void PreviewImageCleanup()
    {
        try
        {
            // Only the enabled path passes the selected layer's asset id, which is null when no
            // layer is selected. The fallback request gets no asset at all.
            AiAssistRequest request = Project.Settings.AiAssist.IsEnabled
                ? _aiTools.CreatePreviewRequest(Project, AiToolKind.ImageCleanup, AiPrompt ?? "", SelectedLayer?.AssetId)
                : _aiTools.CreateDisabledFallbackRequest(Project, AiToolKind.ImageCleanup, AiPrompt ?? "");
            RefreshCollections();
            StatusMessage = $"Image cleanup preview: {request.CostEstimateMessage}";
        }
        catch (InvalidOperationException ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Background removal needs a source: the project asset shown by the selected layer.
    /// </summary>
    private void RunBackgroundRemoval()
    {
        // Matches the asset id case-insensitively. With no layer selected the compared id is null,
        // so no asset with an id matches and the handler stops with the hint below.
        var source = Project.MediaAssets.FirstOrDefault(item =>
            string.Equals(item.Id, SelectedLayer?.AssetId, StringComparison.OrdinalIgnoreCase));
        // Audio assets have no background to remove; any other asset kind continues.
        if (source is null || source.Kind == AssetKind.Audio)
        {
            StatusMessage = "Select an image or video layer to remove its background.";
            return;
        }

        try
        {
            AiAssistRequest request = Project.Settings.AiAssist.IsEnabled
                ? _aiTools.CreatePreviewRequest(Project, AiToolKind.BackgroundRemoval, AiPrompt ?? "", source.Id)
                : _aiTools.CreateDisabledFallbackRequest(Project, AiToolKind.BackgroundRemoval, AiPrompt ?? "");
            RefreshCollections();
            StatusMessage = $"Background removal preview for {source.Name}: {request.CostEstimateMessage}";
        }
        catch (InvalidOperationException ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Adds a vertical social variant as an undoable timeline command and keeps enough of the old
    /// canvas state to reverse it.
    /// </summary>
    private void CreateSocialVariant()
    {
        // Prefers the project's own preset with id "social-9x16". Otherwise it takes element 1 of
        // the default catalog, so that catalog must hold at least two presets.
        SocialPlatformPreset preset = Project.SocialPresets.FirstOrDefault(item => item.Id == "social-9x16") ?? SocialPlatformPresetCatalog.Defaults()[1];
        // The old canvas size, preset id and safe zones are captured before execute runs, because
        // the undo lambda restores exactly these values.
        int oldWidth = Project.Canvas.Width;
        int oldHeight = Project.Canvas.Height;
        string oldPreset = Project.Canvas.ActiveSocialPresetId;
        // The safe zones are copied field by field, so later in-place edits of the current zone
        // objects cannot change the saved state.
        List<SafeZone> oldSafeZones = Project.Canvas.SafeZones.Select(zone => new SafeZone { Name = zone.Name, Left = zone.Left, Top = zone.Top, Right = zone.Right, Bottom = zone.Bottom }).ToList();
        // Assigned by the execute lambda so undo can remove the same variant instance. It stays
        // null if execute never ran, and undo then only restores the canvas.
        ProjectVariant? variant = null;

        _commandHistory.Execute(
            Project,
            $"Create {preset.AspectRatio} variant",
            EditorCommandScope.Timeline,
            execute: () => variant = SocialVariantFactory.CreateVariant(Project, preset),
            undo: () =>
            {
                // Undo restores every canvas field captured above, not just the variant list,
                // since the afterSummary describes the canvas being resized by the variant.
                if (variant is not null) Project.Variants.Remove(variant);
                Project.Canvas.Width = oldWidth;
                Project.Canvas.Height = oldHeight;
                Project.Canvas.ActiveSocialPresetId = oldPreset;
                Project.Canvas.SafeZones = oldSafeZones;
            },
            beforeSummary: $"{oldWidth} x {oldHeight} canvas.",
            afterSummary: $"{preset.Width} x {preset.Height} canvas with safe zones and adaptation checklist.");

        // Canvas notifications are raised here once after execute. Undo and Redo below only
        // refresh collections.
        NotifyCanvasResolutionChanged();
        StatusMessage = $"Created {preset.Name} variant without dropping project data.";
    }

    /// <summary>
    /// Parameters that are not a SocialPlatformPreset are ignored.
    /// </summary>
    private void ApplyCanvasPreset(object? parameter)
    {
        if (parameter is not SocialPlatformPreset preset)
        {
            return;
        }

        SetCanvasSize(preset.Width, preset.Height, preset.Id, preset.SafeZones);
        StatusMessage = $"Canvas resolution set to {preset.Name} ({preset.Width} x {preset.Height}).";
    }

    /// <summary>
    /// Clamps each side to 120..7680; for example, 100 x 9000 becomes 120 x 7680. It returns early
    /// without notifying when the clamped size and the preset id (case-insensitive) already match.
    /// That early return applies even if a new safe-zone list was passed. A null safeZones keeps
    /// the current zones.
    /// </summary>
    private void SetCanvasSize(int width, int height, string presetId, IReadOnlyList<SafeZone>? safeZones = null)
    {
        int clampedWidth = Math.Clamp(width, 120, 7680);
        int clampedHeight = Math.Clamp(height, 120, 7680);
        if (Project.Canvas.Width == clampedWidth
            && Project.Canvas.Height == clampedHeight
            && string.Equals(Project.Canvas.ActiveSocialPresetId, presetId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Project.Canvas.Width = clampedWidth;
        Project.Canvas.Height = clampedHeight;
        Project.Canvas.ActiveSocialPresetId = presetId;
        if (safeZones is not null)
        {
            // Copies each zone so the canvas never shares SafeZone instances with the preset it
            // came from.
            Project.Canvas.SafeZones = safeZones.Select(zone => new SafeZone { Name = zone.Name, Left = zone.Left, Top = zone.Top, Right = zone.Right, Bottom = zone.Bottom }).ToList();
        }
        NotifyCanvasResolutionChanged();
    }

    /// <summary>
    /// Raises change notifications for every canvas-derived property, then refreshes collections. A
    /// new property that depends on canvas size must be added here, or its binding keeps the old
    /// value.
    /// </summary>
    private void NotifyCanvasResolutionChanged()
    {
        OnPropertyChanged(nameof(CanvasSizeLabel));
        OnPropertyChanged(nameof(CanvasWidth));
        OnPropertyChanged(nameof(CanvasHeight));
        OnPropertyChanged(nameof(GenerateVideoResolutionLabel));
        OnPropertyChanged(nameof(CanvasBleedMargin));
        OnPropertyChanged(nameof(CanvasWorkSurfaceWidth));
        OnPropertyChanged(nameof(CanvasWorkSurfaceHeight));
        OnPropertyChanged(nameof(CanvasViewportRight));
        OnPropertyChanged(nameof(CanvasViewportBottom));
        OnPropertyChanged(nameof(ShowCanvasSafeZoneOverlay));
        RefreshCollections();
    }

    /// <summary>
    /// Runs inside the busy wrapper, so the UI shows progress while the queue is processed.
    /// </summary>
    private async Task QueueBatchExportAsync()
    {
        await RunBusyAsync("Processing render queue", async () =>
        {
            // Uses at most the first two project export profiles. When the project has none, it
            // uses the first two catalog defaults.
            List<ExportQualityProfile> profiles = Project.ExportProfiles.Take(2).ToList();
            if (profiles.Count == 0)
            {
                profiles = ExportProfileCatalog.Defaults().Take(2).ToList();
            }
            // Queued outputs go to the Exports folder under the project folder. The queue is then
            // processed one item at a time.
            _renderQueue.EnqueueBatch(Project, profiles, Path.Combine(ProjectFolder, "Exports"));
            await _renderQueue.ProcessSequentiallyAsync(Project, projectFolder: ProjectFolder);
            RefreshCollections();
            // The count reported is the number of profiles queued, not a count returned by
            // processing.
            StatusMessage = $"Processed {profiles.Count} queued exports with history and diagnostics.";
        });
    }

    private void Undo()
    {
        // A null entry means the history had nothing to undo; collections are refreshed in both
        // cases.
        EditorCommandEntry? entry = _commandHistory.Undo(Project);
        RefreshCollections();
        StatusMessage = entry is null ? "Nothing to undo." : $"Undid {entry.Name}.";
    }

    private void Redo()
    {
        EditorCommandEntry? entry = _commandHistory.Redo(Project);
        RefreshCollections();
        StatusMessage = entry is null ? "Nothing to redo." : $"Redid {entry.Name}.";
    }

    /// <summary>Raised when Project.Settings.Layout was replaced; the window re-applies its panel widths.</summary>
    public event EventHandler? LayoutApplied;

    /// <summary>
    /// A non-string parameter runs "navigate.export". The current layout reference is kept so a
    /// replaced layout can be detected afterwards.
    /// </summary>
    private void RunCommandPaletteAction(object? parameter)
    {
        string actionId = parameter as string ?? "navigate.export";
        var layout = Project.Settings.Layout;
        string result = _workspace.RunCommandPaletteAction(Project, actionId);
        // Re-syncs the active module from the possibly changed layout. If no module matches its
        // title or alias, the current module stays.
        ActiveModule = FindModuleByTitleOrAlias(Project.Settings.Layout.ActiveModule) ?? ActiveModule;
        // A replaced layout (workspace.reset) is applied: the inspector state here, the panel
        // widths by the window (LayoutApplied).
        if (!ReferenceEquals(layout, Project.Settings.Layout))
        {
            IsInspectorOpen = Project.Settings.Layout.IsInspectorOpen;
            LayoutApplied?.Invoke(this, EventArgs.Empty);
        }
        OnPropertyChanged(nameof(WorkspaceSummary));
        RefreshCollections();
        StatusMessage = result;
    }

    private void OpenMcpConnection()
    {
        // The server is looked up in application properties. When it is missing or of another
        // type, only the status explains it.
        if (System.Windows.Application.Current.Properties["RentatorMcpServer"] is not McpLocalServer server)
        {
            StatusMessage = "The local MCP server is unavailable.";
            return;
        }

        // Opens a modal dialog owned by the main window; the command returns after the dialog
        // closes.
        var window = new McpConnectionWindow(server)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        window.ShowDialog();
    }

    private void ClearCaches()
    {
        try
        {
            // Creates the cache folders first, so clearing also works on a project whose folders
            // were never created.
            _cacheMaintenance.EnsureCacheFolders(ProjectFolder);
            IReadOnlyList<string> cleared = _cacheMaintenance.ClearProjectCaches(Project, ProjectFolder);
            OnPropertyChanged(nameof(PerformanceSummary));
            RefreshCollections();
            StatusMessage = $"Cleared cache folders: {string.Join(", ", cleared)}.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    private void RunPerformanceProfile()
    {
        // Disposal runs before profiling and invalidation runs after it. Each runs only when its
        // performance setting is on; a step that is off reports 0.
        int disposed = Project.Settings.Performance.DisposeUnusedResourcesOnIdle
            ? _cacheMaintenance.DisposeUnusedResourceEntries(Project)
            : 0;
        IReadOnlyList<PerformanceScenarioResult> profile = _performanceProfiler.ProfileModerateProject(Project);
        int invalidated = Project.Settings.Performance.InvalidateRenderCacheOnTimelineChange
            ? _cacheMaintenance.InvalidateRenderCache(Project, "timeline/profile refresh")
            : 0;
        RefreshCollections();
        OnPropertyChanged(nameof(PerformanceEvidenceSummary));
        StatusMessage = $"Profiled {profile.Count} responsiveness scenarios; disposed {disposed} stale cache entries and invalidated {invalidated} render cache entries.";
    }

    private void LoadBundledPackage()
    {
        // Has no error handling, so a failure to register propagates to the command.
        _packageLibrary.RegisterBundledSamplePackage(Project);
        RefreshCollections();
        StatusMessage = "Bundled starter package registered and searchable in the media library.";
    }

    /// <summary>
    /// Command entry point; the overload below does the work inside the busy wrapper. A parameter
    /// that is not a SampleWorkflow is ignored.
    /// </summary>
    private async Task CreateSampleProjectAsync(object? parameter)
    {
        if (parameter is not SampleWorkflow workflow)
        {
            return;
        }

        await RunBusyAsync($"Creating {workflow.Title} sample", () => CreateSampleProjectAsync(workflow));
    }

    /// <summary>
    /// Builds a sample project on disk, saves it, renders one export, records onboarding progress
    /// and switches to the editor.
    /// </summary>
    private async Task CreateSampleProjectAsync(SampleWorkflow workflow)
    {
        var project = SampleProjectFactory.CreateSampleProject(workflow);
        var safeName = FileNameSanitizer.Sanitize(project.Name);
        // The folder name is the sanitized project name plus the first eight characters of
        // ProjectId. A ProjectId shorter than eight characters makes Substring throw.
        var projectFolder = Path.Combine(_projectStorage.ProjectsRoot, $"{safeName}-{project.ProjectId.Substring(0, 8)}");
        // Directory.CreateDirectory succeeds when the folder already exists, so re-running over an
        // existing folder does not fail.
        Directory.CreateDirectory(projectFolder);
        Directory.CreateDirectory(Path.Combine(projectFolder, "Media"));
        Directory.CreateDirectory(Path.Combine(projectFolder, "Exports"));
        Directory.CreateDirectory(Path.Combine(projectFolder, "Snapshots"));
        Directory.CreateDirectory(Path.Combine(projectFolder, "Waveforms"));
        Directory.CreateDirectory(Path.Combine(projectFolder, "PreviewCache"));
        Directory.CreateDirectory(Path.Combine(projectFolder, "Packages"));
        var projectPath = Path.Combine(projectFolder, $"{safeName}.xzynproj");
        // The location and Project are replaced before seeding and saving, so every later step in
        // this method works on the new sample.
        _projectLocation = new ProjectLocation(project, projectPath, projectFolder);
        Project = project;
        AiProjectPlan = null;
        ApplyPreferencesToProject();
        ProjectFactory.SeedEditorCatalogs(Project);
        EnsureCaptionDocument();
        // This first save stores the seeded project. The second save below also stores the
        // workspace defaults, the registered package and the export results added in between.
        await _projectStorage.SaveAsync(Project, projectPath);

        _workspace.EnsureDefaults(Project);
        _packageLibrary.RegisterPackage(Project, AssetPackageCatalog.BundledSample());
        // Profile choice: the workflow's profile id, else the first project profile, else the
        // first catalog default.
        var exportProfile = Project.ExportProfiles.FirstOrDefault(item => item.Id == workflow.ExportProfileId)
            ?? Project.ExportProfiles.FirstOrDefault()
            ?? ExportProfileCatalog.Defaults()[0];
        // Clearing first leaves only the sample's export in the queue before it is processed.
        Project.RenderQueue.Clear();
        var queuedItems = _renderQueue.EnqueueBatch(Project, [exportProfile], Path.Combine(ProjectFolder, "Exports"));
        await _renderQueue.ProcessSequentiallyAsync(Project, null, CancellationToken.None, ProjectFolder);

        // Output path: the first queued item's path, else the last completed item's path, else an
        // empty string.
        SampleOutputPath = queuedItems.FirstOrDefault()?.OutputPath
            ?? Project.RenderQueue.LastOrDefault(item => item.Status == RenderQueueStatus.Completed)?.OutputPath
            ?? string.Empty;
        OnboardingState.LastSampleWorkflowId = workflow.Id;
        // Marks both onboarding steps and saves the onboarding state before the project is saved
        // again.
        OnboardingWorkflow.CompleteStep(OnboardingState, "choose-sample");
        OnboardingWorkflow.CompleteStep(OnboardingState, "queue-export");
        await _preferencesService.SaveOnboardingAsync(OnboardingState);
        await _projectStorage.SaveAsync(Project, projectPath);
        await _projectStorage.AddRecentAsync(projectPath);
        await _desktopDiagnostics.WriteLogAsync(
            "Info",
            "Onboarding",
            "Sample project created",
            new Dictionary<string, string>
            {
                ["workflowId"] = workflow.Id,
                ["projectId"] = Project.ProjectId,
                ["sampleOutputPath"] = SampleOutputPath
            });

        OnPropertyChanged(nameof(ProjectPath));
        OnPropertyChanged(nameof(ActiveMediaPreviewRoot));
        OnPropertyChanged(nameof(OnboardingProgressLabel));
        OnPropertyChanged(nameof(ShowOnboarding));
        // Switches from the home screen to the editor only after the new project's bindings were
        // notified.
        ActivateEditorWorkspace();
        IsHomeVisible = false;
        await RefreshRecentProjectsAsync();
        RefreshCollections();
        StatusMessage = $"Created sample '{workflow.Title}' and wrote a deterministic local export artifact.";
    }

    private async Task CompleteOnboardingStepAsync(object? parameter)
    {
        // A non-string parameter completes the currently active step.
        string stepId = parameter as string ?? OnboardingState.ActiveStepId;
        OnboardingWorkflow.CompleteStep(OnboardingState, stepId);
        await _preferencesService.SaveOnboardingAsync(OnboardingState);
        OnPropertyChanged(nameof(OnboardingProgressLabel));
        OnPropertyChanged(nameof(ShowOnboarding));
        RefreshCollections();
        StatusMessage = $"Completed onboarding step '{stepId}'.";
    }

    private async Task SkipOnboardingAsync()
    {
        OnboardingWorkflow.Skip(OnboardingState);
        await _preferencesService.SaveOnboardingAsync(OnboardingState);
        OnPropertyChanged(nameof(ShowOnboarding));
        StatusMessage = "Onboarding skipped. It can be reset from Settings.";
    }

    private async Task ResetOnboardingAsync()
    {
        // Replaces the whole onboarding state with a fresh one built from the catalog's steps,
        // rather than editing the old state.
        OnboardingState = OnboardingWorkflow.Reset(DesktopExperienceCatalog.OnboardingSteps());
        await _preferencesService.SaveOnboardingAsync(OnboardingState);
        RefreshCollections();
        StatusMessage = "Onboarding reset with guided steps and sample workflows.";
    }

    private async Task SavePreferencesAsync()
    {
        try
        {
            // The saving flag is cleared in finally, so a failed save does not leave the settings
            // view stuck in its saving state.
            IsSettingsSaving = true;
            SettingsStatusMessage = "Saving settings...";
            // Order matters: preferences are applied to the project and the AI composition is
            // persisted before saving. The timer then takes the saved interval in seconds, and the
            // project is autosaved last. A failure partway through leaves the earlier steps done.
            ApplyPreferencesToProject();
            PersistAiProjectComposition();
            await _preferencesService.SavePreferencesAsync(Preferences);
            _autosaveTimer.Interval = TimeSpan.FromSeconds(Preferences.AutosaveIntervalSeconds);
            await _projectStorage.SaveAutosaveAsync(Project, _projectLocation?.ProjectFilePath);
            await _desktopDiagnostics.WriteLogAsync("Info", "Settings", "Preferences saved", new Dictionary<string, string>
            {
                ["theme"] = Preferences.Theme,
                ["reducedMotion"] = Preferences.Accessibility.ReducedMotion.ToString(),
                ["highContrast"] = Preferences.Accessibility.HighContrast.ToString(),
                ["privacyDiagnostics"] = Preferences.Privacy.AllowAnonymousUsageDiagnostics.ToString()
            });
            RefreshCollections();
            SettingsStatusMessage = "Settings saved; accessibility and theme changes are active.";
            StatusMessage = "Preferences saved to app data; provider API keys stay protected in local user storage.";
        }
        catch (Exception ex)
        {
            SettingsStatusMessage = $"Settings save failed: {ex.Message}";
            StatusMessage = SettingsStatusMessage;
        }
        finally
        {
            IsSettingsSaving = false;
        }
    }

    /// <summary>
    /// Stores the pending key for the provider and saves preferences. The status then shows the
    /// provider's LastTestResult.
    /// </summary>
    private async Task SaveProviderCredentialAsync(object? parameter)
    {
        if (parameter is not ProviderPreference provider)
        {
            return;
        }

        // Has no try block, so storage failures propagate to the command.
        await _credentialReferences.SaveLocalCredentialAsync(Preferences, provider.ProviderId, provider.PendingCredentialValue);
        await _preferencesService.SavePreferencesAsync(Preferences);
        await _desktopDiagnostics.WriteLogAsync("Info", "Provider", "Local provider API key saved", new Dictionary<string, string>
        {
            ["providerId"] = provider.ProviderId,
            ["hasLocalCredential"] = provider.HasLocalCredential.ToString()
        });
        RefreshCollections();
        SettingsStatusMessage = provider.LastTestResult;
        StatusMessage = provider.LastTestResult;
    }

    private async Task TestProviderCredentialAsync(object? parameter)
    {
        // Without a provider parameter, this falls back to the "external-tts" entry and does
        // nothing if that entry is absent.
        ProviderPreference? provider = parameter as ProviderPreference
            ?? Preferences.Providers.FirstOrDefault(item => item.ProviderId == "external-tts");
        if (provider is null)
        {
            return;
        }

        // A non-blank pending key is stored first so the test covers the key the user just
        // entered.
        if (!string.IsNullOrWhiteSpace(provider.PendingCredentialValue))
        {
            await _credentialReferences.SaveLocalCredentialAsync(Preferences, provider.ProviderId, provider.PendingCredentialValue);
        }

        string result = _credentialReferences.TestCredentialReference(provider);
        await _preferencesService.SavePreferencesAsync(Preferences);
        await _desktopDiagnostics.WriteLogAsync("Info", "Provider", "Provider credential tested", new Dictionary<string, string>
        {
            ["providerId"] = provider.ProviderId,
            ["result"] = result
        });
        RefreshCollections();
        SettingsStatusMessage = result;
        StatusMessage = result;
    }

    private async Task RemoveProviderCredentialAsync(object? parameter)
    {
        // Uses the same fallback to the "external-tts" provider as the test command.
        ProviderPreference? provider = parameter as ProviderPreference
            ?? Preferences.Providers.FirstOrDefault(item => item.ProviderId == "external-tts");
        if (provider is null)
        {
            return;
        }

        await _credentialReferences.RemoveCredentialReferenceAsync(provider);
        await _preferencesService.SavePreferencesAsync(Preferences);
        RefreshCollections();
        SettingsStatusMessage = provider.LastTestResult;
        StatusMessage = provider.LastTestResult;
    }

    private async Task ExportProviderCredentialsAsync()
    {
        // A null or blank path means the dialog was cancelled, and nothing is written.
        string? path = _fileDialog.SaveProviderCredentialsFile();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            int count = await _credentialReferences.ExportCredentialsAsync(Preferences, path);
            await _desktopDiagnostics.WriteLogAsync("Info", "Provider", "Provider API keys exported", new Dictionary<string, string>
            {
                ["count"] = count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["fileName"] = Path.GetFileName(path)
            });
            SettingsStatusMessage = count == 0 ? "No provider API keys were available to export." : $"Exported {count} provider API key(s).";
            StatusMessage = SettingsStatusMessage;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or System.Security.Cryptography.CryptographicException)
        {
            SettingsStatusMessage = $"Provider key export failed: {ex.Message}";
            StatusMessage = SettingsStatusMessage;
            _fileDialog.ShowError("Export provider keys", SettingsStatusMessage);
        }
    }

    private async Task ImportProviderCredentialsAsync()
    {
        string? path = _fileDialog.OpenProviderCredentialsFile();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            // Preferences are saved right after the import so the imported keys persist before the
            // log entry is written.
            int count = await _credentialReferences.ImportCredentialsAsync(Preferences, path);
            await _preferencesService.SavePreferencesAsync(Preferences);
            RefreshCollections();
            await _desktopDiagnostics.WriteLogAsync("Info", "Provider", "Provider API keys imported", new Dictionary<string, string>
            {
                ["count"] = count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["fileName"] = Path.GetFileName(path)
            });
            SettingsStatusMessage = count == 0 ? "No provider API keys were found in the selected file." : $"Imported {count} provider API key(s).";
            StatusMessage = SettingsStatusMessage;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or System.Security.Cryptography.CryptographicException or FormatException)
        {
            SettingsStatusMessage = $"Provider key import failed: {ex.Message}";
            StatusMessage = SettingsStatusMessage;
            _fileDialog.ShowError("Import provider keys", SettingsStatusMessage);
        }
    }

    private async Task RefreshPortalCredentialsAsync()
    {
        // Credentials report their status, and the connection-state refresh that follows stays
        // silent.
        await RefreshPortalProviderCredentialsAsync(updateStatus: true);
        await RefreshTikTokConnectionStateAsync(updateStatus: false);
    }

    /// <summary>
    /// Tries the portal first and caches a successful response. On the listed network or parse
    /// failures it loads the cache instead, and usedCache is true only when the cache returned
    /// data. Without an auth service it reads only the cache. When neither source has data it
    /// returns without applying anything, and it reports a failure only when updateStatus is set.
    /// </summary>
    private async Task RefreshPortalProviderCredentialsAsync(bool updateStatus)
    {
        DesktopProviderCredentialsResponse? credentials = null;
        bool usedCache = false;
        if (_portalAuthService is not null)
        {
            try
            {
                credentials = await _portalAuthService.GetProviderCredentialsAsync();
                _portalCredentialCache.Save(credentials);
            }
            catch (Exception ex) when (ex is DesktopPortalAuthException or HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
            {
                credentials = _portalCredentialCache.Load();
                usedCache = credentials is not null;
                if (credentials is null && updateStatus)
                {
                    SettingsStatusMessage = $"Rentator Portal credentials unavailable: {ex.Message}";
                    StatusMessage = SettingsStatusMessage;
                }
            }
        }
        else
        {
            credentials = _portalCredentialCache.Load();
            usedCache = credentials is not null;
        }

        if (credentials is null)
        {
            return;
        }

        ApplyPortalProviderCredentials(credentials);
        RefreshCollections();
        // The sync time is converted to local time and shown in the short general date format.
        string detail = usedCache
            ? $"Using cached Rentator Portal credentials from {credentials.SyncedAtUtc.LocalDateTime:g}."
            : $"Synced {credentials.Providers.Count} provider credential(s) from Rentator Portal.";
        await _desktopDiagnostics.WriteLogAsync("Info", "Provider", usedCache ? "Loaded cached Portal provider credentials" : "Synced Portal provider credentials", new Dictionary<string, string>
        {
            ["count"] = credentials.Providers.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["source"] = usedCache ? "Cache" : "Portal"
        });
        if (updateStatus)
        {
            SettingsStatusMessage = detail;
            StatusMessage = detail;
        }
    }

    /// <summary>
    /// Same portal-then-cache pattern as the credentials refresh, but failures are silent. A
    /// configuration with no models is treated as missing, so the previously stored configuration
    /// stays in use.
    /// </summary>
    private async Task RefreshPortalGenerationConfigurationAsync()
    {
        DesktopGenerationConfigurationResponse? configuration = null;
        bool usedCache = false;
        if (_portalAuthService is not null)
        {
            try
            {
                configuration = await _portalAuthService.GetGenerationConfigurationAsync();
                _generationConfigurationCache.Save(configuration);
            }
            catch (Exception ex) when (ex is DesktopPortalAuthException or HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
            {
                configuration = _generationConfigurationCache.Load();
                usedCache = configuration is not null;
            }
        }
        else
        {
            configuration = _generationConfigurationCache.Load();
            usedCache = configuration is not null;
        }

        if (configuration is null || configuration.Models.Count == 0)
        {
            return;
        }

        // Stored for GenerationModels and VideoModelOptions, which build the model lists from it.
        _generationConfiguration = configuration;
        var defaultVideo = GenerationModels("video").FirstOrDefault(model => model.IsDefault);
        // The video model is replaced by the default only when the current choice is not among the
        // current options. The backing field is set directly, so the notification is raised by
        // hand.
        if (defaultVideo is not null && !VideoModelOptions().Any(model => model.ModelId.Equals(_generateVideoModel, StringComparison.OrdinalIgnoreCase)))
        {
            _generateVideoModel = defaultVideo.ModelId;
            OnPropertyChanged(nameof(GenerateVideoModel));
        }

        var defaultImage = GenerationModels("image").FirstOrDefault(model => model.IsDefault);
        // Image and music defaults fill only a blank selection. Their notifications come with the
        // batch below.
        if (defaultImage is not null && string.IsNullOrWhiteSpace(_generateImageModel))
        {
            _generateImageModel = defaultImage.ModelId;
        }

        var defaultMusic = GenerationModels("music").FirstOrDefault(model => model.IsDefault);
        if (defaultMusic is not null && string.IsNullOrWhiteSpace(_generateMusicModel))
        {
            _generateMusicModel = defaultMusic.ModelId;
        }

        OnPropertyChanged(nameof(GenerateVideoModelOptions));
        OnPropertyChanged(nameof(GenerateVideoResolutionOptions));
        OnPropertyChanged(nameof(GenerateVideoDurationOptions));
        OnPropertyChanged(nameof(GenerateImageModelOptions));
        OnPropertyChanged(nameof(GenerateMusicModelOptions));
        OnPropertyChanged(nameof(GenerateImageModel));
        OnPropertyChanged(nameof(GenerateMusicModel));
        NotifyGenerateVideoOptionsChanged();
        await _desktopDiagnostics.WriteLogAsync("Info", "Provider", "Loaded Portal generation configuration", new Dictionary<string, string>
        {
            ["revision"] = configuration.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["source"] = usedCache ? "Cache" : "Portal",
            ["modelCount"] = configuration.Models.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
        });
    }

    /// <summary>
    /// Returns enabled models of the given kind, matched case-insensitively, or an empty list
    /// before any configuration has been loaded.
    /// </summary>
    private IReadOnlyList<DesktopGenerationModelDefinition> GenerationModels(string kind)
    {
        return _generationConfiguration?.Models
            .Where(model => model.IsEnabled && model.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase))
            .ToList() ?? [];
    }

    private string ConfiguredModelId(string kind, string fallback)
    {
        // Returns the id of the enabled model flagged as default. If none is flagged, it returns
        // the fallback even when other enabled models exist.
        return GenerationModels(kind).FirstOrDefault(model => model.IsDefault)?.ModelId ?? fallback;
    }

    private IReadOnlyList<GoogleVeoModelOption> VideoModelOptions()
    {
        IReadOnlyList<DesktopGenerationModelDefinition> videoModels = GenerationModels("video");
        if (videoModels.Count > 0)
        {
            // A missing 720p price becomes 0. A missing 1080p price falls back to the 720p price,
            // then to 0; for example, 0.4 and null give 0.4 and 0.4.
            return videoModels
                .Select(model => new GoogleVeoModelOption(
                    model.ModelId,
                    model.DisplayName,
                    (double?)model.UsdPerSecond720p ?? 0,
                    (double?)model.UsdPerSecond1080p ?? (double?)model.UsdPerSecond720p ?? 0,
                    model.Transport,
                    model.ProviderId,
                    model.SupportsVideoExtension,
                    model.Resolutions,
                    model.DurationsSeconds))
                .ToList();
        }

        // Used when no enabled video models are configured, so the picker always has options.
        return DefaultGoogleVeoModelOptions;
    }
}
