/*
 * Checks that VoiceoverWorkflowService charges only the external provider, and that it adds
 * segments only after confirmation and within budget, recording the spend. Regenerating a take
 * needs confirmation again and keeps its duration. Also checks that LipsyncEngineService turns
 * waveform peaks into timed mouth-shape cues, replaces a character's assignment on a repeat sync,
 * and accepts manual overrides.
 */
using Rentator.Core.Studio;
using Rentator.Rendering.Preview;

namespace Rentator.Tests.Rendering;

public sealed class VoiceoverLipsyncTests
{
    /// <summary>
    /// 2,400 characters, which the external estimate prices at 1.8 credits, or 0.75 per thousand.
    /// </summary>
    private static readonly string Script = new('a', 2400);

    [Fact]
    public void EstimateChargesExternalCharactersOnly()
    {
        var project = ProjectFactory.CreateBlankProject();
        var service = new VoiceoverWorkflowService();

        // The padding spaces are not counted: the count is expected to be 2,400, the length of the
        // script alone.
        var external = service.Estimate(project, "external-tts", "  " + Script + "  ");
        // The manual recorder costs nothing and needs no confirmation.
        var manual = service.Estimate(project, "manual-recorder", Script);

        Assert.Equal((2400, 1.8m, true, true), (external.CharacterCount, external.EstimatedCredits, external.RequiresConfirmation, external.IsWithinBudget));
        Assert.Equal((0m, false), (manual.EstimatedCredits, manual.RequiresConfirmation));
    }

    [Fact]
    public void ManualAndConfirmedExternalSegmentsAreAdded()
    {
        var project = ProjectFactory.CreateBlankProject();
        var service = new VoiceoverWorkflowService();

        var manual = service.CreateManualSegment(project, "Hello", "asset-1", TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));
        // A confirmed external segment adds its 1.8 credits to the month's spend, as asserted
        // below.
        var external = service.PrepareExternalSegment(project, "external-tts", Script, "Presenter warm", "en-US", "Neutral", userConfirmedSpend: true);

        Assert.Equal(("manual-recorder", "Ready", "asset-1"), (manual.ProviderId, manual.Status, manual.AudioAssetId));
        Assert.Equal(("Ready for external provider", true, 1.8m), (external.Status, external.UserConfirmedExternalSpend, external.EstimatedCredits));
        Assert.Equal(1.8m, project.Settings.VoiceoverProviders.CurrentMonthSpend);
        // Segments are kept in the order they were created.
        Assert.Equal([manual, external], project.VoiceoverSegments);
    }

    /// <summary>
    /// The first row is unconfirmed with room in the budget and fails on confirmation. The second
    /// is confirmed, but its 1.8 credits exceed a budget of 1, so it fails on budget. In both cases
    /// nothing is added and the spend stays at 0.
    /// </summary>
    [Theory]
    [InlineData(false, 12, "confirmation")]
    [InlineData(true, 1, "budget")]
    public void ExternalSegmentIsRefusedUnconfirmedOrOverBudget(bool confirmed, int budget, string reason)
    {
        var project = ProjectFactory.CreateBlankProject();
        project.Settings.VoiceoverProviders.MonthlyBudgetLimit = budget;

        var error = Assert.Throws<InvalidOperationException>(() =>
            new VoiceoverWorkflowService().PrepareExternalSegment(project, "external-tts", Script, "Narrator neutral", "en-US", "Neutral", confirmed));

        Assert.Contains(reason, error.Message);
        Assert.Empty(project.VoiceoverSegments);
        Assert.Equal(0m, project.Settings.VoiceoverProviders.CurrentMonthSpend);
    }

    [Fact]
    public void RegeneratingAnExternalTakeNeedsConfirmationAgain()
    {
        var project = ProjectFactory.CreateBlankProject();
        var service = new VoiceoverWorkflowService();
        var source = service.PrepareExternalSegment(project, "external-tts", "First take", "Narrator neutral", "en-US", "Neutral", true);
        source.Duration = TimeSpan.FromSeconds(3);

        // Confirmation from the first take does not carry over to the regenerated one.
        Assert.Throws<InvalidOperationException>(() => service.RegenerateSegment(project, source, "Second take", false));
        var again = service.RegenerateSegment(project, source, "Second take", true);

        Assert.Equal(("Regeneration queued", TimeSpan.FromSeconds(3)), (again.Status, again.Duration));
    }

    [Fact]
    public void LipsyncCuesFollowPeaksAndManualCorrections()
    {
        var project = ProjectFactory.CreateBlankProject();
        // Only AA is set here, yet the check below looks up every cue's phoneme in this map, so
        // the map must already hold the other phonemes the cues use.
        var character = new CharacterAvatar { Lipsync = { Enabled = true, PhonemeMap = { ["AA"] = "Open" } } };
        project.Characters.Add(character);
        // Ten peaks give ten cues, and the quiet 0.05 peak gives the REST phoneme.
        var audio = new AudioClipState { WaveformPeaks = [0.5f, 0.05f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f] };
        var service = new LipsyncEngineService();

        service.SyncCharacterToAudio(project, character.Id, audio);
        // The second sync replaces the first assignment rather than adding another, leaving a
        // single entry.
        var assignment = service.SyncCharacterToAudio(project, character.Id, audio);

        Assert.Same(assignment, Assert.Single(project.LipsyncAssignments));
        Assert.Equal(10, assignment.Cues.Count);
        Assert.Equal(["AA", "REST", "OW"], assignment.Cues.Take(3).Select(cue => cue.Phoneme));
        Assert.Equal("Open", assignment.Cues[0].MouthShape);
        Assert.All(assignment.Cues, cue => Assert.Equal(character.Lipsync.PhonemeMap[cue.Phoneme], cue.MouthShape));
        // Cues are 125 ms apart, one per peak.
        Assert.Equal(TimeSpan.FromMilliseconds(125), assignment.Cues[1].At);
        Assert.True(service.PreviewExportTimingMatches(assignment));

        // At 125 ms spacing, 260 ms falls in the third cue, which runs from 250 to 375 ms, so that
        // cue is the one overridden.
        service.ApplyManualCorrection(assignment, TimeSpan.FromMilliseconds(260), "Smile");
        Assert.Equal(("Smile", true), (assignment.Cues[2].MouthShape, assignment.Cues[2].IsManualOverride));
    }
}
