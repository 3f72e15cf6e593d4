using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Rentator.App.Modeling;
using Rentator.Modeling;

namespace Rentator.App.Services;

/// <summary>
/// The local MCP server: streamable HTTP on the loopback address at a port the system picks, with
/// the Rentator editor tools (through <see cref="McpDesktopBridge"/>) and the 3D modeling tools
/// (on the given ModelingService). Every request must carry a bearer token of <see cref="Tokens"/>.
/// </summary>
public sealed class McpLocalServer(McpTokenStore tokens, ModelingService modeling) : IAsyncDisposable
{
    private WebApplication? _app;

    public McpTokenStore Tokens { get; } = tokens;

    /// <summary>The MCP endpoint, for example http://127.0.0.1:port/mcp; null until started.</summary>
    public string? EndpointUrl { get; private set; }

    public async Task StartAsync()
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Production" });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 0));
        builder.Services.AddSingleton(new McpDesktopBridge());
        builder.Services.AddSingleton(modeling);
        builder.Services.AddMcpServer()
            .WithHttpTransport()
            .WithTools<RentatorMcpTools>()
            .WithTools<ModelingMcpTools>();
        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            // The token check records the token's last use.
            var authorization = context.Request.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                || !await Tokens.VerifyAsync(authorization["Bearer ".Length..].Trim()))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                context.Response.Headers.WWWAuthenticate = "Bearer";
                return;
            }
            await next(context);
        });
        app.MapMcp("/mcp");
        await app.StartAsync();
        _app = app;
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        EndpointUrl = address.TrimEnd('/') + "/mcp";
    }

    public async Task StopAsync()
    {
        if (_app is not { } app) return;
        _app = null;
        EndpointUrl = null;
        await app.StopAsync();
        await app.DisposeAsync();
    }

    public ValueTask DisposeAsync() => new(StopAsync());
}
