using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using Rentator.App.Modeling;
using Rentator.App.Services;
using Rentator.App.Views;

namespace Rentator.App;

/// <summary>
/// The program. Not named App: the view model writes App.Services.X from Rentator.App.ViewModels,
/// which a class Rentator.App.App would hide.
/// <para>Normal start: the portal session is restored, or the device sign-in runs in a small window;
/// then the composition root, the main window and, after sign-in, the local MCP server. Closing the
/// main window saves the layout, stops the remote generation node, disposes the view model and stops
/// the server.</para>
/// <para><c>--visual-qa</c> (with <c>--visual-qa-output &lt;dir&gt;</c>): runs VisualQaRunner without
/// sign-in and exits with its code (0 passed, 1 failed), writing to the calling console.</para>
/// </summary>
public partial class RentatorApplication : Application
{
    /// <summary>Environment variable with the Rentator Portal address (DesktopPortalAuthService's default without it).</summary>
    public const string PortalUrlVariable = "RENTATOR_PORTAL_URL";

    private const string McpServerProperty = "RentatorMcpServer";
    private RemoteGenerationPlanExecutor? _generationNode;
    private bool _closing;

    /// <summary>The composition root, set before any MainWindow is created (MainWindow builds its view model from it).</summary>
    public static RentatorServices Services { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var appDataRoot = RentatorServices.DefaultAppDataRoot;
        ModelingWorkspace.AppDataRoot = appDataRoot;

        if (e.Args.Any(arg => arg.Equals("--visual-qa", StringComparison.OrdinalIgnoreCase)))
        {
            // A WinExe has no console of its own: the report paths go to the console that started it.
            AttachConsole(AttachParentProcess);
            int exitCode;
            try
            {
                Services = new RentatorServices(appDataRoot, null, null);
                exitCode = await VisualQaRunner.RunAsync(e.Args);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Visual QA failed: " + ex);
                exitCode = 1;
            }

            Shutdown(exitCode);
            return;
        }

        var portalUrl = Environment.GetEnvironmentVariable(PortalUrlVariable);
        // Relative API paths are resolved against the address, so it must end with a slash.
        var portalUri = string.IsNullOrWhiteSpace(portalUrl) ? null : new Uri(portalUrl.TrimEnd('/') + "/");
        var portal = new DesktopPortalAuthService(new DesktopSessionStore(appDataRoot), null, portalUri);

        DesktopPortalSession? session = null;
        try
        {
            session = await portal.TryRestoreSessionAsync();
        }
        catch (Exception ex) when (ex is DesktopPortalAuthException or HttpRequestException or TaskCanceledException or JsonException)
        {
            // A stored session the portal no longer accepts (or no portal reachable) leads to sign-in.
        }

        if (session is null)
        {
            var signIn = new PortalSignInWindow(portal);
            if (signIn.ShowDialog() != true || signIn.Session is null)
            {
                portal.Dispose();
                Shutdown();
                return;
            }

            session = signIn.Session;
        }

        MainWindow? window = null;
        try
        {
            // A failure here (the services, the window's XAML or view model, or its initialization) is shown, not lost in async void.
            Services = new RentatorServices(appDataRoot, portal, session);
            window = new MainWindow();
            MainWindow = window;
            window.Closing += OnMainWindowClosing;
            window.Show();
            await window.Ready;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Rentator could not start", MessageBoxButton.OK, MessageBoxImage.Error);
            _closing = true;
            window?.Close();
            portal.Dispose();
            Shutdown(1);
            return;
        }

        // The remote generation node serves the portal's jobs while its setting (Settings) is on.
        _generationNode = Services.CreateRemoteGenerationNode(window.ViewModel);
        window.ViewModel.RemoteGenerationNodeEnabledChanged += OnRemoteGenerationNodeEnabledChanged;
        if (window.ViewModel.IsRemoteGenerationNodeEnabled)
        {
            _generationNode?.Start();
        }

        // The MCP server is available only inside the signed-in session.
        var mcpServer = new McpLocalServer(new McpTokenStore(appDataRoot), ModelingWorkspace.Service);
        try
        {
            await mcpServer.StartAsync();
            Properties[McpServerProperty] = mcpServer;
        }
        catch (Exception ex)
        {
            // The editor runs on without it; its MCP connection command then says the server is unavailable.
            MessageBox.Show(window, "The local MCP server could not start: " + ex.Message, "Rentator", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void OnMainWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closing || sender is not MainWindow window)
        {
            return;
        }

        // The window stays open until the layout is saved and the server has stopped.
        e.Cancel = true;
        _closing = true;
        try
        {
            await window.SaveLayoutAsync();
        }
        finally
        {
            // A running job ends canceled and the node is disabled at the portal while the session is still held.
            window.ViewModel.RemoteGenerationNodeEnabledChanged -= OnRemoteGenerationNodeEnabledChanged;
            if (_generationNode is not null)
            {
                await _generationNode.StopAsync();
            }

            if (Properties[McpServerProperty] is McpLocalServer mcpServer)
            {
                Properties.Remove(McpServerProperty);
                await mcpServer.DisposeAsync();
            }

            // Closing disposes the view model (MainWindow.Closed).
            window.Close();
            Services.PortalAuthService?.Dispose();
            Shutdown();
        }
    }

    private async void OnRemoteGenerationNodeEnabledChanged(object? sender, bool enabled)
    {
        if (_generationNode is null)
        {
            return;
        }

        if (enabled)
        {
            _generationNode.Start();
        }
        else
        {
            await _generationNode.StopAsync();
        }
    }

    private const int AttachParentProcess = -1;

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);
}
