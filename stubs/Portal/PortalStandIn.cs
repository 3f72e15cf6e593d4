// Stand-in for the Rentator portal, the sign-in, billing and generation-job server that the
// desktop App talks to (DesktopPortalAuthService) and that can't be had here. This file hosts it on
// the loopback address at a free port and holds its state in memory; the other PortalStandIn.*.cs
// files answer the desktop API from what each call sends. The methods marked "portal side" stand for
// what the portal's own web pages and administrators do (configure providers, grant credits, queue
// jobs); tests call them. Credits start at zero, so reservations are refused for lack of credit
// until a test grants some.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Rentator.Portal.StandIn;

public sealed partial class PortalStandIn : IAsyncDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly object _gate = new();
    private readonly WebApplication _app;
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);

    private PortalStandIn(WebApplication app)
    {
        _app = app;
    }

    /// <summary>The portal's address, ending in a slash, to hand the desktop client.</summary>
    public Uri BaseUri { get; private set; } = null!;

    /// <summary>How long an access token is accepted; the desktop refreshes in its last minute.</summary>
    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromMinutes(15);

    public TimeSpan RefreshTokenLifetime { get; set; } = TimeSpan.FromDays(30);

    /// <summary>How long a device sign-in request waits for approval in the browser.</summary>
    public TimeSpan SignInRequestLifetime { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>How long a claimed job stays leased to its node.</summary>
    public TimeSpan LeaseLifetime { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Starts the portal on the loopback address at a port the system picks.</summary>
    public static async Task<PortalStandIn> StartAsync()
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Production" });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 0));
        var app = builder.Build();
        var portal = new PortalStandIn(app);
        portal.MapAuth(app);
        portal.MapCredits(app);
        portal.MapGeneration(app);
        await app.StartAsync().ConfigureAwait(false);
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        portal.BaseUri = new Uri(address.TrimEnd('/') + "/");
        return portal;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }

    private Account GetOrCreateAccount(string email, string? displayName = null)
    {
        if (!_accounts.TryGetValue(email, out var account))
        {
            account = new Account(email) { DisplayName = string.IsNullOrWhiteSpace(displayName) ? email.Split('@')[0] : displayName };
            _accounts[email] = account;
        }

        return account;
    }

    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        .Replace('+', '-').Replace('/', '_').TrimEnd('=');

    private static async Task<JsonObject> ReadBodyAsync(HttpContext context)
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<JsonObject>(context.Request.Body, JsonOptions, context.RequestAborted)
                .ConfigureAwait(false) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static IResult Json(object value, int statusCode = StatusCodes.Status200OK) =>
        Results.Json(value, JsonOptions, statusCode: statusCode);

    private static IResult Error(int statusCode, string message) =>
        Results.Json(new { message, status = ReasonPhrases(statusCode) }, JsonOptions, statusCode: statusCode);

    private static string ReasonPhrases(int statusCode) => Microsoft.AspNetCore.WebUtilities.ReasonPhrases.GetReasonPhrase(statusCode);

    private static string? Text(JsonObject body, string name) => body[name]?.GetValueKind() == JsonValueKind.String
        ? body[name]!.GetValue<string>()
        : null;

    private sealed class Account(string email)
    {
        public string Email { get; } = email;
        public string DisplayName { get; set; } = "";
        public string Role { get; set; } = "User";
        public int BalanceCredits { get; set; }
        public DateTimeOffset CreditsUpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

        public object ToJson() => new { email = Email, displayName = DisplayName, role = Role };
    }
}
