namespace Rentator.Core.Studio;

/// <summary>
/// A saved copy of the project file under the project's Snapshots folder. The integrity check
/// rewrites IsRestorable and ConflictNotes.
/// </summary>
public sealed class ProjectSnapshot
{
    public string Reason { get; set; } = "";
    public string? ProjectFilePath { get; set; }
    public string ProjectRelativePath { get; set; } = "";
    public string ConflictNotes { get; set; } = "";
    public bool IsRestorable { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class ProjectIntegrityReport
{
    public List<ProjectIntegrityFinding> Findings { get; set; } = [];

    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasErrors => Findings.Any(finding => finding.Severity == "Error");

    [System.Text.Json.Serialization.JsonIgnore]
    public int MissingAssetCount => Findings.Count(finding => finding.Code == "MissingAsset");
}

public sealed class ProjectIntegrityFinding
{
    public string Severity { get; set; } = "";
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
    public string? AssetId { get; set; }
    public string? RelativePath { get; set; }
    public string ResolutionHint { get; set; } = "";
}

/// <summary>
/// Written into an archive as rentator-archive-manifest.json.
/// </summary>
public sealed class ProjectArchiveManifest
{
    public string ProjectId { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public string SourceProjectFile { get; set; } = "";
    public List<ProjectIntegrityFinding> IntegrityFindings { get; set; } = [];
    public List<ProjectArchiveEntry> Entries { get; set; } = [];
}

/// <summary>
/// Kind is the entry's top folder, or "Project" for files at the root.
/// </summary>
public sealed class ProjectArchiveEntry
{
    public string RelativePath { get; set; } = "";
    public long Bytes { get; set; }
    public string Kind { get; set; } = "";
}
