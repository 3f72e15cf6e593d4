/*
 * Turns a studio project into a preview plan plus a list of text diagnostics. BuildPreviewPlan
 * maps each scene and layer into plan records, then calls ValidateProject for project-wide checks.
 * ValidateProject walks the scenes, their layers and then the timeline clips, and never stops
 * early, so each problem found becomes one message in encounter order.
 */
using Rentator.Core.Studio;

namespace Rentator.Rendering.Preview;

public sealed class PreviewRenderService
{
    public PreviewPlan BuildPreviewPlan(StudioProject project)
    {
        var scenes = project.Scenes.Select(scene => new ScenePreviewPlan(
            scene.Id,
            scene.Name,
            scene.Duration,
            scene.Layers.Select(layer => new LayerPreviewPlan(
                layer.Id,
                layer.Name,
                layer.Kind,
                layer.Effects.Where(effect => effect.IsEnabled).Select(effect => effect.Name).ToList(),
                layer.EntranceTransition?.Name,
                layer.ExitTransition?.Name,
                layer.DoodleReveal is { Enabled: true },
                EffectStackValidator.Validate(layer.Effects).ToList())).ToList(),
            scene.OutTransition?.Name)).ToList();

        // Effect-stack warnings appear twice: unprefixed in each LayerPreviewPlan, and prefixed
        // with the layer name in these project diagnostics.
        var diagnostics = ValidateProject(project);
        return new PreviewPlan(project.ProjectId, project.Name, scenes, diagnostics);
    }

    public IReadOnlyList<string> ValidateProject(StudioProject project)
    {
        var diagnostics = new List<string>();
        // An empty scene list is reported but does not end validation; timeline clips are still
        // checked afterwards.
        if (project.Scenes.Count == 0)
        {
            diagnostics.Add("Project has no scenes.");
        }

        foreach (var scene in project.Scenes)
        {
            // Zero counts as invalid, so a scene lasting exactly TimeSpan.Zero is reported too.
            if (scene.Duration <= TimeSpan.Zero)
            {
                diagnostics.Add($"Scene '{scene.Name}' has invalid duration.");
            }

            foreach (var layer in scene.Layers)
            {
                diagnostics.AddRange(EffectStackValidator.Validate(layer.Effects).Select(warning => $"{layer.Name}: {warning}"));
                if (layer.Kind == LayerKind.Media && string.IsNullOrWhiteSpace(layer.AssetId))
                {
                    diagnostics.Add($"Layer '{layer.Name}' is media but has no asset.");
                }

                if (layer.Kind == LayerKind.Character && string.IsNullOrWhiteSpace(layer.CharacterId))
                {
                    diagnostics.Add($"Layer '{layer.Name}' is character but has no avatar.");
                }
            }
        }

        foreach (var track in project.TimelineTracks)
        {
            foreach (var clip in track.Clips)
            {
                // Zero and negative speeds are both flagged; for example, speeds of 0 and -1 on
                // two clips give two messages.
                if (clip.Speed <= 0)
                {
                    diagnostics.Add($"Clip '{clip.Name}' has invalid speed.");
                }
            }
        }

        return diagnostics;
    }
}

public sealed record PreviewPlan(
    string ProjectId,
    string ProjectName,
    IReadOnlyList<ScenePreviewPlan> Scenes,
    IReadOnlyList<string> Diagnostics);

public sealed record ScenePreviewPlan(
    string SceneId,
    string Name,
    TimeSpan Duration,
    IReadOnlyList<LayerPreviewPlan> Layers,
    string? OutTransition);

public sealed record LayerPreviewPlan(
    string LayerId,
    string Name,
    LayerKind Kind,
    IReadOnlyList<string> Effects,
    string? EntranceTransition,
    string? ExitTransition,
    bool HasDoodleReveal,
    IReadOnlyList<string> Warnings);
