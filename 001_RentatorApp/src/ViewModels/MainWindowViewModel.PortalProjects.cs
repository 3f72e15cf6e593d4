/*
 * Manages the home screen's project lists, moves projects in and out of local storage, and opens
 * the media generation dialog. The recent and portal project lists are loaded into bound
 * collections, and portal cover previews are downloaded into a local cache, at most four at a
 * time. Importing a portal project builds a blank draft, replays the remote plan and media into
 * it, and then promotes the draft to the chosen folder; if any step throws, the earlier project
 * state is put back. Archive, snapshot and duplicate save first and stop if no saved location
 * results. The generation confirm methods check their input, store the last prompt, add a
 * placeholder asset and start background work without awaiting it.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Rentator.App.Services;
using Rentator.App.Infrastructure;
using Rentator.Core;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;
using Rentator.Rendering.Preview;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursors = System.Windows.Input.Cursors;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBox = System.Windows.MessageBox;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private async Task RefreshRecentProjectsAsync()
    {
        // Stored paths are kept only if the file still exists on disk. They are then deduplicated
        // case-insensitively, keeping the first occurrence, so a path stored twice with different
        // casing appears once in its original position.
        var recent = (await _projectStorage.LoadRecentAsync())
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        Replace(RecentProjects, recent);
        // Both collections get the same filtered list; the home list wraps each path in an item
        // view model.
        Replace(HomeRecentProjects, recent.Select(static path => new RecentProjectHomeItemViewModel(path)));
    }

    private async Task RefreshPortalProjectsAsync()
    {
        // Without an auth service there is nothing to query. The list is cleared so that items
        // from an earlier connection do not stay on screen.
        if (_portalAuthService is null)
        {
            HomePortalProjects.Clear();
            PortalProjectsStatus = "Connect to Rentator Portal to view remote projects.";
            return;
        }

        try
        {
            IsPortalProjectsLoading = true;
            PortalProjectsStatus = "Loading Rentator Portal projects...";
            // Projects are requested for this installation's generation node device id.
            var projects = await _portalAuthService.GetGenerationProjectsAsync(Preferences.GenerationNode.DeviceId);
            // The semaphore allows at most four preview downloads at once. It is disposed only
            // after WhenAll completes, by which point every task has released it.
            using var previewGate = new SemaphoreSlim(4);
            // Task.WhenAll returns results in input order, so the home items keep the order the
            // service returned.
            PortalProjectHomeItemViewModel[] portalProjects = await Task.WhenAll(projects.Select(async project =>
            {
                await previewGate.WaitAsync();
                try
                {
                    var previewPath = await ResolvePortalProjectPreviewAsync(project);
                    return new PortalProjectHomeItemViewModel(project, _portalAuthService.PortalBaseUri, previewPath);
                }
                finally
                {
                    // Releasing in finally means one failing preview cannot block the tasks still
                    // waiting on the gate.
                    previewGate.Release();
                }
            }));
            Replace(HomePortalProjects, portalProjects);
            // The count comes from the service result, which matches the number of items built
            // above.
            PortalProjectsStatus = projects.Count == 0
                ? "No Rentator Portal projects for this installation yet."
                : $"{projects.Count} Rentator Portal project(s) on this installation.";
        }
        catch (Exception ex) when (
            ex is DesktopPortalAuthException or HttpRequestException
            or TaskCanceledException or InvalidOperationException or JsonException)
        {
            // On a handled failure the list is cleared rather than left partly filled. Exception
            // types outside the filter propagate to the caller.
            HomePortalProjects.Clear();
            PortalProjectsStatus = "Could not load Rentator Portal projects: " + CompactMessage(ex.Message);
        }
        finally
        {
            // The loading flag is reset on success and on handled failure alike.
            IsPortalProjectsLoading = false;
        }
    }

    private async Task<string?> ResolvePortalProjectPreviewAsync(DesktopPortalGenerationProject project)
    {
        // The media job id is needed both to download the asset and as the cache file name, so a
        // project without one gets no preview.
        if (_portalAuthService is null || project.MediaJobId is not { } jobId)
            return null;
        // This takes the first asset whose Kind is "Cover" and whose Status is "Ready", both
        // compared case-insensitively, and which has a non-blank file name.
        var cover = project.Media?.FirstOrDefault(asset =>
            asset.Kind.Equals("Cover", StringComparison.OrdinalIgnoreCase)
            && asset.Status.Equals("Ready", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(asset.FileName));
        if (cover is null)
            return null;
        var cacheFolder = Path.Combine(_projectStorage.AppDataRoot, "Cache", "PortalProjectPreviews");
        var extension = Path.GetExtension(cover.FileName);
        // The extension keeps its leading dot and must be at most 10 characters. For example,
        // "cover.PNG" gives ".png" after lowercasing, while a missing or overlong extension
        // becomes ".image".
        if (string.IsNullOrWhiteSpace(extension) || extension.Length > 10)
            extension = ".image";
        // The "N" format writes the job id as 32 hex digits without hyphens, so each job has
        // exactly one cache file per extension.
        var previewPath = Path.Combine(cacheFolder, $"{jobId:N}{extension.ToLowerInvariant()}");
        // A cached file is reused as it is, with no network call and no freshness check.
        if (File.Exists(previewPath))
            return previewPath;
        try
        {
            var downloaded = await _portalAuthService.DownloadGenerationAssetAsync(jobId, cover.Id, cover.FileName, cacheFolder);
            // The download lands under its own name in the cache folder and is then renamed to the
            // job-based name, replacing any file already there.
            File.Move(downloaded, previewPath, overwrite: true);
            return previewPath;
        }
        catch (Exception ex) when (ex is DesktopPortalAuthException or HttpRequestException
            or TaskCanceledException or InvalidOperationException or IOException
            or UnauthorizedAccessException or NotSupportedException)
        {
            // Listed failures give null, so the project still appears without a preview instead of
            // failing the whole list.
            return null;
        }
    }

    private void OpenPortalProject(object? parameter)
    {
        // The command parameter must be a portal home item; anything else, including null, is
        // ignored.
        if (parameter is not PortalProjectHomeItemViewModel item)
            return;
        SelectedPortalProject = item;
        IsPortalProjectDetailOpen = true;
    }

    private void ClosePortalProject()
    {
        IsPortalProjectDetailOpen = false;
        SelectedPortalProject = null;
    }

    private async Task ImportPortalProjectAsync()
    {
        // The selection is captured once, so later changes to SelectedPortalProject during the
        // awaits cannot switch which project is imported.
        var selected = SelectedPortalProject;
        var remoteProject = selected?.Project;
        // Only a project with a plan can be imported; the plan is what gets replayed into the new
        // local project below.
        if (selected is null || remoteProject?.Plan is null)
        {
            StatusMessage = "The selected Rentator Portal project does not have an importable plan.";
            return;
        }

        var projectPath = _fileDialog.SaveProjectFile(remoteProject.Title);
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            StatusMessage = "Portal project import canceled.";
            return;
        }

        var destination = NormalizeProjectFilePath(projectPath);
        string destinationError;
        // The destination folder must be empty. The error is shown both in the status bar and in a
        // dialog.
        if (!TryValidateEmptyProjectDirectory(destination, out destinationError))
        {
            StatusMessage = destinationError;
            _fileDialog.ShowError("Choose an empty project folder", destinationError);
            return;
        }

        // These four values are restored by the catch block if any import step throws.
        var previousProject = Project;
        var previousLocation = _projectLocation;
        var previousDraftFolder = _draftProjectFolder;
        var previousPlan = AiProjectPlan;
        await RunBusyAsync("Importing Rentator Portal project", async () =>
        {
            try
            {
                // The current project's composition is persisted and autosaved before it is
                // replaced, so it can still be recovered after the switch.
                PersistAiProjectComposition();
                await _projectStorage.SaveAutosaveAsync(Project, _projectLocation?.ProjectFilePath);
                var newProject = ProjectFactory.CreateBlankProject(remoteProject.Title);
                // Clearing the location while creating a draft workspace makes the import steps
                // below work against the draft and not the previously open file.
                _projectLocation = null;
                _draftProjectFolder = _projectStorage.CreateDraftWorkspace(newProject);
                Project = newProject;
                _workspace.EnsureDefaults(Project);
                ProjectFactory.SeedEditorCatalogs(Project);
                EnsureCaptionDocument();

                // Arguments are positional, so their order must match the DesktopGenerationRequest
                // constructor. Literals and nulls fill the slots that the remote project does not
                // carry.
                var request = new DesktopGenerationRequest(
                    remoteProject.NodeId,
                    remoteProject.Title,
                    remoteProject.Brief,
                    remoteProject.AspectRatio,
                    remoteProject.Width,
                    remoteProject.Height,
                    remoteProject.GenerateVideos,
                    remoteProject.GenerateAudio,
                    remoteProject.GenerateMusic,
                    remoteProject.GenerateCoverImage,
                    true,
                    remoteProject.SceneGapSeconds,
                    remoteProject.SpeechSpeed,
                    null,
                    "Media",
                    remoteProject.Plan,
                    remoteProject.MediaJobId,
                    [],
                    remoteProject.Media,
                    null,
                    null,
                    null,
                    "AI generation",
                    null,
                    null,
                    null,
                    null);
                // A fresh Guid identifies this replay of the remote generation.
                ConfigureRemoteGenerationRequest(Guid.NewGuid(), request);
                ApplyRemoteGenerationPlan(remoteProject.Plan, request);
                // Media is imported only when there is a job id and at least one media entry;
                // otherwise only the plan is applied.
                if (remoteProject.MediaJobId is not null && remoteProject.Media is { Count: > 0 })
                {
                    // A default cancellation token is passed, so this media import cannot be
                    // cancelled.
                    await ImportRemoteGenerationMediaAsync(request, null, default);
                    if (AiProjectPlan?.CanAddToProject == true)
                    {
                        // ClearExisting is set so that adding the plan replaces the blank
                        // project's seeded content instead of adding to it.
                        AiProjectClearExisting = true;
                        await AddAiProjectPlanToProjectAsync(AiProjectPlan);
                    }
                }
                // The composition is persisted again so that whatever the plan added is included
                // in the promoted file.
                PersistAiProjectComposition();
                // The imported project lives in a draft workspace until this point; promoting
                // copies it to the chosen destination. The file existence check below turns a
                // silent save failure into an exception that triggers the rollback. As a first save
                // (Save As), the file holds the project with no unsaved changes.
                Project.CommandHistory.IsDirty = false;
                var saved = await _projectStorage.PromoteDraftAsync(Project, destination, ProjectFolder);
                if (!File.Exists(saved.ProjectFilePath))
                    throw new IOException("Rentator could not verify the imported project file: " + saved.ProjectFilePath);
                // After promotion the draft folder is emptied and the in-memory project is
                // replaced by the saved instance. Defaults and catalogs are applied again to that
                // new instance.
                _projectLocation = saved;
                _draftProjectFolder = string.Empty;
                Project = saved.Project;
                _workspace.EnsureDefaults(Project);
                ProjectFactory.SeedEditorCatalogs(Project);
                EnsureCaptionDocument();
                // Preview failures are caught inside GenerateProjectPreview, so a missing
                // thumbnail cannot trigger the rollback below.
                GenerateProjectPreview(saved.ProjectFolder);
                await RefreshRecentProjectsAsync();
                ActivateEditorWorkspace();
                IsPortalProjectDetailOpen = false;
                SelectedPortalProject = null;
                IsHomeVisible = false;
                DiagnoseProject();
                StatusMessage = "Imported " + remoteProject.Title + " from Rentator Portal.";
                // These notifications are raised by hand because _projectLocation is a plain
                // field, not an observable property.
                OnPropertyChanged(nameof(ProjectPath));
                OnPropertyChanged(nameof(ActiveMediaPreviewRoot));
            }
            catch (Exception ex)
            {
                // Rollback restores the captured fields and the plan, so the editor returns to the
                // project that was open before the import.
                Project = previousProject;
                _projectLocation = previousLocation;
                _draftProjectFolder = previousDraftFolder;
                AiProjectPlan = previousPlan;
                _fileDialog.ShowError("Could not import Rentator Portal project",
                    "Rentator could not import the project into:\n" + destination + "\n\n" + ex.Message);
                // Rethrowing lets RunBusyAsync see that the busy operation failed.
                throw;
            }
        });
    }

    /// <summary>
    /// Renders the project at time zero into a PNG thumbnail inside the project's Thumbnails
    /// folder.
    /// </summary>
    private void GenerateProjectPreview(string? projectFolder)
    {
        if (string.IsNullOrWhiteSpace(projectFolder))
            return;
        try
        {
            // The playhead is saved here and restored in finally, so rendering the first frame
            // does not move the user's current time.
            var originalTime = Project.TimelineState.CurrentTime;
            try
            {
                Project.TimelineState.CurrentTime = TimeSpan.Zero;
                // Max(1) avoids dividing by zero on an empty canvas.
                var width = Math.Max(1, Project.Canvas.Width);
                var height = Math.Max(1, Project.Canvas.Height);
                // The preview width is clamped to between 180 and 540, and the height keeps the
                // aspect ratio. For example, a 1920x1080 canvas gives 540 by round(303.75) = 304,
                // and a 100x400 canvas widens to 180 by 720.
                var previewWidth = Math.Clamp(width, 180, 540);
                var previewHeight = Math.Max(1, (int)Math.Round(previewWidth * height / (double)width));
                var visual = new DrawingVisual();
                using (var drawing = visual.RenderOpen())
                {
                    // The canvas background string becomes the fill, with a fallback color used
                    // when the string cannot be parsed.
                    drawing.DrawRectangle(BrushFromString(Project.Canvas.Background, "#111827"), null, new Rect(0, 0, previewWidth, previewHeight));
                    var scaleX = previewWidth / (double)width;
                    var scaleY = previewHeight / (double)height;
                    // The scale maps canvas coordinates onto preview pixels, so layers are drawn
                    // in canvas units. It is popped after the layers are drawn.
                    drawing.PushTransform(new ScaleTransform(scaleX, scaleY));
                    // Layers are sorted by ascending DisplayZIndex, so higher layers are drawn
                    // later and end up on top.
                    foreach (var preview in LayersVisibleAtCurrentTime().Select(BuildLayerPreview).OrderBy(preview => preview.DisplayZIndex))
                        DrawLayerPreview(drawing, preview, false, 1, 1);
                    drawing.Pop();
                }
                // At 96 DPI one device-independent unit equals one pixel, so the bitmap size
                // matches previewWidth by previewHeight.
                var target = new System.Windows.Media.Imaging.RenderTargetBitmap(previewWidth, previewHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                target.Render(visual);
                var thumbnails = Path.Combine(projectFolder, "Thumbnails");
                Directory.CreateDirectory(thumbnails);
                var destination = Path.Combine(thumbnails, "project-preview.png");
                // The PNG is written to a uniquely named temp file and then moved into place, so
                // an existing preview is never left half-written.
                var temp = Path.Combine(thumbnails, $"project-preview-{Guid.NewGuid():N}.tmp");
                try
                {
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(target));
                    using (var stream = File.Create(temp)) encoder.Save(stream);
                    File.Move(temp, destination, overwrite: true);
                }
                finally
                {
                    // The temp file remains only if encoding or the move failed; in that case it
                    // is deleted here.
                    if (File.Exists(temp)) File.Delete(temp);
                }
            }
            finally
            {
                Project.TimelineState.CurrentTime = originalTime;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException or ArgumentException)
        {
            // The saved project already exists; a missing preview must not undo a successful save.
        }
    }

    private async Task ArchiveProjectAsync()
    {
        // Saving first makes sure the archive reflects the current edits. If saving leaves no
        // location, for example because it was cancelled or failed, nothing is archived.
        await SaveProjectAsync();
        if (_projectLocation is null)
        {
            return;
        }

        var archivePath = _fileDialog.SaveArchiveFile(Project.Name);
        if (string.IsNullOrWhiteSpace(archivePath))
        {
            StatusMessage = "Archive canceled.";
            return;
        }

        await RunBusyAsync("Archiving project package", async () =>
        {
            // The archive is built from the saved project file, and the manifest's entry count is
            // reported to the user.
            var manifest = await _projectStorage.ArchiveAsync(Project, _projectLocation.ProjectFilePath, archivePath);
            RefreshCollections();
            StatusMessage = $"Archived {manifest.Entries.Count} project files into {Path.GetFileName(archivePath)}.";
        });
    }

    private async Task CreateSnapshotAsync()
    {
        // A snapshot needs a saved file, so an unsaved project is saved first and the method stops
        // if there is still no location.
        await SaveProjectAsync();
        if (_projectLocation is null)
        {
            return;
        }

        await RunBusyAsync("Creating snapshot", async () =>
        {
            // Snapshots made here carry the fixed label "Manual snapshot".
            var snapshot = await _projectStorage.CreateSnapshotAsync(Project, _projectLocation.ProjectFilePath, "Manual snapshot");
            RefreshCollections();
            StatusMessage = "Created restorable snapshot " + Path.GetFileName(snapshot.ProjectRelativePath) + ".";
        });
    }

    private async Task RestoreLatestSnapshotAsync()
    {
        if (_projectLocation is null)
        {
            StatusMessage = "Save the project before restoring snapshots.";
            return;
        }

        // Picks the newest restorable snapshot by CreatedAt. When times are equal, the first one
        // in the list's original order wins.
        var snapshot = Project.Snapshots
            .Where(item => item.IsRestorable)
            .OrderByDescending(item => item.CreatedAt)
            .FirstOrDefault();
        if (snapshot is null)
        {
            StatusMessage = "No restorable snapshot is available.";
            return;
        }

        await RunBusyAsync("Restoring snapshot", async () =>
        {
            // The restore returns a fresh location, and its project replaces the open one. The
            // composition is restored before defaults and catalogs are applied.
            var restored = await _projectStorage.RestoreSnapshotAsync(snapshot, _projectLocation.ProjectFolder, _projectLocation.ProjectFilePath);
            _projectLocation = restored;
            Project = _projectLocation.Project;
            RestoreAiProjectComposition();
            _workspace.EnsureDefaults(Project);
            ProjectFactory.SeedEditorCatalogs(Project);
            EnsureCaptionDocument();
            ActivateEditorWorkspace();
            IsHomeVisible = false;
            DiagnoseProject();
            // The "g" format prints a short date and time in the current culture.
            StatusMessage = $"Restored snapshot from {snapshot.CreatedAt:g}; current file was updated.";
        });
    }

    private async Task DuplicateProjectAsync()
    {
        // Duplication copies the saved file, so unsaved edits are written first.
        await SaveProjectAsync();
        if (_projectLocation is null)
        {
            return;
        }

        await RunBusyAsync("Duplicating project", async () =>
        {
            // The copy gets the current name plus " Copy". From here on the editor works on the
            // copy, while the original stays on disk.
            var duplicated = await _projectStorage.DuplicateAsync(_projectLocation.ProjectFilePath, Project.Name + " Copy");
            _projectLocation = duplicated;
            Project = _projectLocation.Project;
            RestoreAiProjectComposition();
            _workspace.EnsureDefaults(Project);
            ActivateEditorWorkspace();
            IsHomeVisible = false;
            DiagnoseProject();
            await RefreshRecentProjectsAsync();
            StatusMessage = "Duplicated project into an independent local folder.";
            OnPropertyChanged(nameof(ProjectPath));
            OnPropertyChanged(nameof(ActiveMediaPreviewRoot));
        });
    }

    private async Task RecoverProjectAsync()
    {
        await RunBusyAsync("Recovering autosave", async () =>
        {
            // A null result means no autosave exists; the message is set inside the busy scope and
            // nothing else changes.
            var recovered = await _projectStorage.TryRecoverLatestAutosaveAsync();
            if (recovered is null)
            {
                StatusMessage = "No autosave recovery file found.";
                return;
            }
            // The recovered project becomes the current location, as if it had been opened from
            // disk.
            _projectLocation = recovered;
            Project = recovered.Project;
            RestoreAiProjectComposition();
            _workspace.EnsureDefaults(Project);
            ProjectFactory.SeedEditorCatalogs(Project);
            EnsureCaptionDocument();
            ActivateEditorWorkspace();
            IsHomeVisible = false;
            DiagnoseProject();
            await RefreshRecentProjectsAsync();
            StatusMessage = "Recovered latest autosave into a new local project.";
            OnPropertyChanged(nameof(ProjectPath));
            OnPropertyChanged(nameof(ActiveMediaPreviewRoot));
        });
    }

    private void OpenGenerateVideoDialog()
    {
        // Tab 0 is the image tab; see the mapping in ConfirmGenerateVideoAsync.
        GenerateMediaSelectedTabIndex = 0;
        // Only blank fields are filled with default text, so anything the user typed stays across
        // openings of the dialog.
        if (string.IsNullOrWhiteSpace(GenerateImagePrompt))
        {
            GenerateImagePrompt = "A cinematic image for this project, no text, no logo.";
        }
        if (string.IsNullOrWhiteSpace(GenerateAudioText))
        {
            GenerateAudioText = "Texto a narrar...";
        }
        if (string.IsNullOrWhiteSpace(GenerateAudioVoiceId))
        {
            GenerateAudioVoiceId = FishAudioDefaultVoiceId;
        }

        if (string.IsNullOrWhiteSpace(GenerateVideoPrompt))
        {
            GenerateVideoPrompt = "A short silent cinematic shot for this project.";
        }
        if (string.IsNullOrWhiteSpace(GenerateMusicPrompt))
        {
            GenerateMusicPrompt = "Musica instrumental inspiradora para campana educativa agraria en Peru, tono calido, esperanzador, ritmo suave, estilo documental moderno. Sin voces, sin letra, sin canto, solo musica instrumental.";
        }
        if (string.IsNullOrWhiteSpace(GenerateMusicStyle))
        {
            GenerateMusicStyle = "Instrumental documentary, warm Latin acoustic, gentle percussion, hopeful rural Peru, cinematic education campaign";
        }
        if (string.IsNullOrWhiteSpace(GenerateMusicTitle))
        {
            GenerateMusicTitle = "Campaña Agraria Inspiradora";
        }
        if (string.IsNullOrWhiteSpace(GenerateMusicModel))
        {
            GenerateMusicModel = SunoDefaultModel;
        }

        // Media options are reset from the canvas every time the dialog opens.
        ResetGenerateMediaOptionsFromCanvas();
        IsGenerateVideoDialogOpen = true;
        StatusMessage = IsGlobalMediaScope
            ? "Choose what AI media to generate into global media."
            : "Choose what AI media to generate into project media.";
    }

    private void BrowseGenerateVideoReferenceImage()
    {
        var path = _fileDialog.OpenImageFile();
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            // A null result is turned into an exception, so a missing image and a failed
            // validation both reach the same catch and show as a status message.
            var image = ResolveGoogleVeoReferenceImage(path) ?? throw new InvalidOperationException("Select a video reference image.");
            GenerateVideoReferenceImagePath = image.Path;
            StatusMessage = "Using " + Path.GetFileName(image.Path) + " as the video reference image.";
        }
        catch (InvalidOperationException ex)
        {
            StatusMessage = ex.Message;
        }
    }

    private void BrowseGenerateVideoReferenceVideo()
    {
        var path = _fileDialog.OpenVideoFile();
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            // Same pattern as the reference image: null becomes an InvalidOperationException whose
            // message is shown as status.
            var video = ResolveGoogleVeoReferenceVideo(path) ?? throw new InvalidOperationException("Select a video reference.");
            GenerateVideoReferenceVideoPath = video.Path;
            StatusMessage = "Using " + Path.GetFileName(video.Path) + " as the video extension reference.";
        }
        catch (InvalidOperationException ex)
        {
            StatusMessage = ex.Message;
        }
    }

    private Task ConfirmGenerateVideoAsync()
    {
        // Tab indexes map as follows: 1 is audio, 2 is video and 3 is music; 0 and any other value
        // fall back to image.
        return GenerateMediaSelectedTabIndex switch
        {
            1 => ConfirmGenerateAudioAsync(),
            2 => ConfirmGenerateGoogleVeoVideoAsync(),
            3 => ConfirmGenerateMusicAsync(),
            _ => ConfirmGenerateImageAsync()
        };
    }

    private Task ConfirmGenerateImageAsync()
    {
        var prompt = GenerateImagePrompt.Trim();
        if (string.IsNullOrWhiteSpace(prompt))
        {
            StatusMessage = "Write a prompt before generating an image.";
            return Task.CompletedTask;
        }
        ModelsLabImageGenerationOptions options;
        try
        {
            // Option building reports invalid settings as InvalidOperationException, which is
            // shown in compact form while the dialog stays open.
            options = BuildModelsLabImageGenerationOptions();
        }
        catch (InvalidOperationException ex)
        {
            StatusMessage = CompactMediaGenerationError(ex.Message);
            return Task.CompletedTask;
        }
        Preferences.LastModelsLabImagePrompt = prompt;
        Preferences.LastModelsLabImageModel = options.Model;
        // Preferences are saved without awaiting. The placeholder asset shows up at once, then the
        // dialog closes and generation runs in the background, so this method returns a completed
        // task.
        _ = _preferencesService.SavePreferencesAsync(Preferences);
        var asset = AddModelsLabImagePlaceholder(prompt, options);
        IsGenerateVideoDialogOpen = false;
        _ = GenerateModelsLabImageInBackgroundAsync(asset, prompt, options);
        return Task.CompletedTask;
    }

    private Task ConfirmGenerateAudioAsync()
    {
        var text = GenerateAudioText.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            StatusMessage = "Write narration text before generating audio.";
            return Task.CompletedTask;
        }
        FishAudioGenerationOptions options;
        try
        {
            // Same flow as image generation: build the options, remember the text and voice, add a
            // placeholder, then generate in the background.
            options = BuildFishAudioGenerationOptions();
        }
        catch (InvalidOperationException ex)
        {
            StatusMessage = CompactMediaGenerationError(ex.Message);
            return Task.CompletedTask;
        }
        Preferences.LastFishAudioText = text;
        Preferences.LastFishAudioVoiceId = options.VoiceId;
        _ = _preferencesService.SavePreferencesAsync(Preferences);
        var asset = AddFishAudioPlaceholder(text, options);
        IsGenerateVideoDialogOpen = false;
        _ = GenerateFishAudioInBackgroundAsync(asset, text, options);
        return Task.CompletedTask;
    }

    private void OpenVoiceLibraryAddDialog()
    {
        // The input is cleared each time the dialog opens, so an earlier entry is not reused.
        VoiceLibraryNewVoiceId = "";
        IsVoiceLibraryAddDialogOpen = true;
        StatusMessage = "Enter a voice ID to add it to the global voice library.";
    }

    private void CancelVoiceLibraryAdd()
    {
        IsVoiceLibraryAddDialogOpen = false;
        VoiceLibraryNewVoiceId = "";
    }

    private async Task ConfirmVoiceLibraryAddAsync()
    {
        // A blank id is ignored without a message.
        var voiceId = VoiceLibraryNewVoiceId.Trim();
        if (string.IsNullOrWhiteSpace(voiceId))
            return;
        // Duplicate voice ids are detected case-insensitively before any network call is made.
        if (Preferences.GlobalVoiceProfiles.Any(item => item.VoiceId.Equals(voiceId, StringComparison.OrdinalIgnoreCase)))
        {
            StatusMessage = "That voice is already in the global library.";
            return;
        }
        IsVoiceLibraryAdding = true;
        try
        {
            var apiKey = ResolveFishAudioApiKey();
            // The voice id is escaped as one path segment, so characters such as "/" cannot change
            // which resource is requested.
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.fish.audio/model/" + Uri.EscapeDataString(voiceId));
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
            using var response = await GoogleAiHttpClient.SendAsync(request);
            // The body is read before the status check so that the error extractor can use the
            // server's message.
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(ExtractGeneratedMediaError(body, $"The voice validation service returned HTTP {(int)response.StatusCode}."));
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // The display name falls back in this order: "title", then "name", then "_id", and
            // finally the voice id itself.
            var name = FindFirstJsonStringProperty(root, "title");
            if (string.IsNullOrWhiteSpace(name))
                name = FindFirstJsonStringProperty(root, "name");
            if (string.IsNullOrWhiteSpace(name))
                name = FindFirstJsonStringProperty(root, "_id");
            if (string.IsNullOrWhiteSpace(name))
                name = voiceId;
            var tags = ReadVoiceModelTags(root);
            var suggestedPreviewText = FindFirstJsonStringProperty(root, "default_text").Trim();
            var state = FindFirstJsonStringProperty(root, "state");
            // A state other than "ready" is kept as a tag; for example, "training" becomes a tag,
            // while a missing or "ready" state adds none.
            if (!string.IsNullOrWhiteSpace(state) && !state.Equals("ready", StringComparison.OrdinalIgnoreCase))
                tags.Add(state);
            Preferences.GlobalVoiceProfiles.Add(new GlobalVoiceProfile
            {
                VoiceId = voiceId,
                Name = name,
                Tags = tags.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                SuggestedPreviewText = suggestedPreviewText
            });
            await _preferencesService.SavePreferencesAsync(Preferences);
            RefreshVoiceLibrary();
            RefreshAiProjectVoicePicker();
            // CancelVoiceLibraryAdd is reused here to close the dialog and clear the input after a
            // successful add.
            CancelVoiceLibraryAdd();
            StatusMessage = "Added " + name + " to the global voice library.";
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException or TaskCanceledException)
        {
            StatusMessage = "Voice could not be added: " + CompactExternalGenerationError(ex.Message);
        }
        finally
        {
            // The adding flag is reset whether the add succeeded or failed.
            IsVoiceLibraryAdding = false;
        }
    }

    private void ToggleVoiceLibraryFavorites()
    {
        // The status message reflects the new value after the toggle.
        VoiceLibraryFavoritesOnly = !VoiceLibraryFavoritesOnly;
        StatusMessage = VoiceLibraryFavoritesOnly
            ? "Showing favorite voices."
            : "Showing all voices.";
    }

    private void ToggleVoiceLibraryMale()
    {
        // Flips whether male voices are shown and reports the new state in the status bar.
        VoiceLibraryMaleEnabled = !VoiceLibraryMaleEnabled;
        StatusMessage = VoiceLibraryMaleEnabled
            ? "Male voices included."
            : "Male voices hidden.";
    }
}
