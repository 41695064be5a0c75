/*
 * Builds a resizable mistake-book window whose data comes only from the delegates passed to Build:
 * listMistakes supplies each category's items, lookupWord supplies phonetics and meanings, and the
 * other delegates remove words, speak, run quizzes and add words to notepads. The local functions
 * share a set of captured locals: the open category, the current items, a case-insensitive set of
 * ticked words and a busy flag. Refresh rebuilds the tab labels, toolbar and rows from
 * listMistakes. It first runs on the window's Loaded event and runs again after tab switches,
 * tick-all, removals, quizzes and notepad actions. Toolbar actions take their words from Targets,
 * and the awaited ones go through RunAsync, which blocks re-entry and reports results in the
 * status line.
 */
using System.Windows;
using System.Windows.Controls;
using MemoLex.Core;
using MemoLex.Services;

namespace MemoLex.Desktop;

/// <summary>
/// 错题本弹窗：拼写错题与例句错题分两类列出，可查词、朗读、移出、默写抽测，
/// 并把勾选的单词加入云词本。
/// </summary>
internal static class MistakeBookDialog
{
    /// <summary>
    /// Each tab has a category key, a button label and the text shown when it is empty. This order
    /// fixes the order of the tab buttons and of the counts Refresh computes, and Refresh finds the
    /// empty text by its category key.
    /// </summary>
    private static readonly (string Category, string Label, string Empty)[] Tabs =
    [
        (MistakeBookStore.CategorySpelling, "拼写错题", "暂无拼写错题。拼写默写中拼错的单词会自动收录到这里。"),
        (MistakeBookStore.CategorySentence, "例句错题", "暂无例句错题。例句四选一自测中答错的单词会自动收录到这里。")
    ];

