/*
 * Runs the media-library part of the main window's view model: renaming, creating and moving
 * folders, renaming assets and catalogs, importing, deleting, relinking, previewing, and placing
 * an asset on the canvas with a matching timeline clip. Each operation works on either the
 * project's media or the global media in preferences, chosen by IsGlobalMediaScope, and changes to
 * global data are saved through the preferences service without being awaited. Assets, folders,
 * catalogs and new folders all share one name dialog: an open-method sets _renamingMediaAsset,
 * _renamingMediaFolder, _renamingMediaCatalog or _isCreatingMediaFolder, ConfirmRenameMedia reads
 * them, and CancelRenameMedia clears them. Folder paths are plain strings of "/"-joined segments
 * that the helpers at the end normalise, combine and compare without regard to case. Adding to the
 * canvas goes through the command history, so undo removes the layer, the clip, a track made for
 * it, and any asset the add put into the project.
 */
using System;
using System.Collections.Generic;
using System.Data;
#pragma warning disable CS0067
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.IO.Packaging;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SkiaSharp;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using OpenTK.Windowing.Desktop;
using OpenTK.Windowing.Common;
using Rentator.App.Controls;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;
using Rentator.Modeling;
using Rentator.Persistence.Projects;
using Rentator.Rendering.Preview;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using Rectangle = System.Windows.Shapes.Rectangle;
using Path = System.IO.Path;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Turns a stored media path into a full local path. "/" becomes the platform separator, a
    /// rooted path is returned as it is, and a relative one is combined with root and made full.
    /// For example, root "C:\proj" with "media/a.png" gives "C:\proj\media\a.png" on Windows. A
    /// blank path gives "".
    /// </summary>
    private static string ResolveMediaStoragePath(string root, string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "";
        }

        var native = path.Replace('/', Path.DirectorySeparatorChar);
        return Path.IsPathRooted(native) ? native : Path.GetFullPath(Path.Combine(root, native));
    }

    /// <summary>
    /// Drops every derived preview reference of the asset: the thumbnail, waveform and transparency
    /// paths, and the filmstrip and canvas still-strip path and mode entries in its metadata.
    /// </summary>
    private static void ResetDerivedMediaPreviews(MediaAsset asset)
    {
        asset.ThumbnailPath = null;
        asset.WaveformPreviewPath = null;
        asset.TransparencyPreviewPath = null;
        asset.Metadata.Remove("filmstripPath");
        asset.Metadata.Remove("filmstripMode");
        asset.Metadata.Remove("canvasStillstripPath");
        asset.Metadata.Remove("canvasStillstripMode");
    }

    private bool IsMediaAssetReferencedByProject(string assetId)
    {
        // True when any layer in any scene, any timeline clip or any audio clip names the asset,
        // with ids compared ignoring case. The three checks are tried in that order and stop at
        // the first hit.
        return Project.Scenes.SelectMany(scene => scene.Layers).Any(layer =>
            string.Equals(layer.AssetId, assetId, StringComparison.OrdinalIgnoreCase))
            || Project.TimelineTracks.SelectMany(track => track.Clips).Any(clip =>
                string.Equals(clip.AssetId, assetId, StringComparison.OrdinalIgnoreCase))
            || Project.AudioClips.Any(clip =>
                string.Equals(clip.SourceAssetId, assetId, StringComparison.OrdinalIgnoreCase));
    }

    private void UpdateProjectGlobalMediaReferencesFolder(string globalAssetId, string targetFolder)
    {
        // Project assets carry the id of their global source under "globalAssetId". Each one that
        // matches the global id, ignoring case, gets the same folder, so project copies follow a
        // global asset moved to another folder.
        foreach (var asset in Project.MediaAssets.Where(asset =>
                     asset.Metadata.TryGetValue("globalAssetId", out var linkedGlobalId)
                     && string.Equals(linkedGlobalId, globalAssetId, StringComparison.OrdinalIgnoreCase)))
        {
            asset.Folder = targetFolder;
        }
    }

    private void OpenRenameMediaAsset(object parameter)
    {
        if (parameter is not MediaAsset asset)
        {
            return;
        }

        // Only the asset target and the folder target are cleared here. ConfirmRenameMedia tests
        // create mode first and the asset before the catalog, so the asset set here takes
        // precedence over a catalog target left from before.
        _renamingMediaAsset = asset;
        _renamingMediaFolder = null;
        MediaRenameTitle = "Rename asset";
        MediaRenameText = asset.Name;
        IsRenameMediaDialogOpen = true;
        StatusMessage = $"Renaming {asset.Name}.";
    }

    private void OpenRenameMediaFolder(object parameter)
    {
        // Only browser items that allow renaming open the dialog. FolderTarget is the full path
        // that gets renamed, while FolderName, the last segment, fills the text box.
        if (parameter is not MediaBrowserItemViewModel { CanRenameFolder: true } item)
        {
            return;
        }

        _renamingMediaAsset = null;
        _renamingMediaFolder = item.FolderTarget;
        MediaRenameTitle = "Rename folder";
        MediaRenameText = item.FolderName;
        IsRenameMediaDialogOpen = true;
        StatusMessage = $"Renaming folder {item.FolderName}.";
    }

    private void OpenRenameMediaCatalog(object parameter)
    {
        if (parameter is not MediaCatalog catalog)
        {
            return;
        }

        // Clears the asset and folder targets so that ConfirmRenameMedia reaches the catalog
        // branch.
        _renamingMediaAsset = null;
        _renamingMediaFolder = null;
        _renamingMediaCatalog = catalog;
        MediaRenameTitle = "Rename catalog";
        MediaRenameText = catalog.DisplayName;
        IsRenameMediaDialogOpen = true;
        StatusMessage = $"Renaming catalog {catalog.DisplayName}.";
    }

    private void ConfirmRenameMedia()
    {
        // The trimmed text is what every branch receives. A blank name keeps the dialog open and
        // shows a message.
        var trimmedName = MediaRenameText.Trim();
        if (string.IsNullOrWhiteSpace(trimmedName))
        {
            StatusMessage = "Name cannot be empty.";
            return;
        }

        // Create mode comes before any rename target. The dialog closes only when the folder is
        // created, so a rejected name can be edited.
        if (_isCreatingMediaFolder)
        {
            if (ConfirmCreateMediaFolder(trimmedName))
            {
                CancelRenameMedia();
            }

            return;
        }

        // After create mode, the order is asset, then catalog, then folder. Asset and catalog
        // renames always close the dialog, a folder rename closes it only on success, and with no
        // target set the dialog just closes.
        if (_renamingMediaAsset is not null)
        {
            RenameMediaAsset(_renamingMediaAsset, trimmedName);
            CancelRenameMedia();
        }
        else if (_renamingMediaCatalog is not null)
        {
            RenameMediaCatalog(_renamingMediaCatalog, trimmedName);
            CancelRenameMedia();
        }
        else if (!string.IsNullOrWhiteSpace(_renamingMediaFolder))
        {
            if (RenameMediaFolder(_renamingMediaFolder, trimmedName))
            {
                CancelRenameMedia();
            }
        }
        else
        {
            CancelRenameMedia();
        }
    }

    private void RenameMediaAsset(MediaAsset asset, string newName)
    {
        var oldName = asset.Name;
        asset.Name = newName;
        // Stamps the rename time in UTC, using the round-trip "O" format and the invariant
        // culture.
        asset.Metadata["rentator.renamedAt"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        // In global scope the asset lives in preferences, so the preferences are saved; the save
        // is started without being awaited.
        if (IsGlobalMediaScope)
        {
            _ = _preferencesService.SavePreferencesAsync(Preferences);
        }

        RefreshMediaSearch();
        StatusMessage = $"Renamed {oldName} to {asset.Name}.";
    }

    /// <summary>
    /// Renames the last segment of a folder path and moves every subfolder and asset under it along
    /// with it. For example, renaming "clips/raw" to "final" gives the target "clips/final", and
    /// "clips/raw/day1" becomes "clips/final/day1". Returns false with a message, leaving the
    /// dialog open, when the name is blank, is "All" or is already taken.
    /// </summary>
    private bool RenameMediaFolder(string oldFolder, string newFolder)
    {
        // The new name is reduced to one segment, so a typed "a/b" becomes "a b".
        var trimmedFolder = NormalizeMediaFolderName(newFolder);
        if (string.IsNullOrWhiteSpace(trimmedFolder) ||
            trimmedFolder.Equals("All", StringComparison.OrdinalIgnoreCase))
        {
            StatusMessage = "Folder name is invalid or reserved.";
            return false;
        }

        var normalizedOldFolder = NormalizeMediaFolderPath(oldFolder);
        var parent = ParentMediaFolderPath(normalizedOldFolder);
        var target = CombineMediaFolderPath(parent, trimmedFolder);

        // The scope's folder list is edited in place, so the changes go straight into the
        // preferences or the project settings.
        var folders = IsGlobalMediaScope ? Preferences.GlobalMediaFolders : Project.Settings.Workspace.MediaFolders;
        // Check for collision with existing target folder (not the child)
        var existingFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Folders in use are gathered from the scope's assets and from the registered list,
        // leaving out the old folder and everything under it. That exclusion lets a change of case
        // alone go through: renaming "clips/Raw" to "raw" gives a target that matches nothing left
        // in the set.
        foreach (var assetFolder in ActiveMediaAssets().Select(asset => asset.Folder)
                     .Concat(folders)
                     .Where(item => !string.IsNullOrWhiteSpace(item)
                                    && !IsMediaFolderOrChild(item!, normalizedOldFolder))
                     .Select(NormalizeMediaFolderPath))
        {
            existingFolders.Add(assetFolder);
        }

        if (existingFolders.Contains(target))
        {
            StatusMessage = $"Folder '{trimmedFolder}' already exists here.";
            return false;
        }

        // changed stays false when no registered folder and no asset was at or under the old path.
        // The target is then registered so the renamed folder is still listed.
        bool changed = false;

        // Registered folders at or under the old path are rewritten with the new prefix.
        for (var i = 0; i < folders.Count; i++)
        {
            if (IsMediaFolderOrChild(folders[i], normalizedOldFolder))
            {
                folders[i] = ReplaceMediaFolderPrefix(folders[i], normalizedOldFolder, target);
                changed = true;
            }
        }

        // Assets of the active scope at or under the old path are rewritten the same way.
        foreach (var asset in ActiveMediaAssets())
        {
            if (IsMediaFolderOrChild(asset.Folder, normalizedOldFolder))
            {
                asset.Folder = ReplaceMediaFolderPrefix(asset.Folder, normalizedOldFolder, target);
                changed = true;
            }
        }

        if (!changed && !folders.Contains(target, StringComparer.OrdinalIgnoreCase))
        {
            folders.Add(target);
        }

        if (IsGlobalMediaScope)
        {
            _ = _preferencesService.SavePreferencesAsync(Preferences);
        }

        // When the open folder was inside the renamed one, it is redirected: an open
        // "clips/raw/day1" becomes "clips/final/day1". Otherwise the search is refreshed here.
        if (IsMediaFolderOrChild(MediaFolderFilter, normalizedOldFolder))
        {
            MediaFolderFilter = ReplaceMediaFolderPrefix(MediaFolderFilter, normalizedOldFolder, target);
        }
        else
        {
            RefreshMediaSearch();
        }

        // The message shows the old path as given and only the new segment.
        StatusMessage = $"Renamed folder {oldFolder} to {trimmedFolder}.";
        return true;
    }

    /// <summary>
    /// True when the candidate, once normalised, equals folder or lies under it, ignoring case.
    /// folder must already be normalised. The appended "/" keeps "clips/raw2" from counting as a
    /// child of "clips/raw". A blank candidate never matches, so root-level assets are never moved
    /// by a folder rename.
    /// </summary>
    private static bool IsMediaFolderOrChild(string candidate, string folder)
    {
        return !string.IsNullOrWhiteSpace(candidate) && (
            NormalizeMediaFolderPath(candidate).Equals(folder, StringComparison.OrdinalIgnoreCase) ||
            NormalizeMediaFolderPath(candidate).StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Swaps the leading oldPrefix for newPrefix. The candidate is expected to have passed
    /// IsMediaFolderOrChild, so its normalised form begins with oldPrefix. For example, "a/b/c"
    /// with "a/b" replaced by "a/x" keeps the tail "/c" and gives "a/x/c"; an exact match returns
    /// newPrefix.
    /// </summary>
    private static string ReplaceMediaFolderPrefix(string candidate, string oldPrefix, string newPrefix)
    {
        var normalizedCandidate = NormalizeMediaFolderPath(candidate);
        return normalizedCandidate.Length == oldPrefix.Length
            ? newPrefix
            : newPrefix + normalizedCandidate[oldPrefix.Length..];
    }

    private void RenameMediaCatalog(MediaCatalog catalog, string newAlias)
    {
        // Only the alias changes. DisplayName is read before and after the change so the message
        // shows both names. Catalogs live in preferences, so they are saved in every scope.
        var oldName = catalog.DisplayName;
        catalog.Alias = newAlias;
        catalog.UpdatedAt = DateTimeOffset.UtcNow;
        _ = _preferencesService.SavePreferencesAsync(Preferences);
        RefreshMediaCatalogs();
        StatusMessage = $"Renamed catalog {oldName} to {catalog.DisplayName}.";
    }

    /// <summary>
    /// Clears every target and create mode together, so the next open of the dialog starts from its
    /// own settings only.
    /// </summary>
    private void CancelRenameMedia()
    {
        _renamingMediaAsset = null;
        _renamingMediaFolder = null;
        _renamingMediaCatalog = null;
        _isCreatingMediaFolder = false;
        MediaRenameText = string.Empty;
        IsRenameMediaDialogOpen = false;
    }

    private void RemoveMediaCatalog(object parameter)
    {
        if (parameter is not MediaCatalog catalog)
        {
            return;
        }

        // Only the catalog entry is removed from preferences; nothing on disk is touched.
        Preferences.MediaCatalogs.Remove(catalog);
        _ = _preferencesService.SavePreferencesAsync(Preferences);
        RefreshMediaCatalogs();
        StatusMessage = $"Removed media catalog '{catalog.DisplayName}' from Rentator. Files on disk were not changed.";
    }

    private void RetryGoogleVeoMedia(object parameter)
    {
        // Resubmits a failed generation with the prompt stored on the asset. A missing or blank
        // prompt marks the asset failed again with a message.
        if (parameter is not MediaAsset asset || !CanRetryGoogleVeoAsset(asset))
        {
            return;
        }

        if (!asset.Metadata.TryGetValue(GoogleVeoPromptMetadataKey, out var originalPrompt) ||
            string.IsNullOrWhiteSpace(originalPrompt))
        {
            SetGoogleVeoAssetStatus(asset, "failed", $"Cannot retry {asset.Name}: original prompt is missing.");
            return;
        }

        try
        {
            // The options are built before the old keys are removed. If building throws, the
            // previous operation, error and filter-reason entries stay on the asset, and the catch
            // records the new error over them.
            var options = BuildGoogleVeoGenerationOptions(asset);
            asset.Metadata.Remove(GoogleVeoOperationMetadataKey);
            asset.Metadata.Remove(GoogleVeoAudioRetryMetadataKey);
            asset.Metadata.Remove(GoogleVeoErrorMetadataKey);
            asset.Metadata.Remove(GoogleVeoFilterReasonMetadataKey);
            // The background generation is started without being awaited. Only an
            // InvalidOperationException thrown synchronously by this call or by the options build
            // reaches the catch below.
            GenerateGoogleVeoVideoInBackgroundAsync(asset, originalPrompt, options, null, true);
            StatusMessage = $"Submitting a new video generation request for {asset.Name}.";
        }
        catch (InvalidOperationException ex)
        {
            // The compacted message is written both to the error key, where
            // OpenMediaGenerationError reads it, and to the failed status.
            var message = CompactMediaGenerationError(ex.Message);
            asset.Metadata[GoogleVeoErrorMetadataKey] = message;
            SetGoogleVeoAssetStatus(asset, "failed", $"Cannot retry {asset.Name}: {message}");
        }
    }

    private void OpenMediaGenerationError(object parameter)
    {
        // Opens only for assets whose provider status is "failed"; imported assets and queued,
        // generating or ready ones are ignored.
        if (parameter is not MediaAsset asset
            || !TryGetGeneratedMediaStatus(asset, out var provider, out var status)
            || !status.Equals("failed", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The title hides provider names, and a blank asset name falls back to "Generated media".
        MediaGenerationErrorAssetName = string.IsNullOrWhiteSpace(asset.Name) ? "Generated media" : ProviderNeutralMediaTitle(asset.Name);
        // Reads the error under the key of the provider that matched, compacts it, and uses a
        // generic text when there is none.
        MediaGenerationErrorMessage = asset.Metadata.TryGetValue(provider.ErrorKey, out var rawMessage)
            && !string.IsNullOrWhiteSpace(rawMessage)
            ? CompactMediaGenerationError(rawMessage)
            : "The generation service did not return a reason. Try again, and if it repeats, include this project in a support report.";
        IsMediaGenerationErrorDialogOpen = true;
        StatusMessage = $"Generation error opened for {MediaGenerationErrorAssetName}.";
    }

    private void CloseMediaGenerationErrorDialog()
    {
        IsMediaGenerationErrorDialogOpen = false;
    }

    private void SetMediaKindFilter(object parameter)
    {
        // A null or unrecognised parameter, "All" included, maps to no kind and clears the filter.
        var filter = parameter as string ?? "All";
        _mediaKindFilter = filter switch
        {
            "Audio" => AssetKind.Audio,
            "Video" => AssetKind.Video,
            "Image" => AssetKind.Image,
            _ => null
        };
        RefreshMediaSearch();
        StatusMessage = _mediaKindFilter is null ? "Media type filter cleared." : $"Media type filter: {filter}.";
    }

    private void ToggleMediaFavorite(object parameter)
    {
        if (parameter is not MediaAsset asset)
        {
            return;
        }

        // The library service toggles the flag. The message reads IsFavorite after the toggle, so
        // it describes the new state.
        _mediaLibrary.ToggleFavorite(asset);
        RefreshCollections();
        StatusMessage = asset.IsFavorite
            ? $"Favorited {asset.Name}."
            : $"Removed {asset.Name} from favorites.";
    }

    private void DeleteMedia(object parameter)
    {
        if (parameter is not MediaAsset asset)
        {
            return;
        }

        // Also deletes the owned file and detaches the layers and clips that use it. A global asset
        // leaves the global library with its file there; a project copy of one leaves that shared
        // file alone.
        var isGlobal = Preferences.GlobalMediaAssets.Contains(asset);
        // Passing the global list lets the service take the asset out of global media as well. For
        // a project asset the list is null and only the project is changed.
        var result = _mediaLibrary.DeleteAsset(Project, asset, MediaStorageRootForAsset(asset), deleteOwnedFile: isGlobal || !IsGlobalMediaReference(asset), isGlobal ? Preferences.GlobalMediaAssets : null);
        if (isGlobal)
        {
            _ = _preferencesService.SavePreferencesAsync(Preferences);
        }

        // Diagnostics run again because layers and clips may have been detached from the deleted
        // asset.
        DiagnoseProject();
        RefreshCollections();
        StatusMessage = $"Removed {asset.Name}; {result.RemovedLayers} layer(s) and {result.RemovedClips} clip(s) were detached.";
    }

    private async Task RelinkMediaAsync(object parameter)
    {
        if (parameter is not MediaAsset asset)
        {
            return;
        }

        // The file dialog runs before the busy wrapper, so a cancel returns without touching the
        // asset or showing busy state.
        var replacement = _fileDialog.OpenReplacementMediaFile(asset);
        if (string.IsNullOrWhiteSpace(replacement))
        {
            StatusMessage = "Relink canceled.";
            return;
        }

        await RunBusyAsync("Relinking asset", async () =>
        {
            // A successful relink saves preferences when the asset is global, and saves the
            // project file when the project has a location on disk. Diagnostics and collections
            // are refreshed even when the relink fails.
            var relinked = _mediaLibrary.Relink(asset, replacement, MediaStorageRootForAsset(asset));
            if (relinked && Preferences.GlobalMediaAssets.Contains(asset))
            {
                await _preferencesService.SavePreferencesAsync(Preferences);
            }

            if (relinked && _projectLocation is not null)
            {
                await _projectStorage.SaveAsync(Project, _projectLocation.ProjectFilePath);
            }

            DiagnoseProject();
            RefreshCollections();
            StatusMessage = relinked
                ? $"Relinked {asset.Name} and regenerated preview metadata."
                : $"Could not relink {asset.Name}.";
        });
    }

    private void RevealMedia(object parameter)
    {
        if (parameter is not MediaAsset asset)
        {
            return;
        }

        // Nothing is opened here; the path is only reported in the status bar, and File.Exists
        // decides whether it is shown as a reveal path or as a missing file.
        var path = _mediaLibrary.BuildRevealInExplorerPath(asset, MediaStorageRootForAsset(asset));
        StatusMessage = File.Exists(path)
            ? $"Reveal path: {path}"
            : $"Asset file is missing; expected {path}.";
    }

    private void AddSelectedMediaToCanvas(object parameter)
    {
        if (parameter is not MediaAsset asset)
        {
            return;
        }

        // A generated asset that is still queued, generating or failed is reported instead of
        // being added.
        if (!IsMediaAssetReadyForCanvas(asset))
        {
            StatusMessage = MediaAssetNotReadyMessage(asset);
            return;
        }

        // Places the asset at the playhead in the stepped default position, on a new track of its
        // own. Insert index 0 puts that track at the top of the track list.
        AddMediaAssetToCanvas(
            asset,
            Project.TimelineState.CurrentTime,
            null,
            null,
            false,
            null,
            true,
            0);
    }

    /// <summary>
    /// Builds a layer and a clip for the asset and adds both in one undoable command. It returns
    /// the ids of the layer, track and clip, or null when the asset is not ready or its file is
    /// missing. The track is, in order of choice: a forced new track at an index, the requested row
    /// as resolved by BuildTimelineDropPlacement, or a new track created inside the command.
    /// </summary>
    private TimelineMediaPlacement? AddMediaAssetToCanvas(
        MediaAsset asset,
        TimeSpan timelineStart,
        double? canvasCenterX,
        double? canvasCenterY,
        bool centerOnCanvas,
        int? preferredTimelineTrackIndex = null,
        bool forceDedicatedTimelineTrack = false,
        int? dedicatedTrackInsertIndex = null)
    {
        var addedProjectReference = false;
        var alreadyInProject = Project.MediaAssets.Any(item => string.Equals(item.Id, asset.Id, StringComparison.OrdinalIgnoreCase));
        var globalSource = Preferences.GlobalMediaAssets.Any(item => string.Equals(item.Id, asset.Id, StringComparison.OrdinalIgnoreCase));

        // A global asset that is not yet in the project is cloned so the global entry stays
        // unchanged. An asset found in neither list is used as it is. In both cases the command
        // adds it to the project, and undo removes it.
        if (alreadyInProject == false)
        {
            // Global library asset: keep it intact and add a project copy.
            asset = globalSource ? CloneMediaAssetReference(asset, false) : asset;
            addedProjectReference = true;
        }

        // The readiness and missing-file checks run on the asset that will be placed, which is the
        // clone when one was made.
        if (!IsMediaAssetReadyForCanvas(asset))
        {
            StatusMessage = MediaAssetNotReadyMessage(asset);
            return null;
        }

        if (asset.IsMissing)
        {
            StatusMessage = $"Relink {asset.Name} before adding it to canvas.";
            return null;
        }

        if (asset.Kind == AssetKind.Video)
        {
            // Video assets get their filmstrip made sure of before the layer size is worked out.
            MediaLibraryService.EnsureVideoFilmstrip(MediaStorageRootForAsset(asset), asset);
        }

        var previewSize = CalculateMediaLayerSize(asset, Project.Canvas.Width, Project.Canvas.Height);
        var width = previewSize.Item1;
        var height = previewSize.Item2;
        // Without centring, each existing layer shifts the new one 24 right and 18 down from (250,
        // 210); with two layers it starts at (298, 246). An explicit drop centre replaces that by
        // subtracting half the size, and both axes are then clamped to the canvas.
        var x = centerOnCanvas ? (Project.Canvas.Width - width) / 2d : 250 + ActiveLayers.Count * 24;
        var y = centerOnCanvas ? (Project.Canvas.Height - height) / 2d : 210 + ActiveLayers.Count * 18;
        var dropX = canvasCenterX is { } horizontalCenter ? horizontalCenter - width / 2d : x;
        var dropY = canvasCenterY is { } verticalCenter ? verticalCenter - height / 2d : y;
        // Audio layers are 70 high whatever height was computed for the asset.
        var audioLayerHeight = 70d;
        var layer = new Layer
        {
            Name = asset.Name,
            Kind = asset.Kind == AssetKind.Audio ? LayerKind.Audio : LayerKind.Media,
            AssetId = asset.Id,
            X = ClampLayerCoordinate(dropX, Project.Canvas.Width, width),
            Y = ClampLayerCoordinate(dropY, Project.Canvas.Height, height),
            Width = width,
            Height = asset.Kind == AssetKind.Audio ? audioLayerHeight : height
        };
        layer.Metadata["assetKind"] = asset.Kind.ToString();
        // The preview fill and accent colours are chosen by kind: one pair for unknown, one for
        // video, and one shared by every other kind.
        layer.Metadata["previewFill"] = asset.Kind == AssetKind.Unknown ? "#050505"
            : asset.Kind == AssetKind.Video ? "#111827" : "#24313C";
        layer.Metadata["previewAccent"] = asset.Kind == AssetKind.Unknown ? "#FACC15"
            : asset.Kind == AssetKind.Video ? "#38BDF8" : "#4EA1D3";
        AttachLayerToActiveGroup(layer);
        var trackKind = asset.Kind == AssetKind.Audio ? TrackKind.Audio : TrackKind.Visual;
        // The scene duration is captured before the command so that undo can restore it exactly.
        var originalSceneDuration = ActiveScene.Duration;
        var clip = new TimelineClip
        {
            Name = asset.Name,
            LayerId = layer.Id,
            ContentKind = layer.Kind,
            MediaKind = asset.Kind,
            AssetId = asset.Id,
            Start = timelineStart < TimeSpan.Zero ? TimeSpan.Zero : timelineStart,
            Duration = asset.Duration ?? TimeSpan.FromSeconds(3)
        };
        ApplyAssetTimelinePreviewMetadata(clip, asset);
        if (asset.Kind == AssetKind.Audio)
        {
            clip.WaveformPeaks = BuildTimelineAudioWaveform(asset.Name);
        }

        // OutPoint is derived from InPoint after the preview metadata has been applied, so the
        // clip covers exactly its duration.
        clip.OutPoint = clip.InPoint + clip.Duration;
        var desiredStart = clip.Start;

        TimelineTrack? targetTrack = null;
        var targetTrackWasExisting = false;
        var targetTrackInsertIndex = -1;
        var usedPreferredTimelineTrack = false;
        // A forced track is made now but inserted only inside the command. Its index is clamped to
        // the current track count, so a stale index puts it at the end.
        if (forceDedicatedTimelineTrack)
        {
            targetTrack = new TimelineTrack
            {
                Name = BuildDedicatedMediaTrackName(asset),
                Kind = trackKind
            };
            targetTrackInsertIndex = Math.Clamp(
                dedicatedTrackInsertIndex ?? DedicatedMediaTrackInsertIndex(Project.TimelineTracks, trackKind),
                0,
                Project.TimelineTracks.Count);
        }
        else if (preferredTimelineTrackIndex is { } requestedTrackIndex)
        {
            // The placement may be an existing track, in which case TrackWasExisting keeps undo
            // from removing it.
            var placement = BuildTimelineDropPlacement(
                trackKind,
                requestedTrackIndex,
                clip,
                desiredStart);
            targetTrack = placement.Track;
            targetTrackWasExisting = placement.TrackWasExisting;
            targetTrackInsertIndex = placement.InsertIndex;
            usedPreferredTimelineTrack = placement.UsedPreferredTrack;
        }

        // Each step of the do action checks before adding, so running the action again does not
        // add the asset, layer, track or clip twice.
        _commandHistory.Execute(
            Project,
            $"Add {asset.Name} to canvas",
            asset.Kind == AssetKind.Audio ? EditorCommandScope.Audio : EditorCommandScope.Layer,
            () =>
            {
                if (addedProjectReference)
                {
                    if (Project.MediaAssets.Any(item => string.Equals(item.Id, asset.Id, StringComparison.OrdinalIgnoreCase)) == false)
                    {
                        Project.MediaAssets.Add(asset);
                    }
                }

                if (ActiveScene.Layers.Contains(layer) == false)
                {
                    // New layers go to index 0, the front of the scene's layer list.
                    ActiveScene.Layers.Insert(0, layer);
                }

                // When no track was chosen up front, one is created on the first run and kept in
                // the captured variable, so later runs reuse that same track.
                if (targetTrack is null)
                {
                    targetTrack = new TimelineTrack
                    {
                        Name = BuildDedicatedMediaTrackName(asset),
                        Kind = trackKind
                    };
                    targetTrackInsertIndex = DedicatedMediaTrackInsertIndex(Project.TimelineTracks, trackKind);
                }

                if (Project.TimelineTracks.Contains(targetTrack) == false)
                {
                    // A negative index, the value when the placement gave none, hands insertion to
                    // InsertDedicatedMediaTrack.
                    if (targetTrackInsertIndex >= 0)
                    {
                        Project.TimelineTracks.Insert(
                            Math.Clamp(targetTrackInsertIndex, 0, Project.TimelineTracks.Count),
                            targetTrack);
                    }
                    else
                    {
                        InsertDedicatedMediaTrack(targetTrack, trackKind);
                    }
                }

                if (targetTrack.Clips.Contains(clip) == false)
                {
                    InsertClipSorted(targetTrack, clip);
                }

                // The scene grows to fit the end of the clip and is never shortened here.
                var clipEnd = clip.Start + clip.Duration;
                if (clipEnd > ActiveScene.Duration)
                {
                    ActiveScene.Duration = clipEnd;
                }
            },
            () =>
            {
                // Undo removes the layer and the clip, and removes the track only when this add
                // created it and it is now empty. It then restores the old scene duration and
                // takes out any asset this add put into the project.
                ActiveScene.Layers.Remove(layer);
                targetTrack?.Clips.Remove(clip);
                if (targetTrack is not null && targetTrackWasExisting == false && targetTrack.Clips.Count == 0)
                {
                    Project.TimelineTracks.Remove(targetTrack);
                }

                ActiveScene.Duration = originalSceneDuration;
                if (addedProjectReference)
                {
                    Project.MediaAssets.Remove(asset);
                }
            },
            $"Canvas had {ActiveScene.Layers.Count} layers.",
            $"Canvas includes {asset.Name} and a synchronized timeline clip.");
        RefreshCollections();
        StatusMessage = usedPreferredTimelineTrack
            ? $"Added '{asset.Name}' to the selected timeline row."
            : $"Added '{asset.Name}' to canvas and timeline.";
        return targetTrack is null ? null : new TimelineMediaPlacement(layer.Id, targetTrack.Id, clip.Id);
    }

    /// <summary>
    /// Adds an asset by id, looking in the project first and then in global media, with ids
    /// compared ignoring case. When a start is given, the timeline scrubber is moved there too;
    /// otherwise the playhead is used. Placement is not centred, and the requested row, if any, is
    /// passed through.
    /// </summary>
    public bool TryAddMediaAssetById(
        string assetId,
        TimeSpan? timelineStart = null,
        double? canvasCenterX = null,
        double? canvasCenterY = null,
        int? preferredTimelineTrackIndex = null)
    {
        var asset = Project.MediaAssets.FirstOrDefault(item => string.Equals(item.Id, assetId, StringComparison.OrdinalIgnoreCase))
                    ?? Preferences.GlobalMediaAssets.FirstOrDefault(item => string.Equals(item.Id, assetId, StringComparison.OrdinalIgnoreCase));
        if (asset is null)
        {
            StatusMessage = $"Media asset {assetId} was not found.";
            return false;
        }

        if (!IsMediaAssetReadyForCanvas(asset))
        {
            StatusMessage = MediaAssetNotReadyMessage(asset);
            return false;
        }

        var start = timelineStart ?? Project.TimelineState.CurrentTime;
        if (timelineStart is { } requestedStart)
        {
            TimelineScrubSeconds = requestedStart.TotalSeconds;
        }

        AddMediaAssetToCanvas(
            asset,
            start,
            canvasCenterX,
            canvasCenterY,
            false,
            preferredTimelineTrackIndex);
        // True means the add was attempted. A missing file is refused inside AddMediaAssetToCanvas
        // and reported only in the status message.
        return true;
    }

    /// <summary>
    /// Only a video-provider asset whose last run failed can be retried; queued, generating and
    /// ready clips cannot.
    /// </summary>
    private static bool CanRetryGoogleVeoAsset(MediaAsset asset)
    {
        return asset.Metadata.TryGetValue(GoogleVeoStatusMetadataKey, out var status)
            && status.Equals("failed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Imports the picked files into the library the browser shows: the project media or the global
    /// media, into the open folder. ImportAsync adds to a project's list, so global imports go
    /// through a holder project and are moved to the global library, also when the import is
    /// canceled part way (files copied before the cancel stay imported).
    /// </summary>
    private async Task ImportMediaAsync()
    {
        var files = _fileDialog.OpenMediaFiles();
        if (files.Length == 0)
        {
            StatusMessage = "Import canceled.";
            return;
        }

        var isGlobal = IsGlobalMediaScope;
        var folder = string.IsNullOrWhiteSpace(MediaFolderFilter) ? null : MediaFolderFilter;
        // The holder project is new and empty in global scope. The count taken before the import
        // marks where the new assets begin: a project with 5 assets importing 3 yields the 3 after
        // Skip(5).
        var target = isGlobal ? new StudioProject() : Project;
        var existingCount = target.MediaAssets.Count;
        var completed = false;
        // The token source is stored so that CancelImport can reach it; the finally block clears
        // it and disposes it in that order.
        var cancellation = new CancellationTokenSource();
        _importCancellation = cancellation;
        ImportProgress = 0;
        IsImporting = true;
        try
        {
            await RunBusyAsync($"Importing {files.Length} file(s)...", async () =>
            {
                await _mediaLibrary.ImportAsync(
                    target,
                    isGlobal ? GlobalMediaStorageRoot() : ProjectFolder,
                    files,
                    new Progress<double>(value => ImportProgress = value),
                    cancellation.Token);
                // completed is set only when ImportAsync returns normally.
                completed = true;
            });
        }
        finally
        {
            _importCancellation = null;
            cancellation.Dispose();
            IsImporting = false;
        }

        // These are the assets the import appended, whether it finished or stopped early.
        var imported = target.MediaAssets.Skip(existingCount).ToList();
        foreach (var asset in imported)
        {
            // Every new asset goes into the open folder, or into the root when none is open.
            _mediaLibrary.SetFolder(asset, folder);
            if (isGlobal)
            {
                Preferences.GlobalMediaAssets.Add(asset);
            }
        }

        // The open folder is registered in the same store as the assets, so it stays listed.
        var folders = isGlobal ? Preferences.GlobalMediaFolders : Project.Settings.Workspace.MediaFolders;
        if (imported.Count > 0 && folder is not null && !folders.Contains(folder, StringComparer.OrdinalIgnoreCase))
        {
            folders.Add(folder);
        }

        if (isGlobal)
        {
            _ = _preferencesService.SavePreferencesAsync(Preferences);
        }
        else
        {
            DiagnoseProject();
        }

        RefreshCollections();
        RaiseMediaAssetCommandStateChanged();
        // A failed or canceled import keeps the message RunBusyAsync set, with the count of the
        // files imported before it stopped.
        StatusMessage = completed
            ? $"Imported {imported.Count} file(s) into {(isGlobal ? "global" : "project")} media."
            : $"{StatusMessage} {imported.Count} file(s) were imported before the import stopped.";
    }

    private void CancelImport()
    {
        // Only signals the token. Cleanup happens in the import's finally block, and when no
        // import is running the field is null and nothing is signalled.
        _importCancellation?.Cancel();
        StatusMessage = "Canceling import...";
    }

    private void AddMediaCatalog()
    {
        var root = _fileDialog.OpenFolder("Choose a media catalog folder");
        if (string.IsNullOrWhiteSpace(root))
        {
            StatusMessage = "Adding a media catalog was canceled.";
            return;
        }

        // A folder that is already a catalog root, as judged by CatalogRootEquals, is reported
        // rather than added twice. The stored root is the normalised path.
        if (Preferences.MediaCatalogs.FirstOrDefault(item => CatalogRootEquals(item.RootPath, root)) is { } existing)
        {
            StatusMessage = $"'{existing.DisplayName}' is already a media catalog.";
            return;
        }

        // A blank alias shows the folder name until the catalog is renamed.
        var catalog = new MediaCatalog { Alias = "", RootPath = NormalizeCatalogRootPath(root) };
        Preferences.MediaCatalogs.Add(catalog);
        _ = _preferencesService.SavePreferencesAsync(Preferences);
        RefreshMediaCatalogs();
        StatusMessage = $"Added media catalog '{catalog.DisplayName}'.";
    }

    /// <summary>
    /// Opens the name dialog in create-folder mode; ConfirmRenameMedia then calls
    /// ConfirmCreateMediaFolder.
    /// </summary>
    private void CreateMediaFolder()
    {
        _renamingMediaAsset = null;
        _renamingMediaFolder = null;
        _renamingMediaCatalog = null;
        _isCreatingMediaFolder = true;
        MediaRenameTitle = "New folder";
        MediaRenameText = string.Empty;
        IsRenameMediaDialogOpen = true;
        StatusMessage = string.IsNullOrWhiteSpace(MediaFolderFilter)
            ? "Name the new folder."
            : $"Name the new folder in {DisplayMediaFolderPath(MediaFolderFilter)}.";
    }

    /// <summary>
    /// Creates the folder under the open folder of the current scope. Returns false, leaving the
    /// dialog open, when the name is empty, reserved or already taken there.
    /// </summary>
    private bool ConfirmCreateMediaFolder(string name)
    {
        // The same name rules as a folder rename apply: one segment, not blank and not "All".
        var folderName = NormalizeMediaFolderName(name);
        if (string.IsNullOrWhiteSpace(folderName) ||
            folderName.Equals("All", StringComparison.OrdinalIgnoreCase))
        {
            StatusMessage = "Folder name is invalid or reserved.";
            return false;
        }

        // The folder is placed under the open folder: "new" with "clips" open gives "clips/new",
        // and with the root open gives "new".
        var target = CombineMediaFolderPath(MediaFolderFilter, folderName);
        var folders = IsGlobalMediaScope ? Preferences.GlobalMediaFolders : Project.Settings.Workspace.MediaFolders;
        // A name counts as taken when the target is registered or is used by any asset, or when
        // any folder or asset lies under it, all ignoring case.
        if (ActiveMediaAssets().Select(asset => asset.Folder).Concat(folders)
            .Any(item => IsMediaFolderOrChild(item ?? "", target)))
        {
            StatusMessage = $"Folder '{folderName}' already exists here.";
            return false;
        }

        folders.Add(target);
        if (IsGlobalMediaScope)
        {
            _ = _preferencesService.SavePreferencesAsync(Preferences);
        }

        RefreshMediaSearch();
        StatusMessage = $"Created folder {DisplayMediaFolderPath(target)}.";
        return true;
    }

    private void NavigateMediaFolderUp()
    {
        // At the root the parent of "" is "", so going up stays at the root.
        MediaFolderFilter = ParentMediaFolderPath(MediaFolderFilter);
        StatusMessage = string.IsNullOrWhiteSpace(MediaFolderFilter)
            ? "Media folder: root."
            : $"Media folder: {DisplayMediaFolderPath(MediaFolderFilter)}.";
    }

    private void MoveMediaToActiveFolder(object? parameter)
    {
        if (parameter is not MediaAsset asset)
        {
            return;
        }

        // The asset moves into the open folder; an empty filter means the root.
        _mediaLibrary.SetFolder(asset, MediaFolderFilter);
        // A global asset carries its project copies along and is saved with the preferences.
        if (Preferences.GlobalMediaAssets.Contains(asset))
        {
            UpdateProjectGlobalMediaReferencesFolder(asset.Id, MediaFolderFilter);
            _ = _preferencesService.SavePreferencesAsync(Preferences);
        }

        RefreshMediaSearch();
        StatusMessage = string.IsNullOrWhiteSpace(MediaFolderFilter)
            ? $"Moved {asset.Name} to the root folder."
            : $"Moved {asset.Name} to {DisplayMediaFolderPath(MediaFolderFilter)}.";
    }

    /// <summary>
    /// Only assets of the library the browser shows can be cut, so a paste never crosses scopes.
    /// </summary>
    private bool IsActiveMediaAsset(MediaAsset media) => ActiveMediaAssets().Contains(media);

    private void CutMedia(object? parameter)
    {
        if (parameter is not MediaAsset asset || !IsActiveMediaAsset(asset))
        {
            return;
        }

        // Cutting only records the asset; nothing moves until a paste. The command states are
        // raised so that paste becomes available.
        _mediaClipboardAsset = asset;
        RaiseMediaAssetCommandStateChanged();
        StatusMessage = $"Cut {asset.Name}. Open a folder and paste it there.";
    }

    /// <summary>
    /// The parameter is not consulted. Paste stays available only while the cut asset belongs to
    /// the library the browser shows, so switching scope disables it.
    /// </summary>
    private bool CanPasteMediaIntoFolder(object? parameter) =>
        _mediaClipboardAsset is not null && IsActiveMediaAsset(_mediaClipboardAsset);

    /// <summary>
    /// Moves the cut asset into the folder of a browser folder item, a folder path, or (without a
    /// parameter) the open folder, and ends the cut.
    /// </summary>
    private void PasteMediaIntoFolder(object? parameter)
    {
        if (!CanPasteMediaIntoFolder(parameter))
        {
            return;
        }

        var asset = _mediaClipboardAsset;
        // A folder item gives its FolderTarget as it is, a string is normalised first, and
        // anything else, null included, uses the open folder.
        var folder = parameter switch
        {
            MediaBrowserItemViewModel item => item.FolderTarget,
            string path => NormalizeMediaFolderPath(path),
            _ => MediaFolderFilter
        };
        _mediaLibrary.SetFolder(asset, folder);
        if (Preferences.GlobalMediaAssets.Contains(asset))
        {
            UpdateProjectGlobalMediaReferencesFolder(asset.Id, folder);
            _ = _preferencesService.SavePreferencesAsync(Preferences);
        }

        // The cut ends after the move, and the command states are raised so that paste is disabled
        // again.
        _mediaClipboardAsset = null;
        RefreshMediaSearch();
        RaiseMediaAssetCommandStateChanged();
        StatusMessage = string.IsNullOrWhiteSpace(folder)
            ? $"Moved {asset.Name} to the root folder."
            : $"Moved {asset.Name} to {DisplayMediaFolderPath(folder)}.";
    }

    /// <summary>
    /// The media preview shows images, videos and audio whose file is on disk and whose
    /// generation has finished.
    /// </summary>
    private bool CanPreviewMediaAsset(MediaAsset media) =>
        media.Kind is AssetKind.Image or AssetKind.Video or AssetKind.Audio
        && !string.IsNullOrWhiteSpace(media.SourcePath)
        && IsMediaAssetReadyForCanvas(media)
        && ResolvePlayableMediaPath(media) is not null;

    private void PreviewMediaAsset(object? parameter)
    {
        if (parameter is not MediaAsset asset || !CanPreviewMediaAsset(asset))
        {
            return;
        }

        // Setting AiProjectPreviewAsset is what brings the asset up in the preview.
        AiProjectPreviewAsset = asset;
        StatusMessage = "Previewing " + asset.Name + ".";
    }

    private bool CanCopyMediaPath(MediaAsset media) => ResolvePlayableMediaPath(media) is not null;

    private void CopyMediaPath(object? parameter)
    {
        // The path comes from ResolvePlayableMediaPath; when it gives null nothing is copied.
        if (parameter is not MediaAsset asset || ResolvePlayableMediaPath(asset) is not { } path)
        {
            return;
        }

        CopyTextToClipboard(path, $"the path of {asset.Name}");
    }

    private void CopyTextToClipboard(string text, string label)
    {
        // The WPF clipboard can throw a COMException, which is an ExternalException, when another
        // process holds the clipboard. That failure and an InvalidOperationException are reported
        // instead of being raised.
        try
        {
            System.Windows.Clipboard.SetText(text);
            StatusMessage = $"Copied {label} to the clipboard.";
        }
        catch (Exception exception) when (exception is ExternalException or InvalidOperationException)
        {
            StatusMessage = $"Could not copy {label} to the clipboard.";
        }
    }

    /// <summary>
    /// Finds the generation provider whose status key the asset carries, with that status.
    /// Assets that were imported rather than generated have none.
    /// </summary>
    private static bool TryGetGeneratedMediaStatus(
        MediaAsset asset,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out GeneratedMediaStatusDefinition? provider,
        out string status)
    {
        // Definitions are tried in list order, and the first one with a non-blank status on the
        // asset wins. The status is trimmed before it is compared.
        foreach (var definition in GeneratedMediaStatusDefinitions)
        {
            if (asset.Metadata.TryGetValue(definition.StatusKey, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                provider = definition;
                status = value.Trim();
                return true;
            }
        }

        provider = null;
        status = "";
        return false;
    }

    /// <summary>
    /// Imported media is always ready; generated media only once its provider status is "ready".
    /// </summary>
    private static bool IsMediaAssetReadyForCanvas(MediaAsset asset) =>
        !TryGetGeneratedMediaStatus(asset, out _, out var status)
        || status.Equals("ready", StringComparison.OrdinalIgnoreCase);

    private static string MediaAssetNotReadyMessage(MediaAsset asset)
    {
        // An asset with no provider status gets a "ready" message.
        if (!TryGetGeneratedMediaStatus(asset, out var provider, out var status))
        {
            return $"{asset.Name} is ready.";
        }

        // A failed asset names its provider in lower case and points to the error dialog; any
        // other state is shown in lower case, for example "(generating)".
        return status.Equals("failed", StringComparison.OrdinalIgnoreCase)
            ? $"{ProviderNeutralMediaTitle(asset.Name)} failed in the {provider.ProviderName.ToLowerInvariant()}; open its error for details."
            : $"{ProviderNeutralMediaTitle(asset.Name)} is not ready yet ({status.ToLowerInvariant()}).";
    }

    /// <summary>
    /// Shows a media name without the generation service's brand: provider names become "AI".
    /// A blank name reads "Generated media".
    /// </summary>
    private static string ProviderNeutralMediaTitle(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Generated media";
        }

        // Provider names are replaced with "AI" as whole words, ignoring case, and both spaced and
        // unspaced forms are matched.
        var neutral = System.Text.RegularExpressions.Regex.Replace(
            name,
            @"\b(Google\s+Veo|Veo|Gemini|ModelsLab|Fish\s*Audio|Suno(API)?|DeepSeek)\b",
            "AI",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // "Suno AI music" would otherwise read "AI AI music".
        neutral = System.Text.RegularExpressions.Regex.Replace(neutral, @"\bAI(\s+AI\b)+", "AI");
        // Runs of two or more whitespace characters left by the replacements become one space, and
        // the ends are trimmed.
        return System.Text.RegularExpressions.Regex.Replace(neutral, @"\s{2,}", " ").Trim();
    }

    /// <summary>
    /// Re-queries the commands whose availability follows an asset's generation state, the media
    /// scope or the cut asset.
    /// </summary>
    private void RaiseMediaAssetCommandStateChanged()
    {
        (AddSelectedMediaToCanvasCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (PreviewMediaAssetCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CopyMediaPathCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CutMediaCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (PasteMediaIntoFolderCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RetryGoogleVeoMediaCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Folder paths use "/" between segments with no empty segments and no outer slashes; "\" is
    /// accepted. Blank input gives "" (the root).
    /// </summary>
    private static string NormalizeMediaFolderPath(string? path)
    {
        // Splits on both separators, trims each segment and drops empty ones. For example, " a \
        // /b/ " gives "a/b", and null or blank input gives "".
        return string.Join('/', (path ?? "").Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// A folder name is one segment: separators split it into words joined by spaces.
    /// </summary>
    private static string NormalizeMediaFolderName(string name)
    {
        // Splits on both separators and joins the words with spaces, so "raw/day 1" gives "raw day
        // 1".
        return string.Join(' ', name.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// "a/b/c" gives "a/b"; a top-level folder gives "" (the root).
    /// </summary>
    private static string ParentMediaFolderPath(string path)
    {
        // The path is normalised first, so a trailing slash does not change the parent.
        var normalized = NormalizeMediaFolderPath(path);
        var slash = normalized.LastIndexOf('/');
        return slash < 0 ? "" : normalized[..slash];
    }

    private static string CombineMediaFolderPath(string parent, string name)
    {
        // Joining with "/" and normalising lets an empty parent work: "" and "new" give "new".
        return NormalizeMediaFolderPath(parent + "/" + name);
    }

    /// <summary>
    /// "a/b" reads "a / b".
    /// </summary>
    private static string DisplayMediaFolderPath(string path)
    {
        // The root, "", splits into one empty segment and so reads "".
        return string.Join(" / ", NormalizeMediaFolderPath(path).Split('/'));
    }
}
