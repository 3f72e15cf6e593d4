using Rentator.Core.Studio;
using Rentator.Rendering.Preview;

namespace Rentator.Tests.Rendering;

/// <summary>Shader transitions in export frames: real GLSL under Xvfb/Mesa, and the CPU fallback.</summary>
public sealed class GlslTransitionTests
{
    private const string MixShader = """
        uniform float strength; // = 0.25
        vec4 transition(vec2 uv)
        {
            vec4 a = getFromColor(uv);
            vec4 b = getToColor(uv);
            return uv.y > 0.5 ? vec4(a.r, strength, progress, 1.0) : b;
        }
        """;

    [Fact]
    public void ShaderFileMixesTheTwoClipsAsItSays()
    {
        // 50 px rows are 150 bytes, not a multiple of 4: the readback needs pack alignment 1.
        var shader = WriteShader("mix.glsl", MixShader);
        var (project, plan) = TransitionProject(shader);

        var frame = GlslTransitionExportCompositor.RenderFrame(project, plan, 2.0);

        Assert.Equal(1, GlslTransitionExportCompositor.CountShaderTransitions(project));
        // Top half: red of the outgoing clip, the shader's default strength, progress 0.5.
        Assert.Equal([255, 64, 128], Pixel(frame, 10, 5));
        Assert.Equal([255, 64, 128], Pixel(frame, 49, 14));
        // Bottom half: the incoming blue clip.
        Assert.Equal([0, 0, 255], Pixel(frame, 10, 25));
    }

    [Fact]
    public void WithoutAUsableShaderTheCpuWipeRuns()
    {
        var (missing, plan) = TransitionProject(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "wipe-right.glsl"));
        var broken = WriteShader("wipe-right.glsl", "vec4 transition(vec2 uv) { return oops; }");
        var (failing, _) = TransitionProject(broken);

        var fallback = GlslTransitionExportCompositor.RenderFrame(missing, plan, 2.0);

        // Wipe to the right at progress 0.5: the incoming clip covers the right half.
        Assert.Equal([255, 0, 0], Pixel(fallback, 5, 15));
        Assert.Equal([0, 0, 255], Pixel(fallback, 45, 15));
        // A shader that does not compile falls back to the same CPU wipe.
        Assert.Equal(fallback, GlslTransitionExportCompositor.RenderFrame(failing, plan, 2.0));
    }

    private static string WriteShader(string name, string source)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.WriteAllText(path, source);
        return path;
    }

    internal static byte[] Pixel(byte[] frame, int x, int y, int width = 50) => frame.AsSpan((y * width + x) * 3, 3).ToArray();

    /// <summary>A red clip then a blue one, each filling a 50x30 canvas, joined at 2 s by a 1 s transition.</summary>
    private static (StudioProject Project, RenderPlan Plan) TransitionProject(string shaderPath)
    {
        Layer Solid(string color) => new() { Kind = LayerKind.Shape, Width = 50, Height = 30, Metadata = { ["previewFill"] = color, ["previewAccent"] = color } };
        var red = Solid("#FF0000");
        var blue = Solid("#0000FF");
        var from = new TimelineClip { LayerId = red.Id, Duration = TimeSpan.FromSeconds(2) };
        var to = new TimelineClip { LayerId = blue.Id, Start = TimeSpan.FromSeconds(2), Duration = TimeSpan.FromSeconds(2) };
        var project = new StudioProject
        {
            Canvas = { Width = 50, Height = 30, Background = "#000000" },
            Scenes = [new Scene { Duration = TimeSpan.FromSeconds(4), Layers = [red, blue] }],
            TimelineTracks =
            [
                new TimelineTrack
                {
                    Clips = [from, to],
                    Transitions = [new TimelineTransition { ShaderPath = shaderPath, FromClipId = from.Id, ToClipId = to.Id, BoundaryTime = TimeSpan.FromSeconds(2), Duration = TimeSpan.FromSeconds(1) }]
                }
            ]
        };
        var plan = new ExportPipelineService().BuildRenderPlan(project, new ExportQualityProfile { Width = 50, Height = 30, FramesPerSecond = 30 }, "out.mp4");
        return (project, plan);
    }
}
