/*
 * Exercises the project storage service under a temp AppData root across its whole file lifecycle.
 * This covers creating starter and blank projects, save and load round trips, Save As, duplicates,
 * draft promotion, autosave recovery, snapshots, archives, integrity reports, blocked saves,
 * layout settings and the recent list. Project folders sit under ProjectsRoot, named after the
 * sanitized project name plus a hyphenated suffix, with the .xzynproj file inside. Creating,
 * loading and duplicating push the file to the front of the recent list.
 */
using System.IO.Compression;
using System.Text.Json;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;

namespace Rentator.Tests.Persistence;

public sealed class ProjectStorageServiceTests : IDisposable
{
    /// <summary>
    /// Every created project folder must contain all seven of these subfolders.
    /// </summary>
    private static readonly string[] ProjectSubfolders = ["Media", "Thumbnails", "Exports", "Snapshots", "Waveforms", "PreviewCache", "Packages"];
    private readonly string _root = Directory.CreateTempSubdirectory("rentator-storage-").FullName;
    private readonly ProjectStorageService _storage;

    public ProjectStorageServiceTests() => _storage = new ProjectStorageService(Path.Combine(_root, "AppData"));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task CreateStarterAndBlank_LayOutProjectFoldersWithMediaPlaceholders()
    {
        // Both projects use the same name, with the slash sanitized to a hyphen, so only the
        // suffix tells their folders apart.
        var starter = await _storage.CreateAsync("Launch/Video");
        var blank = await _storage.CreateBlankAsync("Launch/Video");

        Assert.NotEqual(starter.ProjectFolder, blank.ProjectFolder);
        foreach (var location in new[] { starter, blank })
        {
            Assert.StartsWith(Path.Combine(_storage.ProjectsRoot, "Launch-Video-"), location.ProjectFolder);
            Assert.Equal(Path.Combine(location.ProjectFolder, "Launch-Video.xzynproj"), location.ProjectFilePath);
            Assert.True(File.Exists(location.ProjectFilePath));
            Assert.All(ProjectSubfolders, folder => Assert.True(Directory.Exists(Path.Combine(location.ProjectFolder, folder))));
        }

        Assert.Empty(blank.Project.MediaAssets);
        // Only the starter project ships placeholder media: an SVG mark and a WAV file whose first
        // four bytes are RIFF.
        Assert.True(File.Exists(Path.Combine(starter.ProjectFolder, "Media", "brand-mark.svg")));
        Assert.Equal("RIFF"u8.ToArray(), File.ReadAllBytes(Path.Combine(starter.ProjectFolder, "Media", "narration.wav"))[..4]);
        // The later-created blank project heads the recent list.
        Assert.Equal(new[] { blank.ProjectFilePath, starter.ProjectFilePath }, await _storage.LoadRecentAsync());
    }

    [Fact]
    public async Task SaveThenLoad_KeepsScenesLayersClipsAndMedia()
    {
        var created = await _storage.CreateAsync("Round trip");
        var project = created.Project;
        // A layer's text and the last track's first clip start are changed before saving, so the
        // round trip must carry these edits.
        project.Scenes[0].Layers[0].Text = "Edited title";
        project.TimelineTracks[^1].Clips[0].Start = TimeSpan.FromMilliseconds(750);
        await _storage.SaveAsync(project, created.ProjectFilePath);

        var loaded = await _storage.LoadAsync(created.ProjectFilePath);

        // Scenes and tracks are compared by their serialized JSON, so every serialized field must
        // survive.
        Assert.Equal(JsonSerializer.Serialize(project.Scenes), JsonSerializer.Serialize(loaded.Scenes));
        Assert.Equal(JsonSerializer.Serialize(project.TimelineTracks), JsonSerializer.Serialize(loaded.TimelineTracks));
        Assert.Equal(project.MediaAssets.Select(asset => (asset.Id, asset.Kind, asset.ProjectRelativePath, asset.Duration, asset.Metadata["source"])),
            loaded.MediaAssets.Select(asset => (asset.Id, asset.Kind, asset.ProjectRelativePath, asset.Duration, asset.Metadata["source"])));
        Assert.Equal((project.ProjectId, project.Characters[0].Id), (loaded.ProjectId, loaded.Characters[0].Id));
        // A freshly created and reloaded project yields no integrity findings.
        Assert.Empty(_storage.DiagnoseIntegrity(loaded, created.ProjectFolder).Findings);
    }

