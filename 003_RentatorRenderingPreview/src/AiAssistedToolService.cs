/*
 * Builds AI-assist requests for a studio project as previews, charges the project's monthly credit
 * budget when a request is accepted, and inserts the resulting scene or media assets into the
 * project. CreatePreviewRequest or CreateDisabledFallbackRequest creates a request and appends it
 * to the project's request list. The Accept method matching the request's tool kind then calls
 * EnsureAcceptedSpend before adding anything, while Reject only updates the request's status and
 * notes. The shared state is the project's spend counter, scenes, media assets and timeline
 * tracks, all changed in place. The asset-based accept methods place each new asset as a layer on
 * the first scene and as a clip on the first track of the matching kind.
 */
using Rentator.Core.Studio;

namespace Rentator.Rendering.Preview;

public sealed class AiAssistedToolService
{
    /// <summary>
    /// Checks that the feature is enabled and that the budget has room, but charges nothing.
    /// Charging happens later in EnsureAcceptedSpend, when the request is accepted.
    /// </summary>
    public AiAssistRequest CreatePreviewRequest(StudioProject project, AiToolKind toolKind, string prompt, string? sourceAssetId = null)
    {
        if (!project.Settings.AiAssist.IsEnabled)
        {
            throw new InvalidOperationException("AI-assisted tools are disabled for this project.");
        }

        // First throws InvalidOperationException if the catalog has no definition for the
        // requested kind.
        var definition = AiAssistCatalog.Defaults().First(item => item.Kind == toolKind);
        // Only external tools can need confirmation, and only when the project asks for cost
        // acknowledgement. Local tools never set this flag.
        var requiresConfirmation = definition.IsExternal && project.Settings.AiAssist.RequireCostAcknowledgement;
        var remainingBudget = project.Settings.AiAssist.MonthlyBudgetLimit - project.Settings.AiAssist.CurrentMonthSpend;
        // The comparison is strict. With a limit of 50 and a spend of 48, the remaining budget is
        // 2, so a 2-credit tool passes and a 3-credit tool throws.
        if (definition.EstimatedCredits > remainingBudget)
        {
            throw new InvalidOperationException("AI-assisted action exceeds the configured monthly budget.");
        }

        var request = new AiAssistRequest
        {
            Tool = toolKind,
            Prompt = prompt,
            ProviderId = definition.IsExternal ? "external-ai-provider" : "local-offline",
            SourceAssetId = sourceAssetId,
            EstimatedCredits = definition.EstimatedCredits,
            CostEstimateMessage = definition.IsExternal
                ? $"Estimated external cost: {definition.EstimatedCredits:0.####} credits. Remaining budget: {remainingBudget:0.####}. Explicit confirmation is required before insertion."
                : "Local/offline helper; no external provider cost.",
            RequiresConfirmation = requiresConfirmation,
            Status = "Preview",
            PreviewNotes =
            [
                definition.IsExternal ? $"Estimated external cost: {definition.EstimatedCredits:0.####} credits. User confirmation is required." : "Local/offline helper; no external provider call is required.",
                definition.DisabledModeFallback
            ],
            AssetProposals = BuildAssetProposals(project, toolKind, prompt, sourceAssetId).ToList()
        };

        // The request is recorded on the project before anything is charged or inserted.
        project.AiAssistRequests.Add(request);
        return request;
    }

    /// <summary>
    /// Skips both the enabled check and the budget check. EstimatedCredits is 0 and
    /// RequiresConfirmation is false, so accepting this request never charges and never needs
    /// confirmation.
    /// </summary>
    public AiAssistRequest CreateDisabledFallbackRequest(StudioProject project, AiToolKind toolKind, string prompt)
    {
        var definition = AiAssistCatalog.Defaults().First(item => item.Kind == toolKind);
        var request = new AiAssistRequest
        {
            Tool = toolKind,
            Prompt = prompt,
            ProviderId = "disabled",
            EstimatedCredits = 0,
            CostEstimateMessage = "AI-assisted tools are disabled. Use the manual fallback workflow.",
            RequiresConfirmation = false,
            Status = "Disabled fallback",
            PreviewNotes =
            [
                definition.DisabledModeFallback,
                "The editor remains usable through templates, manual canvas tools, imported media, captions, and bundled packages."
            ]
        };

        project.AiAssistRequests.Add(request);
        return request;
    }

