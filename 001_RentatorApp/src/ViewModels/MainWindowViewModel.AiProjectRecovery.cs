/*
 * Rebuilds an AI project composition document from media already in the project: timeline clips
 * whose assets carry generation metadata are sorted by start time into scenes, and narration,
 * captions and music references are attached to them. Helpers copy generated-media references into
 * and out of job view models, keep a scene video's name in step across its asset, layers and
 * clips, and look up assets by id without regard to case. The two public entry points run a remote
 * job. One only produces a plan. The other plans or loads a plan, produces or imports media,
 * checks it, composes it on the timeline and renders an MP4 into a per-job folder. Both call
 * ConfigureRemoteGenerationRequest first and then read the working plan from AiProjectPlan.
 */
using System.Globalization;
using System.IO;
using Rentator.App.Infrastructure;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Returns null when nothing can be rebuilt. Otherwise each video placement becomes one scene,
    /// numbered from 1 in timeline order.
    /// </summary>
    private AiProjectCompositionDocument? TryRecoverAiProjectComposition()
    {
        // Cheap early exit only. Passing it does not guarantee a result, since the real
        // requirement is at least one visual clip with a Veo prompt, checked below.
        if (!Project.Scenes.Any(scene => scene.Layers.Any(layer => layer.Kind == LayerKind.Video)) &&
            !Project.TimelineTracks.Any(track => track.Clips.Any(clip => clip.MediaKind == AssetKind.Video)))
        {
            return null;
        }

        var videoPlacements = new List<RecoveredAiProjectMediaPlacement>();
        var narrationPlacements = new List<RecoveredAiProjectMediaPlacement>();
        foreach (var track in Project.TimelineTracks)
        {
            foreach (var clip in track.Clips)
            {
                // Clips with a blank asset id, or an id not found in MediaAssets, are skipped.
                var asset = ResolveAiProjectAsset(clip.AssetId);
                if (asset is null)
                {
                    continue;
                }
                // Classification needs both the track kind and the metadata key, so a Veo-prompted
                // asset on an audio track is never counted as video.
                if (track.Kind == TrackKind.Visual && asset.Metadata.ContainsKey(GoogleVeoPromptMetadataKey))
                {
                    videoPlacements.Add(new RecoveredAiProjectMediaPlacement(track, clip, asset));
                    continue;
                }
                if (track.Kind == TrackKind.Audio && asset.Metadata.ContainsKey(FishAudioTextMetadataKey))
                {
                    narrationPlacements.Add(new RecoveredAiProjectMediaPlacement(track, clip, asset));
                }
            }
        }
        // OrderBy is stable, so clips with equal starts keep track-then-clip order. For example, a
        // clip at 0s on a later track still comes before one at 5s on the first track, becoming
        // scene 1.
        videoPlacements = videoPlacements.OrderBy(item => item.Clip.Start).ToList();
        narrationPlacements = narrationPlacements.OrderBy(item => item.Clip.Start).ToList();
        // Narration alone cannot form scenes, so a project with no Veo video clip yields null even
        // when narration exists.
        if (videoPlacements.Count == 0)
        {
            return null;
        }

        // Includes every Suno-prompted audio asset, placed on the timeline or not, oldest import
        // first. The oldest one's prompt fills InstrumentalMusicPrompt, or an empty string when
        // there is none.
        var recoveredMusic = Project.MediaAssets
            .Where(asset => asset.Kind == AssetKind.Audio && asset.Metadata.ContainsKey(SunoPromptMetadataKey))
            .OrderBy(asset => asset.ImportedAt)
            .ToList();
        // Both flags are set because the media already exists in the project.
        var recovered = new AiProjectCompositionDocument
        {
            Prompt = "Recovered from the generated project media.",
            GeneralPlan = "Recovered from the existing AI-generated composition in this project.",
            VideoApproach = "Sequence reconstructed from generated scene media and timeline timing.",
            InstrumentalMusicPrompt = recoveredMusic.FirstOrDefault()?.Metadata.GetValueOrDefault(SunoPromptMetadataKey) ?? "",
            HasStartedMediaGeneration = true,
            HasBeenAddedToProject = true
        };
        // The metadata key is built by removing ".status" from the Fish Audio status key. The
        // first non-blank value among narrations, in start order, is used.
        var recoveredVoiceModelId = narrationPlacements.Select(item => item.Asset.Metadata.GetValueOrDefault(FishAudioStatusMetadataKey.Replace(".status", ""))).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        // With no voice id, AudioModelId and Voices keep their defaults.
        if (!string.IsNullOrWhiteSpace(recoveredVoiceModelId))
        {
            recovered.AudioModelId = recoveredVoiceModelId!;
            recovered.Voices.Add(CreateAiProjectVoiceDocument(CreateAiProjectVoicePlan(recoveredVoiceModelId!)));
        }

        for (var index = 0; index < videoPlacements.Count; index++)
        {
            var placement = videoPlacements[index];
            var sceneStart = placement.Clip.Start;
            // A scene covers the half-open window from the clip start up to, but excluding, start
            // plus duration.
            var sceneEnd = sceneStart + placement.Clip.Duration;
            // Markers are searched across all project scenes, not only the one holding the clip. A
            // clip at 10s lasting 6s takes a marker at 10s but not one at 16s.
            var annotation = Project.Scenes
                .SelectMany(scene => scene.Markers)
                .FirstOrDefault(marker => marker.At >= sceneStart &&
                                          marker.At < sceneEnd);
            var prompt = placement.Asset.Metadata.GetValueOrDefault(GoogleVeoPromptMetadataKey) ?? "";
            var scene = new AiProjectSceneDocument
            {
                Number = index + 1,
                Title = !string.IsNullOrWhiteSpace(annotation?.Label) ? annotation!.Label : $"Scene {index + 1}",
                Description = prompt,
                VideoPrompt = prompt,
                DurationSeconds = RecoverAiProjectDuration(placement),
                Video = CreateRecoveredAiProjectMediaReference(placement, GoogleVeoStatusMetadataKey, GoogleVeoErrorMetadataKey, $"Video: {index + 1}")
            };
            // Narration is assigned by its start only. One starting at 15s in a 10–16s scene joins
            // that scene even if it runs past 16s. Narration that starts before the first video or
            // in a gap between videos joins no scene, while overlapping video windows can each
            // claim the same narration.
            foreach (var narration in narrationPlacements.Where(item => item.Clip.Start >= sceneStart && item.Clip.Start < sceneEnd))
            {
                // The asset name is used when the stored text value is null.
                var text = narration.Asset.Metadata.GetValueOrDefault(FishAudioTextMetadataKey) ?? narration.Asset.Name;
                var message = new AiProjectMessageDocument
                {
                    Text = text,
                    Audio = CreateRecoveredAiProjectMediaReference(narration, FishAudioStatusMetadataKey, FishAudioErrorMetadataKey, "Narration")
                };
                // Links the message to the first voiceover segment and the first audio clip
                // sourced from the same asset, matched without regard to case. Each link stays
                // null when nothing matches.
                var voiceover = Project.VoiceoverSegments.FirstOrDefault(segment =>
                    string.Equals(segment.AudioAssetId, narration.Asset.Id, StringComparison.OrdinalIgnoreCase));
                var audioClip = Project.AudioClips.FirstOrDefault(clip =>
                    string.Equals(clip.SourceAssetId, narration.Asset.Id, StringComparison.OrdinalIgnoreCase));
                message.Audio.VoiceoverSegmentId = voiceover?.Id;
                message.Audio.AudioClipId = audioClip?.Id;
                // The caption is found by timing, not by id.
                AttachRecoveredCaptionReference(message.Audio, narration.Clip.Start);
                scene.Messages.Add(message);
            }
            recovered.Scenes.Add(scene);
        }

        // Each Suno asset becomes one music reference. If any timeline clip on any track uses it,
        // the first such clip supplies the track, clip and layer ids; otherwise the reference
        // carries only asset data.
        foreach (var music in recoveredMusic)
        {
            var placement = Project.TimelineTracks
                .SelectMany(track => track.Clips.Select(clip => new { track, clip }))
                .FirstOrDefault(item => string.Equals(item.clip.AssetId, music.Id, StringComparison.OrdinalIgnoreCase));
            var musicReference = placement is null
                ? CreateRecoveredAiProjectMediaReference(music, SunoStatusMetadataKey, SunoErrorMetadataKey, music.Name)
                : CreateRecoveredAiProjectMediaReference(new RecoveredAiProjectMediaPlacement(placement.track, placement.clip, music), SunoStatusMetadataKey, SunoErrorMetadataKey, music.Name);
            var musicAudioClip = Project.AudioClips.FirstOrDefault(clip =>
                string.Equals(clip.SourceAssetId, music.Id, StringComparison.OrdinalIgnoreCase));
            musicReference.AudioClipId = musicAudioClip?.Id;
            recovered.Music.Add(musicReference);
        }
        return recovered;
    }

    /// <summary>
    /// Builds the asset-only reference, then adds where the placement sits on the timeline.
    /// </summary>
    private AiProjectGeneratedMediaReference CreateRecoveredAiProjectMediaReference(
        RecoveredAiProjectMediaPlacement placement,
        string statusKey,
        string errorKey,
        string label)
    {
        var reference = CreateRecoveredAiProjectMediaReference(placement.Asset, statusKey, errorKey, label);
        reference.LayerId = placement.Clip.LayerId;
        reference.TimelineTrackId = placement.Track.Id;
        reference.TimelineClipId = placement.Clip.Id;
        return reference;
    }

    /// <summary>
    /// Detail priority: the compacted error text when present, then a missing-asset note, then the
    /// default recovered text.
    /// </summary>
    private static AiProjectGeneratedMediaReference CreateRecoveredAiProjectMediaReference(MediaAsset asset, string statusKey, string errorKey, string label)
    {
        asset.Metadata.TryGetValue(errorKey, out var error);
        return new AiProjectGeneratedMediaReference
        {
            Label = label,
            Status = NormalizeAiProjectJobStatus(asset.Metadata.GetValueOrDefault(statusKey)),
            Detail = !string.IsNullOrWhiteSpace(error)
                ? CompactMediaGenerationError(error)
                : asset.IsMissing ? "The generated asset is no longer available in this project." : "Recovered from project media.",
            AssetId = asset.Id
        };
    }

    /// <summary>
    /// Matches a caption clip whose start lies within 30 ms of the narration start on either side.
    /// Narration at 12.000s matches a caption at 12.025s but not one at 12.030s. Only the first
    /// caption track holding such a clip is used.
    /// </summary>
    private void AttachRecoveredCaptionReference(AiProjectGeneratedMediaReference reference, TimeSpan narrationStart)
    {
        var captionTrack = Project.TimelineTracks.FirstOrDefault(track =>
            track.Kind == TrackKind.Caption && track.Clips.Any(clip =>
                Math.Abs((clip.Start - narrationStart).TotalMilliseconds) < 30));
        var captionClip = captionTrack?.Clips.FirstOrDefault(clip =>
            Math.Abs((clip.Start - narrationStart).TotalMilliseconds) < 30);
        // When no clip matches, or it has no segment id, the reference's caption fields are left
        // untouched.
        if (captionClip is null || string.IsNullOrWhiteSpace(captionClip.CaptionSegmentId))
        {
            return;
        }
        // The owning caption document may not be found, leaving CaptionDocumentId null while the
        // segment id is still set.
        var captionDocument = Project.Captions.FirstOrDefault(item => item.Segments.Any(segment =>
            segment.Id.Equals(captionClip.CaptionSegmentId, StringComparison.OrdinalIgnoreCase)));
        reference.CaptionDocumentId = captionDocument?.Id;
        reference.CaptionSegmentId = captionClip.CaptionSegmentId;
        reference.CaptionLayerId = captionClip.LayerId;
        reference.CaptionTimelineClipId = captionClip.Id;
    }

    /// <summary>
    /// Prefers the whole-number seconds stored under the literal Veo duration key. When that is
    /// absent or not an integer, the clip length is used instead. Both paths go through
    /// NormalizeAiProjectDuration.
    /// </summary>
    private static int RecoverAiProjectDuration(RecoveredAiProjectMediaPlacement placement)
    {
        if (placement.Asset.Metadata.TryGetValue("rentator.googleVeo.durationSeconds", out var value) &&
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var duration))
        {
            return NormalizeAiProjectDuration(duration);
        }
        // Math.Round defaults to banker's rounding, so 4.5s becomes 4 and 5.5s becomes 6.
        return NormalizeAiProjectDuration((int)Math.Round(placement.Clip.Duration.TotalSeconds));
    }

    /// <summary>
    /// Matched without regard to case. Null, empty and unknown values all map to "Ready", so
    /// "FAILED" gives "Failed" while "cancelled" gives "Ready".
    /// </summary>
    private static string NormalizeAiProjectJobStatus(string? status)
    {
        return status?.ToLowerInvariant() switch
        {
            "queued" => "Queued",
            "generating" => "Generating",
            "downloading" => "Downloading",
            "ready" => "Ready",
            "failed" => "Failed",
            _ => "Ready"
        };
    }

    /// <summary>
    /// Starts from a copy of the job's stored reference so its timeline and caption ids carry over,
    /// then overwrites the fields the job owns. AssetId is replaced only when the job holds an
    /// asset; otherwise the stored id remains.
    /// </summary>
    private AiProjectGeneratedMediaReference CreateAiProjectMediaReference(AiProjectMediaJobViewModel job)
    {
        var reference = CloneAiProjectMediaReference(job.Reference);
        reference.JobId = job.Id;
        reference.Label = job.Label;
        reference.Status = job.Status;
        reference.Detail = job.Detail;
        if (job.Asset is not null)
        {
            reference.AssetId = job.Asset.Id;
        }
        return reference;
    }

    /// <summary>
    /// The reverse of CreateAiProjectMediaReference. A null reference is swapped for a label-only
    /// one, so the job falls back to the waiting defaults below.
    /// </summary>
    private void ApplyAiProjectMediaReference(AiProjectMediaJobViewModel job, AiProjectGeneratedMediaReference? reference)
    {
        if (reference is null)
        {
            reference = new AiProjectGeneratedMediaReference { Label = job.Label };
        }
        job.Reference = CloneAiProjectMediaReference(reference);
        // JobId is copied as is, even when blank, which clears any previous id on the job.
        job.Id = reference.JobId;
        job.Label = string.IsNullOrWhiteSpace(reference.Label) ? job.Label : reference.Label;
        job.Status = string.IsNullOrWhiteSpace(reference.Status) ? "Waiting" : reference.Status;
        job.Detail = string.IsNullOrWhiteSpace(reference.Detail) ? "Waiting for media generation." : reference.Detail;
        job.Asset = ResolveAiProjectAsset(reference.AssetId);
        // An id that no longer resolves appends a note to whatever detail was set. For example,
        // "Recovered from project media." gets the missing-asset sentence added after it.
        if (job.Asset is null && !string.IsNullOrWhiteSpace(reference.AssetId))
        {
            job.Detail += " The generated asset is no longer available in this project.";
        }
    }

    /// <summary>
    /// Renames the scene's video asset, and every layer and timeline clip pointing to it, to the
    /// built name. Returns true if any name differed. Ids match without regard to case, but names
    /// compare ordinally, so a case-only difference counts as a change.
    /// </summary>
    private bool NormalizeAiProjectSceneVideoReferences(AiProjectScenePlanViewModel scene)
    {
        var asset = scene.VideoJob.Asset;
        if (asset is null)
        {
            return false;
        }

        var desiredName = BuildAiProjectSceneVideoAssetName(scene);
        var changed = !string.Equals(asset.Name, desiredName, StringComparison.Ordinal);
        // Assigned unconditionally; the change flag only records whether it differed.
        asset.Name = desiredName;

        foreach (var layer in Project.Scenes
                     .SelectMany(projectScene => projectScene.Layers)
                     .Where(layer => string.Equals(layer.AssetId, asset.Id, StringComparison.OrdinalIgnoreCase)))
        {
            if (!string.Equals(layer.Name, desiredName, StringComparison.Ordinal))
            {
                layer.Name = desiredName;
                changed = true;
            }
        }

        foreach (var clip in Project.TimelineTracks
                     .SelectMany(track => track.Clips)
                     .Where(clip => string.Equals(clip.AssetId, asset.Id, StringComparison.OrdinalIgnoreCase)))
        {
            if (!string.Equals(clip.Name, desiredName, StringComparison.Ordinal))
            {
                clip.Name = desiredName;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Blank ids resolve to null; otherwise returns the first asset whose id matches without regard
    /// to case.
    /// </summary>
    private MediaAsset? ResolveAiProjectAsset(string? assetId)
    {
        return string.IsNullOrWhiteSpace(assetId)
            ? null
            : Project.MediaAssets.FirstOrDefault(asset => asset.Id.Equals(assetId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Produces a plan without generating media. Cancellation is checked only before and after plan
    /// generation, because GenerateAiProjectPlanAsync is not given the token.
    /// </summary>
    public async Task<App.Services.RemoteGenerationPlan> ExecuteRemotePlanningAsync(Guid jobId, App.Services.DesktopGenerationRequest request, IProgress<App.Services.RemoteGenerationExecutionProgress>? progress, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ConfigureRemoteGenerationRequest(jobId, request);
        progress?.Report(new App.Services.RemoteGenerationExecutionProgress("Planning", 8m, "AI is preparing the project plan."));
        await GenerateAiProjectPlanAsync();
        cancellationToken.ThrowIfCancellationRequested();
        ApplyRemoteRequestedSceneVideoSource(request);
        // A null plan or one with zero scenes throws, appending the current StatusMessage.
        var plan = AiProjectPlan ?? throw new InvalidOperationException("Remote plan generation failed. " + StatusMessage);
        if (plan.Scenes.Count == 0)
        {
            throw new InvalidOperationException("Remote plan generation failed. " + StatusMessage);
        }
        progress?.Report(new App.Services.RemoteGenerationExecutionProgress("Planning", 98m, $"Plan prepared with {plan.Scenes.Count} scene(s)."));
        // True here marks the plan as produced by this desktop run.
        return BuildRemoteGenerationPlan(plan, true);
    }

    /// <summary>
    /// Progress runs 8 for planning, 28 for media, 78 and 84 for composing and rendering. Each
    /// stage failure surfaces as an InvalidOperationException.
    /// </summary>
    public async Task<App.Services.RemoteGenerationExecutionResult> ExecuteRemoteGenerationAsync(Guid jobId, App.Services.DesktopGenerationRequest request, IProgress<App.Services.RemoteGenerationExecutionProgress>? progress, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ConfigureRemoteGenerationRequest(jobId, request);
        // Without an approved plan one is generated as in planning. Otherwise the supplied plan is
        // applied, and the requested scene video source step runs only on the generated branch.
        if (request.Plan is null)
        {
            progress?.Report(new App.Services.RemoteGenerationExecutionProgress("Planning", 8m, "AI is preparing the project plan."));
            await GenerateAiProjectPlanAsync();
            cancellationToken.ThrowIfCancellationRequested();
            ApplyRemoteRequestedSceneVideoSource(request);
        }
        else
        {
            progress?.Report(new App.Services.RemoteGenerationExecutionProgress("Planning", 8m, "Loading the approved Portal plan."));
            ApplyRemoteGenerationPlan(request.Plan, request);
        }
        var plan = AiProjectPlan ?? throw new InvalidOperationException("Remote plan generation failed. " + StatusMessage);
        if (plan.Scenes.Count == 0)
        {
            throw new InvalidOperationException("Remote plan generation failed. " + StatusMessage);
        }

        var requireFinalVideo = IsRemoteDesktopFinalVideoRequested(request);
        // Set before media work so media generation and composition use the requested mode.
        ApplyRemoteFinalVideoMode(plan, requireFinalVideo);
        // Approved media is imported only when both a source media job id and a media package are
        // given. Any other combination generates fresh media.
        if (request.SourceMediaJobId is Guid && request.Media is not null)
        {
            progress?.Report(new App.Services.RemoteGenerationExecutionProgress("GeneratingAssets", 28m, "Loading the approved media package."));
            await ImportRemoteGenerationMediaAsync(request, null, cancellationToken);
        }
        else
        {
            progress?.Report(new App.Services.RemoteGenerationExecutionProgress("GeneratingAssets", 28m, $"Generating media for {plan.Scenes.Count} scene(s)."));
            await StartAiProjectMediaGenerationAsync(progress, null);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // At most eight incomplete items are quoted in the error.
        var incomplete = FindIncompleteRemoteGenerationMedia(plan, request);
        if (incomplete.Count > 0)
        {
            throw new InvalidOperationException("Remote media generation did not complete all requested assets. " + string.Join(" | ", incomplete.Take(8)));
        }
        // Complete media can still be unusable. At most four failed jobs, as label and detail, are
        // listed.
        if (!plan.CanAddToProject)
        {
            var failures = plan.AllJobs.Where(job => job.Status.Equals("Failed", StringComparison.OrdinalIgnoreCase)).Select(job => job.Label + ": " + job.Detail).Take(4);
            throw new InvalidOperationException("Remote media generation produced no usable composition. " + string.Join(" | ", failures));
        }

        progress?.Report(new App.Services.RemoteGenerationExecutionProgress("Rendering", 78m, "Composing the generated media on the timeline."));
        // Set before composing so the plan replaces existing content rather than adding to it.
        AiProjectClearExisting = true;
        await AddAiProjectPlanToProjectAsync(plan, requireFinalVideo);
        cancellationToken.ThrowIfCancellationRequested();
        // One folder per job, named with the "N" format of 32 hex digits and no hyphens.
        // CreateDirectory does nothing if the folder already exists.
        var outputFolder = Path.Combine(_preferencesService.AppDataRoot, "RemoteGeneration", jobId.ToString("N"));
        Directory.CreateDirectory(outputFolder);
        var outputPath = Path.Combine(outputFolder, FileNameSanitizer.Sanitize(Project.Name) + ".mp4");
        // These overwrite the current export settings with fixed MP4 and 8 Mbps values and the
        // project frame size.
        ExportVideoFormat = "MP4";
        ExportBitrateMbps = 8;
        SetExportSizeFromProject();
        progress?.Report(new App.Services.RemoteGenerationExecutionProgress("Rendering", 84m, "Rendering the final MP4."));
        await ExportVideoAsync(outputPath);
        cancellationToken.ThrowIfCancellationRequested();
        // A missing or zero-byte file counts as a failed render.
        if (!File.Exists(outputPath) || new FileInfo(outputPath).Length <= 0)
        {
            throw new InvalidOperationException("Desktop rendering finished without a playable MP4.");
        }
        var mediaFiles = BuildRemoteGenerationMediaFiles(plan, request, ProjectFolder, null);
        // The returned plan is flagged as desktop-generated only when no approved plan came with
        // the request.
        return new App.Services.RemoteGenerationExecutionResult(
            outputPath,
            plan.Scenes.Count,
            TimelineDurationSeconds,
            plan.TikTokSocialCopy,
            plan.FacebookSocialCopy,
            BuildRemoteGenerationPlan(plan, request.Plan is null),
            mediaFiles);
    }
}
