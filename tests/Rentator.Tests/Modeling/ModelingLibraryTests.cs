/*
 * Covers the modeling document library. It creates documents with trimmed names, either in the
 * default library or in a chosen folder, and lists and reopens them from a fresh service over the
 * same root. It also adds reference images and reads the capabilities report.
 */
using Rentator.Modeling;

namespace Rentator.Tests.Modeling;

public sealed class ModelingLibraryTests : IDisposable
{
    private readonly ModelingTestKit _kit = new();

    [Fact]
    public async Task DocumentsAreCreatedListedAndOpenedFromTheLibraryIndex()
    {
        // The name is trimmed, and a new document has no revision and zero triangles.
        var empty = ModelingTestKit.Node(await _kit.Service.CreateAsync("  Chair  "));
        Assert.Equal("Chair", empty["name"]!.GetValue<string>());
        Assert.Null(empty["revision"]);
        Assert.Equal(0, empty["statistics"]!["triangles"]!.GetValue<int>());

        var folder = Path.Combine(_kit.Root, "picked");
        // With a folder given, the document file is model.rentator3d inside it. A second document
        // in the same folder throws IOException, and a blank name throws ArgumentException.
        var picked = ModelingTestKit.Node(await _kit.Service.CreateAsync("Table", folder));
        Assert.Equal(Path.Combine(folder, "model.rentator3d"), picked["documentPath"]!.GetValue<string>());
        await Assert.ThrowsAsync<IOException>(() => _kit.Service.CreateAsync("Second", folder));
        await Assert.ThrowsAsync<ArgumentException>(() => _kit.Service.CreateAsync(" "));

        // A new service reads the library index; a document moved elsewhere opens from its new place.
        using var reopened = new ModelingService(_kit.Root);
        Assert.Equal(2, ModelingTestKit.Node(new { items = reopened.List() })["items"]!.AsArray().Count);
        var moved = Path.Combine(_kit.Root, "moved");
        Directory.Move(folder, moved);
        // Opening by the new path returns the same document id with the updated path. A file that
        // is not a document throws InvalidDataException.
        var opened = ModelingTestKit.Node(await reopened.OpenAsync(Path.Combine(moved, "model.rentator3d")));
        Assert.Equal(picked["documentId"]!.GetValue<string>(), opened["documentId"]!.GetValue<string>());
        Assert.Equal(Path.Combine(moved, "model.rentator3d"), opened["documentPath"]!.GetValue<string>());
        await Assert.ThrowsAsync<InvalidDataException>(() => reopened.OpenAsync(Path.Combine(moved, "model.json")));
    }

    [Fact]
    public async Task ReferenceImagesAreCopiedIntoTheModelFolder()
    {
        var id = await _kit.CreateAsync();
        var image = Path.Combine(_kit.Root, "front.png");
        // Four bytes are written under a .png name. The copy is stored as references/ plus 32 hex
        // characters with the source's extension, and a .gif path is refused.
        await File.WriteAllBytesAsync(image, [0x89, 0x50, 0x4E, 0x47]);
        var inspected = ModelingTestKit.Node(await _kit.Service.AddReferenceAsync(id, image));
        var reference = inspected["references"]!.AsArray().Single()!.GetValue<string>();
        Assert.Matches("^references/[0-9a-f]{32}\\.png$", reference);
        Assert.True(File.Exists(Path.Combine(_kit.Service.GetFolder(id), reference)));
        await Assert.ThrowsAsync<ArgumentException>(() => _kit.Service.AddReferenceAsync(id, Path.ChangeExtension(image, ".gif")));
    }

    [Fact]
    public void CapabilitiesReportBlenderAndTheOperationCatalogue()
    {
        // Capabilities report that Blender was found, a +Y up axis, and an operation list that
        // includes add_primitive.
        var capabilities = _kit.Service.Capabilities();
        Assert.True(capabilities["blenderAvailable"]!.GetValue<bool>());
        Assert.Equal("+Y", capabilities["coordinates"]!["upAxis"]!.GetValue<string>());
        Assert.Contains(capabilities["operations"]!.AsArray(), operation => operation!["op"]!.GetValue<string>() == "add_primitive");
    }

    public void Dispose() => _kit.Dispose();
}
