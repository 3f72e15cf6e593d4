/*
 * Holds the product plan as plain data objects. DesktopFeatureMap.CreateDefault fills a
 * ProductFeatureMap with three personas, eighteen feature areas, three non-goals and three desktop
 * constraints. Each area is built through the private Area helper, which copies its string arrays
 * into lists. Areas point to one another only by name strings in Dependencies. LayerAnimationState
 * is a separate value snapshot of a layer's visual properties, taken through FromLayer.
 */
using System.Collections.Generic;
using System.Linq;

namespace Rentator.Core.Studio
{
    /// <summary>
    /// Top-level container for the plan. Every list starts empty rather than null, so a map created
    /// with new can be enumerated at once.
    /// </summary>
    public sealed class ProductFeatureMap
    {
        /// <summary>
        /// CreateDefault replaces this short default with a longer sentence. Only a map built
        /// directly with new keeps this text.
        /// </summary>
        public string ProductDirection { get; set; } = "Windows desktop animation editor";
        public List<ProductPersona> Personas { get; set; } = [];
        /// <summary>
        /// The default map's order follows neither milestone nor dependency. For example, Social
        /// presets depends on Export, which comes last, and an M2 area follows several M3 areas.
        /// </summary>
        public List<FeatureArea> Areas { get; set; } = [];
        public List<string> NonGoals { get; set; } = [];
        public List<string> DesktopConstraints { get; set; } = [];
    }

    /// <summary>
    /// Describes a target user by name, need and typical workflow, all as free text.
    /// </summary>
    public sealed class ProductPersona
    {
        public string Name { get; set; } = "";
        public string Need { get; set; } = "";
        public string Workflow { get; set; } = "";
    }

