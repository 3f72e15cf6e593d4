using Rentator.Core.Studio;

namespace Rentator.App.ViewModels;

/// <summary>
/// One entry of the media browser: a folder (a subfolder, or the "Up one level" entry) or an asset
/// with the storage root its relative paths resolve against.
/// </summary>
public sealed class MediaBrowserItemViewModel
{
    private MediaBrowserItemViewModel(string folderName, string folderTarget, bool isParentFolder, MediaAsset? asset, string storageRoot)
    {
        FolderName = folderName;
        FolderTarget = folderTarget;
        IsParentFolder = isParentFolder;
        Asset = asset;
        StorageRoot = storageRoot;
    }

    /// <summary>
    /// The folder's display name; empty for an asset.
    /// </summary>
    public string FolderName { get; }

    /// <summary>
    /// The canonical folder path the entry opens (for "Up one level", the parent path, which is
    /// empty at the root); empty for an asset.
    /// </summary>
    public string FolderTarget { get; }

    public bool IsParentFolder { get; }
    public MediaAsset? Asset { get; }
    public string StorageRoot { get; }
    public bool IsFolder => Asset is null;

    /// <summary>
    /// Only real subfolders can be renamed: not assets, and not the "Up one level" entry.
    /// </summary>
    public bool CanRenameFolder => IsFolder && !IsParentFolder;

    public static MediaBrowserItemViewModel ForFolder(string folderName, string folderTarget, bool isParentFolder = false) =>
        new(folderName, folderTarget, isParentFolder, null, "");

    public static MediaBrowserItemViewModel ForAsset(MediaAsset asset, string storageRoot) =>
        new("", "", false, asset, storageRoot);
}
