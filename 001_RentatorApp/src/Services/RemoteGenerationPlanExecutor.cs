using System.Net;
using System.Text.Json;
using Rentator.Core.Studio;

namespace Rentator.App.Services;

/// <summary>One of the view model's ExecuteRemote…Async entry points, as it hands them to the node.</summary>
public delegate Task<T> RemoteGenerationEntryPoint<T>(
    Guid jobId,
    DesktopGenerationRequest request,
    IProgress<RemoteGenerationExecutionProgress>? progress,
    CancellationToken cancellationToken);

/// <summary>
/// What the node takes from the view model: the preferences (device id, display name, media
/// catalogs), the node status line, the setting's portal-side switch-off, and the entry point of
/// each operation.
/// </summary>
public sealed record RemoteGenerationNodeHost(
    Func<AppPreferences> Preferences,
    Action<string, string> UpdateStatus,
    Action ApplyNodeDisabled,
    RemoteGenerationEntryPoint<RemoteGenerationPlan> ExecutePlanningAsync,
    RemoteGenerationEntryPoint<RemoteGenerationExecutionResult> ExecuteGenerationAsync,
    RemoteGenerationEntryPoint<RemoteGenerationMediaExecutionResult> ExecuteMediaGenerationAsync,
    RemoteGenerationEntryPoint<RemoteGenerationMediaExecutionResult> ExecuteCatalogCandidateGenerationAsync,
    RemoteGenerationEntryPoint<RemoteTikTokDraftPublishExecutionResult> ExecuteTikTokDraftPublishAsync);

/// <summary>
/// The remote generation node: while started (the setting is on) and a portal session is held, it
/// registers this installation, beats and claims the portal's jobs one at a time, runs each through
/// the entry point its request's Operation names (none means the full generation with the rendered
/// MP4), reports progress, uploads the result and its media, and completes the job, or fails it
/// with the error (canceled when the portal asks or the node stops). Stopping disables the node at
/// the portal. A portal that refuses the node switches the setting off through the host.
/// <para>The loop continues on the context that calls <see cref="Start"/> (the UI thread in the
/// program), where the view model's entry points must run.</para>
/// </summary>
public sealed class RemoteGenerationPlanExecutor(DesktopPortalAuthService portal, RemoteGenerationNodeHost host)
{
    private const string Planning = "Planning";
    private const string Generation = "Generation";
    private const string MediaGeneration = "MediaGeneration";
    private const string CatalogCandidateGeneration = "CatalogCandidateGeneration";
    private const string TikTokDraftPublish = "TikTokDraftPublish";
    private static readonly string[] Operations = [Planning, Generation, MediaGeneration, CatalogCandidateGeneration, TikTokDraftPublish];
    private static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(20);
    private const string WaitingDetail = "Waiting for jobs from Rentator Portal.";

    private CancellationTokenSource? _stop;
    private Task _loop = Task.CompletedTask;

    /// <summary>Starts serving; nothing happens while it already serves.</summary>
    public void Start()
    {
        if (_stop is not null)
            return;
        var stop = new CancellationTokenSource();
        _stop = stop;
        _loop = RunAsync(_loop, stop);
    }

    /// <summary>Stops serving: a running job ends canceled and the node is disabled at the portal.</summary>
    public async Task StopAsync()
    {
        _stop?.Cancel();
        _stop = null;
        await _loop;
    }

    private async Task RunAsync(Task previous, CancellationTokenSource stop)
    {
        // A loop still stopping first cancels its job and disables the node.
        await previous;
        try
        {
            await ServeAsync(stop.Token);
        }
        finally
        {
            // Ended by itself (refused or signed out): a later Start serves again.
            if (_stop == stop)
                _stop = null;
            stop.Dispose();
        }
    }

