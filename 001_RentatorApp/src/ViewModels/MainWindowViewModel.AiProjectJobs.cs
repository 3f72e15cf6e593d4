/*
 * Drives the AI project composer's media jobs (scene videos, narration audio, music and cover
 * image), the scene and message editors, reference-file pickers and the final step that moves
 * generated media into the project. Each retry or regenerate command checks that the plan is
 * editable and the job can be regenerated. It then prepares the job, attaches a freshly created
 * placeholder asset and starts TrackAiProjectJobAsync without awaiting it; the tracker records
 * success or failure on the job. Almost every mutation ends with RefreshGenerationState,
 * PersistAiProjectComposition and OnAiProjectCommandAvailabilityChanged, in that order, so plan
 * state, saved composition and command enablement stay in step. AiProjectPlan, the editing
 * scene/message fields and StatusMessage are the state these methods share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
/// <summary>
/// A job that is already ready keeps its status and detail; only jobs not yet ready are relabelled
/// as not requested for this run.
/// </summary>
private static void MarkAiProjectJobNotRequested(AiProjectMediaJobViewModel job)
{
    if (job.IsReady)
    {
        return;
    }

    job.Status = "Not requested";
    job.Detail = "Not selected for this media generation run.";
}

/// <summary>
/// Unlike MarkAiProjectJobNotRequested this ignores IsReady: the asset is dropped and the reference
/// is replaced by one carrying only the label, so the scene keeps no link to any earlier generated
/// video.
/// </summary>
private static void MarkAiProjectJobCustom(AiProjectMediaJobViewModel job)
{
    job.Asset = null;
    job.Reference = new AiProjectGeneratedMediaReference { Label = job.Label };
    job.Status = "Not requested";
    job.Detail = "Custom source selected. No video will be generated or imported for this scene.";
}

/// <summary>
/// Runs the items in sequential batches, each batch concurrently. For example 5 items with
/// batchSize 2 become [2, 2, 1], so there are three WhenAll rounds. A batchSize of 0 or less is
/// raised to 1, which makes the run fully sequential. If an operation throws, the exception
/// surfaces when its batch finishes, and later batches are not started.
/// </summary>
private async Task RunAiProjectBatchesAsync<T>(IReadOnlyCollection<T> items, int batchSize, Func<T, Task> operation)
{
    foreach (var batch in items.Chunk(Math.Max(1, batchSize)))
    {
        await Task.WhenAll(batch.Select(operation));
    }
}

/// <summary>
/// Turns the current job states into one progress report. With no progress sink there is nothing to
/// do.
/// </summary>
private static void ReportRemoteMediaProgress(IProgress<RemoteGenerationExecutionProgress> progress, IReadOnlyCollection<AiProjectMediaJobViewModel> videoJobs, IReadOnlyCollection<AiProjectMediaJobViewModel> audioJobs, IReadOnlyCollection<AiProjectMediaJobViewModel> musicJobs, IReadOnlyCollection<AiProjectMediaJobViewModel> coverImageJobs)
{
    if (progress is null)
    {
        return;
    }

    var parts = new List<string>();
    var totalJobs = 0;
    var terminalJobs = 0;
    // Empty groups are skipped entirely, so they add neither text nor jobs to the totals used for
    // the percentage.
    void AddGroup(string label, IReadOnlyCollection<AiProjectMediaJobViewModel> jobs)
    {
        if (jobs.Count == 0)
        {
            return;
        }

        var ready = jobs.Count(job => job.IsReady);
        // Ready comes from IsReady and failed from a case-insensitive "Failed" status, giving text
        // such as "Videos 2/4 (1 failed)".
        var failed = jobs.Count(job => job.Status.Equals("Failed", StringComparison.OrdinalIgnoreCase));
        terminalJobs += jobs.Count(job => job.IsTerminal);
        totalJobs += jobs.Count;
        parts.Add(failed == 0 ? $"{label} {ready}/{jobs.Count}" : $"{label} {ready}/{jobs.Count} ({failed} failed)");
    }

    AddGroup("Videos", videoJobs);
    AddGroup("Audio", audioJobs);
    AddGroup("Music", musicJobs);
    AddGroup("Cover", coverImageJobs);
    // Maps the terminal fraction onto the 28–76 band of the overall progress. For example 3 of 12
    // jobs terminal gives 28 + 48 × 3 / 12 = 40. With no jobs the report goes straight to 76, the
    // top of the band. Groups are joined with " · ".
    var percent = totalJobs == 0 ? 76m : 28m + (48m * terminalJobs / totalJobs);
    progress.Report(new RemoteGenerationExecutionProgress(
        "GeneratingAssets",
        Math.Clamp(percent, 28m, 76m),
        parts.Count == 0 ? "No provider media was requested." : string.Join(" · ", parts)));
}

/// <summary>
/// Wraps one job's operation. The job is marked Generating and progress is reported before
/// awaiting. Afterwards RefreshState recomputes the job from its asset, and a job still not
/// terminal counts as failed. Exceptions from the operation become a Failed status with a compacted
/// message. Callers discard the returned task, so this catch is where their errors are recorded.
/// The finally block refreshes, persists and re-queries commands on every outcome.
/// </summary>
private async Task TrackAiProjectJobAsync(AiProjectMediaJobViewModel job, Func<Task> operation, Action progressChanged = null)
{
    job.Status = "Generating";
    job.Detail = "Generating with the selected provider.";
    progressChanged?.Invoke();
    try
    {
        await operation();
        job.RefreshState();
        if (!job.IsTerminal)
        {
            job.Status = "Failed";
            job.Detail = "The provider completed without a usable media result.";
        }
    }
    catch (Exception ex)
    {
        job.Status = "Failed";
        job.Detail = CompactMediaGenerationError(ex.Message);
    }
    finally
    {
        AiProjectPlan?.RefreshGenerationState();
        PersistAiProjectComposition();
        OnAiProjectCommandAvailabilityChanged();
        progressChanged?.Invoke();
    }
}

/// <summary>
/// Same pattern as TrackAiProjectJobAsync, but one operation produces several music jobs. After
/// success each job is judged separately by its own RefreshState. An exception marks every job
/// Failed with the same message.
/// </summary>
private async Task TrackAiProjectMusicJobsAsync(IReadOnlyCollection<AiProjectMediaJobViewModel> jobs, Func<Task> operation, Action progressChanged = null)
{
    foreach (var job in jobs)
    {
        job.Status = "Generating";
        job.Detail = "Generating music.";
    }
    progressChanged?.Invoke();
    try
    {
        await operation();
        foreach (var job in jobs)
        {
            job.RefreshState();
            if (!job.IsTerminal)
            {
                job.Status = "Failed";
                job.Detail = "The provider completed without a usable music result.";
            }
        }
    }
    catch (Exception ex)
    {
        foreach (var job in jobs)
        {
            job.Status = "Failed";
            job.Detail = CompactMediaGenerationError(ex.Message);
        }
    }
    finally
    {
        AiProjectPlan?.RefreshGenerationState();
        PersistAiProjectComposition();
        OnAiProjectCommandAvailabilityChanged();
        progressChanged?.Invoke();
    }
}

/// <summary>
/// The editor opens only for a scene parameter and only while the plan is editable.
/// </summary>
private void OpenAiProjectSceneEditor(object parameter)
{
    if (parameter is not AiProjectScenePlanViewModel scene || !IsAiProjectPlanEditable)
    {
        return;
    }
    EditingAiProjectScene = scene;
    IsAiProjectSceneEditorOpen = true;
}

/// <summary>
/// Single selection by reference: the matching scene is flagged and every other scene is cleared. A
/// scene not in the plan leaves all scenes unselected.
/// </summary>
private void SelectAiProjectScene(object parameter)
{
    if (parameter is not AiProjectScenePlanViewModel scene || AiProjectPlan is null)
    {
        return;
    }

    foreach (var item in AiProjectPlan.Scenes)
    {
        item.IsNavigatorSelected = ReferenceEquals(item, scene);
    }
}

/// <summary>
/// Scene edits made while the editor was open are persisted when it closes.
/// </summary>
private void CloseAiProjectSceneEditor()
{
    IsAiProjectSceneEditorOpen = false;
    PersistAiProjectComposition();
}

/// <summary>
/// The new message starts with placeholder text. The message editor opens on it at once, with the
/// edit buffer pre-filled. Generation state is refreshed because the scene's message list changed.
/// </summary>
private void AddAiProjectMessage()
{
    if (EditingAiProjectScene is null || !IsAiProjectPlanEditable)
    {
        return;
    }

    var message = new AiProjectMessagePlanViewModel("New narration message");
    EditingAiProjectScene.Messages.Add(message);
    EditingAiProjectMessage = message;
    AiProjectMessageEditText = message.Text;
    IsAiProjectMessageEditorOpen = true;
    AiProjectPlan?.RefreshGenerationState();
    PersistAiProjectComposition();
    OnAiProjectCommandAvailabilityChanged();
    StatusMessage = $"Added a narration message to scene {EditingAiProjectScene.Number}.";
}

/// <summary>
/// Regeneration is blocked only while the status is Queued, Generating or Downloading, compared
/// case-insensitively. Any other status, Failed included, allows it.
/// </summary>
private static bool CanRegenerateAiProjectJob(AiProjectMediaJobViewModel job) =>
    !job.Status.Equals("Queued", StringComparison.OrdinalIgnoreCase)
        && !job.Status.Equals("Generating", StringComparison.OrdinalIgnoreCase)
        && !job.Status.Equals("Downloading", StringComparison.OrdinalIgnoreCase);

/// <summary>
/// The scene's video source picks the path. "Custom" only marks the job. "Catalog" uses a catalog
/// placeholder. Anything else goes to the Google Veo path, optionally with a reference image or
/// video. Without a plan the source defaults to "AI generation", which takes the Veo path.
/// </summary>
private void RetryAiProjectSceneVideo(object parameter)
{
    if (parameter is not AiProjectScenePlanViewModel scene || !IsAiProjectPlanEditable || !CanRegenerateAiProjectJob(scene.VideoJob))
    {
        return;
    }

    try
    {
        var source = AiProjectPlan is null ? "AI generation" : ResolveAiProjectSceneVideoSource(AiProjectPlan, scene);
        if (source.Equals("Custom", StringComparison.OrdinalIgnoreCase))
        {
            MarkAiProjectJobCustom(scene.VideoJob);
            OnAiProjectCommandAvailabilityChanged();
            return;
        }

        // The job is prepared before the catalog lookup, so a missing catalog still leaves a
        // prepared job that is then marked Failed.
        PrepareAiProjectJobForGeneration(scene.VideoJob, "Video: " + scene.Title);
        if (source.Equals("Catalog", StringComparison.OrdinalIgnoreCase))
        {
            var catalog = AiProjectPlan is null ? null : ResolveAiProjectSceneCatalog(AiProjectPlan, scene);
            if (catalog is null)
            {
                scene.VideoJob.Status = "Failed";
                scene.VideoJob.Detail = "Select a media catalog for this scene before generating media.";
                OnAiProjectCommandAvailabilityChanged();
                return;
            }

            // The placeholder asset is created synchronously and attached to the job before the
            // background work starts. RefreshState and the tracker then see an asset, and its name
            // is replaced with the scene-based name.
            var catalogAsset = AddCatalogVideoPlaceholder(scene, catalog);
            catalogAsset.Name = BuildAiProjectSceneVideoAssetName(scene);
            scene.VideoJob.Asset = catalogAsset;
            scene.VideoJob.RefreshState();
            _ = TrackAiProjectJobAsync(
                scene.VideoJob,
                () => GenerateCatalogVideoInBackgroundAsync(catalogAsset, scene, catalog));
        }
        else
        {
            // The aspect ratio and resolution come from the project canvas size.
            var canvasOptions = BuildGoogleVeoCanvasOptions(
                Project.Canvas.Width,
                Project.Canvas.Height,
                "");
            GoogleVeoReferenceImage referenceImage = null;
            GoogleVeoReferenceVideo referenceVideo = null;
            // A required reference that cannot be resolved throws InvalidOperationException. The
            // catch below turns it into a Failed job without starting generation.
            if (source.Equals("Custom image", StringComparison.OrdinalIgnoreCase))
            {
                referenceImage = ResolveGoogleVeoReferenceImage(
                    AiProjectPlan is null ? "" : ResolveAiProjectSceneVideoReferenceImagePath(AiProjectPlan, scene))
                    ?? throw new InvalidOperationException("Choose a reference image before generating this scene video.");
            }
            else if (source.Equals("Video extension", StringComparison.OrdinalIgnoreCase))
            {
                referenceVideo = ResolveGoogleVeoReferenceVideo(
                    AiProjectPlan is null ? "" : ResolveAiProjectSceneVideoReferenceVideoPath(AiProjectPlan, scene))
                    ?? throw new InvalidOperationException("Choose a reference video before generating this scene video.");
            }
            // The vertex-veo transport gets an empty API key. Vertex extension options are passed
            // for that transport or whenever a reference video is used. With a reference video the
            // fixed extension duration replaces the normalized scene duration, both for the
            // request and for the cost estimate.
            var selectedModel = SelectedVideoModelOption();
            var options = new GoogleVeoGenerationOptions(
                selectedModel.Transport.Equals("vertex-veo", StringComparison.OrdinalIgnoreCase) ? "" : ResolveGoogleVeoApiKey(),
                selectedModel.ModelId,
                canvasOptions.AspectRatio,
                canvasOptions.Resolution,
                referenceVideo is null ? NormalizeAiProjectDuration(scene.DurationSeconds) : GoogleVeoExtensionDurationSeconds,
                Project.Canvas.Width,
                Project.Canvas.Height,
                EstimateGoogleVeoCostUsd(selectedModel.ModelId, canvasOptions.Resolution, referenceVideo is null ? NormalizeAiProjectDuration(scene.DurationSeconds) : GoogleVeoExtensionDurationSeconds),
                ProjectFolder,
                false,
                referenceVideo is null ? referenceImage : null,
                referenceVideo,
                selectedModel.Transport.Equals("vertex-veo", StringComparison.OrdinalIgnoreCase) || referenceVideo is not null
                    ? ResolveGoogleVeoVertexExtensionOptions()
                    : null,
                selectedModel.Transport,
                selectedModel.ProviderId);
            var videoAsset = AddGoogleVeoPlaceholder(scene.VideoPrompt, options);
            videoAsset.Name = BuildAiProjectSceneVideoAssetName(scene);
            scene.VideoJob.Asset = videoAsset;
            scene.VideoJob.RefreshState();
            _ = TrackAiProjectJobAsync(
                scene.VideoJob,
                () => GenerateGoogleVeoVideoInBackgroundAsync(videoAsset, scene.VideoPrompt, options, null, true));
        }
        // This runs right after the background task is started, so the persisted state shows the
        // job in progress, not finished.
        AiProjectPlan?.RefreshGenerationState();
        PersistAiProjectComposition();
        OnAiProjectCommandAvailabilityChanged();
        StatusMessage = "Generating a new video version for " + scene.Title + ".";
    }
    catch (InvalidOperationException ex)
    {
        // Only InvalidOperationException is handled here. The job is marked Failed and the plan
        // and commands are refreshed.
        scene.VideoJob.Status = "Failed";
        scene.VideoJob.Detail = CompactMediaGenerationError(ex.Message);
        AiProjectPlan?.RefreshGenerationState();
        OnAiProjectCommandAvailabilityChanged();
    }
}

private void RetryAiProjectCoverImage()
{
    // Requires an editable plan and a cover job that is not already queued, generating or
    // downloading.
    if (AiProjectPlan is not { } plan || !IsAiProjectPlanEditable || !CanRegenerateAiProjectJob(plan.CoverImageJob))
    {
        return;
    }

    var coverImagePrompt = plan.CoverImagePrompt.Trim();
    // A blank trimmed prompt fails the job with guidance and starts no generation.
    if (string.IsNullOrWhiteSpace(coverImagePrompt))
    {
        plan.CoverImageJob.Status = "Failed";
        plan.CoverImageJob.Detail = "Write a cover image prompt before regenerating the cover.";
        OnAiProjectCommandAvailabilityChanged();
        return;
    }

    try
    {
        // Options are built before the job is prepared, so if building them throws,
        // PrepareAiProjectJobForGeneration has not run for this attempt.
        var options = BuildAiProjectCoverImageGenerationOptions(plan, ProjectFolder);
        PrepareAiProjectJobForGeneration(plan.CoverImageJob, "Cover image");
        var asset = AddModelsLabImagePlaceholder(coverImagePrompt, options);
        plan.CoverImageJob.Asset = asset;
        plan.CoverImageJob.RefreshState();
        _ = TrackAiProjectJobAsync(
            plan.CoverImageJob,
            () => GenerateModelsLabImageInBackgroundAsync(asset, coverImagePrompt, options));
        plan.RefreshGenerationState();
        PersistAiProjectComposition();
        OnAiProjectCommandAvailabilityChanged();
        StatusMessage = "Generating a new cover image.";
    }
    catch (InvalidOperationException ex)
    {
        plan.CoverImageJob.Status = "Failed";
        plan.CoverImageJob.Detail = CompactMediaGenerationError(ex.Message);
        plan.RefreshGenerationState();
        OnAiProjectCommandAvailabilityChanged();
    }
}

/// <summary>
/// Edits go into AiProjectMessageEditText and reach the message only through
/// ConfirmAiProjectMessageEdit.
/// </summary>
private void OpenAiProjectMessageEditor(object parameter)
{
    if (parameter is not AiProjectMessagePlanViewModel message || !IsAiProjectPlanEditable)
    {
        return;
    }

    EditingAiProjectMessage = message;
    AiProjectMessageEditText = message.Text;
    IsAiProjectMessageEditorOpen = true;
}

private void ConfirmAiProjectMessageEdit()
{
    // Blank edit text is not applied and the message keeps its old text. The editor closes in
    // either case.
    if (EditingAiProjectMessage is not null && !string.IsNullOrWhiteSpace(AiProjectMessageEditText))
    {
        EditingAiProjectMessage.Text = AiProjectMessageEditText.Trim();
        PersistAiProjectComposition();
    }

    IsAiProjectMessageEditorOpen = false;
}

private void RemoveAiProjectMessage(object parameter)
{
    // A message whose narration is still being produced cannot be removed.
    if (parameter is not AiProjectMessagePlanViewModel message
        || !IsAiProjectPlanEditable
        || message.AudioJob.IsGenerationInProgress)
    {
        return;
    }

    // The owning scene is looked up in the scene being edited first, then across the whole plan.
    // If no scene holds the message, or removal fails, nothing changes.
    var scene = EditingAiProjectScene?.Messages.Contains(message) == true
        ? EditingAiProjectScene
        : AiProjectPlan?.Scenes.FirstOrDefault(item => item.Messages.Contains(message));
    if (scene is null || !scene.Messages.Remove(message))
    {
        return;
    }

    // If the removed message was open in the editor, the editor closes and its buffer is cleared,
    // so confirming later cannot write to a detached message.
    if (ReferenceEquals(EditingAiProjectMessage, message))
    {
        IsAiProjectMessageEditorOpen = false;
        EditingAiProjectMessage = null;
        AiProjectMessageEditText = "";
    }

    AiProjectPlan?.RefreshGenerationState();
    PersistAiProjectComposition();
    OnAiProjectCommandAvailabilityChanged();
    StatusMessage = $"Removed a narration message from scene {scene.Number}.";
}

private void RegenerateAiProjectMessage(object parameter)
{
    if (parameter is not AiProjectMessagePlanViewModel message
        || !IsAiProjectPlanEditable
        || string.IsNullOrWhiteSpace(message.Text)
        || !CanRegenerateAiProjectJob(message.AudioJob))
    {
        return;
    }

    try
    {
        // The voice is resolved per message, and the API key is read when the command runs.
        var options = new FishAudioGenerationOptions(
            ResolveFishAudioApiKey(),
            ResolveAiProjectMessageVoiceId(message),
            ProjectFolder,
            false);
        PrepareAiProjectJobForGeneration(message.AudioJob, "Narration");
        var audioAsset = AddFishAudioPlaceholder(message.Text, options);
        message.AudioJob.Asset = audioAsset;
        message.AudioJob.RefreshState();
        // Same placeholder-then-track pattern as the video retry; the narration text is captured
        // when the command runs.
        _ = TrackAiProjectJobAsync(
            message.AudioJob,
            () => GenerateFishAudioInBackgroundAsync(audioAsset, message.Text, options));
        AiProjectPlan?.RefreshGenerationState();
        PersistAiProjectComposition();
        OnAiProjectCommandAvailabilityChanged();
        StatusMessage = "Generating a new narration version.";
    }
    catch (InvalidOperationException ex)
    {
        message.AudioJob.Status = "Failed";
        message.AudioJob.Detail = CompactMediaGenerationError(ex.Message);
        AiProjectPlan?.RefreshGenerationState();
        OnAiProjectCommandAvailabilityChanged();
    }
}

private void OpenAiProjectAddConfirmation()
{
    if (AiProjectPlan?.CanAddToProject != true)
    {
        return;
    }

    // The confirmation always opens with "clear existing" unchecked, so replacing the project must
    // be chosen each time.
    AiProjectClearExisting = false;
    IsAiProjectAddConfirmationOpen = true;
}

private void BrowseAiProjectFinalVideo()
{
    if (AiProjectPlan is null || !IsAiProjectPlanEditable)
    {
        return;
    }

    // A cancelled or blank selection leaves the plan unchanged. A chosen path is also remembered
    // for later use.
    var selectedPath = _fileDialog.OpenVideoFile();
    if (string.IsNullOrWhiteSpace(selectedPath))
    {
        return;
    }
    AiProjectPlan.FinalVideoPath = selectedPath;
    RememberAiProjectFinalVideoPath(selectedPath);
    PersistAiProjectComposition();
    StatusMessage = "Selected " + Path.GetFileName(selectedPath) + " as the final video.";
}

private void BrowseAiProjectVideoReferenceImage(object parameter)
{
    if (AiProjectPlan is null || !IsAiProjectPlanEditable)
    {
        return;
    }

    var selectedPath = _fileDialog.OpenImageFile();
    if (string.IsNullOrWhiteSpace(selectedPath))
    {
        return;
    }
    try
    {
        var reference = ResolveGoogleVeoReferenceImage(selectedPath)
            ?? throw new InvalidOperationException("Select a video reference image.");
        // A scene parameter sets the scene-level reference. Anything else, null included, sets the
        // project-level one. The stored value is the resolved reference path, not the raw
        // selection.
        if (parameter is AiProjectScenePlanViewModel scene)
        {
            scene.VideoReferenceImagePath = reference.Path;
            StatusMessage = "Using " + Path.GetFileName(reference.Path) + " as the scene reference image.";
        }
        else
        {
            AiProjectPlan.SceneVideoReferenceImagePath = reference.Path;
            StatusMessage = "Using " + Path.GetFileName(reference.Path) + " as the project reference image.";
        }
        PersistAiProjectComposition();
    }
    catch (InvalidOperationException ex)
    {
        StatusMessage = ex.Message;
    }
}

private void BrowseAiProjectVideoReferenceVideo(object parameter)
{
    if (AiProjectPlan is null || !IsAiProjectPlanEditable)
    {
        return;
    }

    var selectedPath = _fileDialog.OpenVideoFile();
    if (string.IsNullOrWhiteSpace(selectedPath))
    {
        return;
    }
    try
    {
        var reference = ResolveGoogleVeoReferenceVideo(selectedPath)
            ?? throw new InvalidOperationException("Select a video reference.");
        // Same scene-or-project choice as the reference image, applied to the reference video
        // path.
        if (parameter is AiProjectScenePlanViewModel scene)
        {
            scene.VideoReferenceVideoPath = reference.Path;
            StatusMessage = "Using " + Path.GetFileName(reference.Path) + " as the scene reference video.";
        }
        else
        {
            AiProjectPlan.SceneVideoReferenceVideoPath = reference.Path;
            StatusMessage = "Using " + Path.GetFileName(reference.Path) + " as the project reference video.";
        }
        PersistAiProjectComposition();
    }
    catch (InvalidOperationException ex)
    {
        StatusMessage = ex.Message;
    }
}

private void BrowseAiProjectCoverReferenceImage(object _)
{
    if (AiProjectPlan is null || !IsAiProjectPlanEditable)
    {
        return;
    }

    var selectedPath = _fileDialog.OpenImageFile();
    if (string.IsNullOrWhiteSpace(selectedPath))
    {
        return;
    }

    try
    {
        var path = ResolveModelsLabReferenceImagePath(selectedPath)
            ?? throw new InvalidOperationException("Select a cover reference image.");
        // Choosing a file also switches the cover reference mode to "Custom image", so the path is
        // actually used.
        AiProjectPlan.CoverImageReferenceMode = "Custom image";
        AiProjectPlan.CoverImageReferencePath = path;
        StatusMessage = "Using " + Path.GetFileName(path) + " as the cover reference image.";
        PersistAiProjectComposition();
    }
    catch (InvalidOperationException ex)
    {
        StatusMessage = ex.Message;
    }
}

private async Task ConfirmAiProjectAddToProjectAsync()
{
    // The plan is captured once so the busy operation works on the plan that was checked, even if
    // AiProjectPlan changes meanwhile.
    var plan = AiProjectPlan;
    if (plan?.CanAddToProject != true)
    {
        return;
    }

    await RunBusyAsync("Adding generated media to project", () => AddAiProjectPlanToProjectAsync(plan));
}

private async Task AddAiProjectPlanToProjectAsync(AiProjectCompositionPlanViewModel plan, bool requireFinalVideo = false)
{
    // The final video is resolved before any change to the project. If requireFinalVideo is set
    // and resolution throws, the project is left untouched.
    var finalVideo = await ResolveAiProjectFinalVideoAssetAsync(plan, requireFinalVideo);
    // Ready assets are deduplicated by Id with the default comparer. The final video is appended
    // only if no collected Id matches it case-insensitively. These are the assets kept when the
    // project is cleared.
    var assets = plan.AllJobs
        .Where(job => job.IsReady && job.Asset is not null)
        .Select(job => job.Asset)
        .DistinctBy(asset => asset.Id)
        .ToList();
    if (finalVideo is not null
        && assets.All(asset => !asset.Id.Equals(finalVideo.Id, StringComparison.OrdinalIgnoreCase)))
    {
        assets.Add(finalVideo);
    }
    if (AiProjectClearExisting)
    {
        ClearProjectForAiComposition(assets);
        ClearAiProjectTimelinePlacements(plan);
    }

    AddAiProjectPlanToTimeline(plan, finalVideo);
    ReconcileAiProjectTimelinePlacements(plan);
    plan.HasBeenAddedToProject = true;
    plan.RefreshGenerationState();
    PersistAiProjectComposition();
    IsAiProjectAddConfirmationOpen = false;
    IsAiProjectComposerOpen = false;
    AiProjectPreviewAsset = null;
    RefreshCollections();
    DiagnoseProject();
    OnAiProjectCommandAvailabilityChanged();
    // The message reads AiProjectClearExisting after the work, so it reports which mode was used.
    StatusMessage = AiProjectClearExisting
        ? "Replaced the project with the generated AI composition."
        : "Added the generated AI composition to the current project.";
}

private async Task<MediaAsset> ResolveAiProjectFinalVideoAssetAsync(
    AiProjectCompositionPlanViewModel plan,
    bool requireFinalVideo = false)
{
    // Each failure below follows one rule: with requireFinalVideo it throws
    // InvalidOperationException, otherwise it sets StatusMessage and returns null so the
    // composition is added without a final video.
    if (string.IsNullOrWhiteSpace(plan.FinalVideoPath))
    {
        if (requireFinalVideo)
        {
            throw new InvalidOperationException("The selected Desktop node has no last final video configured. Choose a final video in Rentator Desktop or set Final video to None.");
        }
        return null;
    }

    string resolvedPath;
    try
    {
        resolvedPath = Path.GetFullPath(plan.FinalVideoPath);
    }
    catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
    {
        if (requireFinalVideo)
        {
            throw new InvalidOperationException("The Desktop final video path is invalid.", ex);
        }
        StatusMessage = "The final video path is invalid and will be skipped.";
        return null;
    }

    if (!File.Exists(resolvedPath))
    {
        if (requireFinalVideo)
        {
            throw new InvalidOperationException("The Desktop final video was not found: " + Path.GetFileName(resolvedPath) + ".");
        }
        StatusMessage = "The final video was not found and will be skipped: " + Path.GetFileName(resolvedPath) + ".";
        return null;
    }

    // An existing video asset is reused if its source path or resolved project path matches,
    // case-insensitively, so the same file is not imported twice.
    var existingAsset = Project.MediaAssets.FirstOrDefault(asset =>
        asset.Kind == AssetKind.Video
        && (string.Equals(asset.SourcePath, resolvedPath, StringComparison.OrdinalIgnoreCase)
            || string.Equals(ResolveProjectAssetPath(asset), resolvedPath, StringComparison.OrdinalIgnoreCase)));
    if (existingAsset is not null)
    {
        RememberAiProjectFinalVideoPath(resolvedPath);
        return existingAsset;
    }

    try
    {
        StatusMessage = "Importing final video " + Path.GetFileName(resolvedPath) + "...";
        // Only the first video asset produced by the import is used.
        var imported = (await _mediaLibrary.ImportAsync(
            Project,
            ProjectFolder,
            new[] { resolvedPath })).FirstOrDefault(item => item.Kind == AssetKind.Video);
        if (imported is null)
        {
            if (requireFinalVideo)
            {
                throw new InvalidOperationException("The selected Desktop final video is not a supported video file.");
            }
            StatusMessage = "The selected final file is not a supported video and will be skipped.";
            return null;
        }

        // The imported asset is tagged with its role and plan Id so it can be traced back to this
        // plan.
        imported.Metadata["role"] = "ai-project-final-video";
        imported.Metadata["rentator.aiProject.planId"] = plan.Id;
        RememberAiProjectFinalVideoPath(resolvedPath);
        return imported;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
    {
        if (requireFinalVideo)
        {
            throw new InvalidOperationException(
                "The Desktop final video could not be imported: " + CompactMessage(ex.Message),
                ex);
        }
        StatusMessage = "The final video could not be imported and will be skipped: " + CompactMessage(ex.Message);
        return null;
    }
}

private void ClearProjectForAiComposition(IReadOnlyCollection<MediaAsset> generatedAssets)
{
    // Assets whose Id is not in the kept set are removed, compared case-insensitively; an empty
    // set removes every asset. Scenes, tracks, clips, captions, templates, variants, render queue
    // and export history are cleared, and selection and playhead are reset. CommandHistory is not
    // touched.
    var keepIds = generatedAssets.Select(asset => asset.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
    Project.MediaAssets.RemoveAll(asset => !keepIds.Contains(asset.Id));
    Project.Scenes.Clear();
    Project.TimelineTracks.Clear();
    Project.AudioClips.Clear();
    Project.VoiceoverSegments.Clear();
    Project.LipsyncAssignments.Clear();
    Project.Captions.Clear();
    Project.Characters.Clear();
    Project.AiAssistRequests.Clear();
    Project.Templates.Clear();
    Project.TemplateHistory.Clear();
    Project.FavoriteTemplateIds.Clear();
    Project.Variants.Clear();
    Project.RenderQueue.Clear();
    Project.ExportHistory.Clear();
    Project.Selection = new SelectionState();
    Project.TimelineState.CurrentTime = TimeSpan.Zero;
    Project.TimelineState.IsPlaying = false;
}

private void ConfirmClearProject()
{
    // After a full clear the project is seeded with one 8-second scene and one visual track. It is
    // marked dirty but not saved.
    ClearProjectForAiComposition(Array.Empty<MediaAsset>());
    Project.Scenes.Add(new Scene { Name = "Scene 1", Duration = TimeSpan.FromSeconds(8) });
    Project.TimelineTracks.Add(new TimelineTrack { Name = "Visual 1", Kind = TrackKind.Visual });
    Project.CommandHistory.IsDirty = true;
    IsClearProjectConfirmationOpen = false;
    RefreshCollections();
    StatusMessage = "Cleared the project. Save to persist the empty project.";
}

/// <summary>
/// Every AI project command reads the plan and the busy flags, so all of them are re-queried
/// together, along with the plan properties computed from the same state.
/// </summary>
private void OnAiProjectCommandAvailabilityChanged()
{
    OnPropertyChanged(nameof(IsAiProjectPlanEditable));
    OnPropertyChanged(nameof(HasAiProjectMediaGenerationSelection));
    // Entries that are null or not a CommandBase are skipped by the "as" cast.
    foreach (var command in new[]
             {
                 OpenAiProjectVoicePickerCommand, AddAiProjectVoiceCommand, RemoveAiProjectVoiceCommand, PlayAiProjectPlanVoicePreviewCommand,
                 GenerateAiProjectPlanCommand, SelectAiProjectSceneCommand, OpenAiProjectMediaGenerationOptionsCommand, StartAiProjectMediaGenerationCommand,
                 OpenAiProjectSceneEditorCommand, RetryAiProjectSceneVideoCommand, RetryAiProjectCoverImageCommand, OpenAiProjectCatalogCandidatesCommand,
                 CloseAiProjectCatalogCandidatesCommand, AddMoreAiProjectCatalogCandidatesCommand, SelectAiProjectCatalogCandidateCommand, AddAiProjectMessageCommand,
                 OpenAiProjectMessageEditorCommand, RemoveAiProjectMessageCommand, RegenerateAiProjectMessageCommand, OpenAiProjectAddConfirmationCommand,
                 BrowseAiProjectFinalVideoCommand, BrowseAiProjectVideoReferenceImageCommand, BrowseAiProjectVideoReferenceVideoCommand, BrowseAiProjectCoverReferenceImageCommand,
                 CopyAiProjectSocialCopyCommand, ConfirmAiProjectAddToProjectCommand, PreviewAiProjectMediaCommand, SelectAiProjectMusicCommand, CloseAiProjectComposerCommand
             })
    {
        (command as CommandBase)?.RaiseCanExecuteChanged();
    }
}

/// <summary>
/// The picker may open for any scene while the plan is editable; a scene that is not set to a
/// catalog is told so when the command runs. A second session cannot start while one is open or
/// loading, nor while the scene video is still being produced.
/// </summary>
private bool CanOpenAiProjectCatalogCandidates(AiProjectScenePlanViewModel scene) =>
    IsAiProjectPlanEditable
        && !IsAiProjectCatalogCandidatesOpen
        && !IsAiProjectCatalogCandidateLoading
        && CanRegenerateAiProjectJob(scene.VideoJob);

/// <summary>
/// The parameter names the platform, "TikTok" or "Facebook".
/// </summary>
private string ResolveAiProjectSocialCopy(object parameter) =>
    parameter is string platform && AiProjectPlan is { } plan
        ? platform.Equals("TikTok", StringComparison.OrdinalIgnoreCase) ? plan.TikTokSocialCopy
            : platform.Equals("Facebook", StringComparison.OrdinalIgnoreCase) ? plan.FacebookSocialCopy
            : ""
        : "";

/// <summary>
/// The copy command is enabled only when the named platform has non-blank text; an unknown platform
/// yields "".
/// </summary>
private bool CanCopyAiProjectSocialCopy(object parameter) => !string.IsNullOrWhiteSpace(ResolveAiProjectSocialCopy(parameter));

private void CopyAiProjectSocialCopy(object parameter)
{
    var text = ResolveAiProjectSocialCopy(parameter);
    if (string.IsNullOrWhiteSpace(text))
    {
        return;
    }

    // The clipboard label uses the parameter as given, for example "TikTok copy".
    CopyTextToClipboard(text.Trim(), $"{parameter} copy");
}

private void SelectAiProjectMusic(object parameter)
{
    // Only a job that belongs to the plan's music jobs can be selected. The choice is stored by
    // job Id.
    if (parameter is not AiProjectMediaJobViewModel job || AiProjectPlan is not { } plan || !plan.MusicJobs.Contains(job))
    {
        return;
    }

    plan.SelectedMusicJobId = job.Id;
    plan.RefreshGenerationState();
    PersistAiProjectComposition();
    OnAiProjectCommandAvailabilityChanged();
    StatusMessage = $"{job.Label} will be used as the project music.";
}

/// <summary>
/// Scene video assets are named after their scene, for example "Scene 2 - Sunrise"; a scene
/// without a title is just "Scene 2".
/// </summary>
private static string BuildAiProjectSceneVideoAssetName(AiProjectScenePlanViewModel scene) =>
    string.IsNullOrWhiteSpace(scene.Title)
        ? $"Scene {scene.Number}"
        : $"Scene {scene.Number} - {scene.Title.Trim()}";
}
