/*
 * Profiles a starter project and checks the four timed scenarios, their item counts and the pass
 * rule. It also checks that the results replace any stored earlier ones.
 */
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;

namespace Rentator.Tests.Persistence;

public sealed class EditorPerformanceProfilerTests
{
    [Fact]
    public void ProfileModerateProject_TimesFourScenariosOnPaddedCopiesAndStoresThem()
    {
        var project = ProjectFactory.CreateStarterProject("Profiled");
        var layerCount = project.Scenes[0].Layers.Count;
        project.Settings.Performance.ScenarioResults.Add(new PerformanceScenarioResult { Surface = "Earlier run" });

        var results = new EditorPerformanceProfiler().ProfileModerateProject(project);

        // Item counts come from padded copies: 1200 assets, 360 canvas items, 900 timeline items,
        // and 1 plus 900 for export.
        Assert.Equal(new[] { ("Asset browser", 1200), ("Canvas preview", 360), ("Timeline scrolling", 900), ("Export preparation", 1 + 900) },
            results.Select(result => (result.Surface, result.ItemCount)));
        Assert.All(results, result => Assert.Equal(result.ElapsedMilliseconds <= result.ThresholdMilliseconds, result.Passed));
        Assert.Equal(results, project.Settings.Performance.ScenarioResults);
        // The project keeps its 2 assets and its layer count, so the padding touches only copies.
        Assert.Equal((2, layerCount), (project.MediaAssets.Count, project.Scenes[0].Layers.Count));
    }
}