    [Fact]
    public async Task SaveAs_CopiesTheProjectFolderButNotItsProjectFile()
    {
        var source = await _storage.CreateAsync("Original");
        File.WriteAllText(Path.Combine(source.ProjectFolder, "Media", "take.wav"), "user media");
        var destination = Path.Combine(_root, "Elsewhere", "Copy.xzynproj");

        // Save As is given the source folder and file so it can copy the folder contents beside
        // the new file.
        var saved = await _storage.SaveAsAsync(source.Project, destination, source.ProjectFolder, source.ProjectFilePath);

        Assert.True(File.Exists(Path.Combine(_root, "Elsewhere", "Media", "take.wav")));
        // The old project file is not copied, and the file written at the new path records a Save
        // As snapshot.
        Assert.False(File.Exists(Path.Combine(_root, "Elsewhere", "Original.xzynproj")));
        Assert.Equal("Save As", (await _storage.LoadAsync(destination)).Snapshots[^1].Reason);
        Assert.Equal(destination, saved.ProjectFilePath);
    }

    [Fact]
    public async Task Duplicate_GivesANewIdAndFolderWithTheSourceMedia()
    {
        var source = await _storage.CreateAsync("Original");
        File.WriteAllText(Path.Combine(source.ProjectFolder, "Media", "take.wav"), "user media");

        // Duplicate reads the source file and writes a copy under a new project id and name.
        var copy = await _storage.DuplicateAsync(source.ProjectFilePath, "Copy");

        Assert.NotEqual(source.Project.ProjectId, copy.Project.ProjectId);
        // The duplicate's folder is Copy- plus the first eight characters of the new project id.
        Assert.Equal(Path.Combine(_storage.ProjectsRoot, $"Copy-{copy.Project.ProjectId[..8]}", "Copy.xzynproj"), copy.ProjectFilePath);
        Assert.True(File.Exists(Path.Combine(copy.ProjectFolder, "Media", "take.wav")));
        Assert.False(File.Exists(Path.Combine(copy.ProjectFolder, "Original.xzynproj")));
        // Layer ids are kept, and only the project id changes.
        Assert.Equal(source.Project.Scenes[0].Layers.Select(layer => layer.Id), copy.Project.Scenes[0].Layers.Select(layer => layer.Id));
        Assert.Equal(new[] { copy.ProjectFilePath, source.ProjectFilePath }, await _storage.LoadRecentAsync());
    }

    [Fact]
    public async Task PromoteDraft_MovesTheDraftWorkspaceIntoTheChosenFolder()
    {
        var project = ProjectFactory.CreateStarterProject("Draft");
        // A draft workspace already holds the starter media before any save.
        var draft = _storage.CreateDraftWorkspace(project);
        Assert.True(File.Exists(Path.Combine(draft, "Media", "narration.wav")));
        File.WriteAllText(Path.Combine(draft, "Media", "recorded.wav"), "take 1");
        File.WriteAllText(Path.Combine(draft, "draft.xzynproj"), "{}");
        var destination = Path.Combine(_root, "Chosen", "Final.xzynproj");

        // Promotion moves the draft's files beside the chosen project file and removes the draft.
        // It leaves out the draft's own .xzynproj.
        await _storage.PromoteDraftAsync(project, destination, draft);

        Assert.False(Directory.Exists(draft));
        Assert.True(File.Exists(Path.Combine(_root, "Chosen", "Media", "recorded.wav")));
        Assert.False(File.Exists(Path.Combine(_root, "Chosen", "draft.xzynproj")));
        // The promoted project's snapshot list holds a single First save entry.
        Assert.Equal("First save", Assert.Single((await _storage.LoadAsync(destination)).Snapshots).Reason);
    }

