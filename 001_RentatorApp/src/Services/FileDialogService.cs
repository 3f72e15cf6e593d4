/*
 * Shows WPF common dialogs and message boxes for the IFileDialogService operations. Each public
 * method sets up a dialog's title, filter and suggested file name, then hands it to Open, Save or
 * Show. Those helpers return the chosen path, or null (an empty array for multi-select) when the
 * user cancels. Show attaches the dialog to the application's main window only when that window is
 * loaded, and ShowError follows the same owner rule. Every save dialog passes through Save, which
 * turns on the overwrite prompt.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;

namespace Rentator.App.Services;

/// <summary>
/// <see cref="IFileDialogService"/> on the WPF (Microsoft.Win32) common dialogs, owned by the
/// application's main window when there is one.
/// </summary>
public sealed class FileDialogService : IFileDialogService
{
    /// <summary>
    /// Each filter is a "caption|patterns" pair, and filters are joined with "|". The first pair in
    /// a combined string is selected when the dialog opens.
    /// </summary>
    private const string ProjectFilter = "Rentator project (*.xzynproj)|*.xzynproj";
    private const string ImageFilter = "Images (*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif";
    private const string VideoFilter = "Videos (*.mp4;*.mov;*.mkv;*.avi;*.webm)|*.mp4;*.mov;*.mkv;*.avi;*.webm";
    private const string AudioFilter = "Audio (*.wav;*.mp3;*.m4a;*.aac;*.flac;*.ogg;*.opus)|*.wav;*.mp3;*.m4a;*.aac;*.flac;*.ogg;*.opus";
    private const string AllFilesFilter = "All files (*.*)|*.*";
    private const string CredentialsFilter = "Provider keys (*.json)|*.json";

    public string? OpenProjectFile() =>
        Open(new OpenFileDialog { Title = "Open project", Filter = ProjectFilter + "|" + AllFilesFilter });

    /// <summary>
    /// A null suggestedName is sanitized as "" before the extension is appended.
    /// </summary>
    public string? SaveProjectFile(string? suggestedName = null) =>
        Save(new SaveFileDialog
        {
            Title = "Save project",
            Filter = ProjectFilter,
            DefaultExt = ".xzynproj",
            AddExtension = true,
            FileName = FileNameSanitizer.Sanitize(suggestedName ?? "") + ".xzynproj"
        });

    public string? SaveArchiveFile(string projectName) =>
        Save(new SaveFileDialog
        {
            Title = "Archive project",
            Filter = "Zip archive (*.zip)|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            FileName = FileNameSanitizer.Sanitize(projectName) + ".zip"
        });

    public string? OpenImageFile() =>
        Open(new OpenFileDialog { Title = "Choose an image", Filter = ImageFilter + "|" + AllFilesFilter });

    public string? OpenVideoFile() =>
        Open(new OpenFileDialog { Title = "Choose a video", Filter = VideoFilter + "|" + AllFilesFilter });

    /// <summary>
    /// MP4 comes first so it is the filter selected at first, while the other video types stay
    /// available.
    /// </summary>
    public string? OpenPublishVideoFile() =>
        Open(new OpenFileDialog { Title = "Choose the video to publish", Filter = "MP4 video (*.mp4)|*.mp4|" + VideoFilter });

    public string? OpenReplacementMediaFile(MediaAsset asset)
    {
        // Each kind filter ends in "|" so it can sit in front of AllFilesFilter. An Audio asset
        // gives the audio pair followed by "All files". Kinds not listed get only "All files".
        var kindFilter = asset.Kind switch
        {
            AssetKind.Image or AssetKind.Gif => ImageFilter + "|",
            AssetKind.Video or AssetKind.CapturedVideo => VideoFilter + "|",
            AssetKind.Audio => AudioFilter + "|",
            _ => ""
        };
        var dialog = new OpenFileDialog
        {
            Title = "Relink " + asset.Name,
            Filter = kindFilter + AllFilesFilter,
            FileName = System.IO.Path.GetFileName(asset.SourcePath)
        };
        // Starts where the missing file used to be when that folder still exists.
        var folder = System.IO.Path.GetDirectoryName(asset.SourcePath);
        if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            dialog.InitialDirectory = folder;
        return Open(dialog);
    }

    public string[] OpenMediaFiles()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import media",
            Multiselect = true,
            Filter = "Media (images, videos, audio)|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.mp4;*.mov;*.mkv;*.avi;*.webm;*.wav;*.mp3;*.m4a;*.aac;*.flac;*.ogg;*.opus|"
                + ImageFilter + "|" + VideoFilter + "|" + AudioFilter + "|" + AllFilesFilter
        };
        // A cancelled dialog yields an empty array rather than null.
        return Show(dialog) ? dialog.FileNames : [];
    }

    public string? OpenFolder(string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        return Show(dialog) ? dialog.FolderName : null;
    }

    /// <summary>
    /// The name starts from the project name. When an earlier export path is given, its file name
    /// replaces that name, and its folder is used only if it still exists, so a re-export opens
    /// where the last one went.
    /// </summary>
    public string? SaveExportFile(string projectName, string extension, string formatLabel, string currentPath)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export " + formatLabel,
            Filter = $"{formatLabel} (*.{extension})|*.{extension}",
            DefaultExt = "." + extension,
            AddExtension = true,
            FileName = FileNameSanitizer.Sanitize(projectName) + "." + extension
        };
        if (!string.IsNullOrWhiteSpace(currentPath))
        {
            dialog.FileName = System.IO.Path.GetFileName(currentPath);
            var folder = System.IO.Path.GetDirectoryName(currentPath);
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                dialog.InitialDirectory = folder;
        }

        return Save(dialog);
    }

    public string? OpenProviderCredentialsFile() =>
        Open(new OpenFileDialog { Title = "Import provider keys", Filter = CredentialsFilter + "|" + AllFilesFilter });

    public string? SaveProviderCredentialsFile() =>
        Save(new SaveFileDialog
        {
            Title = "Export provider keys",
            Filter = CredentialsFilter,
            DefaultExt = ".json",
            AddExtension = true,
            FileName = "rentator-provider-keys.json"
        });

    /// <summary>
    /// Without a loaded main window, the message box is shown unowned.
    /// </summary>
    public void ShowError(string title, string message)
    {
        var owner = Owner();
        if (owner is null)
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        else
            MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private static string? Open(OpenFileDialog dialog) =>
        Show(dialog) ? dialog.FileName : null;

    private static string? Save(SaveFileDialog dialog)
    {
        // Set here so that every save dialog asks before it replaces an existing file.
        dialog.OverwritePrompt = true;
        return Show(dialog) ? dialog.FileName : null;
    }

    /// <summary>
    /// ShowDialog returns bool?, and only true counts as a choice, so false and null both mean
    /// cancel.
    /// </summary>
    private static bool Show(CommonDialog dialog) =>
        (Owner() is { } owner ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true;

    /// <summary>
    /// Application.Current can be null, and a main window that exists but is not yet loaded is not
    /// used as owner. In both cases dialogs open unowned.
    /// </summary>
    private static Window? Owner() => Application.Current?.MainWindow is { IsLoaded: true } window ? window : null;
}
