/*
 * Handles, inside the floating main window, adding a hovered word to the selected cloud notepad, a
 * two-second recall challenge that masks the definition, saving and reviewing captured context
 * sentences, and back/forward navigation between views. Hover saves capture an account version
 * number and a cancellation token at the start, and drop any result that arrives after either has
 * changed. A set of (notepad id, upper-cased word) pairs blocks duplicate requests that are still
 * in flight. Recall mode hides the definition sections and drives a progress bar from a 50 ms
 * DispatcherTimer, and StopRecallMode brings them back. Navigation snapshots the current view into
 * a ViewState before moving, then restores a translation, Chinese-search or word view from the
 * state it lands on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;

namespace MemoLex;

/// <summary>
/// 浮窗主界面：查词、悬停加入墨墨云词本、回忆模式、原句保存与前进/后退导航。
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Builds the target that the hover bookmark UI works against and stamps it with the current
    /// _accountVersion. It returns an unavailable target with an empty book id when cloud use is
    /// off or no token exists. It does the same when no notepad is selected, when the selection's
    /// Type is "FAVORITE", or while a refresh is running.
    /// </summary>
    private HoverBookmark HoverBookmarkStatus(string word)
    {
        if (!_allowCloud || !_tokens.HasToken)
        {
            return new HoverBookmark(_accountVersion, "", "登录墨墨账号后可收藏", false, false);
        }

        var book = NotepadCombo.SelectedItem as CloudNotepad;
        if (book == null || book.Type == "FAVORITE" || _refreshing)
        {
            return new HoverBookmark(_accountVersion, "", "请先选择一个云词本", false, false);
        }

        // Saved state comes only from the cached notepad contents. If the book has no entry in
        // _notepadCache, the word counts as not saved.
        var saved = _notepadCache.TryGetValue(book.Id, out var cached) &&
            MaiMemoClient.ContainsWord(cached.Item2, word);
        // The key pairs the notepad id with the upper-invariant word, so "Apple" and "APPLE" share
        // one pending entry. SaveHoverWordAsync builds the same key, which lets Pending here match
        // an in-flight save.
        var key = (book.Id, word.ToUpperInvariant());
        return new HoverBookmark(_accountVersion, book.Id, book.Title, saved, _pendingNotepadWords.Contains(key));
    }

    /// <summary>
    /// Returns null on success or when the outcome no longer matters. Returns a message when the
    /// word is not found or the save failed. AutoAddHoverWordAsync reads a non-null result as "not
    /// done, allow a retry".
    /// </summary>
    private async Task<string?> SaveHoverWordAsync(string word, HoverBookmark target)
    {
        var key = (target.Book, word.ToUpperInvariant());
        // The token is read once. Cancelling that captured source stops this call, and
        // StillCurrent keeps checking it after every await.
        var cancellation = _accountCts.Token;

        // A result counts only while the account version still equals the one captured in
        // HoverBookmarkStatus and the captured token is not cancelled.
        bool StillCurrent() => target.Account == _accountVersion && !cancellation.IsCancellationRequested;

        // Add returns false when a save for the same notepad and word is already running. This
        // call then returns without touching the pending set, so the running save still owns the
        // key.
        if (!StillCurrent() || !target.Available || !_pendingNotepadWords.Add(key))
        {
            return null;
        }

        try
        {
            // The word is first resolved to the service's own entry. That entry's Spelling, not
            // the hovered text, is what gets added to the notepad.
            var resolved = await _api.ResolveWordAsync(word, cancellation);
            if (resolved == null)
            {
                return "墨墨未收录这个单词";
            }

            var result = await _api.AddToNotepadAsync(target.Book, resolved.Spelling, cancellation);
            // The snapshot and status text are applied only if the account is still current.
            // Otherwise the server-side add stands, but the window ignores its result.
            if (StillCurrent())
            {
                ApplyNotepadSnapshot(result.Notepad);
                StatusText.Text = $"「{word}」已在「{target.Title}」中";
            }
            return null;
        }
        catch (OperationCanceledException) when (!StillCurrent()) { return null; }
        catch (Exception error)
        {
            // Any failure lands here, including a cancellation while the account is still current.
            // A failure under a stale account returns null and shows nothing.
            if (!StillCurrent()) { return null; }
            SetAccountError(error);
            return "收藏未完成：" + UserError(error);
        }
        finally
        {
            // Removing the pending key and refreshing membership both happen only while the
            // account is still current.
            if (StillCurrent())
            {
                _pendingNotepadWords.Remove(key);
                // Membership is refreshed, fire-and-forget, only if the saved word is the one on
                // display and the same notepad is still selected.
                if (word.Equals(_word, StringComparison.OrdinalIgnoreCase))
                {
                    var current = NotepadCombo.SelectedItem as CloudNotepad;
                    if (current?.Id == target.Book) { _ = UpdateMembershipAsync(); }
                }
            }
        }
    }

    /// <summary>
    /// 悬停选词自动加入：开启「悬停自动加入」、当前词本可用且该词尚未收藏时加入云词本。
    /// 同一账号、词本和单词只尝试一次；未完成时记下提示并允许再次尝试。
    /// </summary>
    private async Task AutoAddHoverWordAsync(string word)
    {
        // Auto-add does nothing unless the hover auto-add preference is on.
        if (!_preferences.HoverAutoAdd)
        {
            return;
        }

        var target = HoverBookmarkStatus(word);
        // Skips targets that are unavailable, already being saved, or already cached as saved.
        if (!target.Available || target.Pending || target.Saved)
        {
            return;
        }

        // This key includes the account version, so a word can be tried again after an account
        // switch. Unlike the pending key, it keeps the word's original casing.
        var key = $"{target.Account}:{target.Book}:{word}";
        // _hoverAdding records attempts. After a successful save the key stays, so a word is
        // auto-added at most once for each account, notepad and spelling.
        if (!_hoverAdding.Add(key))
        {
            return;
        }

        if (await SaveHoverWordAsync(word, target) is { } message)
        {
            // Only a returned message removes the key, which lets a later hover try again. The
            // message is shown only if the account did not change during the await.
            _hoverAdding.Remove(key);
            if (target.Account == _accountVersion)
            {
                StatusText.Text = message;
            }
        }
    }

    // ——— 回忆模式 ———
    //
    // 多次查询同一单词时先给一个小挑战：遮罩掩住释义本体，倒计时结束后可手动揭晓。

    /// <summary>
    /// 为 <paramref name="word"/> 进入「先回忆 2 秒」模式：显示遮罩、隐藏释义本体并启动倒计时。
    /// 倒计时结束后提示可以揭晓；焦点交给「记得」按钮。
    /// </summary>
    private void EnterRecallMode(string word)
    {
        // Any earlier challenge is stopped first, so its timer is discarded and its sections are
        // restored before being hidden again below.
        StopRecallMode();
        _recallModeActive = true;

        // The count comes from the first history entry matching case-insensitively, and a missing
        // entry gives 1. A count of 1 selects the first-time wording; 2 or more puts the count
        // into the title.
        var prior = _preferences.SearchHistory
            .FirstOrDefault(h => h.Word.Equals(word, StringComparison.OrdinalIgnoreCase))?.LookupCount ?? 1;
        RecallPromptTitle.Text = prior >= 2 ? $"这是你第 {prior} 次查「{word}」，先回想 2 秒？" : $"先别急着看释义，回想 2 秒「{word}」的意思？";
        RecallPromptSubtitle.Text = "在脑海里快速回忆它的含义或常见用法，随时可以按空格 / 回车或点击下方按钮揭晓。";
        RecallCountdownText.Text = "回想中 · 2s";
        RecallProgressFill.Width = 0;

        // The saved-context and repeated-word sections are hidden here. StopRecallMode does not
        // simply reshow them; it recomputes them through UpdateSavedContextVisibility and
        // UpdateRepeatedWordBanner.
        RecallMaskCard.Visibility = Visibility.Visible;
        DefinitionRevealBody.Visibility = Visibility.Collapsed;
        NotesDivider.Visibility = Visibility.Collapsed;
        NotesSection.Visibility = Visibility.Collapsed;
        SavedContextDivider.Visibility = Visibility.Collapsed;
        SavedContextSection.Visibility = Visibility.Collapsed;
        ExamplesDivider.Visibility = Visibility.Collapsed;
        ExamplesSection.Visibility = Visibility.Collapsed;
        RepeatedWordBanner.Visibility = Visibility.Collapsed;

        // Progress is measured in wall-clock UTC time since the start, so late or skipped ticks do
        // not slow the bar down.
        _recallStartedAt = DateTime.UtcNow;
        _recallTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _recallTimer.Tick += (_, _) =>
        {
            // Guards against a tick that arrives after the challenge has already ended.
            if (!_recallModeActive)
            {
                _recallTimer?.Stop();
                return;
            }
            // For example, 1000 ms elapsed gives a fraction of 0.5, so the fill spans half the
            // track width.
            var elapsed = (DateTime.UtcNow - _recallStartedAt).TotalMilliseconds;
            var fraction = Math.Clamp(elapsed / 2000.0, 0, 1);
            // ActualWidth is 0 until the track has been laid out, so the fill is left alone until
            // a later tick.
            if (RecallProgressTrack.ActualWidth > 0)
            {
                RecallProgressFill.Width = RecallProgressTrack.ActualWidth * fraction;
            }
            if (fraction >= 1)
            {
                RecallCountdownText.Text = "回想完成 · 可揭晓";
                _recallTimer?.Stop();
            }
            else
            {
                // Rounds up and never shows less than 1. At 1200 ms elapsed, 0.8 rounds up to
                // "1s"; at 300 ms elapsed, 1.7 gives "2s".
                var remainingSeconds = Math.Max(1, (int)Math.Ceiling((2000.0 - elapsed) / 1000.0));
                RecallCountdownText.Text = $"回想中 · {remainingSeconds}s";
            }
        };
        _recallTimer.Start();

        UiMotion.Reveal(RecallMaskCard);

        // 让用户下一刻就可以直接按「记得」。
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            // Checked again because the challenge may have been stopped before this queued
            // Input-priority callback runs.
            if (_recallModeActive) { RecallRememberedButton.Focus(); }
        }));
    }

    /// <summary>停止计时器、收起遮罩；若本来已在挑战状态且还查着词就把释义本体揭开。</summary>
    private void StopRecallMode()
    {
        // Also works when no challenge is running; it then just reshows the definition, notes and
        // examples sections.
        if (_recallTimer != null)
        {
            _recallTimer.Stop();
            _recallTimer = null;
        }

        var wasActive = _recallModeActive;
        _recallModeActive = false;

        // Each element is null-checked, so the method does not throw while any named element is
        // still unset.
        if (RecallMaskCard != null) { RecallMaskCard.Visibility = Visibility.Collapsed; }
        if (DefinitionRevealBody != null) { DefinitionRevealBody.Visibility = Visibility.Visible; }
        if (NotesDivider != null) { NotesDivider.Visibility = Visibility.Visible; }
        if (NotesSection != null) { NotesSection.Visibility = Visibility.Visible; }
        if (ExamplesDivider != null) { ExamplesDivider.Visibility = Visibility.Visible; }
        if (ExamplesSection != null) { ExamplesSection.Visibility = Visibility.Visible; }

        // Saved-context and banner visibility are recomputed only when a challenge was actually
        // running and a valid word is displayed.
        if (wasActive && ValidWord(_word))
        {
            UpdateSavedContextVisibility(_word);
            UpdateRepeatedWordBanner();
        }
    }

    /// <summary>用户在遮罩上点击「记得」或「没记得」时调用。</summary>
    private void RevealFromRecallMode(bool? remembered)
    {
        // Ignores a second reveal once the challenge is over, so the status text is not
        // overwritten.
        if (!_recallModeActive)
        {
            return;
        }
        StopRecallMode();
        UiMotion.Reveal(DefinitionRevealBody);
        // true, false and null select three different status messages; null is the neutral
        // "revealed" case.
        StatusText.Text = remembered == true
            ? "太棒了！核对一下释义是否和你想的一致。"
            : remembered == false
                ? "没关系，结合下方助记和例句再记一次，或加入云词本巩固。"
                : "已揭晓释义。";
    }

    private void RecallRememberedButton_Click(object sender, RoutedEventArgs e) => RevealFromRecallMode(true);

    private void RecallForgotButton_Click(object sender, RoutedEventArgs e) => RevealFromRecallMode(false);

    /// <summary>「再回忆 2 秒」按钮：手动为当前单词触发一次回忆挑战。</summary>
    private void RepeatedRecallButton_Click(object sender, RoutedEventArgs e)
    {
        if (ValidWord(_word))
        {
            EnterRecallMode(_word);
        }
    }

    /// <summary>
    /// 解析回忆挑战的目标词：先取下拉建议里当前选中的一项，
    /// 否则依次采用完整可查词 → 候选第一 → 规范化后的输入。
    /// 输入为空或含中文时返回 false。
    /// </summary>
    private bool TryResolveRecallTarget(out string word)
    {
        // The out value is set to an empty string first, so it has a value on every false return.
        word = "";
        var raw = SearchBox.Text.Trim();
        // Blank input or input containing Chinese yields no recall target.
        if (raw.Length == 0 || ChineseReverseSearch.ContainsChinese(raw))
        {
            return false;
        }

        // A highlighted suggestion wins even when the typed text is itself a dictionary word.
        if (SuggestionList.SelectedItem is WordSuggestionItem picked)
        {
            word = picked.Word;
            return ValidWord(word);
        }

        // Order of fallbacks: the normalized input if the local dictionary has it, then the first
        // suggestion, then the normalized input if it is merely a valid word.
        var query = ExampleText.NormalizeLookup(raw).Trim();
        if (ValidWord(query) && _dictionary.Lookup(query) != null)
        {
            word = query;
            return true;
        }
        if (SuggestionList.Items.Count > 0 && SuggestionList.Items[0] is WordSuggestionItem first)
        {
            word = first.Word;
            return ValidWord(word);
        }
        if (ValidWord(query))
        {
            word = query;
            return true;
        }

        return false;
    }

    private async void SuggestionList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Tab 在建议框里被接管为「直接查当前高亮建议」快捷键。
        if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None &&
            SuggestionList.SelectedItem is WordSuggestionItem picked)
        {
            // Marking the key handled stops Tab from moving focus out of the list.
            e.Handled = true;
            SearchBox.Text = picked.Word;
            await LoadWordAsync(picked.Word, recordHistory: true, smoothReveal: true, navigation: null, fromPicker: true);
        }
    }

    /// <summary>点建议行尾的按钮：把该建议填入搜索框并直接查词。</summary>
    private async void SuggestionRecallButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // 阻止事件继续冒泡到建议行
        if (sender is Button { Tag: string word } && ValidWord(word))
        {
            SearchBox.Text = word;
            await LoadWordAsync(word, recordHistory: true, smoothReveal: true, navigation: null, fromPicker: true);
        }
    }

    /// <summary>若待保存的原句属于这个词，显示「刚读过的原句」条幅。</summary>
    private void UpdateContextCaptureBanner(string word)
    {
        if (ContextCaptureBanner == null)
        {
            return;
        }

        // The banner shows only when the pending sentence is non-blank and belongs to this word,
        // compared case-insensitively.
        if (_pendingContext is { } pending
            && pending.Word.Equals(word, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(pending.Sentence))
        {
            ContextCaptureSourceText.Text = $"来自刚读过的「{pending.Source}」原句：";
            ContextCaptureSentenceText.Text = pending.Sentence;
            // The button label shows whether this exact word-and-sentence pair is already stored.
            var saved = _contextSentences.Contains(pending.Word, pending.Sentence);
            SavePendingContextButton.Content = saved ? "✓ 已保存 · 原句自测" : "＋ 保存这句，稍后考我";
            ContextCaptureBanner.Visibility = Visibility.Visible;
        }
        else
        {
            ContextCaptureBanner.Visibility = Visibility.Collapsed;
        }
    }

    private void SavePendingContextButton_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingContext is not { } pending)
        {
            return;
        }

        // An already-saved sentence turns the button into a shortcut to review that word, instead
        // of saving a duplicate.
        if (_contextSentences.Contains(pending.Word, pending.Sentence))
        {
            OpenContextSentenceReview(pending.Word);
            return;
        }

        _contextSentences.Save(pending.Word, pending.Sentence, pending.Translation, pending.Source, pending.MatchedForm);
        SavePendingContextButton.Content = "✓ 已保存 · 原句自测";
        // Re-renders for _word, the displayed word, which may differ from pending.Word.
        RenderSavedContexts(_word);
        UpdateContextReviewButtons();
        StatusText.Text = $"已保存「{pending.Word}」的原句，离线也能随时自测。";
    }

    private void UpdateSavedContextVisibility(string word)
    {
        // The section stays hidden during recall mode even when saved contexts exist.
        var hasContexts = !_recallModeActive && ValidWord(word) && _contextSentences.List(word).Count > 0;
        if (SavedContextDivider != null) { SavedContextDivider.Visibility = hasContexts ? Visibility.Visible : Visibility.Collapsed; }
        if (SavedContextSection != null) { SavedContextSection.Visibility = hasContexts ? Visibility.Visible : Visibility.Collapsed; }
    }

    private void RenderSavedContexts(string word)
    {
        if (SavedContextPanel == null)
        {
            return;
        }

        // The panel is cleared before any early return, so stale cards never remain.
        SavedContextPanel.Children.Clear();
        if (!ValidWord(word))
        {
            // Passing an empty word hides both the divider and the section.
            UpdateSavedContextVisibility("");
            return;
        }

        var items = _contextSentences.List(word);
        if (items.Count == 0)
        {
            UpdateSavedContextVisibility(word);
            return;
        }

        SavedContextHintText.Text = $"当前单词已保存 {items.Count} 条原句 · 全部共 {_contextSentences.Count} 条，离线也能原句自测";

        var pill = TryFindResource("PillButton") as Style;
        foreach (var item in items)
        {
            // The button handlers below close over this item, so each acts on its own sentence.
            var captured = item;

            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 7) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(actions, Dock.Right);

            var speakBtn = new Button { Content = "朗读", FontSize = 11, Padding = new Thickness(9, 3, 9, 3), Margin = new Thickness(6, 0, 0, 0), ToolTip = "朗读这条原句" };
            if (pill != null) { speakBtn.Style = pill; }
            speakBtn.Click += async (_, _) => await SpeakExampleAsync(speakBtn, captured.Sentence);

            var removeBtn = new Button { Content = "删除", FontSize = 11, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(6, 0, 0, 0), Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), ToolTip = "删除这条原句" };
            removeBtn.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "MutedBrush");
            // Deleting re-renders the whole panel from the store and refreshes the capture banner
            // and the review counts.
            removeBtn.Click += (_, _) =>
            {
                _contextSentences.Remove(captured.Id);
                RenderSavedContexts(_word);
                UpdateContextCaptureBanner(_word);
                UpdateContextReviewButtons();
                StatusText.Text = "已删除该条原句。";
            };

            actions.Children.Add(speakBtn);
            actions.Children.Add(removeBtn);
            row.Children.Add(actions);
            var reviewBadge = new Border
            {
                CornerRadius = new CornerRadius(9),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 2, 8, 2),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = captured.ReviewCount > 0 ? $"{captured.Source} · 已自测 {captured.ReviewCount} 次" : captured.Source,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold
                }
            };
            reviewBadge.SetResourceReference(Border.BackgroundProperty, "PillBgBrush");
            reviewBadge.SetResourceReference(Border.BorderBrushProperty, "PillBorderBrush");
            ((System.Windows.Controls.TextBlock)reviewBadge.Child).SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
            row.Children.Add(reviewBadge);

            var stack = new StackPanel();
            stack.Children.Add(row);
            // The words to highlight are the normalized headword plus the recorded matched form,
            // if any, compared case-insensitively.
            var matchedForms = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ExampleText.NormalizeLookup(word) };
            if (!string.IsNullOrWhiteSpace(captured.MatchedForm))
            {
                matchedForms.Add(ExampleText.NormalizeLookup(captured.MatchedForm));
            }
            stack.Children.Add(BuildSentenceText(captured.Sentence, matchedForms, word, 15, false));
            if (!string.IsNullOrWhiteSpace(captured.Translation))
            {
                var zh = new TextBlock { Text = captured.Translation, FontSize = 13, LineHeight = 22, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 7, 0, 0) };
                zh.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                stack.Children.Add(zh);
            }

            var card = new Border { Child = stack, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11), Padding = new Thickness(15, 12, 15, 13), Margin = new Thickness(0, 0, 0, 9) };
            card.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            SavedContextPanel.Children.Add(card);
        }

        UpdateSavedContextVisibility(word);
    }

    /// <summary>让「原句复习」按钮带上库内总条数。</summary>
    private void UpdateContextReviewButtons()
    {
        var total = _contextSentences.Count;
        if (TranslationContextReviewButton != null)
        {
            TranslationContextReviewButton.Content = total > 0 ? $"原句复习 ({total})" : "原句复习";
        }

        if (WordContextReviewButton != null)
        {
            WordContextReviewButton.Content = total > 0 ? $"原句自测 ({total})" : "原句自测";
        }
    }

    /// <summary>翻译画面旁的「原句复习」：自测全部已保存的原句。</summary>
    private void ContextReviewButton_Click(object sender, RoutedEventArgs e) => OpenContextSentenceReview();

    /// <summary>单词画面的「原句自测」：优先考当前单词的原句。</summary>
    private void WordContextReviewButton_Click(object sender, RoutedEventArgs e) => OpenContextSentenceReview(_word);

    /// <summary>打开已保存原句的离线自测；指定单词时把它的原句排在最前。</summary>
    private void OpenContextSentenceReview(string? focusWord = null)
    {
        // With nothing saved, the user gets a hint and no dialog opens.
        var all = _contextSentences.List();
        if (all.Count == 0)
        {
            StatusText.Text = "还没有保存的原句。在段落翻译、截图翻译或真题例句中点击「保存原句」即可积累。";
            return;
        }

        var ordered = all.ToList();
        if (!string.IsNullOrWhiteSpace(focusWord))
        {
            // OrderByDescending on a bool puts the focused word's sentences first. The LINQ sort
            // is stable, so the rest keep their stored order.
            ordered = all.OrderByDescending(item => item.Word.Equals(focusWord, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        // Flashcard materials are the distinct words in that same order, compared
        // case-insensitively, with blank words dropped.
        var materials = ordered.Select(item => item.Word.Trim()).Where(w => w.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        StubbornFlashcards.Build(this, materials, _dictionary, _onlineDictionary, word => _mnemonics.Get(word, MnemonicAccountKey).FirstOrDefault()?.Text, null, null, null, showAnswerScopeControls: false, title: "我的原句 · 离线自测", speech: (w, accent) => PlaySpeechAsync(w, accent, speakExample: false), explanationCycle: w => _mnemonics.Get(w, MnemonicAccountKey), mnemonics: _mnemonics, preferences: _preferences, spellingMistakes: _spellingMistakes, contextSentences: _contextSentences, contextDeck: ordered).ShowDialog();
        // ShowDialog blocks until the review closes. The counts and panel are refreshed afterwards
        // because the review may have changed them.
        UpdateContextReviewButtons();
        if (ValidWord(_word))
        {
            RenderSavedContexts(_word);
        }
    }

    /// <summary>
    /// Bundles everything needed to rebuild the view: the word, the target, the example paging
    /// state and hint text, the scroll offset, the four toggles, and the translation and
    /// Chinese-search state.
    /// </summary>
    private ViewState CaptureView()
    {
        return new ViewState(
            _word,
            _viewTarget,
            new ExampleSnapshot(
                _displayedPaperType,
                _shownExamples.ToArray(),
                _exampleOffset,
                _exampleTotal,
                _examplesHaveMore,
                _examplesLoaded,
                _examplesError,
                ExamplesHintText.Text),
            ResultScroll.VerticalOffset,
            SynonymsToggle.IsChecked == true,
            SimilarToggle.IsChecked == true,
            DerivativesToggle.IsChecked == true,
            PhrasesToggle.IsChecked == true,
            CaptureTranslation(),
            CaptureChinese());
    }

    private void RememberCurrentView()
    {
        // Skips snapshots before the window is ready, while a navigation is being restored, and
        // for word views without a valid word. Translation and Chinese-search views are recorded
        // whatever _word holds.
        if (!_ready || _navigating ||
            (_viewTarget != ViewTarget.Translation && _viewTarget != ViewTarget.ChineseSearch && !ValidWord(_word)))
        {
            return;
        }

        _navigation.UpdateCurrent(CaptureView());
    }

    private void ResultScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // ScrollChanged bubbles up from nested scrollers, so only real vertical movement of
        // ResultScroll itself, in word or example views, updates the stored position.
        if (e.VerticalChange != 0 && e.Source == ResultScroll &&
            _viewTarget is ViewTarget.Word or ViewTarget.Examples)
        {
            RememberCurrentView();
        }
    }

    private void UpdateHeader()
    {
        // The title shows the view's subject: "段落翻译" for translation, the Chinese query for
        // reverse search, and the current word otherwise.
        Title = $"{_viewTarget switch
        {
            ViewTarget.Translation => "段落翻译",
            ViewTarget.ChineseSearch => $"「{_chineseQuery}」的英文表达",
            _ => _word,
        }} · 墨墨搜词";
    }

    private void QueueViewRestore(int version, Action restore)
    {
        // Loaded priority runs the restore after pending layout. A changed _wordVersion means
        // another word replaced this view, so the restore is dropped.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (version == _wordVersion)
            {
                restore();
            }
        }));
    }

    private void QueueExamplesScroll(int wordVersion, int exampleVersion)
    {
        QueueViewRestore(wordVersion, () =>
        {
            // A separate example version drops the scroll if the examples were reloaded after it
            // was queued.
            if (exampleVersion != _exampleVersion)
            {
                return;
            }

            // Forces layout so the section's position reflects freshly added content.
            ResultScroll.UpdateLayout();
            // Scrolls so the examples section sits 8 px below the top, clamped at 0. A section at
            // Y = 5 scrolls to 0.
            var position = ExamplesSection.TranslatePoint(new Point(0, 0), ResultScroll.Content as UIElement);
            ResultScroll.ScrollToVerticalOffset(Math.Max(0, position.Y - 8));
        });
    }

    /// <summary>后退/前进按钮提示里显示的位置名称。</summary>
    private static string LocationLabel(ViewState state) => state.Target switch
    {
        ViewTarget.Translation => "段落翻译",
        ViewTarget.ChineseSearch => $"中文 · {state.Chinese?.Query}",
        ViewTarget.Examples => $"{state.Word} · 例句",
        _ => state.Word,
    };

    private void UpdateNavigationButtons()
    {
        BackButton.IsEnabled = _navigation.CanGoBack;
        ForwardButton.IsEnabled = _navigation.CanGoForward;
        var back = _navigation.BackDestination;
        BackButton.ToolTip = back is not null
            ? $"后退到 {LocationLabel(back)}（{ShortcutLabel("back")}）"
            : $"后退（{ShortcutLabel("back")}）";
        var forward = _navigation.ForwardDestination;
        ForwardButton.ToolTip = forward is not null
            ? $"前进到 {LocationLabel(forward)}（{ShortcutLabel("forward")}）"
            : $"前进（{ShortcutLabel("forward")}）";
    }

    private async Task MoveNavigationAsync(int direction)
    {
        // The current view is saved first, so its scroll position and toggles come back when the
        // user returns to it.
        RememberCurrentView();
        // A negative direction goes back; any other value goes forward. A null state means there
        // is nowhere to go.
        var state = direction < 0 ? _navigation.GoBack() : _navigation.GoForward();
        if (state is null)
        {
            return;
        }

        if (state.Target == ViewTarget.Translation)
        {
            RestoreTranslationView(state);
            return;
        }

        if (state.Target == ViewTarget.ChineseSearch && state.Chinese is { } chinese)
        {
            await SearchChineseAsync(chinese.Query, rememberView: false, speak: false, restoredSearch: chinese);
            return;
        }

        // Word and Examples states both go through LoadWordAsync with the state to restore.
        // recordHistory is false, so moving back or forward adds no history entry.
        await LoadWordAsync(state.Word, recordHistory: false, navigation: state, fromPicker: false);
    }

    private async void BackButton_Click(object sender, RoutedEventArgs e) => await MoveNavigationAsync(-1);

    private async void ForwardButton_Click(object sender, RoutedEventArgs e) => await MoveNavigationAsync(1);

    private async void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only the mouse side buttons are handled here. XButton1 goes back and XButton2 goes
        // forward; the event is marked handled before moving.
        if (e.ChangedButton is not (MouseButton.XButton1 or MouseButton.XButton2))
        {
            return;
        }

        e.Handled = true;
        await MoveNavigationAsync(e.ChangedButton == MouseButton.XButton1 ? -1 : 1);
    }
}
