/*
 * Keeps a library of 3D model documents, each a JSON file with one folder per revision, and hands
 * geometry work to a BlenderWorker. The constructor reloads document paths from an index file.
 * Create and open add documents to an in-memory dictionary and rewrite the index. Apply and import
 * build a new revision folder, run the worker, then save an edited clone and swap it into the
 * dictionary, while history actions only move the head pointer and redo stack. State changes queue
 * on a one-permit semaphore, render and export run as background jobs that skip it, and saves go
 * through a temp-file-then-move write.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Rentator.Modeling;

public sealed class ModelingService : IDisposable
{
    /// <summary>
    /// Shared by every document, index, request and clone round trip; Web defaults give camelCase
    /// names and case-insensitive reading, so Clone depends on these options matching on both
    /// sides.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _library;
    private readonly BlenderWorker _worker = new();
    /// <summary>
    /// JSON array of full document paths, rebuilt from the dictionary on each save, so paths that
    /// failed to load at startup drop out at the next create or open.
    /// </summary>
    private readonly string _indexPath;
    /// <summary>
    /// One permit, so only one state-changing operation runs at a time; Mutate waits on its job
    /// token, the direct methods on the lifetime token.
    /// </summary>
    private readonly SemaphoreSlim _transactions = new(1, 1);
    /// <summary>
    /// Commits replace an entry with a saved clone rather than editing the stored object, so
    /// readers holding the old instance never see a half-applied change.
    /// </summary>
    private readonly ConcurrentDictionary<string, ModelDocument> _documents = new();
    /// <summary>
    /// Entries are never removed; Jobs() only shows the newest 100.
    /// </summary>
    private readonly ConcurrentDictionary<string, ModelJob> _jobs = new();
    /// <summary>
    /// Cancelled by Dispose; it is linked into every job token and passed to semaphore waits and
    /// file writes.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Raised after commits and when any job finishes, which may happen on a thread-pool thread.
    /// </summary>
    public event EventHandler? Changed;

    public ModelingService(string appDataRoot)
    {
        _library = Path.Combine(appDataRoot, "Models3D");
        _indexPath = Path.Combine(_library, "library.json");
        Directory.CreateDirectory(_library);
        // With no index yet the library simply starts empty.
        if (!File.Exists(_indexPath)) return;
        try
        {
            foreach (var path in JsonSerializer.Deserialize<string[]>(File.ReadAllText(_indexPath), Json) ?? [])
            {
                // A moved or corrupt document is skipped so the rest still load; exception types
                // outside this list escape the constructor, and an unreadable index JSON discards
                // the whole list.
                try { Register(path); }
                catch (Exception exception) when (exception is IOException or JsonException or InvalidDataException or UnauthorizedAccessException) { }
            }
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// The report depends only on whether a Blender executable can be found right now.
    /// </summary>
    public JsonObject Capabilities() => ModelingCapabilities.Describe(BlenderWorker.FindExecutable() is not null);
    public object List() => _documents.Values.OrderByDescending(d => d.UpdatedAt)
        .Select(d => new { id = d.Id, name = d.Name, path = d.Path, head = d.Head, updatedAt = d.UpdatedAt }).ToArray();
    public object Jobs() => _jobs.Values.OrderByDescending(j => j.CreatedAt).Take(100).Select(j => j.Snapshot()).ToArray();
    public object GetJob(string id) => (_jobs.GetValueOrDefault(id) ?? throw new ArgumentException("Job not found.")).Snapshot();
    /// <summary>
    /// Unknown ids are ignored; this only signals the token, and the running job notices it at its
    /// next cancellation check.
    /// </summary>
    public void Cancel(string id) { if (_jobs.TryGetValue(id, out var job)) job.Cancellation.Cancel(); }

    public async Task<object> CreateAsync(string name, string? directory = null)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Choose a model name.");
        await _transactions.WaitAsync(_lifetime.Token);
        try
        {
            var id = Guid.NewGuid().ToString("N");
            // A default folder is named after the new id inside the library; a caller-chosen
            // folder may already hold files, hence the check below.
            var folder = directory is null ? Path.Combine(_library, id) : Path.GetFullPath(directory);
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "model.rentator3d");
            if (File.Exists(path)) throw new IOException("A model already exists in this folder. Open it or choose another folder.");
            var document = new ModelDocument { Id = id, Name = name.Trim(), Path = path };
            // The file is written before the dictionary and index change, so a failed write leaves
            // neither pointing at a missing document.
            await SaveDocumentAsync(document);
            _documents[id] = document;
            await SaveIndexAsync();
            Changed?.Invoke(this, EventArgs.Empty);
            // Head is still null here, so the inspection returns the empty summary.
            return await InspectAsync(id);
        }
        finally { _transactions.Release(); }
    }

    public async Task<object> OpenAsync(string path)
    {
        await _transactions.WaitAsync(_lifetime.Token);
        // Register replaces any loaded entry with the same Id, so reopening a document reloads it
        // from disk.
        try { var document = Register(path); await SaveIndexAsync(); return await InspectAsync(document.Id); }
        finally { _transactions.Release(); }
    }

    /// <summary>
    /// Loads and checks a document file, throwing InvalidDataException on a wrong extension, schema
    /// version other than 1, an Id not in 32-hex-digit "N" form, a revision without its
    /// source.blend, or a head naming no revision. Two files sharing an Id overwrite each other
    /// here, the last one registered winning.
    /// </summary>
    private ModelDocument Register(string path)
    {
        path = Path.GetFullPath(path);
        if (!path.EndsWith(".rentator3d", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Open a .rentator3d document.");
        var document = JsonSerializer.Deserialize<ModelDocument>(File.ReadAllText(path), Json) ?? throw new InvalidDataException("Invalid 3D document.");
        if (document.SchemaVersion != 1 || !Guid.TryParseExact(document.Id, "N", out _)) throw new InvalidDataException("Unsupported or corrupt 3D document.");
        // The stored path is replaced by where the file was actually found, so a copied or moved
        // model folder still resolves its revision files.
        document.Path = path;
        foreach (var revision in document.Revisions)
        {
            if (!Guid.TryParseExact(revision.Id, "N", out _)) throw new InvalidDataException("Invalid revision ID.");
            if (!File.Exists(RevisionFile(document, revision.Id, "source.blend"))) throw new InvalidDataException("The editable source is missing. Restore the complete model folder.");
        }
        if (document.Head is not null && document.Revisions.All(r => r.Id != document.Head)) throw new InvalidDataException("Current revision is missing.");
        _documents[document.Id] = document;
        return document;
    }

    /// <summary>
    /// Builds the summary three ways: an empty one when there is no head, the summary.json cached
    /// at commit time for whole-model requests, or a live worker "inspect" call when a single
    /// object is asked for. Document metadata, history and checkpoints are then written over
    /// whichever summary was produced.
    /// </summary>
    public async Task<JsonObject> InspectAsync(string id, string? objectId = null, CancellationToken cancellationToken = default)
    {
        var d = Document(id); var head = d.Head;
        JsonObject summary;
        if (head is null)
            summary = new JsonObject { ["objects"] = new JsonArray(), ["materials"] = new JsonArray(), ["statistics"] = new JsonObject { ["triangles"] = 0, ["vertices"] = 0, ["objects"] = 0 } };
        else if (objectId is null)
            summary = JsonNode.Parse(await File.ReadAllTextAsync(RevisionFile(d, head, "summary.json"), cancellationToken))!.AsObject();
        else { var request = Request(d, head, "inspect"); request["objectId"] = objectId; summary = await _worker.ExecuteAsync(request, token: cancellationToken); }
        summary["documentId"] = d.Id; summary["name"] = d.Name; summary["documentPath"] = d.Path; summary["revision"] = head;
        // Null for an empty model, otherwise the preview.glb saved with the head revision.
        summary["previewPath"] = head is null ? null : RevisionFile(d, head, "preview.glb");
        summary["references"] = JsonSerializer.SerializeToNode(d.References, Json);
        summary["history"] = JsonSerializer.SerializeToNode(d.Revisions.Select(r => new { id = r.Id, label = r.Label, createdAt = r.CreatedAt, parent = r.Parent }), Json);
        summary["checkpoints"] = JsonSerializer.SerializeToNode(d.Checkpoints, Json);
        return summary;
    }

    /// <summary>
    /// Returns a job snapshot at once; the edit itself runs later through Mutate.
    /// </summary>
    public object Apply(string id, string expectedRevision, JsonArray operations, string label = "Edit model")
    {
        if (operations.Count == 0 || operations.Count > 10_000) throw new ArgumentException("Supply 1–10000 operations.");
        // Cloned so later changes to the caller's array cannot alter the queued request, and
        // because a JsonNode with a parent cannot be attached to a second one.
        var copied = operations.DeepClone().AsArray();
        return Mutate(id, expectedRevision, label, "apply", request => request["operations"] = copied);
    }

    public object Import(string id, string expectedRevision, string path) =>
        Mutate(id, expectedRevision, "Import " + Path.GetFileName(path), "import", r => r["input"] = Path.GetFullPath(path));

    /// <summary>
    /// Optimistic concurrency: expectedRevision is checked only after the semaphore is held inside
    /// the job, so a conflict surfaces as a failed job rather than an exception to the caller.
    /// </summary>
    private object Mutate(string id, string expectedRevision, string label, string action, Action<JsonObject> configure)
        => Queue(id, async (job, token) =>
        {
            await _transactions.WaitAsync(token);
            try
            {
                var doc = Document(id); RequireRevision(doc, expectedRevision);
                // Parent is the current head, which is what undo later walks back to; for the
                // first edit it is null.
                var revision = new ModelRevision { Id = Guid.NewGuid().ToString("N"), Parent = doc.Head, Label = label.Trim() };
                // Derived through RevisionFile so the folder matches the layout Register and
                // Request expect.
                var folder = Path.GetDirectoryName(RevisionFile(doc, revision.Id, "source.blend"))!;
                Directory.CreateDirectory(folder);
                var request = Request(doc, doc.Head, action);
                request["blendOutput"] = Path.Combine(folder, "source.blend");
                request["output"] = Path.Combine(folder, "preview.glb");
                configure(request);
                // The request is recorded beside the revision before the worker runs.
                await File.WriteAllTextAsync(Path.Combine(folder, "operations.json"), request.ToJsonString(Json), token);
                var result = await _worker.ExecuteAsync(request, job.ProgressChanged, token);
                // A cancel that arrives after the worker finishes still stops here, leaving the
                // new folder on disk but the document and head unchanged.
                token.ThrowIfCancellationRequested();
                ValidateGlb(Path.Combine(folder, "preview.glb"));
                await AtomicWriteAsync(Path.Combine(folder, "summary.json"), result.ToJsonString(Json), token);
                // A new edit starts a new branch, so the redo stack is emptied.
                var updated = Clone(doc); updated.Revisions.Add(revision); updated.Head = revision.Id; updated.Redo.Clear();
                // The dictionary entry changes only after the save succeeds.
                await SaveDocumentAsync(updated); _documents[id] = updated;
                Changed?.Invoke(this, EventArgs.Empty);
                return await InspectAsync(id, cancellationToken: token);
            }
            finally { _transactions.Release(); }
        });

    /// <summary>
    /// Runs without the semaphore; with no revision given it renders the head, and each job writes
    /// into its own previews subfolder.
    /// </summary>
    public object Render(string id, string? revision, JsonObject options) =>
        Queue(id, async (job, token) =>
        {
            var d = Document(id);
            var rev = ResolveRevision(d, revision);
            var output = Path.Combine(Folder(d), "previews", job.Id);
            Directory.CreateDirectory(output);
            var request = Request(d, rev, "render");
            request["output"] = Path.Combine(output, "preview.png");
            // Deep-cloned because the caller's node may already have a parent.
            request["options"] = options.DeepClone();
            var result = await _worker.ExecuteAsync(request, job.ProgressChanged, token);
            result["revision"] = rev;
            return result;
        });

    public object Export(string id, string? revision, JsonObject options, string? directory = null) =>
        Queue(id, async (job, token) =>
        {
            var doc = Document(id);
            var head = ResolveRevision(doc, revision);
            var folder = directory is null ? Path.Combine(Folder(doc), "exports") : Path.GetFullPath(directory);
            // Each export gets its own folder named from the first 12 characters of the job id.
            var output = Path.Combine(folder, "export-" + job.Id[..12]);
            Directory.CreateDirectory(output);
            // Missing levels default to three LODs: full, half and one-fifth ratio.
            var levels = options["levels"]?.AsArray();
            if (levels is null)
                levels = new JsonArray(1.0, 0.5, 0.2);
            if (levels.Count is < 1 or > 8) throw new ArgumentException("Choose 1–8 LOD levels.");
            var results = new JsonArray();
            for (var index = 0; index < levels.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                var levelOptions = options.DeepClone().AsObject();
                levelOptions.Remove("levels");
                // A level is either a bare ratio number or an object whose keys override the
                // shared options for that level only.
                if (levels[index] is JsonObject overrides)
                    foreach (var pair in overrides) levelOptions[pair.Key] = pair.Value?.DeepClone();
                else
                    levelOptions["ratio"] = levels[index]!.GetValue<double>();
                var request = Request(doc, head, "export");
                // The web optimizer runs afterwards unless Draco compression was requested.
                var useOptimizer = levelOptions["compression"]?.GetValue<string>() != "draco";
                var collapse = levelOptions["simplification"]?.GetValue<string>() == "collapse";
                var blenderOptions = levelOptions.DeepClone().AsObject();
                // When the optimizer will reduce the mesh, Blender exports full detail. Example:
                // level 0.5 without Draco sends ratio 1 to Blender and 0.5 to the optimizer; with
                // Draco, Blender gets 0.5 and no optimizer runs.
                if (useOptimizer && !collapse) { blenderOptions["ratio"] = 1; blenderOptions.Remove("targetTriangles"); }
                request["options"] = blenderOptions;
                var path = Path.Combine(output, $"lod{index}.glb");
                request["output"] = path;
                // Progress is the share of finished levels, e.g. 0, 0.33 and 0.67 for three
                // levels; Queue sets 1 on completion.
                job.ProgressChanged($"Exporting LOD {index + 1}/{levels.Count}", (double)index / levels.Count);
                var result = await _worker.ExecuteAsync(request, token: token);
                if (useOptimizer)
                {
                    var optimizerOptions = levelOptions.DeepClone().AsObject();
                    // With collapse, Blender has already simplified, so the optimizer is told to
                    // keep every triangle.
                    if (collapse) { optimizerOptions["ratio"] = 1; optimizerOptions.Remove("targetTriangles"); }
                    var optimized = await WebAssetOptimizer.OptimizeAsync(path, optimizerOptions, token);
                    // Optimizer figures replace Blender's because the file was rewritten.
                    result["statistics"] = optimized["statistics"]?.DeepClone();
                    result["validation"] = optimized["validation"]?.DeepClone();
                }
                // Checked after any optimizer pass, since that pass rewrites the file.
                ValidateGlb(path);
                results.Add(new JsonObject { ["file"] = Path.GetFileName(path), ["bytes"] = new FileInfo(path).Length,
                    ["statistics"] = result["statistics"]?.DeepClone(), ["sourceStatistics"] = result["sourceStatistics"]?.DeepClone(),
                    ["validation"] = result["validation"]?.DeepClone(),
                    ["settings"] = levelOptions.DeepClone() });
            }
            var manifest = new JsonObject { ["name"] = doc.Name, ["sourceRevision"] = head, ["format"] = "glTF 2.0", ["upAxis"] = "Y", ["units"] = "metres", ["levels"] = results };
            await File.WriteAllTextAsync(Path.Combine(output, "asset.json"), manifest.ToJsonString(Json), token);
            var web = Path.Combine(AppContext.BaseDirectory, "modeling", "web");
            foreach (var file in new[] { "viewer.html", "viewer.js", "THIRD-PARTY.txt" })
            {
                var source = Path.Combine(web, file);
                // viewer.html is shipped as index.html; absent files are skipped, and Copy does
                // not overwrite, relying on the folder being new for this job.
                if (File.Exists(source)) File.Copy(source, Path.Combine(output, file == "viewer.html" ? "index.html" : file));
            }
            var draco = Path.Combine(web, "draco");
            if (Directory.Exists(draco)) CopyTree(draco, Path.Combine(output, "draco"));
            await File.WriteAllTextAsync(Path.Combine(output, "README.txt"),
                "Rentator 3D web asset\n\nServe this folder over HTTP and open index.html. asset.json describes the independent LOD files.\nGLB coordinates are Y-up, metres. The editable master remains in your .rentator3d folder.\nEmission is portable; bloom is a viewer postprocess. Higher-detail source objects remain editable.\n", token);
            // Local paths are added only after asset.json is written, so the exported manifest
            // holds none.
            manifest["directory"] = output; manifest["viewerPath"] = Path.Combine(output, "index.html");
            return manifest;
        });

    /// <summary>
    /// Moves the head and redo stack on a clone; revision folders are never created or deleted
    /// here.
    /// </summary>
    public async Task<object> HistoryAsync(string id, string action, string? value, string expectedRevision)
    {
        await _transactions.WaitAsync(_lifetime.Token);
        try
        {
            var d = Document(id); RequireRevision(d, expectedRevision);
            var doc = Clone(d);
            switch (action)
            {
                // Pushes the head onto redo and steps to its parent; undoing the first revision
                // leaves a null head, i.e. an empty model.
                case "undo" when doc.Head is not null:
                    doc.Redo.Add(doc.Head); doc.Head = doc.Revisions.Single(r => r.Id == doc.Head).Parent; break;
                // Redo pops the most recently undone revision.
                case "redo" when doc.Redo.Count > 0:
                    doc.Head = doc.Redo[^1]; doc.Redo.RemoveAt(doc.Redo.Count - 1); break;
                // Undo or redo with nothing to do still saves, bumping UpdatedAt and raising
                // Changed.
                case "undo":
                case "redo":
                    break;
                case "checkpoint":
                    if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Name the checkpoint.");
                    // Reusing a checkpoint name moves it to the current head.
                    doc.Checkpoints[value!] = doc.Head!; break;
                case "restore":
                    if (value is null) throw new ArgumentException("Select a checkpoint or revision.");
                    // A checkpoint name takes priority over a revision id with the same text.
                    var target = doc.Checkpoints.TryGetValue(value, out var checkpoint) ? checkpoint : ResolveRevision(doc, value);
                    // Restore pushes the old head onto redo so redo can return to it.
                    if (doc.Head is not null) doc.Redo.Add(doc.Head);
                    doc.Head = target; break;
                default: throw new ArgumentException("History action must be undo, redo, checkpoint or restore.");
            }
            await SaveDocumentAsync(doc); _documents[id] = doc;
            Changed?.Invoke(this, EventArgs.Empty);
            return await InspectAsync(id);
        }
        finally { _transactions.Release(); }
    }

    public async Task<object> AddReferenceAsync(string id, string source)
    {
        var extension = Path.GetExtension(source).ToLowerInvariant();
        // Only the file name's extension is checked, not the contents.
        if (extension is not (".png" or ".jpg" or ".jpeg" or ".webp")) throw new ArgumentException("Use a PNG, JPEG or WebP reference.");
        await _transactions.WaitAsync(_lifetime.Token);
        try
        {
            var doc = Clone(Document(id));
            // A fresh random name each time, so adding the same image twice stores two copies.
            var relative = Path.Combine("references", Guid.NewGuid().ToString("N") + extension);
            Directory.CreateDirectory(Path.Combine(Folder(doc), "references"));
            File.Copy(source, Path.Combine(Folder(doc), relative));
            // Stored with forward slashes so the document reads the same on any platform.
            doc.References.Add(relative.Replace('\\', '/'));
            await SaveDocumentAsync(doc); _documents[id] = doc;
            Changed?.Invoke(this, EventArgs.Empty);
            return await InspectAsync(id);
        }
        finally { _transactions.Release(); }
    }

    public string GetFolder(string id) => Folder(Document(id));
    /// <summary>
    /// Null when no documents are loaded; UpdatedAt comes from the last save.
    /// </summary>
    public string? MostRecentId => _documents.Values.OrderByDescending(d => d.UpdatedAt).FirstOrDefault()?.Id;

    /// <summary>
    /// Fails synchronously for an unknown document, otherwise records the job, starts the action on
    /// the thread pool and returns its first snapshot without waiting.
    /// </summary>
    private object Queue(string documentId, Func<ModelJob, CancellationToken, Task<JsonObject>> action)
    {
        Document(documentId);
        var job = new ModelJob { DocumentId = documentId };
        _jobs[job.Id] = job;
        _ = Task.Run(async () =>
        {
            // Either a per-job cancel or disposing the service stops the action.
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(job.Cancellation.Token, _lifetime.Token);
            try
            {
                // A job cancelled before it starts never reaches Running.
                cancel.Token.ThrowIfCancellationRequested();
                job.State = "Running";
                job.Result = await action(job, cancel.Token);
                job.Progress = 1; job.Message = "Completed"; job.State = "Completed";
            }
            catch (OperationCanceledException) { job.Message = "Canceled. The committed model is unchanged."; job.State = "Canceled"; }
            catch (Exception exception) { job.Error = exception.Message; job.Message = "Operation failed"; job.State = "Failed"; }
            finally { job.FinishedAt = DateTimeOffset.UtcNow; Changed?.Invoke(this, EventArgs.Empty); }
        });
        return job.Snapshot();
    }

    private ModelDocument Document(string id) => _documents.GetValueOrDefault(id) ?? throw new ArgumentException("Model not found. Create or open a model first.");
    /// <summary>
    /// Deep copy by JSON round trip, so only serialized properties survive.
    /// </summary>
    private static ModelDocument Clone(ModelDocument document) => JsonSerializer.Deserialize<ModelDocument>(JsonSerializer.Serialize(document, Json), Json)!;
    private static string Folder(ModelDocument d) => Path.GetDirectoryName(d.Path)!;
    private static string RevisionFile(ModelDocument d, string revision, string file) => Path.Combine(Folder(d), "revisions", revision, file);
    /// <summary>
    /// A null revision means the head; throws when that resolves to nothing, such as an empty
    /// model.
    /// </summary>
    private static string ResolveRevision(ModelDocument d, string? revision)
    {
        var id = revision ?? d.Head;
        if (id is null || d.Revisions.All(r => r.Id != id)) throw new ArgumentException("There is no geometry at this revision.");
        return id;
    }
    /// <summary>
    /// Plain string equality, so a null expected revision matches only a model with no head.
    /// </summary>
    private static void RequireRevision(ModelDocument doc, string expected)
    {
        if (doc.Head != expected) throw new InvalidOperationException("Revision conflict: the model changed. Inspect it again before editing.");
    }
    /// <summary>
    /// Source is null for a model with no revision yet, which is how the worker receives a first
    /// edit.
    /// </summary>
    private static JsonObject Request(ModelDocument doc, string? head, string action) => new()
    {
        ["action"] = action, ["source"] = head is null ? null : RevisionFile(doc, head, "source.blend"),
        ["textureRoot"] = Path.Combine(Folder(doc), "textures"),
    };
    /// <summary>
    /// Stamps UpdatedAt, which orders List and MostRecentId.
    /// </summary>
    private async Task SaveDocumentAsync(ModelDocument doc)
    {
        doc.UpdatedAt = DateTimeOffset.UtcNow;
        await AtomicWriteAsync(doc.Path, JsonSerializer.Serialize(doc, Json), _lifetime.Token);
    }
    private Task SaveIndexAsync() => AtomicWriteAsync(_indexPath, JsonSerializer.Serialize(_documents.Values.Select(d => d.Path).ToArray(), Json), _lifetime.Token);
    /// <summary>
    /// Writes a uniquely named temp file beside the target, re-reads it as JSON, then renames it
    /// over the target; the finally removes the temp file whenever the move did not happen.
    /// </summary>
    private static async Task AtomicWriteAsync(string path, string content, CancellationToken token)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { await File.WriteAllTextAsync(temporary, content, token); if (JsonNode.Parse(await File.ReadAllTextAsync(temporary, token)) is null) throw new IOException("Document verification failed."); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Reads the 12-byte GLB header (magic, version 2, declared total length) and rejects a file
    /// whose declared length differs from its real size; a file shorter than the header makes the
    /// reader throw.
    /// </summary>
    public static void ValidateGlb(string path)
    {
        using var stream = File.OpenRead(path); using var reader = new BinaryReader(stream);
        if (reader.ReadUInt32() != 0x46546C67u || reader.ReadUInt32() != 2 || reader.ReadUInt32() != stream.Length) throw new InvalidDataException("The exported GLB is incomplete.");
    }
    /// <summary>
    /// Recursive copy that overwrites existing files.
    /// </summary>
    private static void CopyTree(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
        foreach (var directory in Directory.EnumerateDirectories(source)) CopyTree(directory, Path.Combine(target, Path.GetFileName(directory)));
    }
    /// <summary>
    /// Cancelling first stops pending semaphore waits and running jobs before the worker is
    /// disposed.
    /// </summary>
    public void Dispose() { _lifetime.Cancel(); _worker.Dispose(); }
}
