/*
 * Generates AI video clips for placeholder media assets and cuts catalog clips out of source
 * videos. A background job picks a transport from the options: Vertex extension when a reference
 * video is set, Vertex generation, the one-call interactions endpoint, or the API-key long-running
 * predict endpoint. It then starts or resumes an operation, polls it for a video URI, downloads
 * the clip to a temp folder, fits it to the canvas and relinks it over the placeholder. Progress,
 * operation names, content-filter reasons and errors all live in the asset's Metadata dictionary,
 * which is how a retry finds an earlier operation and how the one-time silent retry is decided.
 * Catalog moments take a separate path: the source is downloaded from a public URL or Drive file
 * id, then FFmpeg cuts and crops the matched span.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;
using Rentator.Persistence;
using Rentator.Rendering;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Downloads a catalog match's whole source video into the RentatorCatalog temp folder and
    /// returns the local path. The file id comes from VideoId, or failing that is parsed out of
    /// PublicUrl. With an id the Drive download endpoint is used; without one the raw PublicUrl is
    /// fetched as given.
    /// </summary>
    private static async Task<string> DownloadCatalogSourceVideoAsync(CatalogMomentMatch match)
    {
        var fileId = string.IsNullOrWhiteSpace(match.VideoId)
            ? ExtractGoogleDriveFileId(match.PublicUrl)
            : match.VideoId;
        // Only when both are missing is there nothing to fetch. A URL with no recognizable id is
        // still downloaded directly.
        if (string.IsNullOrWhiteSpace(fileId) && string.IsNullOrWhiteSpace(match.PublicUrl))
        {
            throw new InvalidOperationException("The selected catalog moment does not include a public URL or Google Drive file id.");
        }

        var outputDirectory = Path.Combine(Path.GetTempPath(), "RentatorCatalog");
        Directory.CreateDirectory(outputDirectory);
        // The saved file keeps the source's extension. A name with no extension, or an empty name,
        // falls back to .mp4.
        var extension = Path.GetExtension(match.VideoName);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".mp4";
        }

        // Example: VideoName "Beach Day.mov" with id abc gives BuildSafeFileName("Beach Day") +
        // "-" + "abc" + ".mov". The same id always maps to the same path, and File.Create
        // overwrites an earlier copy there. With no id a fresh GUID is appended instead, so
        // repeated plain-URL downloads get separate files.
        var targetPath = Path.Combine(
            outputDirectory,
            BuildSafeFileName(string.IsNullOrWhiteSpace(match.VideoName) ? "catalog-video" : Path.GetFileNameWithoutExtension(match.VideoName))
            + "-" + (string.IsNullOrWhiteSpace(fileId) ? Guid.NewGuid().ToString("N") : BuildSafeFileName(fileId)) + extension);
        var url = string.IsNullOrWhiteSpace(fileId)
            ? match.PublicUrl
            : "https://drive.usercontent.google.com/download?id=" + Uri.EscapeDataString(fileId) + "&export=download&confirm=t";
        // ResponseHeadersRead returns once headers arrive, so the content type can be checked
        // before the body is read, and the body streams to disk.
        using var response = await GoogleAiHttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Could not download catalog video {match.VideoName}: HTTP {(int)response.StatusCode}.");
        }

        // An HTML body means an interstitial page came back instead of the file. The first href
        // containing "download" is taken as the link to follow; with none, the download fails.
        if ((response.Content.Headers.ContentType?.MediaType ?? "").Contains("html", StringComparison.OrdinalIgnoreCase))
        {
            var html = await response.Content.ReadAsStringAsync();
            var linkMatch = Regex.Match(html, "href=\"(?<url>[^\"]*download[^\"]*)\"", RegexOptions.IgnoreCase);
            if (!linkMatch.Success)
            {
                throw new InvalidOperationException("Google Drive returned an HTML page instead of video content for " + match.VideoName + ".");
            }
            // HtmlDecode already turns &amp; into &. The Replace catches links whose ampersands
            // were double-encoded in the page.
            var confirmUrl = WebUtility.HtmlDecode(linkMatch.Groups["url"].Value).Replace("&amp;", "&", StringComparison.OrdinalIgnoreCase);
            // Relative links from the page are resolved against drive.google.com.
            var fullUrl = confirmUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? confirmUrl : "https://drive.google.com" + confirmUrl;
            using var confirmed = await GoogleAiHttpClient.GetAsync(fullUrl, HttpCompletionOption.ResponseHeadersRead);
            if (!confirmed.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Could not confirm catalog video download {match.VideoName}: HTTP {(int)confirmed.StatusCode}.");
            }

            // The body of the confirmed response, not the HTML page, is what gets written to
            // targetPath.
            await using var confirmedStream = await confirmed.Content.ReadAsStreamAsync();
            await using var confirmedFile = File.Create(targetPath);
            await confirmedStream.CopyToAsync(confirmedFile);
        }
        else
        {
            await using var stream = await response.Content.ReadAsStreamAsync();
            await using var file = File.Create(targetPath);
            await stream.CopyToAsync(file);
        }

        // File.Exists is checked first, so Length is only read when the file exists. A zero-byte
        // result is raised as an IOException.
        var info = new FileInfo(targetPath);
        if (!File.Exists(targetPath) || info.Length == 0)
        {
            throw new IOException("Catalog video " + match.VideoName + " downloaded as an empty file.");
        }

        return targetPath;
    }

    /// <summary>
    /// Pulls a Drive file id out of a share URL, trying three patterns in order: an id query
    /// parameter, then /file/d/&lt;id&gt;, then any /d/&lt;id&gt;. Example:
    /// ".../file/d/XYZ/view?usp=sharing" matches the second pattern and returns XYZ. The captured
    /// id is URL-unescaped, and a blank URL or no match returns an empty string.
    /// </summary>
    private static string ExtractGoogleDriveFileId(string publicUrl)
    {
        if (string.IsNullOrWhiteSpace(publicUrl))
        {
            return "";
        }

        // The query form is tried first, so it wins when a URL carries both forms.
        foreach (var pattern in new[] { "[?&]id=(?<id>[^&?#]+)", "/file/d/(?<id>[^/?#]+)", "/d/(?<id>[^/?#]+)" })
        {
            var match = Regex.Match(publicUrl, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (match.Success)
            {
                return Uri.UnescapeDataString(match.Groups["id"].Value);
            }
        }

        return "";
    }

    /// <summary>
    /// Cuts the span StartSec..EndSec out of a downloaded catalog source with FFmpeg, scaled and
    /// cropped to the project canvas, and writes it as a silent H.264 MP4 named after the asset.
    /// Only after a successful run does the asset get its extract status and output size in
    /// Metadata. Missing source or FFmpeg is reported before any process starts.
    /// </summary>
    private async Task<string> ExtractCatalogMomentAsync(string sourcePath, MediaAsset asset, CatalogMomentMatch match)
    {
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("Catalog source video was not found.", sourcePath);
        }

        var ffmpegPath = ResolveFfmpegPathForGoogleVeo();
        if (string.IsNullOrWhiteSpace(ffmpegPath))
        {
            throw new InvalidOperationException("FFmpeg was not found; catalog moments cannot be extracted.");
        }

        // Canvas sides are clamped to 120..7680, so an unset or oversized canvas still gives
        // FFmpeg a usable size; e.g. 1920x20 becomes 1920x120.
        var width = Math.Clamp(Project.Canvas.Width, 120, 7680);
        var height = Math.Clamp(Project.Canvas.Height, 120, 7680);
        // A reversed or empty span still gives a 0.1 s clip instead of a zero or negative -t. For
        // example, start 12 and end 12 cut 0.1 s from 12 s.
        var duration = Math.Max(0.1, match.EndSec - match.StartSec);
        var outputDirectory = Path.Combine(Path.GetTempPath(), "RentatorCatalog");
        Directory.CreateDirectory(outputDirectory);
        var targetPath = Path.Combine(outputDirectory, BuildSafeFileName(asset.Name) + "-" + asset.Id + ".mp4");
        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            RedirectStandardError = true,
            RedirectStandardOutput = false,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // -ss before -i seeks the input before decoding. The scale step enlarges until both sides
        // cover the canvas, then crop trims the overflow, which crop centers by default, so the
        // aspect ratio is kept without bars. -an drops audio and -y overwrites an earlier extract
        // of the same asset. Each entry goes through ArgumentList separately, so paths with spaces
        // need no quoting.
        foreach (var argument in new[]
        {
            "-y", "-ss", FormatFfmpegSeconds(match.StartSec), "-i", sourcePath, "-t", FormatFfmpegSeconds(duration),
            "-vf", $"scale={width}:{height}:force_original_aspect_ratio=increase,crop={width}:{height}",
            "-an", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-movflags", "+faststart", targetPath
        })
        {
            startInfo.ArgumentList.Add(argument);
        }

        // Process.Start returns null when no process was started; that case is raised as a
        // failure.
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Unable to start FFmpeg for catalog extraction.");
        // stderr is drained while FFmpeg runs. Read only after exit, a full pipe could stall
        // FFmpeg and the wait would never finish.
        var stderrTask = process.StandardError.ReadToEndAsync();
        // Three-minute cap. On timeout the whole process tree is killed and the cancellation
        // exception is rethrown to the caller.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }

        var ffmpegErrors = await stderrTask;
        // A non-zero exit and a missing output both count as failure. The compacted stderr becomes
        // the message.
        if (process.ExitCode != 0 || !File.Exists(targetPath))
        {
            throw new InvalidOperationException("FFmpeg catalog extraction failed: " + CompactMessage(ffmpegErrors));
        }

        asset.Metadata["rentator.catalog.extractStatus"] = "ok";
        asset.Metadata["rentator.catalog.outputWidth"] = width.ToString(System.Globalization.CultureInfo.InvariantCulture);
        asset.Metadata["rentator.catalog.outputHeight"] = height.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return targetPath;
    }

    /// <summary>
    /// Starts a long-running generation on the API-key endpoint and returns the operation name that
    /// PollGoogleVeoVideoUriAsync polls later. A reference image, if set, is inlined as base64 with
    /// its MIME type. An empty image file is rejected before any request is sent.
    /// </summary>
    private async Task<string> StartGoogleVeoVideoGenerationAsync(string prompt, GoogleVeoGenerationOptions options, bool useSilentPrompt = true)
    {
        var instance = new Dictionary<string, object?>
        {
            ["prompt"] = useSilentPrompt ? BuildSilentGoogleVeoPrompt(prompt) : prompt.Trim()
        };
        if (options.ReferenceImage is not null)
        {
            var referenceBytes = await File.ReadAllBytesAsync(options.ReferenceImage.Path);
            if (referenceBytes.Length == 0)
            {
                throw new InvalidOperationException("The video reference image is empty. Select another image.");
            }

            instance["image"] = new
            {
                mimeType = options.ReferenceImage.MimeType,
                bytesBase64Encoded = Convert.ToBase64String(referenceBytes)
            };
        }

        // One sample is requested; the poller returns the first uri it finds in the finished
        // operation.
        var requestBody = new
        {
            instances = new[] { instance },
            parameters = new
            {
                aspectRatio = options.AspectRatio,
                durationSeconds = options.DurationSeconds,
                resolution = options.Resolution,
                sampleCount = 1
            }
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, "https://generativelanguage.googleapis.com/v1beta/models/" + options.Model + ":predictLongRunning");
        // The API key travels in a header rather than in the URL.
        request.Headers.Add("x-goog-api-key", options.ApiKey);
        request.Content = new StringContent(JsonSerializer.Serialize(requestBody, GoogleVeoJsonOptions), System.Text.Encoding.UTF8, "application/json");
        using var response = await GoogleAiHttpClient.SendAsync(request);
        var responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException("Video provider request failed: " + ExtractGoogleAiError(responseContent, response.ReasonPhrase));
        }

        using var document = JsonDocument.Parse(responseContent);
        // The operation name is all the caller needs. A success response without a non-blank name
        // is treated as a failure.
        if (!document.RootElement.TryGetProperty("name", out var nameElement) || string.IsNullOrWhiteSpace(nameElement.GetString()))
        {
            throw new InvalidOperationException("The video provider did not return an operation name.");
        }

        return nameElement.GetString()!;
    }

    /// <summary>
    /// Generates a clip in a single call to the interactions endpoint and returns a local MP4 path.
    /// The reply carries the video inline as base64, which FindGeminiOmniVideoData locates, so
    /// there is no operation to poll. An image part, when present, goes into the input list before
    /// the text part.
    /// </summary>
    private async Task<string> GenerateGeminiOmniVideoAsync(string prompt, MediaAsset asset, GoogleVeoGenerationOptions options, bool useSilentPrompt)
    {
        var input = new List<object>();
        if (options.ReferenceImage is not null)
        {
            var referenceBytes = await File.ReadAllBytesAsync(options.ReferenceImage.Path);
            if (referenceBytes.Length == 0)
            {
                throw new InvalidOperationException("The video reference image is empty. Select another image.");
            }

            input.Add(new
            {
                type = "image",
                data = Convert.ToBase64String(referenceBytes),
                mime_type = options.ReferenceImage.MimeType
            });
        }

        input.Add(new
        {
            type = "text",
            text = useSilentPrompt ? BuildSilentGoogleVeoPrompt(prompt) : prompt.Trim()
        });
        var requestBody = new
        {
            model = options.Model,
            input,
            video_config = new
            {
                type = "video",
                duration_seconds = options.DurationSeconds + "s",
                resolution = options.Resolution,
                aspect_ratio = options.AspectRatio
            }
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, "https://generativelanguage.googleapis.com/v1beta/interactions");
        request.Headers.Add("x-goog-api-key", options.ApiKey);
        request.Content = new StringContent(JsonSerializer.Serialize(requestBody, GoogleVeoJsonOptions), System.Text.Encoding.UTF8, "application/json");
        using var response = await GoogleAiHttpClient.SendAsync(request);
        var responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException("Video provider request failed: " + ExtractGoogleAiError(responseContent, response.ReasonPhrase));
        }

        using var document = JsonDocument.Parse(responseContent);
        var videoData = FindGeminiOmniVideoData(document.RootElement);
        if (string.IsNullOrWhiteSpace(videoData))
        {
            throw new InvalidOperationException("The video provider completed without a video result.");
        }

        // Invalid base64 is raised as InvalidOperationException, one of the types the background
        // job records on the asset.
        byte[] mp4Bytes;
        try
        {
            mp4Bytes = Convert.FromBase64String(videoData);
        }
        catch (FormatException)
        {
            throw new InvalidOperationException("The video provider returned an invalid video result.");
        }

        // The "-omni" suffix keeps this output apart from other files written for the same asset
        // in the RentatorVeo temp folder.
        var targetPath = Path.Combine(Path.GetTempPath(), "RentatorVeo", BuildSafeFileName(asset.Name) + "-" + asset.Id + "-omni.mp4");
        // The RentatorVeo temp subfolder is created before writing in case it does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        await File.WriteAllBytesAsync(targetPath, mp4Bytes);
        return targetPath;
    }

    /// <summary>
    /// Depth-first search for the first object whose type is "video" (any case) and whose data is a
    /// string, and returns that data. Object properties are searched in document order, array items
    /// in order. A nested hit whose data is blank is passed over by its parent and the search goes
    /// on. Returns null when nothing matches.
    /// </summary>
    private static string? FindGeminiOmniVideoData(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            if (element.TryGetProperty("type", out var typeElement)
                && (typeElement.GetString()?.Equals("video", StringComparison.OrdinalIgnoreCase) ?? false)
                && element.TryGetProperty("data", out var dataElement)
                && dataElement.ValueKind == JsonValueKind.String)
            {
                return dataElement.GetString();
            }

            foreach (var property in element.EnumerateObject())
            {
                var nested = FindGeminiOmniVideoData(property.Value);
                if (!string.IsNullOrWhiteSpace(nested))
                {
                    return nested;
                }
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray())
            {
                var nested = FindGeminiOmniVideoData(child);
                if (!string.IsNullOrWhiteSpace(nested))
                {
                    return nested;
                }
            }
        }

        return null;
    }
    /// <summary>
    /// Polls an operation until it is done and returns the first uri in the finished response. The
    /// wait limit grows with the clip length, and a status line on the asset is refreshed at most
    /// every 30 seconds. A done operation without a uri ends in an exception carrying the filter
    /// reason, or a generic one.
    /// </summary>
    private async Task<string> PollGoogleVeoVideoUriAsync(string operationName, MediaAsset asset, GoogleVeoGenerationOptions options)
    {
        var startedAt = DateTimeOffset.UtcNow;
        var timeout = GoogleVeoPollTimeoutForDuration(options.DurationSeconds);
        // Starting nextStatusUpdate at startedAt makes the first pass post a status right away.
        var nextStatusUpdate = startedAt;

        for (var attempt = 1; ; attempt++)
        {
            var elapsed = DateTimeOffset.UtcNow - startedAt;
            // The limit is checked at the top of each pass, before the delay, so the last poll can
            // finish up to one delay plus one request past it. The elapsed and limit seconds are
            // saved on the asset before the exception. The operation name stays recorded there, so
            // a retry can poll it again.
            if (elapsed >= timeout)
            {
                asset.Metadata[GoogleVeoElapsedSecondsMetadataKey] = Math.Round(elapsed.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
                asset.Metadata[GoogleVeoTimeoutSecondsMetadataKey] = Math.Round(timeout.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
                throw new TaskCanceledException("The video provider did not finish within " + FormatDuration(timeout) + ". You can retry to check the same operation again.");
            }

            if (DateTimeOffset.UtcNow >= nextStatusUpdate)
            {
                asset.Metadata[GoogleVeoElapsedSecondsMetadataKey] = Math.Round(elapsed.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
                asset.Metadata[GoogleVeoTimeoutSecondsMetadataKey] = Math.Round(timeout.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
                SetGoogleVeoAssetStatus(asset, "generating", $"Still generating {asset.Name} ({FormatDuration(elapsed)} elapsed, timeout {FormatDuration(timeout)}).");
                nextStatusUpdate = DateTimeOffset.UtcNow.AddSeconds(30);
            }

            // Attempts 1 to 5 wait 3 s and later ones 6 s. After five polls about 15 s have gone
            // on delays, then each further poll adds 6 s.
            await Task.Delay(TimeSpan.FromSeconds(attempt < 6 ? 3 : 6));
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://generativelanguage.googleapis.com/v1beta/" + operationName);
            request.Headers.Add("x-goog-api-key", options.ApiKey);
            using var response = await GoogleAiHttpClient.SendAsync(request);
            // The body is read before the status check so the provider's error text can go into
            // the exception.
            var content = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException("Video provider polling failed: " + ExtractGoogleAiError(content, response.ReasonPhrase));
            }

            using var document = JsonDocument.Parse(content);
            var root = document.RootElement;
            // An error object on the operation ends polling at once. Its raw JSON goes through
            // ExtractGoogleAiError, which reads the bare {"message":…} form.
            if (root.TryGetProperty("error", out var error))
            {
                throw new InvalidOperationException(ExtractGoogleAiError(error.GetRawText(), "Operation failed."));
            }

            // A missing or false done flag means the operation is still running.
            if (!root.TryGetProperty("done", out var doneElement) || !doneElement.GetBoolean())
            {
                continue;
            }

            // A finished operation is read in this order: any uri, then content-filter reasons,
            // then a generic failure.
            var uri = FindFirstJsonStringProperty(root, "uri");
            if (!string.IsNullOrWhiteSpace(uri))
            {
                return uri;
            }

            var filteredReason = FindGoogleVeoFilteredReason(root);
            if (!string.IsNullOrWhiteSpace(filteredReason))
            {
                // The reason is stored on the asset before the throw; RequestVideoAsync reads it
                // to decide on the silent retry.
                asset.Metadata[GoogleVeoFilterReasonMetadataKey] = filteredReason;
                throw new InvalidOperationException("The video generation service did not create media for this request. " + filteredReason);
            }

            throw new InvalidOperationException("The video generation service completed without a downloadable video result.");
        }
    }

    /// <summary>
    /// Streams the finished clip to targetPath, authenticated with the API key header. The body of
    /// a failed response is read only to build the error text.
    /// </summary>
    private static async Task DownloadGoogleVeoVideoAsync(string videoUri, string apiKey, string targetPath)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, videoUri);
        request.Headers.Add("x-goog-api-key", apiKey);
        using var response = await GoogleAiHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException("Video provider download failed: " + ExtractGoogleAiError(content, response.ReasonPhrase));
        }

        await using var source = await response.Content.ReadAsStreamAsync();
        await using var target = File.Create(targetPath);
        await source.CopyToAsync(target);
    }

    /// <summary>
    /// Starts a Vertex extension that continues a video already in cloud storage at referenceGcsUri
    /// and writes its result under outputGcsUri. It authenticates with an OAuth bearer token rather
    /// than the API key. Unlike plain generation, it sends no durationSeconds.
    /// </summary>
    private async Task<string> StartGoogleVeoVideoExtensionAsync(string prompt, GoogleVeoGenerationOptions options, string referenceGcsUri, string outputGcsUri, string accessToken, bool useSilentPrompt)
    {
        // Extension needs Vertex settings; without them the call fails before any request.
        var vertex = options.VertexExtension ?? throw new InvalidOperationException("Configure video extension cloud project and storage before extending a video.");
        var model = ToGoogleVeoVertexModelId(options.Model);
        var parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["storageUri"] = outputGcsUri,
            ["aspectRatio"] = options.AspectRatio,
            ["resolution"] = options.Resolution,
            ["sampleCount"] = 1
        };
        var requestBody = new
        {
            instances = new[]
            {
                new
                {
                    prompt = useSilentPrompt ? BuildSilentGoogleVeoPrompt(prompt) : prompt.Trim(),
                    video = new
                    {
                        gcsUri = referenceGcsUri,
                        mimeType = "video/mp4"
                    }
                }
            },
            parameters
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, BuildGoogleVeoVertexModelUrl(vertex, model, "predictLongRunning"));
        // TryAddWithoutValidation adds the bearer value without the typed header parser checking
        // it.
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
        request.Content = new StringContent(JsonSerializer.Serialize(requestBody, GoogleVeoJsonOptions), System.Text.Encoding.UTF8, "application/json");
        using var response = await GoogleAiHttpClient.SendAsync(request);
        var responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException("Video provider extension request failed: " + ExtractGoogleAiError(responseContent, response.ReasonPhrase));
        }

        // As with plain generation, only the operation name is returned; the poller reads the rest
        // later.
        using var document = JsonDocument.Parse(responseContent);
        if (!document.RootElement.TryGetProperty("name", out var nameElement) || string.IsNullOrWhiteSpace(nameElement.GetString()))
        {
            throw new InvalidOperationException("The video provider did not return an extension operation name.");
        }

        return nameElement.GetString()!;
    }

    /// <summary>
    /// Starts a generation on Vertex instead of the API-key endpoint. A token is resolved first and
    /// the output location is derived from the configured storage URI and the asset. A reference
    /// image is uploaded to storage and passed by its gs URI instead of being inlined.
    /// </summary>
    private async Task<string> StartGoogleVeoVertexGenerationAsync(string prompt, MediaAsset asset, GoogleVeoGenerationOptions options, bool useSilentPrompt)
    {
        var vertex = options.VertexExtension ?? throw new InvalidOperationException("Configure the Vertex cloud project and storage before generating with this video model.");
        var accessToken = await ResolveGoogleCloudAccessTokenAsync();
        var outputGcsUri = BuildGoogleVeoExtensionOutputGcsUri(vertex.StorageUri, asset);
        var instance = new Dictionary<string, object?>
        {
            ["prompt"] = useSilentPrompt ? BuildSilentGoogleVeoPrompt(prompt) : prompt.Trim()
        };
        if (options.ReferenceImage is not null)
        {
            // The upload completes before the request is built, since the request refers to the
            // image only by its storage URI.
            var inputUri = BuildGoogleVeoVertexImageInputGcsUri(vertex.StorageUri, asset, options.ReferenceImage.Path);
            await UploadGoogleCloudStorageObjectAsync(inputUri, options.ReferenceImage.Path, options.ReferenceImage.MimeType, accessToken);
            instance["image"] = new
            {
                gcsUri = inputUri,
                mimeType = options.ReferenceImage.MimeType
            };
            // The local path of the reference image is recorded on the asset.
            asset.Metadata[GoogleVeoReferenceImagePathMetadataKey] = options.ReferenceImage.Path;
        }

        var requestBody = new
        {
            instances = new[] { instance },
            parameters = new
            {
                storageUri = outputGcsUri,
                aspectRatio = options.AspectRatio,
                durationSeconds = options.DurationSeconds,
                resolution = options.Resolution,
                sampleCount = 1
            }
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, BuildGoogleVeoVertexModelUrl(vertex, ToGoogleVeoVertexModelId(options.Model), "predictLongRunning"));
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
        request.Content = new StringContent(JsonSerializer.Serialize(requestBody, GoogleVeoJsonOptions), System.Text.Encoding.UTF8, "application/json");
        using var response = await GoogleAiHttpClient.SendAsync(request);
        var responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException("Video provider request failed: " + ExtractGoogleAiError(responseContent, response.ReasonPhrase));
        }

        using var document = JsonDocument.Parse(responseContent);
        if (!document.RootElement.TryGetProperty("name", out var nameElement) || string.IsNullOrWhiteSpace(nameElement.GetString()))
        {
            throw new InvalidOperationException("The video provider did not return an operation name.");
        }

        // The output URI is stored only after the provider accepted the request and returned a
        // name.
        asset.Metadata["rentator.googleVeo.outputGcsUri"] = outputGcsUri;
        return nameElement.GetString()!;
    }

    /// <summary>
    /// Runs one video job for a placeholder asset: under a portal credit reservation it starts the
    /// provider request (or, given existingOperationName, polls that operation again), waits for
    /// it and downloads the clip, then fits the clip to the requested canvas and imports it over
    /// the placeholder. Failures are recorded on the asset, never thrown.
    /// </summary>
    private async Task GenerateGoogleVeoVideoInBackgroundAsync(
        MediaAsset asset,
        string prompt,
        GoogleVeoGenerationOptions options,
        string? existingOperationName = null,
        bool useSilentPrompt = false)
    {
        // Both paths start empty, so an unset path stays empty for the cleanup in finally
        // whichever stage fails.
        var tempPath = "";
        var normalizedPath = "";
        try
        {
            // The previous error and filter reason are cleared first. The asset then shows only
            // this run's outcome, and the silent-retry check sees only a reason set during this
            // run.
            asset.Metadata.Remove(GoogleVeoErrorMetadataKey);
            asset.Metadata.Remove(GoogleVeoFilterReasonMetadataKey);
            SetGoogleVeoAssetStatus(asset, "generating", $"Generating {asset.Name} with the video provider.");
            // One reservation covers the whole job, including the one-time silent retry below, so
            // a job that ends without a video is not charged.
            tempPath = await RunPortalBilledOperationAsync(
                CreateCreditReservationRequest(
                    options.ProviderId,
                    options.ReferenceVideo is null ? "video" : "video-extension",
                    options.Model,
                    "second",
                    options.DurationSeconds,
                    Width: options.Width,
                    Height: options.Height,
                    Count: 1,
                    InputSizeUnits: prompt.Length,
                    Description: $"Video generation: {asset.Name}",
                    Metadata: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["assetId"] = asset.Id,
                        ["scope"] = options.IsGlobalMedia ? "global" : "project",
                        ["resolution"] = options.Resolution,
                        ["aspectRatio"] = options.AspectRatio,
                        ["transport"] = options.Transport
                    }),
                () => RequestVideoAsync());

            // Reached only once a clip is on disk; the portal billing wrapper returned the path
            // from RequestVideoAsync.
            SetGoogleVeoAssetStatus(asset, "downloading", $"Importing {asset.Name}.");
            // The clip is fitted to the canvas before relinking, so the media library receives the
            // final file.
            normalizedPath = await NormalizeGoogleVeoVideoToCanvasAsync(tempPath, asset, options);
            // Folder, tags and metadata are copied before Relink and restored after it. For
            // metadata, only keys under the rentator.googleVeo. prefix are written back, so any
            // other key keeps whatever value Relink leaves.
            var metadataSnapshot = new Dictionary<string, string>(asset.Metadata, StringComparer.OrdinalIgnoreCase);
            var folderSnapshot = asset.Folder;
            var tagsSnapshot = asset.Tags.ToList();
            if (!_mediaLibrary.Relink(asset, normalizedPath, options.MediaRoot))
            {
                throw new IOException("The generated video file could not be imported into the media folder.");
            }

            asset.Folder = folderSnapshot;
            // The saved tags plus the three AI tags, with duplicates dropped and sorted, both
            // case-insensitively. For example, [Beach, video] becomes [ai-generated, ai-video,
            // Beach, video].
            asset.Tags = tagsSnapshot.Concat(["video", "ai-generated", "ai-video"]).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var item in metadataSnapshot.Where(item => item.Key.StartsWith("rentator.googleVeo.", StringComparison.OrdinalIgnoreCase)))
            {
                asset.Metadata[item.Key] = item.Value;
            }

            // Status, completion time and the error removal come after the restore loop, so a
            // copied-back value cannot replace them.
            asset.Metadata[GoogleVeoStatusMetadataKey] = "ready";
            asset.Metadata["rentator.googleVeo.completedAt"] = DateTimeOffset.UtcNow.ToString("O");
            asset.Metadata.Remove(GoogleVeoErrorMetadataKey);
            MediaLibraryService.EnsureVideoFilmstrip(options.MediaRoot, asset);
            // Global media is persisted through preferences; project media is rechecked through
            // DiagnoseProject instead.
            if (options.IsGlobalMedia)
            {
                _preferencesService.SavePreferencesAsync(Preferences);
            }
            else
            {
                DiagnoseProject();
            }

            RefreshCollections();
            RaiseMediaAssetCommandStateChanged();
            StatusMessage = $"{asset.Name} is ready.";
        }
        catch (Exception exception) when (
            exception is DesktopPortalAuthException or HttpRequestException or IOException or JsonException or InvalidOperationException or TaskCanceledException or TimeoutException)
        {
            // Only the listed exception types are caught here. Their compacted message is stored
            // under the error key and repeated in the failed status.
            var message = CompactMediaGenerationError(exception.Message);
            asset.Metadata[GoogleVeoErrorMetadataKey] = message;
            SetGoogleVeoAssetStatus(asset, "failed", $"Video generation failed for {asset.Name}: {message}");
        }
        finally
        {
            // Temp files are removed whether the job succeeded or failed.
            DeleteTemporaryFile(tempPath);
            // Canvas normalization returns its input when it cannot run; that file is deleted once.
            if (!string.Equals(tempPath, normalizedPath, StringComparison.OrdinalIgnoreCase))
            {
                DeleteTemporaryFile(normalizedPath);
            }
        }

        // Wraps one request with a single silent retry. The retry happens only when the first try
        // was not already silent, the asset has no retry flag, and the filter reason stored by
        // polling mentions audio. Any other InvalidOperationException propagates unchanged.
        async Task<string> RequestVideoAsync()
        {
            try
            {
                return await RequestOnceAsync(useSilentPrompt, existingOperationName);
            }
            catch (InvalidOperationException) when (
                !useSilentPrompt
                && !asset.Metadata.ContainsKey(GoogleVeoAudioRetryMetadataKey)
                && asset.Metadata.TryGetValue(GoogleVeoFilterReasonMetadataKey, out var filterReason)
                && filterReason.Contains("audio", StringComparison.OrdinalIgnoreCase))
            {
                // A clip rejected for its generated audio is asked for once more as a silent clip;
                // the flag keeps a later retry of the same asset from looping.
                asset.Metadata[GoogleVeoAudioRetryMetadataKey] = "true";
                asset.Metadata.Remove(GoogleVeoFilterReasonMetadataKey);
                // The old operation name is dropped so the retry starts a new operation instead of
                // polling the rejected one again.
                asset.Metadata.Remove(GoogleVeoOperationMetadataKey);
                SetGoogleVeoAssetStatus(asset, "generating", $"Retrying {asset.Name} as a silent clip.");
                return await RequestOnceAsync(true, null);
            }
        }

        // Runs one attempt on the transport chosen by the options and returns the local path of
        // the downloaded clip. On the polled transports, a non-blank operationName resumes that
        // operation instead of starting a new one. A newly started operation is saved on the asset
        // right away, so a timed-out job can be retried against it.
        async Task<string> RequestOnceAsync(bool silent, string? operationName)
        {
            string videoUri;
            if (options.ReferenceVideo is not null)
            {
                // Extension always runs on Vertex: the prepared source goes to cloud storage first.
                var vertex = options.VertexExtension ?? throw new InvalidOperationException("Configure video extension cloud project and storage before extending a video.");
                // The prepared reference copy is deleted in finally whether the upload and start
                // succeed or throw.
                if (string.IsNullOrWhiteSpace(operationName))
                {
                    var preparedPath = await PrepareGoogleVeoExtensionReferenceVideoAsync(options.ReferenceVideo.Path, asset, options);
                    try
                    {
                        var accessToken = await ResolveGoogleCloudAccessTokenAsync();
                        var inputUri = BuildGoogleVeoExtensionInputGcsUri(vertex.StorageUri, asset);
                        await UploadGoogleCloudStorageObjectAsync(inputUri, preparedPath, options.ReferenceVideo.MimeType, accessToken);
                        operationName = await StartGoogleVeoVideoExtensionAsync(prompt, options, inputUri, BuildGoogleVeoExtensionOutputGcsUri(vertex.StorageUri, asset), accessToken, silent);
                    }
                    finally
                    {
                        DeleteTemporaryFile(preparedPath);
                    }

                    asset.Metadata[GoogleVeoOperationMetadataKey] = operationName;
                }

                videoUri = await PollGoogleVeoVideoExtensionUriAsync(operationName, asset, options);
            }
            else if (options.Transport.Equals("vertex-veo", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(operationName))
                {
                    operationName = await StartGoogleVeoVertexGenerationAsync(prompt, asset, options, silent);
                    asset.Metadata[GoogleVeoOperationMetadataKey] = operationName;
                }

                // Vertex generation is polled with the same poller as extension.
                videoUri = await PollGoogleVeoVideoExtensionUriAsync(operationName, asset, options);
            }
            else if (options.Transport.Equals("gemini-interactions", StringComparison.OrdinalIgnoreCase))
            {
                // The interactions endpoint answers with the finished clip, so there is no
                // operation to record or poll.
                return await GenerateGeminiOmniVideoAsync(prompt, asset, options, silent);
            }
            else
            {
                if (string.IsNullOrWhiteSpace(operationName))
                {
                    operationName = await StartGoogleVeoVideoGenerationAsync(prompt, options, silent);
                    asset.Metadata[GoogleVeoOperationMetadataKey] = operationName;
                }

                videoUri = await PollGoogleVeoVideoUriAsync(operationName, asset, options);
            }

            SetGoogleVeoAssetStatus(asset, "downloading", $"Downloading {asset.Name}.");
            // All polled transports write the same per-asset file name. The interactions branch
            // adds "-omni" and returns before this point.
            var targetPath = Path.Combine(Path.GetTempPath(), "RentatorVeo", BuildSafeFileName(asset.Name) + "-" + asset.Id + ".mp4");
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            await DownloadGoogleVeoResultVideoAsync(videoUri, options, targetPath);
            return targetPath;
        }
    }

    private void SetGoogleVeoAssetStatus(MediaAsset asset, string status, string message)
    {
        SetGeneratedMediaAssetStatus(asset, GoogleVeoStatusMetadataKey, status, message);
    }

    /// <summary>
    /// Asks for a picture-only clip: the editor lays its own narration and music over generated
    /// video, and generated speech or music is also what the provider's audio filter rejects.
    /// </summary>
    private static string BuildSilentGoogleVeoPrompt(string prompt)
    {
        var trimmed = prompt.Trim();
        // A period is added only when the prompt doesn't already end in ., ! or ?. "A calm beach"
        // becomes "A calm beach. Silent video: …" and "Waves!" becomes "Waves! Silent video: …".
        // An empty prompt is not indexed, because of the short-circuit, and the final Trim leaves
        // the instruction alone.
        var separator = trimmed.Length == 0 || ".!?".Contains(trimmed[^1]) ? " " : ". ";
        return (trimmed + separator + "Silent video: no dialogue, no narration, no music and no sound effects.").Trim();
    }

    /// <summary>
    /// Longer clips take longer to render: the wait is 8 minutes plus one minute per requested
    /// second, so a 4 s clip may take 12 minutes and an 8 s clip 16.
    /// </summary>
    private static TimeSpan GoogleVeoPollTimeoutForDuration(int durationSeconds)
    {
        // Negative durations count as zero, so the wait is never under 8 minutes.
        return TimeSpan.FromMinutes(8 + Math.Max(0, durationSeconds));
    }

    /// <summary>
    /// Reads the message out of an error body. The whole response ({"error":{"message":…}}), the
    /// bare error object ({"message":…}) and OAuth errors ({"error":"…","error_description":…})
    /// are understood. A body that is not JSON, or has no message, gives the fallback, and with no
    /// fallback the compacted body.
    /// </summary>
    private static string ExtractGoogleAiError(string content, string? fallback)
    {
        // The fallback is worked out first: the trimmed reason phrase, or the compacted body when
        // the phrase is blank.
        var fallbackText = string.IsNullOrWhiteSpace(fallback) ? CompactMessage(content) : fallback.Trim();
        if (string.IsNullOrWhiteSpace(content))
        {
            return fallbackText;
        }

        try
        {
            using var document = JsonDocument.Parse(content);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return fallbackText;
            }

            if (root.TryGetProperty("error", out var error))
            {
                // OAuth form: a non-blank error_description is preferred, otherwise the error
                // string itself.
                if (error.ValueKind == JsonValueKind.String)
                {
                    return root.TryGetProperty("error_description", out var description)
                           && description.ValueKind == JsonValueKind.String
                           && !string.IsNullOrWhiteSpace(description.GetString())
                        ? description.GetString()!.Trim()
                        : error.GetString() ?? fallbackText;
                }

                if (error.ValueKind == JsonValueKind.Object)
                {
                    // For {"error":{…}} the message lookup moves into the nested object. An error
                    // of any other kind leaves root in place, so a top-level message is still
                    // found.
                    root = error;
                }
            }

            return root.TryGetProperty("message", out var message)
                   && message.ValueKind == JsonValueKind.String
                   && !string.IsNullOrWhiteSpace(message.GetString())
                ? message.GetString()!.Trim()
                : fallbackText;
        }
        catch (JsonException)
        {
            // A body that isn't JSON, such as an HTML error page, gives the fallback instead of
            // throwing.
            return fallbackText;
        }
    }

    /// <summary>
    /// Collects the content-filter reasons of a finished operation from every
    /// "raiMediaFilteredReasons" list in it, wherever the provider nests it. With a filtered count
    /// but no reasons a generic sentence is returned; with neither, null.
    /// </summary>
    private static string? FindGoogleVeoFilteredReason(JsonElement element)
    {
        var reasons = new List<string>();
        var filteredCount = 0;
        Collect(element);
        if (reasons.Count > 0)
        {
            // Duplicates are dropped by ordinal comparison and the rest joined with spaces in the
            // order found; ["A","B","A"] gives "A B".
            return string.Join(" ", reasons.Distinct(StringComparer.Ordinal));
        }

        // Counts are summed over every object that has one: two nested counts of 1 report 2
        // blocked videos.
        return filteredCount > 0
            ? $"The provider's content filter blocked {filteredCount} generated video(s)."
            : null;

        void Collect(JsonElement current)
        {
            if (current.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in current.EnumerateObject())
                {
                    // A reasons list or a count is consumed without being searched further; every
                    // other property value is descended into. A count that doesn't fit an Int32
                    // falls to the else branch, where a number adds nothing.
                    if (property.NameEquals("raiMediaFilteredReasons") && property.Value.ValueKind == JsonValueKind.Array)
                    {
                        reasons.AddRange(property.Value.EnumerateArray()
                            .Where(item => item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                            .Select(item => item.GetString()!.Trim()));
                    }
                    else if (property.NameEquals("raiMediaFilteredCount") && property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetInt32(out var count))
                    {
                        filteredCount += count;
                    }
                    else
                    {
                        Collect(property.Value);
                    }
                }
            }
            else if (current.ValueKind == JsonValueKind.Array)
            {
                foreach (var child in current.EnumerateArray())
                {
                    Collect(child);
                }
            }
        }
    }
}
