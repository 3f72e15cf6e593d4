/*
 * Checks studio-core rule helpers against fixed inputs and hand-worked expectations: media
 * classification by extension, effect-stack conflict warnings, voiceover cost and budget
 * estimates, social variant creation, asset package manifest validation and transition overlap
 * clamping. Each test builds its input, calls one static helper or factory, and compares the
 * result as a tuple or a count.
 */
using Rentator.Core.Studio;

namespace Rentator.Tests.CoreStudio;

public class CatalogRulesTests
{
    /// <summary>
    /// Matching ignores case and directory prefixes, because upper-case extensions and a path with
    /// a folder still classify. A path with no extension, or with an unlisted one, falls to
    /// Unknown.
    /// </summary>
    [Theory]
    [InlineData("clip.GIF", AssetKind.Gif)]
    [InlineData("Media/photo.PNG", AssetKind.Image)]
    [InlineData("a.webm", AssetKind.Video)]
    [InlineData("voice.opus", AssetKind.Audio)]
    [InlineData("font.woff2", AssetKind.Font)]
    [InlineData("logo.svg", AssetKind.Vector)]
    [InlineData("pack.xzynpack", AssetKind.Package)]
    [InlineData("notes.txt", AssetKind.Unknown)]
    [InlineData("no-extension", AssetKind.Unknown)]
    public void MediaIsClassifiedByExtension(string path, AssetKind kind) => Assert.Equal(kind, MediaClassifier.FromPath(path));

    /// <summary>
    /// A repeated Mask expects one warning, and so does a Mask beside a background-removal result.
    /// The last case combines both with a zero-speed ClipSpeed and expects three.
    /// </summary>
    [Theory]
    [InlineData(new[] { EffectKind.Shadow, EffectKind.Glow }, 0)]
    [InlineData(new[] { EffectKind.Mask, EffectKind.Mask }, 1)]
    [InlineData(new[] { EffectKind.Mask, EffectKind.BackgroundRemovalResult }, 1)]
    [InlineData(new[] { EffectKind.Mask, EffectKind.Mask, EffectKind.BackgroundRemovalResult, EffectKind.ClipSpeed }, 3)]
    public void EffectStacksWarnAboutConflictingEnabledEffects(EffectKind[] kinds, int warnings)
    {
        // Each kind is looked up in the default preset catalog, so every listed kind must have a
        // default preset or First throws.
        var effects = kinds.Select(kind => EffectPresetCatalog.Defaults().First(item => item.Kind == kind)).ToList();
        // Setting speed to zero makes the ClipSpeed entry invalid, and the last case counts that
        // as a warning.
        effects.Where(effect => effect.Kind == EffectKind.ClipSpeed).ToList().ForEach(effect => effect.Parameters["speed"] = 0);
        // A disabled Mask is appended to every case. The Shadow and Glow case still expects zero,
        // so disabled effects take no part in conflicts.
        effects.Add(new EffectInstance { Kind = EffectKind.Mask, IsEnabled = false });

        Assert.Equal(warnings, EffectStackValidator.Validate(effects).Count);
    }

    [Fact]
    public void VoiceoverEstimatesBillTrimmedCharactersAgainstTheRemainingBudget()
    {
        // The remaining budget is the limit minus the spend, 10 - 8.5 = 1.5.
        var settings = new VoiceoverProviderSettings { MonthlyBudgetLimit = 10, CurrentMonthSpend = 8.5m };
        var providers = VoiceoverProviderCatalog.Defaults();
        // Leading and trailing spaces are not billed: the expected character count is 2400, not
        // 2403.
        var script = "  " + new string('a', 2400) + " ";

        // 2400 characters cost 1.8 credits, which is 0.00075 each. That exceeds the 1.5 left, so
        // the estimate is over budget and requires confirmation.
        var external = VoiceoverGuardrails.Estimate(settings, providers.Single(item => item.IsExternal), script);
        settings.CurrentMonthSpend = 12.5m;
        // Spend of 12.5 is above the limit of 10, so the remaining budget floors at zero rather
        // than going negative. One character is expected to cost 0.0008, which is 0.00075 rounded
        // to four places.
        var overspent = VoiceoverGuardrails.Estimate(settings, providers.Single(item => item.IsExternal), "x");
        // The first catalog provider is expected to cost nothing and skip confirmation. It counts
        // as within budget even though the spend is past the limit.
        var local = VoiceoverGuardrails.Estimate(settings, providers[0], script);

        Assert.Equal((2400, 1.8m, 1.5m, false, true), (external.CharacterCount, external.EstimatedCredits, external.BudgetRemaining, external.IsWithinBudget, external.RequiresConfirmation));
        Assert.Equal((0.0008m, 0m, false), (overspent.EstimatedCredits, overspent.BudgetRemaining, overspent.IsWithinBudget));
        Assert.Equal((0m, false, true), (local.EstimatedCredits, local.RequiresConfirmation, local.IsWithinBudget));
    }

