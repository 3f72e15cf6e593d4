/*
 * Declares immutable records: a generation project bound to one node, with output settings, a plan
 * and its media, and a claim pairing a job with a lease token and expiry.
 */
using System;
using System.Collections.Generic;

namespace Rentator.App.Services;

/// <summary>
/// MediaJobId may be null, unlike NodeId.
/// </summary>
public sealed record DesktopPortalGenerationProject(
    string Id,
    string Title,
    string Brief,
    Guid NodeId,
    string NodeDisplayName,
    string AspectRatio,
    int Width,
    int Height,
    bool GenerateVideos,
    bool GenerateAudio,
    bool GenerateMusic,
    bool GenerateCoverImage,
    double SceneGapSeconds,
    double SpeechSpeed,
    DateTimeOffset UpdatedAtUtc,
    int JobCount,
    RemoteGenerationPlan Plan,
    Guid? MediaJobId,
    IReadOnlyList<DesktopGenerationMediaAsset> Media);

/// <summary>
/// Record equality compares all three values, so two claims on one job with different tokens are
/// unequal.
/// </summary>
public sealed record DesktopGenerationJobClaim(
    DesktopGenerationJob Job,
    string LeaseToken,
    DateTimeOffset LeaseExpiresAtUtc);
