/*
 * Tests the package library on in-memory projects: registering a bundled sample and custom
 * manifests, searching package assets, uninstalling, and rejecting invalid manifests. Each
 * registered package asset appears as a project media asset carrying package metadata. That media
 * asset stays when a package with the same id replaces the record.
 */
using Rentator.Core.Studio;
using Rentator.Persistence.Projects;

namespace Rentator.Tests.Persistence;

public sealed class PackageLibraryServiceTests
{
    private readonly PackageLibraryService _packages = new();

    /// <summary>
    /// Builds a manifest with one vector asset. The theory below sets version, name or asset path
    /// to a bad value.
    /// </summary>
    private static AssetPackageManifest Custom(string version = "2.1", string name = "Brand kit", string assetPath = "Brand/logo.svg") => new()
    {
        Id = "brand-kit",
        Name = name,
        Version = version,
        License = "Team only",
        Assets = [new AssetPackageEntry { Id = "logo", Name = "Logo", Kind = AssetKind.Vector, RelativePath = assetPath, Category = "Logos", Tags = ["brand"] }]
    };

    [Fact]
    public void RegisterSearchUninstall_BundledPackageStays()
    {
        var project = ProjectFactory.CreateBlankProject("Packages");
        var bundled = _packages.RegisterBundledSamplePackage(project);
        Assert.True(_packages.RegisterPackage(project, Custom()).IsValid);

        // The query is trimmed and matched regardless of case. The hit uses the package name as
        // its folder and carries the package id, asset id, version, license and category in its
        // metadata.
        var logo = Assert.Single(_packages.SearchPackageAssets(project, " BRAND "));
        Assert.Equal(("Brand kit", "brand-kit", "logo", "2.1", "Team only", "Logos"),
            (logo.Folder, logo.Metadata["packageId"], logo.Metadata["packageAssetId"], logo.Metadata["packageVersion"], logo.Metadata["license"], logo.Metadata["category"]));
        // The asset's own tag is followed by an added "package" tag.
        Assert.Equal(new[] { "brand", "package" }, logo.Tags);
        // An empty query returns every package asset: all the bundled ones plus the logo.
        Assert.Equal(bundled.Assets.Count + 1, _packages.SearchPackageAssets(project, "").Count);

        // The bundled package cannot be uninstalled. The custom one can, only once, and its media
        // asset goes with it.
        Assert.False(_packages.UninstallPackage(project, bundled.Id));
        Assert.True(_packages.UninstallPackage(project, "brand-kit"));
        Assert.False(_packages.UninstallPackage(project, "brand-kit"));
        Assert.Equal(bundled.Assets.Select(asset => asset.Id).Order(), project.MediaAssets.Select(asset => asset.Metadata["packageAssetId"]).Order());
        Assert.Equal(bundled, Assert.Single(project.AssetPackages));
    }

    [Theory]
    [InlineData("", "Brand kit", "Brand/logo.svg", "Package version must be semantic numeric format.")]
    [InlineData("1.0", "", "Brand/logo.svg", "Package name is required.")]
    [InlineData("1.0", "Brand kit", " ", "Every package asset requires a name and relative path.")]
    public void Register_InvalidManifestChangesNothing(string version, string name, string assetPath, string error)
    {
        var project = new StudioProject();

        var result = _packages.RegisterPackage(project, Custom(version, name, assetPath));

        // Each broken manifest gives exactly one error and adds neither a package nor media.
        Assert.Equal((false, error), (result.IsValid, Assert.Single(result.Errors)));
        Assert.Empty(project.AssetPackages);
        Assert.Empty(project.MediaAssets);
    }

    [Fact]
    public void Register_SameIdReplacesThePackageButKeepsImportedAssets()
    {
        var project = new StudioProject();
        _packages.RegisterPackage(project, Custom("1.0"));

        // The same id replaces the package record, but the media asset imported at version 1.0
        // remains and no second one is added.
        _packages.RegisterPackage(project, Custom("2.0"));

        Assert.Equal("2.0", Assert.Single(project.AssetPackages).Version);
        Assert.Equal("1.0", Assert.Single(project.MediaAssets).Metadata["packageVersion"]);
    }
}
