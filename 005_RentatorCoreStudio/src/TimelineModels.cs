namespace Rentator.Core.Studio;

public sealed class TimelineTrack
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public TrackKind Kind { get; set; }
    public List<TimelineClip> Clips { get; set; } = [];
    public List<TimelineTransition> Transitions { get; set; } = [];
    public bool IsMuted { get; set; }
    public bool IsSolo { get; set; }
    public int DragZIndex { get; set; }
}

/// <summary>
/// A clip on a track. <see cref="Start"/> is timeline time; keyframe, motion and reveal times are
/// local to the clip. In and out points are offsets into the source media.
/// </summary>
public sealed class TimelineClip : System.ComponentModel.INotifyPropertyChanged
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string? LayerId { get; set; }
    public string? AssetId { get; set; }
    public TimeSpan Start { get; set; }
    public TimeSpan Duration { get; set; }
    public TimeSpan InPoint { get; set; }
    public TimeSpan OutPoint { get; set; }
    public double Speed { get; set; } = 1;
    public double Volume { get; set; } = 1;
    public bool IsSelected { get; set; }
    public bool IsLoopEnabled { get; set; }
    public string? SourceTemplateId { get; set; }
    public string? CharacterActionId { get; set; }
    public List<float> WaveformPeaks { get; set; } = [];
    public List<EffectInstance> Effects { get; set; } = [];
    public TransitionInstance? TransitionIn { get; set; }
    public TransitionInstance? TransitionOut { get; set; }
    public List<Keyframe> Keyframes { get; set; } = [];
    public List<MotionPathPoint> MotionPath { get; set; } = [];
    public List<MotionInstance> Motions { get; set; } = [];
    public List<RevealEffectInstance> RevealEffects { get; set; } = [];
    public string? PreviewImagePath { get; set; }
    public int PreviewFrameWidth { get; set; }
    public int PreviewFrameHeight { get; set; }
    public int PreviewFrameCount { get; set; }
    public LayerPropertyAnimation? LayerAnimation { get; set; }
    public string? CaptionSegmentId { get; set; }
    public LayerKind? ContentKind { get; set; }
    public AssetKind? MediaKind { get; set; }
    public bool IsVisibleInEditorScope { get; set; } = true;
    public bool IsDragPreviewSource { get; set; }
    public int DragLaneOffset { get; set; }
    public int TimelineOverlapZIndex { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<LayerAnimationTimeKey> LayerAnimationTimeKeys => LayerAnimation?.TimeKeys ?? [];

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Tells whoever shows the clip that its layer animation was edited in place.
    /// </summary>
    public void NotifyLayerAnimationChanged()
    {
        PropertyChanged?.Invoke(this, new(nameof(LayerAnimation)));
        PropertyChanged?.Invoke(this, new(nameof(LayerAnimationTimeKeys)));
    }
}

/// <summary>
/// A transition between two clips of one track, drawn by a shader file or a built-in fallback.
/// </summary>
public sealed class TimelineTransition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string PresetId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Direction { get; set; } = "";
    public string ShaderPath { get; set; } = "";
    public string FromClipId { get; set; } = "";
    public string ToClipId { get; set; } = "";
    public TimeSpan BoundaryTime { get; set; }
    public TimeSpan Duration { get; set; }
    public bool UsesOverlap { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = [];
    public string PreviewPath { get; set; } = "";
    public string PreviewVideoPath { get; set; } = "";
}

/// <summary>
/// A reveal/conceal mask on a clip, taken from a PNG strip of mask frames laid side by side.
/// </summary>
public sealed class RevealEffectInstance
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string AssetId { get; set; } = "";
    public string Name { get; set; } = "";
    public string VideoPath { get; set; } = "";
    public string PreviewPath { get; set; } = "";
    public bool IsSelected { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = [];
    public bool IsEnabled { get; set; } = true;
    public bool RevealEnabled { get; set; } = true;
    public bool ConcealEnabled { get; set; }
    public TimeSpan Start { get; set; }
    public TimeSpan Duration { get; set; }
    public TimeSpan ConcealDuration { get; set; }
    public string PreviewStripPath { get; set; } = "";
    public int PreviewStripFrameCount { get; set; }
    public int PreviewStripFrameWidth { get; set; }
    public int PreviewStripFrameHeight { get; set; }
}

/// <summary>
/// An object motion preset placed on a clip; Phase is In, Out or Loop.
/// </summary>
public sealed class MotionInstance
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public bool IsSelected { get; set; }
    public string PresetId { get; set; } = "";
    public string Phase { get; set; } = "In";
    public string Category { get; set; } = "";
    public string Name { get; set; } = "";
    public string Easing { get; set; } = "CubicOut";
    public TimeSpan Start { get; set; }
    public TimeSpan Duration { get; set; }
}

public sealed class Keyframe
{
    public TimeSpan At { get; set; }
    public string Property { get; set; } = "";
    public double Value { get; set; }
    public string Easing { get; set; } = "Linear";
}

/// <summary>
/// Per-clip animation of the clip's layer: time keys (clip-local) holding values for the enabled
/// properties.
/// </summary>
public sealed class LayerPropertyAnimation
{
    public bool IsEnabled { get; set; }
    public LayerAnimationProperty EnabledProperties { get; set; }
    public List<LayerAnimationTimeKey> TimeKeys { get; set; } = [];
    public string? SelectedTimeKeyId { get; set; }
}

