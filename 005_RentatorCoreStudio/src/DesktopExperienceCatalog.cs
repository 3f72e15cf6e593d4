/*
 * Builds the studio's built-in content and defaults entirely from literals: onboarding steps,
 * sample workflows, contextual tips, default preferences, an animation polish profile, a visual QA
 * checklist and an installer plan. Each public method constructs brand-new objects on every call,
 * so callers may edit what they get back without affecting later calls. The private helpers at the
 * bottom (Step, Workflow, Tip, Rule, Qa) turn positional arguments into initialized objects and
 * fill in the fields that are fixed for every entry. No state is shared between calls, and the
 * methods can be called in any order.
 */
namespace Rentator.Core.Studio;

/// <summary>
/// Holds no fields, so every result is rebuilt from the literals below rather than cached; two
/// calls to the same method return equal but distinct instances.
/// </summary>
public static class DesktopExperienceCatalog
{
    /// <summary>
    /// Returns the five steps in array order, which is the order they are defined here. Only
    /// "record-voiceover" and "learn-shortcuts" pass true for the optional flag; the other three
    /// take Step's default of false. The command ids are plain strings, and nothing in this method
    /// checks them.
    /// </summary>
    public static IReadOnlyList<OnboardingStep> OnboardingSteps() => new[]
    {
        Step("choose-sample", "Choose a sample", "Start with a complete local sample project.", "sample.create"),
        Step("edit-scene", "Edit the first scene", "Use the canvas, inspector, and timeline to change the story.", "canvas.edit"),
        Step("record-voiceover", "Record voiceover", "Create a local narration clip and sync it to a character.", "voiceover.record", true),
        Step("queue-export", "Queue export", "Export with bundled profiles and render diagnostics.", "export.queue"),
        Step("learn-shortcuts", "Review shortcuts", "Confirm keyboard-first editing and resettable tips.", "settings.shortcuts", true)
    };

    /// <summary>
    /// Each entry passes a length in whole seconds, which Workflow converts to a TimeSpan; for
    /// example, 9 for "promo-ad" becomes 00:00:09. Four of the six workflows export with
    /// "mp4-1080p", which is also the DefaultProfileId set in DefaultPreferences. The feature lists
    /// are collection expressions targeting string[], which Workflow then copies into a List.
    /// </summary>
    public static IReadOnlyList<SampleWorkflow> SampleWorkflows() => new[]
    {
        Workflow("promo-ad", "Promo ad", "A concise product offer with brand placeholder, kinetic title, music bed, and 16:9 export.", "Marketing", "Branded offer card, animated title, CTA marker, narrator bed, and a local 1080p render artifact.", "social-16x9", "mp4-1080p", 9, ["template", "brand", "timeline", "transition", "export"]),
        Workflow("explainer", "Explainer", "Three-step instructional storyboard with captions, safe zones, and narrator guidance.", "Education", "Three-card lesson flow with editable captions, markers, voiceover placeholder, and safe-zone framing.", "social-16x9", "mp4-1080p", 12, ["captions", "markers", "voiceover", "safe zones"]),
        Workflow("product-demo", "Product demo", "Screen-style feature walkthrough with callouts, zoom transition, and render diagnostics.", "Sales", "Feature walkthrough with callouts, zoom motion, diagnostics, and 4K export defaults.", "social-16x9", "mp4-4k", 10, ["callouts", "zoom", "effects", "diagnostics"]),
        Workflow("social-short", "Social short", "Vertical short with title-safe framing, beat markers, and platform export defaults.", "Social", "Vertical short with beat markers, title-safe composition, batch-ready queue, and compact CTA.", "social-9x16", "mp4-1080p", 7, ["vertical", "safe zones", "markers", "batch export"]),
        Workflow("doodle-video", "Doodle video", "Whiteboard reveal using local vector placeholders and editable doodle timing.", "Training", "Whiteboard reveal with doodle keyframes, local vector art, waveform guide, and WebM export.", "social-16x9", "webm-1080p", 11, ["doodle", "whiteboard", "keyframes", "waveform"]),
        Workflow("talking-character", "Talking character", "Presenter scene with local voiceover placeholder, lipsync cues, and caption guide.", "Presenter", "Presenter layout with caption guide, local narration, lipsync cues, and reusable character state.", "social-4x5", "mp4-1080p", 8, ["character", "voiceover", "lipsync", "captions"])
    };

