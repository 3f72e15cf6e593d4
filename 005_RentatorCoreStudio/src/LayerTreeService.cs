/*
 * Reads a scene's flat Layers list as a tree for the sidebar and edits it. Group membership is
 * stored on each member as ParentGroupId or GroupId. Every method checks both fields, and Group
 * and Ungroup set or clear them together. Build picks the top-level layers and BuildNode recurses
 * into members, while the editing methods change list order, links or visibility flags in place.
 */
using System.Text.Json;

namespace Rentator.Core.Studio;

/// <summary>
/// Builds and mutates the nested layer tree used by the studio sidebar:
/// search, rename, reorder, duplicate, delete, group/ungroup, and
/// show/isolate visibility.
/// </summary>
public sealed class LayerTreeService
{
    /// <summary>
    /// Nested tree of layers, filtered by name/kind substring. Grouped
    /// layers appear as children of their group layer; ungrouped layers
    /// form the top level. Order mirrors <see cref="Scene.Layers"/>.
    /// </summary>
    public IReadOnlyList<LayerTreeNode> Build(Scene scene, SelectionState? selection = null, string query = "")
    {
        // ToDictionary throws if two group layers share an id.
        var groups = scene.Layers.Where(layer => layer.Kind == LayerKind.Group).ToDictionary(layer => layer.Id);
        return scene.Layers
            .Where(layer => string.IsNullOrWhiteSpace(query) || Matches(layer, scene, query))
            .Where(layer => !groups.ContainsKey(layer.ParentGroupId ?? "") && !groups.ContainsKey(layer.GroupId ?? ""))
            .Select(layer => BuildNode(layer, scene, selection, 0))
            .ToList();
    }

    public void Rename(Layer layer, string name)
    {
        // Blank names are ignored and the old name kept; other names are trimmed.
        layer.Name = string.IsNullOrWhiteSpace(name) ? layer.Name : name.Trim();
    }

    public void Reorder(Scene scene, string layerId, int newIndex)
    {
        var layer = scene.Layers.First(item => item.Id == layerId);
        scene.Layers.Remove(layer);
        // The clamp uses the count after removal, so any index past the end places the layer last.
        // With three layers, moving index 0 to 10 puts it at index 2.
        scene.Layers.Insert(Math.Clamp(newIndex, 0, scene.Layers.Count), layer);
    }

    public Layer Duplicate(Scene scene, string layerId)
    {
        var source = scene.Layers.First(item => item.Id == layerId);
        // The JSON round trip copies every property the serializer writes, group links included,
        // so a copy of a member stays in the same group. A group's members are not copied.
        var clone = Clone(source);
        clone.Id = Guid.NewGuid().ToString("N");
        clone.Name = source.Name + " copy";
        clone.X += 24;
        clone.Y += 24;
        // Inserted directly after the source, offset 24 units on each axis.
        scene.Layers.Insert(scene.Layers.IndexOf(source) + 1, clone);
        return clone;
    }

    /// <summary>
    /// Removes a layer, and any layer that belongs to it as its group.
    /// </summary>
    public void Delete(Scene scene, string layerId)
    {
        // Only direct members are removed. Layers inside a nested group point at that group rather
        // than this id, so they remain.
        scene.Layers.RemoveAll(layer => layer.Id == layerId || layer.ParentGroupId == layerId || layer.GroupId == layerId);
    }

    /// <summary>
    /// Wraps the given layers in a new group layer sized to their combined
    /// bounds, inserted above them in the tree.
    /// </summary>
    public Layer Group(Scene scene, IEnumerable<string> layerIds, string name)
    {
        var ids = layerIds.ToList();
        // Ids are matched exactly and unknown ids are skipped; if nothing matches, the method
        // throws.
        var selected = scene.Layers.Where(layer => ids.Contains(layer.Id)).ToList();
        if (selected.Count == 0)
        {
            throw new InvalidOperationException("Select at least one layer before grouping.");
        }

        // Bounds are the union of the members' boxes: (10,20,100×50) and (200,40,30×30) give x 10,
        // y 20, right 230 and bottom 70, so 220×50. Members keep their own positions.
        var x = selected.Min(layer => layer.X);
        var y = selected.Min(layer => layer.Y);
        var right = selected.Max(layer => layer.X + layer.Width);
        var bottom = selected.Max(layer => layer.Y + layer.Height);
        var group = new Layer
        {
            Name = string.IsNullOrWhiteSpace(name) ? "Group" : name,
            Kind = LayerKind.Group,
            Icon = "G",
            X = x,
            Y = y,
            Width = right - x,
            Height = bottom - y,
        };
        // The group goes to index 0 of the scene list, wherever the members sit.
        scene.Layers.Insert(0, group);
        foreach (var layer in selected)
        {
            layer.ParentGroupId = group.Id;
            layer.GroupId = group.Id;
        }
        return group;
    }

    public void Ungroup(Scene scene, string groupId)
    {
        foreach (var layer in scene.Layers.Where(layer => layer.ParentGroupId == groupId || layer.GroupId == groupId))
        {
            layer.ParentGroupId = null;
            layer.GroupId = null;
        }
        // Members are released first. The layer is removed only if it is a group, so a non-group
        // id just clears links pointing at it.
        scene.Layers.RemoveAll(layer => layer.Id == groupId && layer.Kind == LayerKind.Group);
    }

    public void Isolate(Scene scene, IEnumerable<string> layerIds)
    {
        // Ids compare case-insensitively here, unlike the exact matches elsewhere in this class.
        // Every layer not listed is hidden.
        var ids = layerIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var layer in scene.Layers)
        {
            layer.IsIsolated = ids.Contains(layer.Id);
            layer.IsVisible = ids.Contains(layer.Id);
        }
    }

    public void ShowAll(Scene scene)
    {
        foreach (var layer in scene.Layers)
        {
            layer.IsIsolated = false;
            layer.IsVisible = true;
        }
    }

    private LayerTreeNode BuildNode(Layer layer, Scene scene, SelectionState? selection, int depth)
    {
        return new LayerTreeNode
        {
            LayerId = layer.Id,
            ParentGroupId = layer.ParentGroupId ?? string.Empty,
            Name = layer.Name,
            Kind = layer.Kind,
            Icon = string.IsNullOrWhiteSpace(layer.Icon) ? layer.Kind.ToString()[0].ToString() : layer.Icon,
            ThumbnailPath = layer.ThumbnailPath,
            IsVisible = layer.IsVisible,
            IsLocked = layer.IsLocked,
            IsSelected = selection?.SelectedLayerIds.Contains(layer.Id) ?? layer.IsSelected,
            Depth = depth,
            Children = scene.Layers
                .Where(child => child.ParentGroupId == layer.Id || child.GroupId == layer.Id)
                .Select(child => BuildNode(child, scene, selection, depth + 1))
                .ToList(),
        };
    }

    private static bool Matches(Layer layer, Scene scene, string query)
    {
        return layer.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || layer.Kind.ToString().Contains(query, StringComparison.OrdinalIgnoreCase)
            || scene.Layers.Any(child => (child.ParentGroupId == layer.Id || child.GroupId == layer.Id) && Matches(child, scene, query));
    }

    private static Layer Clone(Layer source)
    {
        // The null-forgiving operator assumes deserializing a just-serialized layer yields an
        // object.
        var json = JsonSerializer.Serialize(source);
        return JsonSerializer.Deserialize<Layer>(json)!;
    }
}
