/*
 * Backs the main window's text-formatting panel and its group "easy edit" controls, editing the
 * active scene's layers in place. Group edits resolve a definition's layer ids to scene layers,
 * change only the text layers among them, record fill and border state in layer metadata, and then
 * redraw the playback frame. Single-selection edits go through UpdateSelectedTextFormatting, which
 * first swaps in a private copy of the layer's formatting, runs the caller's change, recomputes
 * the text height and then raises change notifications. Paint helpers keep each TextPaint and its
 * older single-colour field in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rentator.App.Controls;
using Rentator.App.Infrastructure;
using Rentator.Core.Studio;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Matches ids without regard to case and takes the first layer per id. Ids with no match are
    /// dropped, output order follows LayerIds, and an id listed twice yields the same layer twice.
    /// </summary>
    internal IReadOnlyList<Layer> LayersForGroupEasyEditProperty(GroupEasyEditPropertyDefinition definition)
    {
        return definition.LayerIds.Select(layerId => ActiveScene.Layers.FirstOrDefault(layer => layer.Id.Equals(layerId, StringComparison.OrdinalIgnoreCase)))
            .Where(layer => layer is not null)
            .Cast<Layer>()
            .ToList();
    }

    /// <summary>
    /// A blank or whitespace label restores the default label for the definition's kind, based on
    /// the first layer that still resolves; that layer is null when none remain. Any other label is
    /// stored trimmed. The definitions are saved right after.
    /// </summary>
    internal void UpdateGroupEasyEditLabel(GroupEasyEditPropertyDefinition definition, string? label)
    {
        definition.Label = string.IsNullOrWhiteSpace(label)
            ? DefaultGroupEasyEditLabel(definition.Kind, LayersForGroupEasyEditProperty(definition).FirstOrDefault())
            : label.Trim();
        SaveCurrentGroupEasyEditDefinitions();
    }

    /// <summary>
    /// Saves before refreshing, so the refreshed property list is built from the stored visibility.
    /// </summary>
    internal void UpdateGroupEasyEditVisibility(GroupEasyEditPropertyDefinition definition, bool isVisible)
    {
        definition.IsVisible = isVisible;
        SaveCurrentGroupEasyEditDefinitions();
        RefreshGroupEasyEditProperties();
    }

    /// <summary>
    /// Only text layers take the value, and null is assigned as given. Non-text layers in the group
    /// are left alone.
    /// </summary>
    internal void ApplyGroupEasyEditText(GroupEasyEditPropertyDefinition definition, string? value)
    {
        foreach (var layer in LayersForGroupEasyEditProperty(definition).Where(layer => layer.Kind == LayerKind.Text))
            layer.Text = value;

        RefreshPlaybackFrame();
    }

    /// <summary>
    /// Toggles the text background while keeping a metadata record of the last real fill colour, so
    /// switching off and on brings the colour back.
    /// </summary>
    internal void ApplyGroupEasyEditFillEnabled(GroupEasyEditPropertyDefinition definition, bool enabled)
    {
        foreach (var layer in LayersForGroupEasyEditProperty(definition).Where(layer => layer.Kind == LayerKind.Text))
        {
            var formatting = EnsureEditableTextFormatting(layer);
            if (enabled)
            {
                // Reuses the saved fill unless it is missing or transparent, in which case white
                // is used. For example, a saved "#FF0000" comes back as "#FF0000", and a saved
                // "Transparent" comes back as "#FFFFFF".
                var previousFill = layer.Metadata.TryGetValue(EasyEditPreviousFillMetadataKey, out var previous) && !IsTransparentColor(previous)
                    ? previous
                    : "#FFFFFF";
                formatting.BackgroundColor = previousFill;
                // The preview fill metadata mirrors the background colour so the preview matches
                // the formatting.
                layer.Metadata["previewFill"] = previousFill;
                layer.Metadata[EasyEditFillEnabledMetadataKey] = "true";
            }
            else
            {
                // A transparent background is not saved, so an earlier real colour stays stored
                // for the next enable.
                if (!IsTransparentColor(formatting.BackgroundColor))
                    layer.Metadata[EasyEditPreviousFillMetadataKey] = formatting.BackgroundColor;
                formatting.BackgroundColor = "#00000000";
                layer.Metadata["previewFill"] = "#00000000";
                layer.Metadata[EasyEditFillEnabledMetadataKey] = "false";
            }
        }

        RefreshPlaybackFrame();
    }

    /// <summary>
    /// Empty input falls back to white. The colour is also saved as the previous fill, and the
    /// enabled flag is set, so a later disable and enable returns to this colour.
    /// </summary>
    internal void ApplyGroupEasyEditFill(GroupEasyEditPropertyDefinition definition, string? color)
    {
        var normalized = NormalizeColor(color, "#FFFFFF");
        foreach (var layer in LayersForGroupEasyEditProperty(definition).Where(layer => layer.Kind == LayerKind.Text))
        {
            var formatting = EnsureEditableTextFormatting(layer);
            formatting.BackgroundColor = normalized;
            layer.Metadata["previewFill"] = normalized;
            layer.Metadata[EasyEditPreviousFillMetadataKey] = normalized;
            layer.Metadata[EasyEditFillEnabledMetadataKey] = "true";
        }

        RefreshPlaybackFrame();
    }

    /// <summary>
    /// Turns the stroke on or off; the enable and disable steps mirror the fill toggle above.
    /// </summary>
    internal void ApplyGroupEasyEditBorderEnabled(GroupEasyEditPropertyDefinition definition, bool enabled)
    {
        foreach (var layer in LayersForGroupEasyEditProperty(definition).Where(layer => layer.Kind == LayerKind.Text))
        {
            var formatting = EnsureEditableTextFormatting(layer);
            if (enabled)
            {
                var previousBorder = layer.Metadata.TryGetValue(EasyEditPreviousBorderMetadataKey, out var previous) && !IsTransparentColor(previous)
                    ? previous
                    : "#A3A3A3";
                formatting.StrokeColor = previousBorder;
                // Enabling makes the stroke at least 2 thick: 0 becomes 2, while 5 stays 5.
                formatting.StrokeThickness = Math.Max(2, formatting.StrokeThickness);
                layer.Metadata[EasyEditPreviousBorderMetadataKey] = previousBorder;
                layer.Metadata[EasyEditBorderEnabledMetadataKey] = "true";
            }
            else
            {
                if (!IsTransparentColor(formatting.StrokeColor))
                    layer.Metadata[EasyEditPreviousBorderMetadataKey] = formatting.StrokeColor;
                // Disabling only zeroes the thickness. StrokeColor is kept, so re-enabling can
                // restore it.
                formatting.StrokeThickness = 0;
                layer.Metadata[EasyEditBorderEnabledMetadataKey] = "false";
            }
        }

        RefreshPlaybackFrame();
    }

    /// <summary>
    /// Empty input falls back to the grey default, and a zero thickness is raised to 2 so the
    /// chosen colour shows.
    /// </summary>
    internal void ApplyGroupEasyEditBorder(GroupEasyEditPropertyDefinition definition, string? color)
    {
        var normalized = NormalizeColor(color, "#A3A3A3");
        foreach (var layer in LayersForGroupEasyEditProperty(definition).Where(layer => layer.Kind == LayerKind.Text))
        {
            var formatting = EnsureEditableTextFormatting(layer);
            formatting.StrokeColor = normalized;
            formatting.StrokeThickness = Math.Max(2, formatting.StrokeThickness);
            layer.Metadata[EasyEditPreviousBorderMetadataKey] = normalized;
            layer.Metadata[EasyEditBorderEnabledMetadataKey] = "true";
        }

        RefreshPlaybackFrame();
    }

    /// <summary>
    /// Gives the layer a new formatting object before any edit, either a fresh default or a copy of
    /// the current one. Anything still holding the old object keeps the old values. Every mutating
    /// path in this file calls this first.
    /// </summary>
    private static TextLayerFormatting EnsureEditableTextFormatting(Layer layer)
    {
        if (layer.TextFormatting is null)
            layer.TextFormatting = new TextLayerFormatting();
        else
            layer.TextFormatting = CloneTextFormatting(layer.TextFormatting);

        return layer.TextFormatting;
    }

    private static TextLayerFormatting CloneTextFormatting(TextLayerFormatting source)
    {
        try
        {
            // A JSON round trip copies the whole object. A null result becomes a default instance.
            return System.Text.Json.JsonSerializer.Deserialize<TextLayerFormatting>(System.Text.Json.JsonSerializer.Serialize(source)) ?? new TextLayerFormatting();
        }
        catch (System.Text.Json.JsonException)
        {
            // If serialization throws, a manual copy is made instead. It copies only the
            // properties listed here and builds new paint objects, so the copy shares no TextPaint
            // with the source.
            return new TextLayerFormatting
            {
                FontFamily = source.FontFamily,
                FontSize = source.FontSize,
                FillColor = source.FillColor,
                FillPaint = source.FillPaint is null ? null : new TextPaint
                {
                    Kind = source.FillPaint.Kind,
                    PrimaryColor = source.FillPaint.PrimaryColor,
                    SecondaryColor = source.FillPaint.SecondaryColor,
                    GradientAngle = source.FillPaint.GradientAngle
                },
                StrokeColor = source.StrokeColor,
                StrokeThickness = source.StrokeThickness,
                BackgroundColor = source.BackgroundColor,
                BackgroundPaint = source.BackgroundPaint is null ? null : new TextPaint
                {
                    Kind = source.BackgroundPaint.Kind,
                    PrimaryColor = source.BackgroundPaint.PrimaryColor,
                    SecondaryColor = source.BackgroundPaint.SecondaryColor,
                    GradientAngle = source.BackgroundPaint.GradientAngle
                },
                OutlineColor = source.OutlineColor,
                OutlinePaint = source.OutlinePaint is null ? null : new TextPaint
                {
                    Kind = source.OutlinePaint.Kind,
                    PrimaryColor = source.OutlinePaint.PrimaryColor,
                    SecondaryColor = source.OutlinePaint.SecondaryColor,
                    GradientAngle = source.OutlinePaint.GradientAngle
                },
                OutlineThickness = source.OutlineThickness,
                Alignment = source.Alignment,
                VerticalAlignment = source.VerticalAlignment,
                LineSpacing = source.LineSpacing
            };
        }
    }

    /// <summary>
    /// Null, empty or whitespace input gives the fallback; anything else is trimmed and not
    /// otherwise checked.
    /// </summary>
    private static string NormalizeColor(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    /// <summary>
    /// NaN or infinity gives 0. Otherwise the angle is wrapped into the 0..360 range: 370 becomes
    /// 10, and -30 becomes -30 % 360 = -30, then 330. Only the non-negative branch is rounded to
    /// one decimal.
    /// </summary>
    private static double NormalizeGradientAngle(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return 0;
        var normalized = value % 360;
        return normalized < 0 ? normalized + 360 : Math.Round(normalized, 1);
    }

    /// <summary>
    /// Returns the stored paint object itself when one exists. Otherwise it builds a new paint from
    /// the older FillColor, with a near-white default, but does not attach it to the formatting.
    /// </summary>
    private static TextPaint ResolveFillPaint(TextLayerFormatting? formatting)
    {
        return formatting?.FillPaint ?? new TextPaint
        {
            PrimaryColor = NormalizeColor(formatting?.FillColor, "#F8FAFC"),
            SecondaryColor = "#000000"
        };
    }

    /// <summary>
    /// Same pattern for the background: with no paint, it is built from BackgroundColor, and both
    /// colours default to fully transparent.
    /// </summary>
    private static TextPaint ResolveBackgroundPaint(TextLayerFormatting? formatting)
    {
        return formatting?.BackgroundPaint ?? new TextPaint
        {
            PrimaryColor = NormalizeColor(formatting?.BackgroundColor, "#00000000"),
            SecondaryColor = "#00000000"
        };
    }

    /// <summary>
    /// Outline fallback: the primary comes from OutlineColor, and both colours default to black.
    /// </summary>
    private static TextPaint ResolveOutlinePaint(TextLayerFormatting? formatting)
    {
        return formatting?.OutlinePaint ?? new TextPaint
        {
            PrimaryColor = NormalizeColor(formatting?.OutlineColor, "#000000"),
            SecondaryColor = "#000000"
        };
    }

    /// <summary>
    /// Attaches the resolved paint when none is set, so later edits change the stored object rather
    /// than a throwaway copy.
    /// </summary>
    private static TextPaint EnsureFillPaint(TextLayerFormatting formatting)
    {
        return formatting.FillPaint ??= ResolveFillPaint(formatting);
    }

    private static TextPaint EnsureBackgroundPaint(TextLayerFormatting formatting)
    {
        return formatting.BackgroundPaint ??= ResolveBackgroundPaint(formatting);
    }

    private static TextPaint EnsureOutlinePaint(TextLayerFormatting formatting)
    {
        return formatting.OutlinePaint ??= ResolveOutlinePaint(formatting);
    }

    private void UpdateSelectedTextFillPaint(Action<TextPaint> update)
    {
        UpdateSelectedTextPaint(
            update,
            EnsureFillPaint,
            (formatting, primaryColor) => formatting.FillColor = primaryColor);
    }

    private void UpdateSelectedTextBackgroundPaint(Action<TextPaint> update)
    {
        UpdateSelectedTextPaint(
            update,
            EnsureBackgroundPaint,
            (formatting, primaryColor) => formatting.BackgroundColor = primaryColor);
    }

    private void UpdateSelectedTextOutlinePaint(Action<TextPaint> update)
    {
        UpdateSelectedTextPaint(
            update,
            EnsureOutlinePaint,
            (formatting, primaryColor) => formatting.OutlineColor = primaryColor);
    }

    /// <summary>
    /// Order matters here. The paint is attached, the caller's change runs, then kind, colours and
    /// angle are normalized. An empty secondary colour takes the normalized primary. Last, the
    /// older single-colour field is set to the primary, so code reading FillColor, BackgroundColor
    /// or OutlineColor sees the same colour.
    /// </summary>
    private void UpdateSelectedTextPaint(Action<TextPaint> update, Func<TextLayerFormatting, TextPaint> resolve, Action<TextLayerFormatting, string> syncLegacyColor)
    {
        UpdateSelectedTextFormatting(formatting =>
        {
            var paint = resolve(formatting);
            update(paint);
            paint.Kind = TextPaintBrushFactory.NormalizeKind(paint.Kind);
            paint.PrimaryColor = NormalizeColor(paint.PrimaryColor, "#FFFFFFFF");
            paint.SecondaryColor = NormalizeColor(paint.SecondaryColor, paint.PrimaryColor);
            paint.GradientAngle = NormalizeGradientAngle(paint.GradientAngle);
            syncLegacyColor(formatting, paint.PrimaryColor);
        });
    }

    /// <summary>
    /// Null unless the selected layer is a text layer, even if another layer kind carries
    /// formatting.
    /// </summary>
    private TextLayerFormatting? SelectedTextFormatting => SelectedLayer?.Kind == LayerKind.Text
        ? SelectedLayer.TextFormatting
        : null;

    /// <summary>
    /// Redraws first, then notifies visual, text, transparent-colour and animation properties so
    /// bound controls read the updated layer.
    /// </summary>
    private void RefreshSelectedVisualPropertiesPreview()
    {
        RefreshPlaybackFrame();
        NotifySelectedVisualProperties();
        NotifySelectedTextFormattingProperties();
        NotifySelectedImageTransparentColorProperties();
        NotifyLayerAnimationProperties();
    }

    private void NotifySelectedVisualProperties()
    {
        OnPropertyChanged(nameof(IsSelectedShapeLayer));
        OnPropertyChanged(nameof(IsSelectedCameraLayer));
        OnPropertyChanged(nameof(IsSelectedVisualLayer));
        OnPropertyChanged(nameof(SelectedLayerOpacityPercent));
        OnPropertyChanged(nameof(SelectedImageBlurRadius));
        OnPropertyChanged(nameof(SelectedCameraX));
        OnPropertyChanged(nameof(SelectedCameraY));
        OnPropertyChanged(nameof(SelectedCameraZoomPercent));
        OnPropertyChanged(nameof(SelectedCameraRotation));
        OnPropertyChanged(nameof(SelectedShapeFillColor));
        OnPropertyChanged(nameof(SelectedShapeFillSecondaryColor));
        OnPropertyChanged(nameof(SelectedShapeFillKind));
        OnPropertyChanged(nameof(SelectedShapeFillGradientAngle));
    }

    /// <summary>
    /// The accent is seeded with the fill colour only when there is no secondary-fill metadata key
    /// and the accent is missing or blank. An accent that is already set is kept.
    /// </summary>
    private static void SetShapeLayerFill(Layer layer, string color)
    {
        layer.Metadata["previewFill"] = color;
        if (!layer.Metadata.ContainsKey("rentator.shape.fill.secondary")
            && (!layer.Metadata.TryGetValue("previewAccent", out var accent)
                || string.IsNullOrWhiteSpace(accent)))
        {
            layer.Metadata["previewAccent"] = color;
        }
    }

    /// <summary>
    /// Does nothing when no layer is selected or the selection is not text. After the edit, the
    /// height is recomputed before the preview refresh so the redraw uses the new size.
    /// </summary>
    private void UpdateSelectedTextFormatting(Action<TextLayerFormatting> update)
    {
        var layer = SelectedLayer;
        if (layer?.Kind != LayerKind.Text)
            return;

        update(EnsureEditableTextFormatting(layer));
        UpdateTextLayerAutoHeight(layer);
        RefreshTextFormattingPreview();
    }

    /// <summary>
    /// Resizes a text layer to the height its content needs and moves Y so the chosen vertical
    /// alignment still holds. It returns early when the heights already match according to
    /// NearlyEqual.
    /// </summary>
    private static void UpdateTextLayerAutoHeight(Layer layer)
    {
        if (layer.Kind != LayerKind.Text)
            return;

        var calculatedHeight = LayerPreviewViewModel.CalculateTextContentHeight(layer);
        if (NearlyEqual(layer.Height, calculatedHeight))
            return;

        var heightDelta = calculatedHeight - layer.Height;
        // The magnitude of ScaleY is floored at 0.1, so a zero or tiny scale still shifts the
        // layer.
        var absoluteScaleY = Math.Max(0.1, Math.Abs(layer.ScaleY));
        var scaledHalfHeightDelta = heightDelta * (1 + absoluteScaleY) / 2;
        var unscaledHalfHeightDelta = heightDelta / 2;
        var unscaledFullHeightDelta = heightDelta;
        // Worked example: height 100 to 140 gives delta 40. With ScaleY 1, the scaled half is
        // 40*(1+1)/2 = 40 and the unscaled half is 20. Middle moves Y by -20, Bottom by -40, and
        // Top by -40+40 = 0.
        var yOffsetDelta = NormalizeTextVerticalAlignment(layer.TextFormatting?.VerticalAlignment) switch
        {
            "Middle" => -unscaledHalfHeightDelta,
            "Bottom" => -scaledHalfHeightDelta,
            _ => -unscaledFullHeightDelta + scaledHalfHeightDelta
        };

        layer.Height = calculatedHeight;
        // Y is rounded to three decimals and clamped at 0. For example, Y 10 with a -40 shift ends
        // at 0.
        layer.Y = Math.Max(0, Math.Round(layer.Y + yOffsetDelta, 3));
    }

    /// <summary>
    /// Same as the visual refresh but without the shape and camera notifications.
    /// </summary>
    private void RefreshTextFormattingPreview()
    {
        RefreshPlaybackFrame();
        NotifySelectedTextFormattingProperties();
        NotifySelectedImageTransparentColorProperties();
        NotifyLayerAnimationProperties();
    }

    /// <summary>
    /// Only applies to a selected bitmap media layer. The key settings are created on first use.
    /// </summary>
    private void UpdateSelectedImageTransparentColorKey(Action<TransparentColorKeySettings> update)
    {
        if (!IsSelectedBitmapMediaLayer
            || SelectedLayer is not Layer layer)
        {
            return;
        }

        var settings = layer.TransparentColorKey ?? (layer.TransparentColorKey = new TransparentColorKeySettings());
        update(settings);
        // The settings are normalized after the caller's change: an empty colour falls back to the
        // default key colour, and tolerance and softness are clamped to 0..1. A tolerance of 1.5
        // becomes 1, and -0.2 becomes 0.
        settings.Color = NormalizeColor(settings.Color, "#FFFF00FF");
        settings.Tolerance = Math.Clamp(settings.Tolerance, 0, 1);
        settings.Softness = Math.Clamp(settings.Softness, 0, 1);
        RefreshImageTransparentColorPreview();
    }

    private void RefreshImageTransparentColorPreview()
    {
        RefreshPlaybackFrame();
        NotifySelectedImageTransparentColorProperties();
    }

    private void NotifySelectedImageTransparentColorProperties()
    {
        OnPropertyChanged(nameof(IsSelectedBitmapMediaLayer));
        OnPropertyChanged(nameof(SelectedImageTransparentColorEnabled));
        OnPropertyChanged(nameof(SelectedImageTransparentColor));
        OnPropertyChanged(nameof(SelectedImageTransparentColorSecondaryColor));
        OnPropertyChanged(nameof(SelectedImageTransparentColorFillKind));
        OnPropertyChanged(nameof(SelectedImageTransparentColorGradientAngle));
        OnPropertyChanged(nameof(SelectedImageTransparentColorTolerancePercent));
        OnPropertyChanged(nameof(SelectedImageTransparentColorSoftnessPercent));
    }

    /// <summary>
    /// Raises a change for every text property the panel binds to, since one formatting edit can
    /// affect several of them.
    /// </summary>
    private void NotifySelectedTextFormattingProperties()
    {
        OnPropertyChanged(nameof(IsSelectedTextLayer));
        OnPropertyChanged(nameof(SelectedTextContent));
        OnPropertyChanged(nameof(SelectedTextFontFamily));
        OnPropertyChanged(nameof(SelectedTextFontWeight));
        OnPropertyChanged(nameof(SelectedTextFillColor));
        OnPropertyChanged(nameof(SelectedTextFillSecondaryColor));
        OnPropertyChanged(nameof(SelectedTextFillPaintKind));
        OnPropertyChanged(nameof(SelectedTextFillGradientAngle));
        OnPropertyChanged(nameof(SelectedTextBackgroundColor));
        OnPropertyChanged(nameof(SelectedTextBackgroundSecondaryColor));
        OnPropertyChanged(nameof(SelectedTextBackgroundPaintKind));
        OnPropertyChanged(nameof(SelectedTextBackgroundGradientAngle));
        OnPropertyChanged(nameof(SelectedTextOutlineColor));
        OnPropertyChanged(nameof(SelectedTextOutlineSecondaryColor));
        OnPropertyChanged(nameof(SelectedTextOutlinePaintKind));
        OnPropertyChanged(nameof(SelectedTextOutlineGradientAngle));
        OnPropertyChanged(nameof(SelectedTextOutlineThickness));
        OnPropertyChanged(nameof(SelectedTextAlignment));
        OnPropertyChanged(nameof(SelectedTextVerticalAlignment));
        OnPropertyChanged(nameof(SelectedTextCase));
        OnPropertyChanged(nameof(SelectedTextScalePercent));
        OnPropertyChanged(nameof(SelectedTextOpacityPercent));
        OnPropertyChanged(nameof(SelectedTextLetterSpacingPercent));
        OnPropertyChanged(nameof(SelectedTextLineHeightPercent));
        OnPropertyChanged(nameof(SelectedTextWrap));
        OnPropertyChanged(nameof(SelectedTextLigatures));
        OnPropertyChanged(nameof(SelectedTextHorizontalPaddingPercent));
        OnPropertyChanged(nameof(SelectedTextVerticalPaddingPercent));
    }

    /// <summary>
    /// Input is trimmed and compared in lower case. Null and unknown values map to "Bold", so
    /// "normal" becomes "Regular" and "medium" becomes "Bold".
    /// </summary>
    private static string NormalizeTextFontWeight(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "regular" or "normal" => "Regular",
            "semibold" or "semi bold" => "SemiBold",
            "black" or "heavy" => "Black",
            _ => "Bold"
        };

    /// <summary>
    /// Anything other than left or right, null included, becomes "Center".
    /// </summary>
    private static string NormalizeTextAlignment(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "left" => "Left",
            "right" => "Right",
            _ => "Center"
        };

    /// <summary>
    /// "center" is accepted as "Middle". Unknown values and null become "Top", which
    /// UpdateTextLayerAutoHeight treats as the default case.
    /// </summary>
    private static string NormalizeTextVerticalAlignment(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "middle" or "center" => "Middle",
            "bottom" => "Bottom",
            _ => "Top"
        };

    /// <summary>
    /// Short forms such as "upper" map to the full names. Unrecognized values become "Normal".
    /// </summary>
    private static string NormalizeTextCase(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "uppercase" or "upper" => "Uppercase",
            "lowercase" or "lower" => "Lowercase",
            "title case" or "title" => "Title case",
            _ => "Normal"
        };

    /// <summary>
    /// Only blank text, "Transparent", "#00000000" and "0x00000000" count, compared without regard
    /// to case. A colour such as "#00FFFFFF" is not treated as transparent here.
    /// </summary>
    private static bool IsTransparentColor(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            || value.Equals("Transparent", StringComparison.OrdinalIgnoreCase)
            || value.Equals("#00000000", StringComparison.OrdinalIgnoreCase)
            || value.Equals("0x00000000", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Does nothing when the parameter does not resolve to a layer.
    /// </summary>
    private void DeleteLayer(object? parameter)
    {
        var layer = ResolveLayerParameter(parameter);
        if (layer is null)
            return;

        // LayersForDeletion can return more layers than the one requested, so clips are matched
        // against the whole returned set.
        var removedLayers = LayersForDeletion([layer.Id]);
        // Clips from every timeline track whose LayerId equals the id of any removed layer are
        // collected. Clips with a blank LayerId are never removed here.
        var removedClips = Project.TimelineTracks
            .SelectMany(track => track.Clips)
            .Where(clip => !string.IsNullOrWhiteSpace(clip.LayerId)
                && removedLayers.Any(layerToDelete => layerToDelete.Id == clip.LayerId))
            .ToList();
        // Layers and clips are removed in one call, with a description and a message that name the
        // layer.
        DeleteLayersAndClips(
            removedLayers,
            removedClips,
            $"Delete layer {layer.Name}",
            $"Deleted {layer.Name}.");
    }
}
