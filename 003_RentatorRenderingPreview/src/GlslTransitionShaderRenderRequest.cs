/*
 * Bundles the shader path, the from and to frame bytes, the size and the progress for one GLSL
 * transition render.
 */
namespace Rentator.Rendering.Preview;

internal sealed record GlslTransitionShaderRenderRequest(
    string ShaderPath,
    byte[] FromFrame,
    byte[] ToFrame,
    int Width,
    int Height,
    double Progress);
