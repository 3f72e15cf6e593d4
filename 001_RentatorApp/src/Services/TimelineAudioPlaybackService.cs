using System.IO;
using System.Runtime.Versioning;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Rentator.App.Services;

/// <summary>
/// One open audio file on an output: reports how far into the file it has played and follows
/// seek, volume, play and pause.
/// </summary>
public interface ITimelineAudioVoice : IDisposable
{
    TimeSpan Position { get; }
    void Seek(TimeSpan position);
    void SetVolume(double volume);
    void Play();
    void Pause();
}

/// <summary>
/// Plays the timeline's audio in step with the playhead. Each <see cref="Synchronize"/> hands over
/// the clips that are under the playhead now; a clip gets a voice of its own (kept while its file
/// and speed stay the same), plays from the clip's position when it starts, pauses when its
/// source stops playing, is put back on the playhead when it has drifted more than
/// <see cref="DriftTolerance"/>, and is closed when it leaves the list. The voices are NAudio
/// outputs, which exist only on Windows; elsewhere opening one fails and says so in
/// <see cref="LastError"/>.
/// </summary>
public sealed class TimelineAudioPlaybackService : IDisposable
{
    public static readonly TimeSpan DriftTolerance = TimeSpan.FromMilliseconds(250);

    private readonly Func<string, double, ITimelineAudioVoice> _openVoice;
    private readonly Dictionary<string, Channel> _channels = new(StringComparer.OrdinalIgnoreCase);

    public TimelineAudioPlaybackService()
        : this(OpenDeviceVoice)
    {
    }

    /// <param name="openVoice">Opens a file for playback at a speed.</param>
    public TimelineAudioPlaybackService(Func<string, double, ITimelineAudioVoice> openVoice)
    {
        _openVoice = openVoice;
    }

    /// <summary>The problem met by the last <see cref="Synchronize"/>, or null when there was none.</summary>
    public string? LastError { get; private set; }

    public void Synchronize(IEnumerable<TimelineAudioPlaybackSource> sources)
    {
        LastError = null;
        // Sources without a file play nothing; with a repeated clip id the first one counts.
        var wanted = new Dictionary<string, TimelineAudioPlaybackSource>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            if (!string.IsNullOrWhiteSpace(source.ClipId) && !string.IsNullOrWhiteSpace(source.SourcePath))
                wanted.TryAdd(source.ClipId, source);
        }

        foreach (var (clipId, channel) in _channels.ToList())
        {
            if (wanted.TryGetValue(clipId, out var source)
                && string.Equals(channel.SourcePath, source.SourcePath, StringComparison.OrdinalIgnoreCase)
                && Math.Abs(channel.Speed - NormalizeSpeed(source.Speed)) < 0.0001)
            {
                continue;
            }

            // The clip left the playhead, or its file or speed changed: its voice is reopened.
            channel.Voice?.Dispose();
            _channels.Remove(clipId);
        }

        foreach (var source in wanted.Values)
        {
            if (!_channels.TryGetValue(source.ClipId, out var channel))
            {
                channel = new Channel(source.SourcePath, NormalizeSpeed(source.Speed));
                _channels[source.ClipId] = channel;
                try
                {
                    channel.Voice = _openVoice(source.SourcePath, channel.Speed);
                }
                catch (Exception ex)
                {
                    // The failed clip keeps an empty channel, so it is not reopened on every frame
                    // until its file or speed changes.
                    LastError = $"Could not play {System.IO.Path.GetFileName(source.SourcePath)}: {ex.Message}";
                    continue;
                }
            }

            try
            {
                Apply(channel, source);
            }
            catch (Exception ex)
            {
                LastError = $"Audio playback of {System.IO.Path.GetFileName(source.SourcePath)} failed: {ex.Message}";
            }
        }
    }

    public void Dispose()
    {
        foreach (var channel in _channels.Values)
            channel.Voice?.Dispose();
        _channels.Clear();
    }

    private static void Apply(Channel channel, TimelineAudioPlaybackSource source)
    {
        if (channel.Voice is not { } voice)
            return;

        voice.SetVolume(Math.Max(0, source.Volume));
        if (!source.IsPlaying)
        {
            if (channel.IsPlaying)
            {
                voice.Pause();
                channel.IsPlaying = false;
            }

            return;
        }

        if (!channel.IsPlaying)
        {
            // Starting (or resuming after a pause or scrub) always begins at the playhead.
            voice.Seek(source.Position);
            voice.Play();
            channel.IsPlaying = true;
            return;
        }

        if ((voice.Position - source.Position).Duration() > DriftTolerance)
            voice.Seek(source.Position);
    }

    /// <summary>A speed that is not positive plays at normal speed.</summary>
    private static double NormalizeSpeed(double speed) => speed > 0 && double.IsFinite(speed) ? speed : 1d;

    private static ITimelineAudioVoice OpenDeviceVoice(string path, double speed)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("timeline audio plays only on Windows.");
        return new DeviceVoice(path, speed);
    }

    private sealed class Channel(string sourcePath, double speed)
    {
        public string SourcePath { get; } = sourcePath;
        public double Speed { get; } = speed;
        public ITimelineAudioVoice? Voice { get; set; }
        public bool IsPlaying { get; set; }
    }

    /// <summary>
    /// A file (mp3, wav, m4a, aac…) played on the default wave output. A speed other than 1 plays
    /// the samples as if recorded at speed × their rate and resamples them back, so pitch follows
    /// speed as on tape.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private sealed class DeviceVoice : ITimelineAudioVoice
    {
        private readonly AudioFileReader _reader;
        private readonly WaveOut _output;

        public DeviceVoice(string path, double speed)
        {
            _reader = new AudioFileReader(path);
            try
            {
                ISampleProvider chain = Math.Abs(speed - 1d) < 0.0001
                    ? _reader
                    : new WdlResamplingSampleProvider(new RateScaledSampleProvider(_reader, speed), _reader.WaveFormat.SampleRate);
                // Two 60 ms buffers keep the file position within about 120 ms of what is heard.
                _output = new WaveOut { BufferMilliseconds = 60, NumberOfBuffers = 2 };
                _output.Init(chain);
            }
            catch
            {
                _reader.Dispose();
                throw;
            }
        }

        public TimeSpan Position => _reader.CurrentTime;

        public void Seek(TimeSpan position) =>
            _reader.CurrentTime = position < TimeSpan.Zero ? TimeSpan.Zero : position < _reader.TotalTime ? position : _reader.TotalTime;

        public void SetVolume(double volume) => _reader.Volume = (float)volume;

        /// <summary>Starts, or resumes after <see cref="Pause"/>.</summary>
        public void Play() => _output.Play();

        public void Pause() => _output.Pause();

        public void Dispose()
        {
            _output.Dispose();
            _reader.Dispose();
        }
    }

    /// <summary>Passes samples through unchanged but labels them with a rate scaled by the speed.</summary>
    private sealed class RateScaledSampleProvider(ISampleProvider source, double speed) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(
            Math.Max(1, (int)Math.Round(source.WaveFormat.SampleRate * speed)),
            source.WaveFormat.Channels);

        public int Read(Span<float> buffer) => source.Read(buffer);
    }
}
