/*
 * Static catalogs and factories that build the studio's starting data: avatars, effect and
 * transition presets, whiteboard reveal settings, voiceover providers, AI tools, export and social
 * presets, shortcuts and a bundled asset package. Each call to a catalog method constructs fresh
 * objects, so callers can change what they receive without touching later results. Beside the
 * catalogs sit small rule helpers. One maps file extensions to asset kinds, one prices voiceover
 * scripts against a budget, and two validators return messages rather than throwing. The only
 * method that changes its input is SocialVariantFactory.CreateVariant, which resizes the project
 * canvas and appends a variant.
 */
namespace Rentator.Core.Studio;

public static class CharacterAvatarFactory
{
    /// <summary>
    /// Takes both the action list and the package id from the first package returned by
    /// CharacterPackageCatalog.Defaults(), calling it once for each. That catalog must therefore
    /// return at least one package whose first entry has at least one character, or the [0] lookups
    /// fail. ToList gives the avatar its own list, so adding or removing actions on it leaves the
    /// catalog's list alone.
    /// </summary>
    public static CharacterAvatar CreateDefault(string name) => new()
    {
        Name = name,
        Body = "Presenter",
        Face = "Warm smile",
        Hair = "Side part",
        Clothing = "Charcoal jacket",
        Accessories = ["subtle glasses"],
        PrimaryColor = "#16a34a",
        AccentColor = "#0ea5e9",
        Actions = CharacterPackageCatalog.Defaults()[0].Characters[0].Actions.ToList(),
        AssetPackageId = CharacterPackageCatalog.Defaults()[0].Id,
        RigKind = "2D sprite rig",
        ActiveActionId = "idle",
        Lipsync = new LipsyncMetadata { Enabled = true, VoiceProfile = "Rentator neutral host" }
    };
}

public static class EffectPresetCatalog
{
    /// <summary>
    /// Parameters are filled through collection initializers, which add keys to the dictionary each
    /// new EffectInstance already holds. The opacity fade is the only preset marked as keyframed.
    /// </summary>
    public static IReadOnlyList<EffectInstance> Defaults() =>
    [
        new() { Kind = EffectKind.Shadow, Name = "Soft studio shadow", Parameters = { ["offsetX"] = 0, ["offsetY"] = 16, ["blur"] = 26, ["opacity"] = 0.22 } },
        new() { Kind = EffectKind.Glow, Name = "Accent edge glow", Parameters = { ["radius"] = 18, ["intensity"] = 0.28 } },
        new() { Kind = EffectKind.ColorAdjust, Name = "Polished contrast", Parameters = { ["contrast"] = 0.08, ["saturation"] = 0.06, ["temperature"] = 0 } },
        new() { Kind = EffectKind.Feather, Name = "Mask feather", Parameters = { ["radius"] = 12 } },
        new() { Kind = EffectKind.Mask, Name = "Rounded rectangle mask", Parameters = { ["cornerRadius"] = 18, ["invert"] = 0 } },
        new() { Kind = EffectKind.Crop, Name = "Social crop", Parameters = { ["left"] = 0, ["top"] = 0, ["right"] = 0, ["bottom"] = 0 } },
        new() { Kind = EffectKind.ClipSpeed, Name = "Gentle speed ramp", Parameters = { ["speed"] = 1.15 } },
        new() { Kind = EffectKind.Opacity, Name = "Opacity fade", Parameters = { ["from"] = 0, ["to"] = 1 }, IsKeyframed = true },
        new() { Kind = EffectKind.BackgroundRemovalResult, Name = "Background removal alpha", Parameters = { ["edgeFeather"] = 2, ["previewMatte"] = 1 } },
        new() { Kind = EffectKind.Blur, Name = "Soft focus blur", Parameters = { ["radius"] = 6 } }
    ];
}

public static class EffectStackValidator
{
    /// <summary>
    /// Only enabled effects are checked, so a disabled second mask raises nothing. The result is a
    /// list of warnings that is empty when nothing conflicts, and no check stops the others. For
    /// example, two enabled masks plus an enabled background-removal result give two warnings: the
    /// mask count and the conflict.
    /// </summary>
    public static IReadOnlyList<string> Validate(IEnumerable<EffectInstance> effects)
    {
        var enabled = effects.Where(effect => effect.IsEnabled).ToList();
        var warnings = new List<string>();
        if (enabled.Count(effect => effect.Kind == EffectKind.Mask) > 1)
            warnings.Add("Only one enabled mask can drive a layer preview; extra masks are ignored until reordered.");
        if (enabled.Any(effect => effect.Kind == EffectKind.BackgroundRemovalResult) && enabled.Any(effect => effect.Kind == EffectKind.Mask))
            warnings.Add("Background removal and masks can conflict. Preview uses the background-removal alpha before masks.");
        // Each enabled clip-speed effect is checked on its own, so two bad ones add the same
        // message twice. A missing "speed" key warns just as zero or a negative value does; the
        // preset value 1.15 passes.
        foreach (var speed in enabled.Where(effect => effect.Kind == EffectKind.ClipSpeed))
            if (!speed.Parameters.TryGetValue("speed", out var value) || value <= 0)
                warnings.Add("Clip speed must be greater than zero.");
        return warnings;
    }
}

