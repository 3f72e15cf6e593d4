/*
 * Adds new content to the active scene of the open project and manages the saved scene templates
 * kept in preferences. It can instance a reusable group template, add text, shape and camera
 * layers, and route selection requests. Template instancing clones the template layers under fresh
 * ids, positions the group on the canvas, relinks the child layers and copies missing media
 * assets. It then places the group clip on a track, copies the template's other clips into new
 * rows and selects the new group. The text, shape and camera actions run through the command
 * history as a do action and an undo action that share captured locals, using
 * ResolveQuickAddVisualTrack and RemoveEmptyQuickAddVisualTrack to create and later discard a
 * timeline row. The rename dialog keeps its target id in a field between opening and confirming.
 */
using Rentator.App.Infrastructure;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;
using Rentator.Rendering.Preview;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Returns the new group layer. The template needs a Group-kind layer whenever GroupLayer.Id is
    /// blank or matches no layer, otherwise First throws InvalidOperationException. A template with
    /// no Layers yields an instance holding only its group.
    /// </summary>
    private Layer AddReusableGroupCore(ReusableGroupTemplate template, TimeSpan timelineStart, double? canvasCenterX, double? canvasCenterY, int? preferredTimelineTrackIndex)
    {
            var layers = template.Layers.Count == 0 ? [template.GroupLayer] : template.Layers;
            // These clones are only read as sources, and every layer added to the scene below is
            // cloned again from them.
            var clonedLayers = CloneLayers(layers);
            // The group id is the template's GroupLayer id, or the first Group-kind layer's id
            // when it is blank. If no cloned layer carries that id (ignoring case), the first
            // Group-kind layer is used instead.
            var sourceGroupId = string.IsNullOrWhiteSpace(template.GroupLayer.Id)
                ? clonedLayers.First(layer => layer.Kind == LayerKind.Group).Id
                : template.GroupLayer.Id;
            var sourceGroup = clonedLayers.FirstOrDefault(layer => layer.Id.Equals(sourceGroupId, StringComparison.OrdinalIgnoreCase))
                ?? clonedLayers.First(layer => layer.Kind == LayerKind.Group);
            // Maps every cloned id to a fresh 32-hex-digit GUID. Because keys ignore case, two
            // template layers whose ids differ only by case make ToDictionary throw
            // ArgumentException.
            var idMap = clonedLayers.ToDictionary(layer => layer.Id, _ => Guid.NewGuid().ToString("N"), StringComparer.OrdinalIgnoreCase);
            // Sizes are kept at 1 or more so the centring and clamping below never work with a
            // zero or negative extent.
            var groupWidth = Math.Max(1, template.Width);
            var groupHeight = Math.Max(1, template.Height);
            var dropCenterX = canvasCenterX ?? Project.Canvas.Width / 2;
            var dropCenterY = canvasCenterY ?? Project.Canvas.Height / 2;
            // With a drop point the group is centred on it, otherwise on the canvas. For a
            // 1920-wide canvas and a 400-wide group, a centre of 300 gives 300 - 200 = 100, and no
            // centre gives (1920 - 400) / 2 = 760.
            var dropX = canvasCenterX.HasValue
                ? dropCenterX - groupWidth / 2
                : (Project.Canvas.Width - groupWidth) / 2;
            var dropY = canvasCenterY.HasValue
                ? dropCenterY - groupHeight / 2
                : (Project.Canvas.Height - groupHeight) / 2;
            var newGroup = CloneLayer(sourceGroup);
            newGroup.Id = idMap[sourceGroup.Id];
            newGroup.Name = template.Name;
            newGroup.Kind = LayerKind.Group;
            newGroup.X = ClampLayerCoordinate(dropX, Project.Canvas.Width, groupWidth);
            newGroup.Y = ClampLayerCoordinate(dropY, Project.Canvas.Height, groupHeight);
            newGroup.Width = groupWidth;
            newGroup.Height = groupHeight;
            newGroup.IsSelected = true;
            // Only the group is attached to the active group here; the children are tied to the
            // new group through their parent ids below.
            AttachLayerToActiveGroup(newGroup);
            var newLayers = new List<Layer> { newGroup };
            // Template child coordinates are treated as offsets from the group origin. With the
            // group at (760, 440), a child at (20, 30) lands at (780, 470).
            foreach (var source in clonedLayers.Where(layer => !layer.Id.Equals(sourceGroup.Id, StringComparison.OrdinalIgnoreCase)))
            {
                var clone = CloneLayer(source);
                clone.Id = idMap[source.Id];
                clone.X = newGroup.X + source.X;
                clone.Y = newGroup.Y + source.Y;
                clone.IsSelected = false;
                clone.ParentGroupId = RemapReusableGroupParent(source.ParentGroupId, sourceGroup.Id, newGroup.Id, idMap);
                clone.GroupId = RemapReusableGroupParent(source.GroupId, sourceGroup.Id, newGroup.Id, idMap);
                // A child with neither link, or whose links pointed outside the template, is
                // attached directly to the new group so it does not end up loose in the scene.
                if (string.IsNullOrWhiteSpace(clone.ParentGroupId) && string.IsNullOrWhiteSpace(clone.GroupId))
                {
                    clone.ParentGroupId = newGroup.Id;
                    clone.GroupId = newGroup.Id;
                }
                newLayers.Add(clone);
            }

            // An asset is copied only when neither the project nor the global preference assets
            // already hold its id (ignoring case), so repeated instancing adds each asset once.
            foreach (var asset in template.MediaAssets)
            {
                if (!Project.MediaAssets.Any(item => item.Id.Equals(asset.Id, StringComparison.OrdinalIgnoreCase))
                    && !Preferences.GlobalMediaAssets.Any(item => item.Id.Equals(asset.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    Project.MediaAssets.Add(CloneMediaAsset(asset));
                }
            }

            // The new layers go ahead of the existing ones, the group first and its children in
            // template order.
            ActiveScene.Layers.InsertRange(0, newLayers);
            // When the template has a clip bound to its group, that clip's settings are reused.
            // Otherwise a fresh clip spanning the template duration is made.
            var sourceClip = template.TimelineTracks.SelectMany(track => track.Clips).Select(CloneTimelineClip).ToList().FirstOrDefault(clip => string.Equals(clip.LayerId, sourceGroup.Id, StringComparison.OrdinalIgnoreCase));
            var timelineClip = sourceClip is not null
                ? CloneTimelineClip(sourceClip)
                : new TimelineClip { Name = newGroup.Name, Duration = template.Duration, OutPoint = template.Duration };
            timelineClip.Id = Guid.NewGuid().ToString("N");
            timelineClip.Name = newGroup.Name;
            timelineClip.LayerId = newGroup.Id;
            // Start is clamped to zero and duration to at least 100 ms. The out point is rebuilt
            // from the in point, so an in point of 2 s with a 5 s duration ends at 7 s, and a 50
            // ms template lasts 100 ms.
            timelineClip.Start = timelineStart < TimeSpan.Zero ? TimeSpan.Zero : timelineStart;
            timelineClip.Duration = template.Duration <= TimeSpan.FromMilliseconds(100) ? TimeSpan.FromMilliseconds(100) : template.Duration;
            timelineClip.OutPoint = timelineClip.InPoint + timelineClip.Duration;
            timelineClip.IsSelected = true;
            timelineClip.IsVisibleInEditorScope = true;
            // An empty project gets one visual row, so the clamp below always has index 0 to
            // target.
            if (Project.TimelineTracks.Count == 0)
            {
                Project.TimelineTracks.Add(new TimelineTrack { Name = "Timeline row", Kind = TrackKind.Visual });
            }
            // The preferred or computed index is clamped into the existing rows before it is
            // handed to PlaceClipInFirstAvailableTrack. With 3 rows, a request of 7 becomes 2.
            var requestedMediaTrackIndex = preferredTimelineTrackIndex ?? DedicatedMediaTrackInsertIndex(Project.TimelineTracks, TrackKind.Visual);
            var mediaTrackIndex = Math.Clamp(
                requestedMediaTrackIndex,
                0,
                Math.Max(0, Project.TimelineTracks.Count - 1));
            PlaceClipInFirstAvailableTrack(Project.TimelineTracks, timelineClip, mediaTrackIndex);

            // Each template track that has clips for mapped child layers becomes a new "Group row"
            // appended to the timeline. The group's own clip is skipped because it was placed
            // above, and clips whose layer is not in idMap are dropped. Child clip starts are
            // copied as they are, only clamped at zero, and are not shifted by timelineStart.
            foreach (var sourceTrack in template.TimelineTracks)
            {
                var clips = sourceTrack.Clips
                    .Where(clip => !string.Equals(clip.LayerId, sourceGroup.Id, StringComparison.OrdinalIgnoreCase))
                    .Where(clip => !string.IsNullOrWhiteSpace(clip.LayerId) && idMap.ContainsKey(clip.LayerId))
                    .Select(clip =>
                    {
                        var clone = CloneTimelineClip(clip);
                        clone.Id = Guid.NewGuid().ToString("N");
                        clone.LayerId = idMap[clip.LayerId];
                        clone.Start = clone.Start < TimeSpan.Zero ? TimeSpan.Zero : clone.Start;
                        clone.IsSelected = false;
                        clone.IsVisibleInEditorScope = false;
                        return clone;
                    })
                    .ToList();
                if (clips.Count > 0)
                {
                    Project.TimelineTracks.Add(new TimelineTrack
                    {
                        Name = "Group row",
                        Kind = sourceTrack.Kind,
                        IsMuted = sourceTrack.IsMuted,
                        IsSolo = sourceTrack.IsSolo,
                        Clips = clips
                    });
                }
            }

            // Only the group clip stretches the scene. A clip starting at 10 s and lasting 5 s
            // grows a 12 s scene to 15 s, and a shorter end leaves the duration alone.
            var end = timelineClip.Start + timelineClip.Duration;
            if (end > ActiveScene.Duration)
            {
                ActiveScene.Duration = end;
            }
            // Selection is cleared first and then set to exactly the new group and its clip, both
            // in the objects' flags and in Project.Selection, before scope visibility and the
            // inspector are rebuilt.
            ClearSelectionState();
            newGroup.IsSelected = true;
            timelineClip.IsSelected = true;
            Project.Selection.ActiveLayerId = newGroup.Id;
            Project.Selection.ActiveClipId = timelineClip.Id;
            Project.Selection.SelectedLayerIds.Add(newGroup.Id);
            Project.Selection.SelectedClipIds.Add(timelineClip.Id);
            RefreshTimelineClipScopeVisibility();
            _inspectorDrawerService.BuildForSelection(Project);
            return newGroup;
    }

    /// <summary>
    /// Blank ids give null, the source group id gives the target group, and any other id is looked
    /// up in idMap. An id from outside the template also gives null, which the caller then treats
    /// as an unlinked layer.
    /// </summary>
    private static string RemapReusableGroupParent(string parentId, string sourceGroupId, string targetGroupId, IReadOnlyDictionary<string, string> idMap)
    {
        if (string.IsNullOrWhiteSpace(parentId))
        {
            return null;
        }

        if (parentId.Equals(sourceGroupId, StringComparison.OrdinalIgnoreCase))
        {
            return targetGroupId;
        }

        return idMap.TryGetValue(parentId, out var mappedParentId) ? mappedParentId : null;
    }

    /// <summary>
    /// Parameters that are not templates are ignored. The id stored here is what
    /// ConfirmRenameMyScene later looks up.
    /// </summary>
    private void OpenRenameMySceneDialog(object parameter)
    {
        if (parameter is not ReusableGroupTemplate template)
        {
            return;
        }

        _renamingMySceneId = template.Id;
        MySceneRenameText = template.Name;
        IsRenameMySceneDialogOpen = true;
        StatusMessage = $"Renaming {template.Name}.";
    }

    /// <summary>
    /// Without a stored id the dialog just closes. The template is found by id ignoring case, so
    /// one deleted meanwhile is skipped, and the dialog is closed in every case.
    /// </summary>
    private void ConfirmRenameMyScene()
    {
        if (string.IsNullOrWhiteSpace(_renamingMySceneId))
        {
            CancelRenameMyScene();
            return;
        }

        var template = Preferences.MyScenes.FirstOrDefault(item => item.Id.Equals(_renamingMySceneId, StringComparison.OrdinalIgnoreCase));
        if (template is not null)
        {
            var oldName = template.Name;
            // Blank input keeps the old name; otherwise the trimmed text is used. The preview
            // label follows the rename only when it equalled the old name (ignoring case), so a
            // custom label is kept.
            template.Name = string.IsNullOrWhiteSpace(MySceneRenameText) ? template.Name : MySceneRenameText.Trim();
            if (string.Equals(template.PreviewLabel, oldName, StringComparison.OrdinalIgnoreCase))
            {
                template.PreviewLabel = template.Name;
            }
            template.UpdatedAt = DateTimeOffset.UtcNow;
            // The save task is not awaited, so the scene list refreshes right away.
            _ = _preferencesService.SavePreferencesAsync(Preferences);
            RefreshSceneGroups();
            StatusMessage = $"Renamed My Scene to {template.Name}.";
        }

        CancelRenameMyScene();
    }

    /// <summary>
    /// Clearing the id and text stops a later confirm from acting on a stale template.
    /// </summary>
    private void CancelRenameMyScene()
    {
        _renamingMySceneId = null;
        MySceneRenameText = "";
        IsRenameMySceneDialogOpen = false;
    }

    private void DeleteMyScene(object parameter)
    {
        if (parameter is not ReusableGroupTemplate template)
        {
            return;
        }

        // Removes every entry with that id ignoring case, so duplicates go too.
        Preferences.MyScenes.RemoveAll(item => item.Id.Equals(template.Id, StringComparison.OrdinalIgnoreCase));
        _ = _preferencesService.SavePreferencesAsync(Preferences);
        RefreshSceneGroups();
        StatusMessage = $"Deleted My Scene {template.Name}.";
    }

    private void AddTextLayer()
    {
        // The do action fills these locals and the undo action reads them to remove exactly what
        // was added. The null checks in undo cover a do action that stopped partway.
        Layer layer = null;
        TimelineTrack track = null;
        TimelineClip clip = null;
        var createdTrack = false;
        _commandHistory.Execute(
            Project,
            $"Add rich text layer",
            EditorCommandScope.Text,
            () =>
            {
                // On a 1920 by 1080 canvas the default size is 1612.8 by 151.2, giving x = 153.6
                // and y = 464.4. Math.Max keeps a layer wider than the canvas at 0.
                var (defaultWidth, defaultHeight) = GetDefaultTextLayerSize();
                var x = Math.Max(0, (Project.Canvas.Width - defaultWidth) / 2);
                var y = Math.Max(0, (Project.Canvas.Height - defaultHeight) / 2);
                layer = _canvasEditorService.DropLayer(ActiveScene, LayerKind.Text, "Kinetic text", x, y);
                layer.Width = defaultWidth;
                layer.Height = defaultHeight;
                AttachLayerToActiveGroup(layer);
                layer.Text = "{{headline}}";
                layer.TextFormatting = CreateDefaultStaticTextFormatting();
                // Auto height runs after the text and formatting are set, so it measures the final
                // content.
                UpdateTextLayerAutoHeight(layer);
                clip = new TimelineClip
                {
                    Name = layer.Name,
                    LayerId = layer.Id,
                    ContentKind = LayerKind.Text,
                    Start = Project.TimelineState.CurrentTime,
                    Duration = TimeSpan.FromSeconds(4)
                };
                // The track is resolved after the clip exists because the overlap check needs its
                // start and duration.
                track = ResolveQuickAddVisualTrack(clip, out createdTrack);
                InsertClipSorted(track, clip);
                _canvasEditorService.SelectLayer(Project, layer.Id);
            },
            () =>
            {
                if (layer is not null)
                {
                    ActiveScene.Layers.Remove(layer);
                }
                if (clip is not null)
                {
                    track?.Clips.Remove(clip);
                }
                RemoveEmptyQuickAddVisualTrack(track, createdTrack);
            },
            beforeSummary: $"Text layers: {ActiveScene.Layers.Count(item => item.Kind == LayerKind.Text)}.",
            afterSummary: $"Rich text layer created without automatic motion and with placeholder-safe text.");
        RefreshCollections();
        StatusMessage = "Added editable rich text layer without automatic motion.";
    }

    private (double Width, double Height) GetDefaultTextLayerSize()
    {
        // Width is 84% of the canvas and height 14% with a floor of 64, so a 400-high canvas gives
        // 64 rather than 56.
        return (
            Project.Canvas.Width * 0.84,
            Math.Max(64, Project.Canvas.Height * 0.14));
    }

    private TextLayerFormatting CreateDefaultStaticTextFormatting()
    {
        // Based on the project's first text style, or the first catalog default when the project
        // has none.
        var formatting = CloneTextFormatting(Project.TextStyles.FirstOrDefault()?.Formatting ?? TextStyleCatalog.Defaults()[0].Formatting);
        // An empty preset id leaves the text without automatic motion.
        formatting.KineticPresetId = "";
        formatting.VerticalAlignment = "Top";
        formatting.OutlineColor = NormalizeColor(formatting.OutlineColor, "#000000");
        EnsureFillPaint(formatting);
        EnsureBackgroundPaint(formatting);
        EnsureOutlinePaint(formatting);
        // The outline paint is ensured but given zero thickness, so no outline shows until it is
        // changed.
        formatting.OutlineThickness = 0;
        return formatting;
    }

    private void AddShapeLayer(object parameter)
    {
        // Input is trimmed and lowercased, so " Circle " matches circle. Null or unknown input
        // gives an empty name and returns before any history entry.
        var rawShape = (parameter as string)?.Trim().ToLowerInvariant();
        // Tuple fields are the display name, the shape type stored in metadata, the width, the
        // height and the preview colour.
        var shapeDefinition = rawShape switch
        {
            "circle" => ("Circle", "circle", 220d, 220d, "#3989CD"),
            "triangle" => ("Triangle", "triangle", 260d, 220d, "#E59B3A"),
            "square" => ("Square", "square", 220d, 220d, "#7C5CE0"),
            "rectangle" => ("Rectangle", "rectangle", 320d, 180d, "#29B17E"),
            _ => ("", "", 0d, 0d, "")
        };
        if (string.IsNullOrWhiteSpace(shapeDefinition.Item1))
        {
            return;
        }

        Layer layer = null;
        TimelineTrack track = null;
        TimelineClip clip = null;
        var createdTrack = false;
        _commandHistory.Execute(
            Project,
            $"Add {shapeDefinition.Item1.ToLowerInvariant()} shape",
            EditorCommandScope.Canvas,
            () =>
            {
                // Centred like text layers, clamped at 0 for shapes larger than the canvas.
                var x = Math.Max(0, (Project.Canvas.Width - shapeDefinition.Item3) / 2);
                var y = Math.Max(0, (Project.Canvas.Height - shapeDefinition.Item4) / 2);
                layer = _canvasEditorService.DropLayer(ActiveScene, LayerKind.Shape, shapeDefinition.Item1, x, y);
                layer.Width = shapeDefinition.Item3;
                layer.Height = shapeDefinition.Item4;
                layer.Metadata["rentator.shape.type"] = shapeDefinition.Item2;
                layer.Metadata["previewFill"] = shapeDefinition.Item5;
                layer.Metadata["previewAccent"] = shapeDefinition.Item5;
                AttachLayerToActiveGroup(layer);
                clip = new TimelineClip
                {
                    Name = layer.Name,
                    LayerId = layer.Id,
                    Start = Project.TimelineState.CurrentTime,
                    Duration = TimeSpan.FromSeconds(4)
                };
                track = ResolveQuickAddVisualTrack(clip, out createdTrack);
                InsertClipSorted(track, clip);
                _canvasEditorService.SelectLayer(Project, layer.Id);
            },
            () =>
            {
                if (layer is not null)
                {
                    ActiveScene.Layers.Remove(layer);
                }
                if (clip is not null)
                {
                    track?.Clips.Remove(clip);
                }
                RemoveEmptyQuickAddVisualTrack(track, createdTrack);
            },
            beforeSummary: $"Shape layers: {ActiveScene.Layers.Count(item => item.Kind == LayerKind.Shape)}.",
            afterSummary: $"{shapeDefinition.Item1} shape created on the visual timeline.");
        RefreshCollections();
        StatusMessage = $"Added editable {shapeDefinition.Item1.ToLowerInvariant()} shape.";
    }

    private void AddCameraLayer()
    {
        Layer layer = null;
        TimelineTrack track = null;
        TimelineClip clip = null;
        var createdTrack = false;
        _commandHistory.Execute(
            Project,
            "Add camera",
            EditorCommandScope.Canvas,
            () =>
            {
                // The camera frame sits at the origin with the canvas size and unit scale.
                layer = _canvasEditorService.DropLayer(ActiveScene, LayerKind.Camera, "Camera", 0, 0);
                layer.Width = Project.Canvas.Width;
                layer.Height = Project.Canvas.Height;
                layer.ScaleX = 1;
                layer.ScaleY = 1;
                layer.Icon = "Camera";
                clip = new TimelineClip
                {
                    Name = layer.Name,
                    LayerId = layer.Id,
                    Start = Project.TimelineState.CurrentTime,
                    Duration = TimeSpan.FromSeconds(Math.Max(1, Math.Min(8, TimelineDurationSeconds - Project.TimelineState.CurrentTime.TotalSeconds)))
                };
                track = ResolveQuickAddVisualTrack(clip, out createdTrack);
                // The resolved track is renamed even when it is an existing shared row.
                track.Name = "Camera";
                InsertClipSorted(track, clip);
                _canvasEditorService.SelectLayer(Project, layer.Id);
            },
            () =>
            {
                if (layer is not null)
                {
                    ActiveScene.Layers.Remove(layer);
                }
                if (clip is not null)
                {
                    track?.Clips.Remove(clip);
                }
                RemoveEmptyQuickAddVisualTrack(track, createdTrack);
            },
            beforeSummary: "Camera not present.",
            afterSummary: "Camera created with a canvas-matched frame.");
        RefreshCollections();
        StatusMessage = "Added camera. Animate Position, Scale, or Rotation to control the scene framing.";
    }

    /// <summary>
    /// Non-camera selections are ignored. The rounded value goes to an animation key at the current
    /// time when one is updated; otherwise it is written as a static value.
    /// </summary>
    private void UpdateSelectedCameraProperty(LayerAnimationProperty property, double value, Action<Layer, LayerAnimationTimeKey, double> update)
    {
        var layer = SelectedLayer;
        if (layer is null || layer.Kind != LayerKind.Camera)
        {
            return;
        }

        var rounded = RoundTransform(value);
        if (TryUpdateAnimationPropertyAtCurrentTime(
                layer,
                property,
                animationKey => update(layer, animationKey, rounded),
                updateStatus: true))
        {
            return;
        }

        update(layer, new LayerAnimationTimeKey(), rounded);
        // Only the static path copies ScaleX into ScaleY, keeping static camera scale uniform.
        layer.ScaleY = layer.ScaleX;
        Project.CommandHistory.IsDirty = true;
        RefreshSelectedVisualPropertiesPreview();
    }

    /// <summary>
    /// Uses the first visual track unless the clip would overlap it. createdTrack tells the undo
    /// action whether the returned row was added here.
    /// </summary>
    private TimelineTrack ResolveQuickAddVisualTrack(TimelineClip clip, out bool createdTrack)
    {
        createdTrack = false;
        var existing = Project.TimelineTracks.FirstOrDefault(item => item.Kind == TrackKind.Visual);
        if (existing is null)
        {
            existing = new TimelineTrack { Name = "Text and graphics", Kind = TrackKind.Visual };
            // A new row is placed above the first visual or audio row, or at the end when there is
            // none, so that graphics stay above media.
            var insert = Project.TimelineTracks.FindIndex(item => item.Kind is TrackKind.Visual or TrackKind.Audio);
            Project.TimelineTracks.Insert(insert < 0 ? Project.TimelineTracks.Count : insert, existing);
            createdTrack = true;
            return existing;
        }

        if (!TrackHasIntersection(existing, clip))
        {
            return existing;
        }

        // An overlapping clip gets a fresh row inserted at the existing row's position, pushing
        // that row down by one.
        var insertIndex = Project.TimelineTracks.IndexOf(existing);
        var next = new TimelineTrack { Name = "Text and graphics", Kind = TrackKind.Visual };
        Project.TimelineTracks.Insert(Math.Max(0, insertIndex), next);
        createdTrack = true;
        return next;
    }

    private void RemoveEmptyQuickAddVisualTrack(TimelineTrack track, bool createdTrack)
    {
        // Removes only rows this command created and that are still free of clips and transitions,
        // so a row another edit has since used stays.
        if (createdTrack && track is not null && track.Clips.Count == 0 && track.Transitions.Count == 0)
        {
            Project.TimelineTracks.Remove(track);
        }
    }

    private void SelectLayer(object parameter)
    {
        // Clips go to timeline selection and layers to canvas selection; any other parameter does
        // nothing.
        switch (parameter)
        {
            case TimelineClip clip:
                SelectTimelineClip(clip, false);
                break;

            case Layer selectedLayer:
                SelectLayerFromCanvas(selectedLayer);
                break;
        }
    }

    /// <summary>
    /// A null layer throws at layer.Id. The selection is applied before the inspector is rebuilt,
    /// so the drawer reflects the new selection.
    /// </summary>
    public void SelectLayerFromCanvas(Layer layer, bool addToSelection = false)
    {
        _lastSelectionSurface = "Canvas";
        _canvasEditorService.SelectLayer(Project, layer.Id, addToSelection);
        _inspectorDrawerService.BuildForSelection(Project);
        NotifyEditorStateChanged(true);
        StatusMessage = $"Selected {layer.Name}; canvas, layer tree, inspector, and timeline are synchronized.";
    }
}
