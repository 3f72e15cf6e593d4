/*
 * Looks for a generation status in an asset's metadata by checking a fixed list of status keys in
 * order. The first non-blank value wins, so earlier keys take precedence when several are set.
 */
using Rentator.Core.Studio;

namespace Rentator.App.Infrastructure;

internal static class MediaAssetGenerationStatusReader
{
    private static readonly string[] StatusKeys =
    [
        "rentator.googleVeo.status",
        "rentator.modelsLab.status",
        "rentator.fishAudio.status",
        "rentator.suno.status",
        "rentator.catalog.status",
    ];

    public static bool TryRead(MediaAsset asset, out string status)
    {
        foreach (var key in StatusKeys)
        {
            if (asset.Metadata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                status = value;
                return true;
            }
        }

        status = "";
        return false;
    }
}
