using Rentator.App.ViewModels;
using Rentator.Core.Studio;

namespace Rentator.App.Tests.ViewModels;

public sealed class ItemViewModelTests
{
    [Fact]
    public void MediaBrowser_OnlyRealSubfoldersCanBeRenamed()
    {
        Assert.True(MediaBrowserItemViewModel.ForFolder("Clips", "Shots/Clips").CanRenameFolder);
        Assert.False(MediaBrowserItemViewModel.ForFolder("Up one level", "Shots", isParentFolder: true).CanRenameFolder);
        Assert.False(MediaBrowserItemViewModel.ForAsset(new MediaAsset(), "/root").CanRenameFolder);
    }

    [Theory]
    // 2 s at a 10 s boundary, 50 px/s, lane 2 of stride 82 with a 44 px row offset.
    [InlineData(false, 450, 100)] // centred: 9 s to 11 s
    [InlineData(true, 400, 100)]  // overlap: 8 s to 10 s
    public void TransitionAffordance_CoversTheTransitionWindow(bool usesOverlap, double left, double width)
    {
        var affordance = new TimelineTransitionAffordanceViewModel("t", 2, "a", "b", "A", "B", "x", "Fade", "fade", null, null,
            TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(2), usesOverlap, true, 50, 82, 44);

        Assert.Equal((left, width, 208d), (affordance.Left, affordance.Width, affordance.Top));
        // Near zero the window is cut at the timeline start.
        affordance.UpdateGeometry(TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(2), 50, 82);
        Assert.Equal(0, affordance.Left);
        Assert.Equal(usesOverlap ? 25 : 75, affordance.Width);
    }
}
