using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Rentator.App.Infrastructure;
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
    private static readonly TimelineFilmstripSourceConverter FilmstripSource = new();
    private static readonly TimelinePreviewFrameBrushConverter PreviewFrameBrush = new();
    private static readonly WaveformPeakHeightConverter WaveformPeakHeight = new();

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
    // Timeline drag of a time key, a reveal/conceal band or a transition's length: called with the
    // offset from the press, then once on release.
    private Action<TimeSpan>? _timelineDragMove;
    private Action? _timelineDragEnd;

    public MainWindow()
    {
        InitializeComponent();
        ViewModel = RentatorApplication.Services.CreateMainWindowViewModel();
        DataContext = ViewModel;
        GenerateAiProjectButton.CommandParameter = new NavigationItemViewModel("Generate AI Project", "FaWandMagic", "Plan and generate a video project with AI");
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        ViewModel.LayoutApplied += (_, _) => ApplyLayout();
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
            ApplyLayout();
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

    /// <summary>The project's layout on the panels: widths, timeline height and inspector state.</summary>
    private void ApplyLayout()
    {
        var layout = ViewModel.Project.Settings.Layout;
        AssetColumn.Width = new GridLength(layout.LeftPanelWidth);
        TimelineRow.Height = new GridLength(layout.TimelineHeight);
        _inspectorWidth = layout.InspectorWidth;
        ApplyInspectorState();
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
    /// Library items dragged onto the canvas are placed centred on the drop point in canvas pixels at
    /// the playhead; a reveal pack goes on the clip at the playhead on the selected clip's track.
    /// </summary>
    private void OnCanvasDrop(object sender, DragEventArgs e)
    {
        var point = e.GetPosition(LayerItems);
        e.Handled = DropLibraryItem(e.Data, null, point.X, point.Y, null);
    }

    /// <summary>
    /// Library items dragged onto the timeline are placed at the drop time on the lane under the
    /// drop point (a reveal pack on the clip there).
    /// </summary>
    private void OnTimelineDrop(object sender, DragEventArgs e)
    {
        var position = e.GetPosition(TimelineCanvas);
        e.Handled = DropLibraryItem(e.Data, TimeSpan.FromSeconds(Math.Max(0, position.X) / ViewModel.TimelinePixelsPerSecond), null, null,
            ViewModel.TimelineTrackIndexFromY(position.Y - RulerHeight));
    }

    /// <summary>
    /// Places a library item dragged from the Studio, Media, Scenes or Reveal panel (its item view
    /// model, or the scene group itself, as the data) by id.
    /// </summary>
    private bool DropLibraryItem(IDataObject data, TimeSpan? start, double? x, double? y, int? track)
    {
        var formats = data.GetFormats();
        return (formats.Length > 0 ? data.GetData(formats[0]) : null) switch
        {
            EmojiLottieAssetViewModel emoji => ViewModel.TryAddEmojiLottieById(emoji.Id, start, x, y, track),
            EffectVideoAssetViewModel effect => ViewModel.TryAddEffectVideoById(effect.Id, start, x, y, track),
            MediaBrowserItemViewModel { Asset: { } asset } => ViewModel.TryAddMediaAssetById(asset.Id, start, x, y, track),
            ReusableGroupTemplate group => ViewModel.TryAddReusableGroupById(group.Id, start, x, y, track),
            RevealTransitionAssetViewModel reveal => ViewModel.TryApplyRevealTransitionById(reveal.Id, start,
                track ?? (ViewModel.SelectedClip is { } selected ? ViewModel.TrackIndexForClip(selected) : null)),
            _ => false
        };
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
                    Child = BuildClipFace(clip, pixelsPerSecond)
                };
                element.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
                element.SetResourceReference(Border.BorderBrushProperty, clip.IsSelected ? "AccentBrush" : "BorderBrush");
                PlaceClip(element, clip, pixelsPerSecond);
                Canvas.SetTop(element, top + 4);
                TimelineCanvas.Children.Add(element);
            }
        }

        foreach (var affordance in ViewModel.TimelineTransitionAffordances)
        {
            var box = new Border
            {
                Tag = affordance,
                Width = Math.Max(8, affordance.Width),
                Height = 20,
                BorderThickness = new Thickness(1),
                ToolTip = $"{affordance.Name} {affordance.DurationLabel}: click to choose" + (affordance.IsApplied ? ", drag an edge to change its length" : ""),
                Child = new TextBlock { Text = affordance.IsApplied ? affordance.DurationLabel : "+", FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center }
            };
            box.SetResourceReference(Border.BackgroundProperty, affordance.IsApplied ? "AccentBrush" : "PanelAltBrush");
            box.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            Canvas.SetLeft(box, affordance.Left);
            Canvas.SetTop(box, RulerHeight + affordance.Top);
            TimelineCanvas.Children.Add(box);
        }

        var playhead = new Rectangle { Width = 2, Height = RulerHeight + ViewModel.TimelineTracks.Count * ViewModel.TimelineLaneStride, IsHitTestVisible = false };
        playhead.SetResourceReference(Shape.FillProperty, "DangerBrush");
        Canvas.SetLeft(playhead, ViewModel.TimelinePlayheadLeft);
        TimelineCanvas.Children.Add(playhead);
        TimelineCanvas.Height = playhead.Height;
    }

    /// <summary>
    /// A clip's face: its name; the bands of its reveal (from the start) and conceal (to the end)
    /// effects and of its motions; a video's filmstrip (placeholder frames until its strip exists) or
    /// an audio clip's waveform; and on the selected clip the lane of its animation time keys.
    /// </summary>
    private Grid BuildClipFace(TimelineClip clip, double pixelsPerSecond)
    {
        var face = new Grid();
        void Add(FrameworkElement part, double top, double height, string? brush = null)
        {
            part.VerticalAlignment = VerticalAlignment.Top;
            part.Margin = new Thickness(part.Margin.Left, top, 0, 0);
            part.Height = height;
            if (brush is not null)
            {
                part.SetResourceReference(part is Shape ? Shape.FillProperty : Panel.BackgroundProperty, brush);
            }

            face.Children.Add(part);
        }

        FrameworkElement Band(object tag, TimeSpan start, TimeSpan length, bool selected, string toolTip) => new Rectangle
        {
            Tag = tag,
            ToolTip = toolTip,
            Opacity = selected ? 1 : 0.6,
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = Math.Max(4, length.TotalSeconds * pixelsPerSecond),
            Margin = new Thickness(start.TotalSeconds * pixelsPerSecond, 0, 0, 0)
        };

        if (clip.MediaKind == AssetKind.Video)
        {
            var strip = FilmstripSource.Convert([clip.PreviewImagePath ?? "", ViewModel.ProjectFolder, clip.Duration, pixelsPerSecond,
                clip.PreviewFrameWidth, clip.PreviewFrameHeight, clip.PreviewFrameCount], typeof(ImageSource), "26", CultureInfo.InvariantCulture) as ImageSource;
            var frames = new UniformGrid { Rows = 1 };
            foreach (var index in strip is null ? ViewModel.TimelinePreviewFrames : [])
            {
                frames.Children.Add(new Border { Background = (Brush)PreviewFrameBrush.Convert(index, typeof(Brush), null!, CultureInfo.InvariantCulture) });
            }

            Add(strip is null ? frames : new Image { Source = strip, Stretch = Stretch.Fill }, 29, 26);
        }
        else if (clip.WaveformPeaks.Count > 0)
        {
            var peaks = new UniformGrid { Rows = 1 };
            foreach (var peak in clip.WaveformPeaks)
            {
                var bar = new Rectangle { Height = (double)WaveformPeakHeight.Convert(peak, typeof(double), null!, CultureInfo.InvariantCulture) };
                bar.SetResourceReference(Shape.FillProperty, "AccentBrush");
                peaks.Children.Add(bar);
            }

            Add(peaks, 29, 26);
        }

        Add(new TextBlock { Text = clip.Name, Margin = new Thickness(4, 0, 4, 0), TextTrimming = TextTrimming.CharacterEllipsis }, 1, 16);
        foreach (var effect in clip.RevealEffects)
        {
            if (effect.RevealEnabled)
            {
                Add(Band((effect, false), effect.Start, effect.Duration, effect.IsSelected, $"Reveal {effect.Name}: drag to change its length"), 17, 6, "WarningBrush");
            }

            if (effect.ConcealEnabled)
            {
                Add(Band((effect, true), clip.Duration - effect.ConcealDuration, effect.ConcealDuration, effect.IsSelected, $"Conceal {effect.Name}: drag to change its length"), 17, 6, "WarningBrush");
            }
        }

        foreach (var motion in clip.Motions)
        {
            Add(Band(motion, motion.Start, motion.Duration, motion.IsSelected, $"{motion.Phase} motion {motion.Name}"), 24, 5, "AccentBrush");
        }

        if (clip.IsSelected)
        {
            var keys = new Grid { Tag = "Keys", ToolTip = "Time keys: click to add one, drag one to move it" };
            Add(keys, 56, 10, "PanelAltBrush");
            foreach (var key in clip.LayerAnimationTimeKeys)
            {
                var marker = new Rectangle
                {
                    Tag = key,
                    Width = 7,
                    Height = 7,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(key.At.TotalSeconds * pixelsPerSecond - 3.5, 0, 0, 0),
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new RotateTransform(45)
                };
                marker.SetResourceReference(Shape.FillProperty, key.Id == clip.LayerAnimation?.SelectedTimeKeyId ? "AccentBrush" : "TextBrush");
                keys.Children.Add(marker);
            }
        }

        return face;
    }

    private static void PlaceClip(Border element, TimelineClip clip, double pixelsPerSecond)
    {
        Canvas.SetLeft(element, clip.Start.TotalSeconds * pixelsPerSecond);
        element.Width = Math.Max(4, clip.Duration.TotalSeconds * pixelsPerSecond);
    }

    private void OnTimelineMouseDown(object sender, MouseButtonEventArgs e)
    {
        var position = e.GetPosition(TimelineCanvas);
        var source = e.OriginalSource as DependencyObject;
        var element = FindTagged<TimelineClip>(source) as Border;
        _timelineDragStartX = position.X;
        if (FindTagged<TimelineTransitionAffordanceViewModel>(source)?.Tag is TimelineTransitionAffordanceViewModel affordance)
        {
            PressTransition(affordance, position.X);
        }
        else if (position.Y < RulerHeight || element?.Tag is not TimelineClip clip)
        {
            _scrubbing = true;
            ViewModel.ScrubTimelineAtPixel(position.X);
        }
        else if (!PressClipPart(clip, source, e))
        {
            ViewModel.SelectTimelineClip(clip, Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
            _timelineClip = clip;
            _timelineClipElement = element;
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

    /// <summary>
    /// A press on a transition's box: dragging changes its length (with overlap the window ends at
    /// the boundary, so its left edge sets the length; a centred window grows by twice the drag on
    /// the side pressed); a click without a drag opens the transition picker on the pair.
    /// </summary>
    private void PressTransition(TimelineTransitionAffordanceViewModel affordance, double x)
    {
        var factor = affordance.UsesOverlap ? -1 : x < affordance.Left + affordance.Width / 2 ? -2 : 2;
        var duration = affordance.Duration;
        _timelineDragMove = delta => ViewModel.SetTimelineTransitionDuration(affordance, duration + delta * factor);
        _timelineDragEnd = () =>
        {
            if (affordance.Duration == duration)
            {
                ViewModel.OpenTimelineTransitionPickerCommand.Execute(affordance);
            }
            else
            {
                ViewModel.CommitTimelineTransitionDuration(affordance, duration);
            }
        };
    }

    /// <summary>
    /// A press on a part of a clip's face: a time key is selected and dragged along the clip; the
    /// key lane elsewhere adds a key there; a reveal band's end or a conceal band's start is
    /// dragged; a motion band is selected. False when the press is on the clip itself.
    /// </summary>
    private bool PressClipPart(TimelineClip clip, DependencyObject? source, MouseButtonEventArgs e)
    {
        if (FindTagged<LayerAnimationTimeKey>(source)?.Tag is LayerAnimationTimeKey key)
        {
            var at = key.At;
            ViewModel.SelectAnimationTimeKey(clip, key, true);
            _timelineDragMove = delta => ViewModel.SetAnimationTimeKeyAt(clip, key, at + delta);
            _timelineDragEnd = () => ViewModel.CommitAnimationTimeKeyMove(clip, key, at);
        }
        else if (FindTagged<string>(source) is { Tag: "Keys" } keyLane)
        {
            ViewModel.AddAnimationTimeKeyAtPixel(clip, e.GetPosition(keyLane).X);
        }
        else if (FindTagged<(RevealEffectInstance, bool)>(source)?.Tag is (RevealEffectInstance effect, bool conceal))
        {
            ViewModel.SelectRevealEffect(effect);
            var (start, duration) = (effect.Start, conceal ? effect.ConcealDuration : effect.Duration);
            _timelineDragMove = conceal
                ? delta => ViewModel.SetRevealConcealDuration(clip, effect, duration - delta, "Resize conceal")
                : delta => ViewModel.SetRevealEffectBounds(clip, effect, start, duration + delta, "Resize reveal");
            _timelineDragEnd = conceal
                ? () => ViewModel.CommitRevealConcealDuration(clip, effect, "Resize conceal", duration)
                : () => ViewModel.CommitRevealEffectBounds(clip, effect, "Resize reveal", start, duration);
        }
        else if (FindTagged<MotionInstance>(source)?.Tag is MotionInstance motion)
        {
            ViewModel.SelectMotion(motion);
        }
        else
        {
            return false;
        }

        return true;
    }

    private void OnTimelineMouseMove(object sender, MouseEventArgs e)
    {
        var position = e.GetPosition(TimelineCanvas);
        if (_scrubbing)
        {
            ViewModel.ScrubTimelineAtPixel(Math.Max(0, position.X));
        }
        else if (_timelineDragMove is { } drag)
        {
            drag(TimeSpan.FromSeconds((position.X - _timelineDragStartX) / ViewModel.TimelinePixelsPerSecond));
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

        var dragEnd = _timelineDragEnd;
        _timelineDragMove = null;
        _timelineDragEnd = null;
        dragEnd?.Invoke();
        _scrubbing = false;
        TimelineCanvas.ReleaseMouseCapture();
    }

    private static FrameworkElement? FindTagged<T>(DependencyObject? source)
    {
        for (var current = source; current is not null;
             current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            if (current is FrameworkElement { Tag: T } element)
            {
                return element;
            }
        }

        return null;
    }
}