    /// <summary>
    /// Builds a 7-second scene with a headline text layer and a shape frame layer. It then adds the
    /// scene and a new visual track that holds one clip per layer.
    /// </summary>
    public Scene AcceptSceneBuilder(StudioProject project, AiAssistRequest request)
    {
        if (request.Tool != AiToolKind.SceneBuilder)
        {
            throw new InvalidOperationException("The request is not a scene-builder request.");
        }

        // The charge runs before anything is built, so a failed confirmation or budget check
        // leaves the project unchanged.
        EnsureAcceptedSpend(project, request);
        // A blank prompt falls back to a fixed label. The text is later cut to 36 characters for
        // the scene name and to 72 for the headline.
        var source = string.IsNullOrWhiteSpace(request.Prompt) ? "AI assisted scene" : request.Prompt.Trim();
        var scene = new Scene
        {
            Name = "AI scene - " + TrimForName(source, 36),
            Duration = TimeSpan.FromSeconds(7),
            Markers =
            [
                new SceneMarker { At = TimeSpan.Zero, Label = "AI preview accepted" },
                new SceneMarker { At = TimeSpan.FromSeconds(3), Label = "Review motion and captions" }
            ],
            Layers =
            [
                new Layer
                {
                    Name = "AI scene headline",
                    Kind = LayerKind.Text,
                    Text = TrimForName(source, 72),
                    X = 330,
                    Y = 180,
                    Width = 900,
                    Height = 150,
                    Icon = "AI",
                    Effects =
                    [
                        EffectPresetCatalog.Defaults().First(item => item.Kind == EffectKind.Blur),
                        EffectPresetCatalog.Defaults().First(item => item.Kind == EffectKind.ColorAdjust)
                    ],
                    EntranceTransition = TransitionPresetCatalog.Defaults().First(item => item.Kind == TransitionKind.Typewriter),
                    Metadata = { ["generatedBy"] = "AI scene builder", ["prompt"] = source }
                },
                new Layer
                {
                    Name = "AI composition frame",
                    Kind = LayerKind.Shape,
                    X = 280,
                    Y = 380,
                    Width = 760,
                    Height = 360,
                    Icon = "S",
                    Effects = [EffectPresetCatalog.Defaults().First(item => item.Kind == EffectKind.Shadow)],
                    EntranceTransition = TransitionPresetCatalog.Defaults().First(item => item.Kind == TransitionKind.Fade),
                    Metadata = { ["generatedBy"] = "AI scene builder", ["role"] = "editable visual placeholder" }
                }
            ]
        };

        // The clips below refer to the layers by index 0 and 1, so the layer order above matters.
        // The second clip starts 300 ms later and is shortened by the same amount, so both clips
        // end at 7 seconds.
        project.Scenes.Add(scene);
        project.TimelineTracks.Add(new TimelineTrack
        {
            Name = scene.Name,
            Kind = TrackKind.Visual,
            Clips =
            [
                new TimelineClip { Name = "AI headline", LayerId = scene.Layers[0].Id, Start = TimeSpan.Zero, Duration = scene.Duration, Effects = scene.Layers[0].Effects.ToList(), TransitionIn = scene.Layers[0].EntranceTransition },
                new TimelineClip { Name = "AI composition", LayerId = scene.Layers[1].Id, Start = TimeSpan.FromMilliseconds(300), Duration = scene.Duration - TimeSpan.FromMilliseconds(300), Effects = scene.Layers[1].Effects.ToList(), TransitionIn = scene.Layers[1].EntranceTransition }
            ]
        });
        // Marking the request accepted makes a later call skip the charge in EnsureAcceptedSpend.
        // A repeated accept would still build and insert another scene.
        request.ResultSceneId = scene.Id;
        request.Accepted = true;
        request.Status = "Accepted";
        request.PreviewNotes.Add("Accepted scene builder preview and inserted an editable scene with timeline clips.");
        return scene;
    }

