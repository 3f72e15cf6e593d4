/*
 * Builds each export frame as a raw RGB buffer of three bytes per pixel in row-major order. It
 * fills the canvas background, then walks the non-audio timeline tracks in order, drawing clips as
 * tinted rectangles with an accent strip, a border, an optional motion marker and an optional
 * reveal mask. A shader transition that is active on a track blends its two clips, either through
 * the shader renderer or through a built-in per-pixel fallback, before that track's other active
 * clips are drawn on top. Group clips draw their child clips and then undo any drawing outside the
 * group rectangle. Two pieces of state are shared across calls: a lazily created shader renderer
 * and a process-wide cache of decoded PNG luma strips keyed by file path.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Rentator.Core.Studio;

namespace Rentator.Rendering.Preview;

/// <summary>
/// Produces deterministic GLSL-transition-inspired export frames by compositing project clips and
/// applying transition presets to the raw RGB pixel bytes of each frame.
/// </summary>
public static class GlslTransitionExportCompositor
{
    /// <summary>
    /// Layer metadata keys read by ResolveClipPaint to choose a shape's gradient kind, its second
    /// color and its gradient angle in degrees.
    /// </summary>
    private const string ShapeFillKindMetadataKey = "rentator.shape.fill.kind";
    private const string ShapeFillSecondaryMetadataKey = "rentator.shape.fill.secondary";
    private const string ShapeFillGradientAngleMetadataKey = "rentator.shape.fill.gradientAngle";

    /// <summary>
    /// Created on the first TryRenderShaderFrame call and reused afterwards; the default
    /// Lazy&lt;T&gt; mode lets concurrent first calls share one instance.
    /// </summary>
    private static readonly Lazy<GlslTransitionShaderFrameRenderer> ShaderRenderer = new(
        () => new GlslTransitionShaderFrameRenderer());

    /// <summary>
    /// Returns how many project timeline transitions are recognized as GLSL shader transitions.
    /// The count preserves duplicates that share the same shader file.
    /// </summary>
    public static int CountShaderTransitions(StudioProject project) =>
        project.TimelineTracks.SelectMany(track => track.Transitions).Count(IsShaderTransition);

    /// <summary>
    /// Returns how many enabled timeline reveal effects are renderer-backed during export.
    /// </summary>
    public static int CountRevealEffects(StudioProject project) =>
        project.TimelineTracks
            .SelectMany(track => track.Clips)
            .SelectMany(clip => clip.RevealEffects)
            .Count(IsExportRevealEffect);

    /// <summary>
    /// Decoded reveal strips keyed by file path, compared case-insensitively. Only successful
    /// decodes are stored and nothing here removes an entry, so a file that changes on disk after
    /// its first load is not read again, while a failed load is retried on every call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, RevealMaskStrip> RevealMaskStripCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Composites the full layer stack for one export frame, applies the clip-local transition for
    /// that frame, and returns the final canvas pixels.
    /// </summary>
    public static byte[] RenderFrame(StudioProject project, RenderPlan plan, double timeSeconds)
    {
        // Buffer dimensions are forced to at least 1×1 so that CreateSolidFrame never allocates an
        // empty frame.
        var width = Math.Max(1, plan.Width);
        var height = Math.Max(1, plan.Height);
        // Starts every frame from a solid background; later drawing blends onto these bytes in
        // place.
        var frame = CreateSolidFrame(width, height, ResolveBackground(project, plan));
        // Maps layer ids across all scenes case-insensitively; when two scenes share an id, the
        // first layer found is kept.
        var layers = project.Scenes
            .SelectMany(scene => scene.Layers)
            .GroupBy(layer => layer.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Tracks are composited in list order, so a later track paints over an earlier one.
        foreach (var track in project.TimelineTracks.Where(track => track.Kind != TrackKind.Audio))
        {
            // At most one shader transition is applied per track: the first in list order whose
            // window contains this time.
            var activeTransition = FindActiveShaderTransition(track, timeSeconds);
            if (activeTransition is not null)
            {
                // The transition is drawn before the track's remaining clips, so other clips that
                // are active on the same track land on top of it.
                RenderTransition(project, plan, frame, layers, track, activeTransition, timeSeconds);
            }

            foreach (var clip in track.Clips.Where(clip => IsClipActive(clip, timeSeconds)))
            {
                // Clips whose layer belongs to a group are drawn only through their group's clip
                // in DrawGroupClip, which keeps them inside the group rectangle.
                if (IsGroupedChildClip(clip, layers))
                {
                    continue;
                }

                // The transition's source and target clips were already drawn into the blend, and
                // drawing them again would cover it.
                if (activeTransition is not null &&
                    (clip.Id.Equals(activeTransition.FromClipId, StringComparison.OrdinalIgnoreCase) ||
                     clip.Id.Equals(activeTransition.ToClipId, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                DrawClip(frame, project, plan, layers, clip, timeSeconds);
            }
        }

        return frame;
    }

    private static void RenderTransition(
        StudioProject project,
        RenderPlan plan,
        byte[] frame,
        IReadOnlyDictionary<string, Layer> layers,
        TimelineTrack track,
        TimelineTransition transition,
        double timeSeconds)
    {
        // Clip ids are matched case-insensitively and only within the same track. If either id
        // does not resolve, the method returns without drawing anything.
        var fromClip = track.Clips.FirstOrDefault(clip => clip.Id.Equals(transition.FromClipId, StringComparison.OrdinalIgnoreCase));
        var toClip = track.Clips.FirstOrDefault(clip => clip.Id.Equals(transition.ToClipId, StringComparison.OrdinalIgnoreCase));
        if (fromClip is null || toClip is null)
        {
            return;
        }

        // Overlapping transitions end at the boundary, while the others are centred on it. With a
        // boundary at 10 s, a 2 s duration and no overlap, start is 9 s, so at 10.5 s progress is
        // (10.5 − 9) / 2 = 0.75.
        var start = transition.UsesOverlap
            ? transition.BoundaryTime.TotalSeconds - transition.Duration.TotalSeconds
            : transition.BoundaryTime.TotalSeconds - transition.Duration.TotalSeconds / 2d;
        // A zero or negative duration jumps straight to the target clip, with progress 1.
        var progress = transition.Duration <= TimeSpan.Zero
            ? 1
            : Math.Clamp((timeSeconds - start) / transition.Duration.TotalSeconds, 0, 1);

        // Render both clip operands into independent buffers and let the GLSL transition combine them;
        // fall back to the built-in transition modes when no shader frame is produced.
        var beforeFrame = (byte[])frame.Clone();
        // Both buffers begin as copies of everything composited so far, so the blend keeps the
        // earlier tracks underneath each operand.
        var afterFrame = (byte[])frame.Clone();
        // Each clip is drawn at the absolute frame time, so its animation continues through the
        // transition.
        DrawClip(beforeFrame, project, plan, layers, fromClip, timeSeconds);
        DrawClip(afterFrame, project, plan, layers, toClip, timeSeconds);

        if (TryRenderShaderFrame(
            transition,
            beforeFrame,
            afterFrame,
            Math.Max(1, plan.Width),
            Math.Max(1, plan.Height),
            progress,
            out var shaderFrame))
        {
            // Copies at most the frame length, so a shader result of a different size cannot write
            // past the canvas.
            Buffer.BlockCopy(shaderFrame, 0, frame, 0, Math.Min(frame.Length, shaderFrame.Length));
            return;
        }

        // Built-in fallback, used when no shader path resolves or the renderer produces no frame;
        // it overwrites every pixel of the frame with the blend.
        ApplyTransition(frame, beforeFrame, afterFrame, Math.Max(1, plan.Width), Math.Max(1, plan.Height), transition, progress);
    }

    private static bool TryRenderShaderFrame(
        TimelineTransition transition,
        byte[] fromFrame,
        byte[] toFrame,
        int width,
        int height,
        double progress,
        out byte[] shaderFrame)
    {
        // Assigned up front because an out parameter must be set on the path where path resolution
        // fails and TryRender is skipped.
        shaderFrame = [];
        // Short-circuits, so the renderer is not created or called when no shader file exists on
        // disk.
        return TryResolveShaderPath(transition.ShaderPath, out var resolvedPath) &&
               ShaderRenderer.Value.TryRender(
                   new GlslTransitionShaderRenderRequest(
                       resolvedPath,
                       fromFrame,
                       toFrame,
                       width,
                       height,
                       progress),
                   out shaderFrame);
    }

    private static bool TryResolveShaderPath(string path, out string resolvedPath)
    {
        resolvedPath = "";
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Candidates are tried in order: the path as given (relative paths resolve against the
        // current directory), then its full path, then the path under the application base
        // directory with forward slashes turned into the platform separator.
        var candidates = new List<string> { path };
        try
        {
            // GetFullPath and Combine throw on malformed paths; the filter below turns those
            // exceptions into a plain "not found".
            candidates.Add(Path.GetFullPath(path));
            candidates.Add(Path.Combine(AppContext.BaseDirectory, path.Replace('/', Path.DirectorySeparatorChar)));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        // The first candidate that exists wins, so a file in the working directory takes
        // precedence over one beside the application.
        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                resolvedPath = candidate;
                return true;
            }
        }

        return false;
    }

    private static TimelineTransition? FindActiveShaderTransition(TimelineTrack track, double timeSeconds) =>
        track.Transitions
            .Where(IsShaderTransition)
            .FirstOrDefault(transition =>
            {
                // A floor of 1 ms keeps a zero-length transition matchable at its boundary time;
                // RenderTransition then renders it with progress 1.
                var duration = Math.Max(0.001, transition.Duration.TotalSeconds);
                // Uses the same start rule as RenderTransition, so progress there runs from 0 at
                // this window's start to 1 at its end.
                var start = transition.UsesOverlap
                    ? transition.BoundaryTime.TotalSeconds - duration
                    : transition.BoundaryTime.TotalSeconds - duration / 2d;
                var end = transition.UsesOverlap
                    ? transition.BoundaryTime.TotalSeconds
                    : transition.BoundaryTime.TotalSeconds + duration / 2d;
                // Both ends are inclusive, so a time exactly on the end edge still selects the
                // transition.
                return timeSeconds >= start && timeSeconds <= end;
            });

    /// <summary>
    /// Recognizes transition assets that are eligible for shader-backed export compositing.
    /// A transition is eligible when it carries a GLSL shader path, is sourced from the GLSL transitions pack,
    /// or has a GLSL preset id.
    /// </summary>
    public static bool IsShaderTransition(TimelineTransition transition)
    {
        // Because && binds tighter than ||, there are three independent alternatives: a non-blank
        // shader path, the asset-pack metadata match, or "glsl" anywhere in the preset id.
        return !string.IsNullOrWhiteSpace(transition.ShaderPath) ||
               transition.Metadata.TryGetValue("builtinAssetPack", out var pack) &&
                   pack.Equals("transitions-glsl", StringComparison.OrdinalIgnoreCase) ||
               transition.PresetId.Contains("glsl", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsClipActive(TimelineClip clip, double timeSeconds)
    {
        // The window is half-open, [start, start + duration), so a clip that ends exactly where
        // the next one begins never draws on the same frame as it.
        var start = clip.Start.TotalSeconds;
        var end = start + clip.Duration.TotalSeconds;
        return timeSeconds >= start && timeSeconds < end;
    }

    private static void DrawClip(
        byte[] frame,
        StudioProject project,
        RenderPlan plan,
        IReadOnlyDictionary<string, Layer> layers,
        TimelineClip clip,
        double timeSeconds)
    {
        // A clip mapped to a hidden layer draws nothing, including the children of a hidden group.
        if (!string.IsNullOrWhiteSpace(clip.LayerId) &&
            layers.TryGetValue(clip.LayerId, out var mappedLayer) &&
            !mappedLayer.IsVisible)
        {
            return;
        }

        // Group layers recurse through DrawGroupClip, which calls back into this method for each
        // child and can therefore descend through nested groups.
        if (!string.IsNullOrWhiteSpace(clip.LayerId) &&
            layers.TryGetValue(clip.LayerId, out var layer) &&
            layer.Kind == LayerKind.Group)
        {
            DrawGroupClip(frame, project, plan, layers, layer, clip, timeSeconds);
            return;
        }

        // The rectangle is already clamped to the canvas, so an empty result means the clip lies
        // entirely off-screen.
        var rect = ResolveClipRectangle(project, plan, layers, clip, timeSeconds);
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        var revealMask = ResolveRevealMask(clip, timeSeconds);
        // A snapshot taken before any drawing lets ApplyRevealMask blend between "clip absent" and
        // "clip drawn" for each pixel.
        var maskBefore = revealMask is null ? null : (byte[])frame.Clone();

        var paint = ResolveClipPaint(project, layers, clip, timeSeconds);
        // Opacity comes from the layer's animation at clip-local time and is clamped to [0, 1].
        // Clips without a mapped layer use a fixed 0.9.
        var opacity = !string.IsNullOrWhiteSpace(clip.LayerId) && layers.TryGetValue(clip.LayerId, out var animationLayer)
            ? Math.Clamp(LayerAnimationEvaluator.Evaluate(animationLayer, clip, TimeSpan.FromSeconds(timeSeconds) - clip.Start).Opacity, 0, 1)
            : 0.9;
        // Body fill first, then an accent strip up to 8 px wide on the left edge at slightly
        // higher opacity, then a 2 px accent border.
        FillRectangle(frame, plan.Width, plan.Height, rect, paint, opacity);
        FillRectangle(frame, plan.Width, plan.Height, rect with { Width = Math.Min(8, rect.Width) }, paint.Accent, Math.Min(1, opacity + 0.1));
        DrawRectangle(frame, plan.Width, plan.Height, rect, paint.Accent);

        if (clip.Motions.Count > 0)
        {
            // Pulse swings between 0 and 1 once per second. At t = 0.25 s, sin(π/2) = 1, so pulse
            // is 1 and a 200 px wide clip gets a 16 px marker centred on its right edge.
            var pulse = (Math.Sin(timeSeconds * Math.PI * 2) + 1) / 2;
            var width = Math.Max(4, rect.Width * 0.08);
            var motionCue = rect with
            {
                X = (int)Math.Round(rect.X + rect.Width * pulse - width / 2),
                Y = rect.Y + rect.Height - Math.Min(6, rect.Height),
                Width = (int)Math.Round(width),
                Height = Math.Min(6, rect.Height)
            };
            FillRectangle(frame, plan.Width, plan.Height, motionCue, new RgbColor(255, 214, 10), 0.85);
        }

        // Applied last, so the mask also fades the accent strip, the border and the motion marker.
        if (revealMask is not null && maskBefore is not null)
        {
            ApplyRevealMask(frame, maskBefore, plan.Width, plan.Height, rect, revealMask.Value);
        }
    }

    private static void DrawGroupClip(
        byte[] frame,
        StudioProject project,
        RenderPlan plan,
        IReadOnlyDictionary<string, Layer> layers,
        Layer groupLayer,
        TimelineClip groupClip,
        double timeSeconds)
    {
        // The group rectangle both clips its children's drawing and limits the area that
        // RestorePixelsOutsideRect keeps.
        var rect = ResolveClipRectangle(project, plan, layers, groupClip, timeSeconds);
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        // A snapshot taken before any child is drawn, used to undo child pixels that fall outside
        // the group rectangle.
        var before = (byte[])frame.Clone();
        // Child clips may be timed relative to the group clip's start; this is that local time.
        var groupLocalTime = timeSeconds - groupClip.Start.TotalSeconds;
        foreach (var childClip in project.TimelineTracks
                     .Where(track => track.Kind != TrackKind.Audio)
                     .SelectMany(track => track.Clips))
        {
            if (string.IsNullOrWhiteSpace(childClip.LayerId) ||
                !layers.TryGetValue(childClip.LayerId, out var childLayer) ||
                !IsDirectChildOfGroup(childLayer, groupLayer.Id))
            {
                continue;
            }

            // Group-local timing is tried first and absolute timing second. With a group starting
            // at 5 s and a frame at 6 s, a child spanning 0–2 s is drawn at local time 1 s. A
            // child spanning 5–8 s is not active at local time 1 s, so it is drawn at absolute
            // time 6 s.
            var childTimeSeconds = IsClipActive(childClip, groupLocalTime)
                ? groupLocalTime
                : IsClipActive(childClip, timeSeconds)
                    ? timeSeconds
                    : double.NaN;

            if (double.IsNaN(childTimeSeconds))
            {
                continue;
            }

            // Children are searched on every non-audio track, not only on the group's own track,
            // and are drawn in track order.
            DrawClip(frame, project, plan, layers, childClip, childTimeSeconds);
        }

        // Reverts every pixel outside the group rectangle to its state before the children were
        // drawn, so children appear cropped to the group.
        RestorePixelsOutsideRect(frame, before, plan.Width, plan.Height, rect);
    }

    private static bool IsGroupedChildClip(TimelineClip clip, IReadOnlyDictionary<string, Layer> layers)
    {
        // A layer counts as grouped when either ParentGroupId or GroupId is set.
        return !string.IsNullOrWhiteSpace(clip.LayerId) &&
               layers.TryGetValue(clip.LayerId, out var layer) &&
               (!string.IsNullOrWhiteSpace(layer.ParentGroupId) || !string.IsNullOrWhiteSpace(layer.GroupId));
    }

    private static bool IsDirectChildOfGroup(Layer layer, string groupId) =>
        string.Equals(layer.ParentGroupId, groupId, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(layer.GroupId, groupId, StringComparison.OrdinalIgnoreCase);

    private static void RestorePixelsOutsideRect(byte[] frame, byte[] before, int width, int height, PixelRect rect)
    {
        var clamped = ClampRect(rect, width, height);
        for (var y = 0; y < height; y++)
        {
            // Row membership is computed once per row; pixels inside the clamped rectangle keep
            // the newly drawn values.
            var insideRow = y >= clamped.Y && y < clamped.Y + clamped.Height;
            for (var x = 0; x < width; x++)
            {
                if (insideRow && x >= clamped.X && x < clamped.X + clamped.Width)
                {
                    continue;
                }

                // Pixels are three bytes each (R, G, B) in row-major order, with no alpha channel.
                var index = (y * width + x) * 3;
                frame[index] = before[index];
                frame[index + 1] = before[index + 1];
                frame[index + 2] = before[index + 2];
            }
        }
    }

    /// <summary>
    /// An effect takes part only when it is enabled overall and at least one of its reveal or
    /// conceal halves is on.
    /// </summary>
    private static bool IsExportRevealEffect(RevealEffectInstance effect) =>
        effect.IsEnabled && (effect.RevealEnabled || effect.ConcealEnabled);

    private static RevealMaskSample? ResolveRevealMask(TimelineClip clip, double timeSeconds)
    {
        // Local time is floored at zero, so a time before the clip start is treated as the clip's
        // first instant.
        var localTime = TimeSpan.FromSeconds(Math.Max(0, timeSeconds - clip.Start.TotalSeconds));
        foreach (var effect in clip.RevealEffects
                     .Where(IsExportRevealEffect)
                     .OrderBy(item => item.Start))
        {
            // Within each effect, conceal is checked before reveal, and the first window that
            // matches across the effects (sorted by Start) decides the mask.
            if (effect.ConcealEnabled)
            {
                var concealDuration = ClampTimelineEffectDuration(clip, effect.ConcealDuration);
                // Conceal occupies the tail of the clip. For a 4 s clip with a 1 s conceal, the
                // window is 3–4 s; at 3.5 s progress is 0.5, and the sample uses 1 − 0.5 = 0.5, so
                // the mask runs backwards as the clip ends.
                var concealStart = clip.Duration - concealDuration;
                if (localTime >= concealStart && localTime <= clip.Duration)
                {
                    var progressInWindow = Math.Clamp(
                        (localTime - concealStart).TotalMilliseconds / Math.Max(1, concealDuration.TotalMilliseconds),
                        0,
                        1);
                    return CreateRevealMaskSample(effect, 1 - progressInWindow);
                }
            }

            if (effect.RevealEnabled)
            {
                var duration = ClampTimelineEffectDuration(clip, effect.Duration);
                // Reveal occupies the head of the clip, from local time 0 to its clamped duration.
                if (localTime >= TimeSpan.Zero && localTime <= duration)
                {
                    var progress = Math.Clamp(
                        localTime.TotalMilliseconds / Math.Max(1, duration.TotalMilliseconds),
                        0,
                        1);
                    return CreateRevealMaskSample(effect, progress);
                }
            }
        }

        return null;
    }

    private static RevealMaskSample CreateRevealMaskSample(RevealEffectInstance effect, double progress)
    {
        if (TryLoadRevealMaskStrip(effect, out var strip))
        {
            // An explicit frame count wins; otherwise the strip width is divided by the frame
            // width. A 1000 px strip with 100 px frames gives 10 frames.
            var frameCount = Math.Max(1, effect.PreviewStripFrameCount > 0
                ? effect.PreviewStripFrameCount
                : strip.Width / Math.Max(1, effect.PreviewStripFrameWidth));
            var frameWidth = Math.Clamp(
                effect.PreviewStripFrameWidth > 0 ? effect.PreviewStripFrameWidth : strip.Width / frameCount,
                1,
                strip.Width);
            // Progress is capped just below 1 so that progress 1 selects the last frame rather
            // than one past it. With 10 frames, progress 0.55 gives index 5 and source x 500.
            var frameIndex = Math.Clamp((int)Math.Floor(Math.Clamp(progress, 0, 0.999999) * frameCount), 0, frameCount - 1);
            var sourceX = Math.Clamp(frameIndex * frameWidth, 0, Math.Max(0, strip.Width - 1));
            // The width is trimmed so that the last frame never reads past the strip's right edge.
            return new RevealMaskSample(strip, sourceX, Math.Min(frameWidth, strip.Width - sourceX));
        }

        // Without a usable strip the mask is uniform, and the clip simply fades in or out by
        // progress.
        return new RevealMaskSample(null, 0, 0, Math.Clamp(progress, 0, 1));
    }

    private static bool TryLoadRevealMaskStrip(RevealEffectInstance effect, out RevealMaskStrip strip)
    {
        strip = default;
        // A missing file fails before the cache is consulted.
        if (string.IsNullOrWhiteSpace(effect.PreviewStripPath) || !File.Exists(effect.PreviewStripPath))
        {
            return false;
        }

        if (RevealMaskStripCache.TryGetValue(effect.PreviewStripPath, out strip))
        {
            return true;
        }

        if (!TryReadPngLumaStrip(effect.PreviewStripPath, out strip))
        {
            return false;
        }

        // Stored only after a successful decode; concurrent callers may decode the same file, and
        // the last write wins.
        RevealMaskStripCache[effect.PreviewStripPath] = strip;
        return true;
    }

    private static void ApplyRevealMask(
        byte[] frame,
        byte[] beforeMask,
        int width,
        int height,
        PixelRect rect,
        RevealMaskSample mask)
    {
        var clamped = ClampRect(rect, width, height);
        if (clamped.Width <= 0 || clamped.Height <= 0)
        {
            return;
        }

        for (var y = clamped.Y; y < clamped.Y + clamped.Height; y++)
        {
            // Coordinates are normalised inside the clamped rectangle, so the mask stretches over
            // the visible part of the clip.
            var yNorm = clamped.Height <= 1 ? 0 : (double)(y - clamped.Y) / (clamped.Height - 1);
            for (var x = clamped.X; x < clamped.X + clamped.Width; x++)
            {
                var xNorm = clamped.Width <= 1 ? 0 : (double)(x - clamped.X) / (clamped.Width - 1);
                // Alpha 0 keeps the pre-draw pixel, which hides the clip there, and alpha 1 keeps
                // the clip pixel.
                var alpha = mask.Sample(xNorm, yNorm);
                var index = (y * width + x) * 3;
                frame[index] = Lerp(beforeMask[index], frame[index], alpha);
                frame[index + 1] = Lerp(beforeMask[index + 1], frame[index + 1], alpha);
                frame[index + 2] = Lerp(beforeMask[index + 2], frame[index + 2], alpha);
            }
        }
    }

    private static TimeSpan ClampTimelineEffectDuration(TimelineClip clip, TimeSpan duration)
    {
        // Effect durations are kept between 100 ms and the clip length. For a 2 s clip, 50 ms
        // becomes 100 ms and 5 s becomes 2 s; for clips of 100 ms or less, the result is exactly
        // 100 ms.
        var minDuration = TimeSpan.FromMilliseconds(100);
        var maxDuration = clip.Duration <= minDuration ? minDuration : clip.Duration;
        if (duration < minDuration)
        {
            return minDuration;
        }

        return duration > maxDuration ? maxDuration : duration;
    }

    private static bool TryReadPngLumaStrip(string path, out RevealMaskStrip strip)
    {
        strip = default;
        try
        {
            // ReadExactly throws EndOfStreamException on a truncated file; as an IOException it is
            // caught below and reported as failure.
            using var stream = File.OpenRead(path);
            Span<byte> signature = stackalloc byte[8];
            stream.ReadExactly(signature);
            // Rejects anything that does not begin with the standard eight-byte PNG signature.
            if (!(signature[0] == 137 && signature[1] == 80 && signature[2] == 78 && signature[3] == 71 &&
                  signature[4] == 13 && signature[5] == 10 && signature[6] == 26 && signature[7] == 10))
            {
                return false;
            }

            int width = 0;
            int height = 0;
            var depth = 0;
            var colorType = 0;
            var interlace = 0;
            using var compressed = new MemoryStream();
            // Chunks are read sequentially as length, type, data and CRC. The loop stops at IEND
            // or at the end of the stream.
            while (stream.Position < stream.Length)
            {
                // A negative length also covers lengths at or above 2^31, which the PNG format
                // does not allow.
                var length = ReadBigEndianInt32(stream);
                if (length < 0)
                {
                    return false;
                }

                var type = new byte[4];
                stream.ReadExactly(type);
                var chunkType = Encoding.ASCII.GetString(type);
                var data = new byte[length];
                stream.ReadExactly(data);
                // Skips the four-byte CRC after the chunk data when those bytes remain; the CRC
                // value is not used.
                _ = stream.Position + 4 <= stream.Length ? stream.Position += 4 : stream.Position;

                // Only the IHDR fields needed here are kept: width, height, bit depth, colour type
                // and interlace method.
                if (chunkType == "IHDR")
                {
                    width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(0, 4));
                    height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(4, 4));
                    depth = data[8];
                    colorType = data[9];
                    interlace = data[12];
                }
                else if (chunkType == "IDAT")
                {
                    // IDAT payloads are concatenated, because together they form a single zlib
                    // stream.
                    compressed.Write(data);
                }
                else if (chunkType == "IEND")
                {
                    break;
                }
            }

            // Only 8-bit, non-interlaced images with image data are decoded; other depths and
            // interlaced images return false.
            if (width <= 0 || height <= 0 || depth != 8 || interlace != 0 || compressed.Length == 0)
            {
                return false;
            }

            // Bytes per pixel for each supported colour type at 8 bits: grey, RGB, grey with
            // alpha, RGBA. Palette images fall to 0 and are rejected.
            var filterChannels = colorType switch
            {
                0 => 1,
                2 => 3,
                4 => 2,
                6 => 4,
                _ => 0
            };
            if (filterChannels == 0)
            {
                return false;
            }

            compressed.Position = 0;
            using var zlib = new ZLibStream(compressed, CompressionMode.Decompress);
            using var raw = new MemoryStream();
            zlib.CopyTo(raw);
            var inflated = raw.ToArray();
            // Checked arithmetic turns absurd header sizes into OverflowException, which is caught
            // and reported as failure.
            var stride = checked(width * filterChannels);
            // Each row needs one filter byte plus stride bytes; shorter data would be read past
            // its end.
            if (inflated.Length < (stride + 1) * height)
            {
                return false;
            }

            var luma = new byte[checked(width * height)];
            // Starts as zeros, which is the "previous row" PNG prescribes for the first scanline.
            var previous = new byte[stride];
            var current = new byte[stride];
            var offset = 0;
            for (var y = 0; y < height; y++)
            {
                // The filter type leads each scanline and selects how UnfilterPngScanline
                // reconstructs the row.
                var filter = inflated[offset++];
                Array.Copy(inflated, offset, current, 0, stride);
                offset += stride;
                UnfilterPngScanline(current, previous, filterChannels, filter);

                for (var x = 0; x < width; x++)
                {
                    var sample = x * filterChannels;
                    var (red, green, blue, alpha) = colorType switch
                    {
                        0 => (current[sample], current[sample], current[sample], (byte)255),
                        2 => (current[sample], current[sample + 1], current[sample + 2], (byte)255),
                        4 => (current[sample], current[sample], current[sample], current[sample + 1]),
                        6 => (current[sample], current[sample + 1], current[sample + 2], current[sample + 3]),
                        _ => ((byte)0, (byte)0, (byte)0, (byte)255)
                    };
                    // Weighted luma premultiplied by alpha, so transparent pixels count as dark.
                    // Opaque white gives 255, and white at alpha 128 gives about 128.
                    var value = (int)Math.Round((red * 0.2126 + green * 0.7152 + blue * 0.0722) * (alpha / 255d));
                    luma[y * width + x] = (byte)Math.Clamp(value, 0, 255);
                }

                (previous, current) = (current, previous);
            }

            strip = new RevealMaskStrip(width, height, luma);
            return true;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or NotSupportedException or OverflowException)
        {
            strip = default;
            return false;
        }
    }

    private static int ReadBigEndianInt32(Stream stream)
    {
        // Reads the next four bytes as a big-endian signed integer and throws at end of stream.
        Span<byte> bytes = stackalloc byte[4];
        stream.ReadExactly(bytes);
        return BinaryPrimitives.ReadInt32BigEndian(bytes);
    }

    /// <summary>
    /// Reverses PNG filtering in place. Since bit depth is fixed at 8, bytes per pixel equals the
    /// channel count. The left neighbour is read from bytes already reconstructed earlier in this
    /// row.
    /// </summary>
    private static void UnfilterPngScanline(byte[] current, byte[] previous, int bytesPerPixel, int filter)
    {
        for (var i = 0; i < current.Length; i++)
        {
            // Bytes left of the first pixel, and the previous row's bytes at those positions,
            // count as zero.
            var left = i >= bytesPerPixel ? current[i - bytesPerPixel] : 0;
            var up = previous[i];
            var upLeft = i >= bytesPerPixel ? previous[i - bytesPerPixel] : 0;
            // The additions wrap modulo 256 through the byte cast. The average filter sums in int
            // before halving, so it cannot overflow first. An unknown filter throws
            // InvalidDataException, which the reader turns into failure.
            current[i] = filter switch
            {
                0 => current[i],
                1 => (byte)(current[i] + left),
                2 => (byte)(current[i] + up),
                3 => (byte)(current[i] + ((left + up) >> 1)),
                4 => (byte)(current[i] + PaethPredictor(left, up, upLeft)),
                _ => throw new InvalidDataException($"Unsupported PNG filter {filter}.")
            };
        }
    }

    private static int PaethPredictor(int left, int up, int upLeft)
    {
        // Predicts left + up − upLeft and returns the neighbour closest to it, breaking ties in
        // the order left, up, upLeft. With left 10, up 20 and upLeft 15, the estimate is 15 and
        // upLeft wins at distance 0.
        var estimate = left + up - upLeft;
        var distanceLeft = Math.Abs(estimate - left);
        var distanceUp = Math.Abs(estimate - up);
        var distanceUpLeft = Math.Abs(estimate - upLeft);
        if (distanceLeft <= distanceUp && distanceLeft <= distanceUpLeft)
        {
            return left;
        }

        return distanceUp <= distanceUpLeft ? up : upLeft;
    }

    /// <summary>
    /// Width × Height luma bytes in row-major order. Reveal frames sit side by side horizontally
    /// across the strip.
    /// </summary>
    private readonly record struct RevealMaskStrip(int Width, int Height, byte[] Luma);

    /// <summary>
    /// Selects one strip frame by its x offset and width. LinearAlpha is the uniform alpha used
    /// when no strip is present.
    /// </summary>
    private readonly record struct RevealMaskSample(
        RevealMaskStrip? Strip,
        int SourceX,
        int SourceWidth,
        double LinearAlpha = 1)
    {
        public double Sample(double xNorm, double yNorm)
        {
            // Falls back to the uniform alpha whenever the strip is absent, empty or has no
            // selected width.
            if (Strip is not { } strip || strip.Luma is null || strip.Width <= 0 || strip.Height <= 0 || SourceWidth <= 0)
            {
                return Math.Clamp(LinearAlpha, 0, 1);
            }

            // Nearest-neighbour lookup: x spans only the selected frame's columns, while y spans
            // the strip's full height.
            var localX = Math.Clamp((int)Math.Round(Math.Clamp(xNorm, 0, 1) * (SourceWidth - 1)), 0, Math.Max(0, SourceWidth - 1));
            var sourceX = Math.Clamp(SourceX + localX, 0, strip.Width - 1);
            var sourceY = Math.Clamp((int)Math.Round(Math.Clamp(yNorm, 0, 1) * (strip.Height - 1)), 0, strip.Height - 1);
            return strip.Luma[sourceY * strip.Width + sourceX] / 255d;
        }
    }

    private static PixelRect ResolveClipRectangle(
        StudioProject project,
        RenderPlan plan,
        IReadOnlyDictionary<string, Layer> layers,
        TimelineClip clip,
        double timeSeconds)
    {
        // Layer geometry is stored in project-canvas units and scaled to the export resolution,
        // with separate factors per axis.
        var sourceWidth = Math.Max(1, project.Canvas.Width);
        var sourceHeight = Math.Max(1, project.Canvas.Height);
        var scaleX = (double)plan.Width / sourceWidth;
        var scaleY = (double)plan.Height / sourceHeight;

        if (!string.IsNullOrWhiteSpace(clip.LayerId) && layers.TryGetValue(clip.LayerId, out var layer))
        {
            // Animation is evaluated at clip-local time, which is negative before the clip starts.
            var offset = TimeSpan.FromSeconds(timeSeconds) - clip.Start;
            var animation = LayerAnimationEvaluator.Evaluate(layer, clip, offset);
            var scaledWidth = Math.Max(1, Math.Abs(layer.Width * animation.ScaleX));
            var scaledHeight = Math.Max(1, Math.Abs(layer.Height * animation.ScaleY));
            // Scales the layer about its centre. A 200 px layer at X = 100 with ScaleX 0.5 becomes
            // 100 px wide with its left edge at 150, keeping the same centre at 200.
            var centerX = animation.X + layer.Width * (1 - animation.ScaleX) / 2;
            var centerY = animation.Y + layer.Height * (1 - animation.ScaleY) / 2;
            var rect = new PixelRect(
                (int)Math.Round(centerX * scaleX),
                (int)Math.Round(centerY * scaleY),
                (int)Math.Round(scaledWidth * scaleX),
                (int)Math.Round(scaledHeight * scaleY));
            // Clamped to the export canvas, so the caller sees a zero size when the layer is fully
            // off-screen.
            return ClampRect(rect, plan.Width, plan.Height);
        }

        // Clips without a mapped layer get a deterministic placement derived from their id and
        // name, so repeated exports place them identically.
        var hash = StableHash(clip.Id + clip.Name);
        var width = Math.Max(80, plan.Width / 4);
        var height = Math.Max(60, plan.Height / 5);
        // At 1920×1080 the box is 480×216, x = hash mod 1440, and y uses hash / 97 mod 864, which
        // keeps the box inside the canvas.
        var x = (int)(hash % (uint)Math.Max(1, plan.Width - width));
        var y = (int)((hash / 97) % (uint)Math.Max(1, plan.Height - height));
        return new PixelRect(x, y, width, height);
    }

    private static ClipPaint ResolveClipPaint(
        StudioProject project,
        IReadOnlyDictionary<string, Layer> layers,
        TimelineClip clip,
        double timeSeconds)
    {
        if (!string.IsNullOrWhiteSpace(clip.LayerId) && layers.TryGetValue(clip.LayerId, out var layer))
        {
            var offset = TimeSpan.FromSeconds(timeSeconds) - clip.Start;
            var animation = LayerAnimationEvaluator.Evaluate(layer, clip, offset);
            // Fill priority is the animated fill colour, then the "previewFill" metadata, then a
            // colour by asset or layer kind. Values that fail to parse fall through to the next
            // choice.
            var fill = animation.FillColor is { Length: > 0 } animatedFill && TryParseHexColor(animatedFill, out var animatedFillColor)
                ? animatedFillColor
                : layer.Metadata.TryGetValue("previewFill", out var metadataFill) && TryParseHexColor(metadataFill, out var metadataFillColor)
                    ? metadataFillColor
                    : ColorForLayerKind(layer.Kind, project, clip);
            // Accent priority is the shape's secondary fill, then the "previewAccent" metadata,
            // then the fill brightened by 34%.
            var accent = layer.Metadata.TryGetValue(ShapeFillSecondaryMetadataKey, out var shapeSecondaryFill) && TryParseHexColor(shapeSecondaryFill, out var shapeSecondaryFillColor)
                ? shapeSecondaryFillColor
                : layer.Metadata.TryGetValue("previewAccent", out var metadataAccent) && TryParseHexColor(metadataAccent, out var metadataAccentColor)
                    ? metadataAccentColor
                    : Brighten(fill, 0.34);
            // Only shape layers can have a gradient; every other layer is painted solid.
            var kind = layer.Kind == LayerKind.Shape && layer.Metadata.TryGetValue(ShapeFillKindMetadataKey, out var shapeFillKind)
                ? NormalizeShapeFillKind(shapeFillKind)
                : "Solid";
            // The angle is parsed with the invariant culture and wrapped into [0, 360). It matters
            // only for non-solid paint.
            var angle = layer.Metadata.TryGetValue(ShapeFillGradientAngleMetadataKey, out var angleText) &&
                        double.TryParse(angleText, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedAngle)
                ? NormalizeGradientAngle(parsedAngle)
                : 0;
            return new ClipPaint(fill, accent, kind, angle);
        }

        // Unmapped clips get a hash-derived colour and a lighter accent, and are always painted
        // solid.
        var hashedFill = ColorFromHash(clip.Id + clip.Name);
        return new ClipPaint(hashedFill, Brighten(hashedFill, 0.28), "Solid", 0);
    }

    private static RgbColor ColorForLayerKind(LayerKind kind, StudioProject project, TimelineClip clip)
    {
        // Asset kind overrides layer kind for captured-video and Live2D-model assets. Other
        // assets, and unknown ids, fall through to the layer-kind colours.
        if (!string.IsNullOrWhiteSpace(clip.AssetId))
        {
            var asset = project.MediaAssets.FirstOrDefault(item => item.Id.Equals(clip.AssetId, StringComparison.OrdinalIgnoreCase));
            if (asset?.Kind == AssetKind.CapturedVideo)
            {
                return new RgbColor(20, 184, 166);
            }

            if (asset?.Kind == AssetKind.Live2DModel)
            {
                return new RgbColor(245, 158, 11);
            }
        }

        return kind switch
        {
            LayerKind.Video => new RgbColor(37, 99, 235),
            LayerKind.Image => new RgbColor(22, 163, 74),
            LayerKind.Text => new RgbColor(14, 165, 233),
            LayerKind.Shape => new RgbColor(236, 72, 153),
            LayerKind.Group => new RgbColor(124, 58, 237),
            _ => new RgbColor(71, 85, 105)
        };
    }

    private static void ApplyTransition(
        byte[] target,
        byte[] from,
        byte[] to,
        int width,
        int height,
        TimelineTransition transition,
        double progress)
    {
        // The mode is computed once per call from text fields, not once per pixel.
        var mode = ClassifyTransition(transition);
        for (var y = 0; y < height; y++)
        {
            var yNorm = height <= 1 ? 0 : (double)y / (height - 1);
            for (var x = 0; x < width; x++)
            {
                var xNorm = width <= 1 ? 0 : (double)x / (width - 1);
                // Amount 0 shows the outgoing clip's pixel and amount 1 shows the incoming one.
                var amount = TransitionAmount(mode, progress, xNorm, yNorm, x, y);
                var index = (y * width + x) * 3;
                target[index] = Lerp(from[index], to[index], amount);
                target[index + 1] = Lerp(from[index + 1], to[index + 1], amount);
                target[index + 2] = Lerp(from[index + 2], to[index + 2], amount);
            }
        }
    }

    private static GlslExportTransitionMode ClassifyTransition(TimelineTransition transition)
    {
        // Joins the preset id, name, category, direction and shader file name into one string, so
        // a keyword found in any of them selects the mode.
        var text = string.Join(
            ' ',
            transition.PresetId,
            transition.Name,
            transition.Category,
            transition.Direction,
            Path.GetFileNameWithoutExtension(transition.ShaderPath));

        // Checks run in a fixed order and the first match wins. For example, "pixel dissolve"
        // becomes Pixelize because the pixel keywords are checked first.
        if (ContainsAny(text, "pixel", "mosaic", "squares", "grid"))
        {
            return GlslExportTransitionMode.Pixelize;
        }

        if (ContainsAny(text, "dissolve", "random", "noise", "perlin", "crosshatch", "burn", "swap"))
        {
            return GlslExportTransitionMode.Dissolve;
        }

        if (ContainsAny(text, "circle", "radial", "angular", "heart", "iris", "zoom"))
        {
            return GlslExportTransitionMode.Radial;
        }

        // Direction words apply only to wipe-like names. Vertical words are checked before
        // "right", and the fallback is a left wipe.
        if (ContainsAny(text, "wipe", "directional", "wind", "doorway", "windowslice", "flyeye", "bow-tie"))
        {
            if (ContainsAny(text, "top", "up"))
            {
                return GlslExportTransitionMode.WipeUp;
            }

            if (ContainsAny(text, "bottom", "down"))
            {
                return GlslExportTransitionMode.WipeDown;
            }

            if (ContainsAny(text, "right"))
            {
                return GlslExportTransitionMode.WipeRight;
            }

            return GlslExportTransitionMode.WipeLeft;
        }

        return GlslExportTransitionMode.Crossfade;
    }

    private static double TransitionAmount(
        GlslExportTransitionMode mode,
        double progress,
        double xNorm,
        double yNorm,
        int x,
        int y)
    {
        // Wipes use a soft band 0.09 wide centred at progress. For WipeLeft at progress 0.5, xNorm
        // 0.2 gives amount 1 (incoming) and xNorm 0.8 gives 0 (outgoing), so the incoming clip
        // grows from the left. Radial divides by the centre-to-corner distance so corners reach 1.
        // Dissolve and Pixelize use 4 px and 24 px cells through integer division. Crossfade eases
        // the whole frame.
        return mode switch
        {
            GlslExportTransitionMode.WipeLeft => 1 - SmoothStep(progress - 0.045, progress + 0.045, xNorm),
            GlslExportTransitionMode.WipeRight => 1 - SmoothStep(progress - 0.045, progress + 0.045, 1 - xNorm),
            GlslExportTransitionMode.WipeUp => 1 - SmoothStep(progress - 0.045, progress + 0.045, yNorm),
            GlslExportTransitionMode.WipeDown => 1 - SmoothStep(progress - 0.045, progress + 0.045, 1 - yNorm),
            GlslExportTransitionMode.Radial => 1 - SmoothStep(
                progress - 0.045,
                progress + 0.045,
                Math.Sqrt(Math.Pow(xNorm - 0.5, 2) + Math.Pow(yNorm - 0.5, 2)) / 0.70710678118),
            GlslExportTransitionMode.Dissolve => NoiseAmount(progress, x / 4, y / 4),
            GlslExportTransitionMode.Pixelize => NoiseAmount(progress, x / 24, y / 24),
            _ => SmoothStep(0, 1, progress)
        };
    }

    /// <summary>
    /// Each cell switches fully to the incoming clip once progress reaches its hash value in [0,
    /// 1], so the number of switched cells grows with progress.
    /// </summary>
    private static double NoiseAmount(double progress, int x, int y)
    {
        // StableHash, unlike string.GetHashCode, gives the same value in every process, so the
        // dissolve pattern repeats exactly between exports.
        var hash = StableHash($"{x}:{y}") / 4294967295d;
        return hash <= progress ? 1 : 0;
    }

    /// <summary>
    /// Substring matching, case-insensitive; a needle found inside a longer word still counts.
    /// </summary>
    private static bool ContainsAny(string value, params string[] needles) =>
        needles.Any(needle => value.Contains(needle, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A rectangle in pixels; after ClampRect it lies within the canvas and has a non-negative
    /// size.
    /// </summary>
    private readonly record struct PixelRect(int X, int Y, int Width, int Height);

    private readonly record struct RgbColor(byte R, byte G, byte B);

    /// <summary>
    /// Kind is "Solid", "Linear" or "Radial". GradientAngle is in degrees and is used only by
    /// linear fills.
    /// </summary>
    private readonly record struct ClipPaint(RgbColor Fill, RgbColor Accent, string Kind, double GradientAngle);

    /// <summary>
    /// Built-in approximations, chosen by keyword, that are used when no shader frame is available.
    /// </summary>
    private enum GlslExportTransitionMode
    {
        Crossfade,
        WipeLeft,
        WipeRight,
        WipeUp,
        WipeDown,
        Radial,
        Dissolve,
        Pixelize
    }

    private static byte[] CreateSolidFrame(int width, int height, RgbColor color)
    {
        // Checked multiplication makes oversized dimensions throw instead of allocating a wrapped,
        // too-small buffer.
        var frame = new byte[checked(width * height * 3)];
        for (var i = 0; i < frame.Length; i += 3)
        {
            frame[i] = color.R;
            frame[i + 1] = color.G;
            frame[i + 2] = color.B;
        }

        return frame;
    }

    private static RgbColor ResolveBackground(StudioProject project, RenderPlan plan)
    {
        // The buffer has no alpha channel, so a transparent background is represented as black.
        if (plan.TransparentBackground)
        {
            return new RgbColor(0, 0, 0);
        }

        // Falls back to a fixed dark colour when the canvas background is missing or is not a 6-
        // or 8-digit hex value.
        return TryParseHexColor(project.Canvas.Background, out var color)
            ? color
            : new RgbColor(17, 24, 39);
    }

    private static void FillRectangle(byte[] frame, int width, int height, PixelRect rect, RgbColor color, double opacity)
    {
        var clamped = ClampRect(rect, width, height);
        if (clamped.Width <= 0 || clamped.Height <= 0)
        {
            return;
        }

        // Blends each covered pixel toward the colour by opacity: 0 leaves the frame unchanged and
        // 1 replaces the pixel.
        var alpha = Math.Clamp(opacity, 0, 1);
        for (var y = clamped.Y; y < clamped.Y + clamped.Height; y++)
        {
            for (var x = clamped.X; x < clamped.X + clamped.Width; x++)
            {
                var index = (y * width + x) * 3;
                frame[index] = Lerp(frame[index], color.R, alpha);
                frame[index + 1] = Lerp(frame[index + 1], color.G, alpha);
                frame[index + 2] = Lerp(frame[index + 2], color.B, alpha);
            }
        }
    }

    private static void FillRectangle(byte[] frame, int width, int height, PixelRect rect, ClipPaint paint, double opacity)
    {
        // Solid paint, or a gradient whose two colours are equal, takes the cheaper single-colour
        // path.
        if (paint.Kind.Equals("Solid", StringComparison.OrdinalIgnoreCase) || paint.Fill.Equals(paint.Accent))
        {
            FillRectangle(frame, width, height, rect, paint.Fill, opacity);
            return;
        }

        var clamped = ClampRect(rect, width, height);
        if (clamped.Width <= 0 || clamped.Height <= 0)
        {
            return;
        }

        var alpha = Math.Clamp(opacity, 0, 1);
        var angle = paint.GradientAngle * Math.PI / 180d;
        // With y pointing down, 0° runs the gradient from left to right and 90° from top to
        // bottom.
        var directionX = Math.Cos(angle);
        var directionY = Math.Sin(angle);
        for (var y = clamped.Y; y < clamped.Y + clamped.Height; y++)
        {
            // A one-pixel dimension samples the centre, 0.5, to avoid dividing by zero.
            var yNorm = clamped.Height <= 1 ? 0.5 : (double)(y - clamped.Y) / (clamped.Height - 1);
            for (var x = clamped.X; x < clamped.X + clamped.Width; x++)
            {
                var xNorm = clamped.Width <= 1 ? 0.5 : (double)(x - clamped.X) / (clamped.Width - 1);
                // Radial goes from fill at the centre to accent at the corners. Linear projects
                // onto the angle's direction; at 0°, xNorm 1 gives mix 1 (accent), and beyond the
                // projected range the mix is clamped.
                var mix = paint.Kind.Equals("Radial", StringComparison.OrdinalIgnoreCase)
                    ? Math.Clamp(Math.Sqrt(Math.Pow(xNorm - 0.5, 2) + Math.Pow(yNorm - 0.5, 2)) / 0.70710678118, 0, 1)
                    : Math.Clamp((xNorm - 0.5) * directionX + (yNorm - 0.5) * directionY + 0.5, 0, 1);
                var color = LerpColor(paint.Fill, paint.Accent, mix);
                var index = (y * width + x) * 3;
                frame[index] = Lerp(frame[index], color.R, alpha);
                frame[index + 1] = Lerp(frame[index + 1], color.G, alpha);
                frame[index + 2] = Lerp(frame[index + 2], color.B, alpha);
            }
        }
    }

    private static void DrawRectangle(byte[] frame, int width, int height, PixelRect rect, RgbColor color)
    {
        var clamped = ClampRect(rect, width, height);
        if (clamped.Width <= 0 || clamped.Height <= 0)
        {
            return;
        }

        // Four opaque strips 2 px thick along the edges. On rectangles narrower or shorter than 4
        // px the strips overlap.
        FillRectangle(frame, width, height, new PixelRect(clamped.X, clamped.Y, clamped.Width, 2), color, 1);
        FillRectangle(frame, width, height, new PixelRect(clamped.X, clamped.Y + clamped.Height - 2, clamped.Width, 2), color, 1);
        FillRectangle(frame, width, height, new PixelRect(clamped.X, clamped.Y, 2, clamped.Height), color, 1);
        FillRectangle(frame, width, height, new PixelRect(clamped.X + clamped.Width - 2, clamped.Y, 2, clamped.Height), color, 1);
    }

    private static PixelRect ClampRect(PixelRect rect, int width, int height)
    {
        // Intersects the rectangle with the canvas. With X = −10 and Width = 30 on a 100 px
        // canvas, x becomes 0 and width 20; a rectangle wholly outside gets zero size.
        var x = Math.Clamp(rect.X, 0, Math.Max(0, width));
        var y = Math.Clamp(rect.Y, 0, Math.Max(0, height));
        var right = Math.Clamp(rect.X + rect.Width, 0, width);
        var bottom = Math.Clamp(rect.Y + rect.Height, 0, height);
        return new PixelRect(x, y, Math.Max(0, right - x), Math.Max(0, bottom - y));
    }

    private static RgbColor ColorFromHash(string value)
    {
        var hash = StableHash(value);
        // Each channel reads a different byte range of the hash, limited to 120 steps above its
        // base, giving ranges of 70–189, 80–199 and 95–214.
        return new RgbColor(
            (byte)(70 + hash % 120),
            (byte)(80 + ((hash >> 8) % 120)),
            (byte)(95 + ((hash >> 16) % 120)));
    }

    /// <summary>
    /// Moves each channel toward 255 by the given fraction. A channel of 100 brightened by 0.34
    /// becomes 100 + 155 × 0.34 = 152.7, truncated to 152.
    /// </summary>
    private static RgbColor Brighten(RgbColor color, double amount)
    {
        return new RgbColor(
            (byte)Math.Clamp(color.R + (255 - color.R) * amount, 0, 255),
            (byte)Math.Clamp(color.G + (255 - color.G) * amount, 0, 255),
            (byte)Math.Clamp(color.B + (255 - color.B) * amount, 0, 255));
    }

    private static RgbColor LerpColor(RgbColor from, RgbColor to, double amount)
    {
        return new RgbColor(
            Lerp(from.R, to.R, amount),
            Lerp(from.G, to.G, amount),
            Lerp(from.B, to.B, amount));
    }

    /// <summary>
    /// Trimmed and case-insensitive; "gradient" is an alias for "Linear", and null or unknown
    /// values become "Solid".
    /// </summary>
    private static string NormalizeShapeFillKind(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "linear" or "gradient" => "Linear",
            "radial" => "Radial",
            _ => "Solid"
        };

    /// <summary>
    /// Wraps into [0, 360): −90 becomes 270 and 450 becomes 90. NaN and infinities become 0.
    /// </summary>
    private static double NormalizeGradientAngle(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 0;
        }

        var normalized = value % 360;
        return normalized < 0 ? normalized + 360 : normalized;
    }

    private static bool TryParseHexColor(string value, out RgbColor color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Accepts six or eight hex digits after an optional leading '#'. With eight digits, the
        // first two are dropped and the last six are read as RGB; short three-digit forms are
        // rejected.
        var normalized = value.Trim().TrimStart('#');
        if (normalized.Length == 8)
        {
            normalized = normalized[2..];
        }
        if (normalized.Length != 6)
        {
            return false;
        }

        if (byte.TryParse(normalized[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var red) &&
            byte.TryParse(normalized[2..4], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var green) &&
            byte.TryParse(normalized[4..6], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var blue))
        {
            color = new RgbColor(red, green, blue);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Linear interpolation with the amount clamped to [0, 1], rounded to the nearest byte. Going
    /// from 0 to 255 at 0.5 gives 127.5, which Math.Round (to even) makes 128.
    /// </summary>
    private static byte Lerp(byte from, byte to, double amount)
    {
        var value = from + (to - from) * Math.Clamp(amount, 0, 1);
        return (byte)Math.Clamp(Math.Round(value), 0, 255);
    }

    /// <summary>
    /// Hermite easing t²(3 − 2t) on the position of value between the edges. Equal edges degrade to
    /// a hard step at edge0.
    /// </summary>
    private static double SmoothStep(double edge0, double edge1, double value)
    {
        if (Math.Abs(edge1 - edge0) < double.Epsilon)
        {
            return value < edge0 ? 0 : 1;
        }

        var t = Math.Clamp((value - edge0) / (edge1 - edge0), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// FNV-1a over the string's UTF-16 code units, with the standard 32-bit offset basis and prime;
    /// the same text always yields the same value.
    /// </summary>
    private static uint StableHash(string value)
    {
        var hash = 2166136261u;
        foreach (var ch in value)
        {
            hash ^= ch;
            hash *= 16777619u;
        }

        return hash;
    }
}
