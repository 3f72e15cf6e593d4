/*
 * Drives one model through the modeling service from start to finish. It runs a first batch,
 * inspects the object it made, has a batch and an import rejected, imports an OBJ, then moves
 * through history between the two revisions. Each revision string returned is passed to the next
 * call as the expected revision, so the steps must run in this order. A failed batch or import
 * must leave the last good revision and its object data unchanged.
 */
using System.Text.Json.Nodes;

namespace Rentator.Tests.Modeling;

/// <summary>Edits through Blender: apply, inspect, import and history on one model.</summary>
public sealed class ModelingEditTests : IDisposable
{
    private readonly ModelingTestKit _kit = new();

    /// <summary>
    /// The four operations run in order: a material, a cube that uses it, a one-triangle mesh, and
    /// a bevel on the cube. The result therefore lists two objects and counts four operations.
    /// </summary>
    private const string Batch = """
        [ { "op": "material", "name": "Red", "baseColor": [0.8, 0.1, 0.1], "roughness": 0.4 },
          { "op": "add_primitive", "type": "cube", "id": "box", "location": [0, 0.5, 0], "material": "Red" },
          { "op": "add_mesh", "id": "tri", "vertices": [[0, 0, 0], [1, 0, 0], [0, 1, 0]], "faces": [[0, 1, 2]] },
          { "op": "add_modifier", "object": "box", "type": "bevel", "width": 0.05 } ]
        """;

    [Fact]
    public async Task BatchesAndImportsBecomeRevisionsAndFailuresLeaveTheSourceUnchanged()
    {
        var id = await _kit.CreateAsync();
        // A new document has no revision yet, so the first batch expects null.
        var first = await _kit.ApplyAsync(id, null, Batch);
        var revision = first["revision"]!.GetValue<string>();
        Assert.Equal(["box", "tri"], first["objects"]!.AsArray().Select(o => o!["id"]!.GetValue<string>()));
        Assert.Equal("Red", first["materials"]![0]!["name"]!.GetValue<string>());
        Assert.Equal(4, first["operations"]!.GetValue<int>());
        // A plain cube is 12 triangles and the mesh adds 1, which makes 13 without the bevel. A
        // count above 13 shows the bevel reached the statistics.
        Assert.True(first["statistics"]!["triangles"]!.GetValue<int>() > 13, "the bevel adds faces");
        Assert.True(File.Exists(first["previewPath"]!.GetValue<string>()));

        var box = (await _kit.Service.InspectAsync(id, "box"))["object"]!;
        Assert.Equal([0.0, 0.5, 0.0], box["location"]!.AsArray().Select(v => v!.GetValue<double>()));
        // Inspection still reports the cube's 8 vertices, even though the statistics counted the
        // bevel.
        Assert.Equal(8, box["mesh"]!["vertices"]!.AsArray().Count);

        // "0123" is not the current revision, so the job ends with a revision conflict error.
        var stale = await _kit.FinishAsync(_kit.Service.Apply(id, "0123", JsonNode.Parse(Batch)!.AsArray()));
        Assert.Contains("Revision conflict", stale["error"]!.GetValue<string>());
        // The transform is valid but the delete names an object that does not exist. The error
        // gives the operation's 1-based index and op name, and the checks below show the transform
        // was not kept either.
        var failed = await _kit.FinishAsync(_kit.Service.Apply(id, revision,
            JsonNode.Parse("""[ { "op": "transform", "object": "box", "location": [5, 5, 5] }, { "op": "delete", "object": "lamp" } ]""")!.AsArray()));
        Assert.Equal("Failed", failed["state"]!.GetValue<string>());
        Assert.Contains("Operation 2 (delete): No object has id 'lamp'", failed["error"]!.GetValue<string>());
        var unchanged = await _kit.Service.InspectAsync(id, "box");
        Assert.Equal(revision, unchanged["revision"]!.GetValue<string>());
        Assert.Equal(0.5, unchanged["object"]!["location"]![1]!.GetValue<double>());

        // Plain text saved under a .glb name makes the import job fail, and Blender's glTF parse
        // message is passed through in the error.
        var broken = Path.Combine(_kit.Root, "broken.glb");
        await File.WriteAllTextAsync(broken, "not a model");
        var refused = await _kit.FinishAsync(_kit.Service.Import(id, revision, broken));
        Assert.Equal("Blender failed: Error: Bad glTF: json error: Expecting value: line 1 column 1 (char 0)", refused["error"]!.GetValue<string>());

        var obj = Path.Combine(_kit.Root, "tetra.obj");
        // Four vertices and four triangular faces in OBJ form, making one object named Tetra.
        await File.WriteAllTextAsync(obj, "o Tetra\nv 0 0 0\nv 1 0 0\nv 0 1 0\nv 0 0 1\nf 1 3 2\nf 1 2 4\nf 1 4 3\nf 2 3 4\n");
        var imported = await _kit.FinishAsync(_kit.Service.Import(id, revision, obj));
        Assert.True(imported["state"]!.GetValue<string>() == "Completed", imported["error"]?.GetValue<string>());
        var objects = imported["result"]!["objects"]!.AsArray();
        // The import was made against the batch revision, so the result has its two objects plus
        // Tetra with 4 triangles.
        Assert.Equal(3, objects.Count);
        Assert.Equal(4, objects.Single(o => o!["name"]!.GetValue<string>() == "Tetra")!["triangles"]!.GetValue<int>());
        var second = imported["result"]!["revision"]!.GetValue<string>();

        // History: undo, redo, a named checkpoint, and restoring it or a revision id.
        var undone = ModelingTestKit.Node(await _kit.Service.HistoryAsync(id, "undo", null, second));
        Assert.Equal(revision, undone["revision"]!.GetValue<string>());
        Assert.Equal(2, undone["objects"]!.AsArray().Count);
        var redone = ModelingTestKit.Node(await _kit.Service.HistoryAsync(id, "redo", null, revision));
        Assert.Equal(second, redone["revision"]!.GetValue<string>());
        // The checkpoint "imported" records the second revision. Restore accepts either a revision
        // id (here moving back to the first) or a checkpoint name (moving forward to the second).
        await _kit.Service.HistoryAsync(id, "checkpoint", "imported", second);
        await _kit.Service.HistoryAsync(id, "restore", revision, second);
        var restored = ModelingTestKit.Node(await _kit.Service.HistoryAsync(id, "restore", "imported", revision));
        Assert.Equal(second, restored["revision"]!.GetValue<string>());
        Assert.Equal(second, restored["checkpoints"]!["imported"]!.GetValue<string>());
        // The current revision is now the second one, so undo with the first as the expected
        // revision throws. An unknown action throws ArgumentException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _kit.Service.HistoryAsync(id, "undo", null, revision));
        await Assert.ThrowsAsync<ArgumentException>(() => _kit.Service.HistoryAsync(id, "rewind", null, second));
    }

    public void Dispose() => _kit.Dispose();
}