    /// <summary>
    /// Produces a copy of the source asset with HasTransparency forced to true. The copy keeps the
    /// source's paths and size, so the original asset is left as it is.
    /// </summary>
    public MediaAsset AcceptBackgroundRemoval(StudioProject project, AiAssistRequest request)
    {
        if (request.Tool != AiToolKind.BackgroundRemoval)
        {
            throw new InvalidOperationException("The request is not a background-removal request.");
        }

        // Background removal has no fallback source. The source is found before the budget is
        // charged, so a request without a matching SourceAssetId throws without charging.
        var source = project.MediaAssets.FirstOrDefault(item => item.Id == request.SourceAssetId) ?? throw new InvalidOperationException("Source asset was not found.");
        EnsureAcceptedSpend(project, request);
        var result = new MediaAsset
        {
            Name = source.Name + " - background removed",
            Kind = source.Kind,
            SourcePath = source.SourcePath,
            ProjectRelativePath = source.ProjectRelativePath,
            ThumbnailPath = source.ThumbnailPath,
            Folder = "AI results",
            Tags = [.. source.Tags, "background-removed", "generated"],
            HasTransparency = true,
            Width = source.Width,
            Height = source.Height,
            Duration = source.Duration,
            Metadata = source.Metadata.ToDictionary()
        };
        // These keys are written into the copied dictionary, so the source asset's own metadata
        // does not change. acceptedAt uses the round-trip "O" format in UTC.
        result.Metadata["generatedBy"] = "AI background removal";
        result.Metadata["nonDestructiveSourceAssetId"] = source.Id;
        result.Metadata["acceptedAt"] = DateTimeOffset.UtcNow.ToString("O");

        project.MediaAssets.Add(result);
        // The result becomes a media layer on the first scene and a clip on the first visual
        // track, or on the first audio track for audio assets.
        InsertAssetIntoScene(project, result, "AI background removal result", EditorCommandScope.ScenePreview);
        request.ResultAssetId = result.Id;
        request.Accepted = true;
        request.Status = "Accepted";
        request.PreviewNotes.Add("Accepted background-removal preview and inserted the non-destructive asset into media library, canvas, and timeline.");
        return result;
    }

    public MediaAsset AcceptImageCleanup(StudioProject project, AiAssistRequest request)
    {
        if (request.Tool != AiToolKind.ImageCleanup)
        {
            throw new InvalidOperationException("The request is not an image-cleanup request.");
        }

        // If SourceAssetId is null or matches nothing, the method falls back to the first image,
        // GIF or vector asset in the project. It throws only when neither lookup finds an asset.
        // An explicit match is used whatever its kind.
        var source = project.MediaAssets.FirstOrDefault(item => item.Id == request.SourceAssetId)
            ?? project.MediaAssets.FirstOrDefault(item => item.Kind is AssetKind.Image or AssetKind.Gif or AssetKind.Vector)
            ?? throw new InvalidOperationException("Image cleanup needs an image, GIF, or vector asset.");
        // Charged only after a source is found, so a missing source costs nothing.
        EnsureAcceptedSpend(project, request);
        var result = new MediaAsset
        {
            Name = source.Name + " - cleaned",
            Kind = source.Kind,
            SourcePath = source.SourcePath,
            ProjectRelativePath = source.ProjectRelativePath,
            ThumbnailPath = source.ThumbnailPath,
            Folder = "AI results",
            Tags = [.. source.Tags, "image-cleanup", "generated"],
            HasTransparency = source.HasTransparency,
            Width = source.Width,
            Height = source.Height,
            Duration = source.Duration,
            Metadata = source.Metadata.ToDictionary()
        };
        result.Metadata["generatedBy"] = "AI image cleanup";
        result.Metadata["nonDestructiveSourceAssetId"] = source.Id;
        // Stores the prompt as the cleanup description on the new asset.
        result.Metadata["cleanupPreview"] = request.Prompt;

        project.MediaAssets.Add(result);
        InsertAssetIntoScene(project, result, "AI cleaned asset", EditorCommandScope.ScenePreview);
        request.ResultAssetId = result.Id;
        request.Accepted = true;
        request.Status = "Accepted";
        request.PreviewNotes.Add("Accepted cleanup preview and inserted the non-destructive asset into media library, canvas, and timeline.");
        return result;
    }

