/*
 * Builds a window that swaps the content of one scrolling StackPanel between two views. Compare
 * shows every group member as a card with all of its parts revealed. Drill asks for the members
 * one at a time in a shuffled order. Drill keeps no fields: it passes the order, the question
 * index and the running count of right answers into its next call, so each question page is built
 * from scratch, and the result page appears when the index reaches the member count. When a
 * MistakeBookStore is given, each checked answer is recorded under the "spelling" category.
 * Compare runs before Build returns, so the window already has content when it is shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using MemoLex.Core;
using MemoLex.Services;

namespace MemoLex.Desktop;

/// <summary>
/// Practises one group of same-root words (练这组): first the words side by side, split into
/// their parts, then a drill that gives a short meaning and the parts around the shared root and
/// asks for the word. Wrong answers go to the mistake book as spelling mistakes.
/// </summary>
internal static class MorphemeGroupPracticeDialog
{
    /// <summary>lookupWord runs after the dialog has closed.</summary>
    internal static Window Build(
        Window owner,
        MorphemePracticeGroup group,
        Func<string, EnglishAccent, Task> speak,
        Action<string> lookupWord,
        MistakeBookStore? mistakeBook = null)
    {
        var dialog = InputDialog.Shell(owner, $"练这组 · {group.RootForm}（{group.RootMeaning}）", out _);
        dialog.Width = 640;
        // A 1000-pixel work area gives 920, which is capped to 660. A 500-pixel work area gives
        // 420, which is raised to 480.
        dialog.Height = Math.Min(660, Math.Max(480, SystemParameters.WorkArea.Height - 80));
        dialog.MinHeight = 420;
        dialog.SizeToContent = SizeToContent.Manual;
        dialog.ResizeMode = ResizeMode.CanResize;
        var pill = Application.Current?.TryFindResource("PillButton") as Style;
        var accent = Application.Current?.TryFindResource("AccentButton") as Style;
        var page = new StackPanel { Margin = new Thickness(22, 6, 22, 18) };
        InputDialog.SetBody(dialog, new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        void Open(string word)
        {
            // The dialog closes before lookupWord runs, so the looked-up word shows in the owner
            // once this dialog is gone.
            dialog.Close();
            lookupWord(word);
        }

        Button Action(string text, bool primary)
        {
            var button = new Button { Content = text, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 14, 8, 0) };
            // Primary buttons take the accent style and the others the pill style. When that
            // resource is missing, the pattern fails and the button keeps its default look.
            if ((primary ? accent : pill) is { } style) button.Style = style;
            return button;
        }

        void Compare()
        {
            page.Children.Clear();
            page.Children.Add(InputDialog.Text($"这组词都含「{group.RootForm}」（{group.RootMeaning}）。先对比它们的前后缀怎样改变词义，再做小测。", true));
            foreach (var member in group.Members)
            {
                var card = Card(page);
                var head = new DockPanel();
                var play = new Button { Content = "朗读", FontSize = 11, Padding = new Thickness(9, 3, 9, 3), ToolTip = "朗读 " + member.Word };
                if (pill is not null) play.Style = pill;
                play.Click += async (_, _) => await speak(member.Word, EnglishAccent.American);
                DockPanel.SetDock(play, Dock.Right);
                head.Children.Add(play);
                var word = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold };
                var link = new Hyperlink(new Run(member.Word)) { TextDecorations = null, ToolTip = "查询 " + member.Word, Cursor = Cursors.Hand };
                link.SetResourceReference(TextElement.ForegroundProperty, "AccentDeepBrush");
                link.Click += (_, _) => Open(member.Word);
                word.Inlines.Add(link);
                // Marks members flagged as user words with a small note after the link.
                if (member.IsUserWord) word.Inlines.Add(new Run("  查过的词") { FontSize = 11, FontWeight = FontWeights.Normal });
                head.Children.Add(word);
                card.Children.Add(head);
                // Here every part is revealed, with its form and its meaning.
                card.Children.Add(Segments(member.Segments, true));
                if (!string.IsNullOrWhiteSpace(member.Meaning)) card.Children.Add(InputDialog.Text(member.Meaning));
                if (!string.IsNullOrWhiteSpace(member.Explanation)) card.Children.Add(InputDialog.Text(member.Explanation, true));
            }
            var start = Action("开始小测 →", true);
            start.HorizontalAlignment = HorizontalAlignment.Left;
            // Sorting by random keys shuffles the members afresh each time. The drill starts at
            // question 0 with 0 right.
            start.Click += (_, _) => Drill(group.Members.OrderBy(_ => Random.Shared.Next()).ToArray(), 0, 0);
            page.Children.Add(start);
        }

        void Drill(IReadOnlyList<MorphemePracticeMember> order, int index, int right)
        {
            page.Children.Clear();
            // The result page appears once the index passes the last question. An empty group
            // reaches it at once as 0 / 0, and because right equals the count it shows the
            // all-correct message.
            if (index == order.Count)
            {
                page.Children.Add(Heading($"完成！拼对 {right} / {order.Count} 个"));
                page.Children.Add(InputDialog.Text(right == order.Count ? "这组同根词已经分清了。"
                    : mistakeBook is null ? "再练一遍，把拼错的词记牢。" : "拼错的词已记入错题本，可在「错题本」里再练拼写。", true));
                var actions = new WrapPanel();
                var again = Action("再练一遍", true);
                again.Click += (_, _) => Drill(group.Members.OrderBy(_ => Random.Shared.Next()).ToArray(), 0, 0);
                var back = Action("回到对比", false);
                back.Click += (_, _) => Compare();
                actions.Children.Add(again);
                actions.Children.Add(back);
                page.Children.Add(actions);
                return;
            }
            var member = order[index];
            page.Children.Add(InputDialog.Text($"第 {index + 1} / {order.Count} 题 · 根据意思和词根拼出单词", true));
            var prompt = Heading(member.PromptMeaning);
            prompt.Margin = new Thickness(0, 10, 0, 6);
            page.Children.Add(prompt);
            // While the question is open, only the shared root shows its form. Every other part
            // shows "？" and its meaning.
            page.Children.Add(Segments(member.Segments, false));
            var answer = new TextBox { FontSize = 16, Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 12, 0, 0) };
            page.Children.Add(answer);
            var feedback = new StackPanel();
            page.Children.Add(feedback);
            var check = Action("确定", true);
            page.Children.Add(check);
            // answered makes Check run only once per question, whether the answer came from Enter
            // or from the button.
            var answered = false;

            void Check()
            {
                var typed = answer.Text.Trim();
                // Empty input is ignored and the box stays editable. After a real answer the box
                // becomes read-only.
                if (answered || typed.Length == 0) return;
                answered = true;
                answer.IsReadOnly = true;
                // The input is trimmed and compared without case, so "Predict " counts as right
                // for "predict".
                var correct = typed.Equals(member.Word, StringComparison.OrdinalIgnoreCase);
                // A right answer only lowers a word already in the mistake book.
                if (correct) mistakeBook?.RecordRight(member.Word, "spelling");
                else mistakeBook?.RecordWrong(member.Word, "spelling", typed);
                var result = Heading(correct ? "✓ 拼对了" : $"✗ 正确拼写：{member.Word}");
                // Green or red, each with a lighter shade for the dark theme.
                result.Foreground = ThemeManager.Hex(correct ? (ThemeManager.IsDark ? "#34D399" : "#0E7C55") : (ThemeManager.IsDark ? "#F87171" : "#B42323"));
                result.Margin = new Thickness(0, 12, 0, 4);
                feedback.Children.Add(result);
                feedback.Children.Add(Segments(member.Segments, true));
                if (!string.IsNullOrWhiteSpace(member.Explanation)) feedback.Children.Add(InputDialog.Text(member.Explanation, true));
                check.Content = index == order.Count - 1 ? "查看结果" : "下一题";
                check.Focus();
                // The score for the next page is fixed now and captured by the new handler.
                var score = right + (correct ? 1 : 0);
                // OnCheck is a named local function so it can be removed here. The button then
                // only moves on, and a later Enter press stops at the answered guard.
                check.Click -= OnCheck;
                check.Click += (_, _) => Drill(order, index + 1, score);
            }

            void OnCheck(object sender, RoutedEventArgs e) => Check();
            check.Click += OnCheck;
            answer.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                // Marking the key as handled keeps Enter from reaching anything else after it
                // submits.
                e.Handled = true;
                Check();
            };
            // The focus call is queued on the dispatcher, so it runs after the handler that
            // rebuilt the page returns.
            dialog.Dispatcher.BeginInvoke(() => answer.Focus());
        }

        // Fills the page with the comparison view before the window is returned.
        Compare();
        return dialog;
    }

    // The word's parts as chips; while hidden, every part but the shared root shows only its
    // meaning.
    private static WrapPanel Segments(IReadOnlyList<MorphemeSegment> segments, bool reveal)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };
        foreach (var segment in segments)
        {
            // For example, a hidden part whose meaning is "x" reads "？（x）". A part with an empty
            // meaning shows only its form or "？".
            var shown = reveal || segment.IsTargetRoot;
            var text = (shown ? segment.Form : "？") + (string.IsNullOrEmpty(segment.Meaning) ? "" : $"（{segment.Meaning}）");
            var chip = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(9, 3, 9, 3),
                Margin = new Thickness(0, 0, 6, 4),
                Child = new TextBlock { Text = text, FontWeight = segment.IsTargetRoot ? FontWeights.SemiBold : FontWeights.Normal },
            };
            chip.SetResourceReference(Border.BackgroundProperty, segment.IsTargetRoot ? "SelectedBgBrush" : "PillBgBrush");
            chip.SetResourceReference(Border.BorderBrushProperty, segment.IsTargetRoot ? "AccentBrush" : "PillBorderBrush");
            // The part's role appears as a tooltip, whether or not the part is revealed.
            chip.ToolTip = segment.Role;
            row.Children.Add(chip);
        }
        return row;
    }

    private static StackPanel Card(Panel parent)
    {
        var content = new StackPanel();
        var border = new Border
        {
            Child = content,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(16, 10, 16, 12),
            Margin = new Thickness(0, 10, 0, 0),
        };
        // The frame goes through ThemeManager.SoftCard before it is added. The inner panel is
        // returned for the caller to fill.
        parent.Children.Add(ThemeManager.SoftCard(border));
        return content;
    }

    private static TextBlock Heading(string text)
    {
        // Headings wrap, so long prompt meanings stay inside the dialog width.
        var block = new TextBlock { Text = text, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
        return block;
    }
}
