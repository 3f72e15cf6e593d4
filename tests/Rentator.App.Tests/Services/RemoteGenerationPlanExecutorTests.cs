/*
 * Runs a RemoteGenerationPlanExecutor against the portal's job queue in _portal.
 * RegisteredNodeAsync signs in and registers a node, and Enqueue queues a job for it. Host wires
 * the executor to test delegates, and EndedAsync polls the job until it leaves Queued or Running.
 * Each test starts the node, waits for an outcome and stops it before asserting. The request's
 * operation picks the delegate: a null operation reaches generate, and "MediaGeneration" reaches
 * media.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Rentator.App.Services;
using Rentator.Core.Studio;

namespace Rentator.App.Tests.Services;

/// <summary>
/// The remote generation node (RemoteGenerationPlanExecutor) against the portal stand-in, signed in
/// as above; the view model's entry points are handed in as delegates, as the start hands them.
/// </summary>
public sealed partial class DesktopPortalAuthServiceTests
{
    [Fact]
    public async Task Node_ClaimsRunsUploadsAndCompletesAQueuedJob()
    {
        var (service, nodeId) = await RegisteredNodeAsync();
        var jobId = Enqueue(nodeId, null);
        var folder = Directory.CreateDirectory(Path.Combine(_appData, "render")).FullName;
        // The generate delegate checks that it got this job's id and reports progress. It writes a
        // 5-byte video named after the request title and a 3-byte cover, then returns their paths.
        // The byte counts the portal records must match these files.
        var node = new RemoteGenerationPlanExecutor(service, Host(generate: async (id, request, progress, _) =>
        {
            Assert.Equal(jobId, id);
            progress?.Report(new RemoteGenerationExecutionProgress("Rendering", 84m, "Rendering the final MP4."));
            var (video, cover) = (Path.Combine(folder, request.Title + ".mp4"), Path.Combine(folder, "cover.png"));
            await File.WriteAllBytesAsync(video, [1, 2, 3, 4, 5]);
            await File.WriteAllBytesAsync(cover, [1, 2, 3]);
            var asset = new DesktopGenerationMediaAsset("cover-1", "Cover", "Cover", "cover", "Ready", "", null, null, "AI generation", "", "cover.png", "image/png", null);
            return new RemoteGenerationExecutionResult(video, 1, 6, "tt", "fb", request.Plan!, [new RemoteGenerationMediaFile(asset, cover)]);
        }));

        node.Start();
        var job = await EndedAsync(jobId);
        await node.StopAsync();

        // The title "Cats" plus ".mp4" gives the file name, 5 is the video's length, and 3 is the
        // cover's length.
        Assert.Equal(("Completed", "Cats.mp4", 5L), ((string)job["status"]!, (string)job["resultFileName"]!, (long)job["resultBytes"]!));
        Assert.Equal(("tt", 3L), ((string)job["result"]!["tikTokCopy"]!, (long)job["result"]!["media"]![0]!["bytes"]!));
    }

    [Fact]
    public async Task Node_ReportsAFailingRunFailed()
    {
        var (service, nodeId) = await RegisteredNodeAsync();
        var jobId = Enqueue(nodeId, "MediaGeneration");
        // Only the media entry point is supplied, and its exception message must reach the portal
        // as errorMessage with status Failed.
        var node = new RemoteGenerationPlanExecutor(service, Host(media: (_, _, _, _) => throw new InvalidOperationException("No usable media.")));

        node.Start();
        var job = await EndedAsync(jobId);
        await node.StopAsync();

        Assert.Equal(("Failed", "No usable media."), ((string)job["status"]!, (string)job["errorMessage"]!));
    }

    [Fact]
    public async Task Node_TurnedOffIsDisabledAtThePortal()
    {
        var (service, nodeId) = await RegisteredNodeAsync();
        var statuses = new ConcurrentQueue<string>();
        // No job is queued here. The test waits for the node to report Online through the status
        // callback. Stopping must then report Disabled last and switch the node off at the portal,
        // which the heartbeat reply shows.
        var node = new RemoteGenerationPlanExecutor(service, Host(statuses: statuses));

        node.Start();
        await UntilAsync(() => statuses.Contains("Online"));
        await node.StopAsync();

        Assert.Equal("Disabled", statuses.Last());
        Assert.False((await service.SendGenerationHeartbeatAsync(new DesktopGenerationHeartbeatRequest(nodeId, "Idle", null))).IsEnabled);
    }

    /// <summary>The node as the executor registers it (same account and device id), for the portal side to queue jobs on.</summary>
    private async Task<(DesktopPortalAuthService Service, Guid NodeId)> RegisteredNodeAsync()
    {
        var service = await SignedInAsync();
        var node = await service.RegisterGenerationNodeAsync(new DesktopGenerationNodeRegistration("device-1", "Studio PC", "1.0", ["Generation"]));
        return (service, node.Id);
    }

    private Guid Enqueue(Guid nodeId, string? operation)
    {
        var plan = new RemoteGenerationPlan("1", "plan-1", "A cat", "General", "Approach", "Music", new RemoteGenerationSocialCopy("tt", "fb"),
            new RemoteGenerationCover("cover", "Cats", "", "#fff", "#f00", "#000", "#222", "#eee"), []);
        // The title "Cats" becomes Cats.mp4 in the generate test, and the operation is passed
        // through so a test can route the job to the media entry point.
        return _portal.EnqueueJob(JsonSerializer.SerializeToNode(new DesktopGenerationRequest(
            nodeId, "Cats", "A cat video", "9:16", 720, 1280, true, true, false, true, false, 0.2, 1, "client-1", operation, plan), Web)!.AsObject());
    }

    private static RemoteGenerationNodeHost Host(
        RemoteGenerationEntryPoint<RemoteGenerationExecutionResult>? generate = null,
        RemoteGenerationEntryPoint<RemoteGenerationMediaExecutionResult>? media = null,
        ConcurrentQueue<string>? statuses = null)
    {
        // Preferences are handed over as a function. The device id and name equal the values
        // registered in RegisteredNodeAsync.
        var preferences = new AppPreferences { GenerationNode = { DeviceId = "device-1", DisplayName = "Studio PC" } };
        // Statuses are recorded only when a queue is given, and a refusal is recorded as
        // "Refused". Every entry point not passed in throws NotSupportedException, so a job routed
        // to the wrong one fails instead of completing.
        return new RemoteGenerationNodeHost(() => preferences, (status, _) => statuses?.Enqueue(status), () => statuses?.Enqueue("Refused"),
            Unused<RemoteGenerationPlan>(), generate ?? Unused<RemoteGenerationExecutionResult>(), media ?? Unused<RemoteGenerationMediaExecutionResult>(),
            Unused<RemoteGenerationMediaExecutionResult>(), Unused<RemoteTikTokDraftPublishExecutionResult>());
    }

    private static RemoteGenerationEntryPoint<T> Unused<T>() => (_, _, _, _) => throw new NotSupportedException();

    private async Task<JsonObject> EndedAsync(Guid jobId)
    {
        // Any status other than Queued or Running ends the wait, which in these tests means
        // Completed or Failed.
        await UntilAsync(() => (string)_portal.GetJob(jobId)["status"]! is not ("Queued" or "Running"));
        return _portal.GetJob(jobId);
    }

    private static async Task UntilAsync(Func<bool> done)
    {
        // Checks every 20 ms. waited reaches 10 000 after 500 delays, and the next check then
        // fails with "Timed out.".
        for (var waited = 0; !done(); waited += 20)
        {
            Assert.True(waited < 10_000, "Timed out.");
            await Task.Delay(20);
        }
    }
}
