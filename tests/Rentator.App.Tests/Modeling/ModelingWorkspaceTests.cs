/*
 * Drives ModelingWorkspace.RequestAsync with an action name and JSON data, then turns each answer
 * into a JsonObject with ModelingService.Json, the same options the workspace's answers are read
 * with here. The "apply" and "render" actions answer with a job, which FinishAsync polls through
 * the "job" action until it ends. The test points AppDataRoot at a new temp folder before anything
 * else runs, because the created document path is asserted to lie under it. It then creates,
 * edits, renders and inspects one document, and finally deletes the folder.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Rentator.App.Modeling;
using Rentator.Modeling;

namespace Rentator.App.Tests.Modeling;

/// <summary>The editor page's requests, as ModelingWindow passes them on, run through Blender.</summary>
public sealed class ModelingWorkspaceTests
{
    private static JsonObject Node(object? value) => JsonSerializer.SerializeToNode(value, ModelingService.Json)!.AsObject();

    private static async Task<JsonObject> Request(string action, string data)
        => Node(await ModelingWorkspace.RequestAsync(action, JsonNode.Parse(data)!.AsObject()));

    private static async Task<JsonObject> FinishAsync(JsonObject job)
    {
        // Polls up to 1500 times with a 100 ms wait, so about 150 seconds before the assertion
        // below reports the last state.
        for (var i = 0; i < 1500; i++)
        {
            // Each answer replaces job, so the next poll and the final checks use the latest
            // state.
            job = await Request("job", $$"""{ "jobId": "{{job["id"]}}" }""");
            if (job["state"]!.GetValue<string>() is "Completed" or "Failed" or "Canceled") break;
            await Task.Delay(100);
        }
        // Any state other than Completed fails here, with the job's "error" text (or null) as the
        // message.
        Assert.True(job["state"]!.GetValue<string>() == "Completed", job["error"]?.GetValue<string>());
        return job["result"]!.AsObject();
    }

    [Fact]
    public async Task CreateApplyRenderInspect_ReachTheLibraryOnTheAppDataRoot()
    {
        ModelingWorkspace.AppDataRoot = Directory.CreateTempSubdirectory("rentator-workspace-").FullName;
        var created = await Request("create", """{ "name": "Chair" }""");
        var id = created["documentId"]!.GetValue<string>();
        Assert.StartsWith(Path.Combine(ModelingWorkspace.AppDataRoot, "Models3D", id), created["documentPath"]!.GetValue<string>());

        var applied = await FinishAsync(await Request("apply", $$"""
            { "documentId": "{{id}}", "expectedRevision": null, "label": "Seat",
              "operations": [ { "op": "add_primitive", "type": "cube", "id": "seat", "scale": [1, 0.2, 1] } ] }
            """));
        var render = await FinishAsync(await Request("render", $$"""{ "documentId": "{{id}}", "options": { "width": 64, "height": 64, "mode": "clay" } }"""));
        Assert.True(File.Exists(render["path"]!.GetValue<string>()));
        // The render carries the same revision the apply produced, so it was made from the edited
        // document.
        Assert.Equal(applied["revision"]!.GetValue<string>(), render["revision"]!.GetValue<string>());

        var inspected = await Request("inspect", $$"""{ "documentId": "{{id}}" }""");
        Assert.Equal("seat", inspected["objects"]![0]!["id"]!.GetValue<string>());
        Assert.Equal("Seat", inspected["history"]![0]!["label"]!.GetValue<string>());
        // An action name the workspace does not handle throws ArgumentException instead of
        // returning a result.
        await Assert.ThrowsAsync<ArgumentException>(() => ModelingWorkspace.RequestAsync("rotate", []));
        Directory.Delete(ModelingWorkspace.AppDataRoot, true);
    }
}
