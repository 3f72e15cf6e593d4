using System.Diagnostics;
using System.Globalization;
using Rentator.Core.Studio;
using Rentator.Rendering.Preview;

namespace Rentator.App.Services;

/// <summary>
/// The FFmpeg media exporter that the video export, the MCP frame render and the render queue
/// share. It renders the base of a frame: the canvas background, the shape layers by type and
/// fill, and the video layers as frames of their media files decoded by FFmpeg, placed as the
/// editor preview places them; the video is encoded with the timeline audio mixed in. The
/// editor's other canvas layers (text, images, groups, characters, captions) are not painted
/// here: the video export lays them over this base afterwards.
/// </summary>
public sealed class DesktopVideoRenderService
{
    private const string Backend = "FFmpeg media compositor";
    private static readonly AnimationEngineService KeyframeEngine = new();
    private static readonly ObjectMotionEngineService MotionEngine = new();

    /// <summary>Renders the plan's whole duration to plan.OutputPath in the plan's format, reporting progress from 0 to 1.</summary>
    public async Task<RenderOutputResult> RenderAsync(StudioProject project, RenderPlan plan, IProgress<double>? progress, CancellationToken cancellationToken, string projectFolder)
    {
        var fps = Math.Max(1, plan.FramesPerSecond);
        var frameCount = Math.Max(1, (int)Math.Ceiling(plan.Duration.TotalSeconds * fps));
        var duration = frameCount / (double)fps;
        // A PNG sequence is a folder of numbered frames; GIF and PNG frames carry no audio.
        var target = plan.Format == ExportFormat.PngSequence ? Path.Combine(plan.OutputPath, "frame_%05d.png") : plan.OutputPath;
        var sources = plan.MixdownAudio && plan.Format is not (ExportFormat.Gif or ExportFormat.PngSequence) ? AudioSources(project, projectFolder) : [];
        var arguments = new List<string> { "-y", "-v", "error", "-f", "rawvideo", "-pixel_format", "rgba", "-video_size", $"{plan.Width}x{plan.Height}", "-framerate", fps.ToString(CultureInfo.InvariantCulture), "-i", "-" };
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
            arguments.AddRange(["-c:a", plan.Format is ExportFormat.WebM or ExportFormat.TransparentWebM ? "libopus" : "aac"]);
        }

        arguments.AddRange(["-t", duration.ToString("0.###", CultureInfo.InvariantCulture)]);
        arguments.AddRange(OutputArguments(plan));
        arguments.Add(target);

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        using var media = new MediaFrameSource();
        await RunFfmpegAsync(arguments, async input =>
        {
            for (var frame = 0; frame < frameCount; frame++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var time = frame / (double)fps;
                // Frames are composited off the caller's thread, so the window stays responsive while it exports.
                await input.WriteAsync(await Task.Run(() => RenderFrame(project, plan, time, media, projectFolder), cancellationToken), cancellationToken);
                progress?.Report((frame + 1d) / frameCount);
            }
        }, cancellationToken);

