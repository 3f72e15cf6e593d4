/*
 * Exercises character handling: seeding default avatars from the presenter package, placing a
 * character on a scene as a layer, dropping a package action onto a track as a timed clip, and
 * validating that each character in a package carries every required action. Avatars are built
 * from package definitions, and the first test checks that they receive copies rather than shared
 * action objects.
 */
using Rentator.Core.Studio;

namespace Rentator.Tests.CoreStudio;

public class CharacterLibraryServiceTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so this service never carries state from
    /// one test to the next.
    /// </summary>
    private readonly CharacterLibraryService _characters = new();

    [Fact]
    public void DefaultsGiveAvatarsTheirOwnCopyOfThePackageActions()
    {
        var project = new StudioProject { Characters = [new CharacterAvatar { Name = "Bare" }] };

        _characters.EnsureDefaults(project);
        var avatar = project.Characters[0];
        // Editing the avatar's preview keyframe must not alter the package definition, whose
        // matching keyframe is still expected to read 1.
        avatar.Actions[0].PreviewKeyframes[1].Value = 0.5;

        // A bare avatar with only a name gets the presenter package id, the 2D sprite rig kind and
        // all nine actions.
        Assert.Equal(("presenter-pack", "2D sprite rig", 9), (avatar.AssetPackageId, avatar.RigKind, avatar.Actions.Count));
        Assert.Equal(1, project.CharacterPackages[0].Characters[0].Actions[0].PreviewKeyframes[1].Value);
    }

    [Fact]
    public void AddingACharacterCreatesItsAvatarAndALayerInTheFirstAction()
    {
        var project = ProjectFactory.CreateBlankProject();
        // The 3D host is picked to show that the layer's action records the chosen definition
        // rather than the first one.
        var definition = project.CharacterPackages[0].Characters.Single(item => item.Id == "studio-host-3d");

        // The avatar starts on the idle action, and the layer's character action starts as Idle
        // lasting 900 milliseconds.
        var layer = _characters.AddCharacterToScene(project, project.Scenes[0], definition);

        var avatar = project.Characters.Single();
        Assert.Equal((LayerKind.Character, avatar.Id), (layer.Kind, layer.CharacterId));
        Assert.Equal(("presenter-pack", "idle"), (avatar.AssetPackageId, avatar.ActiveActionId));
        Assert.Equal(("presenter-pack", "studio-host-3d", "Idle", TimeSpan.FromMilliseconds(900)), (layer.CharacterAction!.PackageId, layer.CharacterAction.CharacterAssetId, layer.CharacterAction.ActionName, layer.CharacterAction.Duration));
        Assert.Contains(layer, project.Scenes[0].Layers);
    }

    [Fact]
    public void DroppingAnActionAddsATimedClipAndSwitchesTheLayersAction()
    {
        var project = ProjectFactory.CreateBlankProject();
        var definition = project.CharacterPackages[0].Characters[0];
        var layer = _characters.AddCharacterToScene(project, project.Scenes[0], definition);
        var talk = definition.Actions.Single(action => action.Id == "talk");

        // The clip is dropped at two seconds and lasts 1080 milliseconds. Its two keyframes are
        // offset from the clip start, giving 2000 and 2140 milliseconds on the timeline.
        var clip = _characters.DropActionOnTimeline(project, project.TimelineTracks[0], layer, talk, TimeSpan.FromSeconds(2));

        Assert.Equal((layer.Id, "talk", TimeSpan.FromSeconds(2), TimeSpan.FromMilliseconds(1080)), (clip.LayerId, clip.CharacterActionId, clip.Start, clip.Duration));
        Assert.Equal([2000d, 2140d], clip.Keyframes.Select(frame => frame.At.TotalMilliseconds));
        // Dropping also switches the layer's current action to Talk and keeps the asset id of the
        // 2D host picked above.
        Assert.Equal(("talk", "Talk", "studio-host-2d"), (layer.CharacterAction!.ActionId, layer.CharacterAction.ActionName, layer.CharacterAction.CharacterAssetId));
    }

    [Fact]
    public void PackageValidationNamesEachMissingRequiredAction()
    {
        var package = CharacterPackageCatalog.Defaults()[0];
        // The stock package must validate with no messages before it is altered.
        Assert.Empty(_characters.ValidatePackage(package));

        package.Id = " ";
        var host = package.Characters[0];
        host.Actions.RemoveAll(action => action.ActionKind is "Walk" or "Exit");
        // Upper-casing the Idle kind produces no message in the expected list, so kind matching
        // ignores case. Messages come in order: the package id first, then one per missing kind,
        // named with the character's display name.
        host.Actions[0].ActionKind = "IDLE";

        Assert.Equal(["Package id is required.", "Studio Host 2D is missing Walk action.", "Studio Host 2D is missing Exit action."], _characters.ValidatePackage(package));
    }
}
