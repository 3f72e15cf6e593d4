/*
 * Finds catalog video segments for an AI project scene and turns them into project media assets. A
 * planning-model request turns the scene's video prompt into search fields, falling back to the
 * bare prompt when that request fails. Every moment in the catalog's JSONL files is then scored
 * against those fields, and the best moments are cut from their source videos and imported. The
 * picker keeps its session in the _aiProjectCatalogCandidate* fields: opening resets them and
 * builds the query once, each batch reuses that query while widening the ranked search window, and
 * selecting or closing clears them and removes the candidate assets that were not chosen. The
 * background path runs the same search with a limit of one and prepares the single best match.
 * RequestDeepSeekJsonAsync sends billed JSON requests, continues replies cut off at the token
 * limit, can retry once with thinking, and keeps a short history shared between calls.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipelines;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;
using Rentator.App.Services;
using Rentator.App.Infrastructure;
using Rentator.Persistence.Projects;
using Rentator.Core.Studio;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Opens the candidate picker for the scene given as the command parameter. It builds the
    /// search query once, then adds the first batch of candidates. Any of the listed failures goes
    /// to the picker status and marks the session exhausted, so
    /// AddMoreAiProjectCatalogCandidatesAsync will not run against a half-built session.
    /// </summary>
    private async Task OpenAiProjectCatalogCandidatesAsync(object? parameter)
    {
        // Without a loaded plan or a scene view model there is nothing to search for, so the
        // command does nothing.
        if (AiProjectPlan is not { } plan || parameter is not AiProjectScenePlanViewModel scene)
        {
            return;
        }

        // Only scenes whose resolved video source is Catalog can pick a segment; other sources get
        // a notification and no state changes.
        if (!ResolveAiProjectSceneVideoSource(plan, scene).Equals("Catalog", StringComparison.OrdinalIgnoreCase))
        {
            ShowAiProjectNotification("Use a catalog source", "Set this scene video source to Catalog before choosing a segment.");
            return;
        }

        var catalog = ResolveAiProjectSceneCatalog(plan, scene);
        if (catalog is null)
        {
            ShowAiProjectNotification("Choose a media catalog", "Select a media catalog for this scene before choosing a segment.");
            return;
        }

        // This runs before the scene field is replaced, so the cleanup still treats the previous
        // session's scene asset as in use and keeps it, while every other leftover candidate asset
        // is removed.
        CleanupAiProjectCatalogCandidateAssets(null);
        _aiProjectCatalogCandidateScene = scene;
        _aiProjectCatalogCandidateCatalog = catalog;
        _aiProjectCatalogCandidateQuery = null;
        // The window starts at one search step and grows by that step each time
        // GrowAiProjectCatalogCandidateSearchWindow allows it.
        _aiProjectCatalogCandidateSearchLimit = AiProjectCatalogCandidateSearchStep;
        _aiProjectCatalogCandidateExhausted = false;
        // The title is derived from the candidate scene, so it is raised after the scene field
        // changes.
        OnPropertyChanged(nameof(AiProjectCatalogCandidateTitle));
        AiProjectCatalogCandidateStatus = $"Searching {catalog.DisplayName} for the best matching segments.";
        IsAiProjectCatalogCandidatesOpen = true;
        IsAiProjectCatalogCandidateLoading = true;
        try
        {
            // The query is kept for the whole session and reused by later batches. If building it
            // throws, the field stays null and the add-more guard returns early.
            _aiProjectCatalogCandidateQuery = await BuildCatalogPromptSearchQueryAsync(
                scene.VideoPrompt,
                NormalizeAiProjectDuration(scene.DurationSeconds));
            await AddAiProjectCatalogCandidateBatchAsync(AiProjectCatalogCandidateBatchSize);
        }
        catch (Exception ex) when (ex is DesktopPortalAuthException or IOException or JsonException or InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            // The message is compacted so a long exception text fits the picker status line.
            AiProjectCatalogCandidateStatus = CompactMessage(ex.Message);
            _aiProjectCatalogCandidateExhausted = true;
        }
        finally
        {
            // Loading is cleared and the media and command states are refreshed on success and
            // failure alike, which re-enables the picker's buttons.
            IsAiProjectCatalogCandidateLoading = false;
            RefreshMediaSearch();
            RaiseMediaAssetCommandStateChanged();
            OnAiProjectCommandAvailabilityChanged();
        }
    }

    /// <summary>
    /// Adds one more batch to an open picker session, with the same error handling as the first
    /// batch.
    /// </summary>
    private async Task AddMoreAiProjectCatalogCandidatesAsync(object? _)
    {
        // An exhausted session stays closed to more searches until the picker is reopened, which
        // resets the flag.
        if (!IsAiProjectCatalogCandidatesOpen ||
            _aiProjectCatalogCandidateScene is null ||
            _aiProjectCatalogCandidateCatalog is null ||
            _aiProjectCatalogCandidateQuery is null ||
            _aiProjectCatalogCandidateExhausted)
        {
            return;
        }

        IsAiProjectCatalogCandidateLoading = true;
        try
        {
            await AddAiProjectCatalogCandidateBatchAsync(AiProjectCatalogCandidateBatchSize);
        }
        catch (Exception ex) when (ex is DesktopPortalAuthException or IOException or JsonException or InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            AiProjectCatalogCandidateStatus = CompactMessage(ex.Message);
            _aiProjectCatalogCandidateExhausted = true;
        }
        finally
        {
            IsAiProjectCatalogCandidateLoading = false;
            RefreshMediaSearch();
            RaiseMediaAssetCommandStateChanged();
            OnAiProjectCommandAvailabilityChanged();
        }
    }

    /// <summary>
    /// Adds up to requestedCount new unique candidates. Each pass re-ranks the catalog with the
    /// current window, drops matches already shown, prepares the rest and, when a pass yields
    /// nothing, widens the window. For example, if the step were 10 and a scene already had 10
    /// options from those same top 10 moments, the next pass finds no new matches, grows the limit
    /// to 20 and searches again. The session is marked exhausted when the window cannot grow
    /// further.
    /// </summary>
    private async Task AddAiProjectCatalogCandidateBatchAsync(int requestedCount)
    {
        if (_aiProjectCatalogCandidateScene is not { } scene ||
            _aiProjectCatalogCandidateCatalog is not { } catalog ||
            _aiProjectCatalogCandidateQuery is not { } query)
        {
            return;
        }

        // Clamp away zero/negative callers; we still keep fetching beyond this batch size to find new unique segments.
        requestedCount = Math.Max(1, requestedCount);
        // Progress is measured against this starting count, because candidates from earlier
        // batches stay in the list.
        var startingCount = AiProjectCatalogCandidates.Count;
        // The key is video path, id and public URL with no times, so several moments from the same
        // video resolve or download their source only once per batch.
        var sourceCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only downloaded copies are collected here; files found inside the catalog folder are
        // never deleted.
        var downloadedSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // Keep widening a bounded ranked window until we've added N unique options or deliberately exhaust the search space.
            while (AiProjectCatalogCandidates.Count - startingCount < requestedCount)
            {
                // The full ranked window is rebuilt on every pass, so candidates shown earlier
                // appear in it again and must be filtered out by key.
                var matches = FindBestCatalogMoments(catalog, query, _aiProjectCatalogCandidateSearchLimit);
                // The seen-key set is rebuilt each pass so it also covers candidates added earlier
                // in this batch.
                var seenKeys = AiProjectCatalogCandidates
                    .Select(candidate => candidate.MatchKey)
                    .Where(key => !string.IsNullOrWhiteSpace(key))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                var newMatches = matches
                    .Where(match => !seenKeys.Contains(BuildCatalogMomentMatchKey(match)))
                    .ToList();
                // Every match in the window has already been shown: either widen the window and
                // search again, or stop for good.
                if (newMatches.Count == 0)
                {
                    // Growing fails at the maximum limit, or when fewer matches than the limit
                    // came back, meaning the catalog has no more moments to reach.
                    if (GrowAiProjectCatalogCandidateSearchWindow(matches.Count))
                    {
                        continue;
                    }

                    _aiProjectCatalogCandidateExhausted = true;
                    break;
                }

                var addedThisPass = 0;
                foreach (var match in newMatches)
                {
                    // Stop exactly at the requested unique count even if this pass found more duplicate or successful rows.
                    if (AiProjectCatalogCandidates.Count - startingCount >= requestedCount)
                    {
                        break;
                    }

                    // Ranks continue across batches. A failed row does not raise the count, so the
                    // next match reuses the same rank number.
                    var rank = AiProjectCatalogCandidates.Count + 1;
                    // The placeholder exists before preparation starts; on failure the catch below
                    // removes it from Project.MediaAssets again.
                    var asset = AddCatalogVideoPlaceholder(scene, catalog);
                    asset.Name = $"{BuildAiProjectSceneVideoAssetName(scene)} option {rank}";
                    try
                    {
                        AiProjectCatalogCandidateStatus = $"Preparing catalog option {rank} from {match.VideoName}.";
                        // This differs from the match key, which also holds start and end times
                        // and is used for deduplication.
                        var sourceKey = string.Join(
                            '|',
                            match.VideoRelativePath,
                            match.VideoId,
                            match.PublicUrl);
                        if (!sourceCache.TryGetValue(sourceKey, out var localSourcePath))
                        {
                            // The catalog-folder copy is preferred; an empty result means the file
                            // is not there and the source must be downloaded.
                            localSourcePath = ResolveCatalogSourceVideoPath(catalog, match);
                            if (string.IsNullOrWhiteSpace(localSourcePath))
                            {
                                // The downloaded path is recorded so the finally block deletes it
                                // once every option from that source is prepared.
                                localSourcePath = await DownloadCatalogSourceVideoAsync(match);
                                downloadedSources.Add(localSourcePath);
                            }

                            sourceCache[sourceKey] = localSourcePath;
                        }

                        await PrepareCatalogVideoAssetAsync(asset, scene, catalog, match, localSourcePath);
                        // The rank is written after preparation, so it sits alongside the
                        // rentator.catalog entries that preparation restores.
                        asset.Metadata["rentator.catalog.candidateRank"] =
                            rank.ToString(CultureInfo.InvariantCulture);
                        var job = new AiProjectMediaJobViewModel($"Option {rank}")
                        {
                            Asset = asset
                        };
                        job.RefreshState();
                        // The match key stored on the candidate is what later passes compare
                        // against to skip moments already shown.
                        AiProjectCatalogCandidates.Add(new AiProjectCatalogCandidateViewModel(
                            rank,
                            BuildCatalogMomentMatchKey(match),
                            match.VideoName,
                            match.StartSec,
                            match.EndSec,
                            match.Score,
                            match.Summary,
                            asset,
                            job));
                        addedThisPass++;
                    }
                    catch (Exception ex) when (ex is DesktopPortalAuthException or IOException or JsonException or InvalidOperationException or HttpRequestException or TaskCanceledException)
                    {
                        // A failed match is not added to the candidates, so its key is not seen
                        // and a later pass may try it again. The loop moves on to the next match.
                        Project.MediaAssets.Remove(asset);
                        StatusMessage = $"Catalog option {rank} could not be prepared: {CompactMessage(ex.Message)}";
                    }
                }

                // Stops as soon as the batch is full, even if the window still holds unused
                // matches; the next batch ranks them again.
                if (AiProjectCatalogCandidates.Count - startingCount >= requestedCount)
                {
                    break;
                }

                // Every new match in this pass failed to prepare; widen the window or give up, so
                // the loop cannot repeat the same failing set forever.
                if (addedThisPass == 0 && !GrowAiProjectCatalogCandidateSearchWindow(matches.Count))
                {
                    _aiProjectCatalogCandidateExhausted = true;
                    break;
                }

                // The window holds no more matches than the candidates already shown. For example,
                // 10 matches from a limit of 10 with 10 candidates means the next pass would find
                // nothing new, so the window is widened now or the session ends.
                if (addedThisPass > 0 && matches.Count <= AiProjectCatalogCandidates.Count)
                {
                    _aiProjectCatalogCandidateExhausted = !GrowAiProjectCatalogCandidateSearchWindow(matches.Count);
                    if (_aiProjectCatalogCandidateExhausted)
                    {
                        break;
                    }
                }
            }
        }
        finally
        {
            // Downloads are deleted even when preparation throws. Prepared assets no longer need
            // them because they are relinked to their own extracted clip.
            foreach (var downloadedSource in downloadedSources)
            {
                DeleteTemporaryFile(downloadedSource);
            }
        }

        // The status distinguishes three cases: an empty picker, a batch that added nothing, and a
        // normal batch that may also have reached the end.
        var addedThisBatch = AiProjectCatalogCandidates.Count - startingCount;
        if (AiProjectCatalogCandidates.Count == 0)
        {
            AiProjectCatalogCandidateStatus = "No usable catalog segments could be prepared for this scene.";
            _aiProjectCatalogCandidateExhausted = true;
        }
        else if (addedThisBatch == 0)
        {
            AiProjectCatalogCandidateStatus = "No more catalog segments were found for this scene.";
            _aiProjectCatalogCandidateExhausted = true;
        }
        else
        {
            AiProjectCatalogCandidateStatus = _aiProjectCatalogCandidateExhausted
                ? $"Added {addedThisBatch} catalog option(s). No more catalog segments were found."
                : $"Added {addedThisBatch} catalog option(s). Choose one catalog segment to use for this scene.";
        }
    }

    /// <summary>
    /// Widens the ranked window by one step, clamped to the maximum, and reports whether a wider
    /// search can find anything new. It refuses when the limit is already at the maximum, or when
    /// currentMatchCount fell short of the limit, because then the whole catalog already fits in
    /// the window. For example, with a limit of 20 and 14 matches it returns false; with 20 matches
    /// it raises the limit to 30, or to the maximum if that is lower.
    /// </summary>
    private bool GrowAiProjectCatalogCandidateSearchWindow(int currentMatchCount)
    {
        if (_aiProjectCatalogCandidateSearchLimit >= AiProjectCatalogCandidateMaxSearchLimit ||
            currentMatchCount < _aiProjectCatalogCandidateSearchLimit)
        {
            return false;
        }

        _aiProjectCatalogCandidateSearchLimit = Math.Min(
            AiProjectCatalogCandidateMaxSearchLimit,
            _aiProjectCatalogCandidateSearchLimit + AiProjectCatalogCandidateSearchStep);
        return true;
    }

    /// <summary>
    /// Applies the chosen candidate to the scene, discards the other candidates and closes the
    /// picker.
    /// </summary>
    private void SelectAiProjectCatalogCandidate(object? parameter)
    {
        if (AiProjectPlan is not { } plan ||
            _aiProjectCatalogCandidateScene is not { } scene ||
            parameter is not AiProjectCatalogCandidateViewModel candidate)
        {
            return;
        }

        var selectedAsset = candidate.Asset;
        // The option suffix is dropped, so the selected asset takes the scene's plain video asset
        // name.
        selectedAsset.Name = BuildAiProjectSceneVideoAssetName(scene);
        selectedAsset.Metadata["rentator.catalog.selectedAt"] = DateTimeOffset.UtcNow.ToString("O");
        selectedAsset.Metadata["rentator.catalog.selectedRank"] =
            candidate.Rank.ToString(CultureInfo.InvariantCulture);
        // The asset is assigned before cleanup, so the cleanup sees it both as the selected asset
        // and as the scene's asset and keeps it.
        scene.VideoJob.Asset = selectedAsset;
        scene.VideoJob.RefreshState();
        CleanupAiProjectCatalogCandidateAssets(selectedAsset);

        // The reset matches the one in CloseAiProjectCatalogCandidates, so the next opening starts
        // from the first search step.
        IsAiProjectCatalogCandidatesOpen = false;
        _aiProjectCatalogCandidateScene = null;
        _aiProjectCatalogCandidateCatalog = null;
        _aiProjectCatalogCandidateQuery = null;
        _aiProjectCatalogCandidateSearchLimit = AiProjectCatalogCandidateSearchStep;
        _aiProjectCatalogCandidateExhausted = false;
        OnPropertyChanged(nameof(AiProjectCatalogCandidateTitle));
        plan.RefreshGenerationState();
        // The plan is refreshed before it is saved, so the saved composition holds the new scene
        // video.
        PersistAiProjectComposition();
        RefreshMediaSearch();
        RaiseMediaAssetCommandStateChanged();
        StatusMessage = $"Scene {scene.Number} now uses catalog option {candidate.Rank}.";
        OnAiProjectCommandAvailabilityChanged();
    }

    /// <summary>
    /// Cancels the picker and removes every candidate asset, keeping only the one the scene already
    /// used.
    /// </summary>
    private void CloseAiProjectCatalogCandidates()
    {
        // Closing is refused while a batch is loading, so the session fields are not cleared while
        // the batch still reads and adds to them.
        if (IsAiProjectCatalogCandidateLoading)
        {
            return;
        }

        // No asset is passed as selected, so only the scene's current asset survives the cleanup.
        CleanupAiProjectCatalogCandidateAssets(null);
        IsAiProjectCatalogCandidatesOpen = false;
        _aiProjectCatalogCandidateScene = null;
        _aiProjectCatalogCandidateCatalog = null;
        _aiProjectCatalogCandidateQuery = null;
        _aiProjectCatalogCandidateSearchLimit = AiProjectCatalogCandidateSearchStep;
        _aiProjectCatalogCandidateExhausted = false;
        OnPropertyChanged(nameof(AiProjectCatalogCandidateTitle));
        AiProjectCatalogCandidateStatus = "";
        OnAiProjectCommandAvailabilityChanged();
    }

    /// <summary>
    /// Removes each candidate's asset from the project unless it is the selected asset or the asset
    /// the candidate scene currently uses, then empties the list. Ids are compared
    /// case-insensitively; a null id on either side matches nothing.
    /// </summary>
    private void CleanupAiProjectCatalogCandidateAssets(MediaAsset? selectedAsset)
    {
        if (AiProjectCatalogCandidates.Count == 0)
        {
            return;
        }

        var selectedId = selectedAsset?.Id;
        var selectedSceneAssetId = _aiProjectCatalogCandidateScene?.VideoJob.Asset?.Id;
        // A snapshot is iterated because removing assets raises refreshes that could touch the
        // live collection.
        foreach (var candidate in AiProjectCatalogCandidates.ToList())
        {
            if (candidate.Asset.Id.Equals(selectedId, StringComparison.OrdinalIgnoreCase) ||
                candidate.Asset.Id.Equals(selectedSceneAssetId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            Project.MediaAssets.Remove(candidate.Asset);
        }

        AiProjectCatalogCandidates.Clear();
        RefreshMediaSearch();
        RaiseMediaAssetCommandStateChanged();
    }

    /// <summary>
    /// Fills one scene's catalog video asset outside the picker, using the single best match for
    /// the scene prompt. Progress and failure go into the asset's status metadata.
    /// </summary>
    private async Task GenerateCatalogVideoInBackgroundAsync(
        MediaAsset asset,
        AiProjectScenePlanViewModel scene,
        MediaCatalog catalog)
    {
        // This stays empty unless a download happens, so the finally block only targets a file
        // this method created.
        var downloadedSourcePath = "";

        try
        {
            // Any error left by an earlier attempt is cleared before the new attempt starts.
            asset.Metadata.Remove(CatalogVideoErrorMetadataKey);
            SetGeneratedMediaAssetStatus(
                asset,
                CatalogVideoStatusMetadataKey,
                "generating",
                $"Searching catalog {catalog.DisplayName} for {scene.Title}.");

            var query = await BuildCatalogPromptSearchQueryAsync(
                scene.VideoPrompt,
                NormalizeAiProjectDuration(scene.DurationSeconds));
            // With a limit of one, FindBestCatalogMoments returns exactly one match or throws, so
            // Single does not fail here.
            var match = FindBestCatalogMoments(catalog, query, 1).Single();
            // Catalog rows are relative to the catalog folder; fall back to download only when that file is absent.
            var localSourcePath = ResolveCatalogSourceVideoPath(catalog, match);
            if (string.IsNullOrWhiteSpace(localSourcePath))
            {
                downloadedSourcePath = await DownloadCatalogSourceVideoAsync(match);
                localSourcePath = downloadedSourcePath;
            }

            await PrepareCatalogVideoAssetAsync(
                asset,
                scene,
                catalog,
                match,
                localSourcePath);

            StatusMessage = $"{asset.Name} is ready from catalog {catalog.DisplayName}.";
        }
        catch (Exception ex) when (ex is DesktopPortalAuthException or IOException or JsonException or InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            // The error is stored in the asset metadata as well as the status, so the failure
            // stays with the asset.
            asset.Metadata[CatalogVideoErrorMetadataKey] = CompactMessage(ex.Message);
            SetGeneratedMediaAssetStatus(
                asset,
                CatalogVideoStatusMetadataKey,
                "failed",
                $"Catalog video failed for {asset.Name}: {CompactMessage(ex.Message)}");
        }
        finally
        {
            DeleteTemporaryFile(downloadedSourcePath);
        }
    }

    /// <summary>
    /// Records the match on the asset, extracts the moment from the local source video and imports
    /// the clip into the project media folder. Callers own the source file; this method deletes
    /// only the extracted output.
    /// </summary>
    private async Task PrepareCatalogVideoAssetAsync(
        MediaAsset asset,
        AiProjectScenePlanViewModel scene,
        MediaCatalog catalog,
        CatalogMomentMatch match,
        string localSourcePath)
    {
        asset.Metadata["rentator.catalog.matchVideoId"] = match.VideoId;
        asset.Metadata["rentator.catalog.matchVideoName"] = match.VideoName;
        asset.Metadata["rentator.catalog.matchRelativePath"] = match.VideoRelativePath;
        // Times and score use the invariant culture with at most three decimals, so 12.34567 is
        // stored as "12.346" and 5 as "5".
        asset.Metadata["rentator.catalog.matchStartSec"] = match.StartSec.ToString("0.###", CultureInfo.InvariantCulture);
        asset.Metadata["rentator.catalog.matchEndSec"] = match.EndSec.ToString("0.###", CultureInfo.InvariantCulture);
        asset.Metadata["rentator.catalog.matchScore"] = match.Score.ToString("0.###", CultureInfo.InvariantCulture);
        asset.Metadata["rentator.catalog.matchSummary"] = match.Summary;

        SetGeneratedMediaAssetStatus(
            asset,
            CatalogVideoStatusMetadataKey,
            "downloading",
            $"Preparing catalog clip from {match.VideoName}.");

        var outputPath = "";
        try
        {
            // If extraction throws, outputPath is still empty for the finally block.
            outputPath = await ExtractCatalogMomentAsync(localSourcePath, asset, match);
            // Copied before Relink because relinking may reset the asset. The folder, tags and
            // rentator.catalog.* entries are restored from these copies afterwards.
            var metadata = new Dictionary<string, string>(asset.Metadata, StringComparer.OrdinalIgnoreCase);
            // The exported moment becomes a normal project video asset.
            var folder = asset.Folder;
            // The tags are copied too, because Relink may replace them along with the other
            // fields.
            var tags = asset.Tags.ToList();
            // A failed relink becomes an IOException, which every caller here catches and reports.
            if (!_mediaLibrary.Relink(asset, outputPath, ProjectFolder))
            {
                throw new IOException("The catalog clip could not be imported into the project media folder.");
            }

            asset.Folder = folder;
            // The catalog tags are merged in without case-insensitive duplicates and sorted. For
            // example, ["Catalog", "beach"] becomes ["ai-project", "beach", "Catalog", "video"],
            // keeping the first spelling of Catalog.
            asset.Tags = tags
                .Concat(["video", "catalog", "ai-project"])
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Only the rentator.catalog entries are restored; other keys keep whatever Relink
            // left.
            foreach (var entry in metadata.Where(item => item.Key.StartsWith("rentator.catalog.", StringComparison.OrdinalIgnoreCase)))
            {
                asset.Metadata[entry.Key] = entry.Value;
            }

            asset.Metadata[CatalogVideoStatusMetadataKey] = "ready";
            asset.Metadata["rentator.catalog.completedAt"] = DateTimeOffset.UtcNow.ToString("O");
            asset.Metadata.Remove(CatalogVideoErrorMetadataKey);
            // The filmstrip is built for the new file before the diagnostics and collections are
            // refreshed.
            MediaLibraryService.EnsureVideoFilmstrip(ProjectFolder, asset);
            DiagnoseProject();
            RefreshCollections();
            RaiseMediaAssetCommandStateChanged();
        }
        finally
        {
            // The extracted clip is deleted once Relink has imported it into the project media
            // folder, or when preparation fails.
            DeleteTemporaryFile(outputPath);
        }
    }

    /// <summary>
    /// Turns a scene prompt into a catalog search query. History is excluded so these lookups
    /// neither use nor add to the shared planning history, and web search is allowed. If the
    /// request fails with any of the listed exceptions, the query is built from the prompt alone.
    /// </summary>
    private async Task<CatalogPromptSearchQuery> BuildCatalogPromptSearchQueryAsync(
        string prompt,
        int requestedDurationSeconds)
    {
        // The reply schema names the fields CatalogPromptSearchQuery.From reads, and it limits
        // each array so the search text stays compact.
        const string systemPrompt = """
Return one JSON object only. Translate the video prompt into compact search fields for a local video-moment catalog.
Schema: {"query":"plain Spanish or English search text","includeTerms":["important visual terms"],"actions":["visible actions"],"subjects":["visible subjects"],"mood":"visual mood"}.
Use only visible concepts. Do not invent proper names. Keep every array under 10 items.
""";

        try
        {
            var response = await RequestDeepSeekJsonAsync<CatalogPromptSearchResponse>(
                systemPrompt,
                prompt,
                maxTokens: 500,
                includeHistory: false,
                webSearchEnabled: true);
            return CatalogPromptSearchQuery.From(response, prompt, requestedDurationSeconds);
        }
        catch (Exception ex) when (ex is DesktopPortalAuthException or InvalidOperationException or HttpRequestException or JsonException or TaskCanceledException)
        {
            // Other exception types still propagate to the caller's own handlers.
            return CatalogPromptSearchQuery.FromPrompt(prompt, requestedDurationSeconds);
        }
    }

    /// <summary>
    /// Scores every moment in the catalog's top-level JSONL files against the query and keeps the
    /// best `limit` ones, highest score first. It throws when the jsonl folder is missing or no
    /// moment can be read.
    /// </summary>
    private IReadOnlyList<CatalogMomentMatch> FindBestCatalogMoments(
        MediaCatalog catalog,
        CatalogPromptSearchQuery query,
        int limit)
    {
        var jsonlRoot = Path.Combine(catalog.RootPath, "jsonl");
        if (!Directory.Exists(jsonlRoot))
        {
            throw new InvalidOperationException($"Catalog '{catalog.DisplayName}' does not have a jsonl folder.");
        }

        // The prompt is tokenized and embedded once, and reused against every moment.
        var promptTokens = TokenizeCatalogText(query.SearchText).ToList();
        var promptVector = BuildCatalogEmbedding(promptTokens);
        var matches = new List<CatalogMomentMatch>();
        // The limit is clamped, so a zero or negative request still yields one match and no
        // request exceeds the maximum window.
        limit = Math.Clamp(limit, 1, AiProjectCatalogCandidateMaxSearchLimit);
        // Subfolders of the jsonl folder are not searched.
        foreach (var file in Directory.EnumerateFiles(jsonlRoot, "*.jsonl", SearchOption.TopDirectoryOnly))
        {
            foreach (var moment in ReadCatalogMoments(file))
            {
                var momentTokens = TokenizeCatalogText(moment.SearchableText).ToList();
                var vectorScore = Dot(promptVector, BuildCatalogEmbedding(momentTokens));
                var overlapScore = TokenOverlapScore(promptTokens, momentTokens);
                var includeScore = IncludeTermScore(query.IncludeTerms, moment.SearchableText);
                var durationScore = CatalogDurationScore(
                    moment.DurationSeconds,
                    NormalizeAiProjectDuration(query.RequestedDurationSeconds));
                // The weights sum to 1. For example, vector 0.5, overlap 0.3, include 1 and
                // duration 0.8 give 0.31 + 0.066 + 0.12 + 0.032 = 0.528.
                var score = vectorScore * 0.62 + overlapScore * 0.22 + includeScore * 0.12 + durationScore * 0.04;
                matches.Add(moment with { Score = score });
                // The list is re-sorted after each insert and the lowest entry dropped, so it
                // never holds more than limit + 1 entries.
                matches.Sort((left, right) => right.Score.CompareTo(left.Score));
                if (matches.Count > limit)
                {
                    matches.RemoveAt(matches.Count - 1);
                }
            }
        }

        // Files that hold no moments leave the list empty, and that is reported as an error
        // instead of returning nothing.
        if (matches.Count <= 0)
        {
            throw new InvalidOperationException($"Catalog '{catalog.DisplayName}' has no readable JSONL moments.");
        }

        return matches;
    }

    /// <summary>
    /// Yields one moment per non-blank line, reading lazily. A line that is not valid JSON makes
    /// JsonDocument.Parse throw JsonException while the caller is enumerating.
    /// </summary>
    private static IEnumerable<CatalogMomentMatch> ReadCatalogMoments(string path)
    {
        foreach (var line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            // A missing or non-object video property gives a default element, and ReadJsonString
            // returns empty strings for it.
            var video = root.TryGetProperty("video", out var videoElement) && videoElement.ValueKind == JsonValueKind.Object
                ? videoElement
                : default;
            // The start is kept at 0 or more, and the end at least 0.1 s after it. For example,
            // start 5 with the end missing gives 5.1, and start 5 with end 3 also gives 5.1.
            var start = Math.Max(0, ReadJsonDouble(root, "start_sec") ?? 0);
            var end = Math.Max(start + 0.1, ReadJsonDouble(root, "end_sec") ?? start + 0.1);
            var title = ReadJsonString(root, "title");
            var summary = ReadJsonString(root, "summary");
            var searchText = ReadJsonString(root, "search_text");
            var mood = ReadJsonString(root, "mood");
            var actions = ReadJsonStringArray(root, "actions");
            var subjects = ReadJsonStringArray(root, "visible_subjects");
            var objects = ReadJsonStringArray(root, "objects");
            // The moment text joins title, summary, search text, mood, actions, subjects and
            // objects, skipping blanks, and it is what the scorer tokenizes.
            var momentText = string.Join(' ', new[] { title, summary, searchText, mood }
                .Concat(actions)
                .Concat(subjects)
                .Concat(objects)
                .Where(item => !string.IsNullOrWhiteSpace(item)));

            // The score starts at 0 and FindBestCatalogMoments replaces it with a copy carrying
            // the computed score.
            yield return new CatalogMomentMatch(
                ReadJsonString(video, "id"),
                ReadJsonString(video, "name"),
                ReadJsonString(video, "relative_path"),
                ReadJsonString(video, "public_url"),
                start,
                Math.Max(start + 0.1, end),
                summary,
                momentText,
                0);
        }
    }

    /// <summary>
    /// Resolves a match's relative path under the catalog root, turning forward slashes into the
    /// platform separator. An empty result means there is no relative path or no file there, and
    /// the callers then download the source instead.
    /// </summary>
    private static string ResolveCatalogSourceVideoPath(MediaCatalog catalog, CatalogMomentMatch match)
    {
        if (string.IsNullOrWhiteSpace(match.VideoRelativePath))
        {
            return "";
        }

        var path = Path.GetFullPath(Path.Combine(
            catalog.RootPath,
            match.VideoRelativePath.Replace('/', Path.DirectorySeparatorChar)));
        return File.Exists(path) ? path : "";
    }

    /// <summary>
    /// Identifies a moment by its video and its times rounded to three decimals, so two spans of
    /// one video are different candidates, while rows that agree to the millisecond count as one.
    /// </summary>
    private static string BuildCatalogMomentMatchKey(CatalogMomentMatch match) =>
        string.Join(
            '|',
            match.VideoId,
            match.VideoRelativePath,
            match.PublicUrl,
            match.StartSec.ToString("0.###", CultureInfo.InvariantCulture),
            match.EndSec.ToString("0.###", CultureInfo.InvariantCulture));

    /// <summary>
    /// A string property as text and a number as its JSON text; anything else, or an element that
    /// is not an object, gives an empty string.
    /// </summary>
    private static string ReadJsonString(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(propertyName, out var value))
        {
            return "";
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "",
            JsonValueKind.Number => value.GetRawText(),
            _ => ""
        };
    }

    /// <summary>
    /// A number, or a string holding an invariant-culture number; null when absent or unreadable.
    /// </summary>
    private static double? ReadJsonDouble(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetDouble(out var number) => number,
            JsonValueKind.String when double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null
        };
    }

    /// <summary>
    /// Line breaks and runs of whitespace become single spaces, and a message longer than 240
    /// characters is cut to 237 with an ellipsis.
    /// </summary>
    private static string CompactMessage(string message)
    {
        // Splitting with a null separator splits on any whitespace, and dropping empty entries
        // collapses runs, so "a\r\n  b" becomes "a b".
        var normalized = string.Join(' ', (message ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return normalized.Length <= 240 ? normalized : normalized[..237] + "...";
    }

    /// <summary>
    /// The last exchanges of planning requests that asked for history, oldest first; requests made
    /// with includeHistory see them between the system prompt and their own prompt.
    /// </summary>
    private readonly List<Dictionary<string, string>> _deepSeekHistory = [];

    /// <summary>
    /// Asks the planning model for one JSON object and deserializes it into T. Each model call is
    /// billed through the portal with its token usage. The fast pass runs without thinking and its
    /// raw content goes to onFastResult before parsing; when it does not parse or validate and
    /// careful is set, one more pass runs with thinking enabled. A reply cut off at maxTokens is
    /// continued in up to two more parts when allowMultipartRepair is set. webSearchEnabled lets
    /// the model use the provider's web search tool.
    /// </summary>
    private async Task<T> RequestDeepSeekJsonAsync<T>(
        string systemPrompt,
        string userPrompt,
        int maxTokens = 4000,
        bool allowMultipartRepair = true,
        bool careful = false,
        Func<T, T>? validate = null,
        Action<string>? onFastResult = null,
        bool includeHistory = true,
        bool webSearchEnabled = false)
    {
        // The credential comes from the configured provider first; environment variables are tried
        // only when that yields nothing.
        var provider = Preferences.Providers.FirstOrDefault(item =>
            item.ProviderId.Equals(DeepSeekProviderId, StringComparison.OrdinalIgnoreCase));
        var apiKey = ResolveProviderCredential(provider);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            // The provider's own variable is tried first, then the two fixed names. Blank names
            // are dropped and a name listed twice is tried once.
            apiKey = ResolveEnvironmentSetting(new[] { provider?.CredentialEnvironmentVariable ?? "", "RENTATOR_DEEPSEEK_API_KEY", "DEEPSEEK_API_KEY" }
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray());
        }
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("The planning service API key was not found. Configure the text provider in Settings.");
        }

        // The order is system prompt, then any kept history, then this request's prompt.
        var messages = new List<Dictionary<string, string>> { new() { ["role"] = "system", ["content"] = systemPrompt } };
        if (includeHistory)
        {
            messages.AddRange(_deepSeekHistory);
        }
        messages.Add(new() { ["role"] = "user", ["content"] = userPrompt });

        // Sends one completion request and returns the reply text, the finish reason and the token
        // counts the response reports. Missing fields become empty strings or nulls instead of
        // errors.
        async Task<(string Content, string FinishReason, int? PromptTokens, int? CompletionTokens, int? ReasoningTokens)> SendAsync(
            List<Dictionary<string, string>> passMessages,
            bool thinking)
        {
            // JSON output mode is always requested, and thinking is switched on or off explicitly
            // for each pass.
            var body = new Dictionary<string, object>
            {
                ["model"] = DeepSeekDefaultModel,
                ["messages"] = passMessages,
                ["max_tokens"] = maxTokens,
                ["response_format"] = new Dictionary<string, string> { ["type"] = "json_object" },
                ["thinking"] = new Dictionary<string, string> { ["type"] = thinking ? "enabled" : "disabled" }
            };
            if (webSearchEnabled)
            {
                body["tools"] = new[] { new Dictionary<string, string> { ["type"] = "deepseek_web_search", ["name"] = "deepseek_web_search" } };
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.deepseek.com/chat/completions");
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
            request.Content = new StringContent(JsonSerializer.Serialize(body, GeneratedMediaJsonOptions), System.Text.Encoding.UTF8, "application/json");
            // Each request has its own timeout, so every continuation part and the careful pass
            // get the full time.
            using var timeoutSource = new CancellationTokenSource(DeepSeekRequestTimeout);
            HttpResponseMessage response;
            try
            {
                response = await DeepSeekHttpClient.SendAsync(request, timeoutSource.Token);
            }
            catch (OperationCanceledException) when (timeoutSource.IsCancellationRequested)
            {
                // Only a cancellation caused by this timeout becomes a TimeoutException; any other
                // cancellation propagates unchanged.
                throw new TimeoutException($"The planning service did not respond within {DeepSeekRequestTimeout.TotalMinutes:0} minutes.");
            }

            using (response)
            {
                // The body is read before the status check so an error reply can supply the
                // exception message.
                var raw = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException(ExtractGeneratedMediaError(raw, $"The planning service returned HTTP {(int)response.StatusCode}."));
                }

                using var document = JsonDocument.Parse(raw);
                var root = document.RootElement;
                // A missing or empty choices array gives a default element, so the content and
                // finish reason read as empty strings.
                var choice = root.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0
                    ? choices[0]
                    : default;
                var message = choice.ValueKind == JsonValueKind.Object && choice.TryGetProperty("message", out var messageElement)
                    ? messageElement
                    : default;
                var usage = root.TryGetProperty("usage", out var usageElement) ? usageElement : default;
                // Token counts are null when absent, not numbers, or outside the int range.
                int? Tokens(JsonElement element, string name) =>
                    element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) &&
                    value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var count)
                        ? count
                        : null;
                var details = usage.ValueKind == JsonValueKind.Object && usage.TryGetProperty("completion_tokens_details", out var detailsElement)
                    ? detailsElement
                    : default;
                return (
                    ReadJsonString(message, "content"),
                    ReadJsonString(choice, "finish_reason"),
                    Tokens(usage, "prompt_tokens"),
                    Tokens(usage, "completion_tokens"),
                    Tokens(details, "reasoning_tokens"));
            }
        }

        // Runs one pass: it sends the request, continues a reply cut off at the token limit,
        // concatenates the parts, then extracts, deserializes and validates the JSON object.
        async Task<DeepSeekJsonCompletion<T>> RunPassAsync(bool thinking, Action<string>? rawContentReceived)
        {
            // The pass works on a copy, so continuation turns added here never reach the shared
            // message list used by the careful pass.
            var passMessages = messages.ToList();
            var content = "";
            var finishReason = "";
            int? promptTokens = null;
            int? completionTokens = null;
            int? reasoningTokens = null;
            for (var part = 1; ; part++)
            {
                // Every part is billed separately. The reservation uses maxTokens as the token
                // size and the total character length of all messages as the input size, including
                // continuation turns.
                var reply = await RunPortalBilledOperationAsync(
                    CreateCreditReservationRequest(
                        DeepSeekProviderId,
                        thinking ? "planning-careful" : "planning",
                        DeepSeekDefaultModel,
                        "token",
                        maxTokens,
                        Count: 1,
                        InputSizeUnits: passMessages.Sum(item => item["content"].Length),
                        Description: "Planning request",
                        Metadata: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["part"] = part.ToString(CultureInfo.InvariantCulture),
                            ["webSearch"] = webSearchEnabled ? "true" : "false"
                        }) with { MaxTokens = maxTokens },
                    () => SendAsync(passMessages, thinking),
                    tokenUsage: result => new PortalTokenUsage(result.PromptTokens ?? 0, result.CompletionTokens ?? 0));
                // Parts are concatenated as-is, which relies on the model continuing exactly where
                // it stopped.
                content += reply.Content;
                finishReason = reply.FinishReason;
                // A total stays null until some part reports that count; after that, parts that
                // report nothing add nothing.
                promptTokens = reply.PromptTokens is null ? promptTokens : (promptTokens ?? 0) + reply.PromptTokens;
                completionTokens = reply.CompletionTokens is null ? completionTokens : (completionTokens ?? 0) + reply.CompletionTokens;
                reasoningTokens = reply.ReasoningTokens is null ? reasoningTokens : (reasoningTokens ?? 0) + reply.ReasoningTokens;
                // The loop continues only while the reply stopped at the token limit and repair is
                // allowed, up to three parts in all.
                if (finishReason != "length" || !allowMultipartRepair || part >= 3)
                {
                    break;
                }

                // The part so far goes back as the assistant's turn and the model continues it.
                passMessages.Add(new() { ["role"] = "assistant", ["content"] = reply.Content });
                // Each continuation adds the last part as an assistant turn followed by this
                // instruction, so the next request sees the whole conversation so far.
                passMessages.Add(new() { ["role"] = "user", ["content"] = "Continue the JSON exactly where it stopped. Do not repeat anything already written." });
            }

            // Observers get the raw text even when it later fails to parse.
            rawContentReceived?.Invoke(content);
            // Only the span from the first opening brace to the last closing brace is parsed, so
            // surrounding text such as a Markdown code fence is ignored.
            var start = content.IndexOf('{');
            var end = content.LastIndexOf('}');
            if (start < 0 || end <= start)
            {
                throw new DeepSeekJsonResponseException(finishReason == "length"
                    ? "The planning service reply was cut off before the JSON ended."
                    : "The planning service did not return a JSON object.");
            }

            T value;
            try
            {
                // A literal null reply is treated as an error instead of being returned as a
                // default value.
                value = JsonSerializer.Deserialize<T>(content[start..(end + 1)], GeneratedMediaJsonOptions)
                    ?? throw new DeepSeekJsonResponseException("The planning service returned an empty JSON value.");
            }
            catch (JsonException exception)
            {
                // A reply cut off at the limit is reported as truncated, not as a shape mismatch.
                throw new DeepSeekJsonResponseException(finishReason == "length"
                    ? "The planning service reply was cut off before the JSON ended."
                    : "The planning service returned JSON that does not match the expected shape.", exception);
            }

            var completion = new DeepSeekJsonCompletion<T>(value, content, promptTokens, completionTokens, reasoningTokens, finishReason);
            // The validator runs on the parsed value and may replace it or throw.
            return validate is null ? completion : completion with { Value = validate(completion.Value) };
        }

        DeepSeekJsonCompletion<T> result;
        try
        {
            // The fast pass runs first, without thinking, and is the only pass that reports raw
            // content to onFastResult.
            result = await RunPassAsync(false, onFastResult);
        }
        catch (InvalidOperationException) when (careful)
        {
            // The careful retry catches InvalidOperationException and types derived from it, but
            // only when careful is set; otherwise the failure reaches the caller.
            result = await RunPassAsync(true, null);
        }

        // The assistant entry stores the full concatenated reply text, not only the extracted JSON
        // object.
        if (includeHistory)
        {
            _deepSeekHistory.Add(new() { ["role"] = "user", ["content"] = userPrompt });
            _deepSeekHistory.Add(new() { ["role"] = "assistant", ["content"] = result.Content });
            // Three exchanges are kept, so the history stays a bounded part of the prompt.
            if (_deepSeekHistory.Count > 6)
            {
                // Only the newest six entries, three prompt and reply pairs, are kept.
                _deepSeekHistory.RemoveRange(0, _deepSeekHistory.Count - 6);
            }
        }

        return result.Value;
    }
}
