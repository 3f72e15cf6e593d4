/*
 * Carries out jobs sent from Rentator Portal: publishing a rendered video as a TikTok draft,
 * generating or regenerating the media for a plan, and preparing ranked catalog candidates for one
 * scene. Each public entry point checks cancellation, calls ConfigureRemoteGenerationRequest, and
 * then works on the shared AiProjectPlan, which helpers fill from an AI-generated or approved plan
 * and from Portal media descriptors. Descriptors are matched to plan jobs by kind and id. The
 * upload list then drops media the Portal already holds as Ready, unless that media is being
 * regenerated. Progress is reported as phase names with percentages that climb toward 100.
 */
using System.Text.Json;

using Rentator.App.Services;

using Rentator.Core.Studio;

using Rentator.App.Infrastructure;

using Rentator.Persistence.Projects;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Finds the rendered MP4 on disk, or downloads it from the Portal, then uploads it as a TikTok
    /// draft. The publish outcome is returned together with the request's publish copy text.
    /// </summary>
    public async Task<RemoteTikTokDraftPublishExecutionResult> ExecuteRemoteTikTokDraftPublishAsync(
        Guid jobId,
        DesktopGenerationRequest request,
        IProgress<RemoteGenerationExecutionProgress>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ConfigureRemoteGenerationRequest(jobId, request);
        // The result job id takes precedence over the media job id. If both are null, this throws
        // before any progress is reported.
        var sourceJobId = request.SourceResultJobId
            ?? request.SourceMediaJobId
            ?? throw new InvalidOperationException("Choose a rendered video before publishing to TikTok.");

        progress?.Report(new RemoteGenerationExecutionProgress(
            "Uploading",
            5,
            "Desktop is locating the rendered MP4."));
        var videoPath = FindRemoteGenerationOutputPath(sourceJobId, request.Title);
        // A blank path or a missing file both lead to a Portal download, and that download needs a
        // connected portal service.
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
        {
            if (_portalAuthService is null)
            {
                throw new InvalidOperationException("Rentator Desktop is not connected to Rentator Portal.");
            }

            progress?.Report(new RemoteGenerationExecutionProgress(
                "Uploading",
                8,
                "Downloading the rendered MP4 from Rentator Portal."));
            // Downloads for publishing go into a RemotePublish folder inside the current project
            // folder.
            var downloadFolder = Path.Combine(ProjectFolder, "RemotePublish");
            videoPath = await _portalAuthService.DownloadGenerationResultAsync(
                sourceJobId,
                downloadFolder,
                cancellationToken);
        }
        // Checked again so that a path returned by the download is verified before the upload
        // starts.
        if (!File.Exists(videoPath))
        {
            throw new FileNotFoundException("The rendered MP4 could not be found.", videoPath);
        }

        var uploadProgress = new Progress<TikTokPublishProgress>(update =>
        {
            // Maps the upload fraction onto 10–96 percent. For example, 0.5 gives 10 + 0.5 × 86 =
            // 53, and an out-of-range 1.3 is clamped to 1, giving 96.
            var mapped = 10m + (decimal)Math.Clamp(update.Progress, 0d, 1d) * 86m;
            progress?.Report(new RemoteGenerationExecutionProgress(
                "Uploading",
                mapped,
                update.Status));
        });
        var result = await _tikTokPublishing.UploadVideoDraftAsync(
            videoPath,
            uploadProgress,
            cancellationToken);
        // The final 100 percent report carries the service's result message.
        progress?.Report(new RemoteGenerationExecutionProgress(
            "Uploading",
            100,
            result.Message));
        return new RemoteTikTokDraftPublishExecutionResult(
            result.PublishId,
            result.Status,
            result.FailReason,
            result.Message,
            request.PublishCopyText);
    }

    /// <summary>
    /// Builds or loads the plan, generates whatever media is requested, and returns the plan with
    /// the media files to upload. requestedAssetIds has three meanings: null means generate
    /// everything, a non-empty set means regenerate only those ids, and an empty set means generate
    /// nothing and only report the existing package.
    /// </summary>
    public async Task<RemoteGenerationMediaExecutionResult> ExecuteRemoteMediaGenerationAsync(
        Guid jobId,
        DesktopGenerationRequest request,
        IProgress<RemoteGenerationExecutionProgress>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ConfigureRemoteGenerationRequest(jobId, request);

        if (request.Plan is null)
        {
            progress?.Report(new RemoteGenerationExecutionProgress(
                "Planning",
                8,
                "AI is preparing the project plan."));
            await GenerateAiProjectPlanAsync();
            // The plan call receives no token, so cancellation is checked again as soon as it
            // returns.
            cancellationToken.ThrowIfCancellationRequested();
            ApplyRemoteRequestedSceneVideoSource(request);
        }
        else
        {
            progress?.Report(new RemoteGenerationExecutionProgress(
                "Planning",
                8,
                "Loading the approved Portal plan."));
            ApplyRemoteGenerationPlan(request.Plan, request);
        }

        var plan = AiProjectPlan;
        // Both branches must leave a plan with at least one scene. The current StatusMessage is
        // appended to the error text.
        if (plan is null || plan.Scenes.Count == 0)
        {
            throw new InvalidOperationException(
                "Remote plan generation failed. " + StatusMessage);
        }

        // A missing or empty regenerate list becomes null ("everything"). Ids are then compared
        // ignoring case.
        IReadOnlySet<string>? requestedAssetIds = request.RegenerateAssetIds is { Count: > 0 } regeneratedAssetIds
            ? regeneratedAssetIds.ToHashSet(StringComparer.OrdinalIgnoreCase)
            : null;

        // With an existing media package, the set is forced non-null, empty if nothing is being
        // regenerated. Retained job states are copied in, and the requested ids are left for
        // regeneration.
        if (request.SourceMediaJobId is Guid &&
            request.Media is not null)
        {
            requestedAssetIds ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            progress?.Report(new RemoteGenerationExecutionProgress(
                "GeneratingAssets",
                24,
                "Loading the current media package."));
            LoadRemoteGenerationMediaState(request, requestedAssetIds);
        }

        // Example: with Media and SourceMediaJobId set and no regenerate ids, the set is empty, so
        // generation is skipped. If SourceMediaJobId is null, the set stays null and everything is
        // generated.
        if (request.Media is null || requestedAssetIds is null || requestedAssetIds.Count > 0)
        {
            progress?.Report(new RemoteGenerationExecutionProgress(
                "GeneratingAssets",
                28,
                requestedAssetIds is null
                    ? $"Generating media for {plan.Scenes.Count} scene(s)."
                    : $"Regenerating {requestedAssetIds.Count} selected media asset(s)."));
            await StartAiProjectMediaGenerationAsync(progress, requestedAssetIds);
            cancellationToken.ThrowIfCancellationRequested();
        }

        // Job states are refreshed before the file list is read from them.
        plan.RefreshGenerationState();
        // Passing the set lets retained Ready assets be left out of the upload list.
        var mediaFiles = BuildRemoteGenerationMediaFiles(
            plan,
            request,
            ProjectFolder,
            requestedAssetIds);
        progress?.Report(new RemoteGenerationExecutionProgress(
            "Uploading",
            78,
            $"Preparing {mediaFiles.Count(item => item.LocalPath is not null)} media file(s) for review."));
        // The second argument is true only when this call generated the plan itself, not when it
        // was supplied by the Portal.
        return new RemoteGenerationMediaExecutionResult(
            BuildRemoteGenerationPlan(plan, request.Plan is null),
            mediaFiles);
    }

    /// <summary>
    /// Finds catalog segments matching one scene of the approved plan and prepares up to
    /// AiProjectCatalogCandidateBatchSize video candidates from them. A match that fails is skipped
    /// and the next match is tried. Source videos downloaded along the way are deleted at the end.
    /// </summary>
    public async Task<RemoteGenerationMediaExecutionResult> ExecuteRemoteCatalogCandidateGenerationAsync(
        Guid jobId,
        DesktopGenerationRequest request,
        IProgress<RemoteGenerationExecutionProgress>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ConfigureRemoteGenerationRequest(jobId, request);
        if (request.Plan is null ||
            string.IsNullOrWhiteSpace(request.CatalogCandidateSceneId))
        {
            throw new InvalidOperationException("A catalog scene and approved plan are required.");
        }

        ApplyRemoteGenerationPlan(request.Plan, request);
        var plan = AiProjectPlan ?? throw new InvalidOperationException(
            "The approved Portal plan could not be loaded.");
        var scene = plan.Scenes.FirstOrDefault(item =>
                       item.Id.Equals(request.CatalogCandidateSceneId, StringComparison.OrdinalIgnoreCase)) ??
                   throw new InvalidOperationException("The selected catalog scene is no longer available.");
        var catalog = ResolveAiProjectSceneCatalog(plan, scene) ??
                      throw new InvalidOperationException(
                          "The selected media catalog is unavailable on this Desktop node.");

        progress?.Report(new RemoteGenerationExecutionProgress(
            "GeneratingAssets",
            12m,
            $"Searching {catalog.DisplayName} for the best matching segments."));
        // The search query is built from the scene's video prompt and its normalized duration.
        var searchIntent = await BuildCatalogPromptSearchQueryAsync(
            scene.VideoPrompt,
            NormalizeAiProjectDuration(scene.DurationSeconds));
        var matches = FindBestCatalogMoments(
            catalog,
            searchIntent,
            AiProjectCatalogCandidateSearchStep);
        var mediaFiles = new List<RemoteGenerationMediaFile>();
        var sourceCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var downloadedSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var match in matches)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only successful candidates count toward the batch size, so later matches can
                // fill in for failed ones.
                if (mediaFiles.Count >= AiProjectCatalogCandidateBatchSize)
                {
                    break;
                }

                // The option number comes from the success count. If match 1 succeeds and match 2
                // fails, match 3 becomes option 2.
                var optionNumber = mediaFiles.Count + 1;
                var asset = AddCatalogVideoPlaceholder(scene, catalog);
                asset.Name = $"{scene.Title} option {optionNumber}";
                try
                {
                    // Progress is 24 + option × 16, which gives 40, 56 and 72 for options 1 to 3.
                    progress?.Report(new RemoteGenerationExecutionProgress(
                        "GeneratingAssets",
                        24 + optionNumber * 16,
                        $"Preparing catalog option {optionNumber} of 3 from {match.VideoName}."));
                    // Matches from the same source video share one key, so each source is resolved
                    // or downloaded once per call.
                    var sourceKey = string.Join(
                        '|',
                        match.VideoRelativePath,
                        match.VideoId,
                        match.PublicUrl);
                    if (!sourceCache.TryGetValue(sourceKey, out var sourcePath))
                    {
                        // A locally resolvable catalog file is tried first. Only downloaded files
                        // are recorded for deletion in the finally block.
                        sourcePath = ResolveCatalogSourceVideoPath(catalog, match);
                        if (string.IsNullOrWhiteSpace(sourcePath))
                        {
                            sourcePath = await DownloadCatalogSourceVideoAsync(match);
                            downloadedSources.Add(sourcePath);
                        }
                        sourceCache[sourceKey] = sourcePath;
                    }

                    await PrepareCatalogVideoAssetAsync(asset, scene, catalog, match, sourcePath);
                    // The prepared asset must resolve to an existing file, either its source path
                    // or a path inside the project folder.
                    var path = ResolveRemoteGenerationMediaPath(asset, ProjectFolder) ??
                               throw new IOException("The prepared catalog candidate is no longer available.");
                    // A score of 0.834 becomes 83.4, which is shown as "83%". Scores outside 0–1
                    // are clamped first.
                    var confidence = Math.Clamp(match.Score, 0d, 1d) * 100d;
                    var detail = string.IsNullOrWhiteSpace(match.Summary)
                        ? $"{match.VideoName}, {match.StartSec:0.##}-{match.EndSec:0.##}s, {confidence:0}% match."
                        : $"{match.VideoName}, {match.StartSec:0.##}-{match.EndSec:0.##}s, {confidence:0}% match. {match.Summary}";
                    var descriptor = new DesktopGenerationMediaAsset(
                        $"catalog-candidate:{scene.Id}:{optionNumber}",
                        "CatalogCandidate",
                        $"Option {optionNumber}",
                        scene.VideoPrompt,
                        "Ready",
                        detail,
                        scene.Id,
                        null,
                        Source: "Catalog",
                        CatalogId: catalog.Id,
                        FileName: Path.GetFileName(path),
                        ContentType: GetRemoteGenerationContentType(path),
                        Bytes: new FileInfo(path).Length,
                        CandidateRank: optionNumber,
                        CandidateScore: match.Score,
                        CandidateStartSeconds: match.StartSec,
                        CandidateEndSeconds: match.EndSec,
                        CandidateVideoName: match.VideoName);
                    mediaFiles.Add(new RemoteGenerationMediaFile(descriptor, path));
                }
                catch (Exception exception) when (
                    exception is DesktopPortalAuthException or
                        IOException or
                        JsonException or
                        InvalidOperationException or
                        HttpRequestException or
                        TaskCanceledException)
                {
                    // Only the listed exception types are absorbed here. Any other exception
                    // escapes the loop after the finally block has run. A failed placeholder is
                    // removed from the project, and the shortened error is kept in its metadata.
                    Project.MediaAssets.Remove(asset);
                    asset.Metadata[CatalogVideoErrorMetadataKey] =
                        CompactMessage(exception.Message);
                }
            }
        }
        finally
        {
            // Only downloaded sources are deleted. Files found in a local catalog are left in
            // place.
            foreach (var temporaryPath in downloadedSources)
            {
                DeleteTemporaryFile(temporaryPath);
            }
        }

        // If every match failed, or there were no matches at all, the call fails.
        if (mediaFiles.Count == 0)
        {
            throw new InvalidOperationException("No usable catalog segments could be prepared for this scene.");
        }

        progress?.Report(new RemoteGenerationExecutionProgress(
            "Uploading",
            78,
            $"Preparing {mediaFiles.Count} catalog candidate(s) for review."));
        return new RemoteGenerationMediaExecutionResult(
            BuildRemoteGenerationPlan(plan, false),
            mediaFiles);
    }

    /// <summary>
    /// Returns readable names of requested media that is not yet Ready, and an empty list means
    /// everything requested is complete. Scenes whose video source is Custom are exempt, and music
    /// counts as done when any single track is ready.
    /// </summary>
    private static IReadOnlyList<string> FindIncompleteRemoteGenerationMedia(
        AiProjectCompositionPlanViewModel plan,
        DesktopGenerationRequest request)
    {
        var missing = new List<string>();
        if (request.GenerateVideos)
        {
            missing.AddRange(plan.Scenes
                .Where(scene => !ResolveAiProjectSceneVideoSource(plan, scene)
                                    .Equals("Custom", StringComparison.OrdinalIgnoreCase) &&
                                !scene.VideoJob.IsReady)
                .Select(scene => "Video: " + scene.Title));
        }
        if (request.GenerateAudio)
        {
            missing.AddRange(plan.Scenes
                .SelectMany(scene => scene.Messages
                    .Where(message => !message.AudioJob.IsReady)
                    .Select(message => "Narration: " + scene.Title + " / " + message.Text)));
        }
        if (request.GenerateMusic)
        {
            if (!plan.MusicJobs.Any(job => job.IsReady))
            {
                missing.Add("Music");
            }
        }
        if (request.GenerateCoverImage && !plan.CoverImageJob.IsReady)
        {
            missing.Add("Cover image");
        }

        return missing;
    }

    /// <summary>
    /// Downloads each Ready descriptor from the approved Portal package, imports it into the
    /// project's media library, and attaches it to the matching plan job. Descriptors in
    /// excludedAssetIds are skipped completely, so their jobs keep their current state.
    /// </summary>
    private async Task ImportRemoteGenerationMediaAsync(
        DesktopGenerationRequest request,
        IReadOnlySet<string>? excludedAssetIds,
        CancellationToken cancellationToken)
    {
        var plan = AiProjectPlan ??
                   throw new InvalidOperationException("A generation plan is required before importing media.");
        if (_portalAuthService is null ||
            request.SourceMediaJobId is not Guid sourceJobId ||
            request.Media is null)
        {
            throw new InvalidOperationException("The approved Portal media package is unavailable.");
        }
        // Music jobs are recreated, one per Music descriptor, by ResolveRemoteGenerationMediaJob.
        // Clearing them first prevents duplicate tracks.
        plan.MusicJobs.Clear();
        // Each import gets its own folder named from a new GUID, and that folder is removed in the
        // finally block.
        var downloadFolder = Path.Combine(
            _preferencesService.AppDataRoot,
            "RemoteGeneration",
            "Downloads",
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(downloadFolder);
        try
        {
            foreach (var descriptor in request.Media)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (excludedAssetIds?.Contains(descriptor.Id) == true)
                {
                    continue;
                }
                var job = ResolveRemoteGenerationMediaJob(plan, descriptor);
                if (job is null)
                {
                    continue;
                }

                // Label, status and detail are copied even for media that is not Ready. Only Ready
                // descriptors with a file name are downloaded.
                job.Label = descriptor.Label;
                job.Status = descriptor.Status;
                job.Detail = descriptor.Detail ?? "Loaded from the approved Portal media package.";
                if (!descriptor.Status.Equals("Ready", StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(descriptor.FileName))
                {
                    continue;
                }

                var downloadPath = await _portalAuthService.DownloadGenerationAssetAsync(
                    sourceJobId,
                    descriptor.Id,
                    descriptor.FileName,
                    downloadFolder,
                    cancellationToken);
                // One file is imported, so exactly one asset is expected. A null result becomes an
                // IOException.
                var imported = (await _mediaLibrary.ImportAsync(
                    Project,
                    ProjectFolder,
                    [downloadPath],
                    cancellationToken: cancellationToken)).SingleOrDefault()
                    ?? throw new IOException($"The approved media asset {descriptor.Label} could not be imported.");
                imported.Name = descriptor.Label;
                // The remote tags are merged in, and duplicates are removed ignoring case.
                imported.Tags = imported.Tags
                    .Concat(["remote-generation", "portal-approved"])
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                imported.Metadata["rentator.remote.status"] = "ready";
                imported.Metadata["rentator.remote.assetId"] = descriptor.Id;
                job.Asset = imported;
                job.Status = "Ready";
                job.Detail = "Approved media loaded from Rentator Portal.";
            }
        }
        finally
        {
            // IO and access errors during cleanup are ignored so they cannot hide the import's own
            // result or exception.
            try
            {
                Directory.Delete(downloadFolder, recursive: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        // The first ready track becomes the selected music, or null if no track is ready.
        plan.SelectedMusicJobId = plan.MusicJobs.FirstOrDefault(job => job.IsReady)?.Id;
        plan.RefreshGenerationState();
    }

    /// <summary>
    /// Copies label, status and detail from retained descriptors onto plan jobs without downloading
    /// any file. Descriptors being regenerated are skipped.
    /// </summary>
    private void LoadRemoteGenerationMediaState(
        DesktopGenerationRequest request,
        IReadOnlySet<string> regeneratedAssetIds)
    {
        var plan = AiProjectPlan ??
                   throw new InvalidOperationException("A generation plan is required before loading media.");
        // With no media package, the method returns before music jobs are cleared, so existing
        // tracks are kept.
        if (request.Media is null)
        {
            return;
        }

        plan.MusicJobs.Clear();
        foreach (var descriptor in request.Media)
        {
            if (regeneratedAssetIds.Contains(descriptor.Id))
            {
                continue;
            }

            var job = ResolveRemoteGenerationMediaJob(plan, descriptor);
            if (job is null)
            {
                continue;
            }

            job.Label = descriptor.Label;
            job.Status = descriptor.Status;
            job.Detail = descriptor.Detail ?? "Retained from the current Rentator Portal media package.";
        }

        plan.SelectedMusicJobId = plan.MusicJobs.FirstOrDefault(job => job.IsReady)?.Id;
        plan.RefreshGenerationState();
    }

    /// <summary>
    /// Video descriptors map to a scene's video job by SceneId, Audio to a narration message by
    /// MessageId across all scenes, and Cover to the cover job. Music creates and adds a new job,
    /// and any other kind gives null. A null or unmatched id also gives null.
    /// </summary>
    private static AiProjectMediaJobViewModel? ResolveRemoteGenerationMediaJob(
        AiProjectCompositionPlanViewModel plan,
        DesktopGenerationMediaAsset descriptor)
    {
        if (descriptor.Kind.Equals("Video", StringComparison.OrdinalIgnoreCase))
        {
            return plan.Scenes.FirstOrDefault(scene => scene.Id.Equals(
                descriptor.SceneId,
                StringComparison.OrdinalIgnoreCase))?.VideoJob;
        }
        if (descriptor.Kind.Equals("Audio", StringComparison.OrdinalIgnoreCase))
        {
            return plan.Scenes.SelectMany(scene => scene.Messages)
                .FirstOrDefault(message => message.Id.Equals(
                    descriptor.MessageId,
                    StringComparison.OrdinalIgnoreCase))?
                .AudioJob;
        }
        if (descriptor.Kind.Equals("Cover", StringComparison.OrdinalIgnoreCase))
        {
            return plan.CoverImageJob;
        }
        if (!descriptor.Kind.Equals("Music", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The new track takes the descriptor's id. Only the first track added after a clear is
        // marked as selected for the project.
        var music = new AiProjectMediaJobViewModel(descriptor.Label)
        {
            Id = descriptor.Id,
            IsSelectedForProject = plan.MusicJobs.Count == 0
        };
        plan.MusicJobs.Add(music);
        return music;
    }

    /// <summary>
    /// Lists media in a fixed order: per scene a video and then one audio entry per message, then
    /// music tracks, then the cover, each only if its kind is requested. The ids video:{scene},
    /// audio:{message}, music:{n} and cover must match the ids in request.Media for retained
    /// entries to be recognised.
    /// </summary>
    private static IReadOnlyList<RemoteGenerationMediaFile> BuildRemoteGenerationMediaFiles(
        AiProjectCompositionPlanViewModel plan,
        DesktopGenerationRequest request,
        string projectFolder,
        IReadOnlySet<string>? regeneratedAssetIds = null)
    {
        var media = new List<RemoteGenerationMediaFile>();
        // ToDictionary throws if two descriptor ids differ only by case, so descriptor ids must be
        // unique under that comparison.
        var retainedMedia = (request.Media ?? []).ToDictionary(
            asset => asset.Id,
            StringComparer.OrdinalIgnoreCase);
        foreach (var scene in plan.Scenes)
        {
            if (request.GenerateVideos)
            {
                var source = ResolveAiProjectSceneVideoSource(plan, scene);
                // A catalog id is attached only when the scene's video comes from a catalog.
                AppendMediaIfNeeded(
                    CreateRemoteGenerationMediaFile(
                        "video:" + scene.Id,
                        "Video",
                        "Video: " + scene.Title,
                        scene.VideoPrompt,
                        scene.VideoJob,
                        scene.Id,
                        null,
                        source,
                        source.Equals(
                            "Catalog",
                            StringComparison.OrdinalIgnoreCase)
                            ? ResolveAiProjectSceneCatalogId(plan, scene)
                            : null,
                        projectFolder));
            }
            if (request.GenerateAudio)
            {
                foreach (var message in scene.Messages)
                {
                    AppendMediaIfNeeded(
                        CreateRemoteGenerationMediaFile(
                            "audio:" + message.Id,
                            "Audio",
                            "Narration: " + scene.Title,
                            message.Text,
                            message.AudioJob,
                            scene.Id,
                            message.Id,
                            "AI generation",
                            null,
                            projectFolder));
                }
            }
        }
        if (request.GenerateMusic)
        {
            // Music ids come from position and are 1-based, so the third track is "music:3".
            for (var index = 0; index < plan.MusicJobs.Count; index++)
            {
                var track = plan.MusicJobs[index];
                AppendMediaIfNeeded(
                    CreateRemoteGenerationMediaFile(
                        $"music:{index + 1}",
                        "Music",
                        track.Label,
                        plan.InstrumentalMusicPrompt,
                        track,
                        null,
                        null,
                        "AI generation",
                        null,
                        projectFolder));
            }
        }
        if (request.GenerateCoverImage)
        {
            AppendMediaIfNeeded(
                CreateRemoteGenerationMediaFile(
                    "cover",
                    "Cover",
                    "Cover image",
                    plan.CoverImagePrompt,
                    plan.CoverImageJob,
                    null,
                    null,
                    "AI generation",
                    null,
                    projectFolder));
        }
        return media;

        void AppendMediaIfNeeded(RemoteGenerationMediaFile file)
        {
            // An entry is left out only when a regenerate set exists, the id is not in it, and the
            // package already holds that id as Ready. Example: with the set {video:s2} and both s1
            // and s2 Ready, s1 is skipped and s2 is listed. With a null set, everything is listed.
            if (regeneratedAssetIds?.Contains(file.Asset.Id) == false &&
                retainedMedia.TryGetValue(file.Asset.Id, out var retainedAsset) &&
                string.Equals(
                    retainedAsset.Status,
                    "Ready",
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            media.Add(file);
        }
    }

    private static RemoteGenerationMediaFile CreateRemoteGenerationMediaFile(
        string id,
        string kind,
        string label,
        string prompt,
        AiProjectMediaJobViewModel job,
        string? sceneId,
        string? messageId,
        string source,
        string? catalogId,
        string projectFolder)
    {
        // A file path is looked up only for a ready job that has an asset.
        var path = job.IsReady && job.Asset is not null
            ? ResolveRemoteGenerationMediaPath(job.Asset, projectFolder)
            : null;
        var status = job.Status;
        var detail = job.Detail;
        // A job that is ready but whose file cannot be found is reported as Failed. File name,
        // content type and size are filled only when a path was found.
        if (job.IsReady && path is null)
        {
            status = "Failed";
            detail = "The generated media file is no longer available on the Desktop node.";
        }
        return new RemoteGenerationMediaFile(
            new DesktopGenerationMediaAsset(
                id,
                kind,
                label,
                prompt,
                status,
                detail,
                sceneId,
                messageId,
                source,
                catalogId,
                path is null ? null : Path.GetFileName(path),
                path is null ? null : GetRemoteGenerationContentType(path),
                path is null ? null : new FileInfo(path).Length),
            path);
    }

    /// <summary>
    /// Returns the asset's source path if that file exists. Otherwise it resolves the
    /// project-relative path under the project folder. The result must stay inside that folder and
    /// exist, and null is returned otherwise.
    /// </summary>
    private static string? ResolveRemoteGenerationMediaPath(
        MediaAsset asset,
        string projectFolder)
    {
        if (!string.IsNullOrWhiteSpace(asset.SourcePath) &&
            File.Exists(asset.SourcePath))
        {
            return asset.SourcePath;
        }
        if (string.IsNullOrWhiteSpace(asset.ProjectRelativePath) ||
            string.IsNullOrWhiteSpace(projectFolder))
        {
            return null;
        }
        try
        {
            // Trailing separators are trimmed so that appending one later gives exactly one. For
            // example, "C:\P\" becomes "C:\P", and the prefix checked is "C:\P\".
            var root = Path.GetFullPath(projectFolder).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            // Leading separators are stripped so Path.Combine keeps the root. A rooted second
            // argument would otherwise replace it.
            var relative = asset.ProjectRelativePath
                .Replace('/', Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var path = Path.GetFullPath(Path.Combine(root, relative));
            // For example, "media/a.mp4" resolves to C:\P\media\a.mp4 and is accepted. "../x.mp4"
            // resolves to C:\x.mp4, which lies outside the folder, so null is returned.
            return path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                   File.Exists(path)
                ? path
                : null;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The extension is lower-cased before matching. A missing or unknown extension maps to
    /// application/octet-stream.
    /// </summary>
    private static string GetRemoteGenerationContentType(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".mp4" => "video/mp4",
            ".webm" => "video/webm",
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".m4a" => "audio/mp4",
            ".aac" => "audio/aac",
            ".ogg" or ".opus" => "audio/ogg",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            _ => "application/octet-stream"
        };

    /// <summary>
    /// Produces the same id form as the video entries in BuildRemoteGenerationMediaFiles.
    /// </summary>
    private static string RemoteVideoAssetId(AiProjectScenePlanViewModel scene) =>
        "video:" + scene.Id;

    /// <summary>
    /// Produces the same id form as the narration entries in BuildRemoteGenerationMediaFiles.
    /// </summary>
    private static string RemoteAudioAssetId(AiProjectMessagePlanViewModel message) =>
        "audio:" + message.Id;
}
