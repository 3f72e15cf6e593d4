/*
 * Checks that ExportPipelineService turns a project and an export profile into a render plan, that
 * ExportRenderQueue logs a queued job in the project's export history and then completes it, and
 * that PreviewExportConsistencyService judges clip timing. Every test builds its own project and
 * service, so no state carries between them.
 */
using Rentator.Core.Studio;
using Rentator.Rendering.Preview;

namespace Rentator.Tests.Rendering;

public sealed class ExportPipelineTests
{
    [Fact]
    public void RenderPlanTakesTheProfileAndTheLongerOfScenesAndClips()
    {
        var project = ProjectFactory.CreateStarterProject();
        // This clip runs from 9 s to 12 s, and the plan is expected to last 12 s, the end of this
        // clip.
        project.TimelineTracks[0].Clips.Add(new TimelineClip { Start = TimeSpan.FromSeconds(9), Duration = TimeSpan.FromSeconds(3) });
        var profile = ExportProfileCatalog.Defaults().First(item => item.Id == "mp4-1080p");

        var plan = new ExportPipelineService().BuildRenderPlan(project, profile, "render.mp4");

        // The tuple compares all six plan fields in one assertion, so a failure shows every
        // mismatched value together.
        Assert.Equal((project.ProjectId, "mp4-1080p", ExportFormat.Mp4, 1920, 1080, 30), (plan.ProjectId, plan.ProfileId, plan.Format, plan.Width, plan.Height, plan.FramesPerSecond));
        Assert.Equal(TimeSpan.FromSeconds(12), plan.Duration);
        Assert.Equal("render.mp4", plan.OutputPath);
        Assert.False(plan.ApplyWatermark);
        Assert.Empty(plan.Diagnostics);
    }

    [Fact]
    public void RenderPlanReportsProblemsAndNeverWatermarks()
    {
        // A zero width on an empty project is expected to give three diagnostics in all. The
        // profile asks for a watermark, but the plan must still leave it off.
        var profile = new ExportQualityProfile { Id = "bad", Width = 0, Height = 720, FramesPerSecond = 30, ApplyWatermark = true };

        var plan = new ExportPipelineService().BuildRenderPlan(new StudioProject(), profile, "render.mp4");

        Assert.Equal(3, plan.Diagnostics.Count);
        Assert.False(plan.ApplyWatermark);
        // An empty project still gets a plan duration of 1 s, not zero.
        Assert.Equal(TimeSpan.FromSeconds(1), plan.Duration);
    }

    [Fact]
    public void QueuedJobIsRecordedInExportHistoryAndCompletes()
    {
        var project = ProjectFactory.CreateBlankProject();
        var queue = new ExportRenderQueue();

        var job = queue.Enqueue(project, "MP4 HD 1080p", "render.mp4");
        var completed = queue.Complete(job, ["Rendered 240 frames."]);

        var history = Assert.Single(project.ExportHistory);
        // The history entry keeps the status "Queued" that it was written with, while the queue's
        // own job moves to "Completed".
        Assert.Equal((job.Id, "MP4 HD 1080p", "render.mp4", "Queued"), (history.Id, history.Preset, history.OutputPath, history.Status));
        Assert.Equal(project.ProjectId, job.ProjectId);
        Assert.Equal("Completed", Assert.Single(queue.Jobs).Status);
        Assert.Equal(["Rendered 240 frames."], completed.Diagnostics);
    }

    /// <summary>
    /// The first row has a 0.3 s transition inside the 2 s clip and the in point before the out
    /// point. The second row's 3 s transition is longer than the clip. The third row's in point of
    /// 1 s is after its out point of 0.5 s.
    /// </summary>
    [Theory]
    [InlineData(0.3, 0.0, 1.0, true)]
    [InlineData(3.0, 0.0, 1.0, false)]
    [InlineData(0.3, 1.0, 0.5, false)]
    public void PreviewAndExportTimingAgree(double transitionSeconds, double inPoint, double outPoint, bool consistent)
    {
        var project = ProjectFactory.CreateStarterProject();
        var clip = project.TimelineTracks.SelectMany(track => track.Clips).First();
        clip.Duration = TimeSpan.FromSeconds(2);
        clip.TransitionOut = new TransitionInstance { Duration = TimeSpan.FromSeconds(transitionSeconds) };
        (clip.InPoint, clip.OutPoint) = (TimeSpan.FromSeconds(inPoint), TimeSpan.FromSeconds(outPoint));

        Assert.Equal(consistent, new PreviewExportConsistencyService().HasConsistentTiming(project));
    }
}
