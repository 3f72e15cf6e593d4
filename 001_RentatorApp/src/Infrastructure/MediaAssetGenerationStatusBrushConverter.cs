/*
 * Turns a media asset's generation status text into a themed brush for WPF bindings, using the
 * shared status reader and then looking the brush up in application resources by key.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Rentator.Core.Studio;

namespace Rentator.App.Infrastructure;

public sealed class MediaAssetGenerationStatusBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not MediaAsset asset || !MediaAssetGenerationStatusReader.TryRead(asset, out var status))
            return Brushes.Transparent;

        // Matching ignores case, and any status other than failed or ready, including values not
        // recognized here, gets the warning brush.
        var key = status.ToLowerInvariant() switch
        {
            "failed" => "DangerBrush",
            "ready" => "AccentBrush",
            _ => "WarningBrush",
        };

        return Application.Current.TryFindResource(key) as Brush ?? Brushes.White;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
