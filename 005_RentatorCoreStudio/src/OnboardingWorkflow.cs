/*
 * Keeps an OnboardingState's progress list in step with a set of step definitions and derives the
 * active step and completion flag from it. EnsureSteps appends missing entries and recomputes,
 * CompleteStep marks one step done, Skip flags the flow as skipped without touching progress, and
 * Reset builds a fresh state through EnsureSteps. Every method mutates the state it is given in
 * place. AppPreferences and the classes after it hold user settings with defaults; their
 * JsonIgnore properties are computed labels or transient input that System.Text.Json leaves out
 * when the preferences are serialized.
 */
namespace Rentator.Core.Studio;

public static class OnboardingWorkflow
{
    /// <summary>
    /// Returns the same instance it was given. Existing entries are kept even if their id is no
    /// longer among steps, and new ids are appended in the order steps yields them.
    /// </summary>
    public static OnboardingState EnsureSteps(OnboardingState state, IEnumerable<OnboardingStep> steps)
    {
        foreach (OnboardingStep step in steps)
        {
            // All is true on an empty list, so the first definition is always added; a duplicate
            // id later in steps is skipped because the earlier one is now present.
            if (state.Steps.All(item => item.StepId != step.Id))
            {
                state.Steps.Add(new OnboardingStepProgress { StepId = step.Id });
            }
        }

        // Example: entries A (complete), B, C gives "B". If every entry is complete, the previous
        // ActiveStepId is kept.
        state.ActiveStepId = state.Steps.FirstOrDefault(item => !item.IsComplete)?.StepId ?? state.ActiveStepId;
        // The Count guard is needed because All returns true on an empty list, which would
        // otherwise mark a state with no steps as complete.
        state.IsComplete = state.Steps.Count > 0 && state.Steps.All(item => item.IsComplete);
        if (state.IsComplete)
        {
            // ??= keeps the first completion time, so calling EnsureSteps again on a finished
            // state does not move CompletedAt forward.
            state.CompletedAt ??= DateTimeOffset.UtcNow;
        }

        return state;
    }

    /// <summary>
    /// An id with no entry is appended and marked complete, so it then counts toward IsComplete
    /// alongside the defined steps.
    /// </summary>
    public static void CompleteStep(OnboardingState state, string stepId)
    {
        OnboardingStepProgress? step = state.Steps.FirstOrDefault(item => item.StepId == stepId);
        if (step is null)
        {
            step = new OnboardingStepProgress { StepId = stepId };
            state.Steps.Add(step);
        }

        step.IsComplete = true;
        // Completing an already complete step overwrites its timestamp with the current time.
        step.CompletedAt = DateTimeOffset.UtcNow;
        // Unlike EnsureSteps, this falls back to the id just completed. Example: with A and B,
        // completing B leaves A active; completing A then finishes everything and ActiveStepId
        // becomes "A".
        state.ActiveStepId = state.Steps.FirstOrDefault(item => !item.IsComplete)?.StepId ?? stepId;
        state.IsComplete = state.Steps.Count > 0 && state.Steps.All(item => item.IsComplete);
        if (state.IsComplete)
        {
            // Overwritten each time the last open step is completed, and IsSkipped is cleared, so
            // finishing every step after a Skip undoes the skip.
            state.CompletedAt = DateTimeOffset.UtcNow;
            state.IsSkipped = false;
        }
    }

    /// <summary>
    /// Step entries and ActiveStepId are left alone. A later EnsureSteps recomputes IsComplete from
    /// Steps and may set it back to true, but it never clears IsSkipped.
    /// </summary>
    public static void Skip(OnboardingState state)
    {
        state.IsSkipped = true;
        state.IsComplete = false;
        state.CompletedAt = null;
    }

    /// <summary>
    /// The new state starts with every step incomplete, so the first definition becomes active.
    /// With no definitions it stays on "choose-sample" and IsComplete is false.
    /// </summary>
    public static OnboardingState Reset(IEnumerable<OnboardingStep> steps)
    {
        return EnsureSteps(new OnboardingState(), steps);
    }
}

