/*
 * Tests the editor services one at a time, each on a project and service built inside the test.
 * Command history is checked with undo, redo and trimming mirrored into the project's stacks. The
 * rest covers the preview plan, validation diagnostics, doodle reveal keyframes, silent WAV
 * recording, waveform peaks, and workspace shortcuts, palette commands and profiles. Tests share
 * no state beyond the temp files the recorder and waveform tests write.
 */
using Rentator.Core.Studio;
using Rentator.Rendering.Preview;

namespace Rentator.Tests.Rendering;

public sealed class EditorServicesTests
{
    [Fact]
    public void UndoAndRedoReplayCommandsAndMirrorTheProjectStacks()
    {
        var project = new StudioProject();
        var history = new CommandHistoryService();
        var name = "A";
        // The old name is captured in from before Execute, so the undo lambda restores the name
        // held at that moment; the two strings become the entry's before and after summaries.
        void Rename(string to) { var from = name; history.Execute(project, "Rename", EditorCommandScope.ScenePreview, () => name = to, () => name = from, from, to); }

        Rename("B");
        Rename("C");
        // After B then C, undo returns the C entry and sets name back to B.
        var undone = history.Undo(project);

        Assert.Equal(("B", "C"), (name, undone!.AfterSummary));
        // The project's RedoStack now holds exactly the undone entry.
        Assert.Equal([undone.Id], project.CommandHistory.RedoStack.Select(entry => entry.Id));
        history.Redo(project);
        Assert.Equal("C", name);
        history.Undo(project);
        // A new command after an undo clears redo, so C is gone and the undo stack reads B, D.
        Rename("D");
        Assert.False(history.CanRedo);
        Assert.Empty(project.CommandHistory.RedoStack);
        Assert.Equal(["B", "D"], project.CommandHistory.UndoStack.Select(entry => entry.AfterSummary));
        Assert.True(project.CommandHistory.IsDirty);
    }

    [Fact]
    public void HistoryIsTrimmedToMaxEntriesOldestFirst()
    {
        // With MaxEntries 2 the third Execute drops the oldest entry, the one whose after summary
        // is 1.
        var project = new StudioProject { CommandHistory = { MaxEntries = 2 } };
        var history = new CommandHistoryService();
        var value = 0;
        foreach (var step in new[] { 1, 2, 3 })
            history.Execute(project, "Set", EditorCommandScope.ScenePreview, () => value = step, () => value = step - 1, $"{step - 1}", $"{step}");

        Assert.Equal(["2", "3"], project.CommandHistory.UndoStack.Select(entry => entry.AfterSummary));
        history.Undo(project);
        history.Undo(project);
        // Only two entries remain, so the third Undo returns null and value stays at 1: the 0-to-1
        // change was trimmed and cannot be undone.
        Assert.Null(history.Undo(project));
        Assert.Equal(1, value);
    }

    [Fact]
    public void PreviewPlanListsScenesLayersAndEnabledEffects()
    {
        var project = ProjectFactory.CreateStarterProject();

        var plan = new PreviewRenderService().BuildPreviewPlan(project);

        var scene = Assert.Single(plan.Scenes);
        Assert.Equal(project.Scenes[0].Layers.Select(layer => layer.Id), scene.Layers.Select(layer => layer.LayerId));
        var title = scene.Layers.First(layer => layer.Kind == LayerKind.Text);
        Assert.Equal(project.Scenes[0].Layers.First(layer => layer.Kind == LayerKind.Text).Effects.Select(effect => effect.Name), title.Effects);
        Assert.Equal(project.Scenes[0].OutTransition!.Name, scene.OutTransition);
        // The starter project passes validation, so the plan carries no diagnostics.
        Assert.Empty(plan.Diagnostics);
    }

    [Fact]
    public void ValidationReportsEveryProblem()
    {
        // The same mask preset twice on one layer gives two enabled masks.
        var mask = EffectPresetCatalog.Defaults().First(effect => effect.Kind == EffectKind.Mask);
        var project = new StudioProject
        {
            Scenes =
            [
                new Scene
                {
                    Name = "Empty", Duration = TimeSpan.Zero,
                    Layers =
                    [
                        new Layer { Name = "Clip art", Kind = LayerKind.Media, Effects = [mask, mask] },
                        new Layer { Name = "Host", Kind = LayerKind.Character, CharacterId = " " }
                    ]
                }
            ],
            TimelineTracks = [new TimelineTrack { Clips = [new TimelineClip { Name = "Frozen", Speed = 0 }] }]
        };

        var diagnostics = new PreviewRenderService().ValidateProject(project);

        // Five problems, one per rule: zero duration, two masks, media without asset, a
        // whitespace-only CharacterId counted as no avatar, and speed 0.
        Assert.Equal(5, diagnostics.Count);
        Assert.Contains("Scene 'Empty' has invalid duration.", diagnostics);
        Assert.Contains(diagnostics, message => message.StartsWith("Clip art: Only one enabled mask"));
        Assert.Contains("Layer 'Clip art' is media but has no asset.", diagnostics);
        Assert.Contains("Layer 'Host' is character but has no avatar.", diagnostics);
        Assert.Contains("Clip 'Frozen' has invalid speed.", diagnostics);
        // A project without scenes yields only this single message.
        Assert.Equal(["Project has no scenes."], new PreviewRenderService().ValidateProject(new StudioProject()));
    }

