/*
 * Builds caption documents from supplied segments, SRT text or WebVTT text, writes them back out,
 * and edits segments in place. Every segment passes through BuildSegment, which spreads word
 * timings evenly. Split, Merge and AdjustTiming rebuild those timings whenever text or times
 * change. WebVTT import rewrites the content into SRT shape and hands it to ImportSrt, so both
 * imports share one parser and the strict timestamp format in ParseTimestamp. PreviewAt reads the
 * word timings to mark the word under the playhead.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Rentator.Core.Studio;

public sealed class CaptionWorkflowService
{
    public CaptionTrackDocument CreateManualDocument(string name, IEnumerable<(TimeSpan Start, TimeSpan End, string Text)> segments)
    {
        var document = new CaptionTrackDocument { Name = name };
        foreach (var segment in segments)
            document.Segments.Add(BuildSegment(segment.Start, segment.End, segment.Text));
        document.ProviderHooks.Add(new SpeechToTextProviderHook());
        return document;
    }

    public string ExportSrt(CaptionTrackDocument document)
    {
        var builder = new StringBuilder();
        // Cue numbers are written 1-based, and each cue ends with a blank line that ImportSrt uses
        // as the block separator.
        for (var i = 0; i < document.Segments.Count; i++)
        {
            var segment = document.Segments[i];
            builder.AppendLine((i + 1).ToString(CultureInfo.InvariantCulture));
            builder.AppendLine($"{FormatSrt(segment.Start)} --> {FormatSrt(segment.End)}");
            builder.AppendLine(segment.Text);
            builder.AppendLine();
        }
        return builder.ToString();
    }

    public CaptionTrackDocument ImportSrt(string name, string content)
    {
        var document = new CaptionTrackDocument { Name = name };
        // Blocks are separated by a line that is empty or whitespace only, and blank lines inside
        // a block are dropped.
        foreach (var block in Regex.Split(content.Trim(), @"\r?\n\s*\r?\n"))
        {
            var lines = block.Split(["\r\n", "\n"], StringSplitOptions.None).Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
            if (lines.Length < 2) continue;
            // A block whose first line already holds the arrow has no cue number, so the timing
            // line sits at index 0 rather than 1.
            var timeIndex = lines[0].Contains("-->", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
            // Blocks with no text after the timing line are skipped, and multi-line text is joined
            // with spaces.
            if (lines.Length <= timeIndex + 1) continue;
            var times = lines[timeIndex].Split("-->", StringSplitOptions.TrimEntries);
            document.Segments.Add(BuildSegment(ParseTimestamp(times[0]), ParseTimestamp(times[1]), string.Join(" ", lines.Skip(timeIndex + 1))));
        }
        document.ProviderHooks.Add(new SpeechToTextProviderHook());
        return document;
    }

    public string ExportVtt(CaptionTrackDocument document)
    {
        var builder = new StringBuilder();
        builder.AppendLine("WEBVTT");
        builder.AppendLine();
        foreach (var segment in document.Segments)
        {
            builder.AppendLine($"{FormatVtt(segment.Start)} --> {FormatVtt(segment.End)}");
            builder.AppendLine(segment.Text);
            builder.AppendLine();
        }
        return builder.ToString();
    }

    public CaptionTrackDocument ImportVtt(string name, string content)
    {
        // Every "WEBVTT" occurrence is removed, not only the header.
        var normalized = content.Replace("WEBVTT", "", StringComparison.OrdinalIgnoreCase).Trim();
        // Cue settings after the end timestamp on the same line are cut off.
        normalized = Regex.Replace(normalized, @"(-->[ \t]*\S+)[^\r\n]*", "$1");
        // Short mm:ss.fff timestamps gain an hour field, so "01:02.500" becomes "00:01:02.500".
        // The lookbehind stops a full hh:mm:ss.fff from being prefixed again.
        normalized = Regex.Replace(normalized, @"(?<![\d:])(\d{2}:\d{2}\.\d{3})", "00:$1");
        // Swaps the millisecond separator to the SRT comma, the form ImportSrt receives from SRT
        // files.
        normalized = Regex.Replace(normalized, @"(\d{2}:\d{2}:\d{2})\.(\d{3})", "$1,$2");
        return ImportSrt(name, normalized);
    }

    public CaptionSegment Split(CaptionTrackDocument document, string segmentId, TimeSpan at)
    {
        // First throws InvalidOperationException when no segment has the id.
        var segment = document.Segments.First(item => item.Id == segmentId);
        if (at <= segment.Start || at >= segment.End) throw new InvalidOperationException("Caption split must be inside the segment.");
        // The words are divided in proportion to the split point, and both halves get fresh evenly
        // spread word timings.
        var tokens = segment.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Example: five words over 0–4000ms split at 1000ms gives 1.25, so one word stays in the
        // first half. Math.Round rounds halves to even, and a cut of 0 or of all words leaves one
        // half with empty text.
        var cut = (int)Math.Round(tokens.Length * (at - segment.Start).TotalMilliseconds / (segment.End - segment.Start).TotalMilliseconds);
        var second = BuildSegment(at, segment.End, string.Join(" ", tokens.Skip(cut)));
        // Of the original's properties, only the style is carried over.
        second.StyleId = segment.StyleId;
        segment.End = at;
        segment.Text = string.Join(" ", tokens.Take(cut));
        segment.Words = BuildWords(segment.Start, segment.End, segment.Text);
        var index = document.Segments.IndexOf(segment);
        document.Segments.Insert(index + 1, second);
        return second;
    }

    public void Merge(CaptionTrackDocument document, string firstId, string secondId)
    {
        var first = document.Segments.First(item => item.Id == firstId);
        var second = document.Segments.First(item => item.Id == secondId);
        // The merged segment takes the second one's end, whatever their order in the list.
        first.End = second.End;
        first.Text = (first.Text + " " + second.Text).Trim();
        first.Words = BuildWords(first.Start, first.End, first.Text);
        document.Segments.Remove(second);
    }

    public void AdjustTiming(CaptionSegment segment, TimeSpan start, TimeSpan end)
    {
        segment.Start = start;
        // An end not after the start becomes a 100ms segment: start 2s with end 1s gives 2s–2.1s.
        segment.End = end > start ? end : start + TimeSpan.FromMilliseconds(100);
        segment.Words = BuildWords(segment.Start, segment.End, segment.Text);
    }

    public string PreviewAt(CaptionTrackDocument document, TimeSpan at, CaptionStylePreset style)
    {
        // Both ends are inclusive, so at a shared boundary the earlier segment in list order wins.
        var segment = document.Segments.FirstOrDefault(item => item.Start <= at && item.End >= at);
        if (segment is null) return "";
        // Neighbouring words share a boundary, so at that exact time both are bracketed.
        var words = segment.Words.Select(word => word.Start <= at && word.End >= at && style.PerWordHighlight ? $"[{word.Word}]" : word.Word);
        return string.Join(' ', words);
    }

    private static CaptionSegment BuildSegment(TimeSpan start, TimeSpan end, string text)
        => new() { Start = start, End = end, Text = text, Words = BuildWords(start, end, text) };

    private static List<CaptionWordTiming> BuildWords(TimeSpan start, TimeSpan end, string text)
    {
        var tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A zero or negative span is treated as 1ms so the step stays positive. Text "a b c" over
        // 0–3000ms gives 1000ms per word, and empty text gives no words.
        var totalMs = Math.Max(1, (end - start).TotalMilliseconds);
        var step = totalMs / Math.Max(1, tokens.Length);
        return tokens.Select((word, index) => new CaptionWordTiming
        {
            Word = word,
            Start = start + TimeSpan.FromMilliseconds(step * index),
            End = start + TimeSpan.FromMilliseconds(step * (index + 1))
        }).ToList();
    }

    /// <summary>
    /// The hh specifier writes only the hours component, so the days in a longer span are not
    /// shown.
    /// </summary>
    private static string FormatSrt(TimeSpan value) => value.ToString(@"hh\:mm\:ss\,fff", CultureInfo.InvariantCulture);
    private static string FormatVtt(TimeSpan value) => value.ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture);
    private static TimeSpan ParseTimestamp(string value)
    {
        value = value.Trim().Replace(',', '.');
        // Any other shape, such as a missing milliseconds part, makes ParseExact throw
        // FormatException.
        return TimeSpan.ParseExact(value, @"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture);
    }
}
