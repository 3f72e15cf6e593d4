/*
 * Mutable data holders for onboarding progress, sample workflows, micro-interaction and polish
 * rules, visual QA checks, installer and updater plans, diagnostic log entries, support bundle
 * manifests and template usage records. They have no behaviour beyond default values.
 * OnboardingState and OnboardingStepProgress are the ones OnboardingWorkflow reads and rewrites.
 * Defaults built from DateTimeOffset.UtcNow or Guid.NewGuid are evaluated separately for each new
 * instance, so two objects created moments apart get different timestamps and ids.
 */
namespace Rentator.Core.Studio;

/// <summary>
/// Steps holds the progress entry for each step id, and ActiveStepId, IsComplete and CompletedAt
/// are recomputed from that list by OnboardingWorkflow rather than set independently.
/// </summary>
public sealed class OnboardingState
{
    public bool IsComplete { get; set; }
    public bool IsSkipped { get; set; }
    /// <summary>
    /// EnsureSteps only replaces this with the id of the first incomplete step, so the default
    /// survives when Steps is empty or every step is already complete.
    /// </summary>
    public string ActiveStepId { get; set; } = "choose-sample";
    public string? LastSampleWorkflowId { get; set; }
    /// <summary>
    /// Order matters: the first entry that is not complete becomes the active step.
    /// </summary>
    public List<OnboardingStepProgress> Steps { get; set; } = [];
    public DateTimeOffset? CompletedAt { get; set; }
}

public sealed class OnboardingStepProgress
{
    public string StepId { get; set; } = "";
    public bool IsComplete { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
}

public sealed class SampleWorkflow
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    public string PreviewSummary { get; set; } = "";
    public string SocialPresetId { get; set; } = "social-16x9";
    public string ExportProfileId { get; set; } = "mp4-1080p";
    /// <summary>
    /// Eight seconds, matching the default LoopEnd of TimelinePlaybackState.
    /// </summary>
    public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(8);
    public List<string> DemonstratedFeatures { get; set; } = [];
    public bool UsesExternalAssets { get; set; }
}

public sealed class MicroInteractionRule
{
    public string Surface { get; set; } = "";
    public string Trigger { get; set; } = "";
    public int DurationMs { get; set; }
    public string Easing { get; set; } = "CubicOut";
    /// <summary>
    /// Defaults to true, so a new rule is flagged for suppression under reduced motion unless this
    /// is explicitly cleared.
    /// </summary>
    public bool DisabledWhenReducedMotion { get; set; } = true;
}

public sealed class ProfessionalPolishProfile
{
    public string Name { get; set; } = "Default polish";
    public List<MicroInteractionRule> MicroInteractions { get; set; } = [];
    public List<string> EmptyStates { get; set; } = [];
    public List<string> VisualQaBreakpoints { get; set; } = [];
}

public sealed class VisualQaCheck
{
    public string Id { get; set; } = "";
    public string Surface { get; set; } = "";
    public string ExpectedState { get; set; } = "";
    public bool IsAutomated { get; set; }
    public bool Passed { get; set; }
    public string Notes { get; set; } = "";
}

public sealed class InstallerPlan
{
    /// <summary>
    /// A free-text description, not a value that selects a packaging tool.
    /// </summary>
    public string PackagingKind { get; set; } = "MSIX or installer EXE";
    public string ApplicationId { get; set; } = "com.rentator.studio";
    public string Version { get; set; } = "0.1.0";
    public string IconPath { get; set; } = "";
    public string ManifestPath { get; set; } = "";
    public string DevInstallSimulationPath { get; set; } = "";
    public bool PreserveUserProjectsByDefault { get; set; } = true;
    public List<string> Shortcuts { get; set; } = [];
    public List<FileAssociationPlan> FileAssociations { get; set; } = [];
    public List<PrerequisitePlan> Prerequisites { get; set; } = [];
    public UpdaterPlan Updater { get; set; } = new();
    public List<string> UninstallSafeguards { get; set; } = [];
}

public sealed class UpdaterPlan
{
    public string Strategy { get; set; } = "";
    public string ChannelFeed { get; set; } = "";
    public bool RequiresUserConfirmation { get; set; } = true;
    public bool SupportsRollback { get; set; } = true;
}

public sealed class FileAssociationPlan
{
    public string Extension { get; set; } = "";
    public string Description { get; set; } = "";
}

public sealed class PrerequisitePlan
{
    public string Name { get; set; } = "";
    public string Detection { get; set; } = "";
    public bool IsRequired { get; set; } = true;
    public string Remediation { get; set; } = "";
}

public sealed class DiagnosticLogEntry
{
    /// <summary>
    /// Captured in UTC when the object is constructed; a value assigned afterwards, such as one
    /// loaded from storage, replaces it.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public string Level { get; set; } = "Info";
    public string Source { get; set; } = "Rentator";
    public string Message { get; set; } = "";
    public Dictionary<string, string> Context { get; set; } = [];
}

public sealed class SupportBundleManifest
{
    /// <summary>
    /// A fresh GUID per instance, formatted with "N" as 32 hex digits with no hyphens or braces.
    /// </summary>
    public string BundleId { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public string AppVersion { get; set; } = "0.1.0";
    /// <summary>
    /// Only a flag carried in the manifest; nothing in these classes performs redaction.
    /// </summary>
    public bool SecretsRedacted { get; set; } = true;
    public List<string> Entries { get; set; } = [];
}

public sealed class TemplateUsageEntry
{
    public string TemplateId { get; set; } = "";
    public string TemplateName { get; set; } = "";
    /// <summary>
    /// Defaults to construction time in UTC, so an entry built without setting it records when it
    /// was created.
    /// </summary>
    public DateTimeOffset UsedAt { get; set; } = DateTimeOffset.UtcNow;
    public string Action { get; set; } = "Create project";
}
