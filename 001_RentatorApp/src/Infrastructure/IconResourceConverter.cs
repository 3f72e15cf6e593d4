using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Rentator.App.Infrastructure;

/// <summary>
/// Turns an icon key such as "FaSave" into its Font Awesome glyph, the string resource of that key
/// (Themes/Icons.xaml). An unknown key shows no icon.
/// </summary>
public sealed class IconResourceConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is string key && Application.Current.TryFindResource(key) is string glyph ? glyph : "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
