using Rentator.Core.Studio;

namespace Rentator.App.Services;

/// <summary>
/// The checks run at first launch (and again from Settings or before a support bundle): the app
/// data and projects folders can be created and written, and FFmpeg can be started for export and
/// previews. The checks carry no secrets, as the support bundle writes them unredacted.
/// </summary>
public sealed class FirstLaunchService
{
    private static readonly string[] AppDataFolders = ["Projects", "Drafts", "Autosave", "GlobalMedia", "Secrets"];

    public IReadOnlyList<FirstLaunchCheck> Evaluate(AppPreferences preferences, string appDataRoot, string installRoot)
    {
        var projectsRoot = string.IsNullOrWhiteSpace(preferences.Storage.ProjectsRoot)
            ? Path.Combine(appDataRoot, "Projects")
            : preferences.Storage.ProjectsRoot;
        var ffmpeg = MediaLibraryService.ResolveFfmpegPath(installRoot);
        var ffmpegRuns = MediaLibraryService.RunTool(ffmpeg, out var ffmpegOutput, "-hide_banner", "-version");
        return
        [
            ProbeFolder("Writable app data", appDataRoot, AppDataFolders),
            ProbeFolder("Writable projects folder", projectsRoot, []),
            new FirstLaunchCheck
            {
                Name = "FFmpeg",
                Passed = ffmpegRuns,
                Detail = ffmpegRuns
                    ? ffmpegOutput.Split('\n')[0].Trim()
                    : "FFmpeg could not be started; install it, put it on PATH or set RENTATOR_FFMPEG_PATH before exporting."
            }
        ];
    }

    /// <summary>
    /// Creates the folder and its subfolders, then writes, reads back and deletes a probe file.
    /// </summary>
    private static FirstLaunchCheck ProbeFolder(string name, string folder, IEnumerable<string> subfolders)
    {
        try
        {
            Directory.CreateDirectory(folder);
            foreach (var subfolder in subfolders)
            {
                Directory.CreateDirectory(Path.Combine(folder, subfolder));
            }

            var probePath = Path.Combine(folder, $".rentator-probe-{Guid.NewGuid():N}");
            File.WriteAllText(probePath, "probe");
            var readBack = File.ReadAllText(probePath);
            File.Delete(probePath);
            return new FirstLaunchCheck
            {
                Name = name,
                Passed = readBack == "probe",
                Detail = folder
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            return new FirstLaunchCheck { Name = name, Passed = false, Detail = $"{folder}: {exception.Message}" };
        }
    }
}
