// Test stand-in for the two outside servers TikTokPublishingService talks to, run as one Kestrel app
// on 127.0.0.1 at a free port:
//  - the Rentator portal's TikTok OAuth relay: POST /api/tiktok/oauth-requests, the browser callback
//    GET /api/tiktok/oauth-callback, and POST /api/tiktok/oauth-requests/{state}/status and /consume;
//  - TikTok: the authorize page GET /v2/auth/authorize/ (it plays the user, who consents unless
//    DenyConsent is set), POST /v2/oauth/token/, POST /v2/oauth/revoke/,
//    POST /v2/post/publish/inbox/video/init/, PUT {upload_url} per chunk with Content-Range, and
//    POST /v2/post/publish/status/fetch/.
// State lives in memory; every answer is worked out from what the caller sent.
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Rentator.Stubs.TikTok;

/// <summary>
/// Fakes TikTok's OAuth and inbox video upload endpoints, plus a portal OAuth relay, as one Kestrel
/// app on a loopback port, with all state held in concurrent in-memory dictionaries. A relay
/// request created by POST oauth-requests is settled by the callback route, which receives the
/// query that the authorize route sends to whatever redirect_uri it was given. The token route then
/// exchanges each minted code once, scope attached, for access and refresh tokens. Init and status
/// fetch need a bearer access token carrying video.upload; chunk PUTs are matched only by publish
/// id, and must arrive in order with byte ranges that continue the previous one. Public properties
/// let tests force consent refusal or chunk failures, and read the codes, revocations and uploads
/// seen.
/// </summary>
public sealed class TikTokStandIn : IAsyncDisposable
{
    private const long MinimumChunkSize = 5 * 1024 * 1024;
    private const long MaximumChunkSize = 64 * 1024 * 1024;

    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<string, RelayRequest> _relay = new();
    private readonly ConcurrentDictionary<string, (string RedirectUri, string Scope)> _codes = new();
    private readonly ConcurrentDictionary<string, string> _accessTokens = new();
    private readonly ConcurrentDictionary<string, string> _refreshTokens = new();
    private readonly ConcurrentDictionary<string, UploadSession> _uploads = new();

    private TikTokStandIn(string clientKey, string clientSecret)
    {
        ClientKey = clientKey;
        ClientSecret = clientSecret;
        OpenId = "stand-in-" + NewId()[..12];
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
        _app = builder.Build();
        _app.Urls.Add("http://127.0.0.1:0");
        _app.MapPost("/api/tiktok/oauth-requests", CreateRelayRequestAsync);
        _app.MapGet("/api/tiktok/oauth-callback", RelayCallback);
        _app.MapPost("/api/tiktok/oauth-requests/{state}/{action}", PollRelayAsync);
        _app.MapGet("/v2/auth/authorize/", Authorize);
        _app.MapPost("/v2/oauth/token/", TokenAsync);
        _app.MapPost("/v2/oauth/revoke/", RevokeAsync);
        _app.MapPost("/v2/post/publish/inbox/video/init/", InitUploadAsync);
        _app.MapPut("/upload/{publishId}", PutChunkAsync);
        _app.MapPost("/v2/post/publish/status/fetch/", FetchStatusAsync);
    }

    public string ClientKey { get; }
    public string ClientSecret { get; }
    public string OpenId { get; }
    public Uri BaseAddress { get; private set; } = null!;
    /// <summary>When set, the authorize page answers as if the user refused access.</summary>
    public bool DenyConsent { get; set; }
    /// <summary>The next this-many chunk PUTs answer <see cref="UploadFailureStatus"/> without storing anything.</summary>
    public int FailNextUploadPuts { get; set; }
    public int UploadFailureStatus { get; set; } = StatusCodes.Status503ServiceUnavailable;
    public string? LastIssuedAccessToken { get; private set; }
    public ConcurrentQueue<string> ExchangedCodes { get; } = new();
    public ConcurrentQueue<string> RevokedTokens { get; } = new();
    public IReadOnlyDictionary<string, RelayRequest> RelayRequests => _relay;
    public IReadOnlyDictionary<string, UploadSession> Uploads => _uploads;

