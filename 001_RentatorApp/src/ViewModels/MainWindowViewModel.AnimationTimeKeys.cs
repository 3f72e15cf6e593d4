/*
 * Works out which timeline clip and layer are active at the playhead, finds or clamps animation
 * time keys in a clip's local time, and keeps each clip's layer animation normalized, with a start
 * boundary key at zero and an end boundary key at the clip duration. The clip and layer lookups
 * feed the resolution of the selected key. Edits pass through ApplyLayerAnimationSnapshot, which
 * stores the animation, restores the boundaries, fills in missing property values from the layer,
 * and sorts the keys by time. It then syncs the selection flags, marks the project dirty and
 * raises property and command-availability notifications. Key times snap to whole milliseconds and
 * transform values to three decimals.
 */
using System.ComponentModel.Design;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Forward slashes become the platform separator. A rooted path is returned as it stands, and a
    /// relative one is combined with MediaStorageRootForAsset and made absolute. A blank path, or
    /// any of the four caught path exceptions, yields "", so callers test for empty rather than
    /// catching.
    /// </summary>
    private string ResolveMediaStoragePath(MediaAsset asset, string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "";
        }

        try
        {
            var normalizedPath = path.Replace('/', Path.DirectorySeparatorChar);
            return Path.IsPathRooted(normalizedPath)
                ? normalizedPath
                : Path.GetFullPath(Path.Combine(MediaStorageRootForAsset(asset), normalizedPath));
        }
        catch (Exception exception) when (
            exception is ArgumentException ||
            exception is IOException ||
            exception is NotSupportedException ||
            exception is UnauthorizedAccessException)
        {
            return "";
        }
    }

    /// <summary>
    /// Looks the clip up at the current playhead time.
    /// </summary>
    private TimelineClip ActiveClipForLayer(string layerId)
    {
        return ActiveClipForLayerAtTime(layerId, Project.TimelineState.CurrentTime);
    }

    /// <summary>
    /// Searches the active scene first, so a layer id that exists in several scenes resolves to the
    /// one being edited, and then falls back to every scene. Ids match case-insensitively. A null
    /// clip or a blank LayerId gives null.
    /// </summary>
    private Layer? LayerForClip(TimelineClip clip)
    {
        if (string.IsNullOrWhiteSpace(clip?.LayerId))
        {
            return null;
        }

        return ActiveScene.Layers.FirstOrDefault(layer => layer.Id.Equals(clip.LayerId, StringComparison.OrdinalIgnoreCase)) ??
               Project.Scenes.SelectMany(scene => scene.Layers).FirstOrDefault(layer => layer.Id.Equals(clip.LayerId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A clip covers the half-open range [Start, Start + Duration): a clip at 2s lasting 3s covers
    /// 2s up to just under 5s, so at exactly 5s a clip starting at 5s wins instead. When clips
    /// overlap, the one with the latest start wins. If no clip covers the time, clips in
    /// transitions at that time are tried with the same latest-start rule.
    /// </summary>
    private TimelineClip? ActiveClipForLayerAtTime(string layerId, TimeSpan time)
    {
        return Project.TimelineTracks
                   .SelectMany(track => track.Clips)
                   .Where(clip => string.Equals(clip.LayerId, layerId, StringComparison.OrdinalIgnoreCase))
                   .Where(clip => clip.Start <= time && time < clip.Start + clip.Duration)
                   .OrderByDescending(clip => clip.Start)
                   .FirstOrDefault() ??
               ClipsInTimelineTransitionsAtTime(time, false).Where(clip => string.Equals(clip.LayerId, layerId, StringComparison.OrdinalIgnoreCase)).OrderByDescending(clip => clip.Start).FirstOrDefault();
    }

    /// <summary>
    /// If no clip of the layer covers the playhead, this falls back to the layer's first clip in
    /// track order, so there is still a clip to work with.
    /// </summary>
    private TimelineClip? ActiveClipForSelectedLayer()
    {
        var layer = ActiveLayer();
        if (layer is null)
        {
            return null;
        }

        return ActiveClipForLayer(layer.Id) ??
               Project.TimelineTracks.SelectMany(track => track.Clips).FirstOrDefault(clip => string.Equals(clip.LayerId, layer.Id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Playhead 7.4s on a clip starting at 5s with duration 3s gives 2.4s; a playhead at 9s gives
    /// 3s and one at 4s gives 0.
    /// </summary>
    private TimeSpan LocalTimeForClip(TimelineClip clip)
    {
        return ClampTimeKeyAt(Project.TimelineState.CurrentTime - clip.Start, clip.Duration);
    }

    /// <summary>
    /// An explicitly selected clip takes precedence over the clip under the playhead. The result is
    /// null when there is no animation, no keys, a blank selected id, or no key with that id.
    /// </summary>
    private LayerAnimationTimeKey? ResolveSelectedAnimationTimeKey()
    {
        var clip = SelectedClip ?? ActiveClipForSelectedLayer();
        var animation = clip?.LayerAnimation;
        if (animation is null || animation.TimeKeys.Count == 0)
        {
            return null;
        }

        return string.IsNullOrWhiteSpace(animation.SelectedTimeKeyId)
            ? null
            : animation.TimeKeys.FirstOrDefault(key => key.Id.Equals(animation.SelectedTimeKeyId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Picks the smallest distance in milliseconds. OrderBy is stable, so on a tie the earlier key
    /// in the list wins. An empty key list gives null.
    /// </summary>
    private static LayerAnimationTimeKey? NearestLayerAnimationTimeKey(LayerPropertyAnimation animation, TimeSpan at)
    {
        return animation.TimeKeys
            .OrderBy(key => Math.Abs((key.At - at).TotalMilliseconds))
            .FirstOrDefault();
    }

    /// <summary>
    /// Only keys within TimeKeySamePositionTolerance count as being at this time; among them the
    /// closest by ticks wins.
    /// </summary>
    private static LayerAnimationTimeKey? LayerAnimationTimeKeyAt(LayerPropertyAnimation animation, TimeSpan at)
    {
        return animation.TimeKeys
            .Where(key => (key.At - at).Duration() <= TimeKeySamePositionTolerance)
            .OrderBy(key => Math.Abs((key.At - at).Ticks))
            .FirstOrDefault();
    }

    /// <summary>
    /// An exact-position key is preferred. Otherwise the selected key is used if it lies within
    /// VisibleBoundaryEditTolerance, so an edit with the playhead slightly off a selected key still
    /// targets that key. Null means there is no key to edit here.
    /// </summary>
    private static LayerAnimationTimeKey? LayerAnimationTimeKeyForEdit(LayerPropertyAnimation animation, TimeSpan at)
    {
        var exact = LayerAnimationTimeKeyAt(animation, at);
        if (exact is not null)
        {
            return exact;
        }

        var selected = animation.TimeKeys.FirstOrDefault(item => item.Id.Equals(animation.SelectedTimeKeyId, StringComparison.OrdinalIgnoreCase));
        return selected is not null && (selected.At - at).Duration() <= VisibleBoundaryEditTolerance
            ? selected
            : null;
    }

    /// <summary>
    /// A non-positive duration is treated as 1 ms so the range is never empty. Negative times
    /// become 0 and times past the end become the duration, which itself is not rounded. Times
    /// inside the range round to the nearest millisecond using Math.Round's default to-even rule,
    /// so 12,345,678 ticks (1234.5678 ms) becomes 1235 ms.
    /// </summary>
    private static TimeSpan ClampTimeKeyAt(TimeSpan at, TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero)
        {
            duration = TimeSpan.FromMilliseconds(1);
        }

        if (at < TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        return at > duration
            ? duration
            : TimeSpan.FromTicks((long)Math.Round(at.Ticks / (double)TimeSpan.TicksPerMillisecond) * TimeSpan.TicksPerMillisecond);
    }

    /// <summary>
    /// Keeps a new key off the end boundary. With duration 3s, a request at 3.2s clamps to 3s and
    /// is then moved to 2.999s. The key stays at the duration only when the duration is 1 ms,
    /// because the last editable time would then be zero.
    /// </summary>
    private static TimeSpan ClampNewAnimationTimeKeyAt(TimeSpan at, TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero)
        {
            duration = TimeSpan.FromMilliseconds(1);
        }

        var clamped = ClampTimeKeyAt(at, duration);
        var lastEditableTick = duration - TimeSpan.FromMilliseconds(1);
        return clamped >= duration && at > TimeSpan.Zero && lastEditableTick > TimeSpan.Zero
            ? lastEditableTick
            : clamped;
    }

    /// <summary>
    /// Exactly one start key is pinned at zero, and the end key is either the latest other boundary
    /// or a key within tolerance of the duration, created if missing. If the clip shrinks from 5s
    /// to 3s, the old end boundary at 5s is reused and moved to 3s. Passing None for properties
    /// falls back to the animation's enabled properties.
    /// </summary>
    private static void EnsureLayerAnimationBoundaries(LayerPropertyAnimation animation, Layer layer, TimeSpan duration, LayerAnimationProperty properties)
    {
        duration = duration <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : duration;
        animation.TimeKeys ??= [];
        properties = properties == LayerAnimationProperty.None ? animation.EnabledProperties : properties;
        var start = animation.TimeKeys.FirstOrDefault(key => key.IsBoundary && key.At == TimeSpan.Zero) ??
                    animation.TimeKeys.FirstOrDefault(key => key.At == TimeSpan.Zero);
        if (start is null)
        {
            start = new LayerAnimationTimeKey { At = TimeSpan.Zero, IsBoundary = true };
            animation.TimeKeys.Add(start);
        }

        start.At = TimeSpan.Zero;
        start.IsBoundary = true;
        var end = animation.TimeKeys
                      .Where(key => key.IsBoundary && key.Id != start.Id)
                      .OrderByDescending(key => key.At)
                      .FirstOrDefault() ??
                  animation.TimeKeys
                      .Where(key => key.Id != start.Id)
                      .OrderBy(key => Math.Abs((key.At - duration).TotalMilliseconds))
                      .FirstOrDefault(key => (key.At - duration).Duration() <= TimeKeySamePositionTolerance);
        if (end is null)
        {
            end = new LayerAnimationTimeKey { At = duration, IsBoundary = true };
            animation.TimeKeys.Add(end);
        }

        end.At = duration;
        end.IsBoundary = true;
        // Every other key loses boundary status and is clamped into range, so interior keys past a
        // shortened end collapse onto the duration.
        foreach (var key in animation.TimeKeys.Where(key => key.Id != start.Id && key.Id != end.Id))
        {
            key.IsBoundary = false;
            key.At = ClampTimeKeyAt(key.At, duration);
        }

        // Newly created boundary keys carry no values, so they are filled from the layer here.
        // Sorting comes last because the start, end and clamping steps may have changed times.
        CaptureMissingValuesForProperty(layer, animation, properties);
        SortLayerAnimationTimeKeys(animation);
    }

    /// <summary>
    /// Only null slots are filled (??=), so values already captured on a key are never overwritten.
    /// Opacity is clamped to 0..1 and blur to 0..64. Fill comes from the layer's "previewFill"
    /// metadata, with a fixed color if that key is absent.
    /// </summary>
    private static void CaptureMissingValuesForProperty(Layer layer, LayerPropertyAnimation animation, LayerAnimationProperty properties)
    {
        foreach (var key in animation.TimeKeys)
        {
            if (properties.HasFlag(LayerAnimationProperty.Position))
            {
                key.Values.X ??= RoundTransform(layer.X);
                key.Values.Y ??= RoundTransform(layer.Y);
            }

            if (properties.HasFlag(LayerAnimationProperty.Scale))
            {
                key.Values.ScaleX ??= RoundTransform(layer.ScaleX);
                key.Values.ScaleY ??= RoundTransform(layer.ScaleY);
            }

            if (properties.HasFlag(LayerAnimationProperty.Opacity))
            {
                key.Values.Opacity ??= Math.Clamp(RoundTransform(layer.Opacity), 0, 1);
            }

            if (properties.HasFlag(LayerAnimationProperty.Rotation))
            {
                key.Values.Rotation ??= RoundTransform(layer.Rotation);
            }

            if (properties.HasFlag(LayerAnimationProperty.Blur))
            {
                key.Values.BlurRadius ??= Math.Clamp(RoundTransform(layer.BlurRadius), 0, 64);
            }

            if (properties.HasFlag(LayerAnimationProperty.Fill))
            {
                key.Values.FillColor ??= layer.Metadata.TryGetValue("previewFill", out var fill) ? fill : "#FF64748B";
            }
        }
    }

    /// <summary>
    /// Sets only the requested properties and leaves the rest null. Scale is floored at 0.01 so a
    /// key never records a zero or negative scale.
    /// </summary>
    private static LayerAnimationValues ValuesFromState(LayerAnimationState state, LayerAnimationProperty properties)
    {
        var values = new LayerAnimationValues();
        if (properties.HasFlag(LayerAnimationProperty.Position))
        {
            values.X = RoundTransform(state.X);
            values.Y = RoundTransform(state.Y);
        }

        if (properties.HasFlag(LayerAnimationProperty.Scale))
        {
            values.ScaleX = Math.Max(0.01, RoundTransform(state.ScaleX));
            values.ScaleY = Math.Max(0.01, RoundTransform(state.ScaleY));
        }

        if (properties.HasFlag(LayerAnimationProperty.Opacity))
        {
            values.Opacity = Math.Clamp(RoundTransform(state.Opacity), 0, 1);
        }

        if (properties.HasFlag(LayerAnimationProperty.Rotation))
        {
            values.Rotation = RoundTransform(state.Rotation);
        }

        if (properties.HasFlag(LayerAnimationProperty.Blur))
        {
            values.BlurRadius = Math.Clamp(RoundTransform(state.BlurRadius), 0, 64);
        }

        if (properties.HasFlag(LayerAnimationProperty.Fill))
        {
            values.FillColor = state.FillColor;
        }

        return values;
    }

    /// <summary>
    /// Assigns a new ordered list. The stable sort keeps keys with equal times in their prior
    /// order, and any reference to the old list no longer reflects the animation.
    /// </summary>
    private static void SortLayerAnimationTimeKeys(LayerPropertyAnimation animation)
    {
        animation.TimeKeys = animation.TimeKeys.OrderBy(key => key.At).ToList();
    }

    /// <summary>
    /// The label order is fixed no matter which flags are set: Opacity|Position gives "Position,
    /// Opacity".
    /// </summary>
    private static string AnimationPropertyLabel(LayerAnimationProperty properties)
    {
        if (properties == LayerAnimationProperty.None)
        {
            return "no properties";
        }

        var parts = new List<string>();
        if (properties.HasFlag(LayerAnimationProperty.Position))
        {
            parts.Add("Position");
        }

        if (properties.HasFlag(LayerAnimationProperty.Scale))
        {
            parts.Add("Scale");
        }

        if (properties.HasFlag(LayerAnimationProperty.Opacity))
        {
            parts.Add("Opacity");
        }

        if (properties.HasFlag(LayerAnimationProperty.Rotation))
        {
            parts.Add("Rotation");
        }

        if (properties.HasFlag(LayerAnimationProperty.Fill))
        {
            parts.Add("Fill");
        }

        if (properties.HasFlag(LayerAnimationProperty.Blur))
        {
            parts.Add("Blur");
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// The order of steps matters: boundaries need the layer, selection flags are synced after
    /// boundary keys may have been added, and notifications go last. If no layer is found or the
    /// animation is disabled, the snapshot is stored without normalization.
    /// </summary>
    private void ApplyLayerAnimationSnapshot(TimelineClip clip, LayerPropertyAnimation animation)
    {
        clip.LayerAnimation = CloneLayerAnimation(animation);
        var layer = LayerForClip(clip);
        if (layer is not null && clip.LayerAnimation?.IsEnabled == true)
        {
            EnsureLayerAnimationBoundaries(clip.LayerAnimation, layer, clip.Duration, clip.LayerAnimation.EnabledProperties);
        }

        UpdateLayerAnimationTimeKeySelection(clip);
        clip.NotifyLayerAnimationChanged();
        Project.CommandHistory.IsDirty = true;
        NotifyLayerAnimationProperties();
    }

    /// <summary>
    /// One snapshot can change any of these bound values, so each is raised rather than tracking
    /// which ones changed.
    /// </summary>
    private void NotifyLayerAnimationProperties()
    {
        OnPropertyChanged(nameof(IsSelectedClipAnimatable));
        OnPropertyChanged(nameof(SelectedAnimationTimeKeys));
        OnPropertyChanged(nameof(SelectedAnimationPositionEnabled));
        OnPropertyChanged(nameof(SelectedAnimationScaleEnabled));
        OnPropertyChanged(nameof(SelectedAnimationOpacityEnabled));
        OnPropertyChanged(nameof(SelectedAnimationRotationEnabled));
        OnPropertyChanged(nameof(SelectedAnimationFillEnabled));
        OnPropertyChanged(nameof(SelectedAnimationBlurEnabled));
        OnPropertyChanged(nameof(CanSelectedLayerAnimateFill));
        OnPropertyChanged(nameof(CanSelectedLayerAnimateBlur));
        OnPropertyChanged(nameof(SelectedAnimationTimeKey));
        OnPropertyChanged(nameof(HasSelectedAnimationTimeKey));
        OnPropertyChanged(nameof(CanDeleteSelectedAnimationTimeKey));
        OnPropertyChanged(nameof(SelectedAnimationTimeKeyLabel));
        OnPropertyChanged(nameof(SelectedLayerAnimationSummary));
        OnPropertyChanged(nameof(SelectedAnimationKeyX));
        OnPropertyChanged(nameof(SelectedAnimationKeyY));
        OnPropertyChanged(nameof(SelectedAnimationKeyScalePercent));
        OnPropertyChanged(nameof(SelectedAnimationKeyOpacityPercent));
        OnPropertyChanged(nameof(SelectedAnimationKeyRotation));
        OnPropertyChanged(nameof(SelectedAnimationKeyFillColor));
        OnPropertyChanged(nameof(SelectedAnimationKeyFillSecondaryColor));
        OnPropertyChanged(nameof(SelectedAnimationKeyFillKind));
        OnPropertyChanged(nameof(SelectedAnimationKeyFillGradientAngle));
        RaiseAnimationCommandAvailabilityChanged();
    }

    /// <summary>
    /// Commands that are not RelayCommand instances are skipped by the as-cast and get no
    /// notification.
    /// </summary>
    private void RaiseAnimationCommandAvailabilityChanged()
    {
        (AddAnimationTimeKeyAtPlayheadCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (DeleteSelectedAnimationTimeKeyCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (DeleteAnimationTimeKeyCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SelectAnimationTimeKeyCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (PreviousAnimationTimeKeyCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (FirstAnimationTimeKeyCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (NextAnimationTimeKeyCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (LastAnimationTimeKeyCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Rounds to three decimals with midpoints away from zero; for example 12.34567 becomes 12.346.
    /// </summary>
    private static double RoundTransform(double value)
    {
        return Math.Round(value, 3, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Marks each key whose Id matches the selected id, ignoring case. A blank or missing selected
    /// id clears every flag, and a null animation leaves nothing to update.
    /// </summary>
    private static void UpdateLayerAnimationTimeKeySelection(TimelineClip clip)
    {
        var selectedId = clip.LayerAnimation?.SelectedTimeKeyId ?? "";
        foreach (var key in clip.LayerAnimation?.TimeKeys ?? [])
        {
            key.IsSelected = !string.IsNullOrWhiteSpace(selectedId) && key.Id.Equals(selectedId, StringComparison.OrdinalIgnoreCase);
        }
    }
}
