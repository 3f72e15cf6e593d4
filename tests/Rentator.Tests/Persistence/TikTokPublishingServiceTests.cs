/*
 * Drives TikTokPublishingService against a TikTokStandIn server through configuration loading, the
 * OAuth relay flow, chunked draft upload with retries, and disconnect. xUnit builds a new instance
 * per test, so each test gets its own temp root. IAsyncLifetime starts a fresh server and
 * HttpClient before each test, then disposes both and deletes the root after it. Steps that need
 * the DPAPI-protected token file run only on Windows. Elsewhere the tests accept
 * PlatformNotSupportedException at that point and call the upload steps by reflection, using the
 * access token the server recorded.
 */
#pragma warning disable CA1416 // The service is marked Windows-only; every step before the DPAPI token file runs anywhere.
using System.Reflection;
using System.Web;
using Rentator.Persistence.Projects;
using Rentator.Stubs.TikTok;

namespace Rentator.Tests.Persistence;

/// <summary>A fact that needs Windows: the TikTok token file is protected with DPAPI.</summary>
public sealed class WindowsFactAttribute : FactAttribute
{
    /// <summary>
    /// Setting Skip makes xUnit report the fact as skipped instead of running it; on Windows Skip
    /// stays unset and the fact runs normally.
    /// </summary>
    public WindowsFactAttribute()
    {
        if (!OperatingSystem.IsWindows())
            Skip = "Needs Windows DPAPI for the TikTok token file.";
    }
}

public sealed class TikTokPublishingServiceTests : IAsyncLifetime
{
    private readonly string _root = Directory.CreateTempSubdirectory("rentator-tiktok-").FullName;
    private TikTokStandIn _standIn = null!;
    private HttpClient _http = null!;

    public async Task InitializeAsync()
    {
        _standIn = await TikTokStandIn.StartAsync();
        _http = _standIn.CreateHttpClient();
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _standIn.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    private string AppData => Path.Combine(_root, "AppData");

    /// <summary>
    /// The loader delegate ignores its argument and returns the server's key and secret, its base
    /// address as portal URL, and both scopes, so no tiktok.env file or environment variable is
    /// read.
    /// </summary>
    private TikTokPublishingService Service() => new(AppData, _http, _root, _ => Task.FromResult(
        new TikTokPublishingConfiguration(_standIn.ClientKey, _standIn.ClientSecret, _standIn.BaseAddress.ToString(), "user.info.basic,video.upload")));

    /// <summary>Begins OAuth, then plays the browser: TikTok's page redirects to the portal callback.</summary>
    private async Task<(TikTokPublishingService Service, TikTokOAuthStart Start)> AuthorizeInBrowserAsync()
    {
        var service = Service();
        var start = await service.BeginOAuthAsync(CancellationToken.None);
        using var browser = await _http.GetAsync(start.AuthorizationUrl);
        // This still succeeds when DenyConsent is set; the denial only surfaces once
        // CompleteOAuthAsync polls the relay, which the denied case below relies on.
        browser.EnsureSuccessStatusCode();
        return (service, start);
    }

    [Fact]
    public void LoadConfiguration_ReadsLocalEnvFiles_EnvironmentWins_DefaultsFillTheRest()
    {
        var configured = Path.Combine(_root, "configured");
        var baseDirectory = Directory.CreateDirectory(Path.Combine(configured, "app", "bin")).FullName;
        WriteFile(Path.Combine(configured, "app", ".local", "tiktok.env"), "# nearest file", "TIKTOK_CLIENT_KEY=near-key", "TIKTOK_UPLOAD_SCOPE=video.upload");
        // The expected result shows this farther RentatorPortal file beating near-key. The quotes
        // around the secret are stripped while the '=' inside it is kept, the line without '=' is
        // skipped, and the portal URL loses its trailing slash.
        WriteFile(Path.Combine(configured, "RentatorPortal", ".local", "tiktok.env"), "TIKTOK_CLIENT_KEY=far-key", "TIKTOK_CLIENT_SECRET=\"far=secret\"", "no separator", "TIKTOK_PORTAL_BASE_URL=https://portal.example.test/");

        var service = new TikTokPublishingService(AppData, _http, baseDirectory);
        // The record merges both files: key, secret and portal URL from the RentatorPortal file,
        // and the scope only from the nearer one.
        Assert.Equal(new TikTokPublishingConfiguration("far-key", "far=secret", "https://portal.example.test", "video.upload"), service.LoadConfiguration());

        // An environment variable outranks both files and is trimmed, so " env-key " reads as
        // env-key.
        Environment.SetEnvironmentVariable("TIKTOK_CLIENT_KEY", " env-key ");
        try
        {
            Assert.Equal("env-key", service.LoadConfiguration().ClientKey);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TIKTOK_CLIENT_KEY", null);
        }

        // With no env file up the tree, defaults fill the portal URL and scope, and the missing
        // key and secret leave IsConfigured false.
        var bare = new TikTokPublishingService(AppData, _http, Directory.CreateDirectory(Path.Combine(_root, "bare")).FullName).LoadConfiguration();
        Assert.Equal(("https://rentator.net", "user.info.basic,video.upload", false), (bare.PortalBaseUrl, bare.Scope, bare.IsConfigured));
    }

    [Fact]
    public async Task BeginOAuth_CreatesRelayRequestOnPortalAndBuildsAuthorizeUrl()
    {
        var start = await Service().BeginOAuthAsync(CancellationToken.None);

        // RelayRequests is keyed by the OAuth state, so this lookup throws if BeginOAuthAsync did
        // not register the request on the portal.
        var relay = _standIn.RelayRequests[start.State];
        Assert.Equal(("RentatorDesktop", relay.PollToken, relay.CallbackUrl), ("RentatorDesktop", start.PollToken, start.CallbackUrl));
        var url = new Uri(start.AuthorizationUrl);
        var query = HttpUtility.ParseQueryString(url.Query);
        Assert.Equal("https://www.tiktok.com/v2/auth/authorize/", url.GetLeftPart(UriPartial.Path));
        // The redirect_uri is the relay callback and the state is the key the relay request was
        // filed under, which ties the callback back to this request.
        Assert.Equal(new[] { _standIn.ClientKey, "code", "user.info.basic,video.upload", start.CallbackUrl, start.State },
            new[] { query["client_key"], query["response_type"], query["scope"], query["redirect_uri"], query["state"] });
    }

    [Fact]
    public async Task CompleteOAuth_PollsRelay_ConsumesCode_ExchangesItForTokens()
    {
        var (service, start) = await AuthorizeInBrowserAsync();

        var complete = service.CompleteOAuthAsync(start, null, CancellationToken.None);
        if (OperatingSystem.IsWindows())
            Assert.True((await complete).IsConnected);
        else
            await Assert.ThrowsAsync<PlatformNotSupportedException>(() => complete); // DPAPI protects the token file.

        // These hold on both platforms, so polling the relay and exchanging the code both finish
        // before the DPAPI write can fail.
        Assert.Equal("Delivered", _standIn.RelayRequests[start.State].Status);
        Assert.Single(_standIn.ExchangedCodes);
    }

    [Theory]
    [InlineData("gone", "no longer has the TikTok OAuth request")]
    [InlineData("denied", "access_denied")]
    public async Task CompleteOAuth_FailsWhenRelayRequestIsGoneOrUserDenied(string @case, string expected)
    {
        // Set before the browser step so the consent page redirects with a denial instead of a
        // code.
        _standIn.DenyConsent = @case == "denied";
        var (service, start) = await AuthorizeInBrowserAsync();
        if (@case == "gone")
            start = start with { State = "unknown-state" };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.CompleteOAuthAsync(start, null, CancellationToken.None));
        Assert.Contains(expected, error.Message);
        Assert.Empty(_standIn.ExchangedCodes);
    }