    /// <summary>
    /// Turns each stored proposal into a new media asset and inserts each one into the first scene
    /// and its matching track.
    /// </summary>
    public IReadOnlyList<MediaAsset> AcceptAssetSuggestions(StudioProject project, AiAssistRequest request)
    {
        if (request.Tool != AiToolKind.AssetSuggestions)
        {
            throw new InvalidOperationException("The request is not an asset-suggestions request.");
        }

        EnsureAcceptedSpend(project, request);
        // A request with no proposals gets them rebuilt from its stored prompt and source id. For
        // this tool kind that gives three proposals: an image, a vector and an audio asset.
        if (request.AssetProposals.Count == 0)
        {
            request.AssetProposals.AddRange(BuildAssetProposals(project, request.Tool, request.Prompt, request.SourceAssetId));
        }

        var created = new List<MediaAsset>();
        foreach (var proposal in request.AssetProposals)
        {
            // These assets have no source path, size or duration. InsertAssetIntoScene therefore
            // falls back to 1.5 seconds for audio and 3 seconds for other kinds.
            var asset = new MediaAsset
            {
                Name = proposal.Name,
                Kind = proposal.Kind,
                Folder = proposal.Folder,
                Tags = ["ai-suggestion", "generated", proposal.Kind.ToString().ToLowerInvariant()],
                ProjectRelativePath = "Generated/" + proposal.Id + ".xzynasset",
                Metadata =
                {
                    ["generatedBy"] = "AI asset suggestions",
                    ["prompt"] = request.Prompt,
                    ["insertMode"] = proposal.InsertMode,
                    ["rationale"] = proposal.PromptRationale
                }
            };
            proposal.Accepted = true;
            project.MediaAssets.Add(asset);
            InsertAssetIntoScene(project, asset, proposal.Name, EditorCommandScope.ScenePreview);
            created.Add(asset);
        }

        // Only the first created asset is recorded. The value is null if no asset was created.
        request.ResultAssetId = created.FirstOrDefault()?.Id;
        request.Accepted = true;
        request.Status = "Accepted";
        request.PreviewNotes.Add($"Accepted {created.Count} generated asset helper suggestions and inserted them into the project.");
        return created;
    }

    /// <summary>
    /// Refunds nothing and removes nothing. If the request was already accepted, the spend and the
    /// inserted items stay, and only the flag and status change.
    /// </summary>
    public void Reject(AiAssistRequest request, string reason = "User rejected preview.")
    {
        request.Accepted = false;
        request.Status = "Rejected";
        request.PreviewNotes.Add(reason);
    }

    /// <summary>
    /// Picks the proposals shown in the preview by tool kind, and any other kind gets an empty
    /// list. When the source id is null or matches no asset, the names use a generic label and the
    /// kind defaults to Image.
    /// </summary>
    private static IReadOnlyList<AiGeneratedAssetProposal> BuildAssetProposals(StudioProject project, AiToolKind toolKind, string prompt, string? sourceAssetId)
    {
        var source = string.IsNullOrWhiteSpace(prompt) ? "current scene" : prompt.Trim();
        var sourceAsset = project.MediaAssets.FirstOrDefault(item => item.Id == sourceAssetId);
        return toolKind switch
        {
            AiToolKind.SceneBuilder =>
            [
                Proposal("AI scene mood board", AssetKind.Image, "AI scene builder", $"Concept board for {TrimForName(source, 54)}"),
                Proposal("AI scene caption draft", AssetKind.Caption, "AI scene builder", "Editable caption and beat structure")
            ],
            AiToolKind.BackgroundRemoval =>
            [
                Proposal((sourceAsset?.Name ?? "Selected asset") + " alpha duplicate", sourceAsset?.Kind ?? AssetKind.Image, "AI results", "Non-destructive background-removal result")
            ],
            AiToolKind.ImageCleanup =>
            [
                Proposal((sourceAsset?.Name ?? "Selected visual") + " cleanup duplicate", sourceAsset?.Kind ?? AssetKind.Image, "AI results", "Non-destructive cleaned asset with crop/mask/color metadata")
            ],
            AiToolKind.Captioning =>
            [
                Proposal("Caption draft from prompt", AssetKind.Caption, "AI captions", "Manual transcript fallback remains editable")
            ],
            AiToolKind.AssetSuggestions =>
            [
                Proposal("Suggested background plate", AssetKind.Image, "AI suggestions", $"Background match for {TrimForName(source, 42)}"),
                Proposal("Suggested accent graphic", AssetKind.Vector, "AI suggestions", "Vector accent inserted as an editable media layer"),
                Proposal("Suggested sound cue", AssetKind.Audio, "AI suggestions", "Short audio helper queued as a timeline clip")
            ],
            _ => []
        };
    }

