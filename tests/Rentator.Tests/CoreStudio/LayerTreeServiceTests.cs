/*
 * Covers the layer tree service, which turns a scene's flat layer list into display nodes and
 * edits that list. It filters, marks the selection, groups and ungroups, renames, reorders,
 * duplicates, deletes and isolates. Most tests start from the starter project's first scene, whose
 * three layers are a title, a brand mark and a studio host in that order, and check layer order
 * and flags after each call.
 */
using Rentator.Core.Studio;

namespace Rentator.Tests.CoreStudio;

public class LayerTreeServiceTests
{
    private readonly LayerTreeService _tree = new();

    /// <summary>
    /// The query matches names without regard to case and also matches layer kinds: 'character'
    /// finds the host by its kind, not by its name.
    /// </summary>
    [Theory]
    [InlineData("", new[] { "Kinetic title", "Brand mark", "Studio Host" })]
    [InlineData("TITLE", new[] { "Kinetic title" })]
    [InlineData("character", new[] { "Studio Host" })]
    public void BuildFiltersByNameOrKindAndMarksTheSelection(string query, string[] names)
    {
        var project = ProjectFactory.CreateStarterProject();

        var nodes = _tree.Build(project.Scenes[0], project.Selection, query);

        Assert.Equal(names, nodes.Select(node => node.Name));
        // The starter project selects the title, so the first node is marked selected only when
        // the title comes first in the result.
        Assert.Equal(query is "" or "TITLE", nodes[0].IsSelected);
    }

    [Fact]
    public void GroupNestsMembersUnderANewGroupAndUngroupReleasesThem()
    {
        var scene = ProjectFactory.CreateStarterProject().Scenes[0];
        var (title, media) = (scene.Layers[0], scene.Layers[1]);

        // An empty name falls back to 'Group', and the group's bounds are expected at 60, 120 with
        // a size of 420 by 450.
        var group = _tree.Group(scene, [title.Id, media.Id], "");

        Assert.Equal(("Group", 60d, 120d, 420d, 450d), (group.Name, group.X, group.Y, group.Width, group.Height));
        var top = _tree.Build(scene);
        // Grouped members leave the top level, which now holds the new group and the ungrouped
        // host.
        Assert.Equal(["Group", "Studio Host"], top.Select(node => node.Name));
        // Children sit one level down, in the order their ids were passed.
        Assert.Equal([(title.Id, 1), (media.Id, 1)], top[0].Children.Select(node => (node.LayerId, node.Depth)));

        _tree.Ungroup(scene, group.Id);

        Assert.DoesNotContain(group, scene.Layers);
        // Ungrouping removes the group layer and clears both parent links on every remaining
        // layer.
        Assert.All(scene.Layers, layer => Assert.Null(layer.ParentGroupId ?? layer.GroupId));
        // Grouping an id that is not in the scene throws instead of creating an empty group.
        Assert.Throws<InvalidOperationException>(() => _tree.Group(scene, ["missing"], "G"));
    }

    [Fact]
    public void ALayerInAGroupByGroupIdAloneIsListedOnlyUnderItsGroup()
    {
        var group = new Layer { Name = "Group", Kind = LayerKind.Group };
        var member = new Layer { Name = "Member", GroupId = group.Id };
        var scene = new Scene { Layers = [group, member] };

        var nodes = _tree.Build(scene);

        Assert.Equal("Group", Assert.Single(nodes).Name);
        Assert.Equal("Member", Assert.Single(nodes[0].Children).Name);
        // A search that matches only the member still returns its group as the top node, so
        // matches are listed under their ancestors.
        Assert.Equal("Group", Assert.Single(_tree.Build(scene, query: "member")).Name);
    }

    [Fact]
    public void RenameReorderDuplicateAndDelete()
    {
        var scene = ProjectFactory.CreateStarterProject().Scenes[0];
        var (title, media, host) = (scene.Layers[0], scene.Layers[1], scene.Layers[2]);

        _tree.Rename(title, "  Headline ");
        // Names are trimmed, and a whitespace-only rename is ignored, leaving 'Headline'.
        _tree.Rename(title, " ");
        Assert.Equal("Headline", title.Name);

        // An index past the end clamps to the last position.
        _tree.Reorder(scene, title.Id, 99);
        Assert.Equal([media, host, title], scene.Layers);

        var copy = _tree.Duplicate(scene, media.Id);
        // The copy is inserted right after its source, which sits at index 0 after the reorder. It
        // is offset by 24 on both axes and gets a new id and its own Crop object.
        Assert.Equal(1, scene.Layers.IndexOf(copy));
        Assert.Equal(("Brand mark copy", media.X + 24, media.Y + 24), (copy.Name, copy.X, copy.Y));
        Assert.NotEqual(media.Id, copy.Id);
        Assert.NotSame(media.Crop, copy.Crop);

        var group = _tree.Group(scene, [copy.Id, host.Id], "G");
        // Deleting a group also removes its members, here the copy and the host.
        _tree.Delete(scene, group.Id);
        Assert.Equal([media, title], scene.Layers);
    }

    [Fact]
    public void IsolateHidesEveryOtherLayerAndShowAllRestoresThem()
    {
        var scene = ProjectFactory.CreateStarterProject().Scenes[0];

        // Ids match regardless of case, since the upper-cased id still isolates the brand mark.
        _tree.Isolate(scene, [scene.Layers[1].Id.ToUpperInvariant()]);

        Assert.Equal([false, true, false], scene.Layers.Select(layer => layer.IsVisible));
        Assert.True(scene.Layers[1].IsIsolated);
        _tree.ShowAll(scene);
        Assert.All(scene.Layers, layer => Assert.True(layer.IsVisible && !layer.IsIsolated));
    }
}
