using System.Windows;

namespace Rentator.App.Services;

/// <summary>Switches the application-wide colour theme.</summary>
public interface IThemeService
{
    /// <summary>
    /// Applies <paramref name="themeName"/> ("Dark" or "Light"), or the high-contrast theme when
    /// <paramref name="highContrast"/> is set, whatever the name.
    /// </summary>
    void Apply(string themeName, bool highContrast);
}

/// <summary>
/// Swaps the theme dictionary (Themes/Dark.xaml, Light.xaml or HighContrast.xaml) inside
/// Application.Current.Resources.MergedDictionaries; the other merged dictionaries (icons) stay.
/// </summary>
public sealed class ThemeService : IThemeService
{
    private static readonly string[] ThemeFiles = ["Themes/Dark.xaml", "Themes/Light.xaml", "Themes/HighContrast.xaml"];

    public void Apply(string themeName, bool highContrast)
    {
        // Any name other than "Light", whatever its case, gives the dark theme.
        var file = highContrast
            ? "Themes/HighContrast.xaml"
            : themeName.Equals("Light", StringComparison.OrdinalIgnoreCase) ? "Themes/Light.xaml" : "Themes/Dark.xaml";
        var theme = new ResourceDictionary { Source = new Uri("pack://application:,,,/Rentator.App;component/" + file) };

        // The current theme is found by its Source and replaced in place, so its position among the
        // merged dictionaries is kept; with none merged yet the theme is added.
        var dictionaries = Application.Current.Resources.MergedDictionaries;
        var current = dictionaries.FirstOrDefault(dictionary => dictionary.Source is { } source &&
            ThemeFiles.Any(name => source.OriginalString.EndsWith(name, StringComparison.OrdinalIgnoreCase)));
        if (current is null)
        {
            dictionaries.Add(theme);
        }
        else
        {
            dictionaries[dictionaries.IndexOf(current)] = theme;
        }
    }
}