    public static async Task<TikTokStandIn> StartAsync(string clientKey = "stand-in-client", string clientSecret = "stand-in-secret")
    {
        var standIn = new TikTokStandIn(clientKey, clientSecret);
        await standIn._app.StartAsync();
        standIn.BaseAddress = new Uri(standIn._app.Urls.First().TrimEnd('/') + "/");
        return standIn;
    }

    /// <summary>An HttpClient whose requests to TikTok's hosts reach this stand-in.</summary>
    public HttpClient CreateHttpClient() => new(new TikTokHostRedirectHandler(BaseAddress));

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    private async Task<IResult> CreateRelayRequestAsync(HttpRequest request)
    {
        using var body = await JsonDocument.ParseAsync(request.Body);
        var relay = new RelayRequest
        {
            State = NewId(),
            PollToken = NewId(),
            Source = body.RootElement.TryGetProperty("source", out var source) ? source.GetString() ?? "" : "",
            CallbackUrl = new Uri(BaseAddress, "api/tiktok/oauth-callback").ToString(),
            ExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(10)
        };
        _relay[relay.State] = relay;
        return Results.Json(new { state = relay.State, pollToken = relay.PollToken, callbackUrl = relay.CallbackUrl, expiresAtUtc = relay.ExpiresAtUtc });
    }

    private IResult RelayCallback(HttpRequest request)
    {
        if (!_relay.TryGetValue(request.Query["state"].ToString(), out var relay))
            return Results.NotFound("Unknown OAuth request.");

        lock (relay)
        {
            if (!string.IsNullOrEmpty(request.Query["error"]))
            {
                relay.Status = "Failed";
                relay.ErrorDescription = $"{request.Query["error"]}: {request.Query["error_description"]}";
            }
            else
            {
                relay.Status = "Succeeded";
                relay.AuthorizationCode = request.Query["code"];
            }
        }

        return Results.Text("Rentator received the TikTok answer. Return to the desktop app.");
    }

    private async Task<IResult> PollRelayAsync(string state, string action, HttpRequest request)
    {
        using var body = await JsonDocument.ParseAsync(request.Body);
        if (!_relay.TryGetValue(state, out var relay) || action is not ("status" or "consume"))
            return Results.NotFound();
        if (!body.RootElement.TryGetProperty("pollToken", out var pollToken) || pollToken.GetString() != relay.PollToken)
            return Results.StatusCode(StatusCodes.Status403Forbidden);

        lock (relay)
        {
            if (relay.Status == "Pending" && relay.ExpiresAtUtc <= DateTimeOffset.UtcNow)
                relay.Status = "Expired";
            if (action == "consume" && relay.Status == "Succeeded")
            {
                // The code is handed out once; later polls see Delivered.
                relay.Status = "Delivered";
                return Results.Json(new { status = "Succeeded", authorizationCode = relay.AuthorizationCode });
            }

            return Results.Json(new { status = relay.Status, errorDescription = relay.ErrorDescription });
        }
    }

    private IResult Authorize(HttpRequest request)
    {
        var query = request.Query;
        var redirectUri = query["redirect_uri"].ToString();
        if (query["client_key"] != ClientKey || query["response_type"] != "code" || redirectUri.Length == 0 || query["scope"].ToString().Length == 0)
            return Results.BadRequest("Invalid client_key, response_type, scope or redirect_uri.");

        var state = Uri.EscapeDataString(query["state"].ToString());
        if (DenyConsent)
            return Results.Redirect($"{redirectUri}?error=access_denied&error_description={Uri.EscapeDataString("The user denied the request.")}&state={state}");

        var code = NewId();
        _codes[code] = (redirectUri, query["scope"].ToString());
        return Results.Redirect($"{redirectUri}?code={Uri.EscapeDataString(code)}&scopes={Uri.EscapeDataString(query["scope"].ToString())}&state={state}");
    }

