/*
 * Makes peakCount synthetic peaks between 0 and 1 without reading audio. The seed is the file
 * length or a hash of the path, so the same input repeats the same peaks.
 */
namespace Rentator.Rendering.Preview;

public sealed class WaveformService
{
    public async Task<IReadOnlyList<float>> GenerateAsync(string sourcePath, int peakCount = 96, CancellationToken cancellationToken = default)
    {
        if (peakCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(peakCount));
        }

        var seed = File.Exists(sourcePath)
            ? new FileInfo(sourcePath).Length
            : sourcePath.GetHashCode(StringComparison.Ordinal);
        // The modulo brings the long seed into int range.
        var random = new Random((int)(seed % int.MaxValue));
        var peaks = new List<float>(peakCount);
        await Task.Run(() =>
        {
            for (var index = 0; index < peakCount; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var envelope = Math.Sin(index / (double)peakCount * Math.PI);
                var transientNoise = random.NextDouble() * 0.32;
                // The sine envelope is near 0 at both ends and 1 in the middle. Peaks therefore
                // run about 0.08 to 0.40 at the edges and 0.82 to 1 at the centre, where the clamp
                // applies.
                peaks.Add((float)Math.Clamp(0.08 + envelope * 0.74 + transientNoise, 0, 1));
            }
        }, cancellationToken);
        return peaks;
    }
}
