/*
 * Data classes for editor state: command history entries, a nested layer tree, transform
 * snapshots, inspector messages, onboarding steps, contextual tips, first-launch checks, and the
 * voice and message documents of an AI project. They hold values only, with string ids and list
 * defaults set by initialisers.
 */
namespace Rentator.Core.Studio;

public sealed class EditorCommandEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public EditorCommandScope Scope { get; set; }
    public string BeforeSummary { get; set; } = "";
    public string AfterSummary { get; set; } = "";
    /// <summary>
    /// An int, so a single entry's size estimate can reach at most int.MaxValue, about 2 GiB.
    /// </summary>
    public int EstimatedBytes { get; set; }
}

public sealed class LayerTreeNode
{
    public string LayerId { get; set; } = "";
    public string ParentGroupId { get; set; } = "";
    public string Name { get; set; } = "";
    public LayerKind Kind { get; set; }
    public string Icon { get; set; } = "";
    public string? ThumbnailPath { get; set; }
    public bool IsVisible { get; set; }
    public bool IsLocked { get; set; }
    public bool IsSelected { get; set; }
    public int Depth { get; set; }
    /// <summary>
    /// Nesting is held in Children, while Depth is a separate stored number. Nothing here keeps the
    /// two consistent, and ParentGroupId is also independent of which list a node sits in.
    /// </summary>
    public List<LayerTreeNode> Children { get; set; } = [];
}

/// <summary>
/// A copy of a layer's transform, taken before an edit so it can be restored.
/// </summary>
public sealed class TransformSnapshot
{
    public string LayerId { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double ScaleX { get; set; }
    public double ScaleY { get; set; }
    public double Rotation { get; set; }
    public double Opacity { get; set; }
    public bool FlipX { get; set; }
    public bool FlipY { get; set; }
    public double AnchorX { get; set; }
    public double AnchorY { get; set; }
    /// <summary>
    /// CropBounds is a class, so copying a layer's Crop into this property shares the same object
    /// instead of copying its four insets. A later edit to the layer's crop would then also show in
    /// the snapshot. Unlike Layer, this type stores no blur radius.
    /// </summary>
    public CropBounds Crop { get; set; } = new();
}

public sealed class InspectorValidationMessage
{
    public string PropertyName { get; set; } = "";
    /// <summary>
    /// A free-form string, not an enum, so the exact spelling decides how a message is grouped or
    /// matched.
    /// </summary>
    public string Severity { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class InspectorSectionState
{
}

public sealed class OnboardingStep
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string CommandId { get; set; } = "";
    public bool IsOptional { get; set; }
}

public sealed class ContextualTip
{
    public string Surface { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Shortcut { get; set; } = "";
}

/// <summary>
/// One check run at first launch. It is written to the support bundle as it is, so it holds no
/// secrets.
/// </summary>
public sealed class FirstLaunchCheck
{
    public string Name { get; set; } = "";
    public bool Passed { get; set; }
    public string Detail { get; set; } = "";
}

public sealed class AiProjectVoiceDocument
{
    public string VoiceId { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Tags { get; set; } = [];
    public string PreviewAudioPath { get; set; } = "";
}

public sealed class AiProjectMessageDocument
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Text { get; set; } = "";
    /// <summary>
    /// new() gives every message a non-null audio reference, so reading Audio never needs a null
    /// check.
    /// </summary>
    public AiProjectGeneratedMediaReference Audio { get; set; } = new();
}
