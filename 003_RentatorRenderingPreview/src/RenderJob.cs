/*
 * An immutable render job record holding its status and diagnostics.
 */
namespace Rentator.Rendering.Preview;

public sealed record RenderJob(string Id, string ProjectId, string Preset, string OutputPath, DateTimeOffset QueuedAt, string Status, IReadOnlyList<string> Diagnostics);
