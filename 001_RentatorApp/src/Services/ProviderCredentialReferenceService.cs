using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Rentator.Core.Studio;

namespace Rentator.App.Services;

/// <summary>
/// Keeps provider API keys typed in Settings out of the preferences file: the keys live in one
/// file protected for the current Windows account (DPAPI, like DesktopSessionStore), and the
/// preferences only record where a provider's credential comes from (HasLocalCredential,
/// HasCredentialReference, LastTestResult). Exported key files are protected the same way, so they
/// can be imported back only under the same Windows account.
/// </summary>
public sealed class ProviderCredentialReferenceService
{
    // Entropy bound to this application, as in DesktopSessionStore; changing it makes every stored
    // key and exported key file unreadable.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Rentator.Desktop.ProviderCredentials.v1");

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _storePath;

    public ProviderCredentialReferenceService(string appDataRoot)
    {
        _storePath = Path.Combine(appDataRoot, "Secrets", "provider-credentials.bin");
    }

    /// <summary>
    /// Stores the key for the provider (adding the provider to the preferences when it is new) and
    /// clears the typed value. A blank key stores nothing and says so in LastTestResult.
    /// </summary>
    public async Task SaveLocalCredentialAsync(AppPreferences preferences, string providerId, string credentialValue)
    {
        var provider = FindOrAddProvider(preferences, providerId);
        if (string.IsNullOrWhiteSpace(credentialValue))
        {
            provider.LastTestResult = "Enter an API key before saving.";
            return;
        }

        var store = await ReadStoreAsync();
        store[providerId] = credentialValue.Trim();
        await WriteStoreAsync(store);
        provider.HasLocalCredential = true;
        provider.HasCredentialReference = true;
        provider.PendingCredentialValue = "";
        provider.LastTestResult = "Local protected API key saved.";
    }

    /// <summary>
    /// Checks that the provider's credential can be found where its preferences say (portal, the
    /// protected local key, or the environment variable) and records the outcome.
    /// </summary>
    public string TestCredentialReference(ProviderPreference provider)
    {
        bool available;
        string result;
        if (provider.HasPortalCredential)
        {
            available = true;
            result = "Credential managed by Rentator Portal.";
        }
        else if (provider.HasLocalCredential)
        {
            string? key;
            try
            {
                key = ReadStoreAsync().GetAwaiter().GetResult().GetValueOrDefault(provider.ProviderId);
            }
            catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException or JsonException)
            {
                key = null;
            }

            available = !string.IsNullOrWhiteSpace(key);
            provider.HasLocalCredential = available;
            result = available
                ? "Local protected API key is available."
                : "The local API key could not be read; save it again.";
        }
        else if (!string.IsNullOrWhiteSpace(provider.CredentialEnvironmentVariable))
        {
            available = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(provider.CredentialEnvironmentVariable));
            result = available
                ? $"Environment variable {provider.CredentialEnvironmentVariable} is set."
                : $"Environment variable {provider.CredentialEnvironmentVariable} is not set.";
        }
        else
        {
            available = false;
            result = "No credential configured.";
        }

        provider.HasCredentialReference = available;
        provider.LastTestResult = result;
        provider.LastTestedAt = DateTimeOffset.UtcNow;
        return result;
    }

    /// <summary>Deletes the provider's local key; a portal credential stays in force.</summary>
    public async Task RemoveCredentialReferenceAsync(ProviderPreference provider)
    {
        if (File.Exists(_storePath))
        {
            var store = await ReadStoreAsync();
            if (store.Remove(provider.ProviderId))
            {
                await WriteStoreAsync(store);
            }
        }

        provider.HasLocalCredential = false;
        provider.HasCredentialReference = provider.HasPortalCredential;
        provider.PendingCredentialValue = "";
        provider.LastTestResult = "Local API key removed.";
    }

    /// <summary>
    /// Writes every local key of a provider listed in the preferences to a key file, each key
    /// protected for the current Windows account. Returns how many keys were written.
    /// </summary>
    public async Task<int> ExportCredentialsAsync(AppPreferences preferences, string path)
    {
        var store = await ReadStoreAsync();
        var entries = preferences.Providers
            .Where(provider => store.ContainsKey(provider.ProviderId))
            .Select(provider => new ExportedCredential(
                provider.ProviderId,
                Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(store[provider.ProviderId]), Entropy, DataProtectionScope.CurrentUser))))
            .ToList();
        var file = new ExportedCredentialFile("rentator-provider-credentials", 1, DateTimeOffset.UtcNow, entries);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await File.WriteAllBytesAsync(path, JsonSerializer.SerializeToUtf8Bytes(file, JsonOptions));
        return entries.Count;
    }

    /// <summary>
    /// Reads a key file written by ExportCredentialsAsync and stores its keys locally, adding
    /// providers the preferences do not list yet. Returns how many keys were imported.
    /// </summary>
    public async Task<int> ImportCredentialsAsync(AppPreferences preferences, string path)
    {
        var file = JsonSerializer.Deserialize<ExportedCredentialFile>(await File.ReadAllBytesAsync(path), JsonOptions);
        if (file?.Format != "rentator-provider-credentials")
        {
            throw new JsonException("The file is not a Rentator provider key file.");
        }

        var store = await ReadStoreAsync();
        var imported = 0;
        foreach (var entry in file.Providers.Where(entry => !string.IsNullOrWhiteSpace(entry.ProviderId)))
        {
            var key = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(entry.ProtectedKey), Entropy, DataProtectionScope.CurrentUser));
            store[entry.ProviderId] = key;
            var provider = FindOrAddProvider(preferences, entry.ProviderId);
            provider.HasLocalCredential = true;
            provider.HasCredentialReference = true;
            provider.LastTestResult = "Local protected API key imported.";
            imported++;
        }

        if (imported > 0)
        {
            await WriteStoreAsync(store);
        }

        return imported;
    }

    private static ProviderPreference FindOrAddProvider(AppPreferences preferences, string providerId)
    {
        var provider = preferences.Providers.FirstOrDefault(item => item.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase));
        if (provider is null)
        {
            provider = new ProviderPreference { ProviderId = providerId, IsEnabled = true };
            preferences.Providers.Add(provider);
        }

        return provider;
    }

    public async Task<Dictionary<string, string>> ReadStoreAsync()
    {
        if (!File.Exists(_storePath))
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var plaintext = ProtectedData.Unprotect(await File.ReadAllBytesAsync(_storePath).ConfigureAwait(false), Entropy, DataProtectionScope.CurrentUser);
        return new Dictionary<string, string>(
            JsonSerializer.Deserialize<Dictionary<string, string>>(plaintext, JsonOptions) ?? [],
            StringComparer.OrdinalIgnoreCase);
    }

    private async Task WriteStoreAsync(Dictionary<string, string> store)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
        var ciphertext = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(store, JsonOptions), Entropy, DataProtectionScope.CurrentUser);
        await File.WriteAllBytesAsync(_storePath, ciphertext);
    }

    private sealed record ExportedCredentialFile(
        string Format,
        int Version,
        DateTimeOffset ExportedAtUtc,
        IReadOnlyList<ExportedCredential> Providers);

    private sealed record ExportedCredential(string ProviderId, string ProtectedKey);
}
