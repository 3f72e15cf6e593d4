/*
 * Checks CaptionWorkflowService on the two-segment manual document built by Manual: word timing,
 * SRT and WebVTT export and import, split, merge, timing changes and the karaoke preview. Each
 * test builds its own document, because split and merge change segments in place.
 */
using Rentator.Core.Studio;

namespace Rentator.Tests.CoreStudio;

public class CaptionWorkflowServiceTests
{
    private readonly CaptionWorkflowService _captions = new();

    private CaptionTrackDocument Manual() => _captions.CreateManualDocument("Talk", [
        (TimeSpan.Zero, TimeSpan.FromMilliseconds(900), "one two three"),
        (TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2.5), "four")]);

    [Fact]
    public void ManualDocumentSpreadsWordsEvenlyAndHasASpeechToTextHook()
    {
        // The 900 ms first cue has three words, so each word gets 300 ms.
        var document = Manual();

        Assert.Equal([(0d, 300d), (300d, 600d), (600d, 900d)], document.Segments[0].Words.Select(word => (word.Start.TotalMilliseconds, word.End.TotalMilliseconds)));
        Assert.False(Assert.Single(document.ProviderHooks).Enabled);
    }

    [Fact]
    public void SrtAndVttExportsReadBackToTheSameSegments()
    {
        var document = Manual();

        // SRT numbers its cues and uses a comma before the milliseconds, while WebVTT starts with
        // a WEBVTT header and a blank line and uses a dot. Reading each export back must give the
        // same starts, ends and texts.
        var srt = _captions.ExportSrt(document);
        var vtt = _captions.ExportVtt(document);

        Assert.StartsWith("1" + Environment.NewLine + "00:00:00,000 --> 00:00:00,900" + Environment.NewLine + "one two three", srt);
        Assert.StartsWith("WEBVTT" + Environment.NewLine + Environment.NewLine + "00:00:00.000 --> 00:00:00.900", vtt);
        foreach (var read in new[] { _captions.ImportSrt("s", srt), _captions.ImportVtt("v", vtt) })
            Assert.Equal(document.Segments.Select(item => (item.Start, item.End, item.Text)), read.Segments.Select(item => (item.Start, item.End, item.Text)));
    }

    [Fact]
    public void ImportJoinsMultiLineCuesAcceptsCuesWithoutIndexAndRejectsBadTimes()
    {
        // The first cue has no index line and two text lines, which are joined with a space. The
        // block holding only 7 yields no segment, and the trailing CRLF stays out of the text.
        var document = _captions.ImportSrt("x", "00:00:01,000 --> 00:00:02,500\nfirst\nline\n\n7\n\n2\n00:00:03,000 --> 00:00:04,000\nnext\r\n");

        Assert.Equal(["first line", "next"], document.Segments.Select(item => item.Text));
        Assert.Equal(TimeSpan.FromSeconds(2.5), document.Segments[0].End);
        // A one-digit hour is rejected.
        Assert.Throws<FormatException>(() => _captions.ImportSrt("x", "1\n0:00:01,000 --> 00:00:02,000\nbad"));
        // WebVTT may leave out the hours and put cue settings after the end time.
        var cue = Assert.Single(_captions.ImportVtt("v", "WEBVTT\n\n00:01.000 --> 00:02.500 align:start\nshort\n").Segments);
        Assert.Equal((TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2.5), "short"), (cue.Start, cue.End, cue.Text));
    }

    [Fact]
    public void SplitMergeAndTimingRebuildWords()
    {
        var document = Manual();
        var first = document.Segments[0];

        // Splitting at 450 ms ends the first segment there and starts the new one there; "one two"
        // stays and "three" moves.
        var second = _captions.Split(document, first.Id, TimeSpan.FromMilliseconds(450));
        Assert.Equal((TimeSpan.FromMilliseconds(450), TimeSpan.FromMilliseconds(450), 3), (first.End, second.Start, document.Segments.Count));
        Assert.Equal(("one two", "three"), (first.Text, second.Text));
        // 450 ms is now the first segment's end, so splitting there again throws.
        Assert.Throws<InvalidOperationException>(() => _captions.Split(document, first.Id, TimeSpan.FromMilliseconds(450)));

        // Merging "three" (450–900 ms) with "four" (1–2.5 s) keeps the later end and both words.
        _captions.Merge(document, second.Id, document.Segments[2].Id);
        Assert.Equal(("three four", TimeSpan.FromSeconds(2.5), 2), (second.Text, second.End, second.Words.Count));

        // Passing 1 s for both arguments ends the segment at 1.1 s, and its last word is made to
        // end there too, to three places.
        _captions.AdjustTiming(first, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        Assert.Equal(TimeSpan.FromMilliseconds(1100), first.End);
        Assert.Equal(1100, first.Words[^1].End.TotalMilliseconds, 3);
    }

    [Theory]
    [InlineData(350, true, "one [two] three")]
    [InlineData(350, false, "one two three")]
    [InlineData(950, true, "")]
    public void KaraokePreviewHighlightsTheCurrentWord(int atMs, bool perWord, string expected)
    {
        var style = new CaptionStylePreset { PerWordHighlight = perWord };

        // At 350 ms, "two" (300–600 ms) is bracketed only with per-word highlight on. At 950 ms
        // the playhead falls in the gap between 900 ms and 1 s, so the preview is empty.
        Assert.Equal(expected, _captions.PreviewAt(Manual(), TimeSpan.FromMilliseconds(atMs), style));
    }
}
