/*
 * Tests two pieces of editor workflow state. Onboarding progress tracks completed steps, skipping
 * and completion. The inspector drawer picks a tab for the selected layer, reports invalid values
 * and tracks edits. Both are mutable state objects that the service methods change in place, so
 * each assert reads the same object after a call.
 */
using Rentator.Core.Studio;

namespace Rentator.Tests.CoreStudio;

public class OnboardingAndInspectorTests
{
    [Fact]
    public void OnboardingCompletesAfterEveryStepAndASkipIsCancelledByFinishing()
    {
        var steps = DesktopExperienceCatalog.OnboardingSteps();
        var state = OnboardingWorkflow.Reset(steps);
        // A reset state holds all five catalog steps, with the first one active.
        Assert.Equal(("choose-sample", 5, false), (state.ActiveStepId, state.Steps.Count, state.IsComplete));

        OnboardingWorkflow.CompleteStep(state, "choose-sample");
        OnboardingWorkflow.Skip(state);
        // Skipping marks the state as skipped but keeps its progress, and the active step has
        // already moved past the completed one.
        Assert.Equal(("edit-scene", true, false), (state.ActiveStepId, state.IsSkipped, state.IsComplete));

        foreach (var step in steps.Skip(1))
            OnboardingWorkflow.CompleteStep(state, step.Id);

        // Completing every remaining step finishes onboarding and clears the earlier skip.
        Assert.Equal((true, false), (state.IsComplete, state.IsSkipped));
        Assert.NotNull(state.CompletedAt);
        OnboardingWorkflow.CompleteStep(state, "extra-step");
        // An unknown step id is appended as a new step rather than rejected.
        Assert.Equal(6, state.Steps.Count);
        Assert.False(OnboardingWorkflow.Reset(steps).IsComplete);
        // An empty step list never counts as complete.
        Assert.False(OnboardingWorkflow.EnsureSteps(new OnboardingState(), []).IsComplete);
    }

    [Fact]
    public void InspectorOpensTheSelectionsTabWithItsValidationAndTracksDirtyEdits()
    {
        var project = ProjectFactory.CreateStarterProject();
        var title = project.Scenes[0].Layers[0];
        (title.Width, title.Opacity) = (0, 1.5);
        project.Settings.ReducedMotion = true;
        var inspector = new InspectorDrawerService();

        var state = inspector.BuildForSelection(project);

        // A text layer opens the Text tab, a freshly built state is clean, and reduced motion is
        // copied from the project settings.
        Assert.Equal(("Text", false, true), (state.ActiveTab, state.IsDirty, state.ReducedMotion));
        Assert.Equal(["Width", "Opacity"], state.ValidationMessages.Select(item => item.PropertyName));
        inspector.MarkDirty(state, "Width");
        Assert.True(state.IsDirty);
        // Marking a property dirty removes that property's message, leaving only Opacity.
        Assert.Equal("Opacity", Assert.Single(state.ValidationMessages).PropertyName);

        new CanvasEditorService().SelectLayer(project, project.Scenes[0].Layers[2].Id);
        Assert.Equal("Character", inspector.BuildForSelection(project).ActiveTab);
        project.Selection.ActiveLayerId = "gone";
        // An active id that matches no layer falls back to the Scene tab. The second assert reads
        // the state built earlier and expects its messages to be gone.
        Assert.Equal(("Scene", 0), (inspector.BuildForSelection(project).ActiveTab, state.ValidationMessages.Count));
    }

    [Fact]
    public void ResettingLayerDefaultsKeepsPositionAndSize()
    {
        var layer = new Layer { X = 5, Width = 50, Opacity = .3, Rotation = 45, ScaleX = 2, ScaleY = 3, Crop = { Left = .2 } };

        // Reset returns opacity, rotation, scale and crop to their defaults but leaves position
        // and size as they were.
        new InspectorDrawerService().ResetLayerDefaults(layer);

        Assert.Equal((5d, 50d, 1d, 0d, 1d, 1d, 0d), (layer.X, layer.Width, layer.Opacity, layer.Rotation, layer.ScaleX, layer.ScaleY, layer.Crop.Left));
    }
}
