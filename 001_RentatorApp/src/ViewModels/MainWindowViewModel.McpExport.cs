/*
 * Holds the timeline and export helpers of the main window view model. Motion, reveal-effect and
 * transition helpers copy clip items into detached snapshots and rebuild fresh lists from them, so
 * a snapshot can be restored without sharing objects with the live clip. ExportMcpProjectAsync
 * checks the profile and destination, then sends non-video formats through the render queue and
 * waits for them. Video formats get a job record and a background canvas render that
 * RunMcpCanvasExportAsync finishes, saving the project before and after. GetMcpExportStatusAsync
 * reports a job as JSON. Static fields hold shared HTTP clients, a cached cloud access token,
 * generation options and timeline tolerances.
 */
using System.Collections.ObjectModel;
using Rentator.Rendering.Preview;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using SkiaSharp;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Keeps a motion's length between 100 ms and the clip length. Example: with a 3 s clip, a
    /// requested 50 ms becomes 100 ms and a requested 5 s becomes 3 s. A clip of 100 ms or less
    /// still allows 100 ms.
    /// </summary>
    private static TimeSpan ClampMotionDuration(TimelineClip clip, TimeSpan requested, string phase)
    {
        // Loop motions span the whole clip; every other phase must fit without walking past the clip end.
        if (phase.Equals("Loop", StringComparison.OrdinalIgnoreCase)) return clip.Duration <= TimeSpan.FromMilliseconds(100) ? TimeSpan.FromMilliseconds(100) : clip.Duration;
        var maximum = clip.Duration <= TimeSpan.FromMilliseconds(100) ? TimeSpan.FromMilliseconds(100) : clip.Duration;
        var candidate = requested <= TimeSpan.FromMilliseconds(100) ? TimeSpan.FromMilliseconds(100) : requested;
        return candidate > maximum ? maximum : candidate;
    }

    /// <summary>
    /// Pins every Out-phase motion so that it ends exactly at the clip end. Call it after the clip
    /// duration changes.
    /// </summary>
    private static void ReanchorClipOutMotions(TimelineClip clip)
    {
        foreach (var item in clip.Motions.Where(item => item.Phase.Equals("Out", StringComparison.OrdinalIgnoreCase)))
        {
            // The duration is clamped first so the start below is computed from the final length.
            // Example: a 2 s clip with a 500 ms Out motion gets Start = 1.5 s.
            item.Duration = ClampMotionDuration(clip, item.Duration, item.Phase);
            item.Start = clip.Duration - item.Duration;
        }
    }

    /// <summary>
    /// Takes a detached copy of the clip's motions for an undo snapshot, so later edits to the clip
    /// leave the snapshot unchanged.
    /// </summary>
    private static List<MotionInstance> CloneMotions(TimelineClip clip) => [.. clip.Motions.Select(CloneMotion)];

    /// <summary>
    /// Copies each field by value, including Id and IsSelected, so a restored motion keeps its
    /// identity and its selection state.
    /// </summary>
    private static MotionInstance CloneMotion(MotionInstance source) => new()
    {
        Id = source.Id,
        Phase = source.Phase,
        Category = source.Category,
        PresetId = source.PresetId,
        Name = source.Name,
        Easing = source.Easing,
        Start = source.Start,
        Duration = source.Duration,
        IsSelected = source.IsSelected
    };

    /// <summary>
    /// Restored items are cloned again, so one snapshot can be restored more than once without its
    /// objects being shared with the clip. The clip gets a new list, so the lists bound to
    /// SelectedClip.Motions show it when SelectedClip is raised.
    /// </summary>
    private static void RestoreMotions(TimelineClip clip, IEnumerable<MotionInstance> motions)
    {
        clip.Motions = [.. motions.Select(CloneMotion)];
    }

    /// <summary>
    /// Takes a detached snapshot of the reveal effects, made the same way as CloneMotions.
    /// </summary>
    private static List<RevealEffectInstance> CloneRevealEffects(TimelineClip clip) => [.. clip.RevealEffects.Select(CloneRevealEffect)];

    /// <summary>
    /// Metadata is copied into a new dictionary, so edits on either side do not reach the other.
    /// Keys are compared case-insensitively no matter which comparer the source used.
    /// </summary>
    private static RevealEffectInstance CloneRevealEffect(RevealEffectInstance source) => new()
    {
        Id = source.Id,
        AssetId = source.AssetId,
        Name = source.Name,
        VideoPath = source.VideoPath,
        PreviewPath = source.PreviewPath,
        PreviewStripPath = source.PreviewStripPath,
        PreviewStripFrameWidth = source.PreviewStripFrameWidth,
        PreviewStripFrameHeight = source.PreviewStripFrameHeight,
        PreviewStripFrameCount = source.PreviewStripFrameCount,
        Start = source.Start,
        Duration = source.Duration,
        ConcealDuration = source.ConcealDuration,
        IsEnabled = source.IsEnabled,
        RevealEnabled = source.RevealEnabled,
        ConcealEnabled = source.ConcealEnabled,
        IsSelected = source.IsSelected,
        Metadata = new Dictionary<string, string>(source.Metadata, StringComparer.OrdinalIgnoreCase)
    };

    /// <summary>
    /// Gives the clip a new list of fresh copies, so a snapshot can be restored more than once.
    /// </summary>
    private static void RestoreRevealEffects(TimelineClip clip, IEnumerable<RevealEffectInstance> effects)
    {
        clip.RevealEffects = [.. effects.Select(CloneRevealEffect)];
    }

    private static TransitionInstance CloneTransition(TransitionInstance source) => new()
    {
        Kind = source.Kind,
        Name = source.Name,
        Duration = source.Duration,
        Direction = source.Direction,
        Easing = source.Easing,
        Overlap = source.Overlap,
        IsFavorite = source.IsFavorite
    };

    /// <summary>
    /// Refills the existing collection instead of replacing it, so bindings to that instance stay
    /// attached. Each call raises a reset and then one add per item. Materialize the source before
    /// the call if it reads from the target, because it is enumerated after Clear.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var item in source) target.Add(item);
    }

    /// <summary>
    /// Starts an export and returns the job status as JSON. Non-video formats finish before this
    /// returns. Video formats return while the render is still running.
    /// </summary>
    public async Task<string> ExportMcpProjectAsync(string? profileId, string? outputPath)
    {
        // Only one export may run at a time.
        if (IsExportProcessing) throw new InvalidOperationException("An export is already running.");
        // If no id is given, the first project profile is used, or else the first catalog default.
        // A given id must match a project profile, ignoring case, or an ArgumentException is
        // thrown.
        var profile = string.IsNullOrWhiteSpace(profileId)
            ? Project.ExportProfiles.FirstOrDefault() ?? ExportProfileCatalog.Defaults().First()
            : Project.ExportProfiles.FirstOrDefault(p => p.Id.Equals(profileId, StringComparison.OrdinalIgnoreCase))
              ?? throw new ArgumentException($"Unknown export profile: {profileId}", nameof(profileId));
        // The default path is ProjectFolder/Exports/<sanitized project name>.<format in lower
        // case>. An Mp4 profile, for example, gives a name ending in ".mp4".
        var destination = string.IsNullOrWhiteSpace(outputPath)
            ? Path.Combine(ProjectFolder, "Exports", $"{Rentator.Persistence.Projects.FileNameSanitizer.Sanitize(Project.Name)}.{profile.Format.ToString().ToLowerInvariant()}")
            : outputPath;
        // A relative outputPath is resolved against the process's current directory.
        var absoluteOutput = Path.GetFullPath(destination);
        // An existing file or directory at the destination is never overwritten. Each export needs
        // a new path.
        if (File.Exists(absoluteOutput) || Directory.Exists(absoluteOutput)) throw new IOException("The export destination already exists. Choose a new outputPath.");

        // Formats other than Mp4, Mov and WebM go through the render queue. The queue is processed
        // to the end before the status is returned.
        if (profile.Format is not (ExportFormat.Mp4 or ExportFormat.Mov or ExportFormat.WebM))
        {
            var legacyJob = _renderQueue.Enqueue(Project, profile, absoluteOutput);
            IsExportProcessing = true;
            try
            {
                await _renderQueue.ProcessSequentiallyAsync(Project, projectFolder: ProjectFolder);
                await SaveMcpProjectAsync(null);
                return await GetMcpExportStatusAsync(legacyJob.Id);
            }
            finally { IsExportProcessing = false; RaiseExportDialogCommandAvailability(); }
        }

        // Example: for an Mp4 profile, "clip.MP4" passes, because case is ignored, while
        // "clip.mov" is rejected.
        var expectedExtension = "." + profile.Format.ToString().ToLowerInvariant();
        if (!Path.GetExtension(absoluteOutput).Equals(expectedExtension, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException($"This profile requires an {expectedExtension} outputPath.");
        if (profile.TransparentBackground || profile.ApplyWatermark) throw new NotSupportedException("The shared canvas video exporter does not support transparent-background or watermark profiles. Disable these options explicitly.");
        if (profile.Width <= 0 || profile.Height <= 0 || profile.FramesPerSecond <= 0 || !Enum.IsDefined(profile.MotionRenderMethod)) throw new ArgumentException("Invalid dimensions, frame rate or motion render method.");
        // Even width and height are required only for the Standard and PixelPreciseFrames motion
        // methods, whose yuv420p video halves the chroma in both directions.
        if (profile.MotionRenderMethod is MotionRenderMethod.Standard or MotionRenderMethod.PixelPreciseFrames && (profile.Width % 2 != 0 || profile.Height % 2 != 0)) throw new ArgumentException("Standard video export requires even width and height.");

        // The target folder is created before planning, so the default Exports folder does not
        // need to exist beforehand.
        Directory.CreateDirectory(Path.GetDirectoryName(absoluteOutput)!);
        var plan = new ExportPipelineService().BuildRenderPlan(Project, profile, absoluteOutput);
        // The job starts in the Rendering state without going through the queue. Its RenderBackend
        // text is what GetMcpExportStatusAsync checks to spot orphaned canvas jobs.
        var job = new RenderQueueItem { ProjectId = Project.ProjectId, ProfileId = profile.Id, PresetName = profile.Name, OutputPath = absoluteOutput, Status = RenderQueueStatus.Rendering, StartedAt = DateTimeOffset.UtcNow, UsesProjectSnapshot = false, RenderBackend = "WPF canvas + FFmpeg encoder", Diagnostics = [$"Shared editor canvas renderer; motion mode: {profile.MotionRenderMethod}. Project mutations are blocked while rendering."] };
        Project.RenderQueue.Add(job);
        // This is only an estimate until the renderer reports its own total. Example: 10.2 s at 30
        // fps gives ceil(306) = 306 frames. A zero duration gives 1, and a zero frame rate is
        // counted as 1.
        job.TotalFrames = Math.Max(1, (int)Math.Ceiling(plan.Duration.TotalSeconds * Math.Max(1, plan.FramesPerSecond)));
        _exportKind = "Video";
        ExportVideoFormat = profile.Format.ToString().ToUpperInvariant();
        // First throws if no listed method matches the profile's method.
        SelectedExportMotionRenderMethod = ExportMotionRenderMethods.First(x => x.Method == profile.MotionRenderMethod);
        Project.LastExportOutputPath = absoluteOutput;
        // Marks the project dirty, so the new job record and the last output path are included in
        // the next save.
        Project.CommandHistory.IsDirty = true;
        BeginExportProgress(absoluteOutput);
        // The render runs in the background without being awaited. RunMcpCanvasExportAsync yields
        // first, so the status below describes the job before any frame is rendered.
        _ = RunMcpCanvasExportAsync(job, plan, profile.MotionRenderMethod);
        return await GetMcpExportStatusAsync(job.Id);
    }

    public Task<string> GetMcpExportStatusAsync(string jobId)
    {
        // An unknown id throws an ArgumentException instead of returning an empty status.
        var job = Project.RenderQueue.FirstOrDefault(j => j.Id == jobId) ?? throw new ArgumentException("Unknown export job id.", nameof(jobId));
        // A canvas job that is still Queued or Rendering while no export is processing cannot
        // finish. This happens, for example, when the job was reloaded from a saved project. Such
        // a job is marked Failed when it is read, and that change stays on the job.
        if (job.Status is RenderQueueStatus.Queued or RenderQueueStatus.Rendering && !IsExportProcessing && job.RenderBackend == "WPF canvas + FFmpeg encoder")
        {
            job.Status = RenderQueueStatus.Failed; job.CompletedAt = DateTimeOffset.UtcNow;
            job.Diagnostics.Add("The desktop session ended before this export completed. Start a new export to a new destination.");
        }
        // Serialized with web defaults, so the property names come out in camelCase.
        return Task.FromResult(JsonSerializer.Serialize(new { job.Id, job.ProjectId, Status = job.Status.ToString(), job.Progress, job.FramesRendered, job.TotalFrames, job.OutputPath, job.OutputBytes, job.ProducedPlayableOutput, job.RenderBackend, job.StartedAt, job.CompletedAt, job.Diagnostics }, GeneratedMediaJsonOptions));
    }

    private async Task RunMcpCanvasExportAsync(RenderQueueItem job, RenderPlan plan, MotionRenderMethod method)
    {
        // Returns control to the caller at this point, so ExportMcpProjectAsync can report the
        // status before rendering starts.
        await Task.Yield();
        // Renders to a dot-prefixed sibling that includes the job id and keeps the real extension
        // last. Example: "out/promo.mp4" for job "abc" becomes "out/.promo.abc.partial.mp4".
        var partial = Path.Combine(Path.GetDirectoryName(job.OutputPath)!, $".{Path.GetFileNameWithoutExtension(job.OutputPath)}.{job.Id}.partial{Path.GetExtension(job.OutputPath)}");
        try
        {
            // Saves first, so the Rendering job record is already on disk while the encoder runs.
            await SaveMcpProjectAsync(null);
            // Each progress report copies the frame counts onto the job and takes the shared
            // ExportProgress value as the job's progress.
            await RenderEditorCanvasVideoAsync(partial, plan, method, (rendered, total) => { job.FramesRendered = rendered; job.TotalFrames = total; job.Progress = ExportProgress; });
            var size = new FileInfo(partial).Length;
            // An empty file counts as a failed encode, so a zero-byte video is never moved into
            // place.
            if (size == 0) throw new IOException("Encoder completed without producing a video.");
            // The move refuses to overwrite. If the destination appeared during rendering, the
            // move throws and the job is marked Failed.
            File.Move(partial, job.OutputPath, overwrite: false);
            job.OutputBytes = size; job.ProducedPlayableOutput = true; job.Progress = 1; job.Status = RenderQueueStatus.Completed;
            AddDirectExportHistory("Video", job.OutputPath, "MCP export through the shared frame-by-frame editor canvas renderer.");
            CompleteExportProgress();
        }
        catch (Exception ex) { job.Status = RenderQueueStatus.Failed; job.Diagnostics.Add(ex.ToString()); FailExportProgress(ex); }
        finally
        {
            job.CompletedAt = DateTimeOffset.UtcNow;
            // This second save records the final state. If it fails, only a diagnostic is added,
            // so the job result is kept.
            try { await SaveMcpProjectAsync(null); } catch (Exception ex) { job.Diagnostics.Add($"Could not save export history: {ex.Message}"); }
            // Clearing the flag last lets a new export start only after the job has been fully
            // finalized.
            IsExportProcessing = false; RaiseExportDialogCommandAvailability();
        }
    }

    /// <summary>
    /// Frame indices 0 through 17, eighteen entries in all.
    /// </summary>
    private static readonly IReadOnlyList<int> DefaultTimelinePreviewFrames = Enumerable.Range(0, 18).ToArray();

    private static readonly TimeSpan DefaultTimelineTransitionDuration = TimeSpan.FromMilliseconds(700);

    private static readonly TimeSpan MinimumTimelineTransitionDuration = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Two time keys closer together than 1 ms count as the same position.
    /// </summary>
    private static readonly TimeSpan TimeKeySamePositionTolerance = TimeSpan.FromMilliseconds(1);

    /// <summary>
    /// Adjacent clips meet in a visible seam rather than always sharing one stored
    /// boundary when their durations are not an exact timebase multiple. Treat the
    /// same pixel pair as one hand-off for click and drag editing.
    /// </summary>
    private static readonly TimeSpan VisibleBoundaryEditTolerance = TimeSpan.FromMilliseconds(2);

    /// <summary>
    /// Web defaults use camelCase names and match property names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions GoogleVeoJsonOptions = new(JsonSerializerDefaults.Web);

    private static readonly JsonSerializerOptions GeneratedMediaJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A single shared client is reused for every request rather than created per call.
    /// </summary>
    private static readonly HttpClient GoogleAiHttpClient = new();

    /// <summary>
    /// Lets only one caller at a time refresh the cached access token below.
    /// </summary>
    private static readonly SemaphoreSlim GoogleCloudAccessTokenGate = new(1, 1);

    /// <summary>
    /// The cached token is valid only for the credential path stored alongside it and only until
    /// the stored expiry time.
    /// </summary>
    private static string _cachedGoogleCloudAccessToken = "";

    private static string _cachedGoogleCloudCredentialPath = "";

    /// <summary>
    /// MinValue means no token has been cached yet, so the first check always treats the cache as
    /// expired.
    /// </summary>
    private static DateTimeOffset _cachedGoogleCloudAccessTokenExpiresAtUtc = DateTimeOffset.MinValue;

    /// <summary>
    /// The client's own timeout is turned off. DeepSeekRequestTimeout holds a separate five-minute
    /// limit.
    /// </summary>
    private static readonly HttpClient DeepSeekHttpClient = new() { Timeout = Timeout.InfiniteTimeSpan };

    private static readonly TimeSpan DeepSeekRequestTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Short function words in English and Spanish, matched without regard to case.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> CatalogStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "and", "are", "as", "at", "con", "de", "del", "el", "en", "for", "is", "la", "las",
        "lo", "los", "of", "on", "or", "para", "por", "que", "se", "sin", "the", "to", "un", "una", "unas", "unos", "y"
    };

    /// <summary>
    /// ActiveMotionPhase sets which phase counts as active. The match ignores case.
    /// </summary>
    private bool IsActiveMotion(MotionInstance item) => item.Phase.Equals(ActiveMotionPhase, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each entry pairs a display label with metadata keys for status and error, plus an
    /// elapsed-seconds key. Three of the entries pass an empty string for that key.
    /// </summary>
    private static readonly IReadOnlyList<GeneratedMediaStatusDefinition> GeneratedMediaStatusDefinitions =
    [
        new("Video provider", "rentator.googleVeo.status", "rentator.googleVeo.error", "rentator.googleVeo.elapsedSeconds"),
        new("Image provider", "rentator.modelsLab.status", "rentator.modelsLab.error", ""),
        new("Narration provider", "rentator.fishAudio.status", "rentator.fishAudio.error", ""),
        new("Music provider", "rentator.suno.status", "rentator.suno.error", "rentator.suno.elapsedSeconds"),
        new("Media catalog", "rentator.catalog.status", "rentator.catalog.error", "")
    ];

    /// <summary>
    /// Only the first entry passes a seventh argument; the others leave it at its default.
    /// </summary>
    private static readonly IReadOnlyList<GoogleVeoModelOption> DefaultGoogleVeoModelOptions =
    [
        new("gemini-omni-1.2-flash", "Video Gemini", 0.10, 0.10, "gemini-interactions", "google-veo", false),
        new("veo-3.1-lite-generate-001", "Video Lite", 0.03, 0.05, "vertex-veo", "google-vertex"),
        new("veo-3.1-fast-generate-001", "Video Fast", 0.08, 0.10, "vertex-veo", "google-vertex"),
        new("veo-3.1-generate-001", "Video Standard", 0.20, 0.20, "vertex-veo", "google-vertex")
    ];

    private static readonly IReadOnlyList<string> DefaultGoogleVeoResolutionOptions =
    [
        "720p", "1080p"
    ];

    private static readonly IReadOnlyList<int> DefaultGoogleVeoDurationOptions =
    [
        4, 6, 8
    ];

    /// <summary>
    /// Extensions offer only the single fixed length given by GoogleVeoExtensionDurationSeconds.
    /// </summary>
    private static readonly IReadOnlyList<int> GoogleVeoExtensionDurationOptions =
    [
        GoogleVeoExtensionDurationSeconds
    ];

    /// <summary>
    /// A generated item with no local file is replaced by the previously retained asset for the
    /// same id, with its Url cleared and a reuse note added. This happens only when a regeneration
    /// set exists and does not contain that id. Otherwise the item is added unchanged. The ref
    /// tuple lets the caller reuse one accumulator across calls.
    /// </summary>
    private static void AppendGeneratedVideo(
        RemoteGenerationMediaFile item,
        ref (
                List<RemoteGenerationMediaFile> media,
                IReadOnlyDictionary<string, DesktopGenerationMediaAsset> retainedMedia,
                IReadOnlySet<string>? regeneratedAssetIds) entry
            )
    {
        if (item.LocalPath is null && entry.regeneratedAssetIds is not null &&
            !entry.regeneratedAssetIds.Contains(item.Asset.Id) &&
            entry.retainedMedia.TryGetValue(item.Asset.Id, out var retained))
            entry.media.Add(
                new(
                    retained with
                    {
                        Url = null,
                        Detail = "Reused from the previous Rentator Portal media package."
                    },
                    null
                )
            );
        else entry.media.Add(item);
    }

    /// <summary>
    /// Sends only the reference that matches the chosen source. With "Catalog", for example, the
    /// image and video paths are null. When the scene inherits, the source is "Same as project",
    /// which matches none of them, so all three references are null.
    /// </summary>
    internal static RemoteGenerationScene ToRemoteGenerationScene(AiProjectScenePlanViewModel scene,
        bool inheritSceneVideoSource)
    {
        var source = inheritSceneVideoSource
            ? "Same as project"
            : AiProjectVideoSourceOptions.Normalize(scene.VideoSource, true);
        return new(
            scene.Id,
            scene.Number,
            scene.Title,
            scene.Description,
            scene.VideoPrompt,
            scene.DurationSeconds,
            [.. scene.Messages.Select(message => new RemoteGenerationMessage(message.Id, message.Text))],
            source,
            source.Equals("Catalog", StringComparison.OrdinalIgnoreCase)
                ? scene.VideoCatalogId : null,
            source.Equals("Custom image", StringComparison.OrdinalIgnoreCase)
                ? scene.VideoReferenceImagePath : null,
            source.Equals("Video extension", StringComparison.OrdinalIgnoreCase)
                ? scene.VideoReferenceVideoPath : null
        );
    }

    /// <summary>
    /// The track in the pair is ignored. Only group-scope membership of the clip decides the
    /// result.
    /// </summary>
    private bool IsSelectedClip((TimelineTrack Track, TimelineClip Clip) entry) => IsClipInActiveGroupScope(entry.Clip);

    /// <summary>
    /// The controlling clip is the one whose id equals the active clip id in the project selection.
    /// </summary>
    private bool IsControllingClip(TimelineClip item) => item.Id == Project.Selection.ActiveClipId;

    /// <summary>
    /// Snapshot of a deleted layer and its original list index.
    /// </summary>
    private sealed record DeletedLayerSnapshot(Layer Layer, int Index);

    private sealed partial record DeletedClipSnapshot(TimelineTrack Track, TimelineClip Clip, int Index);
}