    /// <summary>
    /// Returns the window without showing it. The actions work on the ticked words of the open
    /// category, or on all of its words when none is ticked. addToNotepad, when given, adds them
    /// to the notepad named padTitle; pickNotepadForMistakesAsync lets the user choose a notepad
    /// for them. Both return the message to show; a null message means the choice was cancelled.
    /// loadWord runs after this dialog has closed. runSentenceQuizAsync, when given, runs the
    /// four-choice quiz over the sentence mistakes and returns a message, or null on success.
    /// </summary>
    internal static Window Build(
        Window owner,
        Func<string, IReadOnlyList<MistakeBookItem>> listMistakes,
        Func<string, DictionaryEntry?> lookupWord,
        Action<string> loadWord,
        Func<string, EnglishAccent, Task> playSpeech,
        Func<string, string, bool> removeMistake,
        Action<Window, IReadOnlyList<string>> showSpellingQuiz,
        Func<Window, IReadOnlyList<string>, Task<string?>> pickNotepadForMistakesAsync,
        Func<IReadOnlyList<string>, Task<string>>? addToNotepad,
        string? padTitle,
        Func<IReadOnlyList<MistakeBookItem>, Window, Task<string?>>? runSentenceQuizAsync = null)
    {
        var dialog = InputDialog.Shell(owner, "错题本", out _);
        dialog.Width = 720;
        // Fits the work area within fixed bounds. A 900-pixel work area gives 842, which is capped
        // to 720. A 560-pixel work area gives 502, which is raised to 540.
        dialog.Height = Math.Min(720, Math.Max(540, SystemParameters.WorkArea.Height - 58));
        dialog.MinWidth = 600;
        dialog.MinHeight = 460;
        dialog.SizeToContent = SizeToContent.Manual;
        dialog.ResizeMode = ResizeMode.CanResize;
        var pillStyle = Application.Current?.TryFindResource("PillButton") as Style;
        var accentStyle = Application.Current?.TryFindResource("AccentButton") as Style;

        // The dialog opens on the spelling tab. items stays empty until Refresh runs on Loaded.
        var category = MistakeBookStore.CategorySpelling;
        var items = (IReadOnlyList<MistakeBookItem>)[];
        // Ticks compare without case, so ticking "Apple" also matches an item stored as "apple".
        var ticked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only RunAsync sets busy. While it is set, UpdateToolbar disables the three action
        // buttons and RunAsync returns at once.
        var busy = false;

        var grid = new Grid { Margin = new Thickness(22, 8, 22, 18) };
        // The five rows are header, tabs, toolbar, list and status. Only the list row is
        // star-sized, so it takes the leftover height and scrolls.
        for (var row = 0; row < 5; row++)
            grid.RowDefinitions.Add(new RowDefinition { Height = row == 3 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        var heading = new TextBlock { Text = "错题本", FontSize = 20, FontWeight = FontWeights.Bold };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
        header.Children.Add(heading);
        var subtitle = InputDialog.Text("答错的单词自动收录，每答对一次降低一级，降到零自动移出。", muted: true);
        subtitle.FontSize = 12;
        header.Children.Add(subtitle);
        grid.Children.Add(header);

        var tabRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        // The buttons start with empty content, and Refresh fills in each label with its count.
        // ToArray runs the Select once, so each button is added to tabRow exactly once.
        var tabButtons = Tabs.Select(tab =>
        {
            var button = Small("", null);
            button.Margin = new Thickness(0, 0, 8, 0);
            tabRow.Children.Add(button);
            return button;
        }).ToArray();
        Grid.SetRow(tabRow, 1);
        grid.Children.Add(tabRow);

        var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(actions, Dock.Right);
        var quizButton = Small("默写抽测", "按错题权重抽取单词做拼写默写");
        if (accentStyle is not null) quizButton.Style = accentStyle;
        var addButton = Small(padTitle is null ? "加入词本" : $"加入「{padTitle}」", "把单词加入当前选中的云词本");
        var pickButton = Small("选择词本…", "选择一个云词本，把单词加入其中");
        // The add button appears only when addToNotepad is given. The pick button is always shown.
        addButton.Visibility = addToNotepad is null ? Visibility.Collapsed : Visibility.Visible;
        actions.Children.Add(addButton);
        actions.Children.Add(pickButton);
        actions.Children.Add(quizButton);
        toolbar.Children.Add(actions);
        // tickAll is added after the right-docked actions, so it fills the remaining width of the
        // DockPanel.
        var tickAll = new CheckBox { Content = "全选", VerticalAlignment = VerticalAlignment.Center };
        toolbar.Children.Add(tickAll);
        Grid.SetRow(toolbar, 2);
        grid.Children.Add(toolbar);

        var list = new StackPanel { Margin = new Thickness(0, 0, 4, 0) };
        var scroll = new ScrollViewer
        {
            Content = list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(scroll, 3);
        grid.Children.Add(scroll);

        var status = InputDialog.Text("", muted: true);
        status.FontSize = 12;
        status.Margin = new Thickness(0, 10, 0, 0);
        Grid.SetRow(status, 4);
        grid.Children.Add(status);
        InputDialog.SetBody(dialog, grid);

        // The for-loop variable tab is shared by every iteration. Copying the category into chosen
        // gives each handler its own value; capturing tab would index past Tabs when a button is
        // clicked.
        for (var tab = 0; tab < Tabs.Length; tab++)
        {
            var chosen = Tabs[tab].Category;
            tabButtons[tab].Click += (_, _) =>
            {
                category = chosen;
                // Ticks belong to the tab that was open, so they are dropped on a switch.
                ticked.Clear();
                Refresh();
            };
        }
        // By the time Click runs, IsChecked already holds the new state. Checked ticks every
        // current item and unchecked clears all ticks. Refresh then rebuilds the rows so their
        // boxes match.
        tickAll.Click += (_, _) =>
        {
            ticked.Clear();
            if (tickAll.IsChecked == true)
                foreach (var item in items) ticked.Add(item.Word);
            Refresh();
        };
        quizButton.Click += async (_, _) =>
        {
            var words = Targets();
            if (words.Count == 0) return;
            // The sentence quiz receives the full MistakeBookItem of each target word, not just
            // the word. When runSentenceQuizAsync is null, UpdateToolbar hides this button on the
            // sentence tab, so the else branch only runs on the spelling tab.
            if (category == MistakeBookStore.CategorySentence && runSentenceQuizAsync is not null)
                await RunAsync(_ => runSentenceQuizAsync(items.Where(item => words.Contains(item.Word)).ToArray(), dialog));
            else
                showSpellingQuiz(dialog, words);
            // The quiz may have raised or lowered weights or removed words, so the rows and counts
            // are read again.
            Refresh();
        };
        addButton.Click += async (_, _) =>
        {
            if (addToNotepad is not null) await RunAsync(async words => await addToNotepad(words));
        };
        // The picker returns null when the user cancels, and RunAsync then leaves the status line
        // empty.
        pickButton.Click += async (_, _) => await RunAsync(words => pickNotepadForMistakesAsync(dialog, words));
        dialog.Loaded += (_, _) => Refresh();
        return dialog;

        void Refresh()
        {
            // The open tab is read once into items, and its count is reused. Every other tab costs
            // one more listMistakes call, so with two tabs each Refresh makes two calls.
            items = listMistakes(category);
            var counts = Tabs.Select(tab => tab.Category == category ? items.Count : listMistakes(tab.Category).Count).ToArray();
            for (var tab = 0; tab < Tabs.Length; tab++)
            {
                tabButtons[tab].Content = $"{Tabs[tab].Label}（{counts[tab]}）";
                tabButtons[tab].FontWeight = Tabs[tab].Category == category ? FontWeights.Bold : FontWeights.Normal;
                if (Tabs[tab].Category == category)
                    tabButtons[tab].SetResourceReference(Control.BackgroundProperty, "SelectedBgBrush");
                else
                    tabButtons[tab].ClearValue(Control.BackgroundProperty);
            }
            // Words that left the list (removed, or cleared by a quiz) are no longer ticked.
            ticked.IntersectWith(items.Select(item => item.Word));
            UpdateToolbar();

            list.Children.Clear();
            // An empty tab shows its empty text and builds no rows. UpdateToolbar has already
            // unchecked and disabled tickAll and disabled the actions.
            if (items.Count == 0)
            {
                list.Children.Add(InputDialog.Text(Tabs.First(tab => tab.Category == category).Empty, muted: true));
                return;
            }
            foreach (var item in items) list.Children.Add(Row(item));
        }

        // Ticking a row or starting an action changes only the toolbar, not the rows.
        void UpdateToolbar()
        {
            // The box is checked only when every item is ticked. With 3 of 5 ticked it stays
            // unchecked while its label reads 3.
            tickAll.IsChecked = items.Count > 0 && ticked.Count == items.Count;
            tickAll.IsEnabled = items.Count > 0;
            var sentenceQuiz = category == MistakeBookStore.CategorySentence && runSentenceQuizAsync is not null;
            quizButton.Content = sentenceQuiz ? "四选一抽测" : "默写抽测";
            quizButton.ToolTip = sentenceQuiz ? "按错题权重抽取例句做四选一" : "按错题权重抽取单词做拼写默写";
            // The quiz button always shows on the spelling tab, and on the sentence tab only when
            // runSentenceQuizAsync was given.
            quizButton.Visibility = category == MistakeBookStore.CategorySpelling || sentenceQuiz ? Visibility.Visible : Visibility.Collapsed;
            quizButton.IsEnabled = addButton.IsEnabled = pickButton.IsEnabled = items.Count > 0 && !busy;
            // With nothing ticked, the label reminds the user that actions cover the whole tab, as
            // Targets does.
            var scope = ticked.Count > 0 ? $"已勾选 {ticked.Count} 个" : "未勾选时对本类全部单词操作";
            tickAll.Content = $"全选 · {scope}";
        }

        UIElement Row(MistakeBookItem item)
        {
            var word = item.Word;
            // lookupWord runs once per row on every Refresh. A null entry simply leaves out the
            // phonetic and meaning lines.
            var entry = lookupWord(word);
            var card = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 9, 12, 10),
                Margin = new Thickness(0, 0, 0, 8)
            };
            card.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            var dock = new DockPanel();
            // The box starts from ticked, so ticks survive a rebuild for words still listed.
            var check = new CheckBox { IsChecked = ticked.Contains(word), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 10, 0) };
            check.Click += (_, _) =>
            {
                if (check.IsChecked == true) ticked.Add(word);
                else ticked.Remove(word);
                UpdateToolbar();
            };
            dock.Children.Add(check);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(buttons, Dock.Right);
            var uk = Small("英", $"朗读 {word}（英音）");
            uk.Click += async (_, _) => await playSpeech(word, EnglishAccent.British);
            var us = Small("美", $"朗读 {word}（美音）");
            us.Click += async (_, _) => await playSpeech(word, EnglishAccent.American);
            var open = Small("查看", "关闭错题本并在主窗口查看这个单词");
            open.Click += (_, _) =>
            {
                // The dialog closes before loadWord runs, so the word opens in the main window
                // once this dialog is gone.
                dialog.Close();
                loadWord(word);
            };
            var remove = Small("移出", "从错题本中移出这个单词");
            remove.Click += (_, _) =>
            {
                // removeMistake returns false when the word is already gone. Either way, the tick
                // is dropped and the list is read again.
                status.Text = removeMistake(word, category) ? $"已将「{word}」移出错题本。" : $"「{word}」已不在错题本中。";
                ticked.Remove(word);
                Refresh();
            };
            buttons.Children.Add(uk);
            buttons.Children.Add(us);
            buttons.Children.Add(open);
            buttons.Children.Add(remove);
            dock.Children.Add(buttons);

            var text = new StackPanel();
            var titleRow = new WrapPanel();
            var wordText = new TextBlock { Text = word, FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            wordText.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
            titleRow.Children.Add(wordText);
            if (!string.IsNullOrWhiteSpace(entry?.phonetic))
            {
                var phonetic = InputDialog.Text($"/{entry.phonetic}/", muted: true);
                phonetic.Margin = new Thickness(0, 0, 8, 0);
                phonetic.VerticalAlignment = VerticalAlignment.Center;
                titleRow.Children.Add(phonetic);
            }
            var level = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(7, 1, 7, 1), VerticalAlignment = VerticalAlignment.Center };
            // A weight of 6 or more uses the warning colours: weight 6 is warned and weight 5 is
            // not. The level text itself comes from MistakeBookStore.LevelLabel.
            level.SetResourceReference(Border.BackgroundProperty, item.Weight >= 6 ? "WarnBgBrush" : "PillBgBrush");
            var levelText = new TextBlock { Text = $"{MistakeBookStore.LevelLabel(item.Weight)} · 错 {item.WrongCount} 次", FontSize = 11 };
            levelText.SetResourceReference(TextBlock.ForegroundProperty, item.Weight >= 6 ? "WarnFgBrush" : "AccentDeepBrush");
            level.Child = levelText;
            titleRow.Children.Add(level);
            text.Children.Add(titleRow);
            // Only the first line of the meaning is shown. A null entry or an empty meaning adds
            // no line.
            var meaning = entry?.DisplayMeaning.Split('\n').FirstOrDefault() ?? "";
            if (meaning.Length > 0)
            {
                var meaningText = InputDialog.Text(meaning);
                meaningText.FontSize = 12.5;
                text.Children.Add(meaningText);
            }
            // The last misspelling shows only on the spelling tab, and the context sentence with
            // its translation shows only on the sentence tab.
            if (category == MistakeBookStore.CategorySpelling && !string.IsNullOrWhiteSpace(item.LastWrongInput))
            {
                var wrong = InputDialog.Text($"上次拼成：{item.LastWrongInput}", muted: true);
                wrong.FontSize = 12;
                text.Children.Add(wrong);
            }
            if (category == MistakeBookStore.CategorySentence && !string.IsNullOrWhiteSpace(item.ContextSentence))
            {
                var sentence = StubbornFlashcards.BuildHighlightedSentence(item.ContextSentence, word, null, 12.5);
                sentence.Margin = new Thickness(0, 4, 0, 0);
                text.Children.Add(sentence);
                if (!string.IsNullOrWhiteSpace(item.ContextTranslation))
                {
                    var translation = InputDialog.Text(item.ContextTranslation, muted: true);
                    translation.FontSize = 12;
                    text.Children.Add(translation);
                }
            }
            dock.Children.Add(text);
            card.Child = dock;
            return card;
        }

        // Keeps the list order, not the order of ticking. With items [a, b, c] and ticks {c, a},
        // it yields [a, c]. Ticked words missing from items are ignored.
        IReadOnlyList<string> Targets()
            => (ticked.Count > 0 ? items.Where(item => ticked.Contains(item.Word)) : items)
                .Select(item => item.Word).ToArray();

        async Task RunAsync(Func<IReadOnlyList<string>, Task<string?>> action)
        {
            var words = Targets();
            // Targets is taken again here, so a caller's own word list is not what gets passed to
            // action.
            if (busy || words.Count == 0) return;
            busy = true;
            // busy is set and the buttons are disabled before the first await, so a second click
            // during the action does nothing.
            UpdateToolbar();
            status.Text = $"正在处理 {words.Count} 个单词…";
            try
            {
                // A null result clears the status line.
                status.Text = await action(words) ?? "";
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                status.Text = "操作失败：" + exception.Message;
            }
            catch (OperationCanceledException)
            {
                status.Text = "操作已取消。";
            }
            finally
            {
                // busy is cleared on every outcome, and Refresh re-reads the store so counts, rows
                // and ticks reflect what the action changed.
                busy = false;
                Refresh();
            }
        }

        // Every small button shares one font, padding and left margin, and takes the PillButton
        // style when that resource exists.
        Button Small(string content, string? tip)
        {
            var button = new Button { Content = content, FontSize = 12, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 0, 0), ToolTip = tip };
            if (pillStyle is not null) button.Style = pillStyle;
            return button;
        }
    }
}