    private async Task<IResult> TokenAsync(HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        if (form["client_key"] != ClientKey || form["client_secret"] != ClientSecret)
            return TokenError(StatusCodes.Status401Unauthorized, "invalid_client", "Client key or secret is wrong.");

        string scope;
        switch (form["grant_type"].ToString())
        {
            case "authorization_code":
                var code = form["code"].ToString();
                if (!_codes.TryRemove(code, out var issued) || issued.RedirectUri != form["redirect_uri"])
                    return TokenError(StatusCodes.Status400BadRequest, "invalid_grant", "Authorization code is invalid, used or for another redirect_uri.");
                ExchangedCodes.Enqueue(code);
                scope = issued.Scope;
                break;
            case "refresh_token":
                if (!_refreshTokens.TryRemove(form["refresh_token"].ToString(), out var refreshedScope))
                    return TokenError(StatusCodes.Status400BadRequest, "invalid_grant", "Refresh token is invalid.");
                scope = refreshedScope;
                break;
            default:
                return TokenError(StatusCodes.Status400BadRequest, "unsupported_grant_type", "Unknown grant_type.");
        }

        var accessToken = "act." + NewId();
        var refreshToken = "rft." + NewId();
        _accessTokens[accessToken] = scope;
        _refreshTokens[refreshToken] = scope;
        LastIssuedAccessToken = accessToken;
        return Results.Json(new
        {
            access_token = accessToken,
            expires_in = 86400,
            open_id = OpenId,
            refresh_expires_in = 31536000,
            refresh_token = refreshToken,
            scope,
            token_type = "Bearer"
        });
    }

    private async Task<IResult> RevokeAsync(HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        if (form["client_key"] != ClientKey || form["client_secret"] != ClientSecret)
            return TokenError(StatusCodes.Status401Unauthorized, "invalid_client", "Client key or secret is wrong.");

        var token = form["token"].ToString();
        if (_accessTokens.TryRemove(token, out _))
            RevokedTokens.Enqueue(token);
        return Results.Json(new { });
    }

    private async Task<IResult> InitUploadAsync(HttpRequest request)
    {
        if (Authorized(request) is { } denied)
            return denied;

        using var body = await JsonDocument.ParseAsync(request.Body);
        if (!body.RootElement.TryGetProperty("source_info", out var info)
            || info.GetProperty("source").GetString() != "FILE_UPLOAD")
            return ApiError(StatusCodes.Status400BadRequest, "invalid_params", "source_info with source FILE_UPLOAD is required.");

        var videoSize = info.GetProperty("video_size").GetInt64();
        var chunkSize = info.GetProperty("chunk_size").GetInt64();
        var chunkCount = info.GetProperty("total_chunk_count").GetInt32();
        // Whole-file uploads send one chunk of the video's size; otherwise chunks are 5-64 MB and
        // the count rounds down, the last chunk carrying the remainder.
        var valid = videoSize > 0 && (chunkCount == 1
            ? chunkSize == videoSize
            : chunkSize is >= MinimumChunkSize and <= MaximumChunkSize && chunkCount == videoSize / chunkSize && chunkCount <= 1000);
        if (!valid)
            return ApiError(StatusCodes.Status400BadRequest, "invalid_params", "video_size, chunk_size and total_chunk_count do not agree.");

        var upload = new UploadSession { PublishId = "v_inbox_file~v2." + NewId(), VideoSize = videoSize, ChunkSize = chunkSize, TotalChunkCount = chunkCount, Data = new byte[videoSize] };
        _uploads[upload.PublishId] = upload;
        var uploadUrl = new Uri(BaseAddress, "upload/" + Uri.EscapeDataString(upload.PublishId)).ToString();
        return Results.Json(new { data = new { publish_id = upload.PublishId, upload_url = uploadUrl }, error = Ok() });
    }

