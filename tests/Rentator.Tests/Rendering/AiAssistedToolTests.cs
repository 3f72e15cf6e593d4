/*
 * Tests the AI assist service against a starter project from ProjectFactory. Each test creates
 * preview requests, then accepts, rejects or lets them fail. It then asserts on the request's
 * fields, on the project's scenes, assets and timeline tracks, and on the monthly spend kept in
 * the project's AI assist settings. Every test builds its own project, so spend and request lists
 * start at the factory's state each time.
 */
using Rentator.Core.Studio;
using Rentator.Rendering.Preview;

namespace Rentator.Tests.Rendering;

public sealed class AiAssistedToolTests
{
    /// <summary>
    /// xUnit creates a new instance of this class for each test, so this service instance is not
    /// carried between tests.
    /// </summary>
    private readonly AiAssistedToolService _service = new();

    [Fact]
    public void ExternalPreviewNeedsConfirmationAndChargesOnAccept()
    {
        var project = ProjectFactory.CreateStarterProject();

        var request = _service.CreatePreviewRequest(project, AiToolKind.SceneBuilder, "Product launch teaser");

        // One tuple comparison checks four fields at once: a scene builder preview asks for
        // confirmation and estimates 0.9 credits.
        Assert.Equal((true, 0.9m, "external-ai-provider", "Preview"), (request.RequiresConfirmation, request.EstimatedCredits, request.ProviderId, request.Status));
        Assert.Equal(2, request.AssetProposals.Count);
        // Creating a preview already records that same request object on the project.
        Assert.Same(request, Assert.Single(project.AiAssistRequests));
        // UserConfirmedSpend was never set, so the accept is refused and the spend stays at zero.
        Assert.Throws<InvalidOperationException>(() => _service.AcceptSceneBuilder(project, request));
        Assert.Equal(0m, project.Settings.AiAssist.CurrentMonthSpend);
    }

    [Fact]
    public void AcceptedSceneBuilderInsertsAnEditableSceneAndTrack()
    {
        var project = ProjectFactory.CreateStarterProject();
        var request = _service.CreatePreviewRequest(project, AiToolKind.SceneBuilder, "Product launch teaser");
        // Setting the confirmation flag is the only difference from the first test, and it lets
        // the accept go through.
        request.UserConfirmedSpend = true;

        var scene = _service.AcceptSceneBuilder(project, request);

        Assert.Equal("AI scene - Product launch teaser", scene.Name);
        Assert.Equal([EffectKind.Blur, EffectKind.ColorAdjust], scene.Layers[0].Effects.Select(effect => effect.Kind));
        Assert.Equal(TransitionKind.Typewriter, scene.Layers[0].EntranceTransition!.Kind);
        Assert.Equal(TransitionKind.Fade, scene.Layers[1].EntranceTransition!.Kind);
        // The accept appends a track whose clips follow the new scene's layers in order.
        Assert.Equal(scene.Layers.Select(layer => layer.Id), project.TimelineTracks[^1].Clips.Select(clip => clip.LayerId));
        Assert.Equal((scene.Id, true, 0.9m), (request.ResultSceneId, request.Accepted, project.Settings.AiAssist.CurrentMonthSpend));
        // A second accept inserts again without charging again.
        _service.AcceptSceneBuilder(project, request);
        Assert.Equal(0.9m, project.Settings.AiAssist.CurrentMonthSpend);
    }

    [Fact]
    public void BackgroundRemovalAndCleanupAddNonDestructiveCopies()
    {
        var project = ProjectFactory.CreateStarterProject();
        var logo = project.MediaAssets.First(asset => asset.Kind == AssetKind.Vector);
        var removal = _service.CreatePreviewRequest(project, AiToolKind.BackgroundRemoval, "", logo.Id);
        var cleanup = _service.CreatePreviewRequest(project, AiToolKind.ImageCleanup, "Sharpen edges");
        cleanup.UserConfirmedSpend = true;

        var removed = _service.AcceptBackgroundRemoval(project, removal);
        var cleaned = _service.AcceptImageCleanup(project, cleanup);

        // Each copy points back to its source through metadata, leaving the logo asset itself in
        // place.
        Assert.Equal((true, logo.Id), (removed.HasTransparency, removed.Metadata["nonDestructiveSourceAssetId"]));
        Assert.Equal((AssetKind.Vector, logo.Id, "Sharpen edges"), (cleaned.Kind, cleaned.Metadata["nonDestructiveSourceAssetId"], cleaned.Metadata["cleanupPreview"]));
        Assert.Contains(project.Scenes[0].Layers, layer => layer.AssetId == cleaned.Id);
        Assert.Contains(project.TimelineTracks.First(track => track.Kind == TrackKind.Visual).Clips, clip => clip.AssetId == removed.Id);
        // 0.6 is the combined spend of both accepts together.
        Assert.Equal(0.6m, project.Settings.AiAssist.CurrentMonthSpend);
    }

