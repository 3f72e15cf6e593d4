/*
 * Exports the project as a video, a still image or an audio mix. Video export first renders a
 * media and audio base with DesktopVideoRenderService into a temporary folder. It then pipes
 * WPF-rendered canvas overlays, frame by frame, into an FFmpeg process that lays them over the
 * base and encodes the final file. RenderEditorCanvasVideoAsync instead pipes full frames with
 * media drawn in and mixes the audio in the same FFmpeg call. Both pipe methods share
 * RenderCanvasOverlayPixels, and ResolveTimelineAudioSources supplies the audio inputs for the
 * FFmpeg mix filters. Progress goes to ExportProgress and ExportProgressStatus: the base render
 * spans 0.04 to 0.38 and composition spans 0.40 to 0.96.
 */
using System.Collections.ObjectModel; using System.Diagnostics; using System.Globalization; using System.IO; using System.Text; using System.Text.Json; using System.Text.RegularExpressions; using Rentator.App.Infrastructure; using Rentator.App.Services; using Rentator.Core; using Rentator.Core.Studio; using Rentator.Rendering.Preview; using Rentator.Persistence; using System.Net.Http; using System.Net.Http.Json; using SkiaSharp; using Microsoft.Web.WebView2.Wpf; using System.Windows.Controls; using System.Windows.Media.Imaging; using System.Windows.Threading; using SkiaSharp.Skottie; using System.Text.Encodings.Web; using System.Windows; using System.Windows.Input;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject {
    private async Task ExportVideoAsync(string outputPath) {
        // The profile exists only for this export and gets a fresh id. "WEBM" maps to WebM and
        // "MOV" to Mov; any other value falls back to MP4. The frame rate is fixed at 30 whatever
        // the UI holds.
        var profile = new ExportQualityProfile { Id = $"direct-{Guid.NewGuid():N}", Name = $"{ExportVideoFormat} {ExportWidth}x{ExportHeight}", Format = ExportVideoFormat switch { "WEBM" => ExportFormat.WebM, "MOV" => ExportFormat.Mov, _ => ExportFormat.Mp4 }, Width = ExportWidth, Height = ExportHeight, FramesPerSecond = 30, BitrateMbps = ExportBitrateMbps, MixdownAudio = true, ApplyWatermark = false, MotionRenderMethod = SelectedExportMotionRenderMethod?.Method ?? default(MotionRenderMethod) };
        // The profile sits in Project.ExportProfiles only while this method runs; the finally
        // block removes it again, even when rendering throws.
        Project.ExportProfiles.Add(profile);
        // Each export gets its own GUID-named folder under the temp path, so two exports never
        // share intermediate files; the finally block deletes it.
        var temporaryDirectory = Path.Combine(Path.GetTempPath(), "Rentator", "FidelityExport", Guid.NewGuid().ToString("N"));
        try {
            Directory.CreateDirectory(temporaryDirectory);
            var basePlan = new ExportPipelineService().BuildRenderPlan(Project, profile, outputPath);
            // The base keeps the extension of the final output, so "clip.mp4" gives
            // "timeline-base.mp4" in the temporary folder.
            var baseOutputPath = Path.Combine(temporaryDirectory, "timeline-base" + Path.GetExtension(outputPath));
            // Maps the base render's 0..1 progress onto 0.04..0.38. For example, 0.5 becomes 0.04
            // + 0.5 × 0.34 = 0.21; composition then continues from 0.40.
            var progress = new Progress<double>(value => { ExportProgress = 0.04 + Math.Clamp(value, 0, 1) * 0.34; ExportProgressStatus = "Compositing media and audio..."; });
            var baseResult = await new DesktopVideoRenderService().RenderAsync(Project, basePlan with { OutputPath = baseOutputPath }, progress, CancellationToken.None, ProjectFolder);
            // Composition is skipped when FFmpeg cannot read the base back; the joined diagnostics
            // go into the exception message.
            if (!baseResult.IsPlayable) throw new InvalidOperationException("FFmpeg could not read the rendered media base back: " + string.Join(" ", baseResult.Diagnostics));
            // Reads the base file and writes the overlaid result to the real output path, reusing
            // the same plan so frame count and size match.
            await CompositeCanvasOverlayOntoVideoAsync(baseOutputPath, outputPath, basePlan);
            ExportProgress = 1; ExportProgressStatus = "Export complete."; StatusMessage = "Exported video to " + outputPath + ".";
            AddDirectExportHistory("Video", outputPath, $"Exported with the shared WPF canvas layer renderer over the {baseResult.Backend} base ({baseResult.Bytes} bytes) and FFmpeg media/audio encoding.");
        }
        finally {
            // Cleanup runs on success and on failure; TryDeleteExportDirectory ignores IO and
            // access errors, so a locked temp file does not replace the export's own exception.
            TryDeleteExportDirectory(temporaryDirectory);
            Project.ExportProfiles.Remove(profile);
            RefreshDiagnostics();
            RefreshCollections();
        }
    }


    /// <summary>
    /// Renders the whole frame, media included, through WPF and encodes it with the audio mix in a
    /// single FFmpeg process. frameProgress receives (frames rendered, total frames) after each
    /// frame is written.
    /// </summary>
    private async Task RenderEditorCanvasVideoAsync(string outputPath, RenderPlan plan, MotionRenderMethod motionRenderMethod, Action<int, int>? frameProgress = null) {
        var ffmpegPath = ResolveFfmpegPathForGoogleVeo();
        if (string.IsNullOrWhiteSpace(ffmpegPath)) throw new InvalidOperationException("FFmpeg is required to export the editor canvas.");
        var fps = Math.Max(1, plan.FramesPerSecond);
        // Rounds the frame count up, with a minimum of 1. For example, 10.01 s at 30 fps gives
        // 300.3, which becomes 301 frames; a zero-length plan still yields one frame.
        var frameCount = Math.Max(1, (int)Math.Ceiling(plan.Duration.TotalSeconds * fps));
        // The duration is re-derived from whole frames (301 / 30 = 10.033 s), so the -t limit and
        // the audio mix end exactly with the last piped frame.
        var duration = TimeSpan.FromSeconds(frameCount / (double)fps);
        // When mixdown is off, the empty list takes the silent-audio branch below.
        var sources = plan.MixdownAudio ? ResolveTimelineAudioSources() : [];
        var startInfo = new ProcessStartInfo { FileName = ffmpegPath, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true };
        startInfo.ArgumentList.Add("-hide_banner"); startInfo.ArgumentList.Add("-loglevel"); startInfo.ArgumentList.Add("warning");
        // The declared raw format and size must match what RenderCanvasOverlayPixels returns:
        // Bgra32, width × height × 4 bytes per frame, with no header.
        startInfo.ArgumentList.Add("-f"); startInfo.ArgumentList.Add("rawvideo"); startInfo.ArgumentList.Add("-pixel_format"); startInfo.ArgumentList.Add("bgra");
        startInfo.ArgumentList.Add("-video_size"); startInfo.ArgumentList.Add(string.Format(CultureInfo.InvariantCulture, "{0}x{1}", plan.Width, plan.Height));
        startInfo.ArgumentList.Add("-framerate"); startInfo.ArgumentList.Add(fps.ToString(CultureInfo.InvariantCulture)); startInfo.ArgumentList.Add("-i"); startInfo.ArgumentList.Add("pipe:0");
        if (sources.Count == 0) {
            // An endless silent stereo 48 kHz source gives the output an audio stream even with no
            // clips; -t below is what ends it.
            startInfo.ArgumentList.Add("-f"); startInfo.ArgumentList.Add("lavfi"); startInfo.ArgumentList.Add("-i"); startInfo.ArgumentList.Add("anullsrc=channel_layout=stereo:sample_rate=48000");
            startInfo.ArgumentList.Add("-map"); startInfo.ArgumentList.Add("0:v"); startInfo.ArgumentList.Add("-map"); startInfo.ArgumentList.Add("1:a");
        }
        else {
            foreach (var source in sources) { startInfo.ArgumentList.Add("-i"); startInfo.ArgumentList.Add(source.Path); }
            // The last argument is 1 here and 0 in ExportAudioMixAsync, matching the index of the
            // first audio input in each command, because input 0 is the piped video here.
            startInfo.ArgumentList.Add("-filter_complex"); startInfo.ArgumentList.Add(BuildAudioMixFilter(sources, duration, 1));
            startInfo.ArgumentList.Add("-map"); startInfo.ArgumentList.Add("0:v"); startInfo.ArgumentList.Add("-map"); startInfo.ArgumentList.Add("[mixout]");
        }
        // Caps the output at the frame-rounded duration, which also stops anullsrc and audio
        // inputs longer than the video.
        startInfo.ArgumentList.Add("-t"); startInfo.ArgumentList.Add(FormatFfmpegSeconds(duration.TotalSeconds));
        startInfo.ArgumentList.Add("-c:v");
        if (plan.Format == ExportFormat.WebM) {
            // Yuv444 keeps full chroma resolution (yuv444p). Other methods use
            // yuv420p.
            startInfo.ArgumentList.Add("libvpx-vp9"); startInfo.ArgumentList.Add("-pix_fmt"); startInfo.ArgumentList.Add(motionRenderMethod == MotionRenderMethod.Yuv444 ? "yuv444p" : "yuv420p");
        }
        else if (motionRenderMethod == MotionRenderMethod.Rgb) {
            // libx264rgb is lossless and keeps RGB data without YUV conversion.
            startInfo.ArgumentList.Add("libx264rgb"); startInfo.ArgumentList.Add("-pix_fmt"); startInfo.ArgumentList.Add("bgr0");
            startInfo.ArgumentList.Add("-qp"); startInfo.ArgumentList.Add("0");
        }
        else {
            startInfo.ArgumentList.Add("libx264"); startInfo.ArgumentList.Add("-pix_fmt"); startInfo.ArgumentList.Add(motionRenderMethod == MotionRenderMethod.Yuv444 ? "yuv444p" : "yuv420p");
        }
        // The bitrate is at least 1 Mbps and uses invariant formatting with up to two decimals:
        // 7.5 becomes "7.5M" and 0 becomes "1M".
        startInfo.ArgumentList.Add("-b:v"); startInfo.ArgumentList.Add(Math.Max(1, plan.BitrateMbps).ToString("0.##", CultureInfo.InvariantCulture) + "M");
        // Opus for WebM, AAC for MP4 and MOV; only MP4 gets +faststart.
        startInfo.ArgumentList.Add("-c:a"); startInfo.ArgumentList.Add(plan.Format == ExportFormat.WebM ? "libopus" : "aac");
        if (plan.Format == ExportFormat.Mp4) { startInfo.ArgumentList.Add("-movflags"); startInfo.ArgumentList.Add("+faststart"); }
        startInfo.ArgumentList.Add("-y"); startInfo.ArgumentList.Add(outputPath);
        using var ffmpeg = Process.Start(startInfo) ?? throw new InvalidOperationException("Unable to start FFmpeg for editor-canvas export.");
        // Both output pipes are drained from the start. If stderr filled its buffer while this
        // method was blocked writing frames, FFmpeg and the writer would wait on each other.
        var stderrTask = ffmpeg.StandardError.ReadToEndAsync(); var stdoutTask = ffmpeg.StandardOutput.ReadToEndAsync();
        // Closing this stream is what tells FFmpeg the input has ended. It is disposed in the
        // finally block before WaitForExitAsync, otherwise the wait would never return.
        Stream? rawFrames = ffmpeg.StandardInput.BaseStream;
        try {
            for (var frameIndex = 0; frameIndex < frameCount; frameIndex++) {
                var time = TimeSpan.FromSeconds(frameIndex / (double)fps);
                // Only PixelPreciseFrames asks the layer drawing for the frame-quantized path;
                // every method draws media in.
                var overlay = RenderCanvasOverlayPixels(time, plan.Width, plan.Height, includeMedia: true, frameQuantizedPath: motionRenderMethod == MotionRenderMethod.PixelPreciseFrames);
                await rawFrames.WriteAsync(overlay);
                // Maps the frames onto 0.04..0.96. For example, frame 150 of 300 gives 0.04 + 0.92
                // × 0.5 = 0.50.
                ExportProgress = 0.04 + 0.92 * ((frameIndex + 1d) / frameCount);
                ExportProgressStatus = $"Rendering editor layers ({frameIndex + 1:N0}/{frameCount:N0})...";
                frameProgress?.Invoke(frameIndex + 1, frameCount);
            }
        } finally { if (rawFrames is not null) await rawFrames.DisposeAsync(); }
        await ffmpeg.WaitForExitAsync();
        var stderr = await stderrTask; await stdoutTask;
        // A non-zero exit turns the collected stderr into the exception text.
        if (ffmpeg.ExitCode != 0) throw new InvalidOperationException("FFmpeg editor-canvas export failed: " + stderr);
    }

    /// <summary>
    /// Lays the piped canvas overlay (input 1) over the base video (input 0) and re-encodes it.
    /// Unlike the full-canvas path, it ignores the motion render method: WebM uses VP9 and Opus,
    /// and everything else uses x264 yuv420p and AAC.
    /// </summary>
    private async Task CompositeCanvasOverlayOntoVideoAsync(string baseVideoPath, string outputPath, RenderPlan plan) {
        var ffmpegPath = ResolveFfmpegPathForGoogleVeo();
        if (string.IsNullOrWhiteSpace(ffmpegPath)) throw new InvalidOperationException("FFmpeg is required to compose the editor canvas during video export.");
        var fps = Math.Max(1, plan.FramesPerSecond);
        var frameCount = Math.Max(1, (int)Math.Ceiling(plan.Duration.TotalSeconds * fps));
        var duration = TimeSpan.FromSeconds(frameCount / (double)fps);
        var startInfo = new ProcessStartInfo { FileName = ffmpegPath, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true };
        startInfo.ArgumentList.Add("-hide_banner"); startInfo.ArgumentList.Add("-loglevel"); startInfo.ArgumentList.Add("warning");
        startInfo.ArgumentList.Add("-i"); startInfo.ArgumentList.Add(baseVideoPath);
        startInfo.ArgumentList.Add("-f"); startInfo.ArgumentList.Add("rawvideo"); startInfo.ArgumentList.Add("-pixel_format"); startInfo.ArgumentList.Add("bgra");
        startInfo.ArgumentList.Add("-video_size"); startInfo.ArgumentList.Add(string.Format(CultureInfo.InvariantCulture, "{0}x{1}", plan.Width, plan.Height));
        startInfo.ArgumentList.Add("-framerate"); startInfo.ArgumentList.Add(fps.ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add("-i"); startInfo.ArgumentList.Add("pipe:0");
        // shortest=1 ends the composite when either input runs out, so a base shorter than the
        // piped frames also shortens the output.
        startInfo.ArgumentList.Add("-filter_complex"); startInfo.ArgumentList.Add("[0:v][1:v]overlay=shortest=1:format=auto[composited]");
        startInfo.ArgumentList.Add("-map"); startInfo.ArgumentList.Add("[composited]");
        // The "?" makes the base audio optional, so a base without an audio stream still composes
        // instead of failing the mapping.
        startInfo.ArgumentList.Add("-map"); startInfo.ArgumentList.Add("0:a?");
        startInfo.ArgumentList.Add("-t"); startInfo.ArgumentList.Add(FormatFfmpegSeconds(duration.TotalSeconds));
        if (plan.Format == ExportFormat.WebM) {
            startInfo.ArgumentList.Add("-c:v"); startInfo.ArgumentList.Add("libvpx-vp9"); startInfo.ArgumentList.Add("-b:v"); startInfo.ArgumentList.Add(Math.Max(1, plan.BitrateMbps).ToString("0.##", CultureInfo.InvariantCulture) + "M"); startInfo.ArgumentList.Add("-c:a"); startInfo.ArgumentList.Add("libopus");
        }
        else {
            startInfo.ArgumentList.Add("-c:v"); startInfo.ArgumentList.Add("libx264"); startInfo.ArgumentList.Add("-pix_fmt"); startInfo.ArgumentList.Add("yuv420p"); startInfo.ArgumentList.Add("-b:v"); startInfo.ArgumentList.Add(Math.Max(1, plan.BitrateMbps).ToString("0.##", CultureInfo.InvariantCulture) + "M"); startInfo.ArgumentList.Add("-c:a"); startInfo.ArgumentList.Add("aac");
            if (plan.Format == ExportFormat.Mp4) { startInfo.ArgumentList.Add("-movflags"); startInfo.ArgumentList.Add("+faststart"); }
        }
        startInfo.ArgumentList.Add("-y"); startInfo.ArgumentList.Add(outputPath);
        using var ffmpeg = Process.Start(startInfo) ?? throw new InvalidOperationException("Unable to start FFmpeg for editor-canvas composition.");
        var stderrTask = ffmpeg.StandardError.ReadToEndAsync();
        var stdoutTask = ffmpeg.StandardOutput.ReadToEndAsync();
        Stream? rawFrames = ffmpeg.StandardInput.BaseStream;
        try {
            for (var frameIndex = 0; frameIndex < frameCount; frameIndex++) {
                var time = TimeSpan.FromSeconds(frameIndex / (double)fps);
                // Existing media layers remain owned by the shared FFmpeg media exporter.
                var overlay = RenderCanvasOverlayPixels(time, plan.Width, plan.Height);
                // The overlay is drawn without media or background, so its transparent pixels let
                // the base frame show through.
                await rawFrames.WriteAsync(overlay);
                // Composition progress spans 0.40..0.96, continuing after the base render's 0.38.
                ExportProgress = 0.40 + 0.56 * ((frameIndex + 1d) / frameCount);
                ExportProgressStatus = $"Rendering editor layers ({frameIndex + 1:N0}/{frameCount:N0})...";
            }
        }
        finally { if (rawFrames is not null) await rawFrames.DisposeAsync(); }
        await ffmpeg.WaitForExitAsync();
        var stderr = await stderrTask; await stdoutTask;
        if (ffmpeg.ExitCode != 0) throw new InvalidOperationException("FFmpeg editor-canvas composition failed: " + stderr);
    }

    /// <summary>
    /// Draws the layers visible at the given time into a DrawingVisual using canvas coordinates
    /// scaled to the output size. It returns top-down BGRA bytes with a stride of width × 4.
    /// Without includeMedia, no background is painted and uncovered pixels stay fully transparent.
    /// </summary>
    private byte[] RenderCanvasOverlayPixels(TimeSpan time, int width, int height, bool includeMedia = false, bool frameQuantizedPath = false) {
        var canvasWidth = Math.Max(1, Project.Canvas.Width); var canvasHeight = Math.Max(1, Project.Canvas.Height);
        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen()) {
            if (includeMedia) dc.DrawRectangle(BrushFromString(Project.Canvas.Background, "#111827"), null, new System.Windows.Rect(0, 0, width, height));
            // For example, a 1920×1080 canvas exported at 1280×720 scales by 0.667 on both axes;
            // the same factors are also passed to DrawLayerPreview.
            dc.PushTransform(new System.Windows.Media.ScaleTransform((double)width / canvasWidth, (double)height / canvasHeight));
            var scaleX = (double)width / canvasWidth;
            var scaleY = (double)height / canvasHeight;
            // Audio layers are never drawn here. The layers the base paints (shapes and video
            // layers but the cover image) are drawn only when media is included. Otherwise the base
            // render already carries them and they would appear twice.
            foreach (var preview in LayersVisibleAtTime(time).Where(layer => layer.Kind is not LayerKind.Audio && (includeMedia || !DesktopVideoRenderService.PaintsLayer(Project, layer))).Select(layer => BuildLayerPreviewForClip(layer, ActiveClipForLayerAtTime(layer.Id, time), true, null, time)).OrderBy(preview => preview.DisplayZIndex)) DrawLayerPreview(dc, preview, frameQuantizedPath, scaleX, scaleY);
            // Transitions are drawn after all layers, over the full canvas rectangle, so they
            // cover every layer at this time.
            foreach (var transition in BuildTimelineTransitionPreviews(time)) dc.DrawImage(transition.ImageSource, new System.Windows.Rect(0, 0, canvasWidth, canvasHeight));
            dc.Pop();
        }
        // WPF renders premultiplied Pbgra32. The conversion to Bgra32 below gives the
        // unpremultiplied layout that the FFmpeg bgra input is declared with.
        var target = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        target.Render(visual);
        var converted = new FormatConvertedBitmap(target, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        // For example, a 1280×720 frame fills 3,686,400 bytes; the buffer is never shorter than
        // one byte.
        var pixels = new byte[Math.Max(1, width * height * 4)]; converted.CopyPixels(pixels, width * 4, 0); return pixels;
    }

    /// <summary>
    /// Failures to delete are swallowed, so cleanup in a finally block cannot hide the export's
    /// result or its original exception.
    /// </summary>
    private static void TryDeleteExportDirectory(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch (IOException) {} catch (UnauthorizedAccessException) {} }
    /// <summary>
    /// Runs synchronously at the current playhead and returns an already completed task to fit the
    /// async export flow.
    /// </summary>
    private Task ExportCurrentFrameAsync(string outputPath) {
        ExportProgressStatus = "Rendering current frame..."; ExportProgress = 0.35;
        var bitmap = RenderCurrentCanvasFrame(ExportWidth, ExportHeight);
        // "JPG" (any case) selects JPEG at quality 92; any other value, including "JPEG", writes
        // PNG.
        BitmapEncoder encoder = ExportImageFormat.Equals("JPG", StringComparison.OrdinalIgnoreCase) ? new JpegBitmapEncoder { QualityLevel = 92 } : new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(outputPath);
        encoder.Save(stream);
        AddDirectExportHistory("Image", outputPath, "Exported the current timeline frame.");
        ExportProgress = 1; ExportProgressStatus = "Export complete."; StatusMessage = "Exported current frame to " + outputPath + ".";
        return Task.CompletedTask;
    }

    private async Task ExportAudioMixAsync(string outputPath) {
        var ffmpegPath = ResolveFfmpegPathForGoogleVeo();
        if (string.IsNullOrWhiteSpace(ffmpegPath)) throw new InvalidOperationException("FFmpeg is required to export project audio.");
        // The duration limits the silent track and is passed to the mix filter; stdin is not
        // redirected because nothing is piped.
        var duration = GetProjectExportDuration();
        var sources = ResolveTimelineAudioSources();
        ExportProgressStatus = sources.Count == 0 ? "Writing a silent audio timeline..." : "Mixing timeline audio...";
        ExportProgress = 0.18;
        var startInfo = new ProcessStartInfo { FileName = ffmpegPath, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true };
        startInfo.ArgumentList.Add("-hide_banner");
        startInfo.ArgumentList.Add("-loglevel");
        startInfo.ArgumentList.Add("warning");
        if (sources.Count == 0) {
            startInfo.ArgumentList.Add("-f");
            startInfo.ArgumentList.Add("lavfi");
            startInfo.ArgumentList.Add("-i");
            startInfo.ArgumentList.Add("anullsrc=channel_layout=stereo:sample_rate=48000");
            startInfo.ArgumentList.Add("-t");
            startInfo.ArgumentList.Add(FormatFfmpegSeconds(duration.TotalSeconds));
        }
        else {
            foreach (var source in sources) {
                startInfo.ArgumentList.Add("-i");
                startInfo.ArgumentList.Add(source.Path);
            }
            startInfo.ArgumentList.Add("-filter_complex");
            startInfo.ArgumentList.Add(BuildAudioMixFilter(sources, duration, 0));
            startInfo.ArgumentList.Add("-map");
            startInfo.ArgumentList.Add("[mixout]");
        }
        startInfo.ArgumentList.Add("-c:a");
        // "WAV" (any case) gives 16-bit little-endian PCM; any other value gives MP3 at 192
        // kbit/s.
        if (ExportAudioFormat.Equals("WAV", StringComparison.OrdinalIgnoreCase)) startInfo.ArgumentList.Add("pcm_s16le");
        else { startInfo.ArgumentList.Add("libmp3lame"); startInfo.ArgumentList.Add("-b:a"); startInfo.ArgumentList.Add("192k"); }
        startInfo.ArgumentList.Add("-y");
        startInfo.ArgumentList.Add(outputPath);
        using var ffmpeg = Process.Start(startInfo) ?? throw new InvalidOperationException("Unable to start FFmpeg for audio export.");
        var stderrTask = ffmpeg.StandardError.ReadToEndAsync();
        var stdoutTask = ffmpeg.StandardOutput.ReadToEndAsync();
        // FFmpeg reports no progress here, so the bar creeps forward 0.02 every 180 ms and stops
        // at 0.92. Starting from 0.18, it takes 37 ticks (about 6.7 s) to reach the cap.
        var waitTask = ffmpeg.WaitForExitAsync();
        while (!waitTask.IsCompleted) {
            await Task.WhenAny(waitTask, Task.Delay(180));
            if (!waitTask.IsCompleted) ExportProgress = Math.Min(0.92, ExportProgress + 0.02);
        }
        var stderr = await stderrTask; await stdoutTask;
        if (ffmpeg.ExitCode != 0) throw new InvalidOperationException("FFmpeg audio export failed: " + stderr);
        // The history note records whether silence was written or how many clips were mixed.
        AddDirectExportHistory("Audio", outputPath, sources.Count == 0 ? "Exported a silent timeline because no playable audio clips were found." : $"Mixed {sources.Count} timeline audio clip(s).");
        ExportProgress = 1; ExportProgressStatus = "Export complete."; StatusMessage = "Exported audio to " + outputPath + ".";
    }

    /// <summary>
    /// Unlike the overlay path, this always paints the background and uses the current playhead. It
    /// draws each layer through BuildLayerPreview with scale factors of 1. The returned bitmap is
    /// frozen, so it is read-only and can be used off the UI thread.
    /// </summary>
    private System.Windows.Media.Imaging.RenderTargetBitmap RenderCurrentCanvasFrame(int width, int height) {
        var canvasWidth = Math.Max(1, Project.Canvas.Width); var canvasHeight = Math.Max(1, Project.Canvas.Height);
        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen()) {
            dc.DrawRectangle(BrushFromString(Project.Canvas.Background, "#111827"), null, new System.Windows.Rect(0, 0, width, height));
            dc.PushTransform(new System.Windows.Media.ScaleTransform((double)width / canvasWidth, (double)height / canvasHeight));
            foreach (var preview in LayersVisibleAtCurrentTime().Select(BuildLayerPreview).OrderBy(preview => preview.DisplayZIndex)) DrawLayerPreview(dc, preview, false, 1, 1);
            dc.Pop();
        }
        var target = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32); target.Render(visual); target.Freeze(); return target;
    }


    /// <summary>
    /// Collects one mix source per clip on audio tracks. Clips whose asset or file cannot be found
    /// are dropped. The volume is the clip's volume times the asset's AudioClips volume, each
    /// clamped to 0..1; for example, 0.8 × 0.5 = 0.4. Sources with a volume of 0 are left out.
    /// </summary>
    private List<DirectAudioExportSource> ResolveTimelineAudioSources() {
        // ToDictionary throws if two media assets share an id, ignoring case.
        var assets = Project.MediaAssets.ToDictionary(item => item.Id, StringComparer.OrdinalIgnoreCase);
        // When several AudioClips entries point at the same asset, only the first one's volume is
        // used.
        var audioStates = Project.AudioClips.Where(clip => !string.IsNullOrWhiteSpace(clip.SourceAssetId)).GroupBy(clip => clip.SourceAssetId, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        return Project.TimelineTracks.Where(track => track.Kind == TrackKind.Audio).SelectMany(track => track.Clips).Select(clip => {
            // A null AssetId is looked up as an empty string and normally misses, which drops the
            // clip.
            assets.TryGetValue(clip.AssetId ?? "", out var asset);
            var path = asset is null ? null : ResolveProjectAssetPath(asset);
            if (asset is null || string.IsNullOrWhiteSpace(path)) return null;
            var volume = Math.Clamp(clip.Volume, 0, 1);
            if (audioStates.TryGetValue(asset.Id, out var state)) volume *= Math.Clamp(state.Volume, 0, 1);
            return volume <= 0 ? null : new DirectAudioExportSource(path, clip.Start, clip.InPoint, clip.Duration, clip.Speed, volume);
        }).Where(source => source is not null).Cast<DirectAudioExportSource>().ToList();
    }

    /// <summary>
    /// Prefers the absolute SourcePath when that file exists. Otherwise it tries
    /// ProjectRelativePath under ProjectFolder, turning '/' into the platform separator. It returns
    /// null when neither file exists.
    /// </summary>
    private string? ResolveProjectAssetPath(MediaAsset asset) {
        if (!string.IsNullOrWhiteSpace(asset.SourcePath) && File.Exists(asset.SourcePath)) return asset.SourcePath;
        if (!string.IsNullOrWhiteSpace(asset.ProjectRelativePath)) {
            var projectAssetPath = Path.Combine(ProjectFolder, asset.ProjectRelativePath.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(projectAssetPath)) return projectAssetPath;
        }
        return null;
    }
}
