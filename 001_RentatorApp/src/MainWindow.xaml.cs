using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Rentator.App.ViewModels;
using Rentator.Core.Studio;

namespace Rentator.App;

/// <summary>
/// The main window: builds its own view model from <see cref="RentatorApplication.Services"/>,
/// initializes it when loaded (<see cref="Ready"/> completes after that and the first layout), and
/// turns canvas and timeline mouse input, the playback clock and voice previews into calls on the
/// view model's public API. Closing it disposes the view model.
/// </summary>
public partial class MainWindow : Window
{
    private const double RulerHeight = 24;
    private const double EdgeGrip = 8;

    private readonly TaskCompletionSource _ready = new();
    private readonly DispatcherTimer _playbackTimer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(1000.0 / 30) };
    private readonly Stopwatch _playbackClock = new();
    private readonly MediaPlayer _voicePreviewPlayer = new();
    private bool _timelineRenderPending;
    private double _inspectorWidth = 320;

    // Canvas drag: a layer move/resize, or a pan of the view.
    private Layer? _canvasLayer;
    private TransformSnapshot? _canvasOriginal;
    private string _canvasOperation = "";
    private Point _canvasDragStart;
    private bool _canvasPanning;

    // Timeline drag: the playhead, or a clip move/trim.
    private bool _scrubbing;
    private TimelineClip? _timelineClip;
    private Border? _timelineClipElement;
    private string _timelineOperation = "";
    private double _timelineDragStartX;
    private int _timelineOriginalTrack;
    private int _timelineTargetTrack;
    private TimeSpan _originalStart, _originalDuration, _originalInPoint, _originalOutPoint;

    public MainWindow()
    {
        InitializeComponent();
        ViewModel = RentatorApplication.Services.CreateMainWindowViewModel();
        DataContext = ViewModel;
        GenerateAiProjectButton.CommandParameter = new NavigationItemViewModel("Generate AI Project", "FaWandMagic", "Plan and generate a video project with AI");
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        ViewModel.TimelineTracks.CollectionChanged += (_, _) => ScheduleTimelineRender();
        _playbackTimer.Tick += OnPlaybackTick;
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    public MainWindowViewModel ViewModel { get; }

    /// <summary>Completes once the view model is initialized and the window has laid out.</summary>
    public Task Ready => _ready.Task;

    /// <summary>
    /// Saves the panel sizes (and the project autosave) through the view model. The sizes are the
    /// definitions' pixel lengths (the splitters keep them in pixels): while Home hides the editor its
    /// actual sizes are 0 (never laid out since launch) or those of its last layout.
    /// </summary>
    public Task SaveLayoutAsync() => ViewModel.SaveLayoutAsync(
        AssetColumn.Width.Value,
        ViewModel.IsInspectorOpen ? InspectorColumn.Width.Value : _inspectorWidth,
        TimelineRow.Height.Value);

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await ViewModel.InitializeAsync();
            var layout = ViewModel.Project.Settings.Layout;
            AssetColumn.Width = new GridLength(layout.LeftPanelWidth);
            TimelineRow.Height = new GridLength(layout.TimelineHeight);
            _inspectorWidth = layout.InspectorWidth;
            ApplyInspectorState();
            RenderTimeline();
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            _ready.TrySetResult();
        }
        catch (Exception ex)
        {
            _ready.TrySetException(ex);
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _playbackTimer.Stop();
        _voicePreviewPlayer.Close();
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        ViewModel.Dispose();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainWindowViewModel.IsTimelinePlaying) when ViewModel.IsTimelinePlaying && !_playbackTimer.IsEnabled:
                _playbackClock.Restart();
                _playbackTimer.Start();
                break;
            case nameof(MainWindowViewModel.VoicePreviewPlaybackRequest) when ViewModel.VoicePreviewPlaybackRequest is { } request:
                _voicePreviewPlayer.Open(new Uri(System.IO.Path.GetFullPath(request.AudioPath)));
                _voicePreviewPlayer.Play();
                break;
            case nameof(MainWindowViewModel.IsInspectorOpen):
                ApplyInspectorState();
                break;
            case nameof(MainWindowViewModel.ShowCanvasSafeZoneOverlay):
                // Raised with every change of the canvas's safe zones (presets, variants, their undo).
                SafeZoneItems.GetBindingExpression(ItemsControl.ItemsSourceProperty)?.UpdateTarget();
                break;
        }

        ScheduleTimelineRender();
    }

    private void OnPlaybackTick(object? sender, EventArgs e)
    {
        var elapsed = _playbackClock.Elapsed;
        _playbackClock.Restart();
        if (!ViewModel.AdvancePlayback(elapsed))
        {
            _playbackTimer.Stop();
        }
    }

    private void ApplyInspectorState()
    {
        if (ViewModel.IsInspectorOpen)
        {
            InspectorColumn.Width = new GridLength(_inspectorWidth);
            InspectorSplitterColumn.Width = new GridLength(4);
            InspectorPanel.Visibility = Visibility.Visible;
            InspectorSplitter.Visibility = Visibility.Visible;
        }
        else
        {
            if (InspectorColumn.Width.Value > 0)
            {
                _inspectorWidth = InspectorColumn.Width.Value;
            }

            InspectorColumn.Width = new GridLength(0);
            InspectorSplitterColumn.Width = new GridLength(0);
            InspectorPanel.Visibility = Visibility.Collapsed;
            InspectorSplitter.Visibility = Visibility.Collapsed;
        }
    }

    // ---- Canvas ----

    private void OnCanvasStageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The stage becomes visible (home → editor): the canvas is fitted to it once.
        if (e.PreviousSize.Width <= 0 && e.NewSize.Width > 0)
        {
            ViewModel.FitCanvasToViewport(e.NewSize.Width, e.NewSize.Height);
        }
    }

    private void OnCanvasMouseWheel(object sender, MouseWheelEventArgs e)
    {
        ViewModel.ZoomViewport(e.Delta > 0 ? 1.1 : 1 / 1.1);
        e.Handled = true;
    }

    private void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
    {
        // With the Hand tool a drag pans the view, over a layer too.
        var preview = ViewModel.ActiveViewportTool == "Hand" ? null : (e.OriginalSource as FrameworkElement)?.DataContext as LayerPreviewViewModel;
        var layer = preview?.Layer;
        if (preview is null || layer is null)
        {
            _canvasPanning = true;
            _canvasDragStart = e.GetPosition(EditorCanvasStage);
        }
        else
        {
            ViewModel.SelectLayerFromCanvas(layer, Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
            _canvasLayer = layer;
            _canvasOriginal = ViewModel.SnapshotCanvasTransform(layer);
            _canvasDragStart = e.GetPosition(LayerItems);
            // A press near the layer's bottom-right corner as drawn (scaled about its centre) resizes, or
            // scales a text layer's text; anywhere else moves.
            var grip = EdgeGrip / Math.Max(0.05, ViewModel.CanvasZoom);
            var nearCorner = _canvasDragStart.X >= preview.DisplayX + preview.Width * (1 + preview.DisplayScaleX) / 2 - grip
                && _canvasDragStart.Y >= preview.DisplayY + preview.Height * (1 + preview.DisplayScaleY) / 2 - grip;
            _canvasOperation = !nearCorner ? "Move" : layer.Kind == LayerKind.Text ? "Scale text" : "Resize";
        }

        EditorCanvasStage.CaptureMouse();
        e.Handled = true;
    }

    private void OnCanvasMouseMove(object sender, MouseEventArgs e)
    {
        if (_canvasPanning)
        {
            var position = e.GetPosition(EditorCanvasStage);
            ViewModel.PanViewport(position.X - _canvasDragStart.X, position.Y - _canvasDragStart.Y);
            _canvasDragStart = position;
        }
        else if (_canvasLayer is { } layer && _canvasOriginal is { } original)
        {
            var position = e.GetPosition(LayerItems);
            var deltaX = position.X - _canvasDragStart.X;
            var deltaY = position.Y - _canvasDragStart.Y;
            if (_canvasOperation == "Scale text")
            {
                ViewModel.ApplyCanvasTextScaleTransform(layer, original, "SouthEast", deltaX, deltaY);
            }
            else if (_canvasOperation == "Resize")
            {
                ViewModel.ApplyCanvasMouseTransform(layer, original.X, original.Y, Math.Max(1, original.Width + deltaX), Math.Max(1, original.Height + deltaY),
                    original.Rotation, "Resize", "SouthEast", original: original);
            }
            else
            {
                ViewModel.ApplyCanvasMouseTransform(layer, original.X + deltaX, original.Y + deltaY, original.Width, original.Height,
                    original.Rotation, "Move", original: original);
            }
        }
    }

    private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_canvasLayer is { } layer && _canvasOriginal is { } original)
        {
            ViewModel.CommitCanvasLayerTransform(layer, _canvasOperation, original);
        }

        _canvasLayer = null;
        _canvasOriginal = null;
        _canvasPanning = false;
        EditorCanvasStage.ReleaseMouseCapture();
    }

    /// <summary>
    /// Library items dragged from the Studio and Reveal panels (their item view models as the data)
    /// are placed by id: emoji and effect videos centred on the drop point in canvas pixels at the
    /// playhead, reveal packs on the selected clip.
    /// </summary>
    private void OnCanvasDrop(object sender, DragEventArgs e)
    {
        var point = e.GetPosition(LayerItems);
        e.Handled = e.Data.GetData(typeof(EmojiLottieAssetViewModel)) is EmojiLottieAssetViewModel emoji
            ? ViewModel.TryAddEmojiLottieById(emoji.Id, null, point.X, point.Y)
            : e.Data.GetData(typeof(EffectVideoAssetViewModel)) is EffectVideoAssetViewModel effect
                ? ViewModel.TryAddEffectVideoById(effect.Id, null, point.X, point.Y)
                : e.Data.GetData(typeof(RevealTransitionAssetViewModel)) is RevealTransitionAssetViewModel reveal
                  && ViewModel.TryApplyRevealTransitionById(reveal.Id);
    }

    // ---- Timeline ----

    private void ScheduleTimelineRender()
    {
        if (_timelineRenderPending)
        {
            return;
        }

        _timelineRenderPending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            _timelineRenderPending = false;
            // A clip being dragged keeps its element (and the mouse capture) until the drop.
            if (_timelineClip is null)
            {
                RenderTimeline();
            }
        });
    }

    private void RenderTimeline()
    {
        var pixelsPerSecond = ViewModel.TimelinePixelsPerSecond;
        TimelineCanvas.Children.Clear();
        foreach (var tick in ViewModel.TimelineRulerTicks)
        {
            var line = new Rectangle { Width = 1, Height = tick.Height };
            line.SetResourceReference(Shape.FillProperty, "BorderBrush");
            Canvas.SetLeft(line, tick.Left);
            Canvas.SetTop(line, RulerHeight - tick.Height);
            TimelineCanvas.Children.Add(line);
            if (tick.IsMajor && tick.Label.Length > 0)
            {
                var label = new TextBlock { Text = tick.Label, FontSize = 10 };
                Canvas.SetLeft(label, tick.Left + 3);
                TimelineCanvas.Children.Add(label);
            }
        }

        for (var index = 0; index < ViewModel.TimelineTracks.Count; index++)
        {
            var top = RulerHeight + index * ViewModel.TimelineLaneStride;
            var lane = new Border { Width = TimelineCanvas.Width, Height = ViewModel.TimelineLaneHeight };
            lane.SetResourceReference(Border.BackgroundProperty, "PanelAltBrush");
            Canvas.SetTop(lane, top);
            TimelineCanvas.Children.Add(lane);
            foreach (var clip in ViewModel.TimelineTracks[index].Clips.Where(clip => clip.IsVisibleInEditorScope))
            {
                var element = new Border
                {
                    Tag = clip,
                    Height = ViewModel.TimelineLaneHeight - 8,
                    BorderThickness = new Thickness(clip.IsSelected ? 2 : 1),
                    Child = new TextBlock { Text = clip.Name, Margin = new Thickness(4, 2, 4, 2), TextTrimming = TextTrimming.CharacterEllipsis }
                };
                element.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
                element.SetResourceReference(Border.BorderBrushProperty, clip.IsSelected ? "AccentBrush" : "BorderBrush");
                PlaceClip(element, clip, pixelsPerSecond);
                Canvas.SetTop(element, top + 4);
                TimelineCanvas.Children.Add(element);
            }
        }

        var playhead = new Rectangle { Width = 2, Height = RulerHeight + ViewModel.TimelineTracks.Count * ViewModel.TimelineLaneStride, IsHitTestVisible = false };
        playhead.SetResourceReference(Shape.FillProperty, "DangerBrush");
        Canvas.SetLeft(playhead, ViewModel.TimelinePlayheadLeft);
        TimelineCanvas.Children.Add(playhead);
        TimelineCanvas.Height = playhead.Height;
    }

    private static void PlaceClip(Border element, TimelineClip clip, double pixelsPerSecond)
    {
        Canvas.SetLeft(element, clip.Start.TotalSeconds * pixelsPerSecond);
        element.Width = Math.Max(4, clip.Duration.TotalSeconds * pixelsPerSecond);
    }

    private void OnTimelineMouseDown(object sender, MouseButtonEventArgs e)
    {
        var position = e.GetPosition(TimelineCanvas);
        var element = FindClipElement(e.OriginalSource as DependencyObject);
        if (position.Y < RulerHeight || element?.Tag is not TimelineClip clip)
        {
            _scrubbing = true;
            ViewModel.ScrubTimelineAtPixel(position.X);
        }
        else
        {
            ViewModel.SelectTimelineClip(clip, Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
            _timelineClip = clip;
            _timelineClipElement = element;
            _timelineDragStartX = position.X;
            _originalStart = clip.Start;
            _originalDuration = clip.Duration;
            _originalInPoint = clip.InPoint;
            _originalOutPoint = clip.OutPoint;
            _timelineOriginalTrack = ViewModel.TrackIndexForClip(clip);
            _timelineTargetTrack = _timelineOriginalTrack;
            // A press on the clip's right edge trims its end; anywhere else moves it.
            var right = Canvas.GetLeft(element) + element.ActualWidth;
            _timelineOperation = position.X >= right - EdgeGrip ? "Trim end" : "Move";
        }

        TimelineCanvas.CaptureMouse();
        e.Handled = true;
    }

    private void OnTimelineMouseMove(object sender, MouseEventArgs e)
    {
        var position = e.GetPosition(TimelineCanvas);
        if (_scrubbing)
        {
            ViewModel.ScrubTimelineAtPixel(Math.Max(0, position.X));
        }
        else if (_timelineClip is { } clip && _timelineClipElement is { } element)
        {
            var pixelsPerSecond = ViewModel.TimelinePixelsPerSecond;
            var delta = TimeSpan.FromSeconds((position.X - _timelineDragStartX) / pixelsPerSecond);
            if (_timelineOperation == "Move")
            {
                ViewModel.SetTimelineClipBounds(clip, _originalStart + delta, _originalDuration, _timelineOperation);
                _timelineTargetTrack = ViewModel.TimelineTrackIndexFromY(position.Y - RulerHeight);
                ViewModel.PreviewTimelineClipLane(clip, _timelineOriginalTrack, _timelineTargetTrack);
            }
            else
            {
                ViewModel.SetTimelineClipBounds(clip, _originalStart, _originalDuration + delta, _timelineOperation);
            }

            PlaceClip(element, clip, pixelsPerSecond);
        }
    }

    private void OnTimelineMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_timelineClip is { } clip)
        {
            var move = _timelineOperation == "Move";
            if (move)
            {
                ViewModel.ClearTimelineClipLanePreview(clip);
            }

            _timelineClip = null;
            _timelineClipElement = null;
            ViewModel.CommitTimelineClipBounds(clip, _timelineOperation, _originalStart, _originalDuration, _originalInPoint, _originalOutPoint,
                move ? _timelineTargetTrack : null);
            RenderTimeline();
        }

        _scrubbing = false;
        TimelineCanvas.ReleaseMouseCapture();
    }

    private static Border? FindClipElement(DependencyObject? source)
    {
        for (var current = source; current is not null;
             current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            if (current is Border { Tag: TimelineClip } border)
            {
                return border;
            }
        }

        return null;
    }
}
