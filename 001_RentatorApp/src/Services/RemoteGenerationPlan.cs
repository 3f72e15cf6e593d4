/*
 * Immutable records carry a generation plan: prompt and planning text, TikTok and Facebook copy, a
 * cover description and a read-only scene list, compared by value as records are.
 */
using System.Collections.Generic;

namespace Rentator.App.Services;

/// <summary>
/// The four trailing scene-video values default to null, so callers may leave them out.
/// </summary>
public sealed record RemoteGenerationPlan(
    string SchemaVersion,
    string Id,
    string Prompt,
    string GeneralPlan,
    string VideoApproach,
    string InstrumentalMusicPrompt,
    RemoteGenerationSocialCopy SocialCopy,
    RemoteGenerationCover Cover,
    IReadOnlyList<RemoteGenerationScene> Scenes,
    string? SceneVideoSource = null,
    string? SceneVideoCatalogId = null,
    string? SceneVideoReferenceImagePath = null,
    string? SceneVideoReferenceVideoPath = null
);

public sealed record RemoteGenerationSocialCopy(
    string TikTok,
    string Facebook
);

/// <summary>
/// Colors are plain strings with no format checked here.
/// </summary>
public sealed record RemoteGenerationCover(
    string ImagePrompt,
    string Headline,
    string SupportingText,
    string PrimaryTextColor,
    string AccentTextColor,
    string OutlineColor,
    string BackplateColor,
    string SupportingTextColor
);
