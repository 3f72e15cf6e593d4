/*
 * Data for styling text layers and for caption tracks. TextPaint describes a solid or gradient
 * fill, and TextLayerFormatting combines font, colour, stroke, shadow, outline, alignment,
 * spacing, padding, run styles and kinetic preset settings. It keeps both TextPaint properties and
 * plain colour strings for fill, background and outline. CaptionLayerReference points at a caption
 * document and segment by string ids with a style id. CaptionTrackDocument groups segments and
 * speech-to-text hooks under a generated id.
 */
namespace Rentator.Core.Studio;

public sealed class TextPaint
{
    public string Kind { get; set; } = "Solid";
    public string PrimaryColor { get; set; } = "#f8fafc";
    public string SecondaryColor { get; set; } = "#000000";
    /// <summary>
    /// An angle for the gradient between PrimaryColor and SecondaryColor.
    /// </summary>
    public double GradientAngle { get; set; }
}

public sealed class TextLayerFormatting
{
    public string FontFamily { get; set; } = "Segoe UI";
    public string FontWeight { get; set; } = "Bold";
    public double FontSize { get; set; } = 64;
    public TextPaint FillPaint { get; set; }
    public string FillColor { get; set; } = "#f8fafc";
    public double StrokeThickness { get; set; }
    public string StrokeColor { get; set; } = "#111827";
    /// <summary>
    /// Eight-digit hex puts alpha first, so "66" gives a partly transparent black shadow.
    /// </summary>
    public string ShadowColor { get; set; } = "#66000000";
    public double ShadowBlur { get; set; } = 18;
    public TextPaint BackgroundPaint { get; set; }
    /// <summary>
    /// The alpha byte is zero, so the default background is fully transparent.
    /// </summary>
    public string BackgroundColor { get; set; } = "#00000000";
    public TextPaint OutlinePaint { get; set; }
    public string OutlineColor { get; set; } = "#000000";
    public double OutlineThickness { get; set; }
    public string Alignment { get; set; } = "Center";
    public string VerticalAlignment { get; set; } = "Top";
    public double LineSpacing { get; set; } = 1.08;
    public double LetterSpacing { get; set; }
    public bool Wrap { get; set; }
    public bool Ligatures { get; set; } = true;
    public double HorizontalPaddingPercent { get; set; } = 55;
    public double VerticalPaddingPercent { get; set; } = 15;
    public string TextCase { get; set; } = "Normal";
    public string ReusableStyleId { get; set; } = "title-clean";
    public List<TextRunStyle> Runs { get; set; } = [];
    public string KineticPresetId { get; set; } = "";
}

public sealed class CaptionLayerReference
{
    public string DocumentId { get; set; } = "";
    public string SegmentId { get; set; } = "";
    public string StyleId { get; set; } = "karaoke-bold";
}

public sealed class CaptionTrackDocument
{
    /// <summary>
    /// A new 32-character GUID in "N" format for each document.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Captions";
    public string Language { get; set; } = "en-US";
    public List<CaptionSegment> Segments { get; set; } = [];
    public List<SpeechToTextProviderHook> ProviderHooks { get; set; } = [];
}