    [Fact]
    public async Task Autosave_ThenRecoverLatest_OpensItAsANewProject()
    {
        // With no autosave yet, recovery returns null.
        Assert.Null(await _storage.TryRecoverLatestAutosaveAsync());
        var created = await _storage.CreateAsync("Autosaved");
        created.Project.Scenes[0].Name = "Unsaved edit";

        var autosavePath = await _storage.SaveAutosaveAsync(created.Project, created.ProjectFilePath);
        var recovered = await _storage.TryRecoverLatestAutosaveAsync();

        // Autosaves live under AutosaveRoot, named after the project name and its full id.
        Assert.Equal(Path.Combine(_storage.AutosaveRoot, $"Autosaved-{created.Project.ProjectId}.autosave.xzynproj"), autosavePath);
        Assert.NotNull(recovered);
        // Recovery opens the autosave as a new project whose name gains a (Recovered) suffix, in a
        // new folder under ProjectsRoot.
        Assert.Equal(("Autosaved (Recovered)", "Unsaved edit"), (recovered.Project.Name, recovered.Project.Scenes[0].Name));
        Assert.StartsWith(Path.Combine(_storage.ProjectsRoot, "Autosaved (Recovered)-"), recovered.ProjectFolder);
        // The recovered project's snapshots are the autosave entry followed by the recovery entry.
        Assert.Equal(new[] { "Autosave", "Recovered autosave" }, recovered.Project.Snapshots.Select(snapshot => snapshot.Reason));
        Assert.True(File.Exists(recovered.ProjectFilePath));
        // Autosaving also added a snapshot to the live project, and restoring it into the original
        // folder brings back the unsaved scene name.
        var restored = await _storage.RestoreSnapshotAsync(created.Project.Snapshots[^1], created.ProjectFolder, created.ProjectFilePath);
        Assert.Equal("Unsaved edit", restored.Project.Scenes[0].Name);
    }

    [Fact]
    public async Task CreateSnapshot_ThenRestore_BringsBackTheSavedState()
    {
        var created = await _storage.CreateAsync("Snapshots");
        var sceneName = created.Project.Scenes[0].Name;
        // The snapshot is taken before the rename and save, so restoring it undoes them.
        var snapshot = await _storage.CreateSnapshotAsync(created.Project, created.ProjectFilePath, "Before cuts");
        created.Project.Scenes[0].Name = "After cuts";
        await _storage.SaveAsync(created.Project, created.ProjectFilePath);

        var restored = await _storage.RestoreSnapshotAsync(snapshot, created.ProjectFolder, created.ProjectFilePath);

        // Snapshot files go under Snapshots/, named by a 14-digit timestamp, the reason and 8 hex
        // characters.
        Assert.Matches(@"^Snapshots/\d{14}-Before cuts-[0-9a-f]{8}\.snapshot\.xzynproj$", snapshot.ProjectRelativePath);
        // Restoring writes the snapshot's state back to the project file. The returned project
        // ends with a snapshot naming the restored one.
        Assert.Equal(sceneName, (await _storage.LoadAsync(created.ProjectFilePath)).Scenes[0].Name);
        Assert.Equal("Restored from Before cuts", restored.Project.Snapshots[^1].Reason);
    }

