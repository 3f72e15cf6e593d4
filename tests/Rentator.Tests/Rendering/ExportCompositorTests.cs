/*
 * Renders single export frames with GlslTransitionExportCompositor.RenderFrame from a render plan
 * built by ExportPipelineService, then checks packed RGB pixels. The helpers build a 100x60
 * project with a #112233 background and full-height shape layers on 2 s clips. Rendering happens
 * at canvas size, so canvas units map one to one onto pixels. The reveal-mask test writes its own
 * greyscale PNG strip, with a hand-built zlib stream and chunk CRCs.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Rentator.Core.Studio;
using Rentator.Rendering.Preview;
using static Rentator.Tests.Rendering.GlslTransitionTests;

namespace Rentator.Tests.Rendering;

/// <summary>GlslTransitionExportCompositor.RenderFrame on a 100x60 canvas rendered at 100x60.</summary>
public sealed class ExportCompositorTests
{
    [Theory]
    [InlineData(false, new byte[] { 0x11, 0x22, 0x33 })]
    [InlineData(true, new byte[] { 0, 0, 0 })]
    public void EmptyFrameIsTheCanvasBackgroundOrBlackWhenTransparent(bool transparent, byte[] expected)
    {
        var project = Project();
        var frame = Render(project, 0, transparent);

        // 100 × 60 pixels × 3 bytes: RGB with no alpha channel, so transparency can only come out
        // as black.
        Assert.Equal(100 * 60 * 3, frame.Length);
        Assert.Equal(expected, Pixel(frame, 0, 0, 100));
        Assert.Equal(expected, Pixel(frame, 99, 59, 100));
    }

    [Fact]
    public void AnimatedLayerMovesAndFadesAlongItsTimeKeys()
    {
        var layer = Box("#FF0000", 0, 20);
        var clip = Clip(layer);
        clip.LayerAnimation = new LayerPropertyAnimation
        {
            IsEnabled = true,
            EnabledProperties = LayerAnimationProperty.Position | LayerAnimationProperty.Opacity,
            TimeKeys =
            [
                new LayerAnimationTimeKey { At = TimeSpan.Zero, Values = { X = 0, Y = 0, Opacity = 1 } },
                new LayerAnimationTimeKey { At = TimeSpan.FromSeconds(2), Values = { X = 80, Y = 0, Opacity = 0.5 } }
            ]
        };
        var project = Project(layer, clip);

        // At 1.0 s on the 0 to 2 s keys: red 255 × 0.75 + 17 × 0.25 = 195.5, green 34 × 0.25 = 8.5
        // and blue 51 × 0.25 = 12.75, giving 196, 8 and 13.
        var frame = Render(project, 1.0);

        // Halfway: x = 40 and opacity 0.75 over #112233.
        Assert.Equal([196, 8, 13], Pixel(frame, 50, 10, 100));
        // The 20-wide box now spans x 40 to 60, so x 10 shows background.
        Assert.Equal([0x11, 0x22, 0x33], Pixel(frame, 10, 10, 100));
    }

    [Fact]
    public void GroupClipsItsChildrenToTheGroupRectangle()
    {
        var group = Box("#7C3AED", 0, 50);
        group.Kind = LayerKind.Group;
        var child = Box("#00FF00", 30, 40);
        child.ParentGroupId = group.Id;
        var project = Project(group, Clip(group));
        project.Scenes[0].Layers.Add(child);
        project.TimelineTracks[0].Clips.Add(Clip(child));

        var frame = Render(project, 0.5);

        Assert.Equal([0, 255, 0], Pixel(frame, 40, 30, 100));
        Assert.Equal([0x11, 0x22, 0x33], Pixel(frame, 60, 30, 100));
        // The child spans x 30 to 70 but is cut at the group's right edge at 50. The group paints
        // none of its own fill, so x 10 inside it shows background.
        Assert.Equal([0x11, 0x22, 0x33], Pixel(frame, 10, 30, 100));
    }

    [Fact]
    public void RevealMaskTakesTheStripFrameForTheProgress()
    {
        // Two 4x1 mask frames side by side: all hidden, then the left half shown.
        var strip = WriteGreyPng([0, 0, 0, 0, 255, 255, 0, 0]);
        var layer = Box("#0000FF", 0, 100);
        var clip = Clip(layer);
        clip.RevealEffects.Add(new RevealEffectInstance { RevealEnabled = true, Duration = TimeSpan.FromSeconds(2), PreviewStripPath = strip, PreviewStripFrameCount = 2 });
        var project = Project(layer, clip);

        Assert.Equal(1, GlslTransitionExportCompositor.CountRevealEffects(project));
        // 0.25 s into the 2 s reveal picks the first, all-hidden frame. 1.5 s picks the second,
        // whose left half, spread across the 100 px width, covers x 20 but not x 80.
        var early = Render(project, 0.25);
        Assert.Equal([0x11, 0x22, 0x33], Pixel(early, 20, 30, 100));
        var late = Render(project, 1.5);
        Assert.Equal([0, 0, 255], Pixel(late, 20, 30, 100));
        Assert.Equal([0x11, 0x22, 0x33], Pixel(late, 80, 30, 100));
    }

    /// <summary>
    /// Both preview colours get the same value, so the pixel checks see one solid colour.
    /// </summary>
    private static Layer Box(string color, double x, double width) =>
        new() { Kind = LayerKind.Shape, X = x, Width = width, Height = 60, Metadata = { ["previewFill"] = color, ["previewAccent"] = color } };

    private static TimelineClip Clip(Layer layer) => new() { LayerId = layer.Id, Duration = TimeSpan.FromSeconds(2) };

    private static StudioProject Project(Layer? layer = null, TimelineClip? clip = null) => new()
    {
        Canvas = { Width = 100, Height = 60, Background = "#112233" },
        Scenes = [new Scene { Duration = TimeSpan.FromSeconds(2), Layers = layer is null ? [] : [layer] }],
        TimelineTracks = [new TimelineTrack { Clips = clip is null ? [] : [clip] }]
    };

    private static byte[] Render(StudioProject project, double seconds, bool transparent = false)
    {
        var profile = new ExportQualityProfile { Width = 100, Height = 60, FramesPerSecond = 30, TransparentBackground = transparent };
        return GlslTransitionExportCompositor.RenderFrame(project, new ExportPipelineService().BuildRenderPlan(project, profile, "out.mp4"), seconds);
    }

    /// <summary>An 8-bit greyscale PNG of one row, stored with the Sub filter.</summary>
    private static string WriteGreyPng(byte[] row)
    {
        // Sub filter: a leading filter byte 1, then each byte minus its left neighbour modulo 256,
        // so [0,0,0,0,255,255,0,0] becomes [1,0,0,0,0,255,0,1,0].
        var filtered = new byte[row.Length + 1];
        filtered[0] = 1;
        for (var i = 0; i < row.Length; i++)
            filtered[i + 1] = (byte)(row[i] - (i > 0 ? row[i - 1] : 0));
        using var deflated = new MemoryStream();
        // The zlib stream is disposed before deflated is read, so its final block and checksum are
        // written; leaveOpen keeps deflated usable afterwards.
        using (var zlib = new ZLibStream(deflated, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(filtered);
        // IHDR's 13 bytes: width is the row length, height 1, bit depth 8, and zero for colour
        // type (greyscale), compression, filter method and interlace.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, row.Length);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), 1);
        header[8] = 8;
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        foreach (var (type, data) in new[] { ("IHDR", header), ("IDAT", deflated.ToArray()), ("IEND", Array.Empty<byte>()) })
        {
            // Each chunk is length, type, data, then a CRC over type and data only; the four-byte
            // span is reused for both length and CRC.
            var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            Span<byte> number = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
            png.Write(number);
            png.Write(typed);
            BinaryPrimitives.WriteUInt32BigEndian(number, Crc32(typed));
            png.Write(number);
        }

        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "mask-strip.png");
        File.WriteAllBytes(path, png.ToArray());
        return path;
    }

    private static uint Crc32(byte[] data)
    {
        // Bitwise CRC-32, least significant bit first: start from all ones, shift and xor once per
        // bit, and complement at the end.
        var crc = 0xFFFFFFFFu;
        foreach (var value in data)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }

        return ~crc;
    }
}
