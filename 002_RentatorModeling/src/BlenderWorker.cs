using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Rentator.Modeling;

/// <summary>
/// Runs Blender headless with Rentator's worker script (<c>modeling/blender/worker.py</c> beside the
/// program), one process per request: the request goes in a JSON file and the script answers in
/// another. Blender is found through the RENTATOR_BLENDER_PATH environment variable, then a
/// bundled <c>tools/blender</c> folder beside the program, then PATH.
/// </summary>
internal sealed class BlenderWorker : IDisposable
{
    private readonly ConcurrentDictionary<Process, byte> _running = new();

    public static string? FindExecutable()
    {
        var configured = Environment.GetEnvironmentVariable("RENTATOR_BLENDER_PATH");
        // The environment override wins only when it names an existing file.
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
        var name = OperatingSystem.IsWindows() ? "blender.exe" : "blender";
        var bundled = Path.Combine(AppContext.BaseDirectory, "tools", "blender", name);
        if (File.Exists(bundled)) return bundled;
        return (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(folder => Path.Combine(folder, name)).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Runs one request and returns the script's result object. The script reports progress on
    /// standard output as "@progress fraction message" lines. Cancelling ends Blender's process tree
    /// and throws <see cref="OperationCanceledException"/>; a failed run throws with the error the
    /// script reported ("@error …" on standard error), or else the last lines Blender printed.
    /// </summary>
    public async Task<JsonObject> ExecuteAsync(JsonObject request, Action<string, double>? progress = null, CancellationToken token = default)
    {
        var blender = FindExecutable() ?? throw new FileNotFoundException("Blender was not found. Install Blender, put it in tools/blender beside Rentator or set RENTATOR_BLENDER_PATH.");
        var script = Path.Combine(AppContext.BaseDirectory, "modeling", "blender", "worker.py");
        if (!File.Exists(script)) throw new FileNotFoundException("The Blender worker script is missing. Rebuild and publish Rentator.");
        token.ThrowIfCancellationRequested();
        var folder = Directory.CreateTempSubdirectory("rentator-blender-").FullName;
        try
        {
            string requestPath = Path.Combine(folder, "request.json"), resultPath = Path.Combine(folder, "result.json");
            await File.WriteAllTextAsync(requestPath, request.ToJsonString(), token);
            ProcessStartInfo info = new(blender) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[] { "-b", "--factory-startup", "--python-exit-code", "1", "--python", script, "--", requestPath, resultPath })
                info.ArgumentList.Add(argument);
            using var process = Process.Start(info) ?? throw new IOException("Blender could not start.");
            _running[process] = 0;
            try
            {
                using (token.Register(() => Kill(process)))
                {
                    // Standard error is drained alongside standard output so neither pipe fills up
                    // and stalls Blender. Both end when Blender exits or is killed.
                    var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
                    while (await process.StandardOutput.ReadLineAsync(CancellationToken.None) is { } line)
                    {
                        if (line.StartsWith("@progress ", StringComparison.Ordinal) && line.Split(' ', 3) is [_, var fraction, var message]
                            && double.TryParse(fraction, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                            progress?.Invoke(message, value);
                    }
                    await process.WaitForExitAsync(CancellationToken.None);
                    var output = await errors;
                    token.ThrowIfCancellationRequested();
                    if (process.ExitCode != 0)
                    {
                        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        var reported = lines.LastOrDefault(l => l.StartsWith("@error ", StringComparison.Ordinal))?["@error ".Length..];
                        throw new InvalidOperationException("Blender failed: " + (reported ?? string.Join(Environment.NewLine, lines.TakeLast(12))));
                    }
                }
                return JsonNode.Parse(await File.ReadAllTextAsync(resultPath, token))!.AsObject();
            }
            finally { _running.TryRemove(process, out _); }
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }

    private static void Kill(Process process)
    {
        try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
    }

    /// <summary>Ends every Blender process still running for this worker.</summary>
    public void Dispose()
    {
        foreach (var process in _running.Keys) Kill(process);
    }
}
