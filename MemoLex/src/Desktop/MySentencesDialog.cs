/*
 * Builds a resizable window that lists saved context sentences as cards, with all of its data
 * coming from the delegates passed in. Reload reads the sentence list and the saved quiz progress,
 * updates the header summary and the self-test button, and then calls Render. Render applies the
 * filter text and rebuilds the cards. Reload runs on Loaded and after each add, edit, delete and
 * self-test, while typing in the filter only reaches Render through a 250 ms timer. A shared busy
 * flag keeps a self-test or a delete from starting while either of them is still being awaited.
 */
using System.Windows;
using System.Windows.Controls;
using MemoLex.Core;
using MemoLex.Services;

namespace MemoLex.Desktop;

/// <summary>
/// 「我的例句」弹窗：列出当前账号保存的例句，可筛选、查词、朗读、编辑、删除，
/// 并用全部例句做四选一自测（进度保存，可继续）。
/// </summary>
internal static class MySentencesDialog
{
    /// <summary>
    /// Returns the window without showing it. list is read again after every edit, delete and
    /// self-test, so the cards follow the store. edit with a null item adds a new sentence.
    /// loadWord runs after this dialog has closed.
    /// </summary>
    internal static Window Build(
        Window owner,
        Func<IReadOnlyList<ContextSentenceItem>> list,
        Action<string> loadWord,
        Func<Button, string, Task> speak,
        Action<Window, ContextSentenceItem?> edit,
        Func<Window, ContextSentenceItem, Task<bool>> delete,
        Func<Window, IReadOnlyList<ContextSentenceItem>, bool, Task> review,
        Func<ContextQuizProgressSnapshot?> loadProgress)
    {
        var dialog = InputDialog.Shell(owner, "我的例句", out _);
        dialog.Width = 720;
        // A 900-pixel work area gives 842, which is capped to 740. A 560-pixel work area gives
        // 502, which is raised to 540.
        dialog.Height = Math.Min(740, Math.Max(540, SystemParameters.WorkArea.Height - 58));
        dialog.MinWidth = 600;
        dialog.MinHeight = 460;
        dialog.SizeToContent = SizeToContent.Manual;
        dialog.ResizeMode = ResizeMode.CanResize;
        var pillStyle = Application.Current?.TryFindResource("PillButton") as Style;
        var accentStyle = Application.Current?.TryFindResource("AccentButton") as Style;

        // items stays empty until Reload runs on Loaded. Render filters this list rather than
        // calling list again.
        var items = (IReadOnlyList<ContextSentenceItem>)[];
        var busy = false;

        var grid = new Grid { Margin = new Thickness(22, 8, 22, 18) };
        // The four rows are header, toolbar, cards and status. The star-sized cards row takes the
        // leftover height.
        for (var row = 0; row < 4; row++)
            grid.RowDefinitions.Add(new RowDefinition { Height = row == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // The button's text and enabled state are set in Reload.
        var reviewButton = new Button { FontSize = 12.5, Padding = new Thickness(14, 6, 14, 6), VerticalAlignment = VerticalAlignment.Center };
        if (accentStyle is not null) reviewButton.Style = accentStyle;
        DockPanel.SetDock(reviewButton, Dock.Right);
        header.Children.Add(reviewButton);
        var headerText = new StackPanel();
        var heading = new TextBlock { Text = "我的例句", FontSize = 20, FontWeight = FontWeights.Bold };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
        headerText.Children.Add(heading);
        var summary = InputDialog.Text("", muted: true);
        summary.FontSize = 12;
        headerText.Children.Add(summary);
        header.Children.Add(headerText);
        grid.Children.Add(header);

        var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var addButton = Small("新增例句", "手动添加一条例句");
        DockPanel.SetDock(addButton, Dock.Right);
        toolbar.Children.Add(addButton);
        // Added after the right-docked add button, so the filter box fills the rest of the
        // toolbar.
        var filter = new TextBox { Padding = new Thickness(6, 4, 6, 4), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "按单词、例句、译文或标签筛选" };
        toolbar.Children.Add(filter);
        Grid.SetRow(toolbar, 1);
        grid.Children.Add(toolbar);

        var cards = new StackPanel { Margin = new Thickness(0, 0, 4, 0) };
        var scroll = new ScrollViewer
        {
            Content = cards,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(scroll, 2);
        grid.Children.Add(scroll);

        var status = InputDialog.Text("", muted: true);
        status.FontSize = 12;
        status.Margin = new Thickness(0, 10, 0, 0);
        Grid.SetRow(status, 3);
        grid.Children.Add(status);
        InputDialog.SetBody(dialog, grid);

        // The cards are rebuilt once typing pauses, not on every key.
        var typing = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        typing.Tick += (_, _) =>
        {
            // Stopping the timer makes each pause produce exactly one Render.
            typing.Stop();
            Render();
        };
        // Stopping the timer on close keeps a pending tick from rendering into a closed window.
        dialog.Closed += (_, _) => typing.Stop();
        filter.TextChanged += (_, _) =>
        {
            // Each keystroke restarts the wait. With keys 100 ms apart, Render runs 250 ms after
            // the last one.
            typing.Stop();
            typing.Start();
        };
        addButton.Click += (_, _) =>
        {
            // edit returns before the reload, so a newly added sentence appears as soon as editing
            // ends.
            edit(dialog, null);
            Reload();
        };
        reviewButton.Click += async (_, _) =>
        {
            if (busy || items.Count == 0) return;
            busy = true;
            try
            {
                // The self-test is given every item, not only those the filter shows.
                await review(dialog, items, true);
            }
            finally
            {
                busy = false;
                // Reload runs even when review throws, so the review counts and the resume label
                // follow the store.
                Reload();
            }
        };
        dialog.Loaded += (_, _) => Reload();
        return dialog;

        void Reload()
        {
            items = list();
            var progress = loadProgress();
            summary.Text = items.Count > 0
                ? $"共 {items.Count} 条 · 收藏的例句会按账号保存，云端例句会标注「云端」"
                : "收藏的例句会按账号保存在这里";
            // The resume label shows only while saved progress has questions left. Index 3 of 10
            // questions reads "第 4 / 10 题". The button is still disabled when no sentences remain.
            reviewButton.Content = progress is { } saved && saved.CurrentIndex < saved.Questions.Length
                ? $"继续自测（第 {saved.CurrentIndex + 1} / {saved.Questions.Length} 题）"
                : $"例句自测（{items.Count}）";
            reviewButton.IsEnabled = items.Count > 0;
            Render();
        }

        void Render()
        {
            // The trimmed query matches the word, sentence, translation or any tag, ignoring case.
            // A null Tags list counts as no match.
            var query = filter.Text.Trim();
            var shown = query.Length == 0 ? items : items.Where(item =>
                item.Word.Contains(query, StringComparison.OrdinalIgnoreCase)
                || item.Sentence.Contains(query, StringComparison.OrdinalIgnoreCase)
                || item.Translation.Contains(query, StringComparison.OrdinalIgnoreCase)
                || item.Tags?.Any(tag => tag.Contains(query, StringComparison.OrdinalIgnoreCase)) == true).ToArray();
            cards.Children.Clear();
            if (shown.Count == 0)
            {
                // The empty message tells apart an empty store from a filter that hides
                // everything.
                cards.Children.Add(InputDialog.Text(items.Count == 0
                    ? "还没有例句。查词时点「收藏例句」，或点右上方「新增例句」添加。"
                    : "没有符合筛选条件的例句。", muted: true));
                return;
            }
            foreach (var item in shown) cards.Children.Add(Card(item));
        }

        UIElement Card(ContextSentenceItem item)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 10, 14, 11),
                Margin = new Thickness(0, 0, 0, 8)
            };
            card.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            var panel = new StackPanel();

            var top = new DockPanel();
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(buttons, Dock.Right);
            var speakButton = Small("朗读", "朗读这条例句");
            // The speak delegate is handed the button itself as well as the sentence.
            speakButton.Click += async (_, _) => await speak(speakButton, item.Sentence);
            var editButton = Small("编辑", "编辑这条例句");
            editButton.Click += (_, _) =>
            {
                edit(dialog, item);
                Reload();
            };
            var deleteButton = Small("删除", "删除这条例句");
            deleteButton.Click += async (_, _) =>
            {
                if (busy) return;
                busy = true;
                try
                {
                    // The status changes only when delete reports success, but the list is
                    // reloaded either way.
                    if (await delete(dialog, item)) status.Text = $"已删除「{item.Word}」的例句。";
                }
                finally
                {
                    busy = false;
                    Reload();
                }
            };
            buttons.Children.Add(speakButton);
            buttons.Children.Add(editButton);
            buttons.Children.Add(deleteButton);
            top.Children.Add(buttons);

            var titleRow = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            var wordButton = new Button
            {
                Content = item.Word,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 8, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = $"关闭并查看「{item.Word}」"
            };
            wordButton.SetResourceReference(Control.ForegroundProperty, "AccentDeepBrush");
            wordButton.Click += (_, _) =>
            {
                dialog.Close();
                loadWord(item.Word);
            };
            titleRow.Children.Add(wordButton);
            var badges = new List<string>();
            // A sentence is marked either as cloud or as unsynced, never both. Tags join as "#a
            // #b" for tags a and b.
            if (item.IsCloud) badges.Add("云端");
            else if (item.HasUnsyncedCloudEdit) badges.Add("未同步");
            if (!string.IsNullOrWhiteSpace(item.Source)) badges.Add(item.Source);
            if (item.Tags is { Count: > 0 } tags) badges.Add(string.Join(" ", tags.Select(tag => "#" + tag)));
            badges.Add(item.ReviewCount > 0 ? $"已自测 {item.ReviewCount} 次" : "未自测");
            var meta = InputDialog.Text(string.Join(" · ", badges), muted: true);
            meta.FontSize = 11.5;
            meta.VerticalAlignment = VerticalAlignment.Center;
            titleRow.Children.Add(meta);
            top.Children.Add(titleRow);
            panel.Children.Add(top);

            // The matched form is passed along with the headword for highlighting.
            var sentence = StubbornFlashcards.BuildHighlightedSentence(item.Sentence, item.Word, item.MatchedForm, 14);
            sentence.Margin = new Thickness(0, 6, 0, 0);
            panel.Children.Add(sentence);
            if (!string.IsNullOrWhiteSpace(item.Translation))
            {
                var translation = InputDialog.Text(item.Translation, muted: true);
                translation.FontSize = 12.5;
                translation.Margin = new Thickness(0, 3, 0, 0);
                panel.Children.Add(translation);
            }
            card.Child = panel;
            return card;
        }

        Button Small(string content, string tip)
        {
            // Each card button shares one font, padding and left margin, and takes the PillButton
            // style when that resource exists.
            var button = new Button { Content = content, FontSize = 12, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 0, 0), ToolTip = tip };
            if (pillStyle is not null) button.Style = pillStyle;
            return button;
        }
    }
}
