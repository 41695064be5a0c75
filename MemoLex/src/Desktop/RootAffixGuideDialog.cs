using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using MemoLex.Core;

namespace MemoLex.Desktop;

/// <summary>
/// The beginner's guide to roots and affixes (词根入门) over RootAffixGuide: the four lessons, the
/// searchable list of prefixes, suffixes and roots with their family words, and the starter quiz.
/// </summary>
internal static class RootAffixGuideDialog
{
    private static readonly (string Label, string Category)[] Categories =
    {
        ("全部", ""), ("前缀", "prefix"), ("后缀", "suffix"), ("词根", "root"),
    };

    private static readonly (string Label, string Scope)[] QuizScopes =
    {
        ("零基础必学", "starter"), ("前缀", "prefix"), ("后缀", "suffix"), ("词根", "root"), ("混合", "all"),
    };

    /// <summary>
    /// lookupWord runs after the guide has closed; practise gets an entry's form and meaning.
    /// focusEntryId opens the list at that entry.
    /// </summary>
    internal static Window Build(
        Window owner,
        MnemonicStore mnemonics,
        Func<string, string?> lookupMeaning,
        Action<string> lookupWord,
        Action<string, string> practise,
        string? focusEntryId = null)
    {
        var dialog = InputDialog.Shell(owner, "词根入门", out _);
        dialog.Width = 820;
        dialog.Height = Math.Min(720, Math.Max(540, SystemParameters.WorkArea.Height - 58));
        dialog.MinWidth = 620;
        dialog.MinHeight = 460;
        dialog.SizeToContent = SizeToContent.Manual;
        dialog.ResizeMode = ResizeMode.CanResize;
        var pill = Application.Current?.TryFindResource("PillButton") as Style;
        var accent = Application.Current?.TryFindResource("AccentButton") as Style;

        void Open(string word)
        {
            dialog.Close();
            lookupWord(word);
        }

        var tabs = new TabControl { Margin = new Thickness(18, 4, 18, 16), BorderThickness = new Thickness(0, 1, 0, 0) };
        tabs.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");

        // 入门讲解
        var lessons = new StackPanel { Margin = new Thickness(4, 12, 12, 12) };
        foreach (var lesson in RootAffixGuide.Lessons)
        {
            var card = Card(lessons);
            var tag = InputDialog.Text(lesson.StepTag, true);
            tag.FontSize = 11.5;
            tag.FontWeight = FontWeights.SemiBold;
            tag.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
            card.Children.Add(tag);
            card.Children.Add(Heading(lesson.Title, 16));
            card.Children.Add(InputDialog.Text(lesson.Summary, true));
            foreach (var point in lesson.Points)
            {
                var line = InputDialog.Text("• " + point);
                line.Margin = new Thickness(0, 6, 0, 0);
                card.Children.Add(line);
            }
            foreach (var demo in lesson.Demos)
                card.Children.Add(ExampleLine(demo, Open));
        }
        tabs.Items.Add(Page("入门讲解", lessons));

        // 入门词缀
        var listPage = new DockPanel { Margin = new Thickness(4, 12, 4, 0) };
        var filters = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        var query = new TextBox { Width = 220, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 10, 6), ToolTip = "按词缀、含义或例词搜索" };
        var category = new ComboBox { Width = 90, Margin = new Thickness(0, 0, 12, 6), ItemsSource = Categories.Select(c => c.Label).ToArray(), SelectedIndex = 0 };
        var starter = new CheckBox { Content = "零基础必学", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 6) };
        if (Application.Current?.TryFindResource("SwitchCheckBox") is Style switchStyle) starter.Style = switchStyle;
        var count = InputDialog.Text("", true);
        count.VerticalAlignment = VerticalAlignment.Center;
        count.Margin = new Thickness(0, 0, 0, 6);
        filters.Children.Add(query);
        filters.Children.Add(category);
        filters.Children.Add(starter);
        filters.Children.Add(count);
        DockPanel.SetDock(filters, Dock.Top);
        listPage.Children.Add(filters);
        var entries = new StackPanel { Margin = new Thickness(0, 0, 12, 12) };
        var entriesScroll = new ScrollViewer { Content = entries, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        listPage.Children.Add(entriesScroll);
        tabs.Items.Add(new TabItem { Header = "入门词缀", Content = listPage, Padding = new Thickness(12, 5, 12, 5) });

        Border? ShowEntries(string? focusId)
        {
            entries.Children.Clear();
            Border? focused = null;
            var items = RootAffixGuide.BuildGuideItems(mnemonics, word => lookupMeaning(word) ?? "",
                query.Text, Categories[Math.Max(0, category.SelectedIndex)].Category, starter.IsChecked == true);
            count.Text = $"共 {items.Count} 条";
            if (items.Count == 0) entries.Children.Add(InputDialog.Text("没有找到匹配的词根词缀，换个关键词试试。", true));
            foreach (var item in items)
            {
                var entry = item.Entry;
                var card = Card(entries);
                var head = new WrapPanel();
                var form = Heading(entry.Form, 17);
                form.Margin = new Thickness(0, 0, 10, 0);
                head.Children.Add(form);
                var role = InputDialog.Text(entry.Role + " · " + entry.Group, true);
                role.VerticalAlignment = VerticalAlignment.Center;
                role.Margin = new Thickness(0, 0, 10, 0);
                head.Children.Add(role);
                if (entry.IsStarter)
                {
                    var badge = InputDialog.Text("零基础必学", true);
                    badge.FontSize = 11;
                    badge.VerticalAlignment = VerticalAlignment.Center;
                    badge.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
                    head.Children.Add(badge);
                }
                card.Children.Add(head);
                var meaning = InputDialog.Text("表示：" + entry.Meaning);
                meaning.FontWeight = FontWeights.SemiBold;
                meaning.Margin = new Thickness(0, 4, 0, 2);
                card.Children.Add(meaning);
                card.Children.Add(InputDialog.Text(entry.BeginnerTip));
                var note = InputDialog.Text(RootAffixGuide.RoleBeginnerNote(entry.Role), true);
                note.FontSize = 12;
                card.Children.Add(note);
                foreach (var example in entry.Examples)
                    card.Children.Add(ExampleLine(example, Open));
                if (item.FamilyPreview.Count > 0)
                {
                    var family = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                    var caption = InputDialog.Text($"同根词 {item.FamilyCount} 个：", true);
                    caption.VerticalAlignment = VerticalAlignment.Center;
                    family.Children.Add(caption);
                    foreach (var member in item.FamilyPreview)
                    {
                        var word = new Button
                        {
                            Content = member.Word,
                            FontSize = 12,
                            Padding = new Thickness(8, 2, 8, 2),
                            Margin = new Thickness(0, 2, 5, 2),
                            ToolTip = string.IsNullOrWhiteSpace(member.Meaning) ? "查询 " + member.Word : member.Meaning,
                        };
                        if (pill is not null) word.Style = pill;
                        word.Click += (_, _) => Open(member.Word);
                        family.Children.Add(word);
                    }
                    if (item.CanPractice)
                    {
                        var practice = new Button
                        {
                            Content = "练这组",
                            FontSize = 12,
                            Padding = new Thickness(10, 2, 10, 2),
                            Margin = new Thickness(4, 2, 0, 2),
                            ToolTip = "把这组同根词放在一起对比词缀并做辨析小测",
                        };
                        if (accent is not null) practice.Style = accent;
                        practice.Click += (_, _) => practise(entry.PrimaryKey, entry.Meaning);
                        family.Children.Add(practice);
                    }
                    card.Children.Add(family);
                }
                if (entry.Id == focusId && card.Parent is Border border)
                {
                    border.BorderThickness = new Thickness(2);
                    border.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
                    focused = border;
                }
            }
            entriesScroll.ScrollToTop();
            return focused;
        }

        // Typing waits for a short pause before the list is rebuilt.
        var typing = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        typing.Tick += (_, _) =>
        {
            typing.Stop();
            ShowEntries(null);
        };
        query.TextChanged += (_, _) =>
        {
            typing.Stop();
            typing.Start();
        };
        category.SelectionChanged += (_, _) => ShowEntries(null);
        starter.Checked += (_, _) => ShowEntries(null);
        starter.Unchecked += (_, _) => ShowEntries(null);
        dialog.Closed += (_, _) => typing.Stop();

        // 入门小测
        tabs.Items.Add(new TabItem { Header = "入门小测", Content = QuizPage(pill, accent, Open), Padding = new Thickness(12, 5, 12, 5) });

        InputDialog.SetBody(dialog, tabs);
        var focusEntry = RootAffixGuide.FindById(focusEntryId);
        var focusedCard = ShowEntries(focusEntry?.Id);
        if (focusEntry is not null)
        {
            tabs.SelectedIndex = 1;
            dialog.Loaded += (_, _) => dialog.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => focusedCard?.BringIntoView());
        }
        return dialog;
    }

    // Eight questions at a time from the chosen scope; each answer shows the explanation and
    // the family words before the next question.
    private static UIElement QuizPage(Style? pill, Style? accent, Action<string> open)
    {
        var page = new StackPanel { Margin = new Thickness(4, 12, 12, 12) };
        var setup = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        var scope = new ComboBox { Width = 120, Margin = new Thickness(0, 0, 10, 0), ItemsSource = QuizScopes.Select(s => s.Label).ToArray(), SelectedIndex = 0 };
        var start = new Button { Content = "开始小测", Padding = new Thickness(14, 5, 14, 5) };
        if (accent is not null) start.Style = accent;
        setup.Children.Add(InputDialog.Text("范围  ", true));
        setup.Children.Add(scope);
        setup.Children.Add(start);
        page.Children.Add(setup);
        var area = new StackPanel();
        area.Children.Add(InputDialog.Text("选好范围后点「开始小测」，2 分钟认一遍常见的前缀、后缀和词根。", true));
        page.Children.Add(area);

        IReadOnlyList<RootAffixQuizQuestion> questions = [];
        var index = 0;
        var right = 0;

        void Show()
        {
            area.Children.Clear();
            if (index >= questions.Count)
            {
                area.Children.Add(Heading($"完成！答对 {right} / {questions.Count} 题", 17));
                area.Children.Add(InputDialog.Text("换个范围或再来一组，把没记牢的词缀再过一遍。", true));
                return;
            }
            var question = questions[index];
            var progress = InputDialog.Text($"第 {index + 1} / {questions.Count} 题 · 已答对 {right}", true);
            progress.FontSize = 12;
            area.Children.Add(progress);
            var prompt = Heading(question.Prompt, 15);
            prompt.Margin = new Thickness(0, 6, 0, 10);
            area.Children.Add(prompt);
            var options = new StackPanel();
            area.Children.Add(options);
            var feedback = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            area.Children.Add(feedback);
            for (var i = 0; i < question.Options.Count; i++)
            {
                var choice = i;
                var option = new Button
                {
                    Content = new TextBlock { Text = $"{(char)('A' + i)}. {question.Options[i]}", TextWrapping = TextWrapping.Wrap },
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(12, 7, 12, 7),
                    Margin = new Thickness(0, 0, 0, 6),
                };
                if (pill is not null) option.Style = pill;
                option.Click += (_, _) =>
                {
                    foreach (var button in options.Children.OfType<Button>()) button.IsEnabled = false;
                    var correct = choice == question.CorrectIndex;
                    if (correct) right++;
                    var result = Heading(correct ? "✓ 答对了" : $"✗ 正确答案是 {(char)('A' + question.CorrectIndex)}. {question.Options[question.CorrectIndex]}", 14);
                    result.Foreground = ThemeManager.Hex(correct ? (ThemeManager.IsDark ? "#34D399" : "#0E7C55") : (ThemeManager.IsDark ? "#F87171" : "#B42323"));
                    feedback.Children.Add(result);
                    feedback.Children.Add(InputDialog.Text(question.Explanation));
                    if (question.FamilyWords.Count > 0)
                    {
                        var words = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
                        words.Children.Add(InputDialog.Text("例词：", true));
                        foreach (var word in question.FamilyWords) words.Children.Add(Link(word, open));
                        feedback.Children.Add(words);
                    }
                    var next = new Button
                    {
                        Content = index == questions.Count - 1 ? "查看结果" : "下一题",
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Padding = new Thickness(14, 5, 14, 5),
                        Margin = new Thickness(0, 12, 0, 0),
                    };
                    if (accent is not null) next.Style = accent;
                    next.Click += (_, _) =>
                    {
                        index++;
                        Show();
                    };
                    feedback.Children.Add(next);
                    next.Focus();
                };
                options.Children.Add(option);
            }
        }

        start.Click += (_, _) =>
        {
            questions = RootAffixGuide.BuildStarterQuiz(QuizScopes[Math.Max(0, scope.SelectedIndex)].Scope);
            index = right = 0;
            start.Content = "再来一组";
            Show();
        };
        return new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private static TabItem Page(string header, UIElement content) => new()
    {
        Header = header,
        Padding = new Thickness(12, 5, 12, 5),
        Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
    };

    // A rounded card added to parent; the returned panel is its content.
    private static StackPanel Card(Panel parent)
    {
        var content = new StackPanel();
        var border = new Border
        {
            Child = content,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(16, 12, 16, 14),
            Margin = new Thickness(0, 0, 0, 10),
        };
        parent.Children.Add(ThemeManager.SoftCard(border));
        return content;
    }

    private static TextBlock Heading(string text, double size)
    {
        var block = new TextBlock { Text = text, FontSize = size, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 6) };
        block.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
        return block;
    }

    // "export ＝ ex-（向外）＋ port（搬运） → 出口", the word a link.
    private static TextBlock ExampleLine(RootAffixExample example, Action<string> open)
    {
        var line = InputDialog.Text("");
        line.Margin = new Thickness(0, 6, 0, 0);
        line.Inlines.Add(LinkRun(example.Word, open));
        line.Inlines.Add(new Run($"  ＝ {example.Formula}  →  {example.Meaning}"));
        return line;
    }

    private static TextBlock Link(string word, Action<string> open)
    {
        var block = new TextBlock { Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        block.Inlines.Add(LinkRun(word, open));
        return block;
    }

    private static Hyperlink LinkRun(string word, Action<string> open)
    {
        var link = new Hyperlink(new Run(word))
        {
            FontWeight = FontWeights.SemiBold,
            TextDecorations = null,
            ToolTip = "查询 " + word,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        link.SetResourceReference(TextElement.ForegroundProperty, "AccentDeepBrush");
        link.Click += (_, _) => open(word);
        return link;
    }
}
