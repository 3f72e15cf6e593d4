/*
 * Builds a complete, editable sample StudioProject for one SampleWorkflow from the default
 * catalogs and asset paths under Samples/. CreateSampleProject starts from a starter project and
 * empties its content lists. It then calls CreateSampleAssets, CreateScene, CreateVisualTrack and
 * CreateCaptionTrack in that order, because the scene needs the asset ids and both tracks need the
 * scene's layer ids. Layer text and colours come from CopyFor and PaletteFor, which are keyed on
 * workflow.Id. Narration, voiceover, optional lipsync cues, a render queue item and an export
 * history entry are then linked to each other through shared ids.
 */
using System.Text.Json.Serialization;

namespace Rentator.Core.Studio;

/// <summary>Creates guided local-only studio projects for first-run workflows.</summary>
public static class SampleProjectFactory
{
/// <summary>
/// Returns a new project. The order of steps matters: the editor catalogs are seeded and the
/// headline is selected only after the scene and the visual and caption tracks exist, and the audio
/// track is appended after that.
/// </summary>
public static StudioProject CreateSampleProject(SampleWorkflow workflow)
{
    // The starter project supplies the id, settings and other defaults. Its content lists are
    // emptied further down, so only sample content remains.
    var project = ProjectFactory.CreateStarterProject(workflow.Title);
    project.Name = $"Sample - {workflow.Title}";
    project.Settings.Workspace.Density = "Compact";
    project.Settings.ReducedMotion = false;
    // When no default preset matches SocialPresetId, the first default preset is used. This
    // fallback needs the catalog to hold at least one entry.
    var preset = SocialPlatformPresetCatalog.Defaults().FirstOrDefault(item => item.Id == workflow.SocialPresetId) ?? SocialPlatformPresetCatalog.Defaults()[0];
    project.Canvas.Width = preset.Width;
    project.Canvas.Height = preset.Height;
    project.Canvas.ActiveSocialPresetId = preset.Id;
    project.Canvas.SafeZones = preset.SafeZones.ToList();
    // Portrait presets zoom out further so the tall canvas fits. For example, 1080x1920 gives
    // 0.42, while 1920x1080 or a square preset gives 0.62.
    project.Canvas.Zoom = preset.Height > preset.Width ? 0.42 : 0.62;
    // The export profile is resolved with the same first-entry fallback. It is used only for the
    // render queue item and the export history entry at the end.
    var exportProfile = ExportProfileCatalog.Defaults().FirstOrDefault(item => item.Id == workflow.ExportProfileId) ?? ExportProfileCatalog.Defaults()[0];
    // The project receives every default profile and preset, not just the chosen ones, so the user
    // can switch later.
    project.ExportProfiles = ExportProfileCatalog.Defaults().ToList();
    project.SocialPresets = SocialPlatformPresetCatalog.Defaults().ToList();
    // Render queue, export history and characters are not cleared here. Characters is replaced
    // outright below, and the queue and history are appended to.
    project.Scenes.Clear();
    project.TimelineTracks.Clear();
    project.MediaAssets.Clear();
    project.AudioClips.Clear();
    project.VoiceoverSegments.Clear();
    project.LipsyncAssignments.Clear();

    // The assets come back in a fixed order: backdrop image, hero image, vector mark, audio.
    // CreateScene and the audio lookup below rely on that order and on those kinds.
    var assets = CreateSampleAssets(workflow);
    project.MediaAssets.AddRange(assets);
    // The project gets a single default avatar. Index 0 is what the presenter layer and the
    // lipsync assignment refer to.
    project.Characters = [CharacterAvatarFactory.CreateDefault(workflow.Title + " host")];
    var scene = CreateScene(workflow, assets, project.Characters[0]);
    project.Scenes.Add(scene);
    project.TimelineTracks.Add(CreateVisualTrack(workflow, scene));
    project.TimelineTracks.Add(CreateCaptionTrack(workflow, scene));
    ProjectFactory.SeedEditorCatalogs(project);
    // The headline is found by its "role" metadata rather than by position. CreateScene always
    // adds a headline layer, so First does not throw here.
    ProjectFactory.SelectInitialEditorObject(project, scene.Layers.First(layer => HasRole(layer, "headline")).Id);

    // The only Audio-kind asset is the narration and music bed built by CreateSampleAssets.
    var audioAsset = assets.First(asset => asset.Kind == AssetKind.Audio);
    // The voiceover starts 250 ms in and is 500 ms shorter than the workflow, so it ends 250 ms
    // before the scene does. For a 15 s workflow it runs from 0.25 s to 14.75 s.
    var voiceover = new VoiceoverSegment
    {
        ScriptText = $"This {workflow.Title.ToLowerInvariant()} sample is ready to customize and export.",
        ProviderId = "manual-recorder",
        VoiceName = "Bundled sample narration",
        Language = "local",
        Accent = "Neutral",
        AudioAssetId = audioAsset.Id,
        TimelineStart = TimeSpan.FromMilliseconds(250),
        Duration = workflow.Duration - TimeSpan.FromMilliseconds(500),
        Status = "Bundled local placeholder",
        Notes = ["No external assets or paid providers are required."]
    };
    project.VoiceoverSegments.Add(voiceover);
    // The clip points back to both the source asset and the voiceover. Its eight waveform peaks
    // are fixed values, so every sample shows the same waveform.
    var audio = new AudioClipState
    {
        Name = workflow.Title + " narration",
        SourceAssetId = audioAsset.Id,
        Volume = 0.9,
        DuckingAmount = 0.2,
        FadeIn = TimeSpan.FromMilliseconds(140),
        FadeOut = TimeSpan.FromMilliseconds(180),
        VoiceoverSegmentId = voiceover.Id,
        WaveformPeaks = new List<float> { 0.12f, 0.32f, 0.54f, 0.46f, 0.66f, 0.35f, 0.48f, 0.22f }
    };
    project.AudioClips.Add(audio);
    // The audio track's single clip copies the voiceover's start and duration and the clip state's
    // volume. ToList gives it its own copy of the peak list.
    project.TimelineTracks.Add(new TimelineTrack
    {
        Name = "Narration and music",
        Kind = TrackKind.Audio,
        Clips = [new TimelineClip
            {
                Name = audio.Name,
                AssetId = audioAsset.Id,
                Start = voiceover.TimelineStart,
                Duration = voiceover.Duration,
                Volume = audio.Volume,
                WaveformPeaks = audio.WaveformPeaks.ToList()
            }]
    });

    // Lipsync cues are added only when DemonstratedFeatures contains "lipsync", in any letter
    // case. The three cues fall within the first 360 ms, and only the last one is flagged as a
    // manual override.
    if (workflow.DemonstratedFeatures.Any(feature => feature.Equals("lipsync", StringComparison.OrdinalIgnoreCase)))
    {
        project.LipsyncAssignments.Add(new LipsyncAssignment
        {
            CharacterId = project.Characters[0].Id,
            AudioClipId = audio.Id,
            VoiceoverSegmentId = voiceover.Id,
            Cues =
            [
                new LipsyncCue { At = TimeSpan.Zero, MouthShape = "Rest", Phoneme = "REST" },
                new LipsyncCue { At = TimeSpan.FromMilliseconds(180), MouthShape = "AI", Phoneme = "AA" },
                new LipsyncCue { At = TimeSpan.FromMilliseconds(360), MouthShape = "MBP", Phoneme = "M", IsManualOverride = true }
            ]
        });
    }

    // The output path combines the workflow id and the profile id, so workflow "explainer" with
    // profile "p" yields Exports/explainer-p.mp4. The second diagnostic lists the demonstrated
    // features separated by commas.
    project.RenderQueue.Add(new RenderQueueItem
    {
        ProjectId = project.ProjectId,
        ProfileId = exportProfile.Id,
        PresetName = exportProfile.Name,
        OutputPath = $"Exports/{workflow.Id}-{exportProfile.Id}.mp4",
        Diagnostics =
        [
            "Sample export is queued with bundled assets only.",
            "Demonstrates: " + string.Join(", ", workflow.DemonstratedFeatures)
        ]
    });
    // The history entry repeats the exact path string of the queued render, so both point at the
    // same output.
    project.ExportHistory.Add(new ExportHistoryEntry
    {
        Preset = exportProfile.Name,
        OutputPath = $"Exports/{workflow.Id}-{exportProfile.Id}.mp4",
        Status = "Sample ready",
        Diagnostics = ["Ready to export without external assets."]
    });
    return project;
}

/// <summary>
/// Builds exactly four assets. The preset is resolved again with the same fallback as
/// CreateSampleProject, so the backdrop size matches the canvas.
/// </summary>
private static List<MediaAsset> CreateSampleAssets(SampleWorkflow workflow)
{
    var preset = SocialPlatformPresetCatalog.Defaults().FirstOrDefault(item => item.Id == workflow.SocialPresetId) ?? SocialPlatformPresetCatalog.Defaults()[0];
    // A preset counts as portrait only when its height is greater than its width. The hero still
    // is 900x1200 in portrait and 1280x720 otherwise.
    var portrait = preset.Height > preset.Width;
    var heroWidth = portrait ? 900 : 1280;
    var heroHeight = portrait ? 1200 : 720;
    return
    [
        new MediaAsset
        {
            // The backdrop takes the preset's full dimensions. CreateScene reads them back as the
            // scene's width and height.
            Name = workflow.Title + " editorial backdrop",
            Kind = AssetKind.Image,
            ProjectRelativePath = $"Samples/{workflow.Id}/editorial-backdrop.webp",
            Folder = workflow.Title,
            Width = preset.Width,
            Height = preset.Height,
            Tags = ["sample", "background", workflow.Category.ToLowerInvariant()],
            Metadata =
            {
                ["source"] = "bundled-sample",
                ["workflowId"] = workflow.Id,
                ["externalAssets"] = "false",
                ["previewQuality"] = "production-composition"
            }
        },
        new MediaAsset
        {
            Name = workflow.Title + " hero still",
            Kind = AssetKind.Image,
            ProjectRelativePath = $"Samples/{workflow.Id}/hero-still.webp",
            Folder = workflow.Title,
            Width = heroWidth,
            Height = heroHeight,
            Tags = ["sample", "hero", "thumbnail", workflow.Category.ToLowerInvariant()],
            Metadata =
            {
                ["source"] = "bundled-sample",
                ["workflowId"] = workflow.Id,
                ["externalAssets"] = "false",
                ["previewQuality"] = "local-thumbnail"
            }
        },
        new MediaAsset
        {
            Name = workflow.Title + " brand mark",
            Kind = AssetKind.Vector,
            ProjectRelativePath = $"Samples/{workflow.Id}/brand-mark.svg",
            Folder = workflow.Title,
            HasTransparency = true,
            Tags = ["sample", "brand", "vector"],
            Metadata =
            {
                ["source"] = "bundled-sample",
                ["workflowId"] = workflow.Id,
                ["previewQuality"] = "editable-vector"
            }
        },
        new MediaAsset
        {
            Name = workflow.Title + " narration and music bed",
            Kind = AssetKind.Audio,
            ProjectRelativePath = $"Samples/{workflow.Id}/narration-music.wav",
            WaveformPreviewPath = $"Samples/{workflow.Id}/waveform.json",
            Folder = workflow.Title,
            Duration = workflow.Duration - TimeSpan.FromMilliseconds(500),
            Tags = ["sample", "audio", "voiceover", "waveform"],
            Metadata =
            {
                ["source"] = "bundled-sample",
                ["workflowId"] = workflow.Id,
                ["provider"] = "manual-recorder",
                ["waveform"] = "deterministic-local-peaks"
            }
        }
    ];
}

/// <summary>
/// Lays out seven layers on the backdrop's canvas, using positions and sizes given as fractions
/// that differ between portrait and landscape. It also adds three markers and a wipe
/// out-transition.
/// </summary>
private static Scene CreateScene(SampleWorkflow workflow, IReadOnlyList<MediaAsset> assets, CharacterAvatar avatar)
{
    // First Image finds the backdrop because it precedes the hero in the asset list. The hero is
    // then picked by its "hero" tag, not by kind.
    var image = assets.First(asset => asset.Kind == AssetKind.Image);
    var hero = assets.First(asset => asset.Tags.Contains("hero"));
    var vector = assets.First(asset => asset.Kind == AssetKind.Vector);
    var transitions = TransitionPresetCatalog.Defaults();
    var effects = EffectPresetCatalog.Defaults();
    // The 1920x1080 fallback applies only when the backdrop's width or height is null. The
    // backdrop built in this file always gets the preset size.
    var width = image.Width ?? 1920;
    var height = image.Height ?? 1080;
    var portrait = height > width;
    var copy = CopyFor(workflow);

    var palette = PaletteFor(workflow);

    // Layer order matters, because layers[1] below must be the headline. Worked example for the
    // headline: on 1080x1920 it sits at X 86.4, Y 153.6 with size 907.2x345.6; on 1920x1080 it
    // sits at X 153.6, Y 129.6 with size 806.4x237.6.
    var layers = new List<Layer>
    {
        new()
        {
            // The backdrop starts at the origin and covers the whole canvas. Each layer's "role"
            // metadata is what HasRole matches when selecting the headline and binding the caption
            // track.
            Name = workflow.Title + " editorial backdrop",
            Kind = LayerKind.Media,
            AssetId = image.Id,
            X = 0,
            Y = 0,
            Width = width,
            Height = height,
            Metadata =
            {
                ["role"] = "background",
                ["previewFill"] = palette.Background,
                ["previewAccent"] = palette.Accent,
                ["previewEyebrow"] = workflow.Category.ToUpperInvariant(),
                ["previewSubhead"] = "Bundled local backdrop"
            },
            Effects = [effects.First(item => item.Kind == EffectKind.ColorAdjust)]
        },
        new()
        {
            Name = workflow.Title + " headline",
            Kind = LayerKind.Text,
            Text = copy.Headline,
            X = width * (portrait ? 0.08 : 0.08),
            Y = height * (portrait ? 0.08 : 0.12),
            Width = width * (portrait ? 0.84 : 0.42),
            Height = height * (portrait ? 0.18 : 0.22),
            Metadata =
            {
                ["role"] = "headline",
                ["previewFill"] = palette.CardFill,
                ["previewAccent"] = palette.Accent,
                ["previewEyebrow"] = workflow.Category.ToUpperInvariant(),
                ["previewSubhead"] = copy.Subhead,
                ["previewText"] = palette.TextColor
            },
            EntranceTransition = transitions.First(item => item.Kind == TransitionKind.Pop),
            Effects = [effects.First(item => item.Kind == EffectKind.Shadow)]
        },
        new()
        {
            Name = workflow.Title + " hero still",
            Kind = LayerKind.Media,
            AssetId = hero.Id,
            X = width * (portrait ? 0.08 : 0.52),
            Y = height * (portrait ? 0.35 : 0.12),
            Width = width * (portrait ? 0.84 : 0.4),
            Height = height * (portrait ? 0.46 : 0.58),
            Metadata =
            {
                ["role"] = "hero",
                ["previewFill"] = palette.HeroFill,
                ["previewAccent"] = palette.SecondaryAccent,
                ["previewEyebrow"] = "LOCAL THUMBNAIL",
                ["previewSubhead"] = workflow.PreviewSummary,
                ["previewText"] = palette.TextColor
            },
            EntranceTransition = transitions.First(item => item.Kind == TransitionKind.Fade),
            Effects = [effects.First(item => item.Kind == EffectKind.Glow)]
        },
        new()
        {
            Name = workflow.Title + " brand lockup",
            Kind = LayerKind.Media,
            AssetId = vector.Id,
            X = width * (portrait ? 0.08 : 0.08),
            Y = height * (portrait ? 0.27 : 0.39),
            Width = width * (portrait ? 0.30 : 0.16),
            Height = height * (portrait ? 0.08 : 0.12),
            Metadata =
            {
                ["role"] = "brand",
                ["previewFill"] = "#F8FAFC",
                ["previewAccent"] = palette.Accent,
                ["previewEyebrow"] = "BRAND",
                ["previewSubhead"] = "Editable vector mark",
                ["previewText"] = "#111827"
            },
            EntranceTransition = transitions.First(item => item.Kind == TransitionKind.Fade)
        },
        new()
        {
            Name = workflow.Title + " caption bar",
            Kind = LayerKind.Text,
            Text = copy.Caption,
            X = width * (portrait ? 0.08 : 0.08),
            Y = height * (portrait ? 0.74 : 0.63),
            Width = width * (portrait ? 0.84 : 0.42),
            Height = height * (portrait ? 0.08 : 0.12),
            Metadata =
            {
                ["role"] = "caption",
                ["previewFill"] = "#F8FAFC",
                ["previewAccent"] = palette.SecondaryAccent,
                ["previewEyebrow"] = "CAPTION",
                ["previewSubhead"] = "Editable subtitle timing",
                ["previewText"] = "#111827"
            },
            EntranceTransition = transitions.First(item => item.Kind == TransitionKind.Slide)
        },
        new()
        {
            Name = workflow.Title + " CTA",
            Kind = LayerKind.Text,
            Text = copy.Cta,
            X = width * (portrait ? 0.08 : 0.08),
            Y = height * (portrait ? 0.86 : 0.79),
            Width = width * (portrait ? 0.58 : 0.30),
            Height = height * (portrait ? 0.07 : 0.08),
            Metadata =
            {
                ["role"] = "cta",
                ["previewFill"] = palette.Accent,
                ["previewAccent"] = palette.SecondaryAccent,
                ["previewEyebrow"] = "CTA",
                ["previewSubhead"] = "Call-to-action block",
                ["previewText"] = "#FFFFFF"
            },
            EntranceTransition = transitions.First(item => item.Kind == TransitionKind.Pop)
        },
        new()
        {
            Name = workflow.Title + " presenter",
            Kind = LayerKind.Character,
            CharacterId = avatar.Id,
            X = width * (portrait ? 0.62 : 0.78),
            Y = height * (portrait ? 0.72 : 0.48),
            Width = width * (portrait ? 0.26 : 0.14),
            Height = height * (portrait ? 0.20 : 0.32),
            Metadata =
            {
                ["role"] = "presenter",
                ["previewFill"] = palette.PresenterFill,
                ["previewAccent"] = palette.SecondaryAccent,
                ["previewEyebrow"] = "HOST",
                ["previewSubhead"] = "Local character rig",
                ["previewText"] = palette.TextColor
            },
            ExitTransition = transitions.First(item => item.Kind == TransitionKind.Fade)
        }
    };
    // The doodle reveal goes on layers[1], the headline, by index. Having a reveal is what gives
    // that layer's visual clip its progress keyframes.
    if (workflow.DemonstratedFeatures.Any(feature => feature.Equals("doodle", StringComparison.OrdinalIgnoreCase)))
    {
        layers[1].DoodleReveal = DoodleTemplateCatalog.WhiteboardDefault();
    }
    // The markers sit at the start, the midpoint and one second before the end. For a 15 s
    // workflow that is 0 s, 7.5 s and 14 s.
    var scene = new Scene
    {
        Name = workflow.Title + " storyboard",
        Duration = workflow.Duration,
        Layers = layers,
        Markers =
        [
            new SceneMarker { At = TimeSpan.Zero, Label = "Open" },
            new SceneMarker { At = TimeSpan.FromMilliseconds(workflow.Duration.TotalMilliseconds / 2), Label = "Main point" },
            new SceneMarker { At = workflow.Duration - TimeSpan.FromSeconds(1), Label = "CTA" }
        ],
        OutTransition = transitions.First(item => item.Kind == TransitionKind.Wipe)
    };
    return scene;
}

/// <summary>
/// Every layer built by CreateScene passes the kind filter, so there is one clip per layer, in
/// layer order. Each clip starts 180 ms later than the one before and is shortened by the same
/// amount, so all clips end with the scene. For example, index 3 starts at 540 ms and lasts
/// Duration minus 540 ms.
/// </summary>
private static TimelineTrack CreateVisualTrack(SampleWorkflow workflow, Scene scene) => new()
{
    Name = "Sample visuals",
    Kind = TrackKind.Visual,
    Clips = scene.Layers
        .Where(layer => layer.Kind is LayerKind.Media or LayerKind.Text or LayerKind.Character)
        .Select((layer, index) => new TimelineClip
        {
            Name = layer.Name,
            LayerId = layer.Id,
            AssetId = layer.AssetId,
            Start = TimeSpan.FromMilliseconds(index * 180),
            Duration = workflow.Duration - TimeSpan.FromMilliseconds(index * 180),
            TransitionIn = layer.EntranceTransition,
            TransitionOut = layer.ExitTransition,
            Effects = layer.Effects.ToList(),
            Keyframes = layer.DoodleReveal is null ? [] :
            [
                new Keyframe { At = TimeSpan.FromMilliseconds(250), Property = "doodleRevealProgress", Value = 0, Easing = "Linear" },
                new Keyframe { At = TimeSpan.FromSeconds(2), Property = "doodleRevealProgress", Value = 1, Easing = "SineInOut" }
            ]
        })
        .ToList()
};

/// <summary>
/// A single caption clip is bound to the caption layer's id. It starts at 400 ms and fades its
/// opacity from 0 to 1 by 700 ms.
/// </summary>
private static TimelineTrack CreateCaptionTrack(SampleWorkflow workflow, Scene scene) => new()
{
    Name = "Captions", Kind = TrackKind.Caption,
    Clips = [new TimelineClip
        {
            Name = workflow.Title + " caption",
            LayerId = scene.Layers.First(layer => HasRole(layer, "caption")).Id,
            Start = TimeSpan.FromMilliseconds(400),
            Duration = TimeSpan.FromSeconds(Math.Min(4, workflow.Duration.TotalSeconds - 1)),
            Keyframes =
            [
                new Keyframe { At = TimeSpan.FromMilliseconds(400), Property = "opacity", Value = 0, Easing = "CubicOut" },
                new Keyframe { At = TimeSpan.FromMilliseconds(700), Property = "opacity", Value = 1, Easing = "CubicOut" }
            ]
        }]
};

/// <summary>
/// Returns false when the layer has no "role" key. The role value is compared ignoring case.
/// </summary>
private static bool HasRole(Layer layer, string role) => layer.Metadata.TryGetValue("role", out var value) && value.Equals(role, StringComparison.OrdinalIgnoreCase);

/// <summary>
/// The switch compares workflow.Id exactly, including case. Any other id gets the generic
/// promotional copy in the last arm.
/// </summary>
private static (string Headline, string Subhead, string Caption, string Cta) CopyFor(SampleWorkflow workflow) => workflow.Id switch
{
    "explainer" => ("Launch faster with a clear 3-step flow", "Show the problem, the action, and the result in one editable scene.", "Step 2 is selected so timing and captions are ready to tune.", "Start the lesson"),
    "product-demo" => ("Turn features into a guided demo", "Use callouts, zoom beats, and a clean product thumbnail.", "Every callout is a movable layer with timeline timing.", "Book a walkthrough"),
    "social-short" => ("Make the hook impossible to miss", "Vertical safe zones, beat markers, captions, and CTA are ready.", "Caption timing is already aligned to the music bed.", "Watch now"),
    "doodle-video" => ("Explain it with a drawn reveal", "Whiteboard timing, local vector art, and waveform cues are editable.", "The reveal layer keeps deterministic keyframes.", "Teach the concept"),
    "talking-character" => ("Presenter video, ready to localize", "Character, lipsync cues, captions, and voiceover stay offline.", "Swap the line, test mouth cues, then export.", "Record the take"),
    _ => ("Promote the offer with a polished opener", "A real-looking composition with brand, product, caption, and CTA layers.", "The selected headline can be moved, resized, and retimed.", "Customize the ad")
};

/// <summary>
/// Uses the same ids and fallback as CopyFor. The tuple order is background, card, hero, presenter,
/// accent, secondary accent and text colour, and CreateScene reads each one by name into layer
/// metadata.
/// </summary>
private static (string Background, string CardFill, string HeroFill, string PresenterFill, string Accent, string SecondaryAccent, string TextColor) PaletteFor(SampleWorkflow workflow) => workflow.Id switch
{
    "explainer" => ("#172033", "#F8FAFC", "#25354D", "#1F6F8B", "#1B79B7", "#18A058", "#111827"),
    "product-demo" => ("#121B24", "#E9F2F8", "#23364A", "#3D4E5F", "#18A058", "#37A2E8", "#111827"),
    "social-short" => ("#151923", "#F8FAFC", "#2A3142", "#263B5F", "#C43B55", "#37A2E8", "#111827"),
    "doodle-video" => ("#F3F6F8", "#FFFFFF", "#DDE7EE", "#E9F2F8", "#1B79B7", "#18A058", "#111827"),
    "talking-character" => ("#16202A", "#F8FAFC", "#26384B", "#28475F", "#18A058", "#37A2E8", "#111827"),
    _ => ("#141C26", "#F8FAFC", "#27384A", "#253244", "#18A058", "#37A2E8", "#111827")
};
}