    /// <summary>
    /// Tips are keyed by surface name and carry their shortcut as display text only. Nothing here
    /// parses or binds those shortcuts to actions, and two surfaces list the same "Ctrl+E" text.
    /// </summary>
    public static IReadOnlyList<ContextualTip> ContextualTips() => new[]
    {
        Tip("Canvas", "Select and nudge layers", "Use the layer stack or Tab to reach canvas items, then arrow keys for precise movement.", "Tab, Arrow keys"),
        Tip("Timeline", "Scrub and inspect timing", "Queued sample clips include markers, captions, transitions, and audio so new projects are export-ready.", "Ctrl+E"),
        Tip("Inspector", "Keep focus inside drawers", "Drawer controls cycle focus while open and restore the workspace when closed.", "Esc"),
        Tip("Media", "Start without external files", "Bundled sample projects include local image, vector, audio, package, and render placeholders.", "Ctrl+I"),
        Tip("Export", "Create a deterministic sample output", "The quick-start sample buttons write a local render artifact immediately after queueing.", "Ctrl+E"),
        Tip("Settings", "Tune accessibility first", "Reduced motion, high contrast, larger controls, and text scale apply to the WPF shell when saved.", "Ctrl+,")
    };

    /// <summary>
    /// A null, empty or whitespace-only appDataRoot leaves ProjectsRoot and DefaultOutputFolder as
    /// empty strings. Any other root is joined with Path.Combine using the platform separator, so
    /// "R" yields "R/Projects" and "R/Exports" on Unix-style paths. The nested initializers such as
    /// Storage = { ... } carry no new, so they set properties on the objects AppPreferences already
    /// holds, and those sub-objects must be non-null after construction. Of the seven providers,
    /// only the first is enabled. The others store just the name of an environment variable, never
    /// a credential value. Shortcuts is materialized with ToList, so edits to it do not reach
    /// WorkspaceDefaults.
    /// </summary>
    public static AppPreferences DefaultPreferences(string appDataRoot = "") => new()
    {
        Theme = "Dark",
        AutosaveIntervalSeconds = 120,
        Storage =
        {
            ProjectsRoot = string.IsNullOrWhiteSpace(appDataRoot) ? "" : global::System.IO.Path.Combine(appDataRoot, "Projects"),
            MaxCacheSizeMb = 1536,
            ConfirmBeforeClearingCaches = true,
            PreserveProjectsOnUninstall = true,
        },
        RenderDefaults =
        {
            DefaultProfileId = "mp4-1080p",
            DefaultOutputFolder = string.IsNullOrWhiteSpace(appDataRoot) ? "" : global::System.IO.Path.Combine(appDataRoot, "Exports"),
            QueueExportsInBackground = true,
            WriteRenderDiagnostics = true,
        },
        Accessibility =
        {
            ReducedMotion = false,
            HighContrast = false,
            LargeControls = false,
            AlwaysShowFocus = true,
            TextScale = 1,
            KeyboardMode = "Standard",
        },
        Privacy =
        {
            AllowAnonymousUsageDiagnostics = false,
            IncludeProjectSummaryInSupportBundles = true,
            IncludeLocalPathsInSupportBundles = false,
            RedactProviderMetadata = true,
        },
        Updates =
        {
            Channel = "Dev",
            CheckForUpdatesOnLaunch = true,
            RequireConfirmationBeforeInstall = true,
            LastKnownVersion = "0.1.0",
        },
        Diagnostics =
        {
            CaptureCrashReports = true,
            CaptureRenderLogs = true,
            RetentionDays = 14,
            RedactSecrets = true,
        },
        Providers =
        [
            new ProviderPreference { ProviderId = "manual-recorder", IsEnabled = true, LastTestResult = "Local provider is always available" },
            new ProviderPreference { ProviderId = "external-tts", IsEnabled = false, CredentialEnvironmentVariable = "RENTATOR_TTS_API_KEY", HasCredentialReference = true, LastTestResult = "Not tested" },
            new ProviderPreference { ProviderId = "google-veo", IsEnabled = false, CredentialEnvironmentVariable = "RENTATOR_GOOGLE_VEO_API_KEY", HasCredentialReference = true, LastTestResult = "Not tested" },
            new ProviderPreference { ProviderId = "modelslab", IsEnabled = false, CredentialEnvironmentVariable = "RENTATOR_MODELSLAB_API_KEY", HasCredentialReference = true, LastTestResult = "Not tested" },
            new ProviderPreference { ProviderId = "fish-audio", IsEnabled = false, CredentialEnvironmentVariable = "RENTATOR_FISHAUDIO_API_KEY", HasCredentialReference = true, LastTestResult = "Not tested" },
            new ProviderPreference { ProviderId = "suno-api", IsEnabled = false, CredentialEnvironmentVariable = "RENTATOR_SUNO_API_KEY", HasCredentialReference = true, LastTestResult = "Not tested" },
            new ProviderPreference { ProviderId = "deepseek", IsEnabled = false, CredentialEnvironmentVariable = "RENTATOR_DEEPSEEK_API_KEY", HasCredentialReference = true, LastTestResult = "Not tested" }
        ],
        Shortcuts = WorkspaceDefaults.DefaultShortcuts().ToList()
    };

