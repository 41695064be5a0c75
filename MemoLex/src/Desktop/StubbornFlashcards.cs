/*
 * Builds a self-contained WPF practice window around one FlashcardPractice instance. Build creates
 * every control in code and keeps all per-card state in local variables that its local functions
 * capture. Each of those functions changes that state and then calls RenderCard, which rebuilds
 * the card face from scratch. A card moves through LoadCurrentCard (look up the entry, example
 * sentence, spelling drill and mnemonic), then RenderCard, then FlipCard/ToggleReveal, then
 * AnswerCard, which swipes the card out, records the rating, saves a snapshot and loads the next
 * card. Spelling mode swaps the front for RenderSpellingPrompt, whose hints come from the static
 * helpers at the end of the class.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MemoLex.Core;
using MemoLex.Services;

namespace MemoLex.Desktop;

/// <summary>
/// 顽固单词 · 「卡片自测」弹窗：翻卡自评与拼写默写两种练习，按组推进并可保存进度。
/// 样式为蓝色描边卡片 + 放大的释义 + 三档反馈按钮。
/// </summary>
internal static class StubbornFlashcards
{
    /// <summary>
    /// One entry in the auto-speak combo box. Key is the value stored in preferences and later
    /// compared with "en-GB" and "en-US". Label is the text the combo displays.
    /// </summary>
    private sealed record AutoSpeakChoice(string Key, string Label);

    /// <summary>创建「卡片自测」弹窗。整个窗口生命周期内自行管理选项顺序与练习进度。</summary>
    internal static Window Build(
        Window owner,
        IEnumerable<string> words,
        LocalDictionary dictionary,
        OnlineDictionaryClient online,
        Func<string, string?> mnemonic,
        FlashcardProgressSnapshot? savedProgress = null,
        Action<FlashcardProgressSnapshot>? onProgressChanged = null,
        Action? onResetProgress = null,
        bool persistProgress = true,
        string title = "顽固单词 · 卡片自测",
        Func<string, EnglishAccent, Task>? speak = null,
        Func<string, IReadOnlyList<StoredMnemonic>>? getMnemonics = null,
        MnemonicStore? mnemonicStore = null,
        Preferences? preferences = null,
        SpellingMistakeStore? spellingMistakes = null,
        ContextSentenceStore? contextSentences = null,
        IReadOnlyList<ContextSentenceItem>? contextDeck = null,
        string? accountKey = null,
        MistakeBookStore? mistakeBook = null,
        bool startInSpellingMode = false)
    {
        // 例句练习模式：每张卡被替换成一句自己的收藏例句，练的是「在真实语境里想得起这个词」。
        // 是练习材料，所以和单词模式一样会练到掌握为止；卡片就是「这句话里的这个词是什么意思」。
        var freshWords = words.ToArray();
        // Drops items whose word is blank, groups the rest by trimmed word ignoring case, and
        // keeps the first item of each group. For example, items for "Abandon" and "abandon "
        // collapse to the first one. The result is null only when no deck was passed; an empty
        // deck still yields an empty, non-null map.
        var contextDeckMap = contextDeck?
            .Where(item => !string.IsNullOrWhiteSpace(item.Word))
            .GroupBy(item => item.Word.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // True whenever a deck was passed, even an empty one. The sentence-style front appears
        // only when a sentence is actually found for the current word; otherwise the plain word
        // front is drawn.
        var isContextMode = contextDeckMap is not null;
        // Without persistence the practice starts from the fresh word list and ignores any saved
        // snapshot. freshWords is kept so that ResetProgress can rebuild the same list later.
        var practice = new FlashcardPractice(freshWords, persistProgress ? savedProgress : null);
        // Shell hands back the window plus a host panel. Everything below is appended to host in
        // order, and that order is the top-to-bottom layout of the dialog.
        var dialog = InputDialog.Shell(owner, title, out var host);
        dialog.Width = 660;
        // The height cap follows the screen's work area minus a 50-pixel margin, but never drops
        // below 560.
        dialog.MaxHeight = Math.Max(560, SystemParameters.WorkArea.Height - 50);

        // 顶部：进度文字 + 重置进度
        var topRow = new DockPanel { LastChildFill = true };
        var resetButton = new Button
        {
            Content = "重置进度",
            Padding = new Thickness(10, 4, 10, 4),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "清除本地保存的自测进度，从第 1 组重新开始"
        };
        // The reset button is docked right and the progress text is added last, so LastChildFill
        // makes the text take all the remaining width.
        DockPanel.SetDock(resetButton, Dock.Right);
        topRow.Children.Add(resetButton);
        var progress = InputDialog.Text("");
        progress.FontWeight = FontWeights.SemiBold;
        progress.VerticalAlignment = VerticalAlignment.Center;
        progress.Margin = new Thickness(0, 0, 10, 0);
        topRow.Children.Add(progress);
        host.Children.Add(topRow);
        // 卡片模式 / 拼写默写 切换 + 朗读控制（英音/美音 + 自动朗读）
        var controlRow = new DockPanel { Margin = new Thickness(0, 8, 0, 2) };
        // The two mode buttons share this row. RefreshModeButtons restyles them so that the active
        // mode stands out.
        var modeSwitch = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var flipModeBtn = new Button { Content = "翻卡模式", FontSize = 11.5, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 5, 0) };
        var spellModeBtn = new Button { Content = "拼写默写", FontSize = 11.5, Padding = new Thickness(10, 4, 10, 4) };
        modeSwitch.Children.Add(flipModeBtn);
        modeSwitch.Children.Add(spellModeBtn);
        controlRow.Children.Add(modeSwitch);

        var voiceBar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(voiceBar, Dock.Right);
        var autoSpeakLabel = new TextBlock
        {
            Text = "自动朗读",
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };
        autoSpeakLabel.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        // The initial selection comes from the saved preference, falling back to "off". Every
        // reader of SelectedValue also treats a non-string value as "off".
        var autoSpeakCombo = new ComboBox
        {
            Width = 84,
            Height = 28,
            FontSize = 11.5,
            Padding = new Thickness(8, 2, 8, 2),
            ItemsSource = new[]
            {
                new AutoSpeakChoice("off", "关闭"),
                new AutoSpeakChoice("en-GB", "英音"),
                new AutoSpeakChoice("en-US", "美音")
            },
            DisplayMemberPath = nameof(AutoSpeakChoice.Label),
            SelectedValuePath = nameof(AutoSpeakChoice.Key),
            SelectedValue = preferences?.FlashcardAutoSpeak ?? "off",
            Margin = new Thickness(0, 0, 6, 0)
        };
        // The speak button's content is an icon glyph followed by a text label. The style is
        // applied only when the resource exists.
        var speakNowContent = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        speakNowContent.Children.Add(new TextBlock
        {
            Text = "\uE767",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0)
        });
        speakNowContent.Children.Add(new TextBlock
        {
            Text = "朗读",
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center
        });
        var speakNowBtn = new Button { Content = speakNowContent, Padding = new Thickness(10, 4, 10, 4), ToolTip = "朗读当前单词" };
        if (Application.Current.TryFindResource("PillButton") is Style pillStyle)
            speakNowBtn.Style = pillStyle;
        // The voice controls are shown only when a speak callback exists. The combo is still
        // created and read without it, but SpeakCurrentWord returns before speaking when speak is
        // null.
        if (speak is not null)
        {
            voiceBar.Children.Add(autoSpeakLabel);
            voiceBar.Children.Add(autoSpeakCombo);
            voiceBar.Children.Add(speakNowBtn);
            controlRow.Children.Add(voiceBar);
        }

        host.Children.Add(controlRow);

        // 进度条：变长/变宽展示本组进度，给孩子可见的「完成度」感受。
        var progressTrack = new Border
        {
            Height = 6,
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(0, 8, 0, 2),
            ClipToBounds = true
        };
        progressTrack.SetResourceReference(Border.BackgroundProperty, "AccentWashBrush");
        // The fill starts at zero width and is left-aligned, so setting an explicit width makes it
        // grow from the left edge.
        var progressFill = new Border
        {
            Height = 6,
            Width = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(3),
            Background = new LinearGradientBrush(Color.FromRgb(0x36, 0xbe, 0xfa), Color.FromRgb(0x0e, 0x86, 0xc2), new Point(0, 0), new Point(1, 0))
        };
        progressTrack.Child = progressFill;
        host.Children.Add(progressTrack);

        // 卡片内容区，内容超出最大高度时滚动。
        var face = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The 385 height cap makes long back faces scroll inside the card. Disabling the
        // horizontal bar makes text wrap. Focusable is false so keyboard focus stays on the card
        // button, which the space-key handling checks.
        var cardScroll = new ScrollViewer
        {
            Content = face,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = 385,
            Focusable = false
        };

        // 去掉按钮默认 chrome，自由定制背景/边框，让焦点卡片自身带圆角边框。
        var cardTemplate = new ControlTemplate(typeof(Button));
        var cardBorderFactory = new FrameworkElementFactory(typeof(Border));
        cardBorderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        cardBorderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        cardBorderFactory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        cardBorderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(13));
        cardBorderFactory.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var cardPresenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        cardPresenterFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        cardPresenterFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        cardBorderFactory.AppendChild(cardPresenterFactory);
        cardTemplate.VisualTree = cardBorderFactory;

        // The card is a Button, so it gets Click and keyboard focus for free. Its content is
        // always the same scroll viewer; RenderCard only swaps the children of face.
        var card = new Button
        {
            Content = cardScroll,
            Template = cardTemplate,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            FocusVisualStyle = null,
            MinHeight = 325,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(26, 20, 26, 20),
        };
        // SetResourceReference works like a dynamic resource, so these brushes follow a theme
        // change without rebuilding the card.
        card.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
        card.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");

        // 后面露出的两叠卡背，暗示「还剩几张牌要学」——剩下的词越少，牌堆越薄。
        // 放在卡片下面一层，只在上下各露出一小块边缘。
        var stackBack2 = new Border
        {
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(22, 14, 22, -10),
            Opacity = 0.65,
            IsHitTestVisible = false
        };
        stackBack2.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
        stackBack2.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        var stackBack1 = new Border
        {
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(11, 7, 11, -5),
            Opacity = 0.88,
            IsHitTestVisible = false
        };
        stackBack1.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        stackBack1.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        // The three children share one grid cell, and later children draw on top, so the card
        // covers both backs. The backs' negative bottom margins and the disabled clipping let
        // their edges peek out below the card.
        var stack = new Grid { Margin = new Thickness(0, 10, 0, 16), ClipToBounds = false };
        stack.Children.Add(stackBack2);
        stack.Children.Add(stackBack1);
        stack.Children.Add(card);

        host.Children.Add(stack);

        // 没翻面前的「评分区」：先让孩子翻面核对释义，再评分
        var judgeArea = new Grid { MinHeight = 38 };
        // RefreshModeButtons replaces this text whenever the mode changes, so the two modes show
        // different instructions.
        var preFlipHintText = new TextBlock
        {
            Text = "先点击卡片翻面核对释义（空格键），再选择掌握程度",
            FontSize = 12
        };
        preFlipHintText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        var preFlipHint = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(14, 6, 14, 6),
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Child = preFlipHintText
        };
        preFlipHint.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
        preFlipHint.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

        // A one-row UniformGrid gives the three rating buttons equal widths. It starts collapsed;
        // RenderCard shows it only once a card has been revealed.
        var actions = new UniformGrid { Rows = 1, Visibility = Visibility.Collapsed };

        // Appends the button to the actions grid in call order and applies the named style only if
        // that resource exists. The order known, vague, forgotten matches keys 1, 2 and 3.
        Button AddActionButton(string label, string? styleKey = null)
        {
            var button = new Button
            {
                Content = label,
                Margin = new Thickness(4, 0, 4, 0),
                Padding = new Thickness(12, 9, 12, 9)
            };
            if (styleKey is not null && Application.Current.TryFindResource(styleKey) is Style style)
                button.Style = style;
            actions.Children.Add(button);
            return button;
        }

        var known = AddActionButton("认识", "KnownButton");
        var vague = AddActionButton("模糊", "VagueButton");
        var forgotten = AddActionButton("忘记", "ForgottenButton");
        // Its click also routes to FlipCard. RenderCard keeps its label in step with the current
        // face.
        var flipCard = new Button
        {
            Content = "翻转卡片",
            Visibility = Visibility.Collapsed,
            Focusable = false
        };
        // All three children share one grid cell. While a card exists, RenderCard shows either the
        // pre-flip hint or the rating buttons, never both.
        judgeArea.Children.Add(preFlipHint);
        judgeArea.Children.Add(actions);
        judgeArea.Children.Add(flipCard);
        host.Children.Add(judgeArea);
        // This row is visible only when the current group has no card left; it holds restart and
        // the next-group/finish button.
        var completionRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Visibility = Visibility.Collapsed
        };
        // RenderCard shows this button only at the very end: no current card and no next group.
        var restart = new Button
        {
            Content = "重新开始",
            Margin = new Thickness(0, 0, 8, 0),
            Visibility = Visibility.Collapsed
        };
        // RenderCard sets the label to next group or finish. Its click either starts the next
        // group or closes the dialog.
        var next = new Button { Style = (Style)Application.Current.FindResource("AccentButton") };
        completionRow.Children.Add(restart);
        completionRow.Children.Add(next);
        host.Children.Add(completionRow);

        // The footer's wording tells the user whether this session's progress is saved, matching
        // the persistProgress flag.
        var footer = InputDialog.Text(persistProgress
            ? "快捷键：空格翻卡 · 1 认识 · 2 模糊 · 3 忘记（自测进度自动保存到本地，可随时重置）"
            : "快捷键：空格翻卡 · 1 认识 · 2 模糊 · 3 忘记（当前为筛选结果自测，不覆盖全部自测进度）");
        footer.FontSize = 11;
        footer.Margin = new Thickness(0, 10, 0, 0);
        host.Children.Add(footer);

        // Registering names lets other code locate these controls through the dialog's name scope,
        // for example with FindName.
        dialog.RegisterName("Flashcard", card);
        dialog.RegisterName("FlashcardProgress", progress);
        dialog.RegisterName("FlashcardKnown", known);
        dialog.RegisterName("FlashcardVague", vague);
        dialog.RegisterName("FlashcardForgotten", forgotten);
        dialog.RegisterName("FlashcardFlipButton", flipCard);
        dialog.RegisterName("FlashcardNextGroup", next);
        dialog.RegisterName("FlashcardReset", resetButton);

        // revealed records which face is showing. flipping and swiping stay true while the flip or
        // swipe animation runs. While either is set, flips, ratings, resets and spelling
        // auto-flips are refused, until the animation's completion callback clears the flag.
        var revealed = false;
        var flipping = false;
        var swiping = false;
        // 拼写默写模式：卡片只给释义，孩子在输入框里逐字母拼写，拼对自动翻面
        var spellingMode = startInSpellingMode;
        // Text for the chip on the back face. Empty means no chip is drawn. LoadCurrentCard and
        // both mode switches clear it.
        var spellingFeedback = "";      // 每张卡独立的提示文案
        var spellingCorrect = false;
        // 本张卡已经评估过「拼写错题本」：一张卡只记一次（反复改也不重复累加）
        var mistakeEvaluatedOnCard = false;
        // 最近一次错题本动作的提示（如「已记入拼写错题」「已掌握」），显示在进度文字末尾。
        string? mistakeNotice = null;
        // Set only while a spelling input box is on screen. PreviewKeyDown uses it to let digits
        // and spaces reach the box instead of treating them as shortcuts.
        TextBox? activeSpellingBox = null;
        // 拼对后延迟自动翻面的计时器
        System.Windows.Threading.DispatcherTimer? autoFlipTimer = null;
        // Dictionary entry for the current word, refreshed in LoadCurrentCard. It stays null when
        // the word is not in the local dictionary, and every use guards for that.
        DictionaryEntry? entry = null;
        // 缓存当前词的助记。每次重绘（认识/模糊/忘记、翻面、重开）都会用到，
        // 所以把结果缓存住；只在换词时才重算一次。
        string? cachedMnemonicWord = null;
        string? cachedMnemonicText = null;
        MnemonicAnalysis? cachedMnemonicAnalysis = null;
        // 专注模式下由本弹窗自己维护当前词助记，绝不读/写主界面的全局助记状态
        void LoadMnemonic(string? word)
        {
            cachedMnemonicWord = word;
            cachedMnemonicText = null;
            cachedMnemonicAnalysis = null;
            if (string.IsNullOrWhiteSpace(word)) return;

            var stored = getMnemonics?.Invoke(word).FirstOrDefault();
            var text = stored?.Text ?? mnemonic(word);
            if (string.IsNullOrWhiteSpace(text)) return;

            cachedMnemonicText = text;
            // The primary part of speech is taken from the dictionary meaning and passed to the
            // analysis.
            var pos = MnemonicParts.ExtractPrimaryPos(dictionary.Lookup(word)?.DisplayMeaning);
            cachedMnemonicAnalysis = stored is not null && mnemonicStore is not null
                ? MnemonicParts.Analyze(word, stored.NoteType, stored.Text,
                    (form, meaning, excludeWord) => mnemonicStore.FindMorphemeExamples(form, meaning, excludeWord, 3), pos)
                : MnemonicParts.Analyze(word, "词根词缀", text, null, pos);
        }

        // 当前卡片对应的收藏例句：例句模式取自练习清单，否则取该词最近一条收藏例句。
        ContextSentenceItem? currentContext = null;
        // In context mode the sentence comes from the deck map, which matches case-insensitively
        // on trimmed words. Otherwise it is the latest saved sentence for this word and account.
        // With neither a deck nor a store the result is null.
        ContextSentenceItem? FindContextSentence(string word) => contextDeckMap is not null
            ? contextDeckMap.GetValueOrDefault(word)
            : contextSentences?.FindLatestForWord(word, accountKey);

        // 当前词的拼写微型回合状态，换词时重算。
        // Per-word state for the optional two-choice spelling drill. PrepareMicroDrill resets all
        // of it whenever the word changes or spelling mode is switched on.
        SpellingMicroDrill? activeDrill = null;
        var microDrillDone = false;          // 已显式处理「微型回合」（选完指定项，或点跳过）
        bool hadMistakeOnCurrentWord = false; // 本词是否出过错（拼错、微型回合选错或直接看答案）
        string? microDrillFeedback = null;    // 微型回合选择后的反馈文案
        bool microDrillWasCorrect = false;    // 反馈结果是否正确（影响 UI 颜色）
        Random drillRng = new();  // 用于随机化选项顺序
        string[] activeMicroChoices = Array.Empty<string>();
        Action<int>? pickMicroChoice = null;  // 微型回合的选项回调（数字键也用它）

        // Fetches the active drill for the word, if any, and clears the done, mistake and feedback
        // flags, so the drill appears again for a new card or after re-entering spelling mode. The
        // two options are ordered by a coin flip, so the correct spelling is on the left about
        // half the time.
        void PrepareMicroDrill(string? word)
        {
            // 这是流程状态不是词义，换词时一并清掉。
            activeDrill = word is not null ? spellingMistakes?.GetActiveDrill(word) : null;
            microDrillDone = false;
            hadMistakeOnCurrentWord = false;
            microDrillFeedback = null;
            microDrillWasCorrect = false;
            pickMicroChoice = null;
            if (activeDrill is not null)
            {
                // 两个常见拼写随机左右排列；无论选哪个都会直接进入正常默写，这里只做快捷确认。
                activeMicroChoices = drillRng.Next(2) == 0
                    ? new[] { activeDrill.CorrectOption, activeDrill.WrongOption }
                    : new[] { activeDrill.WrongOption, activeDrill.CorrectOption };
            }
            else
            {
                activeMicroChoices = Array.Empty<string>();
            }
        }

        // Does nothing when no timer is pending. That is why every entry point that changes the
        // card calls it first: a pending auto-flip from an earlier input can then never fire
        // later.
        void StopAutoFlip()
        {
            if (autoFlipTimer is null)
            {
                return;
            }
            autoFlipTimer.Stop();
            autoFlipTimer = null;
        }

        // The active mode's button gets the PillButton style. The other gets the application's
        // implicit Button style, found by type key, or none if that lookup fails.
        void RefreshModeButtons()
        {
            var primary = Application.Current.TryFindResource("PillButton") as Style;
            var plain = Application.Current.TryFindResource(typeof(Button)) as Style;
            flipModeBtn.Style = spellingMode ? plain : primary;
            spellModeBtn.Style = spellingMode ? primary : plain;
            preFlipHintText.Text = spellingMode
                ? "根据释义输入拼写，拼对自动翻面；没拼完点「核对拼写」获取提示"
                : "先点击卡片翻面核对释义（空格键），再选择掌握程度";
        }

        // 朗读当前单词：未指定口音时，自动朗读选了英音就用英音，否则用美音。
        void SpeakCurrentWord(EnglishAccent? overrideAccent = null)
        {
            if (speak is null || practice.Current is not { } word) return;
            var preference = autoSpeakCombo.SelectedValue as string ?? "off";
            var accent = overrideAccent ?? (preference == "en-GB" ? EnglishAccent.British : EnglishAccent.American);
            _ = speak(word, accent);
        }

        // Only persisted sessions report snapshots. A filtered session therefore never overwrites
        // the saved full-practice progress.
        void SaveProgress()
        {
            if (persistProgress)
                onProgressChanged?.Invoke(practice.ExportSnapshot());
        }

        // Example: a group of 10 words with 4 remaining gives (10 − 4) / 10 = 0.6, so the fill
        // animates to 60% of the track's width. Before layout the track's width is 0 and the
        // method returns; the SizeChanged handler runs it again once the track is measured.
        // Math.Max(1, …) avoids dividing by zero for an empty group.
        void UpdateProgressBar()
        {
            if (progressTrack.ActualWidth <= 0) return;
            var groupSize = Math.Max(1, practice.GroupWordCount);
            var fractionDone = Math.Clamp((double)(groupSize - practice.Remaining) / groupSize, 0, 1);
            // 进度条平滑过渡到新宽度，而不是瞬间跳变。
            UiMotion.AnimateWidth(progressFill, progressTrack.ActualWidth * fractionDone, 280);
        }
        void OnProgressTrackSizeChanged(object _, SizeChangedEventArgs __) => UpdateProgressBar();

        // Rebuilds the whole card and refreshes the header, buttons and visibility flags on every
        // call. The branches are: no current word shows the completion title; an unrevealed card
        // shows the spelling prompt, the sentence front or the plain word front; a revealed card
        // shows the back with meaning, sentence and mnemonic. Nothing is diffed, so every state
        // change simply calls this again.
        void RenderCard(bool animateActions = false)
        {
            activeSpellingBox = null;  // 控件会被 Clear 掉，清引用避免按回车操作到一个已经没了的框
            // The mistake-book level is looked up only in spelling mode, and only for the spelling
            // category.
            var spellingItem = practice.Current is { } headlineWord && spellingMode
                ? mistakeBook?.Get(headlineWord, "spelling")
                : null;
            // Example header: "第 2 / 5 组 · 剩余 3 / 10 词 · 已掌握 12 / 48". The mistake-book level
            // label and the latest mistake notice are appended only when present.
            progress.Text = $"第 {practice.GroupNumber} / {practice.GroupCount} 组 · 剩余 {practice.Remaining} / {practice.GroupWordCount} 词 · 已掌握 {practice.MasteredCount} / {practice.TotalWordCount}"
                            + (spellingItem is null ? "" : " · " + MistakeBookStore.LevelLabel(spellingItem.Weight))
                            + (string.IsNullOrWhiteSpace(mistakeNotice) ? "" : " · " + mistakeNotice);
            // Reset stays enabled when there is progress to clear, and also at the final finished
            // state, so the user can start over from there.
            resetButton.IsEnabled = practice.HasProgress || (practice.Current is null && !practice.HasNextGroup);
            speakNowBtn.IsEnabled = practice.Current is not null;
            UpdateProgressBar();

            var hasCurrent = practice.Current is not null;
            var showActions = hasCurrent && revealed;
            actions.Visibility = showActions ? Visibility.Visible : Visibility.Collapsed;
            preFlipHint.Visibility = hasCurrent && !revealed ? Visibility.Visible : Visibility.Collapsed;
            // One back shows when more than one word remains, and both show when more than two
            // remain. For example, with 2 left only the nearer back is visible.
            stackBack1.Visibility = hasCurrent && practice.Remaining > 1 ? Visibility.Visible : Visibility.Collapsed;
            stackBack2.Visibility = hasCurrent && practice.Remaining > 2 ? Visibility.Visible : Visibility.Collapsed;
            if (showActions && animateActions) UiMotion.Reveal(actions, 6);

            foreach (var button in new[] { known, vague, forgotten })
                button.IsEnabled = showActions;
            flipCard.Content = revealed ? "翻回单词" : "翻转卡片";
            completionRow.Visibility = hasCurrent ? Visibility.Collapsed : Visibility.Visible;
            restart.Visibility = !hasCurrent && !practice.HasNextGroup
                ? Visibility.Visible
                : Visibility.Collapsed;
            next.Content = practice.HasNextGroup ? "下一组" : "完成";
            // When the group is finished the card can neither be clicked nor focused, so space and
            // clicks cannot flip an empty card. LoadCurrentCard moves focus to the next button in
            // that case.
            card.IsHitTestVisible = hasCurrent;
            card.Focusable = hasCurrent;
            // Gives screen readers the current word and what clicking will do, or a finished
            // message when no card remains.
            AutomationProperties.SetName(card, !hasCurrent
                ? "本组已完成"
                : revealed
                    ? $"{practice.Current}，点击隐藏释义"
                    : $"{practice.Current}，点击查看释义");
            // Clearing face discards every control from the previous render, including any
            // spelling text box and its handlers. ScrollToTop keeps a long previous back face from
            // leaving the new content scrolled down.
            face.Children.Clear();
            cardScroll.ScrollToTop();
            // The back face is top-aligned because it can be taller than the card and scroll.
            // Fronts stay vertically centred.
            card.VerticalContentAlignment = revealed && hasCurrent ? VerticalAlignment.Top : VerticalAlignment.Center;

            if (!hasCurrent)
            {
                var title = new TextBlock
                {
                    Text = practice.HasNextGroup ? "本组已完成" : "全部练习完成",
                    FontSize = 26,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                title.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
                face.Children.Add(title);
                return;
            }

            if (!revealed)
            {
                // Spelling mode draws its own front through RenderSpellingPrompt and skips the
                // flip-mode layout below.
                if (spellingMode)
                {
                    RenderSpellingPrompt(practice.Current!);
                    return;
                }
                // The sentence-as-question front needs both context mode and a sentence for this
                // word. Otherwise the plain word front below is drawn, even in context mode.
                if (isContextMode && currentContext is not null)
                {
                    // 「这句话里的这个词是什么意思」——卡片正面是一句自己收藏的话，目标词高亮，
                    // 翻过去核对释义与整句译文。
                    var contextBadge = new TextBlock
                    {
                        Text = $"第 {practice.GroupNumber} 组 · 例句自测（{currentContext.Source}）",
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold
                    };
                    contextBadge.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
                    var contextBadgeHolder = new Border
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 12),
                        Padding = new Thickness(11, 3.5, 11, 3.5),
                        CornerRadius = new CornerRadius(11),
                        Child = contextBadge
                    };
                    contextBadgeHolder.SetResourceReference(Border.BackgroundProperty, "PillBgBrush");
                    face.Children.Add(contextBadgeHolder);

                    var question = new TextBlock
                    {
                        Text = $"这里的「{practice.Current}」是什么意思？",
                        FontSize = 15,
                        FontWeight = FontWeights.SemiBold,
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 12)
                    };
                    question.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
                    face.Children.Add(question);
                    var sentenceHolder = new Border
                    {
                        Padding = new Thickness(16, 13, 16, 13),
                        CornerRadius = new CornerRadius(11),
                        BorderThickness = new Thickness(1),
                        Margin = new Thickness(4, 0, 4, 8),
                        Child = BuildHighlightedSentence(
                            currentContext.Sentence, practice.Current!, currentContext.MatchedForm, 18, TextAlignment.Center)
                    };
                    sentenceHolder.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
                    sentenceHolder.SetResourceReference(Border.BorderBrushProperty, "PillBorderBrush");
                    face.Children.Add(sentenceHolder);
                    // Slashes are trimmed and then re-added, so a stored phonetic with or without
                    // surrounding slashes always shows exactly one pair.
                    if (!string.IsNullOrWhiteSpace(entry?.phonetic))
                    {
                        var phonetic = InputDialog.Text("/" + entry!.phonetic!.Trim('/') + "/", false);
                        phonetic.FontSize = 14.5;
                        phonetic.TextAlignment = TextAlignment.Center;
                        phonetic.Margin = new Thickness(0, 2, 0, 0);
                        face.Children.Add(phonetic);
                    }
                    var hint = new TextBlock { Text = "↻ 点击翻卡核对释义与整句译文", FontSize = 13, FontWeight = FontWeights.SemiBold };
                    hint.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
                    var hintHolder = new Border
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 16, 0, 0),
                        Padding = new Thickness(14, 6, 14, 6),
                        CornerRadius = new CornerRadius(13),
                        Child = hint
                    };
                    hintHolder.SetResourceReference(Border.BackgroundProperty, "PillBgBrush");
                    face.Children.Add(hintHolder);
                    return;
                }

                var badge = new TextBlock
                {
                    Text = $"第 {practice.GroupNumber} 组 · 点击翻面",
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold
                };
                badge.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
                var badgeHolder = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 12),
                    Padding = new Thickness(11, 3.5, 11, 3.5),
                    CornerRadius = new CornerRadius(11),
                    Child = badge
                };
                badgeHolder.SetResourceReference(Border.BackgroundProperty, "PillBgBrush");
                face.Children.Add(badgeHolder);

                var word = new TextBlock
                {
                    Text = practice.Current,
                    FontSize = 44,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                word.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
                face.Children.Add(word);

                if (!string.IsNullOrWhiteSpace(entry?.phonetic))
                {
                    var phonetic = InputDialog.Text("/" + entry!.phonetic!.Trim('/') + "/", false);
                    phonetic.FontSize = 16;
                    phonetic.TextAlignment = TextAlignment.Center;
                    phonetic.Margin = new Thickness(0, 6, 0, 0);
                    face.Children.Add(phonetic);
                }

                // Outside the sentence-question front, a saved sentence for this word is shown
                // under the word as extra context, with the target word highlighted.
                if (currentContext is not null)
                {
                    // 有收藏例句时，在单词下方附上这句例句，目标词高亮。
                    var contextStack = new StackPanel();
                    var contextTag = new TextBlock
                    {
                        Text = "收藏例句 · " + currentContext.Source,
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(0, 0, 0, 4)
                    };
                    contextTag.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
                    contextStack.Children.Add(contextTag);
                    contextStack.Children.Add(BuildHighlightedSentence(
                        currentContext.Sentence, practice.Current!, currentContext.MatchedForm, 13.5, TextAlignment.Left));
                    var contextBox = new Border
                    {
                        Margin = new Thickness(8, 14, 8, 0),
                        Padding = new Thickness(12, 8, 12, 8),
                        CornerRadius = new CornerRadius(9),
                        BorderThickness = new Thickness(1),
                        Child = contextStack
                    };
                    contextBox.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
                    contextBox.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
                    face.Children.Add(contextBox);
                }

                var hintRef = new TextBlock { Text = "↻ 点击翻卡核对释义", FontSize = 13, FontWeight = FontWeights.SemiBold };
                hintRef.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
                var hintHolderRef = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 20, 0, 0),
                    Padding = new Thickness(14, 6, 14, 6),
                    CornerRadius = new CornerRadius(13),
                    Child = hintRef
                };
                hintHolderRef.SetResourceReference(Border.BackgroundProperty, "PillBgBrush");
                face.Children.Add(hintHolderRef);
                return;
            }

            // Back face: word heading with a flip-back hint on the right, then a divider, the
            // Chinese meaning, the saved sentence with its translation, and the mnemonic.
            var answerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var backHint = new TextBlock { Text = "点击翻回", FontSize = 11.5, FontWeight = FontWeights.SemiBold };
            backHint.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
            var backHintHolder = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(10, 3, 10, 3),
                CornerRadius = new CornerRadius(10),
                Child = backHint
            };
            backHintHolder.SetResourceReference(Border.BackgroundProperty, "PillBgBrush");
            DockPanel.SetDock(backHintHolder, Dock.Right);
            answerRow.Children.Add(backHintHolder);
            var heading = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            var headingWord = new TextBlock
            {
                Text = practice.Current,
                FontSize = 28,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 10, 0)
            };
            headingWord.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
            heading.Children.Add(headingWord);
            if (!string.IsNullOrWhiteSpace(entry?.phonetic))
            {
                var phonetic = InputDialog.Text("/" + entry!.phonetic!.Trim('/') + "/", false);
                phonetic.FontSize = 15;
                phonetic.VerticalAlignment = VerticalAlignment.Bottom;
                phonetic.Margin = new Thickness(0, 0, 8, 3);
                heading.Children.Add(phonetic);
            }
            // The chip shows the spelling result for this card. Its colours depend on
            // spellingCorrect, and it is absent when the user skipped to the answer, because that
            // clears the text.
            if (spellingFeedback.Length > 0)
            {
                var spellingChip = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(8, 2.5, 8, 2.5),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = ThemeManager.Hex(spellingCorrect ? "#E6FAF1" : "#FFF1F3"),
                    Child = new TextBlock
                    {
                        Text = spellingFeedback,
                        FontSize = 11.5,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = ThemeManager.Hex(spellingCorrect ? "#0E7C55" : "#C4253F")
                    }
                };
                heading.Children.Add(spellingChip);
            }
            answerRow.Children.Add(heading);
            face.Children.Add(answerRow);

            var divider = new Border { Height = 1, Margin = new Thickness(0, 0, 0, 10) };
            divider.SetResourceReference(Border.BackgroundProperty, "RuleBrush");
            face.Children.Add(divider);

            var meaningLabel = new TextBlock { Text = "中文释义", FontSize = 12.5, FontWeight = FontWeights.SemiBold };
            meaningLabel.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
            face.Children.Add(meaningLabel);
            // The meaning is bound to the row's DisplayMeaning instead of being set once, so the
            // text shows whatever the row exposes. The row starts from the local entry's meaning,
            // or an empty string when the word is not in the dictionary.
            var meaning = new WordListMeaningText
            {
                DataContext = new WordListRow(practice.Current!, entry?.DisplayMeaning ?? "", online, false, false),
                FontSize = 18.5,
                LineHeight = 28,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            };
            meaning.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush");
            meaning.SetBinding(TextBlock.TextProperty, new Binding(nameof(WordListRow.DisplayMeaning)));
            face.Children.Add(meaning);
            if (currentContext is not null)
            {
                // 翻面后同样显示收藏例句（目标词高亮）和整句译文。
                var contextStack = new StackPanel();
                var contextTag = new TextBlock
                {
                    Text = "收藏例句 · " + currentContext.Source,
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 5)
                };
                contextTag.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
                contextStack.Children.Add(contextTag);
                contextStack.Children.Add(BuildHighlightedSentence(
                    currentContext.Sentence, practice.Current!, currentContext.MatchedForm, 14.5, TextAlignment.Left));
                // A translation line is added only when the saved sentence has one.
                if (!string.IsNullOrWhiteSpace(currentContext.Translation))
                {
                    var translationText = new TextBlock
                    {
                        Text = currentContext.Translation,
                        FontSize = 13,
                        LineHeight = 20,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 5, 0, 0)
                    };
                    translationText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                    contextStack.Children.Add(translationText);
                }
                var contextBox = new Border
                {
                    Margin = new Thickness(0, 12, 0, 0),
                    Padding = new Thickness(12, 9, 12, 9),
                    CornerRadius = new CornerRadius(10),
                    BorderThickness = new Thickness(1),
                    Child = contextStack
                };
                contextBox.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
                contextBox.SetResourceReference(Border.BorderBrushProperty, "PillBorderBrush");
                face.Children.Add(contextBox);
            }
            // Drawn last so the mnemonic card sits at the bottom of the back face.
            RenderMnemonic(practice.Current!);
        }

        // 拼写默写的正面：只给释义，输入框逐字母核对，拼对后自动翻面。
        void RenderSpellingPrompt(string word)
        {
            // 有活跃的拼写易错点时，先出一道二选一的微型回合，再进入完整默写。
            pickMicroChoice = null;
            // pickMicroChoice is reset first, so the number keys reach a drill only while its
            // buttons are actually on screen.
            if (activeDrill is not null && !microDrillDone && activeMicroChoices.Length == 2)
            {
                var drill = activeDrill;
                // ── 微型回合：当前易错点的快捷确认。
                var refBadge = new TextBlock
                {
                    Text = $"拼写易错点 · 曾错 {drill.MistakeCount} 次",
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ThemeManager.Res("WarnFgBrush", "#9A5207", "#F8C76A")
                };
                var refChip = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 10),
                    Padding = new Thickness(12, 4, 12, 4),
                    CornerRadius = new CornerRadius(11),
                    Background = ThemeManager.Res("WarnBgBrush", "#FFF7E6", "#332614"),
                    BorderBrush = ThemeManager.Res("WarnBorderBrush", "#F4CF86", "#6E4F1D"),
                    BorderThickness = new Thickness(1),
                    Child = refBadge
                };
                face.Children.Add(refChip);

                // 意思提示 + 上次错的样子
                var hintMeaning = QuizMeaningSanitizer.Sanitize(entry?.DisplayMeaning, word, entry?.exchange);
                var hintLabel = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(hintMeaning)
                        ? $"上次你写成了「{drill.LastWrongInput}」"
                        : $"{hintMeaning}（上次写成了 {drill.LastWrongInput}）",
                    FontSize = 13,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(8, 0, 8, 12)
                };
                hintLabel.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                face.Children.Add(hintLabel);

                // 遮住易错部分的单词
                var maskLabel = new TextBlock
                {
                    Text = drill.ContextMask,
                    FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
                    FontSize = 30,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 10)
                };
                maskLabel.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
                face.Children.Add(maskLabel);

                // 提问
                var microLabel = new TextBlock
                {
                    Text = drill.Question,
                    FontSize = 15.5,
                    FontWeight = FontWeights.SemiBold,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 16)
                };
                microLabel.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
                face.Children.Add(microLabel);

                // 选项按钮和数字键 1/2 共用这个回调。
                pickMicroChoice = optionIdx =>
                {
                    if (optionIdx < 0 || optionIdx >= activeMicroChoices.Length) return;
                    var withAnswer = activeMicroChoices[optionIdx]
                        .Equals(drill.CorrectOption, StringComparison.OrdinalIgnoreCase);
                    microDrillWasCorrect = withAnswer;
                    // 选错也算本词出过错，之后拼对不计为一次干净的掌握。
                    if (!withAnswer) hadMistakeOnCurrentWord = true;
                    microDrillFeedback = withAnswer
                        ? $"✓ 选对了！{drill.Explanation} — 现在完整默写一遍："
                        : $"✗ 差点又写错！{drill.Explanation} — 记住它，再完整默写一遍：";
                    microDrillDone = true;
                    RenderCard();
                };

                var optionRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 12)
                };
                for (var oi = 0; oi < activeMicroChoices.Length; oi++)
                {
                    // Copies the loop index so that each button's closure keeps its own option
                    // number.
                    var idx = oi;
                    var spelling = activeMicroChoices[oi];
                    var optContent = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                    var optNumberBadge = new Border
                    {
                        Width = 20,
                        Height = 20,
                        CornerRadius = new CornerRadius(10),
                        Margin = new Thickness(0, 0, 8, 0),
                        Child = new TextBlock
                        {
                            Text = (oi + 1).ToString(),
                            FontSize = 11,
                            FontWeight = FontWeights.Bold,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                        }
                    };
                    optNumberBadge.SetResourceReference(Border.BackgroundProperty, "PillBgBrush");
                    ((TextBlock)optNumberBadge.Child).SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
                    optContent.Children.Add(optNumberBadge);
                    optContent.Children.Add(new TextBlock
                    {
                        Text = spelling,
                        FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
                        FontSize = 19,
                        FontWeight = FontWeights.Bold,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    var optBtn = new Button
                    {
                        Content = optContent,
                        MinWidth = 130,
                        Padding = new Thickness(18, 10, 20, 10),
                        Margin = new Thickness(6, 0, 6, 0),
                    };
                    // Marking the click handled stops it from bubbling up to the card button and
                    // reaching the card's own Click handler.
                    optBtn.Click += (_, e) =>
                    {
                        e.Handled = true;
                        pickMicroChoice(idx);
                    };
                    optionRow.Children.Add(optBtn);
                }
                face.Children.Add(optionRow);

                // 「跳过」：不做选择，直接进入完整默写。
                var skipBtn = new Button
                {
                    Content = "跳过，直接默写",
                    FontSize = 11.5,
                    Padding = new Thickness(10, 4, 10, 4),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                };
                skipBtn.SetResourceReference(Control.ForegroundProperty, "MutedBrush");
                // Skipping marks the drill done without counting a mistake, so a clean spelling
                // afterwards still counts as a clean success.
                skipBtn.Click += (_, e) =>
                {
                    e.Handled = true;
                    microDrillDone = true;
                    RenderCard(); // 重绘时会走回正常的默写流
                };
                face.Children.Add(skipBtn);
                return;
            }

            var badge = new TextBlock
            {
                Text = $"第 {practice.GroupNumber} 组 · 拼写默写",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            };
            badge.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
            var badgeHolder = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10),
                Padding = new Thickness(11, 3.5, 11, 3.5),
                CornerRadius = new CornerRadius(11),
                Child = badge
            };
            badgeHolder.SetResourceReference(Border.BackgroundProperty, "PillBgBrush");
            face.Children.Add(badgeHolder);

            // After a choice or a skip, the drill's feedback line stays above the normal prompt
            // until the card changes.
            if (!string.IsNullOrEmpty(microDrillFeedback))
            {
                var drillFeedbackHolder = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Padding = new Thickness(12, 5, 12, 5),
                    Margin = new Thickness(4, 0, 4, 10),
                    CornerRadius = new CornerRadius(9),
                    BorderThickness = new Thickness(1),
                    Background = ThemeManager.Hex(microDrillWasCorrect
                        ? (ThemeManager.IsDark ? "#123528" : "#E6FAF1")
                        : (ThemeManager.IsDark ? "#382714" : "#FFF7ED")),
                    BorderBrush = ThemeManager.Hex(microDrillWasCorrect
                        ? (ThemeManager.IsDark ? "#1E6F50" : "#A7E8CC")
                        : (ThemeManager.IsDark ? "#784C1E" : "#FBD3A5")),
                    Child = new TextBlock
                    {
                        Text = microDrillFeedback,
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold,
                        TextAlignment = TextAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = ThemeManager.Hex(microDrillWasCorrect
                            ? (ThemeManager.IsDark ? "#34D399" : "#0E7C55")
                            : (ThemeManager.IsDark ? "#FBBF24" : "#B45309"))
                    }
                };
                face.Children.Add(drillFeedbackHolder);
            }

            // The meaning is sanitized so that it does not give away the spelling. When nothing
            // usable remains, the user is asked to spell from the pronunciation instead.
            var cleanMeaning = QuizMeaningSanitizer.Sanitize(entry?.DisplayMeaning, word, entry?.exchange);
            var meaningLabel = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(cleanMeaning) ? "请听发音并拼写该单词" : cleanMeaning,
                FontSize = 19,
                LineHeight = 28,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(6, 0, 6, 8)
            };
            meaningLabel.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
            face.Children.Add(meaningLabel);

            if (currentContext is not null)
            {
                // The target word is blanked out of the sentence, so the context helps recall
                // without showing the answer.
                var blankedSentence = ContextSentenceHelper.BlankOutWord(
                    currentContext.Sentence, word, currentContext.MatchedForm);
                var sentenceHolder = new Border
                {
                    Margin = new Thickness(8, 2, 8, 10),
                    Padding = new Thickness(12, 8, 12, 8),
                    CornerRadius = new CornerRadius(9),
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock
                    {
                        Text = blankedSentence,
                        FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
                        FontSize = 13.5,
                        LineHeight = 20,
                        TextAlignment = TextAlignment.Center,
                        TextWrapping = TextWrapping.Wrap
                    }
                };
                sentenceHolder.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
                sentenceHolder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
                ((TextBlock)sentenceHolder.Child).SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                face.Children.Add(sentenceHolder);
            }

            if (!string.IsNullOrWhiteSpace(entry?.phonetic))
            {
                // 只给释义而没有音标时，拼写容易变成盲猜，所以补上音标。
                var phoneticLabel = InputDialog.Text("/" + entry.phonetic!.Trim('/') + "/", false);
                phoneticLabel.FontSize = 14.5;
                phoneticLabel.TextAlignment = TextAlignment.Center;
                phoneticLabel.Margin = new Thickness(0, 0, 0, 14);
                face.Children.Add(phoneticLabel);
            }

            var inputBox = new TextBox
            {
                Width = 350,
                MinHeight = 48,
                Padding = new Thickness(14, 7, 14, 7),
                FontSize = 20,
                FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
                HorizontalAlignment = HorizontalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 10)
            };
            inputBox.PreviewMouseDown += (_, e) => e.Handled = false;
            // Publishing the box lets the window's key handler step aside while the user types in
            // it.
            activeSpellingBox = inputBox;
            face.Children.Add(inputBox);

            // 反馈用「小气泡」显示，一句短提示不会撑高整张卡片。
            var hintLetter = new TextBlock
            {
                Text = "",
                FontSize = 12.5,
                FontWeight = FontWeights.Medium,
                FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            var hintPill = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 0, 10),
                CornerRadius = new CornerRadius(9),
                BorderThickness = new Thickness(1),
                Visibility = Visibility.Collapsed,
                Child = hintLetter
            };
            face.Children.Add(hintPill);

            // Counts the letters revealed on this prompt. It is local to this render, so any
            // re-render, such as the one after a drill choice, starts it again at 0. HandleCorrect
            // counts a success as clean only when it is still 0.
            var hintLevel = 0;

            // "success" and "warn" set fixed light and dark colours and tint the input border. Any
            // other tone uses theme resources and restores the box's default border. Every call
            // makes the hint bubble visible.
            void ShowHint(string message, string tone)
            {
                hintLetter.Text = message;
                if (tone == "success")
                {
                    hintPill.Background = ThemeManager.Hex(ThemeManager.IsDark ? "#123528" : "#E6FAF1");
                    hintPill.BorderBrush = ThemeManager.Hex(ThemeManager.IsDark ? "#1E6F50" : "#A7E8CC");
                    hintLetter.Foreground = ThemeManager.Hex(ThemeManager.IsDark ? "#34D399" : "#0E7C55");
                    inputBox.BorderBrush = ThemeManager.Hex("#10B981");
                }
                else if (tone == "warn")
                {
                    hintPill.Background = ThemeManager.Hex(ThemeManager.IsDark ? "#382714" : "#FFF7ED");
                    hintPill.BorderBrush = ThemeManager.Hex(ThemeManager.IsDark ? "#784C1E" : "#FBD3A5");
                    hintLetter.Foreground = ThemeManager.Hex(ThemeManager.IsDark ? "#FBBF24" : "#B45309");
                    inputBox.BorderBrush = ThemeManager.Hex("#F59E0B");
                }
                else
                {
                    hintPill.SetResourceReference(Border.BackgroundProperty, "PillBgBrush");
                    hintPill.SetResourceReference(Border.BorderBrushProperty, "PillBorderBrush");
                    hintLetter.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
                    inputBox.ClearValue(Control.BorderBrushProperty);
                }
                hintPill.Visibility = Visibility.Visible;
            }

            // 拼对后翻面；自动核对和手动核对都走这里。
            void HandleCorrect()
            {
                StopAutoFlip();
                if (revealed || flipping || swiping || !string.Equals(practice.Current, word, StringComparison.Ordinal)) return;
                // 只有没犯错、也没用提示就拼对，才记一次干净的成功并在错题本里记一次拼对。
                if (!hadMistakeOnCurrentWord && hintLevel == 0)
                {
                    spellingMistakes?.RecordCleanSuccess(word);
                    // 一张卡只记一笔
                    if (!mistakeEvaluatedOnCard && mistakeBook is not null)
                    {
                        mistakeEvaluatedOnCard = true;
                        var removedResult = mistakeBook.RecordRight(word, "spelling");
                        if (removedResult.Removed)
                            mistakeNotice = "✓ 已掌握，移出拼写错题";
                        else if (removedResult.WasInBook)
                            mistakeNotice = "拼写错题已巩固一次";
                    }
                }
                spellingCorrect = true;
                spellingFeedback = "✓ 拼写正确";
                FlipCard();
            }

            // Input that is empty or has no ASCII letter (for example "123") only gets an info
            // hint and records nothing. A case-insensitive match, such as "Apple" for "apple",
            // goes to HandleCorrect. Anything else marks the word as missed, records the typed
            // form as a mistake, builds a hint that may raise hintLevel, and adds the word to the
            // mistake book on the card's first wrong check only.
            void CheckSpelling()
            {
                StopAutoFlip();
                var typed = inputBox.Text.Trim();
                if (typed.Length == 0 || !typed.Any(char.IsAsciiLetter))
                {
                    ShowHint(typed.Length == 0 ? "请先输入单词拼写后再核对" : "请输入英文字母后再核对拼写", "info");
                    inputBox.Focus();
                    inputBox.CaretIndex = inputBox.Text.Length;
                    return;
                }
                if (typed.Equals(word, StringComparison.OrdinalIgnoreCase))
                {
                    HandleCorrect();
                    return;
                }
                // 拼错：记到易错点，并在本卡第一次拼错时记入错题本
                hadMistakeOnCurrentWord = true;
                var mistake = spellingMistakes?.RecordMistake(word, typed);
                var (message, isInfo) = BuildSpellingHint(word, typed, ref hintLevel);
                if (!mistakeEvaluatedOnCard && mistakeBook is not null)
                {
                    mistakeEvaluatedOnCard = true;
                    mistakeBook.RecordWrong(word, "spelling", typed);
                    mistakeNotice = "已记入拼写错题";
                    message += " · 已记入拼写错题";
                }
                else if (mistake is not null)
                {
                    message += " · 已记下易错点";
                }
                ShowHint(message, isInfo ? "info" : "warn");
                inputBox.Focus();
                inputBox.CaretIndex = inputBox.Text.Length;
            }

            // 输入即核对：拼对后等 140ms 自动翻面；拼错不打断，等孩子点「核对拼写」或回车再给提示。
            inputBox.TextChanged += (_, _) =>
            {
                StopAutoFlip();
                if (revealed || flipping || swiping) return;
                var typed = inputBox.Text.Trim();
                if (typed.Equals(word, StringComparison.OrdinalIgnoreCase))
                {
                    ShowHint("✓ 拼写正确，自动翻面…", "success");
                    autoFlipTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
                    autoFlipTimer.Tick += (_, _) =>
                    {
                        StopAutoFlip();
                        if (!dialog.IsVisible || revealed || flipping || swiping) return;
                        if (!string.Equals(practice.Current, word, StringComparison.Ordinal)) return;
                        if (inputBox.Text.Trim().Equals(word, StringComparison.OrdinalIgnoreCase))
                            HandleCorrect();
                    };
                    autoFlipTimer.Start();
                }
                else
                {
                    inputBox.ClearValue(Control.BorderBrushProperty);
                }
            };

            var checkButton = new Button { Content = "核对拼写", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0) };
            if (Application.Current.TryFindResource("AccentButton") is Style accentStyle)
                checkButton.Style = accentStyle;
            var hintButton = new Button { Content = "提示字母", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 0) };
            var skipButton = new Button { Content = "直接看答案", Padding = new Thickness(12, 6, 12, 6) };
            checkButton.Click += (_, e) => { e.Handled = true; CheckSpelling(); };
            // 每点一次多揭示一个字母，最后一个字母始终不揭示。
            hintButton.Click += (_, e) =>
            {
                e.Handled = true;
                var cap = Math.Max(1, word.Length - 1);
                hintLevel = Math.Min(cap, hintLevel + 1);
                var masked = MaskSpellingWord(word, hintLevel);
                ShowHint($"提示：{masked}（共 {word.Length} 字母）", "info");
                inputBox.Focus();
                inputBox.CaretIndex = inputBox.Text.Length;
            };
            // 直接翻面看答案，本词不再算作一次干净的拼对
            skipButton.Click += (_, e) =>
            {
                e.Handled = true;
                StopAutoFlip();
                hadMistakeOnCurrentWord = true;
                spellingFeedback = "";
                FlipCard();
            };
            // Enter runs the same check as the check button and is marked handled so it goes no
            // further.
            inputBox.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    CheckSpelling();
                }
            };
            {
                var checkHolder = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                checkHolder.Children.Add(checkButton);
                checkHolder.Children.Add(hintButton);
                checkHolder.Children.Add(skipButton);
                face.Children.Add(checkHolder);
            }

            // 渲染后把光标移进输入框，孩子不必再用鼠标点击才能开始打字。
            host.Dispatcher.BeginInvoke(new Action(() => inputBox.Focus()));
        }

        // 释义下方的助记卡：有构词拆解时显示可点选的词素块，否则显示助记文字。
        void RenderMnemonic(string word)
        {
            if (!string.Equals(cachedMnemonicWord, word, StringComparison.OrdinalIgnoreCase))
            {
                LoadMnemonic(word);
            }

            var text = cachedMnemonicText;
            var analysis = cachedMnemonicAnalysis;
            if (string.IsNullOrWhiteSpace(text) || analysis is null)
                return;

            var chip = new Border
            {
                Margin = new Thickness(0, 12, 0, 0),
                Padding = new Thickness(12, 9, 12, 9),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1)
            };
            chip.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
            chip.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

            if (analysis.Breakdowns.Count > 0)
            {
                var breakdown = analysis.Breakdowns[0];
                var stack = new StackPanel();
                var partsRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 7) };
                var detailText = new TextBlock
                {
                    Text = breakdown.Explanation,
                    FontSize = 13.5,
                    LineHeight = 20,
                    TextWrapping = TextWrapping.Wrap
                };
                detailText.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
                // Chips are keyed by their part index. Separator parts get no chip, so the keys
                // can have gaps. An empty selection means the whole word, the same as selecting
                // every chip.
                var chipButtons = new Dictionary<int, (Button Chip, MnemonicPart Part)>();
                var selectedChips = new HashSet<int>();

                // With none or all chips selected, the full breakdown explanation is shown and
                // every chip keeps its default look. Otherwise the selected parts' own
                // explanations are listed in part order; a part without one shows "Form ·
                // Meaning". Selected chips get a stronger border, and unselected ones fall back to
                // the surface brush.
                void RefreshChips()
                {
                    var allSelected = selectedChips.Count == 0 || selectedChips.Count == chipButtons.Count;
                    if (allSelected)
                    {
                        detailText.Text = breakdown.Explanation;
                    }
                    else
                    {
                        var lines = selectedChips.OrderBy(idx => idx)
                            .Where(chipButtons.ContainsKey)
                            .Select(idx => chipButtons[idx].Part.FocusExplanation
                                ?? $"{chipButtons[idx].Part.Form} · {chipButtons[idx].Part.Meaning}");
                        detailText.Text = string.Join("\n", lines);
                    }
                    foreach (var (idx, (chipButton, _)) in chipButtons)
                    {
                        var includedByDefault = allSelected || selectedChips.Contains(idx);
                        var selected = !allSelected && selectedChips.Contains(idx);
                        chipButton.SetResourceReference(Control.BackgroundProperty,
                            includedByDefault ? (selected ? "SelectedBgBrush" : "PillBgBrush") : "SurfaceBrush");
                        chipButton.BorderBrush = ThemeManager.Hex(selected ? "#19ACF2" : (includedByDefault ? "#38B8F6" : (ThemeManager.IsDark ? "#345068" : "#C6E4F7")));
                        chipButton.BorderThickness = new Thickness(selected ? 1.8 : 1.3);
                    }
                }

                // 点选词素块只看这几块的释义；全选或全不选时显示完整构词解释
                void ToggleChip(int pos)
                {
                    if (selectedChips.Count == 0 || selectedChips.Count == chipButtons.Count)
                    {
                        selectedChips.Clear();
                        selectedChips.Add(pos);
                    }
                    else if (selectedChips.Contains(pos))
                    {
                        if (selectedChips.Count == 1) selectedChips.Clear();
                        else selectedChips.Remove(pos);
                    }
                    else
                    {
                        selectedChips.Add(pos);
                        if (selectedChips.Count == chipButtons.Count) selectedChips.Clear();
                    }
                    RefreshChips();
                }

                for (var chipIdx = 0; chipIdx < breakdown.Parts.Count; chipIdx++)
                {
                    if (chipIdx > 0)
                    {
                        partsRow.Children.Add(new TextBlock
                        {
                            Text = "＋",
                            FontSize = 12.5,
                            FontWeight = FontWeights.Bold,
                            Foreground = ThemeManager.Hex("#5BBDF4"),
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(5, 0, 5, 5)
                        });
                    }
                    var part = breakdown.Parts[chipIdx];
                    // Parts with an empty meaning, such as a hyphen, are drawn as plain grey
                    // blocks with no click handler and no chip entry.
                    if (part.Meaning.Length == 0)
                    {
                        // 没有释义的片段（如连字符）只显示为不可点选的灰色块
                        var separator = new Border
                        {
                            Padding = new Thickness(9, 4, 9, 4),
                            Margin = new Thickness(0, 0, 0, 5),
                            CornerRadius = new CornerRadius(8),
                            BorderThickness = new Thickness(1.2),
                            Child = new TextBlock
                            {
                                Text = part.Form,
                                FontSize = 13.5,
                                FontWeight = FontWeights.Bold,
                            }
                        };
                        separator.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
                        separator.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
                        ((TextBlock)separator.Child).SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                        partsRow.Children.Add(separator);
                        continue;
                    }
                    var idx = chipIdx;
                    var chipContent = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                    var chipForm = new TextBlock
                    {
                        Text = part.Form,
                        FontSize = 13.5,
                        FontWeight = FontWeights.Bold,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    chipForm.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
                    chipContent.Children.Add(chipForm);
                    // 词素角色（前缀/词根/后缀）标记
                    if (!string.IsNullOrWhiteSpace(part.Role))
                    {
                        var roleBadge = MainWindow.BuildMorphemeRoleBadge(part.Role, 9);
                        roleBadge.Margin = new Thickness(4, 0, 5, 0);
                        chipContent.Children.Add(roleBadge);
                    }
                    else
                    {
                        chipForm.Margin = new Thickness(0, 0, 5, 0);
                    }
                    var chipMeaning = new TextBlock
                    {
                        Text = part.Meaning,
                        FontSize = 11.5,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    chipMeaning.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                    chipContent.Children.Add(chipMeaning);
                    var partChip = new Button
                    {
                        Content = chipContent,
                        Padding = new Thickness(9, 4, 9, 4),
                        Margin = new Thickness(0, 0, 0, 5),
                        ToolTip = part.FocusExplanation ?? part.Meaning
                    };
                    partChip.Click += (_, e) =>
                    {
                        e.Handled = true;
                        ToggleChip(idx);
                    };
                    chipButtons[idx] = (partChip, part);
                    partsRow.Children.Add(partChip);
                }
                RefreshChips();
                var detailBox = new Border
                {
                    Padding = new Thickness(10, 7, 10, 7),
                    CornerRadius = new CornerRadius(8),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    ToolTip = "点击还原完整构词解释",
                    Child = detailText
                };
                detailBox.SetResourceReference(Border.BackgroundProperty, "AccentWashBrush");
                detailBox.SetResourceReference(Border.BorderBrushProperty, "PillBorderBrush");
                // Clicking the explanation box clears any partial selection and returns to the
                // full breakdown text.
                detailBox.MouseLeftButtonUp += (_, e) =>
                {
                    e.Handled = true;
                    if (selectedChips.Count > 0)
                    {
                        selectedChips.Clear();
                        RefreshChips();
                    }
                };

                stack.Children.Add(partsRow);
                stack.Children.Add(detailBox);
                chip.Child = stack;
                face.Children.Add(chip);
                return;
            }

            // With no breakdown, the note is drawn as a two-column row: a fixed badge on the left,
            // and the wrapping note text filling the rest.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var badge = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(6),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 10, 0),
                Child = new TextBlock
                {
                    Text = "记",
                    FontSize = 11.5,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            badge.SetResourceReference(Border.BackgroundProperty, "PillBgBrush");
            ((TextBlock)badge.Child).SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
            grid.Children.Add(badge);
            var noteText = InputDialog.Text(text, false);
            noteText.FontSize = 15;
            noteText.LineHeight = 23;
            noteText.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush");
            Grid.SetColumn(noteText, 1);
            grid.Children.Add(noteText);
            chip.Child = grid;
            face.Children.Add(chip);
        }

        // 换到当前词：重置本卡状态，查词典、例句、易错点与助记，再重绘。
        void LoadCurrentCard(bool animateEntrance = false)
        {
            StopAutoFlip();
            revealed = false;
            spellingFeedback = "";
            spellingCorrect = false;
            mistakeEvaluatedOnCard = false;
            entry = practice.Current is { } lookupWord ? dictionary.Lookup(lookupWord) : null;
            currentContext = practice.Current is { } contextWord ? FindContextSentence(contextWord) : null;
            PrepareMicroDrill(practice.Current);
            LoadMnemonic(practice.Current);
            RenderCard();
            if (animateEntrance)
                UiMotion.Reveal(card, 8);
            if (practice.Current is null)
            {
                next.Focus();
                return;
            }
            if (!spellingMode)
                card.Focus();
        }

        // 只有在自动朗读选了英音或美音时，翻到背面才自动朗读。
        void AutoSpeakIfRevealed()
        {
            var preference = autoSpeakCombo.SelectedValue as string ?? "off";
            if (revealed && practice.Current is not null && (preference == "en-GB" || preference == "en-US"))
                SpeakCurrentWord(preference == "en-GB" ? EnglishAccent.British : EnglishAccent.American);
        }

        // Turns the card over and redraws. Auto-speak runs only when the card has just been turned
        // to its back, not when it is turned back to the front.
        void ToggleReveal(bool animate = false)
        {
            revealed = !revealed;
            RenderCard(animate && revealed);
            if (revealed)
            {
                AutoSpeakIfRevealed();
            }
        }

        // 动画关闭时直接翻面；动画回调里先确认窗口仍在显示。
        void FlipCard()
        {
            StopAutoFlip();
            if (practice.Current is null || flipping || swiping) return;

            if (!UiMotion.Enabled)
            {
                ToggleReveal();
                return;
            }

            flipping = true;
            var restoreCardFocus = card.IsKeyboardFocusWithin && activeSpellingBox is null;
            UiMotion.Flip(card,
                () =>
                {
                    if (!dialog.IsVisible) return;
                    ToggleReveal();
                },
                () =>
                {
                    flipping = false;
                    if (!dialog.IsVisible) return;
                    if (revealed) UiMotion.Reveal(actions, 5);
                    if (restoreCardFocus) card.Focus();
                },
                95, 135);
        }

        // Ratings count only on a revealed card with no animation running. The sentence review is
        // recorded immediately. Forgotten swipes left with a negative tilt; the other ratings
        // swipe right. The answer is applied, saved and followed by the next card only inside the
        // swipe callback, and only if the window is still visible, so closing mid-swipe records
        // nothing.
        void AnswerCard(FlashcardAnswer answer)
        {
            if (!revealed || flipping || swiping || practice.Current is null)
            {
                return;
            }

            if (contextSentences is not null && currentContext is not null)
                contextSentences.RecordReview(currentContext.Id);
            swiping = true;
            var exitDistance = answer == FlashcardAnswer.Forgotten ? -110d : 110d;
            var tilt = answer == FlashcardAnswer.Forgotten ? -5.5 : 5.5;
            UiMotion.SwipeOut(card, exitDistance, tilt, 160, () =>
            {
                swiping = false;
                if (!dialog.IsVisible) return;
                practice.Answer(answer);
                SaveProgress();
                LoadCurrentCard(true);
            });
        }

        // Refused while an animation runs. The reset button asks for confirmation first, while the
        // end-of-practice restart does not. The practice is rebuilt from the original word list,
        // and the saved progress is cleared only for persisted sessions.
        void ResetProgress(bool requireConfirm)
        {
            if (flipping || swiping) return;
            if (requireConfirm
                && !InputDialog.Confirm(dialog, "重置自测进度", "将清除本地保存的自测进度，并从第 1 组重新开始。", "重置", "取消"))
                return;
            practice.Reset(freshWords);
            if (persistProgress)
                onResetProgress?.Invoke();
            LoadCurrentCard(true);
        }

        RefreshModeButtons();
        progressTrack.SizeChanged += OnProgressTrackSizeChanged;
        // Switching to flip mode turns the card back to its front without reloading the word.
        // Drill state is kept and has no effect in flip mode.
        flipModeBtn.Click += (_, _) =>
        {
            if (!spellingMode)
                return;
            StopAutoFlip();
            spellingMode = false;
            revealed = false;
            spellingFeedback = "";
            RefreshModeButtons();
            RenderCard();
        };
        // Switching to spelling mode prepares the drill again, so a drill the user already passed
        // shows once more. It also resets the word's mistake flag.
        spellModeBtn.Click += (_, _) =>
        {
            if (spellingMode)
                return;
            StopAutoFlip();
            spellingMode = true;
            revealed = false;
            spellingFeedback = "";
            PrepareMicroDrill(practice.Current);
            RefreshModeButtons();
            RenderCard();
        };
        // The choice is saved right away, but only when a preferences object was supplied.
        autoSpeakCombo.SelectionChanged += (_, _) =>
        {
            if (preferences is null) return;
            if (autoSpeakCombo.SelectedValue is string value)
            {
                preferences.FlashcardAutoSpeak = value;
                preferences.Save();
            }
        };
        speakNowBtn.Click += (_, _) => SpeakCurrentWord();
        // A click on the spelling front is ignored, so clicks in the input box or on its buttons
        // never flip the card. In spelling mode only a correct spelling, the skip button or the
        // space key turns it.
        card.Click += (_, e) =>
        {
            if (spellingMode && !revealed)
                return;
            FlipCard();
        };
        flipCard.Click += (_, _) => FlipCard();
        known.Click += (_, _) => AnswerCard(FlashcardAnswer.Known);
        vague.Click += (_, _) => AnswerCard(FlashcardAnswer.Vague);
        forgotten.Click += (_, _) => AnswerCard(FlashcardAnswer.Forgotten);
        resetButton.Click += (_, _) => ResetProgress(requireConfirm: true);
        restart.Click += (_, _) => ResetProgress(requireConfirm: false);
        // StartNextGroup returns false when no group is left, and the dialog then closes instead.
        next.Click += (_, _) =>
        {
            if (practice.StartNextGroup())
            {
                SaveProgress();
                LoadCurrentCard(true);
            }
            else dialog.Close();
        };

        // Key handling order: while a spelling box has focus and the front is showing, every key
        // goes to the box. During an open two-choice drill, 1 and 2 pick options and space is
        // swallowed. Space flips when the card has focus or the front is showing. 1, 2 and 3 rate
        // the card, and AnswerCard ignores them until the card is revealed. Auto-repeated keys are
        // marked handled but do nothing.
        dialog.PreviewKeyDown += (_, eventArgs) =>
        {
            // 输入拼写时空格/数字/1/2/3 属于输入，绝不能被当作翻面或评分按键吃掉
            if (activeSpellingBox is not null
                && activeSpellingBox.IsKeyboardFocusWithin
                && !revealed)
            {
                return;
            }
            // 拼写微型回合：数字键 1/2 直接选择对应选项，空格不翻面
            if (spellingMode
                && !revealed
                && activeDrill is not null
                && !microDrillDone
                && pickMicroChoice is not null
                && Keyboard.Modifiers == ModifierKeys.None)
            {
                if ((eventArgs.Key == Key.D1 || eventArgs.Key == Key.NumPad1))
                {
                    eventArgs.Handled = true;
                    if (!eventArgs.IsRepeat) pickMicroChoice.Invoke(0);
                    return;
                }
                if ((eventArgs.Key == Key.D2 || eventArgs.Key == Key.NumPad2))
                {
                    eventArgs.Handled = true;
                    if (!eventArgs.IsRepeat) pickMicroChoice.Invoke(1);
                    return;
                }
                if (eventArgs.Key == Key.Space)
                {
                    eventArgs.Handled = true;
                    return;
                }
            }

            if (eventArgs.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.None)
            {
                // On the back face, space flips only if the card has focus. Otherwise the key is
                // left for whichever control is focused, such as a rating button.
                if (card.IsKeyboardFocusWithin || !revealed)
                {
                    eventArgs.Handled = true;
                    if (!eventArgs.IsRepeat) FlipCard();
                    return;
                }
            }

            FlashcardAnswer? answer = eventArgs.Key switch
            {
                Key.D1 or Key.NumPad1 => FlashcardAnswer.Known,
                Key.D2 or Key.NumPad2 => FlashcardAnswer.Vague,
                Key.D3 or Key.NumPad3 => FlashcardAnswer.Forgotten,
                _ => null
            };
            if (answer is { } value && Keyboard.Modifiers == ModifierKeys.None)
            {
                eventArgs.Handled = true;
                if (!eventArgs.IsRepeat) AnswerCard(value);
            }
        };

        // Stops a pending auto-flip when the window closes. The animation callbacks check
        // IsVisible themselves.
        dialog.Closed += (_, _) => StopAutoFlip();
        // Loading the first card on Loaded means the layout exists, so the progress bar has a
        // measured track to size against.
        dialog.Loaded += (_, _) => LoadCurrentCard(true);
        return dialog;
    }

    /// <summary>
    /// 把例句中的目标单词（或它的变形）高亮为蓝色粗体，便于一眼认出刚学的词。
    /// </summary>
    internal static TextBlock BuildHighlightedSentence(
        string sentence, string word, string? matchedForm, double fontSize, TextAlignment alignment = TextAlignment.Left)
    {
        // Line height scales with the font size. For example, 14.5 gives a 22.475 line height.
        var block = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
            FontSize = fontSize,
            LineHeight = fontSize * 1.55,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = alignment
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush");
        // The targets are the normalized word and, when given, the matched form, compared ignoring
        // case against each token's lookup word.
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ExampleText.NormalizeLookup(word)
        };
        if (!string.IsNullOrWhiteSpace(matchedForm))
            targets.Add(ExampleText.NormalizeLookup(matchedForm));
        // 句中找不到原词时，用词干前缀匹配 -ed/-ing 等变形；较长的词先去掉结尾的 e（like→liked/liking）
        var stem = word.Trim().ToLowerInvariant();
        // The trailing "e" is dropped only for stems longer than 4 characters. For example,
        // "escape" becomes "escap" and matches "escaping", while "like" stays "like".
        if (stem.Length > 4 && stem.EndsWith('e')) stem = stem[..^1];
        var dark = ThemeManager.IsDark;
        // The stem prefix match is a fallback used only when no token matches a target exactly,
        // and only for stems of at least 4 characters. With "produce" and no exact token, any
        // token starting with "produc" is highlighted.
        var hasExactTarget = ExampleText.Tokenize(sentence).Any(p => p.LookupWord is not null && targets.Contains(p.LookupWord));
        foreach (var part in ExampleText.Tokenize(sentence))
        {
            var highlight = part.LookupWord is not null
                && (targets.Contains(part.LookupWord)
                    || (!hasExactTarget && stem.Length >= 4 && part.LookupWord.StartsWith(stem, StringComparison.OrdinalIgnoreCase)));
            if (!highlight)
            {
                block.Inlines.Add(new Run(part.Text));
                continue;
            }
            block.Inlines.Add(new Run(part.Text)
            {
                Background = ThemeManager.Hex(dark ? "#1B4A68" : "#D2EFFE"),
                Foreground = ThemeManager.Hex(dark ? "#8BD9FF" : "#085680"),
                FontWeight = FontWeights.Bold
            });
        }
        return block;
    }

    /// <summary>
    /// 拼写提示用的遮罩词：前 revealCount 个字符可见（至少 1 个，最多到倒数第二个），
    /// 非字母字符始终可见，其余用下划线遮住。
    /// </summary>
    internal static string MaskSpellingWord(string word, int revealCount)
    {
        // Example: "well-known" with revealCount 2 gives "we__-_____", because the hyphen stays
        // visible as a non-letter. revealCount is clamped to at least 1 and at most length minus
        // one, so 0 still shows the first letter and a large value always hides the last letter.
        if (string.IsNullOrEmpty(word)) return "";
        var visible = Math.Clamp(revealCount, 1, Math.Max(1, word.Length - 1));
        var chars = new char[word.Length];
        for (var i = 0; i < word.Length; i++)
        {
            chars[i] = (i < visible || !char.IsLetter(word[i])) ? word[i] : '_';
        }
        return new string(chars);
    }

    /// <summary>输入和目标词逐字比较（忽略大小写），返回共有前缀长度。</summary>
    internal static int CommonPrefixLength(string target, string typed)
    {
        // Compares up to the shorter length, case-insensitively. For example, "receive" and
        // "recieve" share a prefix of 3.
        var length = Math.Min(target.Length, typed.Length);
        var i = 0;
        while (i < length)
        {
            if (char.ToLowerInvariant(target[i]) != char.ToLowerInvariant(typed[i]))
                break;
            i++;
        }
        return i;
    }

    /// <summary>
    /// 拼写默写核对后的提示条：根据已拼对的前缀说明哪里有误，并推进
    /// <paramref name="hintLevel"/>（已揭示的字母数）。IsInfo 为 true 表示只是还没拼完，false 表示有误。
    /// </summary>
    internal static (string Message, bool IsInfo) BuildSpellingHint(string word, string typed, ref int hintLevel)
    {
        // Example target "receive", with a cap of 6 revealed letters: "rece" is a correct
        // beginning with 3 letters missing, so the level rises to at least 5, giving "recei__".
        // "receiv" is missing only the last letter and leaves the level unchanged. "receives"
        // reports 1 extra letter. "recieve" matches 3, so the error is at position 4 and the hint
        // is "rece___". "receivx" matches 6, so only the last position is wrong and the level is
        // unchanged. "x" matches nothing, so the level becomes at least 1.
        var maxLevel = Math.Max(1, word.Length - 1);
        if (typed.Length == 0)
        {
            hintLevel = Math.Min(maxLevel, hintLevel + 1);
            return ($"还没输入哦 · 提示：{MaskSpellingWord(word, hintLevel)}（共 {word.Length} 字母），先试着想想", true);
        }
        var matchedPrefix = CommonPrefixLength(word, typed);
        if (typed.Length < word.Length && matchedPrefix == typed.Length)
        {
            // 输入的全部是目标词的开头部分——只是还没拼完
            var remaining = word.Length - typed.Length;
            if (remaining == 1)
                return ($"前 {matchedPrefix} 位全对！只差最后 1 个字母（共 {word.Length} 字母），再想想～", true);
            hintLevel = Math.Min(maxLevel, Math.Max(hintLevel + 1, matchedPrefix + 1));
            return ($"前 {matchedPrefix} 位全对，还差 {remaining} 个字母 · 提示：{MaskSpellingWord(word, hintLevel)}", true);
        }
        if (typed.Length > word.Length && matchedPrefix == word.Length)
            return ($"前面 {word.Length} 位已经拼对啦，末尾多输入了 {typed.Length - word.Length} 个字母，删掉再试试", false);
        if (matchedPrefix > 0)
        {
            if (matchedPrefix >= word.Length - 1)
                return ($"前 {matchedPrefix} 位都对啦，只差最后 1 位有误（共 {word.Length} 字母），再想想～", false);
            hintLevel = Math.Min(maxLevel, Math.Max(hintLevel + 1, matchedPrefix + 1));
            return ($"前 {matchedPrefix} 位正确，第 {matchedPrefix + 1} 位有误 · 提示：{MaskSpellingWord(word, hintLevel)}（共 {word.Length} 字母）", false);
        }
        hintLevel = Math.Min(maxLevel, Math.Max(1, hintLevel + 1));
        return ($"第 1 位有误 · 提示：{MaskSpellingWord(word, hintLevel)}（共 {word.Length} 字母），再想想看", false);
    }
}
