/*
 * Turns a free-text video brief into an editable multi-scene plan, then turns that plan into media
 * jobs for scene videos, narration, music and a cover image. Planning makes one JSON request for
 * the whole plan and then one request per scene for its video prompt, duration and on-screen
 * messages. The results are merged into the plan view-model, with a fallback for each missing
 * field. Media generation checks the user's selections and attaches a placeholder asset to each
 * requested job. It then runs each kind of job as its own task and waits for all of them. Progress
 * callbacks reuse the job groups kept in _aiProjectMediaJobGroups, and a null requestedAssetIds
 * means a full run rather than a retry of chosen assets.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Runtime.InteropServices;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;
using Rentator.Rendering;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Runs the planning requests one after another and replaces AiProjectPlan only once every
    /// request has succeeded. Any exception from a request, from the validator or from assembly
    /// ends in the catch, which leaves the plan empty and reports a one-line error.
    /// </summary>
    private async Task GenerateAiProjectPlanAsync()
    {
        var prompt = AiProjectPrompt.Trim();
        // A blank brief returns before any state changes, so an existing plan and the current tab
        // stay as they are.
        if (string.IsNullOrWhiteSpace(prompt)) { StatusMessage = "Enter a video brief before generating the plan."; return; }
        // The composer moves to tab 1 and the first plan section before the long request, so the
        // loading state is visible there.
        AiProjectComposerSelectedTabIndex = 1;
        AiProjectPlanSectionIndex = 0;

        // The old plan is cleared and the cleared composition is persisted before the request. A
        // failure therefore leaves no earlier plan stored alongside the new brief.
        AiProjectPlan = null;
        PersistAiProjectComposition();
        IsAiProjectNotificationOpen = false;
        // The loading flag is cleared in the finally block, so it is reset on success and on
        // failure.
        IsAiProjectPlanLoading = true; StatusMessage = "AI is planning the video structure.";
        try
        {
            // The brief is the user content and the schema text is the instruction. The validator
            // runs on the parsed response, so a plan with no usable scenes throws before any
            // per-scene request is made.
            var response = await RequestDeepSeekJsonAsync<AiProjectPlanResponse>(
                """
                You are an expert video producer. Return one valid JSON object only, without markdown.
                The JSON schema is:
                {
                  "generalPlan":"short general plan",
                  "videoApproach":"visual and narrative approach",
                  "instrumentalMusicPrompt":"prompt for an instrumental music generation model",
                  "socialCopy":{
                    "tikTok":"caption/copy for TikTok manual posting",
                    "facebook":"caption/copy for Facebook manual posting"
                  },
                  "cover":{
                    "imagePrompt":"English image-generation prompt for one vertical cover image",
                    "headline":"short multi-line headline in the user brief language",
                    "supportingText":"optional supporting line of at most three words in the user brief language",
                    "primaryTextColor":"#RRGGBB",
                    "accentTextColor":"#RRGGBB",
                    "outlineColor":"#RRGGBB",
                    "backplateColor":"#RRGGBB",
                    "supportingTextColor":"#RRGGBB"
                  },
                  "scenes":[
                    {
                      "title":"short scene title",
                      "description":"detailed expression, visuals, emotional intent, and story beat",
                      "narration":"one concise complete narration sentence for the scene",
                      "mustShowFacts":["exact viewer-facing fact that must appear on screen"]
                    }
                  ]
                }
                Create only the number of scenes needed, between 2 and 12. Each scene can last at most 8 seconds,
                so split the story into clear, concise beats. Write exactly one complete narration sentence per scene;
                do not split it into captions yet. The music must be instrumental. Use the language of the user brief.
                Separate visuals, spoken narration, and required on-screen information. For each scene, fill
                mustShowFacts with every explicit viewer-facing fact the brief says should appear on screen:
                titles, subtitles, labels, product or service names, numeric amounts, schedules, limits, terms,
                calls to action, specifications, disclaimers, or any other concrete claim marked as visible or
                important. Keep the brief language and exact wording when practical. Put these visible facts only
                in mustShowFacts, not inside description or narration. The description must describe visuals,
                emotion, setting, and action only; never add prefixes like "Text:" or embed overlay/caption copy
                there. Leave mustShowFacts empty only when the scene has no required screen information.
                Also create social copy for manual posting. The TikTok copy must be concise, vertical-video friendly,
                include a clear CTA when natural, and use a small set of relevant hashtags. The Facebook copy can be
                slightly warmer and more explanatory, with a CTA and fewer hashtags. Do not claim the API will publish
                captions automatically.
                Also create a polished cover direction. Its imagePrompt must be in English and describe one coherent,
                photorealistic vertical still that represents the video. It must reserve the upper half as a clear
                title-safe zone for editable overlays. Background context is welcome there when appropriate, but do
                not place any primary foreground subject, face, animal, focal action, close-up detail, or high-contrast
                object in that upper title-safe zone; place the main subject and story action lower in the composition.
                This is composition guidance only: the imagePrompt must never ask for or contain text, letters, words,
                numerals, percentages, measurements, labels, graphic guides, logos, or instructional markings. Do not
                use any digits, percentages, measurements, or coordinate-like language in imagePrompt. The headline
                should be concise enough for two or three large lines; use a newline between intended lines. Keep each
                headline line short, preferably four words or fewer, and never return a full sentence there. The
                supportingText should be an optional ultra-short secondary line of one to three words only. Never
                return a sentence, tagline, or more than three whitespace-separated words there. Choose the palette
                by role: primaryTextColor fills
                headline lines one and three; accentTextColor fills the emphasized second headline line; outlineColor
                is the thick outline around all headline lines; backplateColor fills the supporting-text plate; and
                supportingTextColor fills the supporting text itself. Return valid opaque hex colors with exactly six
                digits.
                This is a json task.
                """, prompt, 8000, false, true, ValidateAiProjectPlanResponse, null);
            // The validated plan is serialized once and embedded in every scene's context, so each
            // detail request sees the whole plan and not just its own scene.
            var priorPlanJson = JsonSerializer.Serialize(response, GeneratedMediaJsonOptions);
            var details = new List<AiProjectSceneDetailResponse>();
            // Scene details are requested strictly in order and awaited one at a time. details[i]
            // therefore always belongs to Scenes[i], which the assembly loop below relies on.
            for (var index = 0; index < response.Scenes.Count; index++)
            {
                var scene = response.Scenes[index];
                // For the first scene the context ends with "Detail scene 1:" followed by that
                // scene's JSON, after the brief and the full plan.
                var context = $"Original user brief:\n{prompt}\n\nComplete approved planning context:\n{priorPlanJson}\n\nDetail scene {index + 1}:\n{JsonSerializer.Serialize(scene, GeneratedMediaJsonOptions)}";
                // No validator is passed here. Duration, prompt and messages of the reply are
                // normalized when the scene view-model is built.
                var detail = await RequestDeepSeekJsonAsync<AiProjectSceneDetailResponse>(
                    """
                    You are a cinematic prompt writer. Return one valid JSON object only, without markdown.
                    The JSON schema is {"videoPrompt":"detailed prompt for an AI video model","durationSeconds":4,
                    "messages":["caption-safe on-screen message"]}.
                    durationSeconds must be exactly 4, 6, or 8. The scene must be visually coherent in one short shot,
                    match the supplied complete plan, contain no burned-in captions or text, and avoid generated audio.
                    Cross-check the original user brief and the scene's mustShowFacts before returning messages.
                    If mustShowFacts is not empty, build messages from mustShowFacts first and make sure all required
                    visible facts are represented in messages, preserving exact names, numbers, terms, labels, CTA
                    wording, and other concrete viewer-facing claims. Do not leave required visible facts only in the
                    description or videoPrompt. If mustShowFacts is empty, split the source narration into one to four
                    sequential messages. Each message will become its own TTS audio and caption. Favor natural clause
                    boundaries; keep each message to 1-8 words and no more than 42 visible characters. Avoid one-word
                    fragments unless the required visible text is a one-word brand, label, title, or CTA. Make the full
                    sequence fit the selected scene duration.
                    This is a json task.
                    """, context, 1400, false, true, null, null);
                details.Add(detail);
            }

            // Every text field passes through CompactAiProjectText with a fallback, so an omitted
            // or blank field still yields text. Social copy and cover are read with
            // null-conditional access because the reply may leave those objects out entirely.
            // Colours are normalized to "#RRGGBB" or fall back to fixed defaults.
            var plan = new AiProjectCompositionPlanViewModel
            {
                SourcePrompt = prompt,
                GeneralPlan = CompactAiProjectText(response.GeneralPlan, "A concise AI-generated video plan."),
                VideoApproach = CompactAiProjectText(response.VideoApproach, "Use focused scenes with clear visual storytelling."),
                InstrumentalMusicPrompt = CompactAiProjectText(response.InstrumentalMusicPrompt, "Instrumental music for: " + prompt),
                TikTokSocialCopy = CompactAiProjectText(response.SocialCopy?.TikTok, BuildDefaultTikTokSocialCopy(Project.Name)),
                FacebookSocialCopy = CompactAiProjectText(response.SocialCopy?.Facebook, BuildDefaultFacebookSocialCopy(Project.Name)),
                CoverImagePrompt = CompactAiProjectText(response.Cover?.ImagePrompt, BuildAiProjectFallbackCoverImagePrompt(prompt)),
                CoverHeadline = CompactAiProjectText(response.Cover?.Headline, "Your story starts here"),
                CoverSupportingText = NormalizeAiProjectCoverSupportingText(CompactAiProjectText(response.Cover?.SupportingText, "Start with knowledge")),
                CoverPrimaryTextColor = NormalizeAiProjectCoverColor(response.Cover?.PrimaryTextColor, "#FFFFFF"),
                CoverAccentTextColor = NormalizeAiProjectCoverColor(response.Cover?.AccentTextColor, "#FFD21F"),
                CoverOutlineColor = NormalizeAiProjectCoverColor(response.Cover?.OutlineColor, "#000000"),
                CoverBackplateColor = NormalizeAiProjectCoverColor(response.Cover?.BackplateColor, "#0B4A2D"),
                CoverSupportingTextColor = NormalizeAiProjectCoverColor(response.Cover?.SupportingTextColor, "#0B321F"),
                FinalVideoPath = GetLastAiProjectFinalVideoPath()
            };
            // Voice defaults are applied to the new plan before its scenes and messages are added;
            // the same call runs again when the generation options are opened.
            EnsureAiProjectPlanHasVoiceDefaults(plan, AiProjectAudioModelId);
            // Second pass that joins each planned scene with its detail by index.
            for (var index = 0; index < response.Scenes.Count; index++)
            {
                var scene = response.Scenes[index];
                var detail = details[index];
                // Scene numbers are 1-based. The duration is snapped so that anything other than 6
                // or 8 becomes the default, for example a reply of 5 seconds becomes 4.
                var scenePlan = new AiProjectScenePlanViewModel
                {
                    Number = index + 1,
                    Title = CompactAiProjectText(scene.Title, $"Scene {index + 1}"),
                    Description = CompactAiProjectText(scene.Description, "Advance the story with one clear visual beat."),
                    VideoPrompt = CompactAiProjectText(detail.VideoPrompt, CompactAiProjectText(scene.Description, prompt)),
                    DurationSeconds = NormalizeAiProjectDuration(detail.DurationSeconds)
                };
                // Narration falls back to the description and then to the brief. This text is only
                // used when neither the detail request nor the scene's must-show facts give usable
                // messages.
                var plannedText = CompactAiProjectText(scene.Narration, CompactAiProjectText(scene.Description, prompt));
                // A non-empty detail list is used even if all its entries are blank. For example,
                // ["", " "] yields no messages after extraction, and the scene then falls to
                // plannedText without consulting mustShowFacts.
                var messages = ExtractAiProjectMessageSegments(detail.Messages is { Count: > 0 } ? detail.Messages : scene.MustShowFacts);
                // Every scene ends with at least one message, which narration and captions rely
                // on.
                if (messages.Count == 0)
                {
                    messages.Add(plannedText);
                }

                foreach (var text in messages)
                {
                    scenePlan.Messages.Add(new AiProjectMessagePlanViewModel(text));
                }
                plan.Scenes.Add(scenePlan);
            }

            // The plan is published first, and the voice refreshes run against it before it is
            // persisted with the brief remembered as the last prompt.
            AiProjectPlan = plan;
            RefreshAiProjectPlanVoicePreviews();
            RefreshAiProjectVoiceNumbers(plan);
            RefreshAiProjectSceneVoiceOptions();
            PersistAiProjectComposition();
            Preferences.LastAiProjectPrompt = prompt;
            RememberAiProjectVoiceDefaults(plan);
            // The preferences save is started but not awaited, so the plan appears without waiting
            // for the write.
            _ = _preferencesService.SavePreferencesAsync(Preferences);
            AiProjectComposerSelectedTabIndex = 1;
            StatusMessage = $"AI project plan prepared with {plan.Scenes.Count} scene(s). Review it before generating media.";
            ShowAiProjectNotification("Plan ready", $"The AI prepared {plan.Scenes.Count} scene(s). Review or edit the plan before generating media.");
        }
        catch (Exception exception)
        {
            // The raw exception text is collapsed to one line and capped at 280 characters before
            // being shown.
            StatusMessage = "Plan generation failed: " + CompactAiProjectError(exception.Message);
            ShowAiProjectNotification("Plan generation failed", "The AI could not prepare a usable plan. Review the status message and try again.");
        }
        finally { IsAiProjectPlanLoading = false; }
    }

    /// <summary>
    /// Mutates and returns the same response. A scene counts as usable when it has a non-blank
    /// title or description; usable scenes are kept in order and capped at
    /// AiProjectCatalogCandidateSearchStep. A second check catches the case where scenes were
    /// returned but none had a title or description.
    /// </summary>
    private static AiProjectPlanResponse ValidateAiProjectPlanResponse(AiProjectPlanResponse response)
    {
        if (response.Scenes == null || response.Scenes.Count == 0)
        {
            throw new InvalidOperationException("The planning service returned a plan without scenes.");
        }

        response.Scenes = [.. response.Scenes
            .Where(scene => !string.IsNullOrWhiteSpace(scene.Title) || !string.IsNullOrWhiteSpace(scene.Description))
            .Take(AiProjectCatalogCandidateSearchStep)];
        if (response.Scenes.Count == 0)
        {
            throw new InvalidOperationException("The planning service returned no usable scenes.");
        }

        return response;
    }

    /// <summary>
    /// Opening the options is ignored while there is no plan or while planning or media generation
    /// is running. Voice defaults are ensured and the composition persisted before the dialog
    /// opens.
    /// </summary>
    private void OpenAiProjectMediaGenerationOptions()
    {
        if (AiProjectPlan == null || IsAiProjectMediaGenerating || IsAiProjectPlanLoading)
        {
            return;
        }

        EnsureAiProjectPlanHasVoiceDefaults(AiProjectPlan, AiProjectAudioModelId);
        PersistAiProjectComposition();
        IsAiProjectNotificationOpen = false;
        IsAiProjectMediaGenerationOptionsOpen = true;
        OnAiProjectCommandAvailabilityChanged();
    }

    /// <summary>
    /// A non-null remoteProgress marks a remote caller. Each selection error is then thrown as well
    /// as shown, so that caller sees the failure. A non-null requestedAssetIds limits the run to
    /// the assets whose IDs it contains; other jobs are left untouched instead of being marked not
    /// requested.
    /// </summary>
    private async Task StartAiProjectMediaGenerationAsync(
        IProgress<RemoteGenerationExecutionProgress> remoteProgress = null,
        IReadOnlySet<string> requestedAssetIds = null)
    {
        var plan = AiProjectPlan;
        if (plan == null || plan.Scenes.Count == 0) { StatusMessage = "Generate a project plan before generating media."; return; }
        if (!HasAiProjectMediaGenerationSelection) { StatusMessage = "Select at least one media type to generate."; return; }

        // The four selection checks run in order and only the first failing one is reported. Video
        // checks apply only when videos are enabled, and the cover check only when the cover image
        // is.
        if (AiProjectGenerateVideos
            && ValidateAiProjectCatalogVideoSelections(plan, requestedAssetIds) is { } catalogError)
        {
            StatusMessage = catalogError;
            ShowAiProjectNotification("Choose a media catalog", catalogError);
            if (remoteProgress != null)
            {
                throw new InvalidOperationException(catalogError);
            }

            return;
        }

        if (AiProjectGenerateVideos
            && ValidateAiProjectVideoReferenceImageSelections(plan, requestedAssetIds) is { } referenceError)
        {
            StatusMessage = referenceError;
            ShowAiProjectNotification("Choose a reference image", referenceError);
            if (remoteProgress != null)
            {
                throw new InvalidOperationException(referenceError);
            }

            return;
        }

        if (AiProjectGenerateVideos
            && ValidateAiProjectVideoReferenceVideoSelections(plan, requestedAssetIds) is { } referenceVideoError)
        {
            StatusMessage = referenceVideoError;
            ShowAiProjectNotification("Choose a reference video", referenceVideoError);
            if (remoteProgress != null)
            {
                throw new InvalidOperationException(referenceVideoError);
            }

            return;
        }

        if (AiProjectGenerateCoverImage
            && ValidateAiProjectCoverReferenceImageSelection(plan, requestedAssetIds) is { } coverReferenceError)
        {
            StatusMessage = coverReferenceError;
            ShowAiProjectNotification("Choose a cover reference image", coverReferenceError);
            if (remoteProgress != null)
            {
                throw new InvalidOperationException(coverReferenceError);
            }

            return;
        }

        // Everything from here is inside the try/finally, so the generating flag is always cleared
        // once it has been set. Early returns above never set it.
        IsAiProjectNotificationOpen = false;
        IsAiProjectMediaGenerationOptionsOpen = false;
        IsAiProjectMediaGenerating = true;
        plan.HasStartedMediaGeneration = true;
        PersistAiProjectComposition();
        StatusMessage = AiProjectGenerateVideos
            ? "Generating project media. Videos are processed one at a time; the plan remains available for monitoring."
            : "Generating project media. The plan remains available for monitoring.";

        try
        {
            var mediaRoot = ProjectFolder;
            // A request is built for every scene, even when videos are off. It bundles the
            // resolved source, catalog, reference image path and reference video path that the
            // dispatch below reads.
            var allVideoRequests = plan.Scenes.Select(item => new AiProjectSceneVideoRequest(
                item,
                ResolveAiProjectSceneVideoSource(plan, item),
                ResolveAiProjectCatalogSelection(item),
                ResolveAiProjectSceneVideoReferenceImagePath(plan, item),
                ResolveAiProjectSceneVideoReferenceVideoPath(plan, item))).ToList();
            // Provider keys are resolved only for the media kinds in this run; otherwise an empty
            // string is passed on. The video key is needed only when some scene uses "AI
            // generation" or "Custom image".
            var veoApiKey = AiProjectGenerateVideos && allVideoRequests.Any(item =>
                item.Source.Equals("AI generation", StringComparison.OrdinalIgnoreCase)
                || item.Source.Equals("Custom image", StringComparison.OrdinalIgnoreCase))
                ? ResolveGoogleVeoApiKey() : "";
            var fishApiKey = AiProjectGenerateAudio ? ResolveFishAudioApiKey() : "";
            var sunoApiKey = AiProjectGenerateMusic ? ResolveSunoApiKey() : "";
            var narrationRequests = BuildAiProjectNarrationRequests(plan);
            RememberAiProjectVoiceDefaults(plan);
            var remoteVideoRequests = new List<AiProjectSceneVideoRequest>();
            var catalogVideoRequests = new List<AiProjectSceneVideoRequest>();
            var remoteNarrationRequests = new List<AiProjectNarrationRequest>();
            (ModelsLabImageGenerationOptions Options, Rentator.Core.Studio.MediaAsset Placeholder)? coverImageRequest = null;
            // The cover job is reset and given a placeholder, and that placeholder plus its
            // options are kept for the cover task started later. On a full run without a cover,
            // the job is marked not requested.
            if (AiProjectGenerateCoverImage && ShouldGenerateRemoteMediaAsset(requestedAssetIds, "cover"))
            {
                PrepareAiProjectJobForGeneration(plan.CoverImageJob, "Cover image");
                var coverImageOptions = BuildAiProjectCoverImageGenerationOptions(plan, mediaRoot);
                plan.CoverImageJob.Asset = AddModelsLabImagePlaceholder(plan.CoverImagePrompt, coverImageOptions, null, null, null);
                plan.CoverImageJob.RefreshState();
                coverImageRequest = (coverImageOptions, plan.CoverImageJob.Asset);
            }
            else if (requestedAssetIds == null)
            {
                MarkAiProjectJobNotRequested(plan.CoverImageJob);
            }

            // Each scene is dispatched by its source. "Custom" is only marked custom. "Catalog"
            // gets a catalog placeholder, or fails when no catalog is chosen. Every other source
            // gets a video-model placeholder and joins remoteVideoRequests.
            if (AiProjectGenerateVideos)
            {
                foreach (var request in allVideoRequests)
                {
                    var item = request.Scene;
                    if (!ShouldGenerateRemoteMediaAsset(requestedAssetIds, RemoteVideoAssetId(item)))
                    {
                        continue;
                    }

                    if (request.Source.Equals("Custom", StringComparison.OrdinalIgnoreCase))
                    {
                        MarkAiProjectJobCustom(item.VideoJob);
                        continue;
                    }

                    // The job is reset before the catalog check, so a catalog scene with no
                    // catalog is shown as a fresh failure rather than keeping an older result.
                    PrepareAiProjectJobForGeneration(item.VideoJob, "Video: " + item.Title);
                    if (request.Source.Equals("Catalog", StringComparison.OrdinalIgnoreCase))
                    {
                        if (request.Catalog is null)
                        {
                            item.VideoJob.Status = "Failed";
                            item.VideoJob.Detail = "Select a media catalog for this scene before generating media.";
                        }
                        else
                        {
                            item.VideoJob.Asset = AddCatalogVideoPlaceholder(item, request.Catalog);
                            item.VideoJob.Asset.Name = BuildAiProjectSceneVideoAssetName(item);
                            item.VideoJob.RefreshState();
                            catalogVideoRequests.Add(request);
                        }

                        continue;
                    }

                    // A reference image is resolved only for "Custom image" and a reference video
                    // only for "Video extension". A missing one throws, which aborts the whole
                    // setup through the outer catch.
                    var referenceImage = request.Source.Equals("Custom image", StringComparison.OrdinalIgnoreCase)
                        ? ResolveGoogleVeoReferenceImage(request.ReferenceImagePath)
                          ?? throw new InvalidOperationException("Choose a reference image before generating this scene video.")
                        : null;
                    var referenceVideo = request.Source.Equals("Video extension", StringComparison.OrdinalIgnoreCase)
                        ? ResolveGoogleVeoReferenceVideo(request.ReferenceVideoPath)
                          ?? throw new InvalidOperationException("Choose a reference video before generating this scene video.")
                        : null;
                    var canvas = BuildGoogleVeoCanvasOptions(Project.Canvas.Width, Project.Canvas.Height, "");
                    // Extensions always use the fixed extension duration; other scenes use their
                    // planned duration snapped to 4, 6 or 8.
                    var durationSeconds = referenceVideo is null ? NormalizeAiProjectDuration(item.DurationSeconds) : GoogleVeoExtensionDurationSeconds;
                    var model = SelectedVideoModelOption();
                    // The "vertex-veo" transport is given an empty key. Vertex extension options
                    // are passed for that transport or whenever a reference video is extended. The
                    // reference image is dropped when a reference video is present.
                    var options = new GoogleVeoGenerationOptions(
                        model.Transport.Equals("vertex-veo", StringComparison.OrdinalIgnoreCase) ? "" : veoApiKey,
                        model.ModelId,
                        canvas.AspectRatio,
                        canvas.Resolution,
                        durationSeconds,
                        Project.Canvas.Width,
                        Project.Canvas.Height,
                        EstimateGoogleVeoCostUsd(model.ModelId, canvas.Resolution, durationSeconds),
                        mediaRoot,
                        false,
                        referenceVideo is null ? referenceImage : null,
                        referenceVideo,
                        model.Transport.Equals("vertex-veo", StringComparison.OrdinalIgnoreCase) || referenceVideo is not null
                            ? ResolveGoogleVeoVertexExtensionOptions() : null,
                        model.Transport,
                        model.ProviderId);
                    // The placeholder holds these options; ExecuteAiProjectSceneVideoJobAsync
                    // reads them back from it when the job runs.
                    item.VideoJob.Asset = AddGoogleVeoPlaceholder(item.VideoPrompt, options);
                    item.VideoJob.Asset.Name = BuildAiProjectSceneVideoAssetName(item);
                    item.VideoJob.RefreshState();
                    remoteVideoRequests.Add(request);
                }
            }
            else if (requestedAssetIds == null)
            {
                foreach (var item in plan.Scenes)
                {
                    MarkAiProjectJobNotRequested(item.VideoJob);
                }
            }

            // Each narration message gets its own placeholder, which stores the text that the
            // audio job reads back later.
            if (AiProjectGenerateAudio)
            {
                foreach (var narration in narrationRequests)
                {
                    var message = narration.Message;
                    if (!ShouldGenerateRemoteMediaAsset(requestedAssetIds, RemoteAudioAssetId(message)))
                    {
                        continue;
                    }

                    PrepareAiProjectJobForGeneration(message.AudioJob, "Narration");
                    var options = new FishAudioGenerationOptions(fishApiKey, narration.VoiceId, mediaRoot, false);
                    message.AudioJob.Asset = AddFishAudioPlaceholder(message.Text, options);
                    message.AudioJob.RefreshState();
                    remoteNarrationRequests.Add(narration);
                }
            }
            else if (requestedAssetIds == null)
            {
                foreach (var narration in narrationRequests)
                {
                    MarkAiProjectJobNotRequested(narration.Message.AudioJob);
                }
            }

            var musicJobs = new List<AiProjectMediaJobViewModel>();
            var musicAssets = new List<Rentator.Core.Studio.MediaAsset>();
            SunoMusicGenerationOptions musicOptions = null;
            // Music runs on a full run, or on a partial run when any requested ID starts with
            // "music:". It is the one kind that is not matched against a single asset ID.
            if (AiProjectGenerateMusic && (requestedAssetIds == null || requestedAssetIds.Any(id => id.StartsWith("music:", StringComparison.OrdinalIgnoreCase))))
            {
                // With replace on, earlier music jobs are dropped. Otherwise the new ones are
                // appended to them.
                if (AiProjectReplaceGeneratedMedia)
                {
                    plan.MusicJobs.Clear();
                }
                musicOptions = new SunoMusicGenerationOptions(
                    sunoApiKey, SunoDefaultModel, true, mediaRoot, false);

                musicAssets = AddSunoMusicPlaceholders(plan.InstrumentalMusicPrompt, "instrumental, cinematic, supports the planned video", "AI project music", musicOptions).ToList();
                for (var index = 0; index < musicAssets.Count; index++)
                {
                    // Labels continue from the existing jobs. For example, with 2 jobs kept and 2
                    // new placeholders, they become "Music 3" and "Music 4".
                    var job = new AiProjectMediaJobViewModel($"Music {plan.MusicJobs.Count + 1}") { Asset = musicAssets[index] };
                    job.RefreshState(); plan.MusicJobs.Add(job); musicJobs.Add(job);
                }
                // If no music job is selected for the project, the first new one is selected; an
                // existing selection is kept.
                if (!plan.MusicJobs.Any(job => job.IsSelectedForProject))
                {
                    plan.SelectedMusicJobId = musicJobs.FirstOrDefault()?.Id;
                }
            }

            // Catalog jobs are counted in the video group together with the generated ones, so
            // progress covers both.
            var videoJobs = remoteVideoRequests.Concat(catalogVideoRequests).Select(request => request.Scene.VideoJob).ToList();
            var audioJobs = AiProjectGenerateAudio
                ? remoteNarrationRequests.Select(request => request.Message.AudioJob).ToList()
                : [];
            // The cover group is empty unless a cover placeholder was created in this run.
            IReadOnlyList<AiProjectMediaJobViewModel> coverImageJobs =
                coverImageRequest is null || plan.CoverImageJob.Asset is null
                    ? Array.Empty<AiProjectMediaJobViewModel>()
                    : [plan.CoverImageJob];
            // The groups are registered before any task starts, so the first progress count
            // already includes every job of the run.
            OnAiProjectMediaJobsGenerationStarted(plan.MusicJobs, videoJobs, audioJobs, coverImageJobs);

            // The video, catalog, narration, music and cover tasks are started without awaiting
            // each other, so the kinds run side by side. Within a kind, the number passed to
            // RunAiProjectBatchesAsync is the batch size: 1 for videos and catalog videos, 3 for
            // narration.
            var videoTask = Task.CompletedTask;
            if (remoteVideoRequests.Count > 0)
            {
                videoTask = RunAiProjectBatchesAsync(remoteVideoRequests, 1, async item =>
                    {
                        await ExecuteAiProjectSceneVideoJobAsync(item, veoApiKey, item.Scene.VideoPrompt,
                            AiProjectGenerateVideos, false, mediaRoot, AiProjectReplaceGeneratedMedia, remoteProgress);
                    });
            }

            var catalogVideoTask = Task.CompletedTask;
            if (catalogVideoRequests.Count > 0)
            {
                catalogVideoTask = RunAiProjectBatchesAsync(catalogVideoRequests, 1, async request =>
                {
                    await ExecuteAiProjectCatalogVideoJobAsync(request);
                });
            }

            // Narration options are rebuilt per message with that message's voice ID.
            var audioTask = AiProjectGenerateAudio && remoteNarrationRequests.Count > 0
                ? RunAiProjectBatchesAsync(remoteNarrationRequests, 3, async narration =>
                {
                    var options = new FishAudioGenerationOptions(fishApiKey, narration.VoiceId, mediaRoot, false);
                    await ExecuteAiProjectAudioJobAsync(narration.Message.AudioJob, options);
                })
                : Task.CompletedTask;

            // The music batch and the cover share the progress callback that replays the stored
            // job groups, so their updates refresh the same counts as the video and audio jobs.
            var musicTask = musicOptions != null && musicJobs.Count > 0
                ? TrackAiProjectMusicJobsAsync(musicJobs, () => ExecuteAiProjectMusicJobsAsync(musicJobs, musicOptions), () => OnAiProjectMediaJobsGenerationStarted(plan.MusicJobs, videoJobs, audioJobs, coverImageJobs))
                : Task.CompletedTask;
            var coverImageFinishTask = coverImageRequest is { } coverImage && plan.CoverImageJob.Asset is not null
                ? TrackAiProjectJobAsync(plan.CoverImageJob, () => ExecuteAiProjectSingleJobAsync(plan.CoverImageJob, () => GenerateModelsLabImageInBackgroundAsync(coverImage.Placeholder, plan.CoverImagePrompt, coverImage.Options)), () => OnAiProjectMediaJobsGenerationStarted(plan.MusicJobs, videoJobs, audioJobs, coverImageJobs))
                : Task.CompletedTask;

            // Task.WhenAll waits for every task before rethrowing a fault, so the catch below runs
            // only after all kinds have stopped.
            await Task.WhenAll(videoTask, catalogVideoTask, audioTask, musicTask, coverImageFinishTask);
            plan.RefreshGenerationState();
            // CanAddToProject, recomputed by RefreshGenerationState, decides between the success
            // and the issues message.
            StatusMessage = plan.CanAddToProject
                ? "Project media finished. Preview the results, then add them to the project."
                : "Project media finished with no usable result. Review the failed items before trying again.";
            ShowAiProjectNotification(
                plan.CanAddToProject ? "Media generation complete" : "Media generation finished with issues",
                plan.CanAddToProject
                    ? "The generated media is ready to preview and can now be added to the project."
                    : "Review the failed media items and retry the ones you need.");
        }
        catch (Exception exception)
        {
            // Catches setup errors, such as a missing reference, as well as faults that escape
            // from the job tasks.
            StatusMessage = "Project media setup failed: " + CompactMessage(exception.Message);
            plan.RefreshGenerationState();
            ShowAiProjectNotification("Media generation failed", "The media batch could not be completed. Review the status message and retry the affected items.");
        }
        finally
        {
            // The flag is cleared and the job states are persisted on every path that passed the
            // selection checks.
            IsAiProjectMediaGenerating = false;
            plan.RefreshGenerationState();
            PersistAiProjectComposition();
            OnAiProjectCommandAvailabilityChanged();
        }
    }

    /// <summary>
    /// Resets a job for a new attempt. The old asset is detached and a fresh reference carries the
    /// label; the detail text depends on whether results are replaced or added.
    /// </summary>
    private void PrepareAiProjectJobForGeneration(AiProjectMediaJobViewModel job, string label)
    {
        job.Label = label;
        job.Asset = null;
        job.Reference = new AiProjectGeneratedMediaReference { Label = label };
        job.Status = "Queued";
        job.Detail = AiProjectReplaceGeneratedMedia ? "Replacing the generated result." : "Generating an additional result.";
    }

    /// <summary>
    /// A null set means a full run, in which every asset is generated.
    /// </summary>
    private static bool ShouldGenerateRemoteMediaAsset(IReadOnlySet<string> requestedAssetIds, string assetId)
        => requestedAssetIds == null || requestedAssetIds.Contains(assetId);

    /// <summary>
    /// Stored in the order Videos, Audio, Music, Cover, although
    /// OnAiProjectMediaJobsGenerationStarted receives music first. The field starts as four empty
    /// collections.
    /// </summary>
    private (IReadOnlyCollection<AiProjectMediaJobViewModel> Videos, IReadOnlyCollection<AiProjectMediaJobViewModel> Audio, IReadOnlyCollection<AiProjectMediaJobViewModel> Music, IReadOnlyCollection<AiProjectMediaJobViewModel> Cover) _aiProjectMediaJobGroups =
        ([], [], [], []);

    /// <summary>
    /// Keeps the job groups of the current run, so later job updates can report against the same
    /// lists, and shows how many of them have settled.
    /// </summary>
    private void OnAiProjectMediaJobsGenerationStarted(
        IReadOnlyCollection<AiProjectMediaJobViewModel> musicJobs,
        IReadOnlyCollection<AiProjectMediaJobViewModel> videoJobs,
        IReadOnlyCollection<AiProjectMediaJobViewModel> audioJobs,
        IReadOnlyCollection<AiProjectMediaJobViewModel> coverImageJobs)
    {
        _aiProjectMediaJobGroups = (videoJobs, audioJobs, musicJobs, coverImageJobs);
        // The four groups are counted together. For example, 3 videos, 2 narrations and 1 music
        // job with 2 terminal and 1 ready read "2/6 item(s) finished, 1 ready." The status is
        // written only while generation is running.
        var jobs = videoJobs.Concat(audioJobs).Concat(musicJobs).Concat(coverImageJobs).ToList();
        if (jobs.Count > 0 && IsAiProjectMediaGenerating)
        {
            StatusMessage = $"Generating project media: {jobs.Count(job => job.IsTerminal)}/{jobs.Count} item(s) finished, {jobs.Count(job => job.IsReady)} ready.";
        }

        AiProjectPlan?.RefreshGenerationState();
        OnAiProjectCommandAvailabilityChanged();
    }

    /// <summary>
    /// Replays the stored groups so the status count and plan state refresh, then reports the same
    /// groups to the remote caller when one is given.
    /// </summary>
    private void OnAiProjectMediaJobChanged(IProgress<RemoteGenerationExecutionProgress> remoteProgress)
    {
        var groups = _aiProjectMediaJobGroups;
        OnAiProjectMediaJobsGenerationStarted(groups.Music, groups.Videos, groups.Audio, groups.Cover);
        ReportRemoteMediaProgress(remoteProgress, groups.Videos, groups.Audio, groups.Music, groups.Cover);
    }

    /// <summary>
    /// Runs one scene through the video provider into the placeholder the setup attached to its
    /// job. The request settings are read back from the placeholder; the key, media root and scope
    /// of this run replace the stored ones.
    /// </summary>
    private async Task ExecuteAiProjectSceneVideoJobAsync(
        AiProjectSceneVideoRequest request,
        string apiKey,
        string prompt,
        bool generateVideos,
        bool isGlobalMedia,
        string mediaRoot,
        bool replaceGeneratedMedia,
        IProgress<RemoteGenerationExecutionProgress> remoteProgress)
    {
        // With videos off, or without a placeholder from setup, the job is marked not requested
        // and no provider call is made.
        var job = request.Scene.VideoJob;
        if (!generateVideos || job.Asset is not { } asset)
        {
            MarkAiProjectJobNotRequested(job);
            return;
        }

        await TrackAiProjectJobAsync(
            job,
            () =>
            {
                // Options are rebuilt from the placeholder. The key is cleared for "vertex-veo",
                // and the media root and the global-media flag of this call replace the stored
                // ones.
                var options = BuildGoogleVeoGenerationOptions(asset);
                options = options with
                {
                    ApiKey = options.Transport.Equals("vertex-veo", StringComparison.OrdinalIgnoreCase) ? "" : apiKey,
                    MediaRoot = mediaRoot,
                    IsGlobalMedia = isGlobalMedia
                };
                return GenerateGoogleVeoVideoInBackgroundAsync(asset, prompt, options, null, true);
            },
            () => OnAiProjectMediaJobChanged(remoteProgress));
    }

    /// <summary>
    /// Fails the job without a provider call when the setup attached no placeholder or the scene
    /// has no catalog; otherwise it fills the placeholder from the chosen catalog.
    /// </summary>
    private async Task ExecuteAiProjectCatalogVideoJobAsync(AiProjectSceneVideoRequest request)
    {
        var job = request.Scene.VideoJob;
        if (job.Asset is not { } asset || request.Catalog is not { } catalog)
        {
            job.Status = "Failed";
            job.Detail = "Select a media catalog for this scene before generating media.";
            return;
        }

        await TrackAiProjectJobAsync(
            job,
            () => GenerateCatalogVideoInBackgroundAsync(asset, request.Scene, catalog),
            () => OnAiProjectMediaJobChanged(null));
    }

    /// <summary>
    /// The narration text is read back from the placeholder, which stored it when it was queued.
    /// </summary>
    private async Task ExecuteAiProjectAudioJobAsync(AiProjectMediaJobViewModel job, FishAudioGenerationOptions options)
    {
        // A missing placeholder, a missing text entry or blank text fails the job without calling
        // the provider.
        if (job.Asset is not { } asset
            || !asset.Metadata.TryGetValue(FishAudioTextMetadataKey, out var text)
            || string.IsNullOrWhiteSpace(text))
        {
            job.Status = "Failed";
            job.Detail = "The narration has no text to generate.";
            return;
        }

        await TrackAiProjectJobAsync(
            job,
            () => GenerateFishAudioInBackgroundAsync(asset, text, options),
            () => OnAiProjectMediaJobChanged(null));
    }

    /// <summary>
    /// One provider request fills every placeholder of the batch. Prompt, style and title come from
    /// the first placeholder, since the batch was queued with one set.
    /// </summary>
    private async Task ExecuteAiProjectMusicJobsAsync(IReadOnlyList<AiProjectMediaJobViewModel> jobs, SunoMusicGenerationOptions options)
    {
        // Jobs without a placeholder are skipped. If none is left, no request is made and the job
        // states are not refreshed.
        var assets = jobs.Where(job => job.Asset is not null).Select(job => job.Asset!).ToList();
        if (assets.Count == 0)
        {
            return;
        }

        // The prompt falls back to the plan's music prompt and then to an empty string. The style
        // and title fall back to fixed values.
        var metadata = assets[0].Metadata;
        await GenerateSunoMusicInBackgroundAsync(
            assets,
            metadata.TryGetValue(SunoPromptMetadataKey, out var prompt) ? prompt : AiProjectPlan?.InstrumentalMusicPrompt ?? "",
            metadata.TryGetValue(SunoStyleMetadataKey, out var style) ? style : "",
            metadata.TryGetValue(SunoTitleMetadataKey, out var title) ? title : "AI project music",
            options);
        foreach (var job in jobs)
        {
            job.RefreshState();
        }
    }

    /// <summary>
    /// The job and plan states are refreshed only when the operation completes; if it throws, the
    /// exception passes on before any refresh.
    /// </summary>
    private async Task ExecuteAiProjectSingleJobAsync(AiProjectMediaJobViewModel job, Func<Task> operation)
    {
        await operation();
        job.RefreshState();
        AiProjectPlan?.RefreshGenerationState();
    }

    /// <summary>
    /// Gives null when there is no plan, so scenes can be resolved before a plan exists.
    /// </summary>
    private MediaCatalog ResolveAiProjectCatalogSelection(AiProjectScenePlanViewModel scene)
        => AiProjectPlan is null ? null : ResolveAiProjectSceneCatalog(AiProjectPlan, scene);

    /// <summary>
    /// Blank entries are dropped and at most four messages are kept, each compacted like the other
    /// plan text.
    /// </summary>
    private static List<string> ExtractAiProjectMessageSegments(IEnumerable<string> messages)
        => (messages ?? Enumerable.Empty<string>())
            .Where(message => !string.IsNullOrWhiteSpace(message))
            .Select(message => CompactAiProjectText(message, ""))
            .Take(4)
            .ToList();

    /// <summary>
    /// Runs of spaces and tabs become one space and blank lines are removed, while line breaks are
    /// kept (headlines and social copy use them). Blank text gives the compacted fallback.
    /// </summary>
    private static string CompactAiProjectText(string value, string fallback)
    {
        // For example, "  Big\t\tsale \r\n\r\n now " becomes "Big sale\nnow": CRLF is unified,
        // each line's spaces and tabs collapse, and the empty line is dropped.
        var lines = (value ?? "")
            .Replace("\r\n", "\n")
            .Split(['\n', '\r'])
            .Select(line => string.Join(' ', line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries)))
            .Where(line => line.Length > 0)
            .ToList();
        // The fallback is compacted with a null fallback of its own, so a blank fallback gives ""
        // instead of recursing again.
        return lines.Count > 0
            ? string.Join("\n", lines)
            : fallback is null ? "" : CompactAiProjectText(fallback, null);
    }

    /// <summary>
    /// Errors are shown on one line: whitespace collapses and messages over 280 characters are cut
    /// to 277 plus an ellipsis.
    /// </summary>
    private static string CompactAiProjectError(string message)
    {
        // For example, a 300-character message becomes its first 277 characters plus "...", which
        // is 280 in total. Whitespace-only input gives the generic message.
        var normalized = string.Join(' ', (message ?? "").Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries));
        if (normalized.Length == 0)
        {
            return "The AI service did not return a usable response.";
        }

        return normalized.Length <= 280 ? normalized : normalized[..277] + "...";
    }

    /// <summary>
    /// Scene videos last 4, 6 or 8 seconds; any other value becomes 4, as on the scene itself.
    /// </summary>
    private static int NormalizeAiProjectDuration(int durationSeconds) => durationSeconds is 6 or 8 ? durationSeconds : GoogleVeoDefaultDurationSeconds;

    /// <summary>
    /// Accepts an opaque six-digit hex colour with or without "#" and returns it as upper-case
    /// "#RRGGBB"; anything else gives the fallback.
    /// </summary>
    private static string NormalizeAiProjectCoverColor(string value, string fallback)
    {
        // For example, " #ff8800 " becomes "#FF8800". Three-digit and eight-digit forms fall back.
        // Every leading "#" is trimmed, so "##ff8800" is also accepted.
        var hex = (value ?? "").Trim().TrimStart('#');
        return hex.Length == 6 && hex.All(Uri.IsHexDigit)
            ? "#" + hex.ToUpperInvariant()
            : fallback;
    }

    /// <summary>
    /// The hashtag keeps only letters and digits of the name. For example, "Summer Sale 2!" gives
    /// "#SummerSale2" and a blank name gives "#Newvideo". A name with no letters or digits leaves
    /// only the generic tags.
    /// </summary>
    private static string BuildDefaultTikTokSocialCopy(string projectName)
    {
        var name = string.IsNullOrWhiteSpace(projectName) ? "New video" : projectName.Trim();
        var hashtag = new string(name.Where(char.IsLetterOrDigit).ToArray());
        return string.IsNullOrEmpty(hashtag)
            ? $"{name}\nWatch until the end and follow for more.\n#video #fyp"
            : $"{name}\nWatch until the end and follow for more.\n#{hashtag} #video #fyp";
    }

    /// <summary>
    /// A blank project name becomes "New video"; otherwise the trimmed name heads the copy,
    /// followed by a blank line.
    /// </summary>
    private static string BuildDefaultFacebookSocialCopy(string projectName)
    {
        var name = string.IsNullOrWhiteSpace(projectName) ? "New video" : projectName.Trim();
        return $"{name}\n\nWe made this short video for you. Watch it, tell us what you think in the comments and share it with someone who will enjoy it.";
    }

    /// <summary>
    /// Follows the cover rules the planner is given: an English, photorealistic vertical still with
    /// the upper half kept clear for the headline and no text of any kind in the image.
    /// </summary>
    private static string BuildAiProjectFallbackCoverImagePrompt(string brief)
        => "Photorealistic vertical cover image that represents this video: "
            + CompactAiProjectText(brief, "a short story video")
            + ". Keep the upper half calm and uncluttered as a clear title-safe area; place the main subject and the action in the lower half. "
            + "Cohesive cinematic lighting. No text, letters, words, numerals, logos or watermarks.";
}
