/*
 * Turns canvas gestures into changes on a StudioProject: selecting layers along with their
 * timeline clips, dropping new layers, pan and zoom, and moving or resizing layers with snapping.
 * Moving and resizing share one pattern. They gather candidate coordinates for each axis, then
 * SnapAxis picks the nearest one within a tolerance of at least 12 units. Snap collects candidate
 * top-left positions for the whole layer, while ResizeLayerWithSnap collects guide lines and
 * matches a single dragged edge against them. Both read the canvas settings and the other layers
 * of the scene that holds the moving layer.
 */
using System.Linq;

namespace Rentator.Core.Studio;

/// <summary>
/// Canvas editing rules for selection, creating layers, and snapping.
/// </summary>
public sealed class CanvasEditorService
{
    /// <summary>
    /// Distance between grid guide lines. Only resize snapping uses it, and only while the canvas
    /// grid is shown.
    /// </summary>
    private const double GridSnapSpacing = 40;

    /// <summary>
    /// Selects a layer. When not adding to existing selection, any previous
    /// selection (layers and timeline clips) is cleared first.
    /// </summary>
    public void SelectLayer(StudioProject project, string layerId, bool addToSelection = false)
    {
        // A plain click replaces the selection. Before the new layer is marked, this resets the id
        // lists, the active clip, and the flags on every layer and clip in every scene and track.
        if (!addToSelection)
        {
            project.Selection.SelectedLayerIds.Clear();
            project.Selection.SelectedClipIds.Clear();
            project.Selection.ActiveClipId = null;
            foreach (var layer in project.Scenes.SelectMany(scene => scene.Layers))
            {
                layer.IsSelected = false;
            }
            foreach (var clip in project.TimelineTracks.SelectMany(track => track.Clips))
            {
                clip.IsSelected = false;
            }
        }

        // First throws if no layer in any scene has this exact, case-sensitive id. By then the
        // clearing above has already run.
        var selected = project.Scenes.SelectMany(scene => scene.Layers).First(layer => layer.Id == layerId);
        selected.IsSelected = true;
        if (!project.Selection.SelectedLayerIds.Contains(layerId))
        {
            project.Selection.SelectedLayerIds.Add(layerId);
        }
        project.Selection.ActiveLayerId = layerId;

        var time = project.TimelineState.CurrentTime;
        // Picks which of the layer's clips to activate. Clips covering the playhead come first
        // (true sorts above false), then the earliest start. With clips at 0–5 and 10–15, a time
        // of 12 picks the second; a time of 7 hits neither, so the clip starting at 0 wins.
        var activeClip = project.TimelineTracks
            .SelectMany(track => track.Clips)
            .Where(item => item.LayerId == layerId)
            .OrderByDescending(item => item.Start <= time && time < item.Start + item.Duration)
            .ThenBy(item => item.Start)
            .FirstOrDefault();
        // If the layer has no clip, ActiveClipId keeps its value: null after a plain click, but
        // unchanged when adding to the selection.
        if (activeClip is not null)
        {
            project.Selection.ActiveClipId = activeClip.Id;
            if (!addToSelection)
            {
                // Replaced with a fresh single-item list, so a plain click ends with exactly this
                // clip selected.
                project.Selection.SelectedClipIds = [activeClip.Id];
            }
            else if (!project.Selection.SelectedClipIds.Contains(activeClip.Id))
            {
                project.Selection.SelectedClipIds.Add(activeClip.Id);
            }
            activeClip.IsSelected = true;
        }
    }

    /// <summary>
    /// Adds a new layer of the requested kind at the given canvas position,
    /// with kind-appropriate default size and content.
    /// </summary>
    public Layer DropLayer(Scene scene, LayerKind kind, string name, double x, double y)
    {
        // Text layers get a 420×120 box, placeholder text and the first catalog style; every other
        // kind gets 300×180 and no text. The position is used as given, without snapping, and the
        // layer is appended to the end of the scene list.
        var layer = new Layer
        {
            Name = name,
            Kind = kind,
            Icon = IconFor(kind),
            X = x,
            Y = y,
            Width = kind == LayerKind.Text ? 420 : 300,
            Height = kind == LayerKind.Text ? 120 : 180,
            Text = kind == LayerKind.Text ? "Editable text" : null,
            TextFormatting = kind == LayerKind.Text ? TextStyleCatalog.Defaults()[0].Formatting : null,
        };
        scene.Layers.Add(layer);
        return layer;
    }

