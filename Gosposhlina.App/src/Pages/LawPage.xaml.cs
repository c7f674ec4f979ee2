/*
 * Shows a law text in a rich text block, bolds numbered points and the text after " - "
 * separators, turns lines starting with "Статья " into headings, and highlights search matches
 * that come from the view model. LoadDocument runs once at construction and builds a single
 * paragraph of runs. It records where each run starts in the text so that a match offset can later
 * be turned into a position on screen. While the page is loaded, view-model events redraw the
 * highlights and scroll to a requested match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Gosposhlina.Core.Law;
using Gosposhlina.App.ViewModels;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Gosposhlina.App.Pages;

public sealed partial class LawPage : Page
{
    public LawViewModel Vm { get; } = new();

    /// <summary>
    /// Entries are added in ascending offset order, and ScrollToMatch's LastOrDefault lookup
    /// depends on that order.
    /// </summary>
    private readonly List<(int StartIndex, Run Run)> _documentRuns = new();

    public static Visibility BoolToVisibility(bool value)
        => value ? Visibility.Visible : Visibility.Collapsed;

    public LawPage()
    {
        InitializeComponent();
        LoadDocument();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Subscribing here and unsubscribing in Page_Unloaded stops an unloaded page from
        // reacting. The immediate redraw shows any matches that already exist.
        Vm.MatchesChanged += OnMatchesChanged;
        Vm.RequestScrollToMatch += OnRequestScrollToMatch;
        ApplyHighlighters();
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        Vm.MatchesChanged -= OnMatchesChanged;
        Vm.RequestScrollToMatch -= OnRequestScrollToMatch;
    }

    private void LoadDocument()
    {
        DocText.Blocks.Clear();
        _documentRuns.Clear();

        var paragraph = new Paragraph();
        // This TextBlock is never shown and only supplies the subtitle style's font size for
        // headings.
        var headingStyle = new TextBlock { Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] };
        int start = 0;
        void Add(string text, bool strong = false, bool heading = false)
        {
            if (text.Length == 0) return;
            var run = new Run { Text = text };
            if (strong) run.FontWeight = FontWeights.SemiBold;
            if (heading) run.FontSize = headingStyle.FontSize;
            paragraph.Inlines.Add(run);
            _documentRuns.Add((start, run));
            start += text.Length;
        }

        // Split drops the '\n' characters, so each one is re-added as its own run. For "a\nb" the
        // offsets come out as 0, 1, 2, the same as in the original string. No newline is added
        // after the last line because start has then reached the text length.
        foreach (var line in Vm.DocumentText.Split('\n'))
        {
            if (line.StartsWith("Статья ", StringComparison.Ordinal))
                Add(line, strong: true, heading: true);
            else
            {
                var point = Regex.Match(line, @"^\d+[.)]");
                var sep = line.IndexOf(" - ", StringComparison.Ordinal);
                // A " - " separator takes precedence over a leading point number. For "1. X - Y"
                // only "Y" is bold.
                if (sep >= 0)
                {
                    Add(line[..(sep + 3)]);
                    Add(line[(sep + 3)..], strong: true);
                }
                else if (point.Success)
                {
                    Add(point.Value, strong: true);
                    Add(line[point.Length..]);
                }
                else Add(line);
            }
            if (start < Vm.DocumentText.Length) Add("\n");
        }
        DocText.Blocks.Add(paragraph);
    }

    private void OnMatchesChanged()
    {
        ApplyHighlighters();
    }

    private void OnRequestScrollToMatch(int index)
    {
        ApplyHighlighters();
        ScrollToMatch(index);
    }

    private void HitsList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is LawSearchHit hit)
            Vm.JumpToHitCommand.Execute(hit);
    }

    private static readonly Color AllMatchesColor = Color.FromArgb(0x6E, 0xFF, 0xC1, 0x07);
    private static readonly Color CurrentMatchColor = Color.FromArgb(0xD2, 0xFF, 0x8F, 0x00);

    private void ApplyHighlighters()
    {
        // Highlights are rebuilt from scratch each time. The current-match highlighter is added
        // last so it paints over the highlight for all matches.
        DocText.TextHighlighters.Clear();
        if (Vm.Matches.Count == 0) return;

        var allMatches = new TextHighlighter { Background = new SolidColorBrush(AllMatchesColor) };
        foreach (var match in Vm.Matches)
            allMatches.Ranges.Add(new TextRange { StartIndex = match.StartIndex, Length = match.Length });
        DocText.TextHighlighters.Add(allMatches);

        if (Vm.CurrentMatch is { } current)
        {
            var highlighter = new TextHighlighter { Background = new SolidColorBrush(CurrentMatchColor) };
            highlighter.Ranges.Add(new TextRange { StartIndex = current.StartIndex, Length = current.Length });
            DocText.TextHighlighters.Add(highlighter);
        }
    }

    private void ScrollToMatch(int index)
    {
        if (index < 0 || index >= Vm.Matches.Count) return;

        var match = Vm.Matches[index];
        // This finds the last run starting at or before the match. If none exists, the default
        // tuple has a null Run, position stays null, and the estimate below is used.
        var mapping = _documentRuns.LastOrDefault(r => r.StartIndex <= match.StartIndex);
        var position = mapping.Run?.ContentStart.GetPositionAtOffset(
            match.StartIndex - mapping.StartIndex, LogicalDirection.Forward);
        if (position != null)
        {
            var rect = position.GetCharacterRect(LogicalDirection.Forward);
            // Layout may not be ready, giving a NaN or zero-height rect. Scrolling then falls back
            // to a line estimate.
            if (!double.IsNaN(rect.Top) && rect.Height > 0)
            {
                DocScroll.ChangeView(null, Math.Max(0, rect.Top - 48), null, false);
                return;
            }
        }

        var lineHeight = DocText.LineHeight > 0 ? DocText.LineHeight : 22;
        // When LineHeight is unset, 22 is assumed. LineNumber 11 scrolls to 10*22-48 = 172,
        // keeping the same 48-pixel margin above the match.
        var offset = Math.Max(0, (match.LineNumber - 1) * lineHeight - 48);
        DocScroll.ChangeView(null, offset, null, false);
    }
}
