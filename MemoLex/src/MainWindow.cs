/*
 * Connects looked-up words to a dictionary window and to cloud notepad bookmarking, runs the timed
 * "recall first" mask over definitions, and renders saved context sentences as cards. Hover
 * lookups flow through a lazily built HoverLookupController that calls back into
 * HoverBookmarkStatus, SaveHoverWordAsync and AutoAddHoverWordAsync. Those three share
 * _pendingNotepadWords, keyed by notepad id and upper-cased word, and they compare _accountVersion
 * with IsAccountGeneration so results from an earlier account are dropped. The recall flag
 * _recallModeActive decides what StopRecallMode restores and what UpdateSavedContextVisibility
 * shows. For that reason EnterRecallMode always calls StopRecallMode before it hides anything.
 */
using System.Windows;
using System.Windows.Controls;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;

namespace MemoLex;

public partial class MainWindow
{
    /// <summary>
    /// Uses one of two paths. When HaiciDictionaryRequested has a handler, that handler gets the
    /// word. Otherwise a single window held in _haiciWindow is reused. Any exception on either path
    /// becomes a status message instead of propagating.
    /// </summary>
    private void OpenHaici(string word)
    {
        if (!ValidWord(word)) return;

        try
        {
            // A subscribed handler takes over completely, so no local window is created or touched
            // in that case.
            if (HaiciDictionaryRequested is not null)
            {
                HaiciDictionaryRequested(word);
                return;
            }

            if (_haiciWindow is null)
            {
                _haiciWindow = new HaiciDictionaryWindow(this, word);
                // Clearing the field when the window closes makes the next call build a fresh
                // window instead of calling ShowWord on a closed one.
                _haiciWindow.Window.Closed += (_, _) => _haiciWindow = null;
                _haiciWindow.Window.Show();
            }
            else
            {
                _haiciWindow.ShowWord(word);
                // Activate alone does not bring back a minimized window, so the state is restored
                // first.
                if (_haiciWindow.Window.WindowState == WindowState.Minimized)
                {
                    _haiciWindow.Window.WindowState = WindowState.Normal;
                }
                _haiciWindow.Window.Activate();
            }
        }
        catch
        {
            StatusText.Text = "无法打开海词词典，请稍后重试。";
        }
    }

    /// <summary>
    /// Each menu is built for one word, and the click lambda captures that word, so every menu
    /// opens its own word.
    /// </summary>
    private ContextMenu HaiciWordMenu(string word)
    {
        var menu = new ContextMenu();
        var item = new MenuItem { Header = "在海词词典中查看" };
        item.Click += (_, _) => OpenHaici(word);
        menu.Items.Add(item);
        return menu;
    }

    /// <summary>
    /// Does nothing until desktop integration is on and the window is ready. The controller is
    /// created on the first qualifying call. Later calls only copy the current preference into
    /// Enabled, so toggling hover lookup takes effect without rebuilding.
    /// </summary>
    private void RefreshHoverLookup()
    {
        if (!_desktopIntegration || !_ready) return;
        // Because of ??=, these delegates are bound only once. The gating lambda reads the fields
        // each time it runs, so hover is suppressed while settings are being edited, during screen
        // translation, or while the window is disabled.
        _hover ??= new HoverLookupController(
            this,
            _preferences,
            ResolveHoverEntryAsync,
            () => !_editingSettings && !_screenTranslating && IsEnabled,
            async word =>
            {
                // The window is restored before the load so the hovered word's result is visible.
                RestoreWindow();
                await LoadWordAsync(word, true, true, null, false, false, true);
            },
            HoverBookmarkStatus,
            SaveHoverWordAsync,
            word => AutoAddHoverWordAsync(word),
            word => PlaySpeechAsync(word, EnglishAccent.American));
        _hover.Enabled = _preferences.HoverLookupEnabled;
    }