public static class TransitionPresetCatalog
{
    public static IReadOnlyList<TransitionInstance> Defaults() =>
    [
        Preset(TransitionKind.Cut, "Clean cut", 0, "None", "Linear", false),
        Preset(TransitionKind.Fade, "Soft fade", 420, "Auto", "CubicInOut", true),
        Preset(TransitionKind.Slide, "Slide from right", 520, "Right", "CubicOut", true),
        Preset(TransitionKind.Wipe, "Whiteboard wipe", 640, "LeftToRight", "QuartOut", true),
        Preset(TransitionKind.Zoom, "Subtle zoom", 500, "In", "BackOut", true),
        Preset(TransitionKind.Blur, "Blur dissolve", 460, "Auto", "CubicOut", true),
        Preset(TransitionKind.Doodle, "Hand reveal", 760, "LeftToRight", "SineInOut", false),
        Preset(TransitionKind.Pop, "Object pop", 260, "Center", "BackOut", false),
        Preset(TransitionKind.Reveal, "Mask reveal", 480, "Bottom", "CubicOut", true),
        Preset(TransitionKind.Typewriter, "Typewriter", 900, "LeftToRight", "Linear", false)
    ];

    /// <summary>
    /// Converts the millisecond argument to a TimeSpan, so "Soft fade" gets 420 ms and "Clean cut"
    /// gets zero. IsFavorite is derived from the kind rather than passed in, which makes Fade,
    /// Doodle and Pop the three favorites in the default list.
    /// </summary>
    private static TransitionInstance Preset(TransitionKind kind, string name, int durationMs, string direction, string easing, bool overlap) => new()
    {
        Kind = kind,
        Name = name,
        Duration = TimeSpan.FromMilliseconds(durationMs),
        Direction = direction,
        Easing = easing,
        Overlap = overlap,
        IsFavorite = kind is TransitionKind.Fade or TransitionKind.Doodle or TransitionKind.Pop
    };
}

public static class DoodleTemplateCatalog
{
    /// <summary>
    /// Returns a new settings object on every call, with a 180 ms pause and stroke speed 1.05,
    /// enabled for text, images and shapes alike.
    /// </summary>
    public static DoodleRevealSettings WhiteboardDefault() => new()
    {
        HandStyle = "Clean marker hand",
        StrokeSpeed = 1.05,
        RevealDirection = "LeftToRight",
        PauseBefore = TimeSpan.FromMilliseconds(180),
        BackgroundPreset = "Warm whiteboard",
        AppliesToText = true,
        AppliesToImages = true,
        AppliesToShapes = true
    };
}

public static class MediaClassifier
{
    /// <summary>
    /// The extension sets do not overlap, so the order of the checks in FromPath only matters for
    /// .gif, which is handled before them.
    /// </summary>
    private static readonly HashSet<string> Images = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".webp", ".bmp" };
    private static readonly HashSet<string> Videos = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mov", ".mkv", ".avi", ".webm" };
    private static readonly HashSet<string> Audio = new(StringComparer.OrdinalIgnoreCase) { ".wav", ".mp3", ".m4a", ".aac", ".flac", ".ogg", ".opus" };
    private static readonly HashSet<string> Fonts = new(StringComparer.OrdinalIgnoreCase) { ".ttf", ".otf", ".woff", ".woff2" };
    private static readonly HashSet<string> Vectors = new(StringComparer.OrdinalIgnoreCase) { ".svg", ".ai", ".eps" };
    private static readonly HashSet<string> Packages = new(StringComparer.OrdinalIgnoreCase) { ".zip", ".xzynpack" };

    /// <summary>
    /// The path must not be null. Path.GetExtension keeps the leading dot and returns an empty
    /// string when there is no extension, and an empty string matches no set, so the result is
    /// Unknown. Only the last extension counts: "clip.MP4" becomes ".mp4" and maps to Video, while
    /// "scene.tar.gz" becomes ".gz" and maps to Unknown.
    /// </summary>
    public static AssetKind FromPath(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // GIF gets its own kind and is tested first, so it is never classed as a plain Image.
        if (extension == ".gif") return AssetKind.Gif;
        if (Images.Contains(extension)) return AssetKind.Image;
        if (Videos.Contains(extension)) return AssetKind.Video;
        if (Audio.Contains(extension)) return AssetKind.Audio;
        if (Fonts.Contains(extension)) return AssetKind.Font;
        if (Vectors.Contains(extension)) return AssetKind.Vector;
        if (Packages.Contains(extension)) return AssetKind.Package;
        return AssetKind.Unknown;
    }
}

