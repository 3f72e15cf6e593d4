/*
 * Builds the inspector state for the selected layer by mutating and returning the project's own
 * Inspector object, not a new one. BuildForSelection clears old messages, finds the selected layer
 * across all scenes, picks a tab from its kind and records width and opacity errors. MarkDirty
 * flags later edits and drops that property's messages.
 */
using System.Linq;

namespace Rentator.Core.Studio
{
    public sealed class InspectorDrawerService
    {
        public InspectorDrawerState BuildForSelection(StudioProject project)
        {
            // Clearing first keeps messages from a previous selection from carrying over to the
            // new one.
            project.Inspector.ValidationMessages.Clear();
            // Scenes and their layers are searched in order and the first Id match wins, so a
            // duplicate Id resolves to the earliest scene.
            var item = project.Scenes.SelectMany(scene => scene.Layers).FirstOrDefault(layer => layer.Id == project.Selection.ActiveLayerId);
            // When nothing matches, the method returns early on the Scene tab and leaves IsDirty
            // and ReducedMotion as they were.
            if (item is null)
            {
                project.Inspector.ActiveTab = "Scene";
                return project.Inspector;
            }
            // Any kind other than the four listed maps to the Object tab.
            project.Inspector.ActiveTab = item.Kind switch
            {
                LayerKind.Text => "Text",
                LayerKind.Media => "Media",
                LayerKind.Character => "Character",
                LayerKind.Audio => "Audio",
                _ => "Object"
            };
            if (item.Width <= 0)
            {
                project.Inspector.ValidationMessages.Add(new InspectorValidationMessage { PropertyName = "Width", Severity = "Error", Message = "Width must be greater than zero." });
            }
            // The range is inclusive, so 0 and 1 both pass.
            if (item.Opacity is < 0 or > 1)
            {
                project.Inspector.ValidationMessages.Add(new InspectorValidationMessage { PropertyName = "Opacity", Severity = "Error", Message = "Opacity must stay between 0 and 1." });
            }
            // A fresh build counts as unedited.
            project.Inspector.IsDirty = false;
            project.Inspector.ReducedMotion = project.Settings.ReducedMotion;
            return project.Inspector;
        }

        public void MarkDirty(InspectorDrawerState state, string propertyName)
        {
            state.IsDirty = true;
            // Editing Width drops only the Width error; an Opacity error stays until the next
            // BuildForSelection.
            state.ValidationMessages.RemoveAll(item => item.PropertyName == propertyName);
        }

        /// <summary>
        /// Position, size and other properties are left untouched.
        /// </summary>
        public void ResetLayerDefaults(Layer layer)
        {
            layer.Opacity = 1;
            layer.Rotation = 0;
            layer.ScaleX = 1;
            layer.ScaleY = 1;
            layer.Crop = new CropBounds();
        }
    }
}
