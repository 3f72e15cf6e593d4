/*
 * Declares small immutable private records, nested in the view model, that carry the data for
 * Google Veo and ModelsLab generation: reference media, Vertex project settings, service account
 * credential fields and image request options.
 */
using System.IO;
using Rentator.App.Infrastructure;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private sealed partial record GoogleVeoGenerationOptions;

    /// <summary>
    /// As a positional record, two references with the same path and MIME type compare equal.
    /// </summary>
    private sealed record GoogleVeoReferenceImage(string Path, string MimeType);

    private sealed record GoogleVeoReferenceVideo(string Path, string MimeType);

    private sealed record GoogleVeoVertexExtensionOptions(
        string ProjectId,
        string Location,
        string StorageUri);

    private sealed record GoogleCloudServiceAccountCredential(
        string ClientEmail,
        string PrivateKey,
        string TokenUri,
        string ProjectId);

    private sealed partial record ModelsLabImageGenerationOptions(
        string ApiKey,
        string Model,
        int Width,
        int Height,
        string MediaRoot,
        bool IsGlobalMedia,
        string? ReferenceImagePath = null);
}