    /// <summary>
    /// Describes where a hovered word would be saved, stamped with the current _accountVersion. It
    /// returns an unavailable target with an empty book id when cloud use is off, no token exists,
    /// no notepad or a FAVORITE notepad is selected, or a refresh is running.
    /// </summary>
    private HoverBookmark HoverBookmarkStatus(string word)
    {
        if (!_allowCloud || !_tokens.HasToken)
        {
            return new HoverBookmark(_accountVersion, "", "登录墨墨账号后可收藏", false, false);
        }
        if (NotepadCombo.SelectedItem is not CloudNotepad target ||
            target.Type == "FAVORITE" ||
            _refreshing)
        {
            return new HoverBookmark(_accountVersion, "", "请先选择一个云词本", false, false);
        }
        // Saved is decided from the local notepad cache only; no request is made here.
        bool saved = _notepadCache.TryGetValue(target.Id, out var cached) &&
                     MaiMemoClient.ContainsWord(cached.Item2, word);
        // The word is upper-cased so the key matches the one SaveHoverWordAsync adds. For example,
        // "Apple" and "APPLE" share one pending entry.
        bool pending = _pendingNotepadWords.Contains((target.Id, word.ToUpperInvariant()));
        return new HoverBookmark(_accountVersion, target.Id, target.Title, saved, pending);
    }

    /// <summary>
    /// Returns null on success, and also when the request is skipped or belongs to an older
    /// account. Otherwise it returns a user-facing message, which AutoAddHoverWordAsync uses to
    /// tell failure from success.
    /// </summary>
    private async Task<string?> SaveHoverWordAsync(string word, HoverBookmark target)
    {
        var key = (target.Book, word.ToUpperInvariant());
        // The token is read before any await, so later changes to the _accountCts field do not
        // affect this call.
        var cancellation = _accountCts.Token;
        // Add returns false when the same notepad and word are already being saved, so a
        // concurrent duplicate is dropped. The key is added before the try block so the finally
        // block can remove it.
        if (!IsAccountGeneration(target.Account) || !target.Available || !_pendingNotepadWords.Add(key)) return null;
        try
        {
            Vocabulary? vocabulary = await _api.ResolveWordAsync(word, cancellation);
            // If the word cannot be resolved, the message is returned here and the finally block
            // still clears the pending key.
            if (vocabulary is null) return "墨墨未收录这个单词";
            AddWordResult result = await _api.AddToNotepadAsync(target.Book, vocabulary.Spelling, cancellation);
            // The account may have switched during the awaits. In that case the result is
            // discarded without touching the UI.
            if (!IsAccountGeneration(target.Account)) return null;

            ApplyNotepadSnapshot(result.Notepad);
            StatusText.Text = $"「{word}」已在「{target.Title}」中";
            return null;
        }
        catch (OperationCanceledException) when (!IsAccountGeneration(target.Account))
        {
            return null;
        }
        catch (Exception error)
        {
            if (!IsAccountGeneration(target.Account)) return null;
            SetAccountError(error);
            return "收藏未完成：" + UserError(error);
        }
        finally
        {
            // Clearing the pending key and refreshing membership only happen while the account
            // that started the save is still current.
            if (IsAccountGeneration(target.Account))
            {
                _pendingNotepadWords.Remove(key);
                // Membership is refreshed only when the saved word is the one on screen and its
                // notepad is still selected. The task is discarded, not awaited.
                if (word.Equals(_word, StringComparison.OrdinalIgnoreCase) &&
                    (NotepadCombo.SelectedItem as CloudNotepad)?.Id == target.Book)
                {
                    _ = UpdateMembershipAsync();
                }
            }
        }
    }