    [Fact]
    public async Task Archive_ZipsTheProjectFolderWithItsManifest()
    {
        var created = await _storage.CreateAsync("Archived");
        var archivePath = Path.Combine(_root, "Archives", "archived.zip");

        var manifest = await _storage.ArchiveAsync(created.Project, created.ProjectFilePath, archivePath);

        using var zip = ZipFile.OpenRead(archivePath);
        var stored = JsonSerializer.Deserialize<ProjectArchiveManifest>(zip.GetEntry("rentator-archive-manifest.json")!.Open(), JsonSerializerOptions.Web)!;
        // The zip holds every manifest entry in manifest order, then the manifest itself as the
        // last entry.
        Assert.Equal(manifest.Entries.Select(entry => entry.RelativePath).Append("rentator-archive-manifest.json"), zip.Entries.Select(entry => entry.FullName));
        Assert.Equal(manifest.Entries.Select(entry => (entry.RelativePath, entry.Kind, entry.Bytes)), stored.Entries.Select(entry => (entry.RelativePath, entry.Kind, entry.Bytes)));
        Assert.Equal((created.Project.ProjectId, "Archived"), (stored.ProjectId, stored.ProjectName));
        Assert.Contains(("Archived.xzynproj", "Project"), manifest.Entries.Select(entry => (entry.RelativePath, entry.Kind)));
        Assert.Contains(("Media/narration.wav", "Media"), manifest.Entries.Select(entry => (entry.RelativePath, entry.Kind)));
        // Archiving also records the archive path as the single asset of the project's last asset
        // package.
        Assert.Equal(archivePath, created.Project.AssetPackages[^1].Assets.Single().RelativePath);
    }

    [Fact]
    public async Task DiagnoseIntegrity_FindsAMissingMediaFileAndABrokenClipReference()
    {
        var created = await _storage.CreateAsync("Integrity");
        var narration = created.Project.MediaAssets.Single(asset => asset.Kind == AssetKind.Audio);
        // Deleting the WAV and pointing a clip at a missing layer produce exactly these two
        // findings, in this order.
        File.Delete(Path.Combine(created.ProjectFolder, "Media", "narration.wav"));
        created.Project.TimelineTracks[0].Clips[0].LayerId = "deleted-layer";

        var report = _storage.DiagnoseIntegrity(created.Project, created.ProjectFolder);

        Assert.Equal(new[] { "MissingAsset", "BrokenLayerReference" }, report.Findings.Select(finding => finding.Code));
        Assert.Equal(narration.Id, report.Findings[0].AssetId);
        // Besides the finding, the asset itself is flagged missing, with a reason naming its
        // relative path.
        Assert.Equal((true, "Missing project file: Media/narration.wav"), (narration.IsMissing, narration.MissingReason));
    }

