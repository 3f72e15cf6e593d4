/*
 * Defines mutable data models for captions, word timings, caption styles, a speech-to-text hook,
 * character packages and actions, motion paths and animation presets, along with static catalogs
 * that build default presets and starter templates. Each catalog's Defaults builds new objects on
 * every call. TemplateLibraryCatalog.Template combines defaults from the other catalogs into a
 * StudioProject with one scene, one visual track and a set of placeholders. Layer geometry is
 * scaled from the chosen social preset's width and height. Timeline clips refer back to layers and
 * assets by Id, so those objects are created first.
 */
namespace Rentator.Core.Studio;

/// <summary>
/// A timed span of caption text. With Start left at zero and End defaulting to two seconds, a new
/// segment covers two seconds. StyleId defaults to the Id of the first CaptionStyleCatalog preset,
/// but nothing here checks that the Id exists.
/// </summary>
public sealed class CaptionSegment
{
    /// <summary>
    /// Each new instance gets a fresh GUID in "N" format: 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public TimeSpan Start { get; set; }
    public TimeSpan End { get; set; } = TimeSpan.FromSeconds(2);
    public string Text { get; set; } = "";
    public string StyleId { get; set; } = "karaoke-bold";
    public List<CaptionWordTiming> Words { get; set; } = [];
}

/// <summary>
/// Timing for one word inside a caption segment. Nothing here enforces Start &lt;= End or keeps the
/// word inside its segment's span.
/// </summary>
public sealed class CaptionWordTiming
{
    public string Word { get; set; } = "";
    public TimeSpan Start { get; set; }
    public TimeSpan End { get; set; }
    public bool IsHighlighted { get; set; }
}

/// <summary>
/// AnimationMode is a free-form string, and Bounce, ScalePulse and ColorPulse are independent
/// flags, so a preset may turn on any combination of them.
/// </summary>
public sealed class CaptionStylePreset
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string AnimationMode { get; set; } = "Karaoke";
    public string FillColor { get; set; } = "#ffffff";
    public string HighlightColor { get; set; } = "#facc15";
    public string BackgroundColor { get; set; } = "#990f172a";
    public bool PerWordHighlight { get; set; } = true;
    public bool Bounce { get; set; }
    public bool ScalePulse { get; set; }
    public bool ColorPulse { get; set; }
}

/// <summary>
/// Configuration only. Enabled defaults to false, and FallbackMode is a descriptive string rather
/// than a selector that this code acts on.
/// </summary>
public sealed class SpeechToTextProviderHook
{
    public bool Enabled { get; set; }
    public string ProviderId { get; set; } = "future-stt";
    public bool RequiresCredential { get; set; } = true;
    public string CredentialReference { get; set; } = "RENTATOR_STT_API_KEY";
    public string FallbackMode { get; set; } = "Manual transcript editor";
}

/// <summary>
/// Version is kept as a plain string, and IsBundled and SupportsDownloadableUpdates both default to
/// true.
/// </summary>
public sealed class CharacterAssetPackage
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Version { get; set; } = "1.0.0";
    public bool IsBundled { get; set; } = true;
    public bool SupportsDownloadableUpdates { get; set; } = true;
    public List<CharacterAssetDefinition> Characters { get; set; } = [];
}

public sealed class CharacterAssetDefinition
{
    /// <summary>
    /// Like the other models with a generated Id, instances created separately never share an Id
    /// unless one is assigned explicitly.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string RigKind { get; set; } = "2D sprite";
    public string PreviewPath { get; set; } = "";
    public List<CharacterActionDefinition> Actions { get; set; } = [];
}

public sealed class CharacterActionDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string ActionKind { get; set; } = "Idle";
    /// <summary>
    /// This matches CharacterActionState's default Duration of 1.4 seconds, and Template also sets
    /// 1.4 seconds explicitly.
    /// </summary>
    public TimeSpan DefaultDuration { get; set; } = TimeSpan.FromSeconds(1.4);
    public bool SmoothTransition { get; set; } = true;
    public string PreviewPath { get; set; } = "";
    public List<Keyframe> PreviewKeyframes { get; set; } = [];
}

