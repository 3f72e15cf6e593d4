/*
 * Tests the diagnostics service under a temp root: daily JSON-lines logs, crash files, the support
 * bundle zip, and the static Redact helper. Log messages and fields, crash messages and bundled
 * logs all pass through redaction. Redaction masks the value after a secret-like key and replaces
 * long sk- tokens.
 */
using System.IO.Compression;
using System.Text.Json;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;

namespace Rentator.Tests.Persistence;

public sealed class DesktopDiagnosticsServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("rentator-diagnostics-").FullName;
    private readonly DesktopDiagnosticsService _diagnostics;

    public DesktopDiagnosticsServiceTests() => _diagnostics = new DesktopDiagnosticsService(_root);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task WriteLog_AppendsOneRedactedEntryPerLine()
    {
        // Fields are redacted as well as the message: the apiKey value disappears and the sk-
        // token inside a field becomes [redacted-token].
        await _diagnostics.WriteLogAsync("Info", "Export", "Started", new Dictionary<string, string> { ["apiKey"] = "abc123", ["note"] = "used sk-ABCDEFGHIJKLMNOP" });
        var path = await _diagnostics.WriteLogAsync("Error", "Export", "Failed with password=hunter2");

        var lines = File.ReadAllLines(path);
        // Both calls append to one file named after today's UTC date as yyyyMMdd.jsonl, with one
        // JSON object per line.
        Assert.Equal(Path.Combine(_root, "Diagnostics", "Logs", $"{DateTimeOffset.UtcNow:yyyyMMdd}.jsonl"), path);
        Assert.Equal(new[] { "Started", "Failed with password=[redacted]" }, lines.Select(line => JsonDocument.Parse(line).RootElement.GetProperty("message").GetString()));
        Assert.DoesNotContain("abc123", lines[0]);
        Assert.Contains("used [redacted-token]", lines[0]);
    }

    [Fact]
    public async Task CaptureCrash_WritesARedactedCrashFileListedWithRecentLogs()
    {
        var log = await _diagnostics.WriteLogAsync("Info", "App", "Started");

        var crash = await _diagnostics.CaptureCrashAsync(new InvalidOperationException("token: secret-value broke"));

        var json = JsonDocument.Parse(File.ReadAllText(crash)).RootElement;
        // Crash files are named crash- plus 14 digits. They store the exception's full type name
        // and its redacted message.
        Assert.Matches(@"crash-\d{14}\.json$", crash);
        Assert.Equal(("System.InvalidOperationException", "token: [redacted] broke"), (json.GetProperty("fullName").GetString(), json.GetProperty("message").GetString()));
        // The recent-files list returns the log before the crash file.
        Assert.Equal(new[] { log, crash }, _diagnostics.RecentDiagnosticFiles());
    }

    [Fact]
    public async Task ExportSupportBundle_ZipsRedactedPreferencesSummaryLogsAndCrashes()
    {
        await _diagnostics.WriteLogAsync("Warn", "AI", "client_secret=s3cr3t-value");
        await _diagnostics.CaptureCrashAsync(new IOException("disk"));
        var bundlePath = Path.Combine(_root, "Out", "support.zip");

        // A starter project, default preferences and one launch check go into the bundle.
        var manifest = await _diagnostics.ExportSupportBundleAsync(bundlePath, ProjectFactory.CreateStarterProject("Bundle"), new AppPreferences(), [new FirstLaunchCheck()]);

        using var zip = ZipFile.OpenRead(bundlePath);
        // The manifest's entry names match the zip's entries in order, six in all, and exactly one
        // of them sits under logs/.
        Assert.Equal(manifest.Entries, zip.Entries.Select(entry => entry.FullName));
        Assert.Equal(6, manifest.Entries.Count);
        var summary = JsonDocument.Parse(zip.GetEntry("project-summary.json")!.Open()).RootElement;
        Assert.Equal(("Bundle", 1), (summary.GetProperty("name").GetString(), summary.GetProperty("sceneCount").GetInt32()));
        using var log = new StreamReader(zip.Entries.Single(entry => entry.FullName.StartsWith("logs/")).Open());
        Assert.Contains("client_secret=[redacted]", log.ReadToEnd());
    }

    /// <summary>
    /// Key names match whatever their case or separator (apiKey, accessToken, API-KEY), after a
    /// colon or an equals sign, and also inside JSON quotes. An sk- token must be long enough to be
    /// replaced, so sk-short is kept as it is.
    /// </summary>
    [Theory]
    [InlineData("{\"apiKey\": \"abc\"}", "{\"apiKey\": \"[redacted]\"}")]
    [InlineData("accessToken=xyz, next", "accessToken=[redacted], next")]
    [InlineData("API-KEY: k1 PASSWORD=p2", "API-KEY: [redacted] PASSWORD=[redacted]")]
    [InlineData("bearer sk-proj_ABCDEFGHIJKL end", "bearer [redacted-token] end")]
    [InlineData("sk-short and tokens are fine", "sk-short and tokens are fine")]
    public void Redact_MasksSecretValuesAndLongSkTokens(string input, string expected)
        => Assert.Equal(expected, DesktopDiagnosticsService.Redact(input));
}
