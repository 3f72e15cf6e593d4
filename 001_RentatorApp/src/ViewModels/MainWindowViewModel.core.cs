/*
 * Resolves what the timeline shows at a playhead time, keeps selection in step with it, and
 * handles caption seeding, diagnostics, preferences and busy-state work for the workspace view
 * model. Every helper reads and writes the shared Project: its timeline tracks, transitions,
 * selection and first scene. The transition window computed for a transition decides both which
 * clips count as active and how opaque they are. So visibility, selection and crossfade opacity
 * all rely on the same half-open time ranges, where a clip covers Start up to but not including
 * Start plus Duration.
 */
using System.Text.Json;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;
using Rentator.Persistence;
using Rentator.Rendering.Preview;

namespace Rentator.App.ViewModels;

/// <summary>
/// Application view model for the create-first Rentator Art workspace.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Deep-copies an animation by serializing it to JSON and reading it back, so the copy shares
    /// no nested objects with the source. A null source, or a round trip that yields null, gives a
    /// fresh empty animation.
    /// </summary>
    private static LayerPropertyAnimation CloneLayerAnimation(LayerPropertyAnimation source) =>
        source is null
            ? new LayerPropertyAnimation()
            : JsonSerializer.Deserialize<LayerPropertyAnimation>(
                JsonSerializer.Serialize(source)) ?? new LayerPropertyAnimation();

    /// <summary>
    /// Compares two animations by their JSON text, so any difference in a serialized member counts
    /// as a mismatch, including in nested keyframe lists.
    /// </summary>
    private static bool LayerAnimationsMatch(
        LayerPropertyAnimation first,
        LayerPropertyAnimation second) =>
        JsonSerializer.Serialize(first) == JsonSerializer.Serialize(second);

    /// <summary>
    /// Finds the keyframe value for one property at a clip-local time. Property names match
    /// ignoring case, and keyframes are sorted by time first. For example, with keyframes 0s=0 and
    /// 2s=10, a time of 1s interpolates between them, 0s or earlier gives 0, and 3s gives 10.
    /// </summary>
    private double EvaluateKeyframeValue(
        TimelineClip clip,
        string property,
        TimeSpan localTime,
        double fallback)
    {
        if (clip is null)
        {
            return fallback;
        }

        var frames = clip.Keyframes
            .Where(frame => string.Equals(
                frame.Property,
                property,
                StringComparison.OrdinalIgnoreCase))
            .OrderBy(frame => frame.At)
            .ToList();

        // With no keyframes for this property, the caller's fallback is used.
        if (frames.Count == 0)
        {
            return fallback;
        }

        if (localTime <= frames[0].At)
        {
            return frames[0].Value;
        }

        // Finds the first keyframe at or after the time and blends it with the one before it.
        // Times past the last keyframe fall through to the final value.
        for (var index = 1; index < frames.Count; index++)
        {
            if (localTime > frames[index].At)
            {
                continue;
            }

            return _animationEngineService.Interpolate(
                frames[index - 1],
                frames[index],
                localTime);
        }

        return frames[^1].Value;
    }

    private IEnumerable<Layer> LayersVisibleAtCurrentTime() =>
        LayersVisibleAtTime(Project.TimelineState.CurrentTime);

    /// <summary>
    /// Layers that no in-scope clip references stay visible at every time. Layers bound to clips
    /// are visible only while one of their clips covers the time or takes part in a transition
    /// window.
    /// </summary>
    private IEnumerable<Layer> LayersVisibleAtTime(TimeSpan time)
    {
        var timelineLayerIds = Project.TimelineTracks
            .SelectMany(track => track.Clips)
            .Where(IsClipInActiveGroupScope)
            .Where(clip => !string.IsNullOrWhiteSpace(clip.LayerId))
            .Select(clip => clip.LayerId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // When no clip in scope names a layer, every in-scope layer is returned, and
        // scene-instance layers are not filtered out on this path.
        if (timelineLayerIds.Count == 0)
        {
            return ActiveScene.Layers.Where(IsLayerInActiveGroupScope);
        }

        // Transition clips are included so both sides of a crossfade stay visible while the
        // transition window covers the time, even outside a clip's own span.
        var activeLayerIds = ClipsAtTime(time)
            .Concat(ClipsInTimelineTransitionsAtTime(time, includeActiveGroupScopeOnly: true))
            .Where(clip => !string.IsNullOrWhiteSpace(clip.LayerId))
            .Select(clip => clip.LayerId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return ActiveScene.Layers.Where(layer =>
            layer.Kind != LayerKind.SceneInstance &&
            IsLayerInActiveGroupScope(layer) &&
            (!timelineLayerIds.Contains(layer.Id) ||
             activeLayerIds.Contains(layer.Id)));
    }

    /// <summary>
    /// Aligns explicit layer selection with the clip covering the playhead. If the
    /// current layer selection already targets that clip's layer, this preserves it so
    /// nested layers can be inspected instead of being replaced by their parent clip.
    /// </summary>
    private bool SelectTimelineClipAtCurrentTimePreservingActiveSelection()
    {
        // Keeps the current selection when the selected clip still covers the playhead, and
        // reports no change.
        if (SelectedClipCoversCurrentTime())
        {
            return false;
        }

        return SelectTimelineClipAtCurrentTime();
    }

    private bool SelectedClipCoversCurrentTime()
    {
        var selected = SelectedClip;
        if (selected is null || !IsClipInActiveGroupScope(selected))
        {
            return false;
        }

        var time = Project.TimelineState.CurrentTime;
        // The end is exclusive, so a clip from 2s lasting 3s covers 2s but not 5s.
        return selected.Start <= time && time < selected.Start + selected.Duration;
    }

    private bool SelectTimelineClipAtCurrentTime()
    {
        // Picks a clip under the playhead in this priority order: the active clip id, then a clip
        // flagged selected, then a clip on the active layer. After that it takes the
        // latest-starting clip bound to a layer, then the latest-starting clip of any kind.
        var clips = ClipsAtCurrentTime().ToList();
        var clip = clips.FirstOrDefault(item => item.Id == Project.Selection.ActiveClipId) ??
                   clips.FirstOrDefault(item => item.IsSelected) ??
                   clips.FirstOrDefault(item =>
                       string.Equals(
                           item.LayerId,
                           Project.Selection.ActiveLayerId,
                           StringComparison.OrdinalIgnoreCase)) ??
                   clips.Where(item => !string.IsNullOrWhiteSpace(item.LayerId))
                       .OrderByDescending(item => item.Start)
                       .FirstOrDefault() ??
                   clips.OrderByDescending(item => item.Start).FirstOrDefault();

        // With nothing under the playhead, all clip and layer selection is cleared. The result
        // reports true only if something was selected before.
        if (clip is null)
        {
            var hasActiveClipSelection =
                Project.Selection.ActiveClipId is not null ||
                Project.Selection.SelectedClipIds.Count > 0 ||
                Project.TimelineTracks.SelectMany(track => track.Clips)
                    .Any(item => item.IsSelected);
            var hasActiveLayerSelection =
                Project.Selection.ActiveLayerId is not null ||
                Project.Selection.SelectedLayerIds.Count > 0 ||
                ActiveScene.Layers.Any(layer => layer.IsSelected);
            var selectionChanged = hasActiveClipSelection || hasActiveLayerSelection;
            Project.Selection.ActiveClipId = null;
            Project.Selection.SelectedClipIds.Clear();
            Project.Selection.ActiveLayerId = null;
            Project.Selection.SelectedLayerIds.Clear();
            foreach (var other in Project.TimelineTracks.SelectMany(track => track.Clips))
            {
                other.IsSelected = false;
            }

            foreach (var layer in ActiveScene.Layers)
            {
                layer.IsSelected = false;
            }

            _inspectorDrawerService.BuildForSelection(Project);
            return selectionChanged;
        }

        // Returns early when selection already points exactly at this clip and its layer, which
        // avoids rebuilding the inspector for no change.
        if (Project.Selection.ActiveClipId == clip.Id &&
            Project.Selection.SelectedClipIds.Count == 1 &&
            Project.Selection.SelectedClipIds[0] == clip.Id &&
            clip.IsSelected &&
            (string.IsNullOrWhiteSpace(clip.LayerId)
                ? Project.Selection.ActiveLayerId is null &&
                  Project.Selection.SelectedLayerIds.Count == 0
                : Project.Selection.ActiveLayerId == clip.LayerId &&
                  Project.Selection.SelectedLayerIds.Count == 1 &&
                  Project.Selection.SelectedLayerIds[0] == clip.LayerId))
        {
            return false;
        }

        var previousClip = Project.Selection.ActiveClipId;
        var previousLayer = Project.Selection.ActiveLayerId;
        _timelineEditingService.SelectClip(Project, clip.Id);
        _inspectorDrawerService.BuildForSelection(Project);
        // Reports a change only if the active clip or active layer id differs after SelectClip
        // runs.
        return previousClip != Project.Selection.ActiveClipId ||
               previousLayer != Project.Selection.ActiveLayerId;
    }

    private IEnumerable<TimelineClip> ClipsAtCurrentTime() =>
        ClipsAtTime(Project.TimelineState.CurrentTime);

    private IEnumerable<TimelineClip> ClipsAtTime(TimeSpan time)
    {
        return Project.TimelineTracks
            .SelectMany(track => track.Clips)
            .Where(IsClipInActiveGroupScope)
            .Where(clip => clip.Start <= time && time < clip.Start + clip.Duration);
    }

    private IEnumerable<TimelineClip> ClipsInActiveTimelineTransitionsAtCurrentTime() =>
        ClipsInTimelineTransitionsAtTime(
            Project.TimelineState.CurrentTime,
            includeActiveGroupScopeOnly: true);

    /// <summary>
    /// Computes the time range a transition covers. Overlap transitions end at the boundary, for
    /// example boundary 10s with 2s gives 8s to 10s. Centered transitions straddle it, giving 9s to
    /// 11s. A negative duration becomes zero, which leaves an empty range, and the start never goes
    /// below zero.
    /// </summary>
    private static (TimeSpan Start, TimeSpan End) TimelineTransitionWindow(
        TimelineTransition transition)
    {
        var duration = transition.Duration < TimeSpan.Zero
            ? TimeSpan.Zero
            : transition.Duration;
        var start = transition.UsesOverlap
            ? transition.BoundaryTime - duration
            : transition.BoundaryTime - TimeSpan.FromTicks(duration.Ticks / 2);
        var end = transition.UsesOverlap
            ? transition.BoundaryTime
            : transition.BoundaryTime + TimeSpan.FromTicks(duration.Ticks / 2);
        return (start < TimeSpan.Zero ? TimeSpan.Zero : start, end);
    }

    /// <summary>
    /// Yields the from and to clips of each transition whose window covers the time. A clip appears
    /// once per matching transition, so callers that need unique clips must dedupe.
    /// </summary>
    private IEnumerable<TimelineClip> ClipsInTimelineTransitionsAtTime(
        TimeSpan time,
        bool includeActiveGroupScopeOnly)
    {
        foreach (var track in Project.TimelineTracks)
        {
            foreach (var transition in track.Transitions)
            {
                var window = TimelineTransitionWindow(transition);
                if (time < window.Start || time >= window.End)
                {
                    continue;
                }

                var fromClip = track.Clips.FirstOrDefault(clip =>
                    clip.Id.Equals(transition.FromClipId, StringComparison.OrdinalIgnoreCase));
                var toClip = track.Clips.FirstOrDefault(clip =>
                    clip.Id.Equals(transition.ToClipId, StringComparison.OrdinalIgnoreCase));
                // When scope filtering is on, a side whose clip lies outside the active group
                // scope is dropped, while the other side can still be yielded.
                if (includeActiveGroupScopeOnly && fromClip is not null &&
                    !IsClipInActiveGroupScope(fromClip))
                {
                    fromClip = null;
                }

                if (includeActiveGroupScopeOnly && toClip is not null &&
                    !IsClipInActiveGroupScope(toClip))
                {
                    toClip = null;
                }

                if (fromClip is not null)
                {
                    yield return fromClip;
                }

                if (toClip is not null)
                {
                    yield return toClip;
                }
            }
        }
    }

    /// <summary>
    /// Gives a clip's crossfade opacity from the first transition on any track that names it and
    /// covers the time. A clip with no such transition is fully opaque.
    /// </summary>
    private double TimelineTransitionOpacityForClip(TimelineClip clip, TimeSpan time)
    {
        foreach (var track in Project.TimelineTracks)
        {
            foreach (var transition in track.Transitions)
            {
                if (!transition.FromClipId.Equals(clip.Id, StringComparison.OrdinalIgnoreCase) &&
                    !transition.ToClipId.Equals(clip.Id, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var window = TimelineTransitionWindow(transition);
                if (time < window.Start || time >= window.End)
                {
                    continue;
                }

                // While paused, a transition with an existing shader file hides the clip
                // completely.
                if (!Project.TimelineState.IsPlaying &&
                    !string.IsNullOrWhiteSpace(transition.ShaderPath) &&
                    File.Exists(transition.ShaderPath))
                {
                    return 0;
                }

                // Progress divides by the transition's own duration, floored at 1 ms to avoid
                // dividing by zero, and is clamped to the range 0 to 1.
                var progress = Math.Clamp(
                    (time - window.Start).TotalSeconds /
                    Math.Max(0.001, transition.Duration.TotalSeconds),
                    0,
                    1);
                // Applies smoothstep easing: progress 0.25 gives 0.15625, so the outgoing clip is
                // at 0.84375 and the incoming clip at 0.15625.
                var smooth = progress * progress * (3 - 2 * progress);
                return transition.FromClipId.Equals(clip.Id, StringComparison.OrdinalIgnoreCase)
                    ? 1 - smooth
                    : smooth;
            }
        }

        return 1;
    }

    /// <summary>
    /// Adds the default caption styles when the project has none. When the project has no captions,
    /// it also builds one manual document from the first text layer's text and links that layer to
    /// the document's first segment.
    /// </summary>
    private void EnsureCaptionDocument()
    {
        if (Project.CaptionStyles.Count == 0)
        {
            Project.CaptionStyles.AddRange(Rentator.Core.Studio.CaptionStyleCatalog.Defaults());
        }

        if (Project.Captions.Count > 0)
        {
            return;
        }

        var sourceText = ActiveScene.Layers.FirstOrDefault(
            layer => layer.Kind == LayerKind.Text)?.Text ?? "Editable caption";
        var document = _captionWorkflowService.CreateManualDocument(
            "Main captions",
            [(TimeSpan.FromMilliseconds(400), TimeSpan.FromSeconds(3.2), sourceText)]);
        Project.Captions.Add(document);
        var layer = ActiveScene.Layers.FirstOrDefault(item => item.Kind == LayerKind.Text);
        if (layer is not null)
        {
            // This relies on CreateManualDocument returning at least one segment, since segment 0
            // is read directly.
            layer.CaptionReference = new CaptionLayerReference
            {
                DocumentId = document.Id,
                SegmentId = document.Segments[0].Id,
                StyleId = document.Segments[0].StyleId
            };
        }
    }

    /// <summary>
    /// Rebuilds the diagnostics list from the preview plan and the timing consistency check. If
    /// both report nothing, a single clean message is added, so the list is never empty after this
    /// runs.
    /// </summary>
    private void RefreshDiagnostics()
    {
        Diagnostics.Clear();
        var plan = _previewRender.BuildPreviewPlan(Project);
        foreach (var item in plan.Diagnostics)
        {
            Diagnostics.Add(item);
        }

        if (!_consistency.HasConsistentTiming(Project))
        {
            Diagnostics.Add("Preview/export timing mismatch detected.");
        }

        if (Diagnostics.Count == 0)
        {
            Diagnostics.Add("Preview/export checks are clean.");
        }
    }

    /// <summary>
    /// Always the first scene. Reading this property adds an empty scene when the project has none,
    /// so even reads can change the project.
    /// </summary>
    private Scene ActiveScene
    {
        get
        {
            if (Project.Scenes.Count == 0)
            {
                Project.Scenes.Add(new Scene());
            }

            return Project.Scenes[0];
        }
    }

    /// <summary>
    /// Prefers the layer whose id matches the active layer id and otherwise falls back to the first
    /// layer flagged selected.
    /// </summary>
    private Layer? ActiveLayer()
        => ActiveScene.Layers.FirstOrDefault(
               layer => layer.Id == Project.Selection.ActiveLayerId) ??
           ActiveScene.Layers.FirstOrDefault(layer => layer.IsSelected);

    /// <summary>
    /// Treats a layer as selected if its id is in the selection list, compared ignoring case, or
    /// its own flag is set.
    /// </summary>
    private IEnumerable<Layer> SelectedLayers()
    {
        var selected = Project.Selection.SelectedLayerIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return ActiveScene.Layers.Where(layer => selected.Contains(layer.Id) || layer.IsSelected);
    }
/// <summary>
/// Finds the active clip and owning track for track-level commands.
/// </summary>
    private (TimelineTrack Track, TimelineClip Clip) ActiveTrackAndClip()
    {
        foreach (var track in Project.TimelineTracks)
        {
            var clip = track.Clips.FirstOrDefault(item => item.Id == Project.Selection.ActiveClipId)
                       ?? track.Clips.FirstOrDefault(item => item.IsSelected);
            if (clip is not null)
            {
                return (track, clip);
            }
        }

        // Without any active or flagged clip, falls back to the first clip of the first track that
        // has clips.
        var firstTrackWithClips = Project.TimelineTracks.FirstOrDefault(item => item.Clips.Count > 0);
        return (firstTrackWithClips!, firstTrackWithClips?.Clips.FirstOrDefault()!);
    }

    /// <summary>
    /// Unlike ActiveTrackAndClip, this has no fallback and returns nulls when nothing is selected.
    /// </summary>
    private (TimelineTrack? Track, TimelineClip? Clip) SelectedTrackAndClip()
    {
        foreach (var track in Project.TimelineTracks)
        {
            var clip = track.Clips.FirstOrDefault(item => item.Id == Project.Selection.ActiveClipId)
                       ?? track.Clips.FirstOrDefault(item => item.IsSelected);
            if (clip is not null)
            {
                return (track, clip);
            }
        }

        return (null, null);
    }
    /// <summary>
    /// Copies user preferences into project settings, applies the theme, and raises change
    /// notifications for the derived properties that depend on these settings.
    /// </summary>
    private void ApplyPreferencesToProject()
    {
        Project.Settings.Theme = Preferences.Theme;
        Project.Settings.ReducedMotion = Preferences.Accessibility.ReducedMotion;
        Project.Settings.Performance.PreviewQuality = Preferences.Accessibility.ReducedMotion
            ? "Still"
            : "Balanced";
        // Project shortcuts are replaced only when preferences contain some, so an empty
        // preference list keeps the project's own bindings.
        if (Preferences.Shortcuts.Count > 0)
        {
            Project.Settings.Workspace.Shortcuts = Preferences.Shortcuts
                .Select(
                    item => new ShortcutBinding
                    {
                        CommandId = item.CommandId,
                        CommandName = item.CommandName,
                        Gesture = item.Gesture
                    }).ToList();
        }

        // Large controls only switch density to Comfortable; turning the option off leaves the
        // density unchanged.
        if (Preferences.Accessibility.LargeControls)
        {
            Project.Settings.Workspace.Density = "Comfortable";
        }

        _themeService.Apply(
            Project.Settings.Theme,
            Preferences.Accessibility.HighContrast);
        OnPropertyChanged(nameof(CurrentTheme));
        OnPropertyChanged(nameof(SettingsSummary));
        OnPropertyChanged(nameof(AccessibilitySummary));
        OnPropertyChanged(nameof(PrivacySummary));
        OnPropertyChanged(nameof(AccessibleFontSize));
        OnPropertyChanged(nameof(AccessibleControlMinHeight));
        OnPropertyChanged(nameof(IsMotionEnabled));
    }

    /// <summary>
    /// Runs work with the busy flag and a status message set. A cancellation shows a canceled
    /// message and any other exception shows its message. The busy flag and import progress are
    /// reset whether the work succeeds or fails.
    /// </summary>
    private async Task RunBusyAsync(string status, Func<Task> work)
    {
        try
        {
            IsBusy = true;
            StatusMessage = status;
            // Resumes on the captured context so the status and busy properties are set where the
            // work started.
            await work().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Operation canceled.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
            ImportProgress = 0;
        }
    }

    /// <summary>
    /// Copies an effect with a new parameter dictionary, so adding or removing parameters on the
    /// copy leaves the source's dictionary unchanged.
    /// </summary>
    private static EffectInstance CloneEffect(EffectInstance source) =>
        new()
        {
            Kind = source.Kind,
            Name = source.Name,
            IsEnabled = source.IsEnabled,
            IsKeyframed = source.IsKeyframed,
            Parameters = source.Parameters.ToDictionary(item => item.Key, item => item.Value)
        };
}