    public void Pan(StudioProject project, double deltaX, double deltaY)
    {
        // Deltas are added as given, without rounding or bounds.
        project.Canvas.PanX += deltaX;
        project.Canvas.PanY += deltaY;
    }

    /// <summary>
    /// Multiplies the current zoom by <paramref name="factor"/>, clamped to
    /// <paramref name="min"/>..<paramref name="max"/>.
    /// </summary>
    public void Zoom(StudioProject project, double factor, double min = 0.1, double max = 4.0)
    {
        // The product is rounded to four decimals before clamping. For example, 3.8 × 1.1 = 4.18
        // clamps to 4.0, and a factor of 0 lands on the minimum.
        project.Canvas.Zoom = Math.Clamp(Math.Round(project.Canvas.Zoom * factor, 4), min, max);
    }

    /// <summary>
    /// Scales the canvas so it fits within the viewport and centers it,
    /// offset by a margin derived from the smaller canvas dimension.
    /// </summary>
    public void FitToViewport(StudioProject project, double viewportWidth, double viewportHeight)
    {
        // Math.Max(1, …) keeps a zero-sized canvas from dividing by zero.
        var zoomX = viewportWidth / Math.Max(1, project.Canvas.Width);
        var zoomY = viewportHeight / Math.Max(1, project.Canvas.Height);
        // The smaller ratio makes both dimensions fit. The clamp is 0.05–4, which reaches lower
        // than Zoom's default minimum.
        project.Canvas.Zoom = Math.Clamp(Math.Round(Math.Min(zoomX, zoomY), 4), 0.05, 4);
        // The margin is 8% of the shorter canvas side, held to 72–180. For a 1920×1080 canvas in a
        // 960×540 viewport: zoom 0.5, margin 86.4, and each pan is 0 − 86.4 × 0.5 = −43.2.
        var margin = Math.Clamp(Math.Min(project.Canvas.Width, project.Canvas.Height) * 0.08, 72, 180);
        project.Canvas.PanX = Math.Round((viewportWidth - project.Canvas.Width * project.Canvas.Zoom) / 2 - margin * project.Canvas.Zoom, 2);
        project.Canvas.PanY = Math.Round((viewportHeight - project.Canvas.Height * project.Canvas.Zoom) / 2 - margin * project.Canvas.Zoom, 2);
    }

    public void SetPreviewMode(StudioProject project, string backgroundMode, bool transparentPreview)
    {
        project.Canvas.PreviewBackgroundMode = backgroundMode;
        project.Canvas.TransparentPreview = transparentPreview;
    }

    /// <summary>
    /// Moves a layer, snapping its edges to safe-zone, canvas-center, and
    /// other-layer guide lines within the project's snap tolerance.
    /// </summary>
    public void MoveLayerWithSnap(StudioProject project, Layer layer, double x, double y)
    {
        // Locked layers ignore drags; Snap itself has no lock check.
        if (layer.IsLocked)
        {
            return;
        }

        var snapped = Snap(project, layer, x, y);
        layer.X = snapped.X;
        layer.Y = snapped.Y;
    }

