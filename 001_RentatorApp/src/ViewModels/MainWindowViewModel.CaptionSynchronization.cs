/*
 * Runs a manual caption-timing dialog and, at the end, opens and closes a scene generator panel.
 * Opening the dialog builds lists of audio and text items from the project's timeline clips. While
 * it plays, a timer advances a playback position over the selected audio clips, and the user marks
 * a start and an end for each selected text in turn. Applying writes those marks back onto the
 * clips as one undoable command. The selection is kept per project in id sets and flags, so it
 * survives reopening the dialog. Each change of position or play state is pushed to the audio
 * player through SynchronizeCaptionAudio.
 */
using System.Collections.Concurrent;
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Mime;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SkiaSharp;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR.Client;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;
using Rentator.Modeling;
using Rentator.Persistence;
using Rentator.Rendering.Preview;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private void OpenCaptionSynchronization()
    {
        // Dialog playback is stopped and the main timeline paused first, so the two audio paths
        // never play at the same time.
        StopCaptionSynchronizationPlayback();
        Project.TimelineState.IsPlaying = false;
        RefreshPlaybackFrame(false);
        // Remembered selections belong to one project only. A different project id (compared
        // ignoring case) discards them, so clip ids from another project cannot pre-select items.
        if (!string.Equals(_captionSynchronizationSelectionProjectId, Project.ProjectId, StringComparison.OrdinalIgnoreCase))
        {
            _captionSynchronizationSelectionProjectId = Project.ProjectId;
            _captionSynchronizationSelectedTextClipIds.Clear();
            _captionSynchronizationSelectedAudioClipIds.Clear();
            _hasCaptionSynchronizationTextSelection = false;
            _hasCaptionSynchronizationAudioSelection = false;
        }
        // Handlers are detached before the collections are cleared, so old items cannot keep
        // writing into the selection sets.
        foreach (var item in CaptionSynchronizationTexts)
        {
            item.PropertyChanged -= CaptionSynchronizationTextItemPropertyChanged;
        }
        foreach (var item in CaptionSynchronizationAudios)
        {
            item.PropertyChanged -= CaptionSynchronizationAudioItemPropertyChanged;
        }
        CaptionSynchronizationAudios.Clear();
        CaptionSynchronizationTexts.Clear();
        CaptionSynchronizationTextSearch = "";

        // ToDictionary throws if two assets share an id that differs only in case.
        var assetsById = Project.MediaAssets.ToDictionary(
            asset => asset.Id,
            StringComparer.OrdinalIgnoreCase);

        // Items are made only from clips on audio tracks whose asset resolves and is itself an
        // audio asset. They are added in ascending start order across all such tracks.
        foreach (var clip in Project.TimelineTracks
            .Where(track => track.Kind == TrackKind.Audio)
            .SelectMany(track => track.Clips)
            .OrderBy(clip => clip.Start))
        {
            if (clip.AssetId is null ||
                !assetsById.TryGetValue(clip.AssetId, out var asset) ||
                asset.Kind != AssetKind.Audio)
            {
                continue;
            }

            var item = new CaptionSyncAudioItem(clip, asset);
            // With no remembered selection, the item keeps whatever IsSelected it was created
            // with. Otherwise, membership in the saved id set decides.
            if (_hasCaptionSynchronizationAudioSelection)
            {
                item.IsSelected = _captionSynchronizationSelectedAudioClipIds.Contains(clip.Id);
            }
            // The handler is attached after restoring IsSelected, so the restore itself is not
            // recorded as a user selection.
            item.PropertyChanged += CaptionSynchronizationAudioItemPropertyChanged;
            CaptionSynchronizationAudios.Add(item);
        }

        // Layers are grouped by id before the lookup is built, so a duplicate id across scenes
        // does not throw. The first layer in scene order wins.
        var layers = Project.Scenes
            .SelectMany(scene => scene.Layers)
            .GroupBy(layer => layer.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First(),
                StringComparer.OrdinalIgnoreCase);

        // Text items come from clips on any track kind, as long as the clip's layer is a text
        // layer.
        foreach (var clip in Project.TimelineTracks
            .SelectMany(track => track.Clips)
            .Where(clip => clip.LayerId is not null &&
                layers.TryGetValue(clip.LayerId, out var layer) &&
                layer.Kind == LayerKind.Text)
            .OrderBy(clip => clip.Start))
        {
            // The filter above guarantees that LayerId is non-null and present in the lookup.
            var item = new CaptionSyncTextItem(clip, layers[clip.LayerId!]);
            if (_hasCaptionSynchronizationTextSelection)
            {
                item.IsSelected = _captionSynchronizationSelectedTextClipIds.Contains(clip.Id);
            }
            item.PropertyChanged += CaptionSynchronizationTextItemPropertyChanged;
            CaptionSynchronizationTexts.Add(item);
        }
        CaptionSynchronizationTextView.Refresh();
        // The active text starts at the first selected item in list order, or is null when nothing
        // is selected.
        ActiveCaptionSynchronizationText = CaptionSynchronizationTexts.FirstOrDefault(item => item.IsSelected);
        // The position starts at the earliest audio clip start. For example, clips at 00:05 and
        // 00:12 give 00:05. With no audio it is zero.
        CaptionSynchronizationPosition = CaptionSynchronizationAudios.Count == 0
            ? TimeSpan.Zero
            : CaptionSynchronizationAudios.Min(item => item.Clip.Start);
        IsCaptionSynchronizationOpen = true;
        OnCaptionSynchronizationStateChanged();
        StatusMessage = CaptionSynchronizationAudios.Count == 0
            ? "Add an audio clip to the timeline before synchronizing text."
            : "Choose the audio and text blocks to synchronize, then start detection.";
    }

    private void CloseCaptionSynchronization()
    {
        StopCaptionSynchronizationPlayback();
        IsCaptionSynchronizationOpen = false;
        RefreshPlaybackFrame(false);
    }

    /// <summary>
    /// Requires at least one selected audio clip and one selected text, then rewinds and begins
    /// timed playback.
    /// </summary>
    private void StartCaptionSynchronization()
    {
        if (!CaptionSynchronizationAudios.Any(item => item.IsSelected) ||
            !CaptionSynchronizationTexts.Any(item => item.IsSelected))
        {
            StatusMessage = "Select at least one audio clip and one text block.";
            return;
        }

        // Start resumes at the first selected text that is not complete, so marks already made are
        // kept. The position still rewinds to the earliest selected audio start.
        ActiveCaptionSynchronizationText = CaptionSynchronizationTexts
            .FirstOrDefault(item => item.IsSelected && !item.IsComplete);
        CaptionSynchronizationPosition = CaptionSynchronizationAudios
            .Where(item => item.IsSelected)
            .Min(item => item.Clip.Start);
        IsCaptionSynchronizationPlaying = true;
        // The stopwatch is restarted so that the first tick measures only the time since playback
        // began.
        _captionSyncStopwatch.Restart();
        _captionSyncPlaybackTimer.Start();
        // Audio state is pushed once right away rather than waiting for the first timer tick.
        SynchronizeCaptionAudio();
        StatusMessage = "Playback started. Mark the beginning and end of each text as you hear it.";
        OnCaptionSynchronizationStateChanged();
    }

    /// <summary>
    /// Unlike Start, this stops playback, clears the marks of the selected texts, rewinds, and
    /// leaves playback stopped.
    /// </summary>
    private void RestartCaptionSynchronization()
    {
        if (!CaptionSynchronizationAudios.Any(item => item.IsSelected) ||
            !CaptionSynchronizationTexts.Any(item => item.IsSelected))
        {
            StatusMessage = "Select at least one audio clip and one text block.";
            return;
        }

        StopCaptionSynchronizationPlayback();
        foreach (var item in CaptionSynchronizationTexts.Where(item => item.IsSelected))
        {
            item.ClearMarks();
        }

        ActiveCaptionSynchronizationText = CaptionSynchronizationTexts.FirstOrDefault(item => item.IsSelected);
        CaptionSynchronizationPosition = CaptionSynchronizationAudios
            .Where(item => item.IsSelected)
            .Min(item => item.Clip.Start);
        StatusMessage = "Detection reset. The selected text marks were cleared and playback is back at the selected audio start.";
        OnCaptionSynchronizationStateChanged();
    }

    /// <summary>
    /// Resuming keeps the current position and active text. Only Start and Restart rewind.
    /// </summary>
    private void ToggleCaptionSynchronizationPlayback()
    {
        if (IsCaptionSynchronizationPlaying)
        {
            StopCaptionSynchronizationPlayback();
            StatusMessage = "Caption synchronization playback paused.";
            return;
        }

        IsCaptionSynchronizationPlaying = true;
        _captionSyncStopwatch.Restart();
        _captionSyncPlaybackTimer.Start();
        SynchronizeCaptionAudio();
        StatusMessage = "Caption synchronization playback resumed.";
    }

    private void CaptionSynchronizationPlaybackTimerTick(object? sender, EventArgs args)
    {
        if (!IsCaptionSynchronizationPlaying)
        {
            return;
        }

        // The position advances by the wall-clock time between ticks. Restarting the stopwatch
        // each tick counts every interval once. For example, position 10.0 s plus 0.1 s elapsed
        // gives 10.1 s.
        var elapsed = _captionSyncStopwatch.Elapsed;
        _captionSyncStopwatch.Restart();
        // The end is the latest end among the selected audio clips. With none selected,
        // DefaultIfEmpty yields the current position, so playback stops on this tick.
        var maximumDuration = CaptionSynchronizationAudios
            .Where(item => item.IsSelected)
            .Select(item => item.Clip.Start + item.Clip.Duration)
            .DefaultIfEmpty(CaptionSynchronizationPosition)
            .Max();
        // The position is clamped to the end. For example, with an end of 30 s, position 29.95 s
        // and 0.1 s elapsed, the result is 30 s, not 30.05 s.
        CaptionSynchronizationPosition = CaptionSynchronizationPosition + elapsed >= maximumDuration
            ? maximumDuration
            : CaptionSynchronizationPosition + elapsed;
        SynchronizeCaptionAudio();
        if (CaptionSynchronizationPosition < maximumDuration)
        {
            return;
        }

        // If a text was started but not ended when the audio runs out, its end is set to the audio
        // end and the active text moves on.
        var active = ActiveCaptionSynchronizationText;
        if (active?.MarkedStart is not null && active.MarkedEnd is null)
        {
            active.MarkEnd(maximumDuration);
            AdvanceCaptionSynchronizationText();
        }

        StopCaptionSynchronizationPlayback();
        StatusMessage = "Selected audio reached its end.";
        OnCaptionSynchronizationStateChanged();
    }

    private void SynchronizeCaptionAudio()
    {
        var sources = CaptionSynchronizationAudios
            .Where(item => item.IsSelected)
            .Select(item =>
            {
                // The offset is the position relative to the clip start. Position 12 s on a clip
                // starting at 10 s with 5 s duration gives offset 2 s, which is audible. At 16 s
                // the offset exceeds the duration, so zero is sent and the clip is not played.
                var offset = CaptionSynchronizationPosition - item.Clip.Start;
                var audible = offset >= TimeSpan.Zero && offset < item.Clip.Duration;
                return new TimelineAudioPlaybackSource(
                    item.Clip.Id,
                    ResolvePlayableMediaPath(item.Asset) ?? string.Empty,
                    audible ? offset : TimeSpan.Zero,
                    item.Clip.Volume,
                    item.Clip.Speed,
                    IsCaptionSynchronizationPlaying && audible);
            });
        // Every selected clip is sent on each call. The last constructor argument tells the player
        // whether that clip should currently sound.
        _timelineAudioPlayback.Synchronize(sources);
    }

    /// <summary>
    /// The timer and stopwatch are always halted and reset. Audio is resynchronized only when
    /// playback was running, so repeated stops do not resend sources.
    /// </summary>
    private void StopCaptionSynchronizationPlayback()
    {
        _captionSyncPlaybackTimer.Stop();
        _captionSyncStopwatch.Reset();
        if (!IsCaptionSynchronizationPlaying)
        {
            return;
        }

        IsCaptionSynchronizationPlaying = false;
        SynchronizeCaptionAudio();
    }

    /// <summary>
    /// Marking a start needs a selected active text with no start yet. Marking an end needs a start
    /// and no end yet.
    /// </summary>
    private bool CanMarkCaptionSynchronizationStart() =>
        IsCaptionSynchronizationOpen &&
        ActiveCaptionSynchronizationText is { IsSelected: true, MarkedStart: null };

    private bool CanMarkCaptionSynchronizationEnd() =>
        IsCaptionSynchronizationOpen &&
        ActiveCaptionSynchronizationText is { IsSelected: true, MarkedStart: not null, MarkedEnd: null };

    private void MarkCaptionSynchronizationStart()
    {
        var item = ActiveCaptionSynchronizationText;
        if (item is null || item.MarkedStart is not null)
        {
            return;
        }

        // The mark uses the playback position, not the real clock, so its precision is limited to
        // the last timer tick.
        item.MarkStart(CaptionSynchronizationPosition);
        StatusMessage = $"Start marked for {item.Name}.";
        OnCaptionSynchronizationStateChanged();
    }

    private void MarkCaptionSynchronizationEnd()
    {
        var item = ActiveCaptionSynchronizationText;
        if (item?.MarkedStart is null || item.MarkedEnd is not null)
        {
            return;
        }

        item.MarkEnd(CaptionSynchronizationPosition);
        StatusMessage = $"End marked for {item.Name}.";
        // After an end is marked, the next selected incomplete text becomes active.
        AdvanceCaptionSynchronizationText();
        OnCaptionSynchronizationStateChanged();
    }

    private void AdvanceCaptionSynchronizationText()
    {
        // The result is the earliest selected, incomplete item in list order, or null once every
        // selected text is done.
        ActiveCaptionSynchronizationText = CaptionSynchronizationTexts
            .Where(item => item.IsSelected && !item.IsComplete)
            .OrderBy(item => CaptionSynchronizationTexts.IndexOf(item))
            .FirstOrDefault();
    }

    /// <summary>
    /// Non-text objects are hidden. A blank search shows every text item. Otherwise an item matches
    /// on its name or its text, ignoring case.
    /// </summary>
    private bool IsCaptionSynchronizationTextVisible(object item)
    {
        if (item is not CaptionSyncTextItem text ||
            string.IsNullOrWhiteSpace(CaptionSynchronizationTextSearch))
        {
            return item is CaptionSyncTextItem;
        }

        return text.Name.Contains(CaptionSynchronizationTextSearch, StringComparison.OrdinalIgnoreCase) ||
            text.Text.Contains(CaptionSynchronizationTextSearch, StringComparison.OrdinalIgnoreCase);
    }

    private void InvertCaptionSynchronizationTextSelection()
    {
        // Only items that pass the current view filter are inverted. The view is copied to a list
        // before toggling.
        foreach (var item in CaptionSynchronizationTextView.Cast<CaptionSyncTextItem>().ToList())
        {
            item.IsSelected = !item.IsSelected;
        }
        // If the active text is no longer selected, the next selected incomplete text takes its
        // place.
        if (ActiveCaptionSynchronizationText?.IsSelected is not true)
        {
            AdvanceCaptionSynchronizationText();
        }
        OnCaptionSynchronizationStateChanged();
    }

    private void ClearCaptionSynchronizationTextSelection()
    {
        // Only visible selected items are unselected, but the active text is cleared regardless.
        foreach (var item in CaptionSynchronizationTextView.Cast<CaptionSyncTextItem>()
            .Where(item => item.IsSelected)
            .ToList())
        {
            item.IsSelected = false;
        }
        ActiveCaptionSynchronizationText = null;
        OnCaptionSynchronizationStateChanged();
    }

    private void CaptionSynchronizationTextItemPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(CaptionSyncTextItem.IsSelected) ||
            sender is not CaptionSyncTextItem item)
        {
            return;
        }

        // The first user change copies the selection of every item into the set and sets the flag.
        // Reopening then restores this selection instead of the items' initial state.
        if (!_hasCaptionSynchronizationTextSelection)
        {
            _captionSynchronizationSelectedTextClipIds.Clear();
            foreach (var selected in CaptionSynchronizationTexts.Where(item => item.IsSelected))
            {
                _captionSynchronizationSelectedTextClipIds.Add(selected.Clip.Id);
            }
            _hasCaptionSynchronizationTextSelection = true;
        }

        if (item.IsSelected)
        {
            _captionSynchronizationSelectedTextClipIds.Add(item.Clip.Id);
        }
        else
        {
            _captionSynchronizationSelectedTextClipIds.Remove(item.Clip.Id);
        }
        // Keeps the active text pointing at a selected item after a deselection.
        if (ActiveCaptionSynchronizationText?.IsSelected is not true)
        {
            AdvanceCaptionSynchronizationText();
        }
        OnCaptionSynchronizationStateChanged();
    }

    private void CaptionSynchronizationAudioItemPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(CaptionSyncAudioItem.IsSelected) ||
            sender is not CaptionSyncAudioItem item)
        {
            return;
        }

        // Mirrors the text handler. There is no active-item step, because audio selection does not
        // decide which text is being marked.
        if (!_hasCaptionSynchronizationAudioSelection)
        {
            _captionSynchronizationSelectedAudioClipIds.Clear();
            foreach (var selected in CaptionSynchronizationAudios.Where(item => item.IsSelected))
            {
                _captionSynchronizationSelectedAudioClipIds.Add(selected.Clip.Id);
            }
            _hasCaptionSynchronizationAudioSelection = true;
        }

        if (item.IsSelected)
        {
            _captionSynchronizationSelectedAudioClipIds.Add(item.Clip.Id);
        }
        else
        {
            _captionSynchronizationSelectedAudioClipIds.Remove(item.Clip.Id);
        }
        OnCaptionSynchronizationStateChanged();
    }

    private void ApplyCaptionSynchronization()
    {
        var selected = CaptionSynchronizationTexts
            .Where(item => item.IsSelected && item.IsComplete)
            .ToList();
        // At least one text must be selected, and every selected text must be complete. For
        // example, three selected texts with two complete are refused.
        if (selected.Count == 0 || selected.Count != CaptionSynchronizationTexts.Count(item => item.IsSelected))
        {
            StatusMessage = "Mark the start and end of every selected text before applying synchronization.";
            return;
        }

        // Clones are taken before the command runs, so the undo action can restore each clip by
        // its id.
        var before = selected.ToDictionary(
            item => item.Clip.Id,
            item => CloneTimelineClip(item.Clip),
            StringComparer.OrdinalIgnoreCase);
        _commandHistory.Execute(Project, "Synchronize text timing", EditorCommandScope.Timeline, () =>
        {
            foreach (var item in selected)
            {
                var start = item.MarkedStart!.Value;
                // The duration is floored at 50 ms, so an end at or before the start still gives a
                // 50 ms clip. For example, a start of 4.00 s and an end of 4.02 s give 50 ms.
                var duration = TimeSpan.FromMilliseconds(
                    Math.Max(50, (item.MarkedEnd!.Value - start).TotalMilliseconds));
                item.Clip.Start = start;
                item.Clip.Duration = duration;
                // The clip is trimmed to begin at source zero, with the out point equal to the new
                // duration.
                item.Clip.InPoint = TimeSpan.Zero;
                item.Clip.OutPoint = duration;
                foreach (var motion in item.Clip.Motions.Where(
                    motion => string.Equals(motion.Phase, "Out", StringComparison.OrdinalIgnoreCase)))
                {
                    // "Out" motions are re-anchored to finish at the clip end. A 3 s clip with a
                    // 0.5 s motion starts it at 2.5 s. A motion longer than the clip starts at
                    // zero.
                    motion.Start = duration > motion.Duration
                        ? duration - motion.Duration
                        : TimeSpan.Zero;
                }
            }
        }, () =>
        {
            foreach (var pair in before)
            {
                // Undo inserts a fresh clone of each snapshot, so the stored snapshot is never
                // placed in the project itself.
                ReplaceTimelineClipById(pair.Key, CloneTimelineClip(pair.Value));
            }
        }, $"Prepared {selected.Count} text timing update(s).",
            $"Synchronized {selected.Count} text block(s) from manual audio marks.");
        // Collections are refreshed after the command and before closing, so the rest of the
        // window shows the new timing.
        RefreshCollections();
        CloseCaptionSynchronization();
        StatusMessage = $"Applied synchronization to {selected.Count} text block(s).";
    }

    /// <summary>
    /// Replaces the first clip with a matching id, checking tracks in order and ignoring case. If
    /// no clip matches, nothing changes.
    /// </summary>
    private void ReplaceTimelineClipById(string clipId, TimelineClip replacement)
    {
        foreach (var track in Project.TimelineTracks)
        {
            var index = track.Clips.FindIndex(clip =>
                string.Equals(clip.Id, clipId, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                track.Clips[index] = replacement;
                return;
            }
        }
    }

    /// <summary>
    /// Raises notifications for the derived text and apply flag, and re-queries every dialog
    /// command's enabled state.
    /// </summary>
    private void OnCaptionSynchronizationStateChanged()
    {
        OnPropertyChanged(nameof(CaptionSynchronizationCurrentText));
        OnPropertyChanged(nameof(CanApplyCaptionSynchronization));
        (StartCaptionSynchronizationCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RestartCaptionSynchronizationCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ToggleCaptionSynchronizationPlaybackCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (MarkCaptionSynchronizationStartCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (MarkCaptionSynchronizationEndCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ApplyCaptionSynchronizationCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (InvertCaptionSynchronizationTextSelectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ClearCaptionSynchronizationTextSelectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private void OpenSceneGenerator()
    {
        // An empty or blank brief gets a default description so the generator has something to
        // plan from.
        if (string.IsNullOrWhiteSpace(SceneGeneratorBrief))
        {
            SceneGeneratorBrief = "A cinematic layered scene with a clear subject moving through an environment.";
        }
        // When a plan already exists, the panel opens on the second tab instead of the first.
        SceneGeneratorSelectedTabIndex = SceneGeneratorPlan is null ? 0 : 1;
        IsSceneGeneratorOpen = true;
        StatusMessage = "Describe a layered scene to plan procedural image animation.";
    }

    private void CloseSceneGenerator()
    {
        // The preview asset is cleared on close, so a reopened panel does not show an old preview.
        AiProjectPreviewAsset = null;
        IsSceneGeneratorOpen = false;
    }
}
