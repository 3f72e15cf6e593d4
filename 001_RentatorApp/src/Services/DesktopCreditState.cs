/*
 * Defines the records for reserving and finalizing a credit operation, and a cache that keeps
 * provider credentials as DPAPI-encrypted JSON in a file under the AppData root. Save serializes
 * and encrypts the credentials, writes the file and keeps the object in memory. Load decrypts and
 * deserializes the file into the same in-memory field. Secret lookups go through GetProvider,
 * which loads the file on first use, matches providers by id ignoring case, and returns nothing
 * for a missing or disabled provider.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rentator.App.Services;

public sealed record DesktopCreditReservation(
    Guid OperationId,
    string Status,
    int ReservedCredits,
    int BalanceCredits,
    string ProviderId,
    string Operation,
    string Model,
    string UnitKind,
    decimal? Units,
    string Calculation);

public sealed record DesktopCreditFinalizationRequest(
    bool Succeeded,
    int? ActualCredits,
    string ProviderJobId,
    string Description,
    IReadOnlyDictionary<string, string> Metadata,
    int? PromptTokens = null,
    int? CompletionTokens = null);

public sealed record DesktopCreditFinalization(
    Guid OperationId,
    string Status,
    int ReservedCredits,
    int ActualCredits,
    int AdjustmentCredits,
    int BalanceCredits);

/// <summary>
/// Coordinates the desktop provider-credentials cache.
/// Only encrypted ciphertext ever reaches the filesystem; the app reads it under
/// its own Windows account.
/// </summary>
public sealed class DesktopPortalCredentialCache
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching on read; Save and
    /// Load share these options so the file round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _cachePath;
    private DesktopProviderCredentialsResponse? _current;

    public DesktopPortalCredentialCache(string appDataRoot)
    {
        _cachePath = Path.Combine(appDataRoot, "Secrets", "portal-provider-credentials.bin");
    }

    public DesktopProviderCredentialsResponse? Current => _current;

    public DesktopProviderCredentialsResponse? Load()
    {
        if (!File.Exists(_cachePath))
        {
            return null;
        }

        try
        {
            var plaintext = System.Security.Cryptography.ProtectedData.Unprotect(
                File.ReadAllBytes(_cachePath),
                optionalEntropy: null,
                scope: System.Security.Cryptography.DataProtectionScope.CurrentUser);
            _current = JsonSerializer.Deserialize<DesktopProviderCredentialsResponse>(plaintext, JsonOptions);
            return _current;
        }
        catch (Exception exception) when (exception is System.Security.Cryptography.CryptographicException
            or IOException
            or UnauthorizedAccessException
            or JsonException)
        {
            // A file that cannot be read, decrypted or parsed is treated as no cache: the
            // in-memory copy is cleared and null is returned instead of throwing.
            _current = null;
            return null;
        }
    }

    public void Save(DesktopProviderCredentialsResponse credentials)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(credentials, JsonOptions);
        var ciphertext = System.Security.Cryptography.ProtectedData.Protect(
            plaintext,
            optionalEntropy: null,
            scope: System.Security.Cryptography.DataProtectionScope.CurrentUser);

        File.WriteAllBytes(_cachePath, ciphertext);
        // The in-memory copy is set only after the write succeeds, so a failed write leaves the
        // previous state in place.
        _current = credentials;
    }

    public string ResolveSecret(string providerId, string secretKey = "apiKey")
    {
        var provider = GetProvider(providerId);
        if (provider is null || !provider.IsEnabled)
        {
            return string.Empty;
        }

        // A missing key gives an empty string, the same result as a missing or disabled provider,
        // so callers cannot tell these cases apart.
        return provider.Secrets.TryGetValue(secretKey, out var value) ? value : string.Empty;
    }

    public IReadOnlyDictionary<string, string> GetSecrets(string providerId)
    {
        var provider = GetProvider(providerId);
        // Returns a new case-insensitive copy, so callers cannot change the cached secrets; an
        // empty dictionary stands for a missing or disabled provider.
        return provider is null || !provider.IsEnabled
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(provider.Secrets, StringComparer.OrdinalIgnoreCase);
    }

    private DesktopProviderCredential? GetProvider(string providerId)
    {
        // While Load keeps returning null (no file, or a failure), _current stays null and each
        // lookup tries Load again.
        _current ??= Load();
        return _current?.Providers.FirstOrDefault(provider =>
            provider.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase));
    }
}
