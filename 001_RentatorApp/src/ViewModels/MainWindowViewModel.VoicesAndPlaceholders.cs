/*
 * Runs the voice library, AI project plan voice editing and the queuing of generated media.
 * Library actions change the profiles in Preferences, save them through _preferencesService and
 * refresh the library and the AI project picker. A voice preview takes two steps:
 * OpenVoicePreviewTextDialog stores the voice in _pendingVoicePreview, and
 * ConfirmVoicePreviewTextAsync reads it, runs a billed narration request, keeps the result as a
 * per-voice mp3 and clears the dialog state. The music and video confirm handlers check their
 * inputs, remember them in Preferences, add placeholder assets marked "queued" and start the
 * background generation. The Add*Placeholder builders create these assets in the global or the
 * project collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;
using Rentator.Persistence;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private void ToggleVoiceLibraryFemale()
    {
        // Only the flag is flipped here; the status line reports the state it now has.
        VoiceLibraryFemaleEnabled = !VoiceLibraryFemaleEnabled;
        StatusMessage = VoiceLibraryFemaleEnabled
            ? "Female voices included."
            : "Female voices hidden.";
    }

    /// <summary>
    /// The flag is changed on the profile object itself, so saving Preferences stores it; both the
    /// library and the AI project picker are refreshed because both list global voices.
    /// </summary>
    private void ToggleVoiceLibraryFavorite(object? parameter)
    {
        if (parameter is not VoiceLibraryItemViewModel voice)
        {
            return;
        }

        voice.Profile.IsFavorite = !voice.Profile.IsFavorite;
        _preferencesService.SavePreferencesAsync(Preferences);
        RefreshVoiceLibrary();
        RefreshAiProjectVoicePicker();
        StatusMessage = voice.Profile.IsFavorite
            ? $"Marked {voice.Name} as a favorite."
            : $"Removed {voice.Name} from favorites.";
    }

    private void RemoveVoiceLibraryVoice(object? parameter)
    {
        if (parameter is not VoiceLibraryItemViewModel voice)
        {
            return;
        }

        // The profile leaves the global list first; its saved preview file is then deleted if the
        // path is set and the file exists.
        Preferences.GlobalVoiceProfiles.Remove(voice.Profile);
        if (!string.IsNullOrWhiteSpace(voice.PreviewAudioPath) && File.Exists(voice.PreviewAudioPath))
        {
            // Only IOException is handled, so a file that is locked or already gone does not stop
            // the removal or the save that follows.
            try { File.Delete(voice.PreviewAudioPath); }
            catch (IOException) { }
        }

        _preferencesService.SavePreferencesAsync(Preferences);
        RefreshVoiceLibrary();
        RefreshAiProjectVoicePicker();
        StatusMessage = $"Removed {voice.Name} from the global voice library.";
    }

    private void CopyVoiceLibraryModelId(object? parameter)
    {
        if (parameter is not VoiceLibraryItemViewModel voice)
        {
            return;
        }

        try
        {
            // Clipboard access can fail when another process holds the clipboard; both handled
            // exception types end in the same status message.
            System.Windows.Clipboard.SetText(voice.VoiceId);
            StatusMessage = $"Copied the model ID for {voice.Name}.";
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            StatusMessage = "The model ID could not be copied to the clipboard.";
        }
        catch (InvalidOperationException)
        {
            StatusMessage = "The model ID could not be copied to the clipboard.";
        }
    }

    private async Task PlayVoiceLibraryPreviewAsync(object? parameter)
    {
        // Nothing happens while a preview is being generated, so a second request cannot start or
        // reopen the dialog during that time.
        if (parameter is not VoiceLibraryItemViewModel voice || IsVoicePreviewGenerating)
        {
            return;
        }

        // A saved preview is replayed directly; with no saved preview, the text dialog opens and
        // generation waits for ConfirmVoicePreviewTextAsync.
        if (voice.HasPreviewAudio)
        {
            // A fresh Guid goes into every request, so replaying the same file twice still sets a
            // different value and the player sees a new request.
            VoicePreviewPlaybackRequest = new VoicePreviewPlaybackRequest(voice.PreviewAudioPath, voice.VoiceId, Guid.NewGuid());
            StatusMessage = $"Playing the saved preview for {voice.Name}.";
            return;
        }

        OpenVoicePreviewTextDialog(voice);
        // The awaited completed task only keeps the async signature; the method returns once the
        // dialog is open.
        await Task.CompletedTask;
    }

    private void OpenVoicePreviewTextDialog(object? parameter)
    {
        if (parameter is not VoiceLibraryItemViewModel voice || IsVoicePreviewGenerating)
        {
            return;
        }

        // The voice waits here until the dialog is confirmed or cancelled;
        // ConfirmVoicePreviewTextAsync reads it and both paths clear it.
        _pendingVoicePreview = voice;
        VoicePreviewText = ResolveVoicePreviewText(voice.Profile);
        IsVoicePreviewTextDialogOpen = true;
    }

    /// <summary>
    /// The first non-blank text wins: the voice's last preview text, then its suggested text, then
    /// the last preview text used for any voice, then a fixed sentence. A new voice with no texts,
    /// after an earlier preview of "Hello there", gets "Hello there".
    /// </summary>
    private string ResolveVoicePreviewText(Rentator.Core.Studio.GlobalVoiceProfile voice)
    {
        if (!string.IsNullOrWhiteSpace(voice.PreviewText))
        {
            return voice.PreviewText;
        }

        if (!string.IsNullOrWhiteSpace(voice.SuggestedPreviewText))
        {
            return voice.SuggestedPreviewText;
        }

        if (!string.IsNullOrWhiteSpace(Preferences.LastVoicePreviewText))
        {
            return Preferences.LastVoicePreviewText;
        }

        return "This is a pronunciation example for this voice";
    }

    private void CancelVoicePreviewText()
    {
        _pendingVoicePreview = null;
        IsVoicePreviewTextDialogOpen = false;
    }

    /// <summary>
    /// On confirm, the trimmed dialog text is sent through a billed request, normalized to mp3,
    /// copied to the voice's stable preview path, recorded on the profile and played. The
    /// generating flag blocks further preview actions until the outer finally clears it.
    /// </summary>
    private async Task ConfirmVoicePreviewTextAsync()
    {
        var voice = _pendingVoicePreview;
        var text = VoicePreviewText.Trim();
        // With no pending voice or blank text, the method returns before the try, so the dialog
        // stays open and the flag is not set.
        if (voice is null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        IsVoicePreviewGenerating = true;
        try
        {
            var configuredKey = ResolveFishAudioApiKey();
            // This asset is never added to a media collection; it only carries a name and kind
            // into the request and the normalization step.
            var temporaryAsset = new MediaAsset
            {
                Name = $"Voice preview {voice.Name}",
                Kind = AssetKind.Audio
            };
            var previewOptions = new FishAudioGenerationOptions(
                configuredKey,
                voice.VoiceId,
                VoicePreviewStorageRoot(),
                true);

            // Both paths start empty so the finally block has a value to pass when the billed call
            // throws before either is set.
            string tempPath = "";
            string normalizedPath = "";
            try
            {
                // The reservation counts characters, at least one: a 42-character text reserves 42
                // units. The request delegate runs inside RunPortalBilledOperationAsync, which
                // returns the downloaded temporary file path.
                tempPath = await RunPortalBilledOperationAsync(
                    CreateCreditReservationRequest(
                        FishAudioProviderId,
                        "voice-preview",
                        previewOptions.VoiceId,
                        "character",
                        Math.Max(1, text.Length),
                        InputSizeUnits: text.Length,
                        Description: $"Voice preview: {voice.Name}",
                        Metadata: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["voiceId"] = voice.VoiceId
                        }),
                    () => RequestFishAudioAsync(temporaryAsset, text, previewOptions));

                normalizedPath = NormalizeAudioToMp3(tempPath, temporaryAsset, VoicePreviewStorageRoot(), "rentator.voicePreview.normalize");
                // A result that is not an existing .mp3 becomes an InvalidOperationException,
                // which the handler below turns into a failure message.
                if (!Path.GetExtension(normalizedPath).Equals(".mp3", StringComparison.OrdinalIgnoreCase) || !File.Exists(normalizedPath))
                {
                    throw new InvalidOperationException("The voice preview could not be prepared for playback.");
                }

                // The file name comes from the voice id, so each voice keeps one preview and
                // regenerating overwrites it.
                var previewPath = Path.Combine(VoicePreviewStorageRoot(), $"{BuildSafeFileName(voice.VoiceId)}.preview.mp3");
                File.Copy(normalizedPath, previewPath, overwrite: true);
                voice.Profile.PreviewAudioPath = previewPath;
                voice.Profile.PreviewText = text;
                voice.Profile.PreviewGeneratedAt = DateTimeOffset.UtcNow;
                Preferences.LastVoicePreviewText = text;
                // Preferences are saved with the new preview path and text before the views
                // refresh and playback is requested.
                await _preferencesService.SavePreferencesAsync(Preferences);

                RefreshVoiceLibrary();
                RefreshAiProjectPlanVoicePreviews();
                RefreshAiProjectVoicePicker();
                VoicePreviewPlaybackRequest = new VoicePreviewPlaybackRequest(previewPath, voice.VoiceId, Guid.NewGuid());
                StatusMessage = $"Saved and playing the preview for {voice.Name}.";
            }
            finally
            {
                DeleteTemporaryFile(tempPath);
                // When normalization returned the temporary file's own path, that file was already
                // deleted above, so the second delete is skipped; the paths are compared without
                // regard to case.
                if (!string.Equals(normalizedPath, tempPath, StringComparison.OrdinalIgnoreCase))
                {
                    DeleteTemporaryFile(normalizedPath);
                }
            }
        }
        catch (DesktopPortalAuthException ex)
        {
            StatusMessage = $"Voice preview failed: {CompactExternalGenerationError(ex.Message)}";
        }
        catch (HttpRequestException ex)
        {
            StatusMessage = $"Voice preview failed: {CompactExternalGenerationError(ex.Message)}";
        }
        catch (IOException ex)
        {
            StatusMessage = $"Voice preview failed: {CompactExternalGenerationError(ex.Message)}";
        }
        catch (InvalidOperationException ex)
        {
            StatusMessage = $"Voice preview failed: {CompactExternalGenerationError(ex.Message)}";
        }
        catch (TaskCanceledException ex)
        {
            StatusMessage = $"Voice preview failed: {CompactExternalGenerationError(ex.Message)}";
        }
        finally
        {
            // This runs after success and after a handled failure alike, closing the dialog and
            // allowing new previews.
            _pendingVoicePreview = null;
            IsVoicePreviewTextDialogOpen = false;
            IsVoicePreviewGenerating = false;
        }
    }

    private void OpenAiProjectVoicePicker()
    {
        // The picker opens only for an existing plan that can still be edited.
        if (AiProjectPlan is null || !IsAiProjectPlanEditable)
        {
            return;
        }

        // The search is cleared before the refresh so the picker opens on the full list.
        AiProjectVoiceSearchQuery = string.Empty;
        RefreshAiProjectVoicePicker();
        IsAiProjectVoicePickerOpen = true;
        StatusMessage = "Choose a global voice to add to this AI project plan.";
    }

    private void CloseAiProjectVoicePicker()
    {
        IsAiProjectVoicePickerOpen = false;
    }

    private bool CanAddAiProjectVoice(object? parameter)
    {
        // A voice can be added once per plan; ids are compared ignoring case, so "Abc" counts as
        // already present when "abc" is in the plan.
        return parameter is VoiceLibraryItemViewModel voice &&
               AiProjectPlan is not null &&
               IsAiProjectPlanEditable &&
               !AiProjectPlan.Voices.Any(item => item.VoiceId.Equals(voice.VoiceId, StringComparison.OrdinalIgnoreCase));
    }

    private void AddAiProjectVoice(object? parameter)
    {
        // The Can check runs again so a direct call follows the same rules as the command; the
        // null check after it lets the compiler treat the plan as non-null.
        if (parameter is not VoiceLibraryItemViewModel voice || !CanAddAiProjectVoice(parameter) || AiProjectPlan is null)
        {
            return;
        }

        // After the add come primary voice normalization, renumbering, scene voice options, the
        // picker (which now lists the voice as added), saving the composition, remembered defaults
        // and command states, in that order.
        AiProjectPlan.Voices.Add(CreateAiProjectVoicePlan(voice.Profile));
        NormalizeAiProjectPrimaryVoice();
        RefreshAiProjectVoiceNumbers(AiProjectPlan);
        RefreshAiProjectSceneVoiceOptions();
        RefreshAiProjectVoicePicker();
        PersistAiProjectComposition();
        RememberAiProjectVoiceDefaults(AiProjectPlan);
        OnAiProjectCommandAvailabilityChanged();
        StatusMessage = $"Added {voice.Name} to this AI project plan.";
    }

    private bool CanRemoveAiProjectVoice(object? parameter)
    {
        // Removal is refused when it would leave the plan with no voice: a plan with exactly one
        // voice cannot lose it.
        return parameter is AiProjectVoicePlanViewModel &&
               AiProjectPlan?.Voices?.Count > 1 &&
               IsAiProjectPlanEditable;
    }

    private void RemoveAiProjectVoice(object? parameter)
    {
        if (parameter is not AiProjectVoicePlanViewModel voice || !CanRemoveAiProjectVoice(parameter) || AiProjectPlan is null)
        {
            return;
        }

        AiProjectPlan.Voices.Remove(voice);
        // Scenes that used the removed voice, matched by id ignoring case, fall back to the
        // project voice value.
        foreach (var scene in AiProjectPlan.Scenes.Where(scene =>
                     scene.VoiceId.Equals(voice.VoiceId, StringComparison.OrdinalIgnoreCase)))
        {
            scene.VoiceId = "Same as project";
        }

        // The same refresh and save sequence as in AddAiProjectVoice follows, so the numbering,
        // scene options and picker match the shorter voice list.
        NormalizeAiProjectPrimaryVoice();
        RefreshAiProjectVoiceNumbers(AiProjectPlan);
        RefreshAiProjectSceneVoiceOptions();
        RefreshAiProjectVoicePicker();
        PersistAiProjectComposition();
        RememberAiProjectVoiceDefaults(AiProjectPlan);
        OnAiProjectCommandAvailabilityChanged();
        StatusMessage = $"Removed {voice.Name} from this AI project plan.";
    }

    private async Task PlayAiProjectPlanVoicePreviewAsync(object? parameter)
    {
        if (parameter is not AiProjectVoicePlanViewModel voice || IsVoicePreviewGenerating)
        {
            return;
        }

        if (voice.HasPreviewAudio)
        {
            VoicePreviewPlaybackRequest = new VoicePreviewPlaybackRequest(voice.PreviewAudioPath, voice.VoiceId, Guid.NewGuid());
            StatusMessage = $"Playing the saved preview for {voice.Name}.";
            return;
        }

        // A plan voice with no saved preview goes through a global profile, so the generated
        // preview is stored in the library and used by both views.
        var globalVoice = EnsureGlobalVoiceProfileForAiProjectVoice(voice);
        // A new item wraps the profile; because it has no saved audio, this call opens the text
        // dialog.
        await PlayVoiceLibraryPreviewAsync(new VoiceLibraryItemViewModel(globalVoice));
    }

    private Task ConfirmGenerateMusicAsync()
    {
        // Prompt, style and title are all required and are checked in that order; the first blank
        // one sets its message and stops.
        var prompt = GenerateMusicPrompt.Trim();
        var style = GenerateMusicStyle.Trim();
        var title = GenerateMusicTitle.Trim();
        if (string.IsNullOrWhiteSpace(prompt))
        {
            StatusMessage = "Write a prompt before generating music.";
            return Task.CompletedTask;
        }
        if (string.IsNullOrWhiteSpace(style))
        {
            StatusMessage = "Write a style before generating music.";
            return Task.CompletedTask;
        }
        if (string.IsNullOrWhiteSpace(title))
        {
            StatusMessage = "Write a title before generating music.";
            return Task.CompletedTask;
        }

        SunoMusicGenerationOptions request;
        try
        {
            // Invalid options stop before anything is saved or queued, and the dialog stays open
            // with the shortened error.
            request = BuildSunoMusicGenerationOptions();
        }
        catch (InvalidOperationException ex)
        {
            StatusMessage = CompactMediaGenerationError(ex.Message);
            return Task.CompletedTask;
        }

        // The checked values and the chosen model and instrumental setting are remembered for the
        // next dialog.
        Preferences.LastSunoMusicPrompt = prompt;
        Preferences.LastSunoMusicStyle = style;
        Preferences.LastSunoMusicTitle = title;
        Preferences.LastSunoMusicModel = request.Model;
        Preferences.LastSunoMusicInstrumental = request.Instrumental;
        _preferencesService.SavePreferencesAsync(Preferences);

        // Placeholders exist before the background job starts, so the job has assets to fill and
        // the dialog can close at once.
        var assets = AddSunoMusicPlaceholders(prompt, style, title, request);
        IsGenerateVideoDialogOpen = false;
        // The background generation is started without being awaited; this handler returns a
        // completed task.
        GenerateSunoMusicInBackgroundAsync(assets, prompt, style, title, request);
        return Task.CompletedTask;
    }

    private Task ConfirmGenerateGoogleVeoVideoAsync()
    {
        var prompt = GenerateVideoPrompt.Trim();
        if (string.IsNullOrWhiteSpace(prompt))
        {
            StatusMessage = "Write a prompt before generating a video.";
            return Task.CompletedTask;
        }

        GoogleVeoGenerationOptions request;
        try
        {
            // As with music, a bad option set ends here with a message and the dialog stays open.
            request = BuildGoogleVeoGenerationOptions();
        }
        catch (InvalidOperationException ex)
        {
            StatusMessage = CompactMediaGenerationError(ex.Message);
            return Task.CompletedTask;
        }

        Preferences.LastGoogleVeoPrompt = prompt;
        _preferencesService.SavePreferencesAsync(Preferences);

        // The queued placeholder is handed to the background job, which fills the same asset.
        var asset = AddGoogleVeoPlaceholder(prompt, request);
        IsGenerateVideoDialogOpen = false;
        GenerateGoogleVeoVideoInBackgroundAsync(asset, prompt, request);
        return Task.CompletedTask;
    }

    private void ResetGenerateMediaOptionsFromCanvas()
    {
        // The image size follows the canvas, while a model chosen earlier is kept; only a blank
        // model falls back to the default.
        GenerateImageWidth = Project.Canvas.Width;
        GenerateImageHeight = Project.Canvas.Height;
        GenerateImageModel = string.IsNullOrWhiteSpace(GenerateImageModel) ? ModelsLabDefaultModel : GenerateImageModel;
        ResetGenerateVideoOptionsFromCanvas();
        // The resolution label and subtitle are computed from these options, so they are raised by
        // hand.
        OnPropertyChanged(nameof(GenerateImageResolutionLabel));
        OnPropertyChanged(nameof(GenerateMediaDialogSubtitle));
    }

    private void ResetGenerateVideoOptionsFromCanvas()
    {
        GenerateVideoWidth = Project.Canvas.Width;
        GenerateVideoHeight = Project.Canvas.Height;
        // Duration and model always go back to their defaults; only the resolution depends on the
        // canvas size.
        GenerateVideoDurationSeconds = GoogleVeoDefaultDurationSeconds;
        GenerateVideoModel = GoogleVeoDefaultModel;
        // The resolution is taken from the same canvas mapping used for video options, so it
        // matches what the build step would choose for this canvas.
        GenerateVideoResolution = BuildGoogleVeoCanvasOptions(Project.Canvas.Width, Project.Canvas.Height).Resolution;
        NotifyGenerateVideoOptionsChanged();
    }

    private void NotifyGenerateVideoOptionsChanged()
    {
        // These labels are derived from the video options and must be raised after any option
        // change.
        OnPropertyChanged(nameof(GenerateVideoResolutionLabel));
        OnPropertyChanged(nameof(GenerateVideoEstimatedCostLabel));
        OnPropertyChanged(nameof(GenerateMediaDialogSubtitle));
    }

    private MediaAsset AddGoogleVeoPlaceholder(string prompt, GoogleVeoGenerationOptions options)
    {
        // The asset goes into the folder currently used as the media filter, or into no folder
        // when the filter is blank.
        var targetFolder = string.IsNullOrWhiteSpace(MediaFolderFilter) ? null : MediaFolderFilter;
        // Global jobs register the folder in the global folder list, project jobs in the workspace
        // list; a name already present in any case is not added again.
        var collection = options.IsGlobalMedia ? Preferences.GlobalMediaFolders : Project.Settings.Workspace.MediaFolders;
        if (!string.IsNullOrWhiteSpace(targetFolder) && !collection.Contains(targetFolder, StringComparer.OrdinalIgnoreCase))
        {
            collection.Add(targetFolder);
        }

        // Numbers are stored with the invariant culture and the cost with two decimals, so 1.5 USD
        // becomes "1.50"; the creation time uses the round-trip "O" format.
        var asset = new MediaAsset
        {
            Name = BuildGeneratedVideoName(prompt),
            Kind = AssetKind.Video,
            Folder = targetFolder,
            Width = options.Width,
            Height = options.Height,
            Duration = TimeSpan.FromSeconds(options.DurationSeconds),
            Tags = ["video", "ai-generated", "ai-video"],
            Metadata =
            {
                [GoogleVeoStatusMetadataKey] = "queued",
                [GoogleVeoGenerationModeMetadataKey] = options.ReferenceVideo is null ? "generate" : "extend",
                [GoogleVeoPromptMetadataKey] = prompt,
                [GoogleVeoModelMetadataKey] = options.Model,
                [GoogleVeoAspectRatioMetadataKey] = options.AspectRatio,
                [GoogleVeoResolutionMetadataKey] = options.Resolution,
                ["rentator.googleVeo.durationSeconds"] = options.DurationSeconds.ToString(CultureInfo.InvariantCulture),
                ["rentator.googleVeo.requestedWidth"] = options.Width.ToString(CultureInfo.InvariantCulture),
                ["rentator.googleVeo.requestedHeight"] = options.Height.ToString(CultureInfo.InvariantCulture),
                ["rentator.googleVeo.estimatedUsd"] = options.EstimatedCostUsd.ToString("0.00", CultureInfo.InvariantCulture),
                ["rentator.googleVeo.createdAt"] = DateTimeOffset.UtcNow.ToString("O")
            }
        };

        // Reference image and reference video are independent, so one asset can carry both paths
        // and both tags.
        if (options.ReferenceImage is not null)
        {
            asset.Metadata[GoogleVeoReferenceImagePathMetadataKey] = options.ReferenceImage.Path;
            asset.Tags.Add("image-to-video");
        }

        if (options.ReferenceVideo is not null)
        {
            asset.Metadata[GoogleVeoReferenceVideoPathMetadataKey] = options.ReferenceVideo.Path;
            asset.Tags.Add("video-extension");
        }

        // Global assets are kept in Preferences and saved at once; project assets join
        // Project.MediaAssets.
        if (options.IsGlobalMedia)
        {
            Preferences.GlobalMediaAssets.Add(asset);
            _preferencesService.SavePreferencesAsync(Preferences);
        }
        else
        {
            Project.MediaAssets.Add(asset);
        }

        RefreshMediaSearch();
        RaiseMediaAssetCommandStateChanged();
        StatusMessage = options.IsGlobalMedia ? $"Queued global video provider job: {asset.Name}." : $"Queued video provider job: {asset.Name}.";
        return asset;
    }

    private MediaAsset AddCatalogVideoPlaceholder(AiProjectScenePlanViewModel scene, MediaCatalog catalog)
    {
        // Catalog videos are always project assets, so only the workspace folder list is updated.
        var targetFolder = string.IsNullOrWhiteSpace(MediaFolderFilter) ? null : MediaFolderFilter;
        if (!string.IsNullOrWhiteSpace(targetFolder) && !Project.Settings.Workspace.MediaFolders.Contains(targetFolder, StringComparer.OrdinalIgnoreCase))
        {
            Project.Settings.Workspace.MediaFolders.Add(targetFolder);
        }

        var asset = new MediaAsset
        {
            Name = BuildCatalogVideoName(scene.VideoPrompt, scene.Title),
            Kind = AssetKind.Video,
            Folder = targetFolder,
            Width = Project.Canvas.Width,
            Height = Project.Canvas.Height,
            Duration = TimeSpan.FromSeconds(NormalizeAiProjectDuration(scene.DurationSeconds)),
            Tags = ["video", "catalog", "ai-project"],
            Metadata =
            {
                [CatalogVideoStatusMetadataKey] = "queued",
                [CatalogVideoPromptMetadataKey] = scene.VideoPrompt,
                ["rentator.catalog.id"] = catalog.Id,
                ["rentator.catalog.alias"] = catalog.DisplayName,
                ["rentator.catalog.rootPath"] = catalog.RootPath,
                ["rentator.catalog.durationSeconds"] = NormalizeAiProjectDuration(scene.DurationSeconds).ToString(CultureInfo.InvariantCulture),
                ["rentator.catalog.requestedWidth"] = Project.Canvas.Width.ToString(CultureInfo.InvariantCulture),
                ["rentator.catalog.requestedHeight"] = Project.Canvas.Height.ToString(CultureInfo.InvariantCulture),
                ["rentator.catalog.createdAt"] = DateTimeOffset.UtcNow.ToString("O")
            }
        };

        Project.MediaAssets.Add(asset);
        RefreshMediaSearch();
        RaiseMediaAssetCommandStateChanged();
        StatusMessage = $"Queued catalog video: {asset.Name}.";
        return asset;
    }

    private MediaAsset AddModelsLabImagePlaceholder(
        string prompt,
        ModelsLabImageGenerationOptions options,
        string? folderOverride = null,
        string? displayName = null,
        IEnumerable<string>? extraTags = null)
    {
        // A non-blank override is trimmed and used; a blank but non-null override such as "" means
        // no folder even when a filter is active; a null override falls back to the current
        // filter, then to no folder.
        var explicitFolder = !string.IsNullOrWhiteSpace(folderOverride)
            ? folderOverride.Trim()
            : folderOverride is not null
                ? null
                : string.IsNullOrWhiteSpace(MediaFolderFilter)
                    ? null
                    : MediaFolderFilter;
        var collection = options.IsGlobalMedia ? Preferences.GlobalMediaFolders : Project.Settings.Workspace.MediaFolders;
        if (!string.IsNullOrWhiteSpace(explicitFolder) && !collection.Contains(explicitFolder, StringComparer.OrdinalIgnoreCase))
        {
            collection.Add(explicitFolder);
        }

        var asset = new MediaAsset
        {
            Name = string.IsNullOrWhiteSpace(displayName) ? BuildGeneratedImageName(prompt) : displayName.Trim(),
            Kind = AssetKind.Image,
            Folder = explicitFolder,
            Width = options.Width,
            Height = options.Height,
            Tags = new[] { "image", "ai-generated", "ai-image" }
                .Concat(extraTags ?? Enumerable.Empty<string>())
                .Where(tag => !string.IsNullOrWhiteSpace(tag))
                .Select(tag => tag.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            Metadata =
            {
                [ModelsLabStatusMetadataKey] = "queued",
                [ModelsLabPromptMetadataKey] = prompt,
                [ModelsLabModelMetadataKey] = options.Model,
                ["rentator.modelsLab.requestedWidth"] = options.Width.ToString(CultureInfo.InvariantCulture),
                ["rentator.modelsLab.requestedHeight"] = options.Height.ToString(CultureInfo.InvariantCulture),
                ["rentator.modelsLab.createdAt"] = DateTimeOffset.UtcNow.ToString("O")
            }
        };
        // A reference image records its path and the fixed scene reference model, and the
        // "image-reference" tag is added only if no tag of that name exists in any case.
        if (!string.IsNullOrWhiteSpace(options.ReferenceImagePath))
        {
            asset.Metadata["rentator.modelsLab.referenceImagePath"] = options.ReferenceImagePath;
            asset.Metadata["rentator.modelsLab.referenceModel"] = ModelsLabSceneReferenceModel;
            if (!asset.Tags.Contains("image-reference", StringComparer.OrdinalIgnoreCase))
            {
                asset.Tags.Add("image-reference");
            }
        }

        // Scope follows IsGlobalMedia, as in the video placeholder: global assets are saved with
        // Preferences, project assets go to the project.
        if (options.IsGlobalMedia)
        {
            Preferences.GlobalMediaAssets.Add(asset);
            _preferencesService.SavePreferencesAsync(Preferences);
        }
        else
        {
            Project.MediaAssets.Add(asset);
        }

        RefreshMediaSearch();
        RaiseMediaAssetCommandStateChanged();
        StatusMessage = options.IsGlobalMedia ? $"Queued global image provider job: {asset.Name}." : $"Queued image provider job: {asset.Name}.";
        return asset;
    }

    private MediaAsset AddFishAudioPlaceholder(string text, FishAudioGenerationOptions options)
    {
        var targetFolder = string.IsNullOrWhiteSpace(MediaFolderFilter) ? null : MediaFolderFilter;
        var collection = options.IsGlobalMedia ? Preferences.GlobalMediaFolders : Project.Settings.Workspace.MediaFolders;
        if (!string.IsNullOrWhiteSpace(targetFolder) && !collection.Contains(targetFolder, StringComparer.OrdinalIgnoreCase))
        {
            collection.Add(targetFolder);
        }

        // Narration placeholders carry no size or duration; the stored format is "opus".
        var asset = new MediaAsset
        {
            Name = BuildGeneratedAudioName(text),
            Kind = AssetKind.Audio,
            Folder = targetFolder,
            Tags = ["audio", "ai-generated", "ai-narration", "voiceover"],
            Metadata =
            {
                [FishAudioStatusMetadataKey] = "queued",
                [FishAudioTextMetadataKey] = text,
                [FishAudioVoiceIdMetadataKey] = options.VoiceId,
                ["rentator.fishAudio.format"] = "opus",
                ["rentator.fishAudio.createdAt"] = DateTimeOffset.UtcNow.ToString("O")
            }
        };

        if (options.IsGlobalMedia)
        {
            Preferences.GlobalMediaAssets.Add(asset);
            _preferencesService.SavePreferencesAsync(Preferences);
        }
        else
        {
            Project.MediaAssets.Add(asset);
        }

        RefreshMediaSearch();
        RaiseMediaAssetCommandStateChanged();
        StatusMessage = options.IsGlobalMedia ? $"Queued global AI narration: {asset.Name}." : $"Queued AI narration: {asset.Name}.";
        return asset;
    }

    // Generated asset names take the first six words of the prompt after a kind prefix; a blank
    // prompt leaves the prefix alone.
    private static string BuildGeneratedVideoName(string prompt)
    {
        // Splitting on whitespace with empty entries removed collapses runs of spaces: "  a red
        // fox runs through the snowy woods" becomes "AI video a red fox runs through the".
        return ("AI video " + string.Join(' ', prompt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(6))).Trim();
    }

    private static string BuildGeneratedImageName(string prompt)
    {
        // Same six-word rule with the image prefix.
        return ("AI image " + string.Join(' ', prompt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(6))).Trim();
    }

    private static string BuildGeneratedAudioName(string text)
    {
        // Same six-word rule with the narration prefix; "Welcome back to the channel" gives "AI
        // narration Welcome back to the channel".
        return ("AI narration " + string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(6))).Trim();
    }

    /// <summary>
    /// The scene title names a catalog video; the video prompt stands in when the title is blank.
    /// </summary>
    private static string BuildCatalogVideoName(string videoPrompt, string title)
    {
        var source = string.IsNullOrWhiteSpace(title) ? videoPrompt : title;
        // A title of "  " with prompt "slow pan over the city" gives "Catalog video slow pan over
        // the city"; blank title and prompt leave "Catalog video".
        return ("Catalog video " + string.Join(' ', source.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(6))).Trim();
    }
}
