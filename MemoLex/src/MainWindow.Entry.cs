/*
 * Builds the entry page's word sections in code: exam tags, example sentence cards, and word-form
 * chips. Words inside these become hyperlinks that route through NavigateLinkedWordAsync, which
 * only acts while the page still shows the word the link was built for. The paper filter and the
 * More and Retry buttons all call LoadExamplesAsync. RestoreExamplesAsync puts a saved snapshot
 * back without a reload, and it raises _changingExampleFilter so the combo's change handler stays
 * idle. The Brush helper turns a hex string into a new brush on every call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;

namespace MemoLex;

public partial class MainWindow
{
    /// <summary>
    /// Runs synchronously and returns an already completed task. It cancels any in-flight load and
    /// bumps _exampleVersion before it overwrites the example state with the snapshot's values.
    /// </summary>
    private Task RestoreExamplesAsync(ExampleSnapshot snapshot)
    {
        // The flag is raised before SelectedItem is set, so ExamplePaperCombo_SelectionChanged
        // returns early instead of starting a fresh load. The flag is cleared right after.
        _examplesCts?.Cancel(); _exampleVersion++; _examplesLoading = false; _changingExampleFilter = true;
        // LINQ First throws if the snapshot's paper type matches no entry in PaperTypeChoice.All.
        ExamplePaperCombo.SelectedItem = PaperTypeChoice.All.First(type => type.Value == snapshot.PaperType);
        _changingExampleFilter = false; _preferences.ExamplePaperType = snapshot.PaperType; _preferences.Save(); _displayedPaperType = snapshot.PaperType;
        _shownExamples.Clear(); _shownExamples.AddRange(snapshot.Items); _exampleOffset = snapshot.Offset; _exampleTotal = snapshot.Total;
        _examplesHaveMore = snapshot.HaveMore; _examplesLoaded = snapshot.Ready; _examplesError = snapshot.CanRetry;
        // Cards are rebuilt against the current _word, not against a word stored in the snapshot.
        ExamplesPanel.Children.Clear(); foreach (var item in snapshot.Items) RenderExample(item, _word);
        ExamplesHintText.Text = snapshot.Hint;
        // More is hidden whenever Retry is shown, so the two buttons never appear together.
        MoreExamplesButton.Visibility = snapshot.HaveMore && !snapshot.CanRetry ? Visibility.Visible : Visibility.Collapsed;
        RetryExamplesButton.Visibility = snapshot.CanRetry ? Visibility.Visible : Visibility.Collapsed;
        return Task.CompletedTask;
    }
    private async void ExamplePaperCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // _ready skips events raised while the window is still setting up. _changingExampleFilter
        // skips the change that RestoreExamplesAsync makes in code.
        if (!_ready || _changingExampleFilter) return;
        _preferences.ExamplePaperType = SelectedPaperType; _preferences.Save();
        await LoadExamplesAsync(true, true);
    }
    private async void MoreExamplesButton_Click(object sender, RoutedEventArgs e) => await LoadExamplesAsync(false, false);
    /// <summary>
    /// Passes true as the first argument only when no example is shown, which matches the filter
    /// change. When examples are already on screen, it calls the loader the same way the More
    /// button does.
    /// </summary>
    private async void RetryExamplesButton_Click(object sender, RoutedEventArgs e) => await LoadExamplesAsync(_shownExamples.Count == 0, false);

    /// <summary>
    /// Reads entry.tag as space-separated codes. A null entry or an empty tag string renders no
    /// exam tags, though the Oxford and Collins checks still run.
    /// </summary>
    private void RenderTags(DictionaryEntry? entry)
    {
        TagsPanel.Children.Clear();
        var labels = new Dictionary<string, string> { ["zk"] = "中考", ["gk"] = "高考", ["cet4"] = "CET-4", ["cet6"] = "CET-6", ["ky"] = "考研", ["toefl"] = "TOEFL", ["ielts"] = "IELTS", ["gre"] = "GRE" };
        // Codes missing from labels are shown upper-cased, so "toefl" shows "TOEFL" and an unknown
        // "xyz" shows "XYZ".
        foreach (var tag in (entry?.tag ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only cet4, cet6, ky and gk map to a paper type, so only those four become clickable
            // buttons. For example, "cet4" shows "CET-4" and opens paper "CET4", while "ielts"
            // stays a plain pill.
            var paper = tag switch { "cet4" => "CET4", "cet6" => "CET6", "ky" => "POSTGRADUATE", "gk" => "COLLEGE_ENTRANCE_EXAM", _ => null };
            AddTag(labels.GetValueOrDefault(tag, tag.ToUpperInvariant()), paper);
        }
        if (entry?.oxford == "1") AddTag("核心词汇", tone: "core");
        // Collins stars are clamped to five, so "3" gives "★★★" and "7" gives five stars. Text
        // that isn't a number, zero, or a negative value adds no tag.
        if (int.TryParse(entry?.collins, out var stars) && stars > 0) AddTag(new string('★', Math.Min(5, stars)), tone: "gold");
    }
    private void AddTag(string text, string? paperType = null, string tone = "sky")
    {
        // Any tone other than "core" or "gold" falls back to the sky colours.
        var (background, border, foreground) = tone switch { "core" => ("#E7FAF2", "#A9E4CA", "#0E7C55"), "gold" => ("#FFF6E2", "#F4D489", "#B45309"), _ => ("#E8F6FF", "#C8E6FA", "#0A78AC") };
        var content = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Brush(foreground) };
        // A tag without a paper type is a plain bordered label with no click action.
        if (paperType is null)
        {
            TagsPanel.Children.Add(new Border { Background = Brush(background), BorderBrush = Brush(border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11), Padding = new Thickness(9, 3, 9, 3), Margin = new Thickness(0, 0, 6, 5), Child = content });
            return;
        }
        var button = new Button
        {
            Content = content, Style = (Style)FindResource("PillButton"), Background = Brush(background), BorderBrush = Brush(border),
            Padding = new Thickness(9, 3, 9, 3), Margin = new Thickness(0, 0, 6, 5), ToolTip = $"查看{text}真题例句"
        };
        button.Click += async (_, _) => await OpenExamExamplesAsync(paperType);
        TagsPanel.Children.Add(button);
    }
    private void RenderExample(ExampleSentence sentence, string sourceWord)
    {
        // Case-insensitive set combining the sentence's own matched words with each lookup token
        // of the source word. This way every part of a multi-word source is highlighted too.
        var matches = new HashSet<string>(sentence.MatchedWords, StringComparer.OrdinalIgnoreCase);
        foreach (var part in ExampleText.Tokenize(sourceWord))
            if (part.LookupWord is not null) matches.Add(part.LookupWord);
        var content = new StackPanel();
        var topBar = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var speakLabel = new StackPanel { Orientation = Orientation.Horizontal };
        speakLabel.Children.Add(new TextBlock { Text = "\uE767", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) });
        speakLabel.Children.Add(new TextBlock { Text = "朗读", VerticalAlignment = VerticalAlignment.Center });
        var speak = new Button { Content = speakLabel, Style = (Style)FindResource("PillButton"), ToolTip = "朗读整条例句", FontSize = 11, MinWidth = 62, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 0, 0) };
        speak.Click += async (_, _) => await SpeakExampleAsync(speak, sentence.English);
        // The button label reflects the saved state at render time only. The click handler checks
        // the store again.
        var savedOriginal = _contextSentences.Contains(sourceWord, sentence.English);
        var saveSentenceBtn = new Button
        {
            Content = savedOriginal ? "✓ 已保存原句" : "保存原句",
            Style = (Style)FindResource("PillButton"),
            ToolTip = "保存这条原句到本机，离线也能自测",
            FontSize = 11,
            Padding = new Thickness(9, 4, 9, 4),
            Margin = new Thickness(8, 0, 0, 0)
        };
        saveSentenceBtn.Click += (_, _) =>
        {
            // A sentence that is already saved opens its review instead of saving a duplicate. So
            // a second click on the same card goes to review.
            if (_contextSentences.Contains(sourceWord, sentence.English)) { OpenContextSentenceReview(sourceWord); return; }
            var sourceLabel = string.IsNullOrWhiteSpace(sentence.Source) ? "真题例句" : sentence.Source;
            // Passes the first matched word, or null when the sentence has none.
            _contextSentences.Save(sourceWord, sentence.English, sentence.Translation, sourceLabel,
                sentence.MatchedWords.FirstOrDefault());
            saveSentenceBtn.Content = "✓ 已保存原句";
            // Refreshes the saved-context list for the current _word, which can differ from
            // sourceWord if the page has moved on.
            RenderSavedContexts(_word);
            UpdateContextReviewButtons();
            StatusText.Text = $"已保存「{sourceWord}」的原句，点击「原句自测」即可离线复习。";
        };
        var sentenceActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        sentenceActions.Children.Add(saveSentenceBtn);
        sentenceActions.Children.Add(speak);
        // The right-docked action group is added first, so the source badge added next, as the
        // last child, takes the remaining width.
        DockPanel.SetDock(sentenceActions, Dock.Right);
        topBar.Children.Add(sentenceActions);
        topBar.Children.Add(new Border
        {
            Background = Brush("#E6F5FF"), BorderBrush = Brush("#CBE7FA"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 2.5, 9, 2.5), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = string.IsNullOrWhiteSpace(sentence.Source) ? "真题例句" : sentence.Source, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Brush("#0A7FB3"), TextWrapping = TextWrapping.Wrap }
        });
        content.Children.Add(topBar);
        // Option sentences get an option badge. When the question's context is present, it is
        // shown above the option under an "options" caption.
        if (sentence.IsOption)
        {
            content.Children.Add(new Border { Background = Brush("#FFF6E5"), BorderBrush = Brush("#F3D08A"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 2, 8, 2), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8), Child = new TextBlock { Text = "原题选项 " + sentence.OptionLabel, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Brush("#B45309") } });
            if (sentence.ContextEnglish.Length > 0)
            {
                content.Children.Add(BuildSentenceText(sentence.ContextEnglish, matches, sourceWord, 14));
                content.Children.Add(new TextBlock { Text = "选项", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Brush("#7D97AC"), Margin = new Thickness(0, 10, 0, 4) });
            }
        }
        content.Children.Add(BuildSentenceText(sentence.English, matches, sourceWord, 15.5));
        if (sentence.Translation.Length > 0)
            content.Children.Add(BuildExampleTranslation(sentence.Translation, sentence.English, sourceWord, matches, sentence.MatchedTranslations, sentence.TranslationAligned));
        // The context translation is aligned against ContextEnglish rather than the option
        // sentence, and it is always treated as aligned.
        if (sentence.IsOption && sentence.ContextTranslation.Length > 0)
            content.Children.Add(BuildExampleTranslation("原题译文：" + sentence.ContextTranslation, sentence.ContextEnglish, sourceWord, matches, sentence.MatchedTranslations, true));

        var card = new Border { Child = content, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 15, 18, 16), Margin = new Thickness(0, 0, 0, 11) };
        // Resource references let the card follow theme changes without being rebuilt.
        card.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        ExamplesPanel.Children.Add(card);
        UiMotion.Reveal(card, 5);
    }
    private TextBlock BuildSentenceText(string text, IReadOnlySet<string> matches, string sourceWord, double fontSize = 16, bool accentLinks = false)
    {
        var block = new TextBlock { TextWrapping = TextWrapping.Wrap, FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Microsoft YaHei UI"), FontSize = fontSize, LineHeight = 27 };
        block.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush"); FillWordLinks(block, text, matches, sourceWord, accentLinks: accentLinks);
        return block;
    }
    /// <summary>
    /// Tokenizes the text and adds one inline per token: plain runs for non-words, hyperlinks for
    /// words. With clear set to false it appends to existing inlines, which BuildExampleTranslation
    /// relies on.
    /// </summary>
    private void FillWordLinks(TextBlock block, string text, IReadOnlySet<string> matches, string sourceWord, bool skipPartOfSpeech = false,
        Func<string, Task>? navigate = null, bool clear = true, bool accentLinks = false)
    {
        if (clear) block.Inlines.Clear();
        var parts = ExampleText.Tokenize(text);
        var dark = ThemeManager.IsDark;
        for (var index = 0; index < parts.Count; index++)
        {
            var part = parts[index];
            // A part-of-speech word followed by a token starting with '.' is fused into one bold
            // label. For example, "adj" then ". big" gives "adj." followed by the run " big".
            // index++ then skips the consumed token.
            if (skipPartOfSpeech && part.LookupWord is not null && index + 1 < parts.Count
                && parts[index + 1].Text.StartsWith('.') && DictionaryEntry.IsPartOfSpeechLabel(part.LookupWord))
            {
                block.Inlines.Add(new Run(part.Text + ".")
                {
                    Foreground = Brush(dark ? "#5EC8FA" : "#0B84BD"),
                    FontWeight = FontWeights.Bold,
                    FontStyle = FontStyles.Italic
                });
                var rest = parts[index + 1].Text[1..];
                if (rest.Length > 0) block.Inlines.Add(new Run(rest));
                index++;
                continue;
            }
            if (part.LookupWord is null) { block.Inlines.Add(new Run(part.Text)); continue; }
            var word = part.LookupWord;
            // In accent mode only words the dictionary calls linkable become links, judged with
            // their neighbouring tokens. Other words stay plain, and the source word is made
            // semibold.
            if (accentLinks)
            {
                var before = index > 0 ? parts[index - 1].Text : "";
                var after = index + 1 < parts.Count ? parts[index + 1].Text : "";
                if (!_dictionary.IsMnemonicLinkableWord(word, sourceWord, before, after))
                {
                    var current = !string.IsNullOrEmpty(sourceWord) && word.Equals(sourceWord, StringComparison.OrdinalIgnoreCase);
                    block.Inlines.Add(new Run(part.Text) { FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal });
                    continue;
                }
            }
            // Colour priority is matched word first, then accent link, then the default ink.
            var matched = matches.Contains(word);
            var color = matched ? Brush(dark ? "#8BD9FF" : "#085680")
                : accentLinks ? Brush(dark ? "#5EC8FA" : "#0A7FB3")
                : Brush(dark ? "#E6F1F8" : "#183952");
            var link = new Hyperlink(new Run(part.Text))
            {
                Foreground = color,
                TextDecorations = null,
                Background = matched ? Brush(dark ? "#1B4A68" : "#D2EFFE") : System.Windows.Media.Brushes.Transparent,
                FontWeight = matched || accentLinks ? FontWeights.SemiBold : FontWeights.Normal,
                ToolTip = $"查询 {word}",
                Cursor = System.Windows.Input.Cursors.Hand,
                ContextMenu = HaiciWordMenu(word)
            };
            link.MouseEnter += (_, _) => link.TextDecorations = System.Windows.TextDecorations.Underline;
            link.MouseLeave += (_, _) => link.TextDecorations = null;
            // A supplied navigate callback replaces the default navigation, which checks that the
            // source word is still current.
            link.Click += async (_, _) =>
            {
                if (navigate is not null) await navigate(word);
                else await NavigateLinkedWordAsync(word, sourceWord);
            };
            block.Inlines.Add(link);
        }
    }
    private TextBlock BuildExampleTranslation(string text, string english, string sourceWord, IReadOnlySet<string> matches, IReadOnlySet<string> explicitTerms, bool aligned = true)
    {
        var dark = ThemeManager.IsDark;
        // The resolver gathers every definition it can find for a word: the entry itself, the base
        // form named by a "0:" exchange item, and the word minus a two-character possessive ending
        // (straight or curly apostrophe). For example, "dog's" also looks up "dog". It returns
        // null when nothing is found.
        var inlineTerms = TextHighlights.TranslationTerms(english, text, sourceWord, matches, word =>
        {
            var definitions = new List<string>();
            var entry = _dictionary.Lookup(word);
            if (!string.IsNullOrWhiteSpace(entry?.translation)) definitions.Add(entry.translation);
            foreach (var item in (entry?.exchange ?? "").Split('/'))
                if (item.StartsWith("0:", StringComparison.Ordinal) && _dictionary.Lookup(item[2..])?.translation is { Length: > 0 } baseTranslation)
                    definitions.Add(baseTranslation);
            if ((word.EndsWith("'s", StringComparison.OrdinalIgnoreCase) || word.EndsWith("’s", StringComparison.OrdinalIgnoreCase))
                && _dictionary.Lookup(word[..^2])?.translation is { Length: > 0 } possessiveTranslation)
                definitions.Add(possessiveTranslation);
            return definitions.Count == 0 ? null : string.Join('\n', definitions);
        }, explicitTerms, aligned);
        var block = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13.5, LineHeight = 23, Margin = new Thickness(0, 9, 0, 0) };
        block.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        // Highlighted segments become plain emphasised runs. All other text goes through
        // FillWordLinks with clear set to false, so English words inside the translation still
        // become links in the same block.
        foreach (var segment in TextHighlights.Split(text, inlineTerms))
        {
            if (segment.Highlighted)
                block.Inlines.Add(new Run(segment.Text)
                {
                    Background = Brush(dark ? "#1B4A68" : "#D2EFFE"),
                    Foreground = Brush(dark ? "#8BD9FF" : "#085680"),
                    FontWeight = FontWeights.SemiBold
                });
            else FillWordLinks(block, segment.Text, matches, sourceWord, clear: false);
        }
        return block;
    }
    private async Task NavigateLinkedWordAsync(string word, string sourceWord)
    {
        // Ignores clicks from cards built for an earlier word, so a stale link can't navigate
        // after the page has changed.
        if (!sourceWord.Equals(_word, StringComparison.OrdinalIgnoreCase)) return;
        // Picks a spelling variant that the dictionary actually contains before validating it.
        word = ExampleText.ResolveLookupWord(word, spelling => _dictionary.Lookup(spelling) is not null);
        if (!ValidWord(word)) { StatusText.Text = "暂时无法查询这个拼写，请在搜索框输入英文单词。"; return; }
        await LoadWordAsync(word, addHistory: true);
    }
    /// <summary>
    /// Exchange data is slash-separated "code:form" items, for example "p:ran/d:run/i:running".
    /// </summary>
    private void RenderExchange(string exchange, string sourceWord)
    {
        ExchangePanel.Children.Clear();
        if (string.IsNullOrWhiteSpace(exchange)) { ExchangeCard.Visibility = Visibility.Collapsed; return; }
        var labels = new Dictionary<string, string> { ["p"] = "过去式", ["d"] = "过去分词", ["i"] = "现在分词", ["3"] = "第三人称单数", ["r"] = "比较级", ["t"] = "最高级", ["s"] = "复数", ["0"] = "原形" };
        var rendered = 0;
        foreach (var item in exchange.Split('/'))
        {
            // Splitting at most twice keeps any later colons inside the form. Items with unknown
            // codes or with no colon are skipped.
            var pair = item.Split(':', 2); if (pair.Length != 2 || !labels.ContainsKey(pair[0])) continue;
            var formWord = pair[1].Trim(); if (formWord.Length == 0) continue;
            var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(new TextBlock { Text = labels[pair[0]], FontSize = 11, Foreground = Brush("#6E8DA4"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            var formText = new TextBlock { FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Microsoft YaHei UI"), FontSize = 12.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            var link = new Hyperlink(new Run(formWord)) { Foreground = Brush("#0A7FB3"), TextDecorations = null, ToolTip = $"查询 {formWord}", Cursor = System.Windows.Input.Cursors.Hand, ContextMenu = HaiciWordMenu(formWord) };
            link.MouseEnter += (_, _) => link.TextDecorations = System.Windows.TextDecorations.Underline;
            link.MouseLeave += (_, _) => link.TextDecorations = null;
            link.Click += async (_, _) => await NavigateLinkedWordAsync(formWord, sourceWord);
            formText.Inlines.Add(link); content.Children.Add(formText);
            ExchangePanel.Children.Add(new Border { Background = System.Windows.Media.Brushes.White, BorderBrush = Brush("#D9EBF7"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(9, 4, 9, 4), Margin = new Thickness(0, 0, 7, 5), Child = content });
            rendered++;
        }
        // The card is hidden when no item survives the filtering, not only when the string is
        // empty.
        ExchangeCard.Visibility = rendered == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// Parses the hex string into a new brush on every call. An unparsable string makes the colour
    /// conversion throw.
    /// </summary>
    private static System.Windows.Media.Brush Brush(string color) => new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
}
