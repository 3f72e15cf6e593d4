/*
 * Builds new StudioProject instances in two shapes: a blank one with one empty scene and two empty
 * tracks, and a starter one whose sample assets, layers, clips and voiceover point at each other
 * by Id. Both paths end in SeedEditorCatalogs, which fills empty editor catalogs and can replace
 * the social preset list. The starter path then calls SelectInitialEditorObject to make the title
 * layer and its clip the selection. Both helpers are public and work on any project. Seeding only
 * adds to empty lists, and selection clears earlier selection state before setting new state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rentator.Core.Studio;

public static class ProjectFactory
{
    /// <summary>
    /// Returns one 8-second scene, a Visuals and an Audio track with no clips, the default export
    /// and social presets, and no asset packages. Settings is filled in place with a nested
    /// initializer without new, so StudioProject must already create its Settings, Workspace,
    /// VoiceoverProviders and AiAssist objects, or this line throws NullReferenceException.
    /// </summary>
    public static StudioProject CreateBlankProject(string name = "Untitled Rentator Project")
    {
        var project = new StudioProject
        {
            Name = name,
            Scenes =
            [
                new Scene
                {
                    Name = "Scene 1",
                    Duration = TimeSpan.FromSeconds(8)
                }
            ],
            TimelineTracks =
            [
                new TimelineTrack
                {
                    Name = "Visuals",
                    Kind = TrackKind.Visual
                },
                new TimelineTrack
                {
                    Name = "Audio",
                    Kind = TrackKind.Audio
                }
            ],
            ExportProfiles = ExportProfileCatalog.Defaults().ToList(),
            SocialPresets = SocialPlatformPresetCatalog.Defaults().ToList(),
            AssetPackages = [],
            Settings =
            {
                Workspace =
                {
                    Profiles = [WorkspaceDefaults.DefaultEditingProfile()],
                    Shortcuts = WorkspaceDefaults.DefaultShortcuts().ToList()
                },
                VoiceoverProviders =
                {
                    Connections =
                    [
                        new VoiceoverProviderConnection
                        {
                            ProviderId = "manual-recorder",
                            IsEnabled = true
                        },
                        new VoiceoverProviderConnection
                        {
                            ProviderId = "imported-audio",
                            IsEnabled = true
                        }
                    ]
                },
                AiAssist =
                {
                    Connections =
                    [
                        new AiProviderConnection
                        {
                            ProviderId = "local-offline",
                            IsEnabled = true
                        }
                    ]
                }
            }
        };
        // Seeding runs after the initializer so it sees the lists set above and only fills
        // catalogs that are still empty.
        SeedEditorCatalogs(project);
        return project;
    }

    /// <summary>
    /// Builds the assets and the avatar first, because layers, clips and the voiceover copy their
    /// Id values. Each object's Id is read right after it is constructed, so it must already exist
    /// at that point.
    /// </summary>
    public static StudioProject CreateStarterProject(string name = "Untitled Rentator Project")
    {
        var avatar = CharacterAvatarFactory.CreateDefault("Studio Host");
        var logo = new MediaAsset
        {
            Name = "Rentator sample brand mark",
            Kind = AssetKind.Vector,
            ProjectRelativePath = "Media/brand-mark.svg",
            Tags = ["brand", "starter"]
        };
        logo.Metadata["preview"] = "bundled vector mark";
        logo.Metadata["source"] = "starter-sample";
        var narration = new MediaAsset
        {
            Name = "Starter narration bed",
            Kind = AssetKind.Audio,
            ProjectRelativePath = "Media/narration.wav",
            Duration = TimeSpan.FromSeconds(6),
            Tags = ["audio", "voiceover", "starter"]
        };
        narration.Metadata["source"] = "starter-sample";

        // The 250 ms start and 6-second length match the narration asset and the audio clip built
        // below. Change all three together or the voiceover and its clip drift apart.
        var voiceover = new VoiceoverSegment
        {
            ScriptText = "Welcome to the Rentator desktop editor.",
            ProviderId = "manual-recorder",
            VoiceName = "Studio Host",
            Language = "en-US",
            Accent = "Neutral",
            AudioAssetId = narration.Id,
            TimelineStart = TimeSpan.FromMilliseconds(250),
            Duration = TimeSpan.FromSeconds(6),
            Status = "Bundled local narration",
            Notes = ["Manual/offline voiceover path works without paid provider calls."]
        };

        // Each First call builds Defaults() again and throws InvalidOperationException if that
        // catalog has no preset of the requested kind. The preview keys in Metadata are plain
        // strings with no schema shown here.
        var title = new Layer
        {
            Name = "Kinetic title",
            Kind = LayerKind.Text,
            Text = "Build the story",
            X = 60,
            Y = 120,
            Width = 420,
            Height = 120,
            Metadata =
            {
                ["previewFill"] = "#102033",
                ["previewAccent"] = "#4DD0A8",
                ["previewEyebrow"] = "EDITABLE TITLE",
                ["previewSubhead"] = "Drag handles, change text, then scrub the timeline",
                ["previewText"] = "#F8FAFC"
            },
            EntranceTransition = TransitionPresetCatalog.Defaults().First(p => p.Kind == TransitionKind.Pop),
            Effects = [EffectPresetCatalog.Defaults().First(p => p.Kind == EffectKind.Shadow), EffectPresetCatalog.Defaults().First(p => p.Kind == EffectKind.Opacity)],
            DoodleReveal = DoodleTemplateCatalog.WhiteboardDefault()
        };
        var character = new Layer
        {
            Name = "Studio Host",
            Kind = LayerKind.Character,
            CharacterId = avatar.Id,
            X = 290,
            Y = 470,
            Width = 190,
            Height = 260,
            Metadata =
            {
                ["previewFill"] = "#283345",
                ["previewAccent"] = "#37A2E8",
                ["previewEyebrow"] = "PRESENTER",
                ["previewSubhead"] = "Local character rig"
            },
            ExitTransition = TransitionPresetCatalog.Defaults().First(p => p.Kind == TransitionKind.Fade)
        };
        var media = new Layer
        {
            Name = "Brand mark",
            Kind = LayerKind.Media,
            AssetId = logo.Id,
            X = 110,
            Y = 350,
            Width = 220,
            Height = 220,
            Metadata =
            {
                ["previewFill"] = "#DDEEF5",
                ["previewAccent"] = "#18A058",
                ["previewEyebrow"] = "BRAND",
                ["previewSubhead"] = "Bundled vector asset",
                ["previewText"] = "#102033"
            },
            Effects = [EffectPresetCatalog.Defaults().First(p => p.Kind == EffectKind.Glow)]
        };

        // Layers are listed as title, media, character. SelectInitialEditorObject walks layers in
        // this order when it falls back. Markers sit at 0 s and at 4 s, halfway through the
        // 8-second scene.
        var scene = new Scene
        {
            Name = "Opening scene",
            Duration = TimeSpan.FromSeconds(8),
            Layers = [title, media, character],
            Markers =
            [
                new SceneMarker { At = TimeSpan.Zero, Label = "Intro" },
                new SceneMarker { At = TimeSpan.FromSeconds(4), Label = "Voice cue" }
            ],
            OutTransition = TransitionPresetCatalog.Defaults().First(p => p.Kind == TransitionKind.Wipe)
        };

        // The title clip spans the whole scene. It takes the title's entrance transition as
        // TransitionIn and the scene's Wipe as TransitionOut. ToList gives the clip its own
        // effects list, so adding or removing clip effects leaves the layer's list unchanged.
        var visualClip = new TimelineClip
        {
            Name = title.Name,
            LayerId = title.Id,
            Start = TimeSpan.Zero,
            Duration = scene.Duration,
            TransitionIn = title.EntranceTransition,
            TransitionOut = scene.OutTransition,
            Effects = title.Effects.ToList()
        };
        // The media clip carries both LayerId and AssetId, so it can be found from either the
        // layer or the logo asset.
        var mediaClip = new TimelineClip
        {
            Name = media.Name,
            LayerId = media.Id,
            AssetId = logo.Id,
            Start = TimeSpan.Zero,
            Duration = scene.Duration,
            Effects = media.Effects.ToList()
        };
        var characterClip = new TimelineClip
        {
            Name = character.Name,
            LayerId = character.Id,
            Start = TimeSpan.Zero,
            Duration = scene.Duration,
            TransitionOut = character.ExitTransition
        };

        // Each visual layer gets its own track, named after the layer and holding its single clip.
        // SelectInitialEditorObject later finds a layer's clip by scanning these tracks in order.
        var titleTrack = new TimelineTrack { Name = title.Name, Kind = TrackKind.Visual, Clips = [visualClip] };
        var mediaTrack = new TimelineTrack { Name = media.Name, Kind = TrackKind.Visual, Clips = [mediaClip] };
        var characterTrack = new TimelineTrack { Name = character.Name, Kind = TrackKind.Visual, Clips = [characterClip] };
        // The mixer state keeps the volume, ducking, fades and peaks, and links to the voiceover
        // through VoiceoverSegmentId. The timeline clip below copies only Volume and a fresh list
        // of the peaks, so later edits to one are not mirrored in the other.
        var audioState = new AudioClipState
        {
            Name = "Narration",
            SourceAssetId = narration.Id,
            Volume = 0.9,
            DuckingAmount = 0.25,
            FadeIn = TimeSpan.FromMilliseconds(120),
            FadeOut = TimeSpan.FromMilliseconds(180),
            WaveformPeaks = [0.08f, 0.24f, 0.40f, 0.56f, 0.42f, 0.31f, 0.62f, 0.21f],
            VoiceoverSegmentId = voiceover.Id
        };
        var audioTrack = new TimelineTrack
        {
            Name = "Voiceover",
            Kind = TrackKind.Audio,
            Clips =
            [
                new TimelineClip
                {
                    // This clip sets no LayerId, so selection by layer never picks it.
                    Name = "Narration",
                    AssetId = narration.Id,
                    Start = TimeSpan.FromMilliseconds(250),
                    Duration = TimeSpan.FromSeconds(6),
                    Volume = audioState.Volume,
                    WaveformPeaks = audioState.WaveformPeaks.ToList()
                }
            ]
        };

        // The track order is title, media, character, audio. This order decides which clip is
        // found first for a layer.
        var project = new StudioProject
        {
            Name = name,
            Scenes = [scene],
            MediaAssets = [logo, narration],
            Characters = [avatar],
            TimelineTracks = [titleTrack, mediaTrack, characterTrack, audioTrack],
            AudioClips = [audioState],
            VoiceoverSegments = [voiceover],
            ExportProfiles = ExportProfileCatalog.Defaults().ToList(),
            SocialPresets = SocialPlatformPresetCatalog.Defaults().ToList(),
            AssetPackages = [AssetPackageCatalog.BundledSample()],
            Settings =
            {
                Workspace =
                {
                    Profiles = [WorkspaceDefaults.DefaultEditingProfile()],
                    Shortcuts = WorkspaceDefaults.DefaultShortcuts().ToList()
                },
                VoiceoverProviders =
                {
                    Connections =
                    [
                        new VoiceoverProviderConnection
                        {
                            ProviderId = "manual-recorder",
                            IsEnabled = true
                        },
                        new VoiceoverProviderConnection
                        {
                            ProviderId = "imported-audio",
                            IsEnabled = true
                        }
                    ]
                },
                AiAssist =
                {
                    Connections =
                    [
                        new AiProviderConnection
                        {
                            ProviderId = "local-offline",
                            IsEnabled = true
                        }
                    ]
                }
            }
        };
        SeedEditorCatalogs(project);
        // Runs after the tracks are assigned so the title's clip can be found and selected along
        // with the layer.
        SelectInitialEditorObject(project, title.Id);
        return project;
    }

    /// <summary>
    /// Picks the first match in this order: the layer whose Id equals preferredLayerId, then the
    /// first Text, Shape or Media layer, then any first layer, searching scenes and layers in list
    /// order. A null preferredLayerId only matches a layer whose Id is null. For the starter
    /// project with an unknown id, the title layer wins as the first Text layer. A project holding
    /// only a Character layer selects that layer.
    /// </summary>
    public static void SelectInitialEditorObject(StudioProject project, string? preferredLayerId = null)
    {
        var initialLayer = project.Scenes.SelectMany(scene => scene.Layers).FirstOrDefault(candidate => candidate.Id == preferredLayerId)
            ?? project.Scenes.SelectMany(scene => scene.Layers).FirstOrDefault(candidate => candidate.Kind is LayerKind.Text or LayerKind.Shape or LayerKind.Media)
            ?? project.Scenes.SelectMany(scene => scene.Layers).FirstOrDefault();
        // Every layer flag is rewritten, so earlier selections are cleared. Layers sharing the
        // chosen Id would all be marked selected.
        foreach (var layer in project.Scenes.SelectMany(scene => scene.Layers))
            layer.IsSelected = initialLayer is not null && layer.Id == initialLayer.Id;
        foreach (var clip in project.TimelineTracks.SelectMany(track => track.Clips))
            clip.IsSelected = false;
        // The selection state is reset before the null check, so a project with no layers ends
        // with nothing selected and no active ids.
        project.Selection.SelectedLayerIds.Clear();
        project.Selection.SelectedClipIds.Clear();
        project.Selection.ActiveLayerId = null;
        project.Selection.ActiveClipId = null;
        if (initialLayer is null)
            return;

        project.Selection.ActiveLayerId = initialLayer.Id;
        project.Selection.SelectedLayerIds.Add(initialLayer.Id);
        // Takes the first clip, across tracks in track order, bound to the chosen layer. A layer
        // with no clip stays selected on its own, with no active clip.
        var initialClip = project.TimelineTracks.SelectMany(track => track.Clips).FirstOrDefault(clip => clip.LayerId == initialLayer.Id);
        if (initialClip is null)
            return;

        initialClip.IsSelected = true;
        project.Selection.ActiveClipId = initialClip.Id;
        project.Selection.SelectedClipIds.Add(initialClip.Id);
    }

    /// <summary>
    /// Each catalog is filled from its defaults only when empty, so lists the user has edited are
    /// kept. Social presets are treated differently: the whole list is replaced by the defaults if
    /// it is empty, if it holds an entry with Id "social-21x9" in any letter case, or if any
    /// default Id is missing. Custom entries are dropped in that case. For example, a list of all
    /// defaults but one plus a custom preset becomes exactly the defaults.
    /// </summary>
    public static void SeedEditorCatalogs(StudioProject project)
    {
        if (project.Templates.Count == 0)
            project.Templates.AddRange(TemplateLibraryCatalog.Defaults());
        if (project.TextStyles.Count == 0)
            project.TextStyles.AddRange(TextStyleCatalog.Defaults());
        if (project.CaptionStyles.Count == 0)
            project.CaptionStyles.AddRange(CaptionStyleCatalog.Defaults());
        if (project.CharacterPackages.Count == 0)
            project.CharacterPackages.AddRange(CharacterPackageCatalog.Defaults());
        if (project.AnimationPresets.Count == 0)
            project.AnimationPresets.AddRange(AnimationPresetCatalog.Defaults());
        var defaultSocialPresets = SocialPlatformPresetCatalog.Defaults();
        if (project.SocialPresets.Count == 0
            || project.SocialPresets.Any(item => item.Id.Equals("social-21x9", StringComparison.OrdinalIgnoreCase))
            || defaultSocialPresets.Any(defaultPreset => project.SocialPresets.All(item => !item.Id.Equals(defaultPreset.Id, StringComparison.OrdinalIgnoreCase))))
            project.SocialPresets = defaultSocialPresets.ToList();
        // Text layers without formatting take the first text style's Formatting. First throws if
        // TextStyles is still empty, which can happen only if its catalog has no defaults.
        foreach (var layer in project.Scenes.SelectMany(scene => scene.Layers).Where(layer => layer.Kind == LayerKind.Text && layer.TextFormatting is null))
            layer.TextFormatting = project.TextStyles.First().Formatting;
        // The character library runs last, after the other catalogs and the text formatting have
        // been set.
        new CharacterLibraryService().EnsureDefaults(project);
    }
}
