/*
 * Hosts the browser-based 3D editor in a WPF window and bridges it to the modeling service. Page
 * files and document assets are served from disk through a virtual https host by intercepting
 * requests. The editor files come from the app folder, and textures, previews and models come from
 * the document's folder. The page and the window exchange JSON messages. A "ready" message opens a
 * readiness gate that document loads and viewport captures wait on. Captures are matched to their
 * replies by generated ids held in a pending map.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Rentator.Modeling;

namespace Rentator.App.Modeling;

public sealed class ModelingWindow : System.Windows.Window
{
    private readonly WebView2 _web = new();
    private readonly ModelingService _service;
    /// <summary>
    /// Completed when the page posts "ready", or faulted if setup fails. Asynchronous continuations
    /// keep awaiters from running inline inside the message handler that completes it.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Pending viewport captures keyed by a generated id, resolved by "captureResult" messages or
    /// faulted on close.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<string>> _captures = [];
    /// <summary>
    /// The document last selected or decorated, sent to the page as soon as it reports ready.
    /// </summary>
    private string? _documentId;
    /// <summary>
    /// Set on close so that later posts and change notifications do nothing.
    /// </summary>
    private bool _closed;

    public ModelingWindow(ModelingService service)
    {
        _service = service;
        Title = "Rentator · 3D Creator"; Width = 1480; Height = 950; MinWidth = 1050; MinHeight = 700;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 19, 26));
        Content = _web;
        // WebView2 setup waits until the window has loaded.
        Loaded += async (_, _) => await InitializeAsync();
        // Unsubscribing lets the service stop raising events into a closed window. Faulting
        // pending captures makes CaptureAsync fail at once instead of waiting for its timeout.
        Closed += (_, _) =>
        {
            _closed = true;
            _service.Changed -= OnServiceChanged;
            foreach (var pending in _captures.Values)
                pending.TrySetException(new IOException("3D editor closed."));
            _web.Dispose();
        };
        _service.Changed += OnServiceChanged;
    }

    private async Task InitializeAsync()
    {
        try
        {
            var assets = Path.Combine(AppContext.BaseDirectory, "modeling", "web");
            if (!File.Exists(Path.Combine(assets, "index.html")))
                throw new FileNotFoundException("The 3D editor is missing. Build tools/modeling-web and publish Rentator again.");
            // The browser profile is kept in its own folder under the user's local application
            // data.
            var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rentator", "Studio", "ModelingBrowser");
            var environment = await CoreWebView2Environment.CreateAsync(null, dataFolder);
            await _web.EnsureCoreWebView2Async(environment);
            // The host is virtual, so every request to it is answered here from disk.
            _web.CoreWebView2.AddWebResourceRequestedFilter("https://rentator-modeler.local/*", CoreWebView2WebResourceContext.All);
            _web.CoreWebView2.WebResourceRequested += (_, request) =>
            {
                try
                {
                    var uri = new Uri(request.Request.Uri);
                    // Example: "/model-assets/abc/previews/x.png" splits into four parts, marks a
                    // model request, roots it at the folder for "abc" and keeps "previews/x.png".
                    // "/index.html" is served from the editor assets folder.
                    var parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                    bool model = parts.Length >= 3 && parts[0] == "model-assets";
                    var root = Path.GetFullPath(model ? _service.GetFolder(parts[1]) : assets);
                    var relative = (model ? parts.Skip(2) : parts).Select(Uri.UnescapeDataString).ToArray();
                    // A bare "/" has no parts and falls back to index.html.
                    var file = Path.GetFullPath(Path.Combine([root, .. ( relative.Length == 0 ? ["index.html"] : relative)]));
                    // GetFullPath collapses ".." segments, so the resolved file must still sit
                    // strictly inside root. The appended separator also rejects a sibling folder
                    // whose name starts with root's name.
                    if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Invalid asset path.");
                    // Document folders serve only model and image types, while HTML, script, CSS
                    // and wasm are served only from the editor assets. Any other extension goes to
                    // the 404 branch.
                    var contentType = Path.GetExtension(file).ToLowerInvariant() switch
                    {
                        ".glb" => "model/gltf-binary",
                        ".png" => "image/png",
                        ".jpg" or ".jpeg" => "image/jpeg",
                        ".webp" => "image/webp",
                        ".html" when !model => "text/html; charset=utf-8",
                        ".js" when !model => "text/javascript",
                        ".css" when !model => "text/css",
                        ".wasm" when !model => "application/wasm",
                        _ => throw new IOException("Unsupported preview asset.")
                    };
                    // The whole file is read into memory, and no-store makes the page fetch fresh
                    // copies after edits.
                    request.Response = environment.CreateWebResourceResponse(
                        new MemoryStream(File.ReadAllBytes(file)), 200, "OK",
                        $"Content-Type: {contentType}{Environment.NewLine}Cache-Control: no-store");
                }
                catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
                {
                    request.Response = environment.CreateWebResourceResponse(
                        new MemoryStream(Encoding.UTF8.GetBytes(ex.Message)), 404, "Asset not found",
                        "Content-Type: text/plain");
                }
            };
            _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            _web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // The page gets no permissions and no popups, and navigation is cancelled unless it
            // targets the virtual host over https.
            _web.CoreWebView2.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            _web.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
            _web.CoreWebView2.NavigationStarting += (_, e) =>
            {
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != "rentator-modeler.local")
                    e.Cancel = true;
            };
            // The message handler is attached before navigating, so the page's "ready" message
            // cannot be missed.
            _web.CoreWebView2.WebMessageReceived += Receive;
            _web.CoreWebView2.Navigate("https://rentator-modeler.local/index.html");
        }
        catch (Exception ex)
        {
            // Faulting the gate lets anything awaiting readiness see the setup error.
            _ready.TrySetException(ex);
            Content = new System.Windows.Controls.TextBlock
            {
                Text = $"3D Creator could not open.\n\n{ex.Message}",
                Foreground = System.Windows.Media.Brushes.White, Margin = new System.Windows.Thickness(40),
                TextWrapping = System.Windows.TextWrapping.Wrap
            };
        }
    }

    /// <summary>
    /// The id is stored first so that, if the page is not ready yet, the "ready" handler sends it.
    /// Failures are reported to the page unless the window has closed.
    /// </summary>
    public async void SelectDocument(string id)
    {
        _documentId = id;
        try { await _ready.Task; await SendDocumentAsync(id); }
        catch (Exception ex) { if (!_closed) Post(new { action = "error", message = ex.Message }); }
    }

    private async void OnServiceChanged(object? sender, EventArgs e)
    {
        // Notifications before the page is ready are dropped, because the page requests its
        // document when it reports ready.
        if (_closed || !_ready.Task.IsCompletedSuccessfully) return;
        // Posting is marshalled to the UI dispatcher, and an InvalidOperationException from the
        // dispatcher is swallowed so the notification never throws.
        try { await Dispatcher.InvokeAsync(() => Post(new { action = "changed" })); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Adds URLs the page can fetch through the virtual host, and records the document as current.
    /// </summary>
    private JsonObject Decorate(JsonObject state)
    {
        var id = state["documentId"]?.GetValue<string>();
        if (id == null) return state;
        _documentId = id;
        var root = _service.GetFolder(id);
        var assetBase = $"https://rentator-modeler.local/model-assets/{id}/";
        state["assetBase"] = assetBase;
        if (state["previewPath"]?.GetValue<string>() is { } file)
        {
            // Example: with root C:\m\abc and preview C:\m\abc\previews\a b.png, this yields
            // ".../model-assets/abc/previews/a%20b.png". The request handler unescapes it back to
            // the same file.
            state["previewUrl"] = assetBase + string.Join('/',
                Path.GetRelativePath(root, file).Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString));
        }
        return state;
    }

    private async Task SendDocumentAsync(string id)
        => Post(new { action = "document", data = Decorate(await _service.InspectAsync(id)) });

    private async void Receive(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from any other origin are ignored.
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var uri) || uri.Host != "rentator-modeler.local") return;
        string? id = null;
        try
        {
            var message = JsonNode.Parse(e.WebMessageAsJson)!.AsObject();
            var action = message["action"]!.GetValue<string>();
            id = message["id"]?.GetValue<string>();
            // A missing "data" field becomes an empty object, so the lookups below just see nulls.
            var data = message["data"]?.AsObject() ?? [];
            object? value;
            if (action == "ready")
            {
                _ready.TrySetResult();
                // Falls back to the most recently used document when none has been selected.
                if ((_documentId ?? _service.MostRecentId) is { } id0) await SendDocumentAsync(id0);
                return;
            }
            if (action == "captureResult")
            {
                // Removing the entry means each capture is settled once, and replies with unknown
                // ids are ignored.
                if (id != null && _captures.Remove(id, out var pending))
                {
                    if (data["error"] is { } error) pending.TrySetException(new IOException(error.GetValue<string>()));
                    else pending.TrySetResult(data["image"]!.GetValue<string>());
                }
                return;
            }
            if (action == "chooseFile")
            {
                var filter = data["kind"]?.GetValue<string>() switch
                {
                    "document" => "Rentator 3D model|*.rentator3d",
                    "image" => "Images|*.png;*.jpg;*.jpeg;*.webp",
                    _ => "3D assets|*.glb;*.gltf;*.obj;*.stl;*.fbx;*.blend"
                };
                // "kind" picks the filter above and names the dialog title, with unknown kinds
                // getting the 3D asset filter.
                var kind = data["kind"]?.GetValue<string>() ?? "model";
                var dialog = new OpenFileDialog { Title = $"Rentator 3D · Select {kind}", Filter = filter };
                // The dialog is modal to this window, and cancelling it replies with null.
                value = dialog.ShowDialog(this) == true ? dialog.FileName : null;
            }
            else if (action == "chooseFolder")
            {
                var dialog = new OpenFolderDialog { Title = "Export 3D assets" };
                value = dialog.ShowDialog(this) == true ? dialog.FolderName : null;
            }
            else if (action == "cancel")
            {
                _service.Cancel(data["jobId"]!.GetValue<string>());
                value = new { canceled = true };
            }
            else value = await ModelingWorkspace.RequestAsync(action, data);
            // Results that name a document get asset URLs, so the page can load its files.
            if (value is JsonObject obj && obj.ContainsKey("documentId")) value = Decorate(obj);
            // The request id is echoed back so the page can match replies. Any failure sends
            // ok=false with the same id.
            Post(new { id, ok = true, data = value });
        }
        catch (Exception ex) { Post(new { id, ok = false, error = ex.Message }); }
    }
    private void Post(object value)
    {
        // Does nothing after close or before the browser core exists.
        if (!_closed && _web.CoreWebView2 != null) _web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(value, ModelingService.Json));
    }

    public async Task<string> CaptureAsync(string documentId, JsonObject options)
    {
        // Throws TimeoutException if the page has not reported ready within 40 seconds.
        await _ready.Task.WaitAsync(TimeSpan.FromSeconds(40));
        var state0 = Decorate(await _service.InspectAsync(documentId));
        // The "editor" option screenshots the viewport as it stands, without loading the document
        // into it.
        if (options["editor"]?.GetValue<bool>() ?? false)
        {
            var folder0 = Path.Combine(_service.GetFolder(documentId), "previews", "web");
            Directory.CreateDirectory(folder0);
            var real = Path.Combine(folder0, $"editor-{Guid.NewGuid():N}.png");
            using var stream = File.Create(real);
            await _web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
            return real;
        }
        // The id both matches the page's reply and names the saved PNG.
        var id = Guid.NewGuid().ToString("N");
        var pending = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _captures[id] = pending;
        // The script loads the document state, captures with the given options, and posts the
        // image or error text back as "captureResult" with this id. Braces are doubled because of
        // string interpolation.
        var script = $"(async()=>{{try{{await window.rentatorSetDocument({state0.ToJsonString()}); const image=await window.rentatorCapture({options.ToJsonString()});" +
                     $"chrome.webview.postMessage({{action:'captureResult',id:'{id}',data:{{image}}}});}}catch(error){{chrome.webview.postMessage({{action:'captureResult',id:'{id}',data:{{error:String(error)}}}});}}}})()";
        // This only starts the async script, so the image arrives later through Receive.
        await _web.ExecuteScriptAsync(script);
        // The finally block removes the pending entry on timeout or failure as well; on success
        // Receive has already removed it.
        try
        {
            var image = await pending.Task.WaitAsync(TimeSpan.FromSeconds(90));
            var folder = Path.Combine(_service.GetFolder(documentId), "previews", "web");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, $"{id}.png");
            // Strips a data-URL prefix such as "data:image/png;base64," by taking everything after
            // the first comma. With no comma, IndexOf gives -1 and the whole string is decoded.
            await File.WriteAllBytesAsync(path, Convert.FromBase64String(image[(image.IndexOf(',') + 1)..]));
            // ExecuteScriptAsync returns its result JSON-encoded, so the stringified view state
            // comes back as a JSON string literal. Deserializing it yields the raw JSON, which is
            // saved next to the PNG.
            var state = await _web.ExecuteScriptAsync("JSON.stringify(window.rentatorViewState())");
            await File.WriteAllTextAsync(Path.ChangeExtension(path, ".json"),
                JsonSerializer.Deserialize<string>(state) ?? "{}");
            return path;
        }
        finally { _captures.Remove(id); }
    }
}