    /// <summary>
    /// Runs only when the auto-add preference is on. It skips words whose target is unavailable,
    /// already pending or already saved.
    /// </summary>
    private async Task AutoAddHoverWordAsync(string word)
    {
        if (!_preferences.HoverAutoAdd) return;
        HoverBookmark target = HoverBookmarkStatus(word);
        if (!target.Available || target.Pending || target.Saved) return;
        // The key joins account, book and word with colons, so the same word is tracked separately
        // per account and per notepad.
        string addKey = target.Account + ":" + target.Book + ":" + word;
        // On success the key stays in _hoverAdding, so that word is not auto-added again for that
        // account and book. Only a failure removes it, which allows a retry.
        if (!_hoverAdding.Add(addKey)) return;
        string? error = await SaveHoverWordAsync(word, target);
        if (error is not null)
        {
            _hoverAdding.Remove(addKey);
            // 仅在发起时的账号仍是当前账号时才显示错误。
            if (target.Account == _accountVersion) StatusText.Text = error;
        }
    }

    /// <summary>
    /// Re-labels every example save button from the context sentence store, using the current
    /// account key.
    /// </summary>
    private void RefreshExampleSaveButtons()
    {
        string accountKey = MnemonicAccountKey;
        foreach (var (button, sourceForm, sentence) in _exampleSaveButtons)
        {
            bool saved = _contextSentences.Contains(sourceForm, sentence, accountKey);
            button.Content = saved ? "✓ 已收藏" : "收藏例句";
        }
    }

    // MARK: 先回想模式

