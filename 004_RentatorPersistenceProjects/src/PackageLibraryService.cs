/*
 * Adds asset package manifests to a project, imports their entries as media assets, searches those
 * imports and removes them again. Imported assets carry metadata keys (source, packageId,
 * packageAssetId) that the search, the duplicate check and the uninstall all read back, so those
 * keys tie the methods together.
 */
using Rentator.Core.Studio;

namespace Rentator.Persistence.Projects;

public sealed class PackageLibraryService
{
    public AssetPackageManifest RegisterBundledSamplePackage(StudioProject project)
    {
        // The validation result from RegisterPackage is not passed on; the caller receives the
        // manifest itself.
        AssetPackageManifest package = AssetPackageCatalog.BundledSample();
        RegisterPackage(project, package);
        return package;
    }

    public PackageValidationResult RegisterPackage(StudioProject project, AssetPackageManifest manifest)
    {
        // An invalid manifest returns before anything on the project is changed.
        PackageValidationResult validation = AssetPackageCatalog.Validate(manifest);
        if (!validation.IsValid)
            return validation;

        // Removing by Id first keeps one manifest per Id, so registering the same package again
        // replaces the earlier manifest.
        project.AssetPackages.RemoveAll(item => item.Id == manifest.Id);
        project.AssetPackages.Add(manifest);

        foreach (AssetPackageEntry packageAsset in manifest.Assets)
        {
            // Entries already imported under the same packageAssetId are skipped, so registering
            // again adds only entries that are new instead of duplicating assets.
            if (project.MediaAssets.Any(asset => asset.Metadata.TryGetValue("packageAssetId", out string? id) && id == packageAsset.Id))
                continue;

            project.MediaAssets.Add(new MediaAsset
            {
                Name = packageAsset.Name,
                Kind = packageAsset.Kind,
                SourcePath = string.Empty,
                ProjectRelativePath = packageAsset.RelativePath,
                Folder = manifest.Name,
                Tags = [.. packageAsset.Tags, "package"],
                Metadata =
                {
                    ["source"] = "package",
                    ["packageId"] = manifest.Id,
                    ["packageAssetId"] = packageAsset.Id,
                    ["packageVersion"] = manifest.Version,
                    ["license"] = manifest.License,
                    ["category"] = packageAsset.Category,
                },
            });
        }

        return validation;
    }

    public IReadOnlyList<MediaAsset> SearchPackageAssets(StudioProject project, string query)
    {
        // A query that is blank after trimming returns every package asset; otherwise the name,
        // any tag or the folder must contain it, ignoring case.
        string normalized = query.Trim();
        return project.MediaAssets
            .Where(asset => asset.Metadata.TryGetValue("source", out string? source) && source.Equals("package", StringComparison.OrdinalIgnoreCase))
            .Where(asset => string.IsNullOrWhiteSpace(normalized)
                            || asset.Name.Contains(normalized, StringComparison.OrdinalIgnoreCase)
                            || asset.Tags.Any(tag => tag.Contains(normalized, StringComparison.OrdinalIgnoreCase))
                            || (asset.Folder?.Contains(normalized, StringComparison.OrdinalIgnoreCase) ?? false))
            .OrderBy(asset => asset.Folder)
            .ThenBy(asset => asset.Name)
            .ToList();
    }

    public bool UninstallPackage(StudioProject project, string packageId)
    {
        AssetPackageManifest? package = project.AssetPackages.FirstOrDefault(item => item.Id == packageId);
        // Bundled packages and unknown ids return false and leave the project unchanged.
        if (package is null || package.IsBundled)
            return false;

        project.AssetPackages.Remove(package);
        // Removes every imported asset whose packageId metadata matches, ignoring case.
        project.MediaAssets.RemoveAll(asset => asset.Metadata.TryGetValue("packageId", out string? id) && id.Equals(packageId, StringComparison.OrdinalIgnoreCase));
        return true;
    }
}
