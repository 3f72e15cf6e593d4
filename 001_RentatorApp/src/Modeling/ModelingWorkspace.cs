using System.Text.Json.Nodes;
using Rentator.Modeling;

namespace Rentator.App.Modeling;

/// <summary>
/// The 3D Creator: one ModelingService on the app data root's Models3D folder (the instance the
/// MCP server hands to ModelingMcpTools) and one ModelingWindow, owned by the main window. The
/// editor page's requests reach the service through RequestAsync.
/// </summary>
public static class ModelingWorkspace
{
    private static readonly object Gate = new();
    private static ModelingService? _service;
    private static ModelingWindow? _window;

    /// <summary>
    /// The app data root the service's library lives under. The start sets it before the service
    /// is first used; it defaults to %LOCALAPPDATA%\Rentator\Studio.
    /// </summary>
    public static string AppDataRoot { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rentator", "Studio");

    /// <summary>Created on first use, on <see cref="AppDataRoot"/>.</summary>
    public static ModelingService Service
    {
        get { lock (Gate) return _service ??= new ModelingService(AppDataRoot); }
    }

    /// <summary>
    /// Opens the window on the first call (and again after it was closed) and brings it forward
    /// after that; a document id selects that document.
    /// </summary>
    public static void Show(string? documentId)
    {
        if (_window is null)
        {
            var window = new ModelingWindow(Service) { Owner = System.Windows.Application.Current.MainWindow };
            window.Closed += (_, _) => { if (_window == window) _window = null; };
            _window = window;
            window.Show();
        }
        else
        {
            if (_window.WindowState == System.Windows.WindowState.Minimized) _window.WindowState = System.Windows.WindowState.Normal;
            _window.Activate();
        }
        if (documentId is not null) _window.SelectDocument(documentId);
    }

    /// <summary>Captures the editor's WebGL view of the document, opening the window if needed.</summary>
    public static Task<string> CaptureAsync(string documentId, JsonObject options)
    {
        Show(documentId);
        return _window!.CaptureAsync(documentId, options);
    }

    /// <summary>
    /// Carries out one request of the editor page on the service: the same operations
    /// ModelingMcpTools offers. Jobs (apply, import, render, export) answer with the queued job's
    /// snapshot; the page follows them with "job".
    /// </summary>
    public static async Task<object?> RequestAsync(string action, JsonObject data)
    {
        var service = Service;
        string Text(string name) => data[name]!.GetValue<string>();
        string? Optional(string name) => data[name]?.GetValue<string>();
        JsonObject Options() => data["options"]?.AsObject() ?? [];
        return action switch
        {
            "list" => service.List(),
            "capabilities" => service.Capabilities(),
            "create" => await service.CreateAsync(Text("name"), Optional("directory")),
            "open" => await service.OpenAsync(Text("path")),
            "inspect" => await service.InspectAsync(Text("documentId"), Optional("objectId")),
            "apply" => service.Apply(Text("documentId"), Optional("expectedRevision")!, data["operations"]!.AsArray(),
                Optional("label") ?? "Edit model"),
            "import" => service.Import(Text("documentId"), Optional("expectedRevision")!, Text("path")),
            "render" => service.Render(Text("documentId"), Optional("revision"), Options()),
            "export" => service.Export(Text("documentId"), Optional("revision"), Options(), Optional("directory")),
            "jobs" => service.Jobs(),
            "job" => service.GetJob(Text("jobId")),
            "history" => await service.HistoryAsync(Text("documentId"), Text("action"), Optional("value"), Optional("expectedRevision")!),
            "addReference" => await service.AddReferenceAsync(Text("documentId"), Text("path")),
            _ => throw new ArgumentException($"Unknown 3D editor request '{action}'.")
        };
    }
}
