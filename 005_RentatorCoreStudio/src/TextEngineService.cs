/*
 * Edits text layers: it applies a style preset as a private copy, replaces placeholder tokens,
 * breaks text into lines from an estimated character width, and attaches a kinetic preset by id
 * through AnimationEngineService.
 */
using System.Text;
using System.Text.Json;

namespace Rentator.Core.Studio;

public sealed class TextEngineService
{
    public void ApplyStyle(Layer layer, TextStylePreset style)
    {
        layer.Kind = LayerKind.Text;
        // The JSON round trip gives the layer its own formatting object, so setting the style id
        // does not change the preset.
        layer.TextFormatting = Clone(style.Formatting);
        layer.TextFormatting.ReusableStyleId = style.Id;
    }

    public void ReplacePlaceholder(Layer layer, string token, string replacement)
    {
        // Null text counts as empty, and the metadata flag is set even when the token is not
        // found.
        layer.Text = (layer.Text ?? "").Replace(token, replacement, StringComparison.OrdinalIgnoreCase);
        layer.Metadata["placeholderReplacementPreservedKeyframes"] = "true";
    }

    public IReadOnlyList<string> WrapText(string text, double availableWidth, TextLayerFormatting formatting)
    {
        // Character width is estimated as 56% of the font size, at least 4. Font size 50 gives 28,
        // so a width of 300 fits 10 characters; a line always holds at least one character.
        var maxCharacters = Math.Max(1, (int)Math.Floor(availableWidth / Math.Max(4, formatting.FontSize * 56 / 100)));
        var lines = new List<string>();
        var line = new StringBuilder();
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A word longer than a line ends the current line and is cut into chunks, so 25
            // characters at 10 per line give 10, 10 and 5.
            if (word.Length > maxCharacters)
            {
                if (line.Length > 0) { lines.Add(line.ToString().Trim()); line.Clear(); }
                for (var offset = 0; offset < word.Length; offset += maxCharacters)
                    lines.Add(word.Substring(offset, Math.Min(maxCharacters, word.Length - offset)));
                continue;
            }
            // The line already ends with the space that separates it from this word.
            if (line.Length > 0 && line.Length + word.Length > maxCharacters)
            {
                lines.Add(line.ToString().Trim()); line.Clear();
            }
            line.Append(word).Append(' ');
        }
        if (line.Length > 0) lines.Add(line.ToString().Trim());
        return lines;
    }

    public void ApplyKineticPreset(TimelineClip clip, string presetId)
    {
        // An unknown id leaves the clip unchanged, and a matching preset is applied at offset
        // zero.
        var preset = AnimationPresetCatalog.Defaults().FirstOrDefault(item => item.Id == presetId);
        if (preset is null) return;
        new AnimationEngineService().ApplyPreset(clip, preset, TimeSpan.Zero);
    }

    private static TextLayerFormatting Clone(TextLayerFormatting source)
    {
        var json = JsonSerializer.Serialize(source);
        return JsonSerializer.Deserialize<TextLayerFormatting>(json)!;
    }
}
