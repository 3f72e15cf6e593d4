/*
 * Manages reusable content for the open project: it imports library templates, toggles favorites,
 * saves the active scene as a template, saves a selected group layer into the My Scenes
 * preferences list, and inserts saved or built-in groups back into the active scene. Template
 * import and group insertion go through _commandHistory so they can be undone. The import's undo
 * uses sets captured inside its do action, while group insertion uses whole before and after
 * snapshots. Saving a group clones its layers, clips and media, moving layer positions to the
 * group origin and clip starts to the group's start.
 */
using Rentator.App.Infrastructure;
using Rentator.Core.Studio;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Gives waveform peaks only to clips on audio tracks whose resolved asset is also audio and
    /// which have no peaks yet, so existing peaks are never rebuilt; clip content kinds are ensured
    /// first.
    /// </summary>
    private void EnsureAudioTimelineMetadata()
    {
        EnsureTimelineClipContentKinds();
        var audioClips = Project.TimelineTracks
            .Where(track => track.Kind == TrackKind.Audio)
            .SelectMany(track => track.Clips);

        foreach (var clip in audioClips)
        {
            var asset = ResolveMediaAsset(clip.AssetId);
            // A clip whose asset cannot be resolved yields null here and is skipped.
            if (asset?.Kind == AssetKind.Audio && clip.WaveformPeaks.Count == 0)
                clip.WaveformPeaks = BuildTimelineAudioWaveform(asset.Name);
        }
    }

    /// <summary>Imports a template into the open project using placeholder replacements.</summary>
    private void ApplyTemplate(object? parameter)
    {
        // Any parameter that is not a TemplatePackage is ignored with no status message.
        if (parameter is not TemplatePackage template)
            return;

        // Placeholder values passed to the import; for a project named "Demo" the headline becomes
        // "Demo story".
        var replacements = new Dictionary<string, string>
        {
            ["{{headline}}"] = Project.Name + " story",
            ["{{brand}}"] = "Current brand mark",
            ["{{voiceover}}"] = "Manual narration"
        };
        Scene? importedScene = null;
        var trackIdsBeforeImport = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var clipsBeforeImport = new HashSet<TimelineClip>();
        // importedScene and the pre-import track and clip sets are set inside the do action and
        // read by the undo action through the closure.
        _commandHistory.Execute(
            Project,
            "Import template " + template.Name,
            EditorCommandScope.Project,
            () =>
            {
                // The sets are captured when the do action runs, so they describe the project as
                // it stood just before that import.
                trackIdsBeforeImport = Project.TimelineTracks.Select(track => track.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                clipsBeforeImport = Project.TimelineTracks.SelectMany(track => track.Clips).ToHashSet();
                importedScene = _templateLibraryService.ImportIntoCurrentProject(Project, template.Id, replacements);
            },
            () =>
            {
                if (importedScene is not null)
                {
                    Project.Scenes.Remove(importedScene);
                    // Undo removes only the clips this import added, then any track the import
                    // created that is left empty.
                    foreach (var track in Project.TimelineTracks)
                    {
                        // Removes only clips tagged with this template that were absent before the
                        // import, so clips from an earlier import of the same template stay;
                        // ToList copies the matches so the track's list can be changed while
                        // looping.
                        foreach (var clip in track.Clips.Where(clip => clip.SourceTemplateId == template.Id && !clipsBeforeImport.Contains(clip)).ToList())
                            track.Clips.Remove(clip);
                    }
                    // A track is dropped only if its id was not present before the import and it
                    // now has no clips, so pre-existing tracks survive even when empty.
                    Project.TimelineTracks.RemoveAll(track => !trackIdsBeforeImport.Contains(track.Id) && !track.Clips.Any());
                }
            },
            $"{Project.Scenes.Count} scenes before template import.",
            "Imported reusable template " + template.Name + " with placeholder-safe animation links.");
        RefreshCollections();
        StatusMessage = $"Imported template '{template.Name}' into the current project.";
    }

    /// <summary>Toggles the favorite state on a template.</summary>
    private void ToggleTemplateFavorite(object? parameter)
    {
        if (parameter is not TemplatePackage template)
            return;

        _templateLibraryService.ToggleFavorite(Project, template.Id);
        RefreshCollections();
        // The message is chosen from template.IsFavorite as read after the toggle call.
        StatusMessage = template.IsFavorite
            ? $"Favorited template {template.Name}."
            : $"Removed template {template.Name} from favorites.";
    }

    /// <summary>Captures the active scene as a reusable template.</summary>
    private void SaveSceneAsTemplate()
    {
        // The new template is named after the active scene with a " reusable" suffix and passed
        // "User" as its last argument.
        var template = _templateLibraryService.SaveSceneAsTemplate(Project, ActiveScene, $"{ActiveScene.Name} reusable", "User");
        RefreshCollections();
        StatusMessage = $"Saved scene '{ActiveScene.Name}' as reusable template '{template.Name}'.";
    }

    private void SaveSelectedGroupToMyScenes(object? parameter)
    {
        var group = ResolveLayerParameter(parameter);
        // Nothing is saved when the parameter does not resolve to a layer of kind Group.
        if (group is null || group.Kind != LayerKind.Group)
        {
            StatusMessage = "Select a group before saving it to My Scenes.";
            return;
        }

        var reusableGroup = CreateReusableGroupTemplate(group);
        Preferences.MyScenes.Add(reusableGroup);
        // The group is added to the in-memory list before the save is requested.
        _preferencesService.SavePreferencesAsync(Preferences);
        RefreshSceneGroups();
        OnPropertyChanged(nameof(SceneLibrarySummary));
        StatusMessage = $"Saved {group.Name} to My Scenes.";
    }

    private ReusableGroupTemplate CreateReusableGroupTemplate(Layer group)
    {
        // The returned ids exclude the group itself, so it is appended for the set of saved
        // layers, while layerIds.Count in the description counts only descendants.
        var layerIds = CollectGroupDescendantLayerIds(group.Id);
        var savedLayerIds = layerIds.Append(group.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var groupClip = Project.TimelineTracks
            .SelectMany(track => track.Clips)
            .FirstOrDefault(clip => string.Equals(clip.LayerId, group.Id, StringComparison.OrdinalIgnoreCase));

        var originalClips = Project.TimelineTracks
            .SelectMany(track => track.Clips)
            .Where(clip => !string.IsNullOrWhiteSpace(clip.LayerId) && savedLayerIds.Contains(clip.LayerId!))
            .ToList();
        // The group's own clip sets the time origin; without one, the earliest clip of any saved
        // layer does, and zero if there are none.
        var start = groupClip?.Start ?? originalClips.Select(clip => clip.Start).DefaultIfEmpty(TimeSpan.Zero).Min();
        var originalDuration = groupClip?.Duration ?? ResolveReusableGroupDuration(originalClips, start);
        // Only layers in the active scene are cloned, even if clips elsewhere refer to saved ids.
        var clonedLayers = CloneLayers(ActiveScene.Layers.Where(layer => savedLayerIds.Contains(layer.Id)));

        // The reusable group owns its internal arrangement going forward, so child layers
        // are stored relative to the group's own origin (local coordinates).
        foreach (var clonedLayer in clonedLayers)
        {
            if (clonedLayer.Id.Equals(group.Id, StringComparison.OrdinalIgnoreCase))
            {
                clonedLayer.X = 0;
                clonedLayer.Y = 0;
            }
            else
            {
                // A group at (100, 50) with a child at (130, 70) stores the child at (30, 20).
                clonedLayer.X -= group.X;
                clonedLayer.Y -= group.Y;
            }
        }

        var clonedTracks = new List<TimelineTrack>();
        foreach (var track in Project.TimelineTracks)
        {
            var clonedClips = track.Clips
                .Where(clip => !string.IsNullOrWhiteSpace(clip.LayerId) && savedLayerIds.Contains(clip.LayerId!))
                .Select(CloneTimelineClip)
                .ToList();
            if (clonedClips.Count == 0)
                continue;
            foreach (var clonedClip in clonedClips)
            {
                // With start at 2 s, a clip at 5 s becomes 3 s; a clip starting before the origin
                // is clamped to zero.
                clonedClip.Start = clonedClip.Start < start ? TimeSpan.Zero : clonedClip.Start - start;
                // Selection, drag-preview and editor-scope flags are cleared so the stored clips
                // carry no editor state.
                clonedClip.IsSelected = false;
                clonedClip.IsDragPreviewSource = false;
                clonedClip.IsVisibleInEditorScope = false;
            }

            // A track is recreated only when it holds at least one saved clip; it keeps the
            // original id, name, kind and mute/solo flags.
            clonedTracks.Add(new TimelineTrack
            {
                Id = track.Id,
                Name = track.Name,
                Kind = track.Kind,
                IsMuted = track.IsMuted,
                IsSolo = track.IsSolo,
                Clips = clonedClips
            });
        }

        // Media ids come from both the cloned layers and the cloned clips; blank ids are dropped.
        var mediaIds = clonedLayers.Select(layer => layer.AssetId)
            .Concat(clonedTracks.SelectMany(track => track.Clips.Select(clip => clip.AssetId)))
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Project assets come before global ones, so DistinctBy keeps the project's copy when both
        // share an id.
        var mediaAssets = Project.MediaAssets.Concat(Preferences.GlobalMediaAssets)
            .Where(asset => mediaIds.Contains(asset.Id))
            .DistinctBy(asset => asset.Id)
            .Select(CloneMediaAsset)
            .ToList();
        var groupLayer = clonedLayers.First(layer => layer.Id.Equals(group.Id, StringComparison.OrdinalIgnoreCase));

        return new ReusableGroupTemplate
        {
            Name = group.Name,
            Category = "My Scenes",
            Description = $"{layerIds.Count} layer(s), {originalDuration:mm\\:ss\\.ff}.",
            Duration = originalDuration,
            Width = Math.Max(1, group.Width),
            Height = Math.Max(1, group.Height),
            PreviewLabel = ResolveReusableGroupPreviewLabel(clonedLayers, group.Name),
            GroupLayer = groupLayer,
            Layers = clonedLayers,
            TimelineTracks = clonedTracks,
            MediaAssets = mediaAssets,
            CreatedAt = DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow
        };
    }

    private static TimeSpan ResolveReusableGroupDuration(IReadOnlyCollection<TimelineClip> clips, TimeSpan start)
    {
        // With no clips the duration is 4 s, and with no clip ending after start it is also 4 s.
        // Otherwise it is floored at 100 ms, so start 1 s with the last end at 1.05 s gives 100
        // ms.
        if (clips.Count == 0)
            return TimeSpan.FromSeconds(4);
        var end = clips.Max(clip => clip.Start + clip.Duration);
        var duration = end > start ? end - start : TimeSpan.FromSeconds(4);
        return duration < TimeSpan.FromMilliseconds(100) ? TimeSpan.FromMilliseconds(100) : duration;
    }

    private static string ResolveReusableGroupPreviewLabel(IReadOnlyList<Layer> layers, string fallback)
    {
        // The first non-blank text layer in list order supplies the label, trimmed; otherwise the
        // group name is used.
        var label = layers.Where(layer => layer.Kind == LayerKind.Text && !string.IsNullOrWhiteSpace(layer.Text))
            .Select(layer => layer.Text.Trim())
            .FirstOrDefault();
        return string.IsNullOrWhiteSpace(label) ? fallback : label;
    }

    /// <summary>
    /// Repeats full passes over the layers, adding any layer whose parent (ParentGroupId, else
    /// GroupId) is already in the set, until a pass adds nothing. If grandchild B is listed before
    /// its parent A under group G, pass one adds A, pass two adds B, and pass three ends the loop.
    /// </summary>
    private HashSet<string> CollectGroupDescendantLayerIds(string groupId)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { groupId };
        var changed = true;

        while (changed)
        {
            changed = false;
            foreach (var candidate in ActiveScene.Layers)
            {
                var parentId = string.IsNullOrWhiteSpace(candidate.ParentGroupId)
                    ? candidate.GroupId
                    : candidate.ParentGroupId;
                if (string.IsNullOrWhiteSpace(parentId) || !result.Contains(parentId))
                    continue;
                changed |= result.Add(candidate.Id);
            }
        }

        // The seed id is removed so only descendants are returned.
        result.Remove(groupId);
        return result;
    }

    private void AddReusableGroupToCanvas(object? parameter)
    {
        if (parameter is not ReusableGroupTemplate template)
            return;
        // The success flag is discarded here; failures are reported through StatusMessage.
        TryAddReusableGroupById(template.Id);
    }

    /// <summary>
    /// Adds a reusable group into the active scene by id and optionally places it at a specific
    /// timeline moment and on a specific track.
    /// </summary>
    public bool TryAddReusableGroupById(
        string templateId,
        TimeSpan? timelineStart = null,
        double? canvasCenterX = null,
        double? canvasCenterY = null,
        int? preferredTimelineTrackIndex = null)
    {
        var template = FindReusableGroupTemplate(templateId);
        if (template is null)
        {
            StatusMessage = $"Reusable group {templateId} was not found.";
            return false;
        }

        // Without an explicit start the current time is used, and only an explicit start moves the
        // scrub position.
        var effectiveStart = timelineStart ?? Project.TimelineState.CurrentTime;
        if (timelineStart.HasValue)
            TimelineScrubSeconds = effectiveStart.TotalSeconds;

        // The insert is applied directly between two snapshots, so the command's do action
        // restores the after state and its undo restores the before state.
        var before = CaptureGroupEditingSnapshot();
        var addedLayer = AddReusableGroupCore(template, effectiveStart, canvasCenterX, canvasCenterY, preferredTimelineTrackIndex);
        var after = CaptureGroupEditingSnapshot();
        _commandHistory.Execute(
            Project,
            "Add reusable group " + template.Name,
            EditorCommandScope.Group,
            () => RestoreGroupEditingSnapshot(after),
            () => RestoreGroupEditingSnapshot(before),
            $"{before.Layers.Count} layer(s) before reusable group insert.",
            "Inserted reusable group " + template.Name + " with child layers and nested timeline.");
        RefreshCollections();
        StatusMessage = $"Added {addedLayer.Name} from My Scenes.";
        return true;
    }

    /// <summary>
    /// Looks up a reusable group template by its id across both the user's saved
    /// My Scenes templates and the built-in library.
    /// </summary>
    private ReusableGroupTemplate? FindReusableGroupTemplate(string templateId)
    {
        // My Scenes is searched first, so a saved template with the same id as a built-in one
        // takes precedence.
        return Preferences.MyScenes.FirstOrDefault(item => item.Id.Equals(templateId, StringComparison.OrdinalIgnoreCase))
               ?? BuiltInSceneGroups.FirstOrDefault(item => item.Id.Equals(templateId, StringComparison.OrdinalIgnoreCase));
    }
}
