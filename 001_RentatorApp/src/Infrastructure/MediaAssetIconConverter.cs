/*
 * Picks a glyph string for either a MediaAsset or a bare AssetKind value, so the same converter
 * works whether it is bound to the asset or to its kind.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Rentator.Core.Studio;

namespace Rentator.App.Infrastructure;

public sealed class MediaAssetIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A value that is neither an asset nor an AssetKind gets the fallback glyph, as does any
        // enum value not listed below.
        var kind = value is MediaAsset asset ? asset.Kind : value;
        return kind is AssetKind ? kind switch
        {
            AssetKind.Video => "\uF03D",
            AssetKind.Audio => "\uF001",
            AssetKind.Unknown or AssetKind.Animation => "\uF03E",
            AssetKind.Text => "\uF031",
            AssetKind.Script or AssetKind.Data => "\uF49E",
            _ => "\uF15B",
        }
        : "\uF15B";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
