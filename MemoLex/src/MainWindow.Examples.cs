/*
 * Builds the example-sentence cards, exam tags and word-form cards for the current word page, all
 * as WPF elements created in code. RenderExample lays out one card: the save and speak buttons, a
 * source chip, an optional original-question context, the English sentence and its translation.
 * FillWordLinks turns the English into per-word hyperlinks, and BuildExampleTranslation highlights
 * translation terms that line up with matched words. Word links and word-form links lead to
 * NavigateLinkedWordAsync, which ignores clicks from a page that is no longer the current word.
 * RestoreExamplesAsync rebuilds the list from a snapshot, while the combo, more and retry handlers
 * reload through LoadExamplesAsync.
 */
namespace MemoLex;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;

public partial class MainWindow : Window
{
    /// <summary>
    /// Appends one card to ExamplesPanel and never clears it, so a caller that re-renders must
    /// clear the panel and _exampleSaveButtons first, as RestoreExamplesAsync does.
    /// </summary>
    private void RenderExample(ExampleSentence sentence, string sourceWord)
    {
        // 例句中需加亮的词：命中词 + 目标词本身的各个词。
        var matches = new HashSet<string>(sentence.MatchedWords, StringComparer.OrdinalIgnoreCase);
        // The set ignores case, so "Run" and "run" count as one match. Tokens whose LookupWord is
        // null are skipped, which leaves only real words from a multi-word source in the set.
        foreach (var link in ExampleText.Tokenize(sourceWord))
        {
            if (link.LookupWord is not null) matches.Add(link.LookupWord);
        }

        var body = new StackPanel();

        // 朗读与收藏只作用于原句。
        var actions = new DockPanel { Margin = new Thickness(0, 0, 0, 7) };
        var speak = new Button
        {
            Content = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children =
                {
                    new System.Windows.Controls.TextBlock
                    {
                        Text = "\uE767",
                        FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                        FontSize = 11,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 4, 0),
                    },
                    new System.Windows.Controls.TextBlock { Text = "朗读", VerticalAlignment = VerticalAlignment.Center },
                },
            },
            Style = (Style)FindResource("PillButton"),
            ToolTip = "朗读整条例句",
            FontSize = 11,
            MinWidth = 58,
            Padding = new Thickness(9, 3, 9, 3),
            Margin = new Thickness(5, 0, 0, 0),
        };
        // Only the English sentence is spoken, never the translation or the question context, and
        // the clicked button itself is passed along.
        speak.Click += async (_, _) => await SpeakExampleAsync(speak, sentence.English);
        // The saved state for this account sets only the initial label; the click handler checks
        // it again.
        var saved = _contextSentences.Contains(sourceWord, sentence.English, MnemonicAccountKey);
        var save = new Button
        {
            Content = saved ? "✓ 已收藏" : "收藏例句",
            Style = (Style)FindResource("PillButton"),
            ToolTip = "收藏到「我的例句」，方便随时自测",
            FontSize = 11,
            Padding = new Thickness(9, 3, 9, 3),
            Margin = new Thickness(6, 0, 0, 0),
        };
        // The tuple lets RefreshExampleSaveButtons reach every rendered save button after a save.
        // RestoreExamplesAsync clears this list together with ExamplesPanel, so the list and the
        // cards stay in step.
        _exampleSaveButtons.Add((save, sourceWord, sentence.English));
        save.Click += (_, _) =>
        {
            // The sentence may have been saved since this card was drawn, for example from another
            // card with the same English. In that case a duplicate save is refused and only the
            // status line changes.
            if (_contextSentences.Contains(sourceWord, sentence.English, MnemonicAccountKey))
            {
                StatusText.Text = $"「{sourceWord}」的这条例句已在「我的例句」中。";
                return;
            }

            // Uses the same fallback label as the chip below, so a blank or whitespace Source is
            // stored under the same name the user sees.
            var sourceLabel = string.IsNullOrWhiteSpace(sentence.Source) ? "真题例句" : sentence.Source;
            // Only the first matched word is stored; FirstOrDefault passes null when MatchedWords
            // is empty.
            _contextSentences.Save(sourceWord, sentence.English, sentence.Translation, sourceLabel, sentence.MatchedWords.FirstOrDefault(), MnemonicAccountKey);
            // After a save, three refresh steps run: every save button is relabelled, the
            // saved-contexts view is redrawn for _word rather than sourceWord, and the review
            // buttons are updated.
            RefreshExampleSaveButtons();
            RenderSavedContexts(_word);
            UpdateContextReviewButtons();
            StatusText.Text = $"已收藏「{sourceWord}」的例句，可在顶部「我的例句」中统一管理与自测";
        };
        // Save comes first in the horizontal stack, so it sits to the left of the speak button.
        var actionButtons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { save, speak },
        };
        // The buttons are docked right and added before the chip. DockPanel gives its last child
        // the remaining space, so the chip fills the left side.
        DockPanel.SetDock(actionButtons, Dock.Right);
        actions.Children.Add(actionButtons);

        var chip = new Border
        {
            Background = Brush("#E6F5FF"),
            BorderBrush = Brush("#CBE7FA"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(9, 2.5, 9, 2.5),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new System.Windows.Controls.TextBlock
            {
                Text = string.IsNullOrWhiteSpace(sentence.Source) ? "真题例句" : sentence.Source,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brush("#0A7FB3"),
                TextWrapping = TextWrapping.Wrap,
            },
        };
        actions.Children.Add(chip);
        body.Children.Add(actions);

        // 真题夹带的原题选项：先标出选项标签，再给出原题上下文。
        if (sentence.IsOption)
        {
            // The option badge is drawn before the context, so an option sentence reads as badge,
            // context, caption and then the option itself.
            body.Children.Add(new Border
            {
                Background = Brush("#FFF6E5"),
                BorderBrush = Brush("#F3D08A"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 2, 8, 2),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 8),
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = $"原题选项 {sentence.OptionLabel}",
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brush("#B45309"),
                },
            });
            // The context and its caption appear only when context text exists. An option with no
            // context shows just the badge and the option sentence.
            if (sentence.ContextEnglish.Length > 0)
            {
                // At 14 the context is slightly smaller than the main sentence at 14.5, yet both
                // get LineHeight 23 from BuildSentenceText's threshold.
                body.Children.Add(BuildSentenceText(sentence.ContextEnglish, matches, sourceWord, 14, accentLinks: false));
                body.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "选项",
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brush("#7D97AC"),
                    Margin = new Thickness(0, 10, 0, 4),
                });
            }
        }

        body.Children.Add(BuildSentenceText(sentence.English, matches, sourceWord, 14.5, accentLinks: false));

        // An empty translation adds nothing. TranslationAligned tells the highlighter whether the
        // translation can be matched term by term.
        if (sentence.Translation.Length > 0)
        {
            body.Children.Add(BuildExampleTranslation(
                sentence.Translation, sentence.English, sourceWord, matches, sentence.MatchedTranslations, sentence.TranslationAligned));
        }

        // The context translation is highlighted against ContextEnglish rather than the option
        // sentence, with alignment always assumed and a label prefixed to the text.
        if (sentence.IsOption && sentence.ContextTranslation.Length > 0)
        {
            body.Children.Add(BuildExampleTranslation(
                $"原题译文：{sentence.ContextTranslation}", sentence.ContextEnglish,
                sourceWord, matches, sentence.MatchedTranslations, true));
        }

        var section = new Border
        {
            Child = body,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(14, 10, 14, 11),
            Margin = new Thickness(0, 0, 0, 9),
        };
        // Resource references follow later theme changes; the literal brushes used inside the card
        // keep the colours they were created with.
        section.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        section.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        ExamplesPanel.Children.Add(section);
        // 逐条入场动画。
        Desktop.UiMotion.Reveal(section, 5);
    }

    // ================= 例句 =================

    // 把一句英文按词切成链接：matches 命中的词加底色强调；
    // skipPartOfSpeech 时把"词性."标注单独加粗斜体；navigate 非空时点击走它，否则查词。
    // accentLinks：可助记链接的词加青色，其余词只作普通文本。
    private TextBlock BuildSentenceText(string text, IReadOnlySet<string> matches, string sourceWord, double fontSize = 15,
        bool accentLinks = false)
    {
        // The line height is 23 for sizes up to 14.5 and 25 above that. For example, 14 and 14.5
        // both give 23, while the default 15 gives 25.
        var block = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Microsoft YaHei UI"),
            FontSize = fontSize,
            LineHeight = fontSize <= 14.5 ? 23 : 25,
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush");
        // Positional arguments: part-of-speech labels are not split out, navigate is null so
        // clicks use NavigateLinkedWordAsync, and the block is cleared first.
        FillWordLinks(block, text, matches, sourceWord, false, null, true, accentLinks);
        return block;
    }

    /// <summary>
    /// Turns the tokens of text into inlines on block. With clear set to false, new inlines are
    /// appended after the existing ones, which is how BuildExampleTranslation mixes highlighted
    /// runs and links in one block.
    /// </summary>
    private void FillWordLinks(TextBlock block, string text, IReadOnlySet<string> matches, string sourceWord,
        bool skipPartOfSpeech = false, Func<string, Task>? navigate = null, bool clear = true, bool accentLinks = false)
    {
        if (clear) block.Inlines.Clear();

        var parts = ExampleText.Tokenize(text);
        // The theme is read once per call, and the brushes below are fixed colours, so existing
        // links keep their colours after a theme switch until they are rendered again.
        var dark = ThemeManager.IsDark;
        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            // A word counts as a part-of-speech label when it is a dictionary label and the next
            // token begins with '.'. The word and the dot are merged into one bold italic run, and
            // the rest of the next token follows as plain text.
            if (skipPartOfSpeech && part.LookupWord is not null && i + 1 < parts.Count &&
                parts[i + 1].Text.StartsWith('.') && DictionaryEntry.IsPartOfSpeechLabel(part.LookupWord))
            {
                block.Inlines.Add(new System.Windows.Documents.Run(part.Text + ".")
                {
                    Foreground = Brush(dark ? "#5EC8FA" : "#0B84BD"),
                    FontWeight = FontWeights.Bold,
                    FontStyle = FontStyles.Italic,
                });
                var remainder = parts[i + 1].Text[1..];
                if (remainder.Length > 0) block.Inlines.Add(new System.Windows.Documents.Run(remainder));
                // Skips the next token, because its dot and remainder were already emitted above.
                i++;
                continue;
            }

            // Tokens without a lookup word, such as spaces and punctuation, stay plain text and
            // never become links.
            if (part.LookupWord is null)
            {
                block.Inlines.Add(new System.Windows.Documents.Run(part.Text));
                continue;
            }

            var word = part.LookupWord;
            if (accentLinks)
            {
                // The neighbouring tokens are passed as context for the linkability check; at
                // either end of the sentence the missing neighbour is an empty string.
                var before = i > 0 ? parts[i - 1].Text : "";
                var after = i + 1 < parts.Count ? parts[i + 1].Text : "";
                if (!_dictionary.IsMnemonicLinkableWord(word, sourceWord, before, after))
                {
                    // A word that cannot be linked stays plain text but is set semibold when it
                    // equals the source word. An empty sourceWord never matches.
                    var targetToken = !string.IsNullOrEmpty(sourceWord) && word.Equals(sourceWord, StringComparison.OrdinalIgnoreCase);
                    block.Inlines.Add(new System.Windows.Documents.Run(part.Text)
                    {
                        FontWeight = targetToken ? FontWeights.SemiBold : FontWeights.Normal,
                    });
                    continue;
                }
            }
            // The colour has three cases: a matched word gets the strong highlight, otherwise
            // accent mode uses the bright link colour, and otherwise the link looks like normal
            // ink.
            var highlighted = matches.Contains(word);
            var linkBrush = highlighted
                ? Brush(dark ? "#8BD9FF" : "#085680")
                : accentLinks ? Brush(dark ? "#5EC8FA" : "#0A7FB3") : Brush(dark ? "#E6F1F8" : "#183952");
            // TextDecorations = null removes the hyperlink's default underline. The hover handlers
            // below add it back only while the mouse is over the link.
            var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(part.Text))
            {
                Foreground = linkBrush,
                TextDecorations = null,
                Background = highlighted ? Brush(dark ? "#1B4A68" : "#D2EFFE") : System.Windows.Media.Brushes.Transparent,
                FontWeight = highlighted || accentLinks ? FontWeights.SemiBold : FontWeights.Normal,
                ToolTip = "查询 " + word,
                Cursor = System.Windows.Input.Cursors.Hand,
                ContextMenu = HaiciWordMenu(word),
            };
            link.MouseEnter += (_, _) => link.TextDecorations = System.Windows.TextDecorations.Underline;
            link.MouseLeave += (_, _) => link.TextDecorations = null;
            // A supplied navigate delegate replaces the default lookup. Otherwise sourceWord
            // travels with the click, so links left on an older page are ignored.
            link.Click += async (_, _) =>
            {
                if (navigate is not null)
                    await navigate(word);
                else
                    await NavigateLinkedWordAsync(word, sourceWord);
            };
            block.Inlines.Add(link);
        }
    }

    // 译文里与例句命中词对应的中文释义加亮：候选释义取词条本身、
    // 其原形以及去掉所有格 's 后的词的释义；其余部分仍按词生成链接。
    private TextBlock BuildExampleTranslation(
        string text,
        string english,
        string sourceWord,
        IReadOnlySet<string> matches,
        IReadOnlySet<string> explicitTerms,
        bool aligned = true)
    {
        var dark = ThemeManager.IsDark;

        // The callback collects candidate Chinese senses for an English word. It uses the entry's
        // own translation, the translation of any "0:" form in its exchange string, and the
        // translation of the word without a trailing 's. It returns them newline-joined, or null
        // when none exist.
        var accent = TextHighlights.TranslationTerms(english, text, sourceWord, matches, word =>
        {
            var entry = _dictionary.Lookup(word);
            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(entry?.translation))
                candidates.Add(entry.translation);

            foreach (var form in (entry?.exchange ?? string.Empty).Split('/'))
            {
                // Only "0:" items are followed, which RenderExchange labels as the base form. For
                // example, an entry whose exchange contains "0:run" adds the senses of "run".
                if (!form.StartsWith("0:", StringComparison.Ordinal)) continue;
                var original = form[2..];
                var translation = _dictionary.Lookup(original)?.translation;
                if (translation is { Length: > 0 }) candidates.Add(translation);
            }

            // Both the straight and the curly apostrophe are accepted. "nation's" is shortened by
            // two characters to "nation", and that entry's translation is used.
            if ((word.EndsWith("'s", StringComparison.OrdinalIgnoreCase) ||
                 word.EndsWith("’s", StringComparison.OrdinalIgnoreCase)) &&
                _dictionary.Lookup(word[..^2])?.translation is { Length: > 0 } genitiveBase)
            {
                candidates.Add(genitiveBase);
            }

            return candidates.Count > 0 ? string.Join('\n', candidates) : null;
        }, explicitTerms, aligned);

        var block = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 21,
            // 与上方原句拉开距离。
            Margin = new Thickness(0, 6, 0, 0),
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        // Highlighted parts become plain styled runs that cannot be clicked. Every other part is
        // appended as word links with clear: false, so the original order of the text is kept.
        foreach (var part in TextHighlights.Split(text, accent))
        {
            if (part.Highlighted)
            {
                block.Inlines.Add(new System.Windows.Documents.Run(part.Text)
                {
                    Background = Brush(dark ? "#1B4A68" : "#D2EFFE"),
                    Foreground = Brush(dark ? "#8BD9FF" : "#085680"),
                    FontWeight = FontWeights.SemiBold,
                });
            }
            else
            {
                FillWordLinks(block, part.Text, matches, sourceWord, clear: false, accentLinks: false);
            }
        }
        return block;
    }

    // 点击链接词：只响应当前词页面上的链接，先把拼写还原成词典里有的词形，再加载该词。
    private async Task NavigateLinkedWordAsync(string word, string sourceWord)
    {
        // Links keep the word of the page that created them. When that no longer equals _word,
        // ignoring case, the click does nothing.
        if (!sourceWord.Equals(_word, StringComparison.OrdinalIgnoreCase))
            return;

        // The predicate lets ResolveLookupWord choose a spelling the dictionary actually contains.
        word = ExampleText.ResolveLookupWord(
            word,
            spelling => _dictionary.Lookup(spelling) is not null);
        // When the resolved word fails ValidWord, only the status line changes and nothing is
        // loaded.
        if (!ValidWord(word))
        {
            StatusText.Text = "暂时无法查询这个拼写，请在搜索框输入英文单词。";
            return;
        }
        await LoadWordAsync(word, true, true, null, false, false, true);
    }

    private Task RestoreExamplesAsync(ExampleSnapshot snapshot)
    {
        // Cancels any running load, bumps _exampleVersion and clears the loading flag before the
        // shown state is replaced from the snapshot.
        _examplesCts?.Cancel();
        _exampleVersion++;
        _examplesLoading = false;
        // The flag is raised around the SelectedItem assignment so
        // ExamplePaperCombo_SelectionChanged returns early and the restore does not start a
        // reload.
        _changingExampleFilter = true;
        // First throws when no choice has the snapshot's paper type.
        ExamplePaperCombo.SelectedItem = PaperTypeChoice.All.First(type => type.Value == snapshot.PaperType);
        _changingExampleFilter = false;
        _preferences.ExamplePaperType = snapshot.PaperType;
        _preferences.Save();
        _displayedPaperType = snapshot.PaperType;
        // The shown list is emptied and refilled from the snapshot's items, not replaced by the
        // snapshot's own list.
        _shownExamples.Clear();
        _shownExamples.AddRange(snapshot.Items);
        _exampleOffset = snapshot.Offset;
        _exampleTotal = snapshot.Total;
        _examplesHaveMore = snapshot.HaveMore;
        _examplesLoaded = snapshot.Ready;
        _examplesError = snapshot.CanRetry;

        // The panel and the save-button list are cleared together, so RenderExample rebuilds both
        // in the same order.
        ExamplesPanel.Children.Clear();
        _exampleSaveButtons.Clear();
        foreach (var item in snapshot.Items)
            RenderExample(item, _word);
        ExamplesHintText.Text = snapshot.Hint;
        // The more button is hidden whenever retry is offered, even when more pages exist.
        MoreExamplesButton.Visibility = snapshot.HaveMore && !snapshot.CanRetry ? Visibility.Visible : Visibility.Collapsed;
        RetryExamplesButton.Visibility = snapshot.CanRetry ? Visibility.Visible : Visibility.Collapsed;
        // All work is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }

    private async void ExamplePaperCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Selection changes before the window is ready, or during a restore, are ignored and leave
        // the stored preference unchanged.
        if (!_ready || _changingExampleFilter) return;
        _preferences.ExamplePaperType = SelectedPaperType;
        _preferences.Save();
        // A paper-type change reloads from the first page and is recorded as a step in the navigation history.
        await LoadExamplesAsync(reset: true, recordFilterNavigation: true);
    }

    private async void MoreExamplesButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadExamplesAsync(reset: false, recordFilterNavigation: false);
    }

    private async void RetryExamplesButton_Click(object sender, RoutedEventArgs e)
    {
        // Retry starts from the first page only when nothing is shown; otherwise it tries the next
        // page again.
        await LoadExamplesAsync(reset: _shownExamples.Count == 0, recordFilterNavigation: false);
    }

    private void RenderTags(DictionaryEntry? entry)
    {
        TagsPanel.Children.Clear();
        var exams = new Dictionary<string, string>
        {
            ["zk"] = "中考",
            ["gk"] = "高考",
            ["cet4"] = "CET-4",
            ["cet6"] = "CET-6",
            ["ky"] = "考研",
            ["toefl"] = "TOEFL",
            ["ielts"] = "IELTS",
            ["gre"] = "GRE",
        };
        // Tags are separated by spaces, and empty pieces are dropped. A null entry or tag string
        // produces no tags.
        foreach (var tag in (entry?.tag ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Unknown codes fall back to upper case, so a tag "bec" shows as "BEC".
            var label = exams.GetValueOrDefault(tag, tag.ToUpperInvariant());
            // Only cet4, cet6, ky and gk get a paper type and become clickable buttons; every
            // other tag is a static badge.
            var paper = tag switch
            {
                "cet4" => "CET4",
                "cet6" => "CET6",
                "ky" => "POSTGRADUATE",
                "gk" => "COLLEGE_ENTRANCE_EXAM",
                _ => null,
            };
            AddTag(label, paper);
        }

        if (entry?.oxford == "1")
            AddTag("核心词汇", tone: "core");
        // A numeric collins value of 1 or more shows that many stars, capped at five: "3" gives
        // three stars and "7" gives five. A value of zero, or one that is not a number, shows
        // none.
        if (int.TryParse(entry?.collins, out var collins) && collins > 0)
            AddTag(new string('★', Math.Min(5, collins)), tone: "gold");
    }

    private void AddTag(string text, string? paperType = null, string tone = "sky")
    {
        // 词典词条的语义标签配色：核心词汇 = 绿，
        // 柯林斯星级 = 金；一般考纲标签 = 蓝。
        var (background, border, foreground) = tone switch
        {
            "core" => ("#E7FAF2", "#A9E4CA", "#0E7C55"),
            "gold" => ("#FFF6E2", "#F4D489", "#B45309"),
            _ => ("#E8F6FF", "#C8E6FA", "#0A78AC"),
        };

        var label = new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush(foreground),
        };

        // Without a paper type the tag is a static badge. With one it becomes a button that opens
        // that exam's examples.
        if (paperType is null)
        {
            TagsPanel.Children.Add(new Border
            {
                Background = Brush(background),
                BorderBrush = Brush(border),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 0, 5, 4),
                Child = label,
            });
            return;
        }

        var button = new Button
        {
            Content = label,
            Style = (Style)FindResource("PillButton"),
            Background = Brush(background),
            BorderBrush = Brush(border),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 0, 5, 4),
            ToolTip = $"查看{text}真题例句",
        };
        button.Click += async (_, _) => await OpenExamExamplesAsync(paperType);
        TagsPanel.Children.Add(button);
    }

    // 词形变化：每个变化一个小卡片（标签 + 变化词），变化词本身是链接，点它查该词。
    private void RenderExchange(string? exchange, string sourceWord)
    {
        // The panel is emptied first, so an entry with no exchange data hides the card instead of
        // keeping the previous word's forms.
        ExchangePanel.Children.Clear();
        if (string.IsNullOrWhiteSpace(exchange))
        {
            ExchangeCard.Visibility = Visibility.Collapsed;
            return;
        }

        var labels = new Dictionary<string, string>
        {
            ["p"] = "过去式",
            ["d"] = "过去分词",
            ["i"] = "现在分词",
            ["3"] = "第三人称单数",
            ["r"] = "比较级",
            ["t"] = "最高级",
            ["s"] = "复数",
            ["0"] = "原形",
        };
        var exchangeRows = 0;
        // Items have the form "code:word" separated by '/'. Split(':', 2) splits only at the first
        // colon, and items with no colon or an unknown code are dropped.
        foreach (var part in exchange.Split('/').Select(x => x.Split(':', 2)).Where(x => x.Length == 2 && labels.ContainsKey(x[0])))
        {
            var formWord = part[1].Trim();
            // An item such as "p:" has an empty form and is skipped, so it adds no card.
            if (formWord.Length == 0) continue;
            var cell = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            cell.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = labels[part[0]],
                FontSize = 11,
                Foreground = Brush("#6E8DA4"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            });
            var word = new System.Windows.Controls.TextBlock
            {
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Microsoft YaHei UI"),
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(formWord))
            {
                Foreground = Brush("#0A7FB3"),
                TextDecorations = null,
                ToolTip = "查询 " + formWord,
                Cursor = System.Windows.Input.Cursors.Hand,
                ContextMenu = HaiciWordMenu(formWord),
            };
            link.MouseEnter += (_, _) => link.TextDecorations = System.Windows.TextDecorations.Underline;
            link.MouseLeave += (_, _) => link.TextDecorations = null;
            // sourceWord is kept with each form, so a click after the page has changed is ignored
            // by NavigateLinkedWordAsync.
            link.Click += async (_, _) => await NavigateLinkedWordAsync(formWord, sourceWord);
            word.Inlines.Add(link);
            cell.Children.Add(word);
            ExchangePanel.Children.Add(new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = Brush("#D9EBF7"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(9, 4, 9, 4),
                Margin = new Thickness(0, 0, 7, 5),
                Child = cell,
            });
            exchangeRows++;
        }
        // The card stays hidden when no item produced a row, for example an exchange string made
        // only of unknown codes.
        ExchangeCard.Visibility = exchangeRows == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
}
