/*
 * Keeps the view-model's asset libraries (emoji Lotties, effect videos, transition shaders, reveal
 * transitions) filtered for display, builds the timeline's transition affordances, and copies
 * saved voice profile data onto AI plan voices. Each library has an Ensure…Loaded method that
 * reads the full list from its service once and sets a flag. Its Refresh… method returns early
 * unless its studio category or picker is active, narrows the cached list by category and trimmed
 * search text, carries favorite flags over by id, replaces the bound collection and raises the
 * summary notifications. Timeline affordances are built only after invalid transitions are pruned
 * and overlap z-indexes are recomputed. Studio categories are filtered by search text only when no
 * library category is active.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;

namespace Rentator.App.ViewModels
{
    public sealed partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// Plan voices whose VoiceId matches a saved global profile take that profile's name,
        /// preview audio path and tags. Plan voices with no match keep their current values.
        /// </summary>
        private void RefreshAiProjectPlanVoicePreviews()
        {
            if (AiProjectPlan == null)
            {
                return;
            }

            // Profiles with a blank VoiceId are skipped. For ids that repeat, ignoring case, only
            // the first profile is kept, so ToDictionary never sees a duplicate key.
            var savedVoiceMap = Preferences.GlobalVoiceProfiles
                .Where(profile => !string.IsNullOrWhiteSpace(profile.VoiceId))
                .GroupBy(profile => profile.VoiceId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var voice in AiProjectPlan.Voices)
            {
                if (!savedVoiceMap.TryGetValue(voice.VoiceId, out var savedVoice))
                {
                    continue;
                }

                voice.Name = savedVoice.Name;
                voice.PreviewAudioPath = savedVoice.PreviewAudioPath;
                // Tags are rebuilt in place rather than reassigned, and duplicates that differ
                // only in case are dropped. For example, "Male", "male", "calm" becomes "Male",
                // "calm".
                voice.Tags.Clear();
                foreach (var tag in savedVoice.Tags.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    voice.Tags.Add(tag);
                }
            }

            // Runs after every matching voice is updated, so the scene voice options are rebuilt
            // from the final names and tags.
            RefreshAiProjectSceneVoiceOptions();
        }

        /// <summary>
        /// A voice with neither a "male" nor a "female" tag always passes. A tagged voice passes if
        /// the switch for any of its gender tags is on. For example, a voice tagged "male" fails
        /// when only the female switch is on, and a voice tagged both passes if either switch is
        /// on.
        /// </summary>
        private bool VoiceMatchesGenderFilter(GlobalVoiceProfile voice)
        {
            var hasMaleTag = voice.Tags.Any(tag => tag.Equals("male", StringComparison.OrdinalIgnoreCase));
            var hasFemaleTag = voice.Tags.Any(tag => tag.Equals("female", StringComparison.OrdinalIgnoreCase));

            if (!hasMaleTag && !hasFemaleTag)
            {
                return true;
            }

            return (VoiceLibraryMaleEnabled && hasMaleTag) || (VoiceLibraryFemaleEnabled && hasFemaleTag);
        }

        /// <summary>
        /// The flag makes the service load run only once, so later refreshes filter the cached list
        /// instead of reloading it.
        /// </summary>
        private void EnsureEmojiLottieLibraryLoaded()
        {
            if (_isEmojiLottieLibraryLoaded)
            {
                return;
            }

            _allEmojiLotties = _emojiLottieLibraryService.Load();
            _isEmojiLottieLibraryLoaded = true;
            // The category list starts with "All", followed by the distinct display names sorted
            // without regard to case. "All" is the value that RefreshEmojiLotties treats as "no
            // category filter".
            Replace(EmojiLottieCategories, new[] { "All" }.Concat(_allEmojiLotties.Select(item => item.CategoryDisplayName).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(item => item, StringComparer.OrdinalIgnoreCase)));
        }

        private void RefreshEmojiLotties()
        {
            if (!IsEmojiStudioCategoryActive)
            {
                return;
            }

            EnsureEmojiLottieLibraryLoaded();

            // The search text is trimmed, so input made only of whitespace applies no text filter.
            var query = SearchQuery.Trim();
            var selectedCategory = EmojiLottieCategoryFilter;
            IEnumerable<EmojiLottieAsset> filtered = _allEmojiLotties;

            if (!string.Equals(selectedCategory, "All", StringComparison.OrdinalIgnoreCase))
            {
                filtered = filtered.Where(item => item.CategoryDisplayName.Equals(selectedCategory, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(query))
            {
                filtered = filtered.Where(item => item.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || item.CategoryDisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) || item.Id.Contains(query, StringComparison.OrdinalIgnoreCase));
            }

            // Favorite flags are read from the items shown right now, before the collection is
            // replaced. An item that was hidden by the previous filter comes back as not favorite.
            // The ids of the shown items must be unique, ignoring case, or ToDictionary throws.
            var favoriteState = EmojiLotties.ToDictionary(item => item.Id, item => item.IsFavorite, StringComparer.OrdinalIgnoreCase);
            // Replace gets a lazy Select. The favorite lookup uses the dictionary built above, not
            // EmojiLotties itself, so the projection never reads the collection while it is being
            // replaced.
            Replace(EmojiLotties, filtered.Select(item => new EmojiLottieAssetViewModel(item, favoriteState.TryGetValue(item.Id, out var isFavorite) && isFavorite)));
            OnPropertyChanged(nameof(EmojiLottieSummary));
        }

        private void EnsureEffectVideoLibraryLoaded()
        {
            if (_isEffectVideoLibraryLoaded)
            {
                return;
            }

            _allEffectVideos = _effectVideoLibraryService.Load();
            _isEffectVideoLibraryLoaded = true;

            // Unlike emoji, the categories come from the service, and the filter is matched
            // against category Id rather than display name.
            var browseCategories = _effectVideoLibraryService.GetBrowseCategories(_allEffectVideos);
            Replace(EffectVideoCategories, browseCategories.Select(category => new EffectVideoCategoryViewModel(category)));

            // If the current filter is not one of the loaded category ids, it is reset to "all".
            // The backing field is written directly and the change notification is raised here.
            if (!EffectVideoCategories.Any(category => category.Id.Equals(EffectVideoCategoryFilter, StringComparison.OrdinalIgnoreCase)))
            {
                _effectVideoCategoryFilter = "all";
                OnPropertyChanged(nameof(EffectVideoCategoryFilter));
            }
        }

        private void RefreshEffectVideos()
        {
            if (!IsEffectsStudioCategoryActive)
            {
                return;
            }

            EnsureEffectVideoLibraryLoaded();

            var query = SearchQuery.Trim();
            var selectedCategory = EffectVideoCategoryFilter;
            IEnumerable<EffectVideoAsset> filtered = _allEffectVideos;

            // The sentinel here is lowercase "all", compared without regard to case, and it is
            // matched against BrowseCategory rather than a display name.
            if (!string.Equals(selectedCategory, "all", StringComparison.OrdinalIgnoreCase))
            {
                filtered = filtered.Where(item => item.BrowseCategory.Equals(selectedCategory, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(query))
            {
                // The search also matches SourceResourceId, which emoji search does not.
                filtered = filtered.Where(item => item.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || item.BrowseCategoryDisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || item.Id.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || item.SourceResourceId.Contains(query, StringComparison.OrdinalIgnoreCase));
            }

            var favoriteState = EffectVideos.ToDictionary(item => item.Id, item => item.IsFavorite, StringComparer.OrdinalIgnoreCase);
            Replace(EffectVideos, filtered.Select(item => new EffectVideoAssetViewModel(item, favoriteState.TryGetValue(item.Id, out var isFavorite) && isFavorite)));
            OnPropertyChanged(nameof(EffectVideoSummary));
        }

        private void EnsureTransitionShaderLibraryLoaded()
        {
            if (_isTransitionShaderLibraryLoaded)
            {
                return;
            }

            _allTransitionShaders = _transitionShaderLibraryService.Load();
            _isTransitionShaderLibraryLoaded = true;
            // Both transition loaders rebuild the same category list.
            RefreshTransitionCategories();
        }

        private void EnsureRevealTransitionLibraryLoaded()
        {
            if (_isRevealTransitionLibraryLoaded)
            {
                return;
            }

            _allRevealTransitions = _revealTransitionLibraryService.Load();
            _isRevealTransitionLibraryLoaded = true;
            RefreshTransitionCategories();
        }

        private void RefreshTransitionCategories()
        {
            // Categories are taken only from transition shaders. Reveal transitions add none, so
            // loading the reveal library only rebuilds the shader categories.
            Replace(TransitionShaderCategories, new[] { "All" }.Concat(_allTransitionShaders.Select(item => item.CategoryDisplayName).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(item => item, StringComparer.OrdinalIgnoreCase)));
        }

        private void RefreshTransitionShaders()
        {
            // Runs when either the transitions studio category or the timeline transition picker
            // is open.
            if (!IsTransitionsStudioCategoryActive && !IsTimelineTransitionPickerOpen)
            {
                return;
            }

            EnsureTransitionShaderLibraryLoaded();

            // While the picker is open, its own search box is used instead of the main search.
            var query = (IsTimelineTransitionPickerOpen ? TimelineTransitionSearchQuery : SearchQuery).Trim();
            var selectedCategory = TransitionShaderCategoryFilter;
            IEnumerable<TransitionShaderAsset> filtered = _allTransitionShaders;

            if (!string.Equals(selectedCategory, "All", StringComparison.OrdinalIgnoreCase))
            {
                filtered = filtered.Where(item => item.CategoryDisplayName.Equals(selectedCategory, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(query))
            {
                filtered = filtered.Where(item => item.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || item.CategoryDisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || item.Id.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || item.SourceResourceId.Contains(query, StringComparison.OrdinalIgnoreCase));
            }

            var favoriteState = TransitionShaders.ToDictionary(item => item.Id, item => item.IsFavorite, StringComparer.OrdinalIgnoreCase);
            Replace(TransitionShaders, filtered.Select(item => new TransitionShaderAssetViewModel(item, favoriteState.TryGetValue(item.Id, out var isFavorite) && isFavorite)));
            OnPropertyChanged(nameof(TransitionShaderSummary));
            // Both summaries are raised because the same collection feeds the studio view and the
            // timeline picker.
            OnPropertyChanged(nameof(TimelineTransitionPickerSummary));
        }

        private void RefreshRevealTransitions()
        {
            // Reveal transitions have no category filter; only the search text narrows them.
            if (!IsRevealModuleActive)
            {
                return;
            }

            EnsureRevealTransitionLibraryLoaded();

            var query = SearchQuery.Trim();
            IEnumerable<RevealTransitionAsset> filtered = _allRevealTransitions;

            if (!string.IsNullOrWhiteSpace(query))
            {
                filtered = filtered.Where(item => item.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || item.CategoryDisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || item.Id.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || item.SourceResourceId.Contains(query, StringComparison.OrdinalIgnoreCase));
            }

            var favoriteState = RevealTransitions.ToDictionary(item => item.Id, item => item.IsFavorite, StringComparer.OrdinalIgnoreCase);
            Replace(RevealTransitions, filtered.Select(item => new RevealTransitionAssetViewModel(item, favoriteState.TryGetValue(item.Id, out var isFavorite) && isFavorite)));
            OnPropertyChanged(nameof(RevealTransitionSummary));
        }

        private void RefreshTimelineTransitionAffordances()
        {
            // Pruning comes first, so transitions whose clips are missing or no longer joined
            // produce no affordance and do not set z-indexes.
            PruneInvalidTimelineTransitions();
            RefreshTimelineOverlapZIndexes();

            var affordances = new List<TimelineTransitionAffordanceViewModel>();
            for (var trackIndex = 0; trackIndex < Project.TimelineTracks.Count; trackIndex++)
            {
                var track = Project.TimelineTracks[trackIndex];
                // Audio tracks get no transition affordances.
                if (track.Kind == TrackKind.Audio)
                {
                    continue;
                }

                // Only clips in the active group scope are used. Sorting by start, with id
                // breaking ties, makes neighbouring list entries the consecutive pairs.
                var clips = track.Clips
                    .Where(clip => IsClipInActiveGroupScope(clip))
                    .OrderBy(clip => clip.Start)
                    .ThenBy(clip => clip.Id, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // A track with n clips gives n-1 candidate pairs; a track with zero or one clip
                // gives none.
                for (var clipIndex = 0; clipIndex < clips.Count - 1; clipIndex++)
                {
                    var fromClip = clips[clipIndex];
                    var toClip = clips[clipIndex + 1];
                    var boundaryTime = fromClip.Start + fromClip.Duration;
                    var existingTransition = track.Transitions.FirstOrDefault(item => item.FromClipId.Equals(fromClip.Id, StringComparison.OrdinalIgnoreCase)
                        && item.ToClipId.Equals(toClip.Id, StringComparison.OrdinalIgnoreCase));

                    // A pair is kept if the clips are adjacent, or if an existing overlap
                    // transition still matches their timing. Any other pair, such as one with a
                    // gap, is skipped.
                    if (!AreTimelineClipsAdjacent(fromClip, toClip)
                        && (existingTransition?.UsesOverlap != true || !AreTimelineClipsOverlappedForTransition(fromClip, toClip, existingTransition)))
                    {
                        continue;
                    }

                    var hasTransition = existingTransition != null;
                    // An existing transition's duration is clamped to fit the two clips; a new
                    // slot uses the default duration.
                    var duration = hasTransition
                        ? ClampTimelineTransitionDuration(fromClip, toClip, existingTransition!.Duration)
                        : DefaultTimelineTransitionDuration;
                    if (existingTransition != null)
                    {
                        // The project's transition is updated in place, so its stored boundary and
                        // duration stay in step with clip edits.
                        existingTransition.BoundaryTime = boundaryTime;
                        existingTransition.Duration = duration;
                    }

                    // When no transition exists, the affordance has empty id and preset values and
                    // the label "Add transition".
                    affordances.Add(new TimelineTransitionAffordanceViewModel(
                        track.Id,
                        trackIndex,
                        fromClip.Id,
                        toClip.Id,
                        fromClip.Name,
                        toClip.Name,
                        existingTransition?.Id ?? string.Empty,
                        existingTransition?.Name ?? "Add transition",
                        existingTransition?.PresetId ?? string.Empty,
                        existingTransition?.PreviewPath,
                        existingTransition?.PreviewVideoPath,
                        boundaryTime,
                        duration,
                        existingTransition?.UsesOverlap ?? false,
                        hasTransition,
                        TimelinePixelsPerSecond,
                        TimelineLaneStride,
                        TimelineTransitionRowOffset));
                }
            }

            Replace(TimelineTransitionAffordances, affordances);
        }

        private void RefreshTimelineOverlapZIndexes()
        {
            // Every clip is reset to 0 first. Without this, a clip that is no longer the target of
            // an overlap transition would keep -1.
            foreach (var clip in Project.TimelineTracks.SelectMany(track => track.Clips))
            {
                clip.TimelineOverlapZIndex = 0;
            }

            foreach (var track in Project.TimelineTracks)
            {
                foreach (var transition in track.Transitions.Where(transition => transition.UsesOverlap))
                {
                    var toClip = track.Clips.FirstOrDefault(clip => clip.Id.Equals(transition.ToClipId, StringComparison.OrdinalIgnoreCase));
                    if (toClip != null)
                    {
                        // The incoming clip of each overlap transition gets z-index -1. Clips not
                        // found on the track are ignored.
                        toClip.TimelineOverlapZIndex = -1;
                    }
                }
            }
        }

        private void PruneInvalidTimelineTransitions()
        {
            foreach (var track in Project.TimelineTracks)
            {
                // A transition is removed if either of its clip ids is no longer on the track. It
                // is also removed if its clips are not adjacent and it is not an overlap
                // transition whose timing still matches.
                track.Transitions.RemoveAll(transition =>
                {
                    var fromClip = track.Clips.FirstOrDefault(clip => clip.Id.Equals(transition.FromClipId, StringComparison.OrdinalIgnoreCase));
                    var toClip = track.Clips.FirstOrDefault(clip => clip.Id.Equals(transition.ToClipId, StringComparison.OrdinalIgnoreCase));
                    return fromClip == null || toClip == null || (!AreTimelineClipsAdjacent(fromClip, toClip) && (!transition.UsesOverlap || !AreTimelineClipsOverlappedForTransition(fromClip, toClip, transition)));
                });
            }
        }

        /// <summary>
        /// The next clip must not start before the first clip, and must start within 50 ms of the
        /// first clip's end. For example, a clip from 0 s to 5 s is adjacent to one starting at
        /// 5.03 s (30 ms apart) but not to one starting at 5.06 s (60 ms).
        /// </summary>
        private static bool AreTimelineClipsAdjacent(TimelineClip fromClip, TimelineClip toClip)
        {
            var tolerance = TimeSpan.FromMilliseconds(50);
            return toClip.Start >= fromClip.Start
                && Math.Abs((fromClip.Start + fromClip.Duration - toClip.Start).TotalMilliseconds) <= tolerance.TotalMilliseconds;
        }

        private static bool AreTimelineClipsOverlappedForTransition(TimelineClip fromClip, TimelineClip toClip, TimelineTransition transition)
        {
            var tolerance = TimeSpan.FromMilliseconds(50);
            // The next clip is expected to start one transition duration before the first clip
            // ends. For example, with a first clip from 0 s to 5 s and a 1 s transition, the
            // expected start is 4 s, and a next clip at 4.04 s is within the 50 ms tolerance.
            var expectedToStart = fromClip.Start + fromClip.Duration - transition.Duration;
            return Math.Abs((expectedToStart - toClip.Start).TotalMilliseconds) <= tolerance.TotalMilliseconds;
        }

        private void RefreshStudioCategories()
        {
            // When a library category is active, the search text filters that library, so every
            // studio category is listed without filtering.
            if (IsEmojiStudioCategoryActive || IsEffectsStudioCategoryActive || IsTransitionsStudioCategoryActive)
            {
                Replace(FilteredStudioCategories, StudioCategories);
                OnPropertyChanged(nameof(StudioSummary));
                return;
            }

            var query = SearchQuery.Trim();
            var items = new List<StudioCategoryViewModel>();

            foreach (var category in StudioCategories)
            {
                // Keywords is searched as a substring, ignoring case, like the other fields.
                var matchesSearch = string.IsNullOrWhiteSpace(query)
                    || category.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || category.Kind.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || category.Description.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || category.Keywords.Contains(query, StringComparison.OrdinalIgnoreCase);

                if (matchesSearch)
                {
                    items.Add(category);
                }
            }

            Replace(FilteredStudioCategories, items);

            // If the active category was filtered out, the first match is selected. If nothing
            // matches, the first of all categories is selected, so the active category is empty
            // only when StudioCategories is empty.
            if (ActiveStudioCategory == null || !FilteredStudioCategories.Contains(ActiveStudioCategory))
            {
                ActiveStudioCategory = FilteredStudioCategories.FirstOrDefault() ?? StudioCategories.FirstOrDefault();
            }

            OnPropertyChanged(nameof(StudioSummary));
        }
    }
}
