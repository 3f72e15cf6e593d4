using System.Diagnostics;
using System.Globalization;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;
using Rentator.Rendering.Preview;

namespace Rentator.App.Services;

/// <summary>
/// Queues export jobs on the project (Project.RenderQueue, plus an export-history entry through
/// the Rendering.Preview ExportRenderQueue) and renders them one after another: each frame is
/// composited on the CPU by GlslTransitionExportCompositor and piped to FFmpeg as raw RGB.
/// Audio is not mixed into queued renders.
/// </summary>
public sealed class BackgroundRenderQueueService
{
    private readonly ExportRenderQueue _exportQueue = new();
    private readonly ExportPipelineService _pipeline = new();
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
                await RenderAsync(project, profile, item, progress, cancellationToken);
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

    private async Task RenderAsync(StudioProject project, ExportQualityProfile profile, RenderQueueItem item, IProgress<RenderQueueItem>? progress, CancellationToken cancellationToken)
    {
        var plan = _pipeline.BuildRenderPlan(project, profile, item.OutputPath);
        if (plan.Width <= 0 || plan.Height <= 0 || plan.FramesPerSecond <= 0)
        {
            Finish(project, item, RenderQueueStatus.Failed, plan.Diagnostics);
            return;
        }

        item.Status = RenderQueueStatus.Rendering;
        item.StartedAt = DateTimeOffset.UtcNow;
        item.RenderBackend = "CPU compositor + FFmpeg";
        item.TotalFrames = Math.Max(1, (int)Math.Ceiling(plan.Duration.TotalSeconds * plan.FramesPerSecond));
        item.FramesRendered = 0;
        var target = plan.Format == ExportFormat.PngSequence ? Path.Combine(item.OutputPath, "frame_%05d.png") : item.OutputPath;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        var stopwatch = Stopwatch.StartNew();
        try
        {
            await DesktopVideoRenderService.RunFfmpegAsync(FfmpegArguments(plan, target), async frames =>
            {
                for (var frame = 0; frame < item.TotalFrames; frame++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var time = frame / (double)plan.FramesPerSecond;
                    await frames.WriteAsync(await Task.Run(() => GlslTransitionExportCompositor.RenderFrame(project, plan, time), cancellationToken), cancellationToken);
                    item.FramesRendered = frame + 1;
                    item.Progress = item.FramesRendered / (double)item.TotalFrames;
                    item.EstimatedRemaining = TimeSpan.FromTicks(stopwatch.Elapsed.Ticks / item.FramesRendered * (item.TotalFrames - item.FramesRendered));
                    progress?.Report(item);
                }
            }, cancellationToken);
        }
        catch (InvalidOperationException exception)
        {
            Finish(project, item, RenderQueueStatus.Failed, [.. plan.Diagnostics, exception.Message]);
            return;
        }

        item.OutputBytes = plan.Format == ExportFormat.PngSequence
            ? Directory.EnumerateFiles(item.OutputPath, "*.png").Sum(path => new FileInfo(path).Length)
            : new FileInfo(item.OutputPath).Length;
        item.ProducedPlayableOutput = item.OutputBytes > 0;
        item.EstimatedRemaining = TimeSpan.Zero;
        Finish(project, item, RenderQueueStatus.Completed, [.. plan.Diagnostics, $"Rendered {item.FramesRendered} frame(s) at {plan.Width}x{plan.Height}, {plan.FramesPerSecond} fps ({item.OutputBytes} bytes)."]);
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

    private static IEnumerable<string> FfmpegArguments(RenderPlan plan, string target)
    {
        string[] input =
        [
            "-y", "-v", "error",
            "-f", "rawvideo", "-pixel_format", "rgb24",
            "-video_size", $"{plan.Width}x{plan.Height}",
            "-framerate", plan.FramesPerSecond.ToString(CultureInfo.InvariantCulture),
            "-i", "-"
        ];
        var bitrate = plan.BitrateMbps > 0
            ? new[] { "-b:v", plan.BitrateMbps.ToString("0.###", CultureInfo.InvariantCulture) + "M" }
            : [];
        // yuv420p halves the chroma in both directions, so odd sizes are padded by one pixel.
        string[] evenSize = ["-vf", "pad=ceil(iw/2)*2:ceil(ih/2)*2"];
        string[] output = plan.Format switch
        {
            ExportFormat.Gif => ["-vf", "split[a][b];[a]palettegen[p];[b][p]paletteuse"],
            ExportFormat.PngSequence => ["-c:v", "png"],
            ExportFormat.WebM or ExportFormat.TransparentWebM => [.. evenSize, "-c:v", "libvpx-vp9", "-pix_fmt", "yuv420p", .. bitrate],
            _ => plan.MotionRenderMethod switch
            {
                MotionRenderMethod.Rgb => ["-c:v", "libx264rgb", "-pix_fmt", "rgb24", .. bitrate],
                MotionRenderMethod.Yuv444 => ["-c:v", "libx264", "-pix_fmt", "yuv444p", .. bitrate],
                _ => [.. evenSize, "-c:v", "libx264", "-pix_fmt", "yuv420p", .. bitrate]
            }
        };
        return [.. input, .. output, target];
    }

    private static string OutputExtension(ExportFormat format) => format switch
    {
        ExportFormat.PngSequence => "",
        ExportFormat.TransparentWebM => ".webm",
        _ => "." + format.ToString().ToLowerInvariant()
    };
}