    /// <summary>
    /// Resizes a layer by one handle ("DiagonalNorthWest", etc.), snapping
    /// the moving edge(s) to guide lines while keeping a minimum size.
    /// </summary>
    public (double X, double Y, double Width, double Height, bool Snapped) ResizeLayerWithSnap(
        StudioProject project,
        Layer layer,
        double x,
        double y,
        double width,
        double height,
        string handle)
    {
        // With snapping off, the proposed values come back exactly as passed, without the
        // two-decimal rounding of the snapping path.
        if (!project.Canvas.SnapToGuides)
        {
            return (x, y, width, height, false);
        }

        var canvas = project.Canvas;
        var tolerance = Math.Max(12, canvas.SnapTolerance);
        // Guides are edge coordinates, so the dragged edge itself is compared with them. Snap
        // instead compares the layer's top-left position. There is no lock check, and the layer is
        // not modified; the caller applies the result.
        var guides = BuildGuideLines(project, layer);
        var didSnap = false;

        // West is checked before East and North before South, so a handle naming both of a pair
        // only moves the first. A handle naming neither leaves that axis alone.
        if (handle.Contains("West", StringComparison.OrdinalIgnoreCase))
        {
            var right = x + width;
            var snapped = SnapAxis(x, guides.Vertical, tolerance);
            // The snap is accepted only if at least 16 units of width remain; the right edge stays
            // fixed. With x 8, width 200 and a guide at 0 in tolerance, x becomes 0 and width 208.
            // A snap that would go below 16 is dropped and the proposed values kept, not forced to
            // 16.
            if (snapped.Snapped && right - snapped.Position >= 16)
            {
                x = snapped.Position;
                width = right - x;
                didSnap = true;
            }
        }
        else if (handle.Contains("East", StringComparison.OrdinalIgnoreCase))
        {
            // The east edge moves while x stays fixed, so only the width changes.
            var snapped = SnapAxis(x + width, guides.Vertical, tolerance);
            if (snapped.Snapped && snapped.Position - x >= 16)
            {
                width = snapped.Position - x;
                didSnap = true;
            }
        }

        if (handle.Contains("North", StringComparison.OrdinalIgnoreCase))
        {
            var bottom = y + height;
            var snapped = SnapAxis(y, guides.Horizontal, tolerance);
            if (snapped.Snapped && bottom - snapped.Position >= 16)
            {
                y = snapped.Position;
                height = bottom - y;
                didSnap = true;
            }
        }
        else if (handle.Contains("South", StringComparison.OrdinalIgnoreCase))
        {
            var snapped = SnapAxis(y + height, guides.Horizontal, tolerance);
            if (snapped.Snapped && snapped.Position - y >= 16)
            {
                height = snapped.Position - y;
                didSnap = true;
            }
        }

        return (Math.Round(x, 2), Math.Round(y, 2), Math.Round(width, 2), Math.Round(height, 2), didSnap);
    }

    public (double X, double Y, bool Snapped) Snap(StudioProject project, Layer layer, double x, double y)
    {
        // Even with snapping off, the position is rounded to two decimals, as on the snapped path.
        if (!project.Canvas.SnapToGuides)
        {
            return (Math.Round(x, 2), Math.Round(y, 2), false);
        }
        var canvas = project.Canvas;
        var tolerance = Math.Max(12, canvas.SnapTolerance);
        // Targets are top-left positions for the moving layer: left/top-aligned, centered and
        // right/bottom-aligned on the canvas. "horizontal" holds x values, "vertical" holds y
        // values.
        var horizontalTargets = new List<double> { 0, (canvas.Width - layer.Width) / 2, canvas.Width - layer.Width };
        var verticalTargets = new List<double> { 0, (canvas.Height - layer.Height) / 2, canvas.Height - layer.Height };
        foreach (var zone in canvas.SafeZones)
        {
            // Safe-zone insets are fractions of the canvas measured from each edge. For width 1000
            // with Left and Right 0.1, the zone spans 100–900, and a 200-wide layer gets x targets
            // 100, 400 and 700.
            var zoneLeft = canvas.Width * zone.Left;
            var zoneRight = canvas.Width * (1 - zone.Right);
            var zoneTop = canvas.Height * zone.Top;
            var zoneBottom = canvas.Height * (1 - zone.Bottom);
            AddContainedAlignmentTargets(horizontalTargets, zoneLeft, zoneRight, layer.Width);
            AddContainedAlignmentTargets(verticalTargets, zoneTop, zoneBottom, layer.Height);
        }

        // Other layers come from the first scene whose layers include this id, compared
        // case-insensitively. A layer found in no scene gets only canvas and safe-zone targets.
        foreach (var other in project.Scenes.FirstOrDefault(scene => scene.Layers.Any(candidate => candidate.Id.Equals(layer.Id, StringComparison.OrdinalIgnoreCase)))?.Layers.Where(candidate => !candidate.Id.Equals(layer.Id, StringComparison.OrdinalIgnoreCase)) ?? Enumerable.Empty<Layer>())
        {
            AddLayerAlignmentTargets(horizontalTargets, other.X, other.Width, layer.Width, canvas.Width);
            AddLayerAlignmentTargets(verticalTargets, other.Y, other.Height, layer.Height, canvas.Height);
        }
        // Each axis snaps on its own, so one can snap while the other keeps the raw value; Snapped
        // reports either.
        var snapX = SnapAxis(x, horizontalTargets, tolerance);
        var snapY = SnapAxis(y, verticalTargets, tolerance);
        return (Math.Round(snapX.Position, 2), Math.Round(snapY.Position, 2), snapX.Snapped || snapY.Snapped);
    }