        var bytes = plan.Format == ExportFormat.PngSequence
            ? Directory.EnumerateFiles(plan.OutputPath, "*.png").Sum(path => new FileInfo(path).Length)
            : new FileInfo(plan.OutputPath).Length;
        // Playable: FFmpeg decodes the first frame of what it wrote.
        var playable = bytes > 0 && MediaLibraryService.RunTool(MediaLibraryService.ResolveFfmpegPath(), out _, "-v", "error", "-i", target, "-frames:v", "1", "-f", "null", "-");
        return new RenderOutputResult(plan.OutputPath, Backend, playable, bytes,
            [.. plan.Diagnostics, $"Rendered {frameCount} frame(s) at {plan.Width}x{plan.Height}, {fps} fps with {sources.Count} audio clip(s) ({bytes} bytes)."]);
    }

    /// <summary>
    /// Renders one frame to a PNG. The time is clamped to the plan's duration, and the result tells
    /// both the requested and the rendered time.
    /// </summary>
    public async Task<RenderFrameImageResult> RenderFrameImageAsync(StudioProject project, RenderPlan plan, double timeSeconds, string outputPath, CancellationToken cancellationToken, string projectFolder)
    {
        var rendered = Math.Clamp(timeSeconds, 0, Math.Max(0, plan.Duration.TotalSeconds));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        byte[] pixels;
        using (var media = new MediaFrameSource())
        {
            pixels = RenderFrame(project, plan, rendered, media, projectFolder);
        }

        await RunFfmpegAsync(["-y", "-v", "error", "-f", "rawvideo", "-pixel_format", "rgba", "-video_size", $"{plan.Width}x{plan.Height}", "-i", "-", "-frames:v", "1", "-c:v", "png", outputPath],
            input => input.WriteAsync(pixels, cancellationToken).AsTask(), cancellationToken);
        return new RenderFrameImageResult(outputPath, timeSeconds, rendered, plan.Width, plan.Height, new FileInfo(outputPath).Length,
            [.. plan.Diagnostics, $"Rendered the background, shape and video layers at {rendered:0.###} s."]);
    }

    /// <summary>The encoder arguments for the plan's format and motion render method.</summary>
    private static IEnumerable<string> OutputArguments(RenderPlan plan)
    {
        var bitrate = plan.BitrateMbps > 0
            ? new[] { "-b:v", plan.BitrateMbps.ToString("0.###", CultureInfo.InvariantCulture) + "M" }
            : [];
        // yuv420p halves the chroma in both directions, so odd sizes are padded by one pixel.
        string[] evenSize = ["-vf", "pad=ceil(iw/2)*2:ceil(ih/2)*2"];
        return plan.Format switch
        {
            ExportFormat.Gif => ["-vf", "split[a][b];[a]palettegen[p];[b][p]paletteuse"],
            ExportFormat.PngSequence => ["-c:v", "png"],
            ExportFormat.WebM or ExportFormat.TransparentWebM => [.. evenSize, "-c:v", "libvpx-vp9", "-pix_fmt", plan.Format == ExportFormat.TransparentWebM ? "yuva420p" : "yuv420p", .. bitrate],
            _ => plan.MotionRenderMethod switch
            {
                MotionRenderMethod.Rgb => ["-c:v", "libx264rgb", "-pix_fmt", "rgb24", .. bitrate],
                MotionRenderMethod.Yuv444 => ["-c:v", "libx264", "-pix_fmt", "yuv444p", .. bitrate],
                _ => [.. evenSize, "-c:v", "libx264", "-pix_fmt", "yuv420p", .. bitrate]
            }
        };
    }

    /// <summary>
    /// One frame of the base as RGBA bytes: the canvas background (clear for a transparent plan),
    /// then the visible top-level shape and video layers of the first scene in the preview's
    /// stacking order. A layer with timeline clips shows while one of them is active; a layer
    /// without clips always shows. Video layers with the AI cover-image role are left to the
    /// overlay, as are all other layer kinds.
    /// </summary>
    private static byte[] RenderFrame(StudioProject project, RenderPlan plan, double timeSeconds, MediaFrameSource media, string projectFolder)
    {
        var width = Math.Max(1, plan.Width);
        var height = Math.Max(1, plan.Height);
        var frame = new byte[checked(width * height * 4)];
        var background = plan.TransparentBackground ? new Rgba(0, 0, 0, 0) : ParseColor(project.Canvas.Background) ?? new Rgba(17, 24, 39, 1);
        for (var index = 0; index < frame.Length; index += 4)
        {
            (frame[index], frame[index + 1], frame[index + 2], frame[index + 3]) = (background.R, background.G, background.B, (byte)(plan.TransparentBackground ? 0 : 255));
        }

        var scene = project.Scenes.FirstOrDefault();
        if (scene is null)
        {
            return frame;
        }

        var time = TimeSpan.FromSeconds(timeSeconds);
        var clips = project.TimelineTracks
            .SelectMany((track, trackIndex) => track.Clips.Select(clip => (Clip: clip, TrackIndex: trackIndex)))
            .Where(item => !string.IsNullOrWhiteSpace(item.Clip.LayerId))
            .ToList();
        var canvas = new Placement(Math.Max(1, project.Canvas.Width), Math.Max(1, project.Canvas.Height), width, height, Math.Max(1, plan.FramesPerSecond));
        var layers = scene.Layers
            .Select((layer, layerIndex) => (Layer: layer, LayerIndex: layerIndex, Clips: clips.Where(item => item.Clip.LayerId!.Equals(layer.Id, StringComparison.OrdinalIgnoreCase)).ToList()))
            .Where(item => item.Layer.IsVisible && PaintsLayer(project, item.Layer))
            .Where(item => string.IsNullOrWhiteSpace(item.Layer.ParentGroupId) && string.IsNullOrWhiteSpace(item.Layer.GroupId))
            .Select(item => (item.Layer, item.LayerIndex, item.Clips, Active: item.Clips
                .Where(candidate => candidate.Clip.Start <= time && time < candidate.Clip.Start + candidate.Clip.Duration)
                .OrderByDescending(candidate => candidate.Clip.Start)
                .FirstOrDefault()))
            .Where(item => item.Clips.Count == 0 || item.Active.Clip is not null)
            // Tracks earlier in the list stack higher, with scene order breaking ties, as in the preview.
            .OrderBy(item => item.Active.Clip is null ? item.LayerIndex : (project.TimelineTracks.Count - item.Active.TrackIndex) * 10_000 + item.LayerIndex);
        foreach (var (layer, _, _, (clip, _)) in layers)
        {
            DrawLayer(frame, canvas, project, layer, clip, time, media, projectFolder);
        }

        return frame;
    }

    /// <summary>
    /// Places the layer as the preview does: its animated position plus keyframes and motions,
    /// its opacity, its scale (shapes keep scale 1), skew and rotation about its centre. A shape is
    /// filled by type (rectangle, circle, triangle, square) with its solid, linear or radial fill;
    /// a video layer shows its media file's frame at the clip's in-point plus the elapsed time at
    /// the clip's speed (held at the out-point), filling the layer box with the frame's aspect kept.
    /// </summary>
    private static void DrawLayer(byte[] frame, Placement canvas, StudioProject project, Layer layer, TimelineClip? clip, TimeSpan time, MediaFrameSource media, string projectFolder)
    {
        var local = clip is null ? time : time - clip.Start;
        var state = LayerAnimationEvaluator.Evaluate(layer, clip, local);
        var motion = MotionEngine.Evaluate(clip, local, layer.Width, layer.Height);
        var isShape = layer.Kind == LayerKind.Shape;
        var opacity = Math.Clamp(state.Opacity * KeyframeValue(clip, "opacity", local, 1) * motion.Opacity, 0, 1);
        var scaleX = isShape ? 1 : state.ScaleX * KeyframeValue(clip, "scale", local, 1) * motion.ScaleX;
        var scaleY = isShape ? 1 : state.ScaleY * KeyframeValue(clip, "scale", local, 1) * motion.ScaleY;
        if (opacity <= 0 || layer.Width <= 0 || layer.Height <= 0 || scaleX == 0 || scaleY == 0)
        {
            return;
        }

        var box = new LayerBox(
            state.X + KeyframeValue(clip, "x", local, 0) + motion.X + layer.Width / 2,
            state.Y + KeyframeValue(clip, "y", local, 0) + motion.Y + layer.Height / 2,
            layer.Width, layer.Height, scaleX, scaleY,
            (state.Rotation + KeyframeValue(clip, "rotation", local, 0) + motion.Rotation) * Math.PI / 180,
            Math.Tan(motion.SkewX * Math.PI / 180), Math.Tan(motion.SkewY * Math.PI / 180));
        if (isShape)
        {
            Paint(frame, canvas, box, opacity, ShapeSampler(layer, state.FillColor));
            return;
        }

        var asset = project.MediaAssets.FirstOrDefault(item => item.Id.Equals(layer.AssetId, StringComparison.OrdinalIgnoreCase));
        var path = asset is null ? null : MediaFile(asset, projectFolder);
        if (path is null)
        {
            return;
        }

        var speed = Math.Clamp(clip?.Speed ?? 1, 0.01, 16);
        var position = (clip?.InPoint ?? TimeSpan.Zero) + TimeSpan.FromTicks((long)(Math.Max(0L, local.Ticks) * speed));
        if (clip is not null && clip.OutPoint > clip.InPoint && position > clip.OutPoint)
        {
            position = clip.OutPoint;
        }

        // Frames are decoded at the layer's size on the output, cropped to the layer's aspect.
        var decodedWidth = Math.Max(1, (int)Math.Round(layer.Width * canvas.ScaleX));
        var decodedHeight = Math.Max(1, (int)Math.Round(layer.Height * canvas.ScaleY));
        var pixels = media.Frame(clip?.Id ?? layer.Id, path, position, speed, canvas.FramesPerSecond, decodedWidth, decodedHeight, layer.Width / layer.Height);
        if (pixels is null)
        {
            return;
        }

        Paint(frame, canvas, box, opacity, (u, v) =>
        {
            var index = (Math.Min(decodedHeight - 1, (int)(v * decodedHeight)) * decodedWidth + Math.Min(decodedWidth - 1, (int)(u * decodedWidth))) * 4;
            return new Rgba(pixels[index], pixels[index + 1], pixels[index + 2], pixels[index + 3] / 255d);
        });
    }

    /// <summary>
    /// The shape's colour at a point of its box (0-1 on both axes), or null outside the shape. The
    /// fill is the animated fill, else previewFill; a linear fill runs from it to the secondary
    /// colour along the gradient angle, a radial one from the centre to the corners.
    /// </summary>
    private static Func<double, double, Rgba?> ShapeSampler(Layer layer, string? fillColor)
    {
        string Metadata(string key, string fallback) => layer.Metadata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;
        var primary = ParseColor(string.IsNullOrWhiteSpace(fillColor) ? "#24313C" : fillColor) ?? ParseColor("#29B17E")!.Value;
        var secondary = ParseColor(Metadata("rentator.shape.fill.secondary", Metadata("previewAccent", "#4EA1D3"))) ?? primary;
        var kind = Metadata("rentator.shape.fill.kind", "Solid").Trim().ToLowerInvariant();
        var angle = double.TryParse(Metadata("rentator.shape.fill.gradientAngle", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out var degrees) ? degrees * Math.PI / 180 : 0;
        var type = Metadata("rentator.shape.type", "rectangle").ToLowerInvariant();
        // A square is centred in the box with its side set by the shorter edge; its fill spans the square.
        var side = Math.Min(layer.Width, layer.Height);
        var (squareWidth, squareHeight) = (side / layer.Width, side / layer.Height);
        return (u, v) =>
        {
            if (type == "square")
            {
                (u, v) = ((u - 0.5) / squareWidth + 0.5, (v - 0.5) / squareHeight + 0.5);
            }

            var inside = type switch
            {
                "circle" => (u - 0.5) * (u - 0.5) + (v - 0.5) * (v - 0.5) <= 0.25,
                "triangle" => Math.Abs(u - 0.5) <= v / 2,
                "square" => u is >= 0 and < 1 && v is >= 0 and < 1,
                _ => true
            };
            if (!inside)
            {
                return null;
            }

            var mix = kind switch
            {
                "linear" or "gradient" => Math.Clamp((u - 0.5) * Math.Cos(angle) + (v - 0.5) * Math.Sin(angle) + 0.5, 0, 1),
                "radial" => Math.Clamp(Math.Sqrt((u - 0.5) * (u - 0.5) + (v - 0.5) * (v - 0.5)) / 0.70710678118, 0, 1),
                _ => 0
            };
            return primary.Mix(secondary, mix);
        };
    }

    /// <summary>
    /// Blends the sampled colours into the frame over the layer's box on the output: each output
    /// pixel inside the box's bounds is taken back through the rotation, skew and scale to a point
    /// of the box (0-1 on both axes) and sampled there.
    /// </summary>
    private static void Paint(byte[] frame, Placement canvas, LayerBox box, double opacity, Func<double, double, Rgba?> sample)
    {
        var (cos, sin) = (Math.Cos(box.Rotation), Math.Sin(box.Rotation));
        // The skewed box's bounds, before rotation.
        var halfWidth = (Math.Abs(box.Width * box.ScaleX) + Math.Abs(box.SkewX * box.Height * box.ScaleY)) / 2;
        var halfHeight = (Math.Abs(box.Height * box.ScaleY) + Math.Abs(box.SkewY * box.Width * box.ScaleX)) / 2;
        var skewDeterminant = 1 - box.SkewX * box.SkewY;
        var reachX = Math.Abs(halfWidth * cos) + Math.Abs(halfHeight * sin);
        var reachY = Math.Abs(halfWidth * sin) + Math.Abs(halfHeight * cos);
        var left = Math.Max(0, (int)Math.Floor((box.CenterX - reachX) * canvas.ScaleX));
        var right = Math.Min(canvas.Width, (int)Math.Ceiling((box.CenterX + reachX) * canvas.ScaleX));
        var top = Math.Max(0, (int)Math.Floor((box.CenterY - reachY) * canvas.ScaleY));
        var bottom = Math.Min(canvas.Height, (int)Math.Ceiling((box.CenterY + reachY) * canvas.ScaleY));
        for (var y = top; y < bottom; y++)
        {
            var dy = (y + 0.5) / canvas.ScaleY - box.CenterY;
            for (var x = left; x < right; x++)
            {
                var dx = (x + 0.5) / canvas.ScaleX - box.CenterX;
                var (rx, ry) = (dx * cos + dy * sin, -dx * sin + dy * cos);
                var u = (rx - box.SkewX * ry) / skewDeterminant / (box.Width * box.ScaleX) + 0.5;
                var v = (ry - box.SkewY * rx) / skewDeterminant / (box.Height * box.ScaleY) + 0.5;
                if (u < 0 || u >= 1 || v < 0 || v >= 1 || sample(u, v) is not { } color)
                {
                    continue;
                }

                // Straight alpha "over": on an opaque pixel a plain blend, on a clear one the colour itself.
                var alpha = Math.Clamp(color.A * opacity, 0, 1);
                var index = (y * canvas.Width + x) * 4;
                var below = frame[index + 3] / 255d * (1 - alpha);
                var coverage = alpha + below;
                if (coverage <= 0)
                {
                    continue;
                }

                frame[index] = (byte)Math.Round((color.R * alpha + frame[index] * below) / coverage);
                frame[index + 1] = (byte)Math.Round((color.G * alpha + frame[index + 1] * below) / coverage);
                frame[index + 2] = (byte)Math.Round((color.B * alpha + frame[index + 2] * below) / coverage);
                frame[index + 3] = (byte)Math.Round(coverage * 255);
            }
        }
    }

    /// <summary>The clip's keyframed value of a property, as the preview evaluates it; the fallback without keyframes.</summary>
    private static double KeyframeValue(TimelineClip? clip, string property, TimeSpan local, double fallback)
    {
        var frames = clip?.Keyframes.Where(frame => frame.Property.Equals(property, StringComparison.OrdinalIgnoreCase)).OrderBy(frame => frame.At).ToList() ?? [];
        if (frames.Count == 0)
        {
            return fallback;
        }

        var next = frames.FindIndex(frame => local <= frame.At);
        return next == 0 ? frames[0].Value : next < 0 ? frames[^1].Value : KeyframeEngine.Interpolate(frames[next - 1], frames[next], local);
    }

    private static bool IsCoverImageLayer(Layer layer) => layer.Metadata.TryGetValue("role", out var role) && role.Equals("ai-cover-image", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the base paints the layer: a shape, or a video layer (a Video layer, or a Media or
    /// Image layer whose project asset is a video, as the editor places imported clips) that is
    /// not the AI cover image. The video export's overlay draws every other layer.
    /// </summary>
    internal static bool PaintsLayer(StudioProject project, Layer layer) =>
        layer.Kind == LayerKind.Shape || !IsCoverImageLayer(layer) && (layer.Kind == LayerKind.Video || layer.Kind is LayerKind.Media or LayerKind.Image
            && project.MediaAssets.Any(asset => asset.Kind == AssetKind.Video && asset.Id.Equals(layer.AssetId, StringComparison.OrdinalIgnoreCase)));

    /// <summary>The asset's file: its source, else the project copy under ProjectRelativePath; null when neither exists.</summary>
    private static string? MediaFile(MediaAsset asset, string projectFolder)
    {
        var path = File.Exists(asset.SourcePath) ? asset.SourcePath : Path.Combine(projectFolder, (asset.ProjectRelativePath ?? "").Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(path) ? path : null;
    }

    /// <summary>#RRGGBB or #AARRGGBB (also #RGB and #ARGB), with or without '#'; null when unreadable.</summary>
    private static Rgba? ParseColor(string? value)
    {
        var hex = value?.Trim().TrimStart('#') ?? "";
        if (hex.Length is 3 or 4)
        {
            hex = string.Concat(hex.Select(digit => $"{digit}{digit}"));
        }

        if (hex.Length is not (6 or 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
        {
            return null;
        }

        return new Rgba((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, hex.Length == 8 ? (argb >> 24) / 255d : 1);
    }

    private readonly record struct Rgba(byte R, byte G, byte B, double A)
    {
        public Rgba Mix(Rgba other, double amount) => amount <= 0 ? this : new Rgba(
            (byte)Math.Round(R + (other.R - R) * amount), (byte)Math.Round(G + (other.G - G) * amount),
            (byte)Math.Round(B + (other.B - B) * amount), A + (other.A - A) * amount);
    }

    /// <summary>The canvas (in canvas units) mapped onto the output frame (in pixels) and the output frame rate.</summary>
    private readonly record struct Placement(int CanvasWidth, int CanvasHeight, int Width, int Height, int FramesPerSecond)
    {
        public double ScaleX => (double)Width / CanvasWidth;
        public double ScaleY => (double)Height / CanvasHeight;
    }

    /// <summary>A layer's box in canvas units: its centre, size, scale, rotation in radians and the tangents of its skew angles.</summary>
    private readonly record struct LayerBox(double CenterX, double CenterY, double Width, double Height, double ScaleX, double ScaleY, double Rotation, double SkewX, double SkewY);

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
        catch (IOException exception)
        {
            // FFmpeg closed its input early because it failed; its own message below tells why.
            await ffmpeg.WaitForExitAsync(cancellationToken);
            if (ffmpeg.ExitCode == 0)
            {
                throw new InvalidOperationException("FFmpeg stopped reading the frames.", exception);
            }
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
            .Select(item => (Path: MediaFile(item.Asset!, projectFolder)!, item.Clip))
            .Where(item => item.Path is not null)
            .Select(item => (item.Path, item.Clip.Start, item.Clip.InPoint, item.Clip.Duration, item.Clip.Speed <= 0 ? 1 : item.Clip.Speed,
                // The clip volume times the asset's audio state volume, each clamped to 0-1, as the audio export mixes them.
                Math.Clamp(item.Clip.Volume, 0, 1) * Math.Clamp(project.AudioClips.FirstOrDefault(state => item.Clip.AssetId!.Equals(state.SourceAssetId, StringComparison.OrdinalIgnoreCase))?.Volume ?? 1, 0, 1)))
            .ToList();

    /// <summary>
    /// The decoded frames of the video layers: one FFmpeg per clip decodes its media file from the
    /// time first asked for, at the clip's speed and the output frame rate, to RGBA at the layer's
    /// size, and later times are read on from that stream. A jump back or far ahead starts the
    /// decoder again there; past the end of the file the last frame holds.
    /// </summary>
    private sealed class MediaFrameSource : IDisposable
    {
        private readonly Dictionary<string, Decoder> _decoders = [];

        public byte[]? Frame(string key, string path, TimeSpan position, double speed, int fps, int width, int height, double aspect)
        {
            if (!_decoders.TryGetValue(key, out var decoder) || !decoder.Reaches(position, width, height))
            {
                decoder?.Dispose();
                _decoders[key] = decoder = new Decoder(path, position, speed, fps, width, height, aspect);
            }

            return decoder.Frame(position);
        }

        public void Dispose()
        {
            foreach (var decoder in _decoders.Values)
            {
                decoder.Dispose();
            }
        }

        private sealed class Decoder : IDisposable
        {
            private readonly Process _ffmpeg;
            private readonly TimeSpan _start;
            private readonly double _speed;
            private readonly int _fps;
            private readonly int _width;
            private readonly int _height;
            private byte[]? _frame;
            private byte[] _next;
            private int _index = -1;
            private bool _ended;

            public Decoder(string path, TimeSpan start, double speed, int fps, int width, int height, double aspect)
            {
                (_start, _speed, _fps, _width, _height) = (start, speed, fps, width, height);
                _next = new byte[checked(width * height * 4)];
                var startInfo = new ProcessStartInfo { FileName = MediaLibraryService.ResolveFfmpegPath(), UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
                // Each output frame holds the last source frame at or before its time (round=up); the
                // frame is cropped to the layer's aspect about its centre, then scaled to the layer's size.
                var filter = string.Format(CultureInfo.InvariantCulture, "setpts=(PTS-STARTPTS)/{0:0.####},fps={1}:round=up,crop='min(iw,ih*{2:0.######})':'min(ih,iw/{2:0.######})',scale={3}:{4}", speed, fps, aspect, width, height);
                foreach (var argument in new[] { "-v", "error", "-ss", start.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture), "-i", path, "-an", "-vf", filter, "-f", "rawvideo", "-pix_fmt", "rgba", "-" })
                {
                    startInfo.ArgumentList.Add(argument);
                }

                _ffmpeg = Process.Start(startInfo) ?? throw new InvalidOperationException("FFmpeg could not be started.");
                _ffmpeg.StandardError.ReadToEndAsync();
            }

            /// <summary>False when the position is behind this stream or far ahead of it, or the size differs.</summary>
            public bool Reaches(TimeSpan position, int width, int height)
            {
                var wanted = Index(position);
                return width == _width && height == _height && wanted >= Math.Max(0, _index) && (wanted - _index <= 2 * _fps || _ended);
            }

            /// <summary>The frame at the position: the last one decoded when the file ends first, null when it gave none.</summary>
            public byte[]? Frame(TimeSpan position)
            {
                var wanted = Index(position);
                while (_index < wanted && !_ended)
                {
                    if (_ffmpeg.StandardOutput.BaseStream.ReadAtLeast(_next, _next.Length, throwOnEndOfStream: false) < _next.Length)
                    {
                        _ended = true;
                        break;
                    }

                    (_frame, _next) = (_next, _frame ?? new byte[_next.Length]);
                    _index++;
                }

                return _frame;
            }

            private int Index(TimeSpan position) => (int)Math.Round((position - _start).TotalSeconds / _speed * _fps);

            public void Dispose()
            {
                if (!_ffmpeg.HasExited)
                {
                    _ffmpeg.Kill(entireProcessTree: true);
                }

                _ffmpeg.Dispose();
            }
        }
    }
}
