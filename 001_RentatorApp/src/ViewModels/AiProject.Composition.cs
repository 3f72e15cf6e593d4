/*
 * Converts between the project's stored composition documents and the editable plan view models of
 * the main window, in both directions. The restore methods rebuild a scene generator plan and an
 * AI project plan from the documents on Project, giving missing ids fresh GUIDs, treating missing
 * collections as empty and filling absent options and cover colors with defaults. Persisting
 * writes the current AI plan back as a newly built document and always saves the scene generator
 * composition first. Restoring the AI project may recover a document from rendered output, then
 * runs several normalization passes and writes the plan back when any of them changed it.
 */
using Rentator.Core.Studio;

namespace Rentator.App.ViewModels
{
    public sealed partial class MainWindowViewModel
    {
        /// <summary>
        /// Rebuilds SceneGeneratorPlan from Project.SceneGeneratorComposition, copying plan fields,
        /// elements, their time keys and media references into new view models.
        /// </summary>
        private void RestoreSceneGeneratorComposition()
        {
            var document = Project.SceneGeneratorComposition;
            if (document == null)
            {
                // With no stored composition the plan is set to null rather than left holding
                // whatever it had before.
                SceneGeneratorPlan = null;
                return;
            }

            // A blank stored id is replaced by a new GUID in "N" format (32 hex digits, no
            // hyphens); element ids below are copied as stored, with no such fallback.
            var plan = new SceneGeneratorPlanViewModel
            {
                Id = string.IsNullOrWhiteSpace(document.Id) ? Guid.NewGuid().ToString("N") : document.Id,
                Brief = document.Brief,
                Title = document.Title,
                Summary = document.Summary,
                MediaFolder = document.MediaFolder,
                ArtDirection = document.ArtDirection,
                Palette = document.Palette,
                Lighting = document.Lighting,
                Camera = document.Camera,
                NegativePrompt = document.NegativePrompt,
                Seed = document.Seed,
                DurationSeconds = document.DurationSeconds,
                HasStartedMediaGeneration = document.HasStartedMediaGeneration,
                HasBeenAddedToProject = document.HasBeenAddedToProject
            };

            // A null Elements list is read as empty, so a document without elements yields a plan
            // with none.
            foreach (var elementDocument in document.Elements ?? [])
            {
                var element = new SceneGeneratorElementViewModel
                {
                    Id = elementDocument.Id,
                    Name = elementDocument.Name,
                    Role = elementDocument.Role,
                    Prompt = elementDocument.Prompt,
                    WidthRatio = elementDocument.WidthRatio,
                    HeightRatio = elementDocument.HeightRatio,
                    CenterXRatio = elementDocument.CenterXRatio,
                    CenterYRatio = elementDocument.CenterYRatio,
                    StartOffsetXRatio = elementDocument.StartOffsetXRatio,
                    EndOffsetXRatio = elementDocument.EndOffsetXRatio,
                    StartOffsetYRatio = elementDocument.StartOffsetYRatio,
                    EndOffsetYRatio = elementDocument.EndOffsetYRatio,
                    StartScale = elementDocument.StartScale,
                    EndScale = elementDocument.EndScale,
                    StartOpacity = elementDocument.StartOpacity,
                    EndOpacity = elementDocument.EndOpacity,
                    StartRotation = elementDocument.StartRotation,
                    EndRotation = elementDocument.EndRotation,
                    StartBlurRadius = elementDocument.StartBlurRadius,
                    EndBlurRadius = elementDocument.EndBlurRadius,
                    ZOrder = elementDocument.ZOrder,
                    DepthIndex = elementDocument.DepthIndex,
                    RequiresAlpha = elementDocument.RequiresAlpha,
                    UsesMasterReference = elementDocument.UsesMasterReference,
                    QualitySummary = elementDocument.QualitySummary
                };

                // Time keys are added in their stored order; a null list adds none.
                foreach (var keyDocument in elementDocument.TimeKeys ?? [])
                {
                    element.TimeKeys.Add(new SceneGeneratorTimeKeyViewModel
                    {
                        AtRatio = keyDocument.AtRatio,
                        OffsetXRatio = keyDocument.OffsetXRatio,
                        OffsetYRatio = keyDocument.OffsetYRatio,
                        Scale = keyDocument.Scale,
                        Opacity = keyDocument.Opacity,
                        Rotation = keyDocument.Rotation,
                        BlurRadius = keyDocument.BlurRadius,
                        Easing = keyDocument.Easing
                    });
                }

                // Media state is applied to the element's own Job before the element joins the
                // plan.
                ApplyAiProjectMediaReference(element.Job, elementDocument.Media);
                plan.Elements.Add(element);
            }

            // A DepthIndex of 0 on any element triggers a reassignment for the whole set, not just
            // that element; for stored depths 1, 0, 2 all three are passed to
            // AssignSceneGeneratorDepthIndices.
            if (plan.Elements.Any(element => element.DepthIndex == 0))
            {
                AssignSceneGeneratorDepthIndices(plan.Elements);
            }

            // The stored selection is matched by id ignoring case; failing that, the element with
            // the lowest DepthIndex is chosen, with ties going to the earlier element because
            // OrderBy is stable, and null when there are no elements.
            plan.SelectedElement = plan.Elements.FirstOrDefault(element => element.Id.Equals(document.SelectedElementId, StringComparison.OrdinalIgnoreCase))
                                   ?? plan.Elements.OrderBy(element => element.DepthIndex).FirstOrDefault();
            // Generation state is refreshed only after every element and its media have been
            // added, so it reflects the full set.
            plan.RefreshGenerationState();
            SceneGeneratorBrief = plan.Brief;
            SceneGeneratorPlan = plan;
        }