    private static AiGeneratedAssetProposal Proposal(string name, AssetKind kind, string folder, string rationale) => new()
    {
        Name = name,
        Kind = kind,
        Folder = folder,
        PromptRationale = rationale
    };

    /// <summary>
    /// The confirmation check runs first, even for a request that is already accepted. The early
    /// return for accepted requests stops a second charge. Zero-credit requests skip the budget
    /// entirely. For example, with a limit of 20, a spend of 18 and a cost of 2, the remaining
    /// budget is 2, which is not exceeded, so the spend becomes 20.
    /// </summary>
    private static void EnsureAcceptedSpend(StudioProject project, AiAssistRequest request)
    {
        if (request.RequiresConfirmation && !request.UserConfirmedSpend)
        {
            throw new InvalidOperationException("AI-assisted external actions require explicit user confirmation.");
        }

        if (request.Accepted)
        {
            return;
        }

        if (request.EstimatedCredits > 0)
        {
            var remaining = project.Settings.AiAssist.MonthlyBudgetLimit - project.Settings.AiAssist.CurrentMonthSpend;
            if (request.EstimatedCredits > remaining)
            {
                throw new InvalidOperationException("AI-assisted action exceeds the configured monthly budget.");
            }

            // This runs before any asset or scene is inserted.
            project.Settings.AiAssist.CurrentMonthSpend += request.EstimatedCredits;
        }
    }

    /// <summary>
    /// Uses the first scene, creating an empty one if the project has none. Each new layer is
    /// offset by the scene's current layer count. With two existing layers, the new layer sits at X
    /// 284 and Y 242.
    /// </summary>
    private static void InsertAssetIntoScene(StudioProject project, MediaAsset asset, string layerName, EditorCommandScope scope)
    {
        var scene = project.Scenes.FirstOrDefault();
        if (scene is null)
        {
            scene = new Scene();
            project.Scenes.Add(scene);
        }

        var layer = new Layer
        {
            Name = layerName,
            Kind = asset.Kind == AssetKind.Audio ? LayerKind.Audio : LayerKind.Media,
            AssetId = asset.Id,
            X = 240 + scene.Layers.Count * 22,
            Y = 210 + scene.Layers.Count * 16,
            Width = asset.Kind == AssetKind.Audio ? 520 : 360,
            Height = asset.Kind == AssetKind.Audio ? 72 : 220,
            Icon = "AI",
            Metadata = { ["generatedBy"] = "AI asset helper", ["commandScope"] = scope.ToString() }
        };
        scene.Layers.Add(layer);

        var trackKind = asset.Kind == AssetKind.Audio ? TrackKind.Audio : TrackKind.Visual;
        // Reuses the first track of the required kind, which can be a track the scene builder
        // created.
        var track = project.TimelineTracks.FirstOrDefault(item => item.Kind == trackKind);
        if (track is null)
        {
            track = new TimelineTrack { Name = asset.Kind == AssetKind.Audio ? "AI audio helpers" : "AI asset helpers", Kind = trackKind };
            project.TimelineTracks.Add(track);
        }

        // Clips are staggered by 0.75 seconds for each clip already on the track. With three clips
        // present, the new clip starts at 2.25 seconds.
        track.Clips.Add(new TimelineClip
        {
            Name = layerName,
            LayerId = layer.Id,
            AssetId = asset.Id,
            Start = TimeSpan.FromSeconds(track.Clips.Count * 0.75),
            Duration = asset.Duration ?? TimeSpan.FromSeconds(asset.Kind == AssetKind.Audio ? 1.5 : 3)
        });
    }

    /// <summary>
    /// Trims the value, cuts it to maxLength characters, then trims trailing whitespace, so the
    /// result can be shorter than maxLength. With a limit of 7, "Sunset over" is cut to "Sunset "
    /// and returned as "Sunset".
    /// </summary>
    private static string TrimForName(string value, int maxLength)
    {
        var trimmed = value.Trim();
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength].TrimEnd();
    }
}
