using System.Windows.Controls;

namespace Rentator.App.Views;

/// <summary>One layer on the editor canvas; its DataContext is the layer's LayerPreviewViewModel.</summary>
public partial class CanvasLayerView : UserControl
{
    public CanvasLayerView()
    {
        InitializeComponent();
    }
}
