/*
 * Runs the paragraph-translation view of the main window and the update-notice prompt, and builds
 * the shared study-list widgets. Translation state lives in `_translatedSource`, `_translatedText`
 * and `_translatedProvider`, guarded by `_translationVersion` and `_translationCts`. Every render
 * rebuilds the clickable word links and then recomputes the extracted vocabulary, which resets the
 * chip selection. Entering, restoring and leaving the view goes through the navigation history by
 * way of `RememberCurrentView` and `CaptureView`. Update notices are queued on the dispatcher and
 * shown only when no dialog, settings edit or onboarding tour is active.
 */
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;

namespace MemoLex;
public partial class MainWindow : Window
{
    /// <summary>
    /// Delegates to the full constructor, building default preferences, token store, dictionary and
    /// example client here and passing `allowCloud` through.
    /// </summary>
    public MainWindow(bool allowCloud = true) : this(Preferences.Load(), new TokenStore(),
        new LocalDictionary(), new ExampleSentenceClient(), allowCloud, true)
    { }
    /// <summary>
    /// Adds the button to the parent and returns it so the caller can still attach its Click
    /// handler.
    /// </summary>
    static Button StudyButton(string title, Panel parent) {
        var button = new Button { Content = title, MinHeight = 30, Padding = new Thickness(9, 4, 9, 4), Margin = new Thickness(0, 0, 6, 0) };
        parent.Children.Add(button); return button;
    }
    /// <summary>
    /// Builds a pill-style segmented control; the callback fires once during construction, with
    /// index 0, so whatever `selected` touches must already exist when this is called.
    /// </summary>
    static Border StudySegments(string[] titles, Action<int> selected) {
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var outer = new Border { Child = buttons, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 9),
            Padding = new Thickness(3), CornerRadius = new CornerRadius(9), Background = Brush("#EBF3F9") };
        for (var i = 0; i < titles.Length; i++) {
            // The index is copied into `segment` because the loop variable is shared by all
            // closures; without the copy every button would report `titles.Length`.
            var segment = i; var button = new Button { Content = titles[i], Padding = new Thickness(14, 5, 14, 5), BorderThickness = new Thickness(0) };
            button.Click += (_, _) => { Style(segment); selected(segment); };
            buttons.Children.Add(button);
        }
        // Restyles by child position, which matches the title index because buttons are added in
        // title order; for three titles, clicking the second runs `Style(1)` and then
        // `selected(1)`.
        void Style(int active) {
            for (var i = 0; i < buttons.Children.Count; i++) if (buttons.Children[i] is Button b) {
                b.Background = i == active ? Brush("#FFFFFF") : Brushes.Transparent;
                b.Foreground = Brush(i == active ? DarkInk : Muted);
                b.FontWeight = i == active ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }
        Style(0); selected(0);
        return outer;
    }
    /// <summary>
    /// Creates a recycling, virtualized word list with a word column, a templated meaning column
    /// and, when `includeKind` is set, a study-type column.
    /// </summary>
    static ListView StudyList(bool includeKind) {
        var list = new ListView { BorderThickness = new Thickness(0), Background = Brushes.White };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        VirtualizingPanel.SetIsVirtualizing(list, true); VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        var view = new GridView(); list.View = view;
        view.Columns.Add(new GridViewColumn { Header = "单词", Width = 152, DisplayMemberBinding = new Binding(nameof(WordListRow.Word)) });
        var template = new DataTemplate(); var meaning = new FrameworkElementFactory(typeof(WordListMeaningText));
        meaning.SetBinding(TextBlock.TextProperty, new Binding(nameof(WordListRow.DisplayMeaning)));
        meaning.SetBinding(ToolTipProperty, new Binding(nameof(WordListRow.MeaningTooltip)));
        meaning.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        meaning.SetValue(MarginProperty, includeKind ? new Thickness(0, 6, 0, 6) : new Thickness(0, 4, 0, 4));
        // Clicking a meaning cell expands or collapses it only for rows that allow toggling, and
        // marks the event handled so it does not bubble further.
        meaning.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler((sender, args) =>
        {
            if (sender is TextBlock { DataContext: WordListRow row } && row.CanToggleMeaning)
            {
                row.ToggleMeaning();
                args.Handled = true;
            }
        }));
        template.VisualTree = meaning;
        var meaningColumn = new GridViewColumn { Header = "释义", CellTemplate = template, Width = 280 };
        view.Columns.Add(meaningColumn);
        if (includeKind) view.Columns.Add(new GridViewColumn { Header = "学习类型", Width = 83, DisplayMemberBinding = new Binding(nameof(WordListRow.Kind)) });
        // The subtracted widths equal the other fixed columns plus 20 (152+83+20 or 152+20), and
        // the meaning column never drops below 160. For example, a 600-wide list with the kind
        // column gives 345, and a 300-wide list without it gives 160 rather than 128.
        list.SizeChanged += (_, _) => meaningColumn.Width = Math.Max(160, list.ActualWidth - (includeKind ? 255 : 172));
        return list;
    }
    /// <summary>
    /// Captures everything needed to rebuild the translation view from history, including the
    /// scroll offset.
    /// </summary>
    TranslationSnapshot CaptureTranslation() => new TranslationSnapshot(
        TranslationInput.Text, TranslationPair, _translatedText, _translatedSource,
        TranslationScroll.VerticalOffset, _translatedProvider);
    /// <summary>
    /// Falls back to English-to-Chinese when nothing is selected or the item's Tag is not a string.
    /// </summary>
    string TranslationPair => (TranslationDirectionCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "en|zh-CN";
    void TranslationScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // ScrollChanged bubbles from nested scroll viewers, so only real vertical movement of this
        // scroller, while the translation view is showing, updates the remembered view.
        if (e.VerticalChange != 0 && ReferenceEquals(e.Source, TranslationScroll) && _viewTarget == ViewTarget.Translation)
            RememberCurrentView();
    }
    void CancelTranslation()
    {
        // Bumping the version makes any in-flight translation drop its result and leave the button
        // alone when it finishes.
        _translationVersion++;
        _translationCts?.Cancel();
        _translationCts?.Dispose();
        _translationCts = null;
        // Tolerates the button not existing yet, so this can run before the view's controls are
        // available.
        if (TranslateButton is not null)
        {
            TranslateButton.IsEnabled = true;
            TranslateButton.Content = "翻译";
        }
    }
    void EnterTranslationView()
    {
        // Stops every other activity, cancels pending lookups and bumps the word and membership
        // counters before switching panes. `RestoreTranslationView` reads `_wordVersion` after
        // this bump to key its scroll restore.
        StopPronunciation();
        StopRecallMode();
        CancelChineseSearch();
        ChineseSearchView.Visibility = Visibility.Collapsed;
        _lookupCts?.Cancel();
        _examplesCts?.Cancel();
        _wordVersion++;
        _membershipVersion++;
        _viewTarget = ViewTarget.Translation;
        ResultScroll.Visibility = Visibility.Collapsed;
        TranslationView.Visibility = Visibility.Visible;
        UpdateContextReviewButtons();
        UiMotion.Reveal(TranslationView, 6);
        UpdateHeader();
    }
    void TranslationModeButton_Click(object sender, RoutedEventArgs e)
    {
        // Re-clicking while already in translation only refocuses the input and adds no history
        // entry.
        if (_viewTarget == ViewTarget.Translation) { TranslationInput.Focus(); return; }
        // The outgoing view is recorded first, so its history entry keeps its latest state before
        // the translation view is pushed.
        RememberCurrentView();
        _navigating = true;
        EnterTranslationView();
        _navigating = false;
        _navigation.Navigate(CaptureView());
        UpdateNavigationButtons();
        TranslationInput.Focus();
    }
    void RestoreTranslationView(ViewState state)
    {
        // Cancels any running translation first so its late result cannot overwrite the restored
        // text.
        CancelTranslation();
        _navigating = true;
        EnterTranslationView();
        var translation = state.Translation;
        if (translation is not null)
        {
            TranslationInput.Text = translation.Input;
            // Only the Chinese-to-English pair maps to index 1; any other stored direction falls
            // back to index 0.
            TranslationDirectionCombo.SelectedIndex = translation.Direction == "zh-CN|en" ? 1 : 0;
            _translatedText = translation.Output;
            _translatedSource = translation.Source;
            _translatedProvider = translation.Provider;
            RenderTranslationText();
            TranslationHintText.Text = "点击英文单词查看释义。";
            // Scrolling waits for a queued pass after layout, because the offset cannot be applied
            // until the re-rendered text has been measured.
            QueueViewRestore(_wordVersion, () =>
            {
                TranslationScroll.UpdateLayout();
                TranslationScroll.ScrollToVerticalOffset(translation.ScrollOffset);
            });
        }
        _navigating = false;
        UpdateNavigationButtons();
    }
    // 取出当前段落翻译里某个词所在的「那句中文-英文」，作为安全的搭配上下文。
    PendingWordContext ExtractCurrentTranslationContext(string rawWord, string resolvedWord)
    {
        // With the Chinese-to-English pair the translated output is the English side; otherwise
        // the source is.
        var english = TranslationPair == "zh-CN|en" ? _translatedText : _translatedSource;
        var chinese = TranslationPair == "zh-CN|en" ? _translatedSource : _translatedText;
        if (string.IsNullOrWhiteSpace(english)) return null;
        var sentenceEn = ContextSentenceHelper.ExtractSentenceForWord(english, resolvedWord, rawWord);
        // No context is produced when there is no English text or the extracted sentence is
        // shorter than three characters.
        if (string.IsNullOrWhiteSpace(sentenceEn) || sentenceEn.Length < 3) return null;
        var sentenceCn = ContextSentenceHelper.ExtractTranslationHint(english, chinese, sentenceEn);
        return new PendingWordContext(resolvedWord, rawWord, sentenceEn, sentenceCn, _lastTranslationSourceLabel);
    }
    async Task NavigateTranslationWordAsync(string rawWord)
    {
        // The raw clicked token is resolved to a spelling the offline dictionary knows, so
        // inflected forms can map to a headword.
        var word = ExampleText.ResolveLookupWord(rawWord, spelling => _dictionary.Lookup(spelling) is not null);
        if (!ValidWord(word)) return;
        // The context must be set before `LoadWordAsync` starts so that call can pick it up.
        _pendingContext = ExtractCurrentTranslationContext(rawWord, word);
        await LoadWordAsync(word, true, true, null, false, true);
    }
    void RenderTranslationText()
    {
        // An empty source shows the placeholder prompt, while an empty output renders nothing;
        // both panes link English words to `NavigateTranslationWordAsync`.
        FillWordLinks(TranslationSourceText,
            _translatedSource.Length > 0 ? _translatedSource : "在上方输入或粘贴原文。",
            EmptyMatches, _word, false, NavigateTranslationWordAsync, true, false);
        FillWordLinks(TranslationOutputText, _translatedText, EmptyMatches, _word, false, NavigateTranslationWordAsync, true, false);
        TranslationOutputText.ToolTip = _translatedText.Length > 0 && _translatedProvider.Length > 0
            ? "翻译来源 " + _translatedProvider : null;
        UpdateExtractedVocabulary();
    }
    // 把当前翻译里的英文文本喂给离线词典做生词一键提取，每段落一次性算好。
    void UpdateExtractedVocabulary()
    {
        // Clears the previous paragraph's words and selection before recomputing, so stale chips
        // never survive a new translation.
        _extractedWords.Clear();
        _selectedExtracted.Clear();
        TranslationExtractedPanel.Children.Clear();
        TranslationExtractedStatus.Visibility = Visibility.Collapsed;
        TranslationExtractedStatus.Text = "";
        var source = TranslationPair == "zh-CN|en" ? _translatedText : _translatedSource;
        if (string.IsNullOrWhiteSpace(source))
        {
            TranslationExtractedCard.Visibility = Visibility.Collapsed;
            return;
        }
        // At most 24 words are extracted, and every extracted word starts out selected.
        var items = VocabularyExtractor.Extract(source, _dictionary, 24);
        if (items.Count == 0)
        {
            TranslationExtractedCard.Visibility = Visibility.Collapsed;
            return;
        }
        _extractedWords.AddRange(items);
        foreach (var item in items) _selectedExtracted.Add(item.Word);
        RenderExtractedChips();
        TranslationExtractedCard.Visibility = Visibility.Visible;
        UiMotion.Reveal(TranslationExtractedCard, 5);
    }
    void RenderExtractedChips()
    {
        TranslationExtractedPanel.Children.Clear();
        // Every toggle re-renders all chips from scratch, so the title counts and both buttons
        // always match the current selection.
        TranslationExtractedTitle.Text = $"生词一键提取 · 识别到 {_extractedWords.Count} 个重点词（已选 {_selectedExtracted.Count}）";
        BatchAddExtractedButton.IsEnabled = _selectedExtracted.Count > 0;
        // The select-all button reads as "deselect all" only when every extracted word is
        // selected.
        SelectAllExtractedButton.Content = _selectedExtracted.Count == _extractedWords.Count ? "取消全选" : "全选";
        foreach (var item in _extractedWords)
        {
            var word = item.Word;
            var selected = _selectedExtracted.Contains(word);
            var chipPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var marker = new TextBlock
            {
                Text = selected ? "✓ " : "＋ ",
                FontSize = 11.5,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            marker.SetResourceReference(TextBlock.ForegroundProperty, selected ? "AccentDeepBrush" : "MutedBrush");
            var wordText = new TextBlock
            {
                Text = word,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            wordText.SetResourceReference(TextBlock.ForegroundProperty, selected ? "InkStrongBrush" : "MutedBrush");
            chipPanel.Children.Add(marker);
            chipPanel.Children.Add(wordText);
            if (item.Tags.Count > 0)
            {
                var tag = new TextBlock
                {
                    Text = item.Tags[0],
                    FontSize = 10,
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                tag.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
                chipPanel.Children.Add(tag);
            }
            var contextMenu = new ContextMenu();
            var lookupMenu = new MenuItem { Header = $"查词「{word}」" };
            lookupMenu.Click += async (_, _) =>
            {
                _pendingContext = ExtractCurrentTranslationContext(word, word);
                await LoadWordAsync(word, true, true, null, false, true);
            };
            var saveMenu = new MenuItem { Header = "保存原句，稍后考我" };
            // Saving does nothing when no sentence containing the word can be found.
            saveMenu.Click += (_, _) =>
            {
                var context = ExtractCurrentTranslationContext(word, word);
                if (context is null) return;
                _contextSentences.Save(context.Word, context.Sentence, context.Translation,
                    context.Source, context.MatchedForm);
                UpdateContextReviewButtons();
                TranslationExtractedStatus.Text = $"✓ 已保存「{word}」所在原句，可点击右上角「原句复习」离线自测。";
                TranslationExtractedStatus.Visibility = Visibility.Visible;
                StatusText.Text = $"已保存「{word}」的原句。";
            };
            contextMenu.Items.Add(lookupMenu);
            contextMenu.Items.Add(saveMenu);
            var button = new Button
            {
                Content = chipPanel,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 7, 7),
                ToolTip = item.Word + (item.Phonetic.Length > 0 ? $" /{item.Phonetic}/" : "")
                    + "\n" + item.Meaning + "\n（单击选中/取消，右键查词或保存原句）",
                ContextMenu = contextMenu
            };
            button.SetResourceReference(Control.BackgroundProperty, selected ? "SelectedBgBrush" : "ControlBgBrush");
            button.SetResourceReference(Control.BorderBrushProperty, selected ? "AccentBrush" : "BorderBrush");
            button.Click += (_, _) =>
            {
                // `Remove` returns false when the word was not selected, which makes this a
                // toggle: a selected word is removed, an unselected one is added, and the
                // re-render flips the ✓ and ＋ markers.
                if (!_selectedExtracted.Remove(word)) _selectedExtracted.Add(word);
                RenderExtractedChips();
            };
            TranslationExtractedPanel.Children.Add(button);
        }
    }
    void SelectAllExtractedButton_Click(object sender, RoutedEventArgs e)
    {
        // Acts as a toggle: with everything selected it clears the selection, otherwise it selects
        // all extracted words.
        if (_selectedExtracted.Count == _extractedWords.Count)
            _selectedExtracted.Clear();
        else
            foreach (var item in _extractedWords) _selectedExtracted.Add(item.Word);
        RenderExtractedChips();
    }
    async void BatchAddExtractedButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedExtracted.Count == 0) return;
        // Without cloud access or a stored token, the account flow opens instead of adding words.
        if (!_allowCloud || !_tokens.HasToken) { AccountButton_Click(sender, e); return; }
        if (NotepadCombo.SelectedItem is not CloudNotepad pad)
        {
            TranslationExtractedStatus.Text = "请先在左侧选择或新建一个云词本。";
            TranslationExtractedStatus.Visibility = Visibility.Visible;
            return;
        }
        // The selection is copied before any await, so chip clicks during the network calls do not
        // change what gets added.
        var wordsToAdd = _selectedExtracted.ToArray();
        BatchAddExtractedButton.IsEnabled = false;
        TranslationExtractedStatus.Text = $"正在将 {wordsToAdd.Length} 个单词加入「{pad.Title}」…";
        TranslationExtractedStatus.Visibility = Visibility.Visible;
        try
        {
            // The notepad is re-read from the server, and words already present are skipped
            // case-insensitively. For example, with 5 selected and 2 already present, 3 are added
            // and the status reports 2 skipped.
            var current = await ReadNotepadAsync(pad.Id);
            var existing = new HashSet<string>(NotepadContent.Words(current.Content), StringComparer.OrdinalIgnoreCase);
            var fresh = wordsToAdd.Where(w => !existing.Contains(w)).ToArray();
            if (fresh.Length == 0)
            {
                TranslationExtractedStatus.Text = $"所选 {wordsToAdd.Length} 个单词均已在「{pad.Title}」中。";
                return;
            }
            var next = NotepadContent.AddWords(current.Content, fresh);
            ApplyNotepadSnapshot(await _api.UpdateNotepadAsync(current, current.Title, current.Brief, next, _accountCts.Token));
            TranslationExtractedStatus.Text = $"✓ 已将 {fresh.Length} 个新词批量加入「{pad.Title}」"
                + (wordsToAdd.Length > fresh.Length ? $"（跳过 {wordsToAdd.Length - fresh.Length} 个已存在）" : "");
            StatusText.Text = TranslationExtractedStatus.Text;
        }
        catch (Exception exception)
        {
            TranslationExtractedStatus.Text = "批量加入失败：" + UserError(exception);
        }
        finally
        {
            // The button is re-enabled from the live selection, which may have changed during the
            // request.
            BatchAddExtractedButton.IsEnabled = _selectedExtracted.Count > 0;
        }
    }
    async void TranslateButton_Click(object sender, RoutedEventArgs e)
    {
        // Tags any contexts saved from this translation as coming from paragraph translation.
        _lastTranslationSourceLabel = "段落翻译";
        await TranslateParagraphAsync();
    }
    async Task TranslateParagraphAsync()
    {
        var input = TranslationInput.Text;
        var pair = TranslationPair;
        if (string.IsNullOrWhiteSpace(input))
        {
            TranslationHintText.Text = "请先输入需要翻译的段落。";
            return;
        }
        if (!_allowCloud)
        {
            TranslationHintText.Text = "离线模式下无法联网翻译。";
            return;
        }
        // Cancels any earlier request and captures the new version number; that number is how
        // results from a superseded run are recognised and ignored.
        CancelTranslation();
        _translationCts = new CancellationTokenSource();
        var cancellation = _translationCts.Token;
        var version = _translationVersion;
        // The source renders immediately with an empty output, so the old translation is not shown
        // beside the new input.
        _translatedSource = input;
        _translatedText = "";
        RenderTranslationText();
        TranslateButton.IsEnabled = false;
        TranslateButton.Content = "翻译中…";
        TranslationHintText.Text = "正在翻译…";
        RememberCurrentView();
        try
        {
            var result = await _translation.TranslateAsync(input, pair, cancellation);
            // A result is discarded when a newer translation started or the user left the
            // translation view during the await.
            if (version != _translationVersion || _viewTarget != ViewTarget.Translation) return;
            _translatedText = result.Text;
            _translatedProvider = result.Provider;
            RenderTranslationText();
            UiMotion.Reveal(TranslationOutputText, 6);
            TranslationHintText.Text = "点击英文单词查看释义。";
            TranslationScroll.ScrollToTop();
            RememberCurrentView();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // Translation and argument errors show their own message, other failures show a
            // generic retry hint, and errors from a superseded run are not shown at all.
            if (version == _translationVersion)
                TranslationHintText.Text = exception is TranslationException or ArgumentException
                    ? exception.Message : "暂时无法翻译，请稍后重试。";
        }
        finally
        {
            // Only the current run restores the button, because a newer run owns its busy state.
            if (version == _translationVersion)
            {
                TranslateButton.IsEnabled = true;
                TranslateButton.Content = "翻译";
            }
        }
    }
    void StartUpdateChecks()
    {
        // Starts at most once, and only with desktop integration or an update manager that was
        // already supplied.
        if (_updateChecksStarted || (!_desktopIntegration && _updates is null)) return;
        _updateChecksStarted = true;
        _updates ??= new MemoLex.Desktop.UpdateManager(_preferences, () => ExitApplication());
        // Surfaces installable updates in the status bar with the trailing full stop trimmed and a
        // pointer to the settings page.
        _updates.Changed += () => { if (_updates.CanInstall) StatusText.Text = _updates.Status.TrimEnd('。') + " · 设置 → 软件更新"; };
        _updates.NewVersionAvailable += release =>
        {
            _pendingUpdateNotice = release;
            QueuePendingUpdateNotice();
        };
        _updates.Start();
    }

    void QueuePendingUpdateNotice()
    {
        // Posting at Background priority lets pending UI work finish first; nothing is queued once
        // the dispatcher is shutting down.
        if (_pendingUpdateNotice is not null && !Dispatcher.HasShutdownStarted)
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                (Action)ShowPendingUpdateNotice);
    }

    void ShowPendingUpdateNotice()
    {
        // When any blocking condition holds, the release stays pending and is shown by a later
        // queued call.
        if (_pendingUpdateNotice is null || _updates is null || _updateNotice is not null
            || _exitRequested || _editingSettings || _onboardingTour is not null
            || !IsVisible || WindowState == WindowState.Minimized) return;
        var release = _pendingUpdateNotice;
        // Clearing the pending release before presenting it keeps the same notice from opening
        // twice.
        _pendingUpdateNotice = null;
        _updateNotice = MemoLex.Desktop.UpdateNotificationDialog.Build(this, _updates, release);
        // 弹窗显示期间暂停划词/快捷键——否则经“立即更新”跳转到的设置页会被后台划词打断。
        _editingSettings = true;
        ReleaseGlobalShortcut();
        if (_hover is not null) _hover.Enabled = false;
        try { PresentUpdateNotice(_updateNotice); }
        finally
        {
            // After the notice returns, the hotkey, double-copy and hover lookups are re-armed,
            // and any onboarding that was held back starts. A release that arrived while the
            // notice was open is queued again.
            _updateNotice = null;
            _editingSettings = false;
            if (!_exitRequested && IsVisible)
            {
                RefreshGlobalShortcut();
                RefreshDoubleCopy();
                RefreshHoverLookup();
                if (_desktopIntegration && _ready && !_preferences.OnboardingCompleted) StartOnboarding();
                QueuePendingUpdateNotice();
            }
        }
    }
}
