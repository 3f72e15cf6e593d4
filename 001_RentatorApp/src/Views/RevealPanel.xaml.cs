using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Rentator.App.ViewModels;

namespace Rentator.App.Views;

/// <summary>A module panel of the main window; its DataContext is the window's view model.</summary>
public partial class RevealPanel : UserControl
{
    public RevealPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Drags a library item (its item view model as the data) towards the canvas or timeline, whose
    /// drop handler places it by id.
    /// </summary>
    private void OnLibraryItemMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed && sender is FrameworkElement { DataContext: { } item } element)
        {
            DragDrop.DoDragDrop(element, item, DragDropEffects.Copy);
        }
    }

    /// <summary>A reveal effect's Reveal or Conceal box was toggled: the canvas preview is redrawn.</summary>
    private void OnRevealEffectToggled(object sender, RoutedEventArgs e) => ((MainWindowViewModel)DataContext).RefreshRevealEffectPreview();
}
