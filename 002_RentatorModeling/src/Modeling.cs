/*
 * Runs an external Node.js optimizer over a file and defines job and document records for modeling
 * work. OptimizeAsync writes a config file beside the input, starts node with a script and that
 * config, waits for it to exit, and parses the JSON report the script writes. ModelJob carries a
 * unit of work's status, result and cancellation source. ModelDocument and ModelRevision hold a
 * document's revisions, redo ids, references and checkpoints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Rentator.Modeling;

internal sealed class ModelJob
{
    /// <summary>
    /// A 32-character hex GUID with no hyphens ("N" format), fixed when the job is constructed.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string DocumentId { get; init; } = "";
    public string State { get; set; } = "Queued";
    public string Message { get; set; } = "Queued";
    public double Progress { get; set; }
    public string? Error { get; set; }
    public JsonObject? Result { get; set; }
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? FinishedAt { get; set; }
    public CancellationTokenSource Cancellation { get; } = new();
    public void ProgressChanged(string message, double progress) { Message = message; Progress = progress; }
    /// <summary>
    /// Result is deep-cloned, so the snapshot is not tied to the JsonObject that the job still
    /// holds.
    /// </summary>
    public object Snapshot() => new { Id, DocumentId, State, Message, Progress, Error, Result = Result?.DeepClone(), CreatedAt, FinishedAt };
}
static class WebAssetOptimizer
{
    public static async Task<JsonObject> OptimizeAsync(string path, JsonObject options, CancellationToken token)
    {
        string node = Path.Combine(AppContext.BaseDirectory, "tools", "node", "node.exe");
        // When there is no bundled copy, the bare name node.exe is resolved by the operating
        // system's search path.
        if (!File.Exists(node)) node = "node.exe";
        string script = Path.Combine(AppContext.BaseDirectory, "modeling", "web", "optimize.cjs");
        if (!File.Exists(script))
        {
            // Walks up from the base directory towards the root, trying
            // tools/modeling-web/dist/optimize.cjs in each ancestor, and stops at the first match
            // or when Parent is null.
            for (DirectoryInfo? directory = new(AppContext.BaseDirectory); directory is not null && !File.Exists(script); directory = directory.Parent)
                script = Path.Combine([directory.FullName, "tools", "modeling-web", "dist", "optimize.cjs"]);
        }
        if (!File.Exists(script)) throw new FileNotFoundException("The web optimization tools are missing. Rebuild and publish Rentator.");
        // Both sidecar files are named from the input path, so model.glb gives
        // model.glb.optimize.json and model.glb.report.json.
        string config = path + ".optimize.json", reportPath = path + ".report.json";
        await File.WriteAllTextAsync(config, new JsonObject
        {
            ["path"] = path,
            ["resultPath"] = reportPath,
            ["options"] = options.DeepClone()
        }.ToJsonString(), token);
        ProcessStartInfo info = new(node) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        info.ArgumentList.Add(script); info.ArgumentList.Add(config);
        using Process process = Process.Start(info) ?? throw new IOException("The web optimizer could not start.");
        using CancellationTokenRegistration registration = token.Register(() => { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } });
        // Both pipes are read at the same time before waiting, so a child that fills either pipe
        // cannot stall.
        Task<string> stderr = process.StandardError.ReadToEndAsync(token), stdout = process.StandardOutput.ReadToEndAsync(token);
        await process.WaitForExitAsync(token);
        await stdout;
        if (process.ExitCode != 0)
        {
            string output = await stderr;
            await File.WriteAllTextAsync(path + ".optimizer.log", output, token);
            // The exception keeps only the last 12 stderr lines shorter than 1200 characters,
            // while the full output goes to the .optimizer.log file.
            string tail = string.Join(Environment.NewLine, output.Split('\n').Where(line => line.Length < 1200).TakeLast(12));
            throw new IOException("Web optimization failed: " + tail);
        }
        // The config is deleted only on success, so after a failure it stays beside the log.
        File.Delete(config);
        return JsonNode.Parse(await File.ReadAllTextAsync(reportPath, token))!.AsObject();
    }
}
public sealed class ModelDocument
{public int SchemaVersion { get; set; } = 1;
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<ModelRevision> Revisions { get; set; } = [];
    public List<string> Redo { get; set; } = [];
    public List<string> References { get; set; } = [];
    public Dictionary<string, string> Checkpoints { get; set; } = new();
    public string? Head { get; set; }}

public sealed class ModelRevision
{public string Id { get; set; } = "";
    public string? Parent { get; set; }
    public string Label { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;}
