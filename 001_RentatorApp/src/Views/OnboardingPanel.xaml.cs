using System.Windows.Controls;

namespace Rentator.App.Views;

/// <summary>A module panel of the main window; its DataContext is the window's view model.</summary>
public partial class OnboardingPanel : UserControl
{
    public OnboardingPanel()
    {
        InitializeComponent();
    }
}
