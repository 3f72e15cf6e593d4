using System.Diagnostics;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;
using Rentator.Rendering.Preview;

namespace Rentator.App.Services;

/// <summary>
/// Queues export jobs on the project (Project.RenderQueue, plus an export-history entry through
/// the Rendering.Preview ExportRenderQueue) and renders them one after another through
/// DesktopVideoRenderService: the background, shape and video layers, with the timeline audio
/// when the profile mixes it down. Each item records the result's backend, playability and size.
/// </summary>
public sealed class BackgroundRenderQueueService
{
    private readonly ExportRenderQueue _exportQueue = new();
    private readonly ExportPipelineService _pipeline = new();
    private readonly DesktopVideoRenderService _renderer = new();
    private readonly Dictionary<string, ExportQualityProfile> _profiles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Queues one render of the project with the profile to the given output file.</summary>
    public RenderQueueItem Enqueue(StudioProject project, ExportQualityProfile profile, string outputPath)
    {
        var job = _exportQueue.Enqueue(project, profile.Name, outputPath);
        var item = new RenderQueueItem
        {
            Id = job.Id,
            ProjectId = project.ProjectId,
            ProfileId = profile.Id,
            PresetName = profile.Name,
            OutputPath = outputPath,
            Status = RenderQueueStatus.Queued,
            QueuedAt = job.QueuedAt,
            Diagnostics = ["Queued by desktop render queue"]
        };
        _profiles[item.Id] = profile;
        project.RenderQueue.Add(item);
        return item;
    }

    /// <summary>
    /// Queues one render per profile into the output folder, named "{project}-{profile id}" with the
    /// profile's extension (a PNG sequence gets a folder of that name).
    /// </summary>
    public IReadOnlyList<RenderQueueItem> EnqueueBatch(StudioProject project, IEnumerable<ExportQualityProfile> profiles, string outputFolder)
    {
        var projectName = FileNameSanitizer.Sanitize(project.Name);
        return profiles
            .Select(profile => Enqueue(project, profile, Path.Combine(outputFolder, projectName + "-" + FileNameSanitizer.Sanitize(profile.Id) + OutputExtension(profile.Format))))
            .ToList();
    }

    /// <summary>
    /// Renders every queued item of the project in queue order. Relative output paths are taken
    /// from the project folder. A failed item is marked Failed with FFmpeg's message and the next
    /// one still runs; cancelling kills the running FFmpeg, marks that item Failed and throws.
    /// </summary>
    public async Task ProcessSequentiallyAsync(
        StudioProject project,
        IProgress<RenderQueueItem>? progress = null,
        CancellationToken cancellationToken = default,
        string? projectFolder = null)
    {
        foreach (var item in project.RenderQueue.Where(item => item.Status == RenderQueueStatus.Queued && !item.CancelRequested).ToList())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var profile = _profiles.GetValueOrDefault(item.Id)
                ?? project.ExportProfiles.FirstOrDefault(candidate => candidate.Id == item.ProfileId)
                ?? ExportProfileCatalog.Defaults().FirstOrDefault(candidate => candidate.Id == item.ProfileId);
            if (profile is null)
            {
                Finish(project, item, RenderQueueStatus.Failed, [$"Export profile '{item.ProfileId}' was not found."]);
                progress?.Report(item);
                continue;
            }

            if (!Path.IsPathRooted(item.OutputPath))
            {
                item.OutputPath = Path.GetFullPath(Path.Combine(projectFolder ?? Directory.GetCurrentDirectory(), item.OutputPath));
            }

            try
            {
                await RenderAsync(project, profile, item, progress, cancellationToken, projectFolder ?? Directory.GetCurrentDirectory());
            }
            catch (OperationCanceledException)
            {
                Finish(project, item, RenderQueueStatus.Failed, ["Render canceled."]);
                progress?.Report(item);
                throw;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                Finish(project, item, RenderQueueStatus.Failed, [exception.Message]);
            }

            progress?.Report(item);
        }
    }

    private async Task RenderAsync(StudioProject project, ExportQualityProfile profile, RenderQueueItem item, IProgress<RenderQueueItem>? progress, CancellationToken cancellationToken, string projectFolder)
    {
        var plan = _pipeline.BuildRenderPlan(project, profile, item.OutputPath);
        if (plan.Width <= 0 || plan.Height <= 0 || plan.FramesPerSecond <= 0)
        {
            Finish(project, item, RenderQueueStatus.Failed, plan.Diagnostics);
            return;
        }

        item.Status = RenderQueueStatus.Rendering;
        item.StartedAt = DateTimeOffset.UtcNow;
        item.TotalFrames = Math.Max(1, (int)Math.Ceiling(plan.Duration.TotalSeconds * plan.FramesPerSecond));
        item.FramesRendered = 0;

        var stopwatch = Stopwatch.StartNew();
        RenderOutputResult result;
        try
        {
            result = await _renderer.RenderAsync(project, plan, new FrameProgress(value =>
            {
                item.FramesRendered = (int)Math.Round(value * item.TotalFrames);
                item.Progress = value;
                item.EstimatedRemaining = TimeSpan.FromTicks((long)(stopwatch.Elapsed.Ticks / Math.Max(value, 1e-6) * (1 - value)));
                progress?.Report(item);
            }), cancellationToken, projectFolder);
        }
        catch (InvalidOperationException exception)
        {
            Finish(project, item, RenderQueueStatus.Failed, [.. plan.Diagnostics, exception.Message]);
            return;
        }

        item.RenderBackend = result.Backend;
        item.OutputBytes = result.Bytes;
        item.ProducedPlayableOutput = result.IsPlayable;
        item.EstimatedRemaining = TimeSpan.Zero;
        Finish(project, item, result.IsPlayable ? RenderQueueStatus.Completed : RenderQueueStatus.Failed,
            result.IsPlayable ? result.Diagnostics : [.. result.Diagnostics, "FFmpeg could not read the rendered output back."]);
    }

    /// <summary>Settles the item and the export-history entry queued with it.</summary>
    private void Finish(StudioProject project, RenderQueueItem item, RenderQueueStatus status, IEnumerable<string> diagnostics)
    {
        item.Status = status;
        item.CompletedAt = DateTimeOffset.UtcNow;
        item.Diagnostics.AddRange(diagnostics);
        if (status == RenderQueueStatus.Completed)
        {
            item.Progress = 1;
        }

        var job = _exportQueue.Jobs.FirstOrDefault(candidate => candidate.Id == item.Id);
        if (job is not null && status == RenderQueueStatus.Completed)
        {
            _exportQueue.Complete(job, item.Diagnostics);
        }

        var history = project.ExportHistory.FirstOrDefault(entry => entry.Id == item.Id);
        if (history is not null)
        {
            history.Status = status.ToString();
            history.Diagnostics = item.Diagnostics.ToList();
        }
    }

    /// <summary>Reports on the renderer's thread, so the item holds the progress before the next frame.</summary>
    private sealed class FrameProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }

    private static string OutputExtension(ExportFormat format) => format switch
    {
        ExportFormat.PngSequence => "",
        ExportFormat.TransparentWebM => ".webm",
        _ => "." + format.ToString().ToLowerInvariant()
    };
}
