using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Rentator.App.Views;

public partial class GenerateMediaDialogs : UserControl
{
    public GenerateMediaDialogs()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Enter on the default Generate button leaves focus in the box being typed in; its value is
    /// committed before the command runs (Click is raised ahead of the command).
    /// </summary>
    private void OnGenerateClick(object sender, RoutedEventArgs e) =>
        (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
}
