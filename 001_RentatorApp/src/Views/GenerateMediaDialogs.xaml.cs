using System.Windows.Controls;

namespace Rentator.App.Views;

public partial class GenerateMediaDialogs : UserControl
{
    public GenerateMediaDialogs()
    {
        InitializeComponent();
    }
}
