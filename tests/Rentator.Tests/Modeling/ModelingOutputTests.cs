/*
 * Builds one two-object model through an apply batch and uses it to test renders, LOD exports and
 * jobs. Render, Export and Apply return a job snapshot straight away. FinishAsync then polls
 * GetJob until the state is Completed, Failed or Canceled, and results are read from that final
 * snapshot. A bad render mode shows up as a failed job's error, not as a thrown exception.
 */
using System.Buffers.Binary;
using System.Text.Json.Nodes;
using Rentator.Modeling;

namespace Rentator.Tests.Modeling;

/// <summary>Renders, exports and the job list, on one model made through Blender.</summary>
public sealed class ModelingOutputTests : IDisposable
{
    private readonly ModelingTestKit _kit = new();

    /// <summary>
    /// Makes a 48-segment shaded sphere and a flattened cube below it, giving the ids ball and base
    /// used in every test here.
    /// </summary>
    private async Task<string> ModelAsync()
    {
        var id = await _kit.CreateAsync("Props");
        await _kit.ApplyAsync(id, null, """
            [ { "op": "add_primitive", "type": "uv_sphere", "id": "ball", "segments": 48 }, { "op": "shade", "object": "ball" },
              { "op": "add_primitive", "type": "cube", "id": "base", "location": [0, -0.75, 0], "scale": [2, 0.5, 2] } ]
            """);
        return id;
    }

    [Fact]
    public async Task PreviewsRenderAsPngsOfTheAskedSize()
    {
        var id = await ModelAsync();
        // Renders a 96 by 64 image in ids mode from azimuth 90. The result holds the PNG path and
        // a map keyed by object id.
        var job = await _kit.FinishAsync(_kit.Service.Render(id, null, new JsonObject { ["width"] = 96, ["height"] = 64, ["mode"] = "ids", ["azimuth"] = 90 }));
        Assert.True(job["state"]!.GetValue<string>() == "Completed", job["error"]?.GetValue<string>());
        var bytes = await File.ReadAllBytesAsync(job["result"]!["path"]!.GetValue<string>());
        // In a PNG the IHDR width and height are big-endian 32-bit integers at byte offsets 16 and
        // 20, so this reads the image size from the file itself.
        Assert.Equal((96, 64), (BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20))));
        Assert.Equal(["ball", "base"], job["result"]!["ids"]!.AsObject().Select(pair => pair.Key).Order());

        // An unknown mode makes the job fail with an error listing the five accepted modes.
        var bad = await _kit.FinishAsync(_kit.Service.Render(id, null, new JsonObject { ["mode"] = "sketch" }));
        Assert.Contains("mode must be material, clay, silhouette, ids or wireframe", bad["error"]!.GetValue<string>());
    }

    [Fact]
    public async Task ExportsWriteValidatedLodsWithAManifest()
    {
        var id = await ModelAsync();
        // Three levels: full detail, a 0.3 ratio using the shared meshopt compression, and a 0.3
        // ratio given as an object that sets its own collapse simplification and no compression.
        var options = JsonNode.Parse("""
            { "compression": "meshopt", "maxError": 1,
              "levels": [1, 0.3, { "ratio": 0.3, "simplification": "collapse", "compression": "none" }] }
            """)!.AsObject();
        var job = await _kit.FinishAsync(_kit.Service.Export(id, null, options, Path.Combine(_kit.Root, "web")));
        Assert.True(job["state"]!.GetValue<string>() == "Completed", job["error"]?.GetValue<string>());
        var folder = job["result"]!["directory"]!.GetValue<string>();
        // asset.json in the output folder is the manifest, with one entry per level.
        var levels = JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(folder, "asset.json")))!["levels"]!.AsArray();
        Assert.Equal(3, levels.Count);
        var triangles = levels.Select(level => level!["statistics"]!["triangles"]!.GetValue<int>()).ToArray();
        foreach (var level in levels)
        {
            ModelingService.ValidateGlb(Path.Combine(folder, level!["file"]!.GetValue<string>()));
            Assert.True(level["validation"]!["valid"]!.GetValue<bool>(), level["validation"]!.ToJsonString());
            // Every level reports the source triangle count. This equals level 0's count because
            // the first level uses ratio 1.
            Assert.Equal(triangles[0], level["sourceStatistics"]!["triangles"]!.GetValue<int>());
        }
        // Both reduced levels must come in under half of the full triangle count.
        Assert.True(triangles[1] < triangles[0] * 0.5 && triangles[2] < triangles[0] * 0.5, string.Join(",", triangles));
        Assert.StartsWith("glTF-Validator", levels[0]!["validation"]!["validator"]!.GetValue<string>());
    }

    [Fact]
    public async Task JobsAreListedReadAndCanceledWhileBlenderRuns()
    {
        var id = await ModelAsync();
        // A large final-quality render keeps Blender busy long enough to be canceled mid-run.
        var render = ModelingTestKit.Node(_kit.Service.Render(id, null, new JsonObject { ["quality"] = "final", ["width"] = 1600, ["height"] = 1200 }));
        var jobId = render["id"]!.GetValue<string>();
        while (ModelingTestKit.Node(_kit.Service.GetJob(jobId))["state"]!.GetValue<string>() == "Queued") await Task.Delay(20);
        await Task.Delay(500);
        _kit.Service.Cancel(jobId);
        var canceled = await _kit.FinishAsync(render);
        Assert.Equal("Canceled", canceled["state"]!.GetValue<string>());
        // A canceled render leaves no preview.png in its job folder.
        Assert.False(File.Exists(Path.Combine(_kit.Service.GetFolder(id), "previews", jobId, "preview.png")));
        var listed = ModelingTestKit.Node(new { jobs = _kit.Service.Jobs() })["jobs"]!.AsArray();
        // Two jobs exist: the apply from ModelAsync and this render. The render is listed first.
        Assert.Equal(2, listed.Count);
        Assert.Equal(jobId, listed[0]!["id"]!.GetValue<string>());
        Assert.Throws<ArgumentException>(() => _kit.Service.GetJob("missing"));
    }

    public void Dispose() => _kit.Dispose();
}