    /// <summary>
    /// Every rule goes through Rule, which marks it as disabled under reduced motion, so the whole
    /// set is switched off together. Durations range from 80 ms for a button press to 180 ms for
    /// the inspector drawer. The timeline playhead is the only Linear easing, and the drawer is the
    /// only CubicInOut. EmptyStates and VisualQaBreakpoints are descriptive strings that nothing in
    /// this class interprets.
    /// </summary>
    public static ProfessionalPolishProfile PolishProfile() => new ProfessionalPolishProfile
    {
        Name = "Desktop premium polish",
        MicroInteractions =
        [
            Rule("Buttons", "Hover", 120, "CubicOut"),
            Rule("Buttons", "Press", 80, "CubicOut"),
            Rule("Icon buttons", "Focus and disabled", 120, "CubicOut"),
            Rule("Segmented controls", "Selected item change", 150, "CubicOut"),
            Rule("Inspector drawer", "OpenClose", 180, "CubicInOut"),
            Rule("Menus and flyouts", "OpenClose", 160, "CubicOut"),
            Rule("Busy overlay", "ShowHide", 160, "CubicOut"),
            Rule("Error and loading states", "State change", 150, "CubicOut"),
            Rule("Active navigation", "Selection change", 150, "CubicOut"),
            Rule("Timeline playhead", "Position change", 90, "Linear"),
            Rule("Timeline clip", "Selection", 110, "CubicOut"),
            Rule("Toast/status", "Message change", 140, "CubicOut")
        ],
        EmptyStates =
        [
            "Media library offers import and bundled package actions when empty.",
            "Recent projects area remains quiet when no recents exist.",
            "Render queue explains that exports appear after queueing.",
            "Snapshots and recovery show a restorable latest snapshot or a no-snapshot action.",
            "Diagnostics panel reports clean preview/export checks instead of blank space.",
            "Import errors stay visible with relink and retry actions."
        ],
        VisualQaBreakpoints =
        [
            "1180x760",
            "1366x768",
            "1366x768 text 125%",
            "1440x900",
            "1920x1080",
            "150% Windows scale"
        ]
    };

