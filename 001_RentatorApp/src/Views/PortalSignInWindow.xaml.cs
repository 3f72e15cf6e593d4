using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using Rentator.App.Services;

namespace Rentator.App.Views;

/// <summary>
/// The device sign-in to Rentator Portal: starts a sign-in request, opens its verification page in
/// the browser and waits until the portal approves it. DialogResult is true with <see cref="Session"/>
/// set once approved; closing the window cancels the wait.
/// </summary>
public partial class PortalSignInWindow : Window
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    private readonly DesktopPortalAuthService _portal;
    private readonly CancellationTokenSource _cancellation = new();
    private string _verificationUrl = "";

    public PortalSignInWindow(DesktopPortalAuthService portal)
    {
        _portal = portal;
        InitializeComponent();
        StatusText.Text = "Portal: " + portal.PortalBaseUri;
        Closed += (_, _) => _cancellation.Cancel();
    }

    public DesktopPortalSession? Session { get; private set; }

    private async void OnSignInClick(object sender, RoutedEventArgs e)
    {
        SignInButton.IsEnabled = false;
        try
        {
            StatusText.Text = "Starting sign-in…";
            var request = await _portal.StartSignInAsync(Environment.MachineName, _cancellation.Token);
            _verificationUrl = request.VerificationUrl;
            VerificationLinkText.Text = request.VerificationUrl;
            OpenVerificationPage();
            StatusText.Text = "Waiting for approval in the browser…";
            Session = await _portal.WaitForApprovedSessionAsync(
                request,
                PollInterval,
                status => Dispatcher.Invoke(() => StatusText.Text = "Sign-in request: " + status.Status),
                _cancellation.Token);
            DialogResult = true;
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
            // The window was closed while waiting.
        }
        catch (Exception ex) when (ex is DesktopPortalAuthException or HttpRequestException or TaskCanceledException or JsonException)
        {
            StatusText.Text = ex.Message;
            SignInButton.IsEnabled = true;
        }
    }

    private void OnVerificationLinkClick(object sender, RoutedEventArgs e) => OpenVerificationPage();

    private void OpenVerificationPage()
    {
        if (_verificationUrl.Length > 0)
        {
            Process.Start(new ProcessStartInfo(_verificationUrl) { UseShellExecute = true });
        }
    }
}