    /// <summary>
    /// These targets are not filtered to the canvas the way layer targets are, so a layer longer
    /// than the zone still gets all three.
    /// </summary>
    private static void AddContainedAlignmentTargets(List<double> targets, double start, double end, double layerLength)
    {
        targets.Add(start);
        targets.Add((start + end - layerLength) / 2);
        targets.Add(end - layerLength);
    }

    private static void AddLayerAlignmentTargets(List<double> targets, double start, double length, double layerLength, double canvasLength)
    {
        var end = start + length;
        // The five candidates are: align left edges, align centers, align right edges, sit flush
        // before the other layer, and sit flush after it.
        var candidateTargets = new[]
        {
            start,
            start + (length - layerLength) / 2,
            end - layerLength,
            start - layerLength,
            end,
        };

        foreach (var target in candidateTargets)
        {
            // Only positions that keep the layer fully on the canvas survive. Take another layer
            // at x 20 with width 200, a moving layer of width 50 and a canvas of 1000. The
            // candidates are 20, 95, 170, −30 and 220, and −30 is dropped.
            if (target >= 0 && target <= canvasLength - layerLength)
            {
                targets.Add(target);
            }
        }
    }

    /// <summary>
    /// Guide lines from the canvas edges/center, safe-zone bounds, and other
    /// layers — used as snap targets.
    /// </summary>
    private static (List<double> Vertical, List<double> Horizontal) BuildGuideLines(StudioProject project, Layer layer)
    {
        var canvas = project.Canvas;
        // The canvas edges and midline are always guides. Each safe zone and each other layer adds
        // its two edges and its midpoint through AddGuideLines.
        var vertical = new List<double> { 0, canvas.Width / 2.0, canvas.Width };
        var horizontal = new List<double> { 0, canvas.Height / 2.0, canvas.Height };

        // Grid lines join the guides only while the grid is visible.
        if (canvas.ShowGrid)
        {
            AddGridLines(vertical, canvas.Width);
            AddGridLines(horizontal, canvas.Height);
        }

        foreach (var zone in canvas.SafeZones)
        {
            AddGuideLines(vertical, canvas.Width * zone.Left, canvas.Width * (1 - zone.Right));
            AddGuideLines(horizontal, canvas.Height * zone.Top, canvas.Height * (1 - zone.Bottom));
        }

        foreach (var other in project.Scenes.FirstOrDefault(scene => scene.Layers.Any(candidate => candidate.Id.Equals(layer.Id, StringComparison.OrdinalIgnoreCase)))?.Layers.Where(candidate => !candidate.Id.Equals(layer.Id, StringComparison.OrdinalIgnoreCase)) ?? Enumerable.Empty<Layer>())
        {
            AddGuideLines(vertical, other.X, other.X + other.Width);
            AddGuideLines(horizontal, other.Y, other.Y + other.Height);
        }

        return (vertical, horizontal);
    }

    private static void AddGuideLines(List<double> lines, double start, double end)
    {
        lines.Add(start);
        lines.Add((start + end) / 2);
        lines.Add(end);
    }

    private static void AddGridLines(List<double> lines, double canvasLength)
    {
        // Starts one spacing in and stops before the far edge, which is already a guide. A
        // 100-wide canvas adds 40 and 80; a length of 40 or less adds none.
        for (double value = GridSnapSpacing; value < canvasLength; value += GridSnapSpacing)
        {
            lines.Add(value);
        }
    }

    private static (double Position, bool Snapped) SnapAxis(double position, IEnumerable<double> targets, double tolerance)
    {
        // Only targets within the tolerance, inclusive, count, and the closest wins. OrderBy is
        // stable, so ties go to the target listed first. With no target in range, the input
        // position comes back unchanged.
        var nearest = targets.Select(target => new { Position = target, Distance = Math.Abs(position - target) }).Where(candidate => candidate.Distance <= tolerance).OrderBy(candidate => candidate.Distance).FirstOrDefault();
        return nearest is null ? (position, false) : (nearest.Position, true);
    }

    /// <summary>
    /// Single-letter icons; any kind not listed falls back to "S".
    /// </summary>
    private static string IconFor(LayerKind kind) => kind switch
    {
        LayerKind.Text => "T",
        LayerKind.Media => "M",
        LayerKind.Character => "C",
        LayerKind.Audio => "A",
        LayerKind.Group => "G",
        _ => "S",
    };
}
