using System.Collections.ObjectModel;
using Rentator.App.Infrastructure;

namespace Rentator.App.ViewModels;

/// <summary>
/// A layered scene planned by the scene generator: a shared art direction and the image layers
/// (elements) generated from it. Saved in the project as a SceneGeneratorCompositionDocument.
/// </summary>
public sealed class SceneGeneratorPlanViewModel : ObservableObject
{
    private string _mediaFolder = "";
    private bool _hasStartedMediaGeneration;
    private bool _hasBeenAddedToProject;
    private SceneGeneratorElementViewModel? _selectedElement;

    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Brief { get; init; } = "";
    public string Title { get; init; } = "";
    public string Summary { get; init; } = "";
    public double DurationSeconds { get; init; }
    public string DurationLabel => $"{DurationSeconds:0.#}s";
    public string ArtDirection { get; init; } = "";
    public string Palette { get; init; } = "";
    public string Lighting { get; init; } = "";
    public string Camera { get; init; } = "";
    public string NegativePrompt { get; init; } = "";
    public int Seed { get; init; }
    public ObservableCollection<SceneGeneratorElementViewModel> Elements { get; } = new();

    public string MediaFolder { get => _mediaFolder; set => SetProperty(ref _mediaFolder, value); }
    public bool HasStartedMediaGeneration { get => _hasStartedMediaGeneration; set => SetProperty(ref _hasStartedMediaGeneration, value); }
    public bool HasBeenAddedToProject { get => _hasBeenAddedToProject; set => SetProperty(ref _hasBeenAddedToProject, value); }
    public SceneGeneratorElementViewModel? SelectedElement { get => _selectedElement; set => SetProperty(ref _selectedElement, value); }

    /// <summary>
    /// The scene can go on the timeline once at least one layer image is ready.
    /// </summary>
    public bool CanAddToProject => Elements.Any(element => element.IsReadyForComposition);

    /// <summary>
    /// Re-reads every layer's generation status from its asset and raises the states computed
    /// from it.
    /// </summary>
    public void RefreshGenerationState()
    {
        foreach (var element in Elements)
            element.RefreshGenerationState();
        OnPropertyChanged(nameof(CanAddToProject));
    }
}

/// <summary>
/// One image layer of a scene plan: what to generate (Role, Prompt, RequiresAlpha), where it sits
/// on the canvas as fractions of the canvas size, how it moves (TimeKeys, with the Start/End values
/// as the fallback when there are none), and the image job that generates it.
/// </summary>
public sealed class SceneGeneratorElementViewModel : ObservableObject
{
    private int _depthIndex;
    private string _qualitySummary = "";

    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Name { get; init; } = "";
    public string Role { get; init; } = "";
    public string Prompt { get; init; } = "";
    public double WidthRatio { get; init; } = 1d;
    public double HeightRatio { get; init; } = 1d;
    public double CenterXRatio { get; init; } = 0.5d;
    public double CenterYRatio { get; init; } = 0.5d;
    public double StartOffsetXRatio { get; init; }
    public double EndOffsetXRatio { get; init; }
    public double StartOffsetYRatio { get; init; }
    public double EndOffsetYRatio { get; init; }
    public double StartScale { get; init; } = 1d;
    public double EndScale { get; init; } = 1d;
    public double StartOpacity { get; init; } = 1d;
    public double EndOpacity { get; init; } = 1d;
    public double StartRotation { get; init; }
    public double EndRotation { get; init; }
    public double StartBlurRadius { get; init; }
    public double EndBlurRadius { get; init; }
    public int ZOrder { get; init; }
    public bool RequiresAlpha { get; init; }
    public bool UsesMasterReference { get; init; }
    public List<SceneGeneratorTimeKeyViewModel> TimeKeys { get; } = [];
    public AiProjectMediaJobViewModel Job { get; } = new("Image");