    [Fact]
    public async Task UploadDraft_InitializesSendsChunksWithContentRangeAndPollsStatus()
    {
        // 12,000,000 bytes in 5,242,880-byte chunks makes two chunks, not three: the second
        // carries the remaining 6,757,120 bytes, so its inclusive range ends at 5242880 + 6757120
        // - 1 = 11999999.
        var video = WriteVideo(12_000_000);
        var token = await ConnectUpToTokenProtectionAsync();

        var status = await UploadStepsAsync(Service(), token, video, chunkSize: 5_242_880);

        var upload = Assert.Single(_standIn.Uploads.Values);
        Assert.Equal("SEND_TO_USER_INBOX", status);
        Assert.Equal(new[] { "bytes 0-5242879/12000000", "bytes 5242880-11999999/12000000" }, upload.ContentRanges);
        Assert.Equal(File.ReadAllBytes(video), upload.Data);
    }

    [Theory]
    [InlineData(503, true, 2)]
    [InlineData(400, false, 1)]
    public async Task UploadChunk_RetriesOnlyServerErrors(int failureStatus, bool succeeds, int attempts)
    {
        var video = WriteVideo(1000);
        var token = await ConnectUpToTokenProtectionAsync();
        (_standIn.FailNextUploadPuts, _standIn.UploadFailureStatus) = (1, failureStatus);

        // The server fails only the next PUT with the given status. A 503 is retried and the
        // second attempt lands; a 400 is not retried and fails at once with the status name.
        var upload = UploadStepsAsync(Service(), token, video, chunkSize: 1000);

        if (succeeds)
            Assert.Equal("SEND_TO_USER_INBOX", await upload);
        else
            Assert.Contains("failed at chunk 1/1: BadRequest", (await Assert.ThrowsAsync<InvalidOperationException>(() => upload)).Message);
        Assert.Equal(attempts, Assert.Single(_standIn.Uploads.Values).PutAttempts);
    }

