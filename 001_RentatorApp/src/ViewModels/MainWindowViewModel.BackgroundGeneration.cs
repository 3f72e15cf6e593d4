/*
 * Runs AI media generation jobs for the main window in the background. It adds queued music
 * placeholders, asks an image, narration or music provider for a file, imports that file into the
 * media library, and keeps each asset's status metadata and the status line in step. Each job
 * starts its provider request through RunPortalBilledOperationAsync, which reserves portal credits
 * first and then finalizes them as charged or released. After import, the asset's folder, tags and
 * provider metadata are restored from snapshots and global assets are saved with preferences,
 * while project assets trigger diagnostics. Caught failures go to the asset's error key with a
 * "failed" status, and temporary files are removed in finally blocks.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Web.WebView2.Core;
using NAudio.CoreAudioApi;
using SkiaSharp;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Creates two queued audio assets that share one batch id, adds them to the chosen scope and
    /// returns them in order, so GenerateSunoMusicInBackgroundAsync can fill them. For example, the
    /// title "Late night rain over city streets at dawn" names them "AI music Late night rain over
    /// city streets 1/2" and "... 2/2".
    /// </summary>
    private IReadOnlyList<MediaAsset> AddSunoMusicPlaceholders(string prompt, string style, string title, SunoMusicGenerationOptions options)
    {
        // The active media folder filter becomes the placeholders' folder; a blank filter leaves
        // them with no folder (null).
        var folder = string.IsNullOrWhiteSpace(MediaFolderFilter) ? null : MediaFolderFilter;
        var knownFolders = options.IsGlobalMedia
            ? Preferences.GlobalMediaFolders
            : Project.Settings.Workspace.MediaFolders;
        // The folder is registered in the chosen scope's folder list only when it is missing,
        // compared case-insensitively, so "Music" is not added when "music" is already there.
        if (!string.IsNullOrWhiteSpace(folder) && !knownFolders.Contains(folder, StringComparer.OrdinalIgnoreCase))
            knownFolders.Add(folder);

        // The "N" format gives 32 hex digits with no hyphens, and both variants carry the same id.
        var batchId = Guid.NewGuid().ToString("N");
        // Range(1, 2) yields the indices 1 and 2, which feed both the "1/2" name suffix and the
        // variant metadata.
        var placeholders = Enumerable.Range(1, 2)
            .Select(index =>
            {
                var asset = new MediaAsset
                {
                    Name = $"{BuildGeneratedMusicName(title)} {index}/2",
                    Kind = AssetKind.Audio,
                    Folder = folder,
                    Tags = new List<string> { "audio", "music", "ai-generated", "ai-music" }
                };
                // The placeholder stays "queued" until the background job switches it to
                // "generating".
                asset.Metadata[SunoStatusMetadataKey] = "queued";
                asset.Metadata[SunoPromptMetadataKey] = prompt;
                asset.Metadata[SunoStyleMetadataKey] = style;
                asset.Metadata[SunoTitleMetadataKey] = title;
                asset.Metadata[SunoModelMetadataKey] = options.Model;
                asset.Metadata["rentator.suno.batchId"] = batchId;
                asset.Metadata["rentator.suno.variant"] = index.ToString(CultureInfo.InvariantCulture);
                asset.Metadata["rentator.suno.expectedCredits"] = "12";
                asset.Metadata["rentator.suno.expectedTracks"] = "2";
                asset.Metadata["rentator.suno.instrumental"] = options.Instrumental.ToString(CultureInfo.InvariantCulture);
                // The "O" round-trip format keeps the UTC offset, so the timestamp parses back
                // exactly.
                asset.Metadata["rentator.suno.createdAt"] = DateTimeOffset.UtcNow.ToString("O");
                return asset;
            })
            .ToList();

        // Global placeholders are saved with preferences straight away; project placeholders are
        // only added to the project's asset collection.
        if (options.IsGlobalMedia)
        {
            foreach (var asset in placeholders)
                Preferences.GlobalMediaAssets.Add(asset);
            _preferencesService.SavePreferencesAsync(Preferences);
        }
        else
        {
            foreach (var asset in placeholders)
                Project.MediaAssets.Add(asset);
        }
        // The search is refreshed so the new placeholders appear in the media list before
        // generation starts.
        RefreshMediaSearch();
        RaiseMediaAssetCommandStateChanged();
        StatusMessage = options.IsGlobalMedia
            ? $"Queued 2 global AI music tracks: {title}."
            : $"Queued 2 AI music tracks: {title}.";
        return placeholders;
    }

    /// <summary>
    /// Generates one image into an existing asset. It picks text or reference mode, bills the
    /// result by megapixels, imports the returned temporary file and, on a caught failure, stores
    /// the compacted error with a "failed" status.
    /// </summary>
    private async Task GenerateModelsLabImageInBackgroundAsync(
        MediaAsset asset,
        string prompt,
        ModelsLabImageGenerationOptions options,
        string? negativePrompt = null,
        int? seed = null)
    {
        // The path starts empty so the finally block's DeleteTemporaryFile skips it when no file
        // was produced.
        var tempPath = "";
        try
        {
            // A blank resolved path selects text mode; any other path switches the job to
            // reference mode.
            var referenceImagePath = ResolveModelsLabReferenceImagePath(options.ReferenceImagePath);
            var hasReferenceImage = !string.IsNullOrWhiteSpace(referenceImagePath);
            var operationMode = hasReferenceImage ? "image-reference" : "image-text";
            // Reference mode replaces options.Model with ModelsLabSceneReferenceModel, and that
            // model is also what the credit reservation records.
            var selectedModel = hasReferenceImage ? ModelsLabSceneReferenceModel : options.Model;
            // In reference mode a missing seed is replaced by a random value from 1 up to
            // int.MaxValue - 1, so the reference request always gets a concrete seed; text mode
            // passes the seed through, null included.
            var actualReferenceSeed = hasReferenceImage
                ? seed ?? RandomNumberGenerator.GetInt32(1, int.MaxValue)
                : seed;
            var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["assetId"] = asset.Id,
                ["scope"] = options.IsGlobalMedia ? "global" : "project",
                ["mode"] = operationMode
            };
            if (hasReferenceImage)
                metadata["referenceImagePath"] = referenceImagePath;

            // The request is wrapped in a lambda so it runs only after
            // RunPortalBilledOperationAsync has reserved the credits.
            Func<Task<string>> operation = hasReferenceImage
                ? () => RequestModelsLabReferenceImageAsync(
                    asset,
                    prompt,
                    negativePrompt ?? "",
                    referenceImagePath!,
                    options,
                    actualReferenceSeed.GetValueOrDefault())
                : () => RequestModelsLabImageAsync(
                    asset,
                    prompt,
                    options,
                    negativePrompt,
                    actualReferenceSeed);

            // The previous error is cleared first so a retry never shows an old error next to the
            // "generating" status.
            asset.Metadata.Remove(ModelsLabErrorMetadataKey);
            SetGeneratedMediaAssetStatus(asset, ModelsLabStatusMetadataKey, "generating", $"Generating {asset.Name} with the image provider.");
            // Units are width times height divided by one million, with a floor of 0.25: 1024×1024
            // gives 1.048576, and 256×256 gives 0.065536, which is raised to 0.25. The prompt and
            // negative prompt lengths are summed and sent as InputCharacters.
            tempPath = await RunPortalBilledOperationAsync(
                    CreateCreditReservationRequest(
                        ModelsLabProviderId,
                        operationMode,
                        selectedModel,
                        "megapixel",
                        Math.Max(0.25m, (decimal)(options.Width * options.Height) / 1000000m),
                        Width: options.Width,
                        Height: options.Height,
                        Count: 1,
                        InputSizeUnits: prompt.Length + (negativePrompt?.Length ?? 0),
                        Description: $"Image generation: {asset.Name}",
                        Metadata: metadata),
                    operation);
            // The "downloading" status covers the import step that follows.
            SetGeneratedMediaAssetStatus(asset, ModelsLabStatusMetadataKey, "downloading", $"Importing {asset.Name}.");
            ImportGeneratedModelsLabImage(asset, tempPath, options);
            StatusMessage = $"{asset.Name} is ready.";
        }
        catch (Exception exception) when (
            exception is DesktopPortalAuthException or HttpRequestException or IOException or JsonException or InvalidOperationException or TaskCanceledException or TimeoutException)
        {
            // The message is compacted once and reused for both the asset's error key and the
            // status line.
            var message = CompactMediaGenerationError(exception.Message);
            asset.Metadata[ModelsLabErrorMetadataKey] = message;
            SetGeneratedMediaAssetStatus(asset, ModelsLabStatusMetadataKey, "failed", $"Image generation failed for {asset.Name}: {message}");
        }
        finally
        {
            DeleteTemporaryFile(tempPath);
        }
    }

    /// <summary>
    /// Relinks the asset to the generated file and puts back what it held before. Folder, tags and
    /// provider metadata are snapshotted first, so they survive whatever Relink changes. A false
    /// result from Relink throws IOException, which the caller's filter turns into a "failed"
    /// status.
    /// </summary>
    private void ImportGeneratedModelsLabImage(
        MediaAsset asset,
        string generatedPath,
        ModelsLabImageGenerationOptions options,
        IEnumerable<string>? extraTags = null)
    {
        var metadataSnapshot = new Dictionary<string, string>(asset.Metadata, StringComparer.OrdinalIgnoreCase);
        var folderSnapshot = asset.Folder;
        var tagsSnapshot = asset.Tags.ToList();
        if (!_mediaLibrary.Relink(asset, generatedPath, options.MediaRoot))
            throw new IOException("The generated image file could not be imported into the media folder.");
        asset.Folder = folderSnapshot;
        // Old tags, the three image tags and any extra tags are merged, deduplicated and sorted
        // case-insensitively, with the first spelling kept. For example, ["Scene", "image"]
        // becomes ["ai-generated", "ai-image", "image", "Scene"].
        asset.Tags = tagsSnapshot.Concat(["image", "ai-generated", "ai-image"]).Concat(extraTags ?? []).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToList();

        // Only keys with the image-provider or scene-generator prefix are copied back from the
        // snapshot; every other key keeps the value Relink left.
        foreach (var item in metadataSnapshot.Where(item =>
            item.Key.StartsWith("rentator.modelsLab.", StringComparison.OrdinalIgnoreCase)
            || item.Key.StartsWith("rentator.sceneGenerator.", StringComparison.OrdinalIgnoreCase)))
        {
            asset.Metadata[item.Key] = item.Value;
        }
        // The asset is marked "ready" with a completion timestamp, and any error left from an
        // earlier attempt is removed.
        asset.Metadata[ModelsLabStatusMetadataKey] = "ready";
        asset.Metadata["rentator.modelsLab.completedAt"] = DateTimeOffset.UtcNow.ToString("O");
        asset.Metadata.Remove(ModelsLabErrorMetadataKey);
        // A global asset is saved with preferences; a project asset triggers DiagnoseProject
        // instead.
        if (options.IsGlobalMedia)
            _preferencesService.SavePreferencesAsync(Preferences);
        else
            DiagnoseProject();

        RefreshCollections();
        RaiseMediaAssetCommandStateChanged();
    }

    /// <summary>
    /// Generates narration for one asset. It bills per character, requests an MP3, makes a
    /// normalized playback copy, and imports the copy or the original. Caught failures store the
    /// compacted error with a "failed" status.
    /// </summary>
    private async Task GenerateFishAudioInBackgroundAsync(
        MediaAsset asset,
        string text,
        FishAudioGenerationOptions options)
    {
        var tempPath = "";
        // This holds the normalized copy's path; it starts empty so the finally block can tell
        // whether a copy was made.
        var playbackTempPath = "";
        try
        {
            asset.Metadata.Remove(FishAudioErrorMetadataKey);
            SetGeneratedMediaAssetStatus(asset, FishAudioStatusMetadataKey, "generating", $"Generating narration: {asset.Name}.");
            // Units are the text length with a floor of 1, so empty text still reserves one
            // character unit, while 250 characters reserve 250.
            tempPath = await RunPortalBilledOperationAsync(
                    CreateCreditReservationRequest(
                        FishAudioProviderId,
                        "tts",
                        options.VoiceId,
                        "character",
                        Math.Max(1, text.Length),
                        Count: 1,
                        InputSizeUnits: text.Length,
                        Description: $"Narration generation: {asset.Name}",
                        Metadata: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["assetId"] = asset.Id,
                            ["scope"] = options.IsGlobalMedia ? "global" : "project"
                        }),
                    () => RequestFishAudioAsync(asset, text, options));
            // The normalized copy is written next to the downloaded file, falling back to the
            // system temp folder when the path has no directory.
            playbackTempPath = NormalizeAudioToMp3(
                tempPath,
                asset,
                Path.GetDirectoryName(tempPath) ?? Path.GetTempPath(),
                "rentator.fishAudio.playbackNormalize",
                false);
            SetGeneratedMediaAssetStatus(asset, FishAudioStatusMetadataKey, "downloading", $"Importing {asset.Name}.");
            var metadataSnapshot = new Dictionary<string, string>(asset.Metadata, StringComparer.OrdinalIgnoreCase);
            var folderSnapshot = asset.Folder;
            var tagsSnapshot = asset.Tags.ToList();
            // A blank result from normalization falls back to importing the downloaded MP3 itself.
            var importPath = string.IsNullOrWhiteSpace(playbackTempPath) ? tempPath : playbackTempPath;
            if (!_mediaLibrary.Relink(asset, importPath, options.MediaRoot))
                throw new IOException("The generated audio file could not be imported into the media folder.");
            asset.Folder = folderSnapshot;
            asset.Tags = tagsSnapshot.Concat(["audio", "ai-generated", "fishaudio", "voiceover"]).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToList();
            // Only keys with the narration prefix are restored from the snapshot taken before
            // Relink.
            foreach (var item in metadataSnapshot.Where(item => item.Key.StartsWith("rentator.fishAudio.", StringComparison.OrdinalIgnoreCase)))
                asset.Metadata[item.Key] = item.Value;
            asset.Metadata[FishAudioStatusMetadataKey] = "ready";
            asset.Metadata["rentator.fishAudio.completedAt"] = DateTimeOffset.UtcNow.ToString("O");
            // The imported file's extension is recorded in lowercase, for example ".mp3".
            asset.Metadata["rentator.fishAudio.importedExtension"] = Path.GetExtension(importPath).ToLowerInvariant();
            asset.Metadata.Remove(FishAudioErrorMetadataKey);
            if (options.IsGlobalMedia)
                _preferencesService.SavePreferencesAsync(Preferences);
            else
                DiagnoseProject();
            RefreshCollections();
            RaiseMediaAssetCommandStateChanged();
            StatusMessage = $"{asset.Name} is ready.";
        }
        catch (Exception exception) when (
            exception is DesktopPortalAuthException or HttpRequestException or IOException or JsonException or InvalidOperationException or TaskCanceledException)
        {
            asset.Metadata[FishAudioErrorMetadataKey] = CompactExternalGenerationError(exception.Message);
            SetGeneratedMediaAssetStatus(asset, FishAudioStatusMetadataKey, "failed", $"Narration generation failed for {asset.Name}: {CompactExternalGenerationError(exception.Message)}");
        }
        finally
        {
            DeleteTemporaryFile(tempPath);
            // The second delete is skipped when the normalized path is the same file as the
            // original, compared case-insensitively.
            if (!string.Equals(tempPath, playbackTempPath, StringComparison.OrdinalIgnoreCase))
                DeleteTemporaryFile(playbackTempPath);
        }
    }

    /// <summary>
    /// Sends the text to the narration provider's text-to-speech endpoint with the chosen voice and
    /// writes the returned MP3 to a temporary file named after the asset; the caller imports the
    /// file and deletes it.
    /// </summary>
    private static async Task<string> RequestFishAudioAsync(MediaAsset asset, string text, FishAudioGenerationOptions options)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.fish.audio/v1/tts");
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + options.ApiKey);
        // The voice goes in reference_id, and the format field asks for MP3, which matches the
        // extension of the file written below.
        request.Content = JsonContent.Create(new { text, reference_id = options.VoiceId, format = "mp3" });
        using var response = await GoogleAiHttpClient.SendAsync(request);
        // On a non-success status the response body goes to ExtractGeneratedMediaError, with the
        // HTTP code message as the fallback.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(ExtractGeneratedMediaError(
                await response.Content.ReadAsStringAsync(),
                $"The narration service returned HTTP {(int)response.StatusCode}."));
        }

        var directory = Path.Combine(Path.GetTempPath(), "RentatorFishAudio");
        Directory.CreateDirectory(directory);
        // The asset id after the file-safe name keeps two assets with the same name from sharing a
        // file; a retry for the same asset overwrites its earlier file.
        var tempPath = Path.Combine(directory, BuildSafeFileName(asset.Name) + "-" + asset.Id + ".mp3");
        await File.WriteAllBytesAsync(tempPath, await response.Content.ReadAsByteArrayAsync());
        return tempPath;
    }

    /// <summary>
    /// Fills the placeholder assets from one provider task. A single billed start call covers all
    /// tracks; the job then polls and downloads and imports each returned track by position. On a
    /// caught failure, only assets not yet ready for the canvas are marked "failed".
    /// </summary>
    private async Task GenerateSunoMusicInBackgroundAsync(
        IReadOnlyList<MediaAsset> assets,
        string prompt,
        string style,
        string title,
        SunoMusicGenerationOptions options)
    {
        // Every downloaded file is collected here so the finally block can delete all of them,
        // including those from tracks imported before a later failure.
        var tempPaths = new List<string>();
        try
        {
            foreach (var asset in assets)
            {
                asset.Metadata.Remove(SunoErrorMetadataKey);
                SetGeneratedMediaAssetStatus(asset, SunoStatusMetadataKey, "generating", $"Generating music: {title}.");
            }

            // Units are one per asset, so two placeholders reserve two tracks; the input size is
            // the prompt, style and title lengths added together. The task id is passed to the
            // finalization as the result value and in the charge metadata.
            var taskId = await RunPortalBilledOperationAsync(
                CreateCreditReservationRequest(
                    SunoProviderId,
                    "music",
                    options.Model,
                    "track",
                    assets.Count,
                    Count: assets.Count,
                    InputSizeUnits: prompt.Length + style.Length + title.Length,
                    Description: $"Music generation: {title}",
                    Metadata: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["assetIds"] = string.Join(',', assets.Select(asset => asset.Id)),
                        ["scope"] = options.IsGlobalMedia ? "global" : "project"
                    }),
                    () => StartSunoMusicGenerationAsync(prompt, style, title, options),
                    resultValue: taskId => taskId,
                    chargeResultMetadata: taskId => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["taskId"] = taskId
                    });

            foreach (var asset in assets)
            {
                // The shared task id is stored on every asset before polling, so each one records
                // which provider task it belongs to.
                asset.Metadata[SunoTaskMetadataKey] = taskId;
                SetGeneratedMediaAssetStatus(asset, SunoStatusMetadataKey, "generating", $"Music generation started for {title}.");
            }

            // Results are matched to assets by position: the first result fills the first
            // placeholder.
            var results = await PollSunoMusicResultsAsync(taskId, assets, options);
            for (var index = 0; index < assets.Count; index++)
            {
                var asset = assets[index];
                // ElementAtOrDefault gives null when fewer results came back. With one result, the
                // second asset is marked "failed" and the loop continues with any remaining
                // assets.
                var result = results.ElementAtOrDefault(index);
                if (result is null || string.IsNullOrWhiteSpace(result.AudioUrl))
                {
                    asset.Metadata[SunoErrorMetadataKey] = "The music generation service did not return this track.";
                    SetGeneratedMediaAssetStatus(asset, SunoStatusMetadataKey, "failed", $"{asset.Name} was not returned by the music generation service.");
                    continue;
                }

                SetGeneratedMediaAssetStatus(asset, SunoStatusMetadataKey, "downloading", $"Downloading {asset.Name}.");
                var generatedPath = await DownloadSunoMusicAsync(result.AudioUrl, asset);
                // The path is recorded right after the download, so the file is deleted even if
                // Relink fails on the next line.
                tempPaths.Add(generatedPath);
                var metadataSnapshot = new Dictionary<string, string>(asset.Metadata, StringComparer.OrdinalIgnoreCase);
                var folderSnapshot = asset.Folder;
                var tagsSnapshot = asset.Tags.ToList();
                // This exception ends the loop for the remaining assets; the catch skips assets
                // that IsMediaAssetReadyForCanvas accepts, so tracks already imported keep their
                // "ready" status.
                if (!_mediaLibrary.Relink(asset, generatedPath, options.MediaRoot))
                    throw new IOException($"The generated music file for {asset.Name} could not be imported into the media folder.");
                asset.Folder = folderSnapshot;
                asset.Tags = tagsSnapshot.Concat(["audio", "music", "ai-generated", "ai-music"]).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToList();
                foreach (var item in metadataSnapshot.Where(item => item.Key.StartsWith("rentator.suno.", StringComparison.OrdinalIgnoreCase)))
                    asset.Metadata[item.Key] = item.Value;
                asset.Metadata[SunoStatusMetadataKey] = "ready";
                asset.Metadata["rentator.suno.completedAt"] = DateTimeOffset.UtcNow.ToString("O");
                asset.Metadata["rentator.suno.trackId"] = result.Id;
                asset.Metadata["rentator.suno.sourceAudioUrl"] = result.SourceAudioUrl;
                asset.Metadata["rentator.suno.imageUrl"] = result.ImageUrl;
                // The reported duration is written with up to three decimals in invariant culture:
                // 187.5 becomes "187.5", and a missing duration becomes "".
                asset.Metadata["rentator.suno.reportedDurationSeconds"] = result.DurationSeconds?.ToString("0.###", CultureInfo.InvariantCulture) ?? "";
                asset.Metadata.Remove(SunoErrorMetadataKey);
            }

            // Saving or diagnosing happens once, after every track in the batch has been handled.
            if (options.IsGlobalMedia)
                _preferencesService.SavePreferencesAsync(Preferences);
            else
                DiagnoseProject();
            RefreshCollections();
            RaiseMediaAssetCommandStateChanged();
            StatusMessage = $"{title} music tracks are ready.";
        }
        catch (Exception exception) when (
            exception is DesktopPortalAuthException or HttpRequestException or IOException or JsonException or InvalidOperationException or TaskCanceledException)
        {
            // Only assets that IsMediaAssetReadyForCanvas does not accept get the error, so a
            // partly completed batch keeps its imported tracks.
            foreach (var asset in assets.Where(item => !IsMediaAssetReadyForCanvas(item)))
            {
                asset.Metadata[SunoErrorMetadataKey] = CompactExternalGenerationError(exception.Message);
                SetGeneratedMediaAssetStatus(asset, SunoStatusMetadataKey, "failed", $"Music generation failed for {asset.Name}: {CompactExternalGenerationError(exception.Message)}");
            }
        }
        finally
        {
            foreach (var tempPath in tempPaths)
                DeleteTemporaryFile(tempPath);
        }
    }

    /// <summary>
    /// Submits the music request and returns only the provider's task id; the finished tracks are
    /// fetched later by PollSunoMusicResultsAsync.
    /// </summary>
    private static async Task<string> StartSunoMusicGenerationAsync(
        string prompt,
        string style,
        string title,
        SunoMusicGenerationOptions options)
    {
        // The instrumental option sets both instrumental flags, and only in instrumental mode are
        // negative tags sent to steer away from vocals and harsh sounds.
        var payload = new
        {
            Instrumental = options.Instrumental,
            GenerateInstrumentalOnly = options.Instrumental,
            Model = options.Model,
            CallbackUrl = "https://example.com/rentator-suno-callback",
            Prompt = prompt,
            Style = style,
            Title = title,
            NegativeTags = options.Instrumental
                ? "vocals, singing, lyrics, spoken words, rap, heavy metal, aggressive drums"
                : ""
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.sunoapi.org/api/v1/generate");
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + options.ApiKey!);
        // The payload is serialized with GeneratedMediaJsonOptions, so the property names follow
        // that shared policy.
        request.Content = new StringContent(JsonSerializer.Serialize(payload, GeneratedMediaJsonOptions), Encoding.UTF8, "application/json");
        using var response = await GoogleAiHttpClient.SendAsync(request);
        // The body is read before the status check so an error response can still supply its
        // message.
        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(ExtractGeneratedMediaError(json, $"The music generation service returned HTTP {(int)response.StatusCode}."));

        using var document = JsonDocument.Parse(json);
        // An HTTP success is not enough: the JSON "code" must equal 200. A missing code reads as
        // the default 0 and is treated as a rejection.
        if (ReadJsonInt(document.RootElement, "code", 0) != 200)
            throw new InvalidOperationException(ExtractGeneratedMediaError(json, "The music generation service rejected the request."));
        // A blank or missing task id ends the start call with InvalidOperationException, so no job
        // continues without a task to poll.
        var taskId = FindFirstJsonStringProperty(document.RootElement, "taskId");
        if (string.IsNullOrWhiteSpace(taskId))
            throw new InvalidOperationException("The music generation service did not return a task id.");
        return taskId;
    }

    /// <summary>
    /// For example, "  Rain  on glass " gives "AI music Rain on glass", and a blank title gives "AI
    /// music" once Trim removes the trailing space.
    /// </summary>
    private static string BuildGeneratedMusicName(string title)
    {
        // The first six words of the title follow the "AI music" prefix; a blank title leaves the
        // prefix alone.
        return ("AI music " + string.Join(' ', title.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(6))).Trim();
    }

    /// <summary>
    /// Writes the provider status on the asset and the message on the status line, then refreshes
    /// the media list so the asset's badge follows the job.
    /// </summary>
    private void SetGeneratedMediaAssetStatus(MediaAsset asset, string statusMetadataKey, string status, string message)
    {
        asset.Metadata[statusMetadataKey] = status;
        StatusMessage = message;
        // The search is refreshed on every status change, and the command states are raised again
        // afterwards.
        RefreshMediaSearch();
        RaiseMediaAssetCommandStateChanged();
    }

    /// <summary>
    /// Count is passed through as OutputCount and InputSizeUnits as InputCharacters; every other
    /// argument passes through under its own name.
    /// </summary>
    private static DesktopCreditReservationRequest CreateCreditReservationRequest(
        string providerId,
        string operation,
        string model,
        string unitKind,
        decimal units,
        int? Width = null,
        int? Height = null,
        int? Count = null,
        int? InputSizeUnits = null,
        string? Description = null,
        IReadOnlyDictionary<string, string>? Metadata = null)
    {
        return new DesktopCreditReservationRequest(
            providerId,
            operation,
            model,
            unitKind,
            units,
            Width: Width,
            Height: Height,
            OutputCount: Count,
            InputCharacters: InputSizeUnits,
            Description: Description,
            Metadata: Metadata);
    }

    /// <summary>
    /// Reserves the credits first, so a refused reservation (the portal's message travels in the
    /// DesktopPortalAuthException) stops before the provider is called. The reservation is
    /// finalized when the operation returns and released when it throws.
    /// </summary>
    private async Task<T> RunPortalBilledOperationAsync<T>(
        DesktopCreditReservationRequest reservationRequest,
        Func<Task<T>> operation,
        Func<T, string>? resultValue = null,
        Func<T, IReadOnlyDictionary<string, string>>? chargeResultMetadata = null,
        Func<T, PortalTokenUsage?>? tokenUsage = null)
    {
        // With no portal service, the job stops before any reservation is made, and callers report
        // this as a DesktopPortalAuthException.
        if (_portalAuthService is null)
            throw new DesktopPortalAuthException("Sign in to Rentator Portal to use AI generation.");

        // A failed reservation throws here, before the operation runs, so the provider is never
        // called without reserved credits.
        var reservation = await _portalAuthService.ReserveCreditsAsync(reservationRequest);
        T result;
        try
        {
            result = await operation();
        }
        catch (Exception exception)
        {
            // The release reports failure with an amount of 0 and an empty result, uses the
            // description or else the operation name, and includes the compacted error message.
            try
            {
                await _portalAuthService.FinalizeCreditsAsync(
                    reservation.OperationId,
                    new DesktopCreditFinalizationRequest(
                        false,
                        0,
                        "",
                        reservationRequest.Description ?? reservationRequest.Operation,
                        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["error"] = CompactMessage(exception.Message) }));
            }
            catch (Exception releaseException) when (releaseException is DesktopPortalAuthException or HttpRequestException or TaskCanceledException)
            {
                // The provider failure is what the caller reports; a release the portal did not
                // take is left for the portal to expire.
            }
            // The bare throw rethrows the provider's exception with its stack, whether or not the
            // release went through.
            throw;
        }

        // Token usage is optional; without a selector both token counts go to the portal as null.
        var usage = tokenUsage?.Invoke(result);
        // The success finalization passes a null amount, along with the optional result value and
        // charge metadata; missing metadata is sent as an empty case-insensitive dictionary. This
        // call has no catch of its own, so its exceptions reach the caller's handler.
        await _portalAuthService.FinalizeCreditsAsync(
            reservation.OperationId,
            new DesktopCreditFinalizationRequest(
                true,
                null,
                resultValue?.Invoke(result) ?? "",
                reservationRequest.Description ?? reservationRequest.Operation,
                chargeResultMetadata?.Invoke(result) ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                usage?.PromptTokens,
                usage?.CompletionTokens));
        return result;
    }

    /// <summary>
    /// Temporary files are best effort: a blank path is skipped and a file that cannot be deleted
    /// stays behind without failing the caller's finally block.
    /// </summary>
    private static void DeleteTemporaryFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            // A path that no longer exists is skipped rather than treated as an error.
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// An HTML challenge page is replaced by a short explanation; any other message is compacted.
    /// </summary>
    private static string CompactMediaGenerationError(string message)
    {
        return IsCloudflareHtmlResponse(message)
            ? "The provider answered with a browser challenge page instead of a result. Try again later."
            : CompactMessage(message);
    }

    /// <summary>
    /// Both generation error helpers produce the same text, so the narration and music jobs show
    /// errors the same way the image job does.
    /// </summary>
    private static string CompactExternalGenerationError(string message) => CompactMediaGenerationError(message);
}
