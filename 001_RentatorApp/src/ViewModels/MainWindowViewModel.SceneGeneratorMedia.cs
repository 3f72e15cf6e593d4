/*
 * Turns a written scene brief into a layered scene plan, then renders each planned layer as an
 * image asset, with helpers for caption checks and alpha trimming. Planning makes two chained
 * language-model requests: the first returns a scene direction, and its serialized JSON is
 * embedded in the second, which returns the layer elements that are then normalized into
 * SceneGeneratorPlan and persisted. Media generation needs that plan, builds ModelsLab options
 * from the canvas size, ensures a media folder, then for each element creates a placeholder asset,
 * runs a credit-reserved image request and imports the downloaded file. Each public entry point
 * clears its busy flag in a finally block, so a failed run never leaves it set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rentator.App.Infrastructure;
using Rentator.Core.Studio;
using Rentator.Persistence;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Clears the previous plan and error before any request, so a failed run ends with no plan at
    /// all rather than a stale one; the catch block also persists that empty result.
    /// </summary>
    async Task GenerateSceneGeneratorPlanAsync()
    {
        // The trimmed brief is reused in both prompts and later stored as the plan summary.
        var brief = SceneGeneratorBrief.Trim();
        if (string.IsNullOrWhiteSpace(brief))
        {
            StatusMessage = "Write a scene brief before generating a plan.";
            return;
        }

        SceneGeneratorPlan = null;
        SceneGeneratorPlanError = "";
        // Selects tab index 1 before the work starts and again on both the success and failure
        // paths, so the view ends on the same tab whichever way the run finishes.
        SceneGeneratorSelectedTabIndex = 1;
        IsSceneGeneratorPlanLoading = true;
        StatusMessage = "The scene director is defining a shared visual language.";

        try
        {
            // The user message carries the canvas size and aspect ratio; for 1920x1080 the ratio
            // prints as 1.778, and Math.Max(1, Height) makes a zero height divide by 1 instead of
            // 0.
            var direction = await RequestDeepSeekJsonAsync<SceneGeneratorDirectionResponse>(
                """
                You are the scene director and production designer for a premium static-layer 2.5D video. Return one valid JSON object only, without markdown.
                JSON schema:
                {
                  "title":"short scene title",
                  "durationSeconds":8,
                  "artDirection":"one cohesive visual treatment, medium, texture, realism level, and recurring style anchors",
                  "palette":"specific dominant, supporting, and accent colors",
                  "lighting":"time of day, light direction, softness, contrast, and atmosphere",
                  "camera":"shot size, lens character, eye level, perspective, horizon, and depth of field",
                  "masterPrompt":"English prompt for a clean full-frame environment master plate with deliberate empty space for the main subject"
                }
                durationSeconds must be between 4 and 20. Choose exactly one coherent medium and realism level; never mix photorealism,
                vector art, watercolor, 3D render, collage, or anime in the same direction. The master plate establishes palette,
                perspective, lighting, lens, and texture for every derived asset. It must contain the complete uninhabited environment
                with zero people, humans, figures, characters, animals, or subject silhouettes, plus no foreground occluder, text, or
                chroma background. Preserve enough overscan for camera movement.
                Keep title under 60 characters, artDirection/palette/lighting/camera under 220 characters
                each, and masterPrompt under 700 characters. Do not return fields outside the schema.
                Use the user's language for title and summary; all generation fields must be English. This is a json task.
                """,
                $"""
                Canvas: {Project.Canvas.Width}x{Project.Canvas.Height} ({Project.Canvas.Width / (double)Math.Max(1, Project.Canvas.Height):0.###} aspect ratio).
                Brief:
                {brief}
                """,
                maxTokens: 1800,
                allowMultipartRepair: false,
                careful: true,
                onFastResult: SaveLastSceneGeneratorSceneDirectorResponse);

            StatusMessage = "The motion designer is separating depth planes and choreographing timekeys.";
            // The first response is serialized back to JSON and embedded as the approved
            // direction, so the second request sees the values exactly as the first stage
            // deserialized them.
            var approvedDirectionJson = JsonSerializer.Serialize(direction, GeneratedMediaJsonOptions);
            var response = await RequestDeepSeekJsonAsync<SceneGeneratorPlanResponse>(
                """
                You are an expert motion designer decomposing a scene into editable static image layers. Return one valid JSON object only, without markdown.
                The first element is the opaque master environment plate. Every later element is a single isolated subject, connected
                terrain strip, prop, or foreground cluster that can be alpha-matted after generation and must visually match the master.
                JSON schema:
                {
                  "elements":[
                    {
                      "name":"short layer name",
                      "role":"base-background | distant-background | midground | ground | subject | foreground | prop",
                      "prompt":"English image prompt describing only this layer",
                      "widthRatio":1.0,
                      "heightRatio":1.0,
                      "centerXRatio":0.5,
                      "centerYRatio":0.5,
                      "requiresAlpha":true,
                      "usesMasterReference":false,
                      "zOrder":0,
                      "timeKeys":[
                        {
                          "atRatio":0.0,
                          "offsetXRatio":0.0,
                          "offsetYRatio":0.0,
                          "scale":1.0,
                          "opacity":1.0,
                          "rotation":0.0,
                          "blurRadius":0.0,
                          "easing":"CubicInOut"
                        }
                      ]
                    }
                  ]
                }
                Create 3 to 6 elements. Element 0 must be role base-background, requiresAlpha false, usesMasterReference false,
                and its prompt must reuse the supplied masterPrompt. All other elements requireAlpha true, usesMasterReference false,
                and must match the supplied art direction, palette, lighting, camera, and seed without copying supporting scenery.
                Every prompt is the complete final image-generation prompt that Rentator will show and send verbatim. For every alpha
                layer, describe only the requested isolated subject, prop, terrain strip, or foliage cluster; never describe or
                request sky, sunset, horizon, atmosphere, complete landscape, scenery, supporting objects, floor, or cast shadows.
                End every alpha-layer prompt with this exact sentence: "Background: perfectly uniform solid #FF00FF (magenta), with no gradient,
                texture, horizon, floor, scenery, shadow, or additional objects." The base-background prompt must never contain that
                sentence and remains the only complete opaque environment.
                Do not create atmosphere, fog, light-ray, shadow-only, particle, or disconnected scatter layers. Each alpha layer
                must describe exactly one clean connected silhouette or cluster, fully visible, uncropped, and occupying most of its
                generation frame.

                widthRatio/heightRatio define the editable layer box relative to the canvas. center ratios define its intended
                placement. zOrder 0 is bottom/back. Supply 3 to 5 timeKeys for every moving layer, including immutable boundaries at
                atRatio 0 and 1. Use only Linear, CubicIn, CubicOut, CubicInOut, or SineInOut. Choreograph one coherent camera move:
                distant layers travel least, foreground most, and the subject follows the requested action. Avoid constant-speed
                sliding; use pauses and eased acceleration. Keep all layers visible for the full shot unless a deliberate reveal is
                required. Return only the elements object. This is a json task.
                """,
                $"""
                Original brief:
                {brief}

                Approved scene direction:
                {approvedDirectionJson}
                """,
                maxTokens: 8000,
                allowMultipartRepair: false,
                careful: true,
                onFastResult: SaveLastSceneGeneratorMotionDesignerResponse);
            // Null-conditional counts make a response with no Elements list log 0 element(s)
            // instead of throwing before normalization.
            WriteSceneGeneratorPlanningDiagnostic(
                $"Deserialized {response.Elements?.Count ?? 0} element(s); " +
                $"{response.Elements?.Count(element => !string.IsNullOrWhiteSpace(element.Prompt)) ?? 0} contain a non-empty prompt.");

            // Title and duration are taken from the direction response and the summary from the
            // raw brief, overwriting anything the motion designer stage returned in those fields.
            response.Title = direction.Title;
            response.Summary = brief;
            response.DurationSeconds = direction.DurationSeconds;
            var plan = NormalizeSceneGeneratorPlan(response, direction, brief);
            SceneGeneratorPlan = plan;
            PersistSceneGeneratorComposition();
            SceneGeneratorSelectedTabIndex = 1;
            // One element is counted as the master plate, so a normalized plan of 5 elements
            // reports 4 isolated layers.
            StatusMessage = $"Scene direction ready with one master plate and {plan.Elements.Count - 1} isolated layer(s).";
        }
        catch (Exception ex)
        {
            // Any exception from either request or from normalization lands here; the cleared plan
            // is persisted so the saved composition matches what the view now shows.
            SceneGeneratorPlan = null;
            PersistSceneGeneratorComposition();
            SceneGeneratorSelectedTabIndex = 1;
            SceneGeneratorPlanError = CompactAiProjectError(ex.Message);
            WriteSceneGeneratorPlanningFailure(SceneGeneratorPlanError);
            StatusMessage = $"Scene plan was not created. {SceneGeneratorPlanError}";
        }
        finally
        {
            IsSceneGeneratorPlanLoading = false;
        }
    }

    /// <summary>
    /// Generates every element of the current plan one at a time, continuing past elements whose
    /// failures the per-element method records on their assets.
    /// </summary>
    async Task GenerateSceneGeneratorMediaAsync()
    {
        var plan = SceneGeneratorPlan;
        if (plan is null || plan.Elements.Count == 0)
        {
            StatusMessage = "Generate a scene plan before generating scene media.";
            return;
        }

        ModelsLabImageGenerationOptions baseOptions;
        try
        {
            // Building options can throw InvalidOperationException; the message is shown and the
            // method returns before any flag, folder or plan state has changed.
            var dimensions = NormalizeModelsLabSceneDimensions(Project.Canvas.Width, Project.Canvas.Height);
            baseOptions = new ModelsLabImageGenerationOptions(
                ResolveModelsLabApiKey(),
                ModelsLabDefaultModel,
                dimensions.Width,
                dimensions.Height,
                ProjectFolder,
                IsGlobalMedia: false,
                ReferenceImagePath: null);
        }
        catch (InvalidOperationException ex)
        {
            StatusMessage = CompactMediaGenerationError(ex.Message);
            return;
        }

        // A folder is assigned once per plan and reused afterwards; the summary property is raised
        // because it is read from the same plan.
        if (string.IsNullOrWhiteSpace(plan.MediaFolder))
        {
            plan.MediaFolder = BuildUniqueSceneGeneratorFolder(plan.Title);
            OnPropertyChanged(nameof(SceneGeneratorPlanSummary));
        }

        // The case-insensitive check keeps the folder from being registered twice when its casing
        // differs.
        if (!Project.Settings.Workspace.MediaFolders.Contains(plan.MediaFolder, StringComparer.OrdinalIgnoreCase))
        {
            Project.Settings.Workspace.MediaFolders.Add(plan.MediaFolder);
        }

        // HasStartedMediaGeneration is set before the first request, so the plan counts as started
        // even if every element then fails.
        IsSceneGeneratorMediaGenerating = true;
        plan.HasStartedMediaGeneration = true;
        plan.RefreshGenerationState();
        StatusMessage = $"Generating {plan.Elements.Count} scene image layer(s) into {plan.MediaFolder}.";

        try
        {
            // Ascending ZOrder puts element 0, the back plate, first; OrderBy is stable, so
            // elements with equal ZOrder keep their plan order, and ToList fixes the sequence
            // before the awaits.
            var orderedElements = plan.Elements.OrderBy(item => item.ZOrder).ToList();
            foreach (var element in orderedElements)
            {
                // Failures of the types caught in GenerateSceneGeneratorElementMediaAsync are
                // recorded on the asset and the loop goes on; any other exception leaves the loop
                // and skips the summary, but the finally block still runs.
                await GenerateSceneGeneratorElementFromPlanAsync(element, baseOptions);
                plan.RefreshGenerationState();
            }

            // Points the media browser at the project scope and the plan's folder so the new
            // layers are shown.
            MediaScope = "Project";
            MediaFolderFilter = plan.MediaFolder;
            // Counts only elements that report IsReadyForComposition, so a run where 2 of 5 layers
            // failed reports 3/5.
            var generated = plan.Elements.Count(item => item.IsReadyForComposition);
            StatusMessage = $"Generated {generated}/{plan.Elements.Count} scene image layer(s) in {plan.MediaFolder}.";
        }
        finally
        {
            IsSceneGeneratorMediaGenerating = false;
            plan.RefreshGenerationState();
            PersistSceneGeneratorComposition();
            OnSceneGeneratorCommandAvailabilityChanged();
        }
    }

    /// <summary>
    /// Command entry for regenerating one element; it does nothing unless the parameter is an
    /// element view model and a plan exists.
    /// </summary>
    async Task GenerateSceneGeneratorElementFromPlanAsync(object? parameter)
    {
        if (parameter is not SceneGeneratorElementViewModel element ||
            SceneGeneratorPlan is not { } plan)
        {
            return;
        }

        ModelsLabImageGenerationOptions baseOptions;
        try
        {
            // Options are rebuilt from the current canvas on every call, so a canvas change
            // between runs is picked up.
            var dimensions = NormalizeModelsLabSceneDimensions(Project.Canvas.Width, Project.Canvas.Height);
            baseOptions = new ModelsLabImageGenerationOptions(
                ResolveModelsLabApiKey(),
                ModelsLabDefaultModel,
                dimensions.Width,
                dimensions.Height,
                ProjectFolder,
                IsGlobalMedia: false,
                ReferenceImagePath: null);
        }
        catch (InvalidOperationException ex)
        {
            StatusMessage = CompactMediaGenerationError(ex.Message);
            return;
        }

        // Unlike the whole-plan path, command availability is raised right after the busy flag is
        // set, before the request starts.
        IsSceneGeneratorMediaGenerating = true;
        plan.HasStartedMediaGeneration = true;
        OnSceneGeneratorCommandAvailabilityChanged();
        try
        {
            // Calls the overload taking options; the folder is assigned and registered inside it,
            // so MediaFolderFilter below reads a folder that is already set.
            await GenerateSceneGeneratorElementFromPlanAsync(element, baseOptions);
            MediaScope = "Project";
            MediaFolderFilter = plan.MediaFolder;
        }
        finally
        {
            IsSceneGeneratorMediaGenerating = false;
            plan.RefreshGenerationState();
            PersistSceneGeneratorComposition();
            OnSceneGeneratorCommandAvailabilityChanged();
        }
    }

    /// <summary>
    /// Per-element worker shared by both entry points; it repeats the folder checks because the
    /// single-element command can reach it before any folder was assigned.
    /// </summary>
    async Task GenerateSceneGeneratorElementFromPlanAsync(
        SceneGeneratorElementViewModel element,
        ModelsLabImageGenerationOptions baseOptions)
    {
        var plan = SceneGeneratorPlan;
        if (plan is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(plan.MediaFolder))
        {
            plan.MediaFolder = BuildUniqueSceneGeneratorFolder(plan.Title);
        }

        if (!Project.Settings.Workspace.MediaFolders.Contains(plan.MediaFolder, StringComparer.OrdinalIgnoreCase))
        {
            Project.Settings.Workspace.MediaFolders.Add(plan.MediaFolder);
        }

        // Options and prompt are built from this element, and the same prompt is stored on the
        // placeholder and sent to the request.
        var options = BuildSceneGeneratorImageGenerationOptions(baseOptions, element);
        var prompt = BuildSceneGeneratorImagePrompt(plan, element);
        element.Job.Label = element.Name;
        element.Job.Status = "Queued";
        element.Job.Detail = "Queued for image generation.";
        // The placeholder asset is created before any request and tagged with scene-generator and
        // the element's role, so a failure still leaves an asset that carries the error.
        element.Job.Asset = AddModelsLabImagePlaceholder(
            prompt,
            options,
            plan.MediaFolder,
            $"Scene {element.Name}",
            ["scene-generator", element.Role]);
        element.Job.Asset.Metadata[SceneGeneratorGenerationModeMetadataKey] = "direct-image";
        // InvariantCulture keeps the stored seed text independent of the user's locale.
        element.Job.Asset.Metadata["rentator.sceneGenerator.seed"] =
            plan.Seed.ToString(System.Globalization.CultureInfo.InvariantCulture);
        element.Job.Asset.Metadata["rentator.sceneGenerator.artDirection"] = plan.ArtDirection;
        element.Job.RefreshState();

        // An empty negative prompt is passed here, so the billed input size below counts only the
        // prompt's characters.
        await GenerateSceneGeneratorElementMediaAsync(plan, element, options, prompt, "");
        element.Job.RefreshState();
    }

    /// <summary>
    /// Requests, imports and reports one element's image, turning the caught failure types into
    /// status and metadata on the placeholder asset instead of exceptions.
    /// </summary>
    async Task GenerateSceneGeneratorElementMediaAsync(
        SceneGeneratorPlanViewModel plan,
        SceneGeneratorElementViewModel element,
        ModelsLabImageGenerationOptions options,
        string prompt,
        string negativePrompt)
    {
        // This throw sits before the try, so a missing placeholder is not written to the asset as
        // a failure but propagates to the caller.
        var asset = element.Job.Asset ?? throw new InvalidOperationException("Scene media placeholder is missing.");
        var generatedPath = "";
        try
        {
            // Removes any earlier error so a successful retry does not keep showing the previous
            // failure.
            asset.Metadata.Remove(ModelsLabErrorMetadataKey);
            // Passes null as the master reference path, so GenerateSceneGeneratorSourceImageAsync
            // takes its text-to-image branch whatever UsesMasterReference says.
            generatedPath = await GenerateSceneGeneratorSourceImageAsync(
                asset,
                element,
                options,
                prompt,
                negativePrompt,
                null,
                plan.Seed);

            SetGeneratedMediaAssetStatus(asset, ModelsLabStatusMetadataKey, "downloading", $"Importing {element.Name}.");
            ImportGeneratedModelsLabImage(
                asset,
                generatedPath,
                options,
                ["scene-generator"]);

            element.QualitySummary = "Generated image.";
            element.Job.Detail = "Generated image ready for the media browser.";
            StatusMessage = $"Generated {element.Name}.";
        }
        catch (Exception ex) when (
            ex is Services.DesktopPortalAuthException or HttpRequestException or IOException or JsonException or InvalidOperationException or TaskCanceledException or TimeoutException or InvalidDataException)
        {
            // Only the exception types listed in the filter reach this block; the compacted
            // message is written to both the asset metadata and the element's QualitySummary.
            var error = CompactMediaGenerationError(ex.Message);
            asset.Metadata[ModelsLabErrorMetadataKey] = error;
            element.QualitySummary = $"Generation failed: {error}";
            SetGeneratedMediaAssetStatus(asset, ModelsLabStatusMetadataKey, "failed", $"Scene media failed for {element.Name}: {error}");
        }
        finally
        {
            // Runs on both paths; generatedPath is still empty when the request threw before
            // returning a path.
            DeleteTemporaryFile(generatedPath);
        }
    }

    /// <summary>
    /// Chooses between a reference-image request and a text-to-image request and wraps either one
    /// in a credit reservation sized in megapixels.
    /// </summary>
    async Task<string> GenerateSceneGeneratorSourceImageAsync(
        MediaAsset asset,
        SceneGeneratorElementViewModel element,
        ModelsLabImageGenerationOptions options,
        string prompt,
        string negativePrompt,
        string? masterReferencePath,
        int seed)
    {
        // The reference branch needs both the element flag and a non-blank path; if either is
        // missing it falls through to text-to-image.
        if (element.UsesMasterReference && !string.IsNullOrWhiteSpace(masterReferencePath))
        {
            SetGeneratedMediaAssetStatus(asset, ModelsLabStatusMetadataKey, "generating", $"Matching {element.Name} to the master plate.");
            // Billed size is width times height over one million with a floor of 0.25: 1024x1024
            // gives 1.048576, while 512x384 gives 0.196608 and is raised to 0.25; InputSizeUnits
            // is the combined character count of both prompts.
            return await RunPortalBilledOperationAsync(
                CreateCreditReservationRequest(
                    ModelsLabProviderId,
                    "image-reference",
                    ModelsLabSceneReferenceModel,
                    "megapixel",
                    Math.Max(0.25m, (options.Width * options.Height) / 1000000m),
                    Width: options.Width,
                    Height: options.Height,
                    Count: 1,
                    InputSizeUnits: prompt.Length + negativePrompt.Length,
                    Description: $"Reference image generation: {element.Name}",
                    Metadata: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["assetId"] = asset.Id,
                        ["sceneElement"] = element.Name
                    }),
                () => RequestModelsLabReferenceImageAsync(
                    asset,
                    prompt,
                    negativePrompt,
                    masterReferencePath,
                    options,
                    seed));
        }

        // RequiresAlpha alone selects the status text, so an opaque element is described as the
        // master plate whatever its role.
        SetGeneratedMediaAssetStatus(
            asset,
            ModelsLabStatusMetadataKey,
            "generating",
            element.RequiresAlpha
                ? $"Generating isolated scene layer {element.Name}."
                : $"Generating master environment plate {element.Name}.");
        // The request is passed as a delegate rather than started here, so
        // RunPortalBilledOperationAsync decides when it runs relative to the reservation.
        return await RunPortalBilledOperationAsync(
            CreateCreditReservationRequest(
                ModelsLabProviderId,
                "image-text",
                options.Model,
                "megapixel",
                Math.Max(0.25m, (options.Width * options.Height) / 1000000m),
                Width: options.Width,
                Height: options.Height,
                Count: 1,
                InputSizeUnits: prompt.Length + negativePrompt.Length,
                Description: $"Scene image generation: {element.Name}",
                Metadata: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["assetId"] = asset.Id,
                    ["sceneElement"] = element.Name
                }),
            () => RequestModelsLabImageAsync(asset, prompt, options, negativePrompt, seed));
    }

    /// <summary>
    /// Captions the generated image, checks the caption against the element's role, and stores both
    /// the caption and the verdict summary on the asset before returning the verdict.
    /// </summary>
    static async Task<SceneGeneratorSemanticReviewResult> ReviewSceneGeneratorGeneratedImageAsync(
        MediaAsset asset,
        SceneGeneratorElementViewModel element,
        string generatedPath,
        ModelsLabImageGenerationOptions options)
    {
        var caption = await RequestModelsLabImageCaptionAsync(generatedPath, options);
        asset.Metadata[SceneGeneratorCaptionMetadataKey] = caption;
        var result = EvaluateSceneGeneratorCaption(element, caption);
        asset.Metadata[SceneGeneratorSemanticReviewMetadataKey] = result.Summary;
        return result;
    }

    /// <summary>
    /// Flattens an alpha image onto a uniform gray of 232 in each channel and writes it as an
    /// opaque PNG in the temp folder.
    /// </summary>
    static string CreateSceneGeneratorSemanticReviewComposite(MediaAsset asset, string sourceImagePath)
    {
        var bitmap = ConvertBitmapFormat(LoadBitmapSource(sourceImagePath), PixelFormats.Bgra32);
        // Bgra32 is four bytes per pixel, and this stride adds no row padding, so pixel (x, y)
        // starts at y * stride + x * 4.
        var stride = bitmap.PixelWidth * 4;
        var pixels = new byte[stride * bitmap.PixelHeight];
        bitmap.CopyPixels(pixels, stride, 0);
        for (var offset = 0; offset < pixels.Length; offset += 4)
        {
            var alpha = pixels[offset + 3];
            var transparent = 255 - alpha;
            // Integer alpha blend per channel: a value of 100 at alpha 128 gives (100*128 +
            // 232*127) / 255 = 165, alpha 0 gives 232 and alpha 255 keeps the original value.
            pixels[offset] = (byte)((pixels[offset] * alpha + 232 * transparent) / 255);
            pixels[offset + 1] = (byte)((pixels[offset + 1] * alpha + 232 * transparent) / 255);
            pixels[offset + 2] = (byte)((pixels[offset + 2] * alpha + 232 * transparent) / 255);
            // Alpha is forced to 255 after blending, so the written image is fully opaque.
            pixels[offset + 3] = 255;
        }

        var composite = BitmapSource.Create(
            bitmap.PixelWidth,
            bitmap.PixelHeight,
            bitmap.DpiX,
            bitmap.DpiY,
            PixelFormats.Bgra32,
            null,
            pixels,
            stride);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(composite));
        var folder = Path.Combine(Path.GetTempPath(), "RentatorModelsLab");
        Directory.CreateDirectory(folder);
        // The file name combines the asset name and id, so each asset gets its own review file and
        // a rerun overwrites it.
        var path = Path.Combine(
            folder,
            $"{BuildSafeFileName(asset.Name)}-{asset.Id}-semantic-review.png");
        using var stream = File.Create(path);
        encoder.Save(stream);
        return path;
    }

    /// <summary>
    /// Crops an alpha image to the bounding box of its visible pixels plus a margin and returns
    /// either a new temp PNG path or the unchanged source path.
    /// </summary>
    static string TrimSceneGeneratorAlphaPadding(MediaAsset asset, string sourceImagePath)
    {
        var bitmap = ConvertBitmapFormat(LoadBitmapSource(sourceImagePath), PixelFormats.Bgra32);
        var stride = bitmap.PixelWidth * 4;
        var pixels = new byte[stride * bitmap.PixelHeight];
        bitmap.CopyPixels(pixels, stride, 0);

        // Starting values are deliberately inverted (left at the width, right at -1), so the first
        // visible pixel sets every bound and an image with none leaves right below left.
        var left = bitmap.PixelWidth;
        var top = bitmap.PixelHeight;
        var right = -1;
        var bottom = -1;
        for (var y = 0; y < bitmap.PixelHeight; y++)
        for (var x = 0; x < bitmap.PixelWidth; x++)
        {
            // Byte offset + 3 is the alpha channel; pixels with alpha 8 or less count as empty, so
            // faint matting noise does not widen the box.
            if (pixels[y * stride + x * 4 + 3] <= 8)
            {
                continue;
            }

            left = Math.Min(left, x);
            top = Math.Min(top, y);
            right = Math.Max(right, x);
            bottom = Math.Max(bottom, y);
        }

        // No pixel above the threshold means the layer is empty, which is reported as
        // InvalidDataException.
        if (right < left || bottom < top)
        {
            throw new InvalidDataException("Background removal returned an empty alpha layer.");
        }

        // Margin is 2% of the larger side, with a minimum of 4 pixels: 1920x1080 gives 38, and
        // 100x100 gives 2, which is raised to 4; the bounds are then clamped to the image.
        var padding = Math.Max(4, (int)Math.Round(Math.Max(bitmap.PixelWidth, bitmap.PixelHeight) * 0.02));
        left = Math.Max(0, left - padding);
        top = Math.Max(0, top - padding);
        right = Math.Min(bitmap.PixelWidth - 1, right + padding);
        bottom = Math.Min(bitmap.PixelHeight - 1, bottom + padding);
        var width = right - left + 1;
        var height = bottom - top + 1;
        // If the padded box is at most one pixel short of the full size in both directions, the
        // source path is returned unchanged, with no new file and no alphaTrim metadata.
        if (width >= bitmap.PixelWidth - 1 && height >= bitmap.PixelHeight - 1)
        {
            return sourceImagePath;
        }

        var cropped = new CroppedBitmap(bitmap, new Int32Rect(left, top, width, height));
        cropped.Freeze();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(cropped));
        var folder = Path.Combine(Path.GetTempPath(), "RentatorModelsLab");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(
            folder,
            $"{BuildSafeFileName(asset.Name)}-{asset.Id}-trimmed-alpha.png");
        using var stream = File.Create(path);
        encoder.Save(stream);
        // Records original size, cropped size and offset, for example 1024x1024->600x400@212,300.
        asset.Metadata["rentator.sceneGenerator.alphaTrim"] = $"{bitmap.PixelWidth}x{bitmap.PixelHeight}->{width}x{height}@{left},{top}";
        return path;
    }

    /// <summary>
    /// Picks a list of forbidden caption terms and a retry instruction for the element, then
    /// reports which terms the caption contains.
    /// </summary>
    static SceneGeneratorSemanticReviewResult EvaluateSceneGeneratorCaption(
        SceneGeneratorElementViewModel element,
        string caption)
    {
        // Role is lowercased because the Contains checks below are case-sensitive; the checks run
        // in order, and the first one that matches decides the branch.
        var role = element.Role.ToLowerInvariant();
        IReadOnlyList<string> unwanted;
        string retryConstraint;
        // Opaque elements use the plate list whatever their role, so only alpha layers reach the
        // role checks.
        if (!element.RequiresAlpha)
        {
            unwanted =
            [
                "person", "people", "human", "hiker", "walker", "man", "woman", "boy", "girl",
                "figure", "character", "animal", "red jacket", "walking", "walks"
            ];
            retryConstraint = "Generate an EMPTY, UNOCCUPIED ENVIRONMENT PLATE ONLY: landscape, architecture, and terrain are allowed, but absolutely no person, human, hiker, walker, figure, character, animal, or subject silhouette anywhere.";
        }
        else if (role.Contains("subject"))
        {
            unwanted =
            [
                "landscape", "forest", "mountain", "sky", "sunset", "sunrise", "trail", "path",
                "field", "meadow", "ground", "grass", "tree", "scenery", "outdoor scene"
            ];
            retryConstraint = $"Generate ONLY one complete isolated {element.Name} on a perfectly uniform light-gray studio backdrop. No environment, landscape, floor, ground, vegetation, platform, pedestal, log, shadow, or supporting object.";
        }
        else if (role.Contains("distant"))
        {
            unwanted = ["person", "people", "human", "hiker", "figure", "character", "sky", "sun", "cloud", "foreground", "full landscape", "complete scene"];
            retryConstraint = $"Generate ONLY one connected {element.Name} silhouette on a perfectly uniform light-gray studio backdrop. The content ends exactly at its skyline; no sky, sun, clouds, people, foreground, or complete landscape.";
        }
        else if (role.Contains("midground"))
        {
            unwanted = ["person", "people", "human", "hiker", "figure", "character", "sky", "sun", "mountain", "foreground", "full landscape", "complete scene"];
            retryConstraint = $"Generate ONLY one connected midground {element.Name} cluster on a perfectly uniform light-gray studio backdrop. No sky, mountains, people, foreground, or complete landscape.";
        }
        else if (role.Contains("foreground"))
        {
            // Tested before the ground branch because "foreground" also contains "ground".
            unwanted =
            [
                "person", "people", "human", "hiker", "figure", "character", "sky", "sun", "mountain",
                "horizon", "trail", "path", "forest", "landscape", "complete scene", "ground", "floor",
                "surface", "platform", "pavement", "concrete", "tree", "trees", "trunk", "soil",
                "terrain", "field", "meadow"
            ];
            retryConstraint = $"Generate ONLY one connected close foreground {element.Name} foliage cluster on a perfectly uniform light-gray studio backdrop. Show cropped-in plants, leaves, grass, or branches only, without whole trees, trunks, ground, floor, surface, platform, soil slab, people, sky, mountains, horizon, path, forest vista, or complete landscape.";
        }
        else if (role.Contains("ground"))
        {
            // Reached by any alpha role containing "ground" that no earlier test matched, which
            // includes a role ending in "-background" if it has no "distant".
            unwanted =
            [
                "person", "people", "human", "hiker", "figure", "character", "sky", "sun", "mountain",
                "standing tree", "tree", "trees", "pine", "pines", "trunk", "tree trunks", "forest",
                "woodland", "full landscape", "complete scene"
            ];
            retryConstraint = $"Generate ONLY one low horizontal {element.Name} terrain strip on a perfectly uniform light-gray studio backdrop. No standing trees, pines, vertical trunks, sky, mountains, people, or complete landscape.";
        }
        else
        {
            // Covers prop and any role that no earlier test matched.
            unwanted = ["landscape", "forest", "mountain", "sky", "trail", "path", "ground", "scenery", "complete scene"];
            retryConstraint = $"Generate ONLY one complete isolated {element.Name} on a perfectly uniform light-gray studio backdrop, without environment, scenery, floor, or supporting objects.";
        }

        // Each term is a whole-word match, so "tall trees" matches "trees" but not "tree";
        // duplicates are dropped and at most six terms are named.
        var violations = unwanted
            .Where(term => CaptionContainsTerm(caption, term))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(6)
            .ToList();
        // A passing review returns an empty retry constraint; only a rejection carries the
        // branch's constraint.
        if (violations.Count == 0)
        {
            return new SceneGeneratorSemanticReviewResult(
                true,
                $"Semantic review passed for {element.Role}: {CompactMessage(caption)}",
                "");
        }

        return new SceneGeneratorSemanticReviewResult(
            false,
            $"Semantic review rejected {element.Name}; the visual caption still described {string.Join(", ", violations)}.",
            retryConstraint);
    }

    static bool CaptionContainsTerm(string caption, string term)
    {
        // Regex.Escape turns each space into "\ ", which is replaced with \s+ so "red jacket" also
        // matches across several spaces or a line break; the lookarounds reject matches that touch
        // a letter or digit.
        var pattern = @"(?<![\p{L}\p{N}])" + Regex.Escape(term).Replace(@"\ ", @"\s+") + @"(?![\p{L}\p{N}])";
        return Regex.IsMatch(
            caption,
            pattern,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Every scene generator command depends on the plan and the two busy flags, so all of them
    /// are re-queried together with the plan properties read from the same state.
    /// </summary>
    void OnSceneGeneratorCommandAvailabilityChanged()
    {
        OnPropertyChanged(nameof(IsSceneGeneratorPlanEditable));
        OnPropertyChanged(nameof(SceneGeneratorPlanSummary));
        // Commands that are not CommandBase are skipped by the as cast rather than throwing.
        foreach (var command in new[]
                 {
                     OpenSceneGeneratorCommand, CloseSceneGeneratorCommand, GenerateScenePlanCommand, GenerateSceneMediaCommand,
                     AddSceneGeneratorToProjectCommand, PreviewSceneGeneratorElementCommand, SelectSceneGeneratorElementCommand,
                     GenerateSceneGeneratorElementMediaCommand
                 })
        {
            (command as CommandBase)?.RaiseCanExecuteChanged();
        }
    }

    static string CompactSceneGeneratorCaption(string caption)
    {
        // Only carriage returns, line feeds and tabs are removed and joined with single spaces;
        // runs of ordinary spaces are kept as they are.
        var normalized = string.Join(' ', caption.Split(['\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries)).Trim();
        // Longer captions are cut to 1197 characters plus "...", so a 1500-character caption comes
        // out exactly 1200 long.
        return normalized.Length <= 1200 ? normalized : normalized[..1197] + "...";
    }
}