public sealed class AppPreferences
{
    public string SchemaVersion { get; set; } = "1.0";
    public string Theme { get; set; } = "Dark";
    public bool StartWithOnboarding { get; set; } = true;
    /// <summary>
    /// 120 seconds, meaning two minutes between autosaves.
    /// </summary>
    public int AutosaveIntervalSeconds { get; set; } = 120;
    public StoragePreferences Storage { get; set; } = new();
    public RenderDefaultPreferences RenderDefaults { get; set; } = new();
    public AccessibilityPreferences Accessibility { get; set; } = new();
    public PrivacyPreferences Privacy { get; set; } = new();
    public UpdatePreferences Updates { get; set; } = new();
    public DiagnosticsPreferences Diagnostics { get; set; } = new();
    public GenerationNodePreferences GenerationNode { get; set; } = new();
    public List<ProviderPreference> Providers { get; set; } = [];
    public List<ShortcutBinding> Shortcuts { get; set; } = [];
    public string LastGoogleVeoPrompt { get; set; } = "";
    public string LastModelsLabImagePrompt { get; set; } = "";
    public string LastModelsLabImageModel { get; set; } = "z-image-turbo";
    public string LastFishAudioText { get; set; } = "";
    public string LastFishAudioVoiceId { get; set; } = "8b26da9579d2454c91467a4870896193";
    public string LastVoicePreviewText { get; set; } = "This is a pronunciation example for this voice";
    /// <summary>
    /// The last-used prompt, model and voice fields keep the previous values of the generation
    /// forms between sessions.
    /// </summary>
    public List<GlobalVoiceProfile> GlobalVoiceProfiles { get; set; } = [];
    public List<string> LastAiProjectVoiceIds { get; set; } = [];
    public string LastAiProjectVoiceAssignmentMethod { get; set; } = "In order";
    public string LastSunoMusicPrompt { get; set; } = "";
    public string LastSunoMusicStyle { get; set; } = "";
    public string LastSunoMusicTitle { get; set; } = "Campaña Agraria Inspiradora";
    public string LastSunoMusicModel { get; set; } = "V4_5ALL";
    public bool LastSunoMusicInstrumental { get; set; } = true;
    public string LastAiProjectPrompt { get; set; } = "";
    public string LastAiProjectFinalVideoPath { get; set; } = "";
    public List<MediaAsset> GlobalMediaAssets { get; set; } = [];
    public List<string> GlobalMediaFolders { get; set; } = [];
    public List<MediaCatalog> MediaCatalogs { get; set; } = [];
    public List<ReusableGroupTemplate> MyScenes { get; set; } = [];
    /// <summary>
    /// Set to construction time in UTC. Nothing here refreshes it when other properties change.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class GenerationNodePreferences
{
    public bool IsEnabled { get; set; }
    /// <summary>
    /// A new GUID for every constructed instance, so the id only stays the same across runs if a
    /// stored value is assigned over it.
    /// </summary>
    public string DeviceId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Read from Environment.MachineName when the object is constructed.
    /// </summary>
    public string DisplayName { get; set; } = Environment.MachineName;
}

public sealed class MediaCatalog
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Alias { get; set; } = "Media catalog";
    public string RootPath { get; set; } = "";
    public DateTimeOffset AddedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName
    {
        get
        {
            // Trailing separators are trimmed first, because GetFileName returns an empty string
            // for a path ending in one. For example, "D:\Footage\" gives "Footage".
            string folderName = string.IsNullOrWhiteSpace(RootPath) ? "Media catalog" : System.IO.Path.GetFileName(RootPath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
            // A non-blank Alias wins. Because Alias defaults to "Media catalog", the folder name
            // only shows once the alias is cleared to blank.
            return string.IsNullOrWhiteSpace(Alias) ? folderName : Alias;
        }
    }

    /// <summary>
    /// Any code that formats a catalog as text gets the same label as DisplayName.
    /// </summary>
    public override string ToString()
    {
        return DisplayName;
    }
}

public sealed class GlobalVoiceProfile
{
    public string VoiceId { get; set; } = "";
    public string Name { get; set; } = "Voice";
    public List<string> Tags { get; set; } = [];
    public string SuggestedPreviewText { get; set; } = "";
    public bool IsFavorite { get; set; }
    public string PreviewAudioPath { get; set; } = "";
    public string PreviewText { get; set; } = "";
    public DateTimeOffset? PreviewGeneratedAt { get; set; }
    public DateTimeOffset AddedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class ReusableGroupTemplate
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Reusable group";
    public string Category { get; set; } = "My Scenes";
    public string Description { get; set; } = "";
    public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(4);
    public double Width { get; set; } = 320;
    public double Height { get; set; } = 180;
    public string PreviewLabel { get; set; } = "";
    public bool IsBuiltIn { get; set; }
    /// <summary>
    /// Each template starts with its own group layer named "Reusable group".
    /// </summary>
    public Layer GroupLayer { get; set; } = new() { Name = "Reusable group", Kind = LayerKind.Group };
    public List<Layer> Layers { get; set; } = [];
    public List<TimelineTrack> TimelineTracks { get; set; } = [];
    public List<MediaAsset> MediaAssets { get; set; } = [];
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    [System.Text.Json.Serialization.JsonIgnore]
    public string DurationLabel => Duration >= TimeSpan.FromHours(1)
        ? Duration.ToString(@"hh\:mm\:ss")
        : Duration.ToString(@"mm\:ss");