/// <summary>
/// Refers to a package, a character asset and an action by string Ids rather than by object
/// references. The default ActionId is lowercase "idle" while ActionName is "Idle".
/// </summary>
public sealed class CharacterActionState
{
    public string PackageId { get; set; } = "";
    public string CharacterAssetId { get; set; } = "";
    public string ActionId { get; set; } = "idle";
    public string ActionName { get; set; } = "Idle";
    public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(1.4);
}

/// <summary>
/// One point on a motion path, with At measured from the start of the animation.
/// </summary>
public sealed class MotionPathPoint
{
    public TimeSpan At { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
}

/// <summary>
/// Keyframes and MotionPath are separate lists, and AnimationPresetCatalog.Preset fills both. Loop
/// stays false unless it is set explicitly.
/// </summary>
public sealed class AnimationPreset
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string AppliesTo { get; set; } = "Layer";
    public TimeSpan Duration { get; set; } = TimeSpan.FromMilliseconds(600);
    public string Easing { get; set; } = "CubicOut";
    public bool Loop { get; set; }
    public List<Keyframe> Keyframes { get; set; } = [];
    public List<MotionPathPoint> MotionPath { get; set; } = [];
}

public static class TemplateLibraryCatalog
{
    /// <summary>
    /// Builds seven templates, and each one carries a complete starter project. Every call
    /// therefore rebuilds all seven projects, along with their assets and layers.
    /// </summary>
    public static IReadOnlyList<TemplatePackage> Defaults() =>
    [
        Template("template-promo-ad", "Launch offer", "Ads", "16:9", 9, ["brand", "cta", "product"], "Promo ad with replaceable logo, title, product image, and CTA."),
        Template("template-explainer", "Three step explainer", "Explainers", "16:9", 12, ["caption", "steps", "voiceover"], "Instructional storyboard with captions and animated callouts."),
        Template("template-product-demo", "Product walkthrough", "Product demos", "16:9", 10, ["screen", "zoom", "callout"], "Product demo with feature callouts and zoomable placeholder media."),
        Template("template-social-short", "Vertical social short", "Social shorts", "9:16", 7, ["vertical", "safe-zone", "beat"], "Fast vertical short with title-safe framing and beat markers."),
        Template("template-vsl", "VSL opener", "VSLs", "16:9", 15, ["headline", "proof", "voice"], "Video sales letter opener with proof card and narrator timing."),
        Template("template-doodle", "Whiteboard lesson", "Doodle videos", "16:9", 11, ["doodle", "marker", "training"], "Whiteboard composition with doodle reveal keyframes."),
        Template("template-talking-character", "Talking presenter", "Characters", "4:5", 8, ["character", "caption", "lipsync"], "Presenter scene with character action and caption placeholders.")
    ];

