using System.Diagnostics;
using System.Globalization;
using Rentator.Core.Studio;
using Rentator.Rendering.Preview;

namespace Rentator.App.Services;

/// <summary>
/// The FFmpeg media exporter that the video export and the MCP frame render share: the timeline's
/// media layers are composited frame by frame by the Rendering.Preview CPU compositor and encoded
/// with the timeline audio mixed in. The editor's canvas layers are laid over this base afterwards.
/// </summary>
public sealed class DesktopVideoRenderService
{
    /// <summary>Renders the plan's whole duration to plan.OutputPath, reporting progress from 0 to 1.</summary>
    public async Task RenderAsync(StudioProject project, RenderPlan plan, IProgress<double>? progress, CancellationToken cancellationToken, string projectFolder)
    {
        var fps = Math.Max(1, plan.FramesPerSecond);
        var frameCount = Math.Max(1, (int)Math.Ceiling(plan.Duration.TotalSeconds * fps));
        var duration = frameCount / (double)fps;
        var sources = plan.MixdownAudio ? AudioSources(project, projectFolder) : [];
        var arguments = new List<string> { "-y", "-v", "error", "-f", "rawvideo", "-pixel_format", "rgb24", "-video_size", $"{plan.Width}x{plan.Height}", "-framerate", fps.ToString(CultureInfo.InvariantCulture), "-i", "-" };
        foreach (var source in sources)
        {
            arguments.AddRange(["-i", source.Path]);
        }

        arguments.Add("-map");
        arguments.Add("0:v");
        if (sources.Count > 0)
        {
            // Each source is cut to its clip's span of the file, sped, set to its volume and delayed
            // to its start on the timeline; amix then sums them without lowering the level.
            var filters = sources.Select((source, index) => string.Format(CultureInfo.InvariantCulture,
                "[{0}:a]atrim=start={1:0.###}:duration={2:0.###},asetpts=PTS-STARTPTS,atempo={3:0.###},volume={4:0.###},adelay={5}:all=1[a{0}]",
                index + 1, source.InPoint.TotalSeconds, source.Duration.TotalSeconds * source.Speed, Math.Clamp(source.Speed, 0.5, 2), source.Volume, (long)source.Start.TotalMilliseconds));
            arguments.AddRange(["-filter_complex", string.Join(';', filters) + ";" + string.Concat(sources.Select((_, index) => $"[a{index + 1}]")) + $"amix=inputs={sources.Count}:normalize=0[mixout]", "-map", "[mixout]"]);
            arguments.AddRange(["-c:a", plan.Format == ExportFormat.WebM ? "libopus" : "aac"]);
        }

        arguments.AddRange(["-t", duration.ToString("0.###", CultureInfo.InvariantCulture)]);
        arguments.AddRange(plan.Format is ExportFormat.WebM or ExportFormat.TransparentWebM
            ? ["-c:v", "libvpx-vp9", "-pix_fmt", "yuv420p"]
            : ["-vf", "pad=ceil(iw/2)*2:ceil(ih/2)*2", "-c:v", "libx264", "-pix_fmt", "yuv420p"]);
        arguments.AddRange(["-b:v", Math.Max(1, plan.BitrateMbps).ToString("0.##", CultureInfo.InvariantCulture) + "M", plan.OutputPath]);

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(plan.OutputPath))!);
        await RunFfmpegAsync(arguments, async input =>
        {
            for (var frame = 0; frame < frameCount; frame++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var time = frame / (double)fps;
                // Frames are composited off the caller's thread, so the window stays responsive while it exports.
                await input.WriteAsync(await Task.Run(() => GlslTransitionExportCompositor.RenderFrame(project, plan, time), cancellationToken), cancellationToken);
                progress?.Report((frame + 1d) / frameCount);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Renders one frame to a PNG. The time is clamped to the plan's duration, and the result tells
    /// both the requested and the rendered time.
    /// </summary>
    public async Task<DesktopFrameRenderResult> RenderFrameImageAsync(StudioProject project, RenderPlan plan, double timeSeconds, string outputPath, CancellationToken cancellationToken, string projectFolder)
    {
        var rendered = Math.Clamp(timeSeconds, 0, Math.Max(0, plan.Duration.TotalSeconds));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        var pixels = GlslTransitionExportCompositor.RenderFrame(project, plan, rendered);
        await RunFfmpegAsync(["-y", "-v", "error", "-f", "rawvideo", "-pixel_format", "rgb24", "-video_size", $"{plan.Width}x{plan.Height}", "-i", "-", "-frames:v", "1", "-c:v", "png", outputPath],
            input => input.WriteAsync(pixels, cancellationToken).AsTask(), cancellationToken);
        return new DesktopFrameRenderResult(outputPath, timeSeconds, rendered, plan.Width, plan.Height, new FileInfo(outputPath).Length,
            [.. plan.Diagnostics, $"Rendered the media layers at {rendered:0.###} s with the CPU compositor."]);
    }

    /// <summary>Runs FFmpeg with the arguments, feeds its standard input and throws with its message when it fails.</summary>
    internal static async Task RunFfmpegAsync(IEnumerable<string> arguments, Func<Stream, Task> writeFrames, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo { FileName = MediaLibraryService.ResolveFfmpegPath(), UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var ffmpeg = Process.Start(startInfo) ?? throw new InvalidOperationException("FFmpeg could not be started.");
        var errorTask = ffmpeg.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await writeFrames(ffmpeg.StandardInput.BaseStream);
            ffmpeg.StandardInput.Close();
            await ffmpeg.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            ffmpeg.Kill(entireProcessTree: true);
            throw;
        }

        var error = await errorTask;
        if (ffmpeg.ExitCode != 0)
        {
            throw new InvalidOperationException("FFmpeg failed: " + error.Trim());
        }
    }

    /// <summary>The audible clips of unmuted audio tracks whose file exists: the source, else the project copy.</summary>
    private static List<(string Path, TimeSpan Start, TimeSpan InPoint, TimeSpan Duration, double Speed, double Volume)> AudioSources(StudioProject project, string projectFolder) =>
        project.TimelineTracks
            .Where(track => track.Kind == TrackKind.Audio && !track.IsMuted)
            .SelectMany(track => track.Clips)
            .Select(clip => (Clip: clip, Asset: project.MediaAssets.FirstOrDefault(asset => asset.Id.Equals(clip.AssetId, StringComparison.OrdinalIgnoreCase))))
            .Where(item => item.Asset is not null && item.Clip.Volume > 0 && item.Clip.Duration > TimeSpan.Zero)
            .Select(item => (Path: File.Exists(item.Asset!.SourcePath) ? item.Asset.SourcePath : Path.Combine(projectFolder, item.Asset.ProjectRelativePath.Replace('/', Path.DirectorySeparatorChar)), item.Clip))
            .Where(item => File.Exists(item.Path))
            .Select(item => (item.Path, item.Clip.Start, item.Clip.InPoint, item.Clip.Duration, item.Clip.Speed <= 0 ? 1 : item.Clip.Speed,
                // The clip volume times the asset's audio state volume, each clamped to 0-1, as the audio export mixes them.
                Math.Clamp(item.Clip.Volume, 0, 1) * Math.Clamp(project.AudioClips.FirstOrDefault(state => item.Clip.AssetId!.Equals(state.SourceAssetId, StringComparison.OrdinalIgnoreCase))?.Volume ?? 1, 0, 1)))
            .ToList();
}

public sealed record DesktopFrameRenderResult(
    string OutputPath,
    double RequestedTimeSeconds,
    double RenderedTimeSeconds,
    int Width,
    int Height,
    long Bytes,
    IReadOnlyList<string> Diagnostics);
