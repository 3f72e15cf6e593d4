using System.Security.Cryptography;
using System.Text;

namespace Rentator.App.Services;

/// <summary>
/// Stores the desktop refresh token, protected for the current Windows account,
/// under the AppData root.
/// </summary>
public sealed class DesktopSessionStore
{
    // Optional DPAPI entropy bound to this application, so other software
    // running under the same Windows account cannot decrypt the stored
    // refresh token merely by calling Unprotect with CurrentUser scope.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Rentator.Desktop.RefreshToken.v1");

    private readonly string _sessionPath;

    public DesktopSessionStore(string appDataRoot)
    {
        _sessionPath = Path.Combine(appDataRoot, "Auth", "desktop-session.bin");
    }

    public string? LoadRefreshToken()
    {
        if (!File.Exists(_sessionPath))
        {
            return null;
        }

        try
        {
            var ciphertext = File.ReadAllBytes(_sessionPath);
            // Entropy must match the bytes used in SaveRefreshToken. Changing the string makes
            // every existing session file undecryptable, which here means a silent sign-out.
            var plaintext = ProtectedData.Unprotect(ciphertext, Entropy, DataProtectionScope.CurrentUser);
            var token = Encoding.UTF8.GetString(plaintext);
            // An empty or whitespace token counts as no session rather than as a valid token.
            return string.IsNullOrWhiteSpace(token) ? null : token;
        }
        catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void SaveRefreshToken(string refreshToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_sessionPath)!);
        var plaintext = Encoding.UTF8.GetBytes(refreshToken);
        var ciphertext = ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser);

        File.WriteAllBytes(_sessionPath, ciphertext);
    }

    /// <summary>
    /// Deletion failures are swallowed, so a file that cannot be deleted may still load on the next
    /// start.
    /// </summary>
    public void Clear()
    {
        try
        {
            if (File.Exists(_sessionPath))
            {
                File.Delete(_sessionPath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