    private static TemplatePackage Template(string id, string name, string category, string aspectRatio, int seconds, string[] tags, string description)
    {
        // The same duration drives the scene length, the clip lengths and the marker positions.
        var duration = TimeSpan.FromSeconds(seconds);
        // Maps the aspect ratio to a social preset Id: "9:16" gives "social-9x16", "4:5" gives
        // "social-4x5", and any other value, including "16:9", gives "social-16x9". First throws
        // InvalidOperationException if no preset carries that Id.
        var social = SocialPlatformPresetCatalog.Defaults().First(item => item.Id == aspectRatio switch { "9:16" => "social-9x16", "4:5" => "social-4x5", _ => "social-16x9" });
        // The path is built from the template Id, so "template-vsl" gives
        // "Templates/template-vsl/background.webp". The category is lowercased into a tag, so
        // "Product demos" becomes "product demos". The Metadata initializer writes into the
        // existing dictionary, so MediaAsset must create Metadata itself.
        var background = new MediaAsset { Name = name + " background", Kind = AssetKind.Image, ProjectRelativePath = $"Templates/{id}/background.webp", Width = social.Width, Height = social.Height, Tags = ["template", "background", category.ToLowerInvariant()], Metadata = { ["source"] = "bundled-template" } };
        var brand = new MediaAsset { Name = name + " brand mark", Kind = AssetKind.Vector, ProjectRelativePath = $"Templates/{id}/brand.svg", HasTransparency = true, Tags = ["template", "brand"], Metadata = { ["source"] = "bundled-template" } };
        // The host name derives from the template name, for example "VSL opener host".
        var avatar = CharacterAvatarFactory.CreateDefault(name + " host");
        // Position and size are fractions of the canvas, so on a 1920-wide preset X is 0.19 × 1920
        // = 364.8. The text is the "{{headline}}" token that the headline placeholder targets. The
        // formatting comes from index 0 of TextStyleCatalog, so reordering that list changes every
        // template title.
        var title = new Layer { Name = "Headline placeholder", Kind = LayerKind.Text, Icon = "T", Text = "{{headline}}", X = social.Width * .19, Y = social.Height * .18, Width = social.Width * .48, Height = social.Height * .16, TextFormatting = TextStyleCatalog.Defaults()[0].Formatting, EntranceTransition = TransitionPresetCatalog.Defaults().First(item => item.Kind == TransitionKind.Pop) };
        // Points at the brand asset through its Id. The brand placeholder later finds this layer
        // by its Name.
        var brandLayer = new Layer { Name = "Brand placeholder", Kind = LayerKind.Media, Icon = "M", AssetId = brand.Id, X = social.Width * .19, Y = social.Height * .42, Width = social.Width * .16, Height = social.Height * .16 };
        // Displays the background asset and takes the first Shadow-kind effect from the effect
        // catalog.
        var media = new Layer { Name = "Visual placeholder", Kind = LayerKind.Media, Icon = "M", AssetId = background.Id, X = social.Width * .48, Y = social.Height * .32, Width = social.Width * .32, Height = social.Height * .28, Effects = [EffectPresetCatalog.Defaults().First(item => item.Kind == EffectKind.Shadow)] };
        // Links to the avatar through avatar.Id and to the avatar's package. The "studio-host-2d"
        // asset Id and the "talk" action are literals that this method does not check against that
        // package.
        var character = new Layer { Name = "Presenter placeholder", Kind = LayerKind.Character, Icon = "C", CharacterId = avatar.Id, X = social.Width * .68, Y = social.Height * .35, Width = social.Width * .18, Height = social.Height * .38, CharacterAction = new CharacterActionState { PackageId = avatar.AssetPackageId, CharacterAssetId = "studio-host-2d", ActionId = "talk", ActionName = "Talk", Duration = TimeSpan.FromSeconds(1.4) } };
        // Places markers at zero, at the midpoint and one second before the end. For 9 seconds
        // that gives 0, 4.5 s and 8 s; for 7 seconds, 0, 3.5 s and 6 s. The CTA marker would fall
        // before zero if seconds were below 1.
        var scene = new Scene { Name = name + " composition", Duration = duration, Layers = [title, brandLayer, media, character], Markers = [new SceneMarker { Label = "Open", At = TimeSpan.Zero }, new SceneMarker { Label = "Replace placeholders", At = TimeSpan.FromMilliseconds(duration.TotalMilliseconds / 2) }, new SceneMarker { Label = "CTA", At = duration - TimeSpan.FromSeconds(1) }] };
        // The canvas takes its size and safe zones from the social preset, with the safe zones
        // copied into a new list. On the timeline the title clip spans the whole duration and
        // fades opacity from 0 to 1 over 220 ms. The media clip starts at 180 ms and the character
        // clip at 320 ms, and both end exactly at the duration. The brand layer has no clip.
        var project = new StudioProject
        {
            Name = name,
            Canvas = { Width = social.Width, Height = social.Height, ActiveSocialPresetId = social.Id, SafeZones = social.SafeZones.ToList() },
            Scenes = [scene],
            MediaAssets = [background, brand],
            Characters = [avatar],
            TimelineTracks = [new TimelineTrack { Name = "Template visuals", Kind = TrackKind.Visual, Clips = [
                new TimelineClip { Name = title.Name, LayerId = title.Id, Start = TimeSpan.Zero, Duration = duration, SourceTemplateId = id, Keyframes = [new Keyframe { Property = "opacity", Value = 0, At = TimeSpan.Zero, Easing = "CubicOut" }, new Keyframe { Property = "opacity", Value = 1, At = TimeSpan.FromMilliseconds(220), Easing = "CubicOut" }] },
                new TimelineClip { Name = media.Name, LayerId = media.Id, AssetId = background.Id, Start = TimeSpan.FromMilliseconds(180), Duration = duration - TimeSpan.FromMilliseconds(180), SourceTemplateId = id },
                new TimelineClip { Name = character.Name, LayerId = character.Id, Start = TimeSpan.FromMilliseconds(320), Duration = duration - TimeSpan.FromMilliseconds(320), SourceTemplateId = id, CharacterActionId = "talk" }
            ] }],
            ExportProfiles = ExportProfileCatalog.Defaults().ToList(),
            SocialPresets = SocialPlatformPresetCatalog.Defaults().ToList(),
            TextStyles = TextStyleCatalog.Defaults().ToList(),
            CaptionStyles = CaptionStyleCatalog.Defaults().ToList(),
            AnimationPresets = AnimationPresetCatalog.Defaults().ToList(),
            CharacterPackages = CharacterPackageCatalog.Defaults().ToList()
        };
        // The headline and brand placeholders locate their layers by Name, so renaming those
        // layers above breaks the link. The narration placeholder targets no layer.
        return new TemplatePackage { Id = id, Name = name, Category = category, AspectRatio = aspectRatio, Duration = duration, PreviewMediaPath = $"Templates/{id}/preview.webp", Description = description, Tags = tags.ToList(), RequiredAssets = ["headline", "brand", "visual"], Placeholders = [
            new TemplatePlaceholder { Token = "{{headline}}", DisplayName = "Headline", Kind = "Text", DefaultValue = "Your headline", TargetLayerName = title.Name },
            new TemplatePlaceholder { Token = "{{brand}}", DisplayName = "Brand mark", Kind = "Media", DefaultValue = "brand-mark.svg", TargetLayerName = brandLayer.Name },
            new TemplatePlaceholder { Token = "{{voiceover}}", DisplayName = "Narration", Kind = "Audio", DefaultValue = "Manual narration" }
        ], StarterProject = project };
    }
}

