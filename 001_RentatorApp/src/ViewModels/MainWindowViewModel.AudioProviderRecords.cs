/*
 * Declares private immutable records nested in the main window view model that bundle the settings
 * for voice and music generation requests and hold the fields of a returned music track.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using Rentator.App.Infrastructure;
using Rentator.Persistence;
using Rentator.Rendering;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private sealed partial record ModelsLabImageGenerationOptions;

    /// <summary>
    /// Voice request settings: key, voice id, media root and a global-media flag.
    /// </summary>
    private sealed record FishAudioGenerationOptions(
        string ApiKey,
        string VoiceId,
        string MediaRoot,
        bool IsGlobalMedia);

    private sealed record SunoMusicGenerationOptions(
        string ApiKey,
        string Model,
        bool Instrumental,
        string MediaRoot,
        bool IsGlobalMedia);

    /// <summary>
    /// SourceAudioUrl, ImageUrl and DurationSeconds are nullable, so callers must handle their
    /// absence.
    /// </summary>
    private sealed record SunoMusicResult(
        string Id,
        string AudioUrl,
        string? SourceAudioUrl,
        string? ImageUrl,
        string Title,
        double? DurationSeconds);
}
