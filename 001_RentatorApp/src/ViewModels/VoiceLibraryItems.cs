using Rentator.Core.Studio;

namespace Rentator.App.ViewModels;

/// <summary>
/// One global voice in the voice library or the AI project voice picker. The lists are rebuilt
/// from the profiles on every refresh, so the values are read straight from the profile.
/// </summary>
public sealed class VoiceLibraryItemViewModel
{
    public VoiceLibraryItemViewModel(GlobalVoiceProfile profile)
    {
        Profile = profile;
    }

    public GlobalVoiceProfile Profile { get; }
    public string Name => Profile.Name;
    public string VoiceId => Profile.VoiceId;
    public string PreviewAudioPath => Profile.PreviewAudioPath;

    /// <summary>
    /// A recorded path whose file is gone counts as no preview, so playing it generates a new one.
    /// </summary>
    public bool HasPreviewAudio => !string.IsNullOrWhiteSpace(PreviewAudioPath) && File.Exists(PreviewAudioPath);
}

/// <summary>
/// One entry of a scene's voice choice: the value stored in the scene's VoiceId and its label.
/// </summary>
public sealed record AiProjectVoiceChoiceViewModel(string VoiceId, string Name);

/// <summary>
/// Asks the view to play a voice preview file. RequestId is new for each request, so asking to
/// replay the same file is still a change.
/// </summary>
public sealed record VoicePreviewPlaybackRequest(string AudioPath, string VoiceId, Guid RequestId);
