/*
 * Mutable state holders for timeline playback and the inspector drawer. The playback state tracks
 * the current time, whether playback is running, the loop range, zoom, scroll position, frame rate
 * and preview quality. The drawer state tracks the active tab, a dirty flag, its width, reduced
 * motion, and lists of sections and validation messages.
 */
namespace Rentator.Core.Studio;

public sealed class TimelinePlaybackState
{
    public TimeSpan CurrentTime { get; set; }
    public bool IsPlaying { get; set; }
    public TimeSpan LoopStart { get; set; }
    /// <summary>
    /// With LoopStart at zero, the default loop covers the first eight seconds.
    /// </summary>
    public TimeSpan LoopEnd { get; set; } = TimeSpan.FromSeconds(8);
    public bool LoopEnabled { get; set; }
    public double Zoom { get; set; } = 1.0;
    public double ScrollOffset { get; set; }
    /// <summary>
    /// At 30 fps each frame lasts about 33.3 ms.
    /// </summary>
    public int FramesPerSecond { get; set; } = 30;
    public string PreviewQuality { get; set; } = "Balanced";
}

public sealed class InspectorDrawerState
{
    public string? ActiveTab { get; set; }
    public bool IsDirty { get; set; }
    public double Width { get; set; }
    public bool ReducedMotion { get; set; }
    public List<InspectorSectionState> Sections { get; set; } = [];
    public List<InspectorValidationMessage> ValidationMessages { get; set; } = [];
}
