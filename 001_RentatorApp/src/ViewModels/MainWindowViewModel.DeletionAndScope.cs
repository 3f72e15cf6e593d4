/*
 * Deletes canvas layers and timeline clips as one undoable command, and keeps group scope,
 * selection state and deep copies of editor data consistent around that. DeleteSelectedElement
 * gathers the selection and widens it through group membership with LayersForDeletion. It then
 * hands layers and clips to DeleteLayersAndClips, which records each item's index so the undo
 * action can put it back in place. Selection is held twice, as id lists in Project.Selection and
 * as IsSelected flags on each layer and clip, and the capture, restore and clear helpers update
 * both together. Group-editing snapshots swap in cloned layer and track lists, then prune the open
 * group path and recompute clip visibility.
 */
using System.Linq;
using System.Text.Json;
using Rentator.Core.Studio;
using Rentator.App.Infrastructure;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private void DeleteSelectedElement()
    {
        var clips = SelectedClips().ToList();
        // The active layer counts as selected even when it is not in SelectedLayers, so pressing
        // Delete with only an active layer still removes it.
        var layerIds = SelectedLayers().Select(layer => layer.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(Project.Selection.ActiveLayerId))
            layerIds.Add(Project.Selection.ActiveLayerId);

        // On the timeline, a layer is removed only if every clip bound to it is selected. For
        // example, with clips A and B on layer L, deleting only A keeps L because B remains, while
        // deleting both also removes L.
        if (_lastSelectionSurface == "Timeline" && clips.Count > 0)
        {
            var selectedClipIds = clips.Select(clip => clip.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var remainingLayerIds = Project.TimelineTracks
                .SelectMany(track => track.Clips)
                .Where(clip => !selectedClipIds.Contains(clip.Id))
                .Select(clip => clip.LayerId)
                .Where(layerId => !string.IsNullOrWhiteSpace(layerId))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var orphanedLayerIds = clips
                .Select(clip => clip.LayerId)
                .Where(layerId => !string.IsNullOrWhiteSpace(layerId) && !remainingLayerIds.Contains(layerId))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            const string timelineDeleteStatus = "Deleted selected timeline item; track row was preserved.";
            var orphanedLayers = ActiveScene.Layers.Where(layer => orphanedLayerIds.Contains(layer.Id)).ToList();
            // If no snapshot could be taken, for example because the clips sit on no track,
            // control falls through to the general layer-based deletion below.
            if (DeleteLayersAndClips(orphanedLayers, clips, "Delete selected timeline item", timelineDeleteStatus))
                return;
        }

        // When no layer is selected at all, the selected clips' layers are used, so the layer a
        // clip is bound to is removed along with the clip.
        if (layerIds.Count == 0)
        {
            foreach (var clip in clips.Where(clip => !string.IsNullOrWhiteSpace(clip.LayerId)))
                layerIds.Add(clip.LayerId);
        }

        var layersToDelete = LayersForDeletion(layerIds);
        // Every clip bound to a layer being deleted is removed as well, together with the selected
        // clips. DistinctBy keeps a clip selected directly and through its layer from being
        // captured twice.
        var clipsToRemove = Project.TimelineTracks
            .SelectMany(track => track.Clips)
            .Where(clip => !string.IsNullOrWhiteSpace(clip.LayerId) && layersToDelete.Any(layer => layer.Id == clip.LayerId))
            .Concat(clips)
            .DistinctBy(clip => clip.Id)
            .ToList();

        // DeleteLayersAndClips returns false only when neither a layer nor a clip could be
        // snapshotted, which is the case reported as an empty selection.
        if (!DeleteLayersAndClips(layersToDelete, clipsToRemove, "Delete selected item", "Deleted selected item; timeline tracks were preserved."))
            StatusMessage = "Select a canvas object or timeline item before pressing Delete.";
    }

    private bool DeleteLayersAndClips(IReadOnlyCollection<Layer> layers, IReadOnlyCollection<TimelineClip> clips, string commandName, string status)
    {
        // Layers not in the active scene are dropped. Sorting by ascending index lets undo
        // reinsert in order and land each layer at its old position: layers taken from 2 and 5 go
        // back to 2, then to 5.
        var layerSnapshots = layers
            .Where(layer => ActiveScene.Layers.Contains(layer))
            .Select(layer => new DeletedLayerSnapshot(layer, ActiveScene.Layers.IndexOf(layer)))
            .OrderBy(snapshot => snapshot.Index)
            .ToList();
        // ToList forces the lazy capture now, so clip indexes are read before any removal shifts
        // them.
        var clipSnapshots = CaptureDeletedClipSnapshots(clips).ToList();

        if (layerSnapshots.Count == 0 && clipSnapshots.Count == 0)
            return false;

        // The selection is captured before the command runs because the removing action clears it,
        // and undo needs it back.
        var previousSelection = CaptureSelectionSnapshot();
        _commandHistory.Execute(
            Project,
            commandName,
            EditorCommandScope.Timeline,
            () =>
            {
                // Clips are removed by reference from the track recorded in the snapshot.
                foreach (var snapshot in clipSnapshots)
                    snapshot.Track.Clips.Remove(snapshot.Clip);
                foreach (var snapshot in layerSnapshots)
                    ActiveScene.Layers.Remove(snapshot.Layer);

                ClearSelectionState();
                _inspectorDrawerService.BuildForSelection(Project);
            },
            () =>
            {
                foreach (var snapshot in layerSnapshots)
                {
                    // Only missing layers are reinserted. The index is clamped because the list
                    // may have shrunk since capture, in which case the layer goes at the end.
                    if (!ActiveScene.Layers.Contains(snapshot.Layer))
                        ActiveScene.Layers.Insert(Math.Clamp(snapshot.Index, 0, ActiveScene.Layers.Count), snapshot.Layer);
                }

                foreach (var snapshot in clipSnapshots)
                {
                    // The track is looked up by id because the live list may hold a different
                    // track object with the same id. If no track has that id, the snapshot's own
                    // track is added back.
                    var currentTrack = Project.TimelineTracks.FirstOrDefault(candidate => candidate.Id == snapshot.Track.Id);
                    if (currentTrack is null)
                    {
                        currentTrack = snapshot.Track;
                        Project.TimelineTracks.Add(currentTrack);
                    }

                    // The Contains check is by reference and keeps a clip from being inserted
                    // twice. The clamp guards against a track that now has fewer clips.
                    if (!currentTrack.Clips.Contains(snapshot.Clip))
                        currentTrack.Clips.Insert(Math.Clamp(snapshot.Index, 0, currentTrack.Clips.Count), snapshot.Clip);
                }

                RestoreSelectionSnapshot(previousSelection);
                _inspectorDrawerService.BuildForSelection(Project);
            },
            $"{layerSnapshots.Count} layer(s), {clipSnapshots.Count} clip(s).",
            "Selected item removed while timeline tracks stayed in place.");
        // The collections are refreshed after the command call, so bound views pick up the
        // removal.
        RefreshCollections();
        StatusMessage = status;
        return true;
    }

    /// <summary>
    /// Duplicate ids are skipped case-insensitively, and clips that TrackForClip cannot place on a
    /// track are left out. Each yielded index is the clip's position within its track at the moment
    /// it is enumerated.
    /// </summary>
    private IEnumerable<DeletedClipSnapshot> CaptureDeletedClipSnapshots(IEnumerable<TimelineClip> clips)
    {
        var captured = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var clip in clips)
        {
            if (!captured.Add(clip.Id))
                continue;

            var track = TrackForClip(clip);
            if (track is null)
                continue;

            yield return new DeletedClipSnapshot(track, clip, track.Clips.IndexOf(clip));
        }
    }

    /// <summary>
    /// Repeats passes over the scene until one adds nothing, so members of nested groups are
    /// reached in any list order. A layer joins if its ParentGroupId or its GroupId is already in
    /// the set. Results come back in scene order.
    /// </summary>
    private List<Layer> LayersForDeletion(IEnumerable<string> rootLayerIds)
    {
        var rootIds = rootLayerIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (rootIds.Count == 0)
            return [];

        var expandedIds = new HashSet<string>(rootIds, StringComparer.OrdinalIgnoreCase);
        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var layer in ActiveScene.Layers)
            {
                if ((!string.IsNullOrWhiteSpace(layer.ParentGroupId) && expandedIds.Contains(layer.ParentGroupId)) ||
                    (!string.IsNullOrWhiteSpace(layer.GroupId) && expandedIds.Contains(layer.GroupId)))
                {
                    changed |= expandedIds.Add(layer.Id);
                }
            }
        }

        return ActiveScene.Layers.Where(layer => expandedIds.Contains(layer.Id)).ToList();
    }

    /// <summary>
    /// A clip whose layer id matches no layer yields null and not the active layer. Any parameter
    /// that is not a layer, preview or bound clip falls back to ActiveLayer().
    /// </summary>
    private Layer? ResolveLayerParameter(object? parameter)
        => parameter switch
        {
            Layer layer => layer,
            LayerPreviewViewModel layerPreview => layerPreview.Layer,
            TimelineClip clip when !string.IsNullOrWhiteSpace(clip.LayerId) => ActiveScene.Layers.FirstOrDefault(candidate => candidate.Id == clip.LayerId),
            _ => ActiveLayer()
        };

    /// <summary>
    /// Layers and tracks are deep-cloned and the open path is copied, so later edits cannot change
    /// the stored snapshot.
    /// </summary>
    private GroupEditingSnapshot CaptureGroupEditingSnapshot()
        => new(
            CloneLayers(ActiveScene.Layers),
            CloneTimelineTracks(Project.TimelineTracks),
            CaptureSelectionSnapshot(),
            [.. _openGroupPath]);

    /// <summary>
    /// The snapshot is cloned again on restore, so the same snapshot can be restored more than
    /// once. The path is pruned against the restored layers before selection and clip visibility
    /// are recomputed.
    /// </summary>
    private void RestoreGroupEditingSnapshot(GroupEditingSnapshot snapshot)
    {
        ActiveScene.Layers.Clear();
        ActiveScene.Layers.AddRange(CloneLayers(snapshot.Layers));
        Project.TimelineTracks.Clear();
        Project.TimelineTracks.AddRange(CloneTimelineTracks(snapshot.Tracks));
        _openGroupPath = [.. snapshot.OpenGroupPath];
        NormalizeGroupEditingContext();
        RestoreSelectionSnapshot(snapshot.Selection);
        RefreshTimelineClipScopeVisibility();
        _inspectorDrawerService.BuildForSelection(Project);
    }

    /// <summary>
    /// Deep copy by JSON round trip, so only properties that JsonSerializer writes and reads
    /// survive. A null result becomes an empty list.
    /// </summary>
    private static List<Layer> CloneLayers(IEnumerable<Layer> layers)
    {
        var json = JsonSerializer.Serialize(layers);
        return JsonSerializer.Deserialize<List<Layer>>(json) ?? [];
    }

    private static Layer CloneLayer(Layer layer)
        => CloneValue(layer);

    private static TimelineClip CloneTimelineClip(TimelineClip clip)
        => CloneValue(clip);

    /// <summary>
    /// OutPoint is derived from the new values. For example, inPoint 2s with duration 3s gives an
    /// OutPoint of 5s.
    /// </summary>
    private static TimelineClip CloneTimelineClip(TimelineClip clip, string name, TimeSpan start, TimeSpan inPoint, TimeSpan duration)
    {
        var clone = CloneValue(clip);
        clone.Name = name;
        clone.Start = start;
        clone.InPoint = inPoint;
        clone.Duration = duration;
        clone.OutPoint = inPoint + duration;
        return clone;
    }

    private static MediaAsset CloneMediaAsset(MediaAsset asset)
        => CloneValue(asset);

    /// <summary>
    /// Serializing null produces the JSON text "null", which deserializes to null, so a null input
    /// ends in the exception.
    /// </summary>
    private static T CloneValue<T>(T value)
    {
        var json = JsonSerializer.Serialize(value);
        return JsonSerializer.Deserialize<T>(json)
               ?? throw new InvalidOperationException("Could not clone editor value.");
    }

    /// <summary>
    /// Removes ids from the open group path that no longer belong to a group layer in the active
    /// scene. An empty path is left as it is.
    /// </summary>
    private void NormalizeGroupEditingContext()
    {
        if (_openGroupPath.Count == 0)
            return;

        var groupIds = ActiveScene.Layers
            .Where(layer => layer.Kind == LayerKind.Group)
            .Select(layer => layer.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        _openGroupPath = _openGroupPath.Where(groupIds.Contains).ToList();
    }

    private void RefreshTimelineClipScopeVisibility()
    {
        foreach (var clip in Project.TimelineTracks.SelectMany(track => track.Clips))
            clip.IsVisibleInEditorScope = IsClipInActiveGroupScope(clip);
    }

    /// <summary>
    /// Inside an open group, a layer is in scope when either group field matches the group id. At
    /// the top level, only layers with neither field set are in scope.
    /// </summary>
    private bool IsLayerInActiveGroupScope(Layer layer)
    {
        if (ActiveGroupLayer is { } group)
            return string.Equals(layer.ParentGroupId, group.Id, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(layer.GroupId, group.Id, StringComparison.OrdinalIgnoreCase);

        return string.IsNullOrWhiteSpace(layer.ParentGroupId) && string.IsNullOrWhiteSpace(layer.GroupId);
    }

    private void AttachLayerToActiveGroup(Layer layer)
    {
        if (ActiveGroupLayer is not { } group)
            return;

        // Both fields are set so that either check in IsLayerInActiveGroupScope matches the layer.
        layer.ParentGroupId = group.Id;
        layer.GroupId = group.Id;
    }

    private bool IsClipInActiveGroupScope(TimelineClip clip)
    {
        // A clip with no layer shows only at top level. A clip whose layer is missing is out of
        // scope everywhere.
        if (string.IsNullOrWhiteSpace(clip.LayerId))
            return !IsGroupOpen;

        var layer = ActiveScene.Layers.FirstOrDefault(item => item.Id.Equals(clip.LayerId, StringComparison.OrdinalIgnoreCase));
        return layer is not null && IsLayerInActiveGroupScope(layer);
    }

    private bool IsTransitionInActiveGroupScope(TimelineTransition transition)
    {
        var from = Project.TimelineTracks.SelectMany(track => track.Clips).FirstOrDefault(clip => clip.Id.Equals(transition.FromClipId, StringComparison.OrdinalIgnoreCase));
        var to = Project.TimelineTracks.SelectMany(track => track.Clips).FirstOrDefault(clip => clip.Id.Equals(transition.ToClipId, StringComparison.OrdinalIgnoreCase));
        // A transition is visible only when both of its clips exist and both are in the current
        // scope.
        return from is not null && to is not null && IsClipInActiveGroupScope(from) && IsClipInActiveGroupScope(to);
    }

    /// <summary>
    /// Combines SelectedClipIds, ActiveClipId and clips flagged IsSelected. When none of these
    /// match a clip, it falls back to the single SelectedClip, or returns nothing.
    /// </summary>
    private IEnumerable<TimelineClip> SelectedClips()
    {
        var selectedClipIds = Project.Selection.SelectedClipIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(Project.Selection.ActiveClipId))
            selectedClipIds.Add(Project.Selection.ActiveClipId);
        var selectedClips = Project.TimelineTracks.SelectMany(track => track.Clips)
            .Where(clip => selectedClipIds.Contains(clip.Id) || clip.IsSelected)
            .ToList();
        return selectedClips.Count > 0
            ? selectedClips
            : SelectedClip is null ? [] : [SelectedClip];
    }

    private SelectionSnapshot CaptureSelectionSnapshot()
        => new(
            Project.Selection.ActiveLayerId,
            [.. Project.Selection.SelectedLayerIds],
            Project.Selection.ActiveClipId,
            [.. Project.Selection.SelectedClipIds]);

    private void RestoreSelectionSnapshot(SelectionSnapshot snapshot)
    {
        Project.Selection.ActiveLayerId = snapshot.ActiveLayerId;
        // The lists are copied so that later selection edits cannot change the snapshot. The
        // IsSelected flags are then recomputed from the ids without regard to case.
        Project.Selection.SelectedLayerIds = [.. snapshot.SelectedLayerIds];
        Project.Selection.ActiveClipId = snapshot.ActiveClipId;
        Project.Selection.SelectedClipIds = [.. snapshot.SelectedClipIds];
        foreach (var layer in ActiveScene.Layers)
            layer.IsSelected = snapshot.SelectedLayerIds.Contains(layer.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var clip in Project.TimelineTracks.SelectMany(track => track.Clips))
            clip.IsSelected = snapshot.SelectedClipIds.Contains(clip.Id, StringComparer.OrdinalIgnoreCase);
    }

    private void ClearSelectionState()
    {
        Project.Selection.ActiveLayerId = null;
        Project.Selection.SelectedLayerIds.Clear();
        Project.Selection.ActiveClipId = null;
        Project.Selection.SelectedClipIds.Clear();

        foreach (var layer in ActiveScene.Layers)
            layer.IsSelected = false;
        foreach (var clip in Project.TimelineTracks.SelectMany(track => track.Clips))
            clip.IsSelected = false;
    }

    private void IsolateLayer(object? parameter)
    {
        if (parameter is not Layer layer)
            return;

        _layerTreeService.Isolate(ActiveScene, [layer.Id]);
        RefreshCollections();
        StatusMessage = $"Isolated layer {layer.Name}.";
    }

    private void ShowAllLayers()
    {
        _layerTreeService.ShowAll(ActiveScene);
        RefreshCollections();
        StatusMessage = "All layers visible again.";
    }

    private void AlignSelectedCenter()
    {
        // With nothing selected, the first scene layer is used. OfType drops the null that
        // DefaultIfEmpty gives for an empty scene, so the list can be empty.
        var selected = SelectedLayers().DefaultIfEmpty(ActiveScene.Layers.FirstOrDefault()).OfType<Layer>().ToList();
        // A horizontal "center" pass followed by a vertical "middle" pass places the layers at the
        // canvas centre.
        _transformToolService.Align(selected, "center", Project.Canvas.Width, Project.Canvas.Height);
        _transformToolService.Align(selected, "middle", Project.Canvas.Width, Project.Canvas.Height);
        _inspectorDrawerService.MarkDirty(Project.Inspector, "Transform");
        RefreshCollections();
        StatusMessage = $"Aligned {selected.Count} layer(s) to canvas center.";
    }
}
