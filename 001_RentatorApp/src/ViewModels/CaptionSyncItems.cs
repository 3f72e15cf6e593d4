/*
 * Provides selectable rows for a caption sync workflow. Audio rows wrap a timeline clip with its
 * asset, and text rows wrap a clip with its layer and record a start and end mark. A start must be
 * marked before an end; marking a new start clears the end, and the labels and completeness flag
 * update through change notifications.
 */
using Rentator.App.Infrastructure;
using Rentator.Core.Studio;

namespace Rentator.App.ViewModels;

public sealed class CaptionSyncAudioItem : ObservableObject
{
    private bool _isSelected = true;

    public CaptionSyncAudioItem(TimelineClip clip, MediaAsset asset)
    {
        Clip = clip;
        Asset = asset;
    }

    public TimelineClip Clip { get; }
    public MediaAsset Asset { get; }
    public string Name => Clip.Name;
    /// <summary>
    /// The mm specifier shows only the minutes component, so a start of 1:02:03 is displayed as
    /// "02:03.0".
    /// </summary>
    public string StartLabel => Clip.Start.ToString(@"mm\:ss\.f");
    public string DurationLabel => Clip.Duration.ToString(@"mm\:ss\.f");

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

public sealed partial class CaptionSyncTextItem : ObservableObject
{
    private TimeSpan? _markedStart;
    private TimeSpan? _markedEnd;
    private bool _isSelected = true;

    public CaptionSyncTextItem(TimelineClip clip, Layer layer)
    {
        Clip = clip;
        Layer = layer;
    }

    public TimelineClip Clip { get; }
    public Layer Layer { get; }
    public string Name => Clip.Name;
    /// <summary>
    /// Falls back to the clip name when the layer text is blank.
    /// </summary>
    public string Text => string.IsNullOrWhiteSpace(Layer.Text) ? Clip.Name : Layer.Text;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public TimeSpan? MarkedStart
    {
        get => _markedStart;
        private set
        {
            // Only StartLabel is notified here; DurationLabel and IsComplete depend on both marks,
            // and MarkStart always clears the end.
            if (SetProperty(ref _markedStart, value)) OnPropertyChanged(nameof(StartLabel));
        }
    }

    public TimeSpan? MarkedEnd
    {
        get => _markedEnd;
        private set
        {
            if (SetProperty(ref _markedEnd, value))
            {
                OnPropertyChanged(nameof(EndLabel));
                OnPropertyChanged(nameof(DurationLabel));
                OnPropertyChanged(nameof(IsComplete));
            }
        }
    }

    /// <summary>
    /// An unset mark shows a dash placeholder.
    /// </summary>
    public string StartLabel => MarkedStart?.ToString(@"mm\:ss\.ff") ?? "—";
    public string EndLabel => MarkedEnd?.ToString(@"mm\:ss\.ff") ?? "—";
    public string DurationLabel => MarkedStart is { } start && MarkedEnd is { } end
        ? (end - start).ToString(@"mm\:ss\.ff")
        : "—";
    public bool IsComplete => MarkedStart is not null && MarkedEnd is not null;

    /// <summary>
    /// Clears the end so that every end recorded belongs to the current start.
    /// </summary>
    public void MarkStart(TimeSpan time)
    {
        MarkedStart = time;
        MarkedEnd = null;
    }

    public void MarkEnd(TimeSpan time)
    {
        // Marking an end without a start is ignored.
        if (MarkedStart is not { } start)
        {
            return;
        }

        // An end earlier than the start is clamped to the start, so start 5s and end 3s store 5s
        // and the duration shows "00:00.00".
        MarkedEnd = time < start ? start : time;
    }

    public void ClearMarks()
    {
        MarkedStart = null;
        MarkedEnd = null;
    }
}
