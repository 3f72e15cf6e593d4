/*
 * Starts the local MCP server on a temporary root, which the token store and the modeling service
 * share, and drives it with a real MCP client over streamable HTTP. ConnectAsync builds a client
 * with an optional bearer token, and CallAsync runs one tool and returns its JSON reply. The test
 * must start the server and create a token before connecting. It stops the server before it
 * deletes the folder.
 */
using System.Net;
using System.Text.Json.Nodes;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Rentator.App.Services;
using Rentator.Modeling;

namespace Rentator.App.Tests.Services;

/// <summary>
/// The local MCP server through an MCP client over streamable HTTP. The editor tools need the WPF
/// main window and are only listed here; the modeling tools run on a real ModelingService.
/// </summary>
public sealed class McpLocalServerTests
{
    /// <summary>
    /// With no token, no Authorization header is sent at all, which gives the unauthenticated case;
    /// EndpointUrl is null once the server is stopped, so it is read only while the server runs.
    /// </summary>
    private static Task<McpClient> ConnectAsync(McpLocalServer server, string? token) => McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
    {
        Endpoint = new Uri(server.EndpointUrl!),
        TransportMode = HttpTransportMode.StreamableHttp,
        AdditionalHeaders = token is null ? null : new Dictionary<string, string> { ["Authorization"] = $"Bearer {token}" }
    }));

    private static async Task<JsonNode> CallAsync(McpClient client, string tool, Dictionary<string, object?> arguments)
    {
        var result = await client.CallToolAsync(tool, arguments);
        // The reply must be exactly one text block; on an error result that text becomes the
        // assertion message, so a failing tool shows its own reason before any JSON parse is
        // tried.
        var text = Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text;
        Assert.True(result.IsError is not true, text);
        return JsonNode.Parse(text)!;
    }

    [Fact]
    public async Task Client_NeedsAStoredToken_ThenListsAndRunsModelingTools()
    {
        var root = Directory.CreateTempSubdirectory("rentator-mcp-server-").FullName;
        await using var server = new McpLocalServer(new McpTokenStore(root), new ModelingService(root));
        await server.StartAsync();
        Assert.StartsWith("http://127.0.0.1:", server.EndpointUrl);
        var token = await server.Tokens.CreateAsync("Test client");

        // A missing token and the real token with one extra character must both be refused at
        // connect time with 401, and neither may mark the stored token as used.
        foreach (var wrong in new[] { null, token + "x" })
            Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAnyAsync<HttpRequestException>(() => ConnectAsync(server, wrong))).StatusCode);
        Assert.Null(Assert.Single(await server.Tokens.ListAsync()).LastUsedAt);

        await using var client = await ConnectAsync(server, token);
        var tools = (await client.ListToolsAsync()).Select(tool => tool.Name).ToList();
        Assert.Contains("get_export_status", tools);
        Assert.Contains("create_model_document", tools);

        var created = await CallAsync(client, "create_model_document", new() { ["name"] = "Lamp" });
        var read = await CallAsync(client, "get_model_document", new() { ["documentId"] = created["documentId"]!.GetValue<string>() });
        Assert.Equal("Lamp", read["name"]!.GetValue<string>());
        // LastUsedAt is set only after the authenticated connection and tool calls.
        Assert.NotNull(Assert.Single(await server.Tokens.ListAsync()).LastUsedAt);
        await server.StopAsync();
        Assert.Null(server.EndpointUrl);
        Directory.Delete(root, true);
    }
}
