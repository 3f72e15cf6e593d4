/*
 * Creates a token through one McpTokenStore and checks, through fresh stores on the same root,
 * what Mcp/tokens.json holds and when a use is recorded.
 */
using Rentator.App.Services;

namespace Rentator.App.Tests.Services;

public sealed class McpTokenStoreTests
{
    [Fact]
    public async Task Create_ShowsTheTokenOnce_AndVerifyRecordsItsUse()
    {
        var root = Directory.CreateTempSubdirectory("rentator-mcp-").FullName;
        var token = await new McpTokenStore(root).CreateAsync("Claude");

        // A second store reads the file back: it holds the label and a hash, not the token.
        var store = new McpTokenStore(root);
        var record = Assert.Single(await store.ListAsync());
        Assert.Equal("Claude", record.Label);
        Assert.Null(record.LastUsedAt);
        Assert.DoesNotContain(token, File.ReadAllText(Path.Combine(root, "Mcp", "tokens.json")));

        Assert.False(await store.VerifyAsync(token + "x"));
        Assert.Null(Assert.Single(await store.ListAsync()).LastUsedAt);
        // A failed check leaves LastUsedAt null; a successful one is written to disk, since a new
        // store on the same root reads it back no earlier than CreatedAt.
        Assert.True(await store.VerifyAsync(token));
        var used = Assert.Single(await new McpTokenStore(root).ListAsync()).LastUsedAt;
        Assert.True(used >= record.CreatedAt);
        Directory.Delete(root, true);
    }
}
