/*
 * Manages a project's template library. EnsureDefaults seeds the bundled templates and rebuilds
 * the favorite and last-used flags from the project's favorite ids and usage history; every public
 * method except SaveSceneAsTemplate calls it first. Templates become new projects or imported
 * scenes by deep-copying the starter project through a JSON round trip, filling placeholders and
 * logging the use with RegisterUse. SaveSceneAsTemplate goes the other way and packages one scene,
 * its tracks and the project's shared resources as a new user template.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Rentator.Core.Studio
{
    public sealed class TemplateLibraryService
    {
        /// <summary>
        /// Used only by CloneValue, where the JSON text exists just long enough to be read back.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

        public void EnsureDefaults(StudioProject project)
        {
            // Seeding happens only for an empty list. A project that already holds even one
            // template, such as a saved user template, never receives the bundled set.
            if (project.Templates.Count == 0)
            {
                // Each bundled template is deep-copied, so the project owns its own instances.
                project.Templates.AddRange(TemplateLibraryCatalog.Defaults().Select(Clone));
            }

            // These flags are derived state and are rebuilt on every call. Favorites match ids
            // ignoring case, while history matches them exactly. The latest UsedAt wins, and a
            // template with no history gets null.
            foreach (var template in project.Templates)
            {
                template.IsFavorite = project.FavoriteTemplateIds.Contains(template.Id, StringComparer.OrdinalIgnoreCase);
                template.LastUsedAt = project.TemplateHistory
                    .Where(item => item.TemplateId == template.Id)
                    .OrderByDescending(item => item.UsedAt)
                    .Select(item => (DateTimeOffset?)item.UsedAt)
                    .FirstOrDefault();
            }
        }

        public IReadOnlyList<TemplatePackage> Search(StudioProject project, string query = "", string category = "", bool favoritesOnly = false, bool recentOnly = false)
        {
            EnsureDefaults(project);
            // The query is trimmed. A blank query or blank category turns that filter off.
            var normalized = query.Trim();
            // Never-used templates have a null LastUsedAt and sort after used ones, with the most
            // recent first. Ties are then ordered by category and name.
            return project.Templates
                .Where(template => string.IsNullOrWhiteSpace(category) || template.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
                .Where(template => !favoritesOnly || template.IsFavorite || project.FavoriteTemplateIds.Contains(template.Id, StringComparer.OrdinalIgnoreCase))
                .Where(template => !recentOnly || template.LastUsedAt is not null)
                .Where(template => string.IsNullOrWhiteSpace(normalized)
                    || template.Name.Contains(normalized, StringComparison.OrdinalIgnoreCase)
                    || template.Category.Contains(normalized, StringComparison.OrdinalIgnoreCase)
                    || template.Tags.Any(tag => tag.Contains(normalized, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(template => template.LastUsedAt)
                .ThenBy(template => template.Category)
                .ThenBy(template => template.Name)
                .ToList();
        }

        public void ToggleFavorite(StudioProject project, string templateId)
        {
            EnsureDefaults(project);
            // Removing drops every case variant of the id. Adding stores the id as given, even
            // when no template has it.
            if (project.FavoriteTemplateIds.Contains(templateId, StringComparer.OrdinalIgnoreCase))
            {
                project.FavoriteTemplateIds.RemoveAll(item => item.Equals(templateId, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                project.FavoriteTemplateIds.Add(templateId);
            }

            // Only templates whose Id equals the argument exactly get their flag refreshed here;
            // the next EnsureDefaults corrects the rest.
            foreach (var template in project.Templates.Where(item => item.Id == templateId))
            {
                template.IsFavorite = project.FavoriteTemplateIds.Contains(templateId, StringComparer.OrdinalIgnoreCase);
            }
        }

        public StudioProject CreateProjectFromTemplate(StudioProject libraryOwner, string templateId, IReadOnlyDictionary<string, string>? replacements = null)
        {
            EnsureDefaults(libraryOwner);
            // First throws when no template has exactly this id.
            var template = libraryOwner.Templates.First(item => item.Id == templateId);
            // Working on a copy keeps the library's starter project unchanged for later uses.
            var project = CloneProject(template.StarterProject);
            // The "N" format gives 32 hex digits without hyphens.
            project.ProjectId = Guid.NewGuid().ToString("N");
            project.Name = template.Name;
            ApplyReplacements(project, template.Placeholders, replacements);
            // The use is logged in both projects. The second call overwrites the library
            // template's LastUsedAt with a slightly later time.
            RegisterUse(libraryOwner, template, "Create project");
            RegisterUse(project, template, "Created from template");
            return project;
        }

        /// <summary>
        /// Throws if the id is unknown or the starter project has no scene. Only the first scene is
        /// imported, but every timeline track of the starter is added with new track and clip ids;
        /// the scene's layers get new ids too, and clips and group members follow them.
        /// </summary>
        public Scene ImportIntoCurrentProject(StudioProject project, string templateId, IReadOnlyDictionary<string, string>? replacements = null)
        {
            EnsureDefaults(project);
            var template = project.Templates.First(item => item.Id == templateId);
            var source = CloneProject(template.StarterProject);
            ApplyReplacements(source, template.Placeholders, replacements);
            var scene = source.Scenes.First();
            scene.Id = Guid.NewGuid().ToString("N");
            scene.Name = template.Name + " scene";
            // Maps each old layer id to a fresh one. ToDictionary throws if two layers in the
            // scene share an id.
            var layerIds = scene.Layers.ToDictionary(layer => layer.Id, _ => Guid.NewGuid().ToString("N"));
            // Ids not in the map pass through unchanged. This includes null and ids of layers
            // outside this scene.
            string? Renewed(string? id) => id is not null && layerIds.TryGetValue(id, out var renewed) ? renewed : id;
            foreach (var layer in scene.Layers)
                (layer.Id, layer.ParentGroupId, layer.GroupId) = (layerIds[layer.Id], Renewed(layer.ParentGroupId), Renewed(layer.GroupId));
            project.Scenes.Add(scene);
            // An asset is added only when the project has no asset with the same id, so the
            // project's existing version wins.
            foreach (var asset in source.MediaAssets.Where(asset => project.MediaAssets.All(item => item.Id != asset.Id)))
            {
                project.MediaAssets.Add(asset);
            }

            // Tracks are appended rather than merged into existing ones.
            foreach (var track in source.TimelineTracks)
            {
                track.Id = Guid.NewGuid().ToString("N");
                foreach (var clip in track.Clips)
                {
                    clip.Id = Guid.NewGuid().ToString("N");
                    clip.LayerId = Renewed(clip.LayerId);
                    clip.SourceTemplateId = template.Id;
                }

                project.TimelineTracks.Add(track);
            }

            RegisterUse(project, template, "Import scene");
            return scene;
        }

        public TemplatePackage SaveSceneAsTemplate(StudioProject project, Scene scene, string name, string category)
        {
            // Canvas, scene and tracks are deep-copied. The other lists are new lists that hold
            // the same element instances as the project. A track is kept whole when at least one
            // of its clips targets a layer of this scene, so its other clips come along too.
            var starter = new StudioProject
            {
                Name = name,
                Canvas = CloneValue(project.Canvas),
                Scenes = [CloneValue(scene)],
                MediaAssets = project.MediaAssets.ToList(),
                TimelineTracks = project.TimelineTracks.Select(track => CloneValue(track)).Where(track => track.Clips.Any(clip => scene.Layers.Any(layer => layer.Id == clip.LayerId))).ToList(),
                ExportProfiles = project.ExportProfiles.ToList(),
                SocialPresets = project.SocialPresets.ToList(),
                TextStyles = project.TextStyles.ToList(),
                CaptionStyles = project.CaptionStyles.ToList(),
                AnimationPresets = project.AnimationPresets.ToList(),
                CharacterPackages = project.CharacterPackages.ToList()
            };
            // AspectRatio is the raw size and is not reduced: 1920 by 1080 gives "1920:1080". Only
            // text, image and video layers become placeholders. For example, a layer named "Main
            // Title" gets the token "{{main-title}}", and its default is the first non-null of
            // Text, AssetId and CharacterId.
            var template = new TemplatePackage
            {
                Name = name,
                Category = category,
                AspectRatio = $"{project.Canvas.Width}:{project.Canvas.Height}",
                Duration = scene.Duration,
                Description = "Reusable scene template saved from " + project.Name + ".",
                PreviewMediaPath = "Templates/user/" + FileName(name) + ".webp",
                IsBundled = false,
                Tags = ["user", "scene", category.ToLowerInvariant()],
                Placeholders = scene.Layers
                    .Where(layer => layer.Kind is LayerKind.Text or LayerKind.Image or LayerKind.Video)
                    .Select(layer => new TemplatePlaceholder
                    {
                        Token = "{{" + FileName(layer.Name) + "}}",
                        DisplayName = layer.Name,
                        Kind = layer.Kind.ToString(),
                        DefaultValue = layer.Text ?? layer.AssetId ?? layer.CharacterId ?? string.Empty,
                        TargetLayerName = layer.Name,
                        PreservesAnimation = true
                    })
                    .ToList(),
                StarterProject = starter
            };
            // The template is stored without a copy, so the returned object is the same instance
            // the library now holds.
            project.Templates.Add(template);
            return template;
        }

        private static void ApplyReplacements(StudioProject project, IReadOnlyList<TemplatePlaceholder> placeholders, IReadOnlyDictionary<string, string>? replacements)
        {
            foreach (var placeholder in placeholders)
            {
                // A caller-supplied value for the token wins; otherwise the placeholder's default
                // is used. Every layer of every scene is then checked, and the first matching
                // branch applies.
                var value = replacements is not null && replacements.TryGetValue(placeholder.Token, out var provided)
                    ? provided
                    : placeholder.DefaultValue;
                foreach (var layer in project.Scenes.SelectMany(scene => scene.Layers))
                {
                    var targetMatches = string.IsNullOrWhiteSpace(placeholder.TargetLayerName)
                        || layer.Name.Equals(placeholder.TargetLayerName, StringComparison.OrdinalIgnoreCase);
                    // Any layer whose text contains the token has each occurrence replaced,
                    // ignoring case, whatever the layer's name.
                    if (layer.Text?.Contains(placeholder.Token, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        layer.Text = layer.Text.Replace(placeholder.Token, value, StringComparison.OrdinalIgnoreCase);
                        layer.Metadata["placeholderPreservedAnimations"] = placeholder.PreservesAnimation.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else if (targetMatches && placeholder.Kind.Equals("Text", StringComparison.OrdinalIgnoreCase) && layer.Kind == LayerKind.Text)
                    {
                        // A text placeholder replaces a matching text layer's whole text. With a
                        // blank TargetLayerName every layer matches, so two text layers would both
                        // receive the same value.
                        layer.Text = value;
                        layer.Metadata["placeholderPreservedAnimations"] = placeholder.PreservesAnimation.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else if (targetMatches && layer.Kind is LayerKind.Image or LayerKind.Video && placeholder.Kind.Equals(layer.Kind.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        // Image and video layers take the value as their asset id only when the
                        // placeholder's kind names the layer's kind.
                        layer.AssetId = value;
                        // Each branch records the flag as "True" or "False" in invariant culture.
                        layer.Metadata["placeholderPreservedAnimations"] = placeholder.PreservesAnimation.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        private static void RegisterUse(StudioProject project, TemplatePackage template, string action)
        {
            project.TemplateHistory.Add(new TemplateUsageEntry
            {
                TemplateId = template.Id,
                TemplateName = template.Name,
                UsedAt = DateTimeOffset.UtcNow,
                Action = action
            });
            // Reads the time back from the new entry, so the template and its history show the
            // same instant.
            template.LastUsedAt = project.TemplateHistory[^1].UsedAt;
        }

        private static TemplatePackage Clone(TemplatePackage source) => CloneValue(source);

        private static StudioProject CloneProject(StudioProject source) => CloneValue(source);

        /// <summary>
        /// Deep copy by JSON round trip: only what the serializer writes and reads back survives.
        /// The null-forgiving operator assumes deserialization returns a value.
        /// </summary>
        private static T CloneValue<T>(T source)
            => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(source, JsonOptions))!;

        private static string FileName(string value)
        {
            // Lowercases, turns each run of characters outside a-z and 0-9 (accented letters
            // included) into one hyphen, then trims edge hyphens. For example, "Quarterly Recap!"
            // becomes "quarterly-recap".
            var slug = Regex.Replace(value.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            // A name with nothing left, such as "???", falls back to "template".
            return string.IsNullOrWhiteSpace(slug) ? "template" : slug;
        }
    }
}
