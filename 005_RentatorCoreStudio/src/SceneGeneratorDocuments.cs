/*
 * Plain data classes for a scene generator plan: a composition holds shared direction text, a
 * seed, a duration and a list of layer elements, and each element holds its placement, start and
 * end values and optional time keys. The classes only hold values and run no logic; any checks or
 * links between them happen elsewhere.
 */
using System;
using System.Collections.Generic;

namespace Rentator.Core.Studio;

public sealed class SceneGeneratorElementDocument
{
    /// <summary>
    /// Each new element gets a fresh GUID in "N" format (32 hex digits, no hyphens); setting the
    /// property afterwards, for example when loading, replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Scene layer";
    public string Role { get; set; } = "midground";
    public string Prompt { get; set; } = "";
    public double WidthRatio { get; set; } = 1.0;
    public double HeightRatio { get; set; } = 1.0;
    public double CenterXRatio { get; set; } = 0.5;
    public double CenterYRatio { get; set; } = 0.5;
    /// <summary>
    /// The offsets, rotation and blur pairs default to 0, while the scale and opacity pairs default
    /// to 1.
    /// </summary>
    public double StartOffsetXRatio { get; set; }
    public double EndOffsetXRatio { get; set; }
    public double StartOffsetYRatio { get; set; }
    public double EndOffsetYRatio { get; set; }
    public double StartScale { get; set; } = 1.0;
    public double EndScale { get; set; } = 1.0;
    public double StartRotation { get; set; }
    public double EndRotation { get; set; }
    public double StartOpacity { get; set; } = 1.0;
    public double EndOpacity { get; set; } = 1.0;
    public double StartBlurRadius { get; set; }
    public double EndBlurRadius { get; set; }
    public int ZOrder { get; set; }
    public int DepthIndex { get; set; }
    public bool RequiresAlpha { get; set; } = true;
    public bool UsesMasterReference { get; set; }
    public string QualitySummary { get; set; } = "";
    /// <summary>
    /// Nullable, but a new element starts with a reference labelled "Image", so it is only null
    /// once set that way.
    /// </summary>
    public AiProjectGeneratedMediaReference? Media { get; set; } = new AiProjectGeneratedMediaReference { Label = "Image" };
    public List<SceneGeneratorTimeKeyDocument> TimeKeys { get; set; } = [];
}

public sealed class SceneGeneratorTimeKeyDocument
{
    /// <summary>
    /// AtRatio has no initializer, so a new time key sits at 0.
    /// </summary>
    public double AtRatio { get; set; }
    public double OffsetXRatio { get; set; }
    public double OffsetYRatio { get; set; }
    public double Scale { get; set; } = 1.0;
    public double Rotation { get; set; }
    public double Opacity { get; set; } = 1.0;
    public double BlurRadius { get; set; }
    /// <summary>
    /// The easing is kept as a string, the enum member's name ("CubicInOut"), so renaming that
    /// member changes this default.
    /// </summary>
    public string Easing { get; set; } = nameof(AiProjectAnimationEasing.CubicInOut);
}

/// <summary>
/// The scene generator's plan as saved in the project (StudioProject.SceneGeneratorComposition):
/// the shared direction, the layers and which layer was selected.
/// </summary>
public sealed class SceneGeneratorCompositionDocument
{
    /// <summary>
    /// Same fresh "N"-format GUID default as the element Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Brief { get; set; } = "";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string MediaFolder { get; set; } = "";
    public string ArtDirection { get; set; } = "";
    public string Palette { get; set; } = "";
    public string Lighting { get; set; } = "";
    public string Camera { get; set; } = "";
    public string NegativePrompt { get; set; } = "";
    public int Seed { get; set; }
    public double DurationSeconds { get; set; }
    public bool HasStartedMediaGeneration { get; set; }
    public bool HasBeenAddedToProject { get; set; }
    /// <summary>
    /// Null means no selection; nothing here checks that the value matches an Id in Elements.
    /// </summary>
    public string? SelectedElementId { get; set; }
    public List<SceneGeneratorElementDocument> Elements { get; set; } = [];
}