    [Theory]
    [InlineData(4000, 2, 2180)]
    [InlineData(400, 4, 530)]
    public void DoodleRevealRunsFromThePauseForTheStrokeTime(int totalMs, double speed, int endMs)
    {
        var settings = new DoodleRevealSettings { StrokeSpeed = speed, PauseBefore = TimeSpan.FromMilliseconds(180) };

        // 4000 ms at speed 2 ends at 180 + 2000 = 2180 ms. 400 ms at speed 4 ends at 530 ms, later
        // than 180 + 100 and past the 400 ms total, so short clips do not follow total / speed and
        // the end key is not clamped to the total.
        var keys = new DoodlePreviewService().BuildRevealKeyframes(settings, TimeSpan.FromMilliseconds(totalMs));

        Assert.Equal([(180.0, 0.0), (endMs, 1.0)], keys.Select(key => (key.At.TotalMilliseconds, key.Value)));
        Assert.All(keys, key => Assert.Equal("doodleRevealProgress", key.Property));
    }

    [Fact]
    public async Task SilentRecordingIsAPcmWavOfTheDuration()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;

        // The slash in the take name becomes a dash, and more text follows it in the file name.
        var path = await new RecorderService().SaveSilentRecordingAsync(folder, "take/1", TimeSpan.FromSeconds(0.5));

        Assert.StartsWith("take-1-", Path.GetFileName(path));
        var bytes = await File.ReadAllBytesAsync(path);
        // 0.5 s at 44100 Hz is 22050 samples of 2 bytes after the 44-byte header; offset 24 holds
        // the sample rate and offset 40 the data size.
        Assert.Equal(44 + 22050 * 2, bytes.Length);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.Equal(44100, BitConverter.ToInt32(bytes, 24));
        Assert.Equal(22050 * 2, BitConverter.ToInt32(bytes, 40));
        Assert.All(bytes[44..], sample => Assert.Equal(0, sample));
    }

    [Fact]
    public async Task WaveformPeaksAreBoundedAndRepeatForTheSameFile()
    {
        var path = Path.GetTempFileName();
        // An all-zero file still yields peaks of at least 0.08 and a middle peak above the first,
        // so the peaks do not come from sample values alone.
        await File.WriteAllBytesAsync(path, new byte[5000]);
        var service = new WaveformService();

        var peaks = await service.GenerateAsync(path, 32);

        Assert.Equal(32, peaks.Count);
        Assert.All(peaks, peak => Assert.InRange(peak, 0.08f, 1f));
        Assert.True(peaks[16] > peaks[0]);
        Assert.Equal(peaks, await service.GenerateAsync(path, 32));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.GenerateAsync(path, 0));
    }

    [Fact]
    public void WorkspaceDefaultsShortcutConflictsPaletteAndProfiles()
    {
        var project = new StudioProject();
        var service = new WorkspaceCustomizationService();

        // EnsureDefaults adds the default-editing profile and a shortcut set with no conflicts.
        service.EnsureDefaults(project);
        Assert.Equal("default-editing", Assert.Single(project.Settings.Workspace.Profiles).Id);
        Assert.Empty(service.DetectShortcutConflicts(project.Settings.Workspace.Shortcuts));

        // ctrl+k collides with the default Command palette binding; the empty gesture below is not
        // reported as a conflict.
        project.Settings.Workspace.Shortcuts.Add(new ShortcutBinding { CommandName = "Search", Gesture = "ctrl+k" });
        project.Settings.Workspace.Shortcuts.Add(new ShortcutBinding { CommandName = "Unbound", Gesture = "" });
        var conflict = Assert.Single(service.DetectShortcutConflicts(project.Settings.Workspace.Shortcuts));
        Assert.Equal(["Command palette", "Search"], conflict.CommandNames);

        Assert.Equal("Workspace density set to Compact.", service.RunCommandPaletteAction(project, "workspace.density.compact"));
        service.RunCommandPaletteAction(project, "navigate.export");
        Assert.Equal(("Compact", "Export"), (project.Settings.Workspace.Density, project.Settings.Layout.ActiveModule));
        Assert.Equal("Command 'nope' is not registered.", service.RunCommandPaletteAction(project, "nope"));

        project.Settings.Layout.TimelineHeight = 240;
        // SaveProfile snapshots the current layout, TimelineHeight 240 and module Export, and
        // makes the profile active. The reset that follows puts the active module back to the
        // LayoutSettings default without touching the snapshot or the active profile id.
        var profile = service.SaveProfile(project, "Review");
        service.RunCommandPaletteAction(project, "workspace.reset");
        Assert.Equal((240d, "Export"), (profile.Layout.TimelineHeight, profile.Layout.ActiveModule));
        Assert.Equal(profile.Id, project.Settings.Workspace.ActiveProfileId);
        Assert.Equal(new LayoutSettings().ActiveModule, project.Settings.Layout.ActiveModule);
    }
}