    [Fact]
    public async Task DiagnoseIntegrity_FlagsEveryKindOfGap_AndClearsAssetFlagsOnceRelinked()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "Gaps")).FullName;
        // This asset has a media path and a thumbnail path that do not exist yet. The second asset
        // has no path at all.
        var relinked = new MediaAsset { Name = "Clip", ProjectRelativePath = "Media/clip.mp4", ThumbnailPath = "Thumbnails/clip.png" };
        var project = new StudioProject
        {
            MediaAssets = [relinked, new MediaAsset { Name = "Pathless" }],
            TimelineTracks = [new TimelineTrack { Clips = [new TimelineClip { Name = "Orphan", AssetId = "gone-asset" }] }],
            Snapshots = [new ProjectSnapshot(), new ProjectSnapshot { ProjectRelativePath = "Snapshots/lost.snapshot.xzynproj" }]
        };

        var report = _storage.DiagnoseIntegrity(project, folder);

        // Findings come in this order: no scenes, the clip asset and its thumbnail, the pathless
        // asset, the clip pointing at an unknown asset, then the snapshot without a path and the
        // one whose file is missing.
        Assert.Equal(new[] { "MissingScene", "MissingAsset", "MissingThumbnail", "MissingAsset", "BrokenAssetReference", "SnapshotPathMissing", "SnapshotMissing" },
            report.Findings.Select(finding => finding.Code));
        // Both missing assets count as errors.
        Assert.Equal((true, 2), (report.HasErrors, report.MissingAssetCount));
        // A project with a scene and a pathless snapshot alone has no errors.
        Assert.False(_storage.DiagnoseIntegrity(new StudioProject { Scenes = [new Scene()], Snapshots = [new ProjectSnapshot()] }, folder).HasErrors);
        // Neither snapshot is marked restorable, and restoring the one whose file is missing
        // throws FileNotFoundException.
        Assert.All(project.Snapshots, snapshot => Assert.False(snapshot.IsRestorable));
        await Assert.ThrowsAsync<FileNotFoundException>(() => _storage.RestoreSnapshotAsync(project.Snapshots[1], folder, Path.Combine(folder, "Gaps.xzynproj")));

        Directory.CreateDirectory(Path.Combine(folder, "Media"));
        File.WriteAllText(Path.Combine(folder, "Media", "clip.mp4"), "relinked");
        // A second check after the clip file appears clears the asset's missing flag and reason.
        _storage.DiagnoseIntegrity(project, folder);
        Assert.Equal((false, ""), (relinked.IsMissing, relinked.MissingReason));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Save_RetriesTheReplaceWhileTheTargetIsBlocked_AndLeavesNoTempFile(bool blockGoesAway)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "Blocked")).FullName;
        var path = Path.Combine(folder, "Blocked.xzynproj");
        // Windows refuses to replace a file another handle holds; elsewhere a folder in its place refuses.
        FileStream? handle = OperatingSystem.IsWindows() ? new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None) : null;
        if (handle is null)
            Directory.CreateDirectory(path);
        var project = ProjectFactory.CreateBlankProject("Blocked");

        // The save is started without awaiting, so the block can be lifted while it runs.
        var save = _storage.SaveAsync(project, path);
        if (blockGoesAway)
        {
            // Waits for the temp file to appear, then keeps the block 600 ms longer so the replace
            // has to retry before the target frees up.
            while (Directory.GetFiles(folder, "*.tmp").Length == 0 && !save.IsCompleted)
                await Task.Delay(10);
            await Task.Delay(600);
            if (handle is null)
                Directory.Delete(path);
            handle?.Dispose();
            await save;
            Assert.Equal(project.ProjectId, (await _storage.LoadAsync(path)).ProjectId);
        }
        else
        {
            // When the block never goes away, the save ends with IOException.
            await Assert.ThrowsAsync<IOException>(() => save);
            handle?.Dispose();
        }

        // In both cases no temp file is left in the folder.
        Assert.Empty(Directory.GetFiles(folder, "*.tmp"));
    }

    [Fact]
    public async Task SaveAndLoadLayout_FallsBackToDefaultsForNoneOrBrokenFile()
    {
        // With no layout file yet, defaults are returned.
        Assert.Equal(new LayoutSettings().TimelineHeight, (await _storage.LoadLayoutAsync()).TimelineHeight);

        await _storage.SaveLayoutAsync(new LayoutSettings { TimelineHeight = 333, ActiveModule = "Audio", IsInspectorOpen = false });
        var layout = await _storage.LoadLayoutAsync();
        Assert.Equal((333d, "Audio", false), (layout.TimelineHeight, layout.ActiveModule, layout.IsInspectorOpen));

        // A broken layout file also falls back to defaults rather than throwing.
        File.WriteAllText(_storage.LayoutPath, "{ broken");
        Assert.Equal(new LayoutSettings().ActiveModule, (await _storage.LoadLayoutAsync()).ActiveModule);
    }

    [Fact]
    public async Task RecentProjects_KeepsTwelveNewestFirstWithoutDuplicates()
    {
        var paths = new List<string>();
        // Thirteen projects are created, one more than the list keeps, so the oldest falls off.
        for (var index = 0; index < 13; index++)
            paths.Add((await _storage.CreateBlankAsync($"Recent {index}")).ProjectFilePath);

        await _storage.LoadAsync(paths[5]);

        // paths[5] comes first because it was loaded last, then indexes 12 down to 1 without 5.
        // paths[0] is beyond the twelve-entry limit.
        var expected = Enumerable.Range(1, 12).Reverse().Where(index => index != 5).Select(index => paths[index]).Prepend(paths[5]);
        Assert.Equal(expected, await _storage.LoadRecentAsync());
    }
}
