using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Rentator.App.Services;
using Rentator.Portal.StandIn;

namespace Rentator.App.Tests.Services;

/// <summary>
/// DesktopPortalAuthService against the portal stand-in (stubs/Portal) on the loopback address.
/// Every new session is kept in memory and then its refresh token is saved with Windows DPAPI; off
/// Windows that save throws PlatformNotSupportedException, so those calls go through
/// <see cref="UpToDpapiAsync"/> and the test goes on with the in-memory session.
/// </summary>
public sealed partial class DesktopPortalAuthServiceTests : IAsyncLifetime
{
    /// <summary>
    /// The email sent with the approval form; tests compare the signed-in user with it.
    /// </summary>
    private const string Email = "ana@example.test";
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private readonly string _appData = Directory.CreateTempSubdirectory("rentator-portal-").FullName;
    private readonly HttpClient _browser = new();
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    private PortalStandIn _portal = null!;

    public async Task InitializeAsync() => _portal = await PortalStandIn.StartAsync();

    public async Task DisposeAsync()
    {
        await _portal.DisposeAsync();
        Directory.Delete(_appData, recursive: true);
    }

    [Fact]
    public async Task SignIn_PollsUntilApprovedThenExchangesOnce()
    {
        var service = NewService();
        var request = await service.StartSignInAsync("Studio PC");
        var seen = new List<string>();

        // The status callback approves the request the first time it runs, so the next poll sees
        // "Approved" and the wait ends.
        await UpToDpapiAsync(() => service.WaitForApprovedSessionAsync(request, TimeSpan.FromMilliseconds(20), status =>
        {
            seen.Add(status.Status);
            if (seen.Count == 1)
                ApproveAsync(request).GetAwaiter().GetResult();
        }));

        Assert.Equal(["Pending", "Approved"], seen);
        Assert.Equal(Email, service.CurrentSession?.User.Email);
        Assert.Equal(Email, (await service.GetMeAsync()).Email);
        // Waiting again on a request that was already exchanged gets 409 Conflict.
        var reused = await Assert.ThrowsAsync<DesktopPortalAuthException>(() =>
            service.WaitForApprovedSessionAsync(request, TimeSpan.FromMilliseconds(20), null));
        Assert.Equal(HttpStatusCode.Conflict, reused.StatusCode);
    }

    [Fact]
    public async Task SignIn_StopsWhenTheRequestExpires()
    {
        // The request lives only 300 ms, so the wait ends with 410 Gone instead of a session.
        _portal.SignInRequestLifetime = TimeSpan.FromMilliseconds(300);
        var service = NewService();
        var request = await service.StartSignInAsync("Studio PC");

        var expired = await Assert.ThrowsAsync<DesktopPortalAuthException>(() =>
            service.WaitForApprovedSessionAsync(request, TimeSpan.FromSeconds(30), null));

        Assert.Equal(HttpStatusCode.Gone, expired.StatusCode);
    }

