/*
 * Immutable records that carry remote generation data: a scene with its prompt, duration, ordered
 * messages and video source options, and a snapshot of a generation job running on a node, with
 * its status, result, error and timestamps.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Rentator.App.Services;

/// <summary>
/// Scene description used for remote generation.
/// </summary>
public sealed record RemoteGenerationScene(
    string Id,
    int Number,
    string Title,
    string Description,
    string VideoPrompt,
    int DurationSeconds,
    IReadOnlyList<RemoteGenerationMessage> Messages,
    string VideoSource = "Same as project",
    string? VideoCatalogId = null,
    string? VideoReferenceImagePath = null,
    string? VideoReferenceVideoPath = null);

/// <summary>
/// An id and text pair; each scene holds these in a read-only list.
/// </summary>
public sealed record RemoteGenerationMessage(
    string Id,
    string Text);

/// <summary>
/// Positional record with init-only properties, so a status change means a new snapshot. Result,
/// error and start or completion times are nullable, but creation and update times are always set.
/// </summary>
public sealed record DesktopGenerationJob(
    Guid Id,
    Guid NodeId,
    string NodeDisplayName,
    DesktopGenerationRequest Request,
    string Status,
    decimal Progress,
    string Stage,
    string StatusMessage,
    bool CancelRequested,
    string? ResultUrl,
    string? ResultFileName,
    long? ResultBytes,
    DesktopGenerationResult? Result,
    string? ErrorCode,
    string? ErrorMessage,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? StartedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    DateTimeOffset UpdatedAtUtc);