    /// <summary>
    /// Negative for background planes and positive for overlays, never 0 once assigned; 0 means
    /// not assigned yet.
    /// </summary>
    public int DepthIndex { get => _depthIndex; set => SetProperty(ref _depthIndex, value); }

    public string QualitySummary { get => _qualitySummary; set => SetProperty(ref _qualitySummary, value); }

    /// <summary>
    /// The layer's image is generated and its file is known.
    /// </summary>
    public bool IsReadyForComposition => Job.CanPreview;

    public void RefreshGenerationState()
    {
        Job.RefreshState();
        OnPropertyChanged(nameof(IsReadyForComposition));
    }
}

/// <summary>
/// One motion key of a scene layer. AtRatio is the fraction of the scene duration; offsets are
/// fractions of the canvas size added to the layer's centre.
/// </summary>
public sealed class SceneGeneratorTimeKeyViewModel
{
    public double AtRatio { get; set; }
    public double OffsetXRatio { get; set; }
    public double OffsetYRatio { get; set; }
    public double Scale { get; init; } = 1d;
    public double Opacity { get; init; } = 1d;
    public double Rotation { get; init; }
    public double BlurRadius { get; init; }
    public string Easing { get; init; } = "CubicInOut";
}

/// <summary>
/// The scene director's reply: the shared visual direction every layer is generated from. Read
/// from JSON with web defaults (camelCase names). NegativePrompt is optional.
/// </summary>
internal sealed class SceneGeneratorDirectionResponse
{
    public string Title { get; set; } = string.Empty;
    public double DurationSeconds { get; set; }
    public string ArtDirection { get; set; } = string.Empty;
    public string Palette { get; set; } = string.Empty;
    public string Lighting { get; set; } = string.Empty;
    public string Camera { get; set; } = string.Empty;
    public string MasterPrompt { get; set; } = string.Empty;
    public string NegativePrompt { get; set; } = string.Empty;
}

/// <summary>
/// The motion designer's reply. Title, Summary and DurationSeconds are overwritten from the
/// direction and the brief before the plan is built.
/// </summary>
internal sealed class SceneGeneratorPlanResponse
{
    public string Title { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public double DurationSeconds { get; set; }
    public List<SceneGeneratorElementResponse>? Elements { get; set; }
}

/// <summary>
/// One layer of the motion designer's reply. Values left out default to an unmoved, fully opaque
/// layer; zero ratios and scales are replaced with role defaults when the plan is built.
/// </summary>
internal sealed class SceneGeneratorElementResponse
{
    public string Name { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string Prompt { get; set; } = string.Empty;
    public double WidthRatio { get; set; }
    public double HeightRatio { get; set; }
    public double CenterXRatio { get; set; }
    public double CenterYRatio { get; set; }
    public bool RequiresAlpha { get; set; }
    public bool UsesMasterReference { get; set; }
    public int ZOrder { get; set; }
    public double StartOffsetXRatio { get; set; }
    public double EndOffsetXRatio { get; set; }
    public double StartOffsetYRatio { get; set; }
    public double EndOffsetYRatio { get; set; }
    public double StartScale { get; set; } = 1d;
    public double EndScale { get; set; } = 1d;
    public double StartOpacity { get; set; } = 1d;
    public double EndOpacity { get; set; } = 1d;
    public double StartRotation { get; set; }
    public double EndRotation { get; set; }
    public double StartBlurRadius { get; set; }
    public double EndBlurRadius { get; set; }
    public List<SceneGeneratorTimeKeyResponse>? TimeKeys { get; set; }
}

internal sealed class SceneGeneratorTimeKeyResponse
{
    public double AtRatio { get; set; }
    public double OffsetXRatio { get; set; }
    public double OffsetYRatio { get; set; }
    public double Scale { get; set; } = 1d;
    public double Opacity { get; set; } = 1d;
    public double Rotation { get; set; }
    public double BlurRadius { get; set; }
    public string? Easing { get; set; }
}
