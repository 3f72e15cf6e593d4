/*
 * Stores studio projects as indented camel-case JSON files with the .xzynproj extension, each in
 * its own folder under an app-data root, and keeps a recent-projects list and a layout file beside
 * them. Every project-file write goes through SaveAsync, which serializes to a hidden temporary
 * file in the target folder and then moves it over the target with retries. Create, Save As,
 * duplicate, draft promotion, autosave, recovery, snapshot, restore and archive all build on that
 * path, and most of them add a ProjectSnapshot entry before saving so the entry is persisted with
 * the file. LoadAsync records the path as recent and runs DiagnoseIntegrity, which updates asset
 * and snapshot flags in place. Placeholder files are written for absent Media/ assets so new or
 * promoted projects have files on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Rentator.Core.Studio;

namespace Rentator.Persistence.Projects;

public sealed class ProjectStorageService
{
    /// <summary>
    /// Shared by project files, layout, the recent list and the archive manifest, so reads and
    /// writes agree on camel-case names. CloneForDuplicate does not use these options; its round
    /// trip stays in memory with default options.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// A null root falls back to LocalApplicationData/Rentator/Studio; a given root redirects every
    /// path property below. Nothing is created here: each writing method creates the folders it
    /// needs.
    /// </summary>
    public ProjectStorageService(string? appDataRoot = null)
    {
        AppDataRoot = appDataRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Rentator",
            "Studio");
    }

    public string AppDataRoot { get; }

    /// <summary>
    /// The path properties are recomputed from AppDataRoot on each access and do not check that
    /// anything exists.
    /// </summary>
    public string ProjectsRoot => Path.Combine(AppDataRoot, "Projects");

    public string DraftsRoot => Path.Combine(AppDataRoot, "Drafts");

    public string AutosaveRoot => Path.Combine(AppDataRoot, "Autosave");

    public string LayoutPath => Path.Combine(AppDataRoot, "layout.json");

    public string RecentProjectsPath => Path.Combine(AppDataRoot, "recent-projects.json");

    /// <summary>
    /// Starts from the starter project; CreateBlankAsync differs only in using a blank project, and
    /// both share CreateFromProjectAsync.
    /// </summary>
    public async Task<ProjectLocation> CreateAsync(string name, CancellationToken cancellationToken = default)
    {
        var project = ProjectFactory.CreateStarterProject(name);
        return await CreateFromProjectAsync(project, name, cancellationToken);
    }

    public async Task<ProjectLocation> CreateBlankAsync(string name, CancellationToken cancellationToken = default)
    {
        var project = ProjectFactory.CreateBlankProject(name);
        return await CreateFromProjectAsync(project, name, cancellationToken);
    }

    private async Task<ProjectLocation> CreateFromProjectAsync(StudioProject project, string name, CancellationToken cancellationToken)
    {
        // The sanitized name is used for both the folder and the file name.
        var safeName = FileNameSanitizer.Sanitize(name);
        // The folder gets the first 8 characters of ProjectId, so two projects with the same name
        // land in different folders. For name "Demo" and an id beginning "3f9a1c2e" this gives
        // Projects/Demo-3f9a1c2e/Demo.xzynproj. The range slice throws if ProjectId is shorter
        // than 8 characters.
        var folder = Path.Combine(ProjectsRoot, $"{safeName}-{project.ProjectId[..8]}");
        // Folders come first because the placeholders are written into Media.
        EnsureProjectFolders(folder);
        EnsureProjectAssetPlaceholders(project, folder);

        var path = Path.Combine(folder, $"{safeName}.xzynproj");
        await SaveAsync(project, path, cancellationToken);
        // Recorded as recent only after the save, so the list names a file that was written.
        await AddRecentAsync(path, cancellationToken);
        return new ProjectLocation(project, path, folder);
    }

    /// <summary>
    /// Every project file passes through here: write a temporary sibling, then swap it in, so a
    /// failed or cancelled serialization leaves the previous file untouched.
    /// </summary>
    public async Task SaveAsync(StudioProject project, string projectFilePath, CancellationToken cancellationToken = default)
    {
        var fullProjectFilePath = Path.GetFullPath(projectFilePath);
        var projectFolder = Path.GetDirectoryName(fullProjectFilePath)
            ?? throw new InvalidOperationException("The project path does not have a folder.");
        // The temporary file sits in the same folder, so the later move stays on one volume and is
        // a rename. It has a leading dot and a random GUID, e.g. ".Demo.xzynproj.<32 hex>.tmp", so
        // two saves of the same file never share a temporary name.
        var temporaryFilePath = Path.Combine(projectFolder, $".{Path.GetFileName(fullProjectFilePath)}.{Guid.NewGuid():N}.tmp");

        // Stamped on the caller's object before serializing so the file carries it; the change
        // stays on the object even if the save then fails.
        project.UpdatedAt = DateTimeOffset.UtcNow;
        Directory.CreateDirectory(projectFolder);

        try
        {
            // CreateNew fails rather than reuse an existing file, and FileShare.None keeps others
            // out while writing. The block disposes the stream before the move, which cannot
            // rename a file that is still open.
            await using (FileStream stream = new(
                temporaryFilePath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                useAsync: true))
            {
                await JsonSerializer.SerializeAsync(stream, project, _jsonOptions, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }

            // Only reached after serialization and flush have completed.
            await ReplaceProjectFileAsync(temporaryFilePath, fullProjectFilePath, cancellationToken);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this only clears leftovers
            // from failed or cancelled saves.
            if (File.Exists(temporaryFilePath))
            {
                File.Delete(temporaryFilePath);
            }
        }
    }

    /// <summary>
    /// Reading throws on a missing file or malformed JSON before anything is recorded as recent.
    /// </summary>
    public async Task<StudioProject> LoadAsync(string projectFilePath, CancellationToken cancellationToken = default)
    {
        var project = await ReadProjectFileAsync(projectFilePath, cancellationToken);

        await AddRecentAsync(projectFilePath, cancellationToken);
        // The report is discarded here, but the call still updates each asset's
        // IsMissing/MissingReason and each snapshot's IsRestorable on the returned project,
        // resolved against the file's folder.
        DiagnoseIntegrity(project, Path.GetDirectoryName(projectFilePath)!);
        return project;
    }

    /// <summary>
    /// A draft lives in Drafts/&lt;full ProjectId&gt; with the standard subfolders and placeholders
    /// but no project file; the returned folder is what PromoteDraftAsync later takes as
    /// draftFolder.
    /// </summary>
    public string CreateDraftWorkspace(StudioProject project)
    {
        var folder = Path.Combine(DraftsRoot, project.ProjectId);
        EnsureProjectFolders(folder);
        EnsureProjectAssetPlaceholders(project, folder);
        return folder;
    }

    public async Task<ProjectLocation> PromoteDraftAsync(StudioProject project, string destinationProjectFilePath, string draftFolder, CancellationToken cancellationToken = default)
    {
        var destinationFolder = Path.GetDirectoryName(destinationProjectFilePath)
            ?? throw new InvalidOperationException("The destination project path does not have a folder.");
        Directory.CreateDirectory(destinationFolder);

        // Full paths are compared ignoring case so a draft that already is the destination is
        // neither copied onto itself nor deleted afterwards along with the project.
        var hasDraftWorkspace = Directory.Exists(draftFolder)
            && !Path.GetFullPath(draftFolder).Equals(Path.GetFullPath(destinationFolder), StringComparison.OrdinalIgnoreCase);
        if (hasDraftWorkspace)
        {
            // Root-level .xzynproj files are skipped so no stray project file from the draft lands
            // next to the destination file.
            CopyDirectory(draftFolder, destinationFolder, null, excludeRootProjectFiles: true);
        }

        EnsureProjectFolders(destinationFolder);
        // Added before SaveAsync so the first saved file already contains this entry.
        project.Snapshots.Add(new ProjectSnapshot
        {
            Reason = "First save",
            ProjectFilePath = destinationProjectFilePath,
            ProjectRelativePath = Path.GetFileName(destinationProjectFilePath),
            ConflictNotes = "Copied the temporary draft workspace into the selected project folder before finalizing the first save."
        });

        await SaveAsync(project, destinationProjectFilePath, cancellationToken);

        if (hasDraftWorkspace)
        {
            // Runs only after the save succeeded, so a failed save keeps the draft for another
            // try; deletion errors are swallowed.
            TryDeleteDirectory(draftFolder);
        }

        // Fills in Media/ files the draft did not provide; existing copied files are left alone.
        EnsureProjectAssetPlaceholders(project, destinationFolder);
        // A failure to update the recent list does not fail the promotion, since the project file
        // is already written.
        await TryAddRecentAsync(destinationProjectFilePath, cancellationToken);
        return new ProjectLocation(project, destinationProjectFilePath, destinationFolder);
    }

    /// <summary>
    /// Tries the move up to 6 times. An IOException on attempts 1 to 5 waits 150 × attempt ms (150,
    /// 300, 450, 600, 750 ms, 2250 ms in all) and retries; on attempt 6 the filter is false, so
    /// that IOException propagates unchanged. Other exception types propagate at once.
    /// </summary>
    private static async Task ReplaceProjectFileAsync(string temporaryFilePath, string projectFilePath, CancellationToken cancellationToken)
    {
        IOException? lastException = null;

        for (var attempt = 1; attempt <= 6; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                File.Move(temporaryFilePath, projectFilePath, overwrite: true);
                return;
            }
            catch (IOException exception) when (attempt < 6)
            {
                lastException = exception;
                // The delay observes the token, so cancelling during a wait throws instead of
                // retrying.
                await Task.Delay(TimeSpan.FromMilliseconds(150 * attempt), cancellationToken);
            }
        }

        throw lastException ?? new IOException($"Could not replace project file {projectFilePath}.");
    }

    /// <summary>
    /// Copies the old folder's contents into the new one, skipping root-level project files and the
    /// explicit source file, then saves the project there. With no usable source folder, or when it
    /// equals the destination, only the standard folders and placeholders are created.
    /// </summary>
    public async Task<ProjectLocation> SaveAsAsync(StudioProject project, string destinationProjectFilePath, string? sourceProjectFolder = null, string? sourceProjectFilePath = null, CancellationToken cancellationToken = default)
    {
        var destinationFolder = Path.GetDirectoryName(destinationProjectFilePath)
            ?? throw new InvalidOperationException("The destination project path does not have a folder.");
        Directory.CreateDirectory(destinationFolder);

        if (!string.IsNullOrWhiteSpace(sourceProjectFolder)
            && Directory.Exists(sourceProjectFolder)
            && !Path.GetFullPath(sourceProjectFolder).Equals(Path.GetFullPath(destinationFolder), StringComparison.OrdinalIgnoreCase))
        {
            CopyDirectory(sourceProjectFolder, destinationFolder, sourceProjectFilePath, excludeRootProjectFiles: true);
        }

        EnsureProjectFolders(destinationFolder);
        // Unlike PromoteDraftAsync, placeholders are written before the save, after the copy has
        // supplied whatever real media existed.
        EnsureProjectAssetPlaceholders(project, destinationFolder);
        project.Snapshots.Add(new ProjectSnapshot
        {
            Reason = "Save As",
            ProjectFilePath = destinationProjectFilePath,
            ProjectRelativePath = Path.GetFileName(destinationProjectFilePath),
            ConflictNotes = "Created through Save As; media and package folders were copied when a source folder was available."
        });

        await SaveAsync(project, destinationProjectFilePath, cancellationToken);
        await TryAddRecentAsync(destinationProjectFilePath, cancellationToken);
        return new ProjectLocation(project, destinationProjectFilePath, destinationFolder);
    }

    /// <summary>
    /// Uses LoadAsync, so the source is also recorded as recent and diagnosed before being cloned.
    /// The destination folder is named from the clone's new id, so it never matches the source
    /// folder.
    /// </summary>
    public async Task<ProjectLocation> DuplicateAsync(string sourceProjectFilePath, string copyName, CancellationToken cancellationToken = default)
    {
        var sourceFolder = Path.GetDirectoryName(sourceProjectFilePath)
            ?? throw new InvalidOperationException("The source project path does not have a folder.");
        var source = await LoadAsync(sourceProjectFilePath, cancellationToken);
        var duplicated = CloneForDuplicate(source, copyName);
        var safeName = FileNameSanitizer.Sanitize(copyName);
        var destinationFolder = Path.Combine(ProjectsRoot, $"{safeName}-{duplicated.ProjectId[..8]}");

        // No root-file exclusion here: only the source project file itself is skipped, other files
        // in the source root are copied.
        CopyDirectory(sourceFolder, destinationFolder, sourceProjectFilePath);
        EnsureProjectFolders(destinationFolder);

        var destinationPath = Path.Combine(destinationFolder, $"{safeName}.xzynproj");
        await SaveAsync(duplicated, destinationPath, cancellationToken);
        // Added after the source, so the duplicate ends up first in the recent list.
        await AddRecentAsync(destinationPath, cancellationToken);
        return new ProjectLocation(duplicated, destinationPath, destinationFolder);
    }

    /// <summary>
    /// One autosave file per project id and name, e.g. Autosave/Demo-&lt;full
    /// id&gt;.autosave.xzynproj, so repeated autosaves overwrite the previous one. A snapshot entry
    /// is appended on every call, so the Snapshots list grows with each autosave.
    /// </summary>
    public async Task<string> SaveAutosaveAsync(StudioProject project, string? sourceProjectPath, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(AutosaveRoot);
        var safeName = FileNameSanitizer.Sanitize(project.Name);
        var autosavePath = Path.Combine(AutosaveRoot, $"{safeName}-{project.ProjectId}.autosave.xzynproj");
        project.Snapshots.Add(new ProjectSnapshot
        {
            Reason = "Autosave",
            ProjectFilePath = autosavePath,
            ProjectRelativePath = autosavePath,
            ConflictNotes = sourceProjectPath is null
                ? "Draft autosave has no source project path."
                : $"Autosave captured unsaved changes from {Path.GetFileName(sourceProjectPath)}."
        });

        await SaveAsync(project, autosavePath, cancellationToken);
        return autosavePath;
    }

    /// <summary>
    /// Returns null when the Autosave folder is absent or has no autosave files. Otherwise the
    /// newest file by last write time is loaded, renamed with " (Recovered)" and saved into a new
    /// project folder; the autosave file itself is left in place.
    /// </summary>
    public async Task<ProjectLocation?> TryRecoverLatestAutosaveAsync(CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(AutosaveRoot))
        {
            return null;
        }

        var latest = Directory.GetFiles(AutosaveRoot, "*.autosave.xzynproj")
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .FirstOrDefault();

        if (latest is null)
        {
            return null;
        }

        // LoadAsync also records the autosave path as recent and diagnoses the project against the
        // Autosave folder.
        var recovered = await LoadAsync(latest.FullName, cancellationToken);
        recovered.Name = $"{recovered.Name} (Recovered)";
        var safeName = FileNameSanitizer.Sanitize(recovered.Name);
        // A random suffix instead of the ProjectId, because the recovered project keeps its
        // original id; repeated recoveries of the same autosave therefore get separate folders.
        var recoveryFolder = Path.Combine(ProjectsRoot, $"{safeName}-{Guid.NewGuid().ToString("N")[..8]}");
        EnsureProjectFolders(recoveryFolder);
        var recoveryPath = Path.Combine(recoveryFolder, $"{safeName}.xzynproj");
        recovered.Snapshots.Add(new ProjectSnapshot
        {
            Reason = "Recovered autosave",
            ProjectFilePath = latest.FullName,
            ProjectRelativePath = Path.GetFileName(latest.FullName),
            ConflictNotes = "Recovered into a new project folder so the user can compare it with the original."
        });

        // The recovery file holds the autosaved changes: saved, so no longer unsaved.
        recovered.CommandHistory.IsDirty = false;
        await SaveAsync(recovered, recoveryPath, cancellationToken);
        await AddRecentAsync(recoveryPath, cancellationToken);
        return new ProjectLocation(recovered, recoveryPath, recoveryFolder);
    }

    /// <summary>
    /// Writes the project twice: once as Snapshots/&lt;UTC yyyyMMddHHmmss&gt;-&lt;reason&gt;-&lt;8
    /// hex&gt;.snapshot.xzynproj and once over the active file. The entry is added before both
    /// saves, so the active file and the snapshot file both list it.
    /// </summary>
    public async Task<ProjectSnapshot> CreateSnapshotAsync(StudioProject project, string projectFilePath, string reason, CancellationToken cancellationToken = default)
    {
        var projectFolder = Path.GetDirectoryName(projectFilePath)
            ?? throw new InvalidOperationException("The project path does not have a folder.");
        EnsureProjectFolders(projectFolder);

        // A blank reason only affects the file name; the entry's Reason keeps the value passed in.
        var safeName = FileNameSanitizer.Sanitize(string.IsNullOrWhiteSpace(reason) ? "Snapshot" : reason);
        var fileName = $"{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{safeName}-{Guid.NewGuid().ToString("N")[..8]}.snapshot.xzynproj";
        // Path.Combine may produce a backslash; stored relative paths always use '/', and
        // ResolveProjectPath turns it back into the platform separator.
        var relativePath = Path.Combine("Snapshots", fileName).Replace('\\', '/');
        var snapshotPath = Path.Combine(projectFolder, relativePath);
        var snapshot = new ProjectSnapshot
        {
            Reason = reason,
            ProjectFilePath = snapshotPath,
            ProjectRelativePath = relativePath,
            ConflictNotes = "Manual snapshot can be restored into the active project file."
        };

        project.Snapshots.Add(snapshot);
        await SaveAsync(project, snapshotPath, cancellationToken);
        await SaveAsync(project, projectFilePath, cancellationToken);
        return snapshot;
    }

    /// <summary>
    /// Reads the snapshot with ReadProjectFileAsync rather than LoadAsync, so nothing is added to
    /// the recent list and no integrity check runs. The saved result replaces whatever is at
    /// destinationProjectFilePath.
    /// </summary>
    public async Task<ProjectLocation> RestoreSnapshotAsync(ProjectSnapshot snapshot, string projectFolder, string destinationProjectFilePath, CancellationToken cancellationToken = default)
    {
        var snapshotPath = ResolveSnapshotPath(snapshot, projectFolder);
        // The flag and note are set on the caller's entry before throwing; they persist only if
        // the caller saves its project afterwards.
        if (!File.Exists(snapshotPath))
        {
            snapshot.IsRestorable = false;
            snapshot.ConflictNotes = $"Snapshot file is missing: {snapshot.ProjectRelativePath}";
            throw new FileNotFoundException(snapshot.ConflictNotes, snapshotPath);
        }

        var restored = await ReadProjectFileAsync(snapshotPath, cancellationToken);
        // The restored project carries the snapshot list as it was when the snapshot was taken,
        // plus this entry.
        restored.Snapshots.Add(new ProjectSnapshot
        {
            Reason = $"Restored from {snapshot.Reason}",
            ProjectFilePath = snapshotPath,
            ProjectRelativePath = snapshot.ProjectRelativePath,
            ConflictNotes = "Restore preserved the snapshot source entry for user comparison."
        });
        EnsureProjectFolders(projectFolder);
        await SaveAsync(restored, destinationProjectFilePath, cancellationToken);
        return new ProjectLocation(restored, destinationProjectFilePath, projectFolder);
    }

    /// <summary>
    /// Saves first so the zip holds the current state, zips every file in the project folder plus a
    /// JSON manifest, then records the archive in AssetPackages and saves again. The project file
    /// inside the zip therefore does not list this archive.
    /// </summary>
    public async Task<ProjectArchiveManifest> ArchiveAsync(StudioProject project, string projectFilePath, string archivePath, CancellationToken cancellationToken = default)
    {
        await SaveAsync(project, projectFilePath, cancellationToken);

        var projectFolder = Path.GetDirectoryName(projectFilePath)
            ?? throw new InvalidOperationException("The project path does not have a folder.");
        var diagnostics = DiagnoseIntegrity(project, projectFolder);
        // An existing archive at the target is deleted so Create mode starts from an empty file.
        Directory.CreateDirectory(Path.GetDirectoryName(archivePath)!);
        if (File.Exists(archivePath))
        {
            File.Delete(archivePath);
        }

        var manifest = new ProjectArchiveManifest
        {
            ProjectId = project.ProjectId,
            ProjectName = project.Name,
            SourceProjectFile = projectFilePath,
            IntegrityFindings = diagnostics.Findings
        };

        var fullArchivePath = Path.GetFullPath(archivePath);
        // The zip file exists as soon as it is opened, so if it sits inside the project folder the
        // enumeration below sees it.
        using (ZipArchive archive = ZipFile.Open(archivePath, ZipArchiveMode.Create))
        {
            // Files are sorted by path so entries appear in a stable order.
            foreach (var filePath in Directory.GetFiles(projectFolder, "*", SearchOption.AllDirectories).OrderBy(path => path))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Skips the archive being written, which would otherwise be added to itself.
                if (Path.GetFullPath(filePath).Equals(fullArchivePath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Entry names use '/', e.g. "Media/intro.wav", classified as "Media"; a root file
                // such as "Demo.xzynproj" is classified as "Project".
                var relativePath = NormalizeRelativePath(Path.GetRelativePath(projectFolder, filePath));
                archive.CreateEntryFromFile(filePath, relativePath, CompressionLevel.Fastest);
                manifest.Entries.Add(new ProjectArchiveEntry
                {
                    RelativePath = relativePath,
                    Bytes = new FileInfo(filePath).Length,
                    Kind = ClassifyProjectFile(relativePath)
                });
            }

            var manifestEntry = archive.CreateEntry("rentator-archive-manifest.json", CompressionLevel.Fastest);
            // Declared inside the zip block, so this stream is disposed before the archive; the
            // entry must be closed before the archive is finalized.
            await using Stream manifestStream = manifestEntry.Open();
            await JsonSerializer.SerializeAsync(manifestStream, manifest, _jsonOptions, cancellationToken);
        }

        project.AssetPackages.Add(new AssetPackageManifest
        {
            Name = $"{project.Name} archive",
            Category = "Project archive",
            IsBundled = false,
            Assets =
            [
                new AssetPackageEntry
                {
                    Name = Path.GetFileName(archivePath),
                    Kind = AssetKind.Archive,
                    RelativePath = archivePath,
                    Category = "Archive",
                    Tags = ["archive", "project"]
                }
            ]
        });
        await SaveAsync(project, projectFilePath, cancellationToken);
        return manifest;
    }

    /// <summary>
    /// Checks that scenes exist, asset files and preview sidecars exist, timeline clips point to
    /// existing layers and assets, and snapshot files exist. Besides returning findings it mutates
    /// the project: every asset gets a fresh LastVerifiedAt and missing flags, and every snapshot
    /// gets IsRestorable recomputed.
    /// </summary>
    public ProjectIntegrityReport DiagnoseIntegrity(StudioProject project, string projectFolder)
    {
        var report = new ProjectIntegrityReport();
        // Id lookups ignore case, so a clip referring to "Layer1" matches a layer with id
        // "layer1".
        var layerIds = project.Scenes.SelectMany(scene => scene.Layers).Select(layer => layer.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var assetIds = project.MediaAssets.Select(asset => asset.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (project.Scenes.Count == 0)
        {
            report.Findings.Add(Finding("Error", "MissingScene", "Project has no scenes.", null, null, "Create or restore at least one scene."));
        }

        foreach (var asset in project.MediaAssets)
        {
            // Flags are reset first so an asset whose file has reappeared loses its previous
            // missing state.
            asset.LastVerifiedAt = DateTimeOffset.UtcNow;
            asset.IsMissing = false;
            asset.MissingReason = "";

            if (string.IsNullOrWhiteSpace(asset.ProjectRelativePath))
            {
                asset.IsMissing = true;
                asset.MissingReason = "Asset has no project-relative path.";
                report.Findings.Add(Finding("Error", "MissingAsset", asset.MissingReason, asset.Id, null, "Relink the asset or remove it from the library."));
                // Skips the sidecar checks, which need a resolvable asset.
                continue;
            }

            var fullPath = ResolveProjectPath(projectFolder, asset.ProjectRelativePath);
            if (!File.Exists(fullPath))
            {
                asset.IsMissing = true;
                asset.MissingReason = $"Missing project file: {asset.ProjectRelativePath}";
                report.Findings.Add(Finding("Error", "MissingAsset", asset.MissingReason, asset.Id, asset.ProjectRelativePath, "Use Relink to copy a replacement into the project Media folder."));
            }

            // Sidecar checks still run when the main file is missing; they only add warnings and
            // never set IsMissing.
            AddMissingSidecarFinding(report, asset, asset.ThumbnailPath, "MissingThumbnail", projectFolder, "Regenerate media previews.");
            AddMissingSidecarFinding(report, asset, asset.WaveformPreviewPath, "MissingWaveform", projectFolder, "Regenerate waveform previews.");
            AddMissingSidecarFinding(report, asset, asset.TransparencyPreviewPath, "MissingTransparencyPreview", projectFolder, "Regenerate transparency preview metadata.");
        }

        foreach (var track in project.TimelineTracks)
        {
            foreach (var clip in track.Clips)
            {
                // An empty LayerId or AssetId means the clip has no such reference, not a broken
                // one.
                if (!string.IsNullOrWhiteSpace(clip.LayerId) && !layerIds.Contains(clip.LayerId))
                {
                    report.Findings.Add(Finding("Error", "BrokenLayerReference", $"Timeline clip '{clip.Name}' references a missing layer.", clip.AssetId, null, "Restore the layer or remove the clip."));
                }

                if (!string.IsNullOrWhiteSpace(clip.AssetId) && !assetIds.Contains(clip.AssetId))
                {
                    report.Findings.Add(Finding("Error", "BrokenAssetReference", $"Timeline clip '{clip.Name}' references a missing media asset.", clip.AssetId, null, "Relink or remove the clip source."));
                }
            }
        }

        foreach (var snapshot in project.Snapshots)
        {
            if (string.IsNullOrWhiteSpace(snapshot.ProjectFilePath) && string.IsNullOrWhiteSpace(snapshot.ProjectRelativePath))
            {
                snapshot.IsRestorable = false;
                snapshot.ConflictNotes = "Snapshot does not contain a path.";
                report.Findings.Add(Finding("Warning", "SnapshotPathMissing", "Snapshot cannot be restored because it has no path.", null, null, "Create a fresh snapshot."));
                continue;
            }

            var path = ResolveSnapshotPath(snapshot, projectFolder);
            // Recomputed on every run, so a snapshot file that comes back becomes restorable
            // again; ConflictNotes is only overwritten when the file is missing.
            snapshot.IsRestorable = File.Exists(path);
            if (!snapshot.IsRestorable)
            {
                snapshot.ConflictNotes = $"Snapshot file is missing: {snapshot.ProjectRelativePath}";
                report.Findings.Add(Finding("Warning", "SnapshotMissing", snapshot.ConflictNotes, null, snapshot.ProjectRelativePath, "Keep the project folder intact or create a fresh snapshot."));
            }
        }

        return report;
    }

    /// <summary>
    /// File.Create truncates and writes in place, without the temporary file and retry used for
    /// project files.
    /// </summary>
    public async Task SaveLayoutAsync(LayoutSettings layout, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(AppDataRoot);
        await using FileStream stream = File.Create(LayoutPath);
        await JsonSerializer.SerializeAsync(stream, layout, _jsonOptions, cancellationToken);
    }

    /// <summary>
    /// A missing or empty file, a JSON null, or malformed JSON all give default settings; I/O
    /// errors still propagate.
    /// </summary>
    public async Task<LayoutSettings> LoadLayoutAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(LayoutPath) || new FileInfo(LayoutPath).Length == 0)
        {
            return new LayoutSettings();
        }

        try
        {
            await using FileStream stream = File.OpenRead(LayoutPath);
            var layout = await JsonSerializer.DeserializeAsync<LayoutSettings>(stream, _jsonOptions, cancellationToken);
            return layout ?? new LayoutSettings();
        }
        catch (JsonException)
        {
            return new LayoutSettings();
        }
    }

    /// <summary>
    /// Same fallbacks as LoadLayoutAsync: missing, empty, null or malformed content yields an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<string>> LoadRecentAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(RecentProjectsPath) || new FileInfo(RecentProjectsPath).Length == 0)
        {
            return [];
        }

        try
        {
            await using FileStream stream = File.OpenRead(RecentProjectsPath);
            var projects = await JsonSerializer.DeserializeAsync<List<string>>(stream, _jsonOptions, cancellationToken);
            return projects ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Moves the path to the front and keeps at most 12 entries. A path already at position 5 of 12
    /// moves to the front and the count stays 12; a new path added to 12 entries drops the last
    /// one. Matching ignores case but compares the strings as given.
    /// </summary>
    public async Task AddRecentAsync(string projectFilePath, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(AppDataRoot);
        var projects = (await LoadRecentAsync(cancellationToken))
            .Where(path => !path.Equals(projectFilePath, StringComparison.OrdinalIgnoreCase))
            .ToList();

        projects.Insert(0, projectFilePath);
        projects = projects.Take(12).ToList();

        await using FileStream stream = File.Create(RecentProjectsPath);
        await JsonSerializer.SerializeAsync(stream, projects, _jsonOptions, cancellationToken);
    }

    /// <summary>
    /// Swallows I/O, access and JSON errors so callers that have already saved the project still
    /// return; cancellation and other exceptions still propagate.
    /// </summary>
    private async Task TryAddRecentAsync(string projectFilePath, CancellationToken cancellationToken)
    {
        try
        {
            await AddRecentAsync(projectFilePath, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
        }
    }

    /// <summary>
    /// A file containing JSON null becomes InvalidDataException; malformed JSON surfaces as the
    /// serializer's JsonException.
    /// </summary>
    private async Task<StudioProject> ReadProjectFileAsync(string projectFilePath, CancellationToken cancellationToken)
    {
        await using FileStream stream = File.OpenRead(projectFilePath);
        return await JsonSerializer.DeserializeAsync<StudioProject>(stream, _jsonOptions, cancellationToken)
            ?? throw new InvalidDataException($"Project file was empty: {projectFilePath}");
    }

    /// <summary>
    /// A deep copy via a JSON round trip, then a new id, name and timestamps; export history is
    /// cleared while media lists and earlier snapshots are kept.
    /// </summary>
    private static StudioProject CloneForDuplicate(StudioProject source, string name)
    {
        var json = JsonSerializer.Serialize(source);
        var clone = JsonSerializer.Deserialize<StudioProject>(json)
            ?? throw new InvalidDataException("Could not clone project.");

        clone.ProjectId = Guid.NewGuid().ToString("N");
        clone.Name = name;
        clone.CreatedAt = DateTimeOffset.UtcNow;
        clone.UpdatedAt = clone.CreatedAt;
        clone.ExportHistory.Clear();
        clone.Snapshots.Add(new ProjectSnapshot
        {
            Reason = "Duplicated from project",
            ConflictNotes = "Duplicate receives an independent project id and folder while retaining copied media/package files."
        });
        return clone;
    }

    /// <summary>
    /// Created by EnsureProjectFolders; CreateSnapshotAsync writes into Snapshots and placeholders
    /// go under Media.
    /// </summary>
    private static readonly string[] ProjectSubfolders =
    [
        "Media",
        "Thumbnails",
        "Exports",
        "Snapshots",
        "Waveforms",
        "PreviewCache",
        "Packages"
    ];

    /// <summary>
    /// CreateDirectory leaves existing folders untouched, so repeat calls only create what is
    /// absent.
    /// </summary>
    private static void EnsureProjectFolders(string projectFolder)
    {
        Directory.CreateDirectory(projectFolder);
        foreach (var subfolder in ProjectSubfolders)
        {
            Directory.CreateDirectory(Path.Combine(projectFolder, subfolder));
        }
    }

    /// <summary>
    /// Only paths starting with "Media/" and containing no ".." get a placeholder, and an existing
    /// file is never overwritten. Audio gets one second of silence and a Duration if none is set;
    /// Character gets a 512×512 SVG with matching size and transparency flags; every other kind
    /// gets a short text file.
    /// </summary>
    private static void EnsureProjectAssetPlaceholders(StudioProject project, string projectFolder)
    {
        foreach (var asset in project.MediaAssets)
        {
            if (string.IsNullOrWhiteSpace(asset.ProjectRelativePath)
                || asset.ProjectRelativePath.Contains("..", StringComparison.Ordinal)
                || !asset.ProjectRelativePath.StartsWith("Media/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var fullPath = ResolveProjectPath(projectFolder, asset.ProjectRelativePath);
            if (File.Exists(fullPath))
            {
                continue;
            }

            // Creates nested folders such as Media/Voice before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            switch (asset.Kind)
            {
                case AssetKind.Audio:
                    WriteSilentWav(fullPath, TimeSpan.FromSeconds(1));
                    asset.Duration ??= TimeSpan.FromSeconds(1);
                    break;
                case AssetKind.Character:
                    File.WriteAllText(fullPath, """<svg xmlns="http://www.w3.org/2000/svg" width="512" height="512" viewBox="0 0 512 512"><rect width="512" height="512" rx="72" fill="#18A058"/><text x="256" y="286" text-anchor="middle" font-family="Segoe UI" font-size="96" fill="white">X</text></svg>""");
                    asset.Width = 512;
                    asset.Height = 512;
                    asset.HasTransparency = true;
                    break;
                default:
                    File.WriteAllText(fullPath, $"Rentator placeholder for {asset.Name}");
                    break;
            }
        }
    }

    /// <summary>
    /// Writes a mono 16-bit PCM WAV at 8000 Hz whose samples are all zero, which is silence for
    /// signed 16-bit PCM. For one second: 8000 samples, dataSize 16000 bytes, byte rate 16000,
    /// block align 2, RIFF size 16036. Math.Max keeps at least one sample for zero or negative
    /// durations.
    /// </summary>
    private static void WriteSilentWav(string path, TimeSpan duration)
    {
        const int sampleRate = 8000;
        const short channels = 1;
        const short bitsPerSample = 16;
        var sampleCount = Math.Max(1, (int)(duration.TotalSeconds * sampleRate));
        var dataSize = sampleCount * channels * bitsPerSample / 8;

        using FileStream stream = File.Create(path);
        using BinaryWriter writer = new(stream);
        // BinaryWriter writes little-endian as WAV requires, and each field's width follows its C#
        // type: int fields are 4 bytes, short fields 2.
        writer.Write("RIFF"u8);
        // RIFF size is the file length minus 8: "WAVE" (4) + fmt chunk (24) + data header (8) =
        // 36, plus the sample data.
        writer.Write(36 + dataSize);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        // 16 is the fmt chunk body size for plain PCM, and the 1 that follows is the PCM format
        // code.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write(channels);
        writer.Write(sampleRate);
        writer.Write(sampleRate * channels * bitsPerSample / 8);
        writer.Write((short)(channels * bitsPerSample / 8));
        writer.Write(bitsPerSample);
        writer.Write("data"u8);
        writer.Write(dataSize);
        writer.Write(new byte[dataSize]);
    }

    /// <summary>
    /// Folders are created before files so empty subfolders are reproduced too. Destination paths
    /// are formed by replacing the source folder prefix, and existing destination files are
    /// overwritten.
    /// </summary>
    private static void CopyDirectory(string sourceFolder, string destinationFolder, string? excludedFilePath = null, bool excludeRootProjectFiles = false)
    {
        Directory.CreateDirectory(destinationFolder);
        var excludedFullPath = string.IsNullOrWhiteSpace(excludedFilePath)
            ? null
            : Path.GetFullPath(excludedFilePath);
        foreach (var directoryPath in Directory.GetDirectories(sourceFolder, "*", SearchOption.AllDirectories))
        {
            var destinationDirectoryPath = directoryPath.Replace(sourceFolder, destinationFolder, StringComparison.OrdinalIgnoreCase);
            Directory.CreateDirectory(destinationDirectoryPath);
        }

        foreach (var filePath in Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories))
        {
            if (!string.IsNullOrWhiteSpace(excludedFullPath)
                && Path.GetFullPath(filePath).Equals(excludedFullPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (excludeRootProjectFiles
                && Path.GetDirectoryName(filePath)?.Equals(sourceFolder, StringComparison.OrdinalIgnoreCase) == true
                && Path.GetExtension(filePath).Equals(".xzynproj", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var destinationFilePath = filePath.Replace(sourceFolder, destinationFolder, StringComparison.OrdinalIgnoreCase);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationFilePath)!);
            File.Copy(filePath, destinationFilePath, overwrite: true);
        }
    }

    /// <summary>
    /// Errors are swallowed, leaving the directory in place; callers treat removal as optional
    /// cleanup.
    /// </summary>
    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// A relative path wins; otherwise a rooted ProjectFilePath is used as is, and a relative one
    /// is resolved against the project folder.
    /// </summary>
    private static string ResolveSnapshotPath(ProjectSnapshot snapshot, string projectFolder)
    {
        return !string.IsNullOrWhiteSpace(snapshot.ProjectRelativePath)
            ? ResolveProjectPath(projectFolder, snapshot.ProjectRelativePath)
            : Path.IsPathRooted(snapshot.ProjectFilePath) ? snapshot.ProjectFilePath
            : ResolveProjectPath(projectFolder, snapshot.ProjectFilePath!);
    }

    /// <summary>
    /// A blank sidecar path means no preview is expected, so nothing is reported.
    /// </summary>
    private static void AddMissingSidecarFinding(ProjectIntegrityReport report, MediaAsset asset, string? relativePath, string code, string projectFolder, string hint)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return;
        }

        var path = ResolveProjectPath(projectFolder, relativePath);
        if (!File.Exists(path))
        {
            report.Findings.Add(Finding("Warning", code, $"{asset.Name} is missing preview sidecar {relativePath}.", asset.Id, relativePath, hint));
        }
    }

    private static ProjectIntegrityFinding Finding(string severity, string code, string message, string? assetId, string? relativePath, string hint)
    {
        return new ProjectIntegrityFinding
        {
            Severity = severity,
            Code = code,
            Message = message,
            AssetId = assetId,
            RelativePath = relativePath,
            ResolutionHint = hint
        };
    }

    /// <summary>
    /// Stored paths use '/', converted to the platform separator before combining; GetFullPath
    /// collapses ".." segments. A rooted relativePath replaces projectFolder entirely, as
    /// Path.Combine does.
    /// </summary>
    private static string ResolveProjectPath(string projectFolder, string relativePath)
    {
        return Path.GetFullPath(Path.Combine(projectFolder, relativePath.Replace('/', Path.DirectorySeparatorChar)));
    }

    private static string NormalizeRelativePath(string relativePath)
    {
        return relativePath.Replace('\\', '/');
    }

    /// <summary>
    /// Takes the first '/' segment, so "Snapshots/a.snapshot.xzynproj" gives "Snapshots"; a path
    /// with no '/' equals its own first segment and is labelled "Project".
    /// </summary>
    private static string ClassifyProjectFile(string relativePath)
    {
        var root = relativePath.Split('/')[0];
        return root.Equals(relativePath, StringComparison.OrdinalIgnoreCase) ? "Project" : root;
    }
}