    [System.Text.Json.Serialization.JsonIgnore]
    public string TypeLabel => IsBuiltIn ? "SCENE" : "MY SCENE";
}

public sealed class StoragePreferences
{
    public string ProjectsRoot { get; set; } = "";
    /// <summary>
    /// 1536 MB, which is 1.5 GB.
    /// </summary>
    public int MaxCacheSizeMb { get; set; } = 1536;
    public bool ConfirmBeforeClearingCaches { get; set; } = true;
    public bool PreserveProjectsOnUninstall { get; set; } = true;
}

public sealed class RenderDefaultPreferences
{
    public string DefaultProfileId { get; set; } = "mp4-1080p";
    public string DefaultOutputFolder { get; set; } = "";
    public string LastExportOutputPath { get; set; } = "";
    public bool QueueExportsInBackground { get; set; } = true;
    public bool WriteRenderDiagnostics { get; set; } = true;
}

public sealed class AccessibilityPreferences
{
    public bool ReducedMotion { get; set; }
    public bool HighContrast { get; set; }
    public bool LargeControls { get; set; }
    public bool AlwaysShowFocus { get; set; } = true;
    public double TextScale { get; set; } = 1.0;
    public string KeyboardMode { get; set; } = "Standard";
}

public sealed class PrivacyPreferences
{
    public bool AllowAnonymousUsageDiagnostics { get; set; }
    public bool IncludeLocalPathsInSupportBundles { get; set; }
    public bool IncludeProjectSummaryInSupportBundles { get; set; } = true;
    public bool RedactProviderMetadata { get; set; } = true;
}

public sealed class UpdatePreferences
{
    public string Channel { get; set; } = "Dev";
    public bool CheckForUpdatesOnLaunch { get; set; } = true;
    public bool RequireConfirmationBeforeInstall { get; set; } = true;
    public string LastKnownVersion { get; set; } = "0.1.0";
}

public sealed class DiagnosticsPreferences
{
    public bool CaptureCrashReports { get; set; } = true;
    public bool CaptureRenderLogs { get; set; } = true;
    /// <summary>
    /// Fourteen days.
    /// </summary>
    public int RetentionDays { get; set; } = 14;
    public bool RedactSecrets { get; set; } = true;
}

public sealed class ProviderPreference
{
    public string ProviderId { get; set; } = "";
    public bool IsEnabled { get; set; }
    public string CredentialEnvironmentVariable { get; set; } = "";
    public bool HasCredentialReference { get; set; }
    public bool HasLocalCredential { get; set; }
    public bool HasPortalCredential { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string CredentialSourceLabel => HasPortalCredential
        ? "Managed by Rentator Portal"
        : HasLocalCredential
            ? "Local protected API key"
            : string.IsNullOrWhiteSpace(CredentialEnvironmentVariable)
                ? "No credential configured"
                : "Environment fallback: " + CredentialEnvironmentVariable;

    public string LastTestResult { get; set; } = "Not tested";
    public DateTimeOffset? LastTestedAt { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string PendingCredentialValue { get; set; } = "";
}
