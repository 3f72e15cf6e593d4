// Stand-in for the Rentator portal: generation nodes and their jobs. A desktop registers itself as a
// node (one per account and device id); jobs queued for a node on the portal side are claimed by it
// one at a time under a lease token, which every progress report, upload, completion and failure
// must carry. A job that is no longer running can't be failed again (409). The account's portal
// projects are the jobs on its nodes with that device id that carry a plan, grouped by the plan's id.
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Rentator.Portal.StandIn;

public sealed partial class PortalStandIn
{
    private readonly Dictionary<Guid, Node> _nodes = [];
    private readonly List<Job> _jobs = [];

    /// <summary>
    /// Portal side: a person queues a job for one of their nodes. <paramref name="request"/> is the
    /// job's request as the desktop reads it back (its "nodeId" names the node).
    /// </summary>
    public Guid EnqueueJob(JsonObject request)
    {
        lock (_gate)
        {
            var node = _nodes[Guid.Parse(request["nodeId"]!.GetValue<string>())];
            var job = new Job(Guid.NewGuid(), node, request.DeepClone().AsObject());
            _jobs.Add(job);
            return job.Id;
        }
    }

    /// <summary>Portal side: a person asks to cancel a job; the node hears of it at its next heartbeat.</summary>
    public void CancelJob(Guid jobId)
    {
        lock (_gate)
        {
            var job = _jobs.Single(item => item.Id == jobId);
            job.CancelRequested = true;
            job.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>Portal side: a job as the portal's pages show it (status, progress, result, error).</summary>
    public JsonObject GetJob(Guid jobId)
    {
        lock (_gate)
            return JsonSerializer.SerializeToNode(_jobs.Single(item => item.Id == jobId).ToJson(), JsonOptions)!.AsObject();
    }

    private void MapGeneration(WebApplication app)
    {
        MapJson(app, "POST", "/api/desktop/generation/nodes/register", (account, body, _) =>
        {
            var deviceId = Text(body, "deviceId");
            if (string.IsNullOrWhiteSpace(deviceId))
                return Error(StatusCodes.Status400BadRequest, "deviceId is required.");
            var node = _nodes.Values.FirstOrDefault(item => item.Owner == account && item.DeviceId == deviceId);
            if (node is null)
            {
                node = new Node(Guid.NewGuid(), account, deviceId);
                _nodes[node.Id] = node;
            }

            node.DisplayName = Text(body, "displayName") ?? deviceId;
            node.AppVersion = Text(body, "appVersion") ?? "";
            node.Capabilities = body["capabilities"]?.DeepClone() ?? new JsonArray();
            node.IsEnabled = true;
            node.Status = "Online";
            node.LastSeenAtUtc = node.UpdatedAtUtc = DateTimeOffset.UtcNow;
            return Json(node.ToJson());
        });

        MapJson(app, "POST", "/api/desktop/generation/nodes/{nodeId}/disable", (account, _, context) =>
        {
            if (FindNode(account, context.Request.RouteValues["nodeId"]) is not { } node)
                return Error(StatusCodes.Status404NotFound, "Node not found.");
            node.IsEnabled = false;
            node.Status = "Disabled";
            node.UpdatedAtUtc = DateTimeOffset.UtcNow;
            return Results.NoContent();
        });

        MapJson(app, "POST", "/api/desktop/generation/nodes/heartbeat", (account, body, _) =>
        {
            if (FindNode(account, Text(body, "nodeId")) is not { } node)
                return Error(StatusCodes.Status404NotFound, "Node not found.");
            node.Status = Text(body, "status") ?? node.Status;
            node.LastSeenAtUtc = DateTimeOffset.UtcNow;
            var activeJob = _jobs.FirstOrDefault(job => job.Id.ToString() == Text(body, "activeJobId") && job.Node == node);
            return Json(new { isEnabled = node.IsEnabled, cancelRequested = activeJob?.CancelRequested ?? false, serverTimeUtc = DateTimeOffset.UtcNow });
        });

        MapJson(app, "POST", "/api/desktop/generation/jobs/claim", (account, body, _) =>
        {
            if (FindNode(account, Text(body, "nodeId")) is not { } node)
                return Error(StatusCodes.Status404NotFound, "Node not found.");
            if (!node.IsEnabled)
                return Error(StatusCodes.Status409Conflict, "This node is disabled.");
            var job = _jobs.FirstOrDefault(item => item.Node == node && item.Status == "Queued" && !item.CancelRequested);
            if (job is null)
                return Results.NoContent();
            job.Status = "Running";
            job.LeaseToken = NewToken();
            job.LeaseExpiresAtUtc = DateTimeOffset.UtcNow + LeaseLifetime;
            job.StartedAtUtc = node.LastJobAtUtc = job.UpdatedAtUtc = DateTimeOffset.UtcNow;
            return Json(new { job = job.ToJson(), leaseToken = job.LeaseToken, leaseExpiresAtUtc = job.LeaseExpiresAtUtc });
        });

        MapJson(app, "POST", "/api/desktop/generation/jobs/{jobId}/progress", (account, body, context) =>
        {
            if (LeasedJob(account, context, Text(body, "nodeId"), Text(body, "leaseToken"), out var job) is { } refusal)
                return refusal;
            job.Status = Text(body, "status") ?? job.Status;
            job.Progress = body["progress"]?.GetValueKind() == JsonValueKind.Number ? body["progress"]!.GetValue<decimal>() : job.Progress;
            job.Stage = Text(body, "stage") ?? job.Stage;
            job.StatusMessage = Text(body, "message") ?? job.StatusMessage;
            job.UpdatedAtUtc = DateTimeOffset.UtcNow;
            return Json(job.ToJson());
        });

        app.MapPut("/api/desktop/generation/jobs/{jobId}/result", (HttpContext context) => StoreUploadAsync(context, null));
        app.MapPut("/api/desktop/generation/jobs/{jobId}/assets/{assetId}", (HttpContext context, string assetId) => StoreUploadAsync(context, assetId));

        app.MapGet("/api/desktop/generation/jobs/{jobId}/result", (HttpContext context) =>
        {
            lock (_gate)
            {
                if (Authenticate(context) is not { } account)
                    return Error(StatusCodes.Status401Unauthorized, "The access token is not valid.");
                if (FindJob(account, context.Request.RouteValues["jobId"]) is not { ResultFile: { } file })
                    return Error(StatusCodes.Status404NotFound, "This job has no result yet.");
                return Results.File(file.Data, file.ContentType, file.FileName);
            }
        });

        app.MapGet("/api/desktop/generation/jobs/{jobId}/assets/{assetId}", (HttpContext context, string assetId) =>
        {
            lock (_gate)
            {
                if (Authenticate(context) is not { } account)
                    return Error(StatusCodes.Status401Unauthorized, "The access token is not valid.");
                if (FindJob(account, context.Request.RouteValues["jobId"]) is not { } job || !job.Assets.TryGetValue(assetId, out var file))
                    return Error(StatusCodes.Status404NotFound, "Asset not found.");
                return Results.File(file.Data, file.ContentType);
            }
        });

        MapJson(app, "POST", "/api/desktop/generation/jobs/{jobId}/complete", (account, body, context) =>
        {
            if (LeasedJob(account, context, Text(body, "nodeId"), Text(body, "leaseToken"), out var job) is { } refusal)
                return refusal;
            job.Status = job.Stage = "Completed";
            job.Progress = 1;
            job.Result = body["result"]?.DeepClone();
            job.CompletedAtUtc = job.UpdatedAtUtc = DateTimeOffset.UtcNow;
            if (job.ResultFile is not null)
                job.ResultFile = job.ResultFile with { FileName = Text(body, "fileName") ?? job.ResultFile.FileName };
            return Json(job.ToJson());
        });

        MapJson(app, "POST", "/api/desktop/generation/jobs/{jobId}/fail", (account, body, context) =>
        {
            if (LeasedJob(account, context, Text(body, "nodeId"), Text(body, "leaseToken"), out var job) is { } refusal)
                return refusal;
            job.Status = body["canceled"]?.GetValueKind() == JsonValueKind.True ? "Canceled" : "Failed";
            job.ErrorCode = Text(body, "errorCode");
            job.ErrorMessage = Text(body, "errorMessage");
            job.CompletedAtUtc = job.UpdatedAtUtc = DateTimeOffset.UtcNow;
            return Json(job.ToJson());
        });

        app.MapGet("/api/desktop/generation/projects", (HttpContext context, string? deviceId) =>
        {
            lock (_gate)
            {
                if (Authenticate(context) is not { } account)
                    return Error(StatusCodes.Status401Unauthorized, "The access token is not valid.");
                var projects = _jobs
                    .Where(job => job.Node.Owner == account && job.Node.DeviceId == deviceId && job.Plan is not null)
                    .GroupBy(job => job.Plan!["id"]?.ToString() ?? job.Id.ToString())
                    .Select(group => ProjectJson(group.Key, group.OrderBy(job => job.UpdatedAtUtc).ToList()))
                    .ToList();
                return Json(projects);
            }
        });
    }

    /// <summary>A project is shown with the settings of its latest job and the media of its latest job that has any.</summary>
    private static object ProjectJson(string id, List<Job> jobs)
    {
        var latest = jobs[^1];
        var mediaJob = jobs.LastOrDefault(job => job.Result?["media"] is JsonArray { Count: > 0 });
        JsonNode? Setting(string name) => latest.Request[name]?.DeepClone();
        return new
        {
            id,
            title = Setting("title"),
            brief = Setting("brief"),
            nodeId = latest.Node.Id,
            nodeDisplayName = latest.Node.DisplayName,
            aspectRatio = Setting("aspectRatio"),
            width = Setting("width"),
            height = Setting("height"),
            generateVideos = Setting("generateVideos"),
            generateAudio = Setting("generateAudio"),
            generateMusic = Setting("generateMusic"),
            generateCoverImage = Setting("generateCoverImage"),
            sceneGapSeconds = Setting("sceneGapSeconds"),
            speechSpeed = Setting("speechSpeed"),
            updatedAtUtc = latest.UpdatedAtUtc,
            jobCount = jobs.Count,
            plan = latest.Plan!.DeepClone(),
            mediaJobId = mediaJob?.Id,
            media = mediaJob?.Result?["media"]?.DeepClone() ?? new JsonArray(),
        };
    }

    /// <summary>Maps a bearer-authenticated JSON call whose handler runs under the gate.</summary>
    private void MapJson(WebApplication app, string method, string pattern, Func<Account, JsonObject, HttpContext, IResult> handler)
    {
        app.MapMethods(pattern, [method], async context =>
        {
            var body = await ReadBodyAsync(context);
            IResult result;
            lock (_gate)
            {
                result = Authenticate(context) is { } account
                    ? handler(account, body, context)
                    : Error(StatusCodes.Status401Unauthorized, "The access token is not valid.");
            }

            await result.ExecuteAsync(context);
        });
    }

    private async Task StoreUploadAsync(HttpContext context, string? assetId)
    {
        using var buffer = new MemoryStream();
        await context.Request.Body.CopyToAsync(buffer, context.RequestAborted);
        var fileName = Uri.UnescapeDataString(context.Request.Headers["X-Rentator-File-Name"].ToString());
        var contentType = context.Request.ContentType ?? "application/octet-stream";
        IResult result;
        lock (_gate)
        {
            if (Authenticate(context) is not { } account)
                result = Error(StatusCodes.Status401Unauthorized, "The access token is not valid.");
            else if (LeasedJob(account, context, context.Request.Headers["X-Rentator-Node-Id"].ToString(),
                         context.Request.Headers["X-Rentator-Lease-Token"].ToString(), out var job) is { } refusal)
                result = refusal;
            else
            {
                var file = new StoredFile(fileName, MediaTypeHeaderValue.Parse(contentType).MediaType ?? contentType, buffer.ToArray());
                if (assetId is null)
                    job.ResultFile = file;
                else
                    job.Assets[assetId] = file;
                job.UpdatedAtUtc = DateTimeOffset.UtcNow;
                result = Json(new { fileName = file.FileName, bytes = file.Data.LongLength, contentType = file.ContentType });
            }
        }

        await result.ExecuteAsync(context);
    }

    private Node? FindNode(Account account, object? nodeId) =>
        Guid.TryParse(nodeId?.ToString(), out var id) && _nodes.TryGetValue(id, out var node) && node.Owner == account ? node : null;

    private Job? FindJob(Account account, object? jobId) =>
        Guid.TryParse(jobId?.ToString(), out var id) ? _jobs.FirstOrDefault(job => job.Id == id && job.Node.Owner == account) : null;

    /// <summary>
    /// Null when the route's job is running under this node's lease (the job comes out); otherwise
    /// the refusal: 404 for a job that isn't the account's, 409 for one that isn't running or is
    /// leased to another node or lease.
    /// </summary>
    private IResult? LeasedJob(Account account, HttpContext context, string? nodeId, string? leaseToken, out Job job)
    {
        job = FindJob(account, context.Request.RouteValues["jobId"])!;
        if (job is null)
            return Error(StatusCodes.Status404NotFound, "Job not found.");
        if (job.Status is "Completed" or "Failed" or "Canceled")
            return Error(StatusCodes.Status409Conflict, $"This job is already {job.Status.ToLowerInvariant()}.");
        if (job.Status == "Queued" || job.Node.Id.ToString() != nodeId || job.LeaseToken != leaseToken || job.LeaseExpiresAtUtc <= DateTimeOffset.UtcNow)
            return Error(StatusCodes.Status409Conflict, "This node does not hold the job's lease.");
        return null;
    }

    private sealed class Node(Guid id, Account owner, string deviceId)
    {
        public Guid Id { get; } = id;
        public Account Owner { get; } = owner;
        public string DeviceId { get; } = deviceId;
        public string DisplayName { get; set; } = "";
        public string AppVersion { get; set; } = "";
        public JsonNode Capabilities { get; set; } = new JsonArray();
        public string Status { get; set; } = "Online";
        public bool IsEnabled { get; set; } = true;
        public DateTimeOffset? LastSeenAtUtc { get; set; }
        public DateTimeOffset? LastJobAtUtc { get; set; }
        public DateTimeOffset CreatedAtUtc { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

        public object ToJson() => new
        {
            id = Id,
            deviceId = DeviceId,
            displayName = DisplayName,
            appVersion = AppVersion,
            capabilities = Capabilities.DeepClone(),
            status = Status,
            isEnabled = IsEnabled,
            lastSeenAtUtc = LastSeenAtUtc,
            lastJobAtUtc = LastJobAtUtc,
            createdAtUtc = CreatedAtUtc,
            updatedAtUtc = UpdatedAtUtc,
        };
    }

    private sealed class Job(Guid id, Node node, JsonObject request)
    {
        public Guid Id { get; } = id;
        public Node Node { get; } = node;
        public JsonObject Request { get; } = request;
        public string Status { get; set; } = "Queued";
        public decimal Progress { get; set; }
        public string Stage { get; set; } = "Queued";
        public string StatusMessage { get; set; } = "";
        public bool CancelRequested { get; set; }
        public string? LeaseToken { get; set; }
        public DateTimeOffset LeaseExpiresAtUtc { get; set; }
        public JsonNode? Result { get; set; }
        public StoredFile? ResultFile { get; set; }
        public Dictionary<string, StoredFile> Assets { get; } = new(StringComparer.Ordinal);
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
        public DateTimeOffset CreatedAtUtc { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset? StartedAtUtc { get; set; }
        public DateTimeOffset? CompletedAtUtc { get; set; }
        public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

        /// <summary>The plan the job produced, else the one it was asked to carry out.</summary>
        public JsonNode? Plan => Result?["plan"] ?? Request["plan"];

        public object ToJson() => new
        {
            id = Id,
            nodeId = Node.Id,
            nodeDisplayName = Node.DisplayName,
            request = Request.DeepClone(),
            status = Status,
            progress = Progress,
            stage = Stage,
            statusMessage = StatusMessage,
            cancelRequested = CancelRequested,
            resultUrl = ResultFile is null ? null : $"api/desktop/generation/jobs/{Id:D}/result",
            resultFileName = ResultFile?.FileName,
            resultBytes = ResultFile?.Data.LongLength,
            result = Result?.DeepClone(),
            errorCode = ErrorCode,
            errorMessage = ErrorMessage,
            createdAtUtc = CreatedAtUtc,
            startedAtUtc = StartedAtUtc,
            completedAtUtc = CompletedAtUtc,
            updatedAtUtc = UpdatedAtUtc,
        };
    }

    private sealed record StoredFile(string FileName, string ContentType, byte[] Data);
}
