using Rentator.App.Infrastructure;
using Rentator.Core.Studio;

namespace Rentator.App.ViewModels;

/// <summary>
/// One motion phase tab (In, Out, Loop). The phases are created once and their IsSelected flag is
/// updated whenever the active phase changes.
/// </summary>
public sealed class MotionPhaseViewModel : ObservableObject
{
    private bool _isSelected;

    public MotionPhaseViewModel(string phase, string description)
    {
        Phase = phase;
        Description = description;
    }

    public string Phase { get; }
    public string Description { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

/// <summary>
/// One motion category of the active phase. The list is rebuilt on every refresh, so the selection
/// is fixed at creation.
/// </summary>
public sealed class MotionCategoryViewModel
{
    public MotionCategoryViewModel(string name, bool isSelected)
    {
        Name = name;
        IsSelected = isSelected;
    }

    public string Name { get; }
    public bool IsSelected { get; }
}

/// <summary>
/// One object-motion preset of the active phase and category; IsSelected marks a preset already on
/// the selected clip. Rebuilt on every refresh like the categories.
/// </summary>
public sealed class MotionPresetViewModel
{
    public MotionPresetViewModel(ObjectMotionPreset preset, bool isSelected)
    {
        Preset = preset;
        IsSelected = isSelected;
    }

    public ObjectMotionPreset Preset { get; }
    public bool IsSelected { get; }
}
