/*
 * Declares plain settings and record classes for a studio project: voiceover provider settings,
 * segments and cost estimates, lip-sync assignments with timed cues, AI-assist settings and
 * requests, format variants, render queue items, undo and redo history, workspace preferences with
 * shortcuts, and performance and cache settings. Each class only stores values with defaults; none
 * computes, checks or links its fields, so budgets, statuses, progress and pass flags hold
 * whatever callers assign. Objects refer to one another through string identifiers such as
 * ProviderId, VoiceoverSegmentId or ProjectId rather than object references. Collections start as
 * empty lists and nullable members start as null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rentator.Core.Studio;

public sealed class VoiceoverProviderSettings
{
    /// <summary>
    /// Spend and limit are independent decimals, and the limit defaults to 12; the remaining budget
    /// is not derived here.
    /// </summary>
    public decimal CurrentMonthSpend { get; set; }
    public string PreferredProviderId { get; set; } = "manual-recorder";
    public decimal MonthlyBudgetLimit { get; set; } = 12;
    public bool RequireConfirmationForExternalCalls { get; set; } = true;
    public List<VoiceoverProviderConnection> Connections { get; set; } = new();
}

public sealed class VoiceoverProviderConnection
{
    /// <summary>
    /// A connection records only the name of a secure-store entry and whether a credential exists
    /// there; the class has no field for the credential itself, and NonSecretOptions is a separate
    /// string map.
    /// </summary>
    public string ProviderId { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
    public string SecureStoreKey { get; set; } = "";
    public bool HasCredentialInSecureStore { get; set; }
    public Dictionary<string, string> NonSecretOptions { get; set; } = new();
}

public sealed class VoiceoverSegment
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ScriptText { get; set; } = "";
    /// <summary>
    /// This default matches the default PreferredProviderId in VoiceoverProviderSettings, so new
    /// segments and new settings agree until either is changed.
    /// </summary>
    public string ProviderId { get; set; } = "manual-recorder";
    public string VoiceName { get; set; } = "Narrator";
    public string Language { get; set; } = "en-US";
    public string Accent { get; set; } = "Neutral";
    /// <summary>
    /// A new segment lasts three seconds and has a TimelineStart of zero, so several new segments
    /// all sit at the timeline origin until they are positioned.
    /// </summary>
    public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(3);
    public bool UsesExternalProvider { get; set; }
    public decimal EstimatedCredits { get; set; }
    /// <summary>
    /// The user's confirmation is stored apart from UsesExternalProvider and EstimatedCredits; this
    /// class does not check them against each other.
    /// </summary>
    public bool UserConfirmedExternalSpend { get; set; }
    public string Status { get; set; } = "Draft";
    public List<string> Notes { get; set; } = new();
    public string? AudioAssetId { get; set; }
    public TimeSpan TimelineStart { get; set; }
}

public sealed class VoiceoverCostEstimate
{
    /// <summary>
    /// Holds the outcome of a cost check as independent fields; IsWithinBudget and
    /// RequiresConfirmation are set by the caller, not derived from the credit and budget values.
    /// </summary>
    public int CharacterCount { get; set; }
    public string ProviderId { get; set; } = "";
    public decimal EstimatedCredits { get; set; }
    public decimal BudgetRemaining { get; set; }
    public bool RequiresConfirmation { get; set; }
    public bool IsWithinBudget { get; set; }
    public string Message { get; set; } = "";
}

public sealed class LipsyncAssignment
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string CharacterId { get; set; } = "";
    public string AudioClipId { get; set; } = "";
    /// <summary>
    /// The engine and the linked segment are identified by strings, and VoiceoverSegmentId is null
    /// by default.
    /// </summary>
    public string Engine { get; set; } = "local-waveform-cues";
    public bool LocksPreviewExportTiming { get; set; } = true;
    public string? VoiceoverSegmentId { get; set; }
    public List<LipsyncCue> Cues { get; set; } = new();
}

public sealed class LipsyncCue
{
    public TimeSpan At { get; set; }
    /// <summary>
    /// A new cue sits at time zero and lasts 110 milliseconds, with REST as its phoneme and Rest as
    /// its mouth shape; the two defaults differ in letter case.
    /// </summary>
    public TimeSpan Duration { get; set; } = TimeSpan.FromMilliseconds(110);
    public string Phoneme { get; set; } = "REST";
    public string MouthShape { get; set; } = "Rest";
    public bool IsManualOverride { get; set; }
}

public sealed class AiAssistSettings
{
    public bool IsEnabled { get; set; } = true;
    public decimal CurrentMonthSpend { get; set; }
    /// <summary>
    /// The assist budget defaults to 8, separate from the voiceover budget of 12; each settings
    /// object tracks its own spend.
    /// </summary>
    public decimal MonthlyBudgetLimit { get; set; } = 8;
    public bool RequireCostAcknowledgement { get; set; } = true;
    public bool ShowDisabledFallbacks { get; set; } = true;
    public List<AiProviderConnection> Connections { get; set; } = new();
}

public sealed class AiProviderConnection
{
    /// <summary>
    /// Defaults to the same provider id as AiAssistRequest, so new connections and new requests
    /// line up.
    /// </summary>
    public string ProviderId { get; set; } = "local-offline";
    public bool IsEnabled { get; set; } = true;
    public string SecureStoreKey { get; set; } = "";
    public bool HasCredentialInSecureStore { get; set; }
}

public sealed class AiAssistRequest
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public AiToolKind Tool { get; set; }
    public string Prompt { get; set; } = "";
    public string? SourceAssetId { get; set; }
    public string? ResultAssetId { get; set; }
    public string? ResultSceneId { get; set; }
    public string ProviderId { get; set; } = "local-offline";
    /// <summary>
    /// The estimate, its message and the confirmation flags are stored side by side; nothing here
    /// compares them.
    /// </summary>
    public decimal EstimatedCredits { get; set; }
    public string CostEstimateMessage { get; set; } = "";
    public bool RequiresConfirmation { get; set; }
    public bool UserConfirmedSpend { get; set; }
    /// <summary>
    /// A request starts in Preview status and not accepted, and its result ids stay null until set.
    /// </summary>
    public string Status { get; set; } = "Preview";
    public bool Accepted { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<string> PreviewNotes { get; set; } = new();
    public List<AiGeneratedAssetProposal> AssetProposals { get; set; } = new();
}

public sealed class ProjectVariant
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string PresetId { get; set; } = "";
    /// <summary>
    /// Width and Height start at zero; nothing here ties them to PresetId.
    /// </summary>
    public int Width { get; set; }
    public int Height { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<VariantChecklistItem> AdaptationChecklist { get; set; } = new();
}

public sealed class VariantChecklistItem
{
    public string Label { get; set; } = "";
    public bool IsComplete { get; set; }
}

public sealed class RenderQueueItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ProjectId { get; set; } = "";
    public string? VariantId { get; set; }
    public string ProfileId { get; set; } = "";
    public string PresetName { get; set; } = "";
    public string OutputPath { get; set; } = "";
    /// <summary>
    /// A new queue item defaults to using a project snapshot, with RenderBackend left as Pending.
    /// </summary>
    public bool UsesProjectSnapshot { get; set; } = true;
    public string RenderBackend { get; set; } = "Pending";
    /// <summary>
    /// Status starts at the enum's zero value, since no default is assigned.
    /// </summary>
    public RenderQueueStatus Status { get; set; }
    public double Progress { get; set; }
    public TimeSpan? EstimatedRemaining { get; set; }
    public bool CancelRequested { get; set; }
    public int RetryCount { get; set; }
    public int FramesRendered { get; set; }
    /// <summary>
    /// TotalFrames starts at zero alongside FramesRendered, so a ratio of the two is undefined
    /// until a total is set.
    /// </summary>
    public int TotalFrames { get; set; }
    public bool ProducedPlayableOutput { get; set; }
    public long OutputBytes { get; set; }
    public DateTimeOffset QueuedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// StartedAt and CompletedAt are null until a caller stamps them, while QueuedAt is taken in
    /// UTC at construction.
    /// </summary>
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public List<string> Diagnostics { get; set; } = new();
}

public sealed class CommandHistoryState
{
    /// <summary>
    /// The cap of 200 is a plain value; this class does not trim either stack to it.
    /// </summary>
    public int MaxEntries { get; set; } = 200;
    public bool IsDirty { get; set; }
    /// <summary>
    /// Both stacks are Lists, so which end counts as the top is decided by the callers.
    /// </summary>
    public List<EditorCommandEntry> UndoStack { get; set; } = new();
    public List<EditorCommandEntry> RedoStack { get; set; } = new();
}

public sealed class WorkspacePreferences
{
    public string ActiveProfileId { get; set; } = "default-editing";
    public List<WorkspaceProfile> Profiles { get; set; } = new();
    public string Density { get; set; } = "Comfortable";
    public List<ShortcutBinding> Shortcuts { get; set; } = new();
    public List<string> MediaFolders { get; set; } = new();
    public bool CommandPaletteOpen { get; set; }
}

public sealed class ShortcutBinding
{
    public string CommandId { get; set; } = "";
    public string CommandName { get; set; } = "";
    public string Gesture { get; set; } = "";
}

public sealed class ShortcutConflict
{
    public string Gesture { get; set; } = "";
    /// <summary>
    /// Groups each command name bound to one gesture, with an explanation string alongside.
    /// </summary>
    public List<string> CommandNames { get; set; } = new();
    public string Explanation { get; set; } = "";
}

public sealed class PerformanceSettings
{
    public string PreviewQuality { get; set; } = "Balanced";
    public bool LazyLoadAssetBrowser { get; set; } = true;
    public bool ShowLoadingSkeletons { get; set; } = true;
    public bool DisposeUnusedResourcesOnIdle { get; set; } = true;
    public bool InvalidateRenderCacheOnTimelineChange { get; set; } = true;
    public bool UseBackgroundThumbnailCache { get; set; } = true;
    public bool UseBackgroundWaveformCache { get; set; } = true;
    /// <summary>
    /// The cache limits are whole numbers with defaults of 512, 256 and 768; nothing here holds
    /// CacheEntries to them.
    /// </summary>
    public int ThumbnailCacheLimitMb { get; set; } = 512;
    public int WaveformCacheLimitMb { get; set; } = 256;
    public int PreviewCacheLimitMb { get; set; } = 768;
    public DateTimeOffset? LastCacheClearAt { get; set; }
    public List<AssetCacheEntry> CacheEntries { get; set; } = new();
    public List<PerformanceScenarioResult> ScenarioResults { get; set; } = new();
}

public sealed class AssetCacheEntry
{
    public string AssetId { get; set; } = "";
    public string CacheKind { get; set; } = "Thumbnail";
    public string RelativePath { get; set; } = "";
    /// <summary>
    /// The size is a long, so a single entry larger than the int range can be recorded.
    /// </summary>
    public long Bytes { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class PerformanceScenarioResult
{
    public string Surface { get; set; } = "";
    public string Scenario { get; set; } = "";
    public int ItemCount { get; set; }
    public double ElapsedMilliseconds { get; set; }
    public double ThresholdMilliseconds { get; set; }
    /// <summary>
    /// Passed is stored as given, not computed by comparing ElapsedMilliseconds with
    /// ThresholdMilliseconds.
    /// </summary>
    public bool Passed { get; set; }
    public string Evidence { get; set; } = "";
    public DateTimeOffset MeasuredAt { get; set; } = DateTimeOffset.UtcNow;
}
