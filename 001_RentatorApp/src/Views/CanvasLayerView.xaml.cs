using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Rentator.App.ViewModels;

namespace Rentator.App.Views;

/// <summary>One layer on the editor canvas; its DataContext is the layer's LayerPreviewViewModel.</summary>
public partial class CanvasLayerView : UserControl
{
    // While the timeline plays, the player runs on its own clock; it is set back to the playhead's
    // media position only when it has drifted further than this (a seek or a loop during playback).
    private static readonly TimeSpan VideoResyncDrift = TimeSpan.FromSeconds(0.5);

    private static readonly DependencyProperty VideoSourceProperty =
        DependencyProperty.Register("VideoSource", typeof(Uri), typeof(CanvasLayerView), new PropertyMetadata(null, OnVideoStateChanged));

    private static readonly DependencyProperty VideoPositionProperty =
        DependencyProperty.Register("VideoPosition", typeof(TimeSpan), typeof(CanvasLayerView), new PropertyMetadata(TimeSpan.Zero, OnVideoStateChanged));

    private static readonly DependencyProperty IsTimelinePlayingProperty =
        DependencyProperty.Register("IsTimelinePlaying", typeof(bool), typeof(CanvasLayerView), new PropertyMetadata(false, OnVideoStateChanged));

    private bool _videoPlaying;

    public CanvasLayerView()
    {
        InitializeComponent();
        // MediaSourceUri is raised only when the layer's media changes, so playback never reloads the file.
        SetBinding(VideoSourceProperty, new Binding(nameof(LayerPreviewViewModel.MediaSourceUri)));
        SetBinding(VideoPositionProperty, new Binding(nameof(LayerPreviewViewModel.MediaPosition)));
        SetBinding(IsTimelinePlayingProperty, new Binding("DataContext." + nameof(MainWindowViewModel.IsTimelinePlaying))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Window), 1)
        });
        // The player closes its media when the layer leaves the canvas; it is opened again on return.
        Loaded += (_, _) =>
        {
            VideoPlayer.Source = null;
            SyncVideoPlayer();
        };
        // Hiding or showing the layer (Isolate, Show all) stops or gives back its sound and frame.
        VideoPlayer.IsVisibleChanged += (_, _) => SyncVideoPlayer();
    }

    private static void OnVideoStateChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        ((CanvasLayerView)dependencyObject).SyncVideoPlayer();
    }

    /// <summary>
    /// Gives the player the file of a shown video layer that is not frame-driven (no other layer's
    /// file, and a hidden layer is not heard), plays it while the timeline plays, and otherwise
    /// rests it on the frame at the playhead's media position.
    /// </summary>
    private void SyncVideoPlayer()
    {
        var source = DataContext is LayerPreviewViewModel { IsVisible: true, IsVideoMediaLayer: true, IsFrameDrivenVideoMediaLayer: false }
            ? (Uri?)GetValue(VideoSourceProperty)
            : null;
        if (!Equals(VideoPlayer.Source, source))
        {
            VideoPlayer.Source = source;
            _videoPlaying = false;
        }

        if (source is null)
        {
            return;
        }

        var position = (TimeSpan)GetValue(VideoPositionProperty);
        if (!(bool)GetValue(IsTimelinePlayingProperty))
        {
            VideoPlayer.Pause();
            VideoPlayer.Position = position;
            _videoPlaying = false;
        }
        else if (!_videoPlaying || (VideoPlayer.Position - position).Duration() > VideoResyncDrift)
        {
            VideoPlayer.Position = position;
            VideoPlayer.Play();
            _videoPlaying = true;
        }
    }
}