    private async Task ServeAsync(CancellationToken stopToken)
    {
        var nodeId = Guid.Empty;
        var registered = false;
        var idleDetail = WaitingDetail;
        while (!stopToken.IsCancellationRequested)
        {
            if (portal.CurrentSession is null)
            {
                host.UpdateStatus("Signed out", "Sign in to Rentator Portal to accept jobs on this installation.");
                return;
            }

            try
            {
                if (!registered)
                {
                    host.UpdateStatus("Connecting", "Registering this installation with Rentator Portal.");
                    nodeId = (await portal.RegisterGenerationNodeAsync(Registration(), stopToken)).Id;
                    registered = true;
                }

                var heartbeat = await portal.SendGenerationHeartbeatAsync(new DesktopGenerationHeartbeatRequest(nodeId, "Idle", null), stopToken);
                if (!heartbeat.IsEnabled)
                {
                    host.ApplyNodeDisabled();
                    return;
                }

                var claim = await portal.ClaimGenerationJobAsync(nodeId, stopToken);
                if (claim is null)
                {
                    host.UpdateStatus("Online", idleDetail);
                    await Task.Delay(IdleDelay, stopToken);
                    continue;
                }

                (var refused, idleDetail) = await RunJobAsync(nodeId, claim, stopToken);
                if (refused)
                {
                    host.ApplyNodeDisabled();
                    return;
                }
            }
            catch (OperationCanceledException) when (stopToken.IsCancellationRequested)
            {
            }
            catch (DesktopPortalAuthException exception) when (exception.StatusCode == HttpStatusCode.Conflict)
            {
                // The portal answers a claim from a disabled node with 409.
                host.ApplyNodeDisabled();
                return;
            }
            catch (Exception exception) when (
                exception is DesktopPortalAuthException or HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
            {
                // Registered again on the next round, in case the portal no longer knows the node.
                registered = false;
                host.UpdateStatus("Offline", exception.Message);
                try
                {
                    await Task.Delay(RetryDelay, stopToken);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        if (nodeId != Guid.Empty)
        {
            try
            {
                await portal.DisableGenerationNodeAsync(nodeId, CancellationToken.None);
            }
            catch (Exception exception) when (
                exception is DesktopPortalAuthException or HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                // Offline or signed out: the portal sees the node stop beating.
            }
        }

        host.UpdateStatus("Disabled", "Enable this installation to accept jobs from Rentator Portal.");
    }

    private DesktopGenerationNodeRegistration Registration()
    {
        var preferences = host.Preferences();
        return new DesktopGenerationNodeRegistration(
            preferences.GenerationNode.DeviceId,
            preferences.GenerationNode.DisplayName,
            typeof(RemoteGenerationPlanExecutor).Assembly.GetName().Version!.ToString(3),
            Operations,
            preferences.MediaCatalogs.Select(catalog => new DesktopGenerationMediaCatalog(catalog.Id, catalog.DisplayName)).ToList());
    }

    /// <summary>Runs one claimed job to completion or failure; Refused is set when the portal disabled the node meanwhile.</summary>
    private async Task<(bool Refused, string Detail)> RunJobAsync(Guid nodeId, DesktopGenerationJobClaim claim, CancellationToken stopToken)
    {
        var job = claim.Job;
        var title = job.Request.Title;
        using var jobCancel = CancellationTokenSource.CreateLinkedTokenSource(stopToken);
        var progress = new JobProgress(portal, host, nodeId, job.Id, claim.LeaseToken, title);
        host.UpdateStatus("Running", $"\"{title}\": starting.");
        var heartbeats = BeatWhileRunningAsync(nodeId, job.Id, jobCancel);
        try
        {
            var (fileName, result) = await ExecuteAsync(nodeId, claim, progress, jobCancel.Token);
            await progress.SentAsync();
            await portal.CompleteGenerationJobAsync(job.Id, new DesktopGenerationCompleteRequest(nodeId, claim.LeaseToken, fileName, result), CancellationToken.None);
            return (await StopBeatingAsync(), $"Completed \"{title}\". {WaitingDetail}");
        }
        catch (Exception exception)
        {
            // Whatever the run threw ends the job failed at the portal with its message.
            var canceled = exception is OperationCanceledException && jobCancel.IsCancellationRequested;
            await progress.SentAsync();
            var refused = await StopBeatingAsync();
            await portal.FailGenerationJobAsync(
                job.Id,
                new DesktopGenerationFailureRequest(nodeId, claim.LeaseToken, canceled ? "Canceled" : exception.GetType().Name, exception.Message, canceled),
                CancellationToken.None);
            return (refused, canceled ? $"\"{title}\" was canceled. {WaitingDetail}" : $"\"{title}\" failed: {exception.Message}");
        }

        async Task<bool> StopBeatingAsync()
        {
            jobCancel.Cancel();
            return await heartbeats;
        }
    }

    /// <summary>
    /// Beats while a job runs and cancels it when the portal asks or disables the node; true when
    /// the node was disabled.
    /// </summary>
    private async Task<bool> BeatWhileRunningAsync(Guid nodeId, Guid jobId, CancellationTokenSource jobCancel)
    {
        while (!jobCancel.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(HeartbeatInterval, jobCancel.Token);
                var heartbeat = await portal.SendGenerationHeartbeatAsync(new DesktopGenerationHeartbeatRequest(nodeId, "Busy", jobId), jobCancel.Token);
                if (!heartbeat.IsEnabled || heartbeat.CancelRequested)
                {
                    jobCancel.Cancel();
                    return !heartbeat.IsEnabled;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception) when (
                exception is DesktopPortalAuthException or HttpRequestException or JsonException or InvalidOperationException)
            {
                // A missed beat is tried again at the next interval.
            }
        }

        return false;
    }

    /// <summary>Runs the entry point the request names and uploads what it made; returns the result file's name and the result.</summary>
    private async Task<(string FileName, DesktopGenerationResult Result)> ExecuteAsync(
        Guid nodeId,
        DesktopGenerationJobClaim claim,
        JobProgress progress,
        CancellationToken cancellationToken)
    {
        var job = claim.Job;
        var request = job.Request;
        var operation = string.IsNullOrWhiteSpace(request.Operation) ? Generation : request.Operation.Trim();
        switch (Operations.FirstOrDefault(item => item.Equals(operation, StringComparison.OrdinalIgnoreCase)))
        {
            case Planning:
                var plan = await host.ExecutePlanningAsync(job.Id, request, progress, cancellationToken);
                return ("", PlanResult(plan, null));
            case Generation:
                var rendered = await host.ExecuteGenerationAsync(job.Id, request, progress, cancellationToken);
                progress.Report(new RemoteGenerationExecutionProgress("Uploading", 90m, "Uploading the rendered MP4 to Rentator Portal."));
                await portal.UploadGenerationResultAsync(job.Id, nodeId, claim.LeaseToken, rendered.OutputPath, null, cancellationToken);
                var renderedMedia = await UploadMediaAsync(nodeId, claim, rendered.Media, cancellationToken);
                return (Path.GetFileName(rendered.OutputPath), new DesktopGenerationResult(
                    rendered.SceneCount, rendered.DurationSeconds, rendered.TikTokCopy, rendered.FacebookCopy, rendered.Plan, renderedMedia));
            case MediaGeneration:
            case CatalogCandidateGeneration:
                var generated = operation.Equals(MediaGeneration, StringComparison.OrdinalIgnoreCase)
                    ? await host.ExecuteMediaGenerationAsync(job.Id, request, progress, cancellationToken)
                    : await host.ExecuteCatalogCandidateGenerationAsync(job.Id, request, progress, cancellationToken);
                progress.Report(new RemoteGenerationExecutionProgress("Uploading", 90m, "Uploading the media to Rentator Portal."));
                return ("", PlanResult(generated.Plan, await UploadMediaAsync(nodeId, claim, generated.Media, cancellationToken)));
            case TikTokDraftPublish:
                var published = await host.ExecuteTikTokDraftPublishAsync(job.Id, request, progress, cancellationToken);
                return ("", new DesktopGenerationResult(0, 0, published.TikTokCopy ?? "", "",
                    PublishId: published.PublishId,
                    PublishStatus: published.TikTokStatus,
                    PublishMessage: string.IsNullOrWhiteSpace(published.FailReason) ? published.Message : published.FailReason));
            default:
                throw new NotSupportedException($"This installation does not run \"{request.Operation}\" jobs.");
        }
    }

    private static DesktopGenerationResult PlanResult(RemoteGenerationPlan plan, IReadOnlyList<DesktopGenerationMediaAsset>? media) => new(
        plan.Scenes.Count,
        plan.Scenes.Sum(scene => scene.DurationSeconds),
        plan.SocialCopy.TikTok,
        plan.SocialCopy.Facebook,
        plan,
        media);

    /// <summary>Uploads each asset that has a file here; the asset then carries the uploaded size.</summary>
    private async Task<IReadOnlyList<DesktopGenerationMediaAsset>> UploadMediaAsync(
        Guid nodeId,
        DesktopGenerationJobClaim claim,
        IReadOnlyList<RemoteGenerationMediaFile> media,
        CancellationToken cancellationToken)
    {
        var assets = new List<DesktopGenerationMediaAsset>();
        foreach (var file in media)
        {
            var asset = file.Asset;
            if (!string.IsNullOrWhiteSpace(file.LocalPath) && File.Exists(file.LocalPath))
            {
                var upload = await portal.UploadGenerationAssetAsync(
                    claim.Job.Id, nodeId, claim.LeaseToken, asset.Id, file.LocalPath, asset.ContentType, null, cancellationToken);
                asset = asset with { Bytes = upload.Bytes };
            }

            assets.Add(asset);
        }

        return assets;
    }

    /// <summary>
    /// Shows each report on the node status and sends it to the portal in order (the view model's
    /// 0–100 as the portal's 0–1). A report that doesn't arrive leaves the job running; its
    /// completion or failure still closes it.
    /// </summary>
    private sealed class JobProgress(
        DesktopPortalAuthService portal,
        RemoteGenerationNodeHost host,
        Guid nodeId,
        Guid jobId,
        string leaseToken,
        string title) : IProgress<RemoteGenerationExecutionProgress>
    {
        private readonly object _gate = new();
        private Task _sent = Task.CompletedTask;

        public void Report(RemoteGenerationExecutionProgress value)
        {
            host.UpdateStatus("Running", $"\"{title}\": {value.Message}");
            var request = new DesktopGenerationProgressRequest(
                nodeId, leaseToken, "Running", Math.Clamp(value.Progress / 100m, 0m, 1m), value.Stage, value.Message);
            lock (_gate)
                _sent = SendAfterAsync(_sent, request);
        }

        public Task SentAsync()
        {
            lock (_gate)
                return _sent;
        }

        private async Task SendAfterAsync(Task previous, DesktopGenerationProgressRequest request)
        {
            await previous;
            try
            {
                await portal.ReportGenerationProgressAsync(jobId, request, CancellationToken.None);
            }
            catch (Exception exception) when (
                exception is DesktopPortalAuthException or HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
            {
            }
        }
    }
}
