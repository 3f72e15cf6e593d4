using Rentator.App.Infrastructure;
using Rentator.Core.Studio;

namespace Rentator.App.ViewModels;

/// <summary>
/// One easy-edit property a group exposes, as listed in the group panel and the easy-edit dialog.
/// Values are read from the first text layer the definition covers, and every edit goes through
/// the owning view model, which applies it to all of the definition's text layers and saves.
/// The lists are rebuilt after structural changes, so an item may outlive its definition object;
/// the definition is therefore matched by Id.
/// </summary>
public sealed class GroupEasyEditPropertyViewModel : ObservableObject
{
    private readonly MainWindowViewModel _owner;

    public GroupEasyEditPropertyViewModel(MainWindowViewModel owner, GroupEasyEditPropertyDefinition definition)
    {
        _owner = owner;
        Definition = definition;
    }

    public GroupEasyEditPropertyDefinition Definition { get; }
    public bool IsTextProperty => string.Equals(Definition.Kind, "Text", StringComparison.OrdinalIgnoreCase);
    public bool IsBoxProperty => string.Equals(Definition.Kind, "Box", StringComparison.OrdinalIgnoreCase);

    public string Label
    {
        get => Definition.Label;
        set
        {
            _owner.UpdateGroupEasyEditLabel(Definition, value);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Whether the property shows in the group panel. Changing it rebuilds the panel list.
    /// </summary>
    public bool IsExposed
    {
        get => Definition.IsVisible;
        set
        {
            if (Definition.IsVisible == value)
                return;
            _owner.UpdateGroupEasyEditVisibility(Definition, value);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Linking merges a property into the one directly above it in the dialog, which must be of
    /// the same kind.
    /// </summary>
    public bool CanLinkWithPrevious
    {
        get
        {
            var properties = _owner.GroupEasyEditDialogProperties;
            var index = properties.ToList().FindIndex(property => property.Definition.Id == Definition.Id);
            return index > 0 && string.Equals(properties[index - 1].Definition.Kind, Definition.Kind, StringComparison.OrdinalIgnoreCase);
        }
    }

    public string TextValue
    {
        get => FirstTextLayer?.Text ?? "";
        set
        {
            _owner.ApplyGroupEasyEditText(Definition, value);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// A disabled fill is stored as a fully transparent background.
    /// </summary>
    public bool FillEnabled
    {
        get => FirstTextLayer?.TextFormatting?.BackgroundColor is { } color && !IsTransparent(color);
        set
        {
            _owner.ApplyGroupEasyEditFillEnabled(Definition, value);
            OnPropertyChanged();
            OnPropertyChanged(nameof(FillColor));
        }
    }

    public string FillColor
    {
        get => FirstTextLayer?.TextFormatting?.BackgroundColor ?? "";
        set
        {
            _owner.ApplyGroupEasyEditFill(Definition, value);
            OnPropertyChanged();
            OnPropertyChanged(nameof(FillEnabled));
        }
    }

    /// <summary>
    /// A disabled border keeps its colour and has zero thickness.
    /// </summary>
    public bool BorderEnabled
    {
        get => FirstTextLayer?.TextFormatting?.StrokeThickness > 0;
        set
        {
            _owner.ApplyGroupEasyEditBorderEnabled(Definition, value);
            OnPropertyChanged();
            OnPropertyChanged(nameof(BorderColor));
        }
    }

    public string BorderColor
    {
        get => FirstTextLayer?.TextFormatting?.StrokeColor ?? "";
        set
        {
            _owner.ApplyGroupEasyEditBorder(Definition, value);
            OnPropertyChanged();
            OnPropertyChanged(nameof(BorderEnabled));
        }
    }

    private Layer? FirstTextLayer => _owner.LayersForGroupEasyEditProperty(Definition).FirstOrDefault(layer => layer.Kind == LayerKind.Text);

    private static bool IsTransparent(string color) =>
        string.IsNullOrWhiteSpace(color)
        || color.Equals("Transparent", StringComparison.OrdinalIgnoreCase)
        || color.Equals("#00000000", StringComparison.OrdinalIgnoreCase)
        || color.Equals("0x00000000", StringComparison.OrdinalIgnoreCase);
}
