/*
 * Wraps a studio Layer together with a snapshot of per-frame display values into a bindable
 * preview item. These values cover transform, opacity, blur, fill color, media playback, color
 * key, z-order, reveal mask and group composite. The constructor stores a snapshot directly.
 * UpdateFrom pulls a newer snapshot into an existing item through the change-raising setters, then
 * raises change for every computed property that reads the Layer. Computed properties derive kind
 * flags, shape type, brushes and text layout from Layer.Metadata and Layer.TextFormatting, with
 * fixed fallbacks. CalculateTextContentHeight repeats the same font and padding math as a static
 * call on a bare Layer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rentator.App.Controls;
using Rentator.App.Infrastructure;
using Rentator.Core.Studio;

namespace Rentator.App.ViewModels;

/// <summary>
/// Snapshot values have private setters, so outside code changes them only by passing a newer
/// instance to UpdateFrom.
/// </summary>
public sealed class LayerPreviewViewModel : ObservableObject
{
    /// <summary>
    /// Floor for every font size read from formatting, both in TextFontSize and
    /// CalculateTextContentHeight; a stored size of 2 is used as 4.
    /// </summary>
    private const double MinimumTextFontSize = 4d;
    private double _displayX;
    private double _displayY;
    private double _displayOpacity;
    private double _displayScaleX;
    private double _displayScaleY;
    private double _displayRotation;
    private double _displaySkewX;
    private double _displaySkewY;
    private double _displayBlurRadius;
    /// <summary>
    /// When non-blank, this overrides the metadata fill in PreviewFillBrush and therefore in
    /// ShapeFillBrush too.
    /// </summary>
    private string _animatedFillColor;
    private AssetKind _mediaKind;
    private string _mediaSourcePath;
    private TimeSpan _mediaPosition;
    private double _mediaVolume;
    private double _mediaPlaybackSpeed;
    private string _mediaPreviewImagePath;
    private int _mediaPreviewFrameWidth;
    private bool _transparentColorKeyEnabled;
    private string _transparentColorKeyColor;
    private double _transparentColorKeyTolerance;
    private double _transparentColorKeySoftness;
    /// <summary>
    /// Taken as given from the caller; nothing in this class derives it from MediaKind.
    /// </summary>
    private bool _isFrameDrivenVideoMediaLayer;
    private int _displayZIndex;
    private TimeSpan _mediaDuration;
    private string _revealMaskPreviewPath;
    private TimeSpan _revealMaskPosition;
    private TimeSpan _revealMaskDuration;
    private int _revealMaskFrameWidth;
    /// <summary>
    /// Stays null when the constructor's optional argument is omitted.
    /// </summary>
    private BitmapSource _groupCompositeImage;

    /// <summary>
    /// Assigns backing fields directly, so no change notifications are raised during construction.
    /// The layer is stored without a check, and Name, Kind, Metadata and most computed properties
    /// dereference it on every read.
    /// </summary>
    public LayerPreviewViewModel(
        Layer layer,
        double displayX,
        double displayY,
        double displayOpacity,
        double displayScaleX,
        double displayScaleY,
        double displayRotation,
        double displaySkewX,
        double displaySkewY,
        double displayBlurRadius,
        string animatedFillColor,
        AssetKind mediaKind,
        string mediaSourcePath,
        TimeSpan mediaPosition,
        double mediaVolume,
        double mediaPlaybackSpeed,
        string mediaPreviewImagePath,
        int mediaPreviewFrameWidth,
        bool transparentColorKeyEnabled,
        string transparentColorKeyColor,
        double transparentColorKeyTolerance,
        double transparentColorKeySoftness,
        bool isFrameDrivenVideoMediaLayer,
        int displayZIndex,
        TimeSpan mediaDuration,
        string revealMaskPreviewPath,
        TimeSpan revealMaskPosition,
        TimeSpan revealMaskDuration,
        int revealMaskFrameWidth,
        BitmapSource groupCompositeImage = null)
    {
        Layer = layer;
        _displayX = displayX;
        _displayY = displayY;
        _displayOpacity = displayOpacity;
        _displayScaleX = displayScaleX;
        _displayScaleY = displayScaleY;
        _displayRotation = displayRotation;
        _displaySkewX = displaySkewX;
        _displaySkewY = displaySkewY;
        _displayBlurRadius = displayBlurRadius;
        _animatedFillColor = animatedFillColor;
        _mediaKind = mediaKind;
        _mediaSourcePath = mediaSourcePath;
        _mediaPosition = mediaPosition;
        _mediaVolume = mediaVolume;
        _mediaPlaybackSpeed = mediaPlaybackSpeed;
        _mediaPreviewImagePath = mediaPreviewImagePath;
        _mediaPreviewFrameWidth = mediaPreviewFrameWidth;
        _transparentColorKeyEnabled = transparentColorKeyEnabled;
        _transparentColorKeyColor = transparentColorKeyColor;
        _transparentColorKeyTolerance = transparentColorKeyTolerance;
        _transparentColorKeySoftness = transparentColorKeySoftness;
        _isFrameDrivenVideoMediaLayer = isFrameDrivenVideoMediaLayer;
        _displayZIndex = displayZIndex;
        _mediaDuration = mediaDuration;
        _revealMaskPreviewPath = revealMaskPreviewPath;
        _revealMaskPosition = revealMaskPosition;
        _revealMaskDuration = revealMaskDuration;
        _revealMaskFrameWidth = revealMaskFrameWidth;
        _groupCompositeImage = groupCompositeImage;
    }

    /// <summary>
    /// Replaced as a whole by UpdateFrom, and its pass-through properties have no setters;
    /// NotifyLayerDependentProperties is what tells bindings about them.
    /// </summary>
    public Layer Layer { get; private set; }
    public double DisplayX { get => _displayX; private set => SetProperty(ref _displayX, value); }
    public double DisplayY { get => _displayY; private set => SetProperty(ref _displayY, value); }
    public double DisplayOpacity { get => _displayOpacity; private set => SetProperty(ref _displayOpacity, value); }
    public double DisplayScaleX { get => _displayScaleX; private set => SetProperty(ref _displayScaleX, value); }
    public double DisplayScaleY { get => _displayScaleY; private set => SetProperty(ref _displayScaleY, value); }
    public double DisplayRotation { get => _displayRotation; private set => SetProperty(ref _displayRotation, value); }
    public double DisplaySkewX { get => _displaySkewX; private set => SetProperty(ref _displaySkewX, value); }
    public double DisplaySkewY { get => _displaySkewY; private set => SetProperty(ref _displaySkewY, value); }
    public double DisplayBlurRadius { get => _displayBlurRadius; private set => SetProperty(ref _displayBlurRadius, value); }
    public string AnimatedFillColor { get => _animatedFillColor; private set => SetProperty(ref _animatedFillColor, value); }
    public AssetKind MediaKind { get => _mediaKind; private set => SetProperty(ref _mediaKind, value); }
    public string MediaSourcePath { get => _mediaSourcePath; private set => SetProperty(ref _mediaSourcePath, value); }
    public TimeSpan MediaPosition { get => _mediaPosition; private set => SetProperty(ref _mediaPosition, value); }
    public double MediaVolume { get => _mediaVolume; private set => SetProperty(ref _mediaVolume, value); }
    public double MediaPlaybackSpeed { get => _mediaPlaybackSpeed; private set => SetProperty(ref _mediaPlaybackSpeed, value); }
    public string MediaPreviewImagePath { get => _mediaPreviewImagePath; private set => SetProperty(ref _mediaPreviewImagePath, value); }
    public int MediaPreviewFrameWidth { get => _mediaPreviewFrameWidth; private set => SetProperty(ref _mediaPreviewFrameWidth, value); }
    public bool TransparentColorKeyEnabled { get => _transparentColorKeyEnabled; private set => SetProperty(ref _transparentColorKeyEnabled, value); }
    public string TransparentColorKeyColor { get => _transparentColorKeyColor; private set => SetProperty(ref _transparentColorKeyColor, value); }
    public double TransparentColorKeyTolerance { get => _transparentColorKeyTolerance; private set => SetProperty(ref _transparentColorKeyTolerance, value); }
    public double TransparentColorKeySoftness { get => _transparentColorKeySoftness; private set => SetProperty(ref _transparentColorKeySoftness, value); }
    public bool IsFrameDrivenVideoMediaLayer { get => _isFrameDrivenVideoMediaLayer; private set => SetProperty(ref _isFrameDrivenVideoMediaLayer, value); }
    public int DisplayZIndex { get => _displayZIndex; private set => SetProperty(ref _displayZIndex, value); }
    public TimeSpan MediaDuration { get => _mediaDuration; private set => SetProperty(ref _mediaDuration, value); }
    public string RevealMaskPreviewPath { get => _revealMaskPreviewPath; private set => SetProperty(ref _revealMaskPreviewPath, value); }
    public TimeSpan RevealMaskPosition { get => _revealMaskPosition; private set => SetProperty(ref _revealMaskPosition, value); }

    public TimeSpan RevealMaskDuration { get => _revealMaskDuration; private set => SetProperty(ref _revealMaskDuration, value); }

    public int RevealMaskFrameWidth { get => _revealMaskFrameWidth; private set => SetProperty(ref _revealMaskFrameWidth, value); }
    public BitmapSource GroupCompositeImage { get => _groupCompositeImage; private set => SetProperty(ref _groupCompositeImage, value); }
    /// <summary>
    /// Each of these reads the current Layer on every access, so their values follow whichever
    /// Layer UpdateFrom last assigned.
    /// </summary>
    public string Name => Layer.Name;

    public LayerKind Kind => Layer.Kind;

    public bool IsVisible => Layer.IsVisible;

    public bool IsSelected => Layer.IsSelected;

    public double Width => Layer.Width;

    public double Height => Layer.Height;

    public string Text => Layer.Text;

    public Dictionary<string, string> Metadata => Layer.Metadata;

    public bool IsTextLayer => Kind == LayerKind.Text;

    public bool IsShapeLayer => Kind == LayerKind.Shape;

    /// <summary>
    /// The metadata value is lowercased with the invariant culture, so "Circle" and "CIRCLE" both
    /// satisfy IsCircleShape; a missing or blank value yields "rectangle".
    /// </summary>
    public string ShapeType => MetadataValue("rentator.shape.type", "rectangle").ToLowerInvariant();

    public bool IsRectangleShape => IsShapeLayer && ShapeType == "rectangle";

    public bool IsCircleShape => IsShapeLayer && ShapeType == "circle";

    public bool IsTriangleShape => IsShapeLayer && ShapeType == "triangle";

    public bool IsSquareShape => IsShapeLayer && ShapeType == "square";

    /// <summary>
    /// Media, Image and Video layer kinds all count as media; which renderer flag below is true
    /// depends on MediaKind and the source path, not on the layer kind.
    /// </summary>
    public bool IsMediaLayer => Kind is LayerKind.Media or LayerKind.Image or LayerKind.Video;

    /// <summary>
    /// Bitmap, video and Lottie each need a non-blank path, and because MediaKind holds one value,
    /// at most one of the three is true.
    /// </summary>
    public bool IsBitmapMediaLayer => IsMediaLayer
        && !string.IsNullOrWhiteSpace(MediaSourcePath)
        && MediaKind is AssetKind.Image;

    public bool IsVideoMediaLayer => IsMediaLayer
        && !string.IsNullOrWhiteSpace(MediaSourcePath)
        && MediaKind == AssetKind.Video;

    public bool IsLottieMediaLayer => IsMediaLayer
        && !string.IsNullOrWhiteSpace(MediaSourcePath)
        && MediaKind == AssetKind.Lottie;


    /// <summary>
    /// A media layer with no usable path, or with an asset kind other than Image, Video or
    /// Lottie, falls through to the placeholder.
    /// </summary>
    public bool UseMediaPlaceholder => IsMediaLayer && !IsBitmapMediaLayer && !IsVideoMediaLayer && !IsLottieMediaLayer;

    /// <summary>
    /// Builds a new Uri on every read; a relative path such as "clips\a.mp4" makes the absolute-Uri
    /// constructor throw UriFormatException.
    /// </summary>
    public Uri MediaSourceUri => string.IsNullOrWhiteSpace(MediaSourcePath)
        ? null
        : new Uri(MediaSourcePath, UriKind.Absolute);

    public bool IsGroupLayer => Kind == LayerKind.Group;

    public bool IsCameraLayer => Kind == LayerKind.Camera;

    public bool IsCharacterLayer => Kind == LayerKind.Character;

    /// <summary>
    /// Catch-all flag, true for any kind not covered by the six kind checks before it.
    /// </summary>
    public bool IsGenericLayer => !IsTextLayer && !IsShapeLayer && !IsMediaLayer && !IsCharacterLayer && !IsGroupLayer && !IsCameraLayer;

    /// <summary>
    /// Null text becomes empty before the case transform, so FormatTextCase never receives null.
    /// </summary>
    public string RenderText => FormatTextCase(Layer.Text ?? "", Layer.TextFormatting?.TextCase);

    /// <summary>
    /// A blank animated color falls back to metadata "previewFill", then to a fixed default.
    /// </summary>
    public string PreviewFillBrush => string.IsNullOrWhiteSpace(AnimatedFillColor)
        ? MetadataValue("previewFill", "#24313C")
        : AnimatedFillColor;

    public string PreviewAccentBrush => MetadataValue("previewAccent", "#4EA1D3");

    /// <summary>
    /// The primary color comes from PreviewFillBrush, so an animated fill also drives shape fills.
    /// The secondary color defaults to the accent, and the gradient angle comes from metadata,
    /// normalized. PreviewFillBrush and a fixed color are passed as the factory's further
    /// arguments.
    /// </summary>
    public Brush ShapeFillBrush => TextPaintBrushFactory.Create(new TextPaint
    {
        Kind = MetadataValue("rentator.shape.fill.kind", "Solid"),
        PrimaryColor = PreviewFillBrush,
        SecondaryColor = MetadataValue("rentator.shape.fill.secondary", PreviewAccentBrush),
        GradientAngle = ShapeFillGradientAngle
    }, PreviewFillBrush, "#29B17E");

    public string PreviewTextBrush => MetadataValue("previewText", "#F8FAFC");

    /// <summary>
    /// The color argument falls back from the formatting's background color to metadata
    /// "previewFill", then to fully transparent; AnimatedFillColor is not consulted here.
    /// </summary>
    public Brush TextBackgroundBrush => TextPaintBrushFactory.Create(
        Layer.TextFormatting?.BackgroundPaint,
        Layer.TextFormatting?.BackgroundColor ?? MetadataValue("previewFill", "#00000000"),
        "#00000000");

    public Brush TextForegroundBrush => TextPaintBrushFactory.Create(
        Layer.TextFormatting?.FillPaint,
        Layer.TextFormatting?.FillColor ?? MetadataValue("previewText", "#F8FAFC"),
        "#F8FAFC");

    public Brush TextOutlineBrush => TextPaintBrushFactory.Create(
        Layer.TextFormatting?.OutlinePaint,
        Layer.TextFormatting?.OutlineColor ?? "#000000",
        "#000000");

    /// <summary>
    /// A negative outline thickness is clamped to 0, so -3 renders as no outline.
    /// </summary>
    public double TextOutlineThickness => Math.Max(0, Layer.TextFormatting?.OutlineThickness ?? 0);
    public string TextBorderBrush => Layer.TextFormatting?.StrokeColor ?? "#00000000";
    public double TextBorderThickness => Layer.TextFormatting?.StrokeThickness ?? 0;
    public string TextFontFamily => Layer.TextFormatting?.FontFamily ?? "Segoe UI Semibold";
    public FontWeight TextFontWeight => ResolveFontWeight(Layer.TextFormatting?.FontWeight);
    /// <summary>
    /// An unset size defaults to 64; a set size below 4 becomes 4.
    /// </summary>
    public double TextFontSize => Math.Max(MinimumTextFontSize, Layer.TextFormatting?.FontSize ?? 64);
    /// <summary>
    /// Line height is font size times spacing; with the defaults, 64 × 1.08 = 69.12.
    /// CalculateTextContentHeight floors the spacing factor at 0.5, and this property does not.
    /// </summary>
    public double TextLineHeight => TextFontSize * (Layer.TextFormatting?.LineSpacing ?? 1.08);
    public double TextLetterSpacingPercent => Layer.TextFormatting?.LetterSpacing ?? 0;
    public bool TextWrap => Layer.TextFormatting?.Wrap ?? false;
    public bool TextLigatures => Layer.TextFormatting?.Ligatures ?? true;
    public Thickness TextPadding
    {
        get
        {
            // The padding is the font size times a percentage (default 55), capped at half the
            // width minus 1, so left and right together stay below the width. With font 64 and
            // width 200 it is 35.2; with width 50 the cap makes it 24; with width 1 it is 0.
            var horizontalPadding = Math.Min(Math.Max(0, Width / 2 - 1), TextFontSize * Math.Max(0, Layer.TextFormatting?.HorizontalPaddingPercent ?? 55) / 100);
            // Vertical padding has no width cap; font 64 at the default 15 percent gives 9.6 on
            // both top and bottom.
            var verticalPadding = TextFontSize * Math.Max(0, Layer.TextFormatting?.VerticalPaddingPercent ?? 15) / 100;
            return new Thickness(horizontalPadding, verticalPadding, horizontalPadding, verticalPadding);
        }
    }
    /// <summary>
    /// A null, empty or whitespace alignment yields "Center"; any other string is passed through
    /// unchanged.
    /// </summary>
    public string TextAlignment => string.IsNullOrWhiteSpace(Layer.TextFormatting?.Alignment) ? "Center" : Layer.TextFormatting.Alignment;
    private double ShapeFillGradientAngle
    {
        get
        {
            // A missing key or an unparsable value yields 0. Parsing uses the invariant culture,
            // so "45.5" reads the same under any locale.
            if (!Metadata.TryGetValue("rentator.shape.fill.gradientAngle", out var value) ||
                !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var angle))
                return 0;
            // C# remainder keeps the sign, so negatives are shifted up into the range [0, 360):
            // -90 becomes 270, and 450 becomes 90.
            var normalized = angle % 360;
            return normalized < 0 ? normalized + 360 : normalized;
        }
    }

    /// <summary>
    /// Measures text height straight from a Layer using the same defaults as the instance
    /// properties. The available width is reduced by both paddings and one outline thickness, then
    /// floored at 16. For width 200, font 64 and outline 2, the width is 200 − 70.4 − 2 = 127.6.
    /// </summary>
    internal static double CalculateTextContentHeight(Layer layer)
    {
        var formatting = layer.TextFormatting;
        var fontSize = Math.Max(MinimumTextFontSize, formatting?.FontSize ?? 64);
        var horizontalPadding = Math.Min(Math.Max(0, layer.Width / 2 - 1), fontSize * Math.Max(0, formatting?.HorizontalPaddingPercent ?? 55) / 100);
        var verticalPadding = fontSize * Math.Max(0, formatting?.VerticalPaddingPercent ?? 15) / 100;
        var outlineThickness = Math.Max(0, formatting?.OutlineThickness ?? 0);
        var textWidth = Math.Max(16, layer.Width - horizontalPadding * 2 - outlineThickness);
        return OutlinedTextBlock.CalculateRequiredHeight(
            FormatTextCase(layer.Text ?? "", formatting?.TextCase),
            new FontFamily(formatting?.FontFamily ?? "Segoe UI Semibold"),
            ResolveFontWeight(formatting?.FontWeight),
            fontSize,
            fontSize * Math.Max(0.5, formatting?.LineSpacing ?? 1.08),
            textWidth,
            formatting?.Wrap ?? false,
            verticalPadding,
            outlineThickness);
    }

    /// <summary>
    /// Null means "Bold". The value is trimmed and compared case-insensitively, so " SemiBold "
    /// gives SemiBold; any unlisted name, such as "light", also gives Bold.
    /// </summary>
    private static FontWeight ResolveFontWeight(string? value)
    {
        return (value ?? "Bold").Trim().ToLowerInvariant() switch
        {
            "regular" or "normal" => FontWeights.Normal,
            "semibold" or "semi bold" => FontWeights.SemiBold,
            "black" or "heavy" => FontWeights.Black,
            _ => FontWeights.Bold
        };
    }

    /// <summary>
    /// Transforms use the current culture. Title case lowercases first because ToTitleCase leaves
    /// all-caps words alone, so "HELLO WORLD" becomes "Hello World". A null or unknown case name
    /// returns the text unchanged.
    /// </summary>
    private static string FormatTextCase(string text, string? textCase)
    {
        return (textCase ?? "Normal").Trim().ToLowerInvariant() switch
        {
            "uppercase" or "upper" => text.ToUpper(CultureInfo.CurrentCulture),
            "lowercase" or "lower" => text.ToLower(CultureInfo.CurrentCulture),
            "title case" or "title" => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text.ToLower(CultureInfo.CurrentCulture)),
            _ => text
        };
    }

    public void UpdateFrom(LayerPreviewViewModel source)
    {
        // Must be computed before the assignments below, since afterwards the fields equal the
        // source's. Paths are compared ignoring case, so a path that differs only in letter case
        // counts as the same media.
        var mediaIdentityChanged = Layer.Kind != source.Layer.Kind ||
            _mediaKind != source.MediaKind ||
            !string.Equals(_mediaSourcePath, source.MediaSourcePath, StringComparison.OrdinalIgnoreCase);
        // The Layer is swapped without its own notification; bindings to Layer-derived properties
        // learn of it only from the final NotifyLayerDependentProperties call.
        Layer = source.Layer;
        DisplayX = source.DisplayX;
        DisplayY = source.DisplayY;
        DisplayOpacity = source.DisplayOpacity;
        DisplayScaleX = source.DisplayScaleX;
        DisplayScaleY = source.DisplayScaleY;
        DisplayRotation = source.DisplayRotation;
        DisplaySkewX = source.DisplaySkewX;
        DisplaySkewY = source.DisplaySkewY;
        DisplayBlurRadius = source.DisplayBlurRadius;
        AnimatedFillColor = source.AnimatedFillColor;
        MediaKind = source.MediaKind;
        MediaSourcePath = source.MediaSourcePath;
        MediaPosition = source.MediaPosition;
        MediaVolume = source.MediaVolume;
        MediaPlaybackSpeed = source.MediaPlaybackSpeed;
        MediaPreviewImagePath = source.MediaPreviewImagePath;
        MediaPreviewFrameWidth = source.MediaPreviewFrameWidth;
        TransparentColorKeyEnabled = source.TransparentColorKeyEnabled;
        TransparentColorKeyColor = source.TransparentColorKeyColor;
        TransparentColorKeyTolerance = source.TransparentColorKeyTolerance;
        TransparentColorKeySoftness = source.TransparentColorKeySoftness;
        IsFrameDrivenVideoMediaLayer = source.IsFrameDrivenVideoMediaLayer;
        DisplayZIndex = source.DisplayZIndex;
        MediaDuration = source.MediaDuration;
        RevealMaskPreviewPath = source.RevealMaskPreviewPath;
        RevealMaskPosition = source.RevealMaskPosition;
        RevealMaskDuration = source.RevealMaskDuration;
        RevealMaskFrameWidth = source.RevealMaskFrameWidth;
        GroupCompositeImage = source.GroupCompositeImage;
        // Runs after every field is assigned, so handlers reading any property see the complete
        // new snapshot.
        NotifyLayerDependentProperties(mediaIdentityChanged);
    }

    /// <summary>
    /// Raises change for every Layer-derived computed property. It also re-raises several snapshot
    /// properties, such as z-index, blur, preview image, color key, duration and group composite,
    /// whatever their values. MediaSourceUri is raised only when kind or path changed; because each
    /// read builds a new Uri, raising it on every update would hand bindings a fresh object for the
    /// same source.
    /// </summary>
    private void NotifyLayerDependentProperties(bool mediaIdentityChanged)
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Kind));
        OnPropertyChanged(nameof(IsVisible));
        OnPropertyChanged(nameof(IsSelected));
        OnPropertyChanged(nameof(Width));
        OnPropertyChanged(nameof(Height));
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(Metadata));
        OnPropertyChanged(nameof(IsTextLayer));
        OnPropertyChanged(nameof(IsShapeLayer));
        OnPropertyChanged(nameof(ShapeType));
        OnPropertyChanged(nameof(IsRectangleShape));
        OnPropertyChanged(nameof(IsCircleShape));
        OnPropertyChanged(nameof(IsTriangleShape));
        OnPropertyChanged(nameof(IsSquareShape));
        OnPropertyChanged(nameof(IsMediaLayer));
        OnPropertyChanged(nameof(IsBitmapMediaLayer));
        OnPropertyChanged(nameof(IsVideoMediaLayer));
        OnPropertyChanged(nameof(IsFrameDrivenVideoMediaLayer));
        OnPropertyChanged(nameof(DisplayZIndex));
        OnPropertyChanged(nameof(DisplayBlurRadius));
        OnPropertyChanged(nameof(IsLottieMediaLayer));
        OnPropertyChanged(nameof(UseMediaPlaceholder));
        if (mediaIdentityChanged) OnPropertyChanged(nameof(MediaSourceUri));
        OnPropertyChanged(nameof(MediaPreviewImagePath));
        OnPropertyChanged(nameof(MediaPreviewFrameWidth));
        OnPropertyChanged(nameof(TransparentColorKeyEnabled));
        OnPropertyChanged(nameof(TransparentColorKeyColor));
        OnPropertyChanged(nameof(TransparentColorKeyTolerance));
        OnPropertyChanged(nameof(TransparentColorKeySoftness));
        OnPropertyChanged(nameof(MediaDuration));
        OnPropertyChanged(nameof(GroupCompositeImage));
        OnPropertyChanged(nameof(IsGroupLayer));
        OnPropertyChanged(nameof(IsCameraLayer));
        OnPropertyChanged(nameof(IsCharacterLayer));
        OnPropertyChanged(nameof(IsGenericLayer));
        OnPropertyChanged(nameof(RenderText));
        OnPropertyChanged(nameof(PreviewFillBrush));
        OnPropertyChanged(nameof(PreviewAccentBrush));
        OnPropertyChanged(nameof(ShapeFillBrush));
        OnPropertyChanged(nameof(PreviewTextBrush));
        OnPropertyChanged(nameof(TextBackgroundBrush));
        OnPropertyChanged(nameof(TextForegroundBrush));
        OnPropertyChanged(nameof(TextOutlineBrush));
        OnPropertyChanged(nameof(TextOutlineThickness));
        OnPropertyChanged(nameof(TextBorderBrush));
        OnPropertyChanged(nameof(TextBorderThickness));
        OnPropertyChanged(nameof(TextFontFamily));
        OnPropertyChanged(nameof(TextFontWeight));
        OnPropertyChanged(nameof(TextFontSize));
        OnPropertyChanged(nameof(TextLineHeight));
        OnPropertyChanged(nameof(TextLetterSpacingPercent));
        OnPropertyChanged(nameof(TextWrap));
        OnPropertyChanged(nameof(TextLigatures));
        OnPropertyChanged(nameof(TextPadding));
        OnPropertyChanged(nameof(TextAlignment));
    }
    /// <summary>
    /// Whitespace-only values count as missing, so a key stored as " " still yields the fallback.
    /// </summary>
    private string MetadataValue(string key, string fallback)
    {
        return Metadata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : fallback;
    }
}
