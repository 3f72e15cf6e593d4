using Rentator.Core.Studio;

namespace Rentator.App.Services;

/// <summary>
/// The file pickers and error box the view model opens. Each Open/Save method returns the chosen
/// path, or null (an empty array for <see cref="OpenMediaFiles"/>) when the user cancels.
/// </summary>
public interface IFileDialogService
{
    string? OpenProjectFile();

    /// <summary>Asks where to save a project (.xzynproj), suggesting <paramref name="suggestedName"/>.</summary>
    string? SaveProjectFile(string? suggestedName = null);

    string? SaveArchiveFile(string projectName);

    string? OpenImageFile();

    string? OpenVideoFile();

    /// <summary>Picks the MP4 (or other video) to send to TikTok.</summary>
    string? OpenPublishVideoFile();

    /// <summary>Picks a file of the same kind as <paramref name="asset"/> to relink it to.</summary>
    string? OpenReplacementMediaFile(MediaAsset asset);

    /// <summary>Picks any number of media files to import.</summary>
    string[] OpenMediaFiles();

    /// <summary>Picks a folder, e.g. the root of a media catalog.</summary>
    string? OpenFolder(string title);

    /// <summary>
    /// Asks where to export, suggesting <paramref name="currentPath"/> when set, else
    /// <paramref name="projectName"/>.<paramref name="extension"/>.
    /// </summary>
    string? SaveExportFile(string projectName, string extension, string formatLabel, string currentPath);

    string? OpenProviderCredentialsFile();

    string? SaveProviderCredentialsFile();

    void ShowError(string title, string message);
}
