/*
 * Writes diagnostics under AppDataRoot/Diagnostics: one JSON Lines log file per day, one JSON file
 * per captured crash, and zip support bundles. A bundle packs preferences, a count-only project
 * summary and first-launch checks, plus every existing log and crash file. Log lines, crash files
 * and all bundle content except the manifest and the first-launch checks pass through Redact
 * before they are written. Folders are created lazily by the writers, while the readers first
 * check that they exist, so all of them work on a fresh app-data root.
 */
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Rentator.Core.Studio;

namespace Rentator.Persistence.Projects;

/// <summary>
/// Every diagnostics path is derived from this root on each access, and none is cached.
/// </summary>
public sealed class DesktopDiagnosticsService(string appDataRoot)
{
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly JsonSerializerOptions _logLineOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public string AppDataRoot { get; } = appDataRoot;
    public string DiagnosticsRoot => Path.Combine(AppDataRoot, "Diagnostics");
    public string LogsRoot => Path.Combine(DiagnosticsRoot, "Logs");
    public string CrashRoot => Path.Combine(DiagnosticsRoot, "Crashes");
    public string BundlesRoot => Path.Combine(DiagnosticsRoot, "SupportBundles");

    public async Task<string> WriteLogAsync(
        string level,
        string source,
        string message,
        IReadOnlyDictionary<string, string>? context = null,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(LogsRoot);

        // The context is copied into a new dictionary, and a null context becomes an empty one, so
        // it serializes as {} rather than null.
        var entry = new DiagnosticLogEntry
        {
            Level = level,
            Source = source,
            Message = message,
            Context = context?.ToDictionary(pair => pair.Key, pair => pair.Value) ?? new Dictionary<string, string>()
        };
        // One JSON Lines file per UTC day, for example 20240315.jsonl. Entries from the same day
        // append to it, so each entry is written without indentation to stay on a single line.
        var path = Path.Combine(LogsRoot, $"{DateTimeOffset.UtcNow:yyyyMMdd}.jsonl");
        // Redaction runs on the serialized line, so a secret inside the message or a context value
        // is masked before it reaches disk.
        await File.AppendAllTextAsync(path, Redact(JsonSerializer.Serialize(entry, _logLineOptions)) + Environment.NewLine, cancellationToken);
        return path;
    }

    public async Task<string> CaptureCrashAsync(Exception exception, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(CrashRoot);

        // The anonymous members serialize as capturedAt, fullName, message and stackTrace under
        // the camel-case policy.
        var crash = new
        {
            capturedAt = DateTimeOffset.UtcNow,
            exception.GetType().FullName,
            exception.Message,
            exception.StackTrace
        };
        // Names have one-second resolution and WriteAllTextAsync overwrites, so a second crash
        // within the same second replaces the first file.
        var path = Path.Combine(CrashRoot, $"crash-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}.json");
        await File.WriteAllTextAsync(path, Redact(JsonSerializer.Serialize(crash, _jsonOptions)), cancellationToken);
        return path;
    }

    public async Task<SupportBundleManifest> ExportSupportBundleAsync(
        string bundlePath,
        StudioProject project,
        AppPreferences preferences,
        IEnumerable<FirstLaunchCheck> firstLaunchChecks,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(bundlePath)!);
        // ZipArchiveMode.Create opens the file as a new file and fails if one already exists, so
        // any earlier bundle is deleted first.
        if (File.Exists(bundlePath))
        {
            File.Delete(bundlePath);
        }

        var manifest = new SupportBundleManifest
        {
            SecretsRedacted = true,
            Entries = ["manifest.json", "preferences.redacted.json", "project-summary.json", "first-launch-checks.json"]
        };

