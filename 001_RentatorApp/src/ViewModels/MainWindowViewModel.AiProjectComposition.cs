/*
 * Builds AI-generated project content into the open project: cover text and plate layers, caption
 * layers with entry and exit motions, narration records, "Lines" effect videos and random
 * transitions between scene clips. Most builders add a Layer to ActiveScene.Layers and a
 * TimelineClip that points to it through LayerId, tagging the layer's Metadata with a role and
 * usually the plan id. Other helpers find an already placed generated clip by asset id and exact
 * start time and retime it in place. All of them share and mutate Project (tracks, voiceover
 * segments, audio clips) and ActiveScene, and cover tracks can be moved to the head of the track
 * list in a fixed rank order.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Moves every track whose name starts with "AI cover" (any case) to the front of
    /// Project.TimelineTracks, ordered by AiProjectCoverTrackOrder and then by name. Removing all
    /// of them first and then inserting at 0..n-1 keeps the other tracks in their relative order.
    /// Example: [Video, AI cover image, AI cover text] becomes [AI cover text (rank 2), AI cover
    /// image (rank 20), Video].
    /// </summary>
    private void BringAiProjectCoverTracksToFront()
    {
        // ToList materializes the selection so the loops below do not enumerate the query while
        // removing from and inserting into the same collection.
        var tracks = Project.TimelineTracks
            .Where(track => track.Name.StartsWith("AI cover", StringComparison.OrdinalIgnoreCase))
            .OrderBy(AiProjectCoverTrackOrder)
            .ThenBy(track => track.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (tracks.Count == 0)
        {
            return;
        }

        foreach (var track in tracks)
        {
            Project.TimelineTracks.Remove(track);
        }

        for (var i = 0; i < tracks.Count; i++)
        {
            Project.TimelineTracks.Insert(i, tracks[i]);
        }
    }

    /// <summary>
    /// Lower rank means an earlier position in the track list: headline and text names take 0–3,
    /// plates 10–13 and the image 20. Any other "AI cover" name gets 15, which places it after the
    /// plates and before the image. Lower-casing the name makes the match case-insensitive.
    /// </summary>
    private static int AiProjectCoverTrackOrder(TimelineTrack track)
        => track.Name.ToLowerInvariant() switch
        {
            "ai cover headline 2" => 0,
            "ai cover headline 3" => 1,
            "ai cover text" => 2,
            "ai cover supporting text" => 3,
            "ai cover plate 2" => 10,
            "ai cover plate 3" => 11,
            "ai cover plates" => 12,
            "ai cover supporting plate" => 13,
            "ai cover image" => 20,
            _ => 15
        };

    /// <summary>
    /// Creates a bold, centered, non-wrapping text layer with a transparent background in the
    /// active scene. It also adds a clip on the given track that runs from zero for the given
    /// duration, then returns the layer. Fill falls back to white and outline to black through
    /// NormalizeAiProjectCoverColor.
    /// </summary>
    private Layer AddAiProjectCoverTextLayer(
        AiProjectCompositionPlanViewModel plan,
        TimelineTrack track,
        string name,
        string text,
        string fillColor,
        double x,
        double y,
        double width,
        double height,
        double fontSize,
        string outlineColor,
        double outlineThickness,
        double rotation,
        TimeSpan duration)
    {
        var formatting = CreateDefaultStaticTextFormatting();
        formatting.FontFamily = "Segoe UI";
        formatting.FontWeight = "Bold";
        formatting.FontSize = fontSize;
        formatting.FillColor = NormalizeAiProjectCoverColor(fillColor, "#FFFFFF");
        formatting.BackgroundColor = "#00000000";
        formatting.OutlineColor = NormalizeAiProjectCoverColor(outlineColor, "#000000");
        formatting.OutlineThickness = outlineThickness;
        formatting.Alignment = "Center";
        formatting.VerticalAlignment = "Top";
        formatting.Wrap = false;
        formatting.HorizontalPaddingPercent = 4;
        formatting.VerticalPaddingPercent = 4;
        // Each paint is set to solid in the same color as its plain property, so the paint objects
        // and the color strings agree.
        ConfigureSolidPaint(EnsureFillPaint(formatting), formatting.FillColor);
        ConfigureSolidPaint(EnsureBackgroundPaint(formatting), formatting.BackgroundColor);
        ConfigureSolidPaint(EnsureOutlinePaint(formatting), formatting.OutlineColor);

        // The role and plan id in Metadata tie the layer back to the plan that produced it. The
        // preview keys reuse the normalized colors.
        var layer = new Layer
        {
            Name = name,
            Kind = LayerKind.Text,
            Text = text,
            X = x,
            Y = y,
            Width = width,
            Height = height,
            Rotation = rotation,
            TextFormatting = formatting,
            Metadata =
            {
                ["role"] = "ai-cover-text",
                ["rentator.aiProject.planId"] = plan.Id,
                ["previewFill"] = formatting.FillColor,
                ["previewAccent"] = formatting.OutlineColor,
                ["previewText"] = formatting.FillColor
            }
        };
        // Called only after Text and TextFormatting are both on the layer, and before the layer is
        // added to the scene.
        UpdateTextLayerAutoHeight(layer);

        ActiveScene.Layers.Add(layer);
        // The clip reaches the layer through LayerId. With Start at zero and OutPoint equal to
        // duration, it covers the timeline from its start for the requested length.
        track.Clips.Add(new TimelineClip
        {
            Name = name,
            LayerId = layer.Id,
            ContentKind = layer.Kind,
            Start = TimeSpan.Zero,
            Duration = duration,
            OutPoint = duration
        });

        return layer;
    }

    /// <summary>
    /// Shape counterpart of the cover text layer: a rectangle layer whose color falls back to
    /// "#FFD21F", plus a clip from zero for the duration. Unlike the text variant, it returns
    /// nothing.
    /// </summary>
    private void AddAiProjectCoverPlate(
        AiProjectCompositionPlanViewModel plan,
        TimelineTrack track,
        string name,
        string color,
        double x,
        double y,
        double width,
        double height,
        double rotation,
        TimeSpan duration)
    {
        var normalizedColor = NormalizeAiProjectCoverColor(color, "#FFD21F");
        var layer = new Layer
        {
            Name = name,
            Kind = LayerKind.Shape,
            X = x,
            Y = y,
            Width = width,
            Height = height,
            Rotation = rotation,
            Metadata =
            {
                ["role"] = "ai-cover-plate",
                ["rentator.aiProject.planId"] = plan.Id,
                ["rentator.shape.type"] = "rectangle",
                ["previewFill"] = normalizedColor,
                ["previewAccent"] = normalizedColor
            }
        };
        ActiveScene.Layers.Add(layer);
        track.Clips.Add(new TimelineClip
        {
            Name = name,
            LayerId = layer.Id,
            ContentKind = layer.Kind,
            Start = TimeSpan.Zero,
            Duration = duration,
            OutPoint = duration
        });
    }

    /// <summary>
    /// Sets the scene duration to the latest clip end (Start + Duration) on any track, never below
    /// 4 seconds. Examples: ends at 2.5s and 9s give 9s; a single end at 3s gives 4s; no clips at
    /// all fall to the DefaultIfEmpty value and give 4s.
    /// </summary>
    private void AutoAdjustProjectTimelineEnd()
    {
        var lastClipEnd = Project.TimelineTracks
            .SelectMany(track => track.Clips)
            .Select(clip => clip.Start + clip.Duration)
            .DefaultIfEmpty(TimeSpan.FromSeconds(4))
            .Max();
        ActiveScene.Duration = TimeSpan.FromSeconds(Math.Max(4, lastClipEnd.TotalSeconds));
    }

    /// <summary>
    /// Appends a muted audio track and returns its index. Because Add appends, that index is always
    /// Count - 1.
    /// </summary>
    private int CreateAiProjectMusicAlternativeTrack(string label)
    {
        var track = new TimelineTrack
        {
            Name = "AI instrumental music alternative " + label,
            Kind = TrackKind.Audio,
            IsMuted = true
        };
        Project.TimelineTracks.Add(track);
        return Project.TimelineTracks.Count - 1;
    }

    /// <summary>
    /// Returns the index of the track with this name (any case), creating it if absent, and
    /// optionally moves it toward preferredInsertIndex. A new track's index is clamped to 0..Count,
    /// where Count means append. With 3 tracks and a preference of 9, a new track goes to index 3.
    /// </summary>
    private int EnsureAiProjectTrack(string name, TrackKind kind, int? preferredInsertIndex = null)
    {
        var track = Project.TimelineTracks.FirstOrDefault(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (track is null)
        {
            track = new TimelineTrack { Name = name, Kind = kind };
            var insertionIndex = preferredInsertIndex is { } preferred
                ? Math.Clamp(preferred, 0, Project.TimelineTracks.Count)
                : Project.TimelineTracks.Count;
            Project.TimelineTracks.Insert(insertionIndex, track);
        }
        else if (preferredInsertIndex is { } preferredIndex)
        {
            var currentIndex = Project.TimelineTracks.IndexOf(track);
            // An existing track is clamped to 0..Count-1 because it is removed before being
            // reinserted. With 3 tracks and a preference of 9, it ends at index 2, the last
            // position.
            var clampedPreferred = Math.Clamp(preferredIndex, 0, Project.TimelineTracks.Count - 1);
            if (currentIndex != clampedPreferred)
            {
                Project.TimelineTracks.RemoveAt(currentIndex);
                Project.TimelineTracks.Insert(clampedPreferred, track);
            }
        }
        // IndexOf reports the track's actual final position rather than the requested one.
        return Project.TimelineTracks.IndexOf(track);
    }

    /// <summary>
    /// Finds the generated clip by asset id and exact start time. LastOrDefault picks the last
    /// match in track-then-clip order. Setting Duration and OutPoint = InPoint + duration trims the
    /// clip without speed change. If no clip matches, nothing happens.
    /// </summary>
    private void TrimGeneratedTimelineClip(string assetId, TimeSpan start, TimeSpan duration)
    {
        var clip = Project.TimelineTracks
            .SelectMany(track => track.Clips)
            .LastOrDefault(candidate => candidate.AssetId == assetId && candidate.Start == start);
        if (clip is null)
        {
            return;
        }

        clip.Duration = duration;
        clip.OutPoint = clip.InPoint + duration;
    }

    /// <summary>
    /// Fits a generated video into presentationDuration on the timeline while still playing its
    /// whole source. The source length comes from the asset when it is known and positive,
    /// otherwise from requestedDuration.
    /// </summary>
    private void SetGeneratedVideoTimelineClip(
        MediaAsset video,
        TimeSpan start,
        TimeSpan presentationDuration,
        TimeSpan requestedDuration)
    {
        var clip = Project.TimelineTracks
            .SelectMany(track => track.Clips)
            .LastOrDefault(candidate => candidate.AssetId == video.Id && candidate.Start == start);
        if (clip is null)
        {
            return;
        }

        var sourceDuration = video.Duration is { } videoDuration && videoDuration > TimeSpan.Zero
            ? videoDuration
            : requestedDuration;
        clip.Duration = presentationDuration;
        clip.OutPoint = clip.InPoint + sourceDuration;
        // Speed is the ratio of source to presentation length, clamped to 0.1–4. The 0.01 floor
        // keeps a zero presentation duration from dividing by zero. Examples: 8s source shown in
        // 4s gives speed 2; 10s source in 1s gives 10, clamped to 4.
        clip.Speed = Math.Clamp(
            sourceDuration.TotalSeconds / Math.Max(0.01, presentationDuration.TotalSeconds),
            0.1,
            4);
        // Volume 0 mutes the video's own audio.
        clip.Volume = 0;
    }

    /// <summary>
    /// Same lookup as the video variant, but the caller supplies the speech speed directly instead
    /// of deriving it from the two durations.
    /// </summary>
    private void SetGeneratedSpeechTimelineClip(
        MediaAsset audio,
        TimeSpan start,
        TimeSpan sourceDuration,
        TimeSpan presentationDuration,
        double speechSpeed)
    {
        var clip = Project.TimelineTracks
            .SelectMany(track => track.Clips)
            .LastOrDefault(candidate => candidate.AssetId == audio.Id && candidate.Start == start);
        if (clip is null)
        {
            return;
        }

        clip.Duration = presentationDuration;
        clip.OutPoint = clip.InPoint + sourceDuration;
        clip.Speed = speechSpeed;
    }

    /// <summary>
    /// Returns sceneCount effects from the "Lines" category, or an empty list when sceneCount is
    /// not positive or the category is empty. Each round shuffles all candidates and appends them
    /// until the list is full. Example: 3 candidates and 5 scenes take 3 from the first round and 2
    /// from the second.
    /// </summary>
    private IReadOnlyList<EffectVideoAsset> BuildAiProjectSceneLineEffectSequence(int sceneCount)
    {
        if (sceneCount <= 0)
        {
            return [];
        }

        EnsureEffectVideoLibraryLoaded();
        var candidates = _allEffectVideos
            .Where(effect => effect.CategoryDisplayName.Equals("Lines", StringComparison.OrdinalIgnoreCase))
            .OrderBy(effect => effect.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (candidates.Count == 0)
        {
            return [];
        }

        var sequence = new List<EffectVideoAsset>(sceneCount);
        while (sequence.Count < sceneCount)
        {
            var shuffled = candidates
                .OrderBy(_ => Random.Shared.Next())
                .ToList();
            // Within one round each candidate entry is used once, so a back-to-back repeat can
            // only occur at a round boundary. Swapping the first two entries avoids that whenever
            // there are at least two candidates.
            if (shuffled.Count > 1
                && sequence.Count > 0
                && shuffled[0].Id.Equals(sequence[^1].Id, StringComparison.OrdinalIgnoreCase))
            {
                (shuffled[0], shuffled[1]) = (shuffled[1], shuffled[0]);
            }

            foreach (var effect in shuffled)
            {
                sequence.Add(effect);
                if (sequence.Count == sceneCount)
                {
                    break;
                }
            }
        }

        return sequence;
    }

    /// <summary>
    /// Starts the effect 30% into the scene, centers it, sizes it to 80% of canvas height at the
    /// effect's aspect ratio, and cuts its clip so it ends no later than the scene. Example: a 10s
    /// scene starting at 20s places the effect at 23s with 7s left. A 2s effect keeps 2s; a 12s
    /// effect is cut to 7s.
    /// </summary>
    private void AddAiProjectSceneLineEffect(
        EffectVideoAsset effect,
        TimeSpan sceneStart,
        TimeSpan sceneDuration,
        int preferredTrackIndex,
        string planId)
    {
        var effectStartOffset = TimeSpan.FromTicks((long)(Math.Max(0, sceneDuration.Ticks) * 0.30));
        var remaining = sceneDuration - effectStartOffset;
        // A zero or negative scene duration gives a zero offset and no remaining time, so no
        // effect is placed.
        if (remaining <= TimeSpan.Zero)
        {
            return;
        }

        var placement = AddEffectVideoToCanvas(
            effect,
            sceneStart + effectStartOffset,
            Project.Canvas.Width / 2,
            Project.Canvas.Height / 2,
            preferredTrackIndex,
            updateTimelineScrub: false);
        if (placement is null)
        {
            return;
        }

        // If the layer is not found, resizing and tagging are skipped, but the clip is still
        // trimmed below.
        var layer = ActiveScene.Layers.FirstOrDefault(candidate => candidate.Id.Equals(placement.LayerId, StringComparison.OrdinalIgnoreCase));
        if (layer is not null)
        {
            // Example: 1920x1080 canvas and effect give height 864, width 1536, X 192 and Y 108.
            // An effect with no height is treated as square.
            var height = Project.Canvas.Height * 0.8;
            var aspect = effect.Height > 0 ? (double)effect.Width / effect.Height : 1;
            var width = height * Math.Max(0.01, aspect);
            layer.X = (Project.Canvas.Width - width) / 2.0;
            layer.Y = (Project.Canvas.Height - height) / 2.0;
            layer.Width = width;
            layer.Height = height;
            layer.Metadata["role"] = "ai-scene-line-effect";
            layer.Metadata["rentator.aiProject.planId"] = planId;
        }

        var clip = FindTimelineClip(placement.TrackId, placement.ClipId);
        if (clip is null)
        {
            return;
        }

        // An effect without a positive duration counts as 1.5s before the scene cap is applied.
        var effectDuration = effect.Duration > TimeSpan.Zero ? effect.Duration : TimeSpan.FromSeconds(1.5);
        clip.Duration = effectDuration > remaining ? remaining : effectDuration;
        clip.OutPoint = clip.InPoint + clip.Duration;
    }

    /// <summary>
    /// Both ids are matched ignoring case. Returns null when either the track or the clip is
    /// absent.
    /// </summary>
    private TimelineClip? FindTimelineClip(string trackId, string clipId)
    {
        var track = Project.TimelineTracks.FirstOrDefault(track => track.Id.Equals(trackId, StringComparison.OrdinalIgnoreCase));
        return track?.Clips.FirstOrDefault(clip => clip.Id.Equals(clipId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Adds a random transition between two adjacent clips on the track and returns the overlap it
    /// used, or zero when nothing was added. Pairs that already have a transition are skipped, so
    /// repeated calls do not stack transitions.
    /// </summary>
    private TimeSpan AddRandomAiProjectSceneTransition(
        TimelineTrack track,
        TimelineClip fromClip,
        TimelineClip toClip,
        TimeSpan availableGap)
    {
        if (!AreTimelineClipsAdjacent(fromClip, toClip))
        {
            return TimeSpan.Zero;
        }
        if (track.Transitions.FirstOrDefault(transition =>
            transition.FromClipId.Equals(fromClip.Id, StringComparison.OrdinalIgnoreCase)
            && transition.ToClipId.Equals(toClip.Id, StringComparison.OrdinalIgnoreCase)) is not null)
        {
            return TimeSpan.Zero;
        }

        EnsureTransitionShaderLibraryLoaded();
        // Prefer a GLSL transition from the resource catalogue when one is available
        // and record its asset provenance on the transition. The built-in preset
        // remains the fallback when no transition asset is available.
        var glslTransition = _allTransitionShaders.Count == 0
            ? null
            : _allTransitionShaders[Random.Shared.Next(_allTransitionShaders.Count)];
        if (glslTransition is not null)
        {
            var glslOverlap = ResolveAiProjectTransitionOverlap(
                fromClip,
                toClip,
                glslTransition.DefaultDuration,
                availableGap);
            // A non-positive overlap means the clips leave no room for a transition. In that case
            // nothing is added and the incoming clip is not shifted, even though a shader was
            // chosen.
            if (glslOverlap <= TimeSpan.Zero)
            {
                return TimeSpan.Zero;
            }

            // The incoming clip is shifted before the transition is recorded, and the Duration
            // stored equals the overlap actually applied.
            ShiftIncomingClipForOverlap(toClip, glslOverlap);
            track.Transitions.Add(new TimelineTransition
            {
                FromClipId = fromClip.Id,
                ToClipId = toClip.Id,
                PresetId = glslTransition.Id,
                Name = glslTransition.Name,
                Category = glslTransition.CategoryDisplayName,
                Direction = glslTransition.Direction,
                ShaderPath = glslTransition.ShaderPath,
                PreviewPath = glslTransition.PreviewPath ?? string.Empty,
                PreviewVideoPath = glslTransition.PreviewVideoPath ?? string.Empty,
                BoundaryTime = fromClip.Start + fromClip.Duration,
                Duration = glslOverlap,
                UsesOverlap = true,
                Metadata =
                {
                    ["builtinAssetPack"] = "transitions-glsl",
                    ["sourceResourceId"] = glslTransition.SourceResourceId,
                    ["owner"] = glslTransition.Owner,
                    ["author"] = glslTransition.Author,
                    ["license"] = glslTransition.License,
                    ["sourceNote"] = glslTransition.SourceNote,
                    ["generatedBy"] = "ai-project-composition"
                }
            });
            return glslOverlap;
        }
        // Cut is excluded from the presets because a cut has no overlap to blend.
        var candidates = TransitionPresetCatalog.Defaults()
            .Where(item => item.Kind != TransitionKind.Cut)
            .ToList();
        if (candidates.Count == 0)
        {
            return TimeSpan.Zero;
        }
        var transition = candidates[Random.Shared.Next(candidates.Count)];
        var overlap = ResolveAiProjectTransitionOverlap(
            fromClip,
            toClip,
            transition.Duration,
            availableGap);
        if (overlap <= TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        ShiftIncomingClipForOverlap(toClip, overlap);

        track.Transitions.Add(new TimelineTransition
        {
            FromClipId = fromClip.Id,
            ToClipId = toClip.Id,
            PresetId = $"ai-{transition.Kind}".ToLowerInvariant(),
            Name = transition.Name,
            Category = "AI composition",
            Direction = transition.Direction,
            BoundaryTime = fromClip.Start + fromClip.Duration,
            Duration = overlap,
            UsesOverlap = true,
            Metadata = { ["generatedBy"] = "ai-project-composition" }
        });
        return overlap;
    }

    /// <summary>
    /// Both transition paths share this helper, so shader and preset transitions obey the same clip
    /// lengths, gap and MinimumTimelineTransitionDuration.
    /// </summary>
    private static TimeSpan ResolveAiProjectTransitionOverlap(
        TimelineClip fromClip,
        TimelineClip toClip,
        TimeSpan requestedDuration,
        TimeSpan availableGap)
        => AiProjectTransitionTiming.ResolveIncomingOverlap(
            fromClip.Duration,
            toClip.Duration,
            requestedDuration,
            availableGap,
            MinimumTimelineTransitionDuration);

    /// <summary>
    /// Records a generated narration as a voiceover segment marked Generated and as an audio clip
    /// state at full volume linked to it. The voice name is taken from the asset's voice-id
    /// metadata when present and non-blank, otherwise from AiProjectAudioModelId. No timeline clip
    /// is created here; only the two new ids are returned.
    /// </summary>
    private AiProjectNarrationPlacement AddAiProjectNarrationState(
        MediaAsset audio,
        string text,
        TimeSpan start,
        TimeSpan duration)
    {
        var segment = new VoiceoverSegment
        {
            ScriptText = text,
            ProviderId = FishAudioProviderId,
            VoiceName = audio.Metadata.TryGetValue(FishAudioVoiceIdMetadataKey, out var voiceId) && !string.IsNullOrWhiteSpace(voiceId)
                ? voiceId
                : AiProjectAudioModelId,
            UsesExternalProvider = true,
            UserConfirmedExternalSpend = true,
            AudioAssetId = audio.Id,
            TimelineStart = start,
            Duration = duration,
            Status = "Generated"
        };
        Project.VoiceoverSegments.Add(segment);

        var audioClip = new AudioClipState
        {
            Name = audio.Name,
            SourceAssetId = audio.Id,
            Volume = 1,
            VoiceoverSegmentId = segment.Id
        };
        Project.AudioClips.Add(audioClip);

        return new AiProjectNarrationPlacement(segment.Id, audioClip.Id);
    }

    /// <summary>
    /// Adds one explicit caption entry backed by a normal scene caption layer and a
    /// caption segment in the given document.
    /// </summary>
    private AiProjectCaptionPlacement AddAiProjectCaption(
        CaptionTrackDocument document,
        TimelineTrack track,
        string text,
        TimeSpan start,
        TimeSpan duration)
    {
        // Margins are fixed fractions of the canvas, and the text width never drops below 80.
        // Dividing by AiProjectCaptionScale makes the scaled layer exactly textWidth wide.
        var visualSideMargin = Project.Canvas.Width * AiProjectCaptionVisualSideMarginRatio;
        var visualBottomMargin = Project.Canvas.Height * AiProjectCaptionVisualBottomMarginRatio;
        var textWidth = Math.Max(80, Project.Canvas.Width - visualSideMargin * 2);
        var layerWidth = textWidth / AiProjectCaptionScale;

        var formatting = CreateDefaultStaticTextFormatting();
        formatting.FillColor = "#FFFFFFFF";
        formatting.BackgroundColor = "#00000000";
        formatting.OutlineColor = "#FF000000";
        formatting.Alignment = "Center";
        formatting.VerticalAlignment = "Bottom";
        formatting.Wrap = true;
        formatting.OutlineThickness = AiProjectCaptionOutlineThickness;
        ConfigureSolidPaint(EnsureFillPaint(formatting), formatting.FillColor);
        ConfigureSolidPaint(EnsureBackgroundPaint(formatting), formatting.BackgroundColor);
        ConfigureSolidPaint(EnsureOutlinePaint(formatting), formatting.OutlineColor);

        var segment = new CaptionSegment
        {
            Start = start,
            End = start + duration,
            Text = text,
            StyleId = Project.CaptionStyles.FirstOrDefault()?.Id ?? "karaoke-bold"
        };
        document.Segments.Add(segment);

        // The caption sits at a deliberately large natural size with the visual
        // scale folded into the layer itself, so the text wraps inside the
        // unscaled layer width while the scaled result still fits the margins.
        var layer = new Layer
        {
            Name = "Caption: " + text[..Math.Min(28, text.Length)],
            Kind = LayerKind.Text,
            Text = text,
            X = 0,
            Y = 0,
            Width = layerWidth,
            Height = Math.Max(64, Project.Canvas.Height * 0.1),
            ScaleX = AiProjectCaptionScale,
            ScaleY = AiProjectCaptionScale,
            TextFormatting = formatting,
            CaptionReference = new CaptionLayerReference
            {
                DocumentId = document.Id,
                SegmentId = segment.Id,
                StyleId = segment.StyleId
            },
            Metadata =
            {
                ["role"] = "caption",
                ["previewFill"] = "#0F172A",
                ["previewAccent"] = "#18A058",
                ["previewText"] = "#F8FAFC"
            }
        };
        UpdateTextLayerAutoHeight(layer);

        // Center the scaled visible box rather than the unscaled layout box
        // at the generated margins.
        var visualHeight = layer.Height * AiProjectCaptionScale;
        // Example: textWidth 1600 and scale 0.5 give a layer width of 3200 and X = margin - 800. A
        // box scaled about its center then spans exactly margin to margin + 1600.
        layer.X = Math.Round(visualSideMargin - (layer.Width - textWidth) / 2, 3);
        // By the same arithmetic, the bottom of the scaled box lands at canvas height minus the
        // bottom margin.
        layer.Y = Math.Round(
            Project.Canvas.Height - visualBottomMargin - visualHeight - (layer.Height - visualHeight) / 2,
            3);
        ActiveScene.Layers.Add(layer);

        var clip = new TimelineClip
        {
            Name = layer.Name,
            LayerId = layer.Id,
            CaptionSegmentId = segment.Id,
            Start = start,
            Duration = duration,
            OutPoint = duration
        };
        // Motions are applied after Duration is set, because the exit motion's start is computed
        // from the clip's length.
        ApplyAiProjectCaptionMotions(clip);
        track.Clips.Add(clip);

        return new AiProjectCaptionPlacement(document.Id, segment.Id, layer.Id, clip.Id);
    }

    /// <summary>
    /// Solid paint uses the same color as both primary and secondary, with a zero gradient angle.
    /// </summary>
    private static void ConfigureSolidPaint(TextPaint paint, string color)
    {
        paint.Kind = "Solid";
        paint.PrimaryColor = color;
        paint.SecondaryColor = color;
        paint.GradientAngle = 0;
    }

    /// <summary>
    /// Replaces the clip's motions with a bottom entry at time zero and a scale-out exit that ends
    /// exactly at the clip's end. If either preset is missing from the catalog, existing motions
    /// are left untouched. Both durations pass through ClampMotionDuration with the clip and the
    /// preset's phase.
    /// </summary>
    private static void ApplyAiProjectCaptionMotions(TimelineClip clip)
    {
        var entry = ObjectMotionCatalog.Find("position-bottom-in");
        var exit = ObjectMotionCatalog.Find("scale-back-up-out");
        if (entry is null || exit is null)
        {
            return;
        }

        clip.Motions.Clear();
        var entryDuration = ClampMotionDuration(clip, entry.DefaultDuration, entry.Phase);
        var exitDuration = ClampMotionDuration(clip, exit.DefaultDuration, exit.Phase);

        clip.Motions.Add(new MotionInstance
        {
            Phase = entry.Phase,
            Category = entry.Category,
            PresetId = entry.Id,
            Name = entry.Name,
            Easing = entry.Easing,
            Start = TimeSpan.Zero,
            Duration = entryDuration
        });
        clip.Motions.Add(new MotionInstance
        {
            Phase = exit.Phase,
            Category = exit.Category,
            PresetId = exit.Id,
            Name = exit.Name,
            Easing = exit.Easing,
            Start = clip.Duration - exitDuration,
            Duration = exitDuration
        });
    }

    /// <summary>
    /// The asset id is always stored on the job. Layer, track and clip ids are written only when
    /// the placement's clip still exists on its track; otherwise the previous values stay.
    /// </summary>
    private void RecordAiProjectTimelinePlacement(
        AiProjectMediaJobViewModel job,
        MediaAsset asset,
        TimelineMediaPlacement? placement)
    {
        job.Reference.AssetId = asset.Id;
        if (placement is null
            || !Project.TimelineTracks.Any(track => track.Id.Equals(placement.TrackId, StringComparison.OrdinalIgnoreCase)
                && track.Clips.Any(clip => clip.Id.Equals(placement.ClipId, StringComparison.OrdinalIgnoreCase))))
        {
            return;
        }

        job.Reference.LayerId = placement.LayerId;
        job.Reference.TimelineTrackId = placement.TrackId;
        job.Reference.TimelineClipId = placement.ClipId;
    }

    /// <summary>
    /// Command handler: only a job that can preview and has an asset becomes the preview. Any other
    /// parameter is ignored.
    /// </summary>
    private void PreviewAiProjectMedia(object? parameter)
    {
        if (parameter is AiProjectMediaJobViewModel { CanPreview: true, Asset: not null } job)
        {
            AiProjectPreviewAsset = job.Asset;
        }
    }
}
