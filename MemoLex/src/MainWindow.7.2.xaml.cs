/*
 * Routes the main window's search, history, cloud notepad, settings, theme and keyboard
 * interactions. Every search entry point (text box keys, suggestion and history lists, the history
 * dialog, spelling buttons) hands a word to SearchAsync or LoadWordAsync. Cloud notepad work goes
 * through _api and is gated by the _refreshing and _adding flags. It also captures _accountVersion
 * and the account cancellation token before awaiting, so results that arrive after an account
 * switch are dropped. _changingLists marks list updates made by code so the selection handlers
 * ignore them, and a window message hook turns global shortcut presses and app-defined messages
 * into dispatcher work.
 */
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Timers;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ContextMenu = System.Windows.Controls.ContextMenu;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;

namespace MemoLex;

public partial class MainWindow
{
    /// <summary>
    /// The list is bound to at most the first 20 entries, while the empty hint and button label use
    /// the full count; for example, 35 entries show 20 rows and a label with 35. _changingLists is
    /// raised around the rebind so HistoryList_SelectionChanged does not start a search when
    /// ItemsSource changes.
    /// </summary>
    private void UpdateHistory()
    {
        _changingLists = true;
        HistoryList.ItemsSource = _preferences.SearchHistory.Take(20).ToList();
        HistoryEmptyText.Visibility = _preferences.SearchHistory.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        HistoryButton.Content = _preferences.SearchHistory.Count == 0 ? "全部记录" : $"全部 {_preferences.SearchHistory.Count} 条";
        _changingLists = false;
    }

    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Edits before _ready is set are ignored, so text placed in the box during startup does
        // not trigger suggestion lookups.
        if (!_ready) return;
        await UpdateSuggestionsAsync(SearchBox.Text);
    }

    private async void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown sees Tab before the text box does; marking it handled keeps focus from
        // moving. A Tab with modifiers, or with no recall target, passes through unchanged.
        if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None &&
            TryResolveRecallTarget(out var recalledWord))
        {
            e.Handled = true;
            SearchBox.Text = recalledWord;
            await LoadWordAsync(recalledWord, true, showRecallCard: true);
        }
    }

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            await SearchAsync(SearchBox.Text, true);
        }
        else if (e.Key == Key.Down && SuggestionList.Items.Count > 0)
        {
            SuggestionList.Focus();
            e.Handled = true;
            SuggestionList.SelectedIndex = 0;
        }
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e) => await SearchAsync(SearchBox.Text, true);

    private async void SuggestionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_changingLists) return;
        // Suggestion items come in three shapes, each mapped to its word; a cleared selection
        // (null) or any other type yields null and stops here.
        var word = SuggestionList.SelectedItem switch
        {
            WordSuggestionItem item => item.Word,
            string text => text,
            ChineseSearchResult result => result.Word,
            _ => null
        };
        if (word is null) return;
        SearchBox.Text = word;
        await SearchAsync(word, true);
    }

    private async void HistoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection fails the pattern match, as does an update made by UpdateHistory, so
        // neither starts a search.
        if (_changingLists || HistoryList.SelectedItem is not SearchHistoryEntry entry) return;
        var word = entry.Word;
        SearchBox.Text = word;
        await SearchAsync(word, true);
    }

    private async void HistoryButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new HistoryWindow(this, _preferences);
        var selected = dialog.ShowDialog() == true ? dialog.SelectedWord : null;
        // Runs whether or not the dialog was confirmed, because the dialog was given _preferences
        // and the list must reflect them after it closes.
        UpdateHistory();
        if (selected is null) return;
        SearchBox.Text = selected;
        await SearchAsync(selected, true);
    }

    /// <summary>
    /// Offline mode disables the notepad controls, and a missing token shows a sign-in hint;
    /// otherwise the notepad list is fetched. The notepad selected is selectId, else the saved
    /// NotepadId, else the first. If the saved id is gone from a list of 3, the first notepad is
    /// selected and saved as the new NotepadId; an empty list saves null.
    /// </summary>
    private async Task RefreshNotepadsAsync(string? selectId = null)
    {
        if (!_allowCloud)
        {
            CloudDetailText.Text = "离线模式";
            EditNotepadButton.IsEnabled = RefreshNotepadsButton.IsEnabled = CreateNotepadButton.IsEnabled = NotepadCombo.IsEnabled = false;
            return;
        }
        // A refresh already running makes later calls return at once, so a second click does not
        // start a parallel fetch.
        if (_refreshing) return;
        if (!_tokens.HasToken)
        {
            SetAccountStatus(InactiveAccountStatus);
            CloudDetailText.Text = "点击标题栏的账号按钮登录墨墨";
            return;
        }
        _refreshing = true;
        // The account version and token are captured before any await, so later checks can tell
        // whether the user switched accounts while the request was in flight.
        var account = _accountVersion;
        var accountToken = _accountCts.Token;
        UpdateTodayStudyButton();
        _notepadCache.Clear();
        RefreshNotepadsButton.IsEnabled = false;
        SettingsButton.IsEnabled = false;
        try
        {
            var notepads = (await _api.ListNotepadsAsync(accountToken))
                .Where(pad => !_deletedNotepads.Contains(pad.Id)).ToArray();
            // Returns without touching the UI when the account changed during the await, so
            // another account's notepads are never shown.
            if (account != _accountVersion || accountToken.IsCancellationRequested) return;
            _changingLists = true;
            NotepadCombo.ItemsSource = notepads;
            NotepadCombo.SelectedItem = notepads.FirstOrDefault(x => x.Id == (selectId ?? _preferences.NotepadId)) ?? notepads.FirstOrDefault();
            _changingLists = false;
            _preferences.NotepadId = (NotepadCombo.SelectedItem as CloudNotepad)?.Id;
            _preferences.Save();
            CloudDetailText.Text = notepads.Length == 0 ? "还没有云词本，点击新建" : $"{notepads.Length} 个云词本";
            SetAccountStatus("已连接");
        }
        catch (OperationCanceledException) when (account != _accountVersion || accountToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            if (account == _accountVersion)
            {
                SetAccountError(ex);
                CloudDetailText.Text = UserError(ex);
            }
        }
        finally
        {
            // Cleanup and the membership refresh run only when the account is unchanged.
            // _changingLists is cleared again here because an exception between setting and
            // clearing it in the try block would leave selection handling suppressed.
            if (account == _accountVersion)
            {
                _changingLists = false;
                _refreshing = false;
                // Buttons stay disabled while an add or create is running;
                // CreateNotepadForCurrentWordAsync re-enables them through
                // SetCloudWriteBusy(false) after _adding is cleared.
                RefreshNotepadsButton.IsEnabled = !_adding;
                SettingsButton.IsEnabled = !_adding;
                await UpdateMembershipAsync();
                UpdateTodayStudyButton();
            }
        }
    }

    private async void RefreshNotepadsButton_Click(object sender, RoutedEventArgs e) => await RefreshNotepadsAsync();
    private async void NotepadCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections made by RefreshNotepadsAsync are skipped here because that method saves
        // NotepadId itself; user choices are saved at once and membership recomputed.
        if (_changingLists) return;
        _preferences.NotepadId = (NotepadCombo.SelectedItem as CloudNotepad)?.Id;
        _preferences.Save();
        await UpdateMembershipAsync();
    }
    private async void AddButton_Click(object sender, RoutedEventArgs e) => await AddCurrentWordAsync();

    /// <summary>
    /// Toggles the current word in the selected notepad: a member is removed, a non-member is
    /// added. It bails out when offline, when a create is running, or when the word is invalid.
    /// During a refresh it shows a wait message. With no token it opens the account settings, and
    /// with no notepad selected it switches to creating one.
    /// </summary>
    private async Task AddCurrentWordAsync()
    {
        if (!_allowCloud) return;
        if (_adding || !ValidWord(_word)) return;
        if (_refreshing) { StatusText.Text = "正在刷新云词本，请稍候。"; return; }
        if (!_tokens.HasToken) { AccountButton_Click(this, new RoutedEventArgs()); return; }
        if (NotepadCombo.SelectedItem is not CloudNotepad pad)
        {
            await CreateNotepadForCurrentWordAsync();
            return;
        }
        var word = _word!;
        var account = _accountVersion;
        var token = _accountCts.Token;
        bool IsCurrent() => account == _accountVersion && !token.IsCancellationRequested;
        // The key pairs the notepad id with the upper-invariant word, so "apple" and "APPLE" in
        // one notepad count as one pending operation; a second click while the first is in flight
        // returns at the Add check.
        var pendingKey = (pad.Id, word.ToUpperInvariant());
        if (!_pendingNotepadWords.Add(pendingKey)) return;
        // Cached membership is reused only when it was computed for this exact word (ordinal,
        // case-sensitive) and notepad; otherwise the notepad is read to decide between add and
        // remove.
        var cachedMembership = _membershipWord == word && _membershipPad == pad.Id;
        var remove = _isMember;
        var knownVocabulary = _vocabulary;
        AddButton.Content = "正在保存…";
        AddButton.IsEnabled = false;
        try
        {
            if (!cachedMembership)
                remove = MaiMemoClient.ContainsWord(await ReadNotepadAsync(pad.Id), word);
            token.ThrowIfCancellationRequested();
            // _vocabulary is reused when its spelling matches case-insensitively, which saves a
            // resolve call. The resolved Spelling, not the typed text, is what gets sent to the
            // notepad.
            var vocabulary = knownVocabulary?.Spelling.Equals(word, StringComparison.OrdinalIgnoreCase) == true
                ? knownVocabulary
                : await _api.ResolveWordAsync(word, token);
            if (vocabulary is null)
                throw new MaiMemoException("墨墨未收录这个单词，请检查拼写。");
            if (remove)
            {
                var removed = await _api.RemoveFromNotepadAsync(pad.Id, vocabulary.Spelling, token);
                // Each write is followed by a currency check so a reply for a superseded account
                // does not update status or snapshots.
                if (!IsCurrent()) return;
                ApplyNotepadSnapshot(removed.Notepad);
                StatusText.Text = $"已从「{pad.Title}」移除「{word}」";
            }
            else
            {
                var result = await _api.AddToNotepadAsync(pad.Id, vocabulary.Spelling, token);
                if (!IsCurrent()) return;
                ApplyNotepadSnapshot(result.Notepad);
                StatusText.Text = result.AlreadyExisted ? $"「{word}」已在「{pad.Title}」中" : $"已将「{word}」加入「{pad.Title}」";
            }
        }
        catch (OperationCanceledException) when (!IsCurrent()) { }
        catch (EmptyNotepadException error)
        {
            if (!IsCurrent()) return;
            if (ConfirmNotepadDeletion(this, error.Notepad, 1))
            {
                try
                {
                    await _api.DeleteNotepadAsync(error.Notepad, token);
                    if (IsCurrent()) RemoveNotepadSnapshot(error.Notepad.Id);
                }
                catch (Exception deleteError) { if (IsCurrent()) ShowError(deleteError); }
            }
            else StatusText.Text = "已取消删除云词本，原单词已保留";
        }
        catch (Exception ex) { if (IsCurrent()) ShowError(ex); }
        finally
        {
            if (IsCurrent())
            {
                // The pending key is released only when the account is current. Membership is
                // refreshed only if the same notepad is still selected, since the user may have
                // changed the combo during the request.
                _pendingNotepadWords.Remove(pendingKey);
                if ((NotepadCombo.SelectedItem as CloudNotepad)?.Id == pad.Id)
                    await UpdateMembershipAsync();
            }
        }
    }

    private async void CreateNotepadButton_Click(object sender, RoutedEventArgs e) => await CreateNotepadForCurrentWordAsync();

    /// <summary>
    /// Asks for a title, resolves the word, creates a notepad containing it and makes it the
    /// selected notepad. _adding and SetCloudWriteBusy lock the cloud controls for the whole
    /// operation. Unlike the add path, these calls pass no account token and do no account-version
    /// check. Errors only update the status text.
    /// </summary>
    private async Task CreateNotepadForCurrentWordAsync()
    {
        if (!_allowCloud) return;
        if (_adding) return;
        if (_refreshing) { StatusText.Text = "正在刷新云词本，请稍候。"; return; }
        if (!_tokens.HasToken) { AccountButton_Click(this, new RoutedEventArgs()); return; }
        // The null-forgiving read is covered by ValidWord just below, which returns early for a
        // word that is not valid.
        var word = _word!;
        if (!ValidWord(word))
        {
            StatusText.Text = "请先查询一个英文单词，再新建云词本。";
            return;
        }
        var title = InputDialog.Ask(this, "新建墨墨云词本", $"新词本将包含当前单词「{word}」。", "桌面生词本", "新建并加入");
        if (title is null) return;
        _adding = true;
        SetCloudWriteBusy(true);
        CreateNotepadButton.IsEnabled = false;
        AddButton.IsEnabled = false;
        try
        {
            var vocabulary = await _api.ResolveWordAsync(word);
            if (vocabulary is null)
                throw new MaiMemoException("墨墨未收录这个单词，请先查询其他单词。");
            var pad = await _api.CreateNotepadAsync(title, vocabulary.Spelling);
            CacheNotepad(pad);
            _preferences.NotepadId = pad.Id;
            _preferences.Save();
            // Passing pad.Id makes the refresh select the new notepad rather than the previously
            // saved one. The created notepad is then applied as the current snapshot.
            await RefreshNotepadsAsync(pad.Id);
            ApplyNotepadSnapshot(pad);
            StatusText.Text = $"已创建「{pad.Title}」，并加入「{word}」。";
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
        finally
        {
            _adding = false;
            SetCloudWriteBusy(false);
            await UpdateMembershipAsync();
        }
    }

    private void AccountButton_Click(object sender, RoutedEventArgs e) => EditSettings("墨墨账号");

    private void SettingsButton_Click(object sender, RoutedEventArgs e) => EditSettings("常规");

    private void EditSettings(string? initialPage = null)
    {
        // Blocked during cloud writes or refreshes. The global shortcut is released before the
        // modal dialog opens, and _editingSettings makes HotkeyHook ignore presses meanwhile.
        if (_adding || _refreshing) return;
        _editingSettings = true;
        ReleaseGlobalShortcut();
        try
        {
            SettingsDialog.Edit(this, _tokens, _preferences, ValidateGlobalShortcut,
                ReloadAccountAsync, initialPage ??
                    (_updates?.CanInstall == true ? "软件更新" : !_tokens.HasToken ? "墨墨账号" : null),
                _updates, StartOnboarding, ApplySettingsUI);
        }
        finally
        {
            // Runs even if the dialog throws, so the shortcut, double copy, hover lookup and
            // update notice are always restored afterwards.
            _editingSettings = false;
            RefreshGlobalShortcut();
            RefreshDoubleCopy();
            RefreshHoverLookup();
            QueuePendingUpdateNotice();
        }
    }

    /// <summary>
    /// Passed to the settings dialog as a callback so theme and hint changes can be applied from
    /// inside it.
    /// </summary>
    private void ApplySettingsUI()
    {
        ThemeManager.Apply(_preferences.ThemeMode);
        UpdateThemeToggleIcon();
        UpdateShortcutHints();
        UpdateExamCountdown(null);
    }

    private void UpdateThemeToggleIcon()
    {
        // Returns when the named element is null, so calls made before it exists do nothing.
        if (ThemeToggleGlyph is null) return;
        ThemeToggleGlyph.Text = ThemeManager.IsDark ? "\uE706" : "\uE708";
        ThemeToggleButton.ToolTip = ThemeManager.IsDark ? "当前：深色模式（点击切换浅色）" : "当前：浅色模式（点击切换深色）";
    }

    private void ThemeToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // The next mode comes from the effective IsDark state, so whatever ThemeMode held before,
        // it becomes an explicit "light" or "dark".
        _preferences.ThemeMode = ThemeManager.IsDark ? "light" : "dark";
        _preferences.Save();
        ThemeManager.Apply(_preferences.ThemeMode);
        UpdateThemeToggleIcon();
        if (ValidWord(_word))
        {
            // Notes and saved contexts are rebuilt for a valid word so they are rendered again
            // under the new theme.
            RenderNotes(_word!, _displayedNotes, useCurrentStudyProgress: false);
            RenderSavedContexts(_word!);
        }
    }

    private void OpenQuickLookupBar()
    {
        if (!_ready) return;
        // The bar is created once and reused. Its callbacks give it lookup, speech and clipboard
        // access; the clipboard reader returns trimmed text, or null when there is none.
        _quickLookupBar ??= new QuickLookupBar(
            _dictionary,
            _mnemonics,
            (word, accent) => LoadWordAsync(word, true, fromHistory: false, accent),
            SpeakAsync,
            text => Clipboard.SetText(text),
            () => Clipboard.ContainsText() ? Clipboard.GetText().Trim() : null);
        _quickLookupBar.Popup();
    }

    private void DashboardButton_Click(object sender, RoutedEventArgs e)
    {
        var account = _tokens.ActiveAccount ?? _tokens.ExpiredAccount;
        // Progress is loaded per account, preferring the active account, then the expired one,
        // then the id "default" when neither exists.
        var progress = MemoLex.Services.FlashcardProgressStore.Load(_tokens.ProfileDirectory, account?.Id ?? "default");
        var dialog = LearningDashboardDialog.Build(this, _preferences, progress,
            _stubbornWords?.Total ?? 0,
            word => _ = LoadWordAsync(word, true),
            _contextSentences,
            _spellingMistakes,
            () => OpenContextSentenceReview());
        dialog.ShowDialog();
        // After the modal dashboard closes, review buttons and saved contexts are refreshed, since
        // the dialog was given the context and mistake collections.
        UpdateContextReviewButtons();
        if (ValidWord(_word)) RenderSavedContexts(_word!);
    }

    private void RenderSpellingSuggestions(string query, bool notFound)
    {
        // The panel is cleared on every call so stale buttons never linger. The banner shows only
        // for a not-found lookup that has at least one of up to 5 corrections.
        SpellingSuggestionPanel.Children.Clear();
        if (!notFound)
        {
            SpellingSuggestionBanner.Visibility = Visibility.Collapsed;
            return;
        }
        var suggestions = _dictionary.SuggestSpellingCorrections(query, 5);
        if (suggestions.Count == 0)
        {
            SpellingSuggestionBanner.Visibility = Visibility.Collapsed;
            return;
        }
        var pillStyle = TryFindResource("PillButton") as Style;
        foreach (var suggestedWord in suggestions)
        {
            var button = new Button
            {
                Content = suggestedWord,
                FontSize = 12,
                Padding = new Thickness(11, 4, 11, 4),
                Margin = new Thickness(0, 0, 7, 4),
                ToolTip = $"点击查询「{suggestedWord}」"
            };
            // Without the PillButton resource the button keeps the default style instead of
            // failing.
            if (pillStyle is not null) button.Style = pillStyle;
            button.Click += async (_, _) => await LoadWordAsync(suggestedWord, true);
            SpellingSuggestionPanel.Children.Add(button);
        }
        SpellingSuggestionBanner.Visibility = Visibility.Visible;
        UiMotion.Reveal(SpellingSuggestionBanner, 4);
    }

    private void UpdateRepeatedWordBanner()
    {
        if (RepeatedWordBanner is null) return;
        // Hidden in recall mode, on views other than the word view, and for invalid words.
        if (_recallModeActive || _viewTarget != ViewTarget.Word || !ValidWord(_word))
        {
            RepeatedWordBanner.Visibility = Visibility.Collapsed;
            return;
        }
        var history = _preferences.SearchHistory
            .FirstOrDefault(h => h.Word.Equals(_word, StringComparison.OrdinalIgnoreCase));
        var lookupCount = history?.LookupCount ?? 0;
        // _isMember counts only when _membershipWord is the current word (case-insensitive), since
        // it may still describe an earlier lookup.
        var alreadyFavorite = string.Equals(_membershipWord, _word, StringComparison.OrdinalIgnoreCase) && _isMember;
        // For example, a LookupCount of 3 with no membership shows the banner, a count of 2 hides
        // it, and membership hides it at any count.
        if (lookupCount >= 3 && !alreadyFavorite)
        {
            RepeatedWordText.Text = $"「{_word}」你已查询 {lookupCount} 次，疑似隐形顽固词，建议收藏到云词本巩固记忆。";
            RepeatedWordBanner.Visibility = Visibility.Visible;
        }
        else
        {
            RepeatedWordBanner.Visibility = Visibility.Collapsed;
        }
    }

    private void SetCloudWriteBusy(bool busy)
    {
        SettingsButton.IsEnabled = !busy;
        AccountButton.IsEnabled = !busy;
        NotepadCombo.IsEnabled = !busy;
        CreateNotepadButton.IsEnabled = !busy;
        RefreshNotepadsButton.IsEnabled = !busy;
        // The edit button also requires a selected notepad, so it stays disabled when the list is
        // empty.
        EditNotepadButton.IsEnabled = !busy && NotepadCombo.SelectedItem is CloudNotepad;
        UpdateTodayStudyButton();
    }

    private void PinButton_Click(object sender, RoutedEventArgs e)
    {
        Topmost = !Topmost;
        _preferences.AlwaysOnTop = Topmost;
        _preferences.Save();
        StatusText.Text = Topmost ? "窗口置顶已开启。" : "窗口置顶已关闭。";
        UpdatePinAppearance();
    }

    private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The onboarding tour gets first claim on keys; when it handles one, nothing else runs.
        if (_onboardingTour?.HandleKey(e) == true) return;
        // With Alt held, WPF reports Key.System, so SystemKey supplies the real key for the checks
        // below.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // In recall mode, Enter or Space outside the search box reveals the word. A focused
        // "remembered" or "forgot" button supplies true or false, and any other focus gives null.
        // Auto-repeat presses are swallowed without revealing again.
        if (_recallModeActive && _viewTarget == ViewTarget.Word && !SearchBox.IsKeyboardFocusWithin &&
            Keyboard.Modifiers == ModifierKeys.None &&
            (key is Key.Enter or Key.Space))
        {
            e.Handled = true;
            if (!e.IsRepeat)
            {
                var remembered = Keyboard.FocusedElement == RecallRememberedButton ? true
                    : Keyboard.FocusedElement == RecallForgotButton ? false
                    : (bool?)null;
                RevealFromRecallMode(remembered);
            }
            return;
        }
        if (key is Key.BrowserBack or Key.BrowserForward)
        {
            e.Handled = true;
            // Browser back and forward keys map to navigation steps of -1 and +1.
            await MoveNavigationAsync(key == Key.BrowserBack ? -1 : 1);
            return;
        }
        // Remaining keys are matched against the user's configured shortcuts; unmatched keys pass
        // through unhandled.
        var command = ShortcutGestures.Match(_preferences, key, Keyboard.Modifiers);
        if (command is null) return;
        e.Handled = true;
        await ExecuteShortcutAsync(command);
    }

    private void InstallHotkey()
    {
        // The window handle must already exist here; FromHwnd can return null, in which case no
        // hook is attached.
        var handle = new WindowInteropHelper(this).Handle;
        _source = HwndSource.FromHwnd(handle);
        _source?.AddHook(HotkeyHook);
        RefreshGlobalShortcut();
    }

    private IntPtr HotkeyHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // App-defined message ids are compared only when nonzero, so an unset id cannot match
        // message 0. Work is queued with BeginInvoke so the hook returns promptly.
        if (App.MaintenanceExitMessage != 0 && msg == App.MaintenanceExitMessage)
        {
            handled = true;
            Dispatcher.BeginInvoke(ExitApplication);
            return IntPtr.Zero;
        }
        // Marked handled only when SetMaximizedBounds returns true; otherwise the message gets
        // default processing.
        if (msg == 0x0024 && SetMaximizedBounds(hwnd, lParam))
        {
            handled = true;
            return IntPtr.Zero;
        }
        if (App.ActivateMessage != 0 && msg == App.ActivateMessage)
        {
            handled = true;
            Dispatcher.BeginInvoke(RestoreWindow);
            return IntPtr.Zero;
        }
        if (msg == 0x0312)
        {
            // wParam carries the registered shortcut id, which is looked up in GlobalShortcuts;
            // only ids that map to a command are marked handled.
            var command = GlobalShortcuts.FirstOrDefault(item => item.Id == wParam.ToInt32()).Command;
            if (command is not null)
            {
                handled = true;
                // While settings are open or a screen translation is running, the press is
                // consumed but ignored.
                if (_editingSettings || _screenTranslating)
                    return IntPtr.Zero;
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    if (command == "screenshot")
                    {
                        await StartScreenshotTranslationAsync();
                        return;
                    }
                    if (command == "search")
                    {
                        OpenQuickLookupBar();
                        return;
                    }
                    RestoreWindow();
                    // After restoring the window, the most recently owned visible window is
                    // activated instead of reading the clipboard. With desktop integration it is
                    // also forced to the foreground with its Topmost state.
                    var popup = OwnedWindows.Cast<Window>().LastOrDefault(window => window.IsVisible);
                    if (popup is not null)
                    {
                        popup.Activate();
                        if (_desktopIntegration)
                            new ForegroundWindow(null).Activate(new WindowInteropHelper(popup).Handle, popup.Topmost);
                        return;
                    }
                    if (command == "search")
                        return;
                    try
                    {
                        // Clipboard access can throw ExternalException when another process holds
                        // the clipboard; a hint is shown instead, and the search box is focused
                        // either way.
                        if (Clipboard.ContainsText())
                        {
                            var clipboard = Clipboard.GetText().Trim();
                            await ProcessClipboardTextAsync(clipboard);
                        }
                    }
                    catch (ExternalException)
                    {
                        StatusText.Text = "暂时无法读取剪贴板，请在搜索框输入单词。";
                    }
                    SearchBox.Focus();
                    SearchBox.SelectAll();
                }));
            }
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Only MaiMemoException and ArgumentException messages are shown verbatim; cancellations get a
    /// retry prompt, and every other exception is reported as a network problem.
    /// </summary>
    private static string UserError(Exception ex) => ex switch
    {
        MaiMemoException or ArgumentException => ex.Message,
        OperationCanceledException => "请求已取消，请重试。",
        _ => "网络暂时不可用，请稍后重试。"
    };

    private void ShowError(Exception ex) => StatusText.Text = UserError(ex);
}