public static class TextStyleCatalog
{
    /// <summary>
    /// Order matters here, because Template reads index 0 ("title-clean") for its headline
    /// formatting.
    /// </summary>
    public static IReadOnlyList<TextStylePreset> Defaults() =>
    [
        new TextStylePreset { Id = "title-clean", Name = "Clean title", UseCase = "Title", Formatting = new TextLayerFormatting { FontFamily = "Segoe UI Semibold", FontSize = 72, FillColor = "#f8fafc", StrokeColor = "#0f172a", StrokeThickness = 1.25, ShadowBlur = 22, Alignment = "Center", LineSpacing = 1.05 } },
        new TextStylePreset { Id = "lower-third", Name = "Lower third", UseCase = "Label", Formatting = new TextLayerFormatting { FontFamily = "Segoe UI", FontSize = 42, FillColor = "#ffffff", BackgroundColor = "#cc111827", Alignment = "Left", LineSpacing = 1.1 } },
        new TextStylePreset { Id = "caption-bold", Name = "Bold caption", UseCase = "Caption", Formatting = new TextLayerFormatting { FontFamily = "Segoe UI Black", FontSize = 58, FillColor = "#ffffff", StrokeColor = "#000000", StrokeThickness = 2, BackgroundColor = "#990f172a" } }
    ];
}

