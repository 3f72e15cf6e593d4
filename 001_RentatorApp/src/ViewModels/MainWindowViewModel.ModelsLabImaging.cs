/*
 * Generates music and images through two remote services and cuts images out locally; every member
 * here is static. Remote jobs follow one path. A request is sent with the shared HTTP client, and
 * the job is polled until it leaves its queued or processing state. The result reference is then
 * pulled out of the JSON and downloaded or decoded into a temp folder. Progress and result details
 * go into the asset's Metadata dictionary as each call runs, so a call that fails can still leave
 * earlier entries behind. Transparency comes either from a provider-made mask or from a local key
 * against the image's border colour, optionally followed by a pass that clears bright sky. Temp
 * files are named from the asset's name and id, so repeating an operation for the same asset
 * overwrites its earlier file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;
using Rentator.Rendering;
using Rentator.Persistence;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Polls the music task until it reports success with playable tracks, reports a failure, or
    /// runs past the timeout. Elapsed time and the last status are stamped on every asset passed
    /// in, so the caller can show progress while it waits.
    /// </summary>
    private static async Task<IReadOnlyList<SunoMusicResult>> PollSunoMusicResultsAsync(
        string taskId,
        IReadOnlyList<MediaAsset> assets,
        SunoMusicGenerationOptions options)
    {
        // With a 15 second wait before every request, six minutes allows about 24 polls when each
        // request returns quickly.
        var timeout = TimeSpan.FromMinutes(6);
        var startedAt = DateTimeOffset.UtcNow;
        var status = string.Empty;

        while (DateTimeOffset.UtcNow - startedAt < timeout)
        {
            // The wait comes before the first request as well, so a freshly created task is not
            // queried at once.
            await Task.Delay(TimeSpan.FromSeconds(15));
            // A new request message is built on every pass because an HttpRequestMessage cannot be
            // sent twice.
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                "https://api.sunoapi.org/api/v1/generate/record-info?taskId=" + Uri.EscapeDataString(taskId));
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + options.ApiKey);
            using var response = await GoogleAiHttpClient.SendAsync(request);
            var responseBody = await response.Content.ReadAsStringAsync();
            // An HTTP error ends polling at once with no retry, and the service's own message is
            // preferred over the status code.
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException(ExtractGeneratedMediaError(
                    responseBody,
                    $"The music generation service returned HTTP {(int)response.StatusCode}."));
            }

            using var document = JsonDocument.Parse(responseBody);
            // An empty status means no non-blank "status" string was found anywhere in the body;
            // polling then goes on.
            status = FindFirstJsonStringProperty(document.RootElement, "status");
            // Whole seconds in invariant culture, for example 44.6 seconds is stored as "45".
            var elapsedSeconds = Math.Round((DateTimeOffset.UtcNow - startedAt).TotalSeconds)
                .ToString(CultureInfo.InvariantCulture);
            // This is written before the status is judged, so even the poll that fails or succeeds
            // leaves its elapsed time on the assets.
            foreach (var asset in assets)
            {
                asset.Metadata[SunoElapsedSecondsMetadataKey] = elapsedSeconds;
            }

            // Substring match in any case, so any status that merely contains either word counts
            // as a failure.
            if (status.Contains("FAILED", StringComparison.OrdinalIgnoreCase) ||
                status.Contains("EXCEPTION", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(ExtractGeneratedMediaError(
                    responseBody,
                    "The music generation task " + status + "."));
            }

            var results = ExtractSunoMusicResults(document.RootElement);
            // Success alone is not enough: the list must be non-empty and every track must already
            // have an audio URL. A SUCCESS answer whose tracks are still streaming therefore keeps
            // polling.
            if (status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase) &&
                results.Count > 0 &&
                results.All(item => !string.IsNullOrWhiteSpace(item.AudioUrl)))
            {
                // At most the first two tracks are returned, in the order the service listed them.
                return results.Take(2).ToList();
            }

            // Reached only for a poll that neither failed nor finished, so the stored value is the
            // latest unfinished status.
            foreach (var asset in assets)
            {
                asset.Metadata["rentator.suno.lastStatus"] = status;
            }
        }

        // With the six minute timeout the message reads "did not finish within 6m" plus whatever
        // status was last seen, possibly empty.
        throw new TimeoutException(
            $"The music generation service did not finish within {FormatDuration(timeout)}. Last status: {status}.");
    }

    /// <summary>
    /// Saves one generated track to the temp folder and returns its path; the caller gets a local
    /// file rather than the remote URL.
    /// </summary>
    private static async Task<string> DownloadSunoMusicAsync(string audioUrl, MediaAsset asset)
    {
        var directory = Path.Combine(Path.GetTempPath(), "RentatorSuno");
        Directory.CreateDirectory(directory);
        // The extension is always .mp3, whatever the server sends. A name with nothing safe in it
        // gives "-{id}.mp3", and a second download for the same asset overwrites the first.
        var tempPath = Path.Combine(directory, BuildSafeFileName(asset.Name) + "-" + asset.Id + ".mp3");

        // A plain GET with no authorization header; the audio URL itself must be enough to reach
        // the file.
        using var response = await GoogleAiHttpClient.GetAsync(audioUrl);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(ExtractGeneratedMediaError(
                await response.Content.ReadAsStringAsync(),
                $"The music download returned HTTP {(int)response.StatusCode}."));
        }

        // The whole body is held in memory before being written.
        await File.WriteAllBytesAsync(tempPath, await response.Content.ReadAsByteArrayAsync());
        return tempPath;
    }

    /// <summary>
    /// Text-to-image path: submit, wait for the job, read the image reference, record its kind and
    /// URL on the asset, then save the image locally and return that path.
    /// </summary>
    private static async Task<string> RequestModelsLabImageAsync(
        MediaAsset asset,
        string prompt,
        ModelsLabImageGenerationOptions options,
        string? negativePrompt = null,
        int? seed = null)
    {
        // One image per request; the step count, guidance scale and safety settings are fixed
        // here, and only size, model, prompt, negative prompt and seed come from the caller.
        var request = new
        {
            key = options.ApiKey,
            prompt,
            negative_prompt = string.IsNullOrWhiteSpace(negativePrompt) ? null : negativePrompt.Trim(),
            width = options.Width,
            height = options.Height,
            samples = "1",
            model_id = options.Model,
            enhance_prompt = false,
            seed,
            num_inference_steps = 31,
            guidance_scale = 11.5,
            safety_checker_type = 2,
            safety_checker = "yes",
            base64 = false
        };
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "https://modelslab.com/api/v6/images/text2img");
        httpRequest.Content = new StringContent(JsonSerializer.Serialize(request, GeneratedMediaJsonOptions), Encoding.UTF8, "application/json");
        using var response = await GoogleAiHttpClient.SendAsync(httpRequest);
        var responseBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(ExtractModelsLabImageResponseError(responseBody, (int)response.StatusCode));
        }
        // A challenge page can arrive with a success status code, so the body is checked
        // separately after the status code.
        if (IsCloudflareHtmlResponse(responseBody))
        {
            throw new HttpRequestException(ExtractModelsLabImageResponseError(responseBody, (int)response.StatusCode));
        }

        // The first answer may only say the job is queued; this returns the body that finally
        // carries the output.
        responseBody = await WaitForModelsLabResultAsync(responseBody, options.ApiKey, "images/fetch", TimeSpan.FromMinutes(2));
        var imageReference = ExtractModelsLabImageReference(responseBody);
        // Recorded before the download, so this entry is present even when saving the image then
        // fails.
        asset.Metadata["rentator.modelsLab.outputReferenceKind"] = imageReference.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)
            ? "data-uri"
            : "url";
        RememberModelsLabOutputUrl(asset, imageReference);
        // An empty suffix gives "{name}-{id}.png" (or .jpg/.webp), which a later call for the same
        // asset replaces.
        return await DownloadModelsLabImageReferenceAsync(asset, imageReference, "");
    }

    /// <summary>
    /// Image-to-image path: the local reference picture is uploaded first because the request takes
    /// it as a URL, then the same wait, record and download steps as the text path follow.
    /// </summary>
    private static async Task<string> RequestModelsLabReferenceImageAsync(
        MediaAsset asset,
        string prompt,
        string negativePrompt,
        string referenceImagePath,
        ModelsLabImageGenerationOptions options,
        int seed)
    {
        // Fails before any generation request is made when the upload does not yield an http(s)
        // URL.
        var referenceImageReference = await UploadModelsLabReferenceImageAsync(options.ApiKey, referenceImagePath);
        var request = new
        {
            key = options.ApiKey,
            model_id = ModelsLabSceneReferenceModel,
            prompt,
            init_image = referenceImageReference,
            negative_prompt = negativePrompt,
            guidance = true,
            num_inference_steps = "28",
            strength = "0.35",
            guidance_scale = "2.5",
            upscale = false,
            width = options.Width,
            height = options.Height,
            samples = 1,
            seed,
            base64 = false,
            temp = false
        };
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "https://modelslab.com/api/v6/images/img2img");
        httpRequest.Content = new StringContent(JsonSerializer.Serialize(request, GeneratedMediaJsonOptions), Encoding.UTF8, "application/json");
        using var response = await GoogleAiHttpClient.SendAsync(httpRequest);
        var responseBody = await response.Content.ReadAsStringAsync();
        // A failure status and a challenge page are both reported through the same error text.
        if (!response.IsSuccessStatusCode || IsCloudflareHtmlResponse(responseBody))
        {
            throw new HttpRequestException(ExtractModelsLabImageResponseError(responseBody, (int)response.StatusCode));
        }

        responseBody = await WaitForModelsLabResultAsync(responseBody, options.ApiKey, "images/fetch", TimeSpan.FromMinutes(2));
        var imageReference = ExtractModelsLabImageReference(responseBody);
        // The model used is stored alongside the output kind so the asset shows how it was made.
        asset.Metadata["rentator.modelsLab.referenceModel"] = ModelsLabSceneReferenceModel;
        asset.Metadata["rentator.modelsLab.outputReferenceKind"] = imageReference.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)
            ? "data-uri"
            : "url";
        RememberModelsLabOutputUrl(asset, imageReference);
        // The "-reference" suffix keeps this file apart from a text-to-image result saved for the
        // same asset.
        return await DownloadModelsLabImageReferenceAsync(asset, imageReference, "-reference");
    }

    /// <summary>
    /// Turns a local image into a hosted URL the provider can read. The answer is used directly,
    /// with no waiting loop, and anything other than an http(s) link is rejected.
    /// </summary>
    private static async Task<string> UploadModelsLabReferenceImageAsync(string apiKey, string referenceImagePath)
    {
        // Sent as a full data URI with a MIME type taken from the file extension.
        var dataUri = await BuildImageDataUriAsync(referenceImagePath);
        var request = new
        {
            key = apiKey,
            image = dataUri
        };

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "https://modelslab.com/api/v6/image_editing/base64_to_url");
        httpRequest.Content = new StringContent(JsonSerializer.Serialize(request, GeneratedMediaJsonOptions), Encoding.UTF8, "application/json");
        using var response = await GoogleAiHttpClient.SendAsync(httpRequest);
        var responseBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode || IsCloudflareHtmlResponse(responseBody))
        {
            throw new HttpRequestException(ExtractModelsLabImageResponseError(responseBody, (int)response.StatusCode));
        }

        // The reference is searched in output, proxy_links, future_links, link and url, in that
        // order.
        var imageReference = ExtractModelsLabImageReference(responseBody);
        // A data URI or any other non-web value is rejected here because the caller needs a
        // fetchable address.
        if (!IsHttpOrHttpsUrl(imageReference))
        {
            throw new InvalidOperationException("The image provider did not return a valid uploaded reference image URL.");
        }
        return imageReference;
    }

    /// <summary>
    /// Asks the provider only for a subject mask, then builds the transparent PNG locally from the
    /// original pixels, so the cut-out keeps the source's full colour and size.
    /// </summary>
    private static async Task<string> RequestModelsLabBackgroundRemovalAsync(
        MediaAsset asset,
        string sourceImagePath,
        ModelsLabImageGenerationOptions options)
    {
        // Raw base64 with no "data:" prefix, unlike the reference upload above.
        var base64 = Convert.ToBase64String(await File.ReadAllBytesAsync(sourceImagePath));
        var request = new
        {
            key = options.ApiKey,
            image = base64,
            use_domain = false,
            use_rect = false,
            black_and_white_mask = true,
            alpha = false,
            output_type = 1,
            return_polygon = true,
            alpha_threshold = 240,
            band_width = 20,
            kernal_size = 3
        };

        using var httpRequest = new HttpRequestMessage(
            HttpMethod.Post,
            "https://modelslab.com/api/v6/image_editing/removebg_mask");
        httpRequest.Content = new StringContent(
            JsonSerializer.Serialize(request, GeneratedMediaJsonOptions),
            Encoding.UTF8,
            "application/json");
        using var response = await GoogleAiHttpClient.SendAsync(httpRequest);
        var responseBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode || IsCloudflareHtmlResponse(responseBody))
        {
            throw new HttpRequestException(ExtractModelsLabImageResponseError(responseBody, (int)response.StatusCode));
        }

        // Mask jobs are fetched through the image_editing path rather than the images path.
        responseBody = await WaitForModelsLabResultAsync(
            responseBody,
            options.ApiKey,
            "image_editing/fetch",
            TimeSpan.FromMinutes(2));
        // Only the first non-blank string of "output" is used as the mask reference.
        var maskReference = ExtractFirstModelsLabOutputString(responseBody);
        // Starts empty so the finally block has a value even when the mask download itself throws.
        var maskPath = string.Empty;
        try
        {
            // The mask is saved with a "-mask" suffix so it does not overwrite the asset's other
            // temp images.
            maskPath = await DownloadModelsLabImageReferenceAsync(asset, maskReference, "-mask");
            var resultPath = CreateAlphaMattedImage(asset, sourceImagePath, maskPath);
            // Set only after the matted image was written, so a failure leaves this entry
            // unchanged.
            asset.Metadata["rentator.modelsLab.backgroundRemoval"] = "provider-mask-local-alpha";
            return resultPath;
        }
        finally
        {
            // Runs on success and on failure; the mask is only an intermediate file, while the
            // returned alpha PNG is kept.
            DeleteTemporaryFile(maskPath);
        }
    }

    /// <summary>
    /// Gets a long text description of an image. The result may arrive inline or as a link to a
    /// file, and JSON with a "caption" property is preferred over raw text.
    /// </summary>
    private static async Task<string> RequestModelsLabImageCaptionAsync(
        string sourceImagePath,
        ModelsLabImageGenerationOptions options)
    {
        var request = new
        {
            key = options.ApiKey,
            image = Convert.ToBase64String(await File.ReadAllBytesAsync(sourceImagePath)),
            detail = "long",
            base64 = true
        };
        using var httpRequest = new HttpRequestMessage(
            HttpMethod.Post,
            "https://modelslab.com/api/v6/image_editing/caption");
        httpRequest.Content = new StringContent(
            JsonSerializer.Serialize(request, GeneratedMediaJsonOptions),
            Encoding.UTF8,
            "application/json");
        using var response = await GoogleAiHttpClient.SendAsync(httpRequest);
        var responseBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode || IsCloudflareHtmlResponse(responseBody))
        {
            throw new HttpRequestException(ExtractModelsLabImageResponseError(responseBody, (int)response.StatusCode));
        }

        responseBody = await WaitForModelsLabResultAsync(
            responseBody,
            options.ApiKey,
            "image_editing/fetch",
            TimeSpan.FromMinutes(2));
        // The output is either the caption itself or a web address of a file holding it.
        var outputReference = ExtractFirstModelsLabOutputString(responseBody);
        string captionText;
        // Only http and https addresses are fetched; any other string is taken as the caption text
        // as it stands.
        if (Uri.TryCreate(outputReference, UriKind.Absolute, out var captionUri) &&
            (string.Equals(captionUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(captionUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            using var captionRequest = new HttpRequestMessage(HttpMethod.Get, captionUri);
            captionRequest.Headers.TryAddWithoutValidation("Accept", "application/json,text/plain,*/*");
            using var captionResponse = await GoogleAiHttpClient.SendAsync(captionRequest);
            // The body is read before the status check, but the error raised below reports only
            // the status code.
            captionText = await captionResponse.Content.ReadAsStringAsync();
            if (!captionResponse.IsSuccessStatusCode)
            {
                throw new HttpRequestException(
                    $"The scene visual reviewer returned HTTP {(int)captionResponse.StatusCode}.");
            }
        }
        else
        {
            captionText = outputReference;
        }

        try
        {
            // A JSON body is searched for the first non-blank "caption" string at any depth; text
            // that is not JSON fails to parse and falls through to the plain-text check.
            using var document = JsonDocument.Parse(captionText);
            var directCaption = FindFirstJsonStringProperty(document.RootElement, "caption");
            if (!string.IsNullOrWhiteSpace(directCaption))
            {
                return CompactSceneGeneratorCaption(directCaption);
            }
        }
        catch (JsonException)
        {
        }

        // A JSON body without a caption, or plain text, is used whole when it is non-blank and at
        // most 1200 characters; anything longer, such as a full web page, is rejected.
        if (!string.IsNullOrWhiteSpace(captionText) && captionText.Length <= 1200)
        {
            return CompactSceneGeneratorCaption(captionText);
        }
        throw new InvalidDataException("The scene visual reviewer did not return a usable caption.");
    }

    /// <summary>
    /// Applies a mask's brightness as extra transparency on the source image and saves the result
    /// as a PNG, returning its path.
    /// </summary>
    private static string CreateAlphaMattedImage(MediaAsset asset, string sourceImagePath, string maskImagePath)
    {
        var sourceBitmap = LoadBitmapSource(sourceImagePath);
        var maskBitmap = LoadBitmapSource(maskImagePath);
        // The mask is stretched to the source size, so a 512×512 mask over a 1024×768 image is
        // scaled by 2 across and 1.5 down.
        if (maskBitmap.PixelWidth != sourceBitmap.PixelWidth || maskBitmap.PixelHeight != sourceBitmap.PixelHeight)
        {
            maskBitmap = new TransformedBitmap(
                maskBitmap,
                new ScaleTransform(
                    (double)sourceBitmap.PixelWidth / maskBitmap.PixelWidth,
                    (double)sourceBitmap.PixelHeight / maskBitmap.PixelHeight));
            maskBitmap.Freeze();
        }

        // Both images become Bgra32, four bytes per pixel in blue, green, red, alpha order, so the
        // row stride is simply width times 4.
        sourceBitmap = ConvertBitmapFormat(sourceBitmap, PixelFormats.Bgra32);
        maskBitmap = ConvertBitmapFormat(maskBitmap, PixelFormats.Bgra32);
        var stride = sourceBitmap.PixelWidth * 4;
        // Both buffers use the source dimensions, which assumes the scaled mask now matches the
        // source pixel for pixel.
        var sourcePixels = new byte[stride * sourceBitmap.PixelHeight];
        var maskPixels = new byte[stride * sourceBitmap.PixelHeight];
        sourceBitmap.CopyPixels(sourcePixels, stride, 0);
        maskBitmap.CopyPixels(maskPixels, stride, 0);

        // Decided once for the whole mask from its border, not pixel by pixel.
        var invertMask = ShouldInvertAlphaMask(
            maskPixels,
            sourceBitmap.PixelWidth,
            sourceBitmap.PixelHeight,
            stride);

        for (var offset = 0; offset < sourcePixels.Length; offset += 4)
        {
            // Weights 29, 150 and 77 add up to 256, so the shift by 8 keeps the 0–255 range: white
            // gives 255, black 0, and grey 128 gives 128.
            var luminance = (maskPixels[offset] * 29 +
                maskPixels[offset + 1] * 150 +
                maskPixels[offset + 2] * 77) >> 8;
            if (invertMask)
            {
                luminance = 255 - luminance;
            }

            // Multiplies rather than replaces, so pixels already transparent in the source stay
            // transparent; an opaque pixel under mask value 128 ends at alpha 128.
            sourcePixels[offset + 3] = (byte)(sourcePixels[offset + 3] * luminance / 255);
        }

        var outputBitmap = BitmapSource.Create(
            sourceBitmap.PixelWidth,
            sourceBitmap.PixelHeight,
            sourceBitmap.DpiX,
            sourceBitmap.DpiY,
            PixelFormats.Bgra32,
            null,
            sourcePixels,
            stride);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(outputBitmap));
        // The same temp folder the provider downloads use.
        var outputDirectory = Path.Combine(Path.GetTempPath(), "RentatorModelsLab");
        Directory.CreateDirectory(outputDirectory);
        var outputPath = Path.Combine(
            outputDirectory,
            BuildSafeFileName(asset.Name) + "-" + asset.Id + "-alpha.png");
        using var output = File.Create(outputPath);
        encoder.Save(output);
        return outputPath;
    }

    /// <summary>
    /// Removes a flat background without any remote call. The background colour and tolerance are
    /// learned from the image border, and transparency is then flood-filled inward from the border.
    /// When the role mentions "distant", bright sky joined to the top is also cleared.
    /// </summary>
    private static string CreateEdgeKeyedAlphaImage(MediaAsset asset, string sourceImagePath, string role)
    {
        var source = ConvertBitmapFormat(LoadBitmapSource(sourceImagePath), PixelFormats.Bgra32);
        var width = source.PixelWidth;
        var height = source.PixelHeight;
        var stride = width * 4;
        var pixels = new byte[stride * height];
        source.CopyPixels(pixels, stride, 0);

        // Capacity covers every border pixel; the exact count is a little lower because corners
        // are visited once.
        var borderBlue = new List<byte>((width + height) * 2);
        var borderGreen = new List<byte>((width + height) * 2);
        var borderRed = new List<byte>((width + height) * 2);
        void AddBorderSample(int x, int y)
        {
            var offset = y * stride + x * 4;
            borderBlue.Add(pixels[offset]);
            borderGreen.Add(pixels[offset + 1]);
            borderRed.Add(pixels[offset + 2]);
        }

        // Top and bottom rows, then the side columns without their corners, so each border pixel
        // is sampled once. A 100×50 image gives 200 + 96 = 296 samples; a one-row image samples
        // only that row.
        for (var x = 0; x < width; x++)
        {
            AddBorderSample(x, 0);
            if (height > 1)
            {
                AddBorderSample(x, height - 1);
            }
        }
        for (var y = 1; y < height - 1; y++)
        {
            AddBorderSample(0, y);
            if (width > 1)
            {
                AddBorderSample(width - 1, y);
            }
        }

        // Each channel's median is taken on its own, so the background colour may mix channel
        // values from different pixels.
        borderBlue.Sort();
        borderGreen.Sort();
        borderRed.Sort();
        var backgroundBlue = borderBlue[borderBlue.Count / 2];
        var backgroundGreen = borderGreen[borderGreen.Count / 2];
        var backgroundRed = borderRed[borderRed.Count / 2];

        // Straight-line distance in RGB, truncated: a difference of (3, 4, 0) gives 5, and (1, 1,
        // 1) gives 1.
        int ColorDistance(int x, int y)
        {
            var offset = y * stride + x * 4;
            var blue = pixels[offset] - backgroundBlue;
            var green = pixels[offset + 1] - backgroundGreen;
            var red = pixels[offset + 2] - backgroundRed;
            return (int)Math.Sqrt(blue * blue + green * green + red * red);
        }

        // Filled in the same border order as the colour samples, so the array is exactly full.
        var distances = new int[borderBlue.Count];
        var distanceCount = 0;
        for (var x = 0; x < width; x++)
        {
            distances[distanceCount++] = ColorDistance(x, 0);
            if (height > 1)
            {
                distances[distanceCount++] = ColorDistance(x, height - 1);
            }
        }
        for (var y = 1; y < height - 1; y++)
        {
            distances[distanceCount++] = ColorDistance(0, y);
            if (width > 1)
            {
                distances[distanceCount++] = ColorDistance(width - 1, y);
            }
        }
        Array.Sort(distances);
        var borderMedianDistance = distances[distances.Length / 2];
        // For 296 samples the median is index 148 and the 82nd percentile index floor(295 × 0.82)
        // = 241.
        var borderP82Distance = distances[(int)Math.Floor((distances.Length - 1) * 0.82)];
        // Distances up to transparentStart become fully clear; the ramp ends at opaqueThreshold. A
        // median of 4 and a percentile of 20 give a start of 18 (14 raised to the minimum) and an
        // opaque limit of max(46, 44) = 46, raised to 52.
        var transparentStart = Math.Clamp(borderMedianDistance + 10, 18, 62);
        var opaqueThreshold = Math.Clamp(Math.Max(transparentStart + 28, borderP82Distance + 24), 52, 128);

        // Only background reachable from the border is keyed, so a background-coloured area fully
        // enclosed by the subject keeps its alpha.
        var reachableBackground = new bool[width * height];
        var queue = new int[width * height];
        var queueStart = 0;
        var queueEnd = 0;
        // A pixel is marked before it is queued, so each enters the queue at most once and the
        // width×height queue cannot overflow.
        void EnqueueIfBackground(int x, int y)
        {
            var pixelIndex = y * width + x;
            if (reachableBackground[pixelIndex] || ColorDistance(x, y) > opaqueThreshold)
            {
                return;
            }
            reachableBackground[pixelIndex] = true;
            queue[queueEnd++] = pixelIndex;
        }

        // Seeds are the border pixels that are close enough to the background colour; the rest of
        // the border blocks the fill.
        for (var x = 0; x < width; x++)
        {
            EnqueueIfBackground(x, 0);
            if (height > 1)
            {
                EnqueueIfBackground(x, height - 1);
            }
        }
        for (var y = 1; y < height - 1; y++)
        {
            EnqueueIfBackground(0, y);
            if (width > 1)
            {
                EnqueueIfBackground(width - 1, y);
            }
        }

        // Breadth-first fill over the four direct neighbours; any pixel farther than
        // opaqueThreshold from the background stops it.
        while (queueStart < queueEnd)
        {
            var pixelIndex = queue[queueStart++];
            var x = pixelIndex % width;
            var y = pixelIndex / width;
            if (x > 0) EnqueueIfBackground(x - 1, y);
            if (x + 1 < width) EnqueueIfBackground(x + 1, y);
            if (y > 0) EnqueueIfBackground(x, y - 1);
            if (y + 1 < height) EnqueueIfBackground(x, y + 1);
        }

        for (var pixelIndex = 0; pixelIndex < reachableBackground.Length; pixelIndex++)
        {
            if (!reachableBackground[pixelIndex])
            {
                continue;
            }
            var x = pixelIndex % width;
            var y = pixelIndex / width;
            var distance = ColorDistance(x, y);
            // With a start of 18 and a limit of 52, distance 35 gives (35 − 18) × 255 / 34 = 127;
            // distance 18 or less gives 0, and distance 52 or more gives 255, which leaves the
            // pixel's alpha unchanged.
            var alpha = distance <= transparentStart
                ? 0
                : (distance - transparentStart) * 255 / Math.Max(1, opaqueThreshold - transparentStart);
            alpha = Math.Clamp(alpha, 0, 255);
            var alphaOffset = pixelIndex * 4 + 3;
            // Multiplies the existing alpha, so a pixel that was already partly transparent only
            // gets more transparent.
            pixels[alphaOffset] = (byte)(pixels[alphaOffset] * alpha / 255);
        }

        // Matched as a substring in any case, for example a role containing "Distant".
        if (role.Contains("distant", StringComparison.OrdinalIgnoreCase))
        {
            RemoveConnectedDistantSky(pixels, width, height);
        }

        var output = BitmapSource.Create(
            width,
            height,
            source.DpiX,
            source.DpiY,
            PixelFormats.Bgra32,
            null,
            pixels,
            stride);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(output));
        var outputDirectory = Path.Combine(Path.GetTempPath(), "RentatorModelsLab");
        Directory.CreateDirectory(outputDirectory);
        var outputPath = Path.Combine(
            outputDirectory,
            BuildSafeFileName(asset.Name) + "-" + asset.Id + "-edge-alpha.png");
        using var stream = File.Create(outputPath);
        encoder.Save(stream);
        return outputPath;
    }

    /// <summary>
    /// Clears the bright region joined to the upper part of an already keyed image, in place,
    /// provided that region is neither tiny nor most of the picture. Pixels next to the cleared
    /// area are softened.
    /// </summary>
    private static void RemoveConnectedDistantSky(byte[] pixels, int width, int height)
    {
        byte Alpha(int pixelIndex) => pixels[pixelIndex * 4 + 3];
        int Luminance(int pixelIndex)
        {
            var offset = pixelIndex * 4;
            // Same 29/150/77 weighting as the mask luminance, over bytes in blue, green, red
            // order.
            return (pixels[offset] * 29 + pixels[offset + 1] * 150 + pixels[offset + 2] * 77) >> 8;
        }

        var histogram = new int[256];
        var histogramCount = 0;
        long luminanceSum = 0;
        // Only pixels with alpha above 20 count, so areas already keyed out do not sway the
        // threshold.
        for (var i = 0; i < width * height; i++)
        {
            if (Alpha(i) <= 20) continue;
            var luminance = Luminance(i);
            histogram[luminance]++;
            histogramCount++;
            luminanceSum += luminance;
        }
        // A fully transparent image is left as it is.
        if (histogramCount == 0) return;

        // Otsu's method: each split point is scored by leftCount × rightCount × (leftMean −
        // rightMean)², which is the between-class variance without its constant divisor, so the
        // best split is the same.
        long leftSum = 0;
        int leftCount = 0;
        double bestVariance = 0;
        // Kept when no split scores above zero, as when every visible pixel has the same
        // luminance.
        var bestThreshold = 160;
        for (var threshold = 0; threshold < histogram.Length; threshold++)
        {
            leftCount += histogram[threshold];
            if (leftCount == 0) continue;
            var rightCount = histogramCount - leftCount;
            // Once every pixel is on the left side there is nothing left to compare, so the search
            // stops.
            if (rightCount == 0) break;
            leftSum += (long)threshold * histogram[threshold];
            var leftMean = (double)leftSum / leftCount;
            var rightMean = (double)(luminanceSum - leftSum) / rightCount;
            var variance = (double)leftCount * rightCount * Math.Pow(leftMean - rightMean, 2);
            if (variance > bestVariance)
            {
                bestVariance = variance;
                bestThreshold = threshold;
            }
        }

        // The sky threshold sits 14 below the split and is held between 88 and 212: a split of 150
        // gives 136, 60 gives 88, and 240 gives 212.
        var skyThreshold = Math.Clamp(bestThreshold - 14, 88, 212);
        var connectedSky = new bool[width * height];
        var queue = new int[width * height];
        var queueStart = 0;
        var queueEnd = 0;
        // Rejects indexes outside the image, pixels already taken, nearly transparent pixels
        // (alpha 8 or less) and pixels darker than the sky threshold.
        void EnqueueIfSky(int pixelIndex)
        {
            if (pixelIndex < 0 || pixelIndex >= connectedSky.Length || connectedSky[pixelIndex] ||
                Alpha(pixelIndex) <= 8 || Luminance(pixelIndex) < skyThreshold)
            {
                return;
            }
            connectedSky[pixelIndex] = true;
            queue[queueEnd++] = pixelIndex;
        }

        // Seeds come only from the top three quarters: 6 rows for a height of 8, and at least 1
        // row.
        var borderBandHeight = Math.Max(1, height * 3 / 4);
        // Per column, only the first visible pixel from the top is tried, and the scan stops there
        // even if it is too dark. Sky under an already cleared border can still be seeded, but a
        // dark top edge does not seed anything below it.
        for (var x = 0; x < width; x++)
        {
            for (var y = 0; y < borderBandHeight; y++)
            {
                var pixelIndex = y * width + x;
                if (Alpha(pixelIndex) <= 8) continue;
                EnqueueIfSky(pixelIndex);
                break;
            }
        }
        // The left and right edges inside the band are seeds too, letting sky that meets the sides
        // be reached.
        for (var y = 0; y < borderBandHeight; y++)
        {
            EnqueueIfSky(y * width);
            if (width > 1) EnqueueIfSky(y * width + width - 1);
        }

        // Four-neighbour fill over bright visible pixels; it may run below the seeding band.
        while (queueStart < queueEnd)
        {
            var pixelIndex = queue[queueStart++];
            var x = pixelIndex % width;
            var y = pixelIndex / width;
            if (x > 0) EnqueueIfSky(pixelIndex - 1);
            if (x + 1 < width) EnqueueIfSky(pixelIndex + 1);
            if (y > 0) EnqueueIfSky(pixelIndex - width);
            if (y + 1 < height) EnqueueIfSky(pixelIndex + width);
        }

        // Sanity range against the visible-pixel count: with 10,000 visible pixels, the fill must
        // cover between 200 and 8,200 pixels or nothing is changed.
        if (queueEnd < histogramCount * 0.02 || queueEnd > histogramCount * 0.82)
        {
            return;
        }

        // All pixels of the filled region become fully transparent.
        for (var i = 0; i < connectedSky.Length; i++)
        {
            if (connectedSky[i]) pixels[i * 4 + 3] = 0;
        }

        // Visible pixels touching the removed sky have their alpha capped at 144, which softens
        // the cut edge without raising any alpha.
        for (var i = 0; i < connectedSky.Length; i++)
        {
            if (connectedSky[i] || Alpha(i) <= 8) continue;
            var x = i % width;
            var y = i / width;
            var touchesRemovedSky =
                (x > 0 && connectedSky[i - 1]) ||
                (x + 1 < width && connectedSky[i + 1]) ||
                (y > 0 && connectedSky[i - width]) ||
                (y + 1 < height && connectedSky[i + width]);
            if (touchesRemovedSky)
            {
                pixels[i * 4 + 3] = Math.Min(Alpha(i), (byte)144);
            }
        }
    }

    private static BitmapSource LoadBitmapSource(string path)
    {
        using var stream = File.OpenRead(path);
        // OnLoad decodes everything before the stream is closed by the using. Only the first frame
        // is taken and its own pixel format is kept; conversion happens later where it is needed.
        var frame = BitmapDecoder.Create(
            stream,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad).Frames[0];
        // Frozen so the image is read-only and can be used from any thread.
        frame.Freeze();
        return frame;
    }

    /// <summary>
    /// Keeps letters, digits, spaces, hyphens and underscores, collapses runs of whitespace and
    /// caps the result at 60 characters. A name with nothing safe in it gives an empty string.
    /// </summary>
    private static string BuildSafeFileName(string name)
    {
        // Every character that is not a letter, digit, hyphen or underscore becomes a space, and
        // letters include non-ASCII ones: "Night Sky: v2!" becomes "Night Sky v2".
        var kept = new string((name ?? "").Select(item => char.IsLetterOrDigit(item) || item is '-' or '_' ? item : ' ').ToArray());
        var safe = string.Join(' ', kept.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // The trim after cutting drops a space left at position 60.
        return safe.Length <= 60 ? safe : safe[..60].TrimEnd();
    }

    /// <summary>
    /// The MIME type is chosen from the file extension alone; the file's bytes are not inspected.
    /// </summary>
    private static async Task<string> BuildImageDataUriAsync(string imagePath)
    {
        // Any extension other than jpg, jpeg or webp is labelled image/png.
        var mimeType = Path.GetExtension(imagePath).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            _ => "image/png"
        };
        return $"data:{mimeType};base64,{Convert.ToBase64String(await File.ReadAllBytesAsync(imagePath))}";
    }

    /// <summary>
    /// Returns the same instance when no conversion is needed; otherwise the converted bitmap is
    /// frozen like the loaded ones.
    /// </summary>
    private static BitmapSource ConvertBitmapFormat(BitmapSource source, PixelFormat format)
    {
        if (source.Format == format)
        {
            return source;
        }

        var converted = new FormatConvertedBitmap(source, format, null, 0);
        converted.Freeze();
        return converted;
    }

    /// <summary>
    /// Samples the mask border, which is background in a cut-out mask. A bright border means the
    /// mask marks the subject in black, so its luminance has to be inverted to act as alpha.
    /// </summary>
    private static bool ShouldInvertAlphaMask(byte[] maskPixels, int width, int height, int stride)
    {
        // Walks the border in the same order as the edge key, so each border pixel is counted
        // once.
        long luminanceSum = 0;
        var count = 0;
        void AddSample(int x, int y)
        {
            var offset = y * stride + x * 4;
            luminanceSum += (maskPixels[offset] * 29 + maskPixels[offset + 1] * 150 + maskPixels[offset + 2] * 77) >> 8;
            count++;
        }

        for (var x = 0; x < width; x++)
        {
            AddSample(x, 0);
            if (height > 1) AddSample(x, height - 1);
        }
        for (var y = 1; y < height - 1; y++)
        {
            AddSample(0, y);
            if (width > 1) AddSample(width - 1, y);
        }

        // The average border luminance must exceed 127 to invert; an all-white border averages
        // 255, and an image with no pixels never inverts.
        return count > 0 && luminanceSum / count > 127;
    }

    /// <summary>
    /// Whole seconds only: "45s", "2m 30s", "6m", "1h 5m".
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        // Fractions are dropped and negative spans become zero, so 59.9 seconds prints as "59s".
        var value = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(duration.TotalSeconds)));
        if (value.TotalHours >= 1)
        {
            // Seconds are dropped once an hour is reached, so 3725 seconds prints as "1h 2m".
            return $"{(int)value.TotalHours}h {value.Minutes}m";
        }
        if (value.TotalMinutes >= 1)
        {
            return value.Seconds == 0 ? $"{value.Minutes}m" : $"{value.Minutes}m {value.Seconds}s";
        }
        return $"{value.Seconds}s";
    }

    /// <summary>
    /// Looks for the first non-blank string property of that name, checking an object's own
    /// properties before descending into its children, so the shallowest match wins.
    /// An empty string means not found.
    /// </summary>
    private static string FindFirstJsonStringProperty(JsonElement element, string propertyName)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                // NameEquals compares ordinally, so the match is case-sensitive.
                if (property.NameEquals(propertyName) &&
                    property.Value.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(property.Value.GetString()))
                {
                    return property.Value.GetString()!;
                }
            }
            // Children are searched in property order and depth-first, so a match deep inside an
            // earlier property is returned before a shallower one in a later property.
            foreach (var property in element.EnumerateObject())
            {
                var nested = FindFirstJsonStringProperty(property.Value, propertyName);
                if (!string.IsNullOrEmpty(nested))
                {
                    return nested;
                }
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            // Array items are searched in order and the first hit wins.
            foreach (var item in element.EnumerateArray())
            {
                var nested = FindFirstJsonStringProperty(item, propertyName);
                if (!string.IsNullOrEmpty(nested))
                {
                    return nested;
                }
            }
        }

        return "";
    }

    /// <summary>
    /// Reads an integer from a top-level property, given either as a JSON number or as a numeric
    /// string; anything else yields the fallback.
    /// </summary>
    private static int ReadJsonInt(JsonElement element, string propertyName, int fallback)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(propertyName, out var value))
        {
            return fallback;
        }

        // "12" gives 12, while 12.5 or a number too large for an int gives the fallback.
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var number) => number,
            JsonValueKind.String when int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => fallback
        };
    }

    /// <summary>
    /// Takes the provider's own message from a JSON error body (errorMessage, message, error,
    /// detail, msg, in that order, at any depth; a bare "success" is not an error message); a body
    /// without one gives the fallback.
    /// </summary>
    private static string ExtractGeneratedMediaError(string responseBody, string fallback)
    {
        // An empty body or a challenge page is not worth parsing, so the caller's fallback is
        // used.
        if (string.IsNullOrWhiteSpace(responseBody) || IsCloudflareHtmlResponse(responseBody))
        {
            return fallback;
        }

        try
        {
            using var document = JsonDocument.Parse(responseBody);
            // Each name is searched through the whole document before the next one is tried, so a
            // deeply nested "errorMessage" beats a top-level "message".
            foreach (var name in new[] { "errorMessage", "message", "error", "detail", "msg" })
            {
                var message = FindFirstJsonStringProperty(document.RootElement, name);
                // A value of just "success" is skipped, so a body like {"msg":"success"} with
                // nothing else ends at the fallback.
                if (!string.IsNullOrWhiteSpace(message) && !message.Trim().Equals("success", StringComparison.OrdinalIgnoreCase))
                {
                    return CompactMessage(message);
                }
            }
        }
        catch (JsonException)
        {
        }

        return fallback;
    }

    /// <summary>
    /// Reads the track list (data.response.sunoData) of a record-info answer. Items that are not
    /// objects are skipped; an item still streaming has an empty AudioUrl.
    /// </summary>
    private static IReadOnlyList<SunoMusicResult> ExtractSunoMusicResults(JsonElement root)
    {
        // Only objects are descended into; a track list inside an array is not found.
        JsonElement? FindArray(JsonElement element)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            foreach (var property in element.EnumerateObject())
            {
                if (property.NameEquals("sunoData") && property.Value.ValueKind == JsonValueKind.Array)
                {
                    return property.Value;
                }
            }
            foreach (var property in element.EnumerateObject())
            {
                if (FindArray(property.Value) is { } nested)
                {
                    return nested;
                }
            }
            return null;
        }

        // No track list yet gives an empty list, which the poller treats as unfinished.
        if (FindArray(root) is not { } tracks)
        {
            return [];
        }

        // Each object becomes one result; a missing field is read through the same string and
        // number helpers as everywhere else.
        return tracks.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.Object)
            .Select(item => new SunoMusicResult(
                ReadJsonString(item, "id"),
                ReadJsonString(item, "audioUrl"),
                ReadJsonString(item, "sourceAudioUrl"),
                ReadJsonString(item, "imageUrl"),
                ReadJsonString(item, "title"),
                ReadJsonDouble(item, "duration")))
            .ToList();
    }

    /// <summary>
    /// A challenge page from the provider's Cloudflare front: HTML that names Cloudflare or its
    /// challenge scripts.
    /// </summary>
    private static bool IsCloudflareHtmlResponse(string responseBody)
    {
        // Leading whitespace is ignored, but the body must start with '<', so a JSON error that
        // mentions a challenge is not counted.
        var text = responseBody.TrimStart();
        return text.StartsWith('<') &&
            (text.Contains("cloudflare", StringComparison.OrdinalIgnoreCase) ||
             text.Contains("cf-ray", StringComparison.OrdinalIgnoreCase) ||
             text.Contains("challenge-platform", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsHttpOrHttpsUrl(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// Builds the message shown for a failed provider call, using the provider's own words where
    /// the body carries them.
    /// </summary>
    private static string ExtractModelsLabImageResponseError(string responseBody, int statusCode)
    {
        if (IsCloudflareHtmlResponse(responseBody))
        {
            return $"The image provider answered HTTP {statusCode} with a browser challenge page instead of a result. Try again later.";
        }

        try
        {
            using var document = JsonDocument.Parse(responseBody);
            var root = document.RootElement;
            // ModelsLab sends its message as "message" (sometimes spelled "messege"), either as
            // text or as an object of field errors.
            foreach (var name in new[] { "message", "messege", "error", "tip" })
            {
                // Only top-level properties are read here, unlike the any-depth search in
                // ExtractGeneratedMediaError.
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value))
                {
                    // Non-string values are flattened: {"message":{"width":["too large"]}} gives
                    // "too large".
                    var text = value.ValueKind == JsonValueKind.String
                        ? value.GetString() ?? ""
                        : string.Join(" ", Flatten(value));
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        return CompactMessage(text);
                    }
                }
            }
        }
        catch (JsonException)
        {
        }

        // Used for bodies that are not JSON or have none of the listed properties.
        return $"The image provider returned HTTP {statusCode}.";

        // Collects the strings at any depth in order; numbers, booleans and nulls are dropped.
        static IEnumerable<string> Flatten(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    yield return element.GetString() ?? "";
                    break;
                case JsonValueKind.Array:
                    foreach (var item in element.EnumerateArray().SelectMany(Flatten))
                        yield return item;
                    break;
                case JsonValueKind.Object:
                    foreach (var item in element.EnumerateObject().SelectMany(property => Flatten(property.Value)))
                        yield return item;
                    break;
            }
        }
    }

    /// <summary>
    /// A queued or processing answer is fetched again from {fetchPath}/{id} every few seconds (the
    /// provider's eta, 2 to 15 s) until it succeeds, fails or the timeout passes.
    /// </summary>
    private static async Task<string> WaitForModelsLabResultAsync(
        string responseBody,
        string apiKey,
        string fetchPath,
        TimeSpan timeout)
    {
        var startedAt = DateTimeOffset.UtcNow;
        while (true)
        {
            string status;
            string id;
            double eta;
            // The document is disposed before any await, so no parsed JSON is held across the
            // delay.
            using (var document = JsonDocument.Parse(responseBody))
            {
                var root = document.RootElement;
                status = ReadJsonString(root, "status");
                id = ReadJsonString(root, "id");
                // When the provider gives no eta, 5 seconds is assumed.
                eta = ReadJsonDouble(root, "eta") ?? 5;
            }

            // Reported as HTTP 200 because the call itself succeeded and only the job failed.
            if (status.Equals("error", StringComparison.OrdinalIgnoreCase) ||
                status.Equals("failed", StringComparison.OrdinalIgnoreCase))
            {
                throw new HttpRequestException(ExtractModelsLabImageResponseError(responseBody, 200));
            }
            // Any other status, including success or an empty one, ends the wait and hands back
            // the body as it is.
            if (!status.Equals("processing", StringComparison.OrdinalIgnoreCase) &&
                !status.Equals("queued", StringComparison.OrdinalIgnoreCase))
            {
                return responseBody;
            }
            // A queued job cannot be fetched without an id, so polling cannot start.
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new InvalidOperationException("The image provider queued the job without an id to fetch it by.");
            }
            // Checked before sleeping, so the last wait can overrun the timeout by up to 15
            // seconds plus the request time.
            if (DateTimeOffset.UtcNow - startedAt >= timeout)
            {
                throw new TimeoutException($"The image provider did not finish within {FormatDuration(timeout)}.");
            }

            // An eta of 0.5 waits 2 seconds; an eta of 40 waits 15.
            await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(eta, 2, 15)));
            // Fetched with a POST whose body carries only the key; the job id goes in the path,
            // escaped.
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                $"https://modelslab.com/api/v6/{fetchPath}/{Uri.EscapeDataString(id)}");
            request.Content = new StringContent(JsonSerializer.Serialize(new { key = apiKey }, GeneratedMediaJsonOptions), Encoding.UTF8, "application/json");
            using var response = await GoogleAiHttpClient.SendAsync(request);
            responseBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode || IsCloudflareHtmlResponse(responseBody))
            {
                throw new HttpRequestException(ExtractModelsLabImageResponseError(responseBody, (int)response.StatusCode));
            }
        }
    }

    /// <summary>
    /// The first non-blank string in "output" (an array or a single string).
    /// </summary>
    private static string ExtractFirstModelsLabOutputString(string responseBody)
    {
        // Only a top-level "output" is read; non-string entries are skipped and the result is
        // trimmed.
        using var document = JsonDocument.Parse(responseBody);
        if (document.RootElement.ValueKind == JsonValueKind.Object &&
            document.RootElement.TryGetProperty("output", out var output))
        {
            var first = output.ValueKind == JsonValueKind.Array
                ? output.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString() ?? "")
                    .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item))
                : output.ValueKind == JsonValueKind.String ? output.GetString() : null;
            if (!string.IsNullOrWhiteSpace(first))
            {
                return first.Trim();
            }
        }

        throw new InvalidOperationException("The image provider finished without returning an output.");
    }

    /// <summary>
    /// The output image, or when "output" is empty the provider's proxy or future links, or a
    /// single "link"/"url".
    /// </summary>
    private static string ExtractModelsLabImageReference(string responseBody)
    {
        using var document = JsonDocument.Parse(responseBody);
        var root = document.RootElement;
        if (root.ValueKind == JsonValueKind.Object)
        {
            // Tried in this order, so "output" always wins when it has a usable string.
            foreach (var name in new[] { "output", "proxy_links", "future_links", "link", "url" })
            {
                if (!root.TryGetProperty(name, out var value))
                {
                    continue;
                }
                // An empty or all-blank array falls through to the next property name.
                var reference = value.ValueKind == JsonValueKind.Array
                    ? value.EnumerateArray()
                        .Where(item => item.ValueKind == JsonValueKind.String)
                        .Select(item => item.GetString() ?? "")
                        .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item))
                    : value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                if (!string.IsNullOrWhiteSpace(reference))
                {
                    return reference.Trim();
                }
            }
        }

        throw new InvalidOperationException("The image provider did not return an image.");
    }

    /// <summary>
    /// Only http(s) results are kept on the asset; a data URI is not stored, and an earlier URL is
    /// removed so the asset never points at a previous result.
    /// </summary>
    private static void RememberModelsLabOutputUrl(MediaAsset asset, string imageReference)
    {
        if (IsHttpOrHttpsUrl(imageReference))
        {
            asset.Metadata[ModelsLabOutputUrlMetadataKey] = imageReference;
        }
        else
        {
            asset.Metadata.Remove(ModelsLabOutputUrlMetadataKey);
        }
    }

    /// <summary>
    /// Writes a data URI or downloads a URL into the ModelsLab temp folder as
    /// {name}-{id}{suffix}{extension}, the extension following the image type.
    /// </summary>
    private static async Task<string> DownloadModelsLabImageReferenceAsync(MediaAsset asset, string imageReference, string suffix)
    {
        byte[] bytes;
        string mimeType;
        if (imageReference.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            // For "data:image/webp;base64,AAAA" the MIME type is "image/webp" and the part after
            // the comma is decoded.
            var comma = imageReference.IndexOf(',');
            if (comma < 0)
            {
                throw new InvalidOperationException("The image provider returned an unreadable data URI.");
            }
            // The payload is always decoded as base64, whether or not ";base64" is present.
            mimeType = imageReference[5..comma].Split(';')[0];
            try
            {
                bytes = Convert.FromBase64String(imageReference[(comma + 1)..]);
            }
            catch (FormatException exception)
            {
                throw new InvalidOperationException("The image provider returned an unreadable data URI.", exception);
            }
        }
        else
        {
            // Any scheme other than http or https is rejected before a request is made.
            if (!IsHttpOrHttpsUrl(imageReference))
            {
                throw new InvalidOperationException("The image provider returned an output that is neither a URL nor an image.");
            }
            // A plain GET with no key; the output link must be reachable on its own.
            using var response = await GoogleAiHttpClient.GetAsync(imageReference);
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"The image download returned HTTP {(int)response.StatusCode}.");
            }
            bytes = await response.Content.ReadAsByteArrayAsync();
            mimeType = response.Content.Headers.ContentType?.MediaType ?? "";
            // An HTML answer is treated as an error page, for example a challenge page, rather
            // than saved as an image.
            if (mimeType.Contains("html", StringComparison.OrdinalIgnoreCase))
            {
                throw new HttpRequestException(ExtractModelsLabImageResponseError(Encoding.UTF8.GetString(bytes), (int)response.StatusCode));
            }
            // For a generic type such as application/octet-stream, the type is guessed from the
            // URL path: ".../out.jpg" gives image/jpeg.
            if (!mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                mimeType = Path.GetExtension(new Uri(imageReference).AbsolutePath).ToLowerInvariant() switch
                {
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".webp" => "image/webp",
                    _ => "image/png"
                };
            }
        }

        // A zero-byte body fails here instead of leaving an empty file behind.
        if (bytes.Length == 0)
        {
            throw new IOException("The image provider returned an empty image.");
        }

        // Any unlisted type, such as image/gif, is saved with a .png extension.
        var extension = mimeType.ToLowerInvariant() switch
        {
            "image/jpeg" or "image/jpg" => ".jpg",
            "image/webp" => ".webp",
            _ => ".png"
        };
        var directory = Path.Combine(Path.GetTempPath(), "RentatorModelsLab");
        Directory.CreateDirectory(directory);
        // For an asset named "Hero" with suffix "-mask" and a PNG, the file is
        // "Hero-{id}-mask.png"; an existing file with that name is overwritten.
        var path = Path.Combine(directory, BuildSafeFileName(asset.Name) + "-" + asset.Id + suffix + extension);
        await File.WriteAllBytesAsync(path, bytes);
        return path;
    }
}
