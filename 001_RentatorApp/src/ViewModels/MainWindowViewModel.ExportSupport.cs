/*
 * Helpers for the main window view model that support export and AI project media generation. The
 * audio mix builder turns clip sources into one ffmpeg filter graph string, using the tempo and
 * seconds formatters for each chain. The export width and height setters share the
 * `_isSynchronizingExportSize` flag, which keeps the two dimensions linked through the aspect
 * ratio without recomputing the pair twice. The scene resolvers and validators decide each scene's
 * video source, catalog and reference files, and report the first problem found. Catalog matching
 * tokenizes text, hashes the tokens into a normalized vector and scores candidates by similarity,
 * overlap, included terms and duration.
 */
using System.Text.Json;
using Rentator.App.Infrastructure;
using Rentator.Core.Studio;
using Rentator.Rendering.Preview;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Each source becomes one chain that reads input `inputStartIndex + index` and writes label
    /// `[aN]`. The offset lets the audio inputs sit after other inputs: with one input ahead of
    /// them, inputStartIndex is 1 and the first chain reads `[1:a]`.
    /// </summary>
    private static string BuildAudioMixFilter(
        IReadOnlyList<DirectAudioExportSource> sources,
        TimeSpan duration,
        int inputStartIndex = 0)
    {
        List<string> filters = [];
        for (int index = 0; index < sources.Count; index++)
        {
            DirectAudioExportSource source = sources[index];
            // This is the stretch of source media to consume, which is timeline duration times
            // speed. For example, 10 s at speed 1.5 trims 15 s of source, and atempo then squeezes
            // it back into 10 s. The 0.05 s floor prevents a zero-length trim, and the speed clamp
            // matches BuildAtempoFilter.
            double sourceSpanSeconds = Math.Max(
                0.05,
                source.Duration.TotalSeconds * Math.Clamp(source.Speed, 0.1, 4.0));
            // The order matters. Trimming from InPoint is followed by resetting timestamps to
            // zero, so adelay counts from the clip's own start. Then come tempo, volume, and a
            // delay by Start on every channel; for example, a Start of 2.5 s gives
            // adelay=2500:all=1.
            filters.Add(
                $"[{inputStartIndex + index}:a]" +
                $"atrim=start={FormatFfmpegSeconds(source.InPoint.TotalSeconds)}:duration={FormatFfmpegSeconds(sourceSpanSeconds)},asetpts=PTS-STARTPTS," +
                $"{BuildAtempoFilter(source.Speed)}," +
                $"volume={source.Volume.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}," +
                $"adelay={Math.Max(0, (int)Math.Round(source.Start.TotalMilliseconds))}:all=1[a{index}]");
        }

        // A silent 48 kHz stereo bed of exactly the export duration goes first. Because amix later
        // uses duration=first, this bed fixes the output length. With zero sources, the mix is
        // just this silence.
        filters.Add(
            "anullsrc=channel_layout=stereo:sample_rate=48000," +
            $"atrim=duration={FormatFfmpegSeconds(duration.TotalSeconds)},asetpts=N/SR/TB[mixsilence]");
        // This produces an input list such as "[mixsilence][a0][a1]", so the input count is
        // sources plus one.
        string inputs = "[mixsilence]" + string.Concat(Enumerable.Range(0, sources.Count).Select(
            index => $"[a{index}]"));
        // normalize=0 keeps each source at its own volume instead of letting amix scale the inputs
        // by their count. The aresample and asetpts steps rebuild continuous timestamps from the
        // sample count.
        filters.Add(
            $"{inputs}amix=inputs={sources.Count + 1}:duration=first:normalize=0," +
            "aresample=48000:async=1:first_pts=0,asetpts=N/SR/TB[mixout]");
        // The chains are separated by ';' as in an ffmpeg complex filter graph, and the final
        // output label is [mixout].
        return string.Join(';', filters);
    }

    /// <summary>
    /// The clamped speed is split into stages that each lie between 0.5 and 2, and their product
    /// equals the speed. For example, 4.0 becomes "atempo=2,atempo=2", 0.3 becomes
    /// "atempo=0.5,atempo=0.6", and 0.1 becomes three 0.5 stages followed by 0.8.
    /// </summary>
    private static string BuildAtempoFilter(double speed)
    {
        speed = Math.Clamp(speed, 0.1, 4.0);
        List<double> stages = [];
        while (speed > 2.0)
        {
            stages.Add(2.0);
            speed /= 2.0;
        }

        while (speed < 0.5)
        {
            stages.Add(0.5);
            speed /= 0.5;
        }

        stages.Add(speed);
        // Invariant culture keeps '.' as the decimal separator on every locale, and the "0.###"
        // format rounds to three decimals while dropping trailing zeros (1 prints as "1").
        return string.Join(',', stages.Select(value =>
            "atempo=" + value.ToString(
                "0.###",
                System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// The result is the later of the last clip end across all tracks and the sum of the scene
    /// durations. For example, clips ending at 12 s and scenes summing to 10 s give 12 s. When both
    /// are zero, 1 s is returned.
    /// </summary>
    private TimeSpan GetProjectExportDuration()
    {
        TimeSpan timelineEnd = Project.TimelineTracks
            .SelectMany(track => track.Clips)
            .Select(clip => clip.Start + clip.Duration)
            .DefaultIfEmpty(TimeSpan.Zero)
            .Max();
        TimeSpan scenesEnd = TimeSpan.FromSeconds(Project.Scenes.Sum(
            scene => scene.Duration.TotalSeconds));
        if (timelineEnd > scenesEnd)
        {
            return timelineEnd;
        }

        return scenesEnd > TimeSpan.Zero
            ? scenesEnd
            : TimeSpan.FromSeconds(1);
    }

    /// <summary>
    /// The value is clamped to 16–7680. If the flag is already set, only the given dimension is
    /// stored, so a call made while a linked update is in progress does not recompute the pair
    /// again.
    /// </summary>
    private void SetExportSize(int value, bool isWidthChanged)
    {
        int boundedValue = Math.Clamp(value, 16, 7680);
        if (_isSynchronizingExportSize)
        {
            if (isWidthChanged)
            {
                SetProperty(ref _exportWidth, boundedValue, nameof(ExportWidth));
            }
            else
            {
                SetProperty(ref _exportHeight, boundedValue, nameof(ExportHeight));
            }

            return;
        }

        // The flag is raised before both writes and cleared in finally, so an exception cannot
        // leave later calls stuck in store-only mode.
        _isSynchronizingExportSize = true;
        try
        {
            if (isWidthChanged)
            {
                SetProperty(ref _exportWidth, boundedValue, nameof(ExportWidth));
                // Height is derived as width divided by the aspect ratio. For example, 1920 /
                // (16/9) gives 1080, which is then clamped to the same range.
                SetProperty(
                    ref _exportHeight,
                    Math.Clamp((int)Math.Round(boundedValue / _exportAspectRatio), 16, 7680),
                    nameof(ExportHeight));
            }
            else
            {
                SetProperty(ref _exportHeight, boundedValue, nameof(ExportHeight));
                // Width is derived as height times the aspect ratio. For example, 1080 × 16/9
                // gives 1920.
                SetProperty(
                    ref _exportWidth,
                    Math.Clamp((int)Math.Round(boundedValue * _exportAspectRatio), 16, 7680),
                    nameof(ExportWidth));
            }
        }
        finally
        {
            _isSynchronizingExportSize = false;
        }
    }

    /// <summary>
    /// The canvas size is copied with only a lower floor of 16 and no upper clamp. It is written
    /// under the flag so that setting one dimension does not derive the other from the aspect
    /// ratio.
    /// </summary>
    private void SetExportSizeFromProject()
    {
        _isSynchronizingExportSize = true;
        try
        {
            SetProperty(
                ref _exportWidth,
                Math.Max(16, Project.Canvas.Width),
                nameof(ExportWidth));
            SetProperty(
                ref _exportHeight,
                Math.Max(16, Project.Canvas.Height),
                nameof(ExportHeight));
        }
        finally
        {
            _isSynchronizingExportSize = false;
        }
    }

    private void AddDirectExportHistory(string kind, string outputPath, string diagnostic)
    {
        // The Id is a GUID in "N" format, which is 32 hex digits without hyphens. The preset text
        // joins the kind with the current export format label.
        Project.ExportHistory.Add(new ExportHistoryEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            Preset = kind + " " + ExportFormatLabel,
            OutputPath = outputPath,
            Status = "Completed",
            Diagnostics = [diagnostic]
        });
        RefreshCollections();
    }

    /// <summary>
    /// Negative input prints as "0", and values are rounded to three decimals using invariant
    /// culture; for example, 1.23456 becomes "1.235".
    /// </summary>
    private static string FormatFfmpegSeconds(double seconds) =>
        Math.Max(0, seconds).ToString(
            "0.###",
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A scene set to "Same as project" takes the plan-level source. Either value is then passed
    /// through AiProjectVideoSourceOptions.Normalize.
    /// </summary>
    private static string ResolveAiProjectSceneVideoSource(
        AiProjectCompositionPlanViewModel plan,
        AiProjectScenePlanViewModel scene) =>
        AiProjectVideoSourceOptions.Normalize(
            scene.VideoSource.Equals("Same as project", StringComparison.OrdinalIgnoreCase)
                ? plan.SceneVideoSource
                : scene.VideoSource,
            false);

    /// <summary>
    /// This returns null unless the resolved source is Catalog. Otherwise it looks up the catalog
    /// id case-insensitively among the preference catalogs, and returns null when the id is blank
    /// or unmatched.
    /// </summary>
    private MediaCatalog ResolveAiProjectSceneCatalog(
        AiProjectCompositionPlanViewModel plan,
        AiProjectScenePlanViewModel scene)
    {
        string source = ResolveAiProjectSceneVideoSource(plan, scene);
        if (!source.Equals("Catalog", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string catalogId = ResolveAiProjectSceneCatalogId(plan, scene);
        return string.IsNullOrWhiteSpace(catalogId)
            ? null
            : Preferences.MediaCatalogs.FirstOrDefault(item =>
                item.Id.Equals(catalogId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The scene's own catalog id is used only when the scene's raw VideoSource is exactly Catalog.
    /// In every other case, including "Same as project", the plan's id applies.
    /// </summary>
    private static string ResolveAiProjectSceneCatalogId(
        AiProjectCompositionPlanViewModel plan,
        AiProjectScenePlanViewModel scene) =>
        scene.VideoSource.Equals("Catalog", StringComparison.OrdinalIgnoreCase)
            ? scene.VideoCatalogId
            : plan.SceneVideoCatalogId;

    /// <summary>
    /// As with the catalog id, the scene's own path is used only when its raw source names this
    /// option, and the plan's path is used otherwise.
    /// </summary>
    private static string ResolveAiProjectSceneVideoReferenceImagePath(
        AiProjectCompositionPlanViewModel plan,
        AiProjectScenePlanViewModel scene) =>
        scene.VideoSource.Equals("Custom image", StringComparison.OrdinalIgnoreCase)
            ? scene.VideoReferenceImagePath
            : plan.SceneVideoReferenceImagePath;

    private static string ResolveAiProjectSceneVideoReferenceVideoPath(
        AiProjectCompositionPlanViewModel plan,
        AiProjectScenePlanViewModel scene) =>
        scene.VideoSource.Equals("Video extension", StringComparison.OrdinalIgnoreCase)
            ? scene.VideoReferenceVideoPath
            : plan.SceneVideoReferenceVideoPath;

    /// <summary>
    /// Like the other validators, this returns the first error message or null. Scenes are skipped
    /// unless their remote video asset is requested and their resolved source is Catalog.
    /// </summary>
    private string ValidateAiProjectCatalogVideoSelections(
        AiProjectCompositionPlanViewModel plan,
        IReadOnlySet<string> requestedAssetIds)
    {
        foreach (AiProjectScenePlanViewModel scene in plan.Scenes)
        {
            if (!ShouldGenerateRemoteMediaAsset(
                    requestedAssetIds,
                    RemoteVideoAssetId(scene)) ||
                !ResolveAiProjectSceneVideoSource(plan, scene).Equals(
                    "Catalog",
                    System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string catalogId = ResolveAiProjectSceneCatalogId(plan, scene);
            // A titled scene is quoted by its title. An untitled one is named by its number raised
            // to at least 1, so Number 0 reads "scene 1".
            string sceneLabel = string.IsNullOrWhiteSpace(scene.Title)
                ? $"scene {Math.Max(1, scene.Number)}"
                : $"scene \"{scene.Title}\"";
            if (string.IsNullOrWhiteSpace(catalogId))
            {
                return $"Choose a media catalog before generating media. {sceneLabel} is set to Catalog.";
            }

            // An id that is set must also match a catalog in the current preferences. Otherwise
            // the stored selection points to nothing on this machine.
            bool catalogExists = Preferences.MediaCatalogs.Any(item =>
                item.Id.Equals(catalogId, System.StringComparison.OrdinalIgnoreCase));
            if (!catalogExists)
            {
                return $"The selected media catalog for {sceneLabel} is not available on this Desktop. Choose a catalog before generating media.";
            }
        }

        return null;
    }

    private string ValidateAiProjectVideoReferenceImageSelections(
        AiProjectCompositionPlanViewModel plan,
        IReadOnlySet<string> requestedAssetIds)
    {
        foreach (AiProjectScenePlanViewModel scene in plan.Scenes)
        {
            if (!ShouldGenerateRemoteMediaAsset(
                    requestedAssetIds,
                    RemoteVideoAssetId(scene)) ||
                !ResolveAiProjectSceneVideoSource(plan, scene).Equals(
                    "Custom image",
                    System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string sceneLabel = string.IsNullOrWhiteSpace(scene.Title)
                ? $"scene {Math.Max(1, scene.Number)}"
                : $"scene \"{scene.Title}\"";
            string imagePath = ResolveAiProjectSceneVideoReferenceImagePath(plan, scene);
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                return $"Choose a reference image before generating media. {sceneLabel} is set to Custom image.";
            }

            // Resolving the image is used here only as a check. An InvalidOperationException
            // becomes a scene-prefixed message, while other exception types propagate to the
            // caller.
            try
            {
                ResolveGoogleVeoReferenceImage(imagePath);
            }
            catch (InvalidOperationException exception)
            {
                return $"{sceneLabel}: {exception.Message}";
            }
        }

        return null;
    }

    /// <summary>
    /// This mirrors the reference image check for scenes whose resolved source is Video extension,
    /// validating the video path in the same way.
    /// </summary>
    private string ValidateAiProjectVideoReferenceVideoSelections(
        AiProjectCompositionPlanViewModel plan,
        IReadOnlySet<string> requestedAssetIds)
    {
        foreach (AiProjectScenePlanViewModel scene in plan.Scenes)
        {
            if (!ShouldGenerateRemoteMediaAsset(
                    requestedAssetIds,
                    RemoteVideoAssetId(scene)) ||
                !ResolveAiProjectSceneVideoSource(plan, scene).Equals(
                    "Video extension",
                    System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string sceneLabel = string.IsNullOrWhiteSpace(scene.Title)
                ? $"scene {Math.Max(1, scene.Number)}"
                : $"scene \"{scene.Title}\"";
            string videoPath = ResolveAiProjectSceneVideoReferenceVideoPath(plan, scene);
            if (string.IsNullOrWhiteSpace(videoPath))
            {
                return $"Choose a reference video before generating media. {sceneLabel} is set to Video extension.";
            }

            try
            {
                ResolveGoogleVeoReferenceVideo(videoPath);
            }
            catch (InvalidOperationException exception)
            {
                return $"{sceneLabel}: {exception.Message}";
            }
        }

        return null;
    }

    /// <summary>
    /// The check applies only when the "cover" asset is requested and the plan uses a cover
    /// reference. The resolver's InvalidOperationException message is returned unchanged.
    /// </summary>
    private string ValidateAiProjectCoverReferenceImageSelection(
        AiProjectCompositionPlanViewModel plan,
        IReadOnlySet<string> requestedAssetIds)
    {
        if (!ShouldGenerateRemoteMediaAsset(requestedAssetIds, "cover") ||
            !plan.UsesCoverImageReference)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(plan.CoverImageReferencePath))
        {
            return "Choose a cover reference image before generating the cover.";
        }

        try
        {
            ResolveModelsLabReferenceImagePath(plan.CoverImageReferencePath);
        }
        catch (InvalidOperationException exception)
        {
            return exception.Message;
        }

        return null;
    }

    /// <summary>
    /// The dimensions come from the project canvas after normalization. The reference model is
    /// chosen only when a reference path resolved, and the default model is chosen otherwise.
    /// </summary>
    private ModelsLabImageGenerationOptions BuildAiProjectCoverImageGenerationOptions(
        AiProjectCompositionPlanViewModel plan,
        string mediaRoot)
    {
        (int width, int height) = NormalizeModelsLabImageDimensions(
            Project.Canvas.Width,
            Project.Canvas.Height);
        // When the plan uses a reference but the resolver returns null, this throws instead of
        // silently falling back to the default model.
        string referenceUrl = plan.UsesCoverImageReference
            ? ResolveModelsLabReferenceImagePath(plan.CoverImageReferencePath)
              ?? throw new InvalidOperationException(
                  "Choose a cover reference image before generating the cover.")
            : null;
        return new ModelsLabImageGenerationOptions(
            ResolveModelsLabApiKey(),
            string.IsNullOrWhiteSpace(referenceUrl)
                ? ModelsLabDefaultModel
                : ModelsLabSceneReferenceModel,
            width,
            height,
            mediaRoot,
            IsGlobalMedia: false,
            ReferenceImagePath: referenceUrl);
    }

    /// <summary>
    /// Text is stripped of diacritics and lowercased, then split into runs of ASCII letters and
    /// digits; one-character tokens and CatalogStopWords are dropped. For example, "Café, 4K!"
    /// yields "cafe" and "4k" unless they are stop words. Tokens are produced lazily, as the
    /// sequence is enumerated.
    /// </summary>
    private static IEnumerable<string> TokenizeCatalogText(string text)
    {
        string normalized = RemoveDiacritics(text).ToLowerInvariant();
        foreach (System.Text.RegularExpressions.Match match in
            System.Text.RegularExpressions.Regex.Matches(
                normalized,
                "[a-z0-9]+",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant))
        {
            string token = match.Value;
            if (token.Length >= 2 && !CatalogStopWords.Contains(token))
            {
                yield return token;
            }
        }
    }

    /// <summary>
    /// Each token is hashed into one bucket, with a +1 or −1 sign taken from hash bit 16, and the
    /// counts are summed. The vector is then scaled to unit length, so Dot acts as a cosine. For
    /// example, two positive tokens in different buckets give about 0.707 each.
    /// </summary>
    private static float[] BuildCatalogEmbedding(IEnumerable<string> tokens)
    {
        float[] vector = new float[CatalogEmbeddingDimensions];
        foreach (string token in tokens)
        {
            uint hash = StableCatalogHash(token);
            int bucket = (int)(hash % CatalogEmbeddingDimensions);
            float sign = (hash & 0x10000) == 0 ? 1 : -1;
            vector[bucket] += sign;
        }

        double length = Math.Sqrt(vector.Sum(value => value * value));
        // With no tokens the vector is all zero, so it is returned unscaled rather than divided by
        // a zero length.
        if (length <= 0)
        {
            return vector;
        }

        for (int index = 0; index < vector.Length; index++)
        {
            vector[index] = (float)(vector[index] / length);
        }

        return vector;
    }

    /// <summary>
    /// The sum runs over the shorter length. It then maps a cosine in −1..1 onto 0..1: identical
    /// unit vectors give 1, orthogonal ones give 0.5, and an all-zero vector against anything also
    /// gives 0.5.
    /// </summary>
    private static double Dot(
        IReadOnlyList<float> left,
        IReadOnlyList<float> right)
    {
        double value = 0.0;
        int count = Math.Min(left.Count, right.Count);
        for (int index = 0; index < count; index++)
        {
            value += left[index] * right[index];
        }

        return Math.Clamp((value + 1.0) / 2.0, 0, 1);
    }

    /// <summary>
    /// The score is the fraction of query tokens found in the candidate set, compared
    /// case-insensitively. For example, query [beach, sunset, dog] against a candidate containing
    /// beach and dog scores 2/3. A repeated query token counts once per occurrence.
    /// </summary>
    private static double TokenOverlapScore(
        IReadOnlyCollection<string> queryTokens,
        IReadOnlyCollection<string> candidateTokens)
    {
        if (queryTokens.Count == 0 || candidateTokens.Count == 0)
        {
            return 0;
        }

        HashSet<string> candidate = candidateTokens.ToHashSet(StringComparer.OrdinalIgnoreCase);
        int matches = queryTokens.Count(candidate.Contains);
        return matches / (double)Math.Max(1, queryTokens.Count);
    }

    /// <summary>
    /// Terms are normalized, trimmed and deduplicated. An empty list returns a neutral 0.5.
    /// Otherwise the score is the share of terms found as substrings; for example, "ocean" and
    /// "night" against "Ocean waves" score 0.5.
    /// </summary>
    private static double IncludeTermScore(
        IEnumerable<string> includeTerms,
        string candidateText)
    {
        List<string> terms = includeTerms
            .Select(term => RemoveDiacritics(term).ToLowerInvariant().Trim())
            .Where(term => !string.IsNullOrWhiteSpace(term))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (terms.Count == 0)
        {
            return 0.5;
        }

        string normalized = RemoveDiacritics(candidateText).ToLowerInvariant();
        return terms.Count(term => normalized.Contains(
                   term,
                   StringComparison.OrdinalIgnoreCase)) /
               (double)terms.Count;
    }

    /// <summary>
    /// The score is one minus the distance relative to the requested length, clamped to 0..1. For
    /// example, requested 10 s and candidate 7 s score 0.7, while a 25 s candidate scores 0. A
    /// non-positive input on either side scores 0.
    /// </summary>
    private static double CatalogDurationScore(
        double candidateDurationSeconds,
        int requestedDurationSeconds)
    {
        if (candidateDurationSeconds <= 0 || requestedDurationSeconds <= 0)
        {
            return 0;
        }

        double distance = Math.Abs(candidateDurationSeconds - requestedDurationSeconds);
        return Math.Clamp(
            1.0 - distance / Math.Max(1, requestedDurationSeconds),
            0,
            1);
    }

    /// <summary>
    /// This is the 32-bit FNV-1a hash over UTF-16 chars. Unlike string.GetHashCode, it gives the
    /// same bucket in every process, and unchecked lets the multiply wrap.
    /// </summary>
    private static uint StableCatalogHash(string value)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char @char in value)
            {
                hash ^= @char;
                hash *= 16777619;
            }

            return hash;
        }
    }

    /// <summary>
    /// FormD splits accented letters into a base letter plus combining marks, which are dropped
    /// before recomposing, so "é" becomes "e". Letters with no decomposition, such as "ø", stay
    /// unchanged.
    /// </summary>
    private static string RemoveDiacritics(string text)
    {
        string normalized = text.Normalize(
            System.Text.NormalizationForm.FormD);
        System.Text.StringBuilder builder =
            new(normalized.Length);
        foreach (char @char in normalized)
        {
            System.Globalization.UnicodeCategory category =
                System.Globalization.CharUnicodeInfo.GetUnicodeCategory(
                    @char);
            if (category !=
                System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                builder.Append(@char);
            }
        }

        return builder.ToString().Normalize(
            System.Text.NormalizationForm.FormC);
    }

    /// <summary>
    /// A missing or non-array property yields an empty list. Non-string items and blank strings are
    /// skipped. TryGetProperty requires the element to be a JSON object.
    /// </summary>
    private static IReadOnlyList<string> ReadJsonStringArray(
        JsonElement element,
        string name)
    {
        if (!element.TryGetProperty(name, out JsonElement array) ||
            array.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        return array.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString() ?? "")
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToList();
    }

    /// <summary>
    /// Nothing happens unless an export is running and its start time is recorded. Below 4%
    /// progress, or at 99.5% and above, fixed texts replace the estimate.
    /// </summary>
    private void UpdateExportEstimatedRemaining()
    {
        if (!IsExportProcessing || _exportStartedAt is null)
        {
            return;
        }

        if (ExportProgress < 0.04)
        {
            ExportEstimatedRemaining = "Estimating remaining time...";
            return;
        }

        if (ExportProgress >= 0.995)
        {
            ExportEstimatedRemaining = "Finishing export...";
            return;
        }

        TimeSpan elapsed = DateTimeOffset.UtcNow - _exportStartedAt.Value;
        // This is a linear extrapolation. For example, 30 s elapsed at 0.25 progress gives a 120 s
        // total, leaving 90 s, which displays as "1m 30s".
        double totalSeconds = elapsed.TotalSeconds / Math.Max(ExportProgress, 0.01);
        TimeSpan remaining = TimeSpan.FromSeconds(Math.Max(0, totalSeconds - elapsed.TotalSeconds));
        ExportEstimatedRemaining = "Estimated remaining: " + FormatExportDuration(remaining);
    }

    /// <summary>
    /// The value is rounded up to whole seconds with a minimum of 1, so 0.2 s shows "1s". From one
    /// hour up the seconds are dropped; for example, 3725 s shows "1h 2m".
    /// </summary>
    private static string FormatExportDuration(TimeSpan value)
    {
        TimeSpan rounded = TimeSpan.FromSeconds(
            Math.Max(1, (int)Math.Ceiling(value.TotalSeconds)));
        if (rounded.TotalHours >= 1)
        {
            return $"{(int)rounded.TotalHours}h {rounded.Minutes}m";
        }

        if (rounded.TotalMinutes >= 1)
        {
            return $"{rounded.Minutes}m {rounded.Seconds}s";
        }

        return $"{rounded.Seconds}s";
    }

    /// <summary>
    /// Each command is asked to re-query CanExecute. A command that is not of the cast type makes
    /// its line a no-op.
    /// </summary>
    private void RaiseExportDialogCommandAvailability()
    {
        (ConfirmExportCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (CancelExportCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (QueueExportCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CloseExportProgressCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (BrowseExportOutputCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OpenExportOutputCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OpenExportOutputFolderCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// CanConfirmPublish is raised as a property as well, so bindings to it refresh together with
    /// the commands.
    /// </summary>
    private void RaisePublishCommandAvailability()
    {
        OnPropertyChanged(nameof(CanConfirmPublish));
        (OpenPublishDialogCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CancelPublishCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (BrowsePublishFileCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CopyPublishCopyCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ConfirmPublishCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    private void RaiseTikTokCommandAvailability()
    {
        (ConnectTikTokCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (RefreshTikTokConnectionCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (DisconnectTikTokCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The estimate uses the first default provider marked external. The same message is shown in
    /// both the cost label and the status bar.
    /// </summary>
    private void EstimateVoiceover()
    {
        VoiceoverProviderDefinition provider = VoiceoverProviderCatalog.Defaults()
            .First(item => item.IsExternal);
        VoiceoverCostEstimate estimate = _voiceoverWorkflow.Estimate(
            Project,
            provider.Id,
            VoiceoverScriptText);
        VoiceoverCostLabel = estimate.Message;
        StatusMessage = estimate.Message;
    }

    /// <summary>
    /// The segment is prepared with the provider's first voice (or "Narrator") and fixed language
    /// and style arguments. Any exception is shown as the status message instead of propagating.
    /// </summary>
    private void PrepareExternalVoiceover()
    {
        try
        {
            VoiceoverProviderDefinition provider = VoiceoverProviderCatalog.Defaults().First(item => item.IsExternal);
            VoiceoverSegment segment = _voiceoverWorkflow.PrepareExternalSegment(
                Project,
                provider.Id,
                VoiceoverScriptText,
                provider.Voices.FirstOrDefault() ?? "Narrator",
                "en-US",
                "Neutral",
                true);
            VoiceoverCostLabel = $"Prepared {segment.VoiceName}; estimated {segment.EstimatedCredits:0.####} credits after explicit confirmation.";
            RefreshCollections();
            StatusMessage = "External TTS request prepared with cost guardrails; no secret is stored in the project file.";
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
    }

    private void SyncLipsync()
    {
        // Only the first character and the first audio clip are used. Without either one, the
        // method stops with a status message.
        CharacterAvatar character = Project.Characters.FirstOrDefault();
        AudioClipState audio = Project.AudioClips.FirstOrDefault();
        if (character is null || audio is null)
        {
            StatusMessage = "Lipsync needs a character and an audio clip.";
            return;
        }

        // The voiceover segment is matched by audio asset id and may be null when none matches.
        string sourceSegmentId = Project.VoiceoverSegments.FirstOrDefault(item =>
            item.AudioAssetId == audio.SourceAssetId)?.Id;
        LipsyncAssignment assignment = _lipsyncEngine.SyncCharacterToAudio(
            Project,
            character.Id,
            audio,
            sourceSegmentId);
        // After syncing, a 250 ms correction tagged "AI" is applied to the new assignment before
        // the collections refresh.
        _lipsyncEngine.ApplyManualCorrection(assignment, TimeSpan.FromMilliseconds(250), "AI");
        RefreshCollections();
        StatusMessage = $"Synced {assignment.Cues.Count} editable mouth cues to {character.Name}.";
    }
}