public static class CaptionStyleCatalog
{
    /// <summary>
    /// Every preset turns on PerWordHighlight plus one animation flag, and keeps the class's
    /// default colors. The first Id matches CaptionSegment's default StyleId.
    /// </summary>
    public static IReadOnlyList<CaptionStylePreset> Defaults() =>
    [
        new CaptionStylePreset { Id = "karaoke-bold", Name = "Karaoke bold", AnimationMode = "Karaoke", PerWordHighlight = true, ScalePulse = true },
        new CaptionStylePreset { Id = "bounce-word", Name = "Bounce word", AnimationMode = "Bounce", PerWordHighlight = true, Bounce = true },
        new CaptionStylePreset { Id = "color-pulse", Name = "Color pulse", AnimationMode = "Color pulse", PerWordHighlight = true, ColorPulse = true }
    ];
}

public static class AnimationPresetCatalog
{
    /// <summary>
    /// Each tuple is (property, value, milliseconds). In "pop", scale goes from 0.86 to 1 over 420
    /// ms, while opacity reaches 1 at 180 ms, before the scale finishes.
    /// </summary>
    public static IReadOnlyList<AnimationPreset> Defaults() =>
    [
        Preset("typewriter", "Typewriter", "Text", "Linear", 700, [("textReveal", 0, 0), ("textReveal", 1, 700)]),
        Preset("pop", "Pop", "Layer", "BackOut", 420, [("scale", .86, 0), ("scale", 1, 420), ("opacity", 0, 0), ("opacity", 1, 180)]),
        Preset("slide", "Slide", "Layer", "CubicOut", 520, [("x", -80, 0), ("x", 0, 520), ("opacity", 0, 0), ("opacity", 1, 240)]),
        Preset("bounce", "Bounce", "Layer", "BounceOut", 640, [("y", 48, 0), ("y", 0, 640)]),
        Preset("reveal", "Reveal", "Layer", "CubicInOut", 560, [("cropLeft", 1, 0), ("cropLeft", 0, 560)]),
        Preset("karaoke", "Karaoke highlight", "Caption", "Linear", 900, [("wordHighlight", 0, 0), ("wordHighlight", 1, 900)])
    ];

    /// <summary>
    /// Every keyframe inherits the preset's easing. The motion path has two points: (0,20) at zero
    /// moving to (0,0) at the end, except when the name is "Slide", where it runs from (0,0) to
    /// (80,0). The branch checks the name, not the Id.
    /// </summary>
    private static AnimationPreset Preset(string id, string name, string appliesTo, string easing, int durationMs, IReadOnlyList<(string Property, double Value, int Ms)> keyframes) => new()
    {
        Id = id,
        Name = name,
        AppliesTo = appliesTo,
        Easing = easing,
        Duration = TimeSpan.FromMilliseconds(durationMs),
        Keyframes = keyframes.Select(item => new Keyframe { Property = item.Property, Value = item.Value, At = TimeSpan.FromMilliseconds(item.Ms), Easing = easing }).ToList(),
        MotionPath = [new MotionPathPoint { At = TimeSpan.Zero, X = 0, Y = name == "Slide" ? 0 : 20 }, new MotionPathPoint { At = TimeSpan.FromMilliseconds(durationMs), X = name == "Slide" ? 80 : 0, Y = 0 }]
    };
}

/// <summary>
/// Unlike the presets above, Id defaults to an empty string instead of a generated GUID. Phase
/// defaults to "In" and Category to "Position".
/// </summary>
public sealed class ObjectMotionPreset
{
    public string Id { get; set; } = "";
    public string Phase { get; set; } = "In";
    public string Category { get; set; } = "Position";
    public string Name { get; set; } = "";
    public string Easing { get; set; } = "CubicOut";
    public TimeSpan DefaultDuration { get; set; } = TimeSpan.FromMilliseconds(700);
    public bool IsFavorite { get; set; }
}