    [Fact]
    public void AcceptWithoutASourceChargesNothing()
    {
        var project = ProjectFactory.CreateStarterProject();
        // Removing every image, gif and vector asset leaves cleanup with no source to copy.
        project.MediaAssets.RemoveAll(asset => asset.Kind is AssetKind.Image or AssetKind.Gif or AssetKind.Vector);
        var cleanup = _service.CreatePreviewRequest(project, AiToolKind.ImageCleanup, "Sharpen edges");
        cleanup.UserConfirmedSpend = true;

        Assert.Throws<InvalidOperationException>(() => _service.AcceptImageCleanup(project, cleanup));
        // A second failing accept must not charge either, so the spend is still zero after two
        // attempts.
        Assert.Throws<InvalidOperationException>(() => _service.AcceptImageCleanup(project, cleanup));
        Assert.Equal((false, 0m), (cleanup.Accepted, project.Settings.AiAssist.CurrentMonthSpend));
    }

    [Fact]
    public void SuggestionsAreInsertedAndRejectKeepsTheRequest()
    {
        var project = ProjectFactory.CreateStarterProject();
        var request = _service.CreatePreviewRequest(project, AiToolKind.AssetSuggestions, "Beach");
        var other = _service.CreatePreviewRequest(project, AiToolKind.AssetSuggestions, "Forest");

        var created = _service.AcceptAssetSuggestions(project, request);
        _service.Reject(other);

        // Suggestions yield three assets in this kind order. The first one becomes ResultAssetId,
        // and the audio asset is placed on the audio track.
        Assert.Equal([AssetKind.Image, AssetKind.Vector, AssetKind.Audio], created.Select(asset => asset.Kind));
        Assert.Equal(created[0].Id, request.ResultAssetId);
        Assert.Contains(project.TimelineTracks.First(track => track.Kind == TrackKind.Audio).Clips, clip => clip.AssetId == created[2].Id);
        Assert.Equal(("Rejected", false), (other.Status, other.Accepted));
        // Rejecting keeps the request, so both requests remain on the project.
        Assert.Equal(2, project.AiAssistRequests.Count);
    }

    [Fact]
    public void BudgetIsCheckedAtPreviewAndAgainAtAccept()
    {
        var project = ProjectFactory.CreateStarterProject();
        project.Settings.AiAssist.MonthlyBudgetLimit = 1m;
        var request = _service.CreatePreviewRequest(project, AiToolKind.SceneBuilder, "x");
        request.UserConfirmedSpend = true;
        // The preview passed at zero spend. Raising spend to 0.3 afterwards makes the accept cost
        // 0.3 + 0.9 = 1.2, which is over the limit of 1.
        project.Settings.AiAssist.CurrentMonthSpend = 0.3m;

        Assert.Contains("budget", Assert.Throws<InvalidOperationException>(() => _service.AcceptSceneBuilder(project, request)).Message);
        Assert.Equal((false, 0.3m), (request.Accepted, project.Settings.AiAssist.CurrentMonthSpend));
        // With spend still at 0.3, a fresh 0.9 preview is refused at creation for the same reason.
        Assert.Throws<InvalidOperationException>(() => _service.CreatePreviewRequest(project, AiToolKind.SceneBuilder, "x"));
    }

    [Fact]
    public void DisabledToolsRefusePreviewsButOfferTheManualFallback()
    {
        var project = ProjectFactory.CreateStarterProject();
        project.Settings.AiAssist.IsEnabled = false;

        Assert.Throws<InvalidOperationException>(() => _service.CreatePreviewRequest(project, AiToolKind.BackgroundRemoval, "x"));
        // While the tools are disabled, the fallback request is still created, with no provider
        // cost.
        var fallback = _service.CreateDisabledFallbackRequest(project, AiToolKind.Captioning, "x");

        Assert.Equal(("disabled", 0m, "Disabled fallback"), (fallback.ProviderId, fallback.EstimatedCredits, fallback.Status));
        // The first preview note is the catalog's default fallback text for captioning.
        Assert.Equal(AiAssistCatalog.Defaults().First(tool => tool.Kind == AiToolKind.Captioning).DisabledModeFallback, fallback.PreviewNotes[0]);
    }
}