/// <summary>
/// One key of a <see cref="LayerPropertyAnimation"/>; <see cref="Easing"/> shapes the approach to
/// this key from the one before.
/// </summary>
public sealed class LayerAnimationTimeKey
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public TimeSpan At { get; set; }
    public string Easing { get; set; } = "Linear";
    public bool IsBoundary { get; set; }
    public LayerAnimationValues Values { get; set; } = new();
    public bool IsSelected { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string TimeLabel => At.ToString(@"mm\:ss\.ff");

    /// <summary>
    /// The start and end keys stay while the animation exists.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool CanDelete => !IsBoundary;
}

/// <summary>
/// Values a key holds; null means the key does not key that property.
/// </summary>
public sealed class LayerAnimationValues
{
    public double? X { get; set; }
    public double? Y { get; set; }
    public double? ScaleX { get; set; }
    public double? ScaleY { get; set; }
    public double? Opacity { get; set; }
    public double? Rotation { get; set; }
    public double? BlurRadius { get; set; }
    public string? FillColor { get; set; }
}

public static class LayerAnimationEvaluator
{
    /// <summary>
    /// The layer's state at <paramref name="offset"/> into the clip: the layer's own values, with
    /// each property the clip's enabled animation keys taken from its keys. Before the first key
    /// holding a value the first value applies, after the last the last; between two keys the
    /// value moves with the later key's easing. Fill colours (#RRGGBB or #AARRGGBB) blend per
    /// channel. A layer without a clip keeps its own values.
    /// </summary>
    public static LayerAnimationState Evaluate(Layer layer, TimelineClip? clip, TimeSpan offset)
    {
        var state = LayerAnimationState.FromLayer(layer);
        var animation = clip?.LayerAnimation;
        if (animation is not { IsEnabled: true } || animation.EnabledProperties == LayerAnimationProperty.None)
            return state;

        var keys = animation.TimeKeys.OrderBy(key => key.At).ToList();
        var enabled = animation.EnabledProperties;
        double Number(LayerAnimationProperty property, Func<LayerAnimationValues, double?> value, double own) =>
            enabled.HasFlag(property) && Segment(keys, offset, key => value(key.Values).HasValue) is { } segment
                ? value(segment.From.Values)!.Value + (value(segment.To.Values)!.Value - value(segment.From.Values)!.Value) * segment.Progress
                : own;

        var fill = state.FillColor;
        if (enabled.HasFlag(LayerAnimationProperty.Fill) &&
            Segment(keys, offset, key => !string.IsNullOrWhiteSpace(key.Values.FillColor)) is { } fillSegment)
            fill = BlendColor(fillSegment.From.Values.FillColor!, fillSegment.To.Values.FillColor!, fillSegment.Progress);

        return new LayerAnimationState(
            Number(LayerAnimationProperty.Position, values => values.X, state.X),
            Number(LayerAnimationProperty.Position, values => values.Y, state.Y),
            Number(LayerAnimationProperty.Scale, values => values.ScaleX, state.ScaleX),
            Number(LayerAnimationProperty.Scale, values => values.ScaleY, state.ScaleY),
            Number(LayerAnimationProperty.Opacity, values => values.Opacity, state.Opacity),
            Number(LayerAnimationProperty.Rotation, values => values.Rotation, state.Rotation),
            Number(LayerAnimationProperty.Blur, values => values.BlurRadius, state.BlurRadius),
            fill);
    }

    /// <summary>
    /// The keys around <paramref name="offset"/> among those that hold the property, and the eased
    /// progress between them; null when no key holds it.
    /// </summary>
    private static (LayerAnimationTimeKey From, LayerAnimationTimeKey To, double Progress)? Segment(
        List<LayerAnimationTimeKey> keys, TimeSpan offset, Func<LayerAnimationTimeKey, bool> holds)
    {
        var held = keys.Where(holds).ToList();
        if (held.Count == 0)
            return null;
        var next = held.FindIndex(key => key.At > offset);
        if (next <= 0)
            return next == 0 ? (held[0], held[0], 0) : (held[^1], held[^1], 0);
        var from = held[next - 1];
        var to = held[next];
        var t = (offset - from.At).TotalMilliseconds / Math.Max(1e-6, (to.At - from.At).TotalMilliseconds);
        return (from, to, ObjectMotionEngineService.Ease(Math.Clamp(t, 0, 1), to.Easing ?? "Linear"));
    }

    private static string BlendColor(string from, string to, double t)
    {
        if (t <= 0 || !TryParseArgb(from, out var a) || !TryParseArgb(to, out var b))
            return t < 1 ? from : to;
        var mixed = a.Zip(b, (x, y) => (byte)Math.Clamp(Math.Round(x + (y - x) * t), 0, 255)).ToArray();
        return "#" + Convert.ToHexString(mixed);
    }

    private static bool TryParseArgb(string value, out byte[] argb)
    {
        var hex = value.Trim().TrimStart('#');
        argb = [];
        if (hex.Length == 6)
            hex = "FF" + hex;
        if (hex.Length != 8 || !hex.All(Uri.IsHexDigit))
            return false;
        argb = Convert.FromHexString(hex);
        return true;
    }
}
