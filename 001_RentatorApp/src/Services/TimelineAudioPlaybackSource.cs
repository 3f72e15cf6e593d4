namespace Rentator.App.Services;

/// <summary>
/// One timeline audio clip as the playhead stands: the file to play, where in that file the clip
/// is now (<see cref="Position"/>, media time), its volume (1 = as recorded), playback speed
/// (1 = normal) and whether it should be sounding.
/// </summary>
public sealed record TimelineAudioPlaybackSource(
    string ClipId,
    string SourcePath,
    TimeSpan Position,
    double Volume,
    double Speed,
    bool IsPlaying);
