/*
 * Checks CanvasEditorService's selection, layer dropping, snapping while moving and resizing,
 * locking, and pan, zoom and fit, mostly on projects from ProjectFactory. The snapping tests share
 * CanvasWithLayer, whose guides give the worked numbers: the canvas centre is 960 by 540, and 5 %
 * of 1920 puts the left safe-zone edge at 96.
 */
using Rentator.Core.Studio;

namespace Rentator.Tests.CoreStudio;

public class CanvasEditorServiceTests
{
    private readonly CanvasEditorService _canvas = new();

    [Fact]
    public void SelectingALayerSelectsItsClipUnderThePlayheadAndAddingKeepsTheOthers()
    {
        var project = ProjectFactory.CreateStarterProject();
        var layers = project.Scenes[0].Layers;
        var (title, media) = (layers[0], layers[1]);
        var clips = project.TimelineTracks.SelectMany(track => track.Clips).ToList();
        var titleClip = clips.Single(clip => clip.LayerId == title.Id);
        // A second media clip at 10–12 s, with the playhead at 11 s, means the clip under the
        // playhead is the one to be selected.
        var laterMediaClip = new TimelineClip { LayerId = media.Id, Start = TimeSpan.FromSeconds(10), Duration = TimeSpan.FromSeconds(2) };
        project.TimelineTracks[1].Clips.Add(laterMediaClip);
        project.TimelineState.CurrentTime = TimeSpan.FromSeconds(11);

        // Selecting the media layer alone leaves the title layer and its clip unselected.
        _canvas.SelectLayer(project, media.Id);

        Assert.Equal(laterMediaClip.Id, Assert.Single(project.Selection.SelectedClipIds));
        Assert.False(title.IsSelected || titleClip.IsSelected);
        Assert.True(media.IsSelected && laterMediaClip.IsSelected);

        // Adding keeps the selection order, media then title, and the newly added layer and clip
        // become the active ones.
        _canvas.SelectLayer(project, title.Id, addToSelection: true);

        Assert.Equal([media.Id, title.Id], project.Selection.SelectedLayerIds);
        Assert.Equal([laterMediaClip.Id, titleClip.Id], project.Selection.SelectedClipIds);
        Assert.Equal((title.Id, titleClip.Id), (project.Selection.ActiveLayerId, project.Selection.ActiveClipId));
    }

    [Theory]
    [InlineData(LayerKind.Text, 420, 120, "T", true)]
    [InlineData(LayerKind.Shape, 300, 180, "S", false)]
    public void DroppedLayersGetTheirKindsSizeIconAndContent(LayerKind kind, double width, double height, string icon, bool isText)
    {
        var scene = new Scene();

        // Text drops are 420 by 120 with starter text and formatting; shape drops are 300 by 180
        // with neither.
        var layer = _canvas.DropLayer(scene, kind, "Dropped", 40, 60);

        Assert.Same(layer, Assert.Single(scene.Layers));
        Assert.Equal((40d, 60d, width, height, icon), (layer.X, layer.Y, layer.Width, layer.Height, layer.Icon));
        Assert.Equal(isText, layer.Text == "Editable text" && layer.TextFormatting is not null);
    }

    [Theory]
    [InlineData(805, 452, 810, 450)] // canvas centre
    [InlineData(295, 700, 300, 700)] // just after the other layer
    [InlineData(90, 700, 96, 700)] // safe-zone edge beats the other layer's start
    [InlineData(500, 700, 500, 700)] // nothing within tolerance
    public void MovingSnapsToTheNearestGuideWithinTolerance(double x, double y, double expectedX, double expectedY)
    {
        var (project, layer) = CanvasWithLayer();

        // The layer's centre is at x + 150 and y + 90, so 805, 452 snaps to 810, 450 to sit on
        // 960, 540. At x 90, the 96 safe-zone edge is 6 away and the other layer's 100 is 10 away,
        // so the closer guide wins.
        _canvas.MoveLayerWithSnap(project, layer, x, y);

        Assert.Equal((expectedX, expectedY), (layer.X, layer.Y));
    }

    [Fact]
    public void LockedLayersDoNotMoveAndSnappingCanBeTurnedOff()
    {
        var (project, layer) = CanvasWithLayer();
        layer.IsLocked = true;
        _canvas.MoveLayerWithSnap(project, layer, 805, 452);
        // A locked layer stays at 5, 5 even though the target is one snap from the centre.
        Assert.Equal((5d, 5d), (layer.X, layer.Y));

        project.Canvas.SnapToGuides = false;
        // With snapping off, Snap still rounds x to two places and reports false, and the resize
        // returns its inputs unchanged.
        Assert.Equal((805.12, 452d, false), _canvas.Snap(project, layer, 805.123, 452));
        Assert.Equal((1d, 2d, 3d, 4d, false), _canvas.ResizeLayerWithSnap(project, layer, 1, 2, 3, 4, "DiagonalSouthEast"));
    }

    [Fact]
    public void ResizingSnapsTheMovingEdgesOnly()
    {
        var (project, layer) = CanvasWithLayer();

        // South-east moves only the right and bottom edges. 400 + 555 = 955 puts the right edge 5
        // px from the 960 centre guide, so the width becomes 560, while the left and top edges
        // stay.
        Assert.Equal((400d, 700d, 560d, 300d, true), _canvas.ResizeLayerWithSnap(project, layer, 400, 700, 555, 300, "DiagonalSouthEast"));
        // North moves only the top edge. 105 snaps to the other layer's bottom at 100, and the
        // height grows from 95 to 100 so the bottom stays at 200. x 297 is left alone even though
        // 300 is near.
        Assert.Equal((297d, 100d, 403d, 100d, true), _canvas.ResizeLayerWithSnap(project, layer, 297, 105, 403, 95, "North"));
    }

    [Fact]
    public void PanZoomAndFitChangeTheView()
    {
        var project = ProjectFactory.CreateBlankProject();

        // Pans add up: 10 + 2 across, and −5 down.
        _canvas.Pan(project, 10, -5);
        _canvas.Pan(project, 2, 0);
        Assert.Equal((12d, -5d), (project.Canvas.PanX, project.Canvas.PanY));
        _canvas.Zoom(project, 2.5);
        Assert.Equal(2.5, project.Canvas.Zoom);
        // The second call leaves the zoom at 4 rather than 2.5 × 2 = 5.
        _canvas.Zoom(project, 2);
        Assert.Equal(4, project.Canvas.Zoom);

        _canvas.FitToViewport(project, 1000, 600);

        // The zoom 0.5208 is 1000 / 1920 at four places, which is smaller than 600 / 1080.
        Assert.Equal((0.5208, -44.97, -26.23), (project.Canvas.Zoom, project.Canvas.PanX, project.Canvas.PanY));
    }

    /// <summary>
    /// A 1920×1080 canvas with a 5 % safe zone, a 300×180 layer and another layer at x 100..300, y 0..100.
    /// </summary>
    private static (StudioProject Project, Layer Layer) CanvasWithLayer()
    {
        var project = ProjectFactory.CreateBlankProject();
        project.Canvas.SafeZones = [new SafeZone { Left = .05, Top = .05, Right = .05, Bottom = .05 }];
        var layer = new Layer { X = 5, Y = 5, Width = 300, Height = 180 };
        project.Scenes[0].Layers.AddRange([layer, new Layer { X = 100, Y = 0, Width = 200, Height = 100 }]);
        return (project, layer);
    }
}
