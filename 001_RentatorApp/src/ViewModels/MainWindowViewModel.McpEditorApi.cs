/*
 * Exposes the main window view model's project operations to a local MCP connection and to the
 * editor's own commands. Each MCP method checks its arguments, acts on the in-memory Project,
 * persists through the project storage and returns a JSON string built with
 * GeneratedMediaJsonOptions. Opening or replacing a project follows a shared sequence: set
 * _projectLocation and clear _draftProjectFolder, assign Project, then fill workspace, catalog,
 * library and caption defaults before refreshing collections and raising property changes. Saving
 * branches on _projectLocation: with it, the project file is written in place; without it, the
 * project lives in a draft workspace until Save As or an MCP save with a destination promotes it
 * into a chosen folder. The command history's dirty flag is cleared before writes and gates the
 * autosave timer, which also skips while busy. The credit methods keep three display properties in
 * one of three states: balance, syncing or unavailable.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;
using Rentator.Rendering.Preview;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Shows the portal credit balance, or an unavailable state. Only the listed portal, network,
    /// cancellation, invalid-operation and JSON exceptions are caught and logged as a warning; any
    /// other exception reaches the caller.
    /// </summary>
    private async Task RefreshPortalCreditsAsync()
    {
        // Without an auth service or a signed-in email there is nothing to ask for, so no request
        // is made.
        if (_portalAuthService is null || string.IsNullOrWhiteSpace(PortalUserEmail))
        {
            SetPortalCreditsUnavailable("Connect to Rentator Portal");
            return;
        }

        try
        {
            var summary = await _portalAuthService.GetCreditSummaryAsync();
            SetPortalCreditBalance(summary.BalanceCredits, summary.UpdatedAtUtc);
        }
        catch (Exception ex) when (ex is DesktopPortalAuthException or HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            SetPortalCreditsUnavailable("Unable to sync");
            // The message goes through CompactMessage before it is logged under the "Credits"
            // category.
            await _desktopDiagnostics.WriteLogAsync("Warning", "Credits", "Could not refresh Rentator Portal credits", new Dictionary<string, string>
            {
                ["message"] = CompactMessage(ex.Message)
            });
        }
    }

    /// <summary>
    /// N0 under the invariant culture gives group separators and no decimals whatever the user's
    /// locale, so 12345 becomes "12,345 credits". The tooltip adds the sync time, converted to
    /// local time in the short "g" format, only when one is passed.
    /// </summary>
    private void SetPortalCreditBalance(int balanceCredits, DateTimeOffset? updatedAtUtc = null)
    {
        var balance = balanceCredits.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        PortalCreditBalanceText = $"{balance} credits";
        PortalCreditDetailText = "Available in Rentator Portal";
        PortalCreditToolTip = updatedAtUtc.HasValue
            ? $"{balance} Rentator Portal credits available. Last synced {updatedAtUtc.Value.ToLocalTime():g}."
            : $"{balance} Rentator Portal credits available.";
    }

    /// <summary>
    /// Shown while a refresh is pending; it sets the same three properties as the balance and
    /// unavailable states.
    /// </summary>
    private void SetPortalCreditsSyncing()
    {
        PortalCreditBalanceText = "Syncing credits";
        PortalCreditDetailText = "Rentator Portal balance";
        PortalCreditToolTip = "Syncing Rentator Portal credits.";
    }

    /// <summary>
    /// The detail fills the second line as given and the tooltip with a period added, so "Unable to
    /// sync" shows as "Unable to sync." in the tooltip.
    /// </summary>
    private void SetPortalCreditsUnavailable(string detail)
    {
        PortalCreditBalanceText = "Credits unavailable";
        PortalCreditDetailText = detail;
        PortalCreditToolTip = $"{detail}.";
    }

    private static string BuildPortalUserInitials(string displayName, string email)
    {
        var source = string.IsNullOrWhiteSpace(displayName) ? email : displayName;
        var parts = source.Split(new[] { ' ', '.', '_', '-' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(part => !part.Contains('@', StringComparison.Ordinal))
            .Take(2)
            .ToArray();

        if (parts.Length > 0)
        {
            return string.Concat(parts.Select(part => char.ToUpperInvariant(part[0])));
        }

        // Reached when every piece held '@' or the source was only separators: the first character
        // of the trimmed source is used, so "a@b" gives "A", and a blank source gives "X".
        return string.IsNullOrWhiteSpace(source) ? "X" : char.ToUpperInvariant(source.Trim()[0]).ToString();
    }

    /// <summary>
    /// Opens a project from the first sample workflow; with no samples the call completes without
    /// doing anything.
    /// </summary>
    public Task CreateFirstSampleForVisualQaAsync()
    {
        var sample = SampleWorkflows.FirstOrDefault();
        return sample is null ? Task.CompletedTask : CreateSampleProjectAsync(sample);
    }

    /// <summary>
    /// Serializes the whole in-memory Project; the task is already complete when returned, so the
    /// work happens synchronously.
    /// </summary>
    public Task<string> GetMcpProjectJsonAsync()
        => Task.FromResult(JsonSerializer.Serialize(Project, GeneratedMediaJsonOptions));

    /// <summary>
    /// Lists every recent path with its file name without extension and whether the file still
    /// exists; paths whose files are gone stay in the list, flagged false.
    /// </summary>
    public async Task<string> ListMcpProjectsAsync()
    {
        var recent = await _projectStorage.LoadRecentAsync();
        var projects = recent.Select(path => new
        {
            path,
            name = Path.GetFileNameWithoutExtension(path),
            exists = File.Exists(path)
        });
        return JsonSerializer.Serialize(projects, GeneratedMediaJsonOptions);
    }

    /// <summary>
    /// The name is trimmed before storage sees it. starter true uses the storage CreateAsync, false
    /// uses CreateBlankAsync.
    /// </summary>
    public async Task<string> CreateMcpProjectAsync(string name, bool starter)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A project name is required.", nameof(name));
        }

        var location = starter
            ? await _projectStorage.CreateAsync(name.Trim())
            : await _projectStorage.CreateBlankAsync(name.Trim());

        // Activation has to come first, because Project only becomes the new project inside it and
        // the JSON reads its id and name.
        await ActivateMcpProjectAsync(location);
        return JsonSerializer.Serialize(new { projectId = Project.ProjectId, filePath = location.ProjectFilePath, name = Project.Name }, GeneratedMediaJsonOptions);
    }

    /// <summary>
    /// Existence is checked before the busy-wrapped open, so a bad path fails here with
    /// FileNotFoundException. The path is made absolute so the stored location holds a full path.
    /// </summary>
    public async Task<string> OpenMcpProjectAsync(string projectPath)
    {
        if (string.IsNullOrWhiteSpace(projectPath) || !File.Exists(projectPath))
        {
            throw new FileNotFoundException("The requested Rentator project was not found.", projectPath);
        }

        await OpenProjectFromPathAsync(Path.GetFullPath(projectPath));
        return await GetMcpProjectJsonAsync();
    }

    /// <summary>
    /// Every branch first calls PersistAiProjectComposition, as the other save paths do, then
    /// writes.
    /// </summary>
    public async Task<string> SaveMcpProjectAsync(string? destinationPath = null)
    {
        PersistAiProjectComposition();

        // With a destination this acts like Save As: the path is made absolute and given the
        // .xzynproj extension. Unlike the dialog Save As, no empty-folder check runs here.
        if (!string.IsNullOrWhiteSpace(destinationPath))
        {
            var normalized = NormalizeProjectFilePath(Path.GetFullPath(destinationPath));
            // Cleared before the write so the saved project and the one in memory both read as
            // having no unsaved changes.
            Project.CommandHistory.IsDirty = false;
            // A draft, with no location, is promoted from its draft folder, ProjectFolder; an open
            // project is copied from its current folder and file.
            var location = _projectLocation is null
                ? await _projectStorage.PromoteDraftAsync(Project, normalized, ProjectFolder)
                : await _projectStorage.SaveAsAsync(Project, normalized, _projectLocation.ProjectFolder, _projectLocation.ProjectFilePath);
            _projectLocation = location;
            _draftProjectFolder = string.Empty;
            // Storage returns its own project instance, which becomes the current Project.
            Project = location.Project;
        }
        else if (_projectLocation is not null)
        {
            // As Save and Save As: the file holds the project as saved, no unsaved changes.
            Project.CommandHistory.IsDirty = false;
            await _projectStorage.SaveAsync(Project, _projectLocation.ProjectFilePath);
        }
        else
        {
            // No file location and no destination: only an autosave with a null path is written,
            // and the returned filePath is null.
            await _projectStorage.SaveAutosaveAsync(Project, null);
        }

        StatusMessage = "Project saved through the local MCP connection.";
        // ProjectPath derives from the location, which the first branch may have changed.
        OnPropertyChanged(nameof(ProjectPath));
        return JsonSerializer.Serialize(new { projectId = Project.ProjectId, filePath = _projectLocation?.ProjectFilePath, status = StatusMessage }, GeneratedMediaJsonOptions);
    }

    /// <summary>
    /// Swaps in a whole project parsed from JSON. Both projectId and name must be non-blank. While
    /// a project file is open the id must equal the current one ignoring case, so "ABC" may replace
    /// "abc". A draft with no file location accepts any id.
    /// </summary>
    public async Task<string> ReplaceMcpProjectDocumentAsync(string projectJson)
    {
        if (string.IsNullOrWhiteSpace(projectJson))
        {
            throw new ArgumentException("A project JSON document is required.", nameof(projectJson));
        }

        var replacement = JsonSerializer.Deserialize<StudioProject>(projectJson, GeneratedMediaJsonOptions)
                          ?? throw new InvalidOperationException("The MCP project document is invalid.");
        if (string.IsNullOrWhiteSpace(replacement.ProjectId) || string.IsNullOrWhiteSpace(replacement.Name))
        {
            throw new InvalidOperationException("The project document must include projectId and name.");
        }

        if (_projectLocation is not null && !replacement.ProjectId.Equals(Project.ProjectId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Replacing an open project must retain its projectId. Create a project for a new identity.");
        }

        // The same default steps as activation then fill any catalogs or libraries the JSON left
        // out, before collections refresh and a save without a destination runs.
        Project = replacement;
        _workspace.EnsureDefaults(Project);
        ProjectFactory.SeedEditorCatalogs(Project);
        _templateLibraryService.EnsureDefaults(Project);
        _characterLibraryService.EnsureDefaults(Project);
        EnsureCaptionDocument();
        RefreshCollections();
        await SaveMcpProjectAsync();
        return await GetMcpProjectJsonAsync();
    }

    /// <summary>
    /// A null list counts as empty, blank entries are dropped and the rest are made absolute. Every
    /// file is checked before anything is imported, so one missing path stops the whole batch and
    /// the error names only the first one missing.
    /// </summary>
    public async Task<string> ImportMcpMediaAsync(IEnumerable<string> sourcePaths, string? folder)
    {
        var paths = (sourcePaths ?? [])
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .ToList();
        if (paths.Count == 0)
        {
            throw new ArgumentException("Provide at least one local file path.", nameof(sourcePaths));
        }

        var missing = paths.Where(path => !File.Exists(path)).ToList();
        if (missing.Count > 0)
        {
            throw new FileNotFoundException($"Media file not found: {missing[0]}", missing[0]);
        }

        // The optional folder is set on each imported asset, and added to the workspace folder
        // list only if no entry matches it ignoring case, so "Clips" and "clips" are not both
        // listed.
        var imported = await _mediaLibrary.ImportAsync(Project, ProjectFolder, paths);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            foreach (var asset in imported)
            {
                _mediaLibrary.SetFolder(asset, folder);
            }

            if (!Project.Settings.Workspace.MediaFolders.Contains(folder, StringComparer.OrdinalIgnoreCase))
            {
                Project.Settings.Workspace.MediaFolders.Add(folder);
            }
        }

        // Refreshed and saved so the import is on disk before the summary is returned.
        RefreshCollections();
        await SaveMcpProjectAsync();
        return JsonSerializer.Serialize(imported.Select(asset => new
        {
            asset.Id,
            asset.Name,
            kind = asset.Kind.ToString(),
            asset.ProjectRelativePath,
            folder = asset.Folder
        }), GeneratedMediaJsonOptions);
    }

    /// <summary>
    /// A negative start becomes zero, so -2.5 seconds becomes 0; null leaves the position to
    /// TryAddMediaAssetById. On failure the status message that method left becomes the exception
    /// text.
    /// </summary>
    public async Task<string> AddMcpMediaToCanvasAsync(string assetId, double? startSeconds)
    {
        var start = startSeconds is null ? (TimeSpan?)null : TimeSpan.FromSeconds(Math.Max(0, startSeconds.Value));
        if (!TryAddMediaAssetById(assetId, start))
        {
            throw new InvalidOperationException(StatusMessage);
        }

        await SaveMcpProjectAsync();
        // The layer and clip ids are read from the current selection after the add.
        return JsonSerializer.Serialize(new { assetId, layerId = Project.Selection.ActiveLayerId, clipId = Project.Selection.ActiveClipId }, GeneratedMediaJsonOptions);
    }

    /// <summary>
    /// Nothing is generated until cost is acknowledged. The kind is trimmed and lowercased, so "
    /// Image " is accepted, and "audio" and "narration" share the speech path. Each case sets the
    /// matching prompt property and then calls the same confirm method the editor uses.
    /// </summary>
    public async Task<string> GenerateMcpMediaAsync(string kind, string prompt, string? style, string? title, bool acknowledgeCost)
    {
        if (!acknowledgeCost)
        {
            throw new InvalidOperationException("AI media generation can consume Rentator Portal credits. Set acknowledgeCost to true after confirming this action.");
        }

        var normalizedKind = kind.Trim().ToLowerInvariant();
        // Asset ids before generation, compared ignoring case. Afterwards every asset whose id is
        // not in this set is reported as generated, so an empty list means the confirm step added
        // no asset.
        var before = Project.MediaAssets.Select(asset => asset.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        switch (normalizedKind)
        {
            case "image":
                GenerateImagePrompt = prompt;
                await ConfirmGenerateImageAsync();
                break;
            case "audio":
            case "narration":
                GenerateAudioText = prompt;
                await ConfirmGenerateAudioAsync();
                break;
            case "video":
                GenerateVideoPrompt = prompt;
                await ConfirmGenerateGoogleVeoVideoAsync();
                break;
            case "music":
                GenerateMusicPrompt = prompt;
                // A null style or title keeps the value already set on the view model.
                GenerateMusicStyle = style ?? GenerateMusicStyle;
                GenerateMusicTitle = title ?? GenerateMusicTitle;
                await ConfirmGenerateMusicAsync();
                break;
            default:
                throw new ArgumentException("kind must be image, audio, video, or music.", nameof(kind));
        }

        var generated = Project.MediaAssets
            .Where(asset => !before.Contains(asset.Id))
            .Select(asset => new
            {
                asset.Id,
                asset.Name,
                kind = asset.Kind.ToString(),
                asset.Metadata
            })
            .ToList();
        return JsonSerializer.Serialize(new { status = StatusMessage, generated }, GeneratedMediaJsonOptions);
    }

    /// <summary>
    /// Renders one frame through an export render plan. The profile is the one whose id matches
    /// ignoring case, else the project's first profile, else the first catalog default.
    /// </summary>
    public async Task<string> RenderMcpFrameAsync(double timeSeconds, string? profileId, string? outputPath)
    {
        var profile = Project.ExportProfiles.FirstOrDefault(item => item.Id.Equals(profileId, StringComparison.OrdinalIgnoreCase))
            ?? Project.ExportProfiles.FirstOrDefault()
            ?? ExportProfileCatalog.Defaults().First();
        var safeTime = Math.Max(0, timeSeconds);
        // Time is written with up to three decimals and the dot turned into a hyphen, so 1.25
        // seconds gives "-frame-1-25.png" and 3 gives "-frame-3.png".
        var defaultName = FileNameSanitizer.Sanitize(Project.Name) + "-frame-" + safeTime.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture).Replace('.', '-') + ".png";
        var destination = string.IsNullOrWhiteSpace(outputPath)
            ? Path.Combine(ProjectFolder, "Frame previews", defaultName)
            : Path.GetFullPath(outputPath);
        // New service instances are made per call, and CancellationToken.None means the render
        // cannot be cancelled from here.
        var pipeline = new ExportPipelineService();
        var plan = pipeline.BuildRenderPlan(Project, profile, destination);
        var render = new DesktopVideoRenderService();
        var result = await render.RenderFrameImageAsync(Project, plan, timeSeconds, destination, CancellationToken.None, ProjectFolder);
        return JsonSerializer.Serialize(new
        {
            status = "Completed",
            outputPath = result.OutputPath,
            requestedTimeSeconds = result.RequestedTimeSeconds,
            renderedTimeSeconds = result.RenderedTimeSeconds,
            width = result.Width,
            height = result.Height,
            bytes = result.Bytes,
            diagnostics = result.Diagnostics
        }, GeneratedMediaJsonOptions);
    }

    /// <summary>
    /// Renders with the editor's canvas compositor instead of the export plan. The time is clamped
    /// to the content duration: with 10 seconds of content, 12.5 renders at 10 and the default name
    /// ends "-preview-10.png".
    /// </summary>
    public Task<string> RenderMcpPreviewFrameAsync(double timeSeconds, string? outputPath)
    {
        var duration = Math.Max(0d, TimelineContentDurationSeconds);
        var renderedSeconds = Math.Clamp(timeSeconds, 0d, duration);
        var defaultName = FileNameSanitizer.Sanitize(Project.Name) + "-preview-" + renderedSeconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture).Replace('.', '-') + ".png";
        var destination = string.IsNullOrWhiteSpace(outputPath)
            ? Path.Combine(ProjectFolder, "Frame previews", defaultName)
            : Path.GetFullPath(outputPath);
        // The encoder always writes PNG data, so the extension must be .png; an existing file is
        // never overwritten, and the folder is created when missing.
        if (!Path.GetExtension(destination).Equals(".png", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Preview-frame output must use the .png extension.", nameof(outputPath));
        }

        if (File.Exists(destination))
        {
            throw new IOException("Preview-frame output already exists: " + destination);
        }

        var directory = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(directory);
        // The canvas draws at the timeline's current time, so the time is moved for the render and
        // put back in finally, even when rendering or writing throws.
        var originalTime = Project.TimelineState.CurrentTime;
        try
        {
            Project.TimelineState.CurrentTime = TimeSpan.FromSeconds(renderedSeconds);
            var render = RenderCurrentCanvasFrame(Project.Canvas.Width, Project.Canvas.Height);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(render));
            // The stream is disposed at the end of the try block, before FileInfo reads the
            // length, so the reported byte count is that of the finished file.
            using var output = File.Create(destination);
            encoder.Save(output);
        }
        finally
        {
            Project.TimelineState.CurrentTime = originalTime;
        }

        var info = new FileInfo(destination);
        return Task.FromResult(JsonSerializer.Serialize(new
        {
            status = "Completed",
            outputPath = destination,
            requestedTimeSeconds = timeSeconds,
            renderedTimeSeconds = renderedSeconds,
            width = Project.Canvas.Width,
            height = Project.Canvas.Height,
            bytes = info.Length,
            diagnostics = new[]
            {
                "Rendered with Rentator's WPF editor-preview compositor, not the FFmpeg export pipeline.",
                "Use this fast preview for composition, layer order, overscan, and occlusion validation."
            }
        }, GeneratedMediaJsonOptions));
    }

    /// <summary>
    /// Names are matched after trimming and lowercasing, but the palette cases receive the command
    /// string as given. Unknown names throw before any state changes, and the result echoes the
    /// command with the status the action left.
    /// </summary>
    public async Task<string> RunMcpEditorCommandAsync(string command)
    {
        switch (command.Trim().ToLowerInvariant())
        {
            case "undo":
                Undo();
                break;
            case "redo":
                Redo();
                break;
            case "clear-caches":
                ClearCaches();
                break;
            case "navigate.home":
                ShowHome();
                break;
            case "navigate.modeling":
                Rentator.App.Modeling.ModelingWorkspace.Show(null);
                break;
            case "navigate.settings":
            case "navigate.studio":
            case "navigate.scenes":
            case "navigate.export":
            case "navigate.media":
            case "navigate.audio":
                RunCommandPaletteAction(command);
                break;
            default:
                throw new ArgumentException("Unsupported editor command.", nameof(command));
        }

        // The only awaited step; every command in the switch runs synchronously.
        await Task.CompletedTask;
        return JsonSerializer.Serialize(new { command, status = StatusMessage }, GeneratedMediaJsonOptions);
    }

    /// <summary>
    /// The shared activation path for MCP create. The recent-project list is refreshed before
    /// collections, and the status names the opened file.
    /// </summary>
    private async Task ActivateMcpProjectAsync(ProjectLocation location)
    {
        _projectLocation = location;
        _draftProjectFolder = string.Empty;
        Project = location.Project;
        _workspace.EnsureDefaults(Project);
        ProjectFactory.SeedEditorCatalogs(Project);
        _templateLibraryService.EnsureDefaults(Project);
        _characterLibraryService.EnsureDefaults(Project);
        EnsureCaptionDocument();
        ActivateEditorWorkspace();
        IsHomeVisible = false;
        await RefreshRecentProjectsAsync();
        RefreshCollections();
        StatusMessage = "Opened " + Path.GetFileName(location.ProjectFilePath) + " through MCP.";
        OnPropertyChanged(nameof(ProjectPath));
    }
    /// <summary>
    /// Minimum sizes apply: 320 for the left panel, 300 for the inspector, 160 for the timeline, so
    /// a width of 250 is stored as 320. The layout is saved on its own, then an autosave runs with
    /// the file path, or null for a draft.
    /// </summary>
    public async Task SaveLayoutAsync(double leftPanelWidth, double inspectorWidth, double timelineHeight)
    {
        Project.Settings.Layout.LeftPanelWidth = Math.Max(320, leftPanelWidth);
        Project.Settings.Layout.InspectorWidth = Math.Max(300, inspectorWidth);
        Project.Settings.Layout.TimelineHeight = Math.Max(160, timelineHeight);
        Project.Settings.Layout.IsInspectorOpen = IsInspectorOpen;
        PersistAiProjectComposition();

        await _projectStorage.SaveLayoutAsync(Project.Settings.Layout);
        await _projectStorage.SaveAutosaveAsync(Project, _projectLocation?.ProjectFilePath);
    }

    /// <summary>
    /// Stops the autosave timer and releases timeline audio playback.
    /// </summary>
    public void Dispose()
    {
        _autosaveTimer.Stop();
        _timelineAudioPlayback.Dispose();
    }

    /// <summary>
    /// An async void timer handler, so every exception is caught here and only shown in the status
    /// message.
    /// </summary>
    private async void AutosaveTimerTick(object? sender, EventArgs e)
    {
        // Only unsaved changes are autosaved, and never while a busy operation replaces or saves
        // the project.
        if (!Project.CommandHistory.IsDirty || IsBusy)
        {
            return;
        }

        try
        {
            PersistAiProjectComposition();
            await _projectStorage.SaveAutosaveAsync(Project, _projectLocation?.ProjectFilePath);
        }
        catch (Exception ex)
        {
            StatusMessage = "Autosave failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Runs inside the busy wrapper. Location is cleared and a draft workspace is created for the
    /// blank project; the AI plan is reset and the draft avatar set to its default. Unlike MCP
    /// activation, the template and character library defaults are not applied here.
    /// </summary>
    private async Task NewProjectAsync()
    {
        await RunBusyAsync("Creating project", async () =>
        {
            var project = ProjectFactory.CreateBlankProject("Untitled Rentator Project");
            _projectLocation = null;
            _draftProjectFolder = _projectStorage.CreateDraftWorkspace(project);
            Project = project;
            AiProjectPlan = null;
            _workspace.EnsureDefaults(Project);
            ProjectFactory.SeedEditorCatalogs(Project);
            EnsureCaptionDocument();
            DraftAvatar = CharacterAvatarFactory.CreateDefault("Custom Host");
            ActivateEditorWorkspace();
            IsHomeVisible = false;
            StatusMessage = "Created a blank unsaved project in its temporary workspace.";
            OnPropertyChanged(nameof(ProjectPath));
            OnPropertyChanged(nameof(ActiveMediaPreviewRoot));
        });
    }

    private async Task OpenProjectAsync()
    {
        // A canceled dialog gives a blank path and leaves the current project unchanged.
        var filePath = _fileDialog.OpenProjectFile();
        if (string.IsNullOrWhiteSpace(filePath))
        {
            StatusMessage = "Open project canceled.";
            return;
        }

        await OpenProjectFromPathAsync(filePath);
    }

    private async Task OpenRecentProjectAsync(object? parameter)
    {
        // The parameter must be a recent-project item whose file still exists.
        if (parameter is not RecentProjectHomeItemViewModel recentProject || !File.Exists(recentProject.ProjectPath))
        {
            StatusMessage = "The selected recent project is no longer available.";
            return;
        }

        await OpenProjectFromPathAsync(recentProject.ProjectPath);
    }

    private async Task OpenProjectFromPathAsync(string projectPath)
    {
        // The current project is autosaved before the load, so leaving it keeps its unsaved edits.
        await RunBusyAsync("Opening project", async () =>
        {
            PersistAiProjectComposition();
            await _projectStorage.SaveAutosaveAsync(Project, _projectLocation?.ProjectFilePath);
            var loaded = await _projectStorage.LoadAsync(projectPath);
            // The folder falls back to ProjectFolder when the path has no directory part.
            _projectLocation = new ProjectLocation(loaded, projectPath, Path.GetDirectoryName(projectPath) ?? ProjectFolder);
            // Each opened project starts at the timeline's beginning.
            loaded.TimelineState.CurrentTime = TimeSpan.Zero;
            Project = loaded;
            var restoredAi = RestoreAiProjectComposition();
            _workspace.EnsureDefaults(Project);
            ProjectFactory.SeedEditorCatalogs(Project);
            EnsureCaptionDocument();
            // When AI composition was restored from the loaded project, it is written back to the
            // file at once.
            if (restoredAi)
            {
                await _projectStorage.SaveAsync(Project, projectPath);
            }

            ActivateEditorWorkspace();
            IsHomeVisible = false;
            DiagnoseProject();
            await RefreshRecentProjectsAsync();
            StatusMessage = "Opened " + Path.GetFileName(projectPath) + ".";
            OnPropertyChanged(nameof(ProjectPath));
            OnPropertyChanged(nameof(ActiveMediaPreviewRoot));
        });
    }

    private void ShowHome()
    {
        IsHomeVisible = true;
        // The portal project refresh is started here and not awaited.
        RefreshPortalProjectsAsync();
        StatusMessage = "Home opened.";
    }

    private async Task SaveProjectAsync()
    {
        // A project with no file location goes through Save As and its dialog.
        if (_projectLocation is null)
        {
            await SaveAsProjectAsync();
            return;
        }

        // The path is captured before the busy wrapper runs.
        var projectFilePath = _projectLocation.ProjectFilePath;
        await RunBusyAsync("Saving project", async () =>
        {
            PersistAiProjectComposition();
            // The file holds the project as saved: no unsaved changes (unless the save fails).
            Project.CommandHistory.IsDirty = false;
            try
            {
                await _projectStorage.SaveAsync(Project, projectFilePath);
            }
            catch
            {
                Project.CommandHistory.IsDirty = true;
                throw;
            }

            // A preview image is generated in the project folder only after a successful write.
            GenerateProjectPreview(_projectLocation.ProjectFolder);
            await RefreshRecentProjectsAsync();
            DiagnoseProject();
            StatusMessage = "Project saved with scenes, layers, clips, media, characters, effects, transitions, and audio.";
            OnPropertyChanged(nameof(ProjectPath));
            OnPropertyChanged(nameof(ActiveMediaPreviewRoot));
        });
    }

    private async Task SaveAsProjectAsync()
    {
        // Dialog, extension change and empty-folder check all happen before the busy wrapper, so a
        // cancel or a bad folder changes nothing.
        var selectedPath = _fileDialog.SaveProjectFile(Project.Name);
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            StatusMessage = "Save As canceled.";
            return;
        }

        var destination = NormalizeProjectFilePath(selectedPath);
        if (!TryValidateEmptyProjectDirectory(destination, out var emptyDirectoryError))
        {
            StatusMessage = emptyDirectoryError;
            _fileDialog.ShowError("Choose an empty project folder", emptyDirectoryError);
            return;
        }

        // The source location and name are captured so a failure can restore the name.
        var sourceLocation = _projectLocation;
        var originalProjectName = Project.Name;
        await RunBusyAsync("Saving project as", async () =>
        {
            try
            {
                PersistAiProjectComposition();
                // The project takes the file's stem as its name, so a file "Trip cut.xzynproj"
                // renames it "Trip cut".
                var stem = Path.GetFileNameWithoutExtension(destination);
                if (!string.IsNullOrWhiteSpace(stem))
                {
                    Project.Name = stem;
                    OnPropertyChanged(nameof(ProjectName));
                }

                Project.CommandHistory.IsDirty = false;
                var newLocation = sourceLocation is null
                    ? await _projectStorage.PromoteDraftAsync(Project, destination, ProjectFolder)
                    : await _projectStorage.SaveAsAsync(Project, destination, sourceLocation.ProjectFolder, sourceLocation.ProjectFilePath);
                // The save only counts when the returned project file exists on disk.
                if (!File.Exists(newLocation.ProjectFilePath))
                {
                    throw new IOException("Rentator could not verify the saved project file: " + newLocation.ProjectFilePath);
                }

                _projectLocation = newLocation;
                // Only a promoted draft gives up its draft folder; a copied project had none.
                if (sourceLocation is null)
                {
                    _draftProjectFolder = string.Empty;
                }

                Project = newLocation.Project;
                _workspace.EnsureDefaults(Project);
                ProjectFactory.SeedEditorCatalogs(Project);
                EnsureCaptionDocument();
                GenerateProjectPreview(newLocation.ProjectFolder);
                await RefreshRecentProjectsAsync();
                DiagnoseProject();
                StatusMessage = sourceLocation is null
                    ? "Saved the temporary project into the selected folder."
                    : "Saved project as a new local .xzynproj with media and package folders preserved.";
                OnPropertyChanged(nameof(ProjectPath));
                OnPropertyChanged(nameof(ActiveMediaPreviewRoot));
            }
            catch (Exception ex)
            {
                // On failure the name is reverted (the changes stay unsaved) and shown to the user, then rethrown so
                // RunBusyAsync still sees the error.
                Project.Name = originalProjectName;
                OnPropertyChanged(nameof(ProjectName));
                Project.CommandHistory.IsDirty = true;
                _fileDialog.ShowError(
                    "Could not save project",
                    $"Rentator could not create the project file at:\n{destination}\n\n{ex.Message}");
                throw;
            }
        });
    }

    /// <summary>
    /// Makes the path absolute and forces the .xzynproj extension, replacing any other: "clip.json"
    /// becomes "clip.xzynproj", and "clip" also becomes "clip.xzynproj".
    /// </summary>
    private static string NormalizeProjectFilePath(string selectedPath)
    {
        var fullPath = Path.GetFullPath(selectedPath);
        return Path.ChangeExtension(fullPath, ".xzynproj");
    }

    /// <summary>
    /// Passes when the folder does not exist yet or exists with no files or subfolders. A path with
    /// no directory part, such as a drive root, fails. On success the error is empty.
    /// </summary>
    private static bool TryValidateEmptyProjectDirectory(string projectFilePath, out string error)
    {
        var directory = Path.GetDirectoryName(projectFilePath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            error = "Choose a project file inside a new, empty folder.";
            return false;
        }

        if (Directory.Exists(directory) && Directory.EnumerateFileSystemEntries(directory).Any())
        {
            error = "Save As requires a new, empty project folder. Choose or create an empty directory, then save the .xzynproj file there.";
            return false;
        }

        error = string.Empty;
        return true;
    }
}
