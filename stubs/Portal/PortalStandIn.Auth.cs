// Stand-in for the Rentator portal: device sign-in and sessions. The desktop starts a sign-in
// request and opens its verification page; the person approves it there with their e-mail (a form
// post, as from a browser); the desktop polls the request's status and exchanges it for a session.
// Access tokens expire after AccessTokenLifetime; refresh tokens rotate on every refresh; revoking
// a refresh token ends its session and every access token issued to it.
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Rentator.Portal.StandIn;

public sealed partial class PortalStandIn
{
    private readonly Dictionary<string, SignInRequest> _signInRequests = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Session> _sessionsByRefreshToken = new(StringComparer.Ordinal);
    private readonly Dictionary<string, AccessGrant> _accessTokens = new(StringComparer.Ordinal);

    /// <summary>
    /// Portal side: forgets every access token issued so far, as when the portal's signing key
    /// changes. Refresh tokens stay valid.
    /// </summary>
    public void RevokeAccessTokens()
    {
        lock (_gate)
            _accessTokens.Clear();
    }

    private void MapAuth(WebApplication app)
    {
        app.MapPost("/api/desktop/auth/start", async context =>
        {
            var body = await ReadBodyAsync(context);
            SignInRequest request;
            lock (_gate)
            {
                request = new SignInRequest(NewToken()[..16], NewToken(), Text(body, "deviceName") ?? "Desktop",
                    Text(body, "desktopReturnUrl"), DateTimeOffset.UtcNow + SignInRequestLifetime);
                _signInRequests[request.Id] = request;
            }

            var verificationUrl = $"{context.Request.Scheme}://{context.Request.Host}/desktop/sign-in/{request.Id}";
            await Json(new { requestId = request.Id, requestToken = request.Token, verificationUrl, expiresAtUtc = request.ExpiresAtUtc })
                .ExecuteAsync(context);
        });

        // The verification page the desktop opens in the browser, and its approval form.
        app.MapGet("/desktop/sign-in/{id}", (string id) =>
        {
            lock (_gate)
            {
                if (!_signInRequests.TryGetValue(id, out var request))
                    return Results.NotFound();
                var device = WebUtility.HtmlEncode(request.DeviceName);
                return Results.Content(
                    $"<!doctype html><title>Rentator sign-in</title><form method=post><p>Sign in {device}</p>" +
                    "<input name=email type=email required><input name=displayName><button>Approve</button></form>",
                    "text/html");
            }
        });
        app.MapPost("/desktop/sign-in/{id}", async (string id, HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync(context.RequestAborted);
            string email = form["email"].ToString().Trim();
            if (email.Length == 0 || !email.Contains('@'))
                return Error(StatusCodes.Status400BadRequest, "An e-mail address is required.");
            lock (_gate)
            {
                if (!_signInRequests.TryGetValue(id, out var request))
                    return Results.NotFound();
                if (request.CurrentStatus != "Pending")
                    return Error(StatusCodes.Status409Conflict, $"This sign-in request is {request.CurrentStatus.ToLowerInvariant()}.");
                GetOrCreateAccount(email, form["displayName"].ToString().Trim());
                request.Email = email;
                request.ApprovedAtUtc = DateTimeOffset.UtcNow;
                return Results.Content("<!doctype html><p>Approved. You can return to Rentator.</p>", "text/html");
            }
        });

        app.MapPost("/api/desktop/auth/requests/{id}/status", async (string id, HttpContext context) =>
        {
            var body = await ReadBodyAsync(context);
            lock (_gate)
            {
                if (!_signInRequests.TryGetValue(id, out var request) || request.Token != Text(body, "requestToken"))
                    return Error(StatusCodes.Status404NotFound, "Sign-in request not found.");
                return Json(new
                {
                    requestId = request.Id,
                    status = request.CurrentStatus,
                    deviceName = request.DeviceName,
                    expiresAtUtc = request.ExpiresAtUtc,
                    approvedAtUtc = request.ApprovedAtUtc,
                    consumedAtUtc = request.ConsumedAtUtc,
                    desktopReturnUrl = request.ReturnUrl,
                });
            }
        });

        app.MapPost("/api/desktop/auth/exchange", async context =>
        {
            var body = await ReadBodyAsync(context);
            IResult result;
            lock (_gate)
            {
                if (!_signInRequests.TryGetValue(Text(body, "requestId") ?? "", out var request) || request.Token != Text(body, "requestToken"))
                    result = Error(StatusCodes.Status404NotFound, "Sign-in request not found.");
                else if (request.CurrentStatus != "Approved")
                    result = Error(StatusCodes.Status409Conflict, $"This sign-in request is {request.CurrentStatus.ToLowerInvariant()}.");
                else
                {
                    request.ConsumedAtUtc = DateTimeOffset.UtcNow;
                    result = Json(IssueSession(new Session(_accounts[request.Email!], DateTimeOffset.UtcNow + RefreshTokenLifetime)));
                }
            }

            await result.ExecuteAsync(context);
        });

        app.MapPost("/api/desktop/auth/refresh", async context =>
        {
            var body = await ReadBodyAsync(context);
            IResult result;
            lock (_gate)
            {
                var refreshToken = Text(body, "refreshToken") ?? "";
                if (!_sessionsByRefreshToken.TryGetValue(refreshToken, out var session) || session.RefreshExpiresAtUtc <= DateTimeOffset.UtcNow)
                    result = Error(StatusCodes.Status401Unauthorized, "The refresh token is not valid.");
                else
                {
                    // Rotation: the old refresh token is spent; access tokens already issued stay
                    // valid until they expire.
                    _sessionsByRefreshToken.Remove(refreshToken);
                    result = Json(IssueSession(session));
                }
            }

            await result.ExecuteAsync(context);
        });

        app.MapPost("/api/desktop/auth/revoke", async context =>
        {
            var body = await ReadBodyAsync(context);
            lock (_gate)
            {
                if (_sessionsByRefreshToken.Remove(Text(body, "refreshToken") ?? "", out var session))
                {
                    foreach (var token in _accessTokens.Where(pair => pair.Value.Session == session).Select(pair => pair.Key).ToList())
                        _accessTokens.Remove(token);
                }
            }

            context.Response.StatusCode = StatusCodes.Status204NoContent;
        });

        app.MapGet("/api/desktop/auth/me", (HttpContext context) =>
        {
            lock (_gate)
            {
                return Authenticate(context) is { } account
                    ? Json(new { user = account.ToJson() })
                    : Error(StatusCodes.Status401Unauthorized, "The access token is not valid.");
            }
        });
    }

