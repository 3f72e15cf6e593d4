/*
 * Builds voiceover segments and lip-sync assignments for a studio project and records each result
 * in the project's own lists. For voiceover, a provider is looked up in the default catalog and
 * priced by the guardrails against the project's provider settings. External providers must then
 * pass a confirmation check and a budget check before their estimated credits are added to the
 * month's spend. For lip-sync, cue timing comes from a voiceover segment's duration or, failing
 * that, from the waveform peak count, and a repeating phoneme pattern is mapped to the character's
 * mouth shapes.
 */
using Rentator.Core.Studio;

namespace Rentator.Rendering.Preview;

public sealed class VoiceoverWorkflowService
{
    public VoiceoverCostEstimate Estimate(StudioProject project, string providerId, string scriptText)
    {
        // First throws if providerId is not in the default catalog; the project settings supply
        // only the budget state passed to the estimate.
        var provider = VoiceoverProviderCatalog.Defaults().First(item => item.Id == providerId);
        return VoiceoverGuardrails.Estimate(project.Settings.VoiceoverProviders, provider, scriptText);
    }

    /// <summary>
    /// Uses fixed manual provider fields and no cost estimate, and takes timing straight from the
    /// caller.
    /// </summary>
    public VoiceoverSegment CreateManualSegment(StudioProject project, string scriptText, string audioAssetId, TimeSpan start, TimeSpan duration)
    {
        var segment = new VoiceoverSegment
        {
            ScriptText = scriptText,
            ProviderId = "manual-recorder",
            VoiceName = "Project microphone",
            Language = "local",
            Accent = "Manual",
            AudioAssetId = audioAssetId,
            TimelineStart = start,
            Duration = duration,
            Status = "Ready",
            Notes = new List<string> { "Manual recorded/imported voiceover; no paid provider was called." },
        };
        project.VoiceoverSegments.Add(segment);
        return segment;
    }

    public VoiceoverSegment PrepareExternalSegment(
        StudioProject project,
        string providerId,
        string scriptText,
        string voiceName,
        string language,
        string accent,
        bool userConfirmedSpend)
    {
        var provider = VoiceoverProviderCatalog.Defaults().First(item => item.Id == providerId);
        var estimate = VoiceoverGuardrails.Estimate(project.Settings.VoiceoverProviders, provider, scriptText);
        // Non-external providers skip both checks and return a draft without changing the monthly
        // spend.
        if (!provider.IsExternal)
        {
            return CreateManualDraft(project, provider, scriptText, voiceName, language, accent, estimate);
        }

        // Confirmation is checked before budget, so an unconfirmed, over-budget request reports
        // the confirmation error.
        if (estimate.RequiresConfirmation && !userConfirmedSpend)
        {
            throw new InvalidOperationException("External voiceover calls require explicit user confirmation before execution.");
        }

        if (!estimate.IsWithinBudget)
        {
            throw new InvalidOperationException("External voiceover estimate exceeds the configured monthly budget.");
        }

        // The draft is added to the project only after both checks pass, so a thrown check leaves
        // the segment list and spend unchanged.
        var segment = CreateManualDraft(project, provider, scriptText, voiceName, language, accent, estimate);
        segment.UsesExternalProvider = true;
        segment.UserConfirmedExternalSpend = true;
        segment.Status = "Ready for external provider";
        segment.Notes.Add("Provider call is gated; this service prepares the request but does not store provider secrets.");
        project.Settings.VoiceoverProviders.CurrentMonthSpend += estimate.EstimatedCredits;
        return segment;
    }

    public VoiceoverSegment RegenerateSegment(StudioProject project, VoiceoverSegment source, string replacementText, bool userConfirmedSpend)
    {
        var providerId = string.IsNullOrWhiteSpace(source.ProviderId) ? "manual-recorder" : source.ProviderId;
        // Forcing confirmation to true for non-external sources means manual regeneration never
        // throws on confirmation. The result is a new segment; the source stays in the project
        // list.
        var regenerated = PrepareExternalSegment(project, providerId, replacementText, source.VoiceName, source.Language, source.Accent, userConfirmedSpend || !source.UsesExternalProvider);
        regenerated.Status = source.UsesExternalProvider ? "Regeneration queued" : "Manual regeneration draft";
        // Timing is copied from the source because CreateManualDraft leaves the timeline fields
        // unset.
        regenerated.TimelineStart = source.TimelineStart;
        regenerated.Duration = source.Duration;
        return regenerated;
    }

