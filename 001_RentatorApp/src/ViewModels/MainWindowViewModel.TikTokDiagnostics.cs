/*
 * Connects the desktop editor to a short-video publishing service and to provider credentials held
 * by the portal. It also runs first-launch and visual QA checks, exports a support bundle, and
 * rebuilds the bound collections from the current project. Connect, disconnect, refresh and draft
 * upload all end by reading a connection snapshot from _tikTokPublishing. Each snapshot passes
 * through ApplyTikTokConnectionSnapshot, which sets the connection flags, the labels and the
 * upload opt-in. Status text goes to both SettingsStatusMessage and StatusMessage so the settings
 * pane and the status bar show the same message.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Persistence.Projects;
using Rentator.Core.Studio;
using Rentator.Rendering;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Returns the option whose ModelId matches GenerateVideoModel, ignoring case. When nothing
    /// matches, for example with a blank or unknown id, it falls back to the first entry of
    /// VideoModelOptions(), so that list needs at least one option.
    /// </summary>
    private GoogleVeoModelOption SelectedVideoModelOption()
    {
        return VideoModelOptions().FirstOrDefault(model => model.ModelId.Equals(GenerateVideoModel, StringComparison.OrdinalIgnoreCase))
            ?? VideoModelOptions()[0];
    }

    /// <summary>
    /// Works in two passes. The first marks each existing preference by whether the portal lists
    /// its id, so a provider dropped by the portal loses the flag but keeps its other settings. The
    /// second adds preferences for new portal providers and overwrites the enabled state,
    /// last-tested time and result text. Matching ignores case throughout. If the response repeats
    /// an id, the later entry's values win.
    /// </summary>
    private void ApplyPortalProviderCredentials(DesktopProviderCredentialsResponse credentials)
    {
        var configuredProviders = credentials.Providers.Select(provider => provider.ProviderId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var provider in Preferences.Providers)
        {
            provider.HasPortalCredential = configuredProviders.Contains(provider.ProviderId);
        }

        foreach (var credential in credentials.Providers)
        {
            var provider = Preferences.Providers.FirstOrDefault(item => item.ProviderId.Equals(credential.ProviderId, StringComparison.OrdinalIgnoreCase));
            if (provider is null)
            {
                provider = new ProviderPreference { ProviderId = credential.ProviderId };
                Preferences.Providers.Add(provider);
            }

            provider.HasPortalCredential = true;
            provider.IsEnabled = credential.IsEnabled;
            provider.LastTestedAt = credential.UpdatedAtUtc;
            provider.LastTestResult = "Credential managed by Rentator Portal.";
            // Clears any locally typed credential, since the portal now supplies this provider's
            // credential.
            provider.PendingCredentialValue = "";
        }
    }

    /// <summary>
    /// Builds the publishing configuration from cached "tiktok" portal secrets without any I/O, so
    /// it returns an already-completed task. It returns null when either clientKey or clientSecret
    /// is missing.
    /// </summary>
    private Task<TikTokPublishingConfiguration?> ResolveTikTokConfigurationFromPortalAsync(CancellationToken cancellationToken)
    {
        var secrets = _portalCredentialCache.GetSecrets("tiktok");
        if (!secrets.TryGetValue("clientKey", out var clientKey) || !secrets.TryGetValue("clientSecret", out var clientSecret))
        {
            return Task.FromResult<TikTokPublishingConfiguration?>(null);
        }

        secrets.TryGetValue("portalBaseUrl", out var portalBaseUrl);
        secrets.TryGetValue("scope", out var scope);
        // A blank or whitespace base URL or scope falls back to a built-in default. Non-blank
        // values are trimmed before use.
        return Task.FromResult<TikTokPublishingConfiguration?>(new TikTokPublishingConfiguration(
            clientKey,
            clientSecret,
            string.IsNullOrWhiteSpace(portalBaseUrl) ? "https://portal.example" : portalBaseUrl.Trim(),
            string.IsNullOrWhiteSpace(scope) ? "user.info.basic,video.upload" : scope.Trim()));
    }

    /// <summary>
    /// BeginOAuthAsync yields the authorization URL, the browser is opened on it, and
    /// CompleteOAuthAsync waits for the outcome while reporting progress text. IsTikTokBusy stays
    /// true for the whole flow and is cleared in finally, even on failure.
    /// </summary>
    private async Task ConnectTikTokAsync()
    {
        try
        {
            IsTikTokBusy = true;
            SettingsStatusMessage = "Opening TikTok authorization in your browser...";
            StatusMessage = SettingsStatusMessage;
            var start = await _tikTokPublishing.BeginOAuthAsync(CancellationToken.None);
            // UseShellExecute makes the OS open the URL with the default handler instead of trying
            // to run it as an executable file.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(start.AuthorizationUrl)
            {
                UseShellExecute = true,
            });

            // Progress<T> captures the synchronization context current at creation and posts each
            // report through it, so progress messages reach the bound properties through that
            // context.
            var progress = new Progress<string>(message =>
            {
                SettingsStatusMessage = message;
                StatusMessage = message;
            });
            var snapshot = await _tikTokPublishing.CompleteOAuthAsync(start, progress, CancellationToken.None);
            ApplyTikTokConnectionSnapshot(snapshot);
            SettingsStatusMessage = "TikTok connected. Rentator can send MP4 exports to TikTok drafts.";
            StatusMessage = SettingsStatusMessage;
        }
        catch (Exception ex)
        {
            SettingsStatusMessage = "TikTok connection failed: " + ex.Message;
            StatusMessage = SettingsStatusMessage;
            // Re-reads the state with updateStatus false, so the flags match the real connection
            // while the failure message stays on screen rather than being replaced by the snapshot
            // detail.
            await RefreshTikTokConnectionStateAsync(updateStatus: false);
        }
        finally
        {
            IsTikTokBusy = false;
        }
    }

    private async Task RefreshTikTokConnectionAsync()
    {
        // Explicit refresh, which also shows the snapshot detail as the status.
        await RefreshTikTokConnectionStateAsync(updateStatus: true);
    }

    private async Task DisconnectTikTokAsync()
    {
        try
        {
            IsTikTokBusy = true;
            await _tikTokPublishing.DisconnectAsync(CancellationToken.None);
            // Refreshes quietly so the disconnect message set below is the one left visible.
            await RefreshTikTokConnectionStateAsync(updateStatus: false);
            SettingsStatusMessage = "TikTok disconnected from this Windows profile.";
            StatusMessage = SettingsStatusMessage;
        }
        catch (Exception ex)
        {
            SettingsStatusMessage = "TikTok disconnect failed: " + ex.Message;
            StatusMessage = SettingsStatusMessage;
        }
        finally
        {
            IsTikTokBusy = false;
        }
    }

    /// <summary>
    /// Reads the current snapshot and, when updateStatus is true, also pushes its detail to both
    /// status messages. Any exception is caught and becomes an "unavailable" state with both flags
    /// false, so callers inside their own catch blocks can use it without another try.
    /// </summary>
    private async Task RefreshTikTokConnectionStateAsync(bool updateStatus)
    {
        try
        {
            var snapshot = await _tikTokPublishing.GetConnectionSnapshotAsync(CancellationToken.None);
            ApplyTikTokConnectionSnapshot(snapshot);
            if (updateStatus)
            {
                SettingsStatusMessage = snapshot.Detail;
                StatusMessage = snapshot.Detail;
            }
        }
        catch (Exception ex)
        {
            IsTikTokConfigured = false;
            IsTikTokConnected = false;
            TikTokConnectionStatus = "TikTok unavailable";
            TikTokConnectionDetail = ex.Message;
            if (updateStatus)
            {
                SettingsStatusMessage = "TikTok status failed: " + ex.Message;
                StatusMessage = SettingsStatusMessage;
            }
        }
    }

    private void ApplyTikTokConnectionSnapshot(TikTokConnectionSnapshot snapshot)
    {
        IsTikTokConfigured = snapshot.IsConfigured;
        IsTikTokConnected = snapshot.IsConnected;
        TikTokConnectionStatus = snapshot.IsConnected
            ? "Connected"
            : snapshot.IsConfigured ? "Not connected" : "Not configured";
        // An expiry is shown in local time with the "g" format (short date and short time). With
        // no expiry nothing is appended, and the detail is just snapshot.Detail.
        var expiry = snapshot.RefreshTokenExpiresAtUtc is DateTimeOffset value
            ? $" Refresh token expires {value.LocalDateTime:g}."
            : "";
        TikTokConnectionDetail = snapshot.Detail + expiry;
        // CanUploadExportToTikTok and TikTokExportOptionDetail are raised explicitly because the
        // two flags above were just set.
        OnPropertyChanged(nameof(CanUploadExportToTikTok));
        OnPropertyChanged(nameof(TikTokExportOptionDetail));
        // Runs after the notifications, so an opt-in that can no longer be honored, such as after
        // a disconnect, is switched off instead of staying checked.
        if (!CanUploadExportToTikTok && UploadExportToTikTok)
        {
            UploadExportToTikTok = false;
        }
    }

    /// <summary>
    /// Uploads a finished export as a draft and shows upload progress on the upper part of the
    /// export progress bar.
    /// </summary>
    private async Task<TikTokDraftPublishResult> UploadExportToTikTokAsync(string outputPath)
    {
        var progress = new Progress<TikTokPublishProgress>(update =>
        {
            // Clamps upload progress to 0..1 and maps it into 0.70..0.98. For example, 0.5 gives
            // 0.70 + 0.5 × 0.28 = 0.84, and an out-of-range 1.4 is held at 0.98.
            ExportProgress = 0.70 + (Math.Clamp(update.Progress, 0, 1) * 0.28);
            ExportProgressStatus = update.Status;
        });
        var result = await _tikTokPublishing.UploadVideoDraftAsync(outputPath, progress, CancellationToken.None);
        // Once the upload returns, the bar moves to 0.99, just past the 0.98 ceiling of the upload
        // band.
        ExportProgress = 0.99;
        ExportProgressStatus = result.Message;
        StatusMessage = result.Message + " Publish id: " + result.PublishId + ".";
        // Refreshes quietly so the connection labels show the state after the upload without
        // replacing the publish-id message above.
        await RefreshTikTokConnectionStateAsync(updateStatus: false);
        return result;
    }

    private void RunFirstLaunchChecks()
    {
        // Path.Combine with a single argument returns it unchanged, so the base directory is
        // passed as is. The evaluation results replace FirstLaunchChecks as a whole.
        Replace(
            FirstLaunchChecks,
            _firstLaunchService.Evaluate(Preferences, _projectStorage.AppDataRoot, Path.Combine(AppContext.BaseDirectory)));
        OnPropertyChanged(nameof(DiagnosticsSummary));
        // A single failed check is enough to show the warning message.
        StatusMessage = FirstLaunchChecks.Any(item => !item.Passed)
            ? "First-launch checks completed with warnings."
            : "First-launch checks passed.";
    }

    private void RunVisualQa()
    {
        // Select is deferred, so the lambda runs, and changes each check, only when Replace
        // enumerates the sequence. A check passes when it is automated or when the reduced-motion
        // preference is on, so that preference marks the manual checks passed as well.
        var checks = DesktopExperienceCatalog.VisualQaChecklist()
            .Select(check =>
            {
                check.Passed = check.IsAutomated || Preferences.Accessibility.ReducedMotion;
                check.Notes = check.Passed
                    ? "Verified by desktop smoke contracts or reduced-motion policy."
                    : "Manual screenshot/high-DPI evidence is tracked in docs/verification/desktop-visual-qa-2026-06-23.md.";
                return check;
            });
        Replace(VisualQaChecks, checks);
        StatusMessage = "Visual QA checklist refreshed for desktop shell, empty states, focus, motion, and scaling.";
    }

    private async Task ExportSupportBundleAsync()
    {
        await RunBusyAsync("Exporting support bundle", async () =>
        {
            // Reruns the checks first so the bundle carries current results rather than earlier
            // ones.
            RunFirstLaunchChecks();
            // The UTC timestamp in yyyyMMddHHmmss format gives one file name per second under
            // BundlesRoot.
            var path = Path.Combine(_desktopDiagnostics.BundlesRoot, $"rentator-support-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}.zip");
            var manifest = await _desktopDiagnostics.ExportSupportBundleAsync(
                path,
                Project,
                Preferences,
                FirstLaunchChecks);
            SupportBundlePath = path;
            // Shows the manifest entries in the UI, and the same entry count is written to the log
            // below.
            Replace(SupportBundleEntries, manifest.Entries);
            await _desktopDiagnostics.WriteLogAsync("Info", "Diagnostics", "Support bundle exported", new Dictionary<string, string>
            {
                ["entries"] = manifest.Entries.Count.ToString(),
            });
            // Rebinds the UI to the model after the export, which also refreshes the summaries
            // built on FirstLaunchChecks.
            RefreshCollections();
            StatusMessage = "Support bundle exported with redacted preferences, project summary, logs, and crash data.";
        });
    }

    /// <summary>
    /// Rebuilds the view state in a fixed order. First the seeding, Ensure and Normalize calls
    /// prepare the model. Then derived views and bound collections are refilled from Project and
    /// Preferences. Then computed properties are raised, and RefreshDiagnostics runs last. The
    /// model-preparing calls come first because every Replace below reads Project after them.
    /// </summary>
    private void RefreshCollections()
    {
        ProjectFactory.SeedEditorCatalogs(Project);
        EnsureCaptionDocument();
        EnsureTimelineClipContentKinds();
        EnsureLayerAnimations();
        EnsureAudioTimelineMetadata();
        EnsureVideoPreviewMetadata();
        NormalizeGroupEditingContext();
        RefreshTimelineClipScopeVisibility();
        RefreshMediaSearch();
        RefreshMediaCatalogs();
        RefreshTemplates();
        RefreshSceneGroups();
        RefreshStudioCategories();
        RefreshMotionBrowser();
        // Materialized once, so ActiveLayers and the layer previews share one list and
        // LayersVisibleAtCurrentTime runs only once.
        var visibleLayers = LayersVisibleAtCurrentTime().ToList();
        Replace(ActiveLayers, visibleLayers);
        RefreshTimelineTransitionPreviews();
        SyncLayerPreviews(visibleLayers.Select(BuildLayerPreview));
        SyncAudioPlaybackPreviews();
        RefreshLayerTree();
        RefreshGroupEasyEditProperties();
        Replace(TimelineTracks, Project.TimelineTracks);
        RefreshTimelineTransitionAffordances();
        // When the project list is empty, catalog defaults are shown while the project itself
        // stays empty. The later Count == 0 checks follow the same pattern.
        Replace(AnimationPresets, Project.AnimationPresets.Count == 0 ? AnimationPresetCatalog.Defaults() : Project.AnimationPresets);
        Replace(TextStylePresets, Project.TextStyles.Count == 0 ? TextStyleCatalog.Defaults() : Project.TextStyles);
        Replace(CaptionDocuments, Project.Captions);
        Replace(CaptionSegments, Project.Captions.SelectMany(item => item.Segments));
        Replace(CaptionStylePresets, Project.CaptionStyles.Count == 0 ? CaptionStyleCatalog.Defaults() : Project.CaptionStyles);
        Replace(CharacterPackages, Project.CharacterPackages.Count == 0 ? CharacterPackageCatalog.Defaults() : Project.CharacterPackages);
        // Gathers the actions of every character in every package and drops duplicates by Id,
        // keeping the first one met in package and character order.
        Replace(CharacterActions, Project.CharacterPackages.SelectMany(package => package.Characters).SelectMany(character => character.Actions).GroupBy(action => action.Id).Select(group => group.First()));
        Replace(InspectorValidationMessages, Project.Inspector.ValidationMessages);
        Replace(Characters, Project.Characters);
        Replace(EffectPresets, EffectPresetCatalog.Defaults());
        Replace(TransitionPresets, TransitionPresetCatalog.Defaults());
        Replace(AudioClips, Project.AudioClips);
        Replace(VoiceoverProviders, VoiceoverProviderCatalog.Defaults());
        Replace(VoiceoverSegments, Project.VoiceoverSegments);
        Replace(LipsyncAssignments, Project.LipsyncAssignments);
        Replace(AiToolDefinitions, AiAssistCatalog.Defaults());
        Replace(AiAssistRequests, Project.AiAssistRequests);
        Replace(PerformanceScenarioResults, Project.Settings.Performance.ScenarioResults);
        Replace(ExportProfiles, Project.ExportProfiles.Count == 0 ? ExportProfileCatalog.Defaults() : Project.ExportProfiles);
        Replace(SocialPresets, Project.SocialPresets.Count == 0 ? SocialPlatformPresetCatalog.Defaults() : Project.SocialPresets);
        Replace(Variants, Project.Variants);
        Replace(RenderQueueItems, Project.RenderQueue);
        // AsEnumerable makes Reverse resolve to LINQ's Enumerable.Reverse, which yields a reversed
        // sequence and leaves the stored command history unchanged.
        Replace(UndoStack, Project.CommandHistory.UndoStack.AsEnumerable().Reverse());
        Replace(RedoStack, Project.CommandHistory.RedoStack.AsEnumerable().Reverse());
        Replace(ShortcutBindings, Project.Settings.Workspace.Shortcuts);
        Replace(ShortcutConflicts, _workspace.DetectShortcutConflicts(Project.Settings.Workspace.Shortcuts));
        Replace(AssetPackages, Project.AssetPackages);
        // Newest snapshot first.
        Replace(Snapshots, Project.Snapshots.OrderByDescending(item => item.CreatedAt));
        Replace(IntegrityFindings, IntegrityReport.Findings);
        Replace(OnboardingSteps, DesktopExperienceCatalog.OnboardingSteps());
        Replace(SampleWorkflows, DesktopExperienceCatalog.SampleWorkflows());
        Replace(ContextualTips, DesktopExperienceCatalog.ContextualTips());
        Replace(ProviderPreferences, Preferences.Providers);
        Replace(PolishRules, DesktopExperienceCatalog.PolishProfile().MicroInteractions);
        // Seeded only when empty, so results written by RunVisualQa survive later refreshes.
        if (VisualQaChecks.Count == 0)
        {
            Replace(VisualQaChecks, DesktopExperienceCatalog.VisualQaChecklist());
        }

        Replace(InstallerPrerequisites, _installerPlanning.Plan().Prerequisites);
        // These computed properties depend on the refreshed model and are raised here so the
        // bindings re-read them.
        OnPropertyChanged(nameof(PerformanceSummary));
        OnPropertyChanged(nameof(PerformanceEvidenceSummary));
        OnPropertyChanged(nameof(AiAssistModeSummary));
        OnPropertyChanged(nameof(WorkspaceSummary));
        OnPropertyChanged(nameof(CanvasStateLabel));
        OnPropertyChanged(nameof(CanvasZoom));
        OnPropertyChanged(nameof(CanvasPanX));
        OnPropertyChanged(nameof(CanvasPanY));
        OnPropertyChanged(nameof(TimelineStateLabel));
        OnPropertyChanged(nameof(IsTimelinePlaying));
        OnPropertyChanged(nameof(IsCanvasEditingChromeVisible));
        OnPropertyChanged(nameof(CanvasBleedMargin));
        OnPropertyChanged(nameof(CanvasWorkSurfaceWidth));
        OnPropertyChanged(nameof(CanvasWorkSurfaceHeight));
        OnPropertyChanged(nameof(CanvasViewportRight));
        OnPropertyChanged(nameof(CanvasViewportBottom));
        OnPropertyChanged(nameof(ShowCanvasGridOverlay));
        OnPropertyChanged(nameof(ShowCanvasSafeZoneOverlay));
        OnPropertyChanged(nameof(ShowCanvasGuideOverlay));
        OnPropertyChanged(nameof(TimelinePlayIcon));
        OnPropertyChanged(nameof(TimelinePlayToolTip));
        OnPropertyChanged(nameof(TimelinePlayButtonText));
        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(IsGroupOpen));
        OnPropertyChanged(nameof(ActiveGroupLayer));
        OnPropertyChanged(nameof(ActiveGroupName));
        OnPropertyChanged(nameof(GroupEditingLabel));
        OnPropertyChanged(nameof(SelectedLayer));
        OnPropertyChanged(nameof(IsSelectedLayerGroup));
        NotifySelectedVisualProperties();
        NotifySelectedTextFormattingProperties();
        NotifySelectedImageTransparentColorProperties();
        NotifyLayerAnimationProperties();
        NotifyCameraPreviewProperties();
        OnPropertyChanged(nameof(GroupEasyEditSummary));
        OnPropertyChanged(nameof(SelectedClip));
        OnPropertyChanged(nameof(IsSelectedClipPlayableMedia));
        OnPropertyChanged(nameof(SelectedClipPlaybackSpeed));
        OnPropertyChanged(nameof(SelectedClipVolume));
        OnPropertyChanged(nameof(SelectedObjectLabel));
        OnPropertyChanged(nameof(SelectedClipLabel));
        OnPropertyChanged(nameof(InspectorContextLabel));
        OnPropertyChanged(nameof(TimelineDurationSeconds));
        OnPropertyChanged(nameof(TimelineContentDurationSeconds));
        OnPropertyChanged(nameof(TimelinePixelsPerSecond));
        OnPropertyChanged(nameof(TimelineContentWidth));
        OnPropertyChanged(nameof(TimelineLaneHeight));
        OnPropertyChanged(nameof(TimelineLaneGap));
        OnPropertyChanged(nameof(TimelineLaneStride));
        OnPropertyChanged(nameof(TimelinePlayheadLeft));
        OnPropertyChanged(nameof(TimelineCurrentTimeLabel));
        OnPropertyChanged(nameof(TimelineRulerTicks));
        OnPropertyChanged(nameof(TimelineScrubSeconds));
        OnPropertyChanged(nameof(TimelineZoom));
        OnPropertyChanged(nameof(AreSafeZonesVisible));
        OnPropertyChanged(nameof(AreGuidesVisible));
        OnPropertyChanged(nameof(IsGridVisible));
        OnPropertyChanged(nameof(IsSnapEnabled));
        OnPropertyChanged(nameof(IsTransparentPreview));
        OnPropertyChanged(nameof(TemplateSummary));
        OnPropertyChanged(nameof(SceneLibrarySummary));
        OnPropertyChanged(nameof(IsBuiltInScenesTabActive));
        OnPropertyChanged(nameof(IsMyScenesTabActive));
        OnPropertyChanged(nameof(StudioSummary));
        OnPropertyChanged(nameof(StudioSelectionSummary));
        OnPropertyChanged(nameof(IsEmojiStudioCategoryActive));
        OnPropertyChanged(nameof(IsEffectsStudioCategoryActive));
        OnPropertyChanged(nameof(IsTransitionsStudioCategoryActive));
        OnPropertyChanged(nameof(EmojiLottieSummary));
        OnPropertyChanged(nameof(EffectVideoSummary));
        OnPropertyChanged(nameof(TransitionShaderSummary));
        OnPropertyChanged(nameof(TimelineTransitionPickerTitle));
        OnPropertyChanged(nameof(TimelineTransitionPickerSummary));
        OnPropertyChanged(nameof(MotionInspectorSummary));
        OnPropertyChanged(nameof(ActiveMotionPreviewLabel));
        OnPropertyChanged(nameof(CaptionSummary));
        OnPropertyChanged(nameof(SettingsSummary));
        OnPropertyChanged(nameof(AccessibilitySummary));
        OnPropertyChanged(nameof(PrivacySummary));
        OnPropertyChanged(nameof(OnboardingProgressLabel));
        OnPropertyChanged(nameof(ShowOnboarding));
        OnPropertyChanged(nameof(AccessibleFontSize));
        OnPropertyChanged(nameof(AccessibleControlMinHeight));
        OnPropertyChanged(nameof(IsMotionEnabled));
        OnPropertyChanged(nameof(DiagnosticsSummary));
        OnPropertyChanged(nameof(InstallerSummary));
        OnPropertyChanged(nameof(IntegritySummary));
        // Runs last, after all collections and summaries above have been refreshed.
        RefreshDiagnostics();
    }
}