    [Fact]
    public async Task Disconnect_DeletesUnreadableTokenFile_AndReportsDisconnected()
    {
        var tokenPath = Path.Combine(AppData, "Secrets", "tiktok-token.bin");
        // Text that cannot be unprotected on any platform, so this test runs off Windows too.
        WriteFile(tokenPath, "not a DPAPI blob");
        var service = Service();

        await service.DisconnectAsync(CancellationToken.None);

        Assert.False(File.Exists(tokenPath));
        var snapshot = await service.GetConnectionSnapshotAsync(CancellationToken.None);
        Assert.Equal((true, false, "TikTok is not connected yet."), (snapshot.IsConfigured, snapshot.IsConnected, snapshot.Detail));
        // No token could be read from the file, so no revoke call was made.
        Assert.Empty(_standIn.RevokedTokens);
    }

    [WindowsFact]
    public async Task ConnectUploadDisconnect_ThroughThePublicMethods()
    {
        var (service, start) = await AuthorizeInBrowserAsync();
        var connected = await service.CompleteOAuthAsync(start, null, CancellationToken.None);
        Assert.Equal((true, true, _standIn.OpenId), (connected.IsConfigured, connected.IsConnected, connected.OpenId));
        Assert.StartsWith("Connected TikTok account", connected.Detail);

        var result = await service.UploadVideoDraftAsync(WriteVideo(4096), null, CancellationToken.None);
        Assert.Equal("SEND_TO_USER_INBOX", result.Status);

        await service.DisconnectAsync(CancellationToken.None);
        Assert.Equal(_standIn.LastIssuedAccessToken, Assert.Single(_standIn.RevokedTokens));
        Assert.False((await service.GetConnectionSnapshotAsync(CancellationToken.None)).IsConnected);
    }

    /// <summary>
    /// Runs the OAuth flow; off Windows it stops where the token would be saved with DPAPI, and the
    /// token the stand-in issued for the exchange is used for the upload steps.
    /// </summary>
    private async Task<string> ConnectUpToTokenProtectionAsync()
    {
        var (service, start) = await AuthorizeInBrowserAsync();
        // The when filter swallows the DPAPI exception only off Windows; on Windows any exception
        // fails the test.
        try
        {
            await service.CompleteOAuthAsync(start, null, CancellationToken.None);
        }
        catch (PlatformNotSupportedException) when (!OperatingSystem.IsWindows())
        {
        }

        // The code exchange runs before the token is saved, so the server has recorded the token
        // on both platforms.
        return _standIn.LastIssuedAccessToken!;
    }

    /// <summary>
    /// UploadVideoDraftAsync's three HTTP steps (init, chunked PUT, status polling), called in its
    /// order through the service's own private methods: the public method first reads the
    /// DPAPI-protected token file, which only Windows can do.
    /// </summary>
    private static async Task<string> UploadStepsAsync(TikTokPublishingService service, string accessToken, string videoPath, long chunkSize)
    {
        var size = new FileInfo(videoPath).Length;
        // The chunk count comes from the service itself, so the test follows its rounding rather
        // than restating it.
        var chunks = (int)Call(service, "CalculateTotalChunkCount", size, chunkSize)!;
        var init = await CallAsync(service, "InitializeUploadAsync", accessToken, size, chunkSize, chunks, CancellationToken.None);
        await CallAsync(service, "UploadChunksAsync", Property(init, "UploadUrl"), videoPath, size, chunkSize, chunks, null, CancellationToken.None);
        var status = await CallAsync(service, "PollPublishStatusAsync", accessToken, Property(init, "PublishId"), null, CancellationToken.None);
        return Property(status, "Status");
    }

    /// <summary>
    /// Only non-public static and instance methods are searched, by name alone, so an overloaded
    /// name makes GetMethod throw AmbiguousMatchException; for a static method Invoke ignores the
    /// service argument.
    /// </summary>
    private static object? Call(TikTokPublishingService service, string method, params object?[] arguments)
        => typeof(TikTokPublishingService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.Invoke(service, arguments);

    private static async Task<object?> CallAsync(TikTokPublishingService service, string method, params object?[] arguments)
    {
        var task = (Task)Call(service, method, arguments)!;
        // Awaiting the untyped task rethrows the async method's own exception rather than a
        // TargetInvocationException, which is what the chunk-failure assertion catches.
        await task;
        // For a Task<T> this reads the result; the null-conditional covers a task type with no
        // Result property.
        return task.GetType().GetProperty("Result")?.GetValue(task);
    }

    private static string Property(object? value, string name) => (string)value!.GetType().GetProperty(name)!.GetValue(value)!;

    private string WriteVideo(int bytes)
    {
        var path = Path.Combine(_root, $"export-{bytes}.mp4");
        // Varying bytes, e.g. index 9 gives 279, stored as 23; the pattern repeats every 256
        // bytes.
        File.WriteAllBytes(path, [.. Enumerable.Range(0, bytes).Select(index => (byte)(index * 31))]);
        return path;
    }

    private static void WriteFile(string path, params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, lines);
    }
}
