/*
 * Immutable records that carry the progress and the outcomes of remote generation runs. A progress
 * record reports a stage and a message, and the result records bundle what a run hands back: the
 * plan, media paired with local paths, and per-platform copy text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Rentator.Rendering;
using ModelContextProtocol;

namespace Rentator.App.Services;

public sealed record RemoteGenerationExecutionProgress(
    string Stage,
    decimal Progress,
    string Message);

/// <summary>
/// Carries the rendered output's path, scene count and length, plus the plan and media it was built
/// from.
/// </summary>
public sealed record RemoteGenerationExecutionResult(
    string OutputPath,
    int SceneCount,
    double DurationSeconds,
    string TikTokCopy,
    string FacebookCopy,
    RemoteGenerationPlan Plan,
    IReadOnlyList<RemoteGenerationMediaFile> Media);

public sealed record RemoteTikTokDraftPublishExecutionResult(
    string PublishId,
    string TikTokStatus,
    string FailReason,
    string Message,
    string TikTokCopy);

/// <summary>
/// Pairs a desktop media asset with the local file path that goes with it.
/// </summary>
public sealed record RemoteGenerationMediaFile(
    DesktopGenerationMediaAsset Asset,
    string LocalPath);

/// <summary>
/// A plan and its media, without any rendered output.
/// </summary>
public sealed record RemoteGenerationMediaExecutionResult(
    RemoteGenerationPlan Plan,
    IReadOnlyList<RemoteGenerationMediaFile> Media);
