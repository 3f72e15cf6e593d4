/*
 * Shows a Lottie animation file inside a WPF Image, either as one still frame rendered off the UI
 * thread or as looping playback driven by a timer. Changes to the path, the active flag, the
 * playback position, the loaded state and the size all lead to either StartAnimation or
 * QueueStillFrameRender. Still frames at position zero are shared by every instance through a
 * static cache keyed by path and pixel size, and at most two still renders run at once. Each frame
 * is drawn by Skottie onto a Skia surface, encoded to PNG and decoded into a frozen BitmapImage.
 * The frame shown before playback is kept and shown again when playback stops.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SkiaSharp.Skottie;
using SkiaSharp;

namespace Rentator.App.Controls;

public sealed class LottiePreviewControl : Image
{
    public static readonly DependencyProperty SourcePathProperty =
        DependencyProperty.Register(
            nameof(SourcePath),
            typeof(string),
            typeof(LottiePreviewControl),
            new PropertyMetadata(string.Empty, OnSourcePathChanged));

    public static readonly DependencyProperty IsAnimationActiveProperty =
        DependencyProperty.Register(
            nameof(IsAnimationActive),
            typeof(bool),
            typeof(LottiePreviewControl),
            new PropertyMetadata(false, OnIsAnimationActiveChanged));

    public static readonly DependencyProperty PlaybackPositionProperty =
        DependencyProperty.Register(
            nameof(PlaybackPosition),
            typeof(TimeSpan),
            typeof(LottiePreviewControl),
            new PropertyMetadata(TimeSpan.Zero, OnPlaybackPositionChanged));

    /// <summary>
    /// Keys look like "path|WxH" and compare case-insensitively; only position-zero frames are
    /// added, so each entry is a file's first frame at one pixel size.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource> StillFrameCache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Allows two still-frame renders across all instances; later requests wait asynchronously, so
    /// the UI thread is not blocked.
    /// </summary>
    private static readonly SemaphoreSlim StillFrameRenderGate = new(2);

    private readonly DispatcherTimer _timer;
    private SkiaSharp.Skottie.Animation? _animation;
    private DateTimeOffset _animationStartedAt;
    /// <summary>
    /// Each still request increments this, and a finished render is shown only if no newer request
    /// started meanwhile, so a slow older render cannot replace a newer frame.
    /// </summary>
    private int _stillFrameRequest;
    /// <summary>
    /// Frame restored when playback stops; taken from Source when playback starts, or from a
    /// finished still render at position zero.
    /// </summary>
    private ImageSource? _restingSource;

    public LottiePreviewControl()
    {
        Stretch = Stretch.Uniform;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;

        // About 30 ticks per second, at Render priority on this control's dispatcher.
        _timer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(33)
        };
        _timer.Tick += (_, _) => RenderActiveFrame();

        Loaded += (_, _) =>
        {
            if (IsAnimationActive)
            {
                StartAnimation();
            }
            else
            {
                QueueStillFrameRender();
            }
        };
        Unloaded += (_, _) => StopAnimation(restoreRestingFrame: false);
        // While playing, this returns early inside QueueStillFrameRender; playback frames read the
        // current size on every tick anyway.
        SizeChanged += (_, _) => QueueStillFrameRender();
    }

    public string SourcePath
    {
        get => (string)GetValue(SourcePathProperty);
        set => SetValue(SourcePathProperty, value);
    }

    public bool IsAnimationActive
    {
        get => (bool)GetValue(IsAnimationActiveProperty);
        set => SetValue(IsAnimationActiveProperty, value);
    }

    public TimeSpan PlaybackPosition
    {
        get => (TimeSpan)GetValue(PlaybackPositionProperty);
        set => SetValue(PlaybackPositionProperty, value);
    }

    private static void OnSourcePathChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is not LottiePreviewControl control)
        {
            return;
        }

        // The old animation belongs to the previous path, so it is dropped before the new file's
        // still frame is rendered or its playback starts.
        control.StopAnimation(restoreRestingFrame: false);
        // Clearing it lets the next still render at position zero record the new file's frame as
        // the resting frame.
        control._restingSource = null;
        if (control.IsAnimationActive)
        {
            control.StartAnimation();
        }
        else
        {
            control.QueueStillFrameRender();
        }
    }

    private static void OnIsAnimationActiveChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is not LottiePreviewControl control)
        {
            return;
        }

        if (args.NewValue is true)
        {
            control.StartAnimation();
        }
        else
        {
            control.StopAnimation(restoreRestingFrame: true);
        }
    }

    private static void OnPlaybackPositionChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        // During playback the position comes from elapsed time, so the property only matters for
        // still frames.
        if (dependencyObject is LottiePreviewControl { IsAnimationActive: false } control)
        {
            control.QueueStillFrameRender();
        }
    }

    /// <summary>
    /// Returns without rendering when unloaded, playing, or when the path is blank or the file
    /// missing. Any render exception is swallowed and leaves Source unchanged.
    /// </summary>
    private async void QueueStillFrameRender()
    {
        var path = SourcePath;
        if (!IsLoaded || IsAnimationActive || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        var request = ++_stillFrameRequest;
        var width = PixelLength(ActualWidth, fallback: 128);
        var height = PixelLength(ActualHeight, fallback: 128);
        var position = NormalizePosition(PlaybackPosition);
        // Negative positions normalize to zero, so a position of -2 s is cached too.
        var useCache = position == TimeSpan.Zero;
        var cacheKey = $"{path}|{width}x{height}";

        // Cache hits are served at once, without waiting on the gate.
        if (useCache && StillFrameCache.TryGetValue(cacheKey, out var cachedFrame))
        {
            Source = cachedFrame;
            return;
        }

        ImageSource? frame;
        await StillFrameRenderGate.WaitAsync();
        try
        {
            // Checked again after the wait, because another request may have cached the same key
            // while this one was queued.
            if (!useCache || !StillFrameCache.TryGetValue(cacheKey, out frame))
            {
                // The render and PNG encode run on a thread-pool thread; this overload opens its
                // own Animation, so it shares nothing with the playback instance.
                frame = await Task.Run(() => RenderFrame(path, position, width, height));
                if (useCache)
                {
                    StillFrameCache.TryAdd(cacheKey, frame);
                }
            }
        }
        catch
        {
            frame = null;
        }
        finally
        {
            StillFrameRenderGate.Release();
        }

        // Results of stale or failed requests are dropped.
        if (request == _stillFrameRequest && frame is not null)
        {
            Source = frame;
            // Read after the await, since both values can have changed while rendering.
            if (!IsAnimationActive && PlaybackPosition == TimeSpan.Zero)
            {
                _restingSource = frame;
            }
        }
    }

    /// <summary>
    /// Opens the animation if none is open, restarts the clock, draws a frame at once and starts
    /// the timer. A blank or missing path or a null Skottie result does nothing; an exception stops
    /// playback and restores the resting frame.
    /// </summary>
    private void StartAnimation()
    {
        var path = SourcePath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            // StopAnimation disposes and clears the animation, so reuse happens only when playback
            // starts again while already running.
            _animation ??= SkiaSharp.Skottie.Animation.Create(path);
            if (_animation is null)
            {
                return;
            }

            _restingSource ??= Source;
            _animationStartedAt = DateTimeOffset.Now;
            RenderActiveFrame();
            _timer.Start();
        }
        catch
        {
            StopAnimation(restoreRestingFrame: true);
        }
    }

    private void StopAnimation(bool restoreRestingFrame)
    {
        _timer.Stop();
        _animation?.Dispose();
        _animation = null;

        if (restoreRestingFrame && _restingSource is not null)
        {
            Source = _restingSource;
        }
    }

    private void RenderActiveFrame()
    {
        if (_animation is null)
        {
            return;
        }

        // A zero or negative duration is treated as one second, so the modulo below never divides
        // by zero.
        var duration = _animation.Duration;
        if (duration <= TimeSpan.Zero)
        {
            duration = TimeSpan.FromSeconds(1);
        }

        var elapsed = DateTimeOffset.Now - _animationStartedAt;
        // Example: a 2 s animation with 5.3 s elapsed draws 1.3 s, so playback loops.
        var position = TimeSpan.FromMilliseconds(elapsed.TotalMilliseconds % duration.TotalMilliseconds);

        try
        {
            // Drawn synchronously on the UI thread at the control's current size.
            Source = RenderFrame(_animation, position, PixelLength(ActualWidth, fallback: 128), PixelLength(ActualHeight, fallback: 128));
        }
        catch
        {
            StopAnimation(restoreRestingFrame: true);
        }
    }

    /// <summary>
    /// Example: 0 or NaN uses the fallback 128; 10.4 rounds to 10 and is raised to 24; 200.6 gives
    /// 201.
    /// </summary>
    private static int PixelLength(double actualLength, int fallback)
    {
        var value = double.IsFinite(actualLength) && actualLength > 1
            ? actualLength
            : fallback;

        return Math.Max(24, (int)Math.Round(value));
    }

    private static TimeSpan NormalizePosition(TimeSpan position)
    {
        return position < TimeSpan.Zero ? TimeSpan.Zero : position;
    }

    /// <summary>
    /// The Animation is opened and disposed here; if Skottie returns null, a transparent frame of
    /// the requested size is returned.
    /// </summary>
    private static ImageSource RenderFrame(string path, TimeSpan position, int width, int height)
    {
        using var animation = SkiaSharp.Skottie.Animation.Create(path);
        if (animation is null)
        {
            return EmptyFrame(width, height);
        }

        return RenderFrame(animation, position, width, height);
    }

    private static ImageSource RenderFrame(SkiaSharp.Skottie.Animation animation, TimeSpan position, int width, int height)
    {
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        animation.SeekFrameTime(NormalizeAnimationPosition(animation, position));
        animation.Render(canvas, FitRect(animation.Size, width, height));
        canvas.Flush();

        using var image = surface.Snapshot();
        // The PNG is decoded by WPF, which turns the Skia pixels into an ImageSource.
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return BuildBitmapImage(data.ToArray());
    }

    private static TimeSpan NormalizeAnimationPosition(SkiaSharp.Skottie.Animation animation, TimeSpan position)
    {
        position = NormalizePosition(position);
        var duration = animation.Duration;
        // Positions past the end wrap: with a 2 s duration, 5 s becomes 1 s. A position equal to
        // the duration is kept.
        return duration > TimeSpan.Zero && position > duration
            ? TimeSpan.FromMilliseconds(position.TotalMilliseconds % duration.TotalMilliseconds)
            : position;
    }

    /// <summary>
    /// Scales the animation uniformly and centres it. Example: 400x200 into 128x128 gives scale
    /// min(0.32, 0.64) = 0.32, a 128x64 image and top 32, so rect (0, 32, 128, 96). A non-positive
    /// source size fills the target.
    /// </summary>
    private static SKRect FitRect(SKSize sourceSize, int width, int height)
    {
        if (sourceSize.Width <= 0 || sourceSize.Height <= 0)
        {
            return new SKRect(0, 0, width, height);
        }

        var scale = Math.Min(width / sourceSize.Width, height / sourceSize.Height);
        var scaledWidth = sourceSize.Width * scale;
        var scaledHeight = sourceSize.Height * scale;
        var left = (width - scaledWidth) / 2f;
        var top = (height - scaledHeight) / 2f;
        return new SKRect(left, top, left + scaledWidth, top + scaledHeight);
    }

    private static ImageSource EmptyFrame(int width, int height)
    {
        // Zeroed BGRA bytes give a fully transparent bitmap; the stride is width * 4 bytes.
        var source = BitmapSource.Create(
            width,
            height,
            96,
            96,
            System.Windows.Media.PixelFormats.Bgra32,
            null,
            new byte[width * height * 4],
            width * 4);
        source.Freeze();
        return source;
    }

    private static ImageSource BuildBitmapImage(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the stream can be disposed when the
        // method returns.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        // Freezing lets a bitmap made on a thread-pool thread be used on the UI thread and shared
        // through the static cache.
        bitmap.Freeze();
        return bitmap;
    }
}
