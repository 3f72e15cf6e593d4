using System.Text.Json;
using Rentator.Core.Studio;

namespace Rentator.App.Services;

/// <summary>
/// Produces the installer plan (the catalog's packaging, associations, prerequisites and
/// safeguards) and records it as install-simulation.json under the app data root, where the dev install
/// simulation and the support bundle find it.
/// </summary>
public sealed class InstallerPlanningService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _appDataRoot;

    public InstallerPlanningService(string appDataRoot)
    {
        _appDataRoot = appDataRoot;
    }

    public InstallerPlan Plan()
    {
        var plan = DesktopExperienceCatalog.InstallerPlan();
        var recordPath = Path.Combine(_appDataRoot, plan.DevInstallSimulationPath.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(recordPath)!);
        File.WriteAllText(recordPath, JsonSerializer.Serialize(plan, JsonOptions));
        return plan;
    }
}
