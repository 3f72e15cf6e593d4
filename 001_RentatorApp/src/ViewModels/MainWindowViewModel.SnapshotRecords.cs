/*
 * Declares private nested record types for the main window view model; they carry selection ids,
 * layer and track lists, audio source timing and id triples that tie layers, tracks and clips
 * together.
 */
using Rentator.App.Infrastructure;
using Rentator.Core.Studio;

using System;
using System.Collections.Generic;

namespace Rentator.App.ViewModels
{
    public sealed partial class MainWindowViewModel : ObservableObject
    {
        #region Records

        private sealed partial record DeletedClipSnapshot
        {
        }

        /// <summary>
        /// Record equality compares the two lists by reference, not by contents, so two snapshots
        /// with equal ids in separate lists are unequal.
        /// </summary>
        private sealed record SelectionSnapshot(
            string? ActiveLayerId,
            List<string> SelectedLayerIds,
            string? ActiveClipId,
            List<string> SelectedClipIds);
        /// <summary>
        /// Nests a SelectionSnapshot next to the layer and track lists and the open group path.
        /// </summary>
        private sealed record GroupEditingSnapshot(
            List<Layer> Layers,
            List<TimelineTrack> Tracks,
            SelectionSnapshot Selection,
            List<string> OpenGroupPath);
        /// <summary>
        /// Keeps one source file path with its three TimeSpan values, speed and volume.
        /// </summary>
        private sealed record DirectAudioExportSource(
            string Path,
            TimeSpan Start,
            TimeSpan InPoint,
            TimeSpan Duration,
            double Speed,
            double Volume);
        /// <summary>
        /// Ties one clip id to its layer and track ids.
        /// </summary>
        private sealed record TimelineMediaPlacement(string LayerId, string TrackId, string ClipId);
        private sealed record AiProjectNarrationPlacement(string? VoiceoverSegmentId, string AudioClipId);
        private sealed record AiProjectCaptionPlacement(
            string? DocumentId,
            string SegmentId,
            string LayerId,
            string TimelineClipId);

        private sealed partial record RecoveredAiProjectMediaPlacement;

        #endregion
    }
}
