namespace Rentator.Core.Studio;

public sealed class TimelineTrack
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public TrackKind Kind { get; set; }
    public List<TimelineClip> Clips { get; set; } = [];
    public List<TimelineTransition> Transitions { get; set; } = [];
}

/// <summary>
/// A clip on a track. <see cref="Start"/> is timeline time; keyframe, motion and reveal times are
/// local to the clip. In and out points are offsets into the source media.
/// </summary>
public sealed class TimelineClip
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
}

/// <summary>
/// A reveal/conceal mask on a clip, taken from a PNG strip of mask frames laid side by side.
/// </summary>
public sealed class RevealEffectInstance
{
    public bool IsEnabled { get; set; } = true;
    public bool RevealEnabled { get; set; } = true;
    public bool ConcealEnabled { get; set; }
    public TimeSpan Start { get; set; }
    public TimeSpan Duration { get; set; }
    public TimeSpan ConcealDuration { get; set; }
    public string PreviewStripPath { get; set; } = "";
    public int PreviewStripFrameCount { get; set; }
    public int PreviewStripFrameWidth { get; set; }
}

/// <summary>
/// An object motion preset placed on a clip; Phase is In, Out or Loop.
/// </summary>
public sealed class MotionInstance
{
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

public static class LayerAnimationEvaluator
{
    /// <summary>
    /// The layer's state at <paramref name="offset"/> into the clip.
    /// </summary>
    public static LayerAnimationState Evaluate(Layer layer, TimelineClip clip, TimeSpan offset) => LayerAnimationState.FromLayer(layer);
}
