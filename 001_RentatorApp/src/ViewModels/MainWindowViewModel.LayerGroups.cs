/*
 * Groups and ungroups layers with undo support, moves the editor into and out of nested groups,
 * and keeps each group's easy edit property list. Grouping and ungrouping change the scene and
 * timeline directly and take snapshots before and after. Each edit is then registered with the
 * command history, with closures that restore those snapshots. `_openGroupPath` works as a stack
 * of open group ids: opening pushes an id, closing pops one, and ungrouping removes the group's
 * id. Easy edit definitions are stored as JSON in the group's metadata and reconciled against the
 * group's direct text children. They are cached in `_groupEasyEditDefinitions`, which the move,
 * link and unlink actions edit in place, save back and mirror into the panel and dialog
 * collections.
 */
using System.Text.Json;
using Rentator.Core.Studio;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    private void GroupSelectedLayers()
    {
        // Only layers in the current group scope count, and duplicates are removed by id, so one
        // layer selected twice still fails the two-layer minimum.
        var layers = SelectedLayers()
            .Where(IsLayerInActiveGroupScope)
            .DistinctBy(layer => layer.Id)
            .ToList();

        if (layers.Count < 2)
        {
            StatusMessage = "Select at least two layers in the current timeline before grouping.";
            return;
        }

        // The grouping is applied directly between two snapshots, and undo and redo restore these
        // whole snapshots instead of running the grouping again.
        var before = CaptureGroupEditingSnapshot();
        var group = CreateGroupFromSelectedLayers(layers.Select(layer => layer.Id).ToList());
        var after = CaptureGroupEditingSnapshot();

        _commandHistory.Execute(
            Project,
            "Group selected layers",
            EditorCommandScope.Timeline,
            () => RestoreGroupEditingSnapshot(after),
            () => RestoreGroupEditingSnapshot(before),
            $"{layers.Count} selected layer transforms captured.",
            $"Group {group.Name} created with a timeline clip and isolated child timeline.");

        RefreshCollections();
        StatusMessage = $"Grouped {layers.Count} layer(s). Use Open Group to edit its nested timeline.";
    }

    private void UngroupLayer(object? parameter)
    {
        var group = ResolveLayerParameter(parameter);
        if (group?.Kind != LayerKind.Group)
        {
            StatusMessage = "Select a group layer to ungroup.";
            return;
        }

        var before = CaptureGroupEditingSnapshot();
        // The children are counted before `UngroupLayerCore`, because afterwards they point to the
        // parent scope and would no longer match this group's id.
        var childCount = ActiveScene.Layers.Count(layer => layer.ParentGroupId == group.Id || layer.GroupId == group.Id);
        UngroupLayerCore(group.Id);
        var after = CaptureGroupEditingSnapshot();

        _commandHistory.Execute(
            Project,
            "Ungroup " + group.Name,
            EditorCommandScope.Timeline,
            () => RestoreGroupEditingSnapshot(after),
            () => RestoreGroupEditingSnapshot(before),
            $"{group.Name} contained {childCount} child layer(s).",
            "Child layers and clips returned to the parent timeline scope.");

        RefreshCollections();
        StatusMessage = "Ungrouped " + group.Name + ".";
    }

    private void OpenGroup(object? parameter)
    {
        var group = ResolveLayerParameter(parameter);
        if (group?.Kind != LayerKind.Group)
        {
            StatusMessage = "Select a group to open.";
            return;
        }

        // The case-insensitive check keeps an id from being pushed twice when the group is opened
        // again.
        if (!_openGroupPath.Contains(group.Id, StringComparer.OrdinalIgnoreCase))
        {
            _openGroupPath.Add(group.Id);
        }

        // Selecting the first child gives the inspector something inside the group to show, and an
        // empty group clears the selection.
        var firstChild = ActiveScene.Layers.FirstOrDefault(layer => layer.ParentGroupId == group.Id || layer.GroupId == group.Id);
        if (firstChild is not null)
        {
            _canvasEditorService.SelectLayer(Project, firstChild.Id, addToSelection: false);
        }
        else
        {
            ClearSelectionState();
        }

        _inspectorDrawerService.BuildForSelection(Project);
        RefreshCollections();
        StatusMessage = "Opened group " + group.Name + "; editing its isolated canvas and timeline.";
    }

    private void CloseGroup()
    {
        if (!IsGroupOpen)
        {
            return;
        }

        // Only the innermost group is popped: with the path [A, B], closing returns to A and
        // selects B, which is now a layer in A's scope.
        var closingGroupId = _openGroupPath[^1];
        _openGroupPath.RemoveAt(_openGroupPath.Count - 1);

        var selectedGroup = ActiveScene.Layers.FirstOrDefault(layer => layer.Id.Equals(closingGroupId, StringComparison.OrdinalIgnoreCase));
        if (selectedGroup is not null)
        {
            _canvasEditorService.SelectLayer(Project, selectedGroup.Id, addToSelection: false);
        }
        else
        {
            ClearSelectionState();
        }

        _inspectorDrawerService.BuildForSelection(Project);
        RefreshCollections();
        // `IsGroupOpen` is read again after the pop to choose between the parent group message and
        // the main timeline message.
        StatusMessage = IsGroupOpen
            ? "Returned to parent group " + ActiveGroupName + "."
            : "Returned to the main timeline.";
    }

    private bool CanOpenGroup(object? parameter)
    {
        var layer = ResolveLayerParameter(parameter);
        return layer?.Kind == LayerKind.Group;
    }

    private bool CanUngroupLayer(object? parameter)
    {
        var layer = ResolveLayerParameter(parameter);
        return layer?.Kind == LayerKind.Group;
    }

    private Layer CreateGroupFromSelectedLayers(IReadOnlyCollection<string> selectedLayerIds)
    {
        // Inside an open group, the new group takes that group's id as both `ParentGroupId` and
        // `GroupId`, so it stays in the current scope.
        var parentGroupId = ActiveGroupLayer?.Id;
        var group = _layerTreeService.Group(ActiveScene, selectedLayerIds, "Group");
        if (!string.IsNullOrWhiteSpace(parentGroupId))
        {
            group.ParentGroupId = parentGroupId;
            group.GroupId = parentGroupId;
        }

        var selectedIdSet = selectedLayerIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var selectedClips = Project.TimelineTracks
            .SelectMany(track => track.Clips)
            .Where(clip => !string.IsNullOrWhiteSpace(clip.LayerId) && selectedIdSet.Contains(clip.LayerId))
            .OrderBy(clip => clip.Start)
            .ToList();

        // The group clip spans every selected clip. For example, clips at 2s (3s long) and 5s (2s
        // long) give start 2s and end 7s. With no clips, it starts at the playhead and lasts 4s.
        var start = selectedClips.Count == 0 ? Project.TimelineState.CurrentTime : selectedClips.Min(clip => clip.Start);
        var end = selectedClips.Count == 0
            ? start + TimeSpan.FromSeconds(4)
            : selectedClips.Max(clip => clip.Start + clip.Duration);

        // If every selected clip has zero length, end equals start, so the clip is given a minimum
        // length of 1s.
        if (end <= start)
        {
            end = start + TimeSpan.FromSeconds(1);
        }

        var groupClip = new TimelineClip
        {
            Name = group.Name,
            LayerId = group.Id,
            Start = start,
            Duration = end - start,
            OutPoint = end - start
        };

        // The search for a row starts at the track that holds the earliest selected clip. A -1
        // from `FindIndex` is clamped to 0.
        var trackIndex = selectedClips.Count == 0
            ? 0
            : Math.Max(0, Project.TimelineTracks.FindIndex(track => track.Clips.Contains(selectedClips[0])));
        // At least one track must exist before the clip is placed.
        if (Project.TimelineTracks.Count == 0)
        {
            Project.TimelineTracks.Add(new TimelineTrack { Name = "Timeline row", Kind = TrackKind.Visual });
        }

        // The new clip is not yet on any track when the scope visibility is refreshed, so its
        // visibility is set separately.
        RefreshTimelineClipScopeVisibility();
        groupClip.IsVisibleInEditorScope = true;
        PlaceClipInFirstAvailableTrack(Project.TimelineTracks, groupClip, trackIndex);
        _canvasEditorService.SelectLayer(Project, group.Id, addToSelection: false);
        return group;
    }

    private void UngroupLayerCore(string groupId)
    {
        // Children move up to the removed group's own parent: ungrouping B inside A moves B's
        // children into A, and a top-level group gives them null.
        var parentGroupId = ActiveScene.Layers.FirstOrDefault(layer => layer.Id.Equals(groupId, StringComparison.OrdinalIgnoreCase))?.ParentGroupId;
        foreach (var layer in ActiveScene.Layers.Where(layer => layer.ParentGroupId == groupId || layer.GroupId == groupId))
        {
            layer.ParentGroupId = parentGroupId;
            layer.GroupId = parentGroupId;
        }

        foreach (var track in Project.TimelineTracks)
        {
            // Removes the group's own timeline clip. Its children's clips are left where they are.
            track.Clips.RemoveAll(clip => string.Equals(clip.LayerId, groupId, StringComparison.OrdinalIgnoreCase));
        }

        // Only the group layer itself is removed. Its children were reparented above and stay in
        // the scene.
        ActiveScene.Layers.RemoveAll(layer => layer.Id == groupId && layer.Kind == LayerKind.Group);
        // Removing the id from the open path keeps the editor from staying inside a group that no
        // longer exists.
        _openGroupPath.RemoveAll(id => id.Equals(groupId, StringComparison.OrdinalIgnoreCase));
        ClearSelectionState();
    }

    private void OpenGroupEasyEditDialog()
    {
        var group = SelectedLayer;
        if (group?.Kind != LayerKind.Group)
        {
            StatusMessage = "Select a group to configure easy edit properties.";
            return;
        }

        // Opening the dialog also reconciles the definitions and writes them back to the group's
        // metadata.
        _groupEasyEditDefinitions = EnsureGroupEasyEditDefinitions(group);
        // The dialog lists every definition, hidden ones included, so they can be shown again.
        Replace(GroupEasyEditDialogProperties, _groupEasyEditDefinitions.Select(definition => new GroupEasyEditPropertyViewModel(this, definition)));
        IsGroupEasyEditDialogOpen = true;
        StatusMessage = $"Easy edit properties opened for {group.Name}.";
    }

    private void RefreshGroupEasyEditProperties()
    {
        var group = SelectedLayer;
        if (group?.Kind != LayerKind.Group)
        {
            // A selection that is not a group clears the cached definitions and both lists.
            _groupEasyEditDefinitions = [];
            Replace(GroupEasyEditProperties, Enumerable.Empty<GroupEasyEditPropertyViewModel>());
            Replace(GroupEasyEditDialogProperties, Enumerable.Empty<GroupEasyEditPropertyViewModel>());
            OnPropertyChanged(nameof(GroupEasyEditSummary));
            return;
        }

        _groupEasyEditDefinitions = EnsureGroupEasyEditDefinitions(group);
        // The panel shows only visible definitions. The dialog list is rebuilt only while the
        // dialog is open.
        Replace(GroupEasyEditProperties, _groupEasyEditDefinitions
            .Where(definition => definition.IsVisible)
            .Select(definition => new GroupEasyEditPropertyViewModel(this, definition)));
        if (IsGroupEasyEditDialogOpen)
        {
            Replace(GroupEasyEditDialogProperties, _groupEasyEditDefinitions.Select(definition => new GroupEasyEditPropertyViewModel(this, definition)));
        }
        OnPropertyChanged(nameof(GroupEasyEditSummary));
    }

    private List<GroupEasyEditPropertyDefinition> EnsureGroupEasyEditDefinitions(Layer group)
    {
        var definitions = LoadGroupEasyEditDefinitions(group);
        // Children are ordered top to bottom, then left to right, with scene index as the
        // tie-breaker. For example, two layers at Y=10 with X=50 and X=20 put X=20 first. This
        // order only affects newly appended definitions.
        var childLayers = ActiveScene.Layers
            .Where(layer => IsDirectChildOfGroup(layer, group.Id) && layer.Kind == LayerKind.Text)
            .OrderBy(layer => layer.Y)
            .ThenBy(layer => layer.X)
            .ThenBy(layer => ActiveScene.Layers.IndexOf(layer))
            .ToList();
        var validLayerIds = childLayers.Select(layer => layer.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Ids of layers that were deleted, moved out of the group or are no longer text are
        // pruned, and a definition left with no layers is dropped.
        definitions = definitions
            .Select(definition =>
            {
                // Each definition's `LayerIds` is replaced in place, so the stored objects
                // themselves are pruned.
                definition.LayerIds = definition.LayerIds
                    .Where(layerId => validLayerIds.Contains(layerId))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                return definition;
            })
            .Where(definition => definition.LayerIds.Count > 0 && definition.Kind is "Text" or "Box")
            .ToList();

        // Every direct text child always ends up with at least one Text and one Box definition,
        // so hiding or linking never loses a layer's property; new ones are appended after the
        // stored order.
        foreach (var layer in childLayers)
        {
            // This check is made separately for each kind, so a layer already inside a linked Text
            // definition gets no extra Text entry.
            if (!definitions.Any(definition => definition.Kind == "Text" && definition.LayerIds.Contains(layer.Id, StringComparer.OrdinalIgnoreCase)))
            {
                definitions.Add(new GroupEasyEditPropertyDefinition
                {
                    Id = MakeGroupEasyEditDefinitionId("Text", layer.Id),
                    Kind = "Text",
                    Label = string.IsNullOrWhiteSpace(layer.Name) ? "Text" : layer.Name,
                    LayerIds = [layer.Id]
                });
            }

            if (!definitions.Any(definition => definition.Kind == "Box" && definition.LayerIds.Contains(layer.Id, StringComparer.OrdinalIgnoreCase)))
            {
                definitions.Add(new GroupEasyEditPropertyDefinition
                {
                    Id = MakeGroupEasyEditDefinitionId("Box", layer.Id),
                    Kind = "Box",
                    Label = "Box",
                    LayerIds = [layer.Id]
                });
            }
        }

        // The reconciled list is saved on every call, so the metadata always reflects the pruning
        // and any new entries.
        SaveGroupEasyEditDefinitions(group, definitions);
        return definitions;
    }

    private static string MakeGroupEasyEditDefinitionId(string kind, string layerId)
    {
        // For example, kind "Text" and layer "abc" give "text:abc".
        return $"{kind.ToLowerInvariant()}:{layerId}";
    }

    private static List<GroupEasyEditPropertyDefinition> LoadGroupEasyEditDefinitions(Layer group)
    {
        // A missing key, a blank value, malformed JSON or a JSON null all give an empty list. The
        // caller then rebuilds the definitions from the group's children.
        if (!group.Metadata.TryGetValue(GroupEasyEditMetadataKey, out var json) || string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<List<GroupEasyEditPropertyDefinition>>(json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static void SaveGroupEasyEditDefinitions(Layer group, IReadOnlyCollection<GroupEasyEditPropertyDefinition> definitions)
    {
        // The whole metadata entry is overwritten with the current list.
        group.Metadata[GroupEasyEditMetadataKey] = JsonSerializer.Serialize(definitions);
    }

    private Layer? SelectedGroupForEasyEdit()
    {
        var group = SelectedLayer;
        return group?.Kind == LayerKind.Group ? group : null;
    }

    private void SaveCurrentGroupEasyEditDefinitions()
    {
        if (SelectedGroupForEasyEdit() is { } group)
        {
            SaveGroupEasyEditDefinitions(group, _groupEasyEditDefinitions);
            OnPropertyChanged(nameof(GroupEasyEditSummary));
        }
    }

    private void MoveGroupEasyEditProperty(GroupEasyEditPropertyViewModel? property, int direction)
    {
        if (property is null || SelectedGroupForEasyEdit() is not { } group)
        {
            return;
        }

        // The definition is found by id and swapped with its neighbour in that direction. For
        // example, index 0 with direction -1 gives -1, so nothing happens.
        var currentIndex = _groupEasyEditDefinitions.FindIndex(definition => definition.Id == property.Definition.Id);
        var nextIndex = currentIndex + direction;
        if (currentIndex < 0 || nextIndex < 0 || nextIndex >= _groupEasyEditDefinitions.Count)
        {
            return;
        }

        (_groupEasyEditDefinitions[currentIndex], _groupEasyEditDefinitions[nextIndex]) = (_groupEasyEditDefinitions[nextIndex], _groupEasyEditDefinitions[currentIndex]);
        SaveGroupEasyEditDefinitions(group, _groupEasyEditDefinitions);
        RefreshGroupEasyEditProperties();
        StatusMessage = "Group property order updated.";
    }

    private void ToggleGroupEasyEditPropertyVisibility(GroupEasyEditPropertyViewModel? property)
    {
        if (property is null)
        {
            return;
        }

        // Only the view model flag is flipped here, and nothing is saved in this method.
        property.IsExposed = !property.IsExposed;
    }

    private void LinkGroupEasyEditProperty(GroupEasyEditPropertyViewModel? property)
    {
        if (property is null || SelectedGroupForEasyEdit() is not { } group)
        {
            return;
        }

        var currentIndex = _groupEasyEditDefinitions.FindIndex(definition => definition.Id == property.Definition.Id);
        // Both -1 (not found) and 0 (no previous entry) are rejected, because linking always
        // merges into the entry just above.
        if (currentIndex <= 0)
        {
            StatusMessage = "Move this property next to a compatible property before linking.";
            return;
        }

        var previous = _groupEasyEditDefinitions[currentIndex - 1];
        var current = _groupEasyEditDefinitions[currentIndex];
        if (!string.Equals(previous.Kind, current.Kind, StringComparison.OrdinalIgnoreCase))
        {
            StatusMessage = "Only adjacent properties of the same type can be linked.";
            return;
        }

        // The previous entry keeps its id, label and visibility and takes in the current entry's
        // layers. For example, [a] plus [b, a] gives [a, b].
        previous.LayerIds = previous.LayerIds
            .Concat(current.LayerIds)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        _groupEasyEditDefinitions.RemoveAt(currentIndex);
        SaveGroupEasyEditDefinitions(group, _groupEasyEditDefinitions);
        RefreshGroupEasyEditProperties();
        StatusMessage = $"Linked {current.Label} into {previous.Label}.";
    }

    private void UnlinkGroupEasyEditProperty(GroupEasyEditPropertyViewModel? property)
    {
        if (property is null || SelectedGroupForEasyEdit() is not { } group)
        {
            return;
        }

        var index = _groupEasyEditDefinitions.FindIndex(definition => definition.Id == property.Definition.Id);
        if (index < 0 || _groupEasyEditDefinitions[index].LayerIds.Count < 2)
        {
            StatusMessage = "This property is not linked.";
            return;
        }

        var linked = _groupEasyEditDefinitions[index];
        // The first layer keeps the original id and label. Each other layer gets an id like
        // "text:b:" followed by a new GUID, so it cannot clash with a plain id already in use. All
        // of them inherit the visibility.
        var replacements = linked.LayerIds
            .Select((layerId, offset) => new GroupEasyEditPropertyDefinition
            {
                Id = offset == 0 ? linked.Id : $"{MakeGroupEasyEditDefinitionId(linked.Kind, layerId)}:{Guid.NewGuid():N}",
                Kind = linked.Kind,
                Label = offset == 0 ? linked.Label : DefaultGroupEasyEditLabel(linked.Kind, ActiveScene.Layers.FirstOrDefault(item => item.Id.Equals(layerId, StringComparison.OrdinalIgnoreCase))),
                IsVisible = linked.IsVisible,
                LayerIds = [layerId]
            })
            .ToList();

        _groupEasyEditDefinitions.RemoveAt(index);
        // The replacements go in at the same index, so the list keeps its order around the split
        // entry.
        _groupEasyEditDefinitions.InsertRange(index, replacements);
        SaveGroupEasyEditDefinitions(group, _groupEasyEditDefinitions);
        RefreshGroupEasyEditProperties();
        StatusMessage = $"Unlinked {linked.Label}.";
    }

    private static string DefaultGroupEasyEditLabel(string kind, Layer? layer)
    {
        // A Box label is always "Box". A Text label uses the layer's name, or "Text" when the
        // layer is missing or has no name.
        if (kind == "Box")
        {
            return "Box";
        }

        return layer is null || string.IsNullOrWhiteSpace(layer.Name) ? "Text" : layer.Name;
    }

    internal bool CanLinkGroupEasyEditProperty(GroupEasyEditPropertyDefinition definition)
    {
        // Uses the same rule as `LinkGroupEasyEditProperty`: a previous entry must exist and share
        // the kind, compared without case.
        var index = _groupEasyEditDefinitions.FindIndex(item => item.Id == definition.Id);
        return index > 0 && string.Equals(_groupEasyEditDefinitions[index - 1].Kind, definition.Kind, StringComparison.OrdinalIgnoreCase);
    }
}
