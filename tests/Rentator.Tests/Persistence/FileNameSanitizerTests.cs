/*
 * A slash becomes a hyphen and outer spaces are trimmed. A lone control character becomes a
 * hyphen, and an all-blank name falls back to RentatorProject.
 */
using Rentator.Persistence.Projects;

namespace Rentator.Tests.Persistence;

public sealed class FileNameSanitizerTests
{
    [Theory]
    [InlineData("Launch/Video", "Launch-Video")]
    [InlineData("  Spaced name  ", "Spaced name")]
    [InlineData(" \0 ", "-")]
    [InlineData("   ", "RentatorProject")]
    public void Sanitize_ReplacesForbiddenCharactersAndFallsBackWhenBlank(string name, string expected)
        => Assert.Equal(expected, FileNameSanitizer.Sanitize(name));
}
