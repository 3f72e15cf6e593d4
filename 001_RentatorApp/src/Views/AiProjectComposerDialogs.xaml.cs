using System.Windows.Controls;

namespace Rentator.App.Views;

public partial class AiProjectComposerDialogs : UserControl
{
    public AiProjectComposerDialogs()
    {
        InitializeComponent();
    }
}
