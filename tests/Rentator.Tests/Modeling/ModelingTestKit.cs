using System.Text.Json;
using System.Text.Json.Nodes;
using Rentator.Modeling;

namespace Rentator.Tests.Modeling;

/// <summary>A temporary library folder with its service, and helpers to read results and wait for jobs.</summary>
internal sealed class ModelingTestKit : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("rentator-modeling-").FullName;
    public ModelingService Service { get; }

    public ModelingTestKit()
    {
        Service = new ModelingService(Root);
        // WebAssetOptimizer starts tools/node/node.exe beside the program; here that name points at this machine's node.
        var node = Path.Combine(AppContext.BaseDirectory, "tools", "node", "node.exe");
        var installed = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(folder => Path.Combine(folder, "node")).FirstOrDefault(File.Exists);
        if (!OperatingSystem.IsWindows() && installed is not null && !File.Exists(node))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(node)!);
            try { File.CreateSymbolicLink(node, installed); } catch (IOException) { }
        }
    }

    public static JsonObject Node(object value) => JsonSerializer.SerializeToNode(value, ModelingService.Json)!.AsObject();

    public async Task<string> CreateAsync(string name = "Model") => Node(await Service.CreateAsync(name))["documentId"]!.GetValue<string>();

    /// <summary>Waits for a queued job to finish and returns its final snapshot.</summary>
    public async Task<JsonObject> FinishAsync(object snapshot)
    {
        var id = Node(snapshot)["id"]!.GetValue<string>();
        for (var i = 0; i < 1500; i++)
        {
            var job = Node(Service.GetJob(id));
            if (job["state"]!.GetValue<string>() is "Completed" or "Failed" or "Canceled") return job;
            await Task.Delay(100);
        }
        throw new TimeoutException("The modeling job did not finish.");
    }

    /// <summary>Runs an apply batch and returns the new inspection, failing the test when the job fails.</summary>
    public async Task<JsonObject> ApplyAsync(string id, string? expected, string operations)
    {
        var job = await FinishAsync(Service.Apply(id, expected!, JsonNode.Parse(operations)!.AsArray()));
        Assert.True(job["state"]!.GetValue<string>() == "Completed", job["error"]?.GetValue<string>());
        return job["result"]!.AsObject();
    }

    public void Dispose()
    {
        Service.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
