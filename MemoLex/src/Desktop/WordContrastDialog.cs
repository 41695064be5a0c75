/*
 * Builds a resizable WPF dialog that compares one target word with a list of related words, either
 * look-alike words or synonyms depending on the report's mode. Build assembles a header, a row of
 * filter chips and a scrolling list of cards. Two local functions, rebuildChips and rebuildList,
 * share the captured selectedWord and redraw each other's output whenever a chip is clicked. Each
 * card comes from BuildSimilarCard or BuildSynonymCard, which share BuildCardHeader,
 * BuildSideColumn and the pill helpers. Clicking a word on a card closes the dialog and then
 * passes the word to the caller's lookup callback, while speak buttons only await the caller's
 * speech callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MemoLex.Core;
using MemoLex.Services;

namespace MemoLex.Desktop;

internal static class WordContrastDialog
{
    /// <summary>
    /// Returns the window without showing it, so the caller decides how to show it. lookupWord and
    /// speakWord are the only ways the dialog reaches the rest of the program. focusWord, if given,
    /// marks the matching card (compared trimmed and case-insensitively) with a thicker accent
    /// border and a tag.
    /// </summary>
    internal static Window Build(
        Window owner,
        WordContrastReport report,
        Action<string> lookupWord,
        Func<string, EnglishAccent, Task> speakWord,
        string? focusWord = null)
    {
        // Only a case-insensitive "similar" selects look-alike mode. Any other value, including
        // null or empty, falls through to the synonym layout and its Chinese labels.
        var isSimilar = string.Equals(report.Mode, "similar", StringComparison.OrdinalIgnoreCase);
        var title = (isSimilar ? "形近区分" : "近义辨析") + " · " + report.TargetWord;

        // The discarded out value is not used here. The body is set later through
        // InputDialog.SetBody once the grid is fully built.
        var dialog = InputDialog.Shell(owner, title, out _);
        dialog.Width = 780;
        // The height follows the screen's work area minus 58, kept between 540 and 700. For
        // example, a work area of 1040 gives 982, which is capped to 700. A work area of 560 gives
        // 502, which is raised to 540.
        dialog.Height = Math.Min(700, Math.Max(540, SystemParameters.WorkArea.Height - 58));
        dialog.MinWidth = 620;
        dialog.MinHeight = 480;
        // Manual sizing is needed so the fixed Width and Height above hold and the star-sized list
        // row can fill the window, instead of the window growing to fit every card.
        dialog.SizeToContent = SizeToContent.Manual;
        dialog.ResizeMode = ResizeMode.CanResize;

        // Both styles may be missing, because TryFindResource or a null Application.Current yields
        // null. Every use below checks for null and otherwise leaves the default button look.
        var pillStyle = Application.Current?.TryFindResource("PillButton") as Style;
        var accentStyle = Application.Current?.TryFindResource("AccentButton") as Style;
        // The theme is read once. All hex-based colours below are chosen from this flag at build
        // time, while SetResourceReference brushes are looked up by resource key.
        var isDark = ThemeManager.IsDark;

        var grid = new Grid { Margin = new Thickness(22, 16, 22, 18) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Header and chip rows size to their content, and the third row takes whatever height is
        // left, so only the card list scrolls.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Header
        var headerPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };

        // The docked speak panel is added before the title panel, so the title (the last child)
        // fills the space left of the buttons.
        var topRow = new DockPanel();
        var speakPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        var ukBtn = new Button
        {
            Content = "英音",
            FontSize = 11,
            Padding = new Thickness(9, 3, 9, 3),
            Margin = new Thickness(0, 0, 5, 0),
            ToolTip = $"朗读 {report.TargetWord}（英音）"
        };
        if (pillStyle is not null) ukBtn.Style = pillStyle;
        // The header buttons always speak the target word, one for each accent. Awaiting inside
        // the async handler lets the speech callback run without blocking the click.
        ukBtn.Click += async (_, _) => await speakWord(report.TargetWord, EnglishAccent.British);
        var usBtn = new Button
        {
            Content = "美音",
            FontSize = 11,
            Padding = new Thickness(9, 3, 9, 3),
            ToolTip = $"朗读 {report.TargetWord}（美音）"
        };
        if (pillStyle is not null) usBtn.Style = pillStyle;
        usBtn.Click += async (_, _) => await speakWord(report.TargetWord, EnglishAccent.American);
        speakPanel.Children.Add(ukBtn);
        speakPanel.Children.Add(usBtn);
        DockPanel.SetDock(speakPanel, Dock.Right);
        topRow.Children.Add(speakPanel);

        var titlePanel = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        var titleTB = new TextBlock
        {
            Text = title,
            FontSize = 19,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        titleTB.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
        titlePanel.Children.Add(titleTB);
        // Phonetic and meaning are appended only when they have non-whitespace text, so a bare
        // report shows just the title.
        if (!string.IsNullOrWhiteSpace(report.TargetPhonetic))
        {
            var phonetic = new TextBlock
            {
                Text = report.TargetPhonetic,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12.5,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            phonetic.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            titlePanel.Children.Add(phonetic);
        }
        if (!string.IsNullOrWhiteSpace(report.TargetMeaning))
        {
            var meaning = new TextBlock
            {
                Text = report.TargetMeaning,
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            meaning.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            titlePanel.Children.Add(meaning);
        }

        topRow.Children.Add(titlePanel);
        headerPanel.Children.Add(topRow);

        // The count line is skipped when there are no items, because the list then shows its own
        // empty message.
        if (report.Items.Count > 0)
        {
            var countNote = new TextBlock
            {
                Text = isSimilar
                    ? $"共 {report.Items.Count} 个形近词 · 逐组高亮拼写差异并对比释义与巧记（点击单词跳转查词）"
                    : $"共 {report.Items.Count} 个近义词 · 对比同义下的用法方向、语域、词性与搭配（点击单词跳转查词）",
                FontSize = 12,
                Margin = new Thickness(0, 3, 0, 0)
            };
            countNote.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            headerPanel.Children.Add(countNote);
        }

        grid.Children.Add(headerPanel);

        // Filter bar (only shown when needed)
        string? selectedWord = null;
        // selectedWord, declared just above, holds the active filter. Null means "show all", and
        // it is read and written only by the chip handlers and rebuildList.
        var chipBar = new WrapPanel
        {
            Margin = new Thickness(0, 0, 0, 10),
        };
        Grid.SetRow(chipBar, 1);
        grid.Children.Add(chipBar);

        // List
        var listPanel = new StackPanel { Margin = new Thickness(0, 0, 4, 0) };
        // Horizontal scrolling is disabled so cards get the viewport width and their wrapping text
        // blocks wrap instead of widening.
        var scroll = new ScrollViewer
        {
            Content = listPanel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(scroll, 2);
        grid.Children.Add(scroll);

        // Rebuilds every chip from scratch on each call, so the active chip's accent style always
        // matches selectedWord. Local functions can call rebuildList even though it is declared
        // further down.
        void rebuildChips()
        {
            chipBar.Children.Clear();
            // With zero or one item, a filter would add nothing, so the bar is collapsed and takes
            // no space in its Auto row.
            if (report.Items.Count <= 1)
            {
                chipBar.Visibility = Visibility.Collapsed;
                return;
            }
            chipBar.Visibility = Visibility.Visible;

            void addChip(string label, string? value)
            {
                // The "all" chip passes null as its value, and string.Equals(null, null) is true.
                // So that chip is active exactly when no word is selected.
                var isActive = string.Equals(selectedWord, value, StringComparison.OrdinalIgnoreCase);
                var chip = new Button
                {
                    Content = label,
                    FontSize = 11.5,
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(0, 0, 6, 5),
                    Cursor = Cursors.Hand
                };
                if (isActive && accentStyle is not null) chip.Style = accentStyle;
                else if (pillStyle is not null) chip.Style = pillStyle;
                // The click order matters. The filter is stored first, then chips are redrawn to
                // move the accent style, then the list is rebuilt from the new filter, and finally
                // the view jumps back to the top.
                chip.Click += (_, _) =>
                {
                    selectedWord = value;
                    rebuildChips();
                    rebuildList();
                    scroll.ScrollToTop();
                };
                chipBar.Children.Add(chip);
            }

            // One chip per item follows the "all" chip. Items sharing a word (ignoring case) get
            // separate chips that light up together and filter to the same cards.
            addChip($"全部 ({report.Items.Count})", null);
            foreach (var item in report.Items)
                addChip(item.Word, item.Word);
        }

        // The dialog is closed before the lookup callback runs, so whatever the lookup opens or
        // changes happens with this window already gone.
        void lookupAndClose(string w)
        {
            dialog.Close();
            lookupWord(w);
        }

        // Clears and recreates all cards on every call, so new cards are built from the current
        // selectedWord and focusWord each time.
        void rebuildList()
        {
            listPanel.Children.Clear();
            // With no items, a single centred message replaces the list, worded for the current
            // mode, and no cards are built.
            if (report.Items.Count == 0)
            {
                var empty = new TextBlock
                {
                    Text = isSimilar ? "暂未收录该词的形近词。" : "暂未收录该词的近义词。",
                    FontSize = 13,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 40, 0, 0)
                };
                empty.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                listPanel.Children.Add(empty);
                return;
            }

            // A whitespace-only or null filter shows every item. Otherwise the filter keeps all
            // items whose word matches case-insensitively, copied into an array.
            IReadOnlyList<WordContrastEntry> visibleItems = !string.IsNullOrWhiteSpace(selectedWord)
                ? report.Items.Where(x => x.Word.Equals(selectedWord, StringComparison.OrdinalIgnoreCase)).ToArray()
                : report.Items;

            foreach (var item in visibleItems)
            {
                var isFocused = !string.IsNullOrWhiteSpace(focusWord) &&
                                item.Word.Equals(focusWord.Trim(), StringComparison.OrdinalIgnoreCase);
                // The mode checked once at the top picks the card layout for every item. Both
                // builders get lookupAndClose, so a word click from any card also closes the
                // dialog.
                var card = isSimilar
                    ? BuildSimilarCard(report, item, isDark, isFocused, pillStyle, lookupAndClose, speakWord)
                    : BuildSynonymCard(report, item, isDark, isFocused, pillStyle, lookupAndClose, speakWord);
                listPanel.Children.Add(card);
            }
        }

        // The first build runs with selectedWord null, so the "all" chip starts active and every
        // item is listed.
        rebuildChips();
        rebuildList();
        InputDialog.SetBody(dialog, grid);

        // Escape closes the dialog and is marked handled so it does not bubble further.
        dialog.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { dialog.Close(); e.Handled = true; }
        };

        return dialog;
    }

    // Card for a similar-letter (形近) entry: explicitly highlights which letters
    // differ between the two words, then compares meaning and mnemonic side by side.
    private static Border BuildSimilarCard(
        WordContrastReport report,
        WordContrastEntry item,
        bool isDark,
        bool isFocused,
        Style? pillStyle,
        Action<string> onLookup,
        Func<string, EnglishAccent, Task> speakWord)
    {
        var cardStack = new StackPanel();

        // Card header: the similar word + speak button
        cardStack.Children.Add(BuildCardHeader(item, isDark, isFocused, pillStyle, onLookup, speakWord));

        // Word pair: target vs. candidate with highlighted differences
        var pairGrid = new Grid();
        // Columns are star, auto and star, so the two words share the width equally around the
        // fixed-width arrow.
        pairGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pairGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pairGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Target word with similar-letter highlighting
        var targetSpans = item.TargetSpans.Length > 0 ? item.TargetSpans
            : new[] { new LetterSpan(report.TargetWord, false) };
        // When the entry has no span data, each side falls back to a single unhighlighted span
        // holding the whole word, so the pair row still shows both words.
        var candidateSpans = item.CandidateSpans.Length > 0 ? item.CandidateSpans
            : new[] { new LetterSpan(item.Word, false) };

        var targetPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var targetLbl = new TextBlock
        {
            Text = "当前词",
            FontSize = 10.5,
            Margin = new Thickness(0, 0, 0, 2)
        };
        targetLbl.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        targetPanel.Children.Add(targetLbl);
        targetPanel.Children.Add(BuildHighlightedWordElement(targetSpans, true, isDark));
        Grid.SetColumn(targetPanel, 0);
        pairGrid.Children.Add(targetPanel);

        // Arrow between the two similar words
        var divider = new TextBlock
        {
            Text = "↔",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(14, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        divider.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        Grid.SetColumn(divider, 1);
        pairGrid.Children.Add(divider);

        // Similar word with similar-letter highlighting
        var candidatePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var candLbl = new TextBlock
        {
            Text = "形近词",
            FontSize = 10.5,
            Margin = new Thickness(0, 0, 0, 2)
        };
        candLbl.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        candidatePanel.Children.Add(candLbl);
        candidatePanel.Children.Add(BuildHighlightedWordElement(candidateSpans, false, isDark));
        Grid.SetColumn(candidatePanel, 2);
        pairGrid.Children.Add(candidatePanel);

        // These colours come from isDark at build time and are not resource references, unlike the
        // card's own background further down.
        var pairBorder = new Border
        {
            Child = pairGrid,
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 9),
            Background = ThemeManager.Hex(isDark ? "#132634" : "#F8FCFF"),
            BorderBrush = ThemeManager.Hex(isDark ? "#254960" : "#CDE6F7"),
        };
        cardStack.Children.Add(pairBorder);

        // Two-column side-by-side meaning + mnemonic comparison
        var sideGrid = new Grid();
        sideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The 9-unit middle column is a fixed gap between the two side panels.
        sideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(9) });
        sideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The memory hook is preferred, and the mnemonic is used only when the hook is null or
        // whitespace. The same rule is applied to the candidate just below.
        var targetMemoryHint = !string.IsNullOrWhiteSpace(report.TargetMemoryHook)
            ? report.TargetMemoryHook
            : report.TargetMnemonic;
        var candidateMemoryHint = !string.IsNullOrWhiteSpace(item.MemoryHook)
            ? item.MemoryHook
            : item.CandidateMnemonic;

        // In look-alike cards, fullMeaning is null and phrases are empty, so each side column
        // shows only the word, its meaning and the memory hint.
        var leftBorder = BuildSideColumn(
            word: report.TargetWord,
            primaryText: report.TargetMeaning,
            fullMeaning: null,
            phrases: [],
            mnemonic: targetMemoryHint,
            mnemonicLabel: "巧记：",
            isDark: isDark,
            isTarget: true);
        Grid.SetColumn(leftBorder, 0);
        sideGrid.Children.Add(leftBorder);

        var rightBorder = BuildSideColumn(
            word: item.Word,
            primaryText: item.Meaning,
            fullMeaning: null,
            phrases: [],
            mnemonic: candidateMemoryHint,
            mnemonicLabel: "巧记：",
            isDark: isDark,
            isTarget: false);
        Grid.SetColumn(rightBorder, 2);
        sideGrid.Children.Add(rightBorder);

        cardStack.Children.Add(sideGrid);

        // Focused cards get a 1.4 border instead of 1 and the accent border brush, which is how
        // the focusWord match stands out in the list.
        var card = new Border
        {
            Child = cardStack,
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(isFocused ? 1.4 : 1),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 10),
        };
        card.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
        card.SetResourceReference(Border.BorderBrushProperty, isFocused ? "AccentBrush" : "BorderBrush");
        return card;
    }

    // Card header row: word text + part-of-speech pill + speak button (shared by both card kinds)
    private static DockPanel BuildCardHeader(
        WordContrastEntry item,
        bool isDark,
        bool isFocused,
        Style? pillStyle,
        Action<string> onLookup,
        Func<string, EnglishAccent, Task> speakWord)
    {
        // Builds the header shared by both card kinds. The right-docked panel is added first, so
        // the word panel fills what is left.
        var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };

        var rightPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (!string.IsNullOrWhiteSpace(item.PosSummary))
        {
            // A summary containing the Chinese word for "different" gets the warning-style
            // palette, and any other summary gets the neutral palette. Each palette has a dark and
            // a light variant.
            var isDiff = item.PosSummary.Contains("不同");
            rightPanel.Children.Add(MakeStatusPill(
                item.PosSummary,
                isDiff ? (isDark ? "#2D2110" : "#FFFBEB") : (isDark ? "#132936" : "#F0F9FF"),
                isDiff ? (isDark ? "#784C12" : "#FCD34D") : (isDark ? "#234C63" : "#BAE6FD"),
                isDiff ? (isDark ? "#FBBF24" : "#B45309") : (isDark ? "#7DD3FC" : "#0369A1")));
        }
        var speakBtn = new Button
        {
            Content = "朗读",
            FontSize = 11,
            Padding = new Thickness(9, 3, 9, 3),
            Margin = new Thickness(4, 0, 0, 0),
            ToolTip = $"朗读 {item.Word}"
        };
        if (pillStyle is not null) speakBtn.Style = pillStyle;
        // The per-card speak button always uses the British accent. Only the dialog header offers
        // a choice between accents.
        speakBtn.Click += async (_, _) => await speakWord(item.Word, EnglishAccent.British);
        rightPanel.Children.Add(speakBtn);
        DockPanel.SetDock(rightPanel, Dock.Right);
        headerRow.Children.Add(rightPanel);

        var wordPanel = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        // The word is a borderless, transparent button, so it reads as text but still takes
        // clicks. A click hands the word to onLookup, which in this dialog is lookupAndClose.
        var wordBtn = new Button
        {
            Content = item.Word,
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Padding = new Thickness(2, 0, 6, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            ToolTip = $"点击查词「{item.Word}」"
        };
        wordBtn.SetResourceReference(Control.ForegroundProperty, "AccentDeepBrush");
        wordBtn.Click += (_, _) => onLookup(item.Word);
        wordPanel.Children.Add(wordBtn);

        if (!string.IsNullOrWhiteSpace(item.Phonetic))
        {
            var phonetic = new TextBlock
            {
                Text = item.Phonetic,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            phonetic.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
            wordPanel.Children.Add(phonetic);
        }

        // The tag is added only for the card matching focusWord, alongside its thicker border.
        if (isFocused)
            wordPanel.Children.Add(MakeSoftPill("已定位", true));

        headerRow.Children.Add(wordPanel);
        return headerRow;
    }

    // Inline-rendered word element with runtime-coloured highlighted spans
    private static TextBlock BuildHighlightedWordElement(LetterSpan[] spans, bool isTarget, bool isDark)
    {
        // The outer block and each highlighted inner block use the same font, size and weight, so
        // plain and highlighted letters line up.
        var tb = new TextBlock
        {
            FontFamily = new FontFamily("Consolas, Segoe UI"),
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");

        // The target and the candidate each get their own highlight palette, chosen from isDark,
        // so the two sides can be told apart.
        var hlBrush = isTarget
            ? ThemeManager.Hex(isDark ? "#15364A" : "#DBEAFE")
            : ThemeManager.Hex(isDark ? "#431D25" : "#FFE4E6");
        var hlFg = isTarget
            ? ThemeManager.Hex(isDark ? "#7DD3FC" : "#0369A1")
            : ThemeManager.Hex(isDark ? "#FB7185" : "#BE123C");

        foreach (var span in spans)
        {
            if (span.Highlight)
            {
                // A Run cannot have padding or rounded corners, so highlighted spans are wrapped
                // in a Border inside an InlineUIContainer. Baseline alignment keeps them level
                // with the plain runs.
                var hlBorder = new Border
                {
                    Background = hlBrush,
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(3, 0, 3, 0),
                    Margin = new Thickness(1, 0, 1, 0),
                };
                var hlTb = new TextBlock
                {
                    Text = span.Text,
                    FontFamily = new FontFamily("Consolas, Segoe UI"),
                    FontSize = 17,
                    FontWeight = FontWeights.Bold,
                    Foreground = hlFg,
                };
                hlBorder.Child = hlTb;
                tb.Inlines.Add(new InlineUIContainer(hlBorder) { BaselineAlignment = BaselineAlignment.Baseline });
            }
            else
            {
                // Plain spans stay as ordinary runs and take the block's InkStrongBrush
                // foreground.
                tb.Inlines.Add(new Run(span.Text));
            }
        }

        return tb;
    }

    // Card for a synonym entry: one key contrast line + side-by-side meaning + mnemonic comparison
    private static Border BuildSynonymCard(
        WordContrastReport report,
        WordContrastEntry item,
        bool isDark,
        bool isFocused,
        Style? pillStyle,
        Action<string> onLookup,
        Func<string, EnglishAccent, Task> speakWord)
    {
        var cardStack = new StackPanel();

        // Header: word + pos pill + speak button
        cardStack.Children.Add(BuildCardHeader(item, isDark, isFocused, pillStyle, onLookup, speakWord));

        // Key distinction line
        if (!string.IsNullOrWhiteSpace(item.Verdict))
        {
            var verdictTB = new TextBlock
            {
                Text = item.Verdict,
                FontSize = 12.5,
                LineHeight = 20,
                TextWrapping = TextWrapping.Wrap
            };
            verdictTB.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush");

            var verdictBorder = new Border
            {
                Child = verdictTB,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(11, 8, 11, 8),
                Margin = new Thickness(0, 0, 0, 9)
            };
            verdictBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            verdictBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            cardStack.Children.Add(verdictBorder);
        }

        // Shared senses
        if (item.SharedSenses.Length > 0)
        {
            // This bar is shown only when the entry lists shared senses, each as a fixed-palette
            // status pill after a label.
            var sharedBar = new WrapPanel
            {
                Margin = new Thickness(0, 0, 0, 8),
                VerticalAlignment = VerticalAlignment.Center
            };
            var sharedLbl = new TextBlock
            {
                Text = "共通义：",
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 2, 4, 2),
                VerticalAlignment = VerticalAlignment.Center
            };
            sharedLbl.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            sharedBar.Children.Add(sharedLbl);
            foreach (var sense in item.SharedSenses)
                sharedBar.Children.Add(MakeStatusPill(sense, isDark ? "#0D2B24" : "#ECFDF5", isDark ? "#1B5E4E" : "#6EE7B7", isDark ? "#34D399" : "#047857"));
            cardStack.Children.Add(sharedBar);
        }

        // Two-column side-by-side meaning + mnemonic comparison
        var sideGrid = new Grid();
        sideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        sideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(9) });
        sideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Picks the left column's main text in order: the usage note with the "用法：" prefix, then
        // the target's unique senses joined with "、" and the "延伸：" prefix, then the plain meaning.
        // For example, no note and senses ["a", "b"] gives "延伸：a、b".
        var leftPrimary = !string.IsNullOrWhiteSpace(item.TargetUsageNote)
            ? "用法：" + item.TargetUsageNote
            : item.TargetUniqueSenses.Length > 0 ? "延伸：" + string.Join("、", item.TargetUniqueSenses)
            : report.TargetMeaning;
        // Uses the same three-step fallback for the candidate. The prefixes here must match the
        // ones BuildSideColumn checks to pick bold text.
        var rightPrimary = !string.IsNullOrWhiteSpace(item.CandidateUsageNote)
            ? "用法：" + item.CandidateUsageNote
            : item.CandidateUniqueSenses.Length > 0 ? "延伸：" + string.Join("、", item.CandidateUniqueSenses)
            : item.Meaning;

        // In synonym cards, the full meaning is passed alongside the primary text. When the
        // primary text fell back to that same meaning, BuildSideColumn shows it only once.
        var leftBorder = BuildSideColumn(
            word: report.TargetWord,
            primaryText: leftPrimary,
            fullMeaning: report.TargetMeaning,
            phrases: item.TargetPhrases,
            mnemonic: report.TargetMnemonic,
            mnemonicLabel: "助记：",
            isDark: isDark,
            isTarget: true);
        Grid.SetColumn(leftBorder, 0);
        sideGrid.Children.Add(leftBorder);

        var rightBorder = BuildSideColumn(
            word: item.Word,
            primaryText: rightPrimary,
            fullMeaning: item.Meaning,
            phrases: item.CandidatePhrases,
            mnemonic: item.CandidateMnemonic,
            mnemonicLabel: "助记：",
            isDark: isDark,
            isTarget: false);
        Grid.SetColumn(rightBorder, 2);
        sideGrid.Children.Add(rightBorder);

        cardStack.Children.Add(sideGrid);

        var card = new Border
        {
            Child = cardStack,
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(isFocused ? 1.4 : 1),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 10),
        };
        card.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
        card.SetResourceReference(Border.BorderBrushProperty, isFocused ? "AccentBrush" : "BorderBrush");
        return card;
    }

    /// <summary>
    /// Builds one side of a comparison: the word, an optional primary line, an optional secondary
    /// meaning, phrase pills and a labelled mnemonic. Each part is added only when it has content.
    /// The target side gets the accent word colour.
    /// </summary>
    private static Border BuildSideColumn(
        string word,
        string primaryText,
        string? fullMeaning,
        string[] phrases,
        string mnemonic,
        string mnemonicLabel,
        bool isDark,
        bool isTarget)
    {
        var panel = new StackPanel();

        // Word label
        var wordLabel = new TextBlock
        {
            Text = word,
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 4)
        };
        wordLabel.SetResourceReference(TextBlock.ForegroundProperty,
            isTarget ? "AccentDeepBrush" : "InkStrongBrush");
        panel.Children.Add(wordLabel);

        // Primary text (usage note or meaning)
        if (!string.IsNullOrWhiteSpace(primaryText))
        {
            // Text that starts with either prefix built in BuildSynonymCard is a note and is shown
            // semi-bold. A plain meaning stays normal weight.
            var isNote = primaryText.StartsWith("用法：") || primaryText.StartsWith("延伸：");
            var primaryTB = new TextBlock
            {
                Text = primaryText,
                FontSize = 12,
                LineHeight = 19,
                FontWeight = isNote ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap
            };
            primaryTB.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush");
            panel.Children.Add(primaryTB);
        }

        // Full meaning (smaller, secondary)
        if (!string.IsNullOrWhiteSpace(fullMeaning) && fullMeaning != primaryText)
        {
            // This text is skipped when it equals primaryText, which avoids repeating the meaning
            // after the synonym fallback picked it as the primary text.
            var fullTB = new TextBlock
            {
                Text = fullMeaning,
                FontSize = 11.5,
                LineHeight = 18,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0)
            };
            fullTB.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            panel.Children.Add(fullTB);
        }

        // Collocations
        if (phrases.Length > 0)
        {
            // Phrases are shown as non-accent soft pills in a wrap panel, so long lists flow onto
            // more lines within the column.
            var phWrap = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            foreach (var phrase in phrases)
                phWrap.Children.Add(MakeSoftPill(phrase, false));
            panel.Children.Add(phWrap);
        }

        // Mnemonic
        if (!string.IsNullOrWhiteSpace(mnemonic))
        {
            // The label is joined directly in front of the mnemonic. The foreground is a fixed hex
            // colour chosen from isDark, not a resource reference.
            var mnemonicTB = new TextBlock
            {
                Text = mnemonicLabel + mnemonic,
                FontSize = 11.5,
                LineHeight = 18,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
                Foreground = ThemeManager.Hex(isDark ? "#94A3B8" : "#475569")
            };
            panel.Children.Add(mnemonicTB);
        }

        // Both columns share the same surface and border resources, so target and candidate differ
        // only in the word label's colour.
        var border = new Border
        {
            Child = panel,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 8, 10, 8),
        };
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        return border;
    }

    /// <summary>
    /// Builds a small rounded tag. isAccent switches all three brush keys to the pill resources,
    /// and otherwise it uses the muted surface resources. It is used for the focus tag and for
    /// phrases.
    /// </summary>
    private static Border MakeSoftPill(string text, bool isAccent)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold
        };
        tb.SetResourceReference(TextBlock.ForegroundProperty, isAccent ? "AccentDeepBrush" : "MutedBrush");
        var border = new Border
        {
            Child = tb,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(0, 0, 5, 3),
            VerticalAlignment = VerticalAlignment.Center
        };
        border.SetResourceReference(Border.BackgroundProperty, isAccent ? "PillBgBrush" : "SurfaceBrush");
        border.SetResourceReference(Border.BorderBrushProperty, isAccent ? "PillBorderBrush" : "BorderBrush");
        return border;
    }

    /// <summary>
    /// Unlike MakeSoftPill, every colour comes from caller-supplied hex text, so callers choose
    /// both meaning and theme variant.
    /// </summary>
    private static Border MakeStatusPill(string text, string bgHex, string bdHex, string fgHex)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeManager.Hex(fgHex)
        };
        return new Border
        {
            Child = tb,
            Background = ThemeManager.Hex(bgHex),
            BorderBrush = ThemeManager.Hex(bdHex),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(0, 0, 5, 3),
            VerticalAlignment = VerticalAlignment.Center
        };
    }
}
