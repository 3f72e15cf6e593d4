/*
 * Turns a studio project and an export quality profile into an immutable render plan, and declares
 * records for rendered video outputs and single-frame images. Problems are collected as diagnostic
 * strings rather than thrown, so a plan is always returned. The plan copies the profile settings,
 * forces watermarking off and derives its duration from both scenes and timeline clips.
 */
using Rentator.Core.Studio;

namespace Rentator.Rendering.Preview;

public sealed class ExportPipelineService
{
    public RenderPlan BuildRenderPlan(StudioProject project, ExportQualityProfile profile, string outputPath)
    {
        var diagnostics = new List<string>();
        if (profile.ApplyWatermark)
        {
            // A watermark request is only reported here; the plan below still sets ApplyWatermark
            // to false.
            diagnostics.Add("Watermarks are disabled by default and cannot be enabled by the default export profiles.");
        }

        if (project.Scenes.Count == 0)
        {
            diagnostics.Add("Project has no scenes to export.");
        }

        // Invalid values are still copied into the plan, so callers must check Diagnostics before
        // rendering.
        if (profile.Width <= 0 || profile.Height <= 0 || profile.FramesPerSecond <= 0)
        {
            diagnostics.Add("Export dimensions and FPS must be positive.");
        }

        var sceneDuration = TimeSpan.FromSeconds(project.Scenes.Sum(scene => scene.Duration.TotalSeconds));
        // The end of the latest clip sets the timeline length; with no clips this is zero.
        var clipDuration = project.TimelineTracks.SelectMany(track => track.Clips).Select(clip => clip.Start + clip.Duration).DefaultIfEmpty(TimeSpan.Zero).Max();
        // Example: scenes of 3s and 4s sum to 7s, and a clip starting at 5s lasting 4s ends at 9s,
        // so the duration is 9s. An empty project still gets 1s.
        var duration = TimeSpan.FromSeconds(Math.Max(1, Math.Max(sceneDuration.TotalSeconds, clipDuration.TotalSeconds)));

        return new RenderPlan(
            project.ProjectId,
            profile.Id,
            profile.Name,
            profile.Format,
            profile.Width,
            profile.Height,
            profile.FramesPerSecond,
            profile.BitrateMbps,
            outputPath,
            ApplyWatermark: false,
            profile.MixdownAudio,
            profile.TransparentBackground,
            project.Canvas.PreviewBackgroundMode,
            duration,
            profile.MotionRenderMethod,
            diagnostics);
    }
}

public sealed record RenderPlan(
    string ProjectId,
    string ProfileId,
    string ProfileName,
    ExportFormat Format,
    int Width,
    int Height,
    int FramesPerSecond,
    double BitrateMbps,
    string OutputPath,
    bool ApplyWatermark,
    bool MixdownAudio,
    bool TransparentBackground,
    string BackgroundMode,
    TimeSpan Duration,
    MotionRenderMethod MotionRenderMethod,
    IReadOnlyList<string> Diagnostics);

public sealed record RenderOutputResult(
    string OutputPath,
    string Backend,
    bool IsPlayable,
    long Bytes,
    IReadOnlyList<string> Diagnostics);

public sealed record RenderFrameImageResult(
    string OutputPath,
    double RequestedTimeSeconds,
    double RenderedTimeSeconds,
    int Width,
    int Height,
    long Bytes,
    IReadOnlyList<string> Diagnostics);
