/*
 * Declares records that carry window state as plain values, plus a panel that lays out children in
 * wrapped rows. ViewState groups a word, target, example and translation snapshots, a scroll
 * offset and four open/closed flags, so they can be stored and passed as one immutable value.
 * MorphemeWrapPanel places children left to right and starts a new row on overflow. When
 * ExpandLastChild is set, its final child fills the rest of its row, or drops to a new row if the
 * remaining width would fall below LastChildMinWidth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MemoLex.Core;
using MemoLex.Services;
using WinForms = System.Windows.Forms;

namespace MemoLex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Being a record, it compares by value, but the array inside ExampleSnapshot compares by
    /// reference, so two snapshots with equal items in different arrays are not equal.
    /// </summary>
    private sealed record ViewState(
        string Word,
        ViewTarget Target,
        ExampleSnapshot Examples,
        double ScrollOffset,
        bool SynonymsOpen,
        bool SimilarOpen,
        bool DerivativesOpen,
        bool PhrasesOpen,
        TranslationSnapshot Translation,
        ChineseSnapshot Chinese);

    /// <summary>
    /// Offset, Total and HaveMore describe one page of Items out of a larger set; Ready, CanRetry
    /// and Hint hold status alongside the data.
    /// </summary>
    private sealed record ExampleSnapshot(
        string PaperType,
        ExampleSentence[] Items,
        int Offset,
        int Total,
        bool HaveMore,
        bool Ready,
        bool CanRetry,
        string Hint);

    private sealed partial record ChineseSnapshot;

    /// <summary>
    /// Measure and arrange must apply the same wrapping rule, or rows computed in measure will not
    /// match the rows actually drawn.
    /// </summary>
    private sealed class MorphemeWrapPanel : Panel
    {
        public double HorizontalSpacing { get; set; } = 7;
        public double VerticalSpacing { get; set; } = 8;
        public bool ExpandLastChild { get; set; } = true;
        /// <summary>
        /// Minimum room the last child must have beside earlier items before it is pushed onto its
        /// own row.
        /// </summary>
        public double LastChildMinWidth { get; set; } = 180;

        protected override Size MeasureOverride(Size availableSize)
        {
            // An unbounded width is replaced by 10000 so the overflow checks still have a finite
            // limit to compare against.
            var available = double.IsInfinity(availableSize.Width) ? 10000 : availableSize.Width;
            double totalHeight = 0, rowWidth = 0, lineWidth = 0, lineHeight = 0;
            var count = InternalChildren.Count;
            for (var i = 0; i < count; i++)
            {
                var child = InternalChildren[i];
                if (ExpandLastChild && i == count - 1)
                {
                    // Takes whatever width is left in the current row; with 500 available and a
                    // row already 380 wide, that is 500 - 380 - 7 = 113.
                    var width = rowWidth > 0 ? available - rowWidth - HorizontalSpacing : available;
                    // Continuing that example, 113 is below 180, so the row is closed and the last
                    // child gets the full 500 on a fresh row.
                    if (rowWidth > 0 && width < LastChildMinWidth)
                    {
                        lineWidth = Math.Max(lineWidth, rowWidth);
                        totalHeight += lineHeight + VerticalSpacing;
                        rowWidth = 0;
                        lineHeight = 0;
                        width = available;
                    }
                    // With unbounded width the last child is measured at LastChildMinWidth instead
                    // of the 10000 placeholder; Math.Max keeps the width at least 1.
                    var childWidth = Math.Max(1, double.IsInfinity(availableSize.Width) ? LastChildMinWidth : width);
                    child.Measure(new Size(childWidth, double.PositiveInfinity));
                    // With a finite width the child counts as its full given width, not its
                    // desired width, because it is stretched to fill it.
                    var measuredWidth = double.IsInfinity(availableSize.Width) ? child.DesiredSize.Width : childWidth;
                    rowWidth = rowWidth > 0 ? rowWidth + HorizontalSpacing + measuredWidth : measuredWidth;
                    lineHeight = Math.Max(lineHeight, child.DesiredSize.Height);
                    continue;
                }
                child.Measure(new Size(available, double.PositiveInfinity));
                var size = child.DesiredSize;
                // An item that is first in its row is never wrapped, even if it alone is wider
                // than the available width.
                if (rowWidth > 0 && rowWidth + HorizontalSpacing + size.Width > available)
                {
                    lineWidth = Math.Max(lineWidth, rowWidth);
                    totalHeight += lineHeight + VerticalSpacing;
                    rowWidth = size.Width;
                    lineHeight = size.Height;
                }
                else
                {
                    rowWidth = rowWidth > 0 ? rowWidth + HorizontalSpacing + size.Width : size.Width;
                    lineHeight = Math.Max(lineHeight, size.Height);
                }
            }
            lineWidth = Math.Max(lineWidth, rowWidth);
            totalHeight += lineHeight;
            // A finite width is reported in full so the panel fills it; only under unbounded width
            // does it shrink to its widest row.
            return new Size(double.IsInfinity(availableSize.Width) ? lineWidth : availableSize.Width, totalHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var lines = new List<List<(UIElement Child, double Width, double Height)>>();
            var line = new List<(UIElement Child, double Width, double Height)>();
            double lineWidth = 0;
            var available = finalSize.Width;
            var count = InternalChildren.Count;
            for (var i = 0; i < count; i++)
            {
                var child = InternalChildren[i];
                if (ExpandLastChild && i == count - 1)
                {
                    // Repeats the measure-pass test using the final width, which can differ from
                    // the size measure received.
                    var width = line.Count > 0 ? available - lineWidth - HorizontalSpacing : available;
                    if (line.Count > 0 && width < LastChildMinWidth)
                    {
                        lines.Add(line);
                        line = new List<(UIElement, double, double)>();
                        lineWidth = 0;
                        width = available;
                    }
                    // The last child is measured again at its real slot width so its wrapped
                    // content matches the arranged size.
                    var measuredWidth = Math.Max(1, width);
                    child.Measure(new Size(measuredWidth, double.PositiveInfinity));
                    line.Add((child, measuredWidth, child.DesiredSize.Height));
                    continue;
                }
                // Other children are clamped to the row width so an oversized item cannot extend
                // past the panel.
                var measured = Math.Min(child.DesiredSize.Width, available);
                if (line.Count > 0 && lineWidth + HorizontalSpacing + measured > available)
                {
                    lines.Add(line);
                    line = [(child, measured, child.DesiredSize.Height)];
                    lineWidth = measured;
                }
                else
                {
                    lineWidth = line.Count > 0 ? lineWidth + HorizontalSpacing + measured : measured;
                    line.Add((child, measured, child.DesiredSize.Height));
                }
            }
            if (line.Count > 0) lines.Add(line);

            double y = 0;
            foreach (var currentLine in lines)
            {
                var height = currentLine.Max(item => item.Height);
                double x = 0;
                foreach (var item in currentLine)
                {
                    // Each item is centered vertically within the tallest item of its row.
                    item.Child.Arrange(new Rect(x, y + (height - item.Height) / 2, item.Width, item.Height));
                    x += item.Width + HorizontalSpacing;
                }
                y += height + VerticalSpacing;
            }
            // Removes the spacing added after the last row; Math.Max gives 0 when there are no
            // children.
            return new Size(finalSize.Width, Math.Max(0, y - VerticalSpacing));
        }
    }

    /// <summary>
    /// Pairs a key with the text shown for it.
    /// </summary>
    private sealed record StubbornSortChoice(string Key, string Label);

    /// <summary>
    /// Keeps a word together with the matched form, sentence, translation and source it came from.
    /// </summary>
    private sealed record PendingWordContext(
        string Word,
        string MatchedForm,
        string Sentence,
        string Translation,
        string Source);
}
