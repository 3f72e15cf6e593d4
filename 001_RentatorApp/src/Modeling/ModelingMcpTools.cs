/*
 * Exposes the 3D modeling features as MCP tools, each a thin adapter that hands its arguments to
 * the shared modeling service and returns the service's answer as JSON text. Edits, imports,
 * renders and exports come back as jobs, which the caller polls with the job tool before reading
 * results. The preview-image tool then turns a finished render job's PNG into image content. The
 * two editor tools marshal onto the WPF dispatcher, because they drive the graphical workspace
 * rather than the service.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Rentator.Modeling;

namespace Rentator.App.Modeling;

[McpServerToolType]
public sealed class ModelingMcpTools(ModelingService service)
{
    /// <summary>
    /// Single service instance that every tool delegates to, so all tools see the same documents
    /// and jobs.
    /// </summary>
    private ModelingService _service = service;

    /// <summary>
    /// Uses the service's own serializer options, so tool replies share property names and casing
    /// with the service's JSON.
    /// </summary>
    private static string Encode(object value)
        => JsonSerializer.Serialize(value, ModelingService.Json);

    [McpServerTool, Description("Read Rentator's 3D modeling operation catalogue, coordinate conventions, material channels, preview and export options. Call before authoring models. All modeling operates on editable revisioned documents.")]
    public string GetModelingCapabilities()
        => Encode(_service.Capabilities());

    [McpServerTool, Description("List Rentator 3D authoring documents known to this desktop installation.")]
    public string ListModelDocuments()
        => Encode(_service.List());

    [McpServerTool, Description("Create an empty editable 3D document. directory is optional; when omitted use the local 3D library. Does not replace the video project.")]
    public async Task<string> CreateModelDocument(string name, string? directory = null)
        => Encode(await _service.CreateAsync(name, directory));

    [McpServerTool, Description("Open an existing .rentator3d document, with its revisions and texture folders beside it.")]
    public async Task<string> OpenModelDocument(string path)
        => Encode(await _service.OpenAsync(path));

    [McpServerTool, Description("Inspect a 3D document's current revision, stable object IDs, dimensions/transforms, modifiers, materials and statistics. Supply objectId to include the base mesh vertices/edges/faces for component editing.")]
    public async Task<string> GetModelDocument(string documentId, string? objectId = null)
        => Encode(await _service.InspectAsync(documentId, objectId));

    [McpServerTool, Description("Submit a transactional 3D operation batch. operationsJson is a JSON array from get_modeling_capabilities. expectedRevision must equal the last inspected revision, null only for an empty model. Returns a job: poll get_model_job. A failed batch leaves the source unchanged.")]
    public string ApplyModelOperations(string documentId, string operationsJson, string? expectedRevision = null, string label = "MCP model edit")
    {
        // Invalid JSON or a non-array top level throws here, before anything reaches the service.
        var operations = JsonNode.Parse(operationsJson)!.AsArray();
        // The service returns a job rather than the finished result, so the caller must poll
        // GetModelJob.
        return Encode(_service.Apply(documentId, expectedRevision, operations, label));
    }

    [McpServerTool, Description("Import GLB/glTF, OBJ, STL, FBX or BLEND into an editable model as a new revision. Returns an asynchronous job.")]
    public string ImportModelAsset(string documentId, string path, string? expectedRevision = null)
        => Encode(_service.Import(documentId, expectedRevision, path));

    [McpServerTool, Description("Render a PNG from a specified angle, projection and lighting. optionsJson supports azimuth/elevation in degrees, target XYZ, distance, width/height, projection perspective/orthographic, quality preview/final, mode material/clay/silhouette/ids/wireframe, transparent and bloom. Returns a job. After completion use get_model_preview_image to see it.")]
    public string RenderModelPreview(string documentId, string optionsJson = "{}", string? revision = null)
        => Encode(_service.Render(documentId, revision,
            JsonNode.Parse(optionsJson)!.AsObject()));

    [McpServerTool, Description("Read an asynchronous modeling, render or export job. Completed includes paths and results; Failed includes actionable errors. Queued or Running is not completion.")]
    public string GetModelJob(string jobId)
        => Encode(_service.GetJob(jobId));

    [McpServerTool, Description("Cancel a queued or running 3D job. Modeling keeps its last committed source revision.")]
    public string CancelModelJob(string jobId)
    {
        // The reply always reports canceled=true once Cancel returns, whatever state the job was
        // in, so the job's final state has to be read from GetModelJob.
        _service.Cancel(jobId);
        return Encode(new { jobId, canceled = true });
    }

    [McpServerTool, Description("Return the PNG image from a completed render_model_preview job as MCP image content, for visual model review.")]
    public async Task<CallToolResult> GetModelPreviewImage(string jobId)
    {
        // Serializes the job with the same options and reads it back as a node, so its "state" and
        // "result.path" fields can be looked up by name.
        var job = JsonSerializer.SerializeToNode<object>(_service.GetJob(jobId), ModelingService.Json)!;
        // Queued, Running and Failed jobs all throw here, so only a finished job is read.
        if (job["state"]?.GetValue<string>() != "Completed")
            throw new InvalidOperationException("The render job is not complete.");
        var path = job["result"]?["path"]?.GetValue<string>()
            ?? throw new InvalidOperationException("This job did not produce a PNG.");
        // Export jobs may also carry a result path, and the extension check keeps non-PNG files
        // out of the image reply.
        if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This job is not an image preview.");
        // Two blocks are returned: the PNG bytes for viewing, and the job's result JSON as text so
        // its other fields stay available.
        return new CallToolResult
        {
            Content = new List<ContentBlock>(2)
            {
                ImageContentBlock.FromBytes(await File.ReadAllBytesAsync(path), "image/png"),
                new TextContentBlock { Text = job["result"]!.ToJsonString() }
            }
        };
    }

    [McpServerTool, Description("Export derived GLB LODs with embedded PBR textures and a portable viewer without reducing the master. optionsJson: levels ratios or settings objects, textureSize, protectObjects, planarAngle, compression none/meshopt/draco, maxError 0–1, lockBorders, mergeMaterials, targetTriangles. simplification=errorBounded limits error; simplification=collapse offers stronger reduction without the error bound. Draco always uses collapse. Returns a job with measured exported statistics, validation and files in a unique folder.")]
    public string ExportModelAsset(
        string documentId, string optionsJson = "{}", string? directory = null, string? revision = null)
        => Encode(_service.Export(documentId, revision,
            JsonNode.Parse(optionsJson)!.AsObject(),
            directory));

    [McpServerTool, Description("Undo, redo, create a named checkpoint or restore a checkpoint/revision. action=undo/redo/checkpoint/restore; value is the checkpoint name or revision ID. expectedRevision protects concurrent edits.")]
    public async Task<string> ModelHistory(string documentId, string action, string? value = null, string? expectedRevision = null)
        => Encode(await _service.HistoryAsync(documentId, action, value, expectedRevision));

    [McpServerTool, Description("Copy a local reference image into this model's portable reference collection.")]
    public async Task<string> AddModelReference(string documentId, string path)
        => Encode(await _service.AddReferenceAsync(documentId, path));

    [McpServerTool, Description("Open the graphical Rentator 3D workspace, optionally focused on an existing document.")]
    public async Task<string> ShowModelEditor(string? documentId = null)
    {
        // The workspace is a WPF window, so it is opened on the UI dispatcher even when the tool
        // call arrives on another thread.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => ModelingWorkspace.Show(documentId));
        return Encode(new { opened = true, documentId });
    }

    [McpServerTool, Description("Capture the actual web-rendered GLB inside the Rentator 3D editor. optionsJson supports azimuth/elevation, mode, width/height. Returns a PNG path after the viewport has loaded that document. Use alongside engine renders to verify web export fidelity.")]
    public async Task<CallToolResult> CaptureModelViewport(string documentId, string optionsJson = "{}")
    {
        try
        {
            // InvokeAsync yields an operation wrapping the capture task. The first await waits for
            // the delegate to run on the UI thread, and the second waits for the capture itself to
            // finish.
            var path = await await System.Windows.Application.Current.Dispatcher.InvokeAsync(
                () => ModelingWorkspace.CaptureAsync(documentId, JsonNode.Parse(optionsJson)!.AsObject())).Task;
            // Any failure, including a bad options string, is reported as an error result with the
            // exception message instead of being thrown.
            return new CallToolResult { Content = [new TextContentBlock { Text = Encode(new { path, renderer = "Three.js / WebGL" }) }] };
        }
        catch (Exception ex) { return new CallToolResult { IsError = true, Content = [new TextContentBlock { Text = ex.Message }] }; }
    }
}
