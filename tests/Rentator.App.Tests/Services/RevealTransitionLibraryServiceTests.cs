/*
 * Builds a temporary built-in assets folder holding a reveal-transitions manifest. It checks how
 * RevealTransitionLibraryService turns the entries into assets, both from an explicit root and
 * from the root given by the RENTATOR_BUILTIN_ASSETS_ROOT environment variable. Each test gets its
 * own folder from the constructor, and Dispose deletes it.
 */
using Rentator.App.Services;

namespace Rentator.App.Tests.Services;

public sealed class RevealTransitionLibraryServiceTests : IDisposable
{
    private readonly string _builtin = Directory.CreateTempSubdirectory("rentator-builtin-").FullName;

    public RevealTransitionLibraryServiceTests()
    {
        var root = Directory.CreateDirectory(Path.Combine(_builtin, "reveal-transitions")).FullName;
        Directory.CreateDirectory(Path.Combine(root, "mattes"));
        File.WriteAllBytes(Path.Combine(root, "mattes", "softWipe_left.mp4"), [0]);
        File.WriteAllBytes(Path.Combine(root, "mattes", "softWipe_left-strip.png"), [0]);
        // Only the first entry has both an id and an existing video; the second names a file that
        // is not there and the third has no id, and the tests expect both to be skipped.
        File.WriteAllText(Path.Combine(root, "manifest.json"), """
            {
              "items": [
                { "id": "Soft-Wipe", "videoPath": "mattes/softWipe_left.mp4", "previewStripPath": "mattes/softWipe_left-strip.png",
                  "previewStripFrameCount": 12, "durationSeconds": 12, "supportsConceal": false },
                { "id": "missing-video", "videoPath": "mattes/none.mp4" },
                { "videoPath": "mattes/softWipe_left.mp4" }
              ]
            }
            """);
    }

    public void Dispose() => Directory.Delete(_builtin, recursive: true);

    [Fact]
    public void Load_ReadsTheManifestOfAnExplicitRoot()
    {
        var asset = Assert.Single(new RevealTransitionLibraryService().Load(Path.Combine(_builtin, "reveal-transitions")));

        // The name Soft Wipe Left matches the video file name softWipe_left rather than the id
        // Soft-Wipe.
        Assert.Equal(("Soft Wipe Left", "Reveals"), (asset.Name, asset.CategoryDisplayName));
        Assert.Equal(Path.Combine(_builtin, "reveal-transitions", "mattes", "softWipe_left.mp4"), asset.VideoPath);
        Assert.EndsWith("softWipe_left-strip.png", asset.PreviewStripPath);
        Assert.Null(asset.PreviewPath);
        // The default length is clamped to 8 s; the matte's own length is not.
        Assert.Equal((TimeSpan.FromSeconds(12), TimeSpan.FromSeconds(8)), (asset.Duration, asset.DefaultDuration));
        // Reveal support is true without any manifest field, while conceal follows the manifest's
        // false; the id is kept exactly as written.
        Assert.Equal((true, false, "Soft-Wipe"), (asset.SupportsReveal, asset.SupportsConceal, asset.SourceResourceId));
    }

    [Fact]
    public void ResolveById_FindsTheAssetUnderTheBuiltInAssetsSetting()
    {
        // The variable is process-wide, so its old value is saved and put back in finally, even
        // when an assertion fails.
        var previous = Environment.GetEnvironmentVariable("RENTATOR_BUILTIN_ASSETS_ROOT");
        Environment.SetEnvironmentVariable("RENTATOR_BUILTIN_ASSETS_ROOT", _builtin);
        try
        {
            var service = new RevealTransitionLibraryService();

            // Looking up "soft-wipe" finds "Soft-Wipe", so ids match regardless of case; the entry
            // with a missing video resolves to null.
            Assert.Equal(12, service.ResolveById("soft-wipe")?.PreviewStripFrameCount);
            Assert.Null(service.ResolveById("missing-video"));
            Assert.Equal(Path.Combine(_builtin, "reveal-transitions"), service.DefaultRootPath);
        }
        finally
        {
            Environment.SetEnvironmentVariable("RENTATOR_BUILTIN_ASSETS_ROOT", previous);
        }
    }
}
