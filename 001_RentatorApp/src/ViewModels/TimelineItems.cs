using System.Windows.Media.Imaging;
using Rentator.App.Infrastructure;

namespace Rentator.App.ViewModels;

/// <summary>
/// The handle between two adjacent clips of a track: an applied transition, or the offer to add
/// one (then TransitionId and PresetId are empty and Duration is the default length). Its box
/// covers the transition's window on the timeline: with overlap the window ends at the boundary,
/// otherwise it is centred on it, and it never starts before zero.
/// </summary>
public sealed class TimelineTransitionAffordanceViewModel : ObservableObject
{
    private readonly double _rowOffset;
    private TimeSpan _boundaryTime;
    private TimeSpan _duration;
    private double _left;
    private double _top;
    private double _width;

    public TimelineTransitionAffordanceViewModel(
        string trackId,
        int trackIndex,
        string fromClipId,
        string toClipId,
        string fromClipName,
        string toClipName,
        string transitionId,
        string name,
        string presetId,
        string? previewPath,
        string? previewVideoPath,
        TimeSpan boundaryTime,
        TimeSpan duration,
        bool usesOverlap,
        bool isApplied,
        double pixelsPerSecond,
        double laneStride,
        double rowOffset)
    {
        TrackId = trackId;
        TrackIndex = trackIndex;
        FromClipId = fromClipId;
        ToClipId = toClipId;
        FromClipName = fromClipName;
        ToClipName = toClipName;
        TransitionId = transitionId;
        Name = name;
        PresetId = presetId;
        PreviewPath = previewPath;
        PreviewVideoPath = previewVideoPath;
        UsesOverlap = usesOverlap;
        IsApplied = isApplied;
        _rowOffset = rowOffset;
        UpdateGeometry(boundaryTime, duration, pixelsPerSecond, laneStride);
    }

    /// <summary>
    /// The clip pair identifies the handle, so it keeps its id when the list is rebuilt.
    /// </summary>
    public string Id => $"{TrackId}:{FromClipId}:{ToClipId}";
    public string TrackId { get; }
    public int TrackIndex { get; }
    public string FromClipId { get; }
    public string ToClipId { get; }
    public string FromClipName { get; }
    public string ToClipName { get; }
    public string TransitionId { get; }
    public string Name { get; }
    public string PresetId { get; }
    public string? PreviewPath { get; }
    public string? PreviewVideoPath { get; }
    public bool UsesOverlap { get; }
    public bool IsApplied { get; }

    public TimeSpan BoundaryTime { get => _boundaryTime; private set => SetProperty(ref _boundaryTime, value); }

    public TimeSpan Duration
    {
        get => _duration;
        private set
        {
            if (SetProperty(ref _duration, value))
                OnPropertyChanged(nameof(DurationLabel));
        }
    }

    public string DurationLabel => $"{Duration.TotalSeconds:0.##}s";
    public double Left { get => _left; private set => SetProperty(ref _left, value); }
    public double Top { get => _top; private set => SetProperty(ref _top, value); }
    public double Width { get => _width; private set => SetProperty(ref _width, value); }

    /// <summary>
    /// Re-places the handle after the boundary, the duration or the timeline scale changed; used
    /// while a transition is resized by dragging, without rebuilding the list. A negative duration
    /// counts as zero.
    /// </summary>
    public void UpdateGeometry(TimeSpan boundaryTime, TimeSpan duration, double pixelsPerSecond, double laneStride)
    {
        BoundaryTime = boundaryTime;
        Duration = duration;
        var length = Math.Max(0, duration.TotalSeconds);
        var boundary = boundaryTime.TotalSeconds;
        var start = Math.Max(0, UsesOverlap ? boundary - length : boundary - length / 2);
        var end = UsesOverlap ? boundary : boundary + length / 2;
        Left = start * pixelsPerSecond;
        Width = Math.Max(0, end - start) * pixelsPerSecond;
        Top = TrackIndex * laneStride + _rowOffset;
    }
}

/// <summary>
/// A rendered shader-transition frame shown over the canvas. Items are kept by Id and refreshed in
/// place with UpdateFrom, so the view keeps the same object while the frame changes.
/// </summary>
public sealed class TimelineTransitionPreviewViewModel : ObservableObject
{
    private string _name;
    private string _fromClipId;
    private string _toClipId;
    private BitmapSource _imageSource;
    private int _width;
    private int _height;

    public TimelineTransitionPreviewViewModel(string id, string name, string fromClipId, string toClipId, BitmapSource imageSource, int width, int height)
    {
        Id = id;
        _name = name;
        _fromClipId = fromClipId;
        _toClipId = toClipId;
        _imageSource = imageSource;
        _width = width;
        _height = height;
    }

    public string Id { get; }
    public string Name { get => _name; private set => SetProperty(ref _name, value); }
    public string FromClipId { get => _fromClipId; private set => SetProperty(ref _fromClipId, value); }
    public string ToClipId { get => _toClipId; private set => SetProperty(ref _toClipId, value); }
    public BitmapSource ImageSource { get => _imageSource; private set => SetProperty(ref _imageSource, value); }
    public int Width { get => _width; private set => SetProperty(ref _width, value); }
    public int Height { get => _height; private set => SetProperty(ref _height, value); }

    public void UpdateFrom(TimelineTransitionPreviewViewModel source)
    {
        Name = source.Name;
        FromClipId = source.FromClipId;
        ToClipId = source.ToClipId;
        ImageSource = source.ImageSource;
        Width = source.Width;
        Height = source.Height;
    }
}

/// <summary>
/// One tick of the timeline ruler: its x position in pixels, its height, and the time label that
/// only major ticks carry.
/// </summary>
public sealed record TimelineTickViewModel(double Left, double Height, string Label, bool IsMajor);

/// <summary>
/// One audible clip at the playhead. Items are kept by ClipId and refreshed in place with
/// UpdateFrom; the audio playback service is synchronised from them.
/// </summary>
public sealed class AudioPlaybackPreviewViewModel : ObservableObject
{
    private string _mediaSourcePath;
    private TimeSpan _mediaPosition;
    private double _volume;
    private double _playbackSpeed;
    private bool _isPlaying;

    public AudioPlaybackPreviewViewModel(string clipId, string mediaSourcePath, TimeSpan mediaPosition, double volume, double playbackSpeed, bool isPlaying)
    {
        ClipId = clipId;
        _mediaSourcePath = mediaSourcePath;
        _mediaPosition = mediaPosition;
        _volume = volume;
        _playbackSpeed = playbackSpeed;
        _isPlaying = isPlaying;
    }

    public string ClipId { get; }
    public string MediaSourcePath { get => _mediaSourcePath; private set => SetProperty(ref _mediaSourcePath, value); }
    public TimeSpan MediaPosition { get => _mediaPosition; private set => SetProperty(ref _mediaPosition, value); }
    public double Volume { get => _volume; private set => SetProperty(ref _volume, value); }
    public double PlaybackSpeed { get => _playbackSpeed; private set => SetProperty(ref _playbackSpeed, value); }
    public bool IsPlaying { get => _isPlaying; private set => SetProperty(ref _isPlaying, value); }

    public void UpdateFrom(AudioPlaybackPreviewViewModel source)
    {
        MediaSourcePath = source.MediaSourcePath;
        MediaPosition = source.MediaPosition;
        Volume = source.Volume;
        PlaybackSpeed = source.PlaybackSpeed;
        IsPlaying = source.IsPlaying;
    }
}
