/*
 * Exposes the main window's project state to the view as bindable properties, most of them
 * computed on read from the current `StudioProject`, the user preferences or the loaded asset
 * libraries. Because computed properties store nothing, the `Project` setter raises change
 * notifications for many of them at once whenever the project is replaced. Canvas, timeline and
 * overlay properties combine canvas size and playback state. For example, overlays hide while the
 * timeline plays. The animation-key properties read from the selected time key when there is one
 * and fall back to the selected layer's own transform. Their setters route edits through
 * `UpdateSelectedAnimationTimeKey` with a property flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Input;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Builds a fresh collection on every call, holding 31 categories, each made from five strings.
    /// The icon strings are not unique: "FaText", "FaCharacters" and "FaHand" each appear twice, so
    /// an icon cannot identify a category.
    /// </summary>
    private static ObservableCollection<StudioCategoryViewModel> CreateStudioCategories() => new()
    {
        new StudioCategoryViewModel("Text", "FaText", "Essentials", "Headlines, captions, labels and text boxes.", "typography title caption"),
        new StudioCategoryViewModel("Backgrounds", "FaImage", "Media", "Color, image and video backgrounds.", "backdrop image video scene"),
        new StudioCategoryViewModel("3D Creator", "FaCube", "Modeling", "Model, texture and export editable 3D assets.", "mesh material texture model glb web"),
        new StudioCategoryViewModel("Characters", "FaCharacters", "Characters", "Character hosts, actions and lipsync.", "avatar host lipsync"),
        new StudioCategoryViewModel("Boost Elements", "FaBolt", "Elements", "Attention graphics and callouts.", "boost pop sticker callout"),
        new StudioCategoryViewModel("Shapes", "FaShapes", "Elements", "Basic shapes, frames and masks.", "circle rectangle mask"),
        new StudioCategoryViewModel("Emoji", "FaSmile", "Elements", "Emoji-style expressive assets.", "reaction face sticker"),
        new StudioCategoryViewModel("Icons", "FaIcons", "Elements", "Symbol and interface iconography.", "symbol fontawesome glyph"),
        new StudioCategoryViewModel("Animated Titles", "FaText", "Motion", "Ready title presets with keyframes.", "kinetic lower third headline"),
        new StudioCategoryViewModel("Effects", "FaEffects", "Motion", "Object effects and visual treatment presets.", "glow shadow blur"),
        new StudioCategoryViewModel("Typewriter", "FaKeyboard", "Motion", "Type-on text animation.", "typing text animation"),
        new StudioCategoryViewModel("Progress Bar", "FaGauge", "Interface", "Progress indicators and meters.", "bar meter status"),
        new StudioCategoryViewModel("Carousel", "FaLayers", "Motion", "Sliding multi-item content.", "slides sequence"),
        new StudioCategoryViewModel("Lower Thirds", "FaCaptions", "Titles", "Name straps and lower-third graphics.", "caption banner"),
        new StudioCategoryViewModel("Youtube", "FaVideo", "Social", "Video platform badges and subscribe elements.", "video social subscribe"),
        new StudioCategoryViewModel("Button", "FaAdd", "Interface", "Clickable-looking CTA components.", "cta action"),
        new StudioCategoryViewModel("Interface", "FaWorkspace", "Interface", "UI panels, cards and app-like overlays.", "screen ui panel"),
        new StudioCategoryViewModel("Scroll Stopper", "FaHand", "Social", "Short-form hooks and attention beats.", "hook stop swipe"),
        new StudioCategoryViewModel("Doodle", "FaDoodle", "Motion", "Sketch reveal and whiteboard elements.", "draw hand whiteboard"),
        new StudioCategoryViewModel("Social Media", "FaShare", "Social", "Social badges, counters and overlays.", "share like follow"),
        new StudioCategoryViewModel("Bobble Heads", "FaCharacters", "Characters", "Presenter head animation presets.", "avatar head presenter"),
        new StudioCategoryViewModel("Stickers", "FaSticker", "Elements", "Sticker graphics and reactions.", "label badge"),
        new StudioCategoryViewModel("Transitions", "FaTransitions", "Motion", "Scene and object transitions.", "wipe dissolve zoom"),
        new StudioCategoryViewModel("Hands", "FaHand", "Elements", "Hand pointers and gesture overlays.", "pointer gesture"),
        new StudioCategoryViewModel("Cursor", "FaPointer", "Interface", "Cursor and click animation elements.", "mouse pointer click"),
        new StudioCategoryViewModel("Infinite Scroll", "FaInfinity", "Social", "Looping scroll compositions.", "loop scroll feed"),
        new StudioCategoryViewModel("Spotlight", "FaLightbulb", "Effects", "Focus beams, highlights and reveal masks.", "highlight focus light"),
        new StudioCategoryViewModel("Number Counter", "FaHashtag", "Interface", "Counting and stat widgets.", "counter stats number"),
        new StudioCategoryViewModel("Visual Effects", "FaWandMagic", "Effects", "Overlays, flares and animated effects.", "vfx overlay particle"),
        new StudioCategoryViewModel("Random Reveal", "FaShuffle", "Motion", "Staggered reveal patterns.", "random reveal stagger"),
        new StudioCategoryViewModel("Text Box", "FaTextBox", "Text", "Boxed text callouts and quote blocks.", "caption callout text")
    };

    public ObservableCollection<NavigationItemViewModel> Modules { get; }
    public ObservableCollection<StudioCategoryViewModel> StudioCategories { get; }
    public ObservableCollection<MotionPhaseViewModel> MotionPhases { get; }

    /// <summary>
    /// The replacement point for the whole project. Almost every getter below reads through
    /// `Project` and keeps no copy, so the view sees new values only when this setter raises their
    /// names. A new property derived from `Project` must be added to this list or its binding will
    /// keep showing the old project.
    /// </summary>
    public StudioProject Project
    {
        get => _project;
        private set
        {
            // `SetProperty` returns false when the value is unchanged. Returning here skips the
            // whole notification cascade and `RefreshCollections` for a no-op assignment.
            if (!SetProperty(ref _project, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ProjectName));
            OnPropertyChanged(nameof(ActiveMediaPreviewRoot));
            OnPropertyChanged(nameof(CanvasSizeLabel));
            OnPropertyChanged(nameof(CanvasWidth));
            OnPropertyChanged(nameof(CanvasHeight));
            OnPropertyChanged(nameof(CanvasZoom));
            OnPropertyChanged(nameof(CanvasPanX));
            OnPropertyChanged(nameof(CanvasPanY));
            OnPropertyChanged(nameof(GenerateVideoResolutionLabel));
            OnPropertyChanged(nameof(CanvasStateLabel));
            OnPropertyChanged(nameof(TimelineStateLabel));
            OnPropertyChanged(nameof(IsTimelinePlaying));
            OnPropertyChanged(nameof(IsCanvasEditingChromeVisible));
            OnPropertyChanged(nameof(CanvasBleedMargin));
            OnPropertyChanged(nameof(CanvasWorkSurfaceWidth));
            OnPropertyChanged(nameof(CanvasWorkSurfaceHeight));
            OnPropertyChanged(nameof(CanvasViewportRight));
            OnPropertyChanged(nameof(CanvasViewportBottom));
            OnPropertyChanged(nameof(ShowCanvasGridOverlay));
            OnPropertyChanged(nameof(ShowCanvasSafeZoneOverlay));
            OnPropertyChanged(nameof(ShowCanvasGuideOverlay));
            OnPropertyChanged(nameof(AreSafeZonesVisible));
            OnPropertyChanged(nameof(AreGuidesVisible));
            OnPropertyChanged(nameof(IsGridVisible));
            OnPropertyChanged(nameof(IsSnapEnabled));
            OnPropertyChanged(nameof(IsTransparentPreview));
            OnPropertyChanged(nameof(TimelinePlayIcon));
            OnPropertyChanged(nameof(TimelinePlayToolTip));
            OnPropertyChanged(nameof(TimelinePlayButtonText));
            OnPropertyChanged(nameof(SelectionSummary));
            OnPropertyChanged(nameof(SelectedLayer));
            OnPropertyChanged(nameof(IsSelectedLayerGroup));
            OnPropertyChanged(nameof(GroupEasyEditSummary));
            // Selected-layer visual and animation properties are raised through helpers rather
            // than listed here, so they follow the new project's selection as well.
            NotifySelectedVisualProperties();
            NotifyLayerAnimationProperties();
            OnPropertyChanged(nameof(SelectedClip));
            OnPropertyChanged(nameof(IsSelectedClipPlayableMedia));
            OnPropertyChanged(nameof(SelectedClipPlaybackSpeed));
            OnPropertyChanged(nameof(SelectedClipVolume));
            OnPropertyChanged(nameof(SelectedObjectLabel));
            OnPropertyChanged(nameof(SelectedClipLabel));
            OnPropertyChanged(nameof(InspectorContextLabel));
            OnPropertyChanged(nameof(TimelineDurationSeconds));
            OnPropertyChanged(nameof(TimelineContentDurationSeconds));
            OnPropertyChanged(nameof(TimelineLaneHeight));
            OnPropertyChanged(nameof(TimelineLaneGap));
            OnPropertyChanged(nameof(TimelineLaneStride));
            OnPropertyChanged(nameof(TimelineScrubSeconds));
            OnPropertyChanged(nameof(TimelineZoom));
            OnPropertyChanged(nameof(TemplateSummary));
            OnPropertyChanged(nameof(SceneLibrarySummary));
            OnPropertyChanged(nameof(MediaLibrarySummary));
            OnPropertyChanged(nameof(MediaCatalogSummary));
            OnPropertyChanged(nameof(HasMediaCatalogs));
            OnPropertyChanged(nameof(CaptionSummary));
            OnPropertyChanged(nameof(CurrentTheme));
            OnPropertyChanged(nameof(PerformanceSummary));
            OnPropertyChanged(nameof(WorkspaceSummary));
            // Runs after all property notifications, so the collection rebuild comes last in the
            // swap.
            RefreshCollections();
        }
    }

    public bool IsHomeVisible
    {
        get => _isHomeVisible;
        private set
        {
            // `IsEditorWorkspaceVisible` is the negation of this flag and has no setter of its
            // own. It is raised only when the value actually changes.
            if (SetProperty(ref _isHomeVisible, value))
            {
                OnPropertyChanged(nameof(IsEditorWorkspaceVisible));
            }
        }
    }

    public bool IsEditorWorkspaceVisible => !IsHomeVisible;

    public bool IsPortalProjectDetailOpen
    {
        get => _isPortalProjectDetailOpen;
        private set => SetProperty(ref _isPortalProjectDetailOpen, value);
    }

    public bool IsPortalProjectsLoading
    {
        get => _isPortalProjectsLoading;
        private set => SetProperty(ref _isPortalProjectsLoading, value);
    }

    public string PortalProjectsStatus
    {
        get => _portalProjectsStatus;
        private set => SetProperty(ref _portalProjectsStatus, value);
    }

    public PortalProjectHomeItemViewModel? SelectedPortalProject
    {
        get => _selectedPortalProject;
        private set => SetProperty(ref _selectedPortalProject, value);
    }

    public string ProjectName => Project.Name;
    public string CurrentTheme => Project.Settings.Theme;
    /// <summary>
    /// A 12-point base size scaled by the accessibility text scale, then held to 11.5..16 points.
    /// </summary>
    public double AccessibleFontSize => Math.Clamp(12 * Preferences.Accessibility.TextScale, 11.5, 16.0);
    /// <summary>
    /// Large-controls mode raises the minimum control height from 28 to 34.
    /// </summary>
    public double AccessibleControlMinHeight => Preferences.Accessibility.LargeControls ? 34 : 28;
    public string CanvasSizeLabel => $"{Project.Canvas.Width} x {Project.Canvas.Height}";

    public int CanvasWidth
    {
        get => Project.Canvas.Width;
        // Keeps the current height and passes "custom" to `SetCanvasSize`, so editing one
        // dimension leaves the other as it is.
        set => SetCanvasSize(value, Project.Canvas.Height, "custom");
    }

    public int CanvasHeight
    {
        get => Project.Canvas.Height;
        // Mirror of the width setter: the width is kept and only the height changes.
        set => SetCanvasSize(Project.Canvas.Width, value, "custom");
    }

    public double CanvasZoom => Project.Canvas.Zoom;
    public double CanvasPanX => Project.Canvas.PanX;
    public double CanvasPanY => Project.Canvas.PanY;
    public string CanvasStateLabel => $"{Project.Canvas.PreviewBackgroundMode}, zoom {Project.Canvas.Zoom:0.##}x, pan {Project.Canvas.PanX:0}/{Project.Canvas.PanY:0}";
    /// <summary>
    /// The backslashes escape the colon and dot as literal separators in the custom time format,
    /// for example "01:05.40 @ 30fps, zoom 1.5x".
    /// </summary>
    public string TimelineStateLabel => $"{Project.TimelineState.CurrentTime:mm\\:ss\\.ff} @ {Project.TimelineState.FramesPerSecond}fps, zoom {Project.TimelineState.Zoom:0.##}x";
    public bool IsTimelinePlaying => Project.TimelineState.IsPlaying;
    /// <summary>
    /// Editing chrome is shown only while the timeline is stopped. The three overlay flags below
    /// all AND with this, so grid, safe zones and guides disappear during playback even when their
    /// canvas toggles are on.
    /// </summary>
    public bool IsCanvasEditingChromeVisible => !IsTimelinePlaying;
    /// <summary>
    /// Margin is 8% of the shorter canvas side, held to 72..180. At 1920x1080 it is 1080*0.08 =
    /// 86.4. A 720x720 canvas gives 57.6, which rises to 72. A 4000x4000 canvas gives 320, which is
    /// capped at 180.
    /// </summary>
    public double CanvasBleedMargin => Math.Clamp(Math.Min(Project.Canvas.Width, Project.Canvas.Height) * 0.08, 72, 180);
    /// <summary>
    /// Work surface adds the margin on both sides. At 1920 wide with an 86.4 margin it is 1920 +
    /// 172.8 = 2092.8.
    /// </summary>
    public double CanvasWorkSurfaceWidth => Project.Canvas.Width + (CanvasBleedMargin * 2);
    public double CanvasWorkSurfaceHeight => Project.Canvas.Height + (CanvasBleedMargin * 2);
    /// <summary>
    /// Right edge of the canvas inside the work surface: margin plus width, so 86.4 + 1920 = 2006.4
    /// in the 1920x1080 case. The bottom edge below works the same way with the height.
    /// </summary>
    public double CanvasViewportRight => CanvasBleedMargin + Project.Canvas.Width;
    public double CanvasViewportBottom => CanvasBleedMargin + Project.Canvas.Height;
    public bool ShowCanvasGridOverlay => IsCanvasEditingChromeVisible && Project.Canvas.ShowGrid;
    public bool ShowCanvasSafeZoneOverlay => IsCanvasEditingChromeVisible && Project.Canvas.ShowSafeZones;
    public bool ShowCanvasGuideOverlay => IsCanvasEditingChromeVisible && Project.Canvas.ShowGuides;
    /// <summary>
    /// Chooses between two glyph strings on the same playback test as the tooltip and button text,
    /// so all three switch together.
    /// </summary>
    public string TimelinePlayIcon => IsTimelinePlaying ? "\uF04C" : "\uF04B";
    public string TimelinePlayToolTip => IsTimelinePlaying ? "Pause timeline playback" : "Play timeline";
    public string TimelinePlayButtonText => IsTimelinePlaying ? "Pause" : "Play";
    /// <summary>
    /// When a group is open, its name is prefixed. The counts appear only when an active layer is
    /// set. With no active layer the text reads "No layer selected." even if the clip selection is
    /// not empty.
    /// </summary>
    public string SelectionSummary => $"{(IsGroupOpen ? ActiveGroupName + ": " : "")}{(Project.Selection.ActiveLayerId is null ? "No layer selected." : $"{Project.Selection.SelectedLayerIds.Count} layer(s), {Project.Selection.SelectedClipIds.Count} clip(s) selected.")}";
    public string TemplateSummary => $"{TemplatePackages.Count} templates, {Project.FavoriteTemplateIds.Count} favorite(s), {Project.TemplateHistory.Count} recent use(s).";
    public string CaptionSummary => $"{CaptionSegments.Count} caption segment(s), {CaptionStylePresets.Count} style preset(s), manual and provider-ready.";
    public string ProjectPath => _projectLocation?.ProjectFilePath ?? "Unsaved project";
    /// <summary>
    /// An unsaved project has no location, so it falls back to the draft folder. `ProjectPath`
    /// instead reports "Unsaved project".
    /// </summary>
    public string ProjectFolder => _projectLocation?.ProjectFolder ?? _draftProjectFolder;
    /// <summary>
    /// In global media scope, previews resolve against the global storage root rather than the
    /// project folder.
    /// </summary>
    public string ActiveMediaPreviewRoot => IsGlobalMediaScope ? GlobalMediaStorageRoot() : ProjectFolder;
    public string PerformanceSummary => $"{Project.Settings.Performance.PreviewQuality} preview, {Project.Settings.Performance.CacheEntries.Count} cache entries, skeletons {(Project.Settings.Performance.ShowLoadingSkeletons ? "enabled" : "disabled")}";
    /// <summary>
    /// The spend and limit are formatted with up to two decimals, for example "budget 12.5/50
    /// credits".
    /// </summary>
    public string AiAssistModeSummary => Project.Settings.AiAssist.IsEnabled
        ? $"AI enabled, budget {Project.Settings.AiAssist.CurrentMonthSpend:0.##}/{Project.Settings.AiAssist.MonthlyBudgetLimit:0.##} credits. Confirm before paid actions."
        : "AI disabled; manual templates, canvas tools, captions, imports, and bundled packages remain available.";
    public string PerformanceEvidenceSummary
    {
        get
        {
            var results = Project.Settings.Performance.ScenarioResults;
            // The early return means `Count` and `Max` below are reached only with at least one
            // result.
            if (results.Count == 0)
            {
                return "No performance profile has been run in this session.";
            }

            // Reports passed over total, for example "3/5 scenarios under threshold", and takes
            // the timestamp from the most recent `MeasuredAt`.
            var passed = results.Count(item => item.Passed);
            return $"{passed}/{results.Count} scenarios under threshold; latest {results.Max(item => item.MeasuredAt):HH:mm:ss}.";
        }
    }
    public string WorkspaceSummary => $"{Project.Settings.Workspace.Density} density, {Project.Settings.Workspace.Shortcuts.Count} shortcuts";
    public string SettingsSummary => $"{Preferences.Theme} theme, autosave every {Preferences.AutosaveIntervalSeconds}s, {Preferences.Updates.Channel} updates";
    public string StudioSummary => $"{FilteredStudioCategories.Count} Studio categories";
    public string StudioSelectionSummary => ActiveStudioCategory is null ? "Select a Studio category." : $"{ActiveStudioCategory.Title}: {ActiveStudioCategory.Description}";
    public string EmojiLottieSummary
    {
        get
        {
            // Each library summary below has three states: not loaded, loaded but empty (which
            // names the default root path searched), or "filtered of total". For example, "12 of
            // 40" means the filtered list shows 12 of the 40 loaded items.
            if (!_isEmojiLottieLibraryLoaded)
            {
                return "Emoji lottie library not loaded.";
            }

            return _allEmojiLotties.Count == 0
                ? $"No built-in emoji lotties found at {_emojiLottieLibraryService.DefaultRootPath}."
                : $"{EmojiLotties.Count} of {_allEmojiLotties.Count} built-in animated emoji(s)";
        }
    }
    public string EffectVideoSummary
    {
        get
        {
            if (!_isEffectVideoLibraryLoaded)
            {
                return "Effect video library not loaded.";
            }

            return _allEffectVideos.Count == 0
                ? $"No built-in effect videos found at {_effectVideoLibraryService.DefaultRootPath}."
                : $"{EffectVideos.Count} of {_allEffectVideos.Count} built-in animated effect(s)";
        }
    }
    public string TransitionShaderSummary
    {
        get
        {
            if (!_isTransitionShaderLibraryLoaded)
            {
                return "Transition shader library not loaded.";
            }

            return _allTransitionShaders.Count == 0
                ? $"No built-in GLSL transitions found at {_transitionShaderLibraryService.DefaultRootPath}."
                : $"{TransitionShaders.Count} of {_allTransitionShaders.Count} built-in GLSL transition(s)";
        }
    }
    public string RevealTransitionSummary
    {
        get
        {
            if (!_isRevealTransitionLibraryLoaded)
            {
                return "Reveal / Conceal library not loaded.";
            }

            return _allRevealTransitions.Count == 0
                ? $"No built-in Reveal / Conceal mattes found at {_revealTransitionLibraryService.DefaultRootPath}."
                : $"{RevealTransitions.Count} of {_allRevealTransitions.Count} Reveal / Conceal matte(s)";
        }
    }
    public string TimelineTransitionPickerTitle
    {
        get
        {
            // With no active transition affordance the picker shows a generic title. Otherwise it
            // names the two clips on either side of the boundary.
            return _activeTimelineTransitionAffordance is null
                ? "Select transition"
                : $"{_activeTimelineTransitionAffordance.FromClipName} -> {_activeTimelineTransitionAffordance.ToClipName}";
        }
    }
    public string TimelineTransitionPickerSummary
    {
        get
        {
            // Without an affordance it falls back to the shader library summary. With one, it
            // shows boundary time, duration in seconds and the overlap mode, which is why the
            // overlap setter raises this property.
            return _activeTimelineTransitionAffordance is null
                ? TransitionShaderSummary
                : $"{_activeTimelineTransitionAffordance.BoundaryTime:mm\\:ss\\.ff}, duration {_activeTimelineTransitionAffordance.Duration.TotalSeconds:0.##}s · {(TimelineTransitionUsesOverlap ? "overlap" : "hold boundary frames")}";
        }
    }
    public bool TimelineTransitionUsesOverlap
    {
        get => _timelineTransitionUsesOverlap;
        set
        {
            // Unchanged values return early, so `ApplyTimelineTransitionOverlap` is not re-run for
            // repeated assignments of the same value.
            if (!SetProperty(ref _timelineTransitionUsesOverlap, value))
            {
                return;
            }

            ApplyTimelineTransitionOverlap(value);
            OnPropertyChanged(nameof(TimelineTransitionPickerSummary));
        }
    }
    public string ActiveMotionPhase => _activeMotionPhase;
    public string ActiveMotionCategory => _activeMotionCategory;
    public string MotionInspectorSummary => SelectedClip is null
        ? "Select a clip to apply In, Out, or Loop motion."
        : $"{SelectedClip.Motions.Count} motion(s), {SelectedClip.RevealEffects.Count} reveal FX on {SelectedClip.Name}.";
    /// <summary>
    /// Picks the first motion whose phase matches the active phase, ignoring case. If none matches,
    /// for example on phase "In", the label becomes "In motion".
    /// </summary>
    public string ActiveMotionPreviewLabel => SelectedClip?.Motions.FirstOrDefault(item => item.Phase.Equals(ActiveMotionPhase, StringComparison.OrdinalIgnoreCase))?.Name ?? $"{ActiveMotionPhase} motion";
    /// <summary>
    /// Needs a selected non-audio layer and a clip (the selected clip, else the layer's active
    /// clip) whose `LayerId` matches that layer, ignoring case. A selected clip that sits on a
    /// different layer makes this false.
    /// </summary>
    public bool IsSelectedClipAnimatable => SelectedLayer is { Kind: not LayerKind.Audio } layer
        && (SelectedClip ?? ActiveClipForSelectedLayer()) is { } clip
        && string.Equals(clip.LayerId, layer.Id, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Falls back to an empty array, so bindings never receive null when no clip is resolved.
    /// </summary>
    public IReadOnlyList<LayerAnimationTimeKey> SelectedAnimationTimeKeys => (SelectedClip ?? ActiveClipForSelectedLayer())?.LayerAnimationTimeKeys
        ?? Array.Empty<LayerAnimationTimeKey>();
    /// <summary>
    /// Each of the six toggles reads and writes one `LayerAnimationProperty` flag through the same
    /// pair of helpers and differs only in the flag.
    /// </summary>
    public bool SelectedAnimationPositionEnabled
    {
        get => SelectedLayerAnimationHas(LayerAnimationProperty.Position);
        set => SetSelectedLayerAnimationProperty(LayerAnimationProperty.Position, value);
    }
    public bool SelectedAnimationScaleEnabled
    {
        get => SelectedLayerAnimationHas(LayerAnimationProperty.Scale);
        set => SetSelectedLayerAnimationProperty(LayerAnimationProperty.Scale, value);
    }
    public bool SelectedAnimationOpacityEnabled
    {
        get => SelectedLayerAnimationHas(LayerAnimationProperty.Opacity);
        set => SetSelectedLayerAnimationProperty(LayerAnimationProperty.Opacity, value);
    }
    public bool SelectedAnimationRotationEnabled
    {
        get => SelectedLayerAnimationHas(LayerAnimationProperty.Rotation);
        set => SetSelectedLayerAnimationProperty(LayerAnimationProperty.Rotation, value);
    }
    public bool SelectedAnimationFillEnabled
    {
        get => SelectedLayerAnimationHas(LayerAnimationProperty.Fill);
        set => SetSelectedLayerAnimationProperty(LayerAnimationProperty.Fill, value);
    }
    public bool SelectedAnimationBlurEnabled
    {
        get => SelectedLayerAnimationHas(LayerAnimationProperty.Blur);
        set => SetSelectedLayerAnimationProperty(LayerAnimationProperty.Blur, value);
    }
    /// <summary>
    /// Only shape layers offer fill animation, and only bitmap media layers offer blur. The
    /// matching toggles are otherwise still reachable through their properties.
    /// </summary>
    public bool CanSelectedLayerAnimateFill => SelectedLayer?.Kind == LayerKind.Shape;
    public bool CanSelectedLayerAnimateBlur => IsSelectedBitmapMediaLayer;
    public LayerAnimationTimeKey? SelectedAnimationTimeKey => ResolveSelectedAnimationTimeKey();
    public bool HasSelectedAnimationTimeKey => SelectedAnimationTimeKey is not null;
    /// <summary>
    /// The comparison to true treats a missing key as not deletable.
    /// </summary>
    public bool CanDeleteSelectedAnimationTimeKey => SelectedAnimationTimeKey?.CanDelete == true;
    /// <summary>
    /// Boundary keys get a "Boundary" prefix and all others get "TimeKey", followed by the key's
    /// time label.
    /// </summary>
    public string SelectedAnimationTimeKeyLabel => SelectedAnimationTimeKey is { } key
        ? $"{(key.IsBoundary ? "Boundary" : "TimeKey")} {key.TimeLabel}"
        : "No timekey selected";
    public string SelectedLayerAnimationSummary
    {
        get
        {
            var clip = SelectedClip ?? ActiveClipForSelectedLayer();
            // Three outcomes: not animatable, animatable with no enabled property, or a count of
            // time keys with the enabled property names.
            if (!IsSelectedClipAnimatable || clip is null)
            {
                return "Select a visual timeline element to animate properties.";
            }

            var animation = clip.LayerAnimation;
            // Animation counts as enabled only when its flag is on and at least one property bit
            // is set. A switched-on animation with `None` properties still gets the "Enable a
            // property" prompt.
            var enabled = animation is { IsEnabled: true, EnabledProperties: not LayerAnimationProperty.None };
            if (!enabled || animation is null)
            {
                return "Enable a property to create start/end timekeys for this element.";
            }

            var properties = AnimationPropertyLabel(animation.EnabledProperties);
            return $"{clip.LayerAnimation.TimeKeys.Count} timekey(s), {properties}.";
        }
    }
    public double SelectedAnimationKeyX
    {
        // With no selected key, the value shown is the layer's own X, then 0 when no layer is
        // selected. Writes go only to a key, through the Position flag.
        get => SelectedAnimationTimeKey?.Values.X ?? SelectedLayer?.X ?? 0;
        set => UpdateSelectedAnimationTimeKey(LayerAnimationProperty.Position, key => key.Values.X = RoundTransform(value));
    }
    public double SelectedAnimationKeyY
    {
        get => SelectedAnimationTimeKey?.Values.Y ?? SelectedLayer?.Y ?? 0;
        set => UpdateSelectedAnimationTimeKey(LayerAnimationProperty.Position, key => key.Values.Y = RoundTransform(value));
    }
    public double SelectedAnimationKeyScalePercent
    {
        get
        {
            var key = SelectedAnimationTimeKey;
            var scaleX = key?.Values.ScaleX ?? SelectedLayer?.ScaleX ?? 1.0;
            var scaleY = key?.Values.ScaleY ?? SelectedLayer?.ScaleY ?? 1.0;
            // Shows the mean of the two scale axes as a percent, held to 1..1000. ScaleX 1.2 and
            // ScaleY 0.8 give (2.0)*50 = 100.
            return Math.Clamp(((scaleX + scaleY) * 50.0), 1, 1000);
        }
        set => UpdateSelectedAnimationTimeKey(LayerAnimationProperty.Scale, key =>
        {
            // The percent is converted back and held to 0.01..10, then written to both axes, so a
            // key with unequal axes becomes uniform after any edit. For example, 250 becomes 2.5
            // on X and Y.
            var scale = Math.Clamp(value / 100.0, 0.01, 10);
            key.Values.ScaleX = RoundTransform(scale);
            key.Values.ScaleY = RoundTransform(scale);
        });
    }
    public double SelectedAnimationKeyOpacityPercent
    {
        // Opacity is stored as 0..1 and shown as 0..100. A missing key falls back to the layer's
        // opacity, then fully opaque.
        get => Math.Clamp((SelectedAnimationTimeKey?.Values.Opacity ?? SelectedLayer?.Opacity ?? 1.0) * 100.0, 0, 100);
        // The percent is divided by 100 and rounded, then held to 0..1, so 45 is stored as about
        // 0.45 and 150 as 1.
        set => UpdateSelectedAnimationTimeKey(LayerAnimationProperty.Opacity, key => key.Values.Opacity = Math.Clamp(RoundTransform(value / 100.0), 0, 1));
    }
    public double SelectedAnimationKeyRotation
    {
        get => SelectedAnimationTimeKey?.Values.Rotation ?? SelectedLayer?.Rotation ?? 0;
        set => UpdateSelectedAnimationTimeKey(LayerAnimationProperty.Rotation, key => key.Values.Rotation = RoundTransform(value));
    }
    public string SelectedAnimationKeyFillColor
    {
        // An empty or null key fill counts as absent. The fallback chain is the key fill, then the
        // layer's "previewFill" metadata, then the fixed default color string, which is also
        // passed to `NormalizeColor` in the setter.
        get => SelectedAnimationTimeKey?.Values.FillColor is { Length: > 0 } keyFill
            ? keyFill
            : (SelectedLayer?.Metadata.TryGetValue("previewFill", out var fill) == true ? fill : "#FF64748B");
        set => UpdateSelectedAnimationTimeKey(LayerAnimationProperty.Fill, key => key.Values.FillColor = NormalizeColor(value, "#FF64748B"));
    }
    public string SelectedAnimationKeyFillSecondaryColor { get => "#00000000"; set { } }
    public string SelectedAnimationKeyFillKind { get => "Solid"; set { } }
    public double SelectedAnimationKeyFillGradientAngle { get => 0.0; set { } }

}
