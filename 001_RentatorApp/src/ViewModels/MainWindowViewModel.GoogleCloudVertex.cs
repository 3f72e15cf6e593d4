/*
 * Extends a video through the cloud video model's long-running operations, and handles the local
 * and cloud-storage steps around that call. A source clip is first re-encoded with FFmpeg to the
 * provider frame size, with its length checked through ffprobe when ffprobe is available. The
 * job's operation is then polled until it yields a result URI, and that URI is downloaded either
 * from Cloud Storage or through the API-key download path. Project, location, bucket prefix and
 * credentials come from environment settings, the portal credential cache, a service-account JSON
 * file or the CLI, in that order of preference. Service-account tokens are minted from a signed
 * JWT and cached in one slot guarded by a shared gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
        /// <summary>
        /// Polls the operation started elsewhere until it reports done, then returns the first
        /// result URI found. Each pass waits, fetches a fresh or cached token, and posts the
        /// operation name to the model's fetchPredictOperation method. Errors, content filtering
        /// and a done operation with no URI all end in exceptions. The loop ends only by returning
        /// or throwing.
        /// </summary>
        private async Task<string> PollGoogleVeoVideoExtensionUriAsync(string operationName, MediaAsset asset, GoogleVeoGenerationOptions options)
        {
            // Extension options must already be resolved on the options object; polling cannot
            // build a regional URL without them.
            var extension = options.VertexExtension
                ?? throw new InvalidOperationException("Configure video extension cloud project and storage before extending a video.");
            // The same Vertex model id used to start the job must be used here, because the
            // polling URL is scoped to that model.
            var vertexModel = ToGoogleVeoVertexModelId(options.Model);
            var startedAt = DateTimeOffset.UtcNow;
            // The overall wait limit is derived from the requested clip length by
            // GoogleVeoPollTimeoutForDuration, so longer clips may be given longer limits.
            var timeout = GoogleVeoPollTimeoutForDuration(options.DurationSeconds);
            // Starting at the start time makes the first pass publish a status immediately.
            var nextStatusUpdate = startedAt;
            var attempt = 1;
            while (true)
            {
                // The timeout is checked before each wait, so the real total time can exceed the
                // limit by up to one delay plus one request.
                var elapsed = DateTimeOffset.UtcNow - startedAt;
                if (elapsed >= timeout)
                {
                    // Elapsed and limit are stored as whole invariant-culture seconds on the asset
                    // before the throw, so the failure still carries how long the wait lasted.
                    asset.Metadata[GoogleVeoElapsedSecondsMetadataKey] = Math.Round(elapsed.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    asset.Metadata[GoogleVeoTimeoutSecondsMetadataKey] = Math.Round(timeout.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    throw new TaskCanceledException($"The video provider did not finish within {FormatDuration(timeout)}. You can retry to check the same operation again.");
                }

                // Status text is refreshed at most every 30 seconds, while polling itself runs
                // every 3 to 6 seconds.
                if (DateTimeOffset.UtcNow >= nextStatusUpdate)
                {
                    asset.Metadata[GoogleVeoElapsedSecondsMetadataKey] = Math.Round(elapsed.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    asset.Metadata[GoogleVeoTimeoutSecondsMetadataKey] = Math.Round(timeout.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    SetGoogleVeoAssetStatus(asset, "generating", $"Still extending {asset.Name} ({FormatDuration(elapsed)} elapsed, timeout {FormatDuration(timeout)}).");
                    nextStatusUpdate = DateTimeOffset.UtcNow.AddSeconds(30);
                }

                // The first five passes wait 3 seconds each; from the sixth pass on, each waits 6
                // seconds. For example, the sixth request is sent after about 21 seconds.
                await Task.Delay(TimeSpan.FromSeconds(attempt < 6 ? 3 : 6));
                // The token is resolved on every pass, so a long wait can move onto a refreshed
                // token when the cached one nears expiry.
                var accessToken = await ResolveGoogleCloudAccessTokenAsync();
                var request = new { operationName };
                using var httpRequest = new HttpRequestMessage(
                    HttpMethod.Post,
                    BuildGoogleVeoVertexModelUrl(extension, vertexModel, "fetchPredictOperation"));
                httpRequest.Headers.TryAddWithoutValidation("Authorization", $"Bearer {accessToken}");
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(request, GoogleVeoJsonOptions), Encoding.UTF8, "application/json");
                using var response = await GoogleAiHttpClient.SendAsync(httpRequest);
                var responseText = await response.Content.ReadAsStringAsync();
                // A non-success HTTP status stops polling at once; there is no retry for transient
                // failures.
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException($"Video provider extension polling failed: {ExtractGoogleAiError(responseText, response.ReasonPhrase)}");
                }

                using var document = JsonDocument.Parse(responseText);
                var root = document.RootElement;
                // An operation can fail while the HTTP call succeeds, so an "error" member in the
                // body is treated as a failure too.
                if (root.TryGetProperty("error", out var error))
                {
                    throw new InvalidOperationException(ExtractGoogleAiError(error.GetRawText(), "Operation failed."));
                }

                // A missing "done" member means the job is still running. GetBoolean throws if
                // "done" is present but not a JSON boolean.
                if (!root.TryGetProperty("done", out var doneElement) || !doneElement.GetBoolean())
                {
                    attempt += 1;
                    continue;
                }

                // A Cloud Storage URI is preferred; a generic "uri" is tried only when no "gcsUri"
                // value is found.
                var videoUri = FindFirstJsonStringProperty(root, "gcsUri");
                if (string.IsNullOrWhiteSpace(videoUri))
                {
                    videoUri = FindFirstJsonStringProperty(root, "uri");
                }

                if (!string.IsNullOrWhiteSpace(videoUri))
                {
                    return videoUri;
                }

                // A done operation without media is checked for a filter reason, which is kept in
                // asset metadata so the user can see why nothing was produced.
                var filteredReason = FindGoogleVeoFilteredReason(root);
                if (!string.IsNullOrWhiteSpace(filteredReason))
                {
                    asset.Metadata[GoogleVeoFilterReasonMetadataKey] = filteredReason;
                    throw new InvalidOperationException($"The video generation service did not create media for this request. {filteredReason}");
                }

                throw new InvalidOperationException("The video generation service completed without a downloadable video result.");
            }
        }

        private async Task DownloadGoogleVeoResultVideoAsync(string videoUri, GoogleVeoGenerationOptions options, string targetPath)
        {
            if (IsGoogleCloudStorageUri(videoUri))
            {
                var accessToken = await ResolveGoogleCloudAccessTokenAsync();
                await DownloadGoogleCloudStorageObjectAsync(videoUri, targetPath, accessToken);
                return;
            }

            await DownloadGoogleVeoVideoAsync(videoUri, options.ApiKey, targetPath);
        }

        /// <summary>
        /// Re-encodes the source clip into a temporary MP4 that fits the provider frame size, and
        /// returns that file's path for upload. FFmpeg is required. ffprobe is optional and is used
        /// only to enforce the 1 to 30 second length window.
        /// </summary>
        private async Task<string> PrepareGoogleVeoExtensionReferenceVideoAsync(string sourcePath, MediaAsset asset, GoogleVeoGenerationOptions options)
        {
            var ffmpegPath = ResolveFfmpegPathForGoogleVeo();
            if (string.IsNullOrWhiteSpace(ffmpegPath))
            {
                throw new InvalidOperationException("FFmpeg is required to prepare a video extension reference.");
            }

            var ffprobePath = ResolveFfprobePathForGoogleVeo();
            if (!string.IsNullOrWhiteSpace(ffprobePath))
            {
                var durationSeconds = await TryReadVideoDurationSecondsAsync(sourcePath, ffprobePath);
                // A null duration, from a failed or missing probe, matches neither bound, so the
                // clip passes and the length check is skipped.
                if (durationSeconds is < 1 or > 30)
                {
                    throw new InvalidOperationException("The video reference must be between 1 and 30 seconds long.");
                }
            }

            var (width, height) = ResolveGoogleVeoProviderFrameSize(options.AspectRatio, options.Resolution);
            // All prepared references share one temp folder. Name and asset id go into each file
            // name so assets with the same name do not collide, and -y lets a rerun overwrite that
            // asset's earlier file.
            var referenceDirectory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RentatorVeoReference");
            System.IO.Directory.CreateDirectory(referenceDirectory);
            var targetPath = System.IO.Path.Combine(referenceDirectory, $"{BuildSafeFileName(asset.Name)}-{asset.Id}.reference.mp4");
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = ffmpegPath,
                RedirectStandardError = true,
                RedirectStandardOutput = false,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // ArgumentList passes each item as its own argument, so paths with spaces need no
            // quoting.
            foreach (var argument in new[]
            {
                "-y",
                "-i",
                sourcePath,
                "-vf",
                // Preserve the selected shot and resize to the provider-supported frame size.
                $"scale={width}:{height}:force_original_aspect_ratio=increase,crop={width}:{height},fps=24",
                "-an",
                "-c:v",
                "libx264",
                "-pix_fmt",
                "yuv420p",
                "-movflags",
                "+faststart",
                targetPath
            })
            {
                startInfo.ArgumentList.Add(argument);
            }

            using var process = System.Diagnostics.Process.Start(startInfo) ?? throw new InvalidOperationException("Unable to start FFmpeg for video extension preparation.");
            // Reading stderr starts before the wait, because FFmpeg writes progress there and
            // could block on a full pipe if nothing drained it.
            var stderrTask = process.StandardError.ReadToEndAsync();
            // On the 3-minute limit the whole process tree is killed and the cancellation is
            // rethrown to the caller.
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

            var stderr = await stderrTask;
            // Both the exit code and the file are checked, so a run that exits cleanly but writes
            // nothing still fails.
            if (process.ExitCode != 0 || !System.IO.File.Exists(targetPath))
            {
                throw new InvalidOperationException($"Video reference preparation failed: {CompactMessage(stderr)}");
            }

            // The prepared size and frame rate are stored on the asset, matching the scale and fps
            // filter values used above.
            asset.Metadata["rentator.googleVeo.referencePreparedWidth"] = width.ToString(System.Globalization.CultureInfo.InvariantCulture);
            asset.Metadata["rentator.googleVeo.referencePreparedHeight"] = height.ToString(System.Globalization.CultureInfo.InvariantCulture);
            asset.Metadata["rentator.googleVeo.referencePreparedFps"] = "24";
            return targetPath;
        }

        /// <summary>
        /// Returns the container duration in seconds, or null when ffprobe cannot start, runs past
        /// 10 seconds, exits non-zero or prints text that is not a number.
        /// </summary>
        private static async Task<double?> TryReadVideoDurationSecondsAsync(string sourcePath, string ffprobePath)
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = ffprobePath,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // These options print only the bare duration value, such as "12.480000", with no key
            // or section wrapper, so the output can be parsed directly.
            foreach (var argument in new[]
            {
                "-v",
                "error",
                "-show_entries",
                "format=duration",
                "-of",
                "default=noprint_wrappers=1:nokey=1",
                sourcePath,
            })
            {
                startInfo.ArgumentList.Add(argument);
            }

            using var process = System.Diagnostics.Process.Start(startInfo);
            if (process == null)
            {
                return null;
            }

            // Both pipes are read at the same time so neither can fill and stall the child
            // process.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                return null;
            }

            // Stderr is awaited only to drain it; its text is discarded.
            _ = await stderrTask;
            var stdout = (await stdoutTask).Trim();
            // Parsing uses the invariant culture, because ffprobe always writes a period as the
            // decimal separator.
            return process.ExitCode == 0
                && double.TryParse(stdout, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var durationSeconds)
                    ? durationSeconds
                    : null;
        }

        /// <summary>
        /// Only "1080p" after NormalizeGoogleVeoResolution gives 1920x1080; every other value gives
        /// 1280x720. "9:16" swaps the pair, so ("9:16", "1080p") gives (1080, 1920), while any
        /// other aspect ratio stays landscape.
        /// </summary>
        private static (int Width, int Height) ResolveGoogleVeoProviderFrameSize(string aspectRatio, string resolution)
        {
            var portrait = aspectRatio.Equals("9:16", StringComparison.OrdinalIgnoreCase);
            var normalizedResolution = NormalizeGoogleVeoResolution(resolution);
            var width = normalizedResolution.Equals("1080p", StringComparison.OrdinalIgnoreCase) ? 1920 : 1280;
            var height = normalizedResolution.Equals("1080p", StringComparison.OrdinalIgnoreCase) ? 1080 : 720;
            return portrait ? (height, width) : (width, height);
        }

        /// <summary>
        /// ffprobe is looked for only in the folder of the resolved FFmpeg executable. An empty
        /// string means not found and is never null.
        /// </summary>
        private string ResolveFfprobePathForGoogleVeo()
        {
            var ffmpegPath = ResolveFfmpegPathForGoogleVeo();
            if (string.IsNullOrWhiteSpace(ffmpegPath))
            {
                return "";
            }

            var executableName = OperatingSystem.IsWindows() ? "ffprobe.exe" : "ffprobe";
            var candidate = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(ffmpegPath) ?? "", executableName);
            return System.IO.File.Exists(candidate) ? candidate : "";
        }

        /// <summary>
        /// Builds the project, location and bucket prefix for extension calls. Each setting is
        /// looked up under the listed environment names, passed in order to
        /// ResolveEnvironmentSetting.
        /// </summary>
        private GoogleVeoVertexExtensionOptions ResolveGoogleVeoVertexExtensionOptions()
        {
            var serviceAccountProjectId = ResolveGoogleCloudServiceAccountProjectId();
            var projectId = ResolveEnvironmentSetting(
                "RENTATOR_VIDEO_EXTENSION_PROJECT_ID",
                "RENTATOR_GOOGLE_CLOUD_PROJECT",
                "RENTATOR_VERTEX_PROJECT_ID",
                "GOOGLE_CLOUD_PROJECT",
                "GCLOUD_PROJECT");
            if (string.IsNullOrWhiteSpace(projectId))
            {
                // With no project setting, the project_id from the service-account credential is
                // used instead.
                projectId = serviceAccountProjectId;
            }

            if (string.IsNullOrWhiteSpace(projectId))
            {
                throw new InvalidOperationException("Configure a video extension cloud project before extending a video.");
            }

            var storageUri = ResolveEnvironmentSetting(
                "RENTATOR_VIDEO_EXTENSION_STORAGE_URI",
                "RENTATOR_GOOGLE_VEO_STORAGE_URI",
                "RENTATOR_VERTEX_OUTPUT_GCS_URI",
                "GOOGLE_CLOUD_STORAGE_URI");
            if (string.IsNullOrWhiteSpace(storageUri))
            {
                storageUri = "gs://rentator-prod-" + projectId.Trim() + "-media/rentator/video-extension/";
            }

            if (string.IsNullOrWhiteSpace(storageUri) || !IsGoogleCloudStorageUri(storageUri))
            {
                throw new InvalidOperationException("Configure a video extension storage URI in gs://bucket/prefix format before extending a video.");
            }

            var location = ResolveEnvironmentSetting(
                "RENTATOR_VIDEO_EXTENSION_LOCATION",
                "RENTATOR_GOOGLE_CLOUD_LOCATION",
                "RENTATOR_VERTEX_LOCATION",
                "GOOGLE_CLOUD_LOCATION");

            // Location falls back to us-central1. The prefix gets a trailing slash so later
            // segment joins produce valid object paths.
            return new GoogleVeoVertexExtensionOptions(
                projectId,
                string.IsNullOrWhiteSpace(location) ? "us-central1" : location.Trim(),
                EnsureTrailingSlash(storageUri.Trim()));
        }

        /// <summary>
        /// Matching trims the id and ignores case, and maps each preview model id to its Vertex
        /// release id. Any unknown id falls back to the lite model.
        /// </summary>
        private static string ToGoogleVeoVertexModelId(string modelId)
        {
            return modelId.Trim().ToLowerInvariant() switch
            {
                "veo-3.1-lite-generate-preview" => "veo-3.1-lite-generate-001",
                "veo-3.1-fast-generate-preview" => "veo-3.1-fast-generate-001",
                "veo-3.1-generate-preview" => "veo-3.1-generate-001",
                _ => "veo-3.1-lite-generate-001",
            };
        }

        /// <summary>
        /// The "global" location uses the host with no region prefix, while every other location is
        /// put in front of the host name. Each path part is escaped so odd characters cannot change
        /// the route.
        /// </summary>
        private static string BuildGoogleVeoVertexModelUrl(GoogleVeoVertexExtensionOptions extension, string modelId, string method)
        {
            var host = extension.Location.Equals("global", StringComparison.OrdinalIgnoreCase)
                ? "aiplatform.googleapis.com"
                : $"{extension.Location}-aiplatform.googleapis.com";
            return $"https://{host}/v1/projects/{Uri.EscapeDataString(extension.ProjectId)}/locations/{Uri.EscapeDataString(extension.Location)}/publishers/google/models/{Uri.EscapeDataString(modelId)}:{method}";
        }

        /// <summary>
        /// The object name is a UTC timestamp to the second, then the asset id, then a safe asset
        /// name, all under an inputs folder.
        /// </summary>
        private static string BuildGoogleVeoExtensionInputGcsUri(string storageUri, MediaAsset asset)
        {
            var fileName = $"{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{asset.Id}-{BuildSafeFileName(asset.Name)}.mp4";
            return CombineGoogleCloudStorageUri(storageUri, "inputs", fileName);
        }

        /// <summary>
        /// Works like the video input name, but keeps the image's own file extension, which may be
        /// empty.
        /// </summary>
        private static string BuildGoogleVeoVertexImageInputGcsUri(string storageUri, MediaAsset asset, string imagePath)
        {
            var extension = System.IO.Path.GetExtension(imagePath);
            var fileName = $"{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{asset.Id}-{BuildSafeFileName(asset.Name)}{extension}";
            return CombineGoogleCloudStorageUri(storageUri, "inputs", fileName);
        }

        /// <summary>
        /// Every asset gets its own output prefix ending in a slash, so the result location is a
        /// folder-like path, not a single object.
        /// </summary>
        private static string BuildGoogleVeoExtensionOutputGcsUri(string storageUri, MediaAsset asset)
        {
            return EnsureTrailingSlash(CombineGoogleCloudStorageUri(storageUri, "outputs", asset.Id));
        }

        private static string CombineGoogleCloudStorageUri(string root, params string[] segments)
        {
            var normalizedRoot = EnsureTrailingSlash(root.Trim());
            var cleanSegments = string.Join("/", segments
                .Select(segment => segment.Trim().Trim('/'))
                .Where(segment => !string.IsNullOrWhiteSpace(segment)));
            return string.IsNullOrWhiteSpace(cleanSegments) ? normalizedRoot : normalizedRoot + cleanSegments;
        }

        private static string EnsureTrailingSlash(string value)
        {
            return value.EndsWith("/", StringComparison.Ordinal) ? value : value + "/";
        }

        private static bool IsGoogleCloudStorageUri(string value)
        {
            return value.Trim().StartsWith("gs://", StringComparison.OrdinalIgnoreCase);
        }

        private static (string Bucket, string ObjectName) ParseGoogleCloudStorageUri(string gcsUri)
        {
            var value = gcsUri.Trim();
            if (!IsGoogleCloudStorageUri(value))
            {
                throw new InvalidOperationException("Expected a gs:// storage URI.");
            }

            var withoutScheme = value["gs://".Length..];
            var separatorIndex = withoutScheme.IndexOf('/');
            var bucket = separatorIndex < 0 ? withoutScheme : withoutScheme[..separatorIndex];
            var objectName = separatorIndex < 0 ? "" : withoutScheme[(separatorIndex + 1)..];
            if (string.IsNullOrWhiteSpace(bucket) || string.IsNullOrWhiteSpace(objectName))
            {
                throw new InvalidOperationException("Expected a gs://bucket/object storage URI.");
            }

            return (bucket, objectName);
        }

        /// <summary>
        /// Sends the whole file in one simple media upload. The object name is escaped as a query
        /// value, so its slashes travel encoded and the object keeps its folder-style name.
        /// </summary>
        private static async Task UploadGoogleCloudStorageObjectAsync(string gcsUri, string sourcePath, string contentType, string accessToken)
        {
            var (bucket, objectName) = ParseGoogleCloudStorageUri(gcsUri);
            var uploadUrl = $"https://storage.googleapis.com/upload/storage/v1/b/{Uri.EscapeDataString(bucket)}/o?uploadType=media&name={Uri.EscapeDataString(objectName)}";
            await using var source = System.IO.File.OpenRead(sourcePath);
            using var request = new HttpRequestMessage(HttpMethod.Post, uploadUrl);
            request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {accessToken}");
            request.Content = new StreamContent(source);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            using var response = await GoogleAiHttpClient.SendAsync(request);
            var responseText = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Video extension upload failed: {ExtractGoogleAiError(responseText, response.ReasonPhrase)}");
            }
        }

        /// <summary>
        /// Reads only the headers first and then streams the body into the file, so a large video
        /// is never held fully in memory. The target file is created or overwritten only after a
        /// success status.
        /// </summary>
        private static async Task DownloadGoogleCloudStorageObjectAsync(string gcsUri, string targetPath, string accessToken)
        {
            var (bucket, objectName) = ParseGoogleCloudStorageUri(gcsUri);
            var mediaUrl = $"https://storage.googleapis.com/storage/v1/b/{Uri.EscapeDataString(bucket)}/o/{Uri.EscapeDataString(objectName)}?alt=media";
            using var request = new HttpRequestMessage(HttpMethod.Get, mediaUrl);
            request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {accessToken}");
            using var response = await GoogleAiHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
            {
                var responseText = await response.Content.ReadAsStringAsync();
                throw new HttpRequestException($"Video extension download failed: {ExtractGoogleAiError(responseText, response.ReasonPhrase)}");
            }

            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = System.IO.File.Create(targetPath);
            await source.CopyToAsync(target);
        }

        /// <summary>
        /// Token sources are tried in this order: an explicit token setting, then service-account
        /// JSON in the portal credential cache, then a service-account file on disk, then the CLI.
        /// The first one available wins.
        /// </summary>
        private async Task<string> ResolveGoogleCloudAccessTokenAsync()
        {
            var configuredToken = ResolveEnvironmentSetting(
                "RENTATOR_VIDEO_EXTENSION_ACCESS_TOKEN",
                "RENTATOR_GOOGLE_CLOUD_ACCESS_TOKEN",
                "GOOGLE_OAUTH_ACCESS_TOKEN",
                "GCLOUD_ACCESS_TOKEN");
            if (!string.IsNullOrWhiteSpace(configuredToken))
            {
                return configuredToken;
            }

            var secrets = _portalCredentialCache.GetSecrets("google-vertex");
            if (secrets.TryGetValue("serviceAccountJson", out var serviceAccountJson))
            {
                var portalCredential = TryReadGoogleCloudServiceAccountCredentialJson(serviceAccountJson);
                if (portalCredential != null)
                {
                    // Portal credentials share the token cache under a fixed key, not a file path.
                    return await RequestGoogleCloudServiceAccountAccessTokenAsync(portalCredential, "portal:google-vertex");
                }
            }

            var credentialPath = ResolveGoogleCloudServiceAccountCredentialPath();
            if (!string.IsNullOrWhiteSpace(credentialPath))
            {
                return await RequestGoogleCloudServiceAccountAccessTokenAsync(credentialPath);
            }

            return await ResolveGoogleCloudCliAccessTokenAsync();
        }

        /// <summary>
        /// Looks up the project id in the same portal-then-file order as token resolution. It
        /// returns an empty string, never null, when none is found.
        /// </summary>
        private string ResolveGoogleCloudServiceAccountProjectId()
        {
            var secrets = _portalCredentialCache.GetSecrets("google-vertex");
            if (secrets.TryGetValue("serviceAccountJson", out var serviceAccountJson)
                && TryReadGoogleCloudServiceAccountCredentialJson(serviceAccountJson) is { } portalCredential)
            {
                return portalCredential.ProjectId ?? "";
            }

            var credentialPath = ResolveGoogleCloudServiceAccountCredentialPath();
            if (string.IsNullOrWhiteSpace(credentialPath))
            {
                return "";
            }

            // Any failure while reading the file credential yields an empty project id here, not
            // an exception.
            try
            {
                return TryReadGoogleCloudServiceAccountCredential(credentialPath)?.ProjectId ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Checks a configured path first, but only if the file exists, then a fixed file name in
        /// the app's local secrets folder. Otherwise it takes the most recently written JSON file
        /// in that folder, and returns an empty string when nothing is found.
        /// </summary>
        private static string ResolveGoogleCloudServiceAccountCredentialPath()
        {
            var configuredPath = ResolveEnvironmentSetting(
                "RENTATOR_VIDEO_EXTENSION_CREDENTIALS_PATH",
                "RENTATOR_GOOGLE_CLOUD_CREDENTIALS_PATH",
                "GOOGLE_APPLICATION_CREDENTIALS");
            if (!string.IsNullOrWhiteSpace(configuredPath) && System.IO.File.Exists(configuredPath))
            {
                return configuredPath;
            }

            var secretsDirectory = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Rentator",
                DefaultEditorModule,
                "Secrets",
                "GoogleCloud");
            var preferredFile = System.IO.Path.Combine(
                secretsDirectory,
                "rentator-prod-vertex-media-PROJECT_ID.json");
            if (System.IO.File.Exists(preferredFile))
            {
                return preferredFile;
            }

            try
            {
                // Files are ordered by last write time and the last one is taken, so a newer key
                // file wins over an older one.
                return !System.IO.Directory.Exists(secretsDirectory)
                    ? ""
                    : System.IO.Directory.EnumerateFiles(secretsDirectory, "*.json", System.IO.SearchOption.TopDirectoryOnly)
                        .OrderBy(System.IO.File.GetLastWriteTimeUtc)
                        .LastOrDefault() ?? "";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return "";
            }
        }

        private static GoogleCloudServiceAccountCredential? TryReadGoogleCloudServiceAccountCredential(string path)
        {
            return string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)
                ? null
                : TryReadGoogleCloudServiceAccountCredentialJson(System.IO.File.ReadAllText(path));
        }

        /// <summary>
        /// A credential needs both client_email and private_key, or null is returned. A missing
        /// token_uri defaults to the standard OAuth token endpoint, and project_id may be null.
        /// Invalid JSON makes JsonDocument.Parse throw.
        /// </summary>
        private static GoogleCloudServiceAccountCredential? TryReadGoogleCloudServiceAccountCredentialJson(string json)
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var clientEmail = ReadJsonString(root, "client_email");
            var privateKey = ReadJsonString(root, "private_key");
            if (string.IsNullOrWhiteSpace(clientEmail) || string.IsNullOrWhiteSpace(privateKey))
            {
                return null;
            }

            var tokenUri = ReadJsonString(root, "token_uri");
            if (string.IsNullOrWhiteSpace(tokenUri))
            {
                tokenUri = "https://oauth2.googleapis.com/token";
            }

            return new GoogleCloudServiceAccountCredential(
                clientEmail,
                privateKey,
                tokenUri,
                ReadJsonString(root, "project_id"));
        }

        /// <summary>
        /// An unreadable or incomplete credential file becomes an exception here. The file path
        /// itself serves as the cache key.
        /// </summary>
        private static async Task<string> RequestGoogleCloudServiceAccountAccessTokenAsync(string credentialPath)
        {
            var credential = TryReadGoogleCloudServiceAccountCredential(credentialPath)
                ?? throw new InvalidOperationException("The configured video extension service account credential is invalid.");
            return await RequestGoogleCloudServiceAccountAccessTokenAsync(credential, credentialPath);
        }

        /// <summary>
        /// One semaphore serializes all token exchanges, and the cache holds a single token. Asking
        /// with a different key replaces it, so alternating keys forces a new exchange each time.
        /// </summary>
        private static async Task<string> RequestGoogleCloudServiceAccountAccessTokenAsync(
            GoogleCloudServiceAccountCredential credential,
            string cacheKey)
        {
            await GoogleCloudAccessTokenGate.WaitAsync();
            try
            {
                // A cached token is reused only while at least 5 more minutes remain before it
                // expires, so a request does not start with a token about to lapse.
                if (cacheKey.Equals(_cachedGoogleCloudCredentialPath, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(_cachedGoogleCloudAccessToken)
                    && _cachedGoogleCloudAccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(5))
                {
                    return _cachedGoogleCloudAccessToken;
                }

                var assertion = BuildGoogleCloudServiceAccountJwt(credential);
                using var content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "urn:ietf:params:oauth:grant-type:jwt-bearer",
                    ["assertion"] = assertion,
                });
                using var response = await GoogleAiHttpClient.PostAsync(credential.TokenUri, content);
                var responseText = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException($"Cloud credential exchange failed: {ExtractGoogleAiError(responseText, response.ReasonPhrase)}");
                }

                using var document = JsonDocument.Parse(responseText);
                var accessToken = ReadJsonString(document.RootElement, "access_token");
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    throw new InvalidOperationException("Cloud credential exchange did not return an access token.");
                }

                // The lifetime reported by the server is kept between 60 and 3600 seconds, and
                // 3600 is used when it is absent. For example, 7200 is stored as 3600 and 30 as
                // 60.
                var expiresIn = document.RootElement.TryGetProperty("expires_in", out var expiresInElement)
                    && expiresInElement.TryGetInt32(out var parsedExpiresIn)
                        ? Math.Clamp(parsedExpiresIn, 60, 3600)
                        : 3600;
                _cachedGoogleCloudCredentialPath = cacheKey;
                _cachedGoogleCloudAccessToken = accessToken;
                _cachedGoogleCloudAccessTokenExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(expiresIn);
                return accessToken;
            }
            finally
            {
                GoogleCloudAccessTokenGate.Release();
            }
        }

        /// <summary>
        /// Builds the signed JWT assertion for the JWT-bearer grant. Header and payload are
        /// base64url JSON joined by a period, and an RS256 signature is added. The token is
        /// audienced to the token URI, scoped to cloud-platform, and valid for 55 minutes from
        /// issue.
        /// </summary>
        private static string BuildGoogleCloudServiceAccountJwt(GoogleCloudServiceAccountCredential credential)
        {
            var now = DateTimeOffset.UtcNow;
            var header = JsonSerializer.Serialize(new { alg = "RS256", typ = "JWT" }, GoogleVeoJsonOptions);
            var payload = JsonSerializer.Serialize(new
            {
                iss = credential.ClientEmail,
                scope = "https://www.googleapis.com/auth/cloud-platform",
                aud = credential.TokenUri,
                exp = now.AddMinutes(55).ToUnixTimeSeconds(),
                iat = now.ToUnixTimeSeconds(),
            }, GoogleVeoJsonOptions);
            var signedInput = $"{Base64UrlEncode(Encoding.UTF8.GetBytes(header))}.{Base64UrlEncode(Encoding.UTF8.GetBytes(payload))}";
            using var rsa = System.Security.Cryptography.RSA.Create();
            // ImportFromPem needs the private key in PEM text form, as it appears in the
            // credential's private_key field.
            rsa.ImportFromPem(credential.PrivateKey);
            var signature = rsa.SignData(
                Encoding.ASCII.GetBytes(signedInput),
                System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            return signedInput + "." + Base64UrlEncode(signature);
        }

        /// <summary>
        /// Converts standard Base64 to the URL-safe form used by JWTs: padding is stripped, '+'
        /// becomes '-' and '/' becomes '_'. For example, bytes that encode as "+/8=" become "-_8".
        /// </summary>
        private static string Base64UrlEncode(byte[] value)
        {
            return Convert.ToBase64String(value)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }
}