        /// <summary>
        /// Saves the AI project plan into Project.AiProjectComposition; the scene generator
        /// composition is persisted first even when there is no AI plan, and a null plan clears the
        /// stored document.
        /// </summary>
        private void PersistAiProjectComposition()
        {
            PersistSceneGeneratorComposition();
            if (AiProjectPlan == null)
            {
                Project.AiProjectComposition = null;
                return;
            }

            // The current document is read before it is replaced so its creation time can be
            // carried over.
            var existing = Project.AiProjectComposition;

            // A fresh document is built on every save instead of editing the old one. Cover colors
            // pass through the same normalizer and defaults that restore uses. AudioModelId takes
            // the first voice with a non-blank VoiceId, falling back to AiProjectAudioModelId.
            // CreatedAt is kept only when the previous document has the same id, compared ignoring
            // case, and otherwise becomes now; UpdatedAt is always now. Scenes, their messages and
            // music jobs are mapped in list order.
            Project.AiProjectComposition = new AiProjectCompositionDocument
            {
                Id = AiProjectPlan.Id,
                Prompt = AiProjectPlan.SourcePrompt,
                GeneralPlan = AiProjectPlan.GeneralPlan,
                VideoApproach = AiProjectPlan.VideoApproach,
                InstrumentalMusicPrompt = AiProjectPlan.InstrumentalMusicPrompt,
                SocialCopy = new AiProjectSocialCopyDocument
                {
                    TikTok = AiProjectPlan.TikTokSocialCopy,
                    Facebook = AiProjectPlan.FacebookSocialCopy
                },
                SceneVideoSource = AiProjectPlan.SceneVideoSource,
                SceneVideoCatalogId = AiProjectPlan.SceneVideoCatalogId,
                SceneVideoReferenceImagePath = AiProjectPlan.SceneVideoReferenceImagePath,
                SceneVideoReferenceVideoPath = AiProjectPlan.SceneVideoReferenceVideoPath,
                FinalVideoPath = AiProjectPlan.FinalVideoPath,
                Cover = new AiProjectCoverDocument
                {
                    ImagePrompt = AiProjectPlan.CoverImagePrompt,
                    ReferenceMode = AiProjectCoverReferenceOptions.Normalize(AiProjectPlan.CoverImageReferenceMode),
                    ReferenceImagePath = AiProjectPlan.CoverImageReferencePath,
                    Headline = AiProjectPlan.CoverHeadline,
                    SupportingText = AiProjectPlan.CoverSupportingText,
                    PrimaryTextColor = NormalizeAiProjectCoverColor(AiProjectPlan.CoverPrimaryTextColor, "#FFFFFF"),
                    AccentTextColor = NormalizeAiProjectCoverColor(AiProjectPlan.CoverAccentTextColor, "#FFD21F"),
                    OutlineColor = NormalizeAiProjectCoverColor(AiProjectPlan.CoverOutlineColor, "#000000"),
                    BackplateColor = NormalizeAiProjectCoverColor(AiProjectPlan.CoverBackplateColor, "#0B4A2D"),
                    SupportingTextColor = NormalizeAiProjectCoverColor(AiProjectPlan.CoverSupportingTextColor, "#0B321F"),
                    Image = CreateAiProjectMediaReference(AiProjectPlan.CoverImageJob)
                },
                GenerateMusic = AiProjectGenerateMusic,
                GenerateVideos = AiProjectGenerateVideos,
                GenerateAudio = AiProjectGenerateAudio,
                GenerateCoverImage = AiProjectGenerateCoverImage,
                AudioModelId = AiProjectPlan.Voices.FirstOrDefault(voice => !string.IsNullOrWhiteSpace(voice.VoiceId))?.VoiceId ?? AiProjectAudioModelId,
                VoiceAssignmentMethod = AiProjectVoiceAssignmentOptions.Normalize(AiProjectPlan.VoiceAssignmentMethod),
                Voices = AiProjectPlan.Voices.Select(CreateAiProjectVoiceDocument).ToList(),
                ReplaceGeneratedMedia = AiProjectReplaceGeneratedMedia,
                SceneGapSeconds = AiProjectSceneGapSeconds,
                SpeechSpeed = AiProjectSpeechSpeed,
                SelectedMusicJobId = AiProjectPlan.SelectedMusicJobId,
                HasStartedMediaGeneration = AiProjectPlan.HasStartedMediaGeneration,
                HasBeenAddedToProject = AiProjectPlan.HasBeenAddedToProject,
                CreatedAt = existing?.Id.Equals(AiProjectPlan.Id, StringComparison.OrdinalIgnoreCase) == true
                    ? existing.CreatedAt
                    : DateTimeOffset.UtcNow,
                UpdatedAt = DateTimeOffset.UtcNow,
                Scenes = AiProjectPlan.Scenes.Select(scene => new AiProjectSceneDocument
                {
                    Id = scene.Id,
                    Number = scene.Number,
                    Title = scene.Title,
                    Description = scene.Description,
                    VideoPrompt = scene.VideoPrompt,
                    DurationSeconds = scene.DurationSeconds,
                    VideoSource = scene.VideoSource,
                    VideoCatalogId = scene.VideoCatalogId,
                    VideoReferenceImagePath = scene.VideoReferenceImagePath,
                    VideoReferenceVideoPath = scene.VideoReferenceVideoPath,
                    VoiceId = scene.VoiceId,
                    Video = CreateAiProjectMediaReference(scene.VideoJob),
                    Messages = scene.Messages.Select(message => new AiProjectMessageDocument
                    {
                        Id = message.Id,
                        Text = message.Text,
                        Audio = CreateAiProjectMediaReference(message.AudioJob)
                    }).ToList()
                }).ToList(),
                Music = AiProjectPlan.MusicJobs.Select(CreateAiProjectMediaReference).ToList()
            };
        }