    [Fact]
    public void SocialVariantResizesTheCanvasAndRecordsAVariant()
    {
        var project = ProjectFactory.CreateStarterProject("Promo");
        var vertical = SocialPlatformPresetCatalog.Defaults().Single(item => item.Id == "social-9x16");

        // CreateVariant changes the project's own canvas to the preset's 540 by 960 size and
        // preset id and copies the safe zones into a new list. It also adds one variant named from
        // the project and the preset, with a three-item adaptation checklist.
        var variant = SocialVariantFactory.CreateVariant(project, vertical);

        Assert.Equal((540, 960, "social-9x16"), (project.Canvas.Width, project.Canvas.Height, project.Canvas.ActiveSocialPresetId));
        Assert.Equal(vertical.SafeZones, project.Canvas.SafeZones);
        Assert.NotSame(vertical.SafeZones, project.Canvas.SafeZones);
        Assert.Equal(("Promo - Vertical", 3), (variant.Name, variant.AdaptationChecklist.Count));
        Assert.Same(variant, Assert.Single(project.Variants));
    }

    [Fact]
    public void AssetPackagesNeedIdNameNumericVersionAndAssetPaths()
    {
        // The bundled sample manifest must pass, so the rules accept a complete package.
        Assert.True(AssetPackageCatalog.Validate(AssetPackageCatalog.BundledSample()).IsValid);
        // Id is left unset, Name is blank, Version is not numeric, and one entry lacks a path
        // while the other lacks a name. Four errors are expected, and only the version message is
        // checked word for word.
        var manifest = new AssetPackageManifest { Name = " ", Version = "one", Assets = [new AssetPackageEntry { Name = "a" }, new AssetPackageEntry { RelativePath = "b" }] };

        var result = AssetPackageCatalog.Validate(manifest);

        Assert.False(result.IsValid);
        Assert.Equal(4, result.Errors.Count);
        Assert.Contains("Package version must be semantic numeric format.", result.Errors);
    }

    /// <summary>
    /// The requested overlap is capped by the shorter clip and by the gap, then raised to the
    /// minimum. A zero-length clip, or a gap smaller than the minimum, gives zero instead, but a
    /// clip shorter than the minimum still gets the minimum.
    /// </summary>
    [Theory]
    [InlineData(3, 5, 1, 10, .2, 1)]
    [InlineData(3, 5, 8, 10, .2, 3)] // the shorter clip
    [InlineData(3, 5, .1, 10, .2, .2)] // raised to the minimum
    [InlineData(3, 5, 2, 1.5, .2, 1.5)] // capped by the gap
    [InlineData(.05, 5, 1, 10, .2, .2)] // minimum wins over a tiny clip
    [InlineData(0, 5, 1, 10, .2, 0)]
    [InlineData(3, 5, 1, .1, .2, 0)]
    public void TransitionOverlapIsClampedToClipsAndGap(double from, double to, double requested, double gap, double minimum, double expected)
    {
        // This local helper turns the double test data into TimeSpan values, because attribute
        // arguments cannot be TimeSpan.
        static TimeSpan S(double seconds) => TimeSpan.FromSeconds(seconds);

        Assert.Equal(S(expected), AiProjectTransitionTiming.ResolveIncomingOverlap(S(from), S(to), S(requested), S(gap), S(minimum)));
    }
}
