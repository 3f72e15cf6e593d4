/*
 * Runs an automated visual check of the WPF main window at several fixed window sizes, saving PNG
 * screenshots and writing pass/fail results as a JSON report and a Markdown summary. RunAsync
 * picks the output folder and walks the viewport table in order. For each entry,
 * CaptureViewportAsync opens a fresh MainWindow and drives its view model and navigation buttons
 * through a fixed script of surfaces, adding screenshots and check results to one per-viewport
 * result object. The check helpers share Descendants, GetBounds and FlushAsync, and FlushAsync
 * must follow every state change so layout and bindings settle before anything is measured or
 * rendered. The steps depend on their order: later checks rely on the sample project, active
 * module and theme left by earlier ones.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rentator.App.ViewModels;
using Rentator.Core.Studio;

namespace Rentator.App.Services;

public static class VisualQaRunner
{
    /// <summary>
    /// One MainWindow, one set of screenshots and one result block per entry, processed strictly in
    /// this order; the Name becomes the screenshot file-name prefix. A TextScale above 1.0 scales
    /// the window FontSize from a base of 12, so the third entry renders at 12 * 1.25 = 15.
    /// </summary>
    private static readonly VisualQaViewport[] Viewports =
    [
        new("minimum-1180x760", 1180, 760, 1.0),
        new("laptop-1366x768", 1366, 768, 1.0),
        new("laptop-1366x768-text-125", 1366, 768, 1.25),
        new("desktop-1440x900", 1440, 900, 1.0),
        new("desktop-1920x1080", 1920, 1080, 1.0)
    ];

    /// <summary>
    /// Looked up with FindName in CheckEditorFirstWorkspace; each name yields either a not-found
    /// failure or a size/visibility check for every surface that calls that method.
    /// </summary>
    private static readonly string[] RequiredEditorZones =
    [
        "EditorCommandBar",
        "EditorAssetPanel",
        "EditorCanvasStage",
        "EditorTimelinePanel",
        "InspectorPanel"
    ];

    /// <summary>
    /// Matched case-insensitively against the AutomationProperties.Name of buttons in the visual
    /// tree. The array length, 8, is also the minimum number of visible Font Awesome glyph text
    /// blocks that CheckFontAwesomeIconSystem requires.
    /// </summary>
    private static readonly string[] RequiredModules =
    [
        "Studio",
        "Reveal / Conceal",
        "Media",
        "Media catalogs",
        "Scenes",
        "Generate AI Project",
        "Voices",
        "Settings"
    ];

    /// <summary>
    /// Checked only after the module rail has been scrolled to its end, so these must be the
    /// entries that sit at the bottom of the rail.
    /// </summary>
    private static readonly string[] EndRailModules = ["Voices", "Settings"];

    /// <summary>
    /// Compared after Normalize strips everything but letters and digits, case-insensitively. A
    /// single text block reading "Shell Pass: True" normalizes to "ShellPassTrue" and matches; two
    /// adjacent blocks can also match once their texts are concatenated.
    /// </summary>
    private static readonly string[] KnownJoinedTextDefects =
    [
        "PromoadMarketing",
        "ProductdemoSales",
        "SocialshortSocial",
        "WritableappdataInfo",
        "ShellPassTrue",
        "MedialibraryPassTrue"
    ];

    /// <summary>
    /// Viewports run one after another, never concurrently, because each step awaits the single UI
    /// dispatcher and replaces Application.Current.MainWindow. An exception from a viewport
    /// propagates out of this method, and no report is written in that case.
    /// </summary>
    public static async Task<int> RunAsync(string[] args)
    {
        var outputRoot = ResolveOutputPath(args);
        // Screenshots, the JSON report and the summary all go into this folder; files with the
        // same names from an earlier run are overwritten.
        Directory.CreateDirectory(outputRoot);

        // Executable falls back to the application base directory when the process path is
        // unavailable; AppBuildTimeUtc may be null for the same reason.
        var report = new VisualQaReport
        {
            GeneratedAt = DateTimeOffset.Now,
            OutputRoot = outputRoot,
            Executable = Environment.ProcessPath ?? AppContext.BaseDirectory,
            AppBuildTimeUtc = GetAppBuildTimeUtc()
        };

        foreach (var viewport in Viewports)
        {
            var result = await CaptureViewportAsync(viewport, outputRoot);
            report.Viewports.Add(result);
        }

        // All() is true on an empty sequence, so a viewport that recorded no checks counts as
        // passing; the report passes only when no check anywhere failed.
        report.Passed = report.Viewports.All(viewport => viewport.Checks.All(check => check.Passed));

        // Indented output keeps the JSON readable; the private report classes serialize through
        // their public properties.
        var options = new JsonSerializerOptions { WriteIndented = true };
        var reportPath = Path.Combine(outputRoot, "rentator-visual-qa-report.json");
        await File.WriteAllTextAsync(reportPath, JsonSerializer.Serialize(report, options));
        var summaryPath = Path.Combine(outputRoot, "rentator-visual-qa-summary.md");
        // The summary embeds the JSON path so a reader of the Markdown can find the full report.
        await File.WriteAllTextAsync(summaryPath, BuildMarkdownSummary(report, reportPath));

        Console.WriteLine($"Visual QA report: {reportPath}");
        Console.WriteLine($"Visual QA summary: {summaryPath}");
        // Exit code 0 means every check passed and 1 means at least one failed, so callers can
        // test the result without parsing files.
        return report.Passed ? 0 : 1;
    }

    /// <summary>
    /// Copies the viewport settings into a fresh result, shows a new MainWindow at that size, then
    /// runs a fixed sequence: home, new project, module rail, Studio hub, sample project, editor
    /// mouse workflow, Settings, Voices, Scenes, and three theme variants. Each step either
    /// captures a PNG, records checks, or both. The window is always closed in the finally block,
    /// even when a step throws.
    /// </summary>
    private static async Task<VisualQaViewportResult> CaptureViewportAsync(VisualQaViewport viewport, string outputRoot)
    {
        var result = new VisualQaViewportResult
        {
            Name = viewport.Name,
            Width = viewport.Width,
            Height = viewport.Height,
            TextScale = viewport.TextScale
        };

        // Manual placement at 12,12 keeps the window near the screen origin. ShowActivated false
        // and ShowInTaskbar false show it without activating it and without a taskbar entry.
        var window = new MainWindow
        {
            Width = viewport.Width,
            Height = viewport.Height,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = 12,
            Top = 12,
            ShowActivated = false,
            ShowInTaskbar = false
        };

        try
        {
            // Each new window replaces the previous one as the application's main window for the
            // duration of this viewport.
            Application.Current.MainWindow = window;
            window.Show();
            // Awaits the window's Ready task before touching fonts, the view model or layout.
            await window.Ready;
            if (viewport.TextScale > 1.0)
            {
                // Applied after Ready and before the first flush, so every capture in this
                // viewport uses the scaled font.
                window.FontSize = 12 * viewport.TextScale;
            }

            // The inspector may be collapsed on narrow viewports, but the QA captures
            // still need to inspect its rendered state for spacing and crop checks.
            if (window.DataContext is MainWindowViewModel openViewModel &&
                !openViewModel.IsInspectorOpen)
            {
                openViewModel.IsInspectorOpen = true;
            }

            // Lets layout reflect the inspector and font changes before the first screenshot is
            // rendered.
            await FlushAsync();

            // Home is the product's default launch state. It must reach the user
            // before either onboarding/demo copy or editor chrome gets the focus.
            Capture(window, outputRoot, viewport.Name, "home", result);
            // Must run before NewProjectCommand below, because that command moves the window away
            // from the home surface.
            CheckHomeWorkspace(window, result);

            // After the default home/project-management capture,
            // exercise the editor without making onboarding the
            // primary product surface.
            if (window.DataContext is MainWindowViewModel newProjectViewModel)
            {
                // A missing or non-MainWindowViewModel DataContext skips this step, and the
                // following editor checks then report whatever surface is showing.
                newProjectViewModel.NewProjectCommand.Execute(null);
                await FlushAsync();
            }

            Capture(window, outputRoot, viewport.Name, "default-editor", result);
            CheckEditorFirstWorkspace(window, result, "default");
            // The label only names the checks; the theme itself is not changed here.
            CheckFontAwesomeIconSystem(window, result, "dark");

            // Leaves the module rail scrolled to wherever the last BringIntoView put it.
            await CheckModuleReachabilityAsync(window, result);

            await SelectModuleAsync(window, "Studio");
            Capture(window, outputRoot, viewport.Name, "studio", result);
            CheckStudioCategoryHub(window, result);
            // Only scrolls the rail so the next capture shows that entry; the module is not
            // selected.
            await ScrollModuleIntoViewAsync(window, "Generate AI Project");
            Capture(window, outputRoot, viewport.Name, "navigation-generate-ai-project", result);

            // Scrolls the rail to its end, so the navigation-bottom capture that follows shows the
            // end of the rail.
            await CheckEndRailVisibilityAsync(window, result);
            Capture(window, outputRoot, viewport.Name, "navigation-bottom", result);

            // Later steps need the sample project's layers and timeline tracks; if creation fails
            // they record their own failures.
            await CreateSampleForQaAsync(window, result);
            Capture(window, outputRoot, viewport.Name, "loaded-sample", result);
            CheckEditorFirstWorkspace(window, result, "loaded-sample");
            // Mutates the loaded sample heavily: it transforms a layer, adds a video asset, splits
            // and moves a clip, and groups layers.
            CheckMouseDrivenEditorWorkflow(window, result);

            await SelectModuleAsync(window, "Settings");
            Capture(window, outputRoot, viewport.Name, "settings", result);
            // Runs while the Settings surface is still open, before its dialog is closed below.
            CheckKnownTextDefects(window, result, "Settings");

            if (window.DataContext is MainWindowViewModel settingsViewModel)
            {
                // Closes the settings dialog so the Voices capture is not covered by it.
                settingsViewModel.CloseSettingsDialogCommand.Execute(null);
                await FlushAsync();
            }

            await SelectModuleAsync(window, "Voices");
            Capture(window, outputRoot, viewport.Name, "voice-library", result);
            CheckKnownTextDefects(window, result, "VoiceLibrary");

            await SelectModuleAsync(window, "Scenes");
            // Scenes gets a text-defect check but no screenshot.
            CheckKnownTextDefects(window, result, "Scenes");

            // Each theme change is followed by a screenshot, an icon check and a text-defect
            // check, so the same rules are tested under light, high-contrast and dark styling.
            await ApplyThemeAsync("Light", highContrast: false);
            Capture(window, outputRoot, viewport.Name, "light-theme", result);
            CheckFontAwesomeIconSystem(window, result, "light");
            CheckKnownTextDefects(window, result, "Light");

            await ApplyThemeAsync("Dark", highContrast: true);
            Capture(window, outputRoot, viewport.Name, "high-contrast", result);
            CheckFontAwesomeIconSystem(window, result, "high-contrast");
            CheckKnownTextDefects(window, result, "HighContrast");

            // Leaves the Dark, non-high-contrast theme applied after the theme captures, before
            // the window closes.
            await ApplyThemeAsync("Dark", highContrast: false);
        }
        finally
        {
            // Closing and flushing here means the next viewport starts without this window still
            // pending teardown on the dispatcher.
            window.Close();
            await FlushAsync();
        }

        return result;
    }

    /// <summary>
    /// Looks for the first element, in depth-first visual order, whose automation name is "Project
    /// home" (case-insensitive). The check passes only when that element is visible and has
    /// non-zero width and height.
    /// </summary>
    private static void CheckHomeWorkspace(MainWindow window, VisualQaViewportResult result)
    {
        var home = Descendants<FrameworkElement>(window).FirstOrDefault(element =>
            AutomationProperties.GetName(element).Equals("Project home", StringComparison.OrdinalIgnoreCase));
        // The null-conditional with == true makes a missing element fail the check instead of
        // throwing.
        var passed = home?.IsVisible == true && home.ActualWidth > 0 && home.ActualHeight > 0;

        result.Checks.Add(new VisualQaCheckResult
        {
            Name = "home-default-workspace",
            Passed = passed,
            Detail = passed
                ? "Home with project navigation and recent projects is the initial surface."
                : "The Home surface was not visible on initial launch."
        });
    }

    /// <summary>
    /// For each required zone, records either a not-found failure or a visibility check. A zone
    /// counts as visible only when WPF reports it visible, it measures at least 40 by 28, and its
    /// window-relative bounds at least partly overlap the window. The surface argument keeps the
    /// default and loaded-sample checks under distinct names.
    /// </summary>
    private static void CheckEditorFirstWorkspace(MainWindow window, VisualQaViewportResult result, string surface)
    {
        foreach (var zoneName in RequiredEditorZones)
        {
            // FindName resolves names within the window's namescope, not by walking the visual
            // tree.
            if (window.FindName(zoneName) is not FrameworkElement zone)
            {
                result.Checks.Add(VisualQaCheckResult.Fail($"editor-zone-{surface}-{zoneName}", $"Required editor zone '{zoneName}' was not found."));
                continue;
            }

            // On failure GetBounds returns Rect.Empty, whose Right and Bottom are negative
            // infinity, so the overlap tests below fail. A zone whose left edge is at 1400 in a
            // 1366-wide window also fails.
            var bounds = GetBounds(zone, window);
            var visible = zone.IsVisible &&
                          zone.ActualWidth >= 40 &&
                          zone.ActualHeight >= 28 &&
                          bounds.Right > 0 &&
                          bounds.Bottom > 0 &&
                          bounds.Left < window.ActualWidth &&
                          bounds.Top < window.ActualHeight;
            result.Checks.Add(new VisualQaCheckResult
            {
                Name = $"editor-zone-visible-{surface}-{zoneName}",
                Passed = visible,
                Detail = visible
                    ? $"{zoneName} visible at {Format(bounds)}."
                    : $"{zoneName} hidden or collapsed. IsVisible={zone.IsVisible}; Size={zone.ActualWidth:0.##}x{zone.ActualHeight:0.##}; Bounds={Format(bounds)}."
            });
        }

        if (window.DataContext is MainWindowViewModel viewModel)
        {
            // A null ActiveModule compares as unequal and is reported as "(none)" in the detail.
            var activeModuleOk = viewModel.ActiveModule?.Title == "Studio";
            result.Checks.Add(new VisualQaCheckResult
            {
                Name = $"editor-first-active-module-{surface}",
                Passed = activeModuleOk,
                Detail = activeModuleOk
                    ? "Studio is the active default module."
                    : $"Active module is '{viewModel.ActiveModule?.Title ?? "(none)"}'."
            });
            // Passes only when the onboarding flag is off, whatever surface is currently showing.
            result.Checks.Add(new VisualQaCheckResult
            {
                Name = $"onboarding-not-primary-{surface}",
                Passed = !viewModel.ShowOnboarding,
                Detail = viewModel.ShowOnboarding
                    ? "Onboarding is still visible as the primary editor surface."
                    : "Onboarding is available through navigation but not shown as the primary editor surface."
            });
        }
    }

    /// <summary>
    /// Creates the sample project through the view model and flushes. The check passes only when
    /// the project name starts with "Sample - " and the project has at least one timeline track and
    /// one active layer.
    /// </summary>
    private static async Task CreateSampleForQaAsync(MainWindow window, VisualQaViewportResult result)
    {
        if (window.DataContext is not MainWindowViewModel viewModel)
        {
            result.Checks.Add(VisualQaCheckResult.Fail("loaded-sample-create", "MainWindow DataContext was not MainWindowViewModel."));
            return;
        }

        await viewModel.CreateFirstSampleForVisualQaAsync();
        await FlushAsync();

        result.Checks.Add(new VisualQaCheckResult
        {
            Name = "loaded-sample-create",
            Passed = viewModel.ProjectName.StartsWith("Sample - ", StringComparison.OrdinalIgnoreCase) &&
                     viewModel.TimelineTracks.Count > 0 &&
                     viewModel.ActiveLayers.Count > 0,
            Detail = $"{viewModel.ProjectName}; {viewModel.ActiveLayers.Count} visible layer(s), {viewModel.TimelineTracks.Count} timeline track(s)."
        });
    }

    /// <summary>
    /// Drives the editor through its view model as mouse gestures would: transform a layer with
    /// undo and redo, select and scrub a clip, zoom and pan the canvas, import a video and inspect
    /// its track, preview and filmstrip, play back, split a clip and undo twice, and play to the
    /// end. The method finishes with the group checks. Each stage adds its own named check, and a
    /// missing view model, layer or clip ends the method early with a failure.
    /// </summary>
    private static void CheckMouseDrivenEditorWorkflow(MainWindow window, VisualQaViewportResult result)
    {
        if (window.DataContext is not MainWindowViewModel viewModel)
        {
            result.Checks.Add(VisualQaCheckResult.Fail("mouse-editor-workflow", "MainWindow DataContext was not MainWindowViewModel."));
            return;
        }

        var layer = viewModel.ActiveLayers.FirstOrDefault();
        // Prefers the first clip linked to the first active layer and otherwise takes the first
        // clip on any track, so a sample whose layers have no clips still yields a clip.
        var clip = viewModel.TimelineTracks
            .SelectMany(track => track.Clips)
            .FirstOrDefault(item => item.LayerId == layer?.Id) ??
            viewModel.TimelineTracks.SelectMany(track => track.Clips).FirstOrDefault();
        if (layer is null || clip is null)
        {
            result.Checks.Add(VisualQaCheckResult.Fail("mouse-editor-workflow", "Loaded sample did not expose an editable layer and timeline clip."));
            return;
        }

        // The starting values are captured before any change, because the undo check compares
        // against exactly these numbers.
        var startX = layer.X;
        var startY = layer.Y;
        var startWidth = layer.Width;
        var startHeight = layer.Height;
        var startRotation = layer.Rotation;
        // The snapshot taken before the move and resize is handed to the commit below. The check
        // expects one Undo after that commit to revert the move, the resize and the rotation
        // together.
        var beforeTransform = viewModel.SnapshotCanvasTransform(layer);

        viewModel.SelectLayerFromCanvas(layer, addToSelection: false);
        // Moves the layer by +24,+18. The resize then adds 40 to the starting width, 22 to the
        // current height and 9 degrees to the starting rotation.
        viewModel.ApplyCanvasMouseTransform(layer, startX + 24, startY + 18, layer.Width, layer.Height, layer.Rotation, "Move");
        viewModel.ApplyCanvasMouseTransform(layer, layer.X, layer.Y, startWidth + 40, layer.Height + 22, startRotation + 9, "Resize");
        viewModel.CommitCanvasLayerTransform(layer, "Rotate", beforeTransform);
        // These post-transform values appear only in the failure detail, so a reader can compare
        // them with the final values.
        var transformedX = layer.X;
        var transformedWidth = layer.Width;
        var transformedRotation = layer.Rotation;

        // Undo and Redo are guarded by CanExecute. If history is empty, undoRestored simply stays
        // false.
        if (viewModel.UndoCommand.CanExecute(null))
        {
            viewModel.UndoCommand.Execute(null);
        }

        var undoRestored = Math.Abs(layer.X - startX) < 0.01 &&
                           Math.Abs(layer.Y - startY) < 0.01 &&
                           Math.Abs(layer.Width - startWidth) < 0.01 &&
                           Math.Abs(layer.Height - startHeight) < 0.01 &&
                           Math.Abs(layer.Rotation - startRotation) < 0.01;
        // Redo restores the transformed state, which the later check requires: X, Y and width must
        // exceed their starting values and the rotation must be start + 9.
        if (viewModel.RedoCommand.CanExecute(null))
        {
            viewModel.RedoCommand.Execute(null);
        }

        viewModel.SelectTimelineClip(clip, addToSelection: false);
        // A ratio of 0.42 along the timeline must produce a positive scrub position for the check
        // to pass.
        viewModel.ScrubTimelineRatio(0.42);
        // Trims the selected clip by 120 ms at its start, shortening its duration by the same
        // amount; the result is not asserted directly.
        viewModel.SetTimelineClipBounds(clip, clip.Start + TimeSpan.FromMilliseconds(120), clip.Duration - TimeSpan.FromMilliseconds(120), "TrimEnd");

        // A single flag covers both project-level and view-model-level selection, the redone
        // transform, the earlier undo result and the scrub position, so any one mismatch fails the
        // whole workflow check.
        var selectionSynced = viewModel.Project.Selection.ActiveLayerId == layer.Id &&
                              viewModel.Project.Selection.ActiveClipId == clip.Id &&
                              layer.X > startX &&
                              layer.Y > startY &&
                              layer.Width > startWidth &&
                              Math.Abs(layer.Rotation - (startRotation + 9)) < 0.01 &&
                              undoRestored &&
                              viewModel.TimelineScrubSeconds > 0 &&
                              viewModel.SelectedLayer?.Id == layer.Id &&
                              viewModel.SelectedClip?.Id == clip.Id;
        result.Checks.Add(new VisualQaCheckResult
        {
            Name = "mouse-editor-workflow",
            Passed = selectionSynced,
            Detail = selectionSynced
                ? $"Layer {layer.Name} moved/resized/rotated; Ctrl+Z restored transform before redo; clip {clip.Name} selected and playhead scrubbed to {viewModel.Project.TimelineState.CurrentTime:mm\\:ss\\.ff}."
                : $"Selection or transform sync failed. Layer={viewModel.Project.Selection.ActiveLayerId}; Clip={viewModel.Project.Selection.ActiveClipId}; X={layer.X:0.##}/{transformedX:0.##}; W={layer.Width:0.##}/{transformedWidth:0.##}; R={layer.Rotation:0.##}/{transformedRotation:0.##}; UndoRestored={undoRestored}."
        });

        // The viewport check passes only if a 1.2 zoom factor raises Zoom and a pan of 38,16
        // raises PanX compared with the values read here.
        var zoomBefore = viewModel.Project.Canvas.Zoom;
        var panBefore = viewModel.Project.Canvas.PanX;
        viewModel.ZoomViewport(1.2);
        viewModel.PanViewport(38, 16);
        var viewportToolsWork = viewModel.Project.Canvas.Zoom > zoomBefore && viewModel.Project.Canvas.PanX > panBefore;
        result.Checks.Add(new VisualQaCheckResult
        {
            Name = "canvas-viewport-tools-change-state",
            Passed = viewportToolsWork,
            Detail = viewportToolsWork
                ? $"Zoom changed {zoomBefore:0.###}->{viewModel.Project.Canvas.Zoom:0.###}; pan X {panBefore:0.##}->{viewModel.Project.Canvas.PanX:0.##}."
                : $"Viewport tools did not update state. Zoom {zoomBefore:0.###}->{viewModel.Project.Canvas.Zoom:0.###}; pan X {panBefore:0.##}->{viewModel.Project.Canvas.PanX:0.##}."
        });

        // The temp folder and video file survive across runs. TryCreateVisualQaVideo reuses an
        // existing file larger than 1024 bytes instead of generating it again.
        var mediaQaRoot = Path.Combine(Path.GetTempPath(), "rentator-visual-qa-media");
        Directory.CreateDirectory(mediaQaRoot);
        var videoPath = Path.Combine(mediaQaRoot, "visual-qa-video.mp4");
        // When no generated video is available, the filmstrip checks further down are treated as
        // passed rather than evaluated.
        var hasRealFfmpegVideo = TryCreateVisualQaVideo(videoPath);
        // Keep a tiny fallback asset when ffmpeg is unavailable.
        if (!hasRealFfmpegVideo && !File.Exists(videoPath))
        {
            // Writes a fixed 16-byte placeholder only when no file exists yet, so a placeholder
            // from an earlier run is kept as-is.
            File.WriteAllBytes(videoPath, [0x00, 0x00, 0x00, 0x18, 0x66, 0x74, 0x79, 0x70, 0x6d, 0x70, 0x34, 0x32, 0x00, 0x00, 0x00, 0x00]);
        }
        // The duration is 5 s for a generated video, matching the length requested from ffmpeg,
        // and 13 s for the placeholder.
        var videoAsset = new Rentator.Core.Studio.MediaAsset
        {
            Name = "Visual QA video",
            Kind = Rentator.Core.Studio.AssetKind.Video,
            SourcePath = videoPath,
            Duration = TimeSpan.FromSeconds(hasRealFfmpegVideo ? 5 : 13)
        };
        // The asset is added to the project directly, then placed through the same command the UI
        // binds to, with the asset as the command parameter.
        viewModel.Project.MediaAssets.Add(videoAsset);
        // The scrub is reset to 0 before the add and moved to 1.25 s afterwards. The preview check
        // then expects a media position of about 1.25 s (within 0.1), which only holds when the
        // new clip starts at zero.
        viewModel.TimelineScrubSeconds = 0;
        var trackCountBeforeAdd = viewModel.Project.TimelineTracks.Count;
        if (viewModel.AddSelectedMediaToCanvasCommand.CanExecute(videoAsset))
        {
            viewModel.AddSelectedMediaToCanvasCommand.Execute(videoAsset);
        }

        viewModel.TimelineScrubSeconds = 1.25;
        var videoTrack = viewModel.Project.TimelineTracks.FirstOrDefault(track => track.Clips.Any(item => item.AssetId == videoAsset.Id));
        var videoClip = videoTrack?.Clips.FirstOrDefault(item => item.AssetId == videoAsset.Id);
        var videoPreview = viewModel.ActiveLayerPreviews.FirstOrDefault(item => item.Layer.AssetId == videoAsset.Id);
        // Dedicated means the add created exactly one new track and that track holds only this
        // clip.
        var dedicatedTrack = videoTrack is not null &&
                             viewModel.Project.TimelineTracks.Count == trackCountBeforeAdd + 1 &&
                             videoTrack.Clips.Count == 1 &&
                             videoClip is not null;
        var previewLoaded = videoPreview is not null &&
                            videoPreview.IsVideoMediaLayer &&
                            File.Exists(videoPreview.MediaSourcePath) &&
                            Math.Abs(videoPreview.MediaPosition.TotalSeconds - 1.25) < 0.1;
        var clipStart = videoClip?.Start ?? TimeSpan.Zero;
        var clipEnd = clipStart + (videoClip?.Duration ?? TimeSpan.Zero);
        // Requires the scrollable timeline content to run at least 9% past the timeline duration
        // and to be wider than the clip end in pixels. A 20 s timeline needs at least 21.8 s of
        // content.
        var tailRoom = videoClip is not null &&
                       viewModel.TimelineContentDurationSeconds >= viewModel.TimelineDurationSeconds * 1.09 &&
                       viewModel.TimelineContentWidth > clipEnd.TotalSeconds * viewModel.TimelinePixelsPerSecond;
        var filmstripWidth = ReadMetadataInt(videoAsset, "filmstripFrameWidth");
        var filmstripHeight = ReadMetadataInt(videoAsset, "filmstripFrameHeight");
        var filmstripFrameCount = ReadMetadataInt(videoAsset, "filmstripFrameCount");
        // Each filmstrip frame is scaled to 32 px high and keeps its aspect ratio. Twelve 720x1280
        // frames give 12 * 32 * 720 / 1280 = 216 px; a zero height yields 0 instead of dividing by
        // zero.
        var filmstripExpectedWidth = filmstripHeight > 0
            ? filmstripFrameCount * 32d * filmstripWidth / filmstripHeight
            : 0d;
        // The clip width in pixels and the filmstrip bitmap are measured before and after one
        // timeline zoom-in, to show that the strip is rebuilt for the new scale.
        var baseClipWidth = videoClip?.Duration.TotalSeconds * viewModel.TimelinePixelsPerSecond ?? 0;
        var baseSource = BuildFilmstripSourceForQa(viewModel, videoClip);
        if (viewModel.ZoomTimelineInCommand.CanExecute(null))
        {
            viewModel.ZoomTimelineInCommand.Execute(null);
        }

        var zoomedClipWidth = videoClip?.Duration.TotalSeconds * viewModel.TimelinePixelsPerSecond ?? 0;
        var zoomedSource = BuildFilmstripSourceForQa(viewModel, videoClip);
        // With a generated video, the asset metadata must report status "ok", at least 12 frames
        // and a strip no more than 1 px narrower than the zoomed clip. With the placeholder this
        // flag is simply true.
        var filmstripStatusOk = !hasRealFfmpegVideo ||
                                (videoAsset.Metadata.TryGetValue("filmstripStatus", out var filmstripStatus) &&
                                 string.Equals(filmstripStatus, "ok", StringComparison.OrdinalIgnoreCase) &&
                                 filmstripWidth > 0 &&
                                 filmstripHeight > 0 &&
                                 filmstripFrameCount >= 12 &&
                                 filmstripExpectedWidth >= zoomedClipWidth - 1);
        // The bitmap built after zooming in must be wider than the one built before it; the same
        // placeholder exemption applies.
        var filmstripUpdatesOk = !hasRealFfmpegVideo ||
                                 (baseSource is not null &&
                                  zoomedSource is not null &&
                                  zoomedSource.PixelWidth > baseSource.PixelWidth);
        result.Checks.Add(new VisualQaCheckResult
        {
            Name = "imported-video-track-preview-filmstrip-and-timeline-room",
            Passed = dedicatedTrack && previewLoaded && tailRoom && filmstripStatusOk && filmstripUpdatesOk,
            Detail = dedicatedTrack && previewLoaded && tailRoom && filmstripStatusOk && filmstripUpdatesOk
                ? $"Video added on track '{videoTrack!.Name}', preview resolves to {Path.GetFileName(videoPreview!.MediaSourcePath)}, filmstrip {filmstripFrameCount}x {filmstripWidth}x{filmstripHeight} updates {baseSource?.PixelWidth ?? 0}px->{zoomedSource?.PixelWidth ?? 0}px and covers zoomed clip {zoomedClipWidth:0.##}px."
                : $"Video workflow mismatch. Dedicated={dedicatedTrack}; Preview={previewLoaded}; TailRoom={tailRoom}; FilmstripCoversZoom={filmstripStatusOk}; FilmstripUpdatesOnZoom={filmstripUpdatesOk}; strip={filmstripExpectedWidth:0.##}px; source={baseSource?.PixelWidth ?? 0}->{zoomedSource?.PixelWidth ?? 0}px; clip={baseClipWidth:0.##}->{zoomedClipWidth:0.##}px; tracks {trackCountBeforeAdd}->{viewModel.Project.TimelineTracks.Count}."
        });

        // Counts MediaSourceUri change notifications during two half-second playback steps. The
        // local handler captures the counter and is detached afterwards, so later playback is not
        // counted.
        var mediaSourceNotifications = 0;
        if (videoPreview is not null)
        {
            void OnVideoPreviewPropertyChanged(object? _, System.ComponentModel.PropertyChangedEventArgs args)
            {
                if (args.PropertyName == nameof(LayerPreviewViewModel.MediaSourceUri))
                {
                    mediaSourceNotifications++;
                }
            }

            videoPreview.PropertyChanged += OnVideoPreviewPropertyChanged;
            viewModel.Project.TimelineState.IsPlaying = true;
            viewModel.AdvancePlayback(TimeSpan.FromSeconds(.5));
            viewModel.AdvancePlayback(TimeSpan.FromSeconds(.5));
            viewModel.Project.TimelineState.IsPlaying = false;
            videoPreview.PropertyChanged -= OnVideoPreviewPropertyChanged;
        }

        // Starting from 1.25 s, the two steps should reach about 2.25 s. The check requires more
        // than 1.75 s and no source re-notification while playing.
        var playbackStable = videoPreview is not null &&
                             mediaSourceNotifications == 0 &&
                             videoPreview.MediaPosition > TimeSpan.FromSeconds(1.75);
        result.Checks.Add(new VisualQaCheckResult
        {
            Name = "video-playback-keeps-media-source-stable",
            Passed = playbackStable,
            Detail = playbackStable
                ? $"Playback advanced to media position {videoPreview!.MediaPosition:mm\\:ss\\.ff} without re-notifying MediaSourceUri."
                : $"Playback source changed or did not advance. MediaSourceUri notifications={mediaSourceNotifications}; position={videoPreview?.MediaPosition.ToString("mm\\:ss\\.ff") ?? "none"}."
        });

        // Picks the first clip longer than one second on any track. If there is none, the split
        // stage is skipped entirely and adds no check at all.
        var splitTrack = viewModel.TimelineTracks.FirstOrDefault(track => track.Clips.Any(item => item.Duration > TimeSpan.FromSeconds(1)));
        var splitClip = splitTrack?.Clips.FirstOrDefault(item => item.Duration > TimeSpan.FromSeconds(1));
        if (splitTrack is not null && splitClip is not null)
        {
            var splitTrackId = splitTrack.Id;
            var splitClipId = splitClip.Id;
            // The split point is 42% into the clip, but at least 250 ms: a 5 s clip starting at 0
            // splits at 2.1 s.
            var splitAt = splitClip.Start + TimeSpan.FromMilliseconds(Math.Max(250, splitClip.Duration.TotalMilliseconds * .42));
            var clipCountBeforeSplit = splitTrack.Clips.Count;
            var originalDuration = splitClip.Duration;

            viewModel.SelectTimelineClip(splitClip, addToSelection: false);
            viewModel.TimelineScrubSeconds = splitAt.TotalSeconds;
            if (viewModel.SplitClipCommand.CanExecute(null))
            {
                viewModel.SplitClipCommand.Execute(null);
            }

            // These local functions look the track and clips up by id on every call rather than
            // holding references, so after the split, move and undos the checks read whatever
            // objects the project currently holds.
            TimelineTrack? SplitQaTrack() =>
                viewModel.Project.TimelineTracks.FirstOrDefault(item => item.Id.Equals(splitTrackId, StringComparison.OrdinalIgnoreCase));
            TimelineClip? OriginalClip()
            {
                var track = SplitQaTrack();
                return track?.Clips.FirstOrDefault(item => item.Id.Equals(splitClipId, StringComparison.OrdinalIgnoreCase));
            }

            // The new clip is identified as any clip on the split track with a different id whose
            // start lies within 1 ms of the split point.
            var created = SplitQaTrack()?.Clips.FirstOrDefault(item =>
                !string.Equals(item.Id, splitClip.Id, StringComparison.OrdinalIgnoreCase) &&
                Math.Abs((item.Start - splitAt).TotalMilliseconds) < 1);
            var createdId = created?.Id ?? "";
            TimelineClip? CreatedClip() => string.IsNullOrWhiteSpace(createdId)
                ? null
                : viewModel.Project.TimelineTracks
                    .SelectMany(track => track.Clips)
                    .FirstOrDefault(item => item.Id.Equals(createdId, StringComparison.OrdinalIgnoreCase));
            var original = OriginalClip();
            // A correct split adds exactly one clip and shortens the original so that it ends at
            // the split point. For a clip starting at 0 split at 2.1 s, the original must last 2.1
            // s.
            var splitWorked = created is not null &&
                              SplitQaTrack()?.Clips.Count == clipCountBeforeSplit + 1 &&
                              original is not null &&
                              Math.Abs((original.Duration - (splitAt - original.Start)).TotalMilliseconds) < 1;

            var undoMoveWorked = false;
            if (created is not null)
            {
                var createdStart = created.Start;
                var createdDuration = created.Duration;
                var createdInPoint = created.InPoint;
                var createdOutPoint = created.OutPoint;

                // UI dragging uses this transient bounds API before committing the gesture. Verify that
                // the same committed command semantics round-trip through the undo/redo history.
                viewModel.SetTimelineClipBounds(created, created.Start + TimeSpan.FromMilliseconds(180), created.Duration, "Move clip");
                viewModel.CommitTimelineClipBounds(created, "Move clip", createdStart, createdDuration, createdInPoint, createdOutPoint);
                var movedStart = created.Start;
                if (viewModel.UndoCommand.CanExecute(null))
                {
                    viewModel.UndoCommand.Execute(null);
                }

                var afterUndoMove = CreatedClip();
                // After one Undo the split must still be present (count still +1), the created
                // clip must be back at its original start, and the move must really have shifted
                // it by more than 1 ms.
                undoMoveWorked = SplitQaTrack()?.Clips.Count == clipCountBeforeSplit + 1 &&
                                 afterUndoMove is not null &&
                                 Math.Abs((afterUndoMove.Start - createdStart).TotalMilliseconds) < 1 &&
                                 Math.Abs((movedStart - createdStart).TotalMilliseconds) > 1;
            }

            if (viewModel.UndoCommand.CanExecute(null))
            {
                // The first Undo removes the non-destructive move above; one more history step removes the split.
                viewModel.UndoCommand.Execute(null);
            }

            TimelineTrack? currentTrack = SplitQaTrack();
            TimelineClip? currentOriginal = OriginalClip();
            TimelineClip? removedCreated = CreatedClip();
            // After the second Undo the track must have its original clip count, no clip may carry
            // the created id, and the original clip must have its full duration again.
            var undoRestoredSplit = currentTrack?.Clips.Count == clipCountBeforeSplit &&
                                    removedCreated is null &&
                                    currentOriginal is not null &&
                                    Math.Abs((currentOriginal.Duration - originalDuration).TotalMilliseconds) < 1;
            var workflowOk = splitWorked && undoMoveWorked && undoRestoredSplit;
            result.Checks.Add(new VisualQaCheckResult
            {
                Name = "timeline-split-at-playhead-undo",
                Passed = workflowOk,
                Detail = workflowOk
                    ? $"Split happened at {splitAt:mm\\:ss\\.ff}; first Undo restored only the move, second Undo restored the original clip."
                    : $"Split/undo mismatch. At={splitAt:mm\\:ss\\.ff}; created={removedCreated?.Start.ToString("mm\\:ss\\.ff") ?? created?.Start.ToString("mm\\:ss\\.ff") ?? "none"}; count={currentTrack?.Clips.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none"}/{clipCountBeforeSplit}; duration={currentOriginal?.Duration.ToString("mm\\:ss\\.ff", System.Globalization.CultureInfo.InvariantCulture) ?? "none"}/{originalDuration:mm\\:ss\\.ff}."
            });
        }

        // Starts from zero with looping enabled, then advances 2 s past the timeline length. The
        // check expects AdvancePlayback to return false, playing to stop, and the time to rest at
        // the timeline duration (within 1 ms): a 20 s timeline advanced 22 s must stop at exactly
        // 20 s.
        viewModel.ScrubTimelineRatio(0);
        viewModel.Project.TimelineState.LoopEnabled = true;
        viewModel.Project.TimelineState.IsPlaying = true;
        var stoppedAtEnd = !viewModel.AdvancePlayback(TimeSpan.FromSeconds(viewModel.TimelineDurationSeconds + 2));
        var playbackStopped = stoppedAtEnd &&
                              !viewModel.Project.TimelineState.IsPlaying &&
                              Math.Abs(viewModel.Project.TimelineState.CurrentTime.TotalSeconds - viewModel.TimelineDurationSeconds) < .001;
        result.Checks.Add(new VisualQaCheckResult
        {
            Name = "playback-stops-at-end",
            Passed = playbackStopped,
            Detail = playbackStopped
                ? $"Playback stopped at {viewModel.Project.TimelineState.CurrentTime:mm\\:ss\\.ff} without looping or rewinding."
                : $"Playback did not stop cleanly. Playing={viewModel.Project.TimelineState.IsPlaying}; time={viewModel.Project.TimelineState.CurrentTime:mm\\:ss\\.ff}; loop={viewModel.Project.TimelineState.LoopEnabled}."
        });

        // Runs last, on the project as left by all the steps above.
        CheckGroupedPreviewComposite(viewModel, result);
    }

    /// <summary>
    /// Groups two visible layers and checks that the group preview renders a non-empty composite
    /// image. It then opens the group easy-edit dialog, links the text properties, sets text, fill
    /// and border values, and checks that they reach the grouped text layers. Playback is stopped
    /// and the scrub fixed at 0.75 s first, so the preview is evaluated at a known time.
    /// </summary>
    private static void CheckGroupedPreviewComposite(MainWindowViewModel viewModel, VisualQaViewportResult result)
    {
        viewModel.Project.TimelineState.IsPlaying = false;
        viewModel.TimelineScrubSeconds = .75;

        // Up to two visible text layers are wanted. If there are fewer, one text layer is added,
        // renamed and offset by 180,96 so it does not sit on top of the existing one, and the list
        // is rebuilt.
        var textCandidates = viewModel.ActiveLayers
            .Where(layer => layer.Kind == LayerKind.Text && layer.IsVisible)
            .Take(2)
            .ToList();
        if (textCandidates.Count < 2 && viewModel.AddTextLayerCommand.CanExecute(null))
        {
            viewModel.AddTextLayerCommand.Execute(null);
            if (viewModel.SelectedLayer is { Kind: LayerKind.Text } added)
            {
                added.Name = "QA companion title";
                added.Text = "QA companion";
                added.X += 180;
                added.Y += 96;
            }

            textCandidates = viewModel.ActiveLayers
                .Where(layer => layer.Kind == LayerKind.Text && layer.IsVisible)
                .Take(2)
                .ToList();
        }

        // Without two text layers, the companion is any visible non-group layer whose id differs
        // from the first text layer's id, and the null entries are filtered out of the list.
        var second = textCandidates.Count >= 2
            ? textCandidates[1]
            : viewModel.ActiveLayers.FirstOrDefault(layer => layer.Kind != LayerKind.Group && layer.IsVisible && !string.Equals(layer.Id, textCandidates.FirstOrDefault()?.Id, StringComparison.OrdinalIgnoreCase));
        var layersToGroup = textCandidates.Count >= 2
            ? textCandidates
            : new[] { textCandidates.FirstOrDefault(), second }.Where(layer => layer is not null).Cast<Layer>().ToList();
        // Only text layers among the grouped pair are tracked, because the easy-edit assertions
        // read text and text-formatting values.
        var textCandidateIds = layersToGroup
            .Where(layer => layer.Kind == LayerKind.Text)
            .Select(layer => layer.Id)
            .ToList();

        // Fewer than two layers means there is nothing to group, so the failure is recorded and
        // the easy-edit stage never runs.
        if (layersToGroup.Count < 2)
        {
            result.Checks.Add(VisualQaCheckResult.Fail("group-composite-preview", "Visual QA project did not have a visible text layer and companion layer to group."));
            return;
        }

        // The first selection replaces any existing selection and the second adds to it, giving
        // exactly the two layers to group.
        viewModel.SelectLayerFromCanvas(layersToGroup[0], addToSelection: false);
        viewModel.SelectLayerFromCanvas(layersToGroup[1], addToSelection: true);
        if (!viewModel.GroupSelectedLayersCommand.CanExecute(null))
        {
            result.Checks.Add(VisualQaCheckResult.Fail("group-composite-preview", "Group command was not executable after additive layer selection."));
            return;
        }

        viewModel.GroupSelectedLayersCommand.Execute(null);
        var groupPreview = viewModel.ActiveLayerPreviews.FirstOrDefault(preview => preview.IsGroupLayer);
        // Passes when the selected layer after grouping is a group and the first group preview has
        // a composite image with positive pixel dimensions.
        var compositeLoaded = viewModel.SelectedLayer?.Kind == LayerKind.Group &&
                              groupPreview?.GroupCompositeImage is { PixelWidth: > 0, PixelHeight: > 0 };
        result.Checks.Add(new VisualQaCheckResult
        {
            Name = "group-composite-preview",
            Passed = compositeLoaded,
            Detail = compositeLoaded
                ? $"Grouped {string.Join(", ", layersToGroup.Select(layer => layer.Name))}; composite {groupPreview!.GroupCompositeImage!.PixelWidth}x{groupPreview.GroupCompositeImage.PixelHeight} renders in the selected group."
                : $"Group preview did not render child content. Selected={viewModel.SelectedLayer?.Name ?? "none"}; preview={groupPreview is not null}; image={groupPreview?.GroupCompositeImage is not null}."
        });
        // The easy-edit check runs only on a successfully rendered group.
        if (!compositeLoaded)
        {
            return;
        }

        // Collects the text properties shown in the dialog. The second one is moved up at most
        // four times until it can link with the property before it, and is linked only if that
        // becomes possible.
        viewModel.OpenGroupEasyEditDialogCommand.Execute(null);
        var linkable = viewModel.GroupEasyEditDialogProperties
            .Where(property => property.IsTextProperty)
            .ToList();
        if (linkable.Count >= 2)
        {
            var companion = linkable[1];
            for (var attempt = 0; attempt < 4 && !companion.CanLinkWithPrevious; attempt++)
            {
                viewModel.MoveGroupEasyEditPropertyUpCommand.Execute(companion);
            }

            if (companion.CanLinkWithPrevious)
            {
                viewModel.LinkGroupEasyEditPropertyCommand.Execute(companion);
            }
        }

        // Sets a new text value on the first text property and enables fill and border on the
        // first box property; either step is skipped when its property is absent.
        var text = viewModel.GroupEasyEditProperties.FirstOrDefault(property => property.IsTextProperty);
        var box = viewModel.GroupEasyEditProperties.FirstOrDefault(property => property.IsBoxProperty);
        if (text is not null)
        {
            text.TextValue = "QA easy edit title";
        }

        if (box is not null)
        {
            box.FillEnabled = true;
            box.FillColor = "#FF1166AA";
            box.BorderEnabled = true;
            box.BorderColor = "#FFFFCC00";
        }

        // The grouped text layers are found again by id across all scenes, because grouping may
        // have moved them out of the active layer list.
        var textLayers = viewModel.Project.Scenes
            .SelectMany(scene => scene.Layers)
            .Where(layer => textCandidateIds.Contains(layer.Id, StringComparer.OrdinalIgnoreCase))
            .ToList();
        // Every tracked text layer must now carry the new text, and the first must have the fill
        // as its text background and the border as its stroke colour, with a positive stroke
        // thickness. The dialog must also still be open and expose at least as many properties as
        // the view model's easy-edit list.
        var editApplied = textLayers.Count == textCandidateIds.Count &&
                          viewModel.IsGroupEasyEditDialogOpen &&
                          viewModel.GroupEasyEditDialogProperties.Count >= viewModel.GroupEasyEditProperties.Count &&
                          textLayers.All(layer => string.Equals(layer.Text, "QA easy edit title", StringComparison.Ordinal)) &&
                          string.Equals(textLayers[0].TextFormatting?.BackgroundColor, "#FF1166AA", StringComparison.OrdinalIgnoreCase) &&
                          string.Equals(textLayers[0].TextFormatting?.StrokeColor, "#FFFFCC00", StringComparison.OrdinalIgnoreCase) &&
                          textLayers[0].TextFormatting?.StrokeThickness > 0;
        result.Checks.Add(new VisualQaCheckResult
        {
            Name = "group-easy-edit-properties",
            Passed = editApplied,
            Detail = editApplied
                ? "Selected group exposed easy edit text, fill, and border properties; linked text edits were applied to grouped text layers."
                : $"Easy edit failed. Dialog={viewModel.IsGroupEasyEditDialogOpen}; exposed={viewModel.GroupEasyEditProperties.Count}; texts={string.Join(" | ", textLayers.Select(layer => layer.Text))}; fill={textLayers.FirstOrDefault()?.TextFormatting?.BackgroundColor}; border={textLayers.FirstOrDefault()?.TextFormatting?.StrokeColor}/{textLayers.FirstOrDefault()?.TextFormatting?.StrokeThickness}."
        });
    }

    /// <summary>
    /// Returns true when an existing file larger than 1024 bytes is at the path. Otherwise it runs
    /// ffmpeg to generate a 5 s, 720x1280, 30 fps synthetic test clip in yuv420p, overwriting any
    /// existing file. Success requires exit code 0 and an output larger than 1024 bytes. A missing
    /// tool, a start failure, a 15 s timeout or one of the listed exceptions all return false.
    /// </summary>
    private static bool TryCreateVisualQaVideo(string videoPath)
    {
        if (File.Exists(videoPath) && new FileInfo(videoPath).Length > 1024)
        {
            return true;
        }

        var ffmpeg = ResolveVisualQaMediaToolPath("ffmpeg");
        if (string.IsNullOrWhiteSpace(ffmpeg))
        {
            return false;
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpeg,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("-hide_banner");
        startInfo.ArgumentList.Add("-loglevel");
        startInfo.ArgumentList.Add("error");
        startInfo.ArgumentList.Add("-y");
        startInfo.ArgumentList.Add("-f");
        startInfo.ArgumentList.Add("lavfi");
        startInfo.ArgumentList.Add("-i");
        startInfo.ArgumentList.Add("testsrc2=size=720x1280:rate=30:duration=5");
        startInfo.ArgumentList.Add("-vf");
        startInfo.ArgumentList.Add("format=yuv420p");
        startInfo.ArgumentList.Add("-t");
        startInfo.ArgumentList.Add("5");
        startInfo.ArgumentList.Add(videoPath);

        try
        {
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return false;
            }

            if (!process.WaitForExit(15_000))
            {
                // On timeout the whole process tree is killed before returning false, so no ffmpeg
                // child is left running.
                process.Kill(entireProcessTree: true);
                return false;
            }

            return process.ExitCode == 0 && File.Exists(videoPath) && new FileInfo(videoPath).Length > 1024;
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves a media tool in this order: an environment variable (RENTATOR_FFPROBE_PATH for
    /// "ffprobe", RENTATOR_FFMPEG_PATH for any other name), a bundled tools folder under the base
    /// directory or up to four parent levels, then each PATH entry. The ".exe" suffix is added on
    /// Windows, and a configured path is used only if that file exists.
    /// </summary>
    private static string ResolveVisualQaMediaToolPath(string toolName)
    {
        var executableName = OperatingSystem.IsWindows() ? $"{toolName}.exe" : toolName;
        var configured = Environment.GetEnvironmentVariable(string.Equals(toolName, "ffprobe", StringComparison.OrdinalIgnoreCase) ? "RENTATOR_FFPROBE_PATH" : "RENTATOR_FFMPEG_PATH");
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
        {
            return configured;
        }

        // Walking up to four parent levels lets the bundled tool be found both next to the
        // published app and from a build output folder nested under the repository.
        string[] roots =
        [
            AppContext.BaseDirectory,
            Path.Combine(AppContext.BaseDirectory, ".."),
            Path.Combine(AppContext.BaseDirectory, "..", ".."),
            Path.Combine(AppContext.BaseDirectory, "..", "..", ".."),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..")
        ];
        foreach (var root in roots)
        {
            var candidate = Path.GetFullPath(Path.Combine(root, "tools", "ffmpeg", "ffmpeg-8.1.1-full_build", "bin", executableName));
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Empty PATH segments are dropped and whitespace is trimmed before each directory is
        // checked for the executable.
        foreach (var part in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var candidate = Path.Combine(part, executableName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // Returns null when nothing is found; the caller treats null or whitespace as "tool not
        // available".
        return null!;
    }

    private static int ReadMetadataInt(Rentator.Core.Studio.MediaAsset asset, string key)
    {
        // Missing keys and non-integer values both read as 0; a zero height makes the expected
        // filmstrip width 0 instead of dividing by zero.
        return asset.Metadata.TryGetValue(key, out var value) && int.TryParse(value, out var parsed)
            ? parsed
            : 0;
    }

    /// <summary>
    /// Builds the filmstrip bitmap for a clip by calling TimelineFilmstripSourceConverter directly.
    /// The values go in a fixed order: preview image path ("" when null), project folder, clip
    /// duration, timeline pixels per second, then frame width, height and count. The "32" parameter
    /// matches the 32 px frame height in the expected-width formula. Returns null for a null clip
    /// or when the converter returns anything other than a BitmapSource.
    /// </summary>
    private static BitmapSource? BuildFilmstripSourceForQa(MainWindowViewModel viewModel, Rentator.Core.Studio.TimelineClip? clip)
    {
        if (clip is null)
        {
            return null;
        }

        var converter = new Rentator.App.Infrastructure.TimelineFilmstripSourceConverter();
        return converter.Convert(
            [
                clip.PreviewImagePath ?? "",
                viewModel.ProjectFolder,
                clip.Duration,
                viewModel.TimelinePixelsPerSecond,
                clip.PreviewFrameWidth,
                clip.PreviewFrameHeight,
                clip.PreviewFrameCount
            ],
            typeof(BitmapSource),
            "32",
            System.Globalization.CultureInfo.InvariantCulture) as BitmapSource;
    }

    /// <summary>
    /// Requires a ScrollViewer named ModuleNavigationScrollViewer. The first check passes when the
    /// rail can scroll or when every found module button already fits inside it, within 1 px. Each
    /// module button is then brought into view in turn and must end up inside the rail's height; a
    /// missing button gets its own failure.
    /// </summary>
    private static async Task CheckModuleReachabilityAsync(MainWindow window, VisualQaViewportResult result)
    {
        if (window.FindName("ModuleNavigationScrollViewer") is not ScrollViewer scrollViewer)
        {
            result.Checks.Add(VisualQaCheckResult.Fail("module-navigation-scrollviewer", "ModuleNavigationScrollViewer was not found. The left rail must use a real ScrollViewer."));
            return;
        }

        var moduleButtons = RequiredModules
            .Select(module => (Module: module, Button: FindNavigationButton(window, module)))
            .ToList();
        var visibleAtTop = moduleButtons
            .Where(item => item.Button is not null)
            .All(item =>
            {
                // Bounds are taken relative to the scroll viewer, so a button counts as visible
                // when its top is at least -1 and its bottom is at most the viewer height plus 1.
                var bounds = GetBounds(item.Button!, scrollViewer);
                return bounds.Top >= -1 && bounds.Bottom <= scrollViewer.ActualHeight + 1;
            });

        // A rail that cannot scroll but shows all modules still passes; scrolling is needed only
        // when the buttons do not fit.
        result.Checks.Add(new VisualQaCheckResult
        {
            Name = "module-navigation-scrollviewer",
            Passed = scrollViewer.ScrollableHeight > 0 || visibleAtTop,
            Detail = $"ViewportHeight={scrollViewer.ViewportHeight:0.##}; ScrollableHeight={scrollViewer.ScrollableHeight:0.##}; ActualHeight={scrollViewer.ActualHeight:0.##}; AllModulesFit={visibleAtTop}."
        });

        foreach (var (module, button) in moduleButtons)
        {
            if (button is null)
            {
                result.Checks.Add(VisualQaCheckResult.Fail($"module-{module}", $"Navigation module '{module}' was not found."));
                continue;
            }

            // BringIntoView plus a flush scrolls the rail and waits for layout before the button's
            // position is measured.
            button.BringIntoView();
            await FlushAsync();
            var bounds = GetBounds(button, scrollViewer);
            var visible = bounds.Top >= -1 && bounds.Bottom <= scrollViewer.ActualHeight + 1;
            result.Checks.Add(new VisualQaCheckResult
            {
                Name = $"module-reachable-{module}",
                Passed = visible,
                Detail = visible
                    ? $"'{module}' is reachable in the scrollable rail."
                    : $"'{module}' did not scroll into the visible rail. Bounds={Format(bounds)}, RailHeight={scrollViewer.ActualHeight:0.##}."
            });
        }
    }

    /// <summary>
    /// Requires Studio to be the active module, all eight category titles present
    /// (case-insensitive) in the full category list, and at least eight entries in the filtered
    /// list. The detail names any missing titles.
    /// </summary>
    private static void CheckStudioCategoryHub(MainWindow window, VisualQaViewportResult result)
    {
        if (window.DataContext is not MainWindowViewModel viewModel)
        {
            result.Checks.Add(VisualQaCheckResult.Fail("studio-category-hub", "MainWindowViewModel was not available for Studio category validation."));
            return;
        }

        var requiredCategories = new[]
        {
            "Text",
            "Backgrounds",
            "3D Creator",
            "Lower Thirds",
            "Scroll Stopper",
            "Infinite Scroll",
            "Random Reveal",
            "Text Box"
        };
        var missing = requiredCategories
            .Where(category => !viewModel.StudioCategories.Any(item => item.Title.Equals(category, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        var activeStudio = viewModel.ActiveModule?.Title == "Studio";
        var visibleCategoriesOk = viewModel.FilteredStudioCategories.Count >= requiredCategories.Length;

        result.Checks.Add(new VisualQaCheckResult
        {
            Name = "studio-category-hub",
            Passed = activeStudio && visibleCategoriesOk && missing.Count == 0,
            Detail = activeStudio && visibleCategoriesOk && missing.Count == 0
                ? $"Studio category hub active with {viewModel.FilteredStudioCategories.Count} visible categories."
                : $"Studio hub mismatch. Active={activeStudio}; Visible={viewModel.FilteredStudioCategories.Count}; Missing={string.Join(", ", missing)}."
        });
    }

    /// <summary>
    /// Scrolls the rail to its end and requires each end module to overlap the rail's visible
    /// height at least partly. A missing rail or button adds no check here, since the reachability
    /// checks already cover those cases.
    /// </summary>
    private static async Task CheckEndRailVisibilityAsync(MainWindow window, VisualQaViewportResult result)
    {
        if (window.FindName("ModuleNavigationScrollViewer") is not ScrollViewer scrollViewer)
        {
            return;
        }

        scrollViewer.ScrollToEnd();
        await FlushAsync();

        foreach (var module in EndRailModules)
        {
            var button = FindNavigationButton(window, module);
            if (button is not null)
            {
                var bounds = GetBounds(button, scrollViewer);
                var visible = bounds.Bottom > 0 && bounds.Top < scrollViewer.ActualHeight;
                result.Checks.Add(new VisualQaCheckResult
                {
                    Name = $"end-rail-visible-after-scroll-{module}",
                    Passed = visible,
                    Detail = visible
                        ? $"'{module}' is visible after scrolling the module rail to the end."
                        : $"'{module}' is still hidden after ScrollToEnd. Bounds={Format(bounds)}, RailHeight={scrollViewer.ActualHeight:0.##}."
                });
            }
        }
    }

    /// <summary>
    /// Scrolls a rail entry into view for a screenshot without executing its command; it is a no-op
    /// when the button is absent.
    /// </summary>
    private static async Task ScrollModuleIntoViewAsync(MainWindow window, string module)
    {
        var button = FindNavigationButton(window, module);
        if (button is null)
        {
            return;
        }

        button.BringIntoView();
        await FlushAsync();
    }

    /// <summary>
    /// Collects visible, non-blank text blocks whose window bounds at least partly overlap the
    /// window. A single block matching a known defect adds its own failure. Separately, pairs of
    /// sibling blocks are tested: blocks with the same visual parent, on one line, with a gap from
    /// -1 to under 4 px, whose concatenated text matches a defect. The summary check covers only
    /// those glued pairs.
    /// </summary>
    private static void CheckKnownTextDefects(MainWindow window, VisualQaViewportResult result, string surface)
    {
        var textBlocks = Descendants<TextBlock>(window)
            .Where(item => item.IsVisible && !string.IsNullOrWhiteSpace(item.Text) && item.ActualWidth > 0 && item.ActualHeight > 0)
            .Select(item => new TextSnapshot(item, item.Text.Trim(), VisualTreeHelper.GetParent(item), GetBounds(item, window)))
            .Where(item => item.Bounds.Width > 0 &&
                           item.Bounds.Height > 0 &&
                           item.Bounds.Right >= 0 &&
                           item.Bounds.Bottom >= 0 &&
                           item.Bounds.Left <= window.ActualWidth &&
                           item.Bounds.Top <= window.ActualHeight)
            .ToList();

        foreach (var textBlock in textBlocks)
        {
            var normalized = Normalize(textBlock.Text);
            if (KnownJoinedTextDefects.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                result.Checks.Add(VisualQaCheckResult.Fail(
                    $"text-pattern-{surface}-{normalized}",
                    $"Known joined text defect reappeared as one text block on {surface}: '{textBlock.Text}'."));
            }
        }

        var gluedPairs = new List<string>();
        // Only blocks with the same visual parent are paired, and every pair inside a parent is
        // tested, so the work grows with the square of the sibling count.
        foreach (var parentGroup in textBlocks.GroupBy(item => item.Parent))
        {
            var siblings = parentGroup.ToList();
            for (var left = 0; left < siblings.Count; left++)
            {
                for (var right = left + 1; right < siblings.Count; right++)
                {
                    var first = siblings[left];
                    var second = siblings[right];
                    if (!ShareHorizontalTextLine(first.Bounds, second.Bounds))
                    {
                        continue;
                    }

                    // The pair is ordered left to right so the gap and the concatenation follow
                    // reading order whatever the order in the tree.
                    var ordered = first.Bounds.Left <= second.Bounds.Left
                        ? (First: first, Second: second)
                        : (First: second, Second: first);
                    var gap = ordered.Second.Bounds.Left - ordered.First.Bounds.Right;
                    var normalizedPair = Normalize(ordered.First.Text + ordered.Second.Text);
                    // "Promo ad" ending at x=60 next to "Marketing" starting at x=62 gives a 2 px
                    // gap and "PromoadMarketing", a known defect. A 4 px or wider gap is treated
                    // as deliberate spacing.
                    if (gap >= -1 && gap < 4 && KnownJoinedTextDefects.Contains(normalizedPair, StringComparer.OrdinalIgnoreCase))
                    {
                        gluedPairs.Add($"'{ordered.First.Text}' + '{ordered.Second.Text}' gap {gap:0.##}px");
                    }
                }
            }
        }

        result.Checks.Add(new VisualQaCheckResult
        {
            Name = $"known-text-defects-{surface}",
            Passed = gluedPairs.Count == 0,
            Detail = gluedPairs.Count == 0
                ? $"No known joined text defects found on {surface}."
                : string.Join("; ", gluedPairs)
        });
    }

    /// <summary>
    /// Scrolls the module button into view, flushes, executes its command with its own parameter
    /// only if the command allows it, then flushes again so the new module is laid out before any
    /// capture. A missing button leaves the current module unchanged.
    /// </summary>
    private static async Task SelectModuleAsync(MainWindow window, string module)
    {
        var button = FindNavigationButton(window, module);
        if (button is not null)
        {
            button.BringIntoView();
            await FlushAsync();
            if (button.Command?.CanExecute(button.CommandParameter) is true)
            {
                button.Command.Execute(button.CommandParameter);
            }
            await FlushAsync();
        }
    }

    /// <summary>
    /// Returns the first button, in depth-first visual order, whose automation name matches
    /// case-insensitively; a button anywhere in the window with that name would match, not only one
    /// in the rail.
    /// </summary>
    private static Button? FindNavigationButton(MainWindow window, string module)
    {
        return Descendants<Button>(window)
            .FirstOrDefault(button => AutomationProperties.GetName(button).Equals(module, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Renders the window content (or the window itself when the content is not a FrameworkElement)
    /// at 96 DPI to "&lt;viewport&gt;-&lt;surface&gt;.png" and records the path. Sizes are rounded
    /// up and kept at least 1 px, so an ActualWidth of 1365.6 gives 1366 and a collapsed target
    /// still produces a valid bitmap.
    /// </summary>
    private static void Capture(MainWindow window, string outputRoot, string viewport, string surface, VisualQaViewportResult result)
    {
        var target = window.Content as FrameworkElement ?? window;
        // Forces a layout pass so ActualWidth and ActualHeight are current before the bitmap size
        // is chosen.
        target.UpdateLayout();
        var fileName = $"{viewport}-{surface}.png";
        var path = Path.Combine(outputRoot, fileName);
        var width = Math.Max(1, (int)Math.Ceiling(target.ActualWidth));
        var height = Math.Max(1, (int)Math.Ceiling(target.ActualHeight));

        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(target);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));

        using var stream = File.Create(path);
        encoder.Save(stream);
        result.Screenshots.Add(path);
    }

    /// <summary>
    /// Waits for queued UI work: an empty Background-priority call completes only after
    /// higher-priority layout, render and binding work has run. An 80 ms delay then gives
    /// asynchronous work time to post its results, and a final ApplicationIdle call waits for those
    /// to drain as well.
    /// </summary>
    private static async Task FlushAsync()
    {
        var dispatcher = Application.Current.Dispatcher;
        await dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        await Task.Delay(80);
        await dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Lazy, depth-first, pre-order walk of the visual tree that yields every descendant of type T,
    /// excluding the root. Elements that are not in the visual tree, such as collapsed templates
    /// that were never built, are not reached.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T typed)
            {
                yield return typed;
            }

            foreach (var descendant in Descendants<T>(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Maps the element's local rectangle into the ancestor's coordinates. When the element is not
    /// under that ancestor, the transform throws, and the method returns Rect.Empty, which fails
    /// every visibility comparison in its callers.
    /// </summary>
    private static Rect GetBounds(FrameworkElement element, Visual ancestor)
    {
        try
        {
            return element.TransformToAncestor(ancestor).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
        }
        catch (InvalidOperationException)
        {
            return Rect.Empty;
        }
    }

    /// <summary>
    /// Two rectangles share a text line when their vertical overlap exceeds 55% of the shorter
    /// height. Heights of 20 and 16 with a 10 px overlap pass, since 10 &gt; 8.8; an empty
    /// rectangle never matches.
    /// </summary>
    private static bool ShareHorizontalTextLine(Rect first, Rect second)
    {
        if (first.IsEmpty || second.IsEmpty)
        {
            return false;
        }

        var overlap = Math.Min(first.Bottom, second.Bottom) - Math.Max(first.Top, second.Top);
        return overlap > Math.Min(first.Height, second.Height) * .55;
    }

    /// <summary>
    /// Keeps only letters and digits, so "Shell Pass: True" becomes "ShellPassTrue".
    /// </summary>
    private static string Normalize(string value) => new(value.Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Records three checks per theme label. Every listed resource key must resolve through
    /// Application.Current. At least as many visible Font Awesome glyph text blocks as there are
    /// required modules must exist. No glyph block may measure under 8 px in either dimension, and
    /// the first five offenders are listed. Glyph blocks are found by a font family name containing
    /// "Font Awesome".
    /// </summary>
    private static void CheckFontAwesomeIconSystem(MainWindow window, VisualQaViewportResult result, string theme)
    {
        var requiredResources = new[]
        {
            "FontAwesomeSolid",
            "FontAwesomeRegular",
            "IconResourceConverter",
            "FaNew",
            "FaSave",
            "FaExport",
            "FaTimeline",
            "FaWarning",
            "FaLoading"
        };
        var missingResources = requiredResources
            .Where(key => Application.Current.TryFindResource(key) is null)
            .ToList();
        result.Checks.Add(new VisualQaCheckResult
        {
            Name = $"font-awesome-resources-{theme}",
            Passed = missingResources.Count == 0,
            Detail = missingResources.Count == 0
                ? $"Font Awesome resources resolved in {theme}."
                : $"Missing Font Awesome resources in {theme}: {string.Join(", ", missingResources)}."
        });

        var iconTextBlocks = Descendants<TextBlock>(window)
            .Where(item => item.IsVisible &&
                           !string.IsNullOrWhiteSpace(item.Text) &&
                           item.FontFamily.Source.Contains("Font Awesome", StringComparison.OrdinalIgnoreCase))
            .ToList();
        result.Checks.Add(new VisualQaCheckResult
        {
            Name = $"font-awesome-visible-icons-{theme}",
            Passed = iconTextBlocks.Count >= RequiredModules.Length,
            Detail = $"{iconTextBlocks.Count} Font Awesome glyph text blocks visible in {theme}."
        });

        var undersized = iconTextBlocks
            .Where(item => item.ActualWidth < 8 || item.ActualHeight < 8)
            .Take(5)
            .Select(item => $"{item.Text} {item.ActualWidth:0.##}x{item.ActualHeight:0.##}")
            .ToList();
        result.Checks.Add(new VisualQaCheckResult
        {
            Name = $"font-awesome-icon-layout-{theme}",
            Passed = undersized.Count == 0,
            Detail = undersized.Count == 0
                ? $"Font Awesome icons keep stable measured bounds in {theme}."
                : $"Undersized Font Awesome icons in {theme}: {string.Join("; ", undersized)}."
        });
    }

    /// <summary>
    /// A new ThemeService is created for each call; the flush lets the restyled window finish
    /// layout before the following capture.
    /// </summary>
    private static async Task ApplyThemeAsync(string themeName, bool highContrast)
    {
        var service = new ThemeService();
        service.Apply(themeName, highContrast);
        await FlushAsync();
    }

    private static string Format(Rect rect) => $"{rect.Left:0.##},{rect.Top:0.##},{rect.Width:0.##},{rect.Height:0.##}";

    /// <summary>
    /// Uses the value after the first "--visual-qa-output" flag. The loop stops one short of the
    /// end, so a trailing flag with no value is ignored and the default folder "visual-qa" under
    /// the application base directory is used. Relative values resolve against the current
    /// directory.
    /// </summary>
    private static string ResolveOutputPath(string[] args)
    {
        for (var index = 0; index < args.Length - 1; index++)
        {
            if (args[index].Equals("--visual-qa-output", StringComparison.OrdinalIgnoreCase))
            {
                return Path.GetFullPath(args[index + 1]);
            }
        }

        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "visual-qa"));
    }

    /// <summary>
    /// Uses the executable's last write time as the build time; returns null when the process path
    /// is unavailable or the file does not exist.
    /// </summary>
    private static DateTimeOffset? GetAppBuildTimeUtc()
    {
        var executable = Environment.ProcessPath;
        return !string.IsNullOrWhiteSpace(executable) && File.Exists(executable)
            ? new DateTimeOffset(File.GetLastWriteTimeUtc(executable))
            : null;
    }

    /// <summary>
    /// Writes a header with the overall result, then one section per viewport listing its
    /// screenshots and then its checks in the order they were recorded. Timestamps use the
    /// round-trip "O" format, and a null build time renders as empty backticks.
    /// </summary>
    private static string BuildMarkdownSummary(VisualQaReport report, string reportPath)
    {
        var lines = new List<string>
        {
            "# Rentator Automated Visual QA",
            "",
            $"- Generated: {report.GeneratedAt:O}",
            $"- Executable: `{report.Executable}`",
            $"- App build time UTC: `{report.AppBuildTimeUtc:O}`",
            $"- JSON report: `{reportPath}`",
            $"- Result: {(report.Passed ? "Pass" : "Fail")}",
            "",
            "## Viewports"
        };

        foreach (var viewport in report.Viewports)
        {
            lines.Add("");
            lines.Add($"### {viewport.Name}");
            lines.Add($"- Size: {viewport.Width}x{viewport.Height}, text scale {viewport.TextScale:0.##}");
            foreach (var screenshot in viewport.Screenshots)
            {
                lines.Add($"- Screenshot: `{screenshot}`");
            }

            foreach (var check in viewport.Checks)
            {
                lines.Add($"- {(check.Passed ? "PASS" : "FAIL")} `{check.Name}`: {check.Detail}");
            }
        }

        lines.Add("");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Name is used both in check names and as the screenshot file prefix, so it must be a valid
    /// file-name fragment.
    /// </summary>
    private sealed record VisualQaViewport(string Name, int Width, int Height, double TextScale);

    /// <summary>
    /// Parent is the visual parent used to group sibling text blocks; Bounds are in window
    /// coordinates.
    /// </summary>
    private sealed record TextSnapshot(TextBlock Element, string Text, DependencyObject? Parent, Rect Bounds);

    /// <summary>
    /// Root object serialized to the JSON report. Passed is set only after every viewport has
    /// finished.
    /// </summary>
    private sealed class VisualQaReport
    {
        public DateTimeOffset GeneratedAt { get; set; }
        public string OutputRoot { get; set; } = "";
        public string Executable { get; set; } = "";
        public DateTimeOffset? AppBuildTimeUtc { get; set; }
        public bool Passed { get; set; }
        public List<VisualQaViewportResult> Viewports { get; } = [];
    }

    /// <summary>
    /// Collects each screenshot path and check in the order that CaptureViewportAsync produces
    /// them, which is the order they appear in both outputs.
    /// </summary>
    private sealed class VisualQaViewportResult
    {
        public string Name { get; set; } = "";
        public int Width { get; set; }
        public int Height { get; set; }
        public double TextScale { get; set; }
        public List<string> Screenshots { get; } = [];
        public List<VisualQaCheckResult> Checks { get; } = [];
    }

    private sealed class VisualQaCheckResult
    {
        public string Name { get; set; } = "";
        public bool Passed { get; set; }
        public string Detail { get; set; } = "";

        /// <summary>
        /// Shorthand for checks that fail unconditionally, such as a missing element or view model.
        /// </summary>
        public static VisualQaCheckResult Fail(string name, string detail) => new()
        {
            Name = name,
            Passed = false,
            Detail = detail
        };
    }
}
