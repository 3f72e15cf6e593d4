/*
 * Turns preferences, project state, the active module and the selected layer into computed values
 * that window bindings read. Almost every getter recomputes from Project, Preferences or
 * ActiveScene on each read, so nothing here is cached. The layer-property setters share one order
 * of steps. They first offer the edit to TryUpdateAnimationPropertyAtCurrentTime, which can write
 * it into a keyframe at the current time. Only if that returns false do they compare the new value
 * with the stored one, change the layer, and refresh the preview. Camera preview values come from
 * the last visible camera clip that covers the playhead, and shape-fill details are kept as
 * strings in the layer's Metadata dictionary under fixed keys.
 */
using System.IO.Packaging;
using Rentator.App.Controls;
using Rentator.App.Infrastructure;
using Rentator.Core.Studio;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    public string AccessibilitySummary => $"Reduced motion {(Preferences.Accessibility.ReducedMotion ? "on" : "off")}, focus {(Preferences.Accessibility.AlwaysShowFocus ? "always visible" : "standard")}, text scale {Preferences.Accessibility.TextScale:0.##}";
    public string PrivacySummary => Preferences.Privacy.AllowAnonymousUsageDiagnostics ? "Anonymous diagnostics enabled; support bundles still redact secrets." : "Anonymous diagnostics disabled; support bundles redact secrets.";
    /// <summary>
    /// Math.Max keeps the denominator at least 1, so a list with no steps reads "0/1 onboarding
    /// steps" rather than "0/0".
    /// </summary>
    public string OnboardingProgressLabel => $"{OnboardingState.Steps.Count(item => item.IsComplete)}/{Math.Max(1, OnboardingState.Steps.Count)} onboarding steps";
    /// <summary>
    /// Onboarding appears only while its module is active, the preference is on, and the flow is
    /// neither skipped nor complete.
    /// </summary>
    public bool ShowOnboarding => IsOnboardingModuleActive && Preferences.StartWithOnboarding && !OnboardingState.IsSkipped && !OnboardingState.IsComplete;
    public string DiagnosticsSummary => $"{Diagnostics.Count} live checks, {FirstLaunchChecks.Count(item => !item.Passed)} first-launch warnings";
    /// <summary>
    /// InstallerPlan() is called three times on each read, once for each part of the label.
    /// </summary>
    public string InstallerSummary => $"{DesktopExperienceCatalog.InstallerPlan().PackagingKind}, {DesktopExperienceCatalog.InstallerPlan().Version}, {DesktopExperienceCatalog.InstallerPlan().Updater.ChannelFeed}";
    public string IntegritySummary => IntegrityReport.Findings.Count == 0
        ? "Project integrity checks are clean."
        : $"{IntegrityReport.Findings.Count} integrity finding(s), {IntegrityReport.MissingAssetCount} missing asset(s).";
    /// <summary>
    /// Modules are identified by their exact Title strings, so renaming a module's title silently
    /// turns its flag false.
    /// </summary>
    public bool IsOnboardingModuleActive => ActiveModule?.Title == "Onboarding";
    public bool IsStudioModuleActive => ActiveModule?.Title == DefaultEditorModule;
    public bool IsRevealModuleActive => ActiveModule?.Title == "Reveal / Conceal";
    public bool IsMediaModuleActive => ActiveModule?.Title == "Media";
    public bool IsMediaCatalogsModuleActive => ActiveModule?.Title == "Media catalogs";
    public bool IsScenesModuleActive => ActiveModule?.Title == "Scenes";
    /// <summary>
    /// Settings is tracked by the dialog-open flag and not by ActiveModule, which is why it is left
    /// out of the quick-tools fallback.
    /// </summary>
    public bool IsSettingsModuleActive => IsSettingsDialogOpen;
    /// <summary>
    /// Both the "Voices" and the "Audio" titles select the voice library view.
    /// </summary>
    public bool IsVoiceLibraryModuleActive => ActiveModule?.Title is "Voices" or "Audio";
    /// <summary>
    /// Quick tools is the fallback, shown whenever none of the named modules (onboarding included)
    /// is active, including an unrecognised or null module.
    /// </summary>
    public bool IsQuickToolsModuleActive => !IsStudioModuleActive
        && !IsOnboardingModuleActive
        && !IsRevealModuleActive
        && !IsMediaModuleActive
        && !IsMediaCatalogsModuleActive
        && !IsScenesModuleActive
        && !IsVoiceLibraryModuleActive;
    /// <summary>
    /// The "== true" comparison turns a null category into false; each category flag also requires
    /// the studio module to be active.
    /// </summary>
    public bool IsEmojiStudioCategoryActive => IsStudioModuleActive && ActiveStudioCategory?.Title.Equals("Emoji", StringComparison.OrdinalIgnoreCase) == true;
    public bool IsEffectsStudioCategoryActive => IsStudioModuleActive && ActiveStudioCategory?.Title.Equals("Effects", StringComparison.OrdinalIgnoreCase) == true;
    public bool IsTransitionsStudioCategoryActive => IsStudioModuleActive && ActiveStudioCategory?.Title.Equals("Transitions", StringComparison.OrdinalIgnoreCase) == true;
    /// <summary>
    /// MediaScope is compared without regard to case; a value that is neither "Project" nor
    /// "Global" makes both flags false, and the summary below then reports project counts.
    /// </summary>
    public bool IsProjectMediaScope => MediaScope.Equals("Project", StringComparison.OrdinalIgnoreCase);
    public bool IsGlobalMediaScope => MediaScope.Equals("Global", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// An active folder filter takes precedence over the counts and names the scope together with
    /// the displayed folder path.
    /// </summary>
    public string MediaLibrarySummary => !string.IsNullOrWhiteSpace(MediaFolderFilter)
        ? $"{(IsGlobalMediaScope ? "Global media" : "Project media")} / {DisplayMediaFolderPath(MediaFolderFilter)}"
        : IsGlobalMediaScope
            ? $"{Preferences.GlobalMediaAssets.Count} global asset(s), {Preferences.GlobalMediaFolders.Count} folder(s)"
            : $"{Project.MediaAssets.Count} project asset(s), {Project.Settings.Workspace.MediaFolders.Count} folder(s)";
    public string MediaCatalogSummary => MediaCatalogs.Count == 0
        ? "No global media catalogs yet."
        : $"{MediaCatalogs.Count} catalog(s) available globally.";
    public bool HasMediaCatalogs => Preferences.MediaCatalogs.Count > 0;
    public bool IsMotionEnabled => !Preferences.Accessibility.ReducedMotion;
    public bool IsGroupOpen => ActiveGroupLayer is not null;
    /// <summary>
    /// The last entry of _openGroupPath is the innermost open group; it is looked up among
    /// ActiveScene.Layers, so an id that is not found there yields null and IsGroupOpen is false
    /// even while the path is non-empty.
    /// </summary>
    public Layer? ActiveGroupLayer => _openGroupPath.Count == 0
        ? null
        : ActiveScene.Layers.FirstOrDefault(layer => layer.Kind == LayerKind.Group && layer.Id.Equals(_openGroupPath[^1], StringComparison.OrdinalIgnoreCase));
    public string ActiveGroupName => ActiveGroupLayer?.Name ?? "Main timeline";
    public string GroupEditingLabel => IsGroupOpen ? $"Editing group: {ActiveGroupName}" : "Main timeline";
    public Layer? SelectedLayer => ActiveLayer();
    public bool IsSelectedLayerGroup => SelectedLayer?.Kind == LayerKind.Group;
    public bool IsSelectedTextLayer => SelectedLayer?.Kind == LayerKind.Text;
    public bool IsSelectedShapeLayer => SelectedLayer?.Kind == LayerKind.Shape;
    public bool IsSelectedCameraLayer => SelectedLayer?.Kind == LayerKind.Camera;
    public bool IsSelectedVisualLayer => SelectedLayer is not null && SelectedLayer.Kind != LayerKind.Audio;
    /// <summary>
    /// The layer must be of Image kind and its asset must resolve to an Image or Avatar asset; an
    /// asset that cannot be resolved gives false.
    /// </summary>
    public bool IsSelectedBitmapMediaLayer => SelectedLayer?.Kind == LayerKind.Image
        && ResolveMediaAsset(SelectedLayer.AssetId) is { Kind: AssetKind.Image or AssetKind.Avatar };

    /// <summary>
    /// Finds the visible camera layer and the clip showing it at the playhead, or null when there
    /// is none.
    /// </summary>
    private (Layer Layer, TimelineClip Clip)? ActiveCameraAtCurrentTime()
    {
        // Only visible camera layers count; ToDictionary throws if two of them share an id that
        // differs only by case, because the keys ignore case.
        var cameraLayers = ActiveScene.Layers.Where(layer => layer.Kind == LayerKind.Camera && layer.IsVisible).ToDictionary(layer => layer.Id, StringComparer.OrdinalIgnoreCase);
        if (cameraLayers.Count == 0)
        {
            return null;
        }

        // Both ends of a clip are inclusive; a clip with Start 2 and Duration 3 is still active at
        // time 5. When several clips match, the last one in track-then-clip order wins.
        return Project.TimelineTracks.SelectMany(track => track.Clips).Where(clip =>
                !string.IsNullOrWhiteSpace(clip.LayerId)
                && cameraLayers.ContainsKey(clip.LayerId!)
                && Project.TimelineState.CurrentTime >= clip.Start
                && Project.TimelineState.CurrentTime <= clip.Start + clip.Duration)
            .Select(clip => ((Layer Layer, TimelineClip Clip)?)(cameraLayers[clip.LayerId!], clip))
            .LastOrDefault();
    }

    private LayerAnimationState ActiveCameraState
    {
        get
        {
            var active = ActiveCameraAtCurrentTime();
            // The clip is evaluated at its local time, which is the playhead minus the clip start;
            // with no active camera a fixed neutral state is used.
            return active.HasValue
                ? LayerAnimationEvaluator.Evaluate(active.Value.Layer, active.Value.Clip, Project.TimelineState.CurrentTime - active.Value.Clip.Start)
                : new LayerAnimationState(0, 0, 1, 1, 1, 0, 0, null);
        }
    }

    /// <summary>
    /// The zoom is the average of the two scales clamped to 0.1–10, so ScaleX 2 and ScaleY 1 give
    /// 1.5.
    /// </summary>
    public double CameraPreviewZoom => Math.Clamp((ActiveCameraState.ScaleX + ActiveCameraState.ScaleY) / 2, 0.1, 10);
    public double CameraPreviewCenterX => Project.Canvas.Width / 2;
    public double CameraPreviewCenterY => Project.Canvas.Height / 2;
    /// <summary>
    /// The offset is negated and multiplied by the zoom so the view moves against the camera; a
    /// camera at X 100 with zoom 1.5 gives -150.
    /// </summary>
    public double CameraPreviewTranslateX => -ActiveCameraState.X * CameraPreviewZoom;
    public double CameraPreviewTranslateY => -ActiveCameraState.Y * CameraPreviewZoom;
    public double CameraPreviewRotation => ActiveCameraState.Rotation;

    public double SelectedLayerOpacityPercent
    {
        // Non-visual layers and an empty selection read as 100. Otherwise the selected clip, or
        // the layer's active clip, supplies an animated opacity only when its animation is enabled
        // with the Opacity flag; a base opacity of 0.4 reads as 40.
        get => !IsSelectedVisualLayer || SelectedLayer is not { } layer
            ? 100
            : Math.Clamp(((SelectedClip ?? ActiveClipForLayer(layer.Id)) is { LayerAnimation: { IsEnabled: true } animation } clip
                && animation.EnabledProperties.HasFlag(LayerAnimationProperty.Opacity)
                ? LayerAnimationEvaluator.Evaluate(layer, clip, LocalTimeForClip(clip)).Opacity
                : layer.Opacity) * 100, 0, 100);
        set
        {
            // Any layer except audio accepts an opacity edit.
            if (SelectedLayer is not { Kind: not LayerKind.Audio } layer)
            {
                return;
            }

            // The percent becomes a 0–1 fraction, so 150 is stored as 1 and -5 as 0.
            var opacity = Math.Clamp(value / 100, 0, 1);
            // The keyframe path rounds the value with RoundTransform and clamps it again; when it
            // returns true the base opacity is left unchanged.
            if (TryUpdateAnimationPropertyAtCurrentTime(layer, LayerAnimationProperty.Opacity, key => key.Values.Opacity = Math.Clamp(RoundTransform(opacity), 0, 1), updateStatus: true))
            {
                return;
            }

            // Skipping near-equal values avoids extra edits and refreshes when a binding writes
            // back the value it just read.
            if (NearlyEqual(layer.Opacity, opacity))
            {
                return;
            }

            // Opacity goes through the transform tool service instead of a direct assignment,
            // unlike the blur and fill setters, which mark the history dirty themselves.
            _transformToolService.ApplyNumeric(layer, opacity: opacity);
            RefreshSelectedVisualPropertiesPreview();
        }
    }

    public double SelectedImageBlurRadius
    {
        // Blur is exposed only for bitmap media layers and is held to the range 0–64.
        get => IsSelectedBitmapMediaLayer && SelectedLayer is { } layer ? Math.Clamp(layer.BlurRadius, 0, 64) : 0;
        set
        {
            if (!IsSelectedBitmapMediaLayer || SelectedLayer is not { } layer)
            {
                return;
            }

            var blur = Math.Clamp(value, 0, 64);
            if (TryUpdateAnimationPropertyAtCurrentTime(layer, LayerAnimationProperty.Blur, key => key.Values.BlurRadius = RoundTransform(blur), updateStatus: true))
            {
                return;
            }

            if (NearlyEqual(layer.BlurRadius, blur))
            {
                return;
            }

            layer.BlurRadius = blur;
            // A direct field assignment does not record itself, so the project is flagged dirty
            // here.
            Project.CommandHistory.IsDirty = true;
            RefreshSelectedVisualPropertiesPreview();
        }
    }

    public double SelectedCameraX
    {
        get => IsSelectedCameraLayer && SelectedLayer is { } layer ? layer.X : 0;
        // All camera setters pass UpdateSelectedCameraProperty a callback that writes the rounded
        // value to both the layer and the keyframe; X and Y share the Position animation flag.
        set => UpdateSelectedCameraProperty(LayerAnimationProperty.Position, value, (layer, key, rounded) =>
        {
            layer.X = rounded;
            key.Values.X = rounded;
        });
    }

    public double SelectedCameraY
    {
        get => IsSelectedCameraLayer && SelectedLayer is { } layer ? layer.Y : 0;
        set => UpdateSelectedCameraProperty(LayerAnimationProperty.Position, value, (layer, key, rounded) =>
        {
            layer.Y = rounded;
            key.Values.Y = rounded;
        });
    }

    public double SelectedCameraZoomPercent
    {
        // The zoom reads ScaleX only, because the setter always keeps both axes equal.
        get => IsSelectedCameraLayer && SelectedLayer is { } layer ? Math.Clamp(layer.ScaleX * 100, 10, 1000) : 100;
        // The percent is clamped to 10–1000 and then divided by 100, so 250 becomes a uniform
        // scale of 2.5 and 5 becomes 0.1.
        set => UpdateSelectedCameraProperty(LayerAnimationProperty.Scale, Math.Clamp(value, 10, 1000) / 100, (layer, key, rounded) =>
        {
            layer.ScaleX = rounded;
            layer.ScaleY = rounded;
            key.Values.ScaleX = rounded;
            key.Values.ScaleY = rounded;
        });
    }

    public double SelectedCameraRotation
    {
        get => IsSelectedCameraLayer && SelectedLayer is { } layer ? layer.Rotation : 0;
        set => UpdateSelectedCameraProperty(LayerAnimationProperty.Rotation, value, (layer, key, rounded) =>
        {
            layer.Rotation = rounded;
            key.Values.Rotation = rounded;
        });
    }

    public string SelectedShapeFillColor
    {
        get
        {
            // Layers that are not shapes report the default fill colour.
            if (SelectedLayer is not { Kind: LayerKind.Shape } layer)
            {
                return "#FF64748B";
            }

            // An animated fill is used only when the evaluator returns a non-empty colour;
            // otherwise the "previewFill" metadata or the default is used.
            return (SelectedClip ?? ActiveClipForLayer(layer.Id)) is { LayerAnimation: { IsEnabled: true } animation } clip
                && animation.EnabledProperties.HasFlag(LayerAnimationProperty.Fill)
                && LayerAnimationEvaluator.Evaluate(layer, clip, LocalTimeForClip(clip)).FillColor is { Length: > 0 } animatedFill
                ? animatedFill
                : layer.Metadata.TryGetValue("previewFill", out var value)
                    ? value
                    : "#FF64748B";
        }
        set
        {
            if (SelectedLayer is not { Kind: LayerKind.Shape } layer)
            {
                return;
            }

            // NormalizeColor receives the default fill as its fallback argument.
            var color = NormalizeColor(value, "#FF64748B");
            if (TryUpdateAnimationPropertyAtCurrentTime(layer, LayerAnimationProperty.Fill, key => key.Values.FillColor = color, updateStatus: true))
            {
                return;
            }

            // The colour is compared with the stored previewFill without regard to case, so
            // "#ff112233" and "#FF112233" count as the same.
            if (layer.Metadata.TryGetValue("previewFill", out var existing)
                && string.Equals(existing, color, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            SetShapeLayerFill(layer, color);
            Project.CommandHistory.IsDirty = true;
            RefreshSelectedVisualPropertiesPreview();
        }
    }

    public string SelectedShapeFillSecondaryColor
    {
        // The lookup order is the current secondary key, then the "previewAccent" entry, then the
        // primary fill colour; blank entries are skipped.
        get => SelectedLayer is { Kind: LayerKind.Shape } layer
            ? layer.Metadata.TryGetValue("rentator.shape.fill.secondary", out var color) && !string.IsNullOrWhiteSpace(color)
                ? color
                : layer.Metadata.TryGetValue("previewAccent", out var legacyColor) && !string.IsNullOrWhiteSpace(legacyColor)
                    ? legacyColor
                    : SelectedShapeFillColor
            : "#00000000";
        set
        {
            if (SelectedLayer is not { Kind: LayerKind.Shape } layer)
            {
                return;
            }

            // The current primary fill is the fallback colour for normalising the input.
            var normalized = NormalizeColor(value, SelectedShapeFillColor);
            if (layer.Metadata.TryGetValue("rentator.shape.fill.secondary", out var existing)
                && string.Equals(existing, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            layer.Metadata["rentator.shape.fill.secondary"] = normalized;
            // The colour is written under both keys so that readers of either key see the same
            // value.
            layer.Metadata["previewAccent"] = normalized;
            Project.CommandHistory.IsDirty = true;
            RefreshSelectedVisualPropertiesPreview();
        }
    }

    public string SelectedShapeFillKind
    {
        get => SelectedLayer is { Kind: LayerKind.Shape } layer
            ? TextPaintBrushFactory.NormalizeKind(layer.Metadata.TryGetValue("rentator.shape.fill.kind", out var kind) ? kind : "Solid")
            : "Solid";
        set
        {
            if (SelectedLayer is not { Kind: LayerKind.Shape } layer)
            {
                return;
            }

            var normalized = TextPaintBrushFactory.NormalizeKind(value);
            // Both sides are normalised before the comparison, so only a change in the normalised
            // kind is stored.
            if (layer.Metadata.TryGetValue("rentator.shape.fill.kind", out var existing)
                && string.Equals(TextPaintBrushFactory.NormalizeKind(existing), normalized, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            layer.Metadata["rentator.shape.fill.kind"] = normalized;
            Project.CommandHistory.IsDirty = true;
            RefreshSelectedVisualPropertiesPreview();
        }
    }

    public double SelectedShapeFillGradientAngle
    {
        // The angle is parsed with the invariant culture, so a separator set by the user's locale
        // cannot change it; missing or unparsable text reads as 0.
        get => SelectedLayer is { Kind: LayerKind.Shape } layer
            && layer.Metadata.TryGetValue("rentator.shape.fill.gradientAngle", out var raw)
            && double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var angle)
                ? NormalizeGradientAngle(angle)
                : 0;
        set
        {
            if (SelectedLayer is not { Kind: LayerKind.Shape } layer)
            {
                return;
            }

            var normalized = NormalizeGradientAngle(value);
            if (layer.Metadata.TryGetValue("rentator.shape.fill.gradientAngle", out var raw)
                && double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var existing)
                && NearlyEqual(NormalizeGradientAngle(existing), normalized))
            {
                return;
            }

            // The angle is stored as invariant text with at most three decimals; a normalised
            // 45.12345 is saved as "45.123".
            layer.Metadata["rentator.shape.fill.gradientAngle"] = normalized.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            Project.CommandHistory.IsDirty = true;
            RefreshSelectedVisualPropertiesPreview();
        }
    }

    public bool SelectedImageTransparentColorEnabled
    {
        // True only for a bitmap media layer whose colour key exists and is enabled.
        get => IsSelectedBitmapMediaLayer && SelectedLayer?.TransparentColorKey?.IsEnabled == true;
        set => UpdateSelectedImageTransparentColorKey(key => key.IsEnabled = value);
    }

    public string SelectedImageTransparentColor
    {
        // Unlike the flag above, this getter does not check the layer kind, and it returns the
        // default colour when there is no key.
        get => SelectedLayer?.TransparentColorKey?.Color ?? "#FFFF00FF";
        set => UpdateSelectedImageTransparentColorKey(key => key.Color = NormalizeColor(value, "#FFFF00FF"));
    }

    public string SelectedImageTransparentColorSecondaryColor
    {
        // These three getters return fixed values and their setters ignore the input, so bindings
        // to the key's secondary colour, fill kind and gradient angle always read these constants.
        get => "#00000000";
        set { }
    }

    public string SelectedImageTransparentColorFillKind
    {
        get => "Solid";
        set { }
    }

    public double SelectedImageTransparentColorGradientAngle
    {
        get => 0;
        set { }
    }

    public double SelectedImageTransparentColorTolerancePercent
    {
        // With no key, the tolerance reads as the default 0.08, shown as 8.
        get => Math.Clamp((SelectedLayer?.TransparentColorKey?.Tolerance ?? 0.08) * 100, 0, 100);
        // The percent is converted to a 0–1 fraction, so 40 is stored as 0.4.
        set => UpdateSelectedImageTransparentColorKey(key => key.Tolerance = Math.Clamp(value / 100, 0, 1));
    }

    public double SelectedImageTransparentColorSoftnessPercent
    {
        // With no key, the softness reads as the default 0.04, shown as 4.
        get => Math.Clamp((SelectedLayer?.TransparentColorKey?.Softness ?? 0.04) * 100, 0, 100);
        set => UpdateSelectedImageTransparentColorKey(key => key.Softness = Math.Clamp(value / 100, 0, 1));
    }

    public string SelectedTextContent
    {
        get => IsSelectedTextLayer ? SelectedLayer?.Text ?? "" : "";
        set
        {
            if (SelectedLayer is not { Kind: LayerKind.Text } layer)
            {
                return;
            }

            // A null value is treated as empty text.
            var text = value ?? "";
            // The comparison is ordinal, so a change of letter case alone counts as an edit.
            if (string.Equals(layer.Text, text, StringComparison.Ordinal))
            {
                return;
            }

            layer.Text = text;
            // The height is recomputed from the new text before the formatting preview refreshes.
            UpdateTextLayerAutoHeight(layer);
            RefreshTextFormattingPreview();
        }
    }

    public string SelectedTextFontFamily
    {
        get => SelectedTextFormatting?.FontFamily ?? "Segoe UI";
        // A blank font family falls back to "Segoe UI"; any other value is trimmed.
        set => UpdateSelectedTextFormatting(formatting => formatting.FontFamily = string.IsNullOrWhiteSpace(value) ? "Segoe UI" : value.Trim());
    }

    public string SelectedTextFontWeight
    {
        get => SelectedTextFormatting?.FontWeight ?? "Bold";
        set => UpdateSelectedTextFormatting(formatting => formatting.FontWeight = NormalizeTextFontWeight(value));
    }

    public string SelectedTextFillColor
    {
        get => ResolveFillPaint(SelectedTextFormatting).PrimaryColor;
        // The text fill setters share UpdateSelectedTextFillPaint, and each passes NormalizeColor
        // its own fallback: "#F8FAFC" for the primary colour and "#000000" for the secondary.
        set => UpdateSelectedTextFillPaint(paint => paint.PrimaryColor = NormalizeColor(value, "#F8FAFC"));
    }

    public string SelectedTextFillSecondaryColor
    {
        get => ResolveFillPaint(SelectedTextFormatting).SecondaryColor;
        set => UpdateSelectedTextFillPaint(paint => paint.SecondaryColor = NormalizeColor(value, "#000000"));
    }
}
