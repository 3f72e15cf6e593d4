/*
 * These members expose the selected text layer's formatting, the selected timeline clip, timeline
 * layout and the dialog/status state as bindable properties of the main window view model.
 * Text-formatting getters read through SelectedTextFormatting or the Resolve*Paint helpers and
 * fall back to fixed defaults when nothing is selected. Setters route their changes through
 * UpdateSelectedTextFormatting, the Update*Paint helpers, the transform service or the clip
 * itself, and clamp or normalize values before storing them. Canvas toggles and clip edits call
 * NotifyEditorStateChanged after they change something. Many private setters raise change
 * notifications for dependent summary and command-availability properties, so the UI refreshes
 * derived values along with the field.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using NAudio.Wave;
using Rentator.App.Controls;
using Rentator.App.Infrastructure;
using Rentator.Core;
using Rentator.Core.Studio;
using Rentator.Persistence;
using Rentator.Rendering;
using SkiaSharp;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{

    /// <summary>
    /// The paint properties all follow one pattern: the getter reads the resolved fill, background
    /// or outline paint of SelectedTextFormatting, and the setter hands a mutation lambda to the
    /// matching Update*Paint helper. The value is normalized inside the lambda, so an unknown kind
    /// or an out-of-range angle is never stored as typed.
    /// </summary>
    public string SelectedTextFillPaintKind
    {
        get => ResolveFillPaint(SelectedTextFormatting).Kind;
        set => UpdateSelectedTextFillPaint(paint => paint.Kind = TextPaintBrushFactory.NormalizeKind(value));
    }

    public double SelectedTextFillGradientAngle
    {
        get => ResolveFillPaint(SelectedTextFormatting).GradientAngle;
        set => UpdateSelectedTextFillPaint(paint => paint.GradientAngle = NormalizeGradientAngle(value));
    }

    public string SelectedTextBackgroundColor
    {
        get => ResolveBackgroundPaint(SelectedTextFormatting).PrimaryColor;
        // Both background colors pass the same fallback to NormalizeColor, and it differs from the
        // one the outline colors pass, so an unreadable input resets each paint group to its own
        // default.
        set => UpdateSelectedTextBackgroundPaint(paint => paint.PrimaryColor = NormalizeColor(value, "#00000000"));
    }

    public string SelectedTextBackgroundSecondaryColor
    {
        get => ResolveBackgroundPaint(SelectedTextFormatting).SecondaryColor;
        set => UpdateSelectedTextBackgroundPaint(paint => paint.SecondaryColor = NormalizeColor(value, "#00000000"));
    }

    public string SelectedTextBackgroundPaintKind
    {
        get => ResolveBackgroundPaint(SelectedTextFormatting).Kind;
        set => UpdateSelectedTextBackgroundPaint(paint => paint.Kind = TextPaintBrushFactory.NormalizeKind(value));
    }

    public double SelectedTextBackgroundGradientAngle
    {
        get => ResolveBackgroundPaint(SelectedTextFormatting).GradientAngle;
        set => UpdateSelectedTextBackgroundPaint(paint => paint.GradientAngle = NormalizeGradientAngle(value));
    }

    public string SelectedTextOutlineColor
    {
        get => ResolveOutlinePaint(SelectedTextFormatting).PrimaryColor;
        set => UpdateSelectedTextOutlinePaint(paint => paint.PrimaryColor = NormalizeColor(value, "#000000"));
    }

    public string SelectedTextOutlineSecondaryColor
    {
        get => ResolveOutlinePaint(SelectedTextFormatting).SecondaryColor;
        set => UpdateSelectedTextOutlinePaint(paint => paint.SecondaryColor = NormalizeColor(value, "#000000"));
    }

    public string SelectedTextOutlinePaintKind
    {
        get => ResolveOutlinePaint(SelectedTextFormatting).Kind;
        set => UpdateSelectedTextOutlinePaint(paint => paint.Kind = TextPaintBrushFactory.NormalizeKind(value));
    }

    public double SelectedTextOutlineGradientAngle
    {
        get => ResolveOutlinePaint(SelectedTextFormatting).GradientAngle;
        set => UpdateSelectedTextOutlinePaint(paint => paint.GradientAngle = NormalizeGradientAngle(value));
    }

    public double SelectedTextOutlineThickness
    {
        // Math.Max floors a stored negative thickness at 0 on read, so the UI never shows a value
        // below 0 even though the setter is the only place that clamps.
        get => Math.Max(0, SelectedTextFormatting?.OutlineThickness ?? 0);
        set
        {
            UpdateSelectedTextFormatting(formatting =>
            {
                // Thickness is kept in the 0–40 range; for example, entering 55 stores 40.
                formatting.OutlineThickness = Math.Clamp(value, 0, 40);
            });
        }
    }

    public string SelectedTextAlignment
    {
        get => SelectedTextFormatting?.Alignment ?? "Center";
        set
        {
            UpdateSelectedTextFormatting(formatting =>
            {
                formatting.Alignment = NormalizeTextAlignment(value);
            });
        }
    }

    public string SelectedTextVerticalAlignment
    {
        // Unlike the horizontal alignment, the vertical getter normalizes the stored value as
        // well, so a missing or unrecognized stored value is shown in its normalized form.
        get => NormalizeTextVerticalAlignment(SelectedTextFormatting?.VerticalAlignment);
        set
        {
            UpdateSelectedTextFormatting(formatting =>
            {
                formatting.VerticalAlignment = NormalizeTextVerticalAlignment(value);
            });
        }
    }

    public string SelectedTextCase
    {
        get => SelectedTextFormatting?.TextCase ?? "Normal";
        set
        {
            UpdateSelectedTextFormatting(formatting =>
            {
                formatting.TextCase = NormalizeTextCase(value);
            });
        }
    }

    public double SelectedTextScalePercent
    {
        // The percent is the mean of the two axis scales times 100, clamped to 10–1000; for
        // example, ScaleX 1.2 and ScaleY 0.8 give (1.2 + 0.8) * 50 = 100. Non-text selections
        // always report 100.
        get => IsSelectedTextLayer ? Math.Clamp(((SelectedLayer?.ScaleX ?? 1) + (SelectedLayer?.ScaleY ?? 1)) * 50, 10, 1000) : 100;
        set
        {
            if (SelectedLayer is not { } layer || layer.Kind != LayerKind.Text)
            {
                return;
            }

            // The percent becomes a uniform scale factor limited to 0.1–10, so 250 gives 2.5 and 5
            // is raised to 0.1; both axes receive the same factor.
            var scale = Math.Clamp(value / 100, 0.1, 10);
            // When the layer's transform is animated and a keyframe can be updated at the current
            // time, only that keyframe changes and the static transform below is left alone.
            if (TryUpdateAnimationPropertyAtCurrentTime(
                layer,
                LayerAnimationProperty.Transform,
                key =>
                {
                    key.Values.ScaleX = RoundTransform(scale);
                    key.Values.ScaleY = RoundTransform(scale);
                }))
            {
                return;
            }

            // Skipping a near-identical scale avoids a transform call and a preview refresh for a
            // value that did not really change.
            if (NearlyEqual(layer.ScaleX, scale) && NearlyEqual(layer.ScaleY, scale))
            {
                return;
            }

            _transformToolService.Scale(layer, scale, scale, true);
            // The formatting preview is refreshed after the transform service has scaled the
            // layer, so it reflects the new size.
            RefreshTextFormattingPreview();
        }
    }

    public double SelectedTextOpacityPercent
    {
        get => IsSelectedTextLayer ? Math.Clamp((SelectedLayer?.Opacity ?? 1) * 100, 0, 100) : 100;
        set
        {
            if (SelectedLayer is not { } layer || layer.Kind != LayerKind.Text)
            {
                return;
            }

            // The value is clamped to 0–1 and then converted back to a percent, so 150 ends up as
            // 100; the rest of the work goes to SelectedLayerOpacityPercent.
            var opacity = Math.Clamp(value / 100, 0, 1);
            SelectedLayerOpacityPercent = opacity * 100;
        }
    }

    public double SelectedTextLetterSpacingPercent
    {
        get => SelectedTextFormatting?.LetterSpacing ?? 0;
        set => UpdateSelectedTextFormatting(formatting => formatting.LetterSpacing = Math.Clamp(value, -50, 100));
    }

    public double SelectedTextLineHeightPercent
    {
        // LineSpacing is stored as a multiplier and shown as a percent; with nothing selected this
        // reads 1.08 * 100 = 108.
        get => (SelectedTextFormatting?.LineSpacing ?? 1.08) * 100;
        // The percent is divided by 100 and clamped to 0.5–3.0, so 150 stores 1.5 and 20 is raised
        // to 0.5.
        set => UpdateSelectedTextFormatting(formatting => formatting.LineSpacing = Math.Clamp(value / 100, 0.5, 3.0));
    }

    public bool SelectedTextWrap
    {
        get => SelectedTextFormatting?.Wrap ?? false;
        set => UpdateSelectedTextFormatting(formatting => formatting.Wrap = value);
    }

    public bool SelectedTextLigatures
    {
        get => SelectedTextFormatting?.Ligatures ?? true;
        set => UpdateSelectedTextFormatting(formatting => formatting.Ligatures = value);
    }

    public double SelectedTextHorizontalPaddingPercent
    {
        // With nothing selected, horizontal padding reads 55 and vertical padding reads 15; both
        // setters clamp to 0–200.
        get => SelectedTextFormatting?.HorizontalPaddingPercent ?? 55;
        set
        {
            UpdateSelectedTextFormatting(formatting =>
            {
                formatting.HorizontalPaddingPercent = Math.Clamp(value, 0, 200);
            });
        }
    }

    public double SelectedTextVerticalPaddingPercent
    {
        get => SelectedTextFormatting?.VerticalPaddingPercent ?? 15;
        set
        {
            UpdateSelectedTextFormatting(formatting =>
            {
                formatting.VerticalPaddingPercent = Math.Clamp(value, 0, 200);
            });
        }
    }

    public string GroupEasyEditSummary
    {
        get
        {
            if (!IsSelectedLayerGroup)
            {
                return "Select a group to expose editable child properties.";
            }

            // The count picks the singular ending, so one item reads "1 exposed group property."
            // and three read "3 exposed group properties."
            return GroupEasyEditProperties.Count == 0
                ? "No exposed group properties yet."
                : $"{GroupEasyEditProperties.Count} exposed group propert{(GroupEasyEditProperties.Count == 1 ? "y" : "ies")}.";
        }
    }

    public bool IsGroupEasyEditDialogOpen
    {
        get => _isGroupEasyEditDialogOpen;
        set => SetProperty(ref _isGroupEasyEditDialogOpen, value);
    }

    public TimelineClip? SelectedClip => SelectedTrackAndClip().Clip;
    public string SelectedObjectLabel => SelectedLayer is null ? "Scene settings" : $"{SelectedLayer.Name} ({SelectedLayer.Kind})";
    /// <summary>
    /// Times are formatted as minutes:seconds.hundredths; with no clip, the label reports the
    /// playhead time instead of a clip range.
    /// </summary>
    public string SelectedClipLabel => SelectedClip is null ? $"No clip at {Project.TimelineState.CurrentTime:mm\\:ss\\.ff}" : $"{SelectedClip.Name}, {SelectedClip.Start:mm\\:ss\\.ff} - {SelectedClip.Start + SelectedClip.Duration:mm\\:ss\\.ff}";
    public string InspectorContextLabel => SelectedLayer is null ? "Scene-level controls" : $"{Project.Inspector.ActiveTab} controls for {SelectedLayer.Name}";
    /// <summary>
    /// Only clips whose resolved asset is video or audio count as playable; a missing asset id or
    /// asset yields false.
    /// </summary>
    public bool IsSelectedClipPlayableMedia => ResolveMediaAsset(SelectedClip?.AssetId)?.Kind is AssetKind.Video or AssetKind.Audio;

    public double SelectedClipPlaybackSpeed
    {
        // Non-media clips report speed 1, and media speeds are clamped to 0.1–4 on read as well as
        // on write.
        get => IsSelectedClipPlayableMedia ? Math.Clamp(SelectedClip?.Speed ?? 1, 0.1, 4) : 1;
        set
        {
            // With no clip under the selection, the clip active for the selected layer is edited
            // instead; the setter does nothing for non-media clips.
            var clip = SelectedClip ?? ActiveClipForSelectedLayer();
            if (clip is null || ResolveMediaAsset(clip.AssetId)?.Kind is not (AssetKind.Video or AssetKind.Audio))
            {
                return;
            }

            var currentSpeed = Math.Clamp(clip.Speed, 0.1, 4);
            var newSpeed = Math.Clamp(value, 0.1, 4);
            // Changes smaller than 0.0001 are ignored, so rebinding the same value does not
            // rewrite the clip or mark the project dirty.
            if (Math.Abs(currentSpeed - newSpeed) < 0.0001)
            {
                return;
            }

            // The source length comes from the in/out points when they form a range; otherwise it
            // is rebuilt as timeline duration times current speed. For example, a 10 s clip at
            // speed 1 with no range gives a 10 s source.
            var sourceDuration = clip.OutPoint > clip.InPoint
                ? clip.OutPoint - clip.InPoint
                : TimeSpan.FromTicks((long)(clip.Duration.Ticks * currentSpeed));
            if (sourceDuration <= TimeSpan.Zero)
            {
                // A zero or negative source length is replaced by 100 ms so the duration math
                // below always has a positive span.
                sourceDuration = TimeSpan.FromMilliseconds(100);
            }

            clip.Speed = newSpeed;
            // OutPoint is rewritten so the in/out range matches the source length even when it was
            // derived from the duration.
            clip.OutPoint = clip.InPoint + sourceDuration;
            // Timeline duration is source length divided by the new speed, at least 100 ms. For
            // example, a 6 s source at speed 0.5 becomes 12 s, and a 10 s source at speed 2
            // becomes 5 s.
            clip.Duration = TimeSpan.FromTicks(Math.Max(TimeSpan.FromMilliseconds(100).Ticks, (long)(sourceDuration.Ticks / newSpeed)));
            // The clip's end has moved, so motions anchored to its out edge are re-placed after
            // the new Duration is set.
            ReanchorClipOutMotions(clip);
            Project.CommandHistory.IsDirty = true;
            NotifyEditorStateChanged();
        }
    }

    public double SelectedClipVolume
    {
        get => IsSelectedClipPlayableMedia ? Math.Clamp(SelectedClip?.Volume ?? 1, 0, 1) : 1;
        set
        {
            // Volume follows the same clip lookup and media-only rule as playback speed, clamps to
            // 0–1 and marks the project dirty.
            var clip = SelectedClip ?? ActiveClipForSelectedLayer();
            if (clip is null || ResolveMediaAsset(clip.AssetId)?.Kind is not (AssetKind.Video or AssetKind.Audio))
            {
                return;
            }

            clip.Volume = Math.Clamp(value, 0, 1);
            Project.CommandHistory.IsDirty = true;
            NotifyEditorStateChanged();
        }
    }

    public double TimelineDurationSeconds => CalculateTimelinePlaybackDurationSeconds();
    /// <summary>
    /// Content length adds 10% headroom past the playback end and is never below 1 s.
    /// </summary>
    public double TimelineContentDurationSeconds => Math.Max(1, TimelineDurationSeconds * 1.1);
    /// <summary>
    /// The scale is 72 pixels per second at zoom 1, with zoom limited to 0.1–16, so the range is
    /// 7.2 to 1152 px/s.
    /// </summary>
    public double TimelinePixelsPerSecond => 72 * Math.Clamp(Project.TimelineState.Zoom, 0.1, 16);
    /// <summary>
    /// Width adds 48 px and has a 420 px minimum; for example, 10 s at zoom 1 gives 11 * 72 + 48 =
    /// 840, while 2 s gives 206.4 and is raised to 420.
    /// </summary>
    public double TimelineContentWidth => Math.Max(420, (TimelineContentDurationSeconds * TimelinePixelsPerSecond) + 48);
    public double TimelineLaneHeight => 78;
    public double TimelineLaneGap => 4;
    public double TimelineLaneStride => TimelineLaneHeight + TimelineLaneGap;
    public bool IsTimelineDragPreviewVisible => _timelineDragPreviewClip is not null;
    public double TimelineDragPreviewHeight => 38;
    public double TimelineDragPreviewLeft => _timelineDragPreviewClip is null ? 0 : Math.Max(0, _timelineDragPreviewClip.Start.TotalSeconds * TimelinePixelsPerSecond);
    /// <summary>
    /// The preview sits in its lane, centered vertically; for track index 2 it is 2 * 82 + (78 -
    /// 38) / 2 = 184 pixels from the top.
    /// </summary>
    public double TimelineDragPreviewTop => (_timelineDragPreviewTrackIndex * TimelineLaneStride) + Math.Max(0, (TimelineLaneHeight - TimelineDragPreviewHeight) / 2);
    public double TimelineDragPreviewWidth => _timelineDragPreviewClip is null ? 64 : Math.Max(64, _timelineDragPreviewClip.Duration.TotalSeconds * TimelinePixelsPerSecond);
    public string TimelineDragPreviewName => _timelineDragPreviewClip?.Name ?? "";
    /// <summary>
    /// Checks run in a fixed order and the first match wins: no clip, waveform peaks, caption
    /// segment, character action, text content, shape content, video media, then an empty asset id.
    /// Any other clip gets the final glyph, so an audio clip with peaks never reaches the later
    /// tests.
    /// </summary>
    public string TimelineDragPreviewIcon => _timelineDragPreviewClip is null
        ? "\uF15B"
        : _timelineDragPreviewClip.WaveformPeaks.Count > 0
            ? "\uF001"
            : !string.IsNullOrWhiteSpace(_timelineDragPreviewClip.CaptionSegmentId)
                ? "\uF20A"
                : !string.IsNullOrWhiteSpace(_timelineDragPreviewClip.CharacterActionId)
                ? "\uF007"
                : _timelineDragPreviewClip.ContentKind == LayerKind.Text
                    ? "\uF036"
                    : _timelineDragPreviewClip.ContentKind == LayerKind.Shape
                    ? "\uF61F"
                    : _timelineDragPreviewClip.MediaKind == AssetKind.Video
                        ? "\uF008"
                        : string.IsNullOrWhiteSpace(_timelineDragPreviewClip.AssetId)
                            ? "\uF008"
                            : "\uF03E";
    /// <summary>
    /// The playhead position uses the same pixels-per-second scale as the clips, so it lines up
    /// with them at any zoom.
    /// </summary>
    public double TimelinePlayheadLeft => TimelineScrubSeconds * TimelinePixelsPerSecond;
    public string TimelineCurrentTimeLabel => FormatTimelineTime(Project.TimelineState.CurrentTime);
    public IReadOnlyList<TimelineTickViewModel> TimelineRulerTicks => BuildTimelineRulerTicks();
    public IReadOnlyList<int> TimelinePreviewFrames => DefaultTimelinePreviewFrames;

    public double TimelineScrubSeconds
    {
        get => Project.TimelineState.CurrentTime.TotalSeconds;
        set
        {
            var previousTime = Project.TimelineState.CurrentTime;
            // Pausing returns whether playback was running; that flag forces a frame refresh and
            // chooses the status wording even when the scrub lands on the same time.
            var wasPlaying = PauseTimelinePlaybackForNavigation();
            _timelineEditingService.Scrub(Project, TimeSpan.FromSeconds(value));
            // Clip selection is updated to whatever lies under the new time, and whether it
            // changed is passed to the frame refresh.
            var selectionChanged = SelectTimelineClipAtCurrentTimePreservingActiveSelection();
            // A scrub that neither moved the playhead nor stopped playback leaves the frame and
            // status message untouched.
            if (previousTime != Project.TimelineState.CurrentTime || wasPlaying)
            {
                RefreshPlaybackFrame(selectionChanged);
                StatusMessage = wasPlaying
                    ? $"Paused playback and scrubbed playhead to {Project.TimelineState.CurrentTime:mm\\:ss\\.ff}."
                    : $"Scrubbed playhead to {Project.TimelineState.CurrentTime:mm\\:ss\\.ff}.";
            }
        }
    }

    public double TimelineZoom
    {
        get => Project.TimelineState.Zoom;
        set => SetTimelineZoom(value);
    }

    public string ActiveViewportTool
    {
        get => _activeViewportTool;
        set
        {
            // A blank tool name falls back to "Pointer", and the status message is set only when
            // the stored tool actually changes.
            if (SetProperty(ref _activeViewportTool, string.IsNullOrWhiteSpace(value) ? "Pointer" : value))
            {
                StatusMessage = $"Viewport tool: {ActiveViewportTool}.";
            }
        }
    }

    public bool AreSafeZonesVisible
    {
        get => Project.Canvas.ShowSafeZones;
        set
        {
            // Each canvas toggle returns early when the value is unchanged, so
            // NotifyEditorStateChanged runs only on a real change.
            if (Project.Canvas.ShowSafeZones == value)
            {
                return;
            }

            Project.Canvas.ShowSafeZones = value;
            NotifyEditorStateChanged();
        }
    }

    public bool AreGuidesVisible
    {
        get => Project.Canvas.ShowGuides;
        set
        {
            if (Project.Canvas.ShowGuides == value)
            {
                return;
            }

            Project.Canvas.ShowGuides = value;
            NotifyEditorStateChanged();
        }
    }

    public bool IsGridVisible
    {
        get => Project.Canvas.ShowGrid;
        set
        {
            if (Project.Canvas.ShowGrid == value)
            {
                return;
            }

            Project.Canvas.ShowGrid = value;
            NotifyEditorStateChanged();
        }
    }

    public bool IsSnapEnabled
    {
        get => Project.Canvas.SnapToGuides;
        set
        {
            if (Project.Canvas.SnapToGuides == value)
            {
                return;
            }

            Project.Canvas.SnapToGuides = value;
            NotifyEditorStateChanged();
        }
    }

    public bool IsTransparentPreview
    {
        get => Project.Canvas.TransparentPreview;
        set
        {
            if (Project.Canvas.TransparentPreview == value)
            {
                return;
            }

            Project.Canvas.TransparentPreview = value;
            NotifyEditorStateChanged();
        }
    }

    public AppPreferences Preferences
    {
        get => _preferences;
        private set
        {
            // Replacing the preferences object updates several summaries and accessibility-derived
            // values, so each one is re-announced here.
            if (SetProperty(ref _preferences, value))
            {
                OnPropertyChanged(nameof(SettingsSummary));
                OnPropertyChanged(nameof(SceneLibrarySummary));
                OnPropertyChanged(nameof(AccessibilitySummary));
                OnPropertyChanged(nameof(PrivacySummary));
                OnPropertyChanged(nameof(ShowOnboarding));
                OnPropertyChanged(nameof(AccessibleFontSize));
                OnPropertyChanged(nameof(AccessibleControlMinHeight));
                OnPropertyChanged(nameof(IsMotionEnabled));
            }
        }
    }

    public OnboardingState OnboardingState
    {
        get => _onboardingState;
        private set
        {
            if (SetProperty(ref _onboardingState, value))
            {
                OnPropertyChanged(nameof(OnboardingProgressLabel));
                OnPropertyChanged(nameof(ShowOnboarding));
            }
        }
    }

    public string SettingsStatusMessage
    {
        get => _settingsStatusMessage;
        private set => SetProperty(ref _settingsStatusMessage, value);
    }


    public bool IsTikTokConfigured
    {
        get => _isTikTokConfigured;
        private set
        {
            // The connection flags feed upload and publish availability, so a change re-raises
            // those derived properties and both command groups.
            if (SetProperty(ref _isTikTokConfigured, value))
            {
                OnPropertyChanged(nameof(CanUploadExportToTikTok));
                OnPropertyChanged(nameof(CanConfirmPublish));
                OnPropertyChanged(nameof(TikTokExportOptionDetail));
                RaiseTikTokCommandAvailability();
                RaisePublishCommandAvailability();
            }
        }
    }

    public bool IsTikTokConnected
    {
        get => _isTikTokConnected;
        private set
        {
            if (SetProperty(ref _isTikTokConnected, value))
            {
                OnPropertyChanged(nameof(CanUploadExportToTikTok));
                OnPropertyChanged(nameof(CanConfirmPublish));
                OnPropertyChanged(nameof(TikTokExportOptionDetail));
                RaiseTikTokCommandAvailability();
                RaisePublishCommandAvailability();
            }
        }
    }

    public bool IsTikTokBusy
    {
        get => _isTikTokBusy;
        private set
        {
            if (SetProperty(ref _isTikTokBusy, value))
            {
                OnPropertyChanged(nameof(CanUploadExportToTikTok));
                RaiseTikTokCommandAvailability();
                RaisePublishCommandAvailability();
            }
        }
    }

    public string TikTokConnectionStatus
    {
        get => _tikTokConnectionStatus;
        private set => SetProperty(ref _tikTokConnectionStatus, value);
    }

    public string TikTokConnectionDetail
    {
        get => _tikTokConnectionDetail;
        private set => SetProperty(ref _tikTokConnectionDetail, value);
    }

    public string PortalUserDisplayName
    {
        get => _portalUserDisplayName;
        private set => SetProperty(ref _portalUserDisplayName, value);
    }

    public string PortalUserEmail
    {
        get => _portalUserEmail;
        private set => SetProperty(ref _portalUserEmail, value);
    }

    public string PortalUserInitials
    {
        get => _portalUserInitials;
        private set => SetProperty(ref _portalUserInitials, value);
    }

    public string PortalCreditBalanceText
    {
        get => _portalCreditBalanceText;
        private set => SetProperty(ref _portalCreditBalanceText, value);
    }

    public string PortalCreditDetailText
    {
        get => _portalCreditDetailText;
        private set => SetProperty(ref _portalCreditDetailText, value);
    }

    public string PortalCreditToolTip
    {
        get => _portalCreditToolTip;
        private set => SetProperty(ref _portalCreditToolTip, value);
    }

    public bool IsRemoteGenerationNodeEnabled
    {
        get => _isRemoteGenerationNodeEnabled;
        set
        {
            // An unchanged value returns here, so preferences are not saved and the event is not
            // raised again.
            if (!SetProperty(ref _isRemoteGenerationNodeEnabled, value))
            {
                return;
            }

            Preferences.GenerationNode.IsEnabled = value;
            // The save task is discarded, so the setter returns without waiting for the
            // preferences to be written.
            _ = _preferencesService.SavePreferencesAsync(Preferences, CancellationToken.None);
            RemoteGenerationNodeEnabledChanged?.Invoke(this, value);
        }
    }

    public string RemoteGenerationNodeStatus
    {
        get => _remoteGenerationNodeStatus;
        private set => SetProperty(ref _remoteGenerationNodeStatus, value);
    }

    public string RemoteGenerationNodeDetail
    {
        get => _remoteGenerationNodeDetail;
        private set => SetProperty(ref _remoteGenerationNodeDetail, value);
    }

    public event EventHandler<bool>? RemoteGenerationNodeEnabledChanged;

    public void UpdateRemoteGenerationNodeStatus(string status, string detail)
    {
        RemoteGenerationNodeStatus = status;
        RemoteGenerationNodeDetail = detail;
    }

    public void ApplyRemoteGenerationNodeDisabled()
    {
        Preferences.GenerationNode.IsEnabled = false;
        // The field is set through SetProperty rather than the public setter, which still notifies
        // the binding but does not raise RemoteGenerationNodeEnabledChanged.
        _ = SetProperty(ref _isRemoteGenerationNodeEnabled, false, nameof(IsRemoteGenerationNodeEnabled));
        _ = _preferencesService.SavePreferencesAsync(Preferences, CancellationToken.None);
        UpdateRemoteGenerationNodeStatus("Disabled", "Enable this installation to accept jobs from Rentator Portal.");
    }

    public bool IsSettingsDialogOpen
    {
        get => _isSettingsDialogOpen;
        set
        {
            if (SetProperty(ref _isSettingsDialogOpen, value))
            {
                OnPropertyChanged(nameof(IsSettingsModuleActive));
            }
        }
    }

    public bool IsMediaGenerationErrorDialogOpen
    {
        get => _isMediaGenerationErrorDialogOpen;
        private set => SetProperty(ref _isMediaGenerationErrorDialogOpen, value);
    }

    public string MediaGenerationErrorAssetName
    {
        get => _mediaGenerationErrorAssetName;
        private set => SetProperty(ref _mediaGenerationErrorAssetName, value);
    }

    public string MediaGenerationErrorMessage
    {
        get => _mediaGenerationErrorMessage;
        private set => SetProperty(ref _mediaGenerationErrorMessage, value);
    }

    public bool IsExportDialogOpen
    {
        get => _isExportDialogOpen;
        private set
        {
            if (SetProperty(ref _isExportDialogOpen, value))
            {
                RaiseExportDialogCommandAvailability();
            }
        }
    }

    public bool IsExportProcessing
    {
        get => _isExportProcessing;
        private set
        {
            if (SetProperty(ref _isExportProcessing, value))
            {
                OnPropertyChanged(nameof(CanUploadExportToTikTok));
                RaiseExportDialogCommandAvailability();
                RaisePublishCommandAvailability();
            }
        }
    }

    public bool IsExportProgressVisible
    {
        get => _isExportProgressVisible;
        private set => SetProperty(ref _isExportProgressVisible, value);
    }

    public bool IsExportProgressCompleted
    {
        get => _isExportProgressCompleted;
        private set
        {
            if (SetProperty(ref _isExportProgressCompleted, value))
            {
                OnPropertyChanged(nameof(HasExportOutput));
                OnPropertyChanged(nameof(HasSelectedExportOutput));
                RaiseExportDialogCommandAvailability();
                RaisePublishCommandAvailability();
            }
        }
    }

    public bool IsExportProgressFailed
    {
        get => _isExportProgressFailed;
        private set => SetProperty(ref _isExportProgressFailed, value);
    }

    public string ExportOutputPath
    {
        get => _exportOutputPath;
        set
        {
            // The path is trimmed before the comparison, with null stored as empty, so adding
            // surrounding whitespace does not count as a change or re-raise availability.
            var normalized = value?.Trim() ?? string.Empty;
            if (SetProperty(ref _exportOutputPath, normalized))
            {
                OnPropertyChanged(nameof(HasSelectedExportOutput));
                OnPropertyChanged(nameof(HasExportOutput));
                RaiseExportDialogCommandAvailability();
            }
        }
    }
}
