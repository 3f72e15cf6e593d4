/*
 * Defines mutable data holders for an AI-assisted video composition: a root document carrying the
 * prompt, plan, scene video source, voice and generation options, plus nested social copy and
 * cover settings. The root owns its nested objects and lists, each created empty at construction,
 * so callers can add to them without null checks. The classes only hold values and contain no
 * logic or required call order.
 */
using System;
using System.Collections.Generic;

namespace Rentator.Core.Studio;

public sealed class AiProjectCompositionDocument
{
    public string SchemaVersion { get; set; } = "1.0";
    /// <summary>
    /// Each document gets a fresh identifier at construction: a GUID formatted as 32 hex digits
    /// with no hyphens or braces.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Prompt { get; set; } = "";
    public string GeneralPlan { get; set; } = "";
    public string VideoApproach { get; set; } = "";
    public string InstrumentalMusicPrompt { get; set; } = "";
    public AiProjectSocialCopyDocument SocialCopy { get; set; } = new();
    public string SceneVideoSource { get; set; } = "AI generation";
    public string? SceneVideoCatalogId { get; set; }
    public string? SceneVideoReferenceImagePath { get; set; }
    public string? SceneVideoReferenceVideoPath { get; set; }
    public string? FinalVideoPath { get; set; }
    public AiProjectCoverDocument Cover { get; set; } = new();
    public string VoiceAssignmentMethod { get; set; } = "In order";
    /// <summary>
    /// These nullable flags, like the nullable numbers below, have three states, so null stays
    /// distinct from an explicit false or zero.
    /// </summary>
    public bool? GenerateMusic { get; set; }
    public bool? GenerateVideos { get; set; }
    public bool? GenerateAudio { get; set; }
    public bool? GenerateCoverImage { get; set; }
    public string? AudioModelId { get; set; }
    public bool? ReplaceGeneratedMedia { get; set; }
    public double? SceneGapSeconds { get; set; }
    public double? SpeechSpeed { get; set; }
    public string? SelectedMusicJobId { get; set; }
    public bool HasStartedMediaGeneration { get; set; }
    public bool HasBeenAddedToProject { get; set; }
    /// <summary>
    /// Both timestamps are taken in UTC when the object is built, so they start at nearly the same
    /// instant; this class does not refresh UpdatedAt itself.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<AiProjectSceneDocument> Scenes { get; set; } = new();
    public List<AiProjectGeneratedMediaReference> Music { get; set; } = new();
    public List<AiProjectVoiceDocument> Voices { get; set; } = new();
}

public sealed class AiProjectSocialCopyDocument
{
    public string TikTok { get; set; } = "";
    public string Facebook { get; set; } = "";
}

public sealed class AiProjectCoverDocument
{
    public string? ReferenceImagePath { get; set; }
    public string ImagePrompt { get; set; } = "";
    public string ReferenceMode { get; set; } = "None";
    public string Headline { get; set; } = "";
    public string SupportingText { get; set; } = "";
    /// <summary>
    /// Colours are stored as six-digit hex strings with a leading hash; nothing here checks the
    /// format.
    /// </summary>
    public string PrimaryTextColor { get; set; } = "#FFFFFF";
    public string AccentTextColor { get; set; } = "#FFD21F";
    public string OutlineColor { get; set; } = "#000000";
    public string BackplateColor { get; set; } = "#0B4A2D";
    public string SupportingTextColor { get; set; } = "#0B321F";
    /// <summary>
    /// The cover image reference is created up front with its label already set.
    /// </summary>
    public AiProjectGeneratedMediaReference Image { get; set; } = new() { Label = "Cover image" };
}
