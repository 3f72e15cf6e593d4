/*
 * Drives TimelineAudioPlaybackService.Synchronize with lists of sources and reads back the calls
 * each FakeVoice recorded. Each test checks which voices are created, sought, played, paused and
 * disposed as the playhead moves. The service opens voices through the factory passed to its
 * constructor, which here either keeps every voice in a list or counts attempts.
 */
using Rentator.App.Services;

namespace Rentator.App.Tests.Services;

/// <summary>Which voices the timeline audio opens, starts, resyncs, pauses and closes; fake voices stand for the device.</summary>
public sealed class TimelineAudioPlaybackServiceTests
{
    private sealed class FakeVoice(string path, double speed) : ITimelineAudioVoice
    {
        public List<string> Calls { get; } = [];
        public string Path { get; } = path;
        public double Speed { get; } = speed;
        public TimeSpan Position { get; set; }
        /// <summary>
        /// Seek also moves Position, so later drift checks start from the sought time.
        /// </summary>
        public void Seek(TimeSpan position) { Calls.Add($"seek {position.TotalSeconds}"); Position = position; }
        public void SetVolume(double volume) { }
        public void Play() => Calls.Add("play");
        public void Pause() => Calls.Add("pause");
        public void Dispose() => Calls.Add("dispose");
    }

    /// <summary>
    /// Every source shares the id "clip", so successive calls describe the same clip.
    /// </summary>
    private static TimelineAudioPlaybackSource Source(double seconds, bool playing = true, double speed = 1, string path = "a.mp3") =>
        new("clip", path, TimeSpan.FromSeconds(seconds), 1, speed, playing);

    [Fact]
    public void VoicesFollowThePlayhead()
    {
        var voices = new List<FakeVoice>();
        using var service = new TimelineAudioPlaybackService((path, speed) => { voices.Add(new FakeVoice(path, speed)); return voices[^1]; });

        // The second source has an empty path and opens no voice; the first is sought to 1 s and
        // started.
        service.Synchronize([Source(1), new TimelineAudioPlaybackSource("silent", "", TimeSpan.Zero, 1, 1, true)]);
        var voice = Assert.Single(voices);
        Assert.Equal(["seek 1", "play"], voice.Calls);

        // Position 1.2 s against a playhead at 1.1 s is 0.1 s of drift, which is within tolerance,
        // so no call is added.
        voice.Position = TimeSpan.FromSeconds(1.2);
        service.Synchronize([Source(1.1)]);
        Assert.Equal(2, voice.Calls.Count);
        // Past the drift tolerance the voice is put back on the playhead.
        service.Synchronize([Source(2)]);
        // Stopping playback pauses the voice without another seek.
        service.Synchronize([Source(2, playing: false)]);
        Assert.Equal(["seek 1", "play", "seek 2", "pause"], voice.Calls);

        // A new speed disposes the old voice and opens another at speed 2; an empty list then
        // disposes that one too.
        service.Synchronize([Source(2, speed: 2)]);
        Assert.Equal("dispose", voice.Calls[^1]);
        Assert.Equal(2, voices[^1].Speed);
        service.Synchronize([]);
        Assert.Equal("dispose", voices[^1].Calls[^1]);
    }

    [Fact]
    public void AFileThatWillNotOpenIsReportedOnce()
    {
        var opened = 0;
        // Opening throws on every attempt. The error is reported once, and the next Synchronize of
        // the same path neither retries (opened stays 1) nor repeats the message, so LastError is
        // null.
        var service = new TimelineAudioPlaybackService((_, _) => { opened++; throw new IOException("bad header"); });

        service.Synchronize([Source(0, path: "song.m4a")]);
        Assert.Equal("Could not play song.m4a: bad header", service.LastError);
        service.Synchronize([Source(0.1, path: "song.m4a")]);
        Assert.Equal((1, null), (opened, service.LastError));
    }
}
