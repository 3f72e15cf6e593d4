/*
 * Turns layer and clip state into what the editor shows and plays. It draws simple layer previews
 * into a DrawingContext and resolves image or sprite-sheet video frames. It parses brushes and
 * loads bitmaps, falling back when input is missing or invalid. It keeps the bound audio-preview
 * collection in step with the clips under the playhead. It rebuilds the media browser, catalog and
 * voice lists from the project, preferences and the current search text. The refresh methods read
 * shared view-model state such as SearchQuery, MediaFolderFilter and the media kind and favorites
 * filters, so they should run after that state changes.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rentator.App.Infrastructure;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Fills the whole rect with the fill brush, then lays a 42-unit accent strip at 72% opacity
    /// down its left edge; fill falls back to the first colour string and accent to the second when
    /// the preview's strings are blank or unparseable.
    /// </summary>
    private static void DrawGenericPreview(DrawingContext context, LayerPreviewViewModel preview, Rect rect)
    {
        var fill = BrushFromString(preview.PreviewFillBrush, "#24313C");
        var accent = BrushFromString(preview.PreviewAccentBrush, "#4EA1D3");
        // The strip width is fixed, so on a rect narrower than 42 the clip trims it to the rect;
        // the Pop below must pair with this push or later drawing on the same context stays
        // clipped.
        context.PushClip(new RectangleGeometry(rect));
        context.DrawRectangle(fill, null, rect);
        context.DrawRectangle(BrushWithOpacity(accent, 0.72), null, new Rect(rect.Left, rect.Top, 42, rect.Height));
        context.Pop();
    }

    /// <summary>
    /// Picks the outline by an exact, case-sensitive match on ShapeType; any other value, null
    /// included, fills the whole rect. Unlike the generic preview, no clip is pushed here.
    /// </summary>
    private static void DrawShapePreview(DrawingContext context, LayerPreviewViewModel preview, Rect rect)
    {
        var fill = preview.ShapeFillBrush;
        switch (preview.ShapeType)
        {
            case "circle":
                // The radii are half the width and half the height, so a non-square rect gets an
                // ellipse that touches all four edges, not a true circle.
                context.DrawEllipse(fill, null, new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2), rect.Width / 2, rect.Height / 2);
                break;
            case "triangle":
                var triangle = new StreamGeometry();
                using (var geometry = triangle.Open())
                {
                    // The apex sits at the top centre and the base runs along the bottom edge; the
                    // figure is filled and closed, so the third side back to the apex is implied.
                    geometry.BeginFigure(new Point(rect.X + rect.Width / 2, rect.Y), true, true);
                    geometry.LineTo(new Point(rect.X + rect.Width, rect.Y + rect.Height), true, false);
                    geometry.LineTo(new Point(rect.X, rect.Y + rect.Height), true, false);
                }

                triangle.Freeze();
                context.DrawGeometry(fill, null, triangle);
                break;
            case "square":
                // The side is the shorter dimension and the square is centred: a 100x60 rect at
                // (0,0) gives a 60x60 square at x 20, y 0.
                var size = Math.Min(rect.Width, rect.Height);
                context.DrawRectangle(fill, null, new Rect(rect.X + (rect.Width - size) / 2, rect.Y + (rect.Height - size) / 2, size, size));
                break;
            default:
                context.DrawRectangle(fill, null, rect);
                break;
        }
    }

    /// <summary>
    /// Works on a clone so the source brush, which may be frozen, is left untouched; the opacity is
    /// clamped into 0..1 and the result is frozen before it is returned.
    /// </summary>
    private static Brush BrushWithOpacity(Brush source, double opacity)
    {
        var clone = source.Clone();
        clone.Opacity = Math.Clamp(opacity, 0, 1);
        clone.Freeze();
        return clone;
    }

    private BitmapSource? TryResolvePreviewBitmap(LayerPreviewViewModel preview)
    {
        // Video layers take a frame from their preview sprite sheet; other layers load their
        // source image and then pass through colour keying with the layer's key colour, tolerance
        // and softness.
        if (preview.IsVideoMediaLayer || preview.IsFrameDrivenVideoMediaLayer)
            return TryResolveVideoFrame(preview);

        var bitmap = ProjectImageCache.Load(preview.MediaSourcePath, ProjectFolder);
        return TransparentColorKeyBitmapProcessor.Apply(
            bitmap,
            preview.TransparentColorKeyEnabled,
            preview.TransparentColorKeyColor,
            preview.TransparentColorKeyTolerance,
            preview.TransparentColorKeySoftness);
    }

    private BitmapSource? TryResolveVideoFrame(LayerPreviewViewModel preview)
    {
        var sheet = ProjectImageCache.Load(preview.MediaPreviewImagePath, ProjectFolder);
        // The pattern is true when the sheet is null or has no width, so past this guard the sheet
        // is non-null with positive dimensions.
        if (sheet?.PixelWidth is not > 0 || sheet.PixelHeight <= 0)
            return null;

        // The frame width is clamped into 1..sheet width, so the division below never divides by
        // zero and yields at least one frame; a sheet 1050 wide with 100-wide frames gives 10
        // frames and its last 50 pixels are never shown.
        var frameWidth = Math.Clamp(preview.MediaPreviewFrameWidth, 1, sheet.PixelWidth);
        var frameCount = Math.Max(1, sheet.PixelWidth / frameWidth);
        // Playback progress is position over duration, capped just under 1; a zero or negative
        // duration gives 0 and so the first frame.
        var progress = preview.MediaDuration.TotalMilliseconds <= 0
            ? 0
            : Math.Clamp(preview.MediaPosition.TotalMilliseconds / preview.MediaDuration.TotalMilliseconds, 0, 0.999999);
        // Rounds progress across the frame range: 10 frames at 5 s of 10 s gives 0.5 × 9 = 4.5,
        // rounded away from zero to 5, so the crop starts at x 500.
        var frameIndex = Math.Clamp((int)Math.Round(progress * Math.Max(0, frameCount - 1), MidpointRounding.AwayFromZero), 0, frameCount - 1);
        var sourceX = frameIndex * frameWidth;
        var width = Math.Min(frameWidth, sheet.PixelWidth - sourceX);
        if (width <= 0)
            return null;

        // The crop always spans the sheet's full height, because frames are laid out side by side
        // in a single row.
        var cropped = new CroppedBitmap(sheet, new Int32Rect(sourceX, 0, width, sheet.PixelHeight));
        cropped.Freeze();
        return cropped;
    }

    /// <summary>
    /// Resolves forward slashes to the platform separator and relative paths against the project
    /// folder; a relative path with no project folder, a blank path or a missing file returns null.
    /// </summary>
    private static BitmapSource? LoadBitmapSource(string? path, string projectFolder)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            var normalized = path.Replace('/', Path.DirectorySeparatorChar);
            var fullPath = Path.IsPathRooted(normalized)
                ? normalized
                : string.IsNullOrWhiteSpace(projectFolder) ? "" : Path.GetFullPath(Path.Combine(projectFolder, normalized));
            if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath)) return null;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole file during EndInit so the file is not held open
            // afterwards, and IgnoreImageCache makes a changed file on disk load fresh rather than
            // come from WPF's image cache.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.UriSource = new Uri(fullPath, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or UnauthorizedAccessException or UriFormatException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// A blank value uses the fallback directly and an unparseable one is caught and replaced by
    /// the fallback, so the fallback must itself be a valid brush string or the catch block throws.
    /// </summary>
    private static Brush BrushFromString(string? value, string fallback)
    {
        try
        {
            var converter = new BrushConverter();
            var brush = (Brush?)converter.ConvertFromString(string.IsNullOrWhiteSpace(value) ? fallback : value);
            if (brush is null)
                brush = (Brush?)converter.ConvertFromString(fallback);
            brush!.Freeze();
            return brush;
        }
        catch (Exception exception) when (exception is NotSupportedException or FormatException or ArgumentException)
        {
            var fallbackBrush = (Brush?)new BrushConverter().ConvertFromString(fallback);
            fallbackBrush!.Freeze();
            return fallbackBrush;
        }
    }

    /// <summary>
    /// Reconciles ActiveAudioPreviews in place instead of replacing it, so items that stay active
    /// keep their object identity. Stale clips are removed first, then each wanted clip is inserted
    /// or moved to its slot and refreshed, leaving the collection in the builder's order.
    /// </summary>
    private void SyncAudioPlaybackPreviews()
    {
        var previews = BuildAudioPlaybackPreviews().ToList();
        var activeIds = previews.Select(item => item.ClipId).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Walks backwards so RemoveAt does not shift indices that are still to be checked.
        for (var index = ActiveAudioPreviews.Count - 1; index >= 0; index--)
        {
            if (!activeIds.Contains(ActiveAudioPreviews[index].ClipId))
                ActiveAudioPreviews.RemoveAt(index);
        }

        for (var index = 0; index < previews.Count; index++)
        {
            var preview = previews[index];
            // Case-insensitive linear search for the clip's current slot, giving -1 when the clip
            // is new.
            var currentIndex = ActiveAudioPreviews
                .Select((item, itemIndex) => new { item, itemIndex })
                .FirstOrDefault(item => string.Equals(item.item.ClipId, preview.ClipId, StringComparison.OrdinalIgnoreCase))?.itemIndex ?? -1;

            if (currentIndex < 0)
            {
                // A new preview is inserted as built; the index is capped at the current count so
                // Insert cannot run past the end.
                ActiveAudioPreviews.Insert(Math.Min(index, ActiveAudioPreviews.Count), preview);
                continue;
            }

            if (currentIndex != index)
                ActiveAudioPreviews.Move(currentIndex, index);

            // An existing item takes the freshly built preview's state through UpdateFrom, and the
            // freshly built object is then dropped.
            ActiveAudioPreviews[index].UpdateFrom(preview);
        }
    }

    /// <summary>
    /// Imported audio in one of the four listed formats plays from its own path; generated music,
    /// whatever its extension, and every other format go through MP3 normalisation into a
    /// PreviewCache folder under the asset's storage root.
    /// </summary>
    private string ResolvePlayableAudioPath(MediaAsset asset, string mediaPath)
    {
        var extension = Path.GetExtension(mediaPath).ToLowerInvariant();
        var isGeneratedMusic = IsGeneratedMusicAsset(asset);
        if (!isGeneratedMusic &&
            (extension == ".mp3" ||
             extension == ".wav" ||
             extension == ".m4a" ||
             extension == ".aac"))
        {
            return mediaPath;
        }

        var storageRoot = MediaStorageRootForAsset(asset);
        var playbackCacheFolder = Path.Combine(storageRoot, "PreviewCache");
        return NormalizeAudioToMp3(mediaPath, asset, playbackCacheFolder, "rentator.audioPlaybackNormalize", isGeneratedMusic);
    }

    private static bool IsGeneratedMusicAsset(MediaAsset asset)
    {
        // Either generation status key or a "music" tag in any case marks the asset, so an
        // imported file tagged "music" is also normalised.
        return asset.Metadata.ContainsKey(SunoStatusMetadataKey) ||
               asset.Metadata.ContainsKey("rentator.modelsLab.music.status") ||
               asset.Tags.Any(tag => tag.Equals("music", StringComparison.OrdinalIgnoreCase));
    }

    private void RefreshMediaSearch()
    {
        var assets = ActiveMediaAssets();
        foreach (var asset in assets)
            NormalizeGeneratedMediaDisplayName(asset);
        // The image filter also admits video and animation assets; any other kind filter matches
        // that kind exactly.
        if (_mediaKindFilter == AssetKind.Image)
            assets = assets.Where(item => item.Kind is AssetKind.Image or AssetKind.Video or AssetKind.Animation);
        else if (_mediaKindFilter is not null)
            assets = assets.Where(item => item.Kind == _mediaKindFilter.Value);
        if (_mediaFavoritesOnly)
            assets = assets.Where(item => item.IsFavorite);

        // Configured folders are merged with the folders assets use, so an empty configured folder
        // still appears; paths are normalised, blanks dropped, case-insensitive duplicates removed
        // and the rest sorted.
        var folderPaths = assets
            .Select(item => item.Folder)
            .Concat(IsProjectMediaScope ? Project.Settings.Workspace.MediaFolders : Preferences.GlobalMediaFolders)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => NormalizeMediaFolderPath(item))
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(item => item)
            .ToList();

        Replace(MediaFolders, new[] { "All" }.Concat(folderPaths));

        // With no folder selected, only assets at the root, those without a folder, are browsable,
        // not every asset.
        var browsableAssets = string.IsNullOrWhiteSpace(MediaFolderFilter)
            ? assets.Where(item => string.IsNullOrWhiteSpace(item.Folder))
            : assets.Where(item => string.Equals(NormalizeMediaFolderPath(item.Folder), MediaFolderFilter, StringComparison.OrdinalIgnoreCase));

        // A typed search looks through every folder of the scope, so "Move here" can fetch what
        // it finds elsewhere.
        var filtered = _mediaLibrary.Search(string.IsNullOrWhiteSpace(SearchQuery) ? browsableAssets : assets, SearchQuery, null, false, null, null);
        Replace(MediaAssets, filtered);
        var browserItems = new List<MediaBrowserItemViewModel>();
        // Each known folder path is cut down to the direct child of the current folder, so under
        // the root both "Clips" and "Clips/Intro" yield a single "Clips" entry.
        var childFolders = folderPaths
            .Select(path => ResolveDirectMediaFolder(path, MediaFolderFilter))
            .Where(folder => folder is not null)
            .Select(folder => folder!.Value)
            .DistinctBy(folder => folder.CanonicalPath, StringComparer.OrdinalIgnoreCase)
            .OrderBy(folder => folder.DisplayName, StringComparer.OrdinalIgnoreCase);
        browserItems.AddRange(childFolders.Select(folder => MediaBrowserItemViewModel.ForFolder(folder.DisplayName, folder.CanonicalPath)));
        // Inside a folder, the parent entry goes first, ahead of child folders and then assets.
        if (!string.IsNullOrWhiteSpace(MediaFolderFilter))
            browserItems.Insert(0, MediaBrowserItemViewModel.ForFolder("Up one level", ParentMediaFolderPath(MediaFolderFilter), isParentFolder: true));
        browserItems.AddRange(filtered.Select(asset => MediaBrowserItemViewModel.ForAsset(asset, MediaStorageRootForAsset(asset))));
        Replace(MediaBrowserItems, browserItems);
        OnPropertyChanged(nameof(MediaLibrarySummary));
    }

    /// <summary>
    /// Returns the first path segment below the current folder: path "Clips/Intro/Takes" under
    /// "Clips" gives prefix "Clips/", remainder "Intro/Takes" and display name "Intro". The
    /// trailing slash in the prefix keeps "ClipsOld" from matching "Clips", and the current folder
    /// itself yields null.
    /// </summary>
    private static (string DisplayName, string CanonicalPath)? ResolveDirectMediaFolder(string path, string currentFolder)
    {
        var normalized = NormalizeMediaFolderPath(path);
        var current = NormalizeMediaFolderPath(currentFolder);
        if (string.IsNullOrWhiteSpace(normalized))
            return null;

        var prefix = string.IsNullOrWhiteSpace(current) ? "" : current + "/";
        if (!normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return null;

        var remainder = normalized[prefix.Length..];
        if (string.IsNullOrWhiteSpace(remainder))
            return null;

        var slash = remainder.IndexOf('/');
        var displayName = slash < 0 ? remainder : remainder[..slash];
        return (displayName, CombineMediaFolderPath(current, displayName));
    }

    private void RefreshMediaCatalogs()
    {
        // Uses the same SearchQuery as the media search, matching a catalog's display name or root
        // path case-insensitively.
        var query = SearchQuery.Trim();
        var catalogs = Preferences.MediaCatalogs
            .Where(catalog => string.IsNullOrWhiteSpace(query) ||
                              catalog.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                              catalog.RootPath.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(catalog => catalog.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(catalog => catalog.RootPath, StringComparer.OrdinalIgnoreCase);
        Replace(MediaCatalogs, catalogs);
        OnPropertyChanged(nameof(MediaCatalogSummary));
        OnPropertyChanged(nameof(HasMediaCatalogs));
    }

    /// <summary>
    /// Reduces a root to a full path without trailing separators so differently written roots
    /// compare equal; if the path cannot be resolved, the trimmed input is used as is.
    /// </summary>
    private static string NormalizeCatalogRootPath(string path)
    {
        try
        {
            return Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException or UnauthorizedAccessException)
        {
            return path.Trim();
        }
    }

    /// <summary>
    /// Compares normalised roots ignoring case, so "C:\Media\" and "c:\media" count as the same
    /// root.
    /// </summary>
    private static bool CatalogRootEquals(string left, string right) =>
        NormalizeCatalogRootPath(left).Equals(NormalizeCatalogRootPath(right), StringComparison.OrdinalIgnoreCase);

    private void RefreshVoiceLibrary()
    {
        var query = VoiceLibrarySearchQuery.Trim();
        // Applies the favorites and gender filters before the text match on name, voice id or any
        // tag, then lists favorites first and the rest by name.
        var items = Preferences.GlobalVoiceProfiles
            .Where(voice => !VoiceLibraryFavoritesOnly || voice.IsFavorite)
            .Where(VoiceMatchesGenderFilter)
            .Where(voice => string.IsNullOrWhiteSpace(query) ||
                            voice.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                            voice.VoiceId.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                            voice.Tags.Any(tag => tag.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(voice => voice.IsFavorite)
            .ThenBy(voice => voice.Name, StringComparer.OrdinalIgnoreCase)
            .Select(voice => new VoiceLibraryItemViewModel(voice))
            .ToList();
        Replace(VoiceLibraryItems, items);
        OnPropertyChanged(nameof(VoiceLibrarySummary));
    }

    private void RefreshAiProjectVoicePicker()
    {
        var query = AiProjectVoiceSearchQuery.Trim();
        // Unlike the voice library, no favorites or gender filter applies; the current speaker
        // sorts first, then favorites, then names by the default string comparer.
        var items = Preferences.GlobalVoiceProfiles
            .Where(voice => string.IsNullOrWhiteSpace(query) ||
                            voice.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                            voice.VoiceId.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                            voice.Tags.Any(tag => tag.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(voice => VoiceMatchesAiProjectSpeaker(voice))
            .ThenByDescending(voice => voice.IsFavorite)
            .ThenBy(voice => voice.Name)
            .Select(voice => new VoiceLibraryItemViewModel(voice))
            .ToList();
        Replace(AiProjectVoicePickerItems, items);
        // Tells the add command to re-check whether it can run now that the list has changed.
        if (AddAiProjectVoiceCommand is RelayCommand relayCommand)
            relayCommand.RaiseCanExecuteChanged();
    }

    private void RefreshAiProjectSceneVoiceOptions()
    {
        var options = new List<AiProjectVoiceChoiceViewModel>
        {
            new("Same as project", "Same as project")
        };
        if (AiProjectPlan is not null)
        {
            options.AddRange(AiProjectPlan.Voices
                .Where(voice => !string.IsNullOrWhiteSpace(voice.VoiceId))
                .Select(voice => new AiProjectVoiceChoiceViewModel(voice.VoiceId, voice.Name)));
        }
        Replace(AiProjectSceneVoiceOptions, options);
    }

    /// <summary>
    /// One preview per audio clip under the playhead on an unmuted track, in track order. The
    /// media position follows the same rule as the layer previews (in point plus local time
    /// scaled by speed, held at the out point), and the volume is the clip volume times the
    /// asset's audio state volume, as in the export mix.
    /// </summary>
    private IEnumerable<AudioPlaybackPreviewViewModel> BuildAudioPlaybackPreviews()
    {
        var currentTime = Project.TimelineState.CurrentTime;
        // Lazy iterator, only evaluated when enumerated. A clip counts while the playhead is in
        // [Start, Start + Duration), so a clip ending at exactly the current time is skipped.
        foreach (var track in Project.TimelineTracks.Where(track => !track.IsMuted))
        {
            foreach (var clip in track.Clips.Where(IsClipInActiveGroupScope)
                         .Where(clip => clip.Start <= currentTime && currentTime < clip.Start + clip.Duration))
            {
                // Clips whose asset is not audio or has no playable file yield no preview.
                if (ResolveMediaAsset(clip.AssetId) is not { Kind: AssetKind.Audio } asset ||
                    ResolvePlayableMediaPath(asset) is not { } mediaPath)
                    continue;

                // Example: in point 2 s, start 10 s, playhead 13 s and speed 1.5 give 2 + 3 × 1.5
                // = 6.5 s into the media; speed is clamped into 0.01..16.
                var speed = Math.Clamp(clip.Speed, 0.01d, 16d);
                var position = clip.InPoint + TimeSpan.FromTicks((long)((currentTime - clip.Start).Ticks * speed));
                // The out point only caps the position when it lies after the in point.
                if (clip.OutPoint > clip.InPoint && position > clip.OutPoint)
                    position = clip.OutPoint;
                var volume = Math.Clamp(clip.Volume, 0d, 1d);
                // Only the first audio state for the asset counts: clip volume 0.8 with state
                // volume 0.5 plays at 0.4.
                if (Project.AudioClips.FirstOrDefault(state => string.Equals(state.SourceAssetId, asset.Id, StringComparison.OrdinalIgnoreCase)) is { } audioState)
                    volume *= Math.Clamp(audioState.Volume, 0d, 1d);
                yield return new AudioPlaybackPreviewViewModel(
                    clip.Id,
                    ResolvePlayableAudioPath(asset, mediaPath),
                    position,
                    volume,
                    speed,
                    IsTimelinePlaying);
            }
        }
    }

    /// <summary>
    /// Generated assets keep a provider-neutral name in the library, so a name that carries a
    /// generation service's brand is rewritten once. Imported media keeps its file name.
    /// </summary>
    private static void NormalizeGeneratedMediaDisplayName(MediaAsset asset)
    {
        // Assets without a generated-media status are left untouched.
        if (!TryGetGeneratedMediaStatus(asset, out _, out _))
            return;

        var neutral = ProviderNeutralMediaTitle(asset.Name);
        // The ordinal check assigns only when the name actually changes, since every media search
        // refresh calls this for each active asset.
        if (!string.Equals(neutral, asset.Name, StringComparison.Ordinal))
            asset.Name = neutral;
    }

    /// <summary>
    /// The AI project's speaker is the narration voice it currently uses (the plan's primary voice
    /// once the plan has one).
    /// </summary>
    private bool VoiceMatchesAiProjectSpeaker(GlobalVoiceProfile voice) =>
        !string.IsNullOrWhiteSpace(AiProjectAudioModelId)
        && voice.VoiceId.Equals(AiProjectAudioModelId, StringComparison.OrdinalIgnoreCase);
}
