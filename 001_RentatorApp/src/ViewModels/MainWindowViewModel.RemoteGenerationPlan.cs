/*
 * Turns remote desktop generation requests and remote plan payloads into the view model's AI
 * project state, and turns that state back into a RemoteGenerationPlan to send out.
 * ConfigureRemoteGenerationRequest copies request settings and sets Project.Name.
 * ApplyRemoteGenerationPlan then builds a new composition plan, reading Project.Name for default
 * social copy and inferring one shared scene video source from older per-scene payloads. It also
 * finds rendered output under the app data folder and tracks the last final video path in the
 * current plan, the project and the saved preferences. The last part drops timeline placement ids
 * from generated-media references when the project no longer contains the items they point to.
 */
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;
using System.IO;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Makes the requested source the single plan-level source and resets every scene to inherit
    /// it, so no per-scene override survives a remote request; with no current plan nothing
    /// changes.
    /// </summary>
    private void ApplyRemoteRequestedSceneVideoSource(DesktopGenerationRequest request)
    {
        var plan = AiProjectPlan;
        if (plan is null) { return; }

        // allowSameAsProject is false because the plan level has no parent to inherit from.
        // Reference fields for the other sources are blanked so that stale values do not travel
        // with a changed source.
        var source = AiProjectVideoSourceOptions.Normalize(request.SceneVideoSource, allowSameAsProject: false);
        plan.SceneVideoSource = source;
        // The catalog id is cleared to null, while the two path fields below are cleared to empty
        // strings.
        plan.SceneVideoCatalogId = source.Equals("Catalog", StringComparison.OrdinalIgnoreCase) ? request.SceneVideoCatalogId : null;
        plan.SceneVideoReferenceImagePath = source.Equals("Custom image", StringComparison.OrdinalIgnoreCase)
            ? request.SceneVideoReferenceImagePath ?? ""
            : "";
        plan.SceneVideoReferenceVideoPath = source.Equals("Video extension", StringComparison.OrdinalIgnoreCase)
            ? request.SceneVideoReferenceVideoPath ?? ""
            : "";
        // Scene reference fields are blanked too, so a scene switched back to its own source later
        // starts empty rather than with old values.
        foreach (var scene in plan.Scenes)
        {
            scene.VideoSource = "Same as project";
            scene.VideoCatalogId = null;
            scene.VideoReferenceImagePath = "";
            scene.VideoReferenceVideoPath = "";
        }
    }
    /// <summary>
    /// A blank or whitespace title falls back to "Remote video " plus the job id as 32 hex digits
    /// without hyphens; otherwise the title is used trimmed.
    /// </summary>
    private void ConfigureRemoteGenerationRequest(Guid jobId, DesktopGenerationRequest request)
    {
        Project.Name = string.IsNullOrWhiteSpace(request.Title)
            ? $"Remote video {jobId:N}"
            : request.Title.Trim();
        CanvasWidth = request.Width;
        CanvasHeight = request.Height;
        AiProjectPrompt = request.Brief;
        AiProjectGenerateVideos = request.GenerateVideos;
        AiProjectGenerateAudio = request.GenerateAudio;
        AiProjectGenerateMusic = request.GenerateMusic;
        AiProjectGenerateCoverImage = request.GenerateCoverImage;
        AiProjectReplaceGeneratedMedia = request.ReplaceExistingMedia;
        AiProjectSceneGapSeconds = request.SceneGapSeconds;
        AiProjectSpeechSpeed = request.SpeechSpeed;
    }

    /// <summary>
    /// Looks only in the job's own folder, AppDataRoot/RemoteGeneration/&lt;job id in "N" form&gt;,
    /// and returns null when that folder is absent. It first tries "&lt;sanitized title&gt;.mp4",
    /// using Project.Name when the title is blank. If that file is missing, it takes the most
    /// recently written .mp4 in the folder (subfolders are not searched). It returns null when the
    /// folder has no .mp4 at all.
    /// </summary>
    private string? FindRemoteGenerationOutputPath(Guid sourceJobId, string title)
    {
        var sourceDirectory = Path.Combine(_preferencesService.AppDataRoot, "RemoteGeneration", sourceJobId.ToString("N"));
        if (!Directory.Exists(sourceDirectory)) { return null; }
        var fileName = FileNameSanitizer.Sanitize(string.IsNullOrWhiteSpace(title) ? Project.Name : title);
        var exactPath = Path.Combine(sourceDirectory, fileName + ".mp4");
        if (File.Exists(exactPath)) { return exactPath; }
        return Directory.EnumerateFiles(sourceDirectory, "*.mp4", SearchOption.TopDirectoryOnly)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// When not reusing the desktop's last final video, the path is blanked.
    /// </summary>
    private void ApplyRemoteFinalVideoMode(AiProjectCompositionPlanViewModel plan, bool useDesktopLastFinalVideo)
    {
        plan.FinalVideoPath = useDesktopLastFinalVideo ? GetLastAiProjectFinalVideoPath() : "";
    }

    /// <summary>
    /// Takes the first non-blank path in priority order: the current plan, then the project's saved
    /// composition, then preferences. The result is trimmed, and it is "" when all three are blank
    /// or null.
    /// </summary>
    private string GetLastAiProjectFinalVideoPath()
    {
        var candidates = new[] { AiProjectPlan?.FinalVideoPath, Project.AiProjectComposition?.FinalVideoPath, Preferences.LastAiProjectFinalVideoPath };
        foreach (var candidate in candidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate)) { return candidate.Trim(); }
        }

        return "";
    }

    private void RememberAiProjectFinalVideoPath(string path)
    {
        // Null or blank paths are ignored. A path equal to the stored one, ignoring case, is also
        // skipped, so an unchanged value causes no save.
        var trimmed = path?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed) || string.Equals(Preferences.LastAiProjectFinalVideoPath, trimmed, StringComparison.OrdinalIgnoreCase)) { return; }

        Preferences.LastAiProjectFinalVideoPath = trimmed;
        // The save task is discarded, so this method neither waits for the write nor observes its
        // failure.
        _ = _preferencesService.SavePreferencesAsync(Preferences);
    }

    /// <summary>
    /// The match ignores case; any other mode value, including null, means the desktop's last final
    /// video is not used.
    /// </summary>
    private static bool IsRemoteDesktopFinalVideoRequested(DesktopGenerationRequest request)
        => string.Equals(request.FinalVideoMode, "DesktopLast", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the outgoing payload, with the schema string as its first argument. Each scene goes
    /// through BuildRemoteGenerationScene with the same inherit flag. At plan level, only the
    /// catalog id or reference path matching the plan's source is sent, and the others are sent as
    /// null rather than the empty strings the view model holds.
    /// </summary>
    private static RemoteGenerationPlan BuildRemoteGenerationPlan(AiProjectCompositionPlanViewModel plan, bool inheritSceneVideoSource = false)
      => new(
            "1.0",
            plan.Id,
            plan.SourcePrompt,
            plan.GeneralPlan,
            plan.VideoApproach,
            plan.InstrumentalMusicPrompt,
            new RemoteGenerationSocialCopy(plan.TikTokSocialCopy, plan.FacebookSocialCopy),
            new RemoteGenerationCover(
                plan.CoverImagePrompt,
                plan.CoverHeadline,
                plan.CoverSupportingText,
                plan.CoverPrimaryTextColor,
                plan.CoverAccentTextColor,
                plan.CoverOutlineColor,
                plan.CoverBackplateColor,
                plan.CoverSupportingTextColor),
            plan.Scenes.Select(scene => BuildRemoteGenerationScene(scene, inheritSceneVideoSource)).ToList(),
            AiProjectVideoSourceOptions.Normalize(plan.SceneVideoSource, allowSameAsProject: false),
            plan.SceneVideoSource.Equals("Catalog", StringComparison.OrdinalIgnoreCase) ? plan.SceneVideoCatalogId : null,
            plan.SceneVideoSource.Equals("Custom image", StringComparison.OrdinalIgnoreCase) ? plan.SceneVideoReferenceImagePath : null,
            plan.SceneVideoSource.Equals("Video extension", StringComparison.OrdinalIgnoreCase) ? plan.SceneVideoReferenceVideoPath : null);

    /// <summary>
    /// With inheritSceneVideoSource every scene is sent as "Same as project", so the plan-level
    /// source decides; otherwise the scene's own source is sent, with only the id or path that
    /// source uses.
    /// </summary>
    private static RemoteGenerationScene BuildRemoteGenerationScene(AiProjectScenePlanViewModel scene, bool inheritSceneVideoSource)
    {
        var source = inheritSceneVideoSource
            ? "Same as project"
            : AiProjectVideoSourceOptions.Normalize(scene.VideoSource, true);
        // Messages are sent with their ids, so a plan applied back through
        // ApplyRemoteGenerationPlan keeps the same message ids.
        return new RemoteGenerationScene(
            scene.Id,
            scene.Number,
            scene.Title,
            scene.Description,
            scene.VideoPrompt,
            scene.DurationSeconds,
            scene.Messages.Select(message => new RemoteGenerationMessage(message.Id, message.Text)).ToList(),
            source,
            source.Equals("Catalog", StringComparison.OrdinalIgnoreCase) ? scene.VideoCatalogId : null,
            source.Equals("Custom image", StringComparison.OrdinalIgnoreCase) ? scene.VideoReferenceImagePath : null,
            source.Equals("Video extension", StringComparison.OrdinalIgnoreCase) ? scene.VideoReferenceVideoPath : null);
    }

    /// <summary>
    /// Builds a fresh plan from a remote payload and only installs it once at least one scene
    /// exists. If the payload has a plan-level SceneVideoSource, it is used directly and each scene
    /// keeps its own normalized source, which may be "Same as project". Without one, a common
    /// source is inferred from the scenes; when inference succeeds the plan takes it and every
    /// scene inherits.
    /// </summary>
    private void ApplyRemoteGenerationPlan(RemoteGenerationPlan source, DesktopGenerationRequest request)
    {
        // Missing social copy or cover blocks become empty records, so the member reads in the
        // initializer never dereference null.
        var socialCopy = source.SocialCopy ?? new RemoteGenerationSocialCopy("", "");
        var cover = source.Cover ?? new RemoteGenerationCover("", "", "", "", "", "", "", "");
        // Only the first AiProjectCatalogCandidateSearchStep scenes are used; the rest of the
        // payload's scenes are dropped.
        var candidateScenes = (source.Scenes ?? []).Take(AiProjectCatalogCandidateSearchStep).ToList();
        var hasSceneVideoSource = !string.IsNullOrWhiteSpace(source.SceneVideoSource);
        var commonSceneSource = AiProjectVideoSourceOptions.Normalize(source.SceneVideoSource, allowSameAsProject: false);
        var candidateSources = candidateScenes
            .Select(scene => AiProjectVideoSourceOptions.Normalize(scene.VideoSource, allowSameAsProject: false))
            .ToList();
        // With no scenes the inferred source defaults to "AI generation", but inference still
        // fails because the uniform check below needs at least one scene.
        var inferredCommonSceneSource = candidateSources.FirstOrDefault() ?? "AI generation";
        // Uniform means every scene normalizes to the same source as the first scene, compared
        // without regard to case.
        var hasUniformLegacySources = candidateSources.Count > 0 && candidateSources.All(sourceValue => sourceValue.Equals(inferredCommonSceneSource, StringComparison.OrdinalIgnoreCase));
        // Catalog ids are trimmed, blanks become null, and duplicates are merged ignoring case.
        // For example, "a", "A " and " a" collapse to one id, "a". By contrast "a" plus a blank id
        // gives {"a", null}, two values, which blocks inference.
        var legacyCatalogIds = hasUniformLegacySources && inferredCommonSceneSource.Equals("Catalog", StringComparison.OrdinalIgnoreCase)
            ? candidateScenes.Select(scene => string.IsNullOrWhiteSpace(scene.VideoCatalogId) ? null : scene.VideoCatalogId.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : [];
        // For image and video paths a blank becomes "", which counts as its own distinct value
        // just like null does for catalog ids.
        var legacyImagePaths = hasUniformLegacySources && inferredCommonSceneSource.Equals("Custom image", StringComparison.OrdinalIgnoreCase)
            ? candidateScenes.Select(scene => scene.VideoReferenceImagePath?.Trim() ?? "").Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : [];
        var legacyVideoPaths = hasUniformLegacySources && inferredCommonSceneSource.Equals("Video extension", StringComparison.OrdinalIgnoreCase)
            ? candidateScenes.Select(scene => scene.VideoReferenceVideoPath?.Trim() ?? "").Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : [];
        // Inference succeeds only when the sources are uniform and, for a source that uses a
        // reference, every scene carries the same one (or all carry none).
        var inferredCommonSource = hasUniformLegacySources
            && (!inferredCommonSceneSource.Equals("Catalog", StringComparison.OrdinalIgnoreCase) || legacyCatalogIds.Count <= 1)
            && (!inferredCommonSceneSource.Equals("Custom image", StringComparison.OrdinalIgnoreCase) || legacyImagePaths.Count <= 1)
            && (!inferredCommonSceneSource.Equals("Video extension", StringComparison.OrdinalIgnoreCase) || legacyVideoPaths.Count <= 1);

        // A blank id gets a new GUID, and colours fall back to fixed hex defaults. A catalog
        // source inferred from scenes that all lack an id yields one null entry, so the plan's
        // catalog id stays null.
        var plan = new AiProjectCompositionPlanViewModel
        {
            Id = string.IsNullOrWhiteSpace(source.Id) ? Guid.NewGuid().ToString("N") : source.Id,
            SourcePrompt = CompactAiProjectText(source.Prompt, request.Brief),
            GeneralPlan = CompactAiProjectText(source.GeneralPlan, "A concise AI-generated video plan."),
            VideoApproach = CompactAiProjectText(source.VideoApproach, "Use focused scenes with clear visual storytelling."),
            InstrumentalMusicPrompt = CompactAiProjectText(source.InstrumentalMusicPrompt, "Instrumental music for: " + request.Brief),
            TikTokSocialCopy = CompactAiProjectText(socialCopy.TikTok, BuildDefaultTikTokSocialCopy(Project.Name)),
            FacebookSocialCopy = CompactAiProjectText(socialCopy.Facebook, BuildDefaultFacebookSocialCopy(Project.Name)),
            CoverImagePrompt = CompactAiProjectText(cover.ImagePrompt, BuildAiProjectFallbackCoverImagePrompt(request.Brief)),
            CoverHeadline = CompactAiProjectText(cover.Headline, "Your story starts here"),
            CoverSupportingText = NormalizeAiProjectCoverSupportingText(CompactAiProjectText(cover.SupportingText, "Start here")),
            CoverPrimaryTextColor = NormalizeAiProjectCoverColor(cover.PrimaryTextColor, "#FFFFFF"),
            CoverAccentTextColor = NormalizeAiProjectCoverColor(cover.AccentTextColor, "#FFD21F"),
            CoverOutlineColor = NormalizeAiProjectCoverColor(cover.OutlineColor, "#000000"),
            CoverBackplateColor = NormalizeAiProjectCoverColor(cover.BackplateColor, "#0B4A2D"),
            CoverSupportingTextColor = NormalizeAiProjectCoverColor(cover.SupportingTextColor, "#0B321F"),
            SceneVideoSource = hasSceneVideoSource ? commonSceneSource : inferredCommonSource ? inferredCommonSceneSource : "AI generation",
            SceneVideoCatalogId = hasSceneVideoSource
                ? commonSceneSource.Equals("Catalog", StringComparison.OrdinalIgnoreCase) ? source.SceneVideoCatalogId : null
                : inferredCommonSource && inferredCommonSceneSource.Equals("Catalog", StringComparison.OrdinalIgnoreCase) && legacyCatalogIds.Count == 1
                    ? legacyCatalogIds[0]
                    : null,
            SceneVideoReferenceImagePath = hasSceneVideoSource && commonSceneSource.Equals("Custom image", StringComparison.OrdinalIgnoreCase)
                ? source.SceneVideoReferenceImagePath ?? ""
                : inferredCommonSource && inferredCommonSceneSource.Equals("Custom image", StringComparison.OrdinalIgnoreCase) && legacyImagePaths.Count == 1
                    ? legacyImagePaths[0]
                    : "",
            SceneVideoReferenceVideoPath = hasSceneVideoSource && commonSceneSource.Equals("Video extension", StringComparison.OrdinalIgnoreCase)
                ? source.SceneVideoReferenceVideoPath ?? ""
                : inferredCommonSource && inferredCommonSceneSource.Equals("Video extension", StringComparison.OrdinalIgnoreCase) && legacyVideoPaths.Count == 1
                    ? legacyVideoPaths[0]
                    : ""
        };

        // AiProjectPlan is not replaced until later in this method, so the path here still comes
        // first from the plan being replaced.
        plan.FinalVideoPath = IsRemoteDesktopFinalVideoRequested(request) ? GetLastAiProjectFinalVideoPath() : "";
        EnsureAiProjectPlanHasVoiceDefaults(plan, AiProjectAudioModelId);

        // Scenes are renumbered from 1 in payload order; incoming scene numbers are not read.
        foreach (var (scene, index) in candidateScenes.Select((scene, index) => (scene, index)))
        {
            // Three cases: with a plan-level source the scene may keep "Same as project"; after
            // successful inference every scene inherits; otherwise each scene keeps its own
            // concrete source.
            var sceneSource = hasSceneVideoSource
                ? AiProjectVideoSourceOptions.Normalize(scene.VideoSource, allowSameAsProject: true)
                : inferredCommonSource
                    ? "Same as project"
                    : AiProjectVideoSourceOptions.Normalize(scene.VideoSource, allowSameAsProject: false);
            var sceneViewModel = new AiProjectScenePlanViewModel
            {
                Id = string.IsNullOrWhiteSpace(scene.Id) ? Guid.NewGuid().ToString("N") : scene.Id,
                Number = index + 1,
                Title = CompactAiProjectText(scene.Title, $"Scene {index + 1}"),
                Description = CompactAiProjectText(scene.Description, "Advance the story with one clear visual beat."),
                VideoPrompt = CompactAiProjectText(scene.VideoPrompt, scene.Description),
                DurationSeconds = NormalizeAiProjectDuration(scene.DurationSeconds),
                VideoSource = sceneSource,
                VideoCatalogId = sceneSource.Equals("Catalog", StringComparison.OrdinalIgnoreCase) ? scene.VideoCatalogId : null,
                VideoReferenceImagePath = sceneSource.Equals("Custom image", StringComparison.OrdinalIgnoreCase) ? scene.VideoReferenceImagePath ?? "" : "",
                VideoReferenceVideoPath = sceneSource.Equals("Video extension", StringComparison.OrdinalIgnoreCase) ? scene.VideoReferenceVideoPath ?? "" : ""
            };
            // At most four messages are read and blank ones are then skipped, so blanks use up the
            // limit. For example, ["", a, b, c, d] yields a, b and c.
            foreach (var message in (scene.Messages ?? []).Take(4))
            {
                if (!string.IsNullOrWhiteSpace(message.Text))
                {
                    sceneViewModel.Messages.Add(new AiProjectMessagePlanViewModel(message.Text)
                    {
                        Id = string.IsNullOrWhiteSpace(message.Id) ? Guid.NewGuid().ToString("N") : message.Id
                    });
                }
            }
            // A scene whose messages were all blank or absent gets its description as its one
            // message, so every scene has at least one message.
            if (sceneViewModel.Messages.Count == 0)
            {
                sceneViewModel.Messages.Add(new AiProjectMessagePlanViewModel(sceneViewModel.Description));
            }
            plan.Scenes.Add(sceneViewModel);
        }

        if (plan.Scenes.Count == 0)
        {
            // This is reached only when the payload had no scenes, since each remaining scene
            // produces one. Because it throws before AiProjectPlan is assigned, the previous plan
            // stays in place.
            throw new InvalidOperationException("The approved Portal plan does not contain any usable scenes.");
        }

        // The new plan is installed before voice numbering and voice options are refreshed, and it
        // is persisted last once it is complete.
        AiProjectPlan = plan;
        RefreshAiProjectVoiceNumbers(plan);
        RefreshAiProjectSceneVoiceOptions();
        PersistAiProjectComposition();
    }

    /// <summary>
    /// Copies every field into a new reference object, so later changes to the copy leave the
    /// source untouched; a field added to the reference type must also be added here to be carried
    /// over.
    /// </summary>
    private static AiProjectGeneratedMediaReference CloneAiProjectMediaReference(AiProjectGeneratedMediaReference source)
        => new()
        {
            JobId = source.JobId,
            Label = source.Label,
            Status = source.Status,
            Detail = source.Detail,
            AssetId = source.AssetId,
            LayerId = source.LayerId,
            TimelineTrackId = source.TimelineTrackId,
            TimelineClipId = source.TimelineClipId,
            AudioClipId = source.AudioClipId,
            VoiceoverSegmentId = source.VoiceoverSegmentId,
            CaptionDocumentId = source.CaptionDocumentId,
            CaptionSegmentId = source.CaptionSegmentId,
            CaptionLayerId = source.CaptionLayerId,
            CaptionTimelineClipId = source.CaptionTimelineClipId
        };

    /// <summary>
    /// Clears placement ids on every job's reference but keeps job, label, status, detail and asset
    /// ids; the plan's generation state is then refreshed to match.
    /// </summary>
    private void ClearAiProjectTimelinePlacements(AiProjectCompositionPlanViewModel plan)
    {
        foreach (var job in plan.AllJobs)
        {
            ClearAiProjectTimelinePlacement(job.Reference);
        }
        plan.RefreshGenerationState();
    }

    /// <summary>
    /// Collects the ids of all project layers, tracks, visual clips, audio clips, voiceover
    /// segments, caption documents and caption segments into case-insensitive sets. If any one
    /// non-blank id on a reference is missing from its set, every placement id on that reference is
    /// cleared. For example, a reference whose LayerId exists but whose AudioClipId does not loses
    /// all nine ids. It returns true when any reference had a placement cleared, and it does not
    /// refresh generation state itself.
    /// </summary>
    private bool ReconcileAiProjectTimelinePlacements(AiProjectCompositionPlanViewModel plan)
    {
        var layerIds = Project.Scenes.SelectMany(scene => scene.Layers).Select(layer => layer.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var trackIds = Project.TimelineTracks.Select(track => track.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var visualClipIds = Project.TimelineTracks.SelectMany(track => track.Clips).Select(clip => clip.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var audioClipIds = Project.AudioClips.Select(clip => clip.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var voiceoverSegmentIds = Project.VoiceoverSegments.Select(segment => segment.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var captionDocumentIds = Project.Captions.Select(document => document.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var captionSegmentIds = Project.Captions.SelectMany(document => document.Segments).Select(segment => segment.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var changed = false;

        foreach (var job in plan.AllJobs)
        {
            var reference = job.Reference;
            if (IsMissingAiProjectReference(reference.LayerId, layerIds)
                || IsMissingAiProjectReference(reference.TimelineTrackId, trackIds)
                || IsMissingAiProjectReference(reference.TimelineClipId, visualClipIds)
                || IsMissingAiProjectReference(reference.AudioClipId, audioClipIds)
                || IsMissingAiProjectReference(reference.VoiceoverSegmentId, voiceoverSegmentIds)
                || IsMissingAiProjectReference(reference.CaptionDocumentId, captionDocumentIds)
                || IsMissingAiProjectReference(reference.CaptionSegmentId, captionSegmentIds)
                || IsMissingAiProjectReference(reference.CaptionLayerId, layerIds)
                || IsMissingAiProjectReference(reference.CaptionTimelineClipId, visualClipIds))
            {
                changed |= ClearAiProjectTimelinePlacement(reference);
            }
        }

        return changed;
    }

    /// <summary>
    /// A blank id is never reported as missing. Contains uses the sets' OrdinalIgnoreCase comparer,
    /// so ids that differ only in case count as present.
    /// </summary>
    private static bool IsMissingAiProjectReference(string? id, IReadOnlySet<string> validIds)
        => !string.IsNullOrWhiteSpace(id) && !validIds.Contains(id);

    private static bool ClearAiProjectTimelinePlacement(AiProjectGeneratedMediaReference reference)
    {
        // Records whether any placement id was set before clearing, so a reference that was
        // already empty reports no change.
        var hadPlacement = !string.IsNullOrWhiteSpace(reference.LayerId)
            || !string.IsNullOrWhiteSpace(reference.TimelineTrackId)
            || !string.IsNullOrWhiteSpace(reference.TimelineClipId)
            || !string.IsNullOrWhiteSpace(reference.AudioClipId)
            || !string.IsNullOrWhiteSpace(reference.VoiceoverSegmentId)
            || !string.IsNullOrWhiteSpace(reference.CaptionDocumentId)
            || !string.IsNullOrWhiteSpace(reference.CaptionSegmentId)
            || !string.IsNullOrWhiteSpace(reference.CaptionLayerId)
            || !string.IsNullOrWhiteSpace(reference.CaptionTimelineClipId);
        reference.LayerId = null;
        reference.TimelineTrackId = null;
        reference.TimelineClipId = null;
        reference.AudioClipId = null;
        reference.VoiceoverSegmentId = null;
        reference.CaptionDocumentId = null;
        reference.CaptionSegmentId = null;
        reference.CaptionLayerId = null;
        reference.CaptionTimelineClipId = null;
        return hadPlacement;
    }
}