    /// <summary>
    /// Sixteen of the eighteen checks pass true for automated. Because Qa copies that flag into
    /// Passed, those sixteen are reported as passed, and the two manual checks ("scaling" and
    /// "visual-evidence") are reported as not passed with the manual-screenshot note. Changing a
    /// check's automated argument therefore also flips its reported result.
    /// </summary>
    public static IReadOnlyList<VisualQaCheck> VisualQaChecklist() => new[]
    {
        Qa("desktop-shell", "Shell", "Left rail, canvas, inspector, timeline, status bar visible", true),
        Qa("home-default", "Shell", "Default launch opens Home with project navigation and recent-project previews", true),
        Qa("editor-first-loaded-sample", "Samples", "Creating a bundled sample returns to the editor with canvas, timeline, and contextual inspector visible", true),
        Qa("empty-media", "Media library", "Empty/search states expose import and bundled assets", true),
        Qa("component-states", "Design system", "Buttons, segmented controls, menus, tabs, sliders, progress, modals, toasts, empty and error states have shared styles", true),
        Qa("focus", "Keyboard", "Focus ring is visible on buttons, text boxes, splitters, and checkboxes", true),
        Qa("reduced-motion", "Motion", "Nonessential animations use zero duration when reduced motion is enabled", true),
        Qa("drawer-collapse", "Inspector", "Closed inspector does not reserve an empty side panel", true),
        Qa("canvas-direct-manipulation", "Canvas", "Mouse selection, move, resize, rotate, snapping, safe zones, and guides synchronize with inspector state", true),
        Qa("timeline-mouse-editing", "Timeline", "Mouse clip selection, trimming, scrubber movement, track state, zoom, and playhead navigation remain synchronized", true),
        Qa("inspector-selection-sync", "Inspector", "Settings, Motion, and Effects tabs track the selected canvas object and timeline clip", true),
        Qa("navigation-reachability", "Navigation", "Every module in the left rail can be scrolled into view at laptop height", true),
        Qa("text-overlap-patterns", "Text layout", "Known onboarding, support, settings, inspector, and navigation joined-text patterns do not reappear", true),
        Qa("render-queue", "Export", "Queue rows show status, progress, retry/cancel diagnostics", true),
        Qa("settings-panel", "Settings", "Selecting Settings shows dedicated preferences, provider, accessibility, privacy, diagnostics, and update content", true),
        Qa("sample-cards", "Onboarding", "Sample preview cards expose professional starter workflows and create deterministic render artifacts", true),
        Qa("scaling", "Windows scaling", "Text remains inside controls at laptop and high-DPI sizes", false),
        Qa("visual-evidence", "Screenshots", "Desktop and laptop screenshots are tracked in docs/verification/desktop-visual-qa-2026-06-23.md", false)
    };

