/*
 * Checks the projects the factories produce: a blank project, a linked starter project, sample
 * projects built from onboarding workflows, the initially selected object, and the reseeding of
 * social presets. Many asserts follow references between separate collections, such as layer ids
 * on clips, character ids on layers and asset ids on audio clips, so a factory step that breaks a
 * link shows up here.
 */
using Rentator.Core.Studio;

namespace Rentator.Tests.CoreStudio;

public class ProjectFactoryTests
{
    [Fact]
    public void BlankProjectHasOneEmptySceneTwoTracksSeededCatalogsAndNoSelection()
    {
        // A blank project still gets the seeded catalogs: seven templates, the presenter package
        // and two voiceover connections, with no layer or clip selected.
        var project = ProjectFactory.CreateBlankProject("Blank");

        var scene = Assert.Single(project.Scenes);
        Assert.Equal(("Scene 1", TimeSpan.FromSeconds(8), 0), (scene.Name, scene.Duration, scene.Layers.Count));
        Assert.Equal([TrackKind.Visual, TrackKind.Audio], project.TimelineTracks.Select(track => track.Kind));
        Assert.Equal(7, project.Templates.Count);
        Assert.Equal(["presenter-pack"], project.CharacterPackages.Select(package => package.Id));
        Assert.Equal(["manual-recorder", "imported-audio"], project.Settings.VoiceoverProviders.Connections.Select(item => item.ProviderId));
        Assert.Null(project.Selection.ActiveLayerId);
        Assert.Empty(project.Selection.SelectedClipIds);
    }

    [Fact]
    public void StarterProjectLinksLayersClipsAssetsAndSelectsTheTitleWithItsClip()
    {
        var project = ProjectFactory.CreateStarterProject("Starter");
        var layers = project.Scenes[0].Layers;
        var title = layers.Single(layer => layer.Kind == LayerKind.Text);
        var character = layers.Single(layer => layer.Kind == LayerKind.Character);
        var titleClip = project.TimelineTracks.SelectMany(track => track.Clips).Single(clip => clip.LayerId == title.Id);
        var audioClip = project.TimelineTracks.Single(track => track.Kind == TrackKind.Audio).Clips.Single();

        // The title layer and its own clip are both active and flagged as selected from the start.
        Assert.Equal((title.Id, titleClip.Id), (project.Selection.ActiveLayerId, project.Selection.ActiveClipId));
        Assert.True(title.IsSelected && titleClip.IsSelected);
        // The character layer points at the one avatar, which carries the nine package actions.
        Assert.Equal(project.Characters.Single().Id, character.CharacterId);
        Assert.Equal(9, project.Characters[0].Actions.Count);
        Assert.NotNull(title.TextFormatting);
        // The audio clip reuses the voiceover segment's asset. It also gets the audio clip's
        // waveform peaks as a distinct list with equal values.
        Assert.Equal(project.VoiceoverSegments[0].AudioAssetId, audioClip.AssetId);
        Assert.Equal(project.AudioClips[0].WaveformPeaks, audioClip.WaveformPeaks);
        Assert.NotSame(project.AudioClips[0].WaveformPeaks, audioClip.WaveformPeaks);
    }

    [Theory]
    [InlineData("doodle-video", 960, 540, true, false)]
    [InlineData("talking-character", 768, 960, false, true)]
    public void SampleProjectBuildsTheWorkflowsSceneTracksAndQueuedExport(string workflowId, int width, int height, bool doodle, bool lipsync)
    {
        var workflow = DesktopExperienceCatalog.SampleWorkflows().Single(item => item.Id == workflowId);

        var project = SampleProjectFactory.CreateSampleProject(workflow);

        var scene = Assert.Single(project.Scenes);
        var headline = scene.Layers.Single(layer => layer.Metadata["role"] == "headline");
        Assert.Equal(7, scene.Layers.Count);
        Assert.Equal((width, height), (project.Canvas.Width, project.Canvas.Height));
        // Portrait canvases zoom to 0.42 and landscape ones to 0.62, so the 768 by 960 canvas gets
        // 0.42.
        Assert.Equal(height > width ? 0.42 : 0.62, project.Canvas.Zoom);
        Assert.Equal(headline.Id, project.Selection.ActiveLayerId);
        // Only the doodle workflow gives the headline a doodle reveal and a two-keyframe clip.
        Assert.Equal(doodle, headline.DoodleReveal is not null);
        Assert.Equal(doodle, project.TimelineTracks.SelectMany(track => track.Clips).Single(clip => clip.LayerId == headline.Id).Keyframes.Count == 2);
        // Only the talking-character workflow links the avatar to the audio clip for lipsync.
        Assert.Equal(lipsync, project.LipsyncAssignments.Any(item => item.CharacterId == project.Characters.Single().Id && item.AudioClipId == project.AudioClips.Single().Id));
        Assert.Equal([TrackKind.Visual, TrackKind.Caption, TrackKind.Audio], project.TimelineTracks.Select(track => track.Kind));
        // The queued render and the export history entry share one output path.
        Assert.Equal(project.RenderQueue.Single().OutputPath, project.ExportHistory.Single().OutputPath);
    }

    [Fact]
    public void InitialSelectionFallsBackToTheFirstEditableLayerAndClearsStaleSelection()
    {
        var project = ProjectFactory.CreateStarterProject();
        var layers = project.Scenes[0].Layers;
        var character = layers.Single(layer => layer.Kind == LayerKind.Character);
        layers.Remove(character);
        layers.Insert(0, character);
        // The character is moved to the front and flagged as selected, so it is the first layer
        // and carries a stale selection.
        character.IsSelected = true;

        // An unknown preference skips the character at index 0, selects the first text layer and
        // clears the character's stale flag.
        ProjectFactory.SelectInitialEditorObject(project, "unknown");

        Assert.Equal(layers.First(layer => layer.Kind == LayerKind.Text).Id, Assert.Single(project.Selection.SelectedLayerIds));
        Assert.False(character.IsSelected);
        layers.Clear();
        // With no layers, every selection field is cleared.
        ProjectFactory.SelectInitialEditorObject(project);
        Assert.Equal((null, null, 0), (project.Selection.ActiveLayerId, project.Selection.ActiveClipId, project.Selection.SelectedClipIds.Count));
    }

    [Theory]
    [InlineData("social-21x9", false)]
    [InlineData("my-custom", true)]
    public void SeedingReplacesSocialPresetsOnlyWhenAnObsoleteOrMissingDefaultIsFound(string extraId, bool kept)
    {
        var project = ProjectFactory.CreateBlankProject();
        project.SocialPresets.Add(new SocialPlatformPreset { Id = extraId });

        ProjectFactory.SeedEditorCatalogs(project);

        Assert.Equal(kept, project.SocialPresets.Any(item => item.Id == extraId));
        Assert.Equal(kept ? 5 : 4, project.SocialPresets.Count);
    }
}
