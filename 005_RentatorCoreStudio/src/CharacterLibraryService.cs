/*
 * Keeps a project's characters tied to character packages. It seeds default packages and actions,
 * adds a character as both a project avatar and a scene layer, places an action as a timeline
 * clip, and checks packages for required action kinds. EnsureDefaults uses the first package's
 * first character as the template for every avatar without actions, so that entry must exist once
 * any packages are present. Each time an action is dropped, the layer's CharacterAction state is
 * replaced rather than edited.
 */
using System.Text.Json;

namespace Rentator.Core.Studio;

public sealed class CharacterLibraryService
{
    public void EnsureDefaults(StudioProject project)
    {
        // Defaults are added only when the project has no packages at all.
        if (project.CharacterPackages.Count == 0)
            project.CharacterPackages.AddRange(CharacterPackageCatalog.Defaults());

        foreach (var avatar in project.Characters.Where(avatar => avatar.Actions.Count == 0))
        {
            // Actions and their preview keyframes are copied field by field, so later edits to an
            // avatar leave the catalog's definitions untouched. Avatars that already have actions
            // keep them and their package.
            avatar.Actions = project.CharacterPackages[0].Characters[0].Actions.Select(action => new CharacterActionDefinition
            {
                Id = action.Id,
                Name = action.Name,
                ActionKind = action.ActionKind,
                DefaultDuration = action.DefaultDuration,
                SmoothTransition = action.SmoothTransition,
                PreviewPath = action.PreviewPath,
                PreviewKeyframes = action.PreviewKeyframes.Select(frame => new Keyframe { At = frame.At, Property = frame.Property, Value = frame.Value, Easing = frame.Easing }).ToList()
            }).ToList();
            avatar.AssetPackageId = project.CharacterPackages[0].Id;
            avatar.RigKind = project.CharacterPackages[0].Characters[0].RigKind;
        }
    }

    public Layer AddCharacterToScene(StudioProject project, Scene scene, CharacterAssetDefinition definition)
    {
        // First throws if the definition has no actions; Actions here is copied from the
        // definition, not shared.
        var avatar = new CharacterAvatar
        {
            Name = definition.Name,
            AssetPackageId = project.CharacterPackages.FirstOrDefault(package => package.Characters.Any(item => item.Id == definition.Id))?.Id ?? "",
            RigKind = definition.RigKind,
            ActiveActionId = definition.Actions.First().Id,
            Actions = definition.Actions.Select(CharacterPackageCatalog.CloneAction).ToList()
        };
        // The avatar is stored before the layer is built, and the layer refers to it by
        // CharacterId. Its package id is the first package listing this definition's id, or empty
        // when none does.
        project.Characters.Add(avatar);
        // The layer gets a fixed position and size (980, 300, 340 × 460) and starts on the
        // definition's first action.
        var layer = new Layer
        {
            Name = definition.Name,
            Kind = LayerKind.Character,
            CharacterId = avatar.Id,
            Icon = "C",
            X = 980,
            Y = 300,
            Width = 340,
            Height = 460,
            CharacterAction = new CharacterActionState
            {
                PackageId = avatar.AssetPackageId,
                CharacterAssetId = definition.Id,
                ActionId = avatar.ActiveActionId,
                ActionName = definition.Actions.First().Name,
                Duration = definition.Actions.First().DefaultDuration
            }
        };
        scene.Layers.Add(layer);
        return layer;
    }

    public TimelineClip DropActionOnTimeline(StudioProject project, TimelineTrack track, Layer characterLayer, CharacterActionDefinition action, TimeSpan start)
    {
        // Preview keyframes are shifted by the clip start into absolute timeline time, and the
        // clip length is the action's default duration.
        var clip = new TimelineClip
        {
            Name = action.Name,
            LayerId = characterLayer.Id,
            Start = start,
            Duration = action.DefaultDuration,
            CharacterActionId = action.Id,
            Keyframes = action.PreviewKeyframes.Select(frame => new Keyframe
            {
                At = start + frame.At,
                Property = frame.Property,
                Value = frame.Value,
                Easing = frame.Easing
            }).ToList()
        };
        track.Clips.Add(clip);
        // A new state object replaces the old one. Package and asset ids carry over from the
        // previous state; if there is none, the package falls back to the project's first package
        // and then to an empty string.
        characterLayer.CharacterAction = new CharacterActionState
        {
            PackageId = characterLayer.CharacterAction?.PackageId ?? project.CharacterPackages.FirstOrDefault()?.Id ?? "",
            CharacterAssetId = characterLayer.CharacterAction?.CharacterAssetId ?? "",
            ActionId = action.Id,
            ActionName = action.Name,
            Duration = action.DefaultDuration
        };
        return clip;
    }

    /// <summary>
    /// Problems are returned as messages rather than thrown. An empty list means the id is set and
    /// every character has all nine action kinds.
    /// </summary>
    public IReadOnlyList<string> ValidatePackage(CharacterAssetPackage package)
    {
        var warnings = new List<string>();
        if (string.IsNullOrWhiteSpace(package.Id)) warnings.Add("Package id is required.");
        foreach (var character in package.Characters)
        {
            foreach (var required in new[] { "Idle", "Walk", "Talk", "Gesture", "Point", "React", "Enter", "Exit", "Custom" })
            {
                // Produces one warning per missing kind per character, matched case-insensitively
                // on ActionKind.
                if (character.Actions.All(action => !action.ActionKind.Equals(required, StringComparison.OrdinalIgnoreCase)))
                    warnings.Add($"{character.Name} is missing {required} action.");
            }
        }
        return warnings;
    }
}