public static class VoiceoverProviderCatalog
{
    /// <summary>
    /// Of the three providers, only "external-tts" is external, needs a secure credential and has a
    /// nonzero rate of 0.75 credits per thousand characters. The two local paths cost nothing.
    /// </summary>
    public static IReadOnlyList<VoiceoverProviderDefinition> Defaults() =>
    [
        new()
        {
            Id = "manual-recorder",
            Name = "Manual recorder",
            IsExternal = false,
            Voices = ["Project microphone", "Imported narration"],
            Languages = ["local"],
            EstimatedCreditsPerThousandCharacters = 0
        },
        new()
        {
            Id = "imported-audio",
            Name = "Imported audio file",
            IsExternal = false,
            Voices = ["File metadata"],
            Languages = ["local"],
            EstimatedCreditsPerThousandCharacters = 0
        },
        new()
        {
            Id = "external-tts",
            Name = "External TTS provider",
            IsExternal = true,
            RequiresSecureCredential = true,
            Voices = ["Narrator neutral", "Presenter warm", "Instructional clear"],
            Languages = ["en-US", "es-PE", "es-ES", "pt-BR"],
            EstimatedCreditsPerThousandCharacters = 0.75m
        }
    ];
}

public static class VoiceoverGuardrails
{
    public static VoiceoverCostEstimate Estimate(VoiceoverProviderSettings settings, VoiceoverProviderDefinition provider, string scriptText)
    {
        // Leading and trailing whitespace is not billed, and a null or all-whitespace script
        // counts as zero characters.
        var characterCount = string.IsNullOrWhiteSpace(scriptText) ? 0 : scriptText.Trim().Length;
        // Cost is the rate scaled by the character count over one thousand, rounded to four places
        // with decimal.Round's default midpoint-to-even rule. For example, 2,000 characters at
        // 0.75 give 1.5 credits, and 1 character gives 0.00075, which rounds to 0.0008.
        var estimated = decimal.Round(provider.EstimatedCreditsPerThousandCharacters * characterCount / 1000m, 4);
        // Clamped at zero so an overspent month does not show a negative balance. A limit of 10
        // and a spend of 12 give 0, so any positive estimate is then over budget, while a
        // zero-cost local estimate still counts as within it because 0 <= 0.
        var remaining = Math.Max(0, settings.MonthlyBudgetLimit - settings.CurrentMonthSpend);
        // Confirmation is required only when both the provider is external and the user setting
        // asks for it.
        var requiresConfirmation = provider.IsExternal && settings.RequireConfirmationForExternalCalls;
        return new VoiceoverCostEstimate
        {
            ProviderId = provider.Id,
            CharacterCount = characterCount,
            EstimatedCredits = estimated,
            BudgetRemaining = remaining,
            RequiresConfirmation = requiresConfirmation,
            IsWithinBudget = estimated <= remaining,
            Message = provider.IsExternal
                ? $"External estimate: {estimated:0.####} credits for {characterCount} characters. Confirmation required before any provider call."
                : "Manual/offline voiceover path has no external provider cost."
        };
    }
}

public static class AiAssistCatalog
{
    public static IReadOnlyList<AiToolDefinition> Defaults() =>
    [
        Tool("scene-builder", AiToolKind.SceneBuilder, "Scene builder", true, 0.9m, "Use templates and manual scene composition."),
        Tool("background-removal", AiToolKind.BackgroundRemoval, "Background removal", false, 0, "Duplicate the asset and apply a local alpha placeholder."),
        Tool("image-cleanup", AiToolKind.ImageCleanup, "Image cleanup", true, 0.6m, "Use crop, masks, feather, and color adjust effects."),
        Tool("captioning", AiToolKind.Captioning, "Captioning", true, 0.4m, "Create captions manually from the transcript editor."),
        Tool("asset-suggestions", AiToolKind.AssetSuggestions, "Asset suggestions", false, 0, "Search bundled packages and imported media.")
    ];