    private async Task<IResult> PutChunkAsync(string publishId, HttpRequest request)
    {
        if (!_uploads.TryGetValue(publishId, out var upload))
            return Results.NotFound();

        using var received = new MemoryStream();
        await request.Body.CopyToAsync(received);
        lock (upload)
        {
            upload.PutAttempts++;
            if (FailNextUploadPuts > 0)
            {
                FailNextUploadPuts--;
                return ApiError(UploadFailureStatus, "upload_failed", "The stand-in was told to fail this chunk.");
            }

            if (request.ContentType != "video/mp4"
                || !ContentRangeHeaderValue.TryParse(request.Headers.ContentRange, out var range)
                || range is not { Unit: "bytes", From: { } from, To: { } to, Length: { } total }
                || total != upload.VideoSize || from != upload.ReceivedBytes || to - from + 1 != received.Length || to >= total)
                return Results.StatusCode(StatusCodes.Status416RangeNotSatisfiable);

            received.ToArray().CopyTo(upload.Data, from);
            upload.ReceivedBytes = to + 1;
            upload.ContentRanges.Add(request.Headers.ContentRange.ToString());
            return Results.StatusCode(upload.ReceivedBytes == upload.VideoSize ? StatusCodes.Status201Created : StatusCodes.Status206PartialContent);
        }
    }

    private async Task<IResult> FetchStatusAsync(HttpRequest request)
    {
        if (Authorized(request) is { } denied)
            return denied;

        using var body = await JsonDocument.ParseAsync(request.Body);
        if (!body.RootElement.TryGetProperty("publish_id", out var publishId) || !_uploads.TryGetValue(publishId.GetString() ?? "", out var upload))
            return ApiError(StatusCodes.Status400BadRequest, "invalid_publish_id", "Unknown publish_id.");

        // Only PROCESSING_UPLOAD and SEND_TO_USER_INBOX are ever reported here, chosen by whether
        // every byte has arrived; TikTok can also report FAILED for a post.
        var status = upload.ReceivedBytes == upload.VideoSize ? "SEND_TO_USER_INBOX" : "PROCESSING_UPLOAD";
        return Results.Json(new { data = new { status, uploaded_bytes = upload.ReceivedBytes }, error = Ok() });
    }

    private IResult? Authorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !_accessTokens.TryGetValue(header["Bearer ".Length..], out var scope))
            return ApiError(StatusCodes.Status401Unauthorized, "access_token_invalid", "The access token is invalid or revoked.");
        return scope.Split(',').Contains("video.upload")
            ? null
            : ApiError(StatusCodes.Status403Forbidden, "scope_not_authorized", "The token lacks the video.upload scope.");
    }

    private static object Ok() => new { code = "ok", message = "", log_id = NewId() };

    private static IResult ApiError(int status, string code, string message)
        => Results.Json(new { error = new { code, message, log_id = NewId() } }, statusCode: status);

    private static IResult TokenError(int status, string error, string description)
        => Results.Json(new { error, error_description = description, log_id = NewId() }, statusCode: status);

    private static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    public sealed class RelayRequest
    {
        public required string State { get; init; }
        public required string PollToken { get; init; }
        public required string Source { get; init; }
        public required string CallbackUrl { get; init; }
        public DateTimeOffset ExpiresAtUtc { get; set; }
        public string Status { get; set; } = "Pending";
        public string? AuthorizationCode { get; set; }
        public string? ErrorDescription { get; set; }
    }

    public sealed class UploadSession
    {
        public required string PublishId { get; init; }
        public long VideoSize { get; init; }
        public long ChunkSize { get; init; }
        public int TotalChunkCount { get; init; }
        public required byte[] Data { get; init; }
        public long ReceivedBytes { get; set; }
        public int PutAttempts { get; set; }
        public List<string> ContentRanges { get; } = [];
    }
}
