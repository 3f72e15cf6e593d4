/*
 * Holds the inputs for one desktop generation request: target node, text, output size, which media
 * to produce, and optional plan, media and source-job references.
 */
using System;
using System.Collections.Generic;

namespace Rentator.App.Services;

/// <summary>
/// Parameters through ClientRequestId are required; the rest default to null, except
/// SceneVideoSource, which is "AI generation" when omitted. As a record, equality compares values,
/// but the list parameters compare by reference.
/// </summary>
public sealed record DesktopGenerationRequest(
    Guid NodeId,
    string Title,
    string Brief,
    string AspectRatio,
    int Width,
    int Height,
    bool GenerateVideos,
    bool GenerateAudio,
    bool GenerateMusic,
    bool GenerateCoverImage,
    bool ReplaceExistingMedia,
    double SceneGapSeconds,
    double SpeechSpeed,
    string ClientRequestId,
    string? Operation = null,
    RemoteGenerationPlan? Plan = null,
    Guid? SourceMediaJobId = null,
    IReadOnlyList<string>? RegenerateAssetIds = null,
    IReadOnlyList<DesktopGenerationMediaAsset>? Media = null,
    string? FinalVideoMode = null,
    Guid? SourceResultJobId = null,
    string? PublishCopyText = null,
    string? SceneVideoSource = "AI generation",
    string? SceneVideoCatalogId = null,
    string? SceneVideoReferenceImagePath = null,
    string? SceneVideoReferenceVideoPath = null,
    string? CatalogCandidateSceneId = null);