    /// <summary>
    /// DisabledModeFallback holds the manual alternative text for each tool. The three tools
    /// flagged external carry credit estimates, and the two local ones cost zero.
    /// </summary>
    private static AiToolDefinition Tool(string id, AiToolKind kind, string name, bool external, decimal credits, string fallback) => new()
    {
        Id = id,
        Kind = kind,
        Name = name,
        IsExternal = external,
        EstimatedCredits = credits,
        DisabledModeFallback = fallback
    };
}

public static class ExportProfileCatalog
{
    public static IReadOnlyList<ExportQualityProfile> Defaults() =>
    [
        Profile("mp4-1080p", "MP4 HD 1080p", ExportFormat.Mp4, 1920, 1080, 30, 12),
        Profile("mp4-4k", "MP4 4K UHD", ExportFormat.Mp4, 3840, 2160, 30, 45),
        Profile("webm-1080p", "WebM 1080p", ExportFormat.WebM, 1920, 1080, 30, 10),
        Profile("gif-square", "GIF square preview", ExportFormat.Gif, 1080, 1080, 15, 6),
        Profile("png-sequence", "PNG image sequence", ExportFormat.PngSequence, 1920, 1080, 30, 0),
        new() { Id = "transparent-webm", Name = "Transparent WebM", Format = ExportFormat.TransparentWebM, Width = 1920, Height = 1080, FramesPerSecond = 30, BitrateMbps = 14, MixdownAudio = true, TransparentBackground = true, ApplyWatermark = false }
    ];

    /// <summary>
    /// The helper never sets MixdownAudio or TransparentBackground, so those keep their type
    /// defaults. That is why "transparent-webm" is built inline instead. PNG sequences pass a
    /// bitrate of 0.
    /// </summary>
    private static ExportQualityProfile Profile(string id, string name, ExportFormat format, int width, int height, int fps, double bitrate) => new()
    {
        Id = id,
        Name = name,
        Format = format,
        Width = width,
        Height = height,
        FramesPerSecond = fps,
        BitrateMbps = bitrate,
        ApplyWatermark = false
    };
}

public static class SocialPlatformPresetCatalog
{
    public static IReadOnlyList<SocialPlatformPreset> Defaults() =>
    [
        Preset("social-16x9", "Standard", "16:9", 960, 540, 0.08, 0.08, 0.08, 0.08),
        Preset("social-9x16", "Vertical", "9:16", 540, 960, 0.08, 0.12, 0.08, 0.16),
        Preset("social-1x1", "Square", "1:1", 960, 960, 0.08, 0.08, 0.08, 0.10),
        Preset("social-4x5", "Portrait", "4:5", 768, 960, 0.08, 0.10, 0.08, 0.12)
    ];

    /// <summary>
    /// Each preset gets two zones. The action-safe margins are exactly half of the title-safe ones,
    /// so the vertical preset's top 0.12 and bottom 0.16 become 0.06 and 0.08.
    /// </summary>
    private static SocialPlatformPreset Preset(string id, string name, string ratio, int width, int height, double left, double top, double right, double bottom) => new()
    {
        Id = id,
        Name = name,
        AspectRatio = ratio,
        Width = width,
        Height = height,
        SafeZones =
        [
            new SafeZone { Name = "Title safe", Left = left, Top = top, Right = right, Bottom = bottom },
            new SafeZone { Name = "Action safe", Left = left / 2, Top = top / 2, Right = right / 2, Bottom = bottom / 2 }
        ]
    };
}

public static class SocialVariantFactory
{
    /// <summary>
    /// Changes the project in place before building the variant: the canvas takes the preset's
    /// size, id and safe zones. Callers that need the previous canvas must save it first.
    /// </summary>
    public static ProjectVariant CreateVariant(StudioProject project, SocialPlatformPreset preset)
    {
        project.Canvas.Width = preset.Width;
        project.Canvas.Height = preset.Height;
        project.Canvas.ActiveSocialPresetId = preset.Id;
        // Copying the preset's list means later edits to the canvas zone list do not alter the
        // preset's list.
        project.Canvas.SafeZones = preset.SafeZones.ToList();
        // The name joins the project name and the preset name, so "Demo" with the vertical preset
        // becomes "Demo - Vertical". Every variant starts with the same three checklist items.
        var variant = new ProjectVariant
        {
            Name = $"{project.Name} - {preset.Name}",
            PresetId = preset.Id,
            Width = preset.Width,
            Height = preset.Height,
            AdaptationChecklist =
            [
                new VariantChecklistItem { Label = "Review title-safe placement for every scene" },
                new VariantChecklistItem { Label = "Reposition characters and captions for the new aspect ratio" },
                new VariantChecklistItem { Label = "Preview transitions and export timing after resize" }
            ]
        };
        // Nothing checks for an existing variant with this preset, so calling this twice with one
        // preset adds two entries.
        project.Variants.Add(variant);
        return variant;
    }
}