        /// <summary>
        /// Rebuilds AiProjectPlan from the stored document and returns true when the composition
        /// was recovered from rendered output or when any normalization pass changed it; it returns
        /// false when nothing could be restored and when the plan loaded unchanged.
        /// </summary>
        private bool RestoreAiProjectComposition()
        {
            // The scene generator is restored first and unconditionally, so it is loaded even when
            // the AI project restore ends early with false.
            RestoreSceneGeneratorComposition();
            var document = Project.AiProjectComposition;
            bool recoveredFromRenderedOutput = false;
            if (document == null)
            {
                // With no stored document, recovery from rendered output is tried; only if that
                // also fails is the plan cleared.
                document = TryRecoverAiProjectComposition();
                if (document == null)
                {
                    AiProjectPlan = null;
                    return false;
                }

                // A recovered document is placed on Project straight away, so it is kept even when
                // no normalization below triggers a save.
                Project.AiProjectComposition = document;
                recoveredFromRenderedOutput = true;
            }

            // Missing cover and social sections become empty documents, letting the property reads
            // below skip null checks; their unset colors then fall to the defaults passed to
            // NormalizeAiProjectCoverColor.
            var cover = document.Cover ?? new AiProjectCoverDocument();
            var social = document.SocialCopy ?? new AiProjectSocialCopyDocument();
            // A blank FinalVideoPath falls back to GetLastAiProjectFinalVideoPath, and null
            // reference paths become empty strings.
            var plan = new AiProjectCompositionPlanViewModel
            {
                Id = string.IsNullOrWhiteSpace(document.Id) ? Guid.NewGuid().ToString("N") : document.Id,
                SourcePrompt = document.Prompt,
                GeneralPlan = document.GeneralPlan,
                VideoApproach = document.VideoApproach,
                InstrumentalMusicPrompt = document.InstrumentalMusicPrompt,
                TikTokSocialCopy = social.TikTok,
                FacebookSocialCopy = social.Facebook,
                SceneVideoSource = document.SceneVideoSource,
                SceneVideoCatalogId = document.SceneVideoCatalogId,
                SceneVideoReferenceImagePath = document.SceneVideoReferenceImagePath ?? "",
                SceneVideoReferenceVideoPath = document.SceneVideoReferenceVideoPath ?? "",
                FinalVideoPath = string.IsNullOrWhiteSpace(document.FinalVideoPath)
                    ? GetLastAiProjectFinalVideoPath()
                    : document.FinalVideoPath,
                CoverImagePrompt = cover.ImagePrompt,
                CoverImageReferenceMode = AiProjectCoverReferenceOptions.Normalize(cover.ReferenceMode),
                CoverImageReferencePath = cover.ReferenceImagePath ?? "",
                CoverHeadline = cover.Headline,
                CoverSupportingText = cover.SupportingText,
                CoverPrimaryTextColor = NormalizeAiProjectCoverColor(cover.PrimaryTextColor, "#FFFFFF"),
                CoverAccentTextColor = NormalizeAiProjectCoverColor(cover.AccentTextColor, "#FFD21F"),
                CoverOutlineColor = NormalizeAiProjectCoverColor(cover.OutlineColor, "#000000"),
                CoverBackplateColor = NormalizeAiProjectCoverColor(cover.BackplateColor, "#0B4A2D"),
                CoverSupportingTextColor = NormalizeAiProjectCoverColor(cover.SupportingTextColor, "#0B321F"),
                HasStartedMediaGeneration = document.HasStartedMediaGeneration,
                HasBeenAddedToProject = document.HasBeenAddedToProject
            };

            // Voices are deduplicated by VoiceId ignoring case, and blank ids are skipped; for
            // stored ids "abc", "ABC" and "" only the first "abc" entry is added.
            foreach (var voice in document.Voices ?? [])
            {
                if (!string.IsNullOrWhiteSpace(voice.VoiceId) &&
                    !plan.Voices.Any(item => item.VoiceId.Equals(voice.VoiceId, StringComparison.OrdinalIgnoreCase)))
                {
                    plan.Voices.Add(CreateAiProjectVoicePlan(voice));
                }
            }

            // When no usable voice survives, the document's AudioModelId alone becomes a single
            // voice.
            if (plan.Voices.Count == 0 && !string.IsNullOrWhiteSpace(document.AudioModelId))
            {
                plan.Voices.Add(CreateAiProjectVoicePlan(document.AudioModelId));
            }

            plan.VoiceAssignmentMethod = AiProjectVoiceAssignmentOptions.Normalize(document.VoiceAssignmentMethod);
            // Voice defaults are applied after both the voice list and the assignment method are
            // in place.
            EnsureAiProjectPlanHasVoiceDefaults(plan, document.AudioModelId);
            // Each option missing from the document defaults to true, with a 0.5 second scene gap
            // and speed 1.0.
            AiProjectGenerateMusic = document.GenerateMusic ?? true;
            AiProjectGenerateVideos = document.GenerateVideos ?? true;
            AiProjectGenerateAudio = document.GenerateAudio ?? true;
            AiProjectGenerateCoverImage = document.GenerateCoverImage ?? true;
            // Only a null AudioModelId falls back to FishAudioDefaultVoiceId; an empty string is
            // kept as stored.
            AiProjectAudioModelId = document.AudioModelId ?? FishAudioDefaultVoiceId;
            AiProjectReplaceGeneratedMedia = document.ReplaceGeneratedMedia ?? true;
            AiProjectSceneGapSeconds = document.SceneGapSeconds ?? 0.5;
            AiProjectSpeechSpeed = document.SpeechSpeed ?? 1.0;
            ApplyAiProjectMediaReference(plan.CoverImageJob, cover.Image);

            // Scenes are rebuilt in stored order, with blank ids given new GUIDs and durations
            // passed through NormalizeAiProjectDuration.
            foreach (var sceneDocument in document.Scenes ?? [])
            {
                var scene = new AiProjectScenePlanViewModel
                {
                    Id = string.IsNullOrWhiteSpace(sceneDocument.Id) ? Guid.NewGuid().ToString("N") : sceneDocument.Id,
                    Number = sceneDocument.Number,
                    Title = sceneDocument.Title,
                    Description = sceneDocument.Description,
                    VideoPrompt = sceneDocument.VideoPrompt,
                    VideoSource = sceneDocument.VideoSource,
                    VideoCatalogId = sceneDocument.VideoCatalogId,
                    VideoReferenceImagePath = sceneDocument.VideoReferenceImagePath ?? "",
                    VideoReferenceVideoPath = sceneDocument.VideoReferenceVideoPath ?? "",
                    VoiceId = sceneDocument.VoiceId,
                    DurationSeconds = NormalizeAiProjectDuration(sceneDocument.DurationSeconds)
                };

                ApplyAiProjectMediaReference(scene.VideoJob, sceneDocument.Video);
                // Messages take their text through the constructor, and a blank id is likewise
                // replaced by a new GUID.
                foreach (var messageDocument in sceneDocument.Messages ?? [])
                {
                    var message = new AiProjectMessagePlanViewModel(messageDocument.Text)
                    {
                        Id = string.IsNullOrWhiteSpace(messageDocument.Id) ? Guid.NewGuid().ToString("N") : messageDocument.Id
                    };
                    ApplyAiProjectMediaReference(message.AudioJob, messageDocument.Audio);
                    scene.Messages.Add(message);
                }

                plan.Scenes.Add(scene);
            }

            // Each music reference becomes a job labelled with its stored label, and its media
            // state is applied before the job is added.
            foreach (var music in document.Music ?? [])
            {
                var job = new AiProjectMediaJobViewModel(music.Label);
                ApplyAiProjectMediaReference(job, music);
                plan.MusicJobs.Add(job);
            }

            // The stored music selection is kept only when it matches a restored job, ignoring
            // case; otherwise the first job's id is used, or null when there is no music.
            plan.SelectedMusicJobId = !string.IsNullOrWhiteSpace(document.SelectedMusicJobId) &&
                                       plan.MusicJobs.Any(job => job.Id.Equals(document.SelectedMusicJobId, StringComparison.OrdinalIgnoreCase))
                ? document.SelectedMusicJobId
                : plan.MusicJobs.FirstOrDefault()?.Id;
            // Each normalization pass reports whether it changed the plan, and those flags decide
            // both the save below and the return value.
            bool sceneInheritanceNormalized = NormalizeAiProjectSceneVideoInheritance(plan);
            // The normalizer call comes before `|| changed`, so every scene is normalized even
            // after an earlier one reported a change; reversing the operands would short-circuit
            // and skip the rest.
            bool sceneReferencesNormalized = plan.Scenes.Aggregate(false, (changed, scene) => NormalizeAiProjectSceneVideoReferences(scene) || changed);
            bool placementsReconciled = ReconcileAiProjectTimelinePlacements(plan);
            // Generation state is refreshed after normalization so it reflects the final scene and
            // media values.
            plan.RefreshGenerationState();
            // The plan is assigned before the voice preview, number and option refreshes that
            // follow.
            AiProjectPlan = plan;
            RememberAiProjectFinalVideoPath(plan.FinalVideoPath);
            RefreshAiProjectPlanVoicePreviews();
            RefreshAiProjectVoiceNumbers(plan);
            RefreshAiProjectSceneVoiceOptions();
            // The prompt box is overwritten only by a non-blank stored prompt, so an empty one
            // leaves the current text in place.
            if (!string.IsNullOrWhiteSpace(plan.SourcePrompt))
            {
                AiProjectPrompt = plan.SourcePrompt;
            }

            // A save happens only when a normalization pass changed the plan; recovery alone does
            // not trigger one, since that document is already on Project.
            if (placementsReconciled || sceneReferencesNormalized || sceneInheritanceNormalized)
            {
                PersistAiProjectComposition();
            }

            return recoveredFromRenderedOutput || placementsReconciled || sceneReferencesNormalized || sceneInheritanceNormalized;
        }

        /// <summary>
        /// When the project-level video source is not "AI generation" and every scene uses "AI
        /// generation" with no catalog id, all scenes are switched to "Same as project" and true is
        /// returned. With a project source of "Catalog" and three such scenes, all three change; if
        /// even one scene has a catalog id or another source, none change.
        /// </summary>
        private static bool NormalizeAiProjectSceneVideoInheritance(AiProjectCompositionPlanViewModel plan)
        {
            // No scenes, or a project source that is already "AI generation", leaves nothing to
            // switch; the comparison ignores case.
            if (plan.Scenes.Count == 0 || plan.SceneVideoSource.Equals("AI generation", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!plan.Scenes.All(scene => scene.VideoSource.Equals("AI generation", StringComparison.OrdinalIgnoreCase) &&
                                          string.IsNullOrWhiteSpace(scene.VideoCatalogId)))
            {
                return false;
            }

            foreach (var scene in plan.Scenes)
            {
                scene.VideoSource = "Same as project";
            }

            return true;
        }
    }
}
