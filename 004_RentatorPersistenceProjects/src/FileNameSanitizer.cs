/*
 * Makes a name usable as a file name by replacing each character the platform forbids with a
 * hyphen.
 */
using System.IO;
using System.Linq;

namespace Rentator.Persistence.Projects;

public static class FileNameSanitizer
{
    public static string Sanitize(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string clean = new(name.Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray());
        clean = clean.Trim();
        // A name that trims to nothing, such as one made only of spaces, falls back to a fixed
        // default.
        return string.IsNullOrWhiteSpace(clean) ? "RentatorProject" : clean;
    }
}