        // The zip's central directory is written when the archive is disposed as the method
        // returns; until then the file is not a complete archive.
        using var archive = ZipFile.Open(bundlePath, ZipArchiveMode.Create);
        // manifest.json is serialized here, before the log and crash names are appended, so the
        // archived copy lists only the four fixed entries while the returned manifest lists all of
        // them.
        await AddStringAsync(archive, "manifest.json", JsonSerializer.Serialize(manifest, _jsonOptions), cancellationToken);
        await AddStringAsync(archive, "preferences.redacted.json", Redact(JsonSerializer.Serialize(preferences, _jsonOptions)), cancellationToken);
        await AddStringAsync(archive, "project-summary.json", Redact(JsonSerializer.Serialize(CreateProjectSummary(project), _jsonOptions)), cancellationToken);
        await AddStringAsync(archive, "first-launch-checks.json", JsonSerializer.Serialize(firstLaunchChecks, _jsonOptions), cancellationToken);

        foreach (var logPath in Directory.Exists(LogsRoot) ? Directory.GetFiles(LogsRoot, "*.jsonl") : [])
        {
            var entryName = "logs/" + Path.GetFileName(logPath);
            manifest.Entries.Add(entryName);
            await AddStringAsync(archive, entryName, Redact(await File.ReadAllTextAsync(logPath, cancellationToken)), cancellationToken);
        }

        foreach (var crashPath in Directory.Exists(CrashRoot) ? Directory.GetFiles(CrashRoot, "*.json") : [])
        {
            var entryName = "crashes/" + Path.GetFileName(crashPath);
            manifest.Entries.Add(entryName);
            await AddStringAsync(archive, entryName, Redact(await File.ReadAllTextAsync(crashPath, cancellationToken)), cancellationToken);
        }

        return manifest;
    }

    /// <summary>
    /// This takes up to five newest files from each folder by last-write time, logs before crashes,
    /// so at most ten.
    /// </summary>
    public IReadOnlyList<string> RecentDiagnosticFiles()
    {
        var files = new List<string>();
        if (Directory.Exists(LogsRoot))
        {
            files.AddRange(Directory.GetFiles(LogsRoot, "*.jsonl").OrderByDescending(File.GetLastWriteTimeUtc).Take(5));
        }

        if (Directory.Exists(CrashRoot))
        {
            files.AddRange(Directory.GetFiles(CrashRoot, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).Take(5));
        }

        return files;
    }

    public static string Redact(string value)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // Any key ending in api key, token, secret or password is matched, ignoring case, then an
        // optional quote, ':' or '=', and an optional quote. The value up to a quote, whitespace,
        // comma or brace is masked, so "password=hunter2" becomes "password=[redacted]".
        var redacted = Regex.Replace(
            value,
            "(api[_-]?key|token|secret|password)(\"?\\s*[:=]\\s*\"?)[^\"\\s,}]+",
            "$1$2[redacted]",
            RegexOptions.IgnoreCase);
        // Any "sk-" run of 12 or more token characters is masked wherever it appears, even without
        // a key name.
        return Regex.Replace(redacted, "sk-[A-Za-z0-9_-]{12,}", "[redacted-token]", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Only identifiers, timestamps and counts are exported, plus at most 20 diagnostics taken
    /// across render queue items in queue order.
    /// </summary>
    private static object CreateProjectSummary(StudioProject project)
    {
        return new
        {
            project.ProjectId,
            project.Name,
            project.SchemaVersion,
            project.CreatedAt,
            project.UpdatedAt,
            sceneCount = project.Scenes.Count,
            mediaAssetCount = project.MediaAssets.Count,
            characterCount = project.Characters.Count,
            timelineTrackCount = project.TimelineTracks.Count,
            renderQueueCount = project.RenderQueue.Count,
            exportHistoryCount = project.ExportHistory.Count,
            qualityGateDiagnostics = project.RenderQueue.SelectMany(item => item.Diagnostics).Take(20).ToList()
        };
    }

    private static async Task AddStringAsync(ZipArchive archive, string entryName, string content, CancellationToken cancellationToken)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        // The writer is disposed before the stream, which flushes buffered text into the entry;
        // the default StreamWriter encoding is UTF-8 without a BOM.
        await using var stream = entry.Open();
        await using var writer = new StreamWriter(stream);
        await writer.WriteAsync(content.AsMemory(), cancellationToken);
    }
}