    [Fact]
    public async Task ExpiringToken_IsRefreshedOnceForParallelCallers()
    {
        // A token issued with a 30-second lifetime counts as expiring. The lifetime is then raised
        // to 15 minutes, so the refreshed token does not count as expiring.
        _portal.AccessTokenLifetime = TimeSpan.FromSeconds(30);
        var service = await SignedInAsync();
        var expiring = service.CurrentSession!.AccessToken;
        _portal.AccessTokenLifetime = TimeSpan.FromMinutes(15);

        // The portal spends a refresh token when it is used, so a second refresh with the same
        // token would fail with 401 here.
        await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => UpToDpapiAsync(() => service.GetMeAsync())));

        Assert.NotEqual(expiring, service.CurrentSession!.AccessToken);
        Assert.Equal(Email, (await service.GetMeAsync()).Email);
    }

    [Fact]
    public async Task RejectedToken_IsRefreshedAndTheCallRetried()
    {
        var service = await SignedInAsync();
        var rejected = service.CurrentSession!.AccessToken;
        // Revokes the issued access tokens, so the next call is rejected and must refresh.
        _portal.RevokeAccessTokens();

        // On Windows the retried call answers here; elsewhere the refresh stops at DPAPI and the
        // next call uses the refreshed session.
        await UpToDpapiAsync(() => service.GetMeAsync());

        Assert.NotEqual(rejected, service.CurrentSession!.AccessToken);
        Assert.Equal(Email, (await service.GetMeAsync()).Email);
    }

    [Fact]
    public async Task RejectedRefresh_SignsOut()
    {
        var service = await SignedInAsync();
        // Signed out elsewhere (the portal's web page): the session's tokens are revoked.
        await _browser.PostAsJsonAsync(new Uri(_portal.BaseUri, "api/desktop/auth/revoke"), new { refreshToken = service.CurrentSession!.RefreshToken });

        // The refresh token was revoked in the browser, so the refresh fails with 401.
        var signedOut = await Assert.ThrowsAsync<DesktopPortalAuthException>(() => service.GetProviderCredentialsAsync());

        Assert.Equal(HttpStatusCode.Unauthorized, signedOut.StatusCode);
        Assert.Contains("Vuelve a iniciar sesion", signedOut.Message);
        // The failed refresh clears the session, and a later call with no session throws
        // InvalidOperationException.
        Assert.Null(service.CurrentSession);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetCreditSummaryAsync());
    }

    [Fact]
    public async Task Revoke_EndsTheSessionHereAndAtThePortal()
    {
        var service = await SignedInAsync();
        var refreshToken = service.CurrentSession!.RefreshToken;

        await service.RevokeCurrentSessionAsync();

        Assert.Null(service.CurrentSession);
        // The refresh token saved before the revoke is refused by the portal.
        var refused = await Assert.ThrowsAsync<DesktopPortalAuthException>(() => service.RefreshAsync(refreshToken));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task ProviderCredentialsAndGenerationConfiguration_ComeFromThePortal()
    {
        // Seeds one provider credential and one model, so the configuration comes back at revision
        // 1 with that single model.
        _portal.SetProviderCredential("fish-audio", "Fish Audio", true, new Dictionary<string, string> { ["apiKey"] = "fa-key" });
        _portal.SetGenerationModel(JsonSerializer.SerializeToNode(new DesktopGenerationModelDefinition(
            "veo-fast", "Video", "google-vertex", "rest", "veo-3-fast", "Veo Fast", true, true, ["720p"], [4, 8], 0.1m, null, true, false), Web)!.AsObject());
        var service = await SignedInAsync();

        var credentials = await service.GetProviderCredentialsAsync();
        var configuration = await service.GetGenerationConfigurationAsync();

        Assert.Equal("fa-key", Assert.Single(credentials.Providers).Secrets["apiKey"]);
        Assert.Equal(1, configuration.Revision);
        Assert.Equal([4, 8], Assert.Single(configuration.Models).DurationsSeconds);
    }

    [Fact]
    public async Task Credits_AreRefusedUntilGrantedThenReservedAndSettled()
    {
        var service = await SignedInAsync();
        // A 6-second video request; with no credits granted it is refused with 402 Payment
        // Required.
        var request = new DesktopCreditReservationRequest("google-vertex", "video", Model: "veo-fast", DurationSeconds: 6);

        var unpaid = await Assert.ThrowsAsync<DesktopPortalAuthException>(() => service.ReserveCreditsAsync(request));
        Assert.Equal(HttpStatusCode.PaymentRequired, unpaid.StatusCode);
        Assert.Equal(0, (await service.GetCreditSummaryAsync()).BalanceCredits);

        _portal.SetCredits(Email, 10);
        var reservation = await service.ReserveCreditsAsync(request);
        var settled = await service.FinalizeCreditsAsync(reservation.OperationId,
            new DesktopCreditFinalizationRequest(true, 4, "provider-job", "clip", new Dictionary<string, string>()));

        // Of the 10 credits granted, 6 are reserved, which leaves 4.
        Assert.Equal((6, 4), (reservation.ReservedCredits, reservation.BalanceCredits));
        // Finalizing with 4 used returns the unused 6 - 4 = 2, so the balance is 4 + 2 = 6.
        Assert.Equal((2, 6), (settled.AdjustmentCredits, settled.BalanceCredits));
        Assert.Equal(6, (await service.GetCreditSummaryAsync()).BalanceCredits);
    }

    [Fact]
    public async Task GenerationNode_RegistersBeatsAndIsDisabled()
    {
        var service = await SignedInAsync();
        var node = await service.RegisterGenerationNodeAsync(new DesktopGenerationNodeRegistration("device-1", "Studio PC", "1.0", ["video"]));

        // With no job queued, a claim returns null.
        Assert.Null(await service.ClaimGenerationJobAsync(node.Id));
        Assert.True((await service.SendGenerationHeartbeatAsync(new DesktopGenerationHeartbeatRequest(node.Id, "Idle", null))).IsEnabled);
        await service.DisableGenerationNodeAsync(node.Id);

        // After the node is disabled, heartbeats report it as disabled and a claim gets 409
        // Conflict.
        Assert.False((await service.SendGenerationHeartbeatAsync(new DesktopGenerationHeartbeatRequest(node.Id, "Idle", null))).IsEnabled);
        var refused = await Assert.ThrowsAsync<DesktopPortalAuthException>(() => service.ClaimGenerationJobAsync(node.Id));
        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
    }

    [Fact]
    public async Task GenerationJob_IsClaimedReportedUploadedCompletedAndListed()
    {
        var service = await SignedInAsync();
        var node = await service.RegisterGenerationNodeAsync(new DesktopGenerationNodeRegistration("device-1", "Studio PC", "1.0", ["video"]));
        var plan = new RemoteGenerationPlan("1", "plan-1", "A cat", "General", "Approach", "Music", new RemoteGenerationSocialCopy("tt", "fb"),
            new RemoteGenerationCover("cover", "Cats", "", "#fff", "#f00", "#000", "#222", "#eee"), []);
        var jobId = _portal.EnqueueJob(JsonSerializer.SerializeToNode(new DesktopGenerationRequest(
            node.Id, "Cats", "A cat video", "9:16", 720, 1280, true, true, false, true, false, 0.2, 1, "client-1", Plan: plan), Web)!.AsObject());
        var folder = Directory.CreateDirectory(Path.Combine(_appData, "work")).FullName;
        var video = Path.Combine(folder, "final cut.mp4");
        // A five-byte file, so the upload, result and download sizes can all be checked as 5.
        await File.WriteAllBytesAsync(video, [1, 2, 3, 4, 5]);
        var uploaded = new List<double>();

        var claim = await service.ClaimGenerationJobAsync(node.Id);
        Assert.Equal(jobId, claim!.Job.Id);
        var progress = await service.ReportGenerationProgressAsync(jobId, new DesktopGenerationProgressRequest(node.Id, claim.LeaseToken, "Running", 0.5m, "Video", "Rendering"));
        var upload = await service.UploadGenerationResultAsync(jobId, node.Id, claim.LeaseToken, video, new SyncProgress(uploaded));
        // The same video file is uploaded as the "cover-1" asset; the download below is compared
        // with it byte for byte.
        await service.UploadGenerationAssetAsync(jobId, node.Id, claim.LeaseToken, "cover-1", video, "image/png");
        var cover = new DesktopGenerationMediaAsset("cover-1", "Cover", "Cover", "cover", "Ready", "", null, null, "AI generation", "", "cover.png", "image/png", 5);
        var done = await service.CompleteGenerationJobAsync(jobId, new DesktopGenerationCompleteRequest(node.Id, claim.LeaseToken, "final cut.mp4",
            new DesktopGenerationResult(1, 6, "tt", "fb", plan, [cover])));

        Assert.Equal((0.5m, "Rendering"), (progress.Progress, progress.StatusMessage));
        Assert.Equal(("final cut.mp4", 5L), (upload.FileName, upload.Bytes));
        Assert.Equal(1d, uploaded[^1]);
        Assert.Equal(("Completed", 5L), (done.Status, done.ResultBytes));
        // Failing a job that has already completed returns null.
        Assert.Null(await service.FailGenerationJobAsync(jobId, new DesktopGenerationFailureRequest(node.Id, claim.LeaseToken, "late", "Too late", false)));

        var result = await service.DownloadGenerationResultAsync(jobId, Path.Combine(folder, "in"));
        // The asset's "../cover.png" name still lands directly in the target folder.
        var asset = await service.DownloadGenerationAssetAsync(jobId, "cover-1", "../cover.png", Path.Combine(folder, "in"));
        // The downloaded result keeps "final cut.mp4" after a "-" prefix.
        Assert.EndsWith("-final cut.mp4", Path.GetFileName(result));
        Assert.Equal(Path.Combine(folder, "in"), Path.GetDirectoryName(asset));
        Assert.Equal(await File.ReadAllBytesAsync(video), await File.ReadAllBytesAsync(asset));

        // The device id is given with surrounding spaces and still finds the project.
        var project = Assert.Single(await service.GetGenerationProjectsAsync(" device-1 "));
        Assert.Equal(("plan-1", "Cats", jobId), (project.Id, project.Title, project.MediaJobId));
        Assert.Equal("cover.png", Assert.Single(project.Media).FileName);
    }

    /// <summary>
    /// Each service gets a session store in this test's app-data folder and its own HttpClient.
    /// </summary>
    private DesktopPortalAuthService NewService() =>
        new(new DesktopSessionStore(_appData), new HttpClient(), _portal.BaseUri);

    private async Task<DesktopPortalAuthService> SignedInAsync()
    {
        var service = NewService();
        var request = await service.StartSignInAsync("Studio PC");
        await ApproveAsync(request);
        // Off Windows the wait stops at the DPAPI save, but the session it kept in memory is still
        // there for the test.
        await UpToDpapiAsync(() => service.WaitForApprovedSessionAsync(request, TimeSpan.FromMilliseconds(20), null));
        return service;
    }

    /// <summary>The person approves the request on the verification page, as in a browser.</summary>
    private async Task ApproveAsync(DesktopPortalAuthRequest request)
    {
        using var response = await _browser.PostAsync(request.VerificationUrl,
            new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = Email, ["displayName"] = "Ana" }));
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Runs a call that saves a session; off Windows it ends at the DPAPI save.</summary>
    private static async Task UpToDpapiAsync(Func<Task> call)
    {
        // The filter lets PlatformNotSupportedException through only off Windows, so on Windows it
        // still fails the test.
        try
        {
            await call();
        }
        catch (PlatformNotSupportedException) when (!OperatingSystem.IsWindows())
        {
        }
    }

    /// <summary>
    /// Records each value inside Report itself, so every value is already in the list when the
    /// upload returns. Progress&lt;T&gt; would post its callbacks to a thread-pool or
    /// synchronization context instead.
    /// </summary>
    private sealed class SyncProgress(List<double> values) : IProgress<double>
    {
        public void Report(double value) => values.Add(value);
    }
}
