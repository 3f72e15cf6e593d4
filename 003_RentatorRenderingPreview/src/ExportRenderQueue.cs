/*
 * Keeps an in-memory list of export render jobs. Enqueue creates a job with status "Queued" and
 * also appends a matching entry to the project's export history. Complete later replaces the
 * stored job, matched by Id, with a copy marked "Completed" that carries the given diagnostics.
 */
using Rentator.Core.Studio;

namespace Rentator.Rendering.Preview;

public sealed class ExportRenderQueue
{
    private readonly List<RenderJob> _jobs = new();

    public IReadOnlyList<RenderJob> Jobs => _jobs;

    public RenderJob Enqueue(StudioProject project, string preset, string outputPath)
    {
        // The Guid "N" format gives 32 hex digits with no hyphens; the same id is reused for the
        // history entry below.
        var job = new RenderJob(Guid.NewGuid().ToString("N"), project.ProjectId, preset, outputPath, DateTimeOffset.UtcNow, "Queued", Array.Empty<string>());
        _jobs.Add(job);

        // Also add to project.ExportHistory
        project.ExportHistory.Add(new ExportHistoryEntry
        {
            Id = job.Id,
            Preset = preset,
            OutputPath = outputPath,
            Status = job.Status,
            Diagnostics = ["Queued by desktop render queue"]
        });

        return job;
    }

    public RenderJob Complete(RenderJob job, IEnumerable<string> diagnostics)
    {
        var completed = job with { Status = "Completed", Diagnostics = diagnostics.ToList() };
        // Jobs are records, so the list slot is overwritten rather than mutated; an unknown Id
        // leaves the list unchanged but still returns the completed copy, and the history entry
        // keeps its "Queued" status either way.
        int index = _jobs.FindIndex(candidate => candidate.Id == job.Id);
        if (index >= 0)
        {
            _jobs[index] = completed;
        }

        return completed;
    }
}
