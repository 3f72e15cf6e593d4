/*
 * Loads the built-in asset packs copied next to the test binaries under assets/builtin, and small
 * packs that Pack writes into a temp folder: listed files with placeholder content, plus a
 * manifest.json. The written packs show that an entry whose main file is missing is dropped, and
 * that a missing optional file is cleared. Display names and category names are made from ids,
 * file names and categories, and effect browse categories start with "all".
 */
using Rentator.App.Services;

namespace Rentator.App.Tests.Services;

/// <summary>The emoji, effect, reveal and GLSL transition libraries: the packs the App ships and manifests written here.</summary>
public sealed class BuiltInAssetLibraryTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("rentator-pack-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static string Shipped(string pack) => Path.Combine(AppContext.BaseDirectory, "assets", "builtin", pack);

    /// <summary>
    /// Creates the subfolders of nested paths such as "l/hand_wave.json" before writing them. The
    /// manifest is written last, at the pack root.
    /// </summary>
    private string Pack(string pack, string manifest, params string[] files)
    {
        var root = Path.Combine(_root, pack);
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file))!);
            File.WriteAllText(Path.Combine(root, file), "x");
        }

        File.WriteAllText(Path.Combine(root, "manifest.json"), manifest);
        return root;
    }

    [Fact]
    public void ShippedPacksLoad()
    {
        // The shipped emoji pack holds exactly one entry, and its Lottie file exists.
        var emoji = Assert.Single(new EmojiLottieLibraryService().Load(Shipped("emoji-lotties")));
        Assert.True(File.Exists(emoji.LottiePath));

        var effects = new EffectVideoLibraryService();
        var line = Assert.Single(effects.Load(Shipped("effects-videos")));
        Assert.Equal(("Lines", 256, TimeSpan.FromSeconds(2)), (line.CategoryDisplayName, line.Width, line.Duration));
        Assert.True(File.Exists(line.VideoPath));
        // The shipped line effect lists "overlays" as its browse category, after "all".
        Assert.Equal(["all", "overlays"], effects.GetBrowseCategories([line]).Select(category => category.Id));

        var reveal = Assert.Single(new RevealTransitionLibraryService().Load(Shipped("reveal-transitions")));
        Assert.Equal(("blank-matte", TimeSpan.FromSeconds(1), true), (reveal.Id, reveal.DefaultDuration, reveal.SupportsConceal));
        Assert.True(File.Exists(reveal.VideoPath));

        var shaders = new TransitionShaderLibraryService().Load(Shipped("transitions-glsl"));
        // The shipped pack has eight shaders, and every one defines "vec4 transition(vec2 uv)".
        Assert.Equal(8, shaders.Count);
        Assert.All(shaders, shader => Assert.Contains("vec4 transition(vec2 uv)", File.ReadAllText(shader.ShaderPath)));
    }

    [Fact]
    public void EmojiWithoutItsLottieFileIsLeftOut()
    {
        // "gone" points at a file that is never written, so only "wave" loads.
        var root = Pack("emoji-lotties", """
            { "items": [ { "id": "wave", "lottiePath": "l/hand_wave.json", "category": "people" }, { "id": "gone", "lottiePath": "l/gone.json" } ] }
            """, "l/hand_wave.json");

        var emoji = Assert.Single(new EmojiLottieLibraryService().Load(root));
        // The name comes from the file name hand_wave, and the category "people" becomes "People".
        Assert.Equal(("Hand Wave", "People"), (emoji.Name, emoji.CategoryDisplayName));
        Assert.Null(emoji.PreviewPath);
        // ResolveById finds "wave" when asked for "WAVE", so id lookup ignores case.
        Assert.Equal("wave", new EmojiLottieLibraryService().ResolveById("WAVE", root)?.Id);
    }

    [Fact]
    public void EffectStripSizesCountOnlyWhenTheStripExists()
    {
        // spark's strip file is not written, glow's is, and lost has no video file at all.
        var root = Pack("effects-videos", """
            { "items": [
              { "id": "spark", "videoPath": "v/spark.mp4", "category": "lines", "previewStripPath": "v/none.png", "previewStripFrameWidth": 96 },
              { "id": "glow", "videoPath": "v/glow.mp4", "category": "light", "browseCategory": "overlays", "previewStripPath": "v/glow.png", "previewStripFrameWidth": 96 },
              { "id": "lost", "videoPath": "v/lost.mp4" } ] }
            """, "v/spark.mp4", "v/glow.mp4", "v/glow.png");
        var service = new EffectVideoLibraryService();

        var effects = service.Load(root);
        Assert.Equal(["spark", "glow"], effects.Select(effect => effect.Id));
        // A strip file that does not exist clears both the path and the frame width to null and 0.
        Assert.Equal((null, 0), (effects[0].PreviewStripPath, effects[0].PreviewStripFrameWidth));
        Assert.Equal(96, service.ResolveById("glow", root)?.PreviewStripFrameWidth);
        // An effect without a browse category of its own is browsed under its category.
        Assert.Equal(["all", "lines", "overlays"], service.GetBrowseCategories(effects).Select(category => category.Id));
    }

    [Fact]
    public void TransitionWithoutItsShaderIsLeftOut()
    {
        // swirl asks for a 30-second default, and gone's shader file is not written.
        var root = Pack("transitions-glsl", """
            { "items": [ { "id": "swirl", "shaderPath": "s/swirl.glsl", "defaultDurationSeconds": 30 }, { "id": "gone", "shaderPath": "s/gone.glsl" } ] }
            """, "s/swirl.glsl");

        var shader = Assert.Single(new TransitionShaderLibraryService().Load(root));
        // The name "Swirl" comes from the id, the category falls back to "Transitions", and
        // SourceResourceId is the id.
        Assert.Equal(("Swirl", "Transitions", "swirl"), (shader.Name, shader.CategoryDisplayName, shader.SourceResourceId));
        // The 30 seconds in the manifest come back as 5 seconds.
        Assert.Equal(TimeSpan.FromSeconds(5), shader.DefaultDuration);
    }
}