    private void EnterRecallMode(string word)
    {
        // Any earlier timer and mask are cleared first, so two countdowns never run at once.
        StopRecallMode();
        _recallModeActive = true;

        // The count comes from search history and defaults to 1 when the word has no entry. A
        // count of 2 or more selects the "Nth lookup" title.
        int lookupCount = _preferences.SearchHistory
            .FirstOrDefault(hh => hh.Word.Equals(word, StringComparison.OrdinalIgnoreCase))?.LookupCount ?? 1;
        RecallPromptTitle.Text = lookupCount >= 2
            ? $"第 {lookupCount} 次查「{word}」，先回想 2 秒"
            : $"先回想 2 秒「{word}」的意思";
        RecallPromptSubtitle.Text = "先在脑海里想一想它的释义或用法，随时按空格 / 回车查看答案。";
        RecallCountdownText.Text = "回想 2 秒";
        RecallProgressFill.Width = 0;
        RecallMaskCard.Visibility = Visibility.Visible;
        // These sections stay hidden until StopRecallMode makes them visible again.
        DefinitionRevealBody.Visibility = Visibility.Collapsed;
        NotesDivider.Visibility = Visibility.Collapsed;
        NotesSection.Visibility = Visibility.Collapsed;
        SavedContextDivider.Visibility = Visibility.Collapsed;
        SavedContextSection.Visibility = Visibility.Collapsed;
        ExamplesDivider.Visibility = Visibility.Collapsed;
        ExamplesSection.Visibility = Visibility.Collapsed;
        RepeatedWordBanner.Visibility = Visibility.Collapsed;

        // Progress is measured from this start time, not by counting ticks, so an irregular tick
        // rate does not change the 2-second length.
        _recallStartedAt = DateTime.UtcNow;
        _recallTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        // Fraction is elapsed / 2000, clamped to 0..1. For example, at 1300 ms the fraction is
        // 0.65 and 700 ms remain; Ceiling(0.7) gives "1 second". At 400 ms, Ceiling(1.6) gives 2.
        _recallTimer.Tick += (_, _) =>
        {
            // If recall was ended elsewhere, the timer stops itself on its next tick.
            if (!_recallModeActive)
            {
                _recallTimer?.Stop();
                return;
            }
            double elapsed = (DateTime.UtcNow - _recallStartedAt).TotalMilliseconds;
            double fraction = Math.Clamp(elapsed / 2000d, 0, 1);
            // ActualWidth is 0 before layout, so the fill width is left alone until the track has
            // a size.
            if (RecallProgressTrack.ActualWidth > 0)
            {
                RecallProgressFill.Width = RecallProgressTrack.ActualWidth * fraction;
            }
            if (fraction >= 1)
            {
                RecallCountdownText.Text = "可以查看了";
                _recallTimer?.Stop();
            }
            else
            {
                int seconds = Math.Max(1, (int)Math.Ceiling((2000d - elapsed) / 1000d));
                RecallCountdownText.Text = $"回想 {seconds} 秒";
            }
        };
        _recallTimer.Start();
        UiMotion.Reveal(RecallMaskCard);
        // Focus is queued at Input priority so it runs after the current dispatcher work. The
        // check skips focusing if recall was cancelled in the meantime.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_recallModeActive) RecallRevealButton.Focus();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Can be called when recall is not active, in which case it only resets visibility. The null
    /// checks allow calls before the named elements exist.
    /// </summary>
    private void StopRecallMode()
    {
        if (_recallTimer is not null)
        {
            _recallTimer.Stop();
            _recallTimer = null;
        }
        bool wasActive = _recallModeActive;
        _recallModeActive = false;
        if (RecallMaskCard is not null) RecallMaskCard.Visibility = Visibility.Collapsed;
        if (DefinitionRevealBody is not null) DefinitionRevealBody.Visibility = Visibility.Visible;
        if (NotesDivider is not null) NotesDivider.Visibility = Visibility.Visible;
        if (NotesSection is not null) NotesSection.Visibility = Visibility.Visible;
        if (ExamplesDivider is not null) ExamplesDivider.Visibility = Visibility.Visible;
        if (ExamplesSection is not null) ExamplesSection.Visibility = Visibility.Visible;
        // The saved-context section and the repeated-word banner depend on the word's data. They
        // are recalculated only after a real recall session, and only for a valid current word.
        if (wasActive)
        {
            // SavedContextDivider / Section 与 RepeatedWordBanner 一样，由统一方法按词条状态恢复。
            if (ValidWord(_word))
            {
                UpdateSavedContextVisibility(_word);
                UpdateRepeatedWordBanner();
            }
        }
    }

    /// <summary>
    /// Has an effect only while recall is active. It restores the sections first, then animates the
    /// definition into view.
    /// </summary>
    private void RevealFromRecallMode()
    {
        if (!_recallModeActive) return;
        StopRecallMode();
        UiMotion.Reveal(DefinitionRevealBody);
        StatusText.Text = "已揭晓释义。";
    }

    private void RecallRevealButton_Click(object sender, RoutedEventArgs e) => RevealFromRecallMode();

    private void RepeatedRecallButton_Click(object sender, RoutedEventArgs e)
    {
        if (ValidWord(_word)) EnterRecallMode(_word);
    }

    /// <summary>
    /// The recall target of Tab in the search box: the highlighted suggestion, else the typed
    /// text when the dictionary has it, else the first suggestion, else the normalized input.
    /// False for empty or Chinese input.
    /// </summary>
    private bool TryResolveRecallTarget(out string word)
    {
        word = "";
        var raw = SearchBox.Text.Trim();
        // Empty input or input containing Chinese never yields a recall target.
        if (raw.Length == 0 || ChineseReverseSearch.ContainsChinese(raw)) return false;
        if (SuggestionList.SelectedItem is WordSuggestionItem picked)
        {
            word = picked.Word;
            return ValidWord(word);
        }
        // A highlighted suggestion has already won above, even if the typed word is in the
        // dictionary. This normalized form is used for the dictionary check and for the final
        // fallback.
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
        // With no dictionary match and no suggestions, a valid typed word is still returned as the
        // target.
        if (!ValidWord(query)) return false;
        word = query;
        return true;
    }

    /// <summary>The recall button at the end of a suggestion line: that word, looked up in recall mode.</summary>
    private async void SuggestionRecallButton_Click(object sender, RoutedEventArgs e)
    {
        // Handled keeps the click from also selecting the suggestion line.
        e.Handled = true;
        // Only a button whose Tag is a string holding a valid word triggers a lookup.
        if (sender is Button { Tag: string word } && ValidWord(word))
        {
            // The search box is updated before the load so it shows the word being recalled.
            SearchBox.Text = word;
            await LoadWordAsync(word, true, recallMode: true);
        }
    }

    /// <summary>
    /// Keeps the toggle's checked state and tooltip in line with the stored preference. The null
    /// check allows calls before the toggle exists.
    /// </summary>
    private void SyncRecallModeToggle()
    {
        if (RecallModeToggle is null) return;
        RecallModeToggle.IsChecked = _preferences.RecallModeEnabled;
        RecallModeToggle.ToolTip = _preferences.RecallModeEnabled
            ? "先回想模式（已开启）：再次查询已查过的单词时会先遮住释义 2 秒，点击可关闭"
            : "先回想模式（已关闭）：开启后，再次查询已查过的单词时会先遮住释义 2 秒，帮你主动回忆";
    }

    /// <summary>
    /// The new state is saved to preferences before the UI is synced. Turning the mode off during a
    /// recall ends the current mask right away; turning it on does not mask the word already shown.
    /// </summary>
    private void RecallModeToggle_Click(object sender, RoutedEventArgs e)
    {
        bool enabled = RecallModeToggle.IsChecked == true;
        _preferences.RecallModeEnabled = enabled;
        _preferences.Save();
        SyncRecallModeToggle();
        if (!enabled && _recallModeActive) StopRecallMode();
        StatusText.Text = enabled
            ? "已开启「先回想」模式，再次查询已查过的单词将先遮住释义 2 秒。"
            : "已关闭「先回想」模式。";
    }

    // MARK: 选中文本查义 的上下文采集

    private void UpdateContextCaptureBanner(string word)
    {
        // The banner appears only when the pending context is for the same word, ignoring case,
        // and has a non-blank sentence. Otherwise it is hidden.
        if (ContextCaptureBanner is null) return;
        PendingWordContext? context = _pendingContext;
        if (context is not null &&
            context.Word.Equals(word, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(context.Sentence))
        {
            ContextCaptureSourceText.Text = "来自「" + context.Source + "」";
            ContextCaptureSentenceText.Text = context.Sentence;
            // The button is disabled once the sentence is stored for the current account, so it
            // cannot be saved twice from here.
            bool saved = _contextSentences.Contains(context.Word, context.Sentence, MnemonicAccountKey);
            SavePendingContextButton.Content = saved ? "✓ 已收藏" : "＋ 收藏例句";
            SavePendingContextButton.IsEnabled = !saved;
            ContextCaptureBanner.Visibility = Visibility.Visible;
        }
        else
        {
            ContextCaptureBanner.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Checking the store again before saving means a repeated click only updates the button and
    /// adds no duplicate. After a save, the cards, example buttons and review buttons are all
    /// refreshed.
    /// </summary>
    private void SavePendingContextButton_Click(object sender, RoutedEventArgs e)
    {
        PendingWordContext? context = _pendingContext;
        if (context is null) return;
        if (_contextSentences.Contains(context.Word, context.Sentence, MnemonicAccountKey))
        {
            SavePendingContextButton.Content = "✓ 已收藏";
            SavePendingContextButton.IsEnabled = false;
            return;
        }
        _contextSentences.Save(context.Word, context.Sentence, context.Translation, context.Source, context.MatchedForm, MnemonicAccountKey, null);
        SavePendingContextButton.Content = "✓ 已收藏";
        SavePendingContextButton.IsEnabled = false;
        RenderSavedContexts(_word);
        RefreshExampleSaveButtons();
        UpdateContextReviewButtons();
        StatusText.Text = "已收藏「" + context.Word + "」的例句";
    }

    /// <summary>
    /// Nothing is shown while recall is active, and the add button is disabled then. When eligible
    /// with no saved items, the empty-state add button appears instead of the section.
    /// </summary>
    private void UpdateSavedContextVisibility(string word)
    {
        bool eligible = !_recallModeActive && ValidWord(word);
        bool hasItems = eligible && _contextSentences.List(word, MnemonicAccountKey).Count > 0;
        if (SavedContextDivider is not null) SavedContextDivider.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
        if (SavedContextSection is not null) SavedContextSection.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
        if (EmptyAddContextButton is not null) EmptyAddContextButton.Visibility = eligible && !hasItems ? Visibility.Visible : Visibility.Collapsed;
        if (AddContextSentenceButton is not null) AddContextSentenceButton.IsEnabled = eligible;
    }

    /// <summary>
    /// Rebuilds every card from scratch on each call, after clearing the panel.
    /// </summary>
    private void RenderSavedContexts(string word)
    {
        if (SavedContextPanel is null) return;
        SavedContextPanel.Children.Clear();
        if (!ValidWord(word))
        {
            // Passing an empty string makes the word ineligible, so every related control is
            // hidden or disabled.
            UpdateSavedContextVisibility("");
            return;
        }
        string accountKey = MnemonicAccountKey;
        IReadOnlyList<ContextSentenceItem> items = _contextSentences.List(word, accountKey);
        if (items.Count == 0)
        {
            UpdateSavedContextVisibility(word);
            return;
        }

        // For example, 5 items of which 2 are cloud items give "本词 5 条（云端 2）". With no cloud
        // items, only the total is shown.
        int cloudCount = items.Count(item => item.IsCloud);
        SavedContextHintText.Text = cloudCount > 0
            ? $"本词 {items.Count} 条（云端 {cloudCount}）"
            : $"本词 {items.Count} 条";

        // If the resource is not found, the speak button keeps its default style.
        var pillStyle = TryFindResource("PillButton") as Style;
        foreach (ContextSentenceItem item in items)
        {
            // Each card's button handlers use this per-item reference.
            ContextSentenceItem captured = item;

            StackPanel wrapper = new StackPanel();
            DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 7) };

            var actionPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The action buttons dock right. The meta panel, added last, fills the rest of the
            // header.
            DockPanel.SetDock(actionPanel, Dock.Right);
            var speakBtn = new Button
            {
                Content = "朗读",
                FontSize = 11,
                Padding = new Thickness(9, 3, 9, 3),
                Margin = new Thickness(6, 0, 0, 0),
                ToolTip = "朗读例句"
            };
            if (pillStyle is not null) speakBtn.Style = pillStyle;
            speakBtn.Click += async (_, _) => await SpeakExampleAsync(speakBtn, captured.Sentence);

            var editBtn = new Button
            {
                Content = "编辑",
                FontSize = 11,
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(6, 0, 0, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                ToolTip = "编辑例句内容、译文或同步到墨墨云端"
            };
            editBtn.SetResourceReference(Control.ForegroundProperty, "AccentDeepBrush");
            editBtn.Click += (_, _) => OpenContextSentenceEditor(captured);

            var removeBtn = new Button
            {
                Content = "删除",
                FontSize = 11,
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(2, 0, 0, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                ToolTip = captured.IsCloud ? "删除这条云端例句（同步移除云端与本机）" : "删除这条本地例句"
            };
            removeBtn.SetResourceReference(Control.ForegroundProperty, "MutedBrush");
            // The button stays disabled while the delete runs, so double clicks are ignored. The
            // finally block re-enables it even if the delete throws.
            removeBtn.Click += async (_, _) =>
            {
                removeBtn.IsEnabled = false;
                try { await DeleteContextSentenceAsync(captured); }
                finally { removeBtn.IsEnabled = true; }
            };

            actionPanel.Children.Add(speakBtn);
            actionPanel.Children.Add(editBtn);
            actionPanel.Children.Add(removeBtn);
            header.Children.Add(actionPanel);

            var meta = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            // Cloud status takes precedence over an unsynced edit, which takes precedence over
            // plain local.
            string statusText = item.IsCloud ? "云端例句"
                              : item.HasUnsyncedCloudEdit ? "待同步"
                              : "本地例句";
            var cloudBadge = new Border
            {
                CornerRadius = new CornerRadius(9),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(0, 0, 6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = statusText, FontSize = 10.5, FontWeight = FontWeights.SemiBold }
            };
            if (item.IsCloud)
            {
                cloudBadge.SetResourceReference(Border.BackgroundProperty, "SelectedBgBrush");
                cloudBadge.SetResourceReference(Border.BorderBrushProperty, "PillBorderBrush");
                ((TextBlock)cloudBadge.Child).SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
            }
            else if (item.HasUnsyncedCloudEdit)
            {
                cloudBadge.SetResourceReference(Border.BackgroundProperty, "WarnBgBrush");
                cloudBadge.SetResourceReference(Border.BorderBrushProperty, "WarnBorderBrush");
                ((TextBlock)cloudBadge.Child).SetResourceReference(TextBlock.ForegroundProperty, "WarnFgBrush");
            }
            else
            {
                cloudBadge.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
                cloudBadge.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
                ((TextBlock)cloudBadge.Child).SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            }
            meta.Children.Add(cloudBadge);

            var sourceBadge = new Border
            {
                CornerRadius = new CornerRadius(9),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 0, 5, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = item.ReviewCount > 0
                        ? $"{item.Source} · 已自测 {item.ReviewCount} 次"
                        : item.Source,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold
                }
            };
            sourceBadge.SetResourceReference(Border.BackgroundProperty, "PillBgBrush");
            sourceBadge.SetResourceReference(Border.BorderBrushProperty, "PillBorderBrush");
            ((TextBlock)sourceBadge.Child).SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
            meta.Children.Add(sourceBadge);

            if (item.Tags is { Count: > 0 })
            {
                // 只展示前 4 个标签，避免过多标签挤压版面。
                foreach (string tag in item.Tags.Take(4))
                {
                    var tagBadge = new Border
                    {
                        CornerRadius = new CornerRadius(8),
                        BorderThickness = new Thickness(1),
                        Padding = new Thickness(6, 1.5, 6, 1.5),
                        Margin = new Thickness(0, 0, 4, 2),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock { Text = tag, FontSize = 10.5 }
                    };
                    tagBadge.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
                    tagBadge.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
                    ((TextBlock)tagBadge.Child).SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                    meta.Children.Add(tagBadge);
                }
            }

            header.Children.Add(meta);
            wrapper.Children.Add(header);

            // The highlight forms are the normalized word plus the item's matched form. The
            // case-insensitive set stores just one when they are equal.
            var contextForms = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ExampleText.NormalizeLookup(word) };
            if (!string.IsNullOrWhiteSpace(item.MatchedForm)) contextForms.Add(ExampleText.NormalizeLookup(item.MatchedForm));
            wrapper.Children.Add(BuildSentenceText(item.Sentence, contextForms, word, 15, false));

            // The translation line is added only when the item has non-blank text.
            if (!string.IsNullOrWhiteSpace(item.Translation))
            {
                var translationBlock = new TextBlock
                {
                    Text = item.Translation,
                    FontSize = 13,
                    LineHeight = 22,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 7, 0, 0)
                };
                translationBlock.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                wrapper.Children.Add(translationBlock);
            }

            var card = new Border
            {
                Child = wrapper,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(15, 12, 15, 13),
                Margin = new Thickness(0, 0, 0, 9)
            };
            card.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            SavedContextPanel.Children.Add(card);
        }

        // Visibility is updated once after all cards are built, so the section appears with its
        // content.
        UpdateSavedContextVisibility(word);
    }

    private void MySentencesButton_Click(object sender, RoutedEventArgs e) => OpenMySentencesDialog();

    private void MistakeBookButton_Click(object sender, RoutedEventArgs e) => OpenMistakeBookDialog();
}
