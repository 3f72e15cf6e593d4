/*
 * Writes a silent mono 16-bit 44.1 kHz PCM WAV of the given length, named from the clip name plus
 * a UTC timestamp, and returns its path.
 */
namespace Rentator.Rendering.Preview;

public sealed class RecorderService
{
    public async Task<string> SaveSilentRecordingAsync(string destinationFolder, string clipName, TimeSpan duration, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(destinationFolder);
        // Invalid filename characters are split out and the pieces joined with hyphens.
        var safeName = string.Join("-", clipName.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        var path = Path.Combine(destinationFolder, $"{safeName}-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}.wav");
        const int sampleRate = 44100;
        const short channels = 1;
        const short bitsPerSample = 16;
        // There is at least one sample, so a zero duration still gives 2 data bytes. 1.5 s gives
        // 66150 samples and 132300 bytes.
        var sampleCount = Math.Max(1, (int)(duration.TotalSeconds * sampleRate));
        var dataBytes = sampleCount * channels * sizeof(short);
        await using var stream = File.Create(path);
        await using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8.ToArray());
        // The RIFF size counts everything after this field: the remaining 36 header bytes plus the
        // data.
        writer.Write(36 + dataBytes);
        writer.Write("WAVE"u8.ToArray());
        writer.Write("fmt "u8.ToArray());
        writer.Write(16);
        writer.Write((short)1);
        writer.Write(channels);
        writer.Write(sampleRate);
        writer.Write(sampleRate * channels * sizeof(short));
        writer.Write((short)(channels * sizeof(short)));
        writer.Write(bitsPerSample);
        writer.Write("data"u8.ToArray());
        writer.Write(dataBytes);
        // The buffer is never filled, so every sample written is zero, which is silence in 16-bit
        // PCM.
        var buffer = new byte[Math.Min(dataBytes, 8192)];
        var remaining = dataBytes;
        while (remaining > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var write = Math.Min(remaining, buffer.Length);
            await stream.WriteAsync(buffer.AsMemory(0, write), cancellationToken);
            remaining -= write;
        }

        return path;
    }
}