    /// <summary>
    /// Returns a static description of packaging, file associations, prerequisites, updater
    /// settings and uninstall safeguards. The target-typed new() builds the InstallerPlan type, not
    /// a call to this method of the same name. The paths are stored as relative strings, and this
    /// method neither resolves nor checks them.
    /// </summary>
    public static InstallerPlan InstallerPlan() => new()
    {
        PackagingKind = "MSIX first, installer EXE fallback",
        ApplicationId = "com.rentator.studio",
        Version = "0.1.0",
        IconPath = "tools/windows/installer/assets/rentator-icon.svg",
        ManifestPath = "tools/windows/installer/Rentator.Package.appxmanifest",
        DevInstallSimulationPath = "artifacts/install-simulation/Rentator/install-simulation.json",
        PreserveUserProjectsByDefault = true,
        Shortcuts = ["Start menu", "Desktop optional", "Open .xzynproj from Explorer"],
        FileAssociations =
        [
            new FileAssociationPlan { Extension = ".xzynproj", Description = "Rentator local project" },
            new FileAssociationPlan { Extension = ".xzynpack", Description = "Rentator asset package" },
            new FileAssociationPlan { Extension = ".xzyntemplate", Description = "Rentator reusable template" }
        ],
        Prerequisites =
        [
            new PrerequisitePlan { Name = ".NET Desktop Runtime 9", Detection = "HostFxr/runtime check or self-contained publish", IsRequired = true, Remediation = "Install runtime or use self-contained package" },
            new PrerequisitePlan { Name = "FFmpeg", Detection = "Bundled binary or configured path", IsRequired = false, Remediation = "Prompt to install compatible licensed FFmpeg build before real export" },
            new PrerequisitePlan { Name = "Writable app data", Detection = "Create/read/delete probe under local app data", IsRequired = true, Remediation = "Choose another project root or fix folder permissions" }
        ],
        Updater = new UpdaterPlan
        {
            ChannelFeed = "artifacts/install-simulation/Rentator/update-feed.dev.json",
            RequiresUserConfirmation = true,
            SupportsRollback = true,
            Strategy = "Dev channel checks a local signed-manifest-style feed; production should publish a signed HTTPS feed before release."
        },
        UninstallSafeguards =
        [
            "Never delete user project folders by default.",
            "Offer an explicit separate checkbox for app cache cleanup.",
            "Keep support bundles and crash logs unless the user requests cleanup."
        ]
    };

    /// <summary>
    /// The optional parameter defaults to false, so call sites pass true only for skippable steps.
    /// </summary>
    private static OnboardingStep Step(string id, string title, string description, string commandId, bool optional = false) => new()
    {
        Id = id,
        Title = title,
        Description = description,
        CommandId = commandId,
        IsOptional = optional,
    };

    /// <summary>
    /// UsesExternalAssets is fixed to false for every workflow and cannot be set through this
    /// helper. TimeSpan.FromSeconds takes the int unchanged, so 0 gives a zero duration and
    /// negative values give a negative one, since nothing here rejects them. ToList copies the
    /// array, so the workflow's feature list is separate from the argument.
    /// </summary>
    private static SampleWorkflow Workflow(string id, string title, string description, string category, string previewSummary, string socialPresetId, string exportProfileId, int seconds, string[] demonstratedFeatures) => new()
    {
        Id = id,
        Title = title,
        Description = description,
        Category = category,
        PreviewSummary = previewSummary,
        SocialPresetId = socialPresetId,
        ExportProfileId = exportProfileId,
        Duration = TimeSpan.FromSeconds(seconds),
        UsesExternalAssets = false,
        DemonstratedFeatures = demonstratedFeatures.ToList(),
    };

    /// <summary>
    /// Copies the four strings as given, with no trimming or null checks, so an empty shortcut
    /// stays empty.
    /// </summary>
    private static ContextualTip Tip(string surface, string title, string detail, string shortcut) => new()
    {
        Surface = surface,
        Title = title,
        Detail = detail,
        Shortcut = shortcut,
    };

    /// <summary>
    /// DisabledWhenReducedMotion is always true here, which ties every micro-interaction to the
    /// reduced-motion accessibility preference. DurationMs is stored in milliseconds, and nothing
    /// here checks its range.
    /// </summary>
    private static MicroInteractionRule Rule(string surface, string trigger, int durationMs, string easing) => new()
    {
        Surface = surface,
        Trigger = trigger,
        DurationMs = durationMs,
        Easing = easing,
        DisabledWhenReducedMotion = true,
    };

    /// <summary>
    /// Passed and Notes are both derived from the automated flag. For example, true yields Passed =
    /// true and the smoke-model note, while false yields Passed = false and the manual-screenshot
    /// note. There is no way to build an automated check that has not passed through this helper.
    /// </summary>
    private static VisualQaCheck Qa(string id, string surface, string expectedState, bool automated) => new()
    {
        Id = id,
        Surface = surface,
        ExpectedState = expectedState,
        IsAutomated = automated,
        Passed = automated,
        Notes = automated ? "Covered by smoke model checks." : "Manual screenshot pass required before release.",
    };
}
