namespace Rentator.Core.Studio;

// The project file stores enums as numbers: members are only ever added at the end.

public enum LayerKind { Text, Shape, Media, Image, Video, Audio, Character, Group, Camera, Color, Model, SceneInstance }

public enum AssetKind { Unknown, Image, Gif, Video, CapturedVideo, Audio, Font, Vector, Caption, Archive, Live2DModel, Character, Template, Package, Lottie, Animation, Text, Script, Data, Avatar }

public enum TrackKind { Visual, Audio, Caption, Character = 4 }

public enum EffectKind { Shadow, Glow, ColorAdjust, Feather, Mask, Crop, ClipSpeed, Opacity, BackgroundRemovalResult, Blur }

public enum TransitionKind { Cut, Fade, Slide, Wipe, Zoom, Blur, Doodle, Pop, Reveal, Typewriter }

public enum ExportFormat { Mp4, WebM, Gif, PngSequence, TransparentWebM, Mov }

public enum MotionRenderMethod { Standard, Rgb, Yuv444, PixelPreciseFrames }

public enum RenderQueueStatus { Queued, Rendering, Completed, Failed }

public enum EditorCommandScope { ScenePreview, Audio, Canvas, CanvasOrSelection, Clip, ClipProperty, Document, Group, Layer, LayerTreeChange, Project, Text, Timeline, TimelineOrSelection }

public enum AiToolKind { SceneBuilder, BackgroundRemoval, ImageCleanup, Captioning, AssetSuggestions }

/// <summary>
/// Scene generator time keys store these names as text.
/// </summary>
public enum AiProjectAnimationEasing { Linear, CubicIn, CubicOut, CubicInOut, SineInOut, BackOut, BounceOut }

/// <summary>
/// The layer properties a clip's <see cref="LayerPropertyAnimation"/> keys; Transform is position,
/// scale and rotation together.
/// </summary>
[Flags]
public enum LayerAnimationProperty
{
    None = 0,
    Position = 1,
    Scale = 2,
    Opacity = 4,
    Rotation = 8,
    Fill = 16,
    Blur = 32,
    PositionScale = Position | Scale,
    Transform = Position | Scale | Rotation
}
