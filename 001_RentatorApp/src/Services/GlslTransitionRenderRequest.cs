using System.Windows.Media.Imaging;

namespace Rentator.App.Services;

/// <summary>
/// One frame for <see cref="GlslTransitionPreviewRenderer"/>: the gl-transitions shader file, the
/// progress from 0 (all <paramref name="FromFrame"/>) to 1 (all <paramref name="ToFrame"/>), and the
/// output size in pixels; both frames are scaled to that size.
/// </summary>
public sealed record GlslTransitionRenderRequest(
    string ShaderPath,
    double Progress,
    int Width,
    int Height,
    BitmapSource FromFrame,
    BitmapSource ToFrame);
