/*
 * Builds and applies AI-generated layered scenes. NormalizeSceneGeneratorPlan turns a
 * motion-designer plan and a scene-director response into a plan view model: it cleans each
 * element's size, position, blur and time keys and assigns depth indices.
 * BuildSceneGeneratorImageGenerationOptions chooses the image model and size for each element.
 * AddSceneGeneratorToProject places each element whose asset is ready onto the active scene and
 * timeline, front to back. It then adds a slow-zoom camera track and persists the result. Planning
 * responses and failures are written to a Diagnostics folder, and write errors there are swallowed
 * so they never stop generation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Rentator.App.Infrastructure;
using Rentator.Core.Studio;
using Rentator.Persistence;
using Rentator.Rendering;

namespace Rentator.App.ViewModels
{
    public sealed partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// Elements without alpha keep the base size and use the scene model. Alpha elements get a
        /// size chosen by role. For subject or prop roles the size is portrait: height is clamped
        /// to 768..1024 and width to 0.75 of that, kept within 512..768, so a base height of 1200
        /// gives 1024x768. All other roles get a wide layer: width is clamped to 768..1024 and
        /// height to 0.5625 of that, kept within 448..640, so a base width of 1024 gives 1024x576.
        /// </summary>
        private static ModelsLabImageGenerationOptions BuildSceneGeneratorImageGenerationOptions(
            ModelsLabImageGenerationOptions baseOptions,
            SceneGeneratorElementViewModel element)
        {
            // In plans built by NormalizeSceneGeneratorPlan only the first, base-plate element has
            // RequiresAlpha false.
            if (!element.RequiresAlpha)
                return baseOptions with { Model = ModelsLabSceneImageModel };

            string role = element.Role.ToLowerInvariant();
            int height;
            int width;

            // A substring test, so any role containing "subject" or "prop" takes the portrait
            // branch.
            if (role.Contains("subject") || role.Contains("prop"))
            {
                height = Math.Min(1024, Math.Max(768, baseOptions.Height));
                width = Math.Min(768, Math.Max(512, (int) Math.Round(height * 0.75d)));
            }
            else
            {
                width = Math.Min(1024, Math.Max(768, baseOptions.Width));
                height = Math.Min(640, Math.Max(448, (int) Math.Round(width * 0.5625d)));
            }

            (width, height) = NormalizeModelsLabImageDimensions(width, height);
            // The record copy keeps every other base option. Only the model and dimensions change,
            // and the reference model is used only when UsesMasterReference is set.
            return baseOptions with
            {
                Model = element.UsesMasterReference ? ModelsLabSceneReferenceModel : ModelsLabSceneImageModel,
                Width = width,
                Height = height
            };
        }

        private void AddSceneGeneratorToProject()
        {
            // The plan must report CanAddToProject, otherwise nothing is touched and only the
            // status text changes.
            SceneGeneratorPlanViewModel? plan = SceneGeneratorPlan;
            if (plan is not { CanAddToProject: true })
            {
                StatusMessage = "Generate at least one scene image before adding it to the project.";
                return;
            }

            // A negative playhead time is clamped so the layers never start before zero.
            TimeSpan start = Project.TimelineState.CurrentTime < TimeSpan.Zero ? TimeSpan.Zero : Project.TimelineState.CurrentTime;
            TimeSpan duration = TimeSpan.FromSeconds(plan.DurationSeconds);
            int added = 0;
            int trackSlot = 0;
            // Elements are visited from front to back, by descending SceneGeneratorDepthOrder,
            // with ZOrder breaking ties. So foregrounds (500) come first and the base plate (0)
            // comes last.
            foreach (SceneGeneratorElementViewModel element in plan.Elements
                .OrderByDescending(item => SceneGeneratorDepthOrder(item.Role))
                .ThenByDescending(item => item.ZOrder))
            {
                MediaAsset? asset = element.Job.Asset;
                // Elements whose image has not been generated or is not yet usable are skipped
                // without stopping the loop.
                if (asset is null || !IsMediaAssetReadyForCanvas(asset))
                    continue;

                TimelineMediaPlacement? placement = AddMediaAssetToCanvas(
                    asset,
                    start,
                    null,
                    null,
                    true,
                    null,
                    true,
                    trackSlot);
                if (placement is null)
                    continue;

                // The layer is looked up again by id, ignoring case, and its clip is looked up by
                // track and clip id, because the placement carries only identifiers.
                Layer? layer = ActiveScene.Layers.FirstOrDefault(item => item.Id.Equals(placement.LayerId, StringComparison.OrdinalIgnoreCase));
                TimelineClip? clip = FindTimelineClip(placement.TrackId, placement.ClipId);
                if (layer is null || clip is null)
                    continue;

                ApplySceneGeneratorElementPlacement(plan, element, layer, clip, duration);
                added++;
                // trackSlot advances only for placed elements, so skipped ones leave no gap in the
                // slot numbers passed to AddMediaAssetToCanvas.
                trackSlot++;
            }

            // When nothing was placed the method returns early. No camera is added and the plan is
            // not marked as added.
            if (added == 0)
            {
                StatusMessage = "No generated scene images were ready to add.";
                return;
            }

            // The camera and the follow-up steps run only after at least one layer was placed. The
            // plan is flagged before it is persisted.
            AddSceneGeneratorCamera(plan, start, duration);
            plan.HasBeenAddedToProject = true;
            PersistSceneGeneratorComposition();
            AutoAdjustProjectTimelineEnd();
            RefreshCollections();
            IsSceneGeneratorOpen = false;
            // The start time is shown as minutes, seconds and hundredths, so 83.5 seconds reads
            // "01:23.50".
            StatusMessage = $"Added scene '{plan.Title}' at {start:mm\\:ss\\.ff} with {added} animated image layer(s), depth blur, and a camera move.";
        }

        /// <summary>
        /// Adds a full-canvas camera layer and its clip. The clip zooms from scale 1 to 1.07 over
        /// the scene's duration with no change of position, using CubicInOut easing between two
        /// boundary keys.
        /// </summary>
        private void AddSceneGeneratorCamera(SceneGeneratorPlanViewModel plan, TimeSpan start, TimeSpan duration)
        {
            var layer = new Layer
            {
                Name = plan.Title + " camera",
                Kind = LayerKind.Camera,
                X = 0d,
                Y = 0d,
                Width = Project.Canvas.Width,
                Height = Project.Canvas.Height,
                ScaleX = 1d,
                ScaleY = 1d,
                Icon = "Camera"
            };
            // These metadata entries tag the camera layer with its role and the plan id it was
            // made for.
            layer.Metadata["role"] = "scene-generator-camera";
            layer.Metadata["rentator.sceneGenerator.planId"] = plan.Id;
            ActiveScene.Layers.Add(layer);

            var clip = new TimelineClip
            {
                Name = layer.Name,
                LayerId = layer.Id,
                ContentKind = LayerKind.Camera,
                Start = start,
                Duration = duration,
                OutPoint = duration,
                LayerAnimation = new LayerPropertyAnimation
                {
                    IsEnabled = true,
                    EnabledProperties = LayerAnimationProperty.PositionScale,
                    TimeKeys =
                    [
                        new LayerAnimationTimeKey
                        {
                            // The key times are relative to the clip, so the zoom runs from the
                            // clip's start to its end wherever the clip sits on the timeline.
                            At = TimeSpan.Zero,
                            IsBoundary = true,
                            Easing = "CubicInOut",
                            Values = new LayerAnimationValues
                            {
                                ScaleX = 1d,
                                ScaleY = 1d,
                                X = 0d,
                                Y = 0d
                            }
                        },
                        new LayerAnimationTimeKey
                        {
                            At = duration,
                            IsBoundary = true,
                            Easing = "CubicInOut",
                            Values = new LayerAnimationValues
                            {
                                ScaleX = 1.07d,
                                ScaleY = 1.07d,
                                X = 0d,
                                Y = 0d
                            }
                        }
                    ]
                }
            };
            TimelineTrack track = new TimelineTrack
            {
                Name = "Scene camera",
                Kind = TrackKind.Visual
            };
            track.Clips.Add(clip);
            // The camera track is inserted at index 0, ahead of every existing track, rather than
            // appended.
            Project.TimelineTracks.Insert(0, track);
        }

        /// <summary>
        /// Ranks a role for front-to-back placement, with higher meaning nearer. The order of tests
        /// matters. "background" and "midground" both contain "ground", and "foreground" is tested
        /// before the subject and ground rules, so "foreground subject" gives 500. Unmatched roles
        /// get 350, between ground (300) and subjects (400).
        /// </summary>
        private static int SceneGeneratorDepthOrder(string role)
        {
            string normalized = role.Trim().ToLowerInvariant();
            if (normalized.Contains("base") || normalized.Contains("master") || normalized.Contains("plate"))
                return 0;
            if (normalized.Contains("distant") || normalized.Contains("background") || normalized.Contains("backdrop"))
                return 100;
            if (normalized.Contains("midground"))
                return 200;
            if (normalized.Contains("foreground"))
                return 500;
            if (normalized.Contains("subject") || normalized.Contains("character") || normalized.Contains("person") ||
                normalized.Contains("hiker") || normalized.Contains("prop"))
                return 400;
            if (normalized.Contains("ground") || normalized.Contains("terrain"))
                return 300;
            return 350;
        }

        private void PreviewSceneGeneratorElement(object? parameter)
        {
            // Does nothing unless the parameter is an element whose job can preview and already
            // has an asset.
            if (parameter is not SceneGeneratorElementViewModel element ||
                element.Job is not { CanPreview: true, Asset: { } asset })
            {
                return;
            }

            AiProjectPreviewAsset = asset;
            StatusMessage = "Previewing " + asset.Name + ".";
        }

        /// <summary>
        /// Validates and fills in the AI plan. It drops elements with blank prompts, sorts by
        /// ZOrder and keeps at most 7. It then requires at least two elements, and the lowest one
        /// must have a role containing "base". Either failure throws InvalidDataException.
        /// </summary>
        private SceneGeneratorPlanViewModel NormalizeSceneGeneratorPlan(
            SceneGeneratorPlanResponse response,
            SceneGeneratorDirectionResponse direction,
            string brief)
        {
            List<SceneGeneratorElementResponse> elements = (response.Elements ?? new List<SceneGeneratorElementResponse>())
                .Where(element => !string.IsNullOrWhiteSpace(element.Prompt))
                .OrderBy(element => element.ZOrder)
                .Take(7)
                .ToList();
            // The count is checked after filtering and truncation, so a reply with many blank
            // prompts can still fail here.
            if (elements.Count < 2)
                throw new InvalidDataException("The motion designer did not return at least a base layer and one editable layer.");
            if (!elements[0].Role.Contains("base", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The first scene layer must be the base-background supplied by the motion designer.");

            // A blank title from the response falls back to the first five words of the brief.
            string title = CompactAiProjectText(response.Title, BuildSceneGeneratorTitle(brief));
            var plan = new SceneGeneratorPlanViewModel
            {
                Brief = brief,
                Title = title,
                Summary = CompactAiProjectText(response.Summary, "Layered image scene with parallax-style position and scale animation."),
                DurationSeconds = Math.Clamp(response.DurationSeconds <= 0d ? 8d : response.DurationSeconds, 4d, 20d),
                MediaFolder = BuildUniqueSceneGeneratorFolder(title),
                ArtDirection = CompactAiProjectText(direction.ArtDirection, "Cinematic cohesive digital illustration with consistent texture and perspective."),
                Palette = CompactAiProjectText(direction.Palette, "Natural environment colors with one controlled accent."),
                Lighting = CompactAiProjectText(direction.Lighting, "Soft directional cinematic light with consistent shadows."),
                Camera = CompactAiProjectText(direction.Camera, "Medium-wide lens, eye-level perspective, layered depth."),
                NegativePrompt = CompactAiProjectText(direction.NegativePrompt, "text, labels, logos, watermark, mixed art styles, inconsistent lighting, duplicate subjects, cropped objects, frame, border"),
                Seed = Random.Shared.Next(1, int.MaxValue)
            };

            // index becomes each element's ZOrder, so the designer's ZOrder values are replaced by
            // 0..n-1 in sorted order.
            int index = 0;
            foreach (SceneGeneratorElementResponse source in elements)
            {
                string name = CompactAiProjectText(source.Name, DefaultSceneElementName(source.Role, index));
                // The first element's role is forced to "base-background" whatever the response
                // said.
                string role = index == 0 ? "base-background" : CompactAiProjectText(source.Role, "subject");
                // The base plate is generated from the director's master prompt, which the
                // motion designer was asked to reuse there.
                string prompt = index == 0 ? CompactAiProjectText(direction.MasterPrompt, source.Prompt.Trim()) : source.Prompt.Trim();
                // A centre of exactly 0 is treated as missing: X becomes 0.5 and Y a role default.
                // Scales of 0 or less become 1, non-finite opacities become 1, and blur of 0 or
                // less takes the role default.
                var element = new SceneGeneratorElementViewModel
                {
                    Name = name,
                    Role = role,
                    Prompt = prompt,
                    WidthRatio = NormalizeSceneElementWidthRatio(role, source.WidthRatio),
                    HeightRatio = NormalizeSceneElementHeightRatio(role, source.HeightRatio),
                    CenterXRatio = source.CenterXRatio == 0d ? 0.5d : source.CenterXRatio,
                    CenterYRatio = source.CenterYRatio == 0d ? DefaultSceneElementCenterYRatio(role) : source.CenterYRatio,
                    StartOffsetXRatio = source.StartOffsetXRatio,
                    EndOffsetXRatio = source.EndOffsetXRatio,
                    StartOffsetYRatio = source.StartOffsetYRatio,
                    EndOffsetYRatio = source.EndOffsetYRatio,
                    StartScale = source.StartScale <= 0d ? 1d : source.StartScale,
                    EndScale = source.EndScale <= 0d ? 1d : source.EndScale,
                    StartOpacity = double.IsFinite(source.StartOpacity) ? Math.Clamp(source.StartOpacity, 0d, 1d) : 1d,
                    EndOpacity = double.IsFinite(source.EndOpacity) ? Math.Clamp(source.EndOpacity, 0d, 1d) : 1d,
                    StartRotation = source.StartRotation,
                    EndRotation = source.EndRotation,
                    StartBlurRadius = source.StartBlurRadius > 0d ? source.StartBlurRadius : DefaultSceneElementBlurRadius(role),
                    EndBlurRadius = source.EndBlurRadius > 0d ? source.EndBlurRadius : DefaultSceneElementBlurRadius(role),
                    ZOrder = index,
                    RequiresAlpha = index > 0,
                    UsesMasterReference = false
                };
                // The time keys are normalized from the raw response, not from the cleaned element
                // values above.
                foreach (SceneGeneratorTimeKeyViewModel key in NormalizeSceneGeneratorTimeKeys(source, role))
                    element.TimeKeys.Add(key);
                element.Job.Label = element.Name;
                plan.Elements.Add(element);
                index++;
            }

            // The initial selection is the element with the lowest DepthIndex, which is the first
            // background-type element when any exists.
            AssignSceneGeneratorDepthIndices(plan.Elements);
            plan.SelectedElement = plan.Elements.OrderBy(item => item.DepthIndex).FirstOrDefault();
            return plan;
        }

        /// <summary>
        /// Background-type roles get negative depth indices ending at -1, and all other elements
        /// get 1 upward, both in ZOrder order, so 0 is never used. For example, base, distant,
        /// subject and foreground give -2, -1, 1 and 2.
        /// </summary>
        private static void AssignSceneGeneratorDepthIndices(IEnumerable<SceneGeneratorElementViewModel> elements)
        {
            var ordered = elements.OrderBy(item => item.ZOrder).ToList();
            var backgrounds = ordered.Where(item => IsSceneGeneratorBackgroundRole(item.Role)).ToList();
            for (int i = 0; i < backgrounds.Count; i++)
                backgrounds[i].DepthIndex = i - backgrounds.Count;

            var overlays = ordered.Except(backgrounds).ToList();
            for (int i = 0; i < overlays.Count; i++)
                overlays[i].DepthIndex = i + 1;
        }

        /// <summary>
        /// Unlike SceneGeneratorDepthOrder, "ground" counts only as an exact match here, so
        /// "foreground" and "ground-cover" are overlays. "background" and "midground" are still
        /// caught by their own tests.
        /// </summary>
        private static bool IsSceneGeneratorBackgroundRole(string role)
        {
            string normalized = role.Trim().ToLowerInvariant();
            return normalized.Contains("base") ||
                   normalized.Contains("master") ||
                   normalized.Contains("plate") ||
                   normalized.Contains("background") ||
                   normalized.Contains("backdrop") ||
                   normalized.Contains("distant") ||
                   normalized.Contains("midground") ||
                   normalized.Equals("ground") ||
                   normalized.Contains("terrain");
        }

        private static IReadOnlyList<SceneGeneratorTimeKeyViewModel> NormalizeSceneGeneratorTimeKeys(
            SceneGeneratorElementResponse source,
            string role)
        {
            // Non-finite ratios are dropped, then keys are sorted. Keys whose clamped ratio is the
            // same to four decimals are merged, keeping the last in sort order, and at most five
            // survive. Ratios below 0 or above 1 fall into the 0 or 1 group and therefore sit at
            // the ends, where they are snapped below.
            var keys = (source.TimeKeys ?? new List<SceneGeneratorTimeKeyResponse>())
                .Where(item => double.IsFinite(item.AtRatio))
                .OrderBy(item => item.AtRatio)
                .GroupBy(item => Math.Round(Math.Clamp(item.AtRatio, 0d, 1d), 4))
                .Select(group => group.Last())
                .Take(5)
                .Select(item => new SceneGeneratorTimeKeyViewModel
                {
                    AtRatio = item.AtRatio,
                    OffsetXRatio = item.OffsetXRatio,
                    OffsetYRatio = item.OffsetYRatio,
                    Scale = item.Scale <= 0d ? 1d : item.Scale,
                    Opacity = double.IsFinite(item.Opacity) ? Math.Clamp(item.Opacity, 0d, 1d) : 1d,
                    Rotation = item.Rotation,
                    BlurRadius = item.BlurRadius,
                    Easing = NormalizeSceneGeneratorEasing(item.Easing)
                })
                .ToList();

            // With no usable keys, a start, middle and end key are built from the element's start
            // and end fields.
            if (keys.Count == 0)
            {
                keys =
                [
                    new SceneGeneratorTimeKeyViewModel
                    {
                        AtRatio = 0d,
                        OffsetXRatio = source.StartOffsetXRatio,
                        OffsetYRatio = source.StartOffsetYRatio,
                        Scale = source.StartScale <= 0d ? 1d : source.StartScale,
                        Opacity = source.StartOpacity,
                        Rotation = source.StartRotation,
                        BlurRadius = source.StartBlurRadius,
                        Easing = "CubicInOut"
                    },
                    BuildDefaultSceneGeneratorMiddleTimeKey(source, role),
                    new SceneGeneratorTimeKeyViewModel
                    {
                        AtRatio = 1d,
                        OffsetXRatio = source.EndOffsetXRatio,
                        OffsetYRatio = source.EndOffsetYRatio,
                        Scale = source.EndScale <= 0d ? 1d : source.EndScale,
                        Opacity = source.EndOpacity,
                        Rotation = source.EndRotation,
                        BlurRadius = source.EndBlurRadius,
                        Easing = "CubicInOut"
                    }
                ];
            }

            // A key is padded at 0 and at 1 by cloning the nearest key, so the animation covers
            // the whole clip. Keys at 0.2 and 0.7 become 0, 0.2, 0.7 and 1, with the new ends
            // copying their neighbours.
            if (keys[0].AtRatio > 0.0001d)
            {
                SceneGeneratorTimeKeyViewModel first = keys[0];
                keys.Insert(0, CloneSceneGeneratorTimeKey(first, 0d));
            }
            else
            {
                keys[0].AtRatio = 0d;
            }

            if (keys[^1].AtRatio < 0.9999d)
            {
                SceneGeneratorTimeKeyViewModel last = keys[^1];
                keys.Add(CloneSceneGeneratorTimeKey(last, 1d));
            }
            else
            {
                keys[^1].AtRatio = 1d;
            }

            // When every key is effectively still, with both offsets under 0.005, a default sweep
            // replaces the offsets. X moves linearly from -travel to +travel by key index, not by
            // AtRatio, and Y follows a sine arc that is 0 at both ends. With three foreground
            // keys, X is -0.18, 0, 0.18.
            if (keys.All(key => Math.Abs(key.OffsetXRatio) < 0.005d && Math.Abs(key.OffsetYRatio) < 0.005d))
            {
                double travel = DefaultSceneParallaxTravel(role);
                for (int i = 0; i < keys.Count; i++)
                {
                    double progress = keys.Count == 1 ? 0d : (double) i / (keys.Count - 1);
                    keys[i].OffsetXRatio = -travel + travel * 2d * progress;
                    keys[i].OffsetYRatio = travel * AiProjectCaptionVisualBottomMarginRatio * Math.Sin(progress * Math.PI);
                }
            }

            return keys;
        }

        /// <summary>
        /// Horizontal sweep distance by role, with nearer layers moving further. The order matters.
        /// Because "ground" is tested before "distant", any role containing "ground" and not
        /// matched earlier gets 0.09, including "background" and "distant background". Roles
        /// matching nothing get 0.012.
        /// </summary>
        private static double DefaultSceneParallaxTravel(string role)
        {
            string normalized = role.ToLowerInvariant();
            if (normalized.Contains("foreground")) return 0.18d;
            if (normalized.Contains("subject")) return 0.075d;
            if (normalized.Contains("midground")) return 0.055d;
            if (normalized.Contains("ground")) return 0.09d;
            if (normalized.Contains("distant")) return 0.025d;
            return 0.012d;
        }

        /// <summary>
        /// The default middle key sits at 0.58 of the clip, with every value 46% of the way from
        /// start to end. Scale also gets a small role accent and a floor of 0.05. A subject scaling
        /// from 1 to 1.1 gets 1 + 0.046 + 0.012 = 1.058.
        /// </summary>
        private static SceneGeneratorTimeKeyViewModel BuildDefaultSceneGeneratorMiddleTimeKey(
            SceneGeneratorElementResponse source,
            string role)
        {
            string normalized = role.ToLowerInvariant();
            double scaleAccent = normalized.Contains("foreground") ? 0.018d :
                normalized.Contains("subject") ? 0.012d :
                0.006d;
            return new SceneGeneratorTimeKeyViewModel
            {
                AtRatio = 0.58d,
                OffsetXRatio = source.StartOffsetXRatio + (source.EndOffsetXRatio - source.StartOffsetXRatio) * 0.46d,
                OffsetYRatio = source.StartOffsetYRatio + (source.EndOffsetYRatio - source.StartOffsetYRatio) * 0.46d,
                Scale = Math.Max(0.05d, source.StartScale + (source.EndScale - source.StartScale) * 0.46d + scaleAccent),
                Opacity = Math.Clamp(source.StartOpacity + (source.EndOpacity - source.StartOpacity) * 0.46d, 0d, 1d),
                Rotation = source.StartRotation + (source.EndRotation - source.StartRotation) * 0.46d,
                BlurRadius = source.StartBlurRadius + (source.EndBlurRadius - source.StartBlurRadius) * 0.46d,
                Easing = "SineInOut"
            };
        }

        /// <summary>
        /// Returns a separate instance rather than the same object, because the sweep in
        /// NormalizeSceneGeneratorTimeKeys writes each key's offsets individually.
        /// </summary>
        private static SceneGeneratorTimeKeyViewModel CloneSceneGeneratorTimeKey(
            SceneGeneratorTimeKeyViewModel source,
            double atRatio)
        {
            return new SceneGeneratorTimeKeyViewModel
            {
                AtRatio = atRatio,
                OffsetXRatio = source.OffsetXRatio,
                OffsetYRatio = source.OffsetYRatio,
                Scale = source.Scale,
                Opacity = source.Opacity,
                Rotation = source.Rotation,
                BlurRadius = source.BlurRadius,
                Easing = source.Easing
            };
        }

        private static string NormalizeSceneGeneratorEasing(string? easing)
        {
            // Matching ignores case and surrounding spaces, so " Linear " gives "Linear". Null,
            // "CubicInOut" and any unknown name such as "ease-in" all give "CubicInOut".
            return (easing ?? "").Trim().ToLowerInvariant() switch
            {
                "linear" => "Linear",
                "cubicin" => "CubicIn",
                "cubicout" => "CubicOut",
                "sineinout" => "SineInOut",
                _ => "CubicInOut"
            };
        }

        /// <summary>
        /// Names a media folder after the first four words of the sanitized title. If that is
        /// empty, it uses a month-day-time stamp. Existing workspace folders and asset folders are
        /// compared ignoring case, and clashes get a suffix starting at 2: "AI Scene Misty Forest
        /// 2", then "3".
        /// </summary>
        private string BuildUniqueSceneGeneratorFolder(string title)
        {
            string safeTitle = FirstPromptWords(BuildSafeFileName(title), 4);
            string baseFolder = string.IsNullOrWhiteSpace(safeTitle)
                ? $"AI Scene {DateTimeOffset.Now:MMdd HHmm}"
                : "AI Scene " + safeTitle;
            HashSet<string> existing = Project.Settings.Workspace.MediaFolders
                .Concat(Project.MediaAssets.Select(asset => asset.Folder ?? ""))
                .Where(folder => !string.IsNullOrWhiteSpace(folder))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            string candidate = baseFolder;
            int suffix = 1;
            while (existing.Contains(candidate))
            {
                suffix++;
                candidate = $"{baseFolder} {suffix}";
            }

            return candidate;
        }

        private static string BuildSceneGeneratorTitle(string brief)
        {
            // Briefs that are null, empty or whitespace-only give "Generated scene".
            string firstWords = FirstPromptWords(brief, 5);
            return string.IsNullOrWhiteSpace(firstWords) ? "Generated scene" : firstWords;
        }

        /// <summary>
        /// The first wordCount whitespace-separated words, joined by single spaces, with trailing
        /// punctuation removed: "A misty forest, at dawn" with 3 gives "A misty forest".
        /// </summary>
        private static string FirstPromptWords(string text, int wordCount)
        {
            // A null separator array splits on any whitespace, and Math.Max turns a negative count
            // into zero words. Only the end of the joined text is trimmed, so "A misty, cold
            // forest" with 3 gives "A misty, cold".
            var words = (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(Math.Max(0, wordCount));
            return string.Join(' ', words).TrimEnd('.', ',', ';', ':', '!', '?', '-');
        }

        private static string DefaultSceneElementName(string? role, int index)
        {
            string normalized = (role ?? "").Trim().ToLowerInvariant();
            // The first element is always "Background". Later elements with "background" in their
            // role become "Distant background".
            if (normalized.Contains("background") || index == 0) return index == 0 ? "Background" : "Distant background";
            if (normalized.Contains("midground")) return "Midground";
            if (normalized.Contains("foreground")) return "Foreground";
            if (normalized.Contains("ground")) return "Ground";
            if (normalized.Contains("atmosphere")) return "Atmosphere";
            if (normalized.Contains("subject")) return "Main subject";
            // The fallback number is one-based, so index 3 gives "Scene layer 4".
            return $"Scene layer {index + 1}";
        }

        private static double DefaultSceneElementWidthRatio(string role)
        {
            // "background" is tested before "ground", so "base-background" gets 1.18. Roles
            // matching nothing get 0.48.
            string normalized = role.ToLowerInvariant();
            if (normalized.Contains("foreground")) return 1.35d;
            if (normalized.Contains("background")) return 1.18d;
            if (normalized.Contains("midground")) return 1.15d;
            if (normalized.Contains("ground")) return 1.25d;
            if (normalized.Contains("subject")) return 0.78d;
            return 0.48d;
        }

        private static double DefaultSceneElementHeightRatio(string role)
        {
            string normalized = role.ToLowerInvariant();
            // "base" is tested first, so the forced "base-background" role gets 1.12.
            if (normalized.Contains("base")) return 1.12d;
            if (normalized.Contains("distant")) return 0.45d;
            if (normalized.Contains("midground")) return 0.58d;
            if (normalized.Contains("foreground")) return 0.26d;
            if (normalized.Contains("ground")) return 0.55d;
            if (normalized.Contains("subject")) return 0.78d;
            return 0.46d;
        }

        private static double NormalizeSceneElementWidthRatio(string role, double requested)
        {
            double defaultValue = DefaultSceneElementWidthRatio(role);
            // Non-finite, zero or negative requests fall back to the role default before the
            // bounds are applied.
            double value = !double.IsFinite(requested) || requested <= 0d ? defaultValue : requested;
            string normalized = role.ToLowerInvariant();
            // Each role has a minimum width and the maximum is 1.6. A subject asking for 0.5 gets
            // 0.72, a foreground asking for 2 gets 1.6, and the base plate is never narrower than
            // 1.12.
            double min = normalized.Contains("base") ? 1.12d :
                normalized.Contains("distant") ? 1.0d :
                normalized.Contains("midground") ? 0.8d :
                normalized.Contains("foreground") ? 1.0d :
                normalized.Contains("ground") ? 1.0d :
                normalized.Contains("subject") ? 0.72d :
                0.30d;
            return Math.Clamp(Math.Max(value, min), min, 1.6d);
        }

        private static double NormalizeSceneElementHeightRatio(string role, double requested)
        {
            double defaultValue = DefaultSceneElementHeightRatio(role);
            // Non-finite, zero or negative requests take the role default.
            double value = !double.IsFinite(requested) || requested <= 0d ? defaultValue : requested;
            string normalized = role.ToLowerInvariant();
            // Height is bounded by a role minimum and 1.4. The base plate is at least 1.12, a
            // subject asking for 0.4 gets 0.72, and anything asking for 2 gets 1.4.
            double min = normalized.Contains("base") ? 1.12d :
                normalized.Contains("distant") ? 0.30d :
                normalized.Contains("midground") ? 0.35d :
                normalized.Contains("foreground") ? 0.20d :
                normalized.Contains("ground") ? 0.30d :
                normalized.Contains("subject") ? 0.72d :
                0.25d;
            return Math.Clamp(Math.Max(value, min), min, 1.4d);
        }

        private static double DefaultSceneElementCenterYRatio(string role)
        {
            // Used only when the response gives a centre Y of exactly 0. "midground" and
            // "foreground" are tested before the broader "ground".
            string normalized = role.ToLowerInvariant();
            if (normalized.Contains("distant")) return 0.38d;
            if (normalized.Contains("midground")) return 0.56d;
            if (normalized.Contains("foreground")) return 0.88d;
            if (normalized.Contains("ground")) return 0.75d;
            if (normalized.Contains("subject")) return 0.61d;
            return 0.5d;
        }

        private static double DefaultSceneElementBlurRadius(string role)
        {
            // Used when the response gives a blur of 0 or less. The explicit foreground rule comes
            // before "ground", so foregrounds stay at 0 instead of taking the ground value of 3.
            string normalized = role.ToLowerInvariant();
            if (normalized.Contains("distant")) return 9d;
            if (normalized.Contains("midground")) return 6d;
            if (normalized.Contains("foreground")) return 0d;
            if (normalized.Contains("ground")) return 3d;
            return 0d;
        }

        private static string BuildSceneGeneratorImagePrompt(
            SceneGeneratorPlanViewModel plan,
            SceneGeneratorElementViewModel element)
        {
            // Keep the director's exact element instruction intact so the requested setting, subject,
            // and action remain dominant. Cohesion belongs in the shared plan/model, not copied
            // generic art-direction text in every element prompt.
            return element.Prompt.Trim();
        }

        private void SaveLastSceneGeneratorMotionDesignerResponse(string response)
        {
            // Each call overwrites a fixed file name, so only the latest motion-designer reply is
            // kept.
            SaveLastSceneGeneratorPlanningResponse("last-scene-generator-motion-designer-response.json", response);
        }

        private void SaveLastSceneGeneratorSceneDirectorResponse(string response)
        {
            // As with the motion-designer reply, only the latest scene-director reply is kept.
            SaveLastSceneGeneratorPlanningResponse("last-scene-generator-scene-director-response.json", response);
        }

        private void SaveLastSceneGeneratorPlanningResponse(string fileName, string response)
        {
            // The folder is created on demand, and the file is overwritten as UTF-8 without a
            // byte-order mark. Only I/O and access errors are swallowed; other exception types are
            // not caught.
            try
            {
                string diagnosticsFolder = Path.Combine(ProjectFolder, "Diagnostics");
                Directory.CreateDirectory(diagnosticsFolder);
                File.WriteAllText(
                    Path.Combine(diagnosticsFolder, fileName),
                    response,
                    new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            }
            catch (IOException)
            {
                // Diagnostics should never block generation.
            }
            catch (UnauthorizedAccessException)
            {
                // Diagnostics should never block generation.
            }
        }

        private void WriteSceneGeneratorPlanningFailure(string message)
        {
            // Failures share the planning log with other diagnostics and are told apart only by
            // this prefix.
            WriteSceneGeneratorPlanningDiagnostic("Failure: " + message);
        }

        private void WriteSceneGeneratorPlanningDiagnostic(string message)
        {
            try
            {
                string diagnosticsFolder = Path.Combine(ProjectFolder, "Diagnostics");
                Directory.CreateDirectory(diagnosticsFolder);
                // Appends one line per message, prefixed with the local time in the round-trip "O"
                // format, which includes the UTC offset. The log grows across runs.
                File.AppendAllText(
                    Path.Combine(diagnosticsFolder, "scene-generator-planning.log"),
                    $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}",
                    new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            }
            catch (IOException)
            {
                // Diagnostics should never block generation.
            }
            catch (UnauthorizedAccessException)
            {
                // Diagnostics should never block generation.
            }
        }
    }
}