    /// <summary>
    /// One planned area of the editor. All of its members are strings or string lists with no
    /// validation.
    /// </summary>
    public sealed class FeatureArea
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Free-text label such as "M2 Editing core". Areas are tied to a milestone only by
        /// matching this text.
        /// </summary>
        public string Milestone { get; set; } = "";
        public List<string> Capabilities { get; set; } = [];
        /// <summary>
        /// Names of the areas this one builds on. In the default map, every entry except the
        /// literal "none" on Foundation equals another area's Name.
        /// </summary>
        public List<string> Dependencies { get; set; } = [];
        /// <summary>
        /// Observable outcomes that show the area is done, such as "layout restores".
        /// </summary>
        public List<string> AcceptanceSignals { get; set; } = [];
    }

    /// <summary>
    /// Static factory for the built-in plan. It keeps no state, so every call builds a separate
    /// map.
    /// </summary>
    public static class DesktopFeatureMap
    {
        /// <summary>
        /// Returns a new, fully populated instance on each call. A caller can therefore edit or
        /// append to the lists without affecting maps returned by other calls.
        /// </summary>
        public static ProductFeatureMap CreateDefault() => new()
        {
            ProductDirection = "A polished, local-first Windows desktop editor with CreateStudio-like breadth, implemented as original Rentator workflows.",
            Personas =
            [
                new ProductPersona { Name = "Solo marketer", Need = "Create short product explainers without a production team.", Workflow = "Start from a template, replace media, record voiceover, add captions, export social presets." },
                new ProductPersona { Name = "Course creator", Need = "Build repeatable lessons with characters, whiteboard reveals, and clean audio.", Workflow = "Reuse avatars and scene templates, synchronize narration, and export HD lessons." },
                new ProductPersona { Name = "Agency editor", Need = "Manage many branded projects offline with predictable files and recovery.", Workflow = "Duplicate client projects, relink assets, batch exports, and attach support bundles." }
            ],
            Areas =
            [
                Area("Foundation", "M1 Desktop shell", ["WPF/MVVM shell", "dockable panels", "command palette", "theme tokens", "layout persistence"], ["none"], ["opens to editor shell", "layout restores", "no business logic in code-behind"]),
                Area("Project system", "M1 Desktop shell", ["xzynproj files", "autosave", "snapshots", "duplicate", "recent projects", "recovery"], ["Foundation"], ["state survives restart", "duplicate has independent media package", "autosave recovers unsaved edits"]),
                Area("Media library", "M2 Editing core", ["imports", "thumbnails", "metadata", "tags", "favorites", "folders", "relink", "drag to canvas"], ["Project system"], ["large imports report cancellable progress", "search remains smooth at 1,000 assets"]),
                Area("Canvas and layers", "M2 Editing core", ["scene graph", "selection", "snapping", "guides", "grouping", "crop", "mask", "alignment"], ["Foundation", "Project system"], ["direct manipulation persists", "inspectors edit selected objects"]),
                Area("Timeline", "M2 Editing core", ["multi-track clips", "keyframes", "markers", "scrubbing", "zoom", "playhead", "history"], ["Canvas and layers"], ["preview state stays synchronized with timeline"]),
                Area("Characters", "M3 Motion systems", ["custom avatars", "saved variants", "actions", "voice hooks", "phoneme metadata"], ["Media library", "Timeline"], ["custom character is reusable", "lipsync metadata is testable"]),
                Area("Doodle and whiteboard", "M3 Motion systems", ["sketch reveal", "hand style", "stroke speed", "direction", "pause timing", "whiteboard templates"], ["Canvas and layers", "Timeline"], ["static composition previews as reveal animation", "export plan matches preview"]),
                Area("Effects", "M3 Motion systems", ["effects stack", "shadow", "blur", "glow", "color adjust", "feather", "mask", "clip speed", "presets"], ["Canvas and layers", "Timeline"], ["effect stack serializes", "invalid combinations produce warnings"]),
                Area("Transitions", "M3 Motion systems", ["scene changes", "object entrances", "object exits", "preset browser", "favorites", "scrubbing"], ["Timeline", "Effects"], ["duration/easing editable after application", "export timing follows preview"]),
                Area("Audio", "M3 Motion systems", ["audio import", "recording", "waveforms", "trim", "split", "fades", "volume automation", "ducking", "manual voiceover"], ["Media library", "Timeline"], ["waveforms generate async", "audio clips stay in sync"]),
                Area("Voiceover and TTS", "M3 Motion systems", ["provider abstraction", "manual recorder", "script segments", "voice/language metadata", "cost estimates", "external confirmation guardrails"], ["Audio", "Timeline"], ["manual path has no provider spend", "external calls require explicit confirmation", "provider secrets stay out of project files"]),
                Area("Lipsync", "M3 Motion systems", ["character audio assignment", "local mouth cue generation", "manual cue corrections", "preview/export timing lock"], ["Characters", "Audio", "Timeline"], ["talking character syncs to recorded voice", "cue data serializes", "preview and export share cue timing"]),
                Area("AI-assisted tools", "M3 Motion systems", ["scene builder", "background removal", "image cleanup", "captioning", "asset suggestions", "preview accept/reject", "credit estimates"], ["Media library", "Canvas and layers"], ["background removal is non-destructive", "AI can be disabled", "external estimates require confirmation"]),
                Area("Social presets", "M4 Publish", ["16:9", "9:16", "1:1", "4:5", "21:9", "safe zones", "aspect variants", "adaptation checklist"], ["Canvas and layers", "Export"], ["variant duplication preserves project data", "canvas safe zones update per preset"]),
                Area("Workspace customization", "M2 Editing core", ["panel resize", "drawer pinning", "layout reset", "workspace profiles", "density modes", "shortcut map", "command palette"], ["Foundation"], ["layout survives restart", "command palette runs editor commands", "shortcut conflicts are explained"]),
                Area("Performance", "M2 Editing core", ["async thumbnails", "waveform cache", "preview cache", "quality scaling", "lazy loading", "cache clearing"], ["Media library", "Timeline", "Canvas and layers"], ["imports remain non-blocking", "moderate projects keep smooth timeline/canvas interactions", "caches can be cleared"]),
                Area("Asset packages", "M2 Editing core", ["manifest validation", "bundled library", "offline packs", "categories", "license metadata", "uninstall flow", "package browser"], ["Media library"], ["bundled package loads automatically", "package assets are searchable", "manifest validation exists"]),
                Area("Export", "M4 Publish", ["HD/4K render queue", "MP4", "MOV", "GIF", "WebM", "image sequence", "quality profiles", "safe zones", "history", "diagnostics", "cancel/retry", "watermarks off"], ["Timeline", "Effects", "Transitions", "Audio"], ["render queue records diagnostics and support-bundle evidence"])
            ],
            NonGoals =
            [
                "Do not copy CreateStudio branding, proprietary assets, or UI text.",
                "Do not rely on the archived discarded web proof of concept.",
                "Do not expose provider secrets in the desktop client."
            ],
            DesktopConstraints =
            [
                "Windows-first WPF on modern .NET with MVVM.",
                "Local-first project files and app-data preferences.",
                "High-DPI, keyboard-first, accessibility, reduced-motion, and offline operation from the foundation."
            ]
        };

        /// <summary>
        /// Parameters are positional and all of type string[], so swapping capabilities and
        /// dependencies would still compile. ToList gives each area its own lists, so later changes
        /// to the area do not touch the arrays passed in, and the reverse also holds. A null array
        /// makes ToList throw.
        /// </summary>
        private static FeatureArea Area(string name, string milestone, string[] capabilities, string[] dependencies, string[] acceptanceSignals) => new()
        {
            Name = name,
            Milestone = milestone,
            Capabilities = capabilities.ToList(),
            Dependencies = dependencies.ToList(),
            AcceptanceSignals = acceptanceSignals.ToList()
        };
    }

    /// <summary>
    /// Immutable snapshot of the values that drive a layer's preview look. Being a record, two
    /// snapshots with equal fields compare equal, which lets callers detect a change by comparison.
    /// </summary>
    public sealed record LayerAnimationState(double X, double Y, double ScaleX, double ScaleY, double Opacity, double Rotation, double BlurRadius, string? FillColor)
    {
        /// <summary>
        /// Copies the current values, so later edits to the layer do not change the snapshot.
        /// FillColor comes from the "previewFill" metadata entry and is null when that key is
        /// absent.
        /// </summary>
        public static LayerAnimationState FromLayer(Layer layer) => new(layer.X, layer.Y, layer.ScaleX, layer.ScaleY, layer.Opacity, layer.Rotation, layer.BlurRadius, layer.Metadata.TryGetValue("previewFill", out var fill) ? fill : null);
    }
}
