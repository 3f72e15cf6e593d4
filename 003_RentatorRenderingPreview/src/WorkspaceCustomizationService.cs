/*
 * Manages workspace settings held in a StudioProject. It seeds a default editing profile and
 * shortcut list when those collections are empty, and reports gestures bound to more than one
 * command. It also maps command-palette ids to layout, density and module changes that return a
 * status message, and saves the current layout as a new active profile.
 */
using System.Linq;
using Rentator.Core.Studio;

namespace Rentator.Rendering.Preview;

public sealed class WorkspaceCustomizationService
{
    /// <summary>
    /// Each collection is seeded only when empty, so existing entries are never merged with or
    /// replaced by defaults.
    /// </summary>
    public void EnsureDefaults(StudioProject project)
    {
        if (project.Settings.Workspace.Profiles.Count == 0)
            project.Settings.Workspace.Profiles.Add(WorkspaceDefaults.DefaultEditingProfile());

        if (project.Settings.Workspace.Shortcuts.Count == 0)
            project.Settings.Workspace.Shortcuts.AddRange(WorkspaceDefaults.DefaultShortcuts());
    }

    /// <summary>
    /// Blank gestures are ignored and grouping ignores case, so "Ctrl+S" and "ctrl+s" conflict. The
    /// group key keeps the spelling of the first binding seen, and three bindings give "assigned to
    /// 3 commands".
    /// </summary>
    public IReadOnlyList<ShortcutConflict> DetectShortcutConflicts(IEnumerable<ShortcutBinding> shortcuts)
    {
        return shortcuts
            .Where(item => !string.IsNullOrWhiteSpace(item.Gesture))
            .GroupBy(item => item.Gesture, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => new ShortcutConflict
            {
                Gesture = group.Key,
                CommandNames = group.Select(item => item.CommandName).ToList(),
                Explanation = $"Shortcut {group.Key} is assigned to {group.Count()} commands."
            })
            .ToList();
    }

    public string RunCommandPaletteAction(StudioProject project, string commandId)
    {
        // Defaults are seeded before dispatch, even for an unregistered id.
        EnsureDefaults(project);

        // Ids match exactly and case-sensitively; an unknown id changes nothing further and
        // returns the not-registered message.
        return commandId switch
        {
            "workspace.reset" => ResetLayout(project),
            "workspace.density.compact" => SetDensity(project, "Compact"),
            "workspace.density.comfortable" => SetDensity(project, "Comfortable"),
            "navigate.studio" => SetActiveModule(project, "Studio"),
            "navigate.export" => SetActiveModule(project, "Export"),
            "navigate.media" => SetActiveModule(project, "Media"),
            "navigate.scenes" => SetActiveModule(project, "Scenes"),
            "navigate.settings" => SetActiveModule(project, "Settings"),
            _ => $"Command '{commandId}' is not registered."
        };
    }

    public WorkspaceProfile SaveProfile(StudioProject project, string name)
    {
        // Copies each layout value into a new LayoutSettings, so later layout changes do not alter
        // the saved profile; names are not checked, so repeated saves add more profiles.
        var profile = new WorkspaceProfile
        {
            Name = name,
            Layout = new LayoutSettings
            {
                LeftPanelWidth = project.Settings.Layout.LeftPanelWidth,
                InspectorWidth = project.Settings.Layout.InspectorWidth,
                TimelineHeight = project.Settings.Layout.TimelineHeight,
                IsInspectorOpen = project.Settings.Layout.IsInspectorOpen,
                ActiveModule = project.Settings.Layout.ActiveModule
            }
        };
        project.Settings.Workspace.Profiles.Add(profile);
        project.Settings.Workspace.ActiveProfileId = profile.Id;
        return profile;
    }

    private static string ResetLayout(StudioProject project)
    {
        // Replaces the whole layout object, so ActiveModule also returns to whatever a new
        // LayoutSettings starts with.
        project.Settings.Layout = new LayoutSettings();
        return "Workspace layout reset to default.";
    }

    private static string SetDensity(StudioProject project, string density)
    {
        project.Settings.Workspace.Density = density;
        return $"Workspace density set to {density}.";
    }

    private static string SetActiveModule(StudioProject project, string module)
    {
        project.Settings.Layout.ActiveModule = module;
        return $"Command palette navigated to {module}.";
    }
}
