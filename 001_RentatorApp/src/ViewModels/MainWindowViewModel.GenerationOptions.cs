/*
 * Prepares provider requests and local media for the generation features. It assembles option
 * records for video, image, narration and music generation, either from the window's current
 * settings or from an asset's stored metadata, and resolves API keys, reference files and storage
 * roots along the way. Keys are looked up in a fixed order: the provider entry's own credential,
 * then its configured environment variable, then built-in variable names; a missing key throws.
 * Video settings are snapped to what the provider accepts: sizes are clamped, resolution is
 * reduced to 720p or 1080p, duration is picked from a list, and cost is estimated from these.
 * External processes run with redirected output and a timeout: the cloud CLI supplies an access
 * token, and ffmpeg, found through an environment variable or by walking up folders, crops clips
 * to the canvas or transcodes audio to MP3, reporting handled failures as a metadata status plus
 * the source path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Rentator.App.Infrastructure;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;
using Rentator.Rendering;
using SkiaSharp;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Asks the cloud CLI for an access token and returns its trimmed standard output. Failures
    /// surface as InvalidOperationException: a failed start, a 20 s timeout (after the process tree
    /// is killed), a non-zero exit or blank output, and the Win32Exception that Process.Start
    /// raises when the executable is not found. When stderr has text, it is appended to the
    /// credentials message through CompactMessage.
    /// </summary>
    private static async Task<string> ResolveGoogleCloudCliAccessTokenAsync()
    {
        // Without the shell, Windows looks only for an .exe when no extension is given, so the
        // .cmd wrapper is named in full; output redirection also requires UseShellExecute to be
        // off.
        var startInfo = new ProcessStartInfo
        {
            FileName = OperatingSystem.IsWindows() ? "gcloud.cmd" : "gcloud",
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList passes each entry as its own argument, so no quoting has to be built by
        // hand.
        startInfo.ArgumentList.Add("auth");
        startInfo.ArgumentList.Add("print-access-token");

        try
        {
            using Process? process = Process.Start(startInfo);
            if (process is null)
            {
                throw new InvalidOperationException("Unable to start the cloud CLI.");
            }

            // Both streams are drained before the wait begins, so a process that writes more than
            // the pipe buffer holds cannot stall on a full pipe while this method waits for it to
            // exit.
            Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync();
            Task<string> stderrTask = process.StandardError.ReadToEndAsync();
            // The token cancels only the wait, not the process, so the catch below kills the whole
            // process tree before reporting the timeout.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                throw new InvalidOperationException("The cloud CLI did not return credentials in time.");
            }

            string output = (await stdoutTask).Trim();
            string error = (await stderrTask).Trim();
            // Success needs both a zero exit code and non-blank output; the earlier Trim removes
            // any trailing newline from the token.
            if (process.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
            {
                return output;
            }

            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                ? "Configure video extension cloud credentials before extending a video."
                : $"Configure video extension cloud credentials before extending a video: {CompactMessage(error)}");
        }
        catch (Win32Exception)
        {
            throw new InvalidOperationException("Configure video extension cloud credentials before extending a video.");
        }
    }

    /// <summary>
    /// Re-encodes a generated clip so its frame matches the requested canvas exactly, and returns
    /// the new file's path. It returns the source path when ffmpeg is missing, fails or runs past 3
    /// minutes. Each outcome is written to the canvasNormalizeStatus metadata key, and a failure
    /// also stores the compacted ffmpeg error.
    /// </summary>
    private async Task<string> NormalizeGoogleVeoVideoToCanvasAsync(string sourcePath, MediaAsset asset, GoogleVeoGenerationOptions options)
    {
        string ffmpegPath = ResolveFfmpegPathForGoogleVeo();
        // A missing source file also reports "ffmpeg-not-found", since both conditions share this
        // early return.
        if (string.IsNullOrWhiteSpace(ffmpegPath) || !File.Exists(sourcePath))
        {
            asset.Metadata["rentator.googleVeo.canvasNormalizeStatus"] = "ffmpeg-not-found";
            return sourcePath;
        }

        // The sizes are clamped again here, so the filter and the output name never carry values
        // outside 120 to 7680.
        int width = Math.Clamp(options.Width, 120, 7680);
        int height = Math.Clamp(options.Height, 120, 7680);
        // The output sits beside the source with the size appended: clip.mp4 at 1080x1920 becomes
        // clip-1080x1920.mp4. A null directory name falls back to the temp folder, and -y lets a
        // rerun overwrite the file.
        string targetPath = Path.Combine(
            Path.GetDirectoryName(sourcePath) ?? Path.GetTempPath(),
            $"{Path.GetFileNameWithoutExtension(sourcePath)}-{width}x{height}.mp4");
        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            RedirectStandardError = true,
            RedirectStandardOutput = false,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Scaling with force_original_aspect_ratio=increase makes the frame cover the canvas, and
        // crop trims the overflow, centred by default. A 1280x720 clip for a 1080x1920 canvas is
        // scaled about 2.67 times to roughly 3413x1920, then cut to 1080x1920. Video is re-encoded
        // as H.264 in yuv420p, audio is copied untouched, and +faststart moves the index to the
        // front of the file.
        foreach (string argument in new[]
        {
            "-y",
            "-i", sourcePath,
            "-vf", $"scale={width}:{height}:force_original_aspect_ratio=increase,crop={width}:{height}",
            "-c:v", "libx264",
            "-pix_fmt", "yuv420p",
            "-c:a", "copy",
            "-movflags", "+faststart",
            targetPath
        })
        {
            startInfo.ArgumentList.Add(argument);
        }

        try
        {
            using Process? process = Process.Start(startInfo);
            if (process is null)
            {
                asset.Metadata["rentator.googleVeo.canvasNormalizeStatus"] = "ffmpeg-start-failed";
                return sourcePath;
            }

            // Stderr is drained during the wait for the same pipe-buffer reason as in the token
            // lookup; stdout is not redirected, so it needs no reader.
            Task<string> stderrTask = process.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                // The rethrown cancellation is caught by the filter below, so a timeout ends as
                // "ffmpeg-failed" with the source path rather than escaping as an exception.
                process.Kill(entireProcessTree: true);
                throw;
            }
            string error = await stderrTask;
            // A zero exit code alone is not trusted; the output file must also exist before it
            // replaces the source.
            if (process.ExitCode != 0 || !File.Exists(targetPath))
            {
                asset.Metadata["rentator.googleVeo.canvasNormalizeStatus"] = "ffmpeg-failed";
                asset.Metadata["rentator.googleVeo.canvasNormalizeError"] = CompactMessage(error);
                return sourcePath;
            }

            asset.Metadata["rentator.googleVeo.canvasNormalizeStatus"] = "ok";
            // The sizes are stored with the invariant culture, so they read back the same on any
            // locale.
            asset.Metadata["rentator.googleVeo.normalizedWidth"] = width.ToString(System.Globalization.CultureInfo.InvariantCulture);
            asset.Metadata["rentator.googleVeo.normalizedHeight"] = height.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return targetPath;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            asset.Metadata["rentator.googleVeo.canvasNormalizeStatus"] = "ffmpeg-failed";
            asset.Metadata["rentator.googleVeo.canvasNormalizeError"] = CompactMessage(ex.Message);
            return sourcePath;
        }
    }

    /// <summary>
    /// Produces an MP3 playback copy of an audio or video file in outputFolder and returns the path
    /// to use. It writes a status under metadataPrefix + "Status", such as "already-mp3", "cached",
    /// "ok" or a failure code, and every handled failure returns the source path. Unlike the canvas
    /// helper, it blocks the calling thread for up to 30 s.
    /// </summary>
    private string NormalizeAudioToMp3(
        string sourcePath,
        MediaAsset asset,
        string outputFolder,
        string metadataPrefix,
        bool forceTranscode = false)
    {
        if (!File.Exists(sourcePath))
        {
            asset.Metadata[$"{metadataPrefix}Status"] = "source-missing";
            return sourcePath;
        }

        string sourceExtension = Path.GetExtension(sourcePath);
        // An existing .mp3 is used as is unless forceTranscode asks for a re-encode; the test
        // looks only at the extension, not the content.
        if (!forceTranscode &&
            sourceExtension.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
        {
            asset.Metadata[$"{metadataPrefix}Status"] = "already-mp3";
            return sourcePath;
        }

        string ffmpegPath = ResolveFfmpegPathForGoogleVeo();
        if (string.IsNullOrWhiteSpace(ffmpegPath))
        {
            asset.Metadata[$"{metadataPrefix}Status"] = "ffmpeg-not-found";
            return sourcePath;
        }

        Directory.CreateDirectory(outputFolder);
        // The name joins the sanitised asset name and the asset id, so two assets with the same
        // name get separate copies and one asset always maps to the same file.
        string targetPath = Path.Combine(outputFolder, BuildSafeFileName(asset.Name) + "-" + asset.Id + ".playback.mp3");
        // The cached copy is reused only when it is at least as new as the source, so replacing or
        // touching the source makes the next call transcode again.
        if (File.Exists(targetPath) &&
            File.GetLastWriteTimeUtc(targetPath) >= File.GetLastWriteTimeUtc(sourcePath))
        {
            asset.Metadata[$"{metadataPrefix}Status"] = "cached";
            return targetPath;
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            RedirectStandardError = true,
            RedirectStandardOutput = false,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // -vn drops any video stream, and the audio is re-encoded as 44.1 kHz stereo MP3 at 128
        // kbps, so every playback copy has the same format whatever the input.
        foreach (string argument in new[]
        {
            "-y",
            "-i", sourcePath,
            "-vn",
            "-acodec", "libmp3lame",
            "-ar", "44100",
            "-ac", "2",
            "-b:a", "128k",
            targetPath
        })
        {
            startInfo.ArgumentList.Add(argument);
        }

        try
        {
            using Process? process = Process.Start(startInfo);
            if (process is null)
            {
                asset.Metadata[$"{metadataPrefix}Status"] = "ffmpeg-start-failed";
                return sourcePath;
            }

            Task<string> stderrTask = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit((int)TimeSpan.FromSeconds(30).TotalMilliseconds))
            {
                // On timeout the partial target file is removed, so the cache check cannot pick
                // it up on the next call.
                process.Kill(entireProcessTree: true);
                // Waiting after the kill lets the process end and release the output file before
                // the delete below.
                process.WaitForExit();
                File.Delete(targetPath);
                asset.Metadata[$"{metadataPrefix}Status"] = "ffmpeg-timeout";
                return sourcePath;
            }

            // The process has already exited here, so blocking on the stderr task waits only for
            // the last buffered text.
            string error = stderrTask.GetAwaiter().GetResult();
            if (process.ExitCode != 0 || !File.Exists(targetPath))
            {
                asset.Metadata[$"{metadataPrefix}Status"] = "ffmpeg-failed";
                asset.Metadata[$"{metadataPrefix}Error"] = CompactMessage(error);
                return sourcePath;
            }

            asset.Metadata[$"{metadataPrefix}Status"] = "ok";
            // The transcoded path is also stored under the prefix's "Path" key.
            asset.Metadata[$"{metadataPrefix}Path"] = targetPath;
            return targetPath;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            asset.Metadata[$"{metadataPrefix}Status"] = "ffmpeg-failed";
            asset.Metadata[$"{metadataPrefix}Error"] = CompactMessage(ex.Message);
            return sourcePath;
        }
    }

    /// <summary>
    /// Locates ffmpeg. The RENTATOR_FFMPEG_PATH variable wins when it names an existing file.
    /// Otherwise the project folder, the app's base directory and the current directory are each
    /// searched from that folder upward, checking a tools layout and an artifacts/tools layout in
    /// every folder, and the first file that exists is returned. An empty string means not found,
    /// which callers record as a status rather than an error.
    /// </summary>
    private string ResolveFfmpegPathForGoogleVeo()
    {
        string? configured = Environment.GetEnvironmentVariable("RENTATOR_FFMPEG_PATH");
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
        {
            return configured;
        }

        string executableName = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        // The project folder is tried first, so a copy in or above the project beats one near the
        // installed app; a blank ProjectFolder yields no folders and is skipped.
        foreach (string root in new[] { ProjectFolder, AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            foreach (string folder in WalkUpFolders(root))
            {
                foreach (string candidate in new[]
                         {
                             Path.Combine(folder, "tools", "ffmpeg", "ffmpeg-8.1.1-full_build", "bin", executableName),
                             Path.Combine(folder, "artifacts", "tools", "ffmpeg", "ffmpeg-8.1.1-full_build", "bin", executableName)
                         })
                {
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
        }

        return "";
    }

    /// <summary>
    /// Builds the video request from the window's current settings. A reference video turns the
    /// request into an extension: the duration becomes the fixed extension length, any reference
    /// image is dropped, and vertex extension options are resolved. The vertex-veo transport takes
    /// no API key, so the key lookup, which throws when nothing is configured, runs only for other
    /// transports. Reference paths are validated here and throw if a file is gone or unusable.
    /// </summary>
    private GoogleVeoGenerationOptions BuildGoogleVeoGenerationOptions()
    {
        int width = Math.Clamp(GenerateVideoWidth, 120, 7680);
        int height = Math.Clamp(GenerateVideoHeight, 120, 7680);
        string resolution = NormalizeGoogleVeoResolution(GenerateVideoResolution);
        string model = NormalizeGoogleVeoModel(GenerateVideoModel);
        GoogleVeoModelOption modelOption = SelectedVideoModelOption();
        // The resolution is already normalized, so the canvas options keep it unchanged and mainly
        // contribute the aspect ratio.
        GoogleVeoCanvasOptions canvasOptions = BuildGoogleVeoCanvasOptions(width, height, resolution);
        GoogleVeoReferenceVideo? referenceVideo = ResolveGoogleVeoReferenceVideo(GenerateVideoReferenceVideoPath);
        int duration = referenceVideo is null
            ? NormalizeGoogleVeoDuration(GenerateVideoDurationSeconds, resolution)
            : GoogleVeoExtensionDurationSeconds;
        string apiKey = modelOption.Transport.Equals("vertex-veo", StringComparison.OrdinalIgnoreCase)
            ? ""
            : ResolveGoogleVeoApiKey();
        GoogleVeoReferenceImage? referenceImage = referenceVideo is null
            ? ResolveGoogleVeoReferenceImage(GenerateVideoReferenceImagePath)
            : null;
        GoogleVeoVertexExtensionOptions? vertexOptions = modelOption.Transport.Equals("vertex-veo", StringComparison.OrdinalIgnoreCase) || referenceVideo is not null
            ? ResolveGoogleVeoVertexExtensionOptions()
            : null;
        return new GoogleVeoGenerationOptions(
            apiKey,
            model,
            canvasOptions.AspectRatio,
            canvasOptions.Resolution,
            duration,
            width,
            height,
            EstimateGoogleVeoCostUsd(model, resolution, duration),
            CurrentMediaStorageRoot(),
            IsGlobalMediaScope,
            referenceImage,
            referenceVideo,
            vertexOptions,
            modelOption.Transport,
            modelOption.ProviderId);
    }

    /// <summary>
    /// Rebuilds the request for an existing asset from its stored metadata, so a clip can be
    /// generated again with the settings it was made with. Missing values fall back to the project
    /// canvas size, 720p, the default duration and the default model. A model that is no longer
    /// listed takes its transport and prices from the selected model. A stored aspect ratio is kept
    /// only when it is 16:9 or 9:16, ignoring case, and is otherwise derived from the size. The
    /// storage root and scope follow whether the asset is in the global media list.
    /// </summary>
    private GoogleVeoGenerationOptions BuildGoogleVeoGenerationOptions(MediaAsset asset)
    {
        // A missing or unparsable stored size takes the project canvas size, and the clamp then
        // keeps it within 120 to 7680.
        int width = Math.Clamp(ReadGoogleVeoMetadataInt(asset, "rentator.googleVeo.requestedWidth", Project.Canvas.Width), 120, 7680);
        int height = Math.Clamp(ReadGoogleVeoMetadataInt(asset, "rentator.googleVeo.requestedHeight", Project.Canvas.Height), 120, 7680);
        string resolution = NormalizeGoogleVeoResolution(asset.Metadata.TryGetValue(GoogleVeoResolutionMetadataKey, out string? storedResolution) ? storedResolution : "720p");
        int duration = NormalizeGoogleVeoDuration(ReadGoogleVeoMetadataInt(asset, "rentator.googleVeo.durationSeconds", GoogleVeoDefaultDurationSeconds), resolution);
        string model = NormalizeGoogleVeoModel(asset.Metadata.TryGetValue(GoogleVeoModelMetadataKey, out string? storedModel) ? storedModel : GoogleVeoDefaultModel);
        GoogleVeoModelOption modelOption = VideoModelOptions().FirstOrDefault(option => option.ModelId.Equals(model, StringComparison.OrdinalIgnoreCase))
            ?? SelectedVideoModelOption();
        GoogleVeoCanvasOptions canvasOptions = BuildGoogleVeoCanvasOptions(width, height, resolution);
        string aspectRatio = asset.Metadata.TryGetValue(GoogleVeoAspectRatioMetadataKey, out string? storedAspectRatio)
                             && (storedAspectRatio.Equals("16:9", StringComparison.OrdinalIgnoreCase)
                                 || storedAspectRatio.Equals("9:16", StringComparison.OrdinalIgnoreCase))
            ? storedAspectRatio
            : canvasOptions.AspectRatio;
        // A stored reference file that has since been deleted makes this throw, instead of the
        // request quietly going out without it.
        GoogleVeoReferenceImage? referenceImage = asset.Metadata.TryGetValue(GoogleVeoReferenceImagePathMetadataKey, out string? storedReferenceImagePath)
            ? ResolveGoogleVeoReferenceImage(storedReferenceImagePath)
            : null;
        GoogleVeoReferenceVideo? referenceVideo = asset.Metadata.TryGetValue(GoogleVeoReferenceVideoPathMetadataKey, out string? storedReferenceVideoPath)
            ? ResolveGoogleVeoReferenceVideo(storedReferenceVideoPath)
            : null;
        GoogleVeoVertexExtensionOptions? vertexOptions = modelOption.Transport.Equals("vertex-veo", StringComparison.OrdinalIgnoreCase) || referenceVideo is not null
            ? ResolveGoogleVeoVertexExtensionOptions()
            : null;
        return new GoogleVeoGenerationOptions(
            modelOption.Transport.Equals("vertex-veo", StringComparison.OrdinalIgnoreCase) ? "" : ResolveGoogleVeoApiKey(),
            model,
            aspectRatio,
            canvasOptions.Resolution,
            referenceVideo is null ? duration : GoogleVeoExtensionDurationSeconds,
            width,
            height,
            EstimateGoogleVeoCostUsd(model, resolution, referenceVideo is null ? duration : GoogleVeoExtensionDurationSeconds),
            Preferences.GlobalMediaAssets.Contains(asset) ? GlobalMediaStorageRoot() : ProjectFolder,
            Preferences.GlobalMediaAssets.Contains(asset),
            referenceVideo is null ? referenceImage : null,
            referenceVideo,
            vertexOptions,
            modelOption.Transport,
            modelOption.ProviderId);
    }

    private static GoogleVeoReferenceImage? ResolveGoogleVeoReferenceImage(string? requestedPath)
    {
        return ResolveGeneratedMediaReferenceImage(requestedPath, "video reference image");
    }

    /// <summary>
    /// Validates an optional reference video and returns null when no path is given. Surrounding
    /// whitespace and quotes are stripped first, so a path pasted in quotes still works. The file
    /// must then exist, carry one of five video extensions and be non-empty; each check that fails
    /// throws InvalidOperationException with a message meant for the user.
    /// </summary>
    private static GoogleVeoReferenceVideo? ResolveGoogleVeoReferenceVideo(string? requestedPath)
    {
        string path = requestedPath?.Trim().Trim('"') ?? "";
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        if (!File.Exists(path))
        {
            throw new InvalidOperationException("The video reference no longer exists. Select a video again.");
        }

        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not ".mp4" and not ".mov" and not ".mkv" and not ".webm" and not ".avi")
        {
            throw new InvalidOperationException("The video reference must be a video file.");
        }

        var fileInfo = new FileInfo(path);
        if (fileInfo.Length <= 0)
        {
            throw new InvalidOperationException("The video reference is empty. Select another video.");
        }

        return new GoogleVeoReferenceVideo(path, "video/mp4");
    }

    /// <summary>
    /// For cover images only the validated path is needed, so the MIME type is dropped and a blank
    /// request stays null.
    /// </summary>
    private static string? ResolveModelsLabReferenceImagePath(string? requestedPath)
    {
        return ResolveGeneratedMediaReferenceImage(requestedPath, "cover reference image")?.Path;
    }

    /// <summary>
    /// Shared validator for reference images, with description inserted into every user message.
    /// The cheap checks run first: existence, the extension (which alone decides the MIME type), a
    /// non-empty file, and a size of at most 20 MB (20 × 1024 × 1024 = 20,971,520 bytes). Only then
    /// is the file decoded to prove it holds an image. A blank path returns null, and rejections
    /// throw InvalidOperationException.
    /// </summary>
    private static GoogleVeoReferenceImage? ResolveGeneratedMediaReferenceImage(string? requestedPath, string description)
    {
        string path = requestedPath?.Trim().Trim('"') ?? "";
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        if (!File.Exists(path))
        {
            throw new InvalidOperationException($"The {description} no longer exists. Select an image again.");
        }

        string mimeType = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            _ => throw new InvalidOperationException($"The {description} must be a PNG or JPEG file.")
        };

        var fileInfo = new FileInfo(path);
        if (fileInfo.Length <= 0)
        {
            throw new InvalidOperationException($"The {description} is empty. Select another image.");
        }

        if (fileInfo.Length > 20L * 1024 * 1024)
        {
            throw new InvalidOperationException($"The {description} must be 20 MB or smaller.");
        }

        try
        {
            using FileStream stream = File.OpenRead(path);
            // OnLoad reads the whole image while the stream is open, so disposing the stream at
            // the end of the using is fine; only the first frame's size is checked. The
            // InvalidOperationException thrown inside is not one of the caught types, so it passes
            // through unchanged.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0 || decoder.Frames[0].PixelWidth <= 0 || decoder.Frames[0].PixelHeight <= 0)
            {
                throw new InvalidOperationException("The selected file does not contain a readable image.");
            }
        }
        catch (NotSupportedException)
        {
            throw new InvalidOperationException($"The {description} must be a readable PNG or JPEG file.");
        }
        catch (FileFormatException)
        {
            throw new InvalidOperationException("The selected file does not contain a readable image.");
        }

        return new GoogleVeoReferenceImage(path, mimeType);
    }

    /// <summary>
    /// Image request from the window settings: dimensions are normalized for the provider, and a
    /// blank model is replaced by the configured "image" default. The key lookup throws when no key
    /// is found.
    /// </summary>
    private ModelsLabImageGenerationOptions BuildModelsLabImageGenerationOptions()
    {
        (int width, int height) = NormalizeModelsLabImageDimensions(GenerateImageWidth, GenerateImageHeight);
        string model = string.IsNullOrWhiteSpace(GenerateImageModel)
            ? ConfiguredModelId("image", ModelsLabDefaultModel)
            : GenerateImageModel.Trim();
        return new ModelsLabImageGenerationOptions(
            ResolveModelsLabApiKey(),
            model,
            width,
            height,
            CurrentMediaStorageRoot(),
            IsGlobalMediaScope,
            null);
    }

    /// <summary>
    /// Clamps each side to 64–4096, then tries to keep the exact ratio with both sides multiples of
    /// 8. It reduces the ratio by the greatest common divisor and rescales it by that divisor
    /// rounded to a multiple of 8, with a minimum of 8. For 300x200, the divisor 100 gives 3:2;
    /// 12.5 rounds to even 12, so the multiplier is 96 and the result 288x192. If a side leaves
    /// 64–4096, each side is rounded on its own instead: 1001x1000 would give 8008x8000, so
    /// 1000x1000 is returned.
    /// </summary>
    private static (int Width, int Height) NormalizeModelsLabImageDimensions(int requestedWidth, int requestedHeight)
    {
        int width = Math.Clamp(requestedWidth, 64, 4096);
        int height = Math.Clamp(requestedHeight, 64, 4096);
        int divisor = GreatestCommonDivisor(width, height);
        int reducedWidth = width / divisor;
        int reducedHeight = height / divisor;
        int multiplier = Math.Max(8, (int)Math.Round(divisor / 8.0, MidpointRounding.ToEven) * 8);
        int providerWidth = reducedWidth * multiplier;
        int providerHeight = reducedHeight * multiplier;
        return providerWidth is >= 64 and <= 4096 && providerHeight is >= 64 and <= 4096
            ? (providerWidth, providerHeight)
            : (RoundToRequiredMultiple(width, 8), RoundToRequiredMultiple(height, 8));
    }

    /// <summary>
    /// Scene images get the same normalization, and then, if either side exceeds 1024, are scaled
    /// so the longer side is 1024 and rounded to multiples of 8. For 1920x1080 the scale is
    /// 1024/1920 ≈ 0.533, which gives 1024x576.
    /// </summary>
    private static (int Width, int Height) NormalizeModelsLabSceneDimensions(int requestedWidth, int requestedHeight)
    {
        (int width, int height) = NormalizeModelsLabImageDimensions(requestedWidth, requestedHeight);
        if (width <= 1024 && height <= 1024)
        {
            return (width, height);
        }

        double scale = 1024.0 / Math.Max(width, height);
        return (
            RoundToRequiredMultiple((int)Math.Round(width * scale), 8),
            RoundToRequiredMultiple((int)Math.Round(height * scale), 8));
    }

    /// <summary>
    /// Rounds to the nearest multiple with halves going away from zero, then clamps to 64–4096: 100
    /// with multiple 8 gives 12.5 → 13 → 104, while 20 gives 24 and is raised to 64.
    /// </summary>
    private static int RoundToRequiredMultiple(int value, int multiple)
    {
        return Math.Clamp((int)Math.Round(value / (double)multiple, MidpointRounding.AwayFromZero) * multiple, 64, 4096);
    }

    /// <summary>
    /// Euclid's algorithm. The result is at least 1, so a pair of zeros cannot produce a zero
    /// divisor, and the absolute value keeps it positive for negative inputs.
    /// </summary>
    private static int GreatestCommonDivisor(int left, int right)
    {
        while (right != 0)
        {
            int remainder = left % right;
            left = right;
            right = remainder;
        }

        return Math.Max(1, Math.Abs(left));
    }

    /// <summary>
    /// Narration request: a blank voice id falls back to the default voice, and the key lookup
    /// throws when no key is configured.
    /// </summary>
    private FishAudioGenerationOptions BuildFishAudioGenerationOptions()
    {
        string voiceId = string.IsNullOrWhiteSpace(GenerateAudioVoiceId)
            ? FishAudioDefaultVoiceId
            : GenerateAudioVoiceId.Trim();
        return new FishAudioGenerationOptions(ResolveFishAudioApiKey(), voiceId, CurrentMediaStorageRoot(), IsGlobalMediaScope);
    }

    /// <summary>
    /// Music request: a blank model takes the configured "music" model or the default, and the
    /// instrumental flag passes through as set.
    /// </summary>
    private SunoMusicGenerationOptions BuildSunoMusicGenerationOptions()
    {
        string model = string.IsNullOrWhiteSpace(GenerateMusicModel)
            ? ConfiguredModelId("music", SunoDefaultModel)
            : GenerateMusicModel.Trim();
        return new SunoMusicGenerationOptions(
            ResolveSunoApiKey(),
            model,
            GenerateMusicInstrumental,
            CurrentMediaStorageRoot(),
            IsGlobalMediaScope);
    }

    /// <summary>
    /// Generated media goes under the global media folder in global scope and into the project
    /// folder otherwise; the same choice is passed as the scope flag in each options record.
    /// </summary>
    private string CurrentMediaStorageRoot()
    {
        return IsGlobalMediaScope ? GlobalMediaStorageRoot() : ProjectFolder;
    }

    /// <summary>
    /// The folder is only named here, not created.
    /// </summary>
    private string GlobalMediaStorageRoot()
    {
        return Path.Combine(_preferencesService.AppDataRoot, "GlobalMedia");
    }

    /// <summary>
    /// Finds the video provider's API key in priority order. The provider entry's own credential
    /// comes first, then the environment variable named on that entry, then the fixed names below,
    /// in order. Names are de-duplicated case-insensitively before the lookup, so none is read
    /// twice. Throws InvalidOperationException when all are blank, so callers never receive an
    /// empty key.
    /// </summary>
    private string ResolveGoogleVeoApiKey()
    {
        var candidates = new List<string>();
        ProviderPreference? provider = Preferences.Providers.FirstOrDefault(item =>
            item.ProviderId.Equals(GoogleVeoProviderId, StringComparison.OrdinalIgnoreCase));
        string inlineCredential = ResolveProviderCredential(provider);
        if (!string.IsNullOrWhiteSpace(inlineCredential))
        {
            return inlineCredential;
        }

        if (!string.IsNullOrWhiteSpace(provider?.CredentialEnvironmentVariable))
        {
            candidates.Add(provider.CredentialEnvironmentVariable);
        }
        candidates.AddRange([
            "RENTATOR_GOOGLE_VEO_API_KEY",
            "GEMINI_API_KEY",
            "GOOGLE_API_KEY"
        ]);

        string apiKey = ResolveEnvironmentSetting(candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("The video provider API key was not found. Configure the video provider in Settings.");
        }

        return apiKey;
    }

    /// <summary>
    /// Same lookup order as the video key, using the image provider's entry and variable names,
    /// with its own message when nothing is found.
    /// </summary>
    private string ResolveModelsLabApiKey()
    {
        var candidates = new List<string>();
        ProviderPreference? provider = Preferences.Providers.FirstOrDefault(item =>
            item.ProviderId.Equals(ModelsLabProviderId, StringComparison.OrdinalIgnoreCase));
        string inlineCredential = ResolveProviderCredential(provider);
        if (!string.IsNullOrWhiteSpace(inlineCredential))
        {
            return inlineCredential;
        }

        if (!string.IsNullOrWhiteSpace(provider?.CredentialEnvironmentVariable))
        {
            candidates.Add(provider.CredentialEnvironmentVariable);
        }
        candidates.AddRange([
            "RENTATOR_MODELSLAB_API_KEY",
            "MODELSLAB_API_KEY"
        ]);

        string apiKey = ResolveEnvironmentSetting(candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("The image provider API key was not found. Configure the image provider in Settings.");
        }

        return apiKey;
    }

    /// <summary>
    /// Same lookup order as the video key, using the narration provider's entry and its three
    /// variable names.
    /// </summary>
    private string ResolveFishAudioApiKey()
    {
        var candidates = new List<string>();
        ProviderPreference? provider = Preferences.Providers.FirstOrDefault(item =>
            item.ProviderId.Equals(FishAudioProviderId, StringComparison.OrdinalIgnoreCase));
        string inlineCredential = ResolveProviderCredential(provider);
        if (!string.IsNullOrWhiteSpace(inlineCredential))
        {
            return inlineCredential;
        }

        if (!string.IsNullOrWhiteSpace(provider?.CredentialEnvironmentVariable))
        {
            candidates.Add(provider.CredentialEnvironmentVariable);
        }
        candidates.AddRange([
            "RENTATOR_FISHAUDIO_API_KEY",
            "FISHAUDIO_API_KEY",
            "FISH_AUDIO_API_KEY"
        ]);

        string apiKey = ResolveEnvironmentSetting(candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("The narration AI key was not found. Configure the audio provider in Settings.");
        }

        return apiKey;
    }

    /// <summary>
    /// Unlike the global media root, this folder is created on every call, so callers can write
    /// into it at once.
    /// </summary>
    private string VoicePreviewStorageRoot()
    {
        string root = Path.Combine(_preferencesService.AppDataRoot, "VoicePreviews");
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>
    /// Collects display tags for a voice model from its "tags" and "languages" arrays, tags first.
    /// A missing or non-array property adds nothing. Non-string and blank entries are skipped and
    /// the rest trimmed, and duplicates between the two arrays are kept.
    /// </summary>
    private static List<string> ReadVoiceModelTags(JsonElement model)
    {
        var tags = new List<string>();
        if (model.TryGetProperty("tags", out JsonElement tagsElement) &&
            tagsElement.ValueKind == JsonValueKind.Array)
        {
            tags.AddRange(tagsElement
                .EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item!.Trim()));
        }

        if (model.TryGetProperty("languages", out JsonElement languagesElement) &&
            languagesElement.ValueKind == JsonValueKind.Array)
        {
            tags.AddRange(languagesElement
                .EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item!.Trim()));
        }

        return tags;
    }

    /// <summary>
    /// The provider renders only 16:9 or 9:16, so a portrait canvas asks for 9:16 and every other
    /// canvas, square included, for 16:9; the clip is cropped to the canvas afterwards. Without a
    /// requested resolution the canvas decides: a short side of 1080 or more asks for 1080p,
    /// anything smaller for 720p.
    /// </summary>
    private static GoogleVeoCanvasOptions BuildGoogleVeoCanvasOptions(int width, int height, string resolution = "")
    {
        string aspectRatio = height > width ? "9:16" : "16:9";
        string normalizedResolution = string.IsNullOrWhiteSpace(resolution)
            ? Math.Min(width, height) >= 1080 ? "1080p" : "720p"
            : NormalizeGoogleVeoResolution(resolution);
        return new GoogleVeoCanvasOptions(aspectRatio, normalizedResolution);
    }

    /// <summary>
    /// "1080p" (or "1080") stays 1080p; every other value becomes 720p, the only other output the
    /// provider frame sizes know.
    /// </summary>
    private static string NormalizeGoogleVeoResolution(string? resolution)
    {
        return (resolution ?? "").Trim().TrimEnd('p', 'P') == "1080" ? "1080p" : "720p";
    }

    /// <summary>
    /// Snaps a requested length to the selected model's durations (the built-in 4, 6 and 8 s when
    /// it lists none). 1080p is rendered only at the longest one; otherwise the nearest wins, the
    /// shorter on a tie: 5 becomes 4 and 7 becomes 6.
    /// </summary>
    private int NormalizeGoogleVeoDuration(int durationSeconds, string resolution)
    {
        // When the selected model lists no durations, the built-in options are used, so Max and
        // First below work on that list.
        IReadOnlyList<int> allowed = SelectedVideoModelOption().DurationsSeconds.Count == 0
            ? DefaultGoogleVeoDurationOptions
            : SelectedVideoModelOption().DurationsSeconds;
        if (NormalizeGoogleVeoResolution(resolution) == "1080p")
        {
            return allowed.Max();
        }

        return allowed.OrderBy(item => Math.Abs(item - durationSeconds)).ThenBy(item => item).First();
    }

    /// <summary>
    /// A blank model means the default; a listed model id is returned in its listed spelling; any
    /// other id is kept as given (trimmed), so a stored model that is no longer listed survives.
    /// </summary>
    private string NormalizeGoogleVeoModel(string? model)
    {
        string trimmed = model?.Trim() ?? "";
        if (trimmed.Length == 0)
        {
            return GoogleVeoDefaultModel;
        }

        return VideoModelOptions().FirstOrDefault(option => option.ModelId.Equals(trimmed, StringComparison.OrdinalIgnoreCase))?.ModelId ?? trimmed;
    }

    /// <summary>
    /// Per-second price of the model (the selected model when the id is not listed) at the
    /// resolution, times the duration: 8 s of a 0.10 USD/s model is 0.80 USD.
    /// </summary>
    private double EstimateGoogleVeoCostUsd(string model, string resolution, int durationSeconds)
    {
        GoogleVeoModelOption option = VideoModelOptions().FirstOrDefault(item => item.ModelId.Equals(model, StringComparison.OrdinalIgnoreCase))
            ?? SelectedVideoModelOption();
        double usdPerSecond = NormalizeGoogleVeoResolution(resolution) == "1080p"
            ? option.UsdPerSecond1080p
            : option.UsdPerSecond720p;
        // A negative duration costs nothing rather than a negative amount.
        return usdPerSecond * Math.Max(0, durationSeconds);
    }

    /// <summary>
    /// Reads an integer from asset metadata with the invariant culture; a missing key or text such
    /// as "12.5" or "abc" gives the fallback. NumberStyles.Integer allows surrounding whitespace
    /// and a sign, so " -5 " parses as -5 and is left to the caller's clamp.
    /// </summary>
    private static int ReadGoogleVeoMetadataInt(MediaAsset asset, string key, int fallback)
    {
        return asset.Metadata.TryGetValue(key, out string? value)
               && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            ? parsed
            : fallback;
    }

    /// <summary>
    /// The first non-blank value among the named environment variables, in the order given, or "".
    /// On Windows the user's stored variables are read after the process environment, so a key
    /// set after the app started is still found.
    /// </summary>
    private static string ResolveEnvironmentSetting(params string[] names)
    {
        foreach (string name in names)
        {
            string? value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrWhiteSpace(value) && OperatingSystem.IsWindows())
            {
                value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User);
            }

            if (!string.IsNullOrWhiteSpace(value))
            {
                // The value is trimmed, so stray spaces around a stored key never reach the
                // provider.
                return value.Trim();
            }
        }

        return "";
    }

    /// <summary>
    /// Same lookup order as the video key, using the music provider's entry and variable names.
    /// </summary>
    private string ResolveSunoApiKey()
    {
        var candidates = new List<string>();
        ProviderPreference? provider = Preferences.Providers.FirstOrDefault(item =>
            item.ProviderId.Equals(SunoProviderId, StringComparison.OrdinalIgnoreCase));
        string inlineCredential = ResolveProviderCredential(provider);
        if (!string.IsNullOrWhiteSpace(inlineCredential))
        {
            return inlineCredential;
        }

        if (!string.IsNullOrWhiteSpace(provider?.CredentialEnvironmentVariable))
        {
            candidates.Add(provider.CredentialEnvironmentVariable);
        }
        candidates.AddRange([
            "RENTATOR_SUNO_API_KEY",
            "SUNO_API_KEY"
        ]);

        string apiKey = ResolveEnvironmentSetting(candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("The music generation key was not found. Configure the music provider in Settings.");
        }

        return apiKey;
    }

    /// <summary>
    /// The credential held for the provider entry itself: the portal's key when the portal manages
    /// the provider, else the protected local key. Environment variables are left to the callers.
    /// An empty string means none.
    /// </summary>
    private string ResolveProviderCredential(ProviderPreference? provider)
    {
        if (provider is null)
        {
            return "";
        }

        // A blank portal secret falls through to the local store instead of ending the search.
        if (provider.HasPortalCredential)
        {
            string portalKey = _portalCredentialCache.ResolveSecret(provider.ProviderId);
            if (!string.IsNullOrWhiteSpace(portalKey))
            {
                return portalKey;
            }
        }

        if (provider.HasLocalCredential)
        {
            // The local store is read by blocking on its async read. A decryption, I/O, access or
            // JSON failure, or a store with no entry for this provider, counts as no credential,
            // so callers move on to environment variables.
            try
            {
                return _credentialReferences.ReadStoreAsync().GetAwaiter().GetResult()
                    .GetValueOrDefault(provider.ProviderId) ?? "";
            }
            catch (Exception exception) when (exception is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException or JsonException)
            {
                return "";
            }
        }

        return "";
    }

    /// <summary>
    /// The folder itself, then each parent up to the root. A blank root gives nothing.
    /// </summary>
    private static IEnumerable<string> WalkUpFolders(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            yield break;
        }

        // GetFullPath turns a relative root into an absolute one against the current directory
        // before the climb, and the loop stops when Parent is null at the filesystem root. Because
        // this is an iterator, none of it runs until the caller enumerates.
        for (DirectoryInfo? folder = new(Path.GetFullPath(root)); folder is not null; folder = folder.Parent)
        {
            yield return folder.FullName;
        }
    }
}
