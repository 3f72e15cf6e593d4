namespace Rentator.Core.Studio;

public sealed class Scene
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Scene 1";
    public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(8);
    public List<Layer> Layers { get; set; } = [];
    public List<SceneMarker> Markers { get; set; } = [];
    public TransitionInstance? OutTransition { get; set; }
}

public sealed class SceneMarker
{
    public TimeSpan At { get; set; }
    public string Label { get; set; } = "";
}

/// <summary>
/// One object on the canvas. Position and size are canvas pixels; anchors are fractions of the
/// layer (0.5 is the centre). <see cref="ParentGroupId"/> and <see cref="GroupId"/> are written
/// together when a layer is grouped.
/// </summary>
public sealed class Layer
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public LayerKind Kind { get; set; }
    public string Icon { get; set; } = "";
    public string? Text { get; set; }
    public string? AssetId { get; set; }
    public string? CharacterId { get; set; }
    public string? ThumbnailPath { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double ScaleX { get; set; } = 1;
    public double ScaleY { get; set; } = 1;
    public double Rotation { get; set; }
    public double Opacity { get; set; } = 1;
    public double BlurRadius { get; set; }
    public bool FlipX { get; set; }
    public bool FlipY { get; set; }
    public double AnchorX { get; set; } = 0.5;
    public double AnchorY { get; set; } = 0.5;
    public CropBounds Crop { get; set; } = new();
    public bool IsLocked { get; set; }
    public bool IsVisible { get; set; } = true;
    public bool IsSelected { get; set; }
    public bool IsIsolated { get; set; }
    public string? ParentGroupId { get; set; }
    public string? GroupId { get; set; }
    public List<EffectInstance> Effects { get; set; } = [];
    public TransitionInstance? EntranceTransition { get; set; }
    public TransitionInstance? ExitTransition { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = [];
    public TextLayerFormatting? TextFormatting { get; set; }
    public CharacterActionState? CharacterAction { get; set; }
    public DoodleRevealSettings? DoodleReveal { get; set; }
    /// <summary>Only bitmap media layers use it; null means no colour is keyed out.</summary>
    public TransparentColorKeySettings? TransparentColorKey { get; set; }
    public CaptionLayerReference? CaptionReference { get; set; }
}

/// <summary>
/// Makes one colour of an image layer transparent. Tolerance and softness are fractions (0 to 1) of
/// the largest RGB distance: pixels within the tolerance become transparent, those within the
/// softness band beyond it fade.
/// </summary>
public sealed class TransparentColorKeySettings
{
    public bool IsEnabled { get; set; }
    public string? Color { get; set; } = "#FFFF00FF";
    public double Tolerance { get; set; } = 0.08;
    public double Softness { get; set; } = 0.04;
}

/// <summary>
/// Crop insets per side as fractions of the layer (0 to 0.95).
/// </summary>
public sealed class CropBounds
{
    public double Left { get; set; }
    public double Top { get; set; }
    public double Right { get; set; }
    public double Bottom { get; set; }
}

public sealed class EffectInstance
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public EffectKind Kind { get; set; }
    public string Name { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
    public bool IsKeyframed { get; set; }
    public Dictionary<string, double> Parameters { get; set; } = [];
}

/// <summary>
/// A transition preset placed on a layer (entrance, exit), a scene (out) or a clip (in, out).
/// </summary>
public sealed class TransitionInstance
{
    public TransitionKind Kind { get; set; }
    public string Name { get; set; } = "";
    public TimeSpan Duration { get; set; }
    public string Direction { get; set; } = "";
    public string Easing { get; set; } = "";
    public bool Overlap { get; set; }
    public bool IsFavorite { get; set; }
}

public sealed class DoodleRevealSettings
{
    public bool Enabled { get; set; } = true;
    public string HandStyle { get; set; } = "";
    public double StrokeSpeed { get; set; } = 1;
    public string RevealDirection { get; set; } = "";
    public TimeSpan PauseBefore { get; set; }
    public string BackgroundPreset { get; set; } = "";
    public bool AppliesToText { get; set; }
    public bool AppliesToImages { get; set; }
    public bool AppliesToShapes { get; set; }
}
