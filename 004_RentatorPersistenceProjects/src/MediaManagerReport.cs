/*
 * Immutable records carrying import progress and the counts removed when an asset is deleted.
 */
namespace Rentator.Persistence.Projects;

public sealed record MediaImportProgress(
    int Completed,
    int Total,
    string FileName,
    string Stage,
    bool CanCancel = true)
{
    /// <summary>
    /// A zero Total reports 100 so an empty import reads as complete; 3 of 12 gives 25.
    /// </summary>
    public double Percent => Total == 0 ? 100 : Completed * 100.0 / Total;
}

public sealed record MediaDeleteResult(
    string AssetId,
    int RemovedLayers,
    int RemovedClips,
    bool DeletedPhysicalFile);
