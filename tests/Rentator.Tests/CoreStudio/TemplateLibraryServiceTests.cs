/*
 * Tests the template library over the templates seeded into a blank or starter project. It covers
 * search by text, category, favourites and recent use, favourite toggling, new projects from
 * templates with placeholder values, importing a template's scene into the current project, and
 * saving a scene back as a template. Creating a project records use on the template, and that
 * feeds both the recent filter and the default ordering.
 */
using Rentator.Core.Studio;

namespace Rentator.Tests.CoreStudio;

public class TemplateLibraryServiceTests
{
    private readonly TemplateLibraryService _templates = new();

    [Fact]
    public void SearchFiltersByTextCategoryFavouritesAndRecentUse()
    {
        var project = ProjectFactory.CreateBlankProject();

        // Search text is trimmed and compared without regard to case; only the social short
        // template matches 'vertical'.
        Assert.Equal(["template-social-short"], _templates.Search(project, " VERTICAL ").Select(item => item.Id));
        // Category matching also ignores case.
        Assert.Equal(["template-doodle"], _templates.Search(project, category: "doodle videos").Select(item => item.Id));
        Assert.Empty(_templates.Search(project, favoritesOnly: true));

        _templates.ToggleFavorite(project, "template-vsl");
        // Creating a project marks the template as recently used, even though the returned project
        // is discarded here.
        _templates.CreateProjectFromTemplate(project, "template-explainer");

        Assert.Equal(["template-vsl"], _templates.Search(project, favoritesOnly: true).Select(item => item.Id));
        Assert.Equal(["template-explainer"], _templates.Search(project, recentOnly: true).Select(item => item.Id));
        // With no filters, the most recently used template comes first.
        Assert.Equal("template-explainer", _templates.Search(project)[0].Id);
        // Toggling with an upper-cased id still finds the favourite and removes it.
        _templates.ToggleFavorite(project, "TEMPLATE-VSL");
        Assert.Empty(project.FavoriteTemplateIds);
    }

    [Theory]
    [InlineData(true, "Big sale")]
    [InlineData(false, "Your headline")]
    public void CreatingAProjectFromATemplateFillsPlaceholdersInACopy(bool provided, string headline)
    {
        var library = ProjectFactory.CreateBlankProject();
        // Passing null replacements leaves each placeholder at its default value.
        var replacements = provided ? new Dictionary<string, string> { ["{{headline}}"] = "Big sale" } : null;

        var project = _templates.CreateProjectFromTemplate(library, "template-promo-ad", replacements);

        var template = library.Templates.Single(item => item.Id == "template-promo-ad");
        Assert.Equal(headline, project.Scenes[0].Layers.Single(layer => layer.Kind == LayerKind.Text).Text);
        // The template's own starter project keeps its token, so the new project is built from a
        // copy.
        Assert.Equal("{{headline}}", template.StarterProject.Scenes[0].Layers[0].Text);
        Assert.NotEqual(template.StarterProject.ProjectId, project.ProjectId);
        // The new project takes the template's name, gets a fresh project id and records one
        // history entry for the template.
        Assert.Equal(("Launch offer", "template-promo-ad"), (project.Name, project.TemplateHistory.Single().TemplateId));
        Assert.NotNull(template.LastUsedAt);
    }

    [Fact]
    public void ImportingATemplateTwiceAddsScenesWithTheirOwnLayerIdsAndLinkedClips()
    {
        var project = ProjectFactory.CreateStarterProject();

        var first = _templates.ImportIntoCurrentProject(project, "template-talking-character");
        var second = _templates.ImportIntoCurrentProject(project, "template-talking-character");

        var layerIds = project.Scenes.SelectMany(scene => scene.Layers).Select(layer => layer.Id).ToList();
        // All layer ids across the three scenes are distinct, so each import assigns new ids
        // instead of reusing the template's.
        Assert.Equal(layerIds.Count, layerIds.Distinct().Count());
        // Each import appends one scene. The six tracks and four media assets are the totals after
        // both imports into the starter project.
        Assert.Equal(("Talking presenter scene", 3, 6), (second.Name, project.Scenes.Count, project.TimelineTracks.Count));
        Assert.Equal(4, project.MediaAssets.Count);
        foreach (var scene in new[] { first, second })
        {
            // Clips are found through their layer ids, so this also checks that each import's
            // three clips point at that import's own layers and carry the template id.
            var clips = project.TimelineTracks.SelectMany(track => track.Clips).Where(clip => scene.Layers.Any(layer => layer.Id == clip.LayerId)).ToList();
            Assert.Equal(3, clips.Count);
            Assert.All(clips, clip => Assert.Equal("template-talking-character", clip.SourceTemplateId));
        }
    }

    [Fact]
    public void SavingASceneAsATemplateMakesAReusableTemplate()
    {
        var project = ProjectFactory.CreateStarterProject("Launch");

        // Saving takes the aspect ratio from the canvas size and builds the preview path from a
        // lower-cased, hyphenated name with '#' dropped. The template's starter project has three
        // tracks.
        var template = _templates.SaveSceneAsTemplate(project, project.Scenes[0], "My Intro #2", "Ads");

        Assert.Contains(template, project.Templates);
        Assert.Equal(("1920:1080", "Templates/user/my-intro-2.webp", 3), (template.AspectRatio, template.PreviewMediaPath, template.StarterProject.TimelineTracks.Count));
        var placeholder = Assert.Single(template.Placeholders);
        // The title layer, named 'Kinetic title', becomes one text placeholder. Its token is built
        // from that name, and its default is the layer's current text.
        Assert.Equal(("{{kinetic-title}}", "Text", "Build the story"), (placeholder.Token, placeholder.Kind, placeholder.DefaultValue));

        var made = _templates.CreateProjectFromTemplate(project, template.Id, new Dictionary<string, string> { ["{{kinetic-title}}"] = "New title" });

        Assert.Equal("New title", made.Scenes[0].Layers[0].Text);
        // Filling the placeholder in the new project leaves the source scene's text unchanged.
        Assert.Equal("Build the story", project.Scenes[0].Layers[0].Text);
    }
}
