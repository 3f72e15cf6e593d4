/*
 * Code-behind of a user control whose only logic moves a voice of the AI project plan one place,
 * passing two voice ids to the window's view model.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Rentator.App.ViewModels;

namespace Rentator.App.Views;

public partial class AiProjectComposerDialogs : UserControl
{
    public AiProjectComposerDialogs()
    {
        InitializeComponent();
    }

    /// <summary>▲/▼ on a plan voice: moves it onto its neighbour's place (Tag -1 or 1).</summary>
    private void OnMoveAiProjectVoice(object sender, RoutedEventArgs e)
    {
        // The target index is the voice's index plus the Tag step, so ▲ on the first voice or ▼ on
        // the last falls out of range and does nothing.
        if (DataContext is MainWindowViewModel { AiProjectPlan: { } plan } viewModel
            && sender is FrameworkElement { DataContext: AiProjectVoicePlanViewModel voice, Tag: string step }
            && plan.Voices.IndexOf(voice) + int.Parse(step, CultureInfo.InvariantCulture) is var target && target >= 0 && target < plan.Voices.Count)
        {
            viewModel.MoveAiProjectVoice(voice.VoiceId, plan.Voices[target].VoiceId);
        }
    }
}
