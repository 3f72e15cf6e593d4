using System.Windows;
using ModelContextProtocol;
using Rentator.App.ViewModels;

namespace Rentator.App.Services;

/// <summary>
/// Carries the MCP tools' calls onto the UI thread, against the view model of the current main
/// window.
/// </summary>
public sealed class McpDesktopBridge
{
    /// <summary>
    /// Runs the call on the UI dispatcher. Reads (requireDocument) run at any time, so project and
    /// export status stay readable while an export renders; every other call is refused while the
    /// editor is busy (IsBusy) or an export is processing (IsExportProcessing).
    /// </summary>
    public Task<string> InvokeAsync(Func<MainWindowViewModel, Task<string>> call, bool requireDocument = false)
    {
        var application = Application.Current ?? throw new McpException("Rentator Desktop is not running.");
        return application.Dispatcher.InvokeAsync(() =>
        {
            if (application.MainWindow?.DataContext is not MainWindowViewModel viewModel)
                throw new McpException("The Rentator editor window is not open.");
            if (!requireDocument && (viewModel.IsBusy || viewModel.IsExportProcessing))
                throw new McpException("The Rentator editor is busy with an import or export. Poll get_export_status or try again when it has finished.");
            return call(viewModel);
        }).Task.Unwrap();
    }
}
