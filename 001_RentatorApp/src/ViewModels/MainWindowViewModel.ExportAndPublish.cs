/*
 * Drives the main window's navigation, studio favourites, undoable editor actions, the export
 * dialog and TikTok draft publishing. Editor changes (avatar, effect, transition, doodle reveal,
 * voiceover) each pass a do action and an undo action to `_commandHistory.Execute`, capturing
 * prior state first so undo can restore it, then refresh the bound collections. Export runs in
 * order: `QueueExport` fills in size and output path and opens the dialog, `SelectExportKind`
 * switches the kind and re-extends the path, and `ConfirmExportAsync` creates the folder and runs
 * one exporter between `BeginExportProgress` and `CompleteExportProgress` or `FailExportProgress`.
 * `IsExportProcessing` and `IsPublishProcessing` block closing or browsing while work is in
 * flight. Publishing checks configuration, connection and the file before uploading with progress
 * reporting.
 */
using Rentator.App.Infrastructure;
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;
using Rentator.Rendering.Preview;
using Rentator.App.Services;
using System.Diagnostics;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Titles are compared case-insensitively. Two titles open a composer or a dialog without
    /// touching `ActiveModule`; every other module becomes the active editor panel.
    /// </summary>
    private void SelectModule(NavigationItemViewModel module)
    {
        if (module == null)
        {
            return;
        }

        // Opening the composer leaves `ActiveModule` and `IsHomeVisible` as they were.
        if (module.Title.Equals("Generate AI Project", StringComparison.OrdinalIgnoreCase))
        {
            OpenAiProjectComposer();
        }
        else if (module.Title.Equals("Settings", StringComparison.OrdinalIgnoreCase))
        {
            IsSettingsDialogOpen = true;
            StatusMessage = "Settings opened in a focused dialog.";
        }
        else
        {
            // A module is a panel of the editor, so choosing one from Home returns to the open project.
            ActiveModule = module;
            IsHomeVisible = false;
            StatusMessage = module.Title + ": " + module.Description;
        }
    }
    /// <summary>
    /// A parameter that is not a `StudioCategoryViewModel` turns into null through `as`, so the
    /// call is ignored.
    /// </summary>
    private void SelectStudioCategory(object parameter)
    {
        StudioCategoryViewModel category = parameter as StudioCategoryViewModel;
        if (category == null)
        {
            return;
        }

        // This is an exact, case-sensitive match, unlike the module titles. "3D Creator" opens the
        // modeling workspace and leaves `ActiveStudioCategory` unchanged.
        if (category.Title == "3D Creator")
        {
            Modeling.ModelingWorkspace.Show(null);
            StatusMessage = "3D Creator: editable models, PBR materials and web export.";
        }
        else
        {
            ActiveStudioCategory = category;
            StatusMessage = "Studio: " + category.Title;
        }
    }
    /// <summary>
    /// Returns to the category list. `RefreshStudioCategories` is called here only when the search
    /// query is already blank; a non-blank query is cleared instead.
    /// </summary>
    private void ShowStudioCategories()
    {
        ActiveStudioCategory = null;
        if (!string.IsNullOrWhiteSpace(SearchQuery))
        {
            SearchQuery = "";
        }
        else
        {
            RefreshStudioCategories();
        }

        StatusMessage = "Studio categories.";
    }
    /// <summary>
    /// All four favourite toggles work the same way: a parameter of another type is ignored,
    /// `IsFavorite` is flipped, and the status message reports the new state.
    /// </summary>
    private void ToggleEmojiLottieFavorite(object parameter)
    {
        EmojiLottieAssetViewModel emoji = parameter as EmojiLottieAssetViewModel;
        if (emoji == null)
        {
            return;
        }

        emoji.IsFavorite = !emoji.IsFavorite;
        StatusMessage = emoji.IsFavorite ? "Favorite emoji: " + emoji.Name + "." : "Removed favorite emoji: " + emoji.Name + ".";
    }
    /// <summary>
    /// Same toggle pattern as the emoji version, for effect videos.
    /// </summary>
    private void ToggleEffectVideoFavorite(object parameter)
    {
        EffectVideoAssetViewModel effect = parameter as EffectVideoAssetViewModel;
        if (effect == null)
        {
            return;
        }

        effect.IsFavorite = !effect.IsFavorite;
        StatusMessage = effect.IsFavorite ? "Favorite effect: " + effect.Name + "." : "Removed favorite effect: " + effect.Name + ".";
    }
    /// <summary>
    /// Same toggle pattern, for transition shaders.
    /// </summary>
    private void ToggleTransitionShaderFavorite(object parameter)
    {
        TransitionShaderAssetViewModel shader = parameter as TransitionShaderAssetViewModel;
        if (shader == null)
        {
            return;
        }

        shader.IsFavorite = !shader.IsFavorite;
        StatusMessage = shader.IsFavorite ? "Favorite transition: " + shader.Name + "." : "Removed favorite transition: " + shader.Name + ".";
    }
    /// <summary>
    /// Same toggle pattern, for reveal transitions.
    /// </summary>
    private void ToggleRevealTransitionFavorite(object parameter)
    {
        RevealTransitionAssetViewModel reveal = parameter as RevealTransitionAssetViewModel;
        if (reveal == null)
        {
            return;
        }

        reveal.IsFavorite = !reveal.IsFavorite;
        StatusMessage = reveal.IsFavorite ? "Favorite reveal: " + reveal.Name + "." : "Removed favorite reveal: " + reveal.Name + ".";
    }
    /// <summary>
    /// Returns null for a blank title or when no module matches. Two legacy names are mapped first:
    /// "Templates" finds the module titled "Scenes" and "audio" finds "Voices", all compared
    /// case-insensitively.
    /// </summary>
    private NavigationItemViewModel FindModuleByTitleOrAlias(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return null;
        }

        var normalized = title.Equals("Templates", StringComparison.OrdinalIgnoreCase)
            ? "Scenes"
            : title.Equals("Audio", StringComparison.OrdinalIgnoreCase)
                ? "Voices"
                : title;
        return Modules.FirstOrDefault(item => item.Title.Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }
    private void ActivateEditorWorkspace()
    {
        // If the default editor module cannot be found, the current `ActiveModule` is kept rather
        // than cleared.
        ActiveModule = FindModuleByTitleOrAlias(DefaultEditorModule) ?? ActiveModule;
        // An initial object is picked only when nothing is selected, so an existing selection
        // survives.
        if (Project.Selection.ActiveLayerId == null)
        {
            ProjectFactory.SelectInitialEditorObject(Project, null);
        }

        _inspectorDrawerService.BuildForSelection(Project);
        NotifyEditorStateChanged(true);
    }
    /// <summary>
    /// Any theme other than "Dark" (case-insensitive) switches to "Dark". For example "dark"
    /// becomes "Light", and "System" becomes "Dark".
    /// </summary>
    private void ToggleTheme()
    {
        Project.Settings.Theme = Project.Settings.Theme.Equals("Dark", StringComparison.OrdinalIgnoreCase) ? "Light" : "Dark";
        // The theme is written to both the project settings and the user preferences before being
        // applied with the high-contrast flag.
        Preferences.Theme = Project.Settings.Theme;
        _themeService.Apply(Project.Settings.Theme, Preferences.Accessibility.HighContrast);
        OnPropertyChanged(nameof(CurrentTheme));
        OnPropertyChanged(nameof(SettingsSummary));
        StatusMessage = Project.Settings.Theme + " theme tokens applied.";
    }
    private void DiagnoseProject()
    {
        IntegrityReport = _projectStorage.DiagnoseIntegrity(Project, ProjectFolder);
        Replace(IntegrityFindings, IntegrityReport.Findings);
        // Snapshots are listed newest first by `CreatedAt`.
        Replace(Snapshots, Project.Snapshots.OrderByDescending(item => item.CreatedAt));
        OnPropertyChanged(nameof(IntegritySummary));
        StatusMessage = IntegrityReport.HasErrors
            ? $"Project integrity found {IntegrityReport.MissingAssetCount} missing asset(s)."
            : "Project integrity checks are clean.";
    }
    private void SaveAvatar()
    {
        // The draft's values are copied into a new avatar, and `ToList` gives it its own
        // accessories list, so later edits to the draft do not change the saved avatar.
        var saved = new CharacterAvatar
        {
            Name = DraftAvatar.Name,
            Body = DraftAvatar.Body,
            Face = DraftAvatar.Face,
            Hair = DraftAvatar.Hair,
            Clothing = DraftAvatar.Clothing,
            PrimaryColor = DraftAvatar.PrimaryColor,
            AccentColor = DraftAvatar.AccentColor,
            HeadScale = DraftAvatar.HeadScale,
            BodyScale = DraftAvatar.BodyScale,
            Accessories = DraftAvatar.Accessories.ToList(),
            Lipsync = DraftAvatar.Lipsync
        };
        // The character layer gets a fixed placement of 360×520 at (980, 340).
        var layer = new Layer
        {
            Name = saved.Name,
            Kind = LayerKind.Character,
            CharacterId = saved.Id,
            X = 980,
            Y = 340,
            Width = 360,
            Height = 520
        };
        AttachLayerToActiveGroup(layer);
        // The do action adds the character and then the layer, and the undo action removes them in
        // reverse. The "before" text is built now, so it holds the avatar count from before the
        // add.
        _commandHistory.Execute(Project, "Save avatar " + saved.Name, EditorCommandScope.Project,
            () =>
            {
                Project.Characters.Add(saved);
                ActiveScene.Layers.Add(layer);
            },
            () =>
            {
                ActiveScene.Layers.Remove(layer);
                Project.Characters.Remove(saved);
            },
            "Project had " + Project.Characters.Count + " avatars.",
            "Reusable avatar " + saved.Name + " added with lipsync metadata.");
        RefreshCollections();
        StatusMessage = "Saved reusable avatar '" + saved.Name + "' with lipsync metadata.";
    }
    /// <summary>
    /// The effect always targets the first layer of the active scene, not the current selection.
    /// Nothing happens when the parameter is not an `EffectInstance` or the scene has no layers.
    /// </summary>
    private void ApplyEffect(object parameter)
    {
        if (parameter is not EffectInstance definition)
        {
            return;
        }
        Layer layer = ActiveScene.Layers.FirstOrDefault();
        if (layer == null)
        {
            return;
        }
        // Cloning gives each application its own instance, so undo's `Remove` takes out exactly
        // the one that was added.
        EffectInstance effect = CloneEffect(definition);
        _commandHistory.Execute(Project, "Apply effect " + definition.Name, EditorCommandScope.Layer,
            () => layer.Effects.Add(effect),
            () => layer.Effects.Remove(effect),
            $"{layer.Name} had {layer.Effects.Count} effects.",
            definition.Name + " applied to " + layer.Name + ".");
        RefreshCollections();
        RefreshDiagnostics();
        StatusMessage = $"Applied effect '{definition.Name}' to {layer.Name}.";
    }
    private void ApplyTransition(object parameter)
    {
        if (parameter is not TransitionInstance definition)
        {
            return;
        }
        var layer = ActiveScene.Layers.FirstOrDefault();
        // Takes the first clip found across all tracks in track order, or null when no track has
        // clips.
        TimelineClip clip = Project.TimelineTracks.SelectMany(track => track.Clips).FirstOrDefault();
        // The old transitions are captured before the command runs so undo can put them back. The
        // null-conditionals let a missing layer or clip pass through as null.
        TransitionInstance oldLayerTransition = layer?.EntranceTransition;
        TransitionInstance oldClipTransition = clip?.TransitionIn;
        // Two separate clones keep the layer and the clip from sharing one transition object.
        var newLayerTransition = CloneTransition(definition);
        var newClipTransition = CloneTransition(definition);
        _commandHistory.Execute(Project, "Apply transition " + definition.Name, EditorCommandScope.Clip,
            () =>
            {
                if (layer != null)
                {
                    layer.EntranceTransition = newLayerTransition;
                }
                if (clip != null)
                {
                    clip.TransitionIn = newClipTransition;
                }
            },
            () =>
            {
                if (layer != null)
                {
                    layer.EntranceTransition = oldLayerTransition;
                }
                if (clip != null)
                {
                    clip.TransitionIn = oldClipTransition;
                }
            },
            "Previous transition state captured.",
            definition.Name + " applied to preview and export timing.");
        RefreshDiagnostics();
        RefreshCollections();
        StatusMessage = "Applied transition '" + definition.Name + "' to scene preview.";
    }
    private void GenerateDoodle()
    {
        // Only image, shape or text layers can get a doodle reveal; the first one found in the
        // scene is used.
        var layer = ActiveScene.Layers.FirstOrDefault(item => item.Kind is LayerKind.Image or LayerKind.Shape or LayerKind.Text);
        if (layer == null)
        {
            return;
        }
        DoodleRevealSettings previousDoodle = layer.DoodleReveal;
        TimelineClip clip = Project.TimelineTracks.SelectMany(track => track.Clips).FirstOrDefault(item => item.LayerId == layer.Id);
        // Undo trims keyframes from the end back to this count. For example, 4 existing keyframes
        // plus 6 generated makes 10, and undo removes the last 6. This works only if the generated
        // keyframes were appended at the end.
        var previousKeyframeCount = clip?.Keyframes.Count ?? 0;
        DoodleRevealSettings newDoodle = null;
        IReadOnlyList<Keyframe> keyframes = [];
        _commandHistory.Execute(Project, "Generate doodle reveal", EditorCommandScope.Timeline,
            () =>
            {
                // The template and keyframes are built inside the do action, so they are produced
                // each time that action runs.
                newDoodle = DoodleTemplateCatalog.WhiteboardDefault();
                layer.DoodleReveal = newDoodle;
                // The reveal keyframes span 3 seconds.
                keyframes = _doodlePreview.BuildRevealKeyframes(newDoodle, TimeSpan.FromSeconds(3));
                if (clip != null)
                {
                    clip.Keyframes.AddRange(keyframes);
                }
            },
            () =>
            {
                layer.DoodleReveal = previousDoodle;
                if (clip != null)
                {
                    while (clip.Keyframes.Count > previousKeyframeCount)
                    {
                        clip.Keyframes.RemoveAt(clip.Keyframes.Count - 1);
                    }
                }
            },
            "Layer had its previous doodle/keyframe state.",
            "Whiteboard reveal keyframes generated for preview/export.");
        RefreshCollections();
        StatusMessage = "Generated whiteboard sketch reveal keyframes for the selected composition.";
    }
    /// <summary>
    /// Runs under `RunBusyAsync`. The WAV file is written into the project's Media folder before
    /// the undoable command starts.
    /// </summary>
    private Task RecordVoiceoverAsync()
        => RunBusyAsync("Recording voiceover", async () =>
        {
            var mediaDirectory = Path.Combine(ProjectFolder, "Media");
            var wavPath = await _recorderService.SaveSilentRecordingAsync(mediaDirectory, "Voiceover take", TimeSpan.FromSeconds(3));
            var asset = new MediaAsset
            {
                Name = "Voiceover take",
                Kind = AssetKind.Audio,
                SourcePath = wavPath,
                ProjectRelativePath = Path.Combine("Media", Path.GetFileName(wavPath)).Replace('\\', '/'),
                Duration = TimeSpan.FromSeconds(3),
                Tags = ["audio", "recording", "voiceover"]
            };
            // Requests 96 waveform peaks, which also set the cache entry size below.
            var peaks = await _waveformService.GenerateAsync(wavPath, 96);
            var audioClip = new AudioClipState
            {
                Name = "Voiceover take",
                SourceAssetId = asset.Id,
                Volume = 0.92,
                DuckingAmount = 0.2,
                WaveformPeaks = [.. peaks]
            };
            // These are declared outside the lambdas so the undo action can reach what the do
            // action created; undo checks them for null.
            TimelineTrack track = null;
            TimelineClip timelineClip = null;
            VoiceoverSegment segment = null;
            _commandHistory.Execute(Project, "Record voiceover", EditorCommandScope.Audio,
                () =>
                {
                    Project.MediaAssets.Add(asset);
                    // The start is evaluated when the do action runs, before this clip is added:
                    // with 2 audio clips already present, the segment starts at 3.2 × 2 = 6.4 s.
                    segment = _voiceoverWorkflow.CreateManualSegment(
                        Project,
                        VoiceoverScriptText,
                        asset.Id,
                        TimeSpan.FromSeconds(Project.AudioClips.Count * 3.2),
                        asset.Duration ?? TimeSpan.FromSeconds(3));
                    audioClip.VoiceoverSegmentId = segment.Id;
                    Project.AudioClips.Add(audioClip);
                    // Reuses the first audio track, or creates one named "Voiceover" when none
                    // exists.
                    track = Project.TimelineTracks.FirstOrDefault(item => item.Kind == TrackKind.Audio);
                    if (track == null)
                    {
                        track = new TimelineTrack { Name = "Voiceover", Kind = TrackKind.Audio };
                        Project.TimelineTracks.Add(track);
                    }
                    timelineClip = new TimelineClip
                    {
                        Name = audioClip.Name,
                        AssetId = asset.Id,
                        Start = segment.TimelineStart,
                        Duration = asset.Duration ?? TimeSpan.FromSeconds(3),
                        Volume = audioClip.Volume
                    };
                    track.Clips.Add(timelineClip);
                },
                () =>
                {
                    if (timelineClip != null)
                    {
                        track?.Clips.Remove(timelineClip);
                    }
                    Project.AudioClips.Remove(audioClip);
                    if (segment != null)
                    {
                        Project.VoiceoverSegments.Remove(segment);
                    }
                    Project.MediaAssets.Remove(asset);
                },
                "Audio clips: " + Project.AudioClips.Count + ".",
                "Manual voiceover recorded, waveform generated, and inserted into the timeline.");
            // The size is recorded as four bytes per peak, so 96 peaks give 384 bytes.
            _cacheMaintenance.RegisterCacheEntry(Project, asset.Id, "Waveform", "Waveforms/" + asset.Id + ".waveform", peaks.Count * sizeof(float));
            // Lipsync cues are prepared only for the first character in the project, and only when
            // at least one exists.
            if (Project.Characters.Count > 0)
            {
                _lipsyncEngine.SyncCharacterToAudio(Project, Project.Characters[0].Id, audioClip, segment?.Id);
            }
            RefreshCollections();
            StatusMessage = "Recorded local voiceover clip, generated waveform, inserted it into the timeline, and prepared lipsync cues.";
        });
    private void QueueExport()
    {
        // Width and height are clamped to at least 1 so a zero-sized canvas cannot divide by zero.
        // 1920×1080 gives about 1.778; a height of 0 is treated as 1.
        _exportAspectRatio = Math.Max(1, Project.Canvas.Width) / (double)Math.Max(1, Project.Canvas.Height);
        SetExportSizeFromProject();
        PrepareExportOutputPath();
        IsExportDialogOpen = true;
        StatusMessage = "Choose an export type and format.";
    }
    /// <summary>
    /// The dialog cannot be closed while an export is running.
    /// </summary>
    private void CloseExportDialog()
    {
        if (IsExportProcessing)
        {
            return;
        }
        IsExportDialogOpen = false;
    }
    /// <summary>
    /// Accepts only the exact, case-sensitive strings "Video", "Image" and "Audio". Picking the
    /// kind that is already selected does nothing.
    /// </summary>
    private void SelectExportKind(object parameter)
    {
        string kind = parameter as string;
        if (kind != "Video" && kind != "Image" && kind != "Audio")
        {
            return;
        }
        if (_exportKind.Equals(kind, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        _exportKind = kind;
        // Raises change notifications for every property that depends on the export kind, then
        // swaps the output path's extension to match the new kind.
        OnPropertyChanged(nameof(IsVideoExportSelected));
        OnPropertyChanged(nameof(IsImageExportSelected));
        OnPropertyChanged(nameof(IsAudioExportSelected));
        OnPropertyChanged(nameof(IsVisualExport));
        OnPropertyChanged(nameof(ExportFormatLabel));
        OnPropertyChanged(nameof(CanUploadExportToTikTok));
        OnPropertyChanged(nameof(TikTokExportOptionDetail));
        UpdateExportOutputPathExtension();
        // A pending TikTok upload is switched off when the new kind cannot be uploaded.
        if (!CanUploadExportToTikTok && UploadExportToTikTok)
        {
            UploadExportToTikTok = false;
        }
    }
    /// <summary>
    /// A blank path stops before anything else happens, and so does a failure to create the folder;
    /// in both cases progress never starts.
    /// </summary>
    private async Task ConfirmExportAsync()
    {
        var outputPath = NormalizeExportOutputPath(ExportOutputPath);
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            StatusMessage = "Choose an output file before exporting.";
            return;
        }
        try
        {
            // `GetDirectoryName` returns null for a root path, so the project folder is used
            // instead.
            var directory = Path.GetDirectoryName(outputPath) ?? ProjectFolder;
            Directory.CreateDirectory(directory);
        }
        catch (Exception exception)
        {
            StatusMessage = "Could not create the export folder: " + exception.Message;
            return;
        }
        ExportOutputPath = outputPath;
        Project.LastExportOutputPath = outputPath;
        // Marking the history dirty means the remembered output path counts as an unsaved project
        // change.
        Project.CommandHistory.IsDirty = true;
        // Upload runs only when the user asked for it and the current kind allows it, and only
        // after the video export finishes.
        var uploadToTikTokDraft = UploadExportToTikTok && CanUploadExportToTikTok;
        TikTokDraftPublishResult tikTokResult = null;
        BeginExportProgress(outputPath);
        try
        {
            if (IsVideoExportSelected)
            {
                await ExportVideoAsync(outputPath);
                if (uploadToTikTokDraft)
                {
                    ExportProgressTitle = "Sending MP4 to TikTok";
                    tikTokResult = await UploadExportToTikTokAsync(outputPath);
                }
            }
            else if (IsImageExportSelected)
            {
                await ExportCurrentFrameAsync(outputPath);
            }
            else
            {
                await ExportAudioMixAsync(outputPath);
            }
            // When a TikTok upload ran, its message replaces the default "Saved …" status.
            CompleteExportProgress(tikTokResult?.Message);
        }
        catch (Exception exception)
        {
            StatusMessage = "Export failed: " + exception.Message;
            FailExportProgress(exception);
        }
        finally
        {
            // Runs on success and failure alike, so the dialog and progress commands become
            // available again.
            IsExportProcessing = false;
            RaiseExportDialogCommandAvailability();
        }
    }
    /// <summary>
    /// Hides the export dialog, shows the progress panel starting at 2%, and records the start time
    /// in UTC for the duration shown at completion.
    /// </summary>
    private void BeginExportProgress(string outputPath)
    {
        ExportOutputPath = outputPath;
        _exportStartedAt = DateTimeOffset.UtcNow;
        ExportOutputActionLabel = IsVideoExportSelected
            ? "Open video"
            : IsImageExportSelected
                ? "Open image"
                : "Open audio";
        IsExportProgressCompleted = false;
        IsExportProgressFailed = false;
        IsExportProcessing = true;
        IsExportDialogOpen = false;
        IsExportProgressVisible = true;
        ExportProgress = 0.02;
        ExportProgressTitle = "Exporting " + ExportFormatLabel;
        ExportProgressStatus = "Preparing export...";
        ExportEstimatedRemaining = "Estimating remaining time...";
        RaiseExportDialogCommandAvailability();
    }
    /// <summary>
    /// If no start time was recorded, the elapsed time is zero and the text reads just "Completed".
    /// </summary>
    private void CompleteExportProgress(string statusOverride = null)
    {
        TimeSpan elapsed = _exportStartedAt.HasValue
            ? DateTimeOffset.UtcNow - _exportStartedAt.Value
            : TimeSpan.Zero;
        ExportProgress = 1;
        ExportProgressTitle = ExportFormatLabel + " export complete";
        ExportProgressStatus = string.IsNullOrWhiteSpace(statusOverride)
            ? "Saved " + Path.GetFileName(_exportOutputPath) + "."
            : statusOverride;
        ExportEstimatedRemaining = elapsed > TimeSpan.Zero
            ? "Completed in " + FormatExportDuration(elapsed)
            : "Completed";
        IsExportProgressCompleted = true;
    }
    private void FailExportProgress(Exception exception)
    {
        ExportProgressTitle = ExportFormatLabel + " export failed";
        ExportProgressStatus = exception.Message;
        ExportEstimatedRemaining = "No file was produced.";
        IsExportProgressCompleted = false;
        IsExportProgressFailed = true;
    }
    /// <summary>
    /// The progress panel stays open while an export is running.
    /// </summary>
    private void CloseExportProgress()
    {
        if (IsExportProcessing)
        {
            return;
        }
        IsExportProgressVisible = false;
    }
    /// <summary>
    /// Opens the file with the shell's default handler for its type. If that fails, the error is
    /// shown in the status message.
    /// </summary>
    private void OpenExportOutput()
    {
        if (!HasSelectedExportOutput)
        {
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = _exportOutputPath,
                UseShellExecute = true
            });
            StatusMessage = "Opened " + Path.GetFileName(_exportOutputPath) + ".";
        }
        catch (Exception exception)
        {
            StatusMessage = "Could not open the exported file: " + exception.Message;
        }
    }
    private void BrowseExportOutput()
    {
        // Passes the project name, the extension, the format label and the current path to the
        // save dialog. A blank result means the user cancelled, and nothing changes.
        var selectedPath = _fileDialog.SaveExportFile(
            Project.Name,
            ResolveExportFileExtension(),
            ResolveExportFormatLabel(),
            ExportOutputPath);
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            return;
        }
        ExportOutputPath = NormalizeExportOutputPath(selectedPath);
        Project.LastExportOutputPath = ExportOutputPath;
        Project.CommandHistory.IsDirty = true;
    }
    /// <summary>
    /// The first default is `&lt;ProjectFolder&gt;/render/&lt;sanitized project
    /// name&gt;.&lt;ext&gt;`. After the first export, the last used path is reused and re-extended
    /// for the current kind.
    /// </summary>
    private void PrepareExportOutputPath()
    {
        ExportOutputPath = string.IsNullOrWhiteSpace(Project.LastExportOutputPath)
            ? Path.Combine(ProjectFolder, "render", FileNameSanitizer.Sanitize(Project.Name) + "." + ResolveExportFileExtension())
            : Project.LastExportOutputPath;
        ExportOutputPath = NormalizeExportOutputPath(ExportOutputPath);
    }
    private void UpdateExportOutputPathExtension()
    {
        if (!string.IsNullOrWhiteSpace(ExportOutputPath))
        {
            ExportOutputPath = NormalizeExportOutputPath(ExportOutputPath);
        }
    }
    /// <summary>
    /// The extension is the lowercased format label, with "jpeg" shortened to "jpg". For example
    /// "PNG" gives "png" and "JPEG" gives "jpg".
    /// </summary>
    private string ResolveExportFileExtension()
    {
        var extension = ExportFormatLabel.ToLowerInvariant();
        return extension == "jpeg" ? "jpg" : extension;
    }
    /// <summary>
    /// Appends "video", "image" or "audio" to the format label, e.g. "MP4 video", for the save
    /// dialog's file filter.
    /// </summary>
    private string ResolveExportFormatLabel()
    {
        if (IsVideoExportSelected)
        {
            return ExportFormatLabel + " video";
        }
        return IsImageExportSelected ? ExportFormatLabel + " image" : ExportFormatLabel + " audio";
    }
    /// <summary>
    /// Blank input returns an empty string. Otherwise the path is trimmed and
    /// `Path.ChangeExtension` replaces or appends the extension, so `C:\out\clip.mov ` becomes
    /// `C:\out\clip.mp4` when MP4 is selected.
    /// </summary>
    private string NormalizeExportOutputPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }
        var extension = ResolveExportFileExtension();
        var trimmedPath = path.Trim();
        return Path.ChangeExtension(trimmedPath, extension);
    }
    /// <summary>
    /// This checks `HasExportOutput`, unlike `OpenExportOutput`, and also checks that the folder
    /// still exists before asking the shell to open it.
    /// </summary>
    private void OpenExportOutputFolder()
    {
        if (!HasExportOutput)
        {
            return;
        }
        var folder = Path.GetDirectoryName(_exportOutputPath);
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            StatusMessage = "The export folder is no longer available.";
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true
            });
            StatusMessage = "Opened " + folder + ".";
        }
        catch (Exception exception)
        {
            StatusMessage = "Could not open the export folder: " + exception.Message;
        }
    }
    /// <summary>
    /// Every opening resets the destination, file, copy text and progress, so nothing from an
    /// earlier publish carries over.
    /// </summary>
    private void OpenPublishDialog()
    {
        PublishDestination = "TikTok";
        PublishFilePath = ResolveDefaultPublishFilePath();
        PublishCopyText = ResolveDefaultPublishCopyText();
        PublishProgress = 0;
        PublishStatusMessage = string.IsNullOrWhiteSpace(PublishFilePath)
            ? "Choose an MP4 to send to TikTok drafts."
            : "Ready to send " + PublishFileName + " to TikTok drafts.";
        IsPublishDialogOpen = true;
        StatusMessage = "Publish is ready for a TikTok draft upload.";
    }
    /// <summary>
    /// The last export is offered only when it is an MP4; otherwise the field starts blank.
    /// </summary>
    private string ResolveDefaultPublishFilePath()
    {
        if (HasExportOutput && Path.GetExtension(_exportOutputPath).Equals(".mp4", StringComparison.OrdinalIgnoreCase))
        {
            return _exportOutputPath;
        }
        return "";
    }
    /// <summary>
    /// Social copy from the AI project plan is preferred; without it, the copy is built from the
    /// project name.
    /// </summary>
    private string ResolveDefaultPublishCopyText()
    {
        if (!string.IsNullOrWhiteSpace(AiProjectPlan?.TikTokSocialCopy))
        {
            return AiProjectPlan.TikTokSocialCopy;
        }
        return BuildDefaultTikTokSocialCopy(Project.Name);
    }
    private void ClosePublishDialog()
    {
        if (IsPublishProcessing)
        {
            return;
        }
        IsPublishDialogOpen = false;
    }
    /// <summary>
    /// A non-MP4 file is accepted here but flagged; `ConfirmPublishAsync` rejects it later.
    /// </summary>
    private void BrowsePublishFile()
    {
        if (IsPublishProcessing)
        {
            return;
        }
        var selectedPath = _fileDialog.OpenPublishVideoFile();
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            return;
        }
        PublishFilePath = selectedPath;
        PublishStatusMessage = Path.GetExtension(selectedPath).Equals(".mp4", StringComparison.OrdinalIgnoreCase)
            ? "Ready to send " + PublishFileName + " to TikTok drafts."
            : "TikTok draft upload currently requires an MP4 file.";
    }
    /// <summary>
    /// Checks run in order: credentials configured, account connected, file exists, `.mp4`
    /// extension. The first failure sets both the dialog message and the main status and stops.
    /// </summary>
    private async Task ConfirmPublishAsync()
    {
        if (!IsTikTokConfigured)
        {
            PublishStatusMessage = "TikTok client key and secret are not configured.";
            StatusMessage = PublishStatusMessage;
            return;
        }
        if (!IsTikTokConnected)
        {
            PublishStatusMessage = "Connect TikTok in Settings before publishing.";
            StatusMessage = PublishStatusMessage;
            return;
        }
        if (!File.Exists(PublishFilePath))
        {
            PublishStatusMessage = "Choose an existing MP4 before publishing.";
            StatusMessage = PublishStatusMessage;
            return;
        }
        if (!Path.GetExtension(PublishFilePath).Equals(".mp4", StringComparison.OrdinalIgnoreCase))
        {
            PublishStatusMessage = "TikTok draft upload currently requires an MP4 file.";
            StatusMessage = PublishStatusMessage;
            return;
        }
        try
        {
            IsPublishProcessing = true;
            IsTikTokBusy = true;
            PublishProgress = 0.03;
            PublishStatusMessage = "Preparing TikTok draft upload...";
            StatusMessage = "Sending " + PublishFileName + " to TikTok drafts.";
            // `Progress<T>` runs the callback on the context where it was created. Reported
            // progress is clamped to the range 0 to 1 before it is shown.
            var progress = new Progress<TikTokPublishProgress>(update =>
            {
                PublishProgress = Math.Clamp(update.Progress, 0, 1);
                PublishStatusMessage = update.Status;
            });
            // The upload is given `CancellationToken.None`, so it cannot be cancelled from here.
            var result = await _tikTokPublishing.UploadVideoDraftAsync(
                PublishFilePath,
                progress,
                CancellationToken.None);
            PublishProgress = 1;
            PublishStatusMessage = result.Message + " Copy text was not sent to TikTok.";
            StatusMessage = result.Message + " Publish id: " + result.PublishId + ".";
            // The connection state is refreshed only after a successful upload.
            await RefreshTikTokConnectionStateAsync(false);
        }
        catch (Exception exception)
        {
            PublishStatusMessage = "TikTok draft upload failed: " + exception.Message;
            StatusMessage = PublishStatusMessage;
        }
        finally
        {
            // Both busy flags are cleared whether the upload succeeded or threw.
            IsTikTokBusy = false;
            IsPublishProcessing = false;
        }
    }
}
