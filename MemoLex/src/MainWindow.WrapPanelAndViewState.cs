/*
 * Lays out child elements in rows that wrap, and can stretch the final child across whatever width
 * its row has left. It also declares the immutable records MainWindow uses for a word's context, a
 * page of example sentences and a screen's view state. The measure pass and the arrange pass apply
 * the same row-breaking rules independently. Measure adds up row heights to report a size, while
 * arrange rebuilds the rows from each child's DesiredSize, measures the last child again at its
 * final width and places every item. Both passes must keep the same wrapping logic, or the height
 * reported by measure will not match the rows drawn.
 */
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using MemoLex.Core;
using MemoLex.Services;
using MessageBox = System.Windows.MessageBox;
using Size = System.Windows.Size;
using WpfColor = System.Windows.Media.Color;

namespace MemoLex;

public partial class MainWindow : Window
{
    private sealed class MorphemeWrapPanel : Panel
    {
        public double HorizontalSpacing { get; set; } = 7;
        public double VerticalSpacing { get; set; } = 8;
        /// <summary>
        /// When true, the last child is not sized to its content but fills the rest of its row, and
        /// LastChildMinWidth is the narrowest slot it accepts before it moves to a row of its own.
        /// </summary>
        public bool ExpandLastChild { get; set; } = true;
        public double LastChildMinWidth { get; set; } = 180;

        protected override Size MeasureOverride(Size availableSize)
        {
            // An unbounded width would never trigger a wrap, so rows wrap at 10000 instead.
            var maxWidth = double.IsInfinity(availableSize.Width) ? 10000 : availableSize.Width;
            double height = 0;
            double measuredWidth = 0;
            double rowWidth = 0;
            double rowHeight = 0;
            for (var i = 0; i < InternalChildren.Count; i++)
            {
                var child = InternalChildren[i];
                if (ExpandLastChild && i == InternalChildren.Count - 1)
                {
                    // Example: with maxWidth 400 and a row already 250 wide, remaining is 400 -
                    // 250 - 7 = 143, which is under the default 180, so the last child starts a
                    // fresh row and gets the full 400.
                    var remaining = rowWidth > 0 ? maxWidth - rowWidth - HorizontalSpacing : maxWidth;
                    if (rowWidth > 0 && remaining < LastChildMinWidth)
                    {
                        measuredWidth = Math.Max(measuredWidth, rowWidth);
                        height += rowHeight + VerticalSpacing;
                        rowWidth = 0;
                        rowHeight = 0;
                        remaining = maxWidth;
                    }

                    // With an unbounded width the last child is measured at LastChildMinWidth and
                    // its own desired width is counted; otherwise it is counted at exactly the
                    // slot width, so its row fills maxWidth.
                    var childWidth = Math.Max(1, double.IsInfinity(availableSize.Width) ? LastChildMinWidth : remaining);
                    child.Measure(new Size(childWidth, double.PositiveInfinity));
                    var measuredChildWidth = double.IsInfinity(availableSize.Width)
                        ? child.DesiredSize.Width
                        : childWidth;
                    rowWidth = rowWidth > 0 ? rowWidth + HorizontalSpacing + measuredChildWidth : measuredChildWidth;
                    rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
                    continue;
                }

                child.Measure(new Size(maxWidth, double.PositiveInfinity));
                var size = child.DesiredSize;
                // The rowWidth > 0 check places a child that alone exceeds maxWidth on a row
                // anyway, so every row holds at least one child.
                if (rowWidth > 0 && rowWidth + HorizontalSpacing + size.Width > maxWidth)
                {
                    measuredWidth = Math.Max(measuredWidth, rowWidth);
                    height += rowHeight + VerticalSpacing;
                    rowWidth = size.Width;
                    rowHeight = size.Height;
                }
                else
                {
                    rowWidth = rowWidth > 0 ? rowWidth + HorizontalSpacing + size.Width : size.Width;
                    rowHeight = Math.Max(rowHeight, size.Height);
                }
            }

            measuredWidth = Math.Max(measuredWidth, rowWidth);
            height += rowHeight;
            // With a finite width the panel claims the full available width, whether or not any
            // row reaches it.
            return new Size(double.IsInfinity(availableSize.Width) ? measuredWidth : availableSize.Width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var width = finalSize.Width;
            var childCount = InternalChildren.Count;
            var rows = new List<List<(UIElement Child, double Width, double Height)>>();
            var currentRow = new List<(UIElement Child, double Width, double Height)>();
            double currentWidth = 0;

            for (var i = 0; i < childCount; i++)
            {
                var child = InternalChildren[i];
                if (ExpandLastChild && i == childCount - 1)
                {
                    // Mirrors the measure pass so the last child lands on the same row it was
                    // measured for.
                    var remaining = currentRow.Count > 0 ? width - currentWidth - HorizontalSpacing : width;
                    if (currentRow.Count > 0 && remaining < LastChildMinWidth)
                    {
                        rows.Add(currentRow);
                        currentRow = new List<(UIElement Child, double Width, double Height)>();
                        currentWidth = 0;
                        remaining = width;
                    }

                    var childWidth = Math.Max(1, remaining);
                    // The last child is measured again at its final slot width so that the height
                    // recorded for its row matches the width it will actually get.
                    child.Measure(new Size(childWidth, double.PositiveInfinity));
                    currentRow.Add((child, childWidth, child.DesiredSize.Height));
                    continue;
                }

                var size = child.DesiredSize;
                // Width is clamped to the panel width, so an oversize child is cut to fit rather
                // than pushing past the right edge.
                var childView = (Child: child, Width: Math.Min(size.Width, width), Height: size.Height);
                if (currentRow.Count > 0 && currentWidth + HorizontalSpacing + childView.Width > width)
                {
                    rows.Add(currentRow);
                    currentRow = [childView];
                    currentWidth = childView.Width;
                }
                else
                {
                    currentWidth = currentRow.Count > 0 ? currentWidth + HorizontalSpacing + childView.Width : childView.Width;
                    currentRow.Add(childView);
                }
            }

            if (currentRow.Count > 0)
                rows.Add(currentRow);

            double top = 0;
            foreach (var row in rows)
            {
                var rowHeight = row.Max(item => item.Height);
                double left = 0;
                foreach (var item in row)
                {
                    // Items shorter than the tallest in the row are centred vertically: a 20-high
                    // item in a 30-high row sits 5 below the row top.
                    var y = top + (rowHeight - item.Height) / 2;
                    item.Child.Arrange(new Rect(left, y, item.Width, item.Height));
                    left += item.Width + HorizontalSpacing;
                }
                top += rowHeight + VerticalSpacing;
            }

            // Removes the spacing added after the final row, and Math.Max keeps an empty panel at
            // 0 instead of -8.
            return new Size(finalSize.Width, Math.Max(0, top - VerticalSpacing));
        }
    }

    /// <summary>
    /// Holds a word together with the form it was matched in, its sentence, translation and source
    /// as one immutable value.
    /// </summary>
    private sealed record PendingWordContext(
        string Word,
        string MatchedForm,
        string Sentence,
        string Translation,
        string Source);

    private sealed partial record StubbornSortChoice(string Key, string Label);

    /// <summary>
    /// Captures a page of example sentences with its paging position (Offset out of Total,
    /// HaveMore) and its status flags and hint text.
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
    /// Gathers a word's screen into one immutable value: target, examples page, scroll offset, the
    /// open state of four expandable sections, and the translation and Chinese snapshots.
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
}