public static class WorkspaceDefaults
{
    /// <summary>
    /// The layout comes from LayoutSettings' own defaults; nothing is customized here.
    /// </summary>
    public static WorkspaceProfile DefaultEditingProfile() => new()
    {
        Id = "default-editing",
        Name = "Default editing",
        Layout = new LayoutSettings()
    };

    public static IReadOnlyList<ShortcutBinding> DefaultShortcuts() =>
    [
        Shortcut("project.new", "New project", "Ctrl+N"),
        Shortcut("project.save", "Save project", "Ctrl+S"),
        Shortcut("edit.undo", "Undo", "Ctrl+Z"),
        Shortcut("edit.redo", "Redo", "Ctrl+Y"),
        Shortcut("media.import", "Import media", "Ctrl+I"),
        Shortcut("workspace.palette", "Command palette", "Ctrl+K"),
        Shortcut("export.queue", "Queue export", "Ctrl+E")
    ];

    /// <summary>
    /// Maps each command id to its display name and key gesture. The default list gives each of the
    /// seven commands one Ctrl combination.
    /// </summary>
    private static ShortcutBinding Shortcut(string id, string name, string gesture) => new()
    {
        CommandId = id,
        CommandName = name,
        Gesture = gesture
    };
}

public static class AssetPackageCatalog
{
    /// <summary>
    /// The manifest's "1.0.0" version and its filled-in names and paths pass Validate below.
    /// </summary>
    public static AssetPackageManifest BundledSample()
    {
        return new AssetPackageManifest
        {
            Id = "bundled-starter-pack",
            Name = "Rentator starter pack",
            Version = "1.0.0",
            Category = "Bundled samples",
            License = "Bundled for Rentator sample projects",
            IsBundled = true,
            Assets =
            [
                PackageAsset("starter-template", "Starter explainer template", AssetKind.Template, "Templates/starter-explainer.xzyntemplate", "Templates", ["template", "starter"]),
                PackageAsset("studio-host", "Studio host character", AssetKind.Package, "Characters/studio-host.xzynavatar", "Characters", ["character", "presenter"]),
                PackageAsset("soft-shadow", "Soft studio shadow preset", AssetKind.Package, "Effects/soft-shadow.xzyneffect", "Effects", ["effect", "shadow"]),
                PackageAsset("clean-background", "Clean studio background", AssetKind.Image, "Backgrounds/clean-studio.webp", "Backgrounds", ["background", "studio"]),
                PackageAsset("marker-sfx", "Marker tap SFX", AssetKind.Audio, "Audio/marker-tap.wav", "Sound effects", ["sfx", "whiteboard"])
            ]
        };
    }

    /// <summary>
    /// IsValid starts true only as a placeholder and is recomputed from the error count at the end.
    /// Every problem is collected, not just the first one.
    /// </summary>
    public static PackageValidationResult Validate(AssetPackageManifest manifest)
    {
        var result = new PackageValidationResult { IsValid = true };
        if (string.IsNullOrWhiteSpace(manifest.Id)) result.Errors.Add("Package id is required.");
        if (string.IsNullOrWhiteSpace(manifest.Name)) result.Errors.Add("Package name is required.");
        // Version.TryParse accepts two to four numeric parts, so "1.0" and "1.0.0" pass, while
        // "1", "1.0.0-beta" or a null version add this error.
        if (!Version.TryParse(manifest.Version, out _)) result.Errors.Add("Package version must be semantic numeric format.");
        // Each asset missing a name or a path adds its own copy of the message, so three bad
        // assets give three identical errors.
        foreach (var asset in manifest.Assets)
            if (string.IsNullOrWhiteSpace(asset.Name) || string.IsNullOrWhiteSpace(asset.RelativePath))
                result.Errors.Add("Every package asset requires a name and relative path.");
        result.IsValid = result.Errors.Count == 0;
        return result;
    }

    /// <summary>
    /// Tags are copied from the array into a new list for each entry.
    /// </summary>
    private static AssetPackageEntry PackageAsset(string id, string name, AssetKind kind, string path, string category, string[] tags) => new()
    {
        Id = id,
        Name = name,
        Kind = kind,
        RelativePath = path,
        Category = category,
        Tags = tags.ToList()
    };
}
