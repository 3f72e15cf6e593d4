/*
 * Builds the bundled character packages. One list of nine actions is generated first. Each of the
 * two characters in the single package then receives its own deep copy through CloneAction, so an
 * edit to one character's actions or keyframes never reaches the other.
 */
using System.Text.Json;

namespace Rentator.Core.Studio
{
    public static class CharacterPackageCatalog
    {
        /// <summary>
        /// Every call constructs new objects, and nothing is cached between calls.
        /// </summary>
        public static IReadOnlyList<CharacterAssetPackage> Defaults()
        {
            // Durations grow by 90 ms per position: Idle (index 0) lasts 900 ms, Talk (index 2)
            // 1080 ms and Custom (index 8) 1620 ms. Each action's Id and preview file name use its
            // lowercase name. Its preview is an actionBlend ramp from 0 to 1 over the first 140 ms
            // with CubicInOut easing.
            var actions = new[] { "Idle", "Walk", "Talk", "Gesture", "Point", "React", "Enter", "Exit", "Custom" }
                .Select((name, index) => new CharacterActionDefinition
                {
                    Id = name.ToLowerInvariant(),
                    Name = name,
                    ActionKind = name,
                    DefaultDuration = TimeSpan.FromMilliseconds(900 + index * 90),
                    SmoothTransition = true,
                    PreviewPath = $"Characters/actions/{name.ToLowerInvariant()}.webp",
                    PreviewKeyframes =
                    [
                        new Keyframe { Property = "actionBlend", Value = 0, At = TimeSpan.Zero, Easing = "CubicInOut" },
                        new Keyframe { Property = "actionBlend", Value = 1, At = TimeSpan.FromMilliseconds(140), Easing = "CubicInOut" }
                    ]
                })
                .ToList();
            return
            [
                new CharacterAssetPackage
                {
                    Id = "presenter-pack",
                    Name = "Presenter character pack",
                    Characters =
                    [
                        new CharacterAssetDefinition { Id = "studio-host-2d", Name = "Studio Host 2D", RigKind = "2D sprite rig", PreviewPath = "Characters/studio-host-2d.webp", Actions = actions.Select(CloneAction).ToList() },
                        new CharacterAssetDefinition { Id = "studio-host-3d", Name = "Studio Host 3D preview", RigKind = "3D package placeholder", PreviewPath = "Characters/studio-host-3d.webp", Actions = actions.Select(CloneAction).ToList() }
                    ]
                }
            ];
        }

        /// <summary>
        /// Copies every scalar property and rebuilds the keyframe list from fresh Keyframe
        /// instances, so the copy shares neither the list nor any keyframe with its source.
        /// </summary>
        internal static CharacterActionDefinition CloneAction(CharacterActionDefinition action) => new()
        {
            Id = action.Id,
            Name = action.Name,
            ActionKind = action.ActionKind,
            DefaultDuration = action.DefaultDuration,
            SmoothTransition = action.SmoothTransition,
            PreviewPath = action.PreviewPath,
            PreviewKeyframes = action.PreviewKeyframes.Select(frame => new Keyframe { At = frame.At, Property = frame.Property, Value = frame.Value, Easing = frame.Easing }).ToList()
        };
    }
}
