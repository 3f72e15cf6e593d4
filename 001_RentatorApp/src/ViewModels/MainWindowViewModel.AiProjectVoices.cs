/*
 * Turns scene-generator element plans into canvas layers with clip animations, builds the negative
 * prompts used to generate each element's image, and manages the voice list of an AI project plan.
 * For placement, an element's size ratios are scaled to the canvas and fitted to the aspect of the
 * generated media when it needs alpha. Its time keys are then turned into absolute positions, and
 * only the properties that differ between keys are animated. For voices, an empty plan gets
 * defaults from the preferences, the first voice with an id becomes AiProjectAudioModelId, and
 * reordering saves the composition and remembers the order as new defaults. Narration requests
 * give each scene one voice: an explicit scene choice, round-robin by scene index, or a random
 * pick.
 */
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using Rectangle = System.Windows.Shapes.Rectangle;
using Ellipse = System.Windows.Shapes.Ellipse;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Rentator.App.Infrastructure;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;
using Rentator.Rendering;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Does nothing when the parameter is not an element view model or no scene generator plan is
    /// loaded.
    /// </summary>
    private void SelectSceneGeneratorElement(object parameter)
    {
        if (parameter is SceneGeneratorElementViewModel element && SceneGeneratorPlan is { } plan)
            plan.SelectedElement = element;
    }

    /// <summary>
    /// Picks role restrictions by lowercased substring tests in a fixed order: subject, distant,
    /// midground, foreground, then ground. The order matters because "midground" and "foreground"
    /// both contain "ground". For example, an alpha element with role "Foreground Foliage" gets the
    /// foreground list, not the ground list. Elements that don't need alpha get one list that
    /// excludes people, animals, foreground foliage, frames and borders.
    /// </summary>
    private static string BuildSceneGeneratorNegativePrompt(SceneGeneratorPlanViewModel plan, SceneGeneratorElementViewModel element)
    {
        string role = element.Role.ToLowerInvariant();
        string roleRestrictions = element.RequiresAlpha
            ? (role.Contains("subject")
                ? "complete scene, environmental background, tree, mountain, sky, vegetation, platform, pedestal, log, floor, ground patch, cast shadow, extra people, duplicate subject"
                : role.Contains("distant")
                    ? "person, human, hiker, character, figure, foreground tree, sky, sun, clouds, full landscape, rectangular photograph, image rectangle"
                    : role.Contains("midground")
                        ? "person, human, hiker, character, figure, sky, sun, mountain, foreground, full landscape, rectangular photograph"
                        : role.Contains("foreground")
                            ? "person, human, hiker, character, whole tree, pine tree, tree trunk, mountain, sky, horizon, ground, soil, terrain, floor, surface, platform, pavement, concrete, full landscape, rectangular photograph"
                            : role.Contains("ground")
                                ? "person, human, hiker, character, standing tree, pine tree, vertical trunk, sky, mountain, full landscape, rectangular photograph"
                                : "complete scene, environmental background, supporting scenery, extra objects, extra people")
            : "main subject, person, human, hiker, man, woman, child, character, figure, silhouette, animal, foreground leaves, foreground branches, frame, border";
        // Alpha elements also exclude magenta and chroma-key terms, because these layers get a
        // magenta transparent color key below. Cropping terms are excluded as well, since a
        // cut-off object would show its hard edge once keyed.
        if (element.RequiresAlpha)
            roleRestrictions += ", magenta, green screen, chroma key, cropped object, cut off feet, cut off extremities, multiple disconnected subjects";
        // Result order is the plan's negative prompt, then the role restrictions, then the fixed
        // text and watermark exclusions, all joined by commas.
        return $"{plan.NegativePrompt}, {roleRestrictions}, text, labels, words, logos, watermark";
    }

    /// <summary>
    /// Writes the element's size, starting pose, metadata and optional color key onto the layer,
    /// and sets the clip's duration and any needed property animation.
    /// </summary>
    private void ApplySceneGeneratorElementPlacement(
        SceneGeneratorPlanViewModel plan,
        SceneGeneratorElementViewModel element,
        Layer layer,
        TimelineClip clip,
        TimeSpan duration)
    {
        // Math.Max keeps a zero or negative canvas dimension at 1, so later ratio products stay
        // positive.
        double canvasWidth = Math.Max(1, Project.Canvas.Width);
        double canvasHeight = Math.Max(1, Project.Canvas.Height);
        // The target box is the canvas size times the element ratio, rounded to 3 decimals; for
        // example, 1920 × 0.25 = 480.
        double width = Math.Round(canvasWidth * element.WidthRatio, 3);
        double height = Math.Round(canvasHeight * element.HeightRatio, 3);

        var media = element.Job.Asset;
        // For alpha elements with known media size, the media's aspect is fitted inside the box
        // using the smaller of the two scale factors. Example: a 480×540 box with 1024×1024 media
        // gives scale min(0.46875, 0.52734) = 0.46875, so the layer is 480×480. Other elements
        // keep the box size.
        if (element.RequiresAlpha && media?.Width is > 0 && media.Height is > 0)
        {
            double scale = Math.Min(width / media.Width!.Value, height / media.Height!.Value);
            width = Math.Round(media.Width.Value * scale, 3);
            height = Math.Round(media.Height.Value * scale, 3);
        }

        double centerX = canvasWidth * element.CenterXRatio;
        double centerY = canvasHeight * element.CenterYRatio;
        // Without authored time keys, two keys are built from the element's start and end fields,
        // at ratios 0 and 1, both with CubicInOut. Authored keys are sorted by AtRatio so the
        // first entry is the earliest.
        List<SceneGeneratorTimeKeyViewModel> sourceKeys = element.TimeKeys.Count > 0
            ? element.TimeKeys.OrderBy(item => item.AtRatio).ToList()
            :
            [
                new SceneGeneratorTimeKeyViewModel
                {
                    AtRatio = 0,
                    OffsetXRatio = element.StartOffsetXRatio,
                    OffsetYRatio = element.StartOffsetYRatio,
                    Scale = element.StartScale,
                    Opacity = element.StartOpacity,
                    Rotation = element.StartRotation,
                    BlurRadius = element.StartBlurRadius,
                    Easing = "CubicInOut"
                },
                new SceneGeneratorTimeKeyViewModel
                {
                    AtRatio = 1,
                    OffsetXRatio = element.EndOffsetXRatio,
                    OffsetYRatio = element.EndOffsetYRatio,
                    Scale = element.EndScale,
                    Opacity = element.EndOpacity,
                    Rotation = element.EndRotation,
                    BlurRadius = element.EndBlurRadius,
                    Easing = "CubicInOut"
                }
            ];
        // Each key is turned into a top-left position: center minus half the size, plus the offset
        // ratio times the canvas. Example: a 1920 canvas, CenterXRatio 0.5 (960), width 480 and
        // OffsetXRatio 0.1 give 960 − 240 + 192 = 912.
        var resolvedTimeKeys = sourceKeys.Select(key => (
            Source: key,
            X: Math.Round(centerX - (width / 2) + (canvasWidth * key.OffsetXRatio), 3),
            Y: Math.Round(centerY - (height / 2) + (canvasHeight * key.OffsetYRatio), 3)
        )).ToList();
        // Index 0 always exists, since the list holds either at least one authored key or the two
        // default keys.
        var firstTimeKey = resolvedTimeKeys[0];

        // The layer takes the first key's values as its static state, so a clip without animation
        // shows the starting pose.
        layer.Name = element.Name;
        layer.Width = width;
        layer.Height = height;
        layer.X = RoundTransform(firstTimeKey.X);
        layer.Y = RoundTransform(firstTimeKey.Y);
        layer.ScaleX = firstTimeKey.Source.Scale;
        layer.ScaleY = firstTimeKey.Source.Scale;
        layer.Opacity = firstTimeKey.Source.Opacity;
        layer.Rotation = firstTimeKey.Source.Rotation;
        layer.BlurRadius = firstTimeKey.Source.BlurRadius;
        // The metadata ties the layer back to its plan and element ids. The z order is written
        // with the invariant culture so the string reads the same under any locale.
        layer.Metadata["role"] = "scene-generator";
        layer.Metadata["rentator.sceneGenerator.planId"] = plan.Id;
        layer.Metadata["rentator.sceneGenerator.elementId"] = element.Id;
        layer.Metadata["rentator.sceneGenerator.role"] = element.Role;
        layer.Metadata["rentator.sceneGenerator.zOrder"] = element.ZOrder.ToString(CultureInfo.InvariantCulture);
        if (element.RequiresAlpha)
        {
            // The magenta key matches the color the negative prompt keeps out of the image.
            // Tolerance and softness are fixed values.
            layer.TransparentColorKey = new TransparentColorKeySettings
            {
                IsEnabled = true,
                Color = "#FFFF00FF",
                Tolerance = 0.18,
                Softness = 0.08
            };
        }

        clip.Name = element.Name;
        clip.Duration = duration;
        // OutPoint is moved with the new duration so the clip's InPoint, OutPoint and Duration
        // stay consistent.
        clip.OutPoint = clip.InPoint + duration;
        var properties = LayerAnimationProperty.None;
        // A property is animated only when some key differs from the first by more than 0.0005.
        // This tolerance absorbs rounding noise; properties that stay constant just use the
        // layer's static values set above.
        if (resolvedTimeKeys.Any(key => Math.Abs(key.X - firstTimeKey.X) > 0.0005 || Math.Abs(key.Y - firstTimeKey.Y) > 0.0005))
            properties |= LayerAnimationProperty.Position;
        if (resolvedTimeKeys.Any(key => Math.Abs(key.Source.Scale - firstTimeKey.Source.Scale) > 0.0005))
            properties |= LayerAnimationProperty.Scale;
        if (resolvedTimeKeys.Any(key => Math.Abs(key.Source.Opacity - firstTimeKey.Source.Opacity) > 0.0005))
            properties |= LayerAnimationProperty.Opacity;
        if (resolvedTimeKeys.Any(key => Math.Abs(key.Source.Rotation - firstTimeKey.Source.Rotation) > 0.0005))
            properties |= LayerAnimationProperty.Rotation;
        if (resolvedTimeKeys.Any(key => Math.Abs(key.Source.BlurRadius - firstTimeKey.Source.BlurRadius) > 0.0005))
            properties |= LayerAnimationProperty.Blur;
        // When nothing changes, clip.LayerAnimation is not assigned, so any animation the clip
        // already has is left as it is.
        if (properties != LayerAnimationProperty.None)
        {
            // The key's index is passed in so the first key is marked as a boundary. Keys are
            // sorted before the change notice, so listeners see them in their final order.
            clip.LayerAnimation = new LayerPropertyAnimation
            {
                IsEnabled = true,
                EnabledProperties = properties,
                TimeKeys = resolvedTimeKeys.Select((key, index) => CreateSceneGeneratorLayerAnimationTimeKey(duration, properties, key.Source.AtRatio, key.X, key.Y, key.Source.Scale, key.Source.Opacity, key.Source.Rotation, key.Source.BlurRadius, index)).ToList()
            };
            SortLayerAnimationTimeKeys(clip.LayerAnimation);
            clip.NotifyLayerAnimationChanged();
        }
    }

    /// <summary>
    /// A planned key placed at its share of the clip duration. The first key and a key at the end
    /// are the animation's boundaries; the values carry only the animated properties.
    /// </summary>
    private static LayerAnimationTimeKey CreateSceneGeneratorLayerAnimationTimeKey(
        TimeSpan duration,
        LayerAnimationProperty properties,
        double atRatio,
        double x,
        double y,
        double scale,
        double opacity,
        double rotation,
        double blurRadius,
        int index)
    {
        // The ratio is clamped to 0..1 and turned into a time. Example: 0.25 of an 8 s clip is
        // 2000 ms. A ratio above 1 lands on the end and is marked as a boundary.
        var ratio = Math.Clamp(atRatio, 0d, 1d);
        return new LayerAnimationTimeKey
        {
            At = TimeSpan.FromMilliseconds(Math.Round(duration.TotalMilliseconds * ratio)),
            IsBoundary = index == 0 || ratio >= 1d,
            Easing = "CubicInOut",
            Values = BuildSceneGeneratorAnimationValues(properties, x, y, scale, opacity, rotation, blurRadius)
        };
    }

    /// <summary>
    /// Fills only the flagged properties, leaving the other values at their defaults. Scale goes to
    /// both axes. After rounding, opacity is clamped to 0..1 and blur to 0..64.
    /// </summary>
    private static LayerAnimationValues BuildSceneGeneratorAnimationValues(
        LayerAnimationProperty properties,
        double x,
        double y,
        double scale,
        double opacity,
        double rotation,
        double blurRadius)
    {
        var values = new LayerAnimationValues();
        if (properties.HasFlag(LayerAnimationProperty.Position))
        {
            values.X = RoundTransform(x);
            values.Y = RoundTransform(y);
        }
        if (properties.HasFlag(LayerAnimationProperty.Scale))
        {
            values.ScaleX = RoundTransform(scale);
            values.ScaleY = RoundTransform(scale);
        }
        if (properties.HasFlag(LayerAnimationProperty.Opacity))
            values.Opacity = Math.Clamp(RoundTransform(opacity), 0, 1);
        if (properties.HasFlag(LayerAnimationProperty.Rotation))
            values.Rotation = RoundTransform(rotation);
        if (properties.HasFlag(LayerAnimationProperty.Blur))
            values.BlurRadius = Math.Clamp(RoundTransform(blurRadius), 0, 64);
        return values;
    }

    /// <summary>
    /// Closes the notification and generation-options overlays, then opens on tab 0 when no plan
    /// exists and on tab 1 when a plan is loaded.
    /// </summary>
    private void OpenAiProjectComposer()
    {
        IsAiProjectNotificationOpen = false;
        IsAiProjectMediaGenerationOptionsOpen = false;
        AiProjectComposerSelectedTabIndex = AiProjectPlan is null ? 0 : 1;
        IsAiProjectComposerOpen = true;
        StatusMessage = "Describe the video to create an editable AI project plan.";
    }

    /// <summary>
    /// Closes every sub-dialog and clears the preview asset before hiding the composer, so
    /// reopening starts without stale overlays.
    /// </summary>
    private void CloseAiProjectComposer()
    {
        IsAiProjectNotificationOpen = false;
        IsAiProjectMediaGenerationOptionsOpen = false;
        IsAiProjectAddConfirmationOpen = false;
        IsAiProjectSceneEditorOpen = false;
        IsAiProjectMessageEditorOpen = false;
        CloseAiProjectCatalogCandidates();
        IsAiProjectVoicePickerOpen = false;
        AiProjectPreviewAsset = null;
        IsAiProjectComposerOpen = false;
    }

    private void ShowAiProjectNotification(string title, string message)
    {
        AiProjectNotificationTitle = title;
        AiProjectNotificationMessage = message;
        IsAiProjectNotificationOpen = true;
    }

    /// <summary>
    /// A plan that already has voices is only normalized, renumbered and refreshed. An empty plan
    /// is seeded from a fallback chain: remembered voice ids (blank ones dropped, duplicates
    /// removed ignoring case), then the legacy id, then the last Fish Audio voice id, then
    /// FishAudioDefaultVoiceId.
    /// </summary>
    private void EnsureAiProjectPlanHasVoiceDefaults(AiProjectCompositionPlanViewModel plan, string? legacyVoiceId = null)
    {
        if (plan.Voices.Count > 0)
        {
            NormalizeAiProjectPrimaryVoice(plan);
            RefreshAiProjectVoiceNumbers(plan);
            RefreshAiProjectSceneVoiceOptions();
            return;
        }

        List<string> voiceIds = Preferences.LastAiProjectVoiceIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (voiceIds.Count == 0 && !string.IsNullOrWhiteSpace(legacyVoiceId))
            voiceIds.Add(legacyVoiceId);
        if (voiceIds.Count == 0 && !string.IsNullOrWhiteSpace(Preferences.LastFishAudioVoiceId))
            voiceIds.Add(Preferences.LastFishAudioVoiceId);
        if (voiceIds.Count == 0)
            voiceIds.Add(FishAudioDefaultVoiceId);

        foreach (string voiceId in voiceIds)
            plan.Voices.Add(CreateAiProjectVoicePlan(voiceId));
        // The assignment method is restored from the preferences only when defaults are seeded,
        // and is normalized first.
        plan.VoiceAssignmentMethod = AiProjectVoiceAssignmentOptions.Normalize(Preferences.LastAiProjectVoiceAssignmentMethod);
        NormalizeAiProjectPrimaryVoice(plan);
        RefreshAiProjectVoiceNumbers(plan);
        RefreshAiProjectSceneVoiceOptions();
    }

    /// <summary>
    /// Looks up a global profile by voice id, ignoring case, and falls back to a plan built from
    /// the id alone.
    /// </summary>
    private AiProjectVoicePlanViewModel CreateAiProjectVoicePlan(string voiceId)
    {
        if (Preferences.GlobalVoiceProfiles.FirstOrDefault(item =>
                item.VoiceId.Equals(voiceId, StringComparison.OrdinalIgnoreCase)) is { } profile)
        {
            return CreateAiProjectVoicePlan(profile);
        }

        return CreateFallbackAiProjectVoicePlan(voiceId);
    }

    /// <summary>
    /// A blank profile name falls back to the voice id. Tags are deduplicated ignoring case,
    /// keeping the first spelling.
    /// </summary>
    private static AiProjectVoicePlanViewModel CreateAiProjectVoicePlan(GlobalVoiceProfile profile)
    {
        var voice = new AiProjectVoicePlanViewModel
        {
            VoiceId = profile.VoiceId,
            Name = string.IsNullOrWhiteSpace(profile.Name) ? profile.VoiceId : profile.Name,
            PreviewAudioPath = profile.PreviewAudioPath
        };
        foreach (string tag in profile.Tags.Distinct(StringComparer.OrdinalIgnoreCase))
            voice.Tags.Add(tag);
        return voice;
    }

    /// <summary>
    /// Same mapping as for a global profile, but from a saved document; a null Tags list counts as
    /// empty.
    /// </summary>
    private static AiProjectVoicePlanViewModel CreateAiProjectVoicePlan(AiProjectVoiceDocument document)
    {
        var voice = new AiProjectVoicePlanViewModel
        {
            VoiceId = document.VoiceId,
            Name = string.IsNullOrWhiteSpace(document.Name) ? document.VoiceId : document.Name,
            PreviewAudioPath = document.PreviewAudioPath
        };
        foreach (string tag in (document.Tags ?? []).Distinct(StringComparer.OrdinalIgnoreCase))
            voice.Tags.Add(tag);
        return voice;
    }

    /// <summary>
    /// A blank id becomes the default voice named "Default voice". Otherwise the id is trimmed and
    /// named from its first eight characters at most, so "  abcdef123456 " becomes "Voice
    /// abcdef12".
    /// </summary>
    private static AiProjectVoicePlanViewModel CreateFallbackAiProjectVoicePlan(string voiceId)
        => new()
        {
            VoiceId = string.IsNullOrWhiteSpace(voiceId) ? FishAudioDefaultVoiceId : voiceId.Trim(),
            Name = string.IsNullOrWhiteSpace(voiceId) ? "Default voice" : $"Voice {voiceId.Trim()[..Math.Min(8, voiceId.Trim().Length)]}"
        };

    /// <summary>
    /// Reverse of the document mapping above, used when saving; tags are again deduplicated
    /// ignoring case.
    /// </summary>
    private static AiProjectVoiceDocument CreateAiProjectVoiceDocument(AiProjectVoicePlanViewModel voice)
        => new()
        {
            VoiceId = voice.VoiceId,
            Name = voice.Name,
            Tags = voice.Tags.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            PreviewAudioPath = voice.PreviewAudioPath
        };

    /// <summary>
    /// Display numbers start at 1 and follow list order, so they must be refreshed after any add or
    /// move.
    /// </summary>
    private static void RefreshAiProjectVoiceNumbers(AiProjectCompositionPlanViewModel plan)
    {
        for (int index = 0; index < plan.Voices.Count; index++)
            plan.Voices[index].DisplayNumber = index + 1;
    }

    /// <summary>
    /// The first voice with a non-blank id becomes AiProjectAudioModelId. When there is no such
    /// voice, the property stays unchanged. With no argument, the current AiProjectPlan is used.
    /// </summary>
    private void NormalizeAiProjectPrimaryVoice(AiProjectCompositionPlanViewModel? plan = null)
    {
        AiProjectCompositionPlanViewModel? target = plan ?? AiProjectPlan;
        if (target?.Voices.FirstOrDefault(voice => !string.IsNullOrWhiteSpace(voice.VoiceId)) is { } voice)
            AiProjectAudioModelId = voice.VoiceId;
    }

    /// <summary>
    /// Stores the voice ids in plan order, and the first one also as LastFishAudioVoiceId. A plan
    /// without ids leaves the preferences untouched. The save task is not awaited.
    /// </summary>
    private void RememberAiProjectVoiceDefaults(AiProjectCompositionPlanViewModel plan)
    {
        List<string> voiceIds = plan.Voices
            .Select(voice => voice.VoiceId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (voiceIds.Count == 0)
            return;

        Preferences.LastAiProjectVoiceIds = voiceIds;
        Preferences.LastAiProjectVoiceAssignmentMethod = AiProjectVoiceAssignmentOptions.Normalize(plan.VoiceAssignmentMethod);
        Preferences.LastFishAudioVoiceId = voiceIds[0];
        _ = _preferencesService.SavePreferencesAsync(Preferences);
    }

    /// <summary>
    /// Returns the existing profile with a matching id, ignoring case. Otherwise it adds a new
    /// profile, starts a save that is not awaited, and refreshes the voice library and picker.
    /// </summary>
    private GlobalVoiceProfile EnsureGlobalVoiceProfileForAiProjectVoice(AiProjectVoicePlanViewModel voice)
    {
        if (Preferences.GlobalVoiceProfiles.FirstOrDefault(item =>
                item.VoiceId.Equals(voice.VoiceId, StringComparison.OrdinalIgnoreCase)) is { } existing)
        {
            return existing;
        }

        var profile = new GlobalVoiceProfile
        {
            VoiceId = voice.VoiceId,
            Name = voice.Name,
            Tags = voice.Tags.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            PreviewAudioPath = voice.PreviewAudioPath
        };
        Preferences.GlobalVoiceProfiles.Add(profile);
        _ = _preferencesService.SavePreferencesAsync(Preferences);
        RefreshVoiceLibrary();
        RefreshAiProjectVoicePicker();
        return profile;
    }

    /// <summary>
    /// Returns false without changes when there is no plan, the plan is not editable, either id is
    /// blank, or both ids are equal ignoring case.
    /// </summary>
    public bool MoveAiProjectVoice(string? sourceVoiceId, string? targetVoiceId)
    {
        if (AiProjectPlan is null
            || !IsAiProjectPlanEditable
            || string.IsNullOrWhiteSpace(sourceVoiceId)
            || string.IsNullOrWhiteSpace(targetVoiceId)
            || sourceVoiceId.Equals(targetVoiceId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        int sourceIndex = -1;
        int targetIndex = -1;
        // One pass finds both indexes; if an id occurs more than once, the last match wins.
        for (int index = 0; index < AiProjectPlan.Voices.Count; index++)
        {
            string voiceId = AiProjectPlan.Voices[index].VoiceId;
            if (voiceId.Equals(sourceVoiceId, StringComparison.OrdinalIgnoreCase))
                sourceIndex = index;
            if (voiceId.Equals(targetVoiceId, StringComparison.OrdinalIgnoreCase))
                targetIndex = index;
        }
        if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
            return false;

        // After the move the primary voice is chosen again, since the first voice may have
        // changed. Then the numbers, the scene options and the picker are refreshed before the
        // composition is saved and the new order is remembered as defaults.
        AiProjectPlan.Voices.Move(sourceIndex, targetIndex);
        NormalizeAiProjectPrimaryVoice();
        RefreshAiProjectVoiceNumbers(AiProjectPlan);
        RefreshAiProjectSceneVoiceOptions();
        RefreshAiProjectVoicePicker();
        PersistAiProjectComposition();
        RememberAiProjectVoiceDefaults(AiProjectPlan);
        OnAiProjectCommandAvailabilityChanged();
        StatusMessage = "Reordered AI project voices.";
        return true;
    }

    /// <summary>
    /// Ensures the plan has voices first, passing the current AiProjectAudioModelId as the legacy
    /// id, so an empty plan still gets that voice. There is one request per message, and every
    /// message in a scene shares the voice resolved once for that scene.
    /// </summary>
    private IReadOnlyList<AiProjectNarrationRequest> BuildAiProjectNarrationRequests(AiProjectCompositionPlanViewModel plan)
    {
        EnsureAiProjectPlanHasVoiceDefaults(plan, AiProjectAudioModelId);
        var requests = new List<AiProjectNarrationRequest>();
        for (int sceneIndex = 0; sceneIndex < plan.Scenes.Count; sceneIndex++)
        {
            AiProjectScenePlanViewModel scene = plan.Scenes[sceneIndex];
            string sceneVoiceId = ResolveAiProjectSceneVoiceId(plan, scene, sceneIndex);
            foreach (AiProjectMessagePlanViewModel message in scene.Messages)
                requests.Add(new AiProjectNarrationRequest(scene, message, sceneVoiceId));
        }
        return requests;
    }

    /// <summary>
    /// The scene's own voice wins when it is not "Same as project" and is one of the plan's voices.
    /// Otherwise the voice comes from the assignment method. A plan without usable ids falls back
    /// to AiProjectAudioModelId.
    /// </summary>
    private string ResolveAiProjectSceneVoiceId(AiProjectCompositionPlanViewModel plan, AiProjectScenePlanViewModel scene, int sceneIndex)
    {
        List<string> voiceIds = plan.Voices
            .Select(voice => voice.VoiceId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (voiceIds.Count == 0)
            return AiProjectAudioModelId;

        if (!scene.VoiceId.Equals("Same as project", StringComparison.OrdinalIgnoreCase)
            && voiceIds.Any(id => id.Equals(scene.VoiceId, StringComparison.OrdinalIgnoreCase)))
        {
            return scene.VoiceId;
        }

        // Any method other than "Random" is round-robin by scene index. Example: with 3 voices,
        // scene index 4 gets voiceIds[1].
        if (!plan.VoiceAssignmentMethod.Equals("Random", StringComparison.OrdinalIgnoreCase))
            return voiceIds[Math.Abs(sceneIndex) % voiceIds.Count];

        // A random pick is drawn on each call, so resolving the same scene twice may give
        // different voices.
        return voiceIds[Random.Shared.Next(voiceIds.Count)];
    }

    /// <summary>
    /// Finds the scene holding the message by reference and resolves that scene's voice. With no
    /// plan, or when no scene holds the message, it returns AiProjectAudioModelId.
    /// </summary>
    private string ResolveAiProjectMessageVoiceId(AiProjectMessagePlanViewModel message)
    {
        if (AiProjectPlan is null)
            return AiProjectAudioModelId;

        for (int sceneIndex = 0; sceneIndex < AiProjectPlan.Scenes.Count; sceneIndex++)
        {
            AiProjectScenePlanViewModel scene = AiProjectPlan.Scenes[sceneIndex];
            if (scene.Messages.Contains(message))
                return ResolveAiProjectSceneVoiceId(AiProjectPlan, scene, sceneIndex);
        }

        return AiProjectAudioModelId;
    }

    /// <summary>
    /// Copies the scene generator plan into Project.SceneGeneratorComposition, or clears it when no
    /// plan is loaded. The selected element is stored by id only. Start and end fields and authored
    /// time keys are both kept, so reloading can rebuild the same placement whether or not keys
    /// exist.
    /// </summary>
    private void PersistSceneGeneratorComposition()
    {
        if (SceneGeneratorPlan is null)
        {
            Project.SceneGeneratorComposition = null;
            return;
        }

        var plan = SceneGeneratorPlan;
        Project.SceneGeneratorComposition = new SceneGeneratorCompositionDocument
        {
            Id = plan.Id,
            Brief = plan.Brief,
            Title = plan.Title,
            Summary = plan.Summary,
            MediaFolder = plan.MediaFolder,
            ArtDirection = plan.ArtDirection,
            Palette = plan.Palette,
            Lighting = plan.Lighting,
            Camera = plan.Camera,
            NegativePrompt = plan.NegativePrompt,
            Seed = plan.Seed,
            DurationSeconds = plan.DurationSeconds,
            HasStartedMediaGeneration = plan.HasStartedMediaGeneration,
            HasBeenAddedToProject = plan.HasBeenAddedToProject,
            SelectedElementId = plan.SelectedElement?.Id,
            Elements = plan.Elements.Select(element => new SceneGeneratorElementDocument
            {
                Id = element.Id,
                Name = element.Name,
                Role = element.Role,
                Prompt = element.Prompt,
                WidthRatio = element.WidthRatio,
                HeightRatio = element.HeightRatio,
                CenterXRatio = element.CenterXRatio,
                CenterYRatio = element.CenterYRatio,
                StartOffsetXRatio = element.StartOffsetXRatio,
                EndOffsetXRatio = element.EndOffsetXRatio,
                StartOffsetYRatio = element.StartOffsetYRatio,
                EndOffsetYRatio = element.EndOffsetYRatio,
                StartScale = element.StartScale,
                EndScale = element.EndScale,
                StartOpacity = element.StartOpacity,
                EndOpacity = element.EndOpacity,
                StartRotation = element.StartRotation,
                EndRotation = element.EndRotation,
                StartBlurRadius = element.StartBlurRadius,
                EndBlurRadius = element.EndBlurRadius,
                ZOrder = element.ZOrder,
                DepthIndex = element.DepthIndex,
                RequiresAlpha = element.RequiresAlpha,
                UsesMasterReference = element.UsesMasterReference,
                QualitySummary = element.QualitySummary,
                Media = CreateAiProjectMediaReference(element.Job),
                TimeKeys = element.TimeKeys.Select(key => new SceneGeneratorTimeKeyDocument
                {
                    AtRatio = key.AtRatio,
                    OffsetXRatio = key.OffsetXRatio,
                    OffsetYRatio = key.OffsetYRatio,
                    Scale = key.Scale,
                    Opacity = key.Opacity,
                    Rotation = key.Rotation,
                    BlurRadius = key.BlurRadius,
                    Easing = key.Easing
                }).ToList()
            }).ToList()
        };
    }
}