    private static VoiceoverSegment CreateManualDraft(
        StudioProject project,
        VoiceoverProviderDefinition provider,
        string scriptText,
        string voiceName,
        string language,
        string accent,
        VoiceoverCostEstimate estimate)
    {
        var segment = new VoiceoverSegment
        {
            ScriptText = scriptText,
            ProviderId = provider.Id,
            VoiceName = voiceName,
            Language = language,
            Accent = accent,
            UsesExternalProvider = provider.IsExternal,
            EstimatedCredits = estimate.EstimatedCredits,
            UserConfirmedExternalSpend = !provider.IsExternal,
            Status = "Draft",
            Notes = new List<string> { estimate.Message },
        };
        project.VoiceoverSegments.Add(segment);
        return segment;
    }
}

public sealed class LipsyncEngineService
{
    /// <summary>
    /// Cycled by cue index, so the ninth cue repeats the first entry.
    /// </summary>
    private static readonly string[] PhonemePattern = { "AA", "EH", "OW", "M", "F", "L", "UW", "REST" };

    public LipsyncAssignment SyncCharacterToAudio(StudioProject project, string characterId, AudioClipState audioClip, string? voiceoverSegmentId = null)
    {
        var character = project.Characters.First(item => item.Id == characterId);
        // With no segment matching the id, 20 peaks give max(1, 20 / 8.0) = 2.5 seconds.
        var duration = project.VoiceoverSegments.FirstOrDefault(item => item.Id == voiceoverSegmentId)?.Duration
            ?? TimeSpan.FromSeconds(Math.Max(1, audioClip.WaveformPeaks.Count / 8.0));
        var cues = GenerateLocalCues(character.Lipsync, audioClip.WaveformPeaks, duration);
        var assignment = new LipsyncAssignment
        {
            CharacterId = characterId,
            AudioClipId = audioClip.Id,
            VoiceoverSegmentId = voiceoverSegmentId,
            Cues = cues.ToList(),
            LocksPreviewExportTiming = true,
        };

        // Drops any earlier assignment for the same character and clip, so repeated syncing keeps
        // exactly one.
        project.LipsyncAssignments.RemoveAll(item => item.CharacterId == characterId && item.AudioClipId == audioClip.Id);
        project.LipsyncAssignments.Add(assignment);
        return assignment;
    }

    public IReadOnlyList<LipsyncCue> GenerateLocalCues(LipsyncMetadata metadata, IReadOnlyList<float> waveformPeaks, TimeSpan duration)
    {
        // Empty peaks give 8 cues, 2 peaks are raised to 4, and 100 peaks are capped at 48.
        var count = Math.Clamp(waveformPeaks.Count == 0 ? 8 : waveformPeaks.Count, 4, 48);
        // Stride is at least 80 ms; 2.5 s over 20 cues gives 125 ms. Each cue lasts at most 160
        // ms, so strides above 160 ms leave gaps between cues.
        var stride = Math.Max(80.0, duration.TotalMilliseconds / count);
        var cues = new List<LipsyncCue>(count);
        for (var index = 0; index < count; index++)
        {
            // Indexes past the last peak reuse it. Empty peaks use 0.2, which is above the 0.12
            // rest threshold, so the pattern is still followed.
            var peak = waveformPeaks.Count == 0 ? 0.2f : waveformPeaks[Math.Min(index, waveformPeaks.Count - 1)];
            var phoneme = peak < 0.12 ? "REST" : PhonemePattern[index % PhonemePattern.Length];
            // Phonemes missing from the character's map fall back to the "Rest" shape.
            var shape = metadata.PhonemeMap.TryGetValue(phoneme, out var mapped) ? mapped : "Rest";
            cues.Add(new LipsyncCue
            {
                At = TimeSpan.FromMilliseconds(index * stride),
                Duration = TimeSpan.FromMilliseconds(Math.Min(160, stride)),
                Phoneme = phoneme,
                MouthShape = shape,
            });
        }

        return cues;
    }

    public void ApplyManualCorrection(LipsyncAssignment assignment, TimeSpan at, string mouthShape)
    {
        // Picks the cue closest in time, with ties going to the earlier cue in list order. A new
        // cue is added only when the list is empty.
        var cue = assignment.Cues.OrderBy(item => Math.Abs((item.At - at).TotalMilliseconds)).FirstOrDefault();
        if (cue is null)
        {
            assignment.Cues.Add(new LipsyncCue { At = at, MouthShape = mouthShape, IsManualOverride = true });
            return;
        }

        cue.MouthShape = mouthShape;
        cue.IsManualOverride = true;
    }

    public bool PreviewExportTimingMatches(LipsyncAssignment assignment)
    {
        // An empty cue list passes All, so the result then depends only on the lock flag.
        return assignment.LocksPreviewExportTiming && assignment.Cues.All(item => item.Duration > TimeSpan.Zero);
    }
}
