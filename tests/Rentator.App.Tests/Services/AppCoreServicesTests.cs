/*
 * Calls the services the main view model is built with, each against a fresh temp folder that
 * Dispose deletes. MakeMedia and ReadPixels run ffmpeg, one to create short test clips and images
 * and the other to decode a frame back into RGB, so renders can be checked by pixel colour. Each
 * test builds its own project with ProjectFactory and passes the temp folder as the project, data
 * or global media root.
 */
using System.Diagnostics;
using Rentator.App.Services;
using Rentator.Core.Studio;
using Rentator.Rendering.Preview;

namespace Rentator.App.Tests.Services;

/// <summary>
/// The services the main view model is built with, called as the view model calls them. Media
/// and render tests need ffmpeg/ffprobe on PATH.
/// </summary>
public sealed class AppCoreServicesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own temp root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("rentator-services-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string MakeMedia(string name, string source)
    {
        var path = Path.Combine(_root, name);
        // Renders one second of a lavfi source: a ".png" name keeps only one frame, and any other
        // name keeps 25 frames, which at rate=25 is the whole second. The exit code is not
        // checked, so a failed ffmpeg run shows up later as a missing file.
        Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", source, "-t", "1", "-frames:v", name.EndsWith(".png") ? "1" : "25", path])!.WaitForExit();
        return path;
    }

    /// <summary>An image or video's first frame as RGB pixels, read by FFmpeg.</summary>
    private static Func<int, int, (int R, int G, int B)> ReadPixels(string path, int width, int height)
    {
        // Streams the first frame as packed rgb24 on standard output; width and height must be the
        // decoded frame's size, since both the buffer length and the pixel index are computed from
        // them.
        using var decode = Process.Start(new ProcessStartInfo("ffmpeg", ["-v", "error", "-i", path, "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "rgb24", "-"]) { RedirectStandardOutput = true })!;
        var pixels = new byte[width * height * 3];
        decode.StandardOutput.BaseStream.ReadExactly(pixels);
        decode.WaitForExit();
        // Pixel (x, y) starts at byte (y * width + x) * 3. For example, (40, 30) in a 192-wide
        // frame starts at (30 * 192 + 40) * 3 = 17400.
        return (x, y) => (pixels[(y * width + x) * 3], pixels[(y * width + x) * 3 + 1], pixels[(y * width + x) * 3 + 2]);
    }

    [Fact]
    public async Task MediaLibrary_ImportsIntoTheProjectAndTheGlobalLibrary_AndEditsEntries()
    {
        var video = MakeMedia("intro.mp4", "color=blue:size=64x36:rate=25");
        var image = MakeMedia("logo.png", "color=red:size=40x20");
        var projectFolder = Path.Combine(_root, "project");
        var project = ProjectFactory.CreateBlankProject();
        var library = new MediaLibraryService();

        // The second path does not exist, and Single checks that only the real video became an
        // asset.
        var asset = Assert.Single(await library.ImportAsync(project, projectFolder, [video, Path.Combine(_root, "none.mp4")], new Progress<double>()));
        Assert.Equal((AssetKind.Video, "Media/intro.mp4", 64), (asset.Kind, asset.ProjectRelativePath, asset.Width));
        // The duration only has to match one second to one decimal place.
        Assert.Equal(1, asset.Duration!.Value.TotalSeconds, 1);
        MediaLibraryService.EnsureVideoFilmstrip(projectFolder, asset);
        Assert.Equal(("ok", "12"), (asset.Metadata["filmstripStatus"], asset.Metadata["filmstripFrameCount"]));
        Assert.True(File.Exists(Path.Combine(projectFolder, asset.Metadata["filmstripPath"])));
        // The canvas still strip that the image export crops the playhead's frame from: twelve frames of the video.
        Assert.Equal("64", asset.Metadata["canvasStillstripFrameWidth"]);
        // The still strip holds twelve 64-pixel frames side by side, so it is 768 by 36 pixels.
        var still = ReadPixels(Path.Combine(projectFolder, asset.Metadata["canvasStillstripPath"]), 12 * 64, 36);
        // x = 11 * 64 + 32 = 736 is the centre of the twelfth frame, which must still be the blue
        // of the source video.
        Assert.True(still(11 * 64 + 32, 18) is { R: < 60, G: < 60, B: > 200 }, $"still {still(11 * 64 + 32, 18)}");

        // Global media: the view model relinks a placeholder into the global media root.
        var global = new MediaAsset { Name = "Logo" };
        // Relinking to an existing image fills in its kind and width, and files it under Media/ by
        // its file name.
        Assert.True(library.Relink(global, image, Path.Combine(_root, "GlobalMedia")));
        Assert.Equal((AssetKind.Image, 40, "Media/logo.png"), (global.Kind, global.Width, global.ProjectRelativePath));
        // A path that does not exist makes Relink return false.
        Assert.False(library.Relink(global, Path.Combine(_root, "gone.png"), _root));

        // The backslashes and the leading and trailing separators are removed, leaving
        // "Clips/Intro".
        library.SetFolder(asset, @"\Clips\Intro/");
        library.ToggleFavorite(asset);
        Assert.Equal("Clips/Intro", asset.Folder);
        // The query "INTRO video" matches regardless of case, together with the Video kind, the
        // favourite flag and the "Clips" folder, which is a parent of "Clips/Intro".
        Assert.Same(asset, Assert.Single(library.Search(project.MediaAssets, "INTRO video", AssetKind.Video, true, "Clips", null)));
        // "Clip" is only part of a folder name and matches nothing, even with an empty query and
        // no kind.
        Assert.Empty(library.Search(project.MediaAssets, "", null, false, "Clip", null));

        var layer = new Layer { AssetId = asset.Id };
        project.Scenes[0].Layers.Add(layer);
        // The asset is referenced three ways: by one layer, by a clip through that layer, and by a
        // clip through its own AssetId.
        project.TimelineTracks[0].Clips.AddRange([new TimelineClip { LayerId = layer.Id }, new TimelineClip { AssetId = asset.Id }]);
        var result = library.DeleteAsset(project, asset, projectFolder, deleteOwnedFile: true);
        // The expected 1 and 2 line up with the one layer and two clips added above.
        Assert.Equal(new MediaDeleteResult(1, 2, true), result);
        Assert.Empty(project.MediaAssets);
        Assert.False(File.Exists(library.BuildRevealInExplorerPath(asset, projectFolder)));
    }

    [Fact]
    public void MediaLibrary_DeletesAGlobalAsset_FromTheGlobalLibraryAndItsRoot_LeavingTheProjectFileOfTheSamePath()
    {
        var globalRoot = Path.Combine(_root, "GlobalMedia");
        var projectFolder = Path.Combine(_root, "project");
        // Both roots get a file at the same relative path, so the test can see which copy the
        // delete removes.
        foreach (var root in new[] { globalRoot, projectFolder })
        {
            Directory.CreateDirectory(Path.Combine(root, "Media"));
            File.WriteAllText(Path.Combine(root, "Media", "logo.png"), "");
        }
        var global = new MediaAsset { Name = "Logo", Kind = AssetKind.Image, ProjectRelativePath = "Media/logo.png" };
        var globalLibrary = new List<MediaAsset> { global };

        // As the view model deletes in Global scope: the asset's own root and library.
        new MediaLibraryService().DeleteAsset(ProjectFactory.CreateBlankProject(), global, globalRoot, deleteOwnedFile: true, globalLibrary);

        // The asset is removed from the list it was passed in, and only the file under the root
        // given to DeleteAsset is deleted.
        Assert.Empty(globalLibrary);
        Assert.False(File.Exists(Path.Combine(globalRoot, "Media", "logo.png")));
        Assert.True(File.Exists(Path.Combine(projectFolder, "Media", "logo.png")));
    }

    [Fact]
    public async Task Preferences_AndOnboarding_AreSavedAndLoadedBack_WithoutTypedKeys()
    {
        var service = new AppPreferencesService(_root);
        var preferences = await service.LoadPreferencesAsync();
        preferences.Theme = "Light";
        // A typed key is held in PendingCredentialValue; the check below shows it never reaches
        // preferences.json.
        preferences.Providers.Add(new ProviderPreference { ProviderId = "fish-audio", PendingCredentialValue = "typed-secret" });
        await service.SavePreferencesAsync(preferences);
        var onboarding = await service.LoadOnboardingAsync();
        // Completes only the active step, so exactly one step is complete after reloading.
        OnboardingWorkflow.CompleteStep(onboarding, onboarding.ActiveStepId);
        await service.SaveOnboardingAsync(onboarding);

        // A second service over the same folder reads what the first one saved.
        var loaded = await new AppPreferencesService(_root).LoadPreferencesAsync();
        Assert.Equal(("Light", "fish-audio"), (loaded.Theme, loaded.Providers.Last().ProviderId));
        Assert.DoesNotContain("typed-secret", File.ReadAllText(Path.Combine(_root, "preferences.json")));
        Assert.Equal(1, (await service.LoadOnboardingAsync()).Steps.Count(step => step.IsComplete));
    }

    [Fact]
    public async Task Preferences_FromAnEmptyDataFolder_AreTheCatalogDefaults()
    {
        var loaded = await new AppPreferencesService(_root).LoadPreferencesAsync();

        // An empty data folder yields the catalog defaults for that folder, with the projects root
        // at <root>/Projects.
        var defaults = DesktopExperienceCatalog.DefaultPreferences(_root);
        Assert.Equal(defaults.Providers.Select(item => item.ProviderId), loaded.Providers.Select(item => item.ProviderId));
        Assert.Equal(defaults.Shortcuts.Select(item => item.Gesture), loaded.Shortcuts.Select(item => item.Gesture));
        Assert.Equal(Path.Combine(_root, "Projects"), loaded.Storage.ProjectsRoot);
    }

    [Fact]
    public async Task RenderQueue_RendersAQueuedJobThroughTheCompositorAndFfmpeg()
    {
        var project = ProjectFactory.CreateBlankProject("Queue Demo");
        // A width of 63 is odd, yet the render still has to produce playable output.
        var profile = new ExportQualityProfile { Id = "tiny", Name = "Tiny", Format = ExportFormat.Mp4, Width = 63, Height = 36, FramesPerSecond = 5 };
        var queue = new BackgroundRenderQueueService();
        var item = Assert.Single(queue.EnqueueBatch(project, [profile], Path.Combine(_root, "Exports")));
        // This item is added after the batch and names a profile that does not exist. It fails,
        // while the batch item before it still completes.
        project.RenderQueue.Add(new RenderQueueItem { ProfileId = "unknown", OutputPath = "x.mp4" });

        await queue.ProcessSequentiallyAsync(project, null, CancellationToken.None, _root);

        // The output name is "<project name>-<profile id>" plus the format's extension, placed in
        // the exports folder.
        Assert.Equal(Path.Combine(_root, "Exports", "Queue Demo-tiny.mp4"), item.OutputPath);
        // 40 frames at 5 frames per second is eight seconds of output.
        Assert.Equal((RenderQueueStatus.Completed, 40, true), (item.Status, item.FramesRendered, item.ProducedPlayableOutput));
        Assert.Equal("Completed", project.ExportHistory.Single().Status);
        Assert.Equal(RenderQueueStatus.Failed, project.RenderQueue[1].Status);
    }

    [Fact]
    public async Task VideoRender_MixesTimelineAudioIntoTheBaseVideo_AndClampsAFrameToTheTimeline()
    {
        var project = ProjectFactory.CreateBlankProject("Render Demo");
        var tone = MakeMedia("tone.wav", "sine=frequency=440");
        var asset = new MediaAsset { Name = "tone", Kind = AssetKind.Audio, SourcePath = tone };
        project.MediaAssets.Add(asset);
        // A 0.5-second audio clip starting at 0.2 seconds; with MixdownAudio set, it has to be
        // mixed into the exported file.
        project.TimelineTracks.Add(new TimelineTrack { Kind = TrackKind.Audio, Clips = [new TimelineClip { AssetId = asset.Id, Start = TimeSpan.FromSeconds(0.2), Duration = TimeSpan.FromSeconds(0.5) }] });
        var profile = new ExportQualityProfile { Id = "tiny", Name = "Tiny", Format = ExportFormat.Mp4, Width = 64, Height = 36, FramesPerSecond = 5, MixdownAudio = true };
        var plan = new ExportPipelineService().BuildRenderPlan(project, profile, Path.Combine(_root, "base.mp4"));
        var render = new DesktopVideoRenderService();

        await render.RenderAsync(project, plan, null, CancellationToken.None, _root);
        // A requested time of 9999 seconds is clamped, so the still reports plan.Duration as its
        // time.
        var frame = await render.RenderFrameImageAsync(project, plan, 9999, Path.Combine(_root, "frame.png"), CancellationToken.None, _root);

        // ffprobe prints one codec type per stream, which must be a video stream followed by an
        // audio stream.
        var probe = Process.Start(new ProcessStartInfo("ffprobe", ["-v", "error", "-show_entries", "stream=codec_type", "-of", "csv=p=0", plan.OutputPath]) { RedirectStandardOutput = true })!;
        Assert.Equal(["video", "audio"], probe.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal((plan.Duration.TotalSeconds, true), (frame.RenderedTimeSeconds, frame.Bytes > 0));
    }

    [Fact]
    public async Task VideoRender_PaintsTheVideoFramesAndShapes_LeavesTextToTheOverlay_AndTheQueueRendersTheSameProject()
    {
        var project = ProjectFactory.CreateBlankProject("Media Demo");
        project.Scenes[0].Duration = TimeSpan.FromSeconds(1);
        var asset = new MediaAsset { Name = "red", Kind = AssetKind.Video, SourcePath = MakeMedia("red.mp4", "color=red:size=64x36:rate=25") };
        project.MediaAssets.Add(asset);
        // The layer positions are canvas coordinates; the frame is rendered at the profile's 192
        // by 108.
        var video = new Layer { Kind = LayerKind.Media, AssetId = asset.Id, X = 100, Y = 100, Width = 600, Height = 400 };
        var circle = new Layer { Kind = LayerKind.Shape, X = 900, Y = 100, Width = 400, Height = 400, Metadata = { ["rentator.shape.type"] = "circle", ["previewFill"] = "#00FF00" } };
        var text = new Layer { Kind = LayerKind.Text, Text = "Hello", X = 100, Y = 600, Width = 1000, Height = 250, Metadata = { ["previewFill"] = "#FFFFFF" } };
        project.Scenes[0].Layers.AddRange([video, circle, text]);
        project.TimelineTracks[0].Clips.Add(new TimelineClip { LayerId = video.Id, AssetId = asset.Id, Duration = TimeSpan.FromSeconds(1) });
        var profile = new ExportQualityProfile { Id = "small", Name = "Small", Format = ExportFormat.Mp4, Width = 192, Height = 108, FramesPerSecond = 5 };
        var plan = new ExportPipelineService().BuildRenderPlan(project, profile, Path.Combine(_root, "base.mp4"));

        var frame = await new DesktopVideoRenderService().RenderFrameImageAsync(project, plan, 0.5, Path.Combine(_root, "frame.png"), CancellationToken.None, _root);

        var pixel = ReadPixels(frame.OutputPath, 192, 108);
        // (40, 30) lies inside the video layer and has to show the red clip.
        Assert.True(pixel(40, 30) is { R: > 200, G: < 60, B: < 60 }, $"video {pixel(40, 30)}");
        // (110, 30) expects the circle's green fill. (91, 11) and (60, 72) expect the 0x11, 0x18,
        // 0x27 background: the first sits in the corner the circle leaves empty, the second where
        // the text layer lies, because text is not painted by this render.
        Assert.Equal([(0, 255, 0), (0x11, 0x18, 0x27), (0x11, 0x18, 0x27)], [pixel(110, 30), pixel(91, 11), pixel(60, 72)]);

        var queue = new BackgroundRenderQueueService();
        var item = Assert.Single(queue.EnqueueBatch(project, [profile], Path.Combine(_root, "Exports")));
        await queue.ProcessSequentiallyAsync(project, null, CancellationToken.None, _root);
        // The queue renders the same project through the backend named "FFmpeg media compositor"
        // and records the file's real size.
        Assert.Equal((RenderQueueStatus.Completed, true, "FFmpeg media compositor"), (item.Status, item.ProducedPlayableOutput, item.RenderBackend));
        Assert.Equal(new FileInfo(item.OutputPath).Length, item.OutputBytes);
    }

    [Fact]
    public void GenerationConfigurationCache_RoundTrips_AndTreatsAGarbledFileAsEmpty()
    {
        var cache = new DesktopGenerationConfigurationCache(_root);
        // With no cache file yet, Load returns null.
        Assert.Null(cache.Load());
        cache.Save(new DesktopGenerationConfigurationResponse(7, DateTimeOffset.UnixEpoch,
            [new("veo", "video", "google", "veo", "veo-3", "Veo 3", true, true, ["720p"], [8], 0.5m, null, true, false)]));

        var loaded = new DesktopGenerationConfigurationCache(_root).Load()!;
        Assert.Equal((7, "veo-3", 8), (loaded.Revision, loaded.Models[0].ModelId, loaded.Models[0].DurationsSeconds[0]));
        // Overwriting the file with invalid JSON makes the same instance's Load return null again,
        // so Load reads the file each time instead of keeping the earlier result.
        File.WriteAllText(Path.Combine(_root, "Cache", "generation-configuration.json"), "{");
        Assert.Null(cache.Load());
    }

    [Fact]
    public async Task Credentials_ABlankKeyIsNotStored_AndAMissingReferenceIsReported()
    {
        var service = new ProviderCredentialReferenceService(_root);
        var preferences = new AppPreferences();
        // A key that is only whitespace is not stored. The provider entry is still created, with
        // HasLocalCredential false and the message below.
        await service.SaveLocalCredentialAsync(preferences, "fish-audio", "  ");
        var provider = preferences.Providers.Single();
        Assert.Equal((false, "Enter an API key before saving."), (provider.HasLocalCredential, provider.LastTestResult));

        // Names an environment variable that is expected to be unset, so the reference test
        // reports it and clears HasCredentialReference.
        provider.CredentialEnvironmentVariable = "RENTATOR_TEST_UNSET_KEY";
        Assert.Equal("Environment variable RENTATOR_TEST_UNSET_KEY is not set.", service.TestCredentialReference(provider));
        Assert.False(provider.HasCredentialReference);
    }

    [Fact]
    public void FirstLaunchChecks_FlagAnUnwritableProjectsRoot_AndTheInstallerPlanIsRecorded()
    {
        // A plain file stands where a folder is needed, so the projects root beneath it cannot be
        // created; this makes the second of the three checks fail.
        var blocker = Path.Combine(_root, "file");
        File.WriteAllText(blocker, "");
        var preferences = new AppPreferences { Storage = { ProjectsRoot = Path.Combine(blocker, "Projects") } };

        var checks = new FirstLaunchService().Evaluate(preferences, _root, AppContext.BaseDirectory);
        Assert.Equal(new[] { true, false, true }, checks.Select(check => check.Passed));
        // Evaluate also creates the GlobalMedia folder under the data root.
        Assert.True(Directory.Exists(Path.Combine(_root, "GlobalMedia")));

        var plan = new InstallerPlanningService(_root).Plan();
        Assert.Contains(plan.Prerequisites, item => item.Name == "FFmpeg");
        // Plan writes a file at DevInstallSimulationPath, relative to the data root.
        Assert.True(File.Exists(Path.Combine(_root, plan.DevInstallSimulationPath)));
    }
}
