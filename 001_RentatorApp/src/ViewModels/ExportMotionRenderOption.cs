/*
 * Pairs a motion render method with a label and description; ToString returns the label for
 * display.
 */
#nullable enable
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Core.Studio;
using Rentator.Rendering;

namespace Rentator.App.ViewModels;

public sealed record ExportMotionRenderOption(
    MotionRenderMethod Method,
    string Label,
    string Description)
{
    public override string ToString() => Label;
}
