/*
 * Code-behind of a user control that only loads its XAML content.
 */
using System.Windows.Controls;

namespace Rentator.App.Views;

public partial class CaptionSynchronizationDialog : UserControl
{
    public CaptionSynchronizationDialog()
    {
        InitializeComponent();
    }
}