    /// <summary>Gives the session a new refresh token and a new access token. Call under the gate.</summary>
    private object IssueSession(Session session)
    {
        session.RefreshToken = NewToken();
        _sessionsByRefreshToken[session.RefreshToken] = session;
        var accessToken = NewToken();
        var accessExpiresAtUtc = DateTimeOffset.UtcNow + AccessTokenLifetime;
        _accessTokens[accessToken] = new AccessGrant(session, accessExpiresAtUtc);
        return new
        {
            accessToken,
            accessTokenExpiresAtUtc = accessExpiresAtUtc,
            refreshToken = session.RefreshToken,
            refreshTokenExpiresAtUtc = session.RefreshExpiresAtUtc,
            user = session.Account.ToJson(),
        };
    }

    /// <summary>The account of the request's bearer token, or null when it is missing, unknown or expired. Call under the gate.</summary>
    private Account? Authenticate(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
            return null;
        return _accessTokens.TryGetValue(header["Bearer ".Length..].Trim(), out var grant) && grant.ExpiresAtUtc > DateTimeOffset.UtcNow
            ? grant.Session.Account
            : null;
    }

    private sealed class SignInRequest(string id, string token, string deviceName, string? returnUrl, DateTimeOffset expiresAtUtc)
    {
        public string Id { get; } = id;
        public string Token { get; } = token;
        public string DeviceName { get; } = deviceName;
        public string? ReturnUrl { get; } = returnUrl;
        public DateTimeOffset ExpiresAtUtc { get; } = expiresAtUtc;
        public string? Email { get; set; }
        public DateTimeOffset? ApprovedAtUtc { get; set; }
        public DateTimeOffset? ConsumedAtUtc { get; set; }

        public string CurrentStatus =>
            ConsumedAtUtc is not null ? "Consumed"
            : ApprovedAtUtc is not null ? "Approved"
            : DateTimeOffset.UtcNow >= ExpiresAtUtc ? "Expired"
            : "Pending";
    }

    private sealed class Session(Account account, DateTimeOffset refreshExpiresAtUtc)
    {
        public Account Account { get; } = account;
        public DateTimeOffset RefreshExpiresAtUtc { get; } = refreshExpiresAtUtc;
        public string RefreshToken { get; set; } = "";
    }

    private sealed record AccessGrant(Session Session, DateTimeOffset ExpiresAtUtc);
}
