/*
 * Tests the text engine: applying a reusable style to a layer, replacing placeholder tokens in
 * layer text, wrapping text to a width measured from the font size, and adding kinetic keyframe
 * presets to a clip.
 */
using Rentator.Core.Studio;

namespace Rentator.Tests.CoreStudio;

public class TextEngineServiceTests
{
    private readonly TextEngineService _text = new();

    [Fact]
    public void ApplyStyleCopiesTheFormattingAndPlaceholderReplacementKeepsTheRest()
    {
        var style = TextStyleCatalog.Defaults().Single(item => item.Id == "lower-third");
        // A shape layer is used so the test can show that applying a style converts it to a text
        // layer.
        var layer = new Layer { Kind = LayerKind.Shape, Text = "Hello {{NAME}}, {{name}}!" };

        _text.ApplyStyle(layer, style);
        // Changing the layer's font size must leave the style's own 42 untouched, which shows the
        // formatting is copied.
        layer.TextFormatting!.FontSize = 10;
        // The token matches both '{{NAME}}' and '{{name}}', so replacement ignores case and covers
        // every occurrence.
        _text.ReplacePlaceholder(layer, "{{name}}", "Ada");

        Assert.Equal((LayerKind.Text, "lower-third", 42d), (layer.Kind, layer.TextFormatting.ReusableStyleId, style.Formatting.FontSize));
        Assert.Equal("Hello Ada, Ada!", layer.Text);
        Assert.Equal("true", layer.Metadata["placeholderReplacementPreservedKeyframes"]);
    }

    /// <summary>
    /// Words are packed onto a line while they fit. A word longer than the line is cut into
    /// ten-character pieces, and the last piece 'uvw' ends its line, so 'x' starts the next one.
    /// Whitespace-only text yields no lines.
    /// </summary>
    [Theory]
    [InlineData("abcde fghi", new[] { "abcde fghi" })]
    [InlineData("abcdefghij klm", new[] { "abcdefghij", "klm" })]
    [InlineData("ab abcdefghijklmnopqrstuvw x", new[] { "ab", "abcdefghij", "klmnopqrst", "uvw", "x" })]
    [InlineData("  ", new string[0])]
    public void WrapFillsLinesUpToTheWidthAndHardSplitsLongWords(string text, string[] lines)
    {
        // Font size 50 gives 28 units a character, so 280 units hold ten characters.
        Assert.Equal(lines, _text.WrapText(text, 280, new TextLayerFormatting { FontSize = 50 }));
    }

    [Fact]
    public void KineticPresetAddsItsKeyframesFromTheClipStartAndUnknownIdsAreIgnored()
    {
        var clip = new TimelineClip();

        // The typewriter preset animates textReveal from 0 to 1 over 700 milliseconds, starting at
        // the clip's start.
        _text.ApplyKineticPreset(clip, "typewriter");
        // An unknown preset id adds nothing and does not throw.
        _text.ApplyKineticPreset(clip, "no-such-preset");

        Assert.Equal([("textReveal", 0d, 0d), ("textReveal", 1d, 700d)], clip.Keyframes.Select(frame => (frame.Property, frame.Value, frame.At.TotalMilliseconds)));
    }
}
