/*
 * Builds a code-only WPF dialog for connecting a local MCP client: it shows the server's endpoint
 * URL, generates a labelled token, and lists existing token records. All token work goes through
 * `_server.Tokens`. Generating a token shows the new token in a read-only box and then reloads the
 * record list. The list is also loaded once when the window first loads.
 */
using System.Windows;
using System.Windows.Controls;
using Rentator.App.Services;

namespace Rentator.App;

public sealed class McpConnectionWindow : Window
{
    private readonly McpLocalServer _server;
    /// <summary>
    /// Receives the token string returned by `CreateAsync`. The label above it says the token
    /// appears only at this moment, so the box is the one place the user can copy it.
    /// </summary>
    private readonly TextBox _token = new() { IsReadOnly = true, MinWidth = 420, TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _label = new() { Text = "My MCP client", MinWidth = 240 };
    private readonly ListBox _tokens = new() { MinHeight = 130 };

    public McpConnectionWindow(McpLocalServer server)
    {
        _server = server;
        Title = "Rentator MCP connection";
        Width = 640; Height = 455; MinWidth = 560; MinHeight = 380; WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock { Text = "Local MCP", FontSize = 22, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Available only while this authenticated Rentator Desktop session is open. Keep tokens private.", Margin = new Thickness(0, 5, 0, 16), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "Server URL", FontWeight = FontWeights.SemiBold });
        // The URL is read once while the window is built. If `EndpointUrl` is null at that point,
        // the row keeps showing "Starting…" and never updates later.
        panel.Children.Add(CopyRow(_server.EndpointUrl ?? "Starting…"));
        panel.Children.Add(new TextBlock { Text = "New token label", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,16,0,4) });
        panel.Children.Add(_label);
        var create = new Button { Content = "Generate token", Margin = new Thickness(0,8,0,8), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(12,5,12,5) };
        // Refreshing runs only after `CreateAsync` finishes, so the new record is already in the
        // list that `ListAsync` returns.
        create.Click += async (_, _) => { _token.Text = await _server.Tokens.CreateAsync(_label.Text); await RefreshTokensAsync(); };
        panel.Children.Add(create);
        panel.Children.Add(new TextBlock { Text = "Token (shown only now)", FontWeight = FontWeights.SemiBold });
        // The same `_token` box is passed in, not its current text. Copy therefore reads whatever
        // token is shown at the moment of the click.
        panel.Children.Add(CopyRow(_token));
        panel.Children.Add(new TextBlock { Text = "Active token records", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,16,0,4) });
        panel.Children.Add(_tokens);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Loaded += async (_, _) => await RefreshTokensAsync();
    }

    private static FrameworkElement CopyRow(string text) => CopyRow(new TextBox { Text = text, IsReadOnly = true, MinWidth = 420 });
    /// <summary>
    /// Docks the Copy button to the right before adding the text box, so `LastChildFill` stretches
    /// the box across the remaining width.
    /// </summary>
    private static FrameworkElement CopyRow(TextBox text)
    {
        var row = new DockPanel { LastChildFill = true };
        var button = new Button { Content = "Copy", Margin = new Thickness(8,0,0,0), Padding = new Thickness(12,3,12,3) };
        button.Click += (_, _) => Clipboard.SetText(text.Text);
        DockPanel.SetDock(button, Dock.Right);
        row.Children.Add(button);
        row.Children.Add(text);
        return row;
    }

    private async Task RefreshTokensAsync()
    {
        var records = await _server.Tokens.ListAsync();
        // Each line reads "label · created <time>", with " · used <time>" added only when
        // `LastUsedAt` has a value. Times are converted to local time and use the short general
        // "g" format.
        _tokens.ItemsSource = records.Select(record => $"{record.Label} · created {record.CreatedAt.LocalDateTime:g}" + (record.LastUsedAt is { } last ? $" · used {last.LocalDateTime:g}" : "")).ToList();
    }
}
