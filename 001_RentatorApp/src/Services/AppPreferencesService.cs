using System.Text.Json;
using Rentator.Core.Studio;

namespace Rentator.App.Services;

/// <summary>
/// Keeps the editor's non-secret preferences (preferences.json) and onboarding progress
/// (onboarding.json) under the app data root. Provider keys never pass through here:
/// ProviderPreference.PendingCredentialValue is not serialized.
/// </summary>
public sealed class AppPreferencesService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    // The view model saves without awaiting from several places, so writes to one file are
    // serialized and each goes through a temporary file that replaces the old one.
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    /// <summary>
    /// The root defaults to %LOCALAPPDATA%\Rentator\Studio, the same root as ProjectStorageService.
    /// </summary>
    public AppPreferencesService(string? appDataRoot = null)
    {
        AppDataRoot = appDataRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Rentator",
            "Studio");
    }

    public string AppDataRoot { get; }

    private string PreferencesPath => Path.Combine(AppDataRoot, "preferences.json");

    private string OnboardingPath => Path.Combine(AppDataRoot, "onboarding.json");

    /// <summary>The catalog's defaults (providers, shortcuts, folders under the root) when no preferences were saved yet.</summary>
    public async Task<AppPreferences> LoadPreferencesAsync(CancellationToken cancellationToken = default)
    {
        return await ReadAsync<AppPreferences>(PreferencesPath, cancellationToken) ?? DesktopExperienceCatalog.DefaultPreferences(AppDataRoot);
    }

    public async Task SavePreferencesAsync(AppPreferences preferences, CancellationToken cancellationToken = default)
    {
        preferences.UpdatedAt = DateTimeOffset.UtcNow;
        await WriteAsync(PreferencesPath, preferences, cancellationToken);
    }

    /// <summary>
    /// The saved progress brought in line with the current onboarding steps; a fresh state when
    /// nothing was saved.
    /// </summary>
    public async Task<OnboardingState> LoadOnboardingAsync(CancellationToken cancellationToken = default)
    {
        var state = await ReadAsync<OnboardingState>(OnboardingPath, cancellationToken) ?? new OnboardingState();
        return OnboardingWorkflow.EnsureSteps(state, DesktopExperienceCatalog.OnboardingSteps());
    }

    public async Task SaveOnboardingAsync(OnboardingState state, CancellationToken cancellationToken = default)
    {
        await WriteAsync(OnboardingPath, state, cancellationToken);
    }

    private static async Task<T?> ReadAsync<T>(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return default;
        }

        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, cancellationToken);
    }

    private async Task WriteAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(AppDataRoot);
            var temporaryPath = path + ".tmp";
            await File.WriteAllBytesAsync(temporaryPath, JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions), cancellationToken);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            _writeGate.Release();
        }
    }
}
