/*
 * Reports whether every clip in every track has transitions no longer than the clip and an out
 * point not before its in point.
 */
namespace Rentator.Rendering.Preview;

public sealed class PreviewExportConsistencyService
{
    public bool HasConsistentTiming(Rentator.Core.Studio.StudioProject project)
    {
        foreach (var track in project.TimelineTracks)
            foreach (var clip in track.Clips)
            {
                // A missing transition makes the lifted comparison false, so that clip passes.
                if (clip.TransitionIn?.Duration > clip.Duration ||
                    clip.TransitionOut?.Duration > clip.Duration)
                    return false;
                if (clip.OutPoint < clip.InPoint) return false;
            }
        return true;
    }
}
