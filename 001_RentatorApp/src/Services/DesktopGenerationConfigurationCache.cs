using System.Text.Json;

namespace Rentator.App.Services;

/// <summary>
/// Keeps the last generation configuration fetched from the portal, so model choices still work
/// offline. The configuration holds model names and prices, no secrets, so it is plain JSON under
/// the app data root.
/// </summary>
public sealed class DesktopGenerationConfigurationCache
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _cachePath;

    public DesktopGenerationConfigurationCache(string appDataRoot)
    {
        _cachePath = Path.Combine(appDataRoot, "Cache", "generation-configuration.json");
    }

    /// <summary>
    /// Null when nothing was saved or the file cannot be read or parsed; callers treat all of
    /// these as "no cached configuration".
    /// </summary>
    public DesktopGenerationConfigurationResponse? Load()
    {
        if (!File.Exists(_cachePath))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<DesktopGenerationConfigurationResponse>(File.ReadAllBytes(_cachePath), JsonOptions);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Save(DesktopGenerationConfigurationResponse configuration)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
        File.WriteAllBytes(_cachePath, JsonSerializer.SerializeToUtf8Bytes(configuration, JsonOptions));
    }
}
