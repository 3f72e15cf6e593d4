namespace Rentator.App.Services;

/// <summary>
/// A built-in GLSL transition from the transitions-glsl manifest. <see cref="ShaderPath"/> is the
/// absolute path of a fragment file defining <c>vec4 transition(vec2 uv)</c> over
/// getFromColor/getToColor and <c>progress</c>, the form the GLSL renderers compile. Preview paths
/// are null when the pack has no preview for it. Owner, author, licence and source note are the
/// provenance recorded on a transition made from it.
/// </summary>
public sealed record TransitionShaderAsset(
    string Id,
    string Name,
    string CategoryDisplayName,
    string Direction,
    string ShaderPath,
    string? PreviewPath,
    string? PreviewVideoPath,
    TimeSpan DefaultDuration,
    string Owner,
    string Author,
    string License,
    string SourceResourceId,
    string SourceNote);
