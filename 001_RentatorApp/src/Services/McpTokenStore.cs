using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Rentator.App.Services;

/// <summary>One token as the connection window lists it: never the token itself.</summary>
public sealed record McpTokenRecord(string Label, DateTimeOffset CreatedAt, DateTimeOffset? LastUsedAt);

/// <summary>
/// The bearer tokens of the local MCP server, kept in Mcp/tokens.json under the app data root as
/// SHA-256 hashes: a token is shown once, when it is created, and can't be read back.
/// </summary>
public sealed class McpTokenStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private List<Entry>? _entries;

    public McpTokenStore(string? appDataRoot = null)
    {
        var root = appDataRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rentator", "Studio");
        _path = Path.Combine(root, "Mcp", "tokens.json");
    }

    /// <summary>Makes a new random token, stores its hash under the label and returns the token.</summary>
    public async Task<string> CreateAsync(string label)
    {
        var token = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        await _gate.WaitAsync();
        try
        {
            var entries = await LoadAsync();
            entries.Add(new Entry { Label = label, Hash = Convert.ToHexString(Hash(token)), CreatedAt = DateTimeOffset.UtcNow });
            await SaveAsync(entries);
        }
        finally { _gate.Release(); }
        return token;
    }

    public async Task<IReadOnlyList<McpTokenRecord>> ListAsync()
    {
        await _gate.WaitAsync();
        try { return (await LoadAsync()).Select(entry => new McpTokenRecord(entry.Label, entry.CreatedAt, entry.LastUsedAt)).ToList(); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// True when the token's hash matches a stored one (compared in constant time); that record's
    /// last use is then set to now and saved.
    /// </summary>
    public async Task<bool> VerifyAsync(string token)
    {
        var hash = Hash(token);
        await _gate.WaitAsync();
        try
        {
            var entries = await LoadAsync();
            var match = entries.FirstOrDefault(entry => CryptographicOperations.FixedTimeEquals(Convert.FromHexString(entry.Hash), hash));
            if (match is null) return false;
            match.LastUsedAt = DateTimeOffset.UtcNow;
            await SaveAsync(entries);
            return true;
        }
        finally { _gate.Release(); }
    }

    private static byte[] Hash(string token) => SHA256.HashData(Encoding.UTF8.GetBytes(token));

    private async Task<List<Entry>> LoadAsync()
    {
        if (_entries is null)
        {
            if (File.Exists(_path))
            {
                await using var stream = File.OpenRead(_path);
                _entries = await JsonSerializer.DeserializeAsync<List<Entry>>(stream, Json) ?? [];
            }
            else
            {
                _entries = [];
            }
        }
        return _entries;
    }

    private async Task SaveAsync(List<Entry> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(entries, Json));
    }

    private sealed class Entry
    {
        public string Label { get; set; } = "";
        public string Hash { get; set; } = "";
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset? LastUsedAt { get; set; }
    }
}
