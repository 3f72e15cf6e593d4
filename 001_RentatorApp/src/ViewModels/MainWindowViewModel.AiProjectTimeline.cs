/*
 * Lays an AI project composition plan onto the project timeline: a short cover image with stacked
 * headline and supporting text, scene videos joined by random transitions, scene-line effects,
 * narration clips with matching captions, an optional final video, and background music.
 * AddAiProjectPlanToTimeline drives the whole run. It secures the named tracks, builds the cover,
 * then walks the scenes while advancing a running start time. The cover builder measures headline
 * text with WPF FormattedText to wrap lines and shrink font sizes until they fit the canvas width.
 * All steps mutate shared project state: Project.TimelineTracks, ActiveScene layers and markers,
 * Project.Captions and Project.AudioClips. Track indices taken before the cover is built must be
 * looked up again afterwards, because cover lanes are inserted into the same list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Rentator.App.Infrastructure;
using Rentator.Core.Studio;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Appends the plan after the latest clip end found on any track, so earlier content is kept.
    /// Example: clips ending at 5 s and 12 s give a timeline start of 12 s, and an empty project
    /// gives zero.
    /// </summary>
    private void AddAiProjectPlanToTimeline(AiProjectCompositionPlanViewModel plan, MediaAsset? finalVideo)
    {
        // DefaultIfEmpty supplies zero so Max does not throw when no track holds any clip.
        var timelineStart = Project.TimelineTracks
            .SelectMany(track => track.Clips)
            .Select(clip => clip.Start + clip.Duration)
            .DefaultIfEmpty(TimeSpan.Zero)
            .Max();
        // The visual and caption tracks are passed preferred insert positions 0 to 4, in the order
        // cover text, captions, line effects, cover image, scenes; the two audio tracks get no
        // preferred position.
        var coverTextTrackIndex = EnsureAiProjectTrack("AI cover text", TrackKind.Visual, 0);
        var captionTrackIndex = EnsureAiProjectTrack(
            "AI captions",
            TrackKind.Caption,
            1);
        var sceneLineEffectTrackIndex = EnsureAiProjectTrack(
            "AI scene line effects",
            TrackKind.Visual,
            preferredInsertIndex: 2);
        var coverImageTrackIndex = EnsureAiProjectTrack("AI cover image", TrackKind.Visual, preferredInsertIndex: 3);
        var sceneTrackIndex = EnsureAiProjectTrack("AI generated scenes", TrackKind.Visual, preferredInsertIndex: 4);
        var narrationTrackIndex = EnsureAiProjectTrack("AI narration", TrackKind.Audio);
        var musicTrackIndex = EnsureAiProjectTrack("AI instrumental music", TrackKind.Audio);
        // The track objects are kept as well as their indices, because the objects stay valid
        // after later insertions and are used to recover the indices.
        var captionTrack = Project.TimelineTracks[captionTrackIndex];
        var sceneLineEffectTrack = Project.TimelineTracks[sceneLineEffectTrackIndex];
        var sceneTrack = Project.TimelineTracks[sceneTrackIndex];
        var narrationTrack = Project.TimelineTracks[narrationTrackIndex];
        var musicTrack = Project.TimelineTracks[musicTrackIndex];
        // Same 0.1 to 4.0 range that the presentation-duration helper applies.
        var speechSpeed = Math.Clamp(AiProjectSpeechSpeed, 0.1, 4.0);
        // Each call adds a new caption document, and every placed narration message adds its
        // caption to this one document.
        var captionDocument = new CaptionTrackDocument
        {
            Name = "AI project captions",
            Language = "auto"
        };
        Project.Captions.Add(captionDocument);
        AddAiProjectCoverToTimeline(plan, coverTextTrackIndex, coverImageTrackIndex);
        // Raise the full cover set back to its intended front-most order, then re-read the
        // lane indices that this may have shifted.
        BringAiProjectCoverTracksToFront();
        // The cover step can insert overlay lanes and reorder the cover tracks, so the stored
        // indices may be stale. The caption track is used through its object, and the cover text
        // index is not needed again.
        sceneTrackIndex = Project.TimelineTracks.IndexOf(sceneTrack);
        sceneLineEffectTrackIndex = Project.TimelineTracks.IndexOf(sceneLineEffectTrack);
        narrationTrackIndex = Project.TimelineTracks.IndexOf(narrationTrack);
        musicTrackIndex = Project.TimelineTracks.IndexOf(musicTrack);

        // Loop state: currentStart moves to each scene's visual end, previousSceneClip links
        // consecutive scene videos for transitions, and previousSceneGap hands the gap after the
        // prior scene to the next transition.
        var currentStart = timelineStart;
        TimelineClip? previousSceneClip = null;
        var previousSceneGap = TimeSpan.Zero;
        TimeSpan? finalVideoStart = null;
        var scenes = plan.Scenes.ToList();
        // The effect sequence is sized to the scene count; the index check in the loop still
        // guards any shorter result.
        var sceneLineEffectSequence = BuildAiProjectSceneLineEffectSequence(scenes.Count);
        for (var sceneIndex = 0; sceneIndex < scenes.Count; sceneIndex++)
        {
            var scene = scenes[sceneIndex];
            var sceneStart = currentStart;
            // The planned duration is used only when the scene has no usable narration, and it is
            // also passed on to the video clip.
            var scheduledSceneDuration = TimeSpan.FromSeconds(NormalizeAiProjectDuration(scene.DurationSeconds));
            // Only messages whose audio job is ready and has an asset count toward the scene
            // length or get placed.
            var messages = scene.Messages
                .Where(message => message.AudioJob.IsReady && message.AudioJob.Asset is not null)
                .ToList();
            var speechDuration = messages.Aggregate(
                TimeSpan.Zero,
                (total, message) => total + ResolveAiProjectSpeechPresentationDuration(
                    message.AudioJob.Asset!,
                    message.Text,
                    speechSpeed));
            // Narration wins over the plan. Example: a scene planned at 8 s with messages of 4 s
            // and 2 s at speed 1.0 lasts 6 s. With a 0.5 s gap setting, a non-last scene's visual
            // duration is then 6.5 s, and the last scene gets no gap.
            var sceneDuration = speechDuration > TimeSpan.Zero ? speechDuration : scheduledSceneDuration;
            var sceneGap = sceneIndex < scenes.Count - 1
                ? TimeSpan.FromSeconds(AiProjectSceneGapSeconds)
                : TimeSpan.Zero;
            var visualSceneDuration = sceneDuration + sceneGap;
            var aiVideoSource = ResolveAiProjectSceneVideoSource(plan, scene);
            // A scene video is placed only when the resolved source is not "Custom" (compared
            // case-insensitively) and the video job is ready with an asset.
            if (!aiVideoSource.Equals("Custom", StringComparison.OrdinalIgnoreCase) &&
                scene.VideoJob.IsReady &&
                scene.VideoJob.Asset is { } sceneVideo)
            {
                var videoPlacement = AddMediaAssetToCanvas(sceneVideo, sceneStart, null, null, true, preferredTimelineTrackIndex: sceneTrackIndex);
                if (videoPlacement is not null)
                {
                    // The clip is given the visual length (speech plus gap); the planned length is
                    // passed alongside.
                    SetGeneratedVideoTimelineClip(sceneVideo, sceneStart, visualSceneDuration, scheduledSceneDuration);
                    RecordAiProjectTimelinePlacement(scene.VideoJob, sceneVideo, videoPlacement);
                    var currentSceneClip = FindTimelineClip(videoPlacement.TrackId, videoPlacement.ClipId);
                    if (currentSceneClip is not null)
                    {
                        if (previousSceneClip is not null)
                        {
                            // The returned transition length pulls this scene's start earlier, so
                            // the marker, line effect, narration and the next scene's start all
                            // use the overlapped time. Example: a nominal start of 10 s with a 0.5
                            // s transition becomes 9.5 s.
                            var transitionDuration = AddRandomAiProjectSceneTransition(
                                sceneTrack,
                                previousSceneClip,
                                currentSceneClip,
                                previousSceneGap);
                            sceneStart -= transitionDuration;
                        }

                        previousSceneClip = currentSceneClip;
                    }
                }
                else
                {
                    // A failed placement breaks the chain so the next video does not transition
                    // from an older clip. Scenes that skip the video branch leave the chain as it
                    // was.
                    previousSceneClip = null;
                }
            }

            // Measured from the possibly shifted start, so each transition also shortens the total
            // composition.
            var sceneEventEnd = sceneStart + visualSceneDuration;
            if (sceneIndex < sceneLineEffectSequence.Count)
            {
                AddAiProjectSceneLineEffect(
                    sceneLineEffectSequence[sceneIndex],
                    sceneStart,
                    sceneDuration,
                    sceneLineEffectTrackIndex,
                    plan.Id);
            }

            // Mark each clip at its actual start, including generated scene transitions.
            ActiveScene.Markers.Add(new SceneMarker
            {
                At = sceneStart,
                Label = scene.Title
            });

            // Messages run back to back from the scene start, each taking its presentation
            // duration.
            var messageStart = sceneStart;
            foreach (var message in messages)
            {
                var audio = message.AudioJob.Asset!;
                var narrationDuration = ResolveAiProjectNarrationDuration(audio, message.Text);
                var speechPresentationDuration = ResolveAiProjectSpeechPresentationDuration(
                    audio,
                    message.Text,
                    speechSpeed);
                var messagePlacement = AddMediaAssetToCanvas(audio, messageStart, null, null, false, preferredTimelineTrackIndex: narrationTrackIndex);
                // A failed placement still consumes its time slot, so the messages after it keep
                // their positions.
                if (messagePlacement is null)
                {
                    messageStart += speechPresentationDuration;
                    continue;
                }

                // The clip receives both the source length and the sped-up presentation length,
                // together with the speed.
                SetGeneratedSpeechTimelineClip(audio, messageStart, narrationDuration, speechPresentationDuration, speechSpeed);
                // The narration state and the caption both span the presentation duration. Their
                // ids are written back onto the audio job reference below, linking the job to
                // everything created for it.
                var narrationPlacement = AddAiProjectNarrationState(
                    audio,
                    message.Text,
                    messageStart,
                    speechPresentationDuration);
                var captionPlacement = AddAiProjectCaption(
                    captionDocument,
                    captionTrack,
                    message.Text,
                    messageStart,
                    speechPresentationDuration);
                RecordAiProjectTimelinePlacement(message.AudioJob, audio, messagePlacement);
                message.AudioJob.Reference.AudioClipId = narrationPlacement.AudioClipId;
                message.AudioJob.Reference.VoiceoverSegmentId = narrationPlacement.VoiceoverSegmentId;
                message.AudioJob.Reference.CaptionDocumentId = captionPlacement.DocumentId;
                message.AudioJob.Reference.CaptionSegmentId = captionPlacement.SegmentId;
                message.AudioJob.Reference.CaptionLayerId = captionPlacement.LayerId;
                message.AudioJob.Reference.CaptionTimelineClipId = captionPlacement.TimelineClipId;
                messageStart += speechPresentationDuration;
            }

            // The next scene starts at this scene's visual end, gap included.
            currentStart = sceneEventEnd;
            previousSceneGap = sceneGap;
        }

        // The final video follows the last scene on the scene track at normal speed. It uses the
        // asset's duration, or 3 s when that is missing or not positive, and its out point is
        // recomputed from the in point.
        if (finalVideo is not null)
        {
            var mergeStart = currentStart;
            var finalVideoDuration = finalVideo.Duration is { } assetDuration && assetDuration > TimeSpan.Zero
                ? assetDuration
                : TimeSpan.FromSeconds(3);
            var mergePlacement = AddMediaAssetToCanvas(
                finalVideo,
                mergeStart,
                null,
                null,
                true,
                preferredTimelineTrackIndex: sceneTrackIndex);
            if (mergePlacement is not null)
            {
                var clip = FindTimelineClip(mergePlacement.TrackId, mergePlacement.ClipId);
                if (clip is not null)
                {
                    finalVideoStart = mergeStart;
                    clip.Duration = finalVideoDuration;
                    clip.OutPoint = clip.InPoint + clip.Duration;
                    clip.Speed = 1.0;
                    // The transition length returned here is not used, so the final video's start
                    // and marker do not move.
                    if (previousSceneClip is not null)
                    {
                        AddRandomAiProjectSceneTransition(
                            sceneTrack,
                            previousSceneClip,
                            clip,
                            TimeSpan.Zero);
                    }

                    ActiveScene.Markers.Add(new SceneMarker
                    {
                        At = mergeStart,
                        Label = "Final video"
                    });
                    // currentStart advances past the final video, but the music below ends where
                    // the final video begins.
                    currentStart += clip.Duration;
                }
            }
        }

        // An explicitly selected music job wins over the first ready one; the pattern then
        // requires it to be ready with an asset.
        var selectedMusic = plan.SelectedMusicJob ?? plan.MusicJobs.FirstOrDefault(job => job.IsReady);
        if (selectedMusic is { IsReady: true, Asset: { } music })
        {
            // Example: a start of 12 s and scenes ending at 40 s give 28 s of music. A 20 s music
            // asset is trimmed to its own 20 s instead.
            var timelineEnd = finalVideoStart ?? currentStart;
            var musicDuration = timelineEnd - timelineStart;
            // Keep music aligned with the complete composed scene track.
            var musicPlacement = AddMediaAssetToCanvas(
                music,
                timelineStart,
                null,
                null,
                false,
                preferredTimelineTrackIndex: musicTrackIndex);
            if (musicPlacement is not null)
            {
                TrimGeneratedTimelineClip(
                    music.Id,
                    timelineStart,
                    music.Duration is { } musicAssetDuration && musicAssetDuration < musicDuration ? musicAssetDuration : musicDuration);
                var musicClip = FindTimelineClip(musicPlacement.TrackId, musicPlacement.ClipId);
                if (musicClip is not null)
                {
                    musicClip.Volume = AiProjectMusicTimelineVolume;
                }
                // A separate audio clip record is created at full volume while the timeline clip
                // carries the music volume; its id goes onto the job reference.
                var audioClip = new AudioClipState
                {
                    Name = music.Name,
                    SourceAssetId = music.Id,
                    Volume = 1.0
                };
                Project.AudioClips.Add(audioClip);
                RecordAiProjectTimelinePlacement(selectedMusic, music, musicPlacement);
                selectedMusic.Reference.AudioClipId = audioClip.Id;
            }
        }

        // Renames the scene, lets the project end follow the new content, and rewinds the playhead
        // to zero.
        ActiveScene.Name = "AI generated composition";
        AutoAdjustProjectTimelineEnd();
        Project.TimelineState.CurrentTime = TimeSpan.Zero;
    }

    /// <summary>
    /// Builds nothing unless the cover image job is ready with an asset. Earlier cover layers for
    /// the same plan are removed first, so a repeat run replaces the cover instead of stacking a
    /// second one.
    /// </summary>
    private void AddAiProjectCoverToTimeline(
        AiProjectCompositionPlanViewModel plan,
        int textTrackIndex,
        int imageTrackIndex)
    {
        if (plan.CoverImageJob is not { IsReady: true, Asset: { } coverAsset })
        {
            return;
        }

        RemoveAiProjectCoverArtifacts(plan.Id);
        // Place the generated cover image first so every cover text item sits above it.
        var placement = AddMediaAssetToCanvas(
            coverAsset,
            TimeSpan.Zero,
            null,
            null,
            true,
            preferredTimelineTrackIndex: imageTrackIndex);
        if (placement is null)
        {
            return;
        }

        // The whole cover occupies the first 200 ms of the timeline at time zero, whatever start
        // the plan's scenes use.
        const double coverDurationMilliseconds = 200.0;
        var coverDuration = TimeSpan.FromMilliseconds(coverDurationMilliseconds);
        // The role and plan-id metadata written here are the keys that
        // RemoveAiProjectCoverArtifacts matches on.
        FitAiProjectCoverImageToCanvas(placement.LayerId);
        var coverImageLayer = ActiveScene.Layers.FirstOrDefault(item => item.Id.Equals(placement.LayerId, StringComparison.OrdinalIgnoreCase));
        if (coverImageLayer is not null)
        {
            coverImageLayer.Metadata["role"] = "ai-cover-image";
            coverImageLayer.Metadata["rentator.aiProject.planId"] = plan.Id;
        }
        TrimGeneratedTimelineClip(coverAsset.Id, TimeSpan.Zero, coverDuration);
        RecordAiProjectTimelinePlacement(plan.CoverImageJob, coverAsset, placement);

        var headlineTrack = Project.TimelineTracks[textTrackIndex];
        var sceneWidth = Project.Canvas.Width;
        var sceneHeight = Project.Canvas.Height;
        // Worked sizes for a 1080 by 1920 canvas: maximum headline width 972, base size 210.6
        // clamped to 118, wrap width 932, line height 230.4.
        var maximumHeadlineWidth = Math.Max(180.0, sceneWidth * 0.9);
        var headlineBasePointSize = Math.Clamp(sceneWidth * 0.195, 78.0, 118.0);
        var headlineWrapWidth = Math.Max(80.0, maximumHeadlineWidth - 40.0);
        var sourceHeadlineLines = SplitAiProjectCoverLines(
            plan.CoverHeadline,
            headlineWrapWidth,
            headlineBasePointSize);
        var headlineLineHeight = Math.Max(48.0, sceneHeight * 0.12);
        // The first line sits one line height from the top. Each later line moves down by 0.73 of
        // the previous layer's height, where layer height is 1.35 times the font size. Example:
        // font 118 gives a 159.3 layer and a 116.3 step, so the boxes overlap.
        var nextHeadlineY = headlineLineHeight;
        var lastCoverTextBottom = nextHeadlineY;
        for (var headlineLineIndex = 0; headlineLineIndex < sourceHeadlineLines.Count; headlineLineIndex++)
        {
            var headlineText = NormalizeAiProjectCoverHeadlineLine(
                sourceHeadlineLines[headlineLineIndex],
                headlineLineIndex == 0);
            // The second line is the accent line: it uses the accent color and 1.28 times the base
            // size, e.g. 118 becomes 151.04 before fitting.
            var accentLine = headlineLineIndex == 1;
            var lineTextColor = accentLine
                ? plan.CoverAccentTextColor
                : plan.CoverPrimaryTextColor;
            var lineBasePointSize = headlineBasePointSize * (accentLine ? 1.28 : 1.0);
            // The font shrinks from the line's base size toward 36 until it fits the maximum width
            // less a 20-unit outline on each side.
            var marketingFontSize = FitAiProjectCoverTextFontSize(
                headlineText,
                lineBasePointSize,
                36.0,
                maximumHeadlineWidth,
                20.0);
            var lineWidth = CalculateAiProjectCoverTextLayerWidth(
                headlineText,
                marketingFontSize,
                20.0,
                maximumHeadlineWidth);
            // The first line uses the cover text track. Each later line gets its own overlay lane,
            // named by line number and found again by that name on later runs.
            var headlineTrackForLine = headlineLineIndex == 0
                ? headlineTrack
                : EnsureAiProjectCoverOverlayTrack(headlineTrack, $"AI cover headline {headlineLineIndex + 1}");

            var headlineLayer = AddAiProjectCoverTextLayer(
                plan,
                headlineTrackForLine,
                $"Cover headline {headlineLineIndex + 1}",
                headlineText,
                lineTextColor,
                (sceneWidth - lineWidth) / 2.0,
                nextHeadlineY,
                lineWidth,
                marketingFontSize * 1.35,
                marketingFontSize,
                plan.CoverOutlineColor,
                20.0,
                -4.0,
                coverDuration);
            lastCoverTextBottom = headlineLayer.Y + headlineLayer.Height;
            nextHeadlineY += headlineLayer.Height * 0.73;
        }

        // Supporting text is optional; blank text ends the cover after the headlines.
        var supportingText = NormalizeAiProjectCoverSupportingText(plan.CoverSupportingText);
        if (string.IsNullOrWhiteSpace(supportingText))
        {
            return;
        }

        // For a 1080 wide canvas: maximum width 907.2, preferred size 97.2 clamped to 52, floor
        // 24, no outline.
        var maximumSupportingTextWidth = Math.Max(160.0, sceneWidth * 0.84);
        var supportingFontSize = FitAiProjectCoverTextFontSize(
            supportingText,
            Math.Clamp(sceneWidth * 0.09, 32.0, 52.0),
            24.0,
            maximumSupportingTextWidth,
            0.0);
        var supportingTextLayerWidth = CalculateAiProjectCoverTextLayerWidth(
            supportingText,
            supportingFontSize,
            0.0,
            maximumSupportingTextWidth);
        // Placed under the bottom of the last headline layer with a gap of at least 14, e.g. 28.8
        // on a 1920 high canvas.
        var supportingTextY = lastCoverTextBottom + Math.Max(14.0, sceneHeight * 0.015);
        var supportingTextTrack = EnsureAiProjectCoverOverlayTrack(headlineTrack, "AI cover supporting text");
        var supportingTextLayer = AddAiProjectCoverTextLayer(
            plan,
            supportingTextTrack,
            "Cover supporting text",
            supportingText,
            plan.CoverSupportingTextColor,
            (sceneWidth - supportingTextLayerWidth) / 2.0,
            supportingTextY,
            supportingTextLayerWidth,
            supportingFontSize * 1.35,
            supportingFontSize,
            plan.CoverSupportingTextColor,
            0.0,
            -4.0,
            coverDuration);
        // The plate extends past the text layer by the underlap on each side and by the padding
        // above and below. For 1080 by 1920 that is at least 27 horizontally and 19.2 vertically.
        var supportingTextPlateUnderlap = Math.Max(
            AiProjectCaptionOutlineThickness,
            sceneWidth * 0.025);
        var supportingTextPlateVerticalPadding = Math.Max(8.0, sceneHeight * 0.01);
        // Created after the supporting text lane, so it is inserted directly after the anchor,
        // ahead of that lane in the track list.
        var supportingTextPlateTrack = EnsureAiProjectCoverOverlayTrack(
            headlineTrack,
            "AI cover supporting plate");
        AddAiProjectCoverPlate(
            plan,
            supportingTextPlateTrack,
            "Cover supporting plate",
            plan.CoverBackplateColor,
            supportingTextLayer.X - supportingTextPlateUnderlap,
            supportingTextLayer.Y - supportingTextPlateVerticalPadding,
            supportingTextLayer.Width + (supportingTextPlateUnderlap * 2.0),
            supportingTextLayer.Height + (supportingTextPlateVerticalPadding * 2.0),
            -4.0,
            coverDuration);
    }

    /// <summary>
    /// Finds layers tagged with this plan id (case-insensitive) and a role beginning "ai-cover-".
    /// It removes those layers and every clip on any track that points at them. The tracks
    /// themselves stay.
    /// </summary>
    private void RemoveAiProjectCoverArtifacts(string planId)
    {
        var coverLayerIds = ActiveScene.Layers
            .Where(layer =>
                layer.Metadata.TryGetValue("rentator.aiProject.planId", out var layerPlanId) &&
                layerPlanId.Equals(planId, StringComparison.OrdinalIgnoreCase) &&
                layer.Metadata.TryGetValue("role", out var role) &&
                role.StartsWith("ai-cover-", StringComparison.OrdinalIgnoreCase))
            .Select(layer => layer.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (coverLayerIds.Count == 0)
        {
            return;
        }

        ActiveScene.Layers.RemoveAll(layer => coverLayerIds.Contains(layer.Id));
        foreach (var track in Project.TimelineTracks)
        {
            track.Clips.RemoveAll(clip => clip.LayerId is not null && coverLayerIds.Contains(clip.LayerId));
        }
    }

    /// <summary>
    /// Stretches the layer over the full canvas, resets scaling and marks it for cover-style
    /// fitting; a missing layer is ignored.
    /// </summary>
    private void FitAiProjectCoverImageToCanvas(string layerId)
    {
        var layer = ActiveScene.Layers.FirstOrDefault(item => item.Id.Equals(layerId, StringComparison.OrdinalIgnoreCase));
        if (layer is null)
        {
            return;
        }

        layer.X = 0;
        layer.Y = 0;
        layer.Width = Project.Canvas.Width;
        layer.Height = Project.Canvas.Height;
        layer.ScaleX = 1;
        layer.ScaleY = 1;
        layer.Metadata["fitMode"] = "cover";
    }

    /// <summary>
    /// Splits the headline on line breaks, falling back to a placeholder when nothing is left. It
    /// first wraps at the preferred size, then at 36. If neither attempt gives one to three lines,
    /// it redistributes all words into at most three lines.
    /// </summary>
    private IReadOnlyList<string> SplitAiProjectCoverLines(
        string headline,
        double maximumWidth,
        double preferredFontSize)
    {
        var sourceLines = headline
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToList();
        if (sourceLines.Count == 0)
        {
            return ["Your story starts here"];
        }

        var lines = sourceLines
            .SelectMany(line => WrapAiProjectCoverLine(line, maximumWidth, preferredFontSize))
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToList();
        if (lines.Count is > 0 and <= 3)
        {
            return lines;
        }

        var compactLines = sourceLines
            .SelectMany(line => WrapAiProjectCoverLine(line, maximumWidth, 36.0))
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToList();
        if (compactLines.Count is > 0 and <= 3)
        {
            return compactLines;
        }

        return BalanceAiProjectCoverLines(sourceLines, maximumWidth, 36.0);
    }

    /// <summary>
    /// A single word, or a line that already fits, comes back unchanged. Otherwise words are packed
    /// greedily, and a word wider than the limit still gets a line of its own.
    /// </summary>
    private static IReadOnlyList<string> WrapAiProjectCoverLine(
        string line,
        double maximumWidth,
        double fontSize)
    {
        var normalizedLine = line.Trim();
        var words = normalizedLine.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length < 2 || MeasureAiProjectCoverTextWidth(normalizedLine, fontSize) <= maximumWidth)
        {
            return string.IsNullOrWhiteSpace(normalizedLine) ? [] : [normalizedLine];
        }

        var wrappedLines = new List<string>();
        var currentLine = "";
        foreach (var word in words)
        {
            var candidate = string.IsNullOrEmpty(currentLine) ? word : $"{currentLine} {word}";
            if (!string.IsNullOrEmpty(currentLine) &&
                MeasureAiProjectCoverTextWidth(candidate, fontSize) > maximumWidth)
            {
                wrappedLines.Add(currentLine);
                currentLine = word;
            }
            else
            {
                currentLine = candidate;
            }
        }

        if (!string.IsNullOrEmpty(currentLine))
        {
            wrappedLines.Add(currentLine);
        }

        return wrappedLines;
    }

    /// <summary>
    /// Spreads the words across at most three lines by ceiling division over the remaining slots.
    /// Example: 10 words give 4, then ceil(6/2)=3, then the last 3. Lines one and two drop trailing
    /// words until they fit at the minimum size, pushing them onward. The third line takes every
    /// remaining word and is then cut to width.
    /// </summary>
    private static IReadOnlyList<string> BalanceAiProjectCoverLines(
        IReadOnlyCollection<string> sourceLines,
        double maximumWidth,
        double minimumFontSize)
    {
        var words = sourceLines
            .SelectMany(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Where(word => !string.IsNullOrWhiteSpace(word))
            .ToList();
        if (words.Count == 0)
        {
            return ["Your story starts here"];
        }

        var lines = new List<string>();
        var wordIndex = 0;
        for (var lineIndex = 0; lineIndex < 3 && wordIndex < words.Count; lineIndex++)
        {
            var remainingSlots = 3 - lineIndex;
            var remainingWords = words.Count - wordIndex;
            var wordsForLine = lineIndex == 2
                ? remainingWords
                : Math.Max(1, (int)Math.Ceiling(remainingWords / (double)remainingSlots));
            var candidateWords = words.Skip(wordIndex).Take(wordsForLine).ToList();
            while (lineIndex < 2 &&
                candidateWords.Count > 1 &&
                MeasureAiProjectCoverTextWidth(string.Join(" ", candidateWords), minimumFontSize) > maximumWidth)
            {
                candidateWords.RemoveAt(candidateWords.Count - 1);
            }

            var candidateLine = string.Join(" ", candidateWords);
            lines.Add(TrimAiProjectCoverLineToWidth(candidateLine, maximumWidth, minimumFontSize));
            wordIndex += candidateWords.Count;
        }

        return lines.Count == 0 ? ["Your story starts here"] : lines;
    }

    /// <summary>
    /// Tries dropping trailing words with "..." appended, then trailing characters, and returns
    /// "..." alone when nothing fits.
    /// </summary>
    private static string TrimAiProjectCoverLineToWidth(
        string value,
        double maximumWidth,
        double fontSize)
    {
        var trimmed = value.Trim();
        if (MeasureAiProjectCoverTextWidth(trimmed, fontSize) <= maximumWidth)
        {
            return trimmed;
        }

        var words = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        while (words.Count > 1)
        {
            words.RemoveAt(words.Count - 1);
            var candidate = $"{string.Join(" ", words)}...";
            if (MeasureAiProjectCoverTextWidth(candidate, fontSize) <= maximumWidth)
            {
                return candidate;
            }
        }

        while (trimmed.Length > 1)
        {
            trimmed = trimmed[..^1].TrimEnd();
            var candidate = $"{trimmed}...";
            if (MeasureAiProjectCoverTextWidth(candidate, fontSize) <= maximumWidth)
            {
                return candidate;
            }
        }

        return "...";
    }

    /// <summary>
    /// The line is lowercased in the current culture, and only the first line gets an uppercase
    /// first character. Example: "BIG NEWS" becomes "Big news" as the first line and "big news"
    /// otherwise.
    /// </summary>
    private static string NormalizeAiProjectCoverHeadlineLine(string value, bool isFirstLine)
    {
        var normalized = value.Trim().ToLower(CultureInfo.CurrentCulture);
        if (!isFirstLine || string.IsNullOrEmpty(normalized))
        {
            return normalized;
        }

        return char.ToUpper(normalized[0], CultureInfo.CurrentCulture) + normalized[1..];
    }

    private static string NormalizeAiProjectCoverSupportingText(string value)
    {
        return value.Trim();
    }

    /// <summary>
    /// Measures in a bold typeface at no less than 4 units with a pixels-per-dip of 1.0. Trailing
    /// whitespace is included and the result is rounded up to a whole unit.
    /// </summary>
    private static double MeasureAiProjectCoverTextWidth(
        string text,
        double fontSize)
    {
        var typeface = new Typeface(
            new FontFamily("Segoe UI"),
            FontStyles.Normal,
            FontWeights.Bold,
            FontStretches.Normal);
        var formattedText = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            Math.Max(4.0, fontSize),
            Brushes.Transparent,
            1.0);
        return Math.Ceiling(formattedText.WidthIncludingTrailingWhitespace);
    }

    /// <summary>
    /// Steps the size down by 1 from the preferred size, never starting below the minimum, until
    /// the text fits the width less the outline on both sides (floor 32). Example: 151.04 steps to
    /// 150.04 and so on; if 36.04 still fails, the next 35.04 ends the loop and the minimum 36 is
    /// returned. The result is rounded to 2 decimals.
    /// </summary>
    private static double FitAiProjectCoverTextFontSize(
        string text,
        double preferredFontSize,
        double minimumFontSize,
        double maximumContentWidth,
        double outlineThickness)
    {
        var maintainedFontSize = Math.Max(minimumFontSize, preferredFontSize);
        var maximumTextWidth = Math.Max(32.0, maximumContentWidth - (outlineThickness * 2.0));
        while (maintainedFontSize > minimumFontSize)
        {
            var measuredWidth = MeasureAiProjectCoverTextWidth(text, maintainedFontSize);
            if (measuredWidth <= maximumTextWidth)
            {
                break;
            }

            maintainedFontSize--;
        }

        return Math.Round(Math.Max(minimumFontSize, maintainedFontSize), 2);
    }

    /// <summary>
    /// Width is the measured text plus 4% of the font size and the outline on each side, rounded up
    /// and held between 80 and the maximum. Example: 500 measured at size 100 with outline 20 gives
    /// 548.
    /// </summary>
    private static double CalculateAiProjectCoverTextLayerWidth(
        string text,
        double fontSize,
        double outlineThickness,
        double maximumContentWidth)
    {
        var horizontalInset = fontSize * 0.04;
        var requiredWidth = MeasureAiProjectCoverTextWidth(text, fontSize) +
            (horizontalInset * 2.0) +
            (outlineThickness * 2.0);
        return Math.Max(80.0, Math.Min(maximumContentWidth, Math.Ceiling(requiredWidth)));
    }

    /// <summary>
    /// Reuses any track with this name, compared case-insensitively. Otherwise it inserts right
    /// after the anchor, or at the top when the anchor is not in the list, since IndexOf returns
    /// -1.
    /// </summary>
    private TimelineTrack EnsureAiProjectCoverOverlayTrack(
        TimelineTrack anchorTrack,
        string name)
    {
        var existing = Project.TimelineTracks.FirstOrDefault(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing;
        }

        var track = new TimelineTrack { Name = name, Kind = TrackKind.Visual };
        var index = Math.Clamp(Project.TimelineTracks.IndexOf(anchorTrack) + 1, 0, Project.TimelineTracks.Count);
        // A dedicated sibling lane makes every cover element selectable and movable as a normal
        // timeline clip while keeping the lane visually grouped with the existing cover set.
        Project.TimelineTracks.Insert(index, track);
        return track;
    }

    /// <summary>
    /// The narration's own length in the source file. Without a probed duration it is estimated
    /// from the text at 2.5 words per second, never below one second.
    /// </summary>
    private static TimeSpan ResolveAiProjectNarrationDuration(MediaAsset audio, string text)
    {
        if (audio.Duration is { } duration && duration > TimeSpan.Zero)
        {
            return duration;
        }

        // Null text counts as empty and words split on whitespace. Example: 5 words give 2 s,
        // while 1 word gives 0.4 s, raised to 1 s.
        var words = (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        return TimeSpan.FromSeconds(Math.Max(1.0, Math.Round(words / 2.5, 3)));
    }

    /// <summary>
    /// The time the narration occupies on the timeline when played at speechSpeed: 6 s of speech
    /// at speed 1.5 takes 4 s. The speed is held to 0.1–4.0.
    /// </summary>
    private static TimeSpan ResolveAiProjectSpeechPresentationDuration(MediaAsset audio, string text, double speechSpeed)
    {
        var sourceDuration = ResolveAiProjectNarrationDuration(audio, text);
        // The speed is clamped here too, so any caller's value is bounded. The result is rounded
        // to whole milliseconds, e.g. 5 s at the 0.1 floor occupies 50 s.
        return TimeSpan.FromMilliseconds(Math.Round(sourceDuration.TotalMilliseconds / Math.Clamp(speechSpeed, 0.1, 4.0)));
    }
}
