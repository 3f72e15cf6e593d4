/*
 * Exposes the open Rentator Desktop editor to Model Context Protocol clients as a set of tools.
 * Every tool method forwards its arguments to a matching view-model method through the shared
 * McpDesktopBridge and returns that method's string result unchanged. No parsing, validation or
 * defaulting happens here; any checking is left to the bridge and the view model. Three tools
 * (project snapshot, project listing, export status) pass requireDocument: true, and the rest
 * leave that argument unset.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;
using Rentator.App.ViewModels;

namespace Rentator.App.Services;

/// <summary>
/// The McpServerToolType attribute lets the ModelContextProtocol SDK discover this class. Each
/// method marked McpServerTool becomes a callable tool, and its Description text is what an MCP
/// client reads when it decides how to call the tool, so that text is effectively the tool's
/// contract.
/// </summary>
[McpServerToolType]
public sealed class RentatorMcpTools
{
    /// <summary>
    /// This is the only state the class holds. Every tool runs against the single editor view model
    /// that this bridge hands to the lambda.
    /// </summary>
    private McpDesktopBridge _bridge;
    /// <summary>
    /// The bridge arrives through the constructor, so these tools act on whichever desktop window
    /// that bridge is wired to.
    /// </summary>
    public RentatorMcpTools(McpDesktopBridge bridge) { _bridge = bridge; }

    /// <summary>
    /// requireDocument: true is set here, on ListProjectsAsync and on GetExportStatusAsync. Each
    /// other tool omits it and takes whatever default InvokeAsync declares.
    /// </summary>
    [McpServerTool, Description("Get a complete editable snapshot of the project currently open in Rentator. Use this before modifying it.")]
    public Task<string> GetCurrentProjectAsync() => _bridge.InvokeAsync(vm => vm.GetMcpProjectJsonAsync(), requireDocument: true);

    [McpServerTool, Description("List local Rentator projects known to this Windows profile.")]
    public Task<string> ListProjectsAsync() => _bridge.InvokeAsync(vm => vm.ListMcpProjectsAsync(), requireDocument: true);

    [McpServerTool, Description("Create and open a new local Rentator project. starter=true includes Rentator's starter content.")]
    public Task<string> CreateProjectAsync(string name, bool starter = false) => _bridge.InvokeAsync(vm => vm.CreateMcpProjectAsync(name, starter));

    [McpServerTool, Description("Open an existing .xzynproj file in the active Rentator Desktop window.")]
    public Task<string> OpenProjectAsync(string projectPath) => _bridge.InvokeAsync(vm => vm.OpenMcpProjectAsync(projectPath));

    [McpServerTool, Description("Save the currently open Rentator project. Optionally pass destinationPath to save a copy there.")]
    public Task<string> SaveProjectAsync(string? destinationPath = null) => _bridge.InvokeAsync(vm => vm.SaveMcpProjectAsync(destinationPath));

    /// <summary>
    /// The JSON string reaches ReplaceMcpProjectDocumentAsync untouched. The read-first and
    /// keep-projectId guidance in the description is advice to the client and is not enforced in
    /// this method.
    /// </summary>
    [McpServerTool, Description("Replace the editable project document with a complete StudioProject JSON document. This exposes every persisted Rentator capability: scenes, layers, timeline, media, characters, captions, effects, animation, templates and settings. Read the project first, retain its projectId, then save.")]
    public Task<string> ReplaceProjectDocumentAsync(string projectJson) => _bridge.InvokeAsync(vm => vm.ReplaceMcpProjectDocumentAsync(projectJson));

    /// <summary>
    /// The sourcePaths array and the optional folder are handed over as given. An empty array or a
    /// null folder is left for the view model to interpret.
    /// </summary>
    [McpServerTool, Description("Import one or more local files into the current project's Media library. Optionally put them in a media folder.")]
    public Task<string> ImportMediaAsync(string[] sourcePaths, string? folder = null) => _bridge.InvokeAsync(vm => vm.ImportMcpMediaAsync(sourcePaths, folder));

    [McpServerTool, Description("Place an existing project media asset on the active scene and synchronized timeline at an optional time in seconds.")]
    public Task<string> AddMediaToCanvasAsync(string assetId, double? startSeconds = null) => _bridge.InvokeAsync(vm => vm.AddMcpMediaToCanvasAsync(assetId, startSeconds));

    /// <summary>
    /// The argument order changes here: style and title are passed before acknowledgeCost in the
    /// view-model call, even though acknowledgeCost comes third in this tool's signature.
    /// </summary>
    [McpServerTool, Description("Queue asynchronous AI media generation through Rentator's configured Portal-backed providers. kind is image, audio, video, or music. This may consume credits; acknowledgeCost must be true.")]
    public Task<string> GenerateMediaAsync(string kind, string prompt, bool acknowledgeCost, string? style = null, string? title = null) => _bridge.InvokeAsync(vm => vm.GenerateMcpMediaAsync(kind, prompt, style, title, acknowledgeCost));

    /// <summary>
    /// Both arguments may be null. In that case the view model decides the profile and the output
    /// location.
    /// </summary>
    [McpServerTool, Description("Export using a project profile. MP4/MOV/WebM use the same frame-by-frame canvas renderer as the Export dialog, honoring motionRenderMethod, size, FPS, bitrate and audio. Returns a job id immediately; poll get_export_status until Completed or Failed. Existing output files are never overwritten. Other formats (GIF, PNG sequence, transparent WebM) render synchronously through the render queue with the media base only: canvas background, shape layers, video layers' frames and the audio mix, no text, image or other layers.")]
    public Task<string> ExportProjectAsync(string? profileId = null, string? outputPath = null) => _bridge.InvokeAsync(vm => vm.ExportMcpProjectAsync(profileId, outputPath));

    [McpServerTool, Description("Read an export job's status, progress, framesRendered/totalFrames, output path and diagnostics. Only Completed with producedPlayableOutput=true confirms a video was exported. Running/Queued are not completion. Available while rendering; jobId is returned by export_project.")]
    public Task<string> GetExportStatusAsync(string jobId) => _bridge.InvokeAsync(vm => vm.GetMcpExportStatusAsync(jobId), requireDocument: true);

    /// <summary>
    /// This produces the export's media-base frame. RenderPreviewFrameAsync below is the all-layers
    /// editor-preview counterpart, and it takes no profileId.
    /// </summary>
    [McpServerTool, Description("Render a PNG of the video export's media base for a timeline time in seconds: the canvas background, shape layers and video layers' frames decoded by FFmpeg, without the text, image and other layers the export lays over it (render_preview_frame shows all layers). profileId is optional; outputPath is optional and must end in .png. The operation does not modify the project.")]
    public Task<string> RenderFrameAsync(double timeSeconds, string? profileId = null, string? outputPath = null) => _bridge.InvokeAsync(vm => vm.RenderMcpFrameAsync(timeSeconds, profileId, outputPath));

    [McpServerTool, Description("Render a fast PNG from Rentator's editor-preview compositor at a timeline time in seconds. Use this for ordinary composition validation: layer order, overscan, foreground occlusion, captions, and approximate property animation. outputPath is optional and must end in .png. This does not modify the project and is faster than render_frame, which uses the final FFmpeg pipeline.")]
    public Task<string> RenderPreviewFrameAsync(double timeSeconds, string? outputPath = null) => _bridge.InvokeAsync(vm => vm.RenderMcpPreviewFrameAsync(timeSeconds, outputPath));

    /// <summary>
    /// No check against the command names listed in the description happens in this method. The
    /// string reaches RunMcpEditorCommandAsync unchanged.
    /// </summary>
    [McpServerTool, Description("Run a safe Rentator editor command: navigate.home, navigate.studio, navigate.media, navigate.scenes, navigate.audio, navigate.settings, navigate.export, undo, redo, or clear-caches.")]
    public Task<string> RunEditorCommandAsync(string command) => _bridge.InvokeAsync(vm => vm.RunMcpEditorCommandAsync(command));
}
