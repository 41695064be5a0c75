/*
 * Handles the main window's search box, the suggestion and history lists, the cloud-notepad
 * toolbar, the settings, theme and pin buttons, and keyboard and native window messages. Every way
 * of picking a word ends in SearchAsync or LoadWordAsync. Code that rebinds a list sets
 * _changingLists around the change, so the SelectionChanged handlers ignore selections they did
 * not get from the user. Cloud calls save _accountVersion and the _accountCts token before
 * awaiting, and ignore the result if the account changed in the meantime. The _adding and
 * _refreshing flags keep writes, refreshes and settings edits from running at the same time.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;

namespace MemoLex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Parses a color string through ColorConverter and casts the result. A string it cannot parse
    /// makes the conversion throw; it never yields a fallback brush.
    /// </summary>
    private static Brush Brush(string color) =>
        new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));

    /// <summary>
    /// Shows at most the first 20 history entries, but the button label shows the full count. For
    /// example, 35 entries give 20 rows and a label reading 35. _changingLists stops
    /// HistoryList_SelectionChanged from treating the rebind as a pick and starting a search.
    /// </summary>
    private void UpdateHistory()
    {
        _changingLists = true;
        HistoryList.ItemsSource = _preferences.SearchHistory.Take(20).ToList();
        HistoryEmptyText.Visibility = _preferences.SearchHistory.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        HistoryButton.Content = _preferences.SearchHistory.Count == 0 ? "全部记录" : $"全部 {_preferences.SearchHistory.Count} 条";
        _changingLists = false;
    }

    private async void SearchBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Text changes that arrive before _ready is set do not trigger suggestion lookups.
        if (!_ready) return;
        await UpdateSuggestionsAsync(SearchBox.Text);
    }

    private async void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Tab is taken in PreviewKeyDown, before focus moves, so it looks the word up in recall
        // mode instead of leaving the box.
        if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None &&
            TryResolveRecallTarget(out var recalledWord))
        {
            // Handled must be set before the await. The handler returns to WPF at its first await,
            // so a later assignment would not stop the Tab from moving focus.
            e.Handled = true;
            // Setting Text raises SearchBox_TextChanged, so suggestions refresh for the recalled
            // word while it loads.
            SearchBox.Text = recalledWord;
            await LoadWordAsync(recalledWord, true, recallMode: true);
        }
    }

    private async void SuggestionList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Tab in the suggestion list looks the highlighted suggestion up in recall mode.
        if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None &&
            SuggestionList.SelectedItem is WordSuggestionItem picked)
        {
            e.Handled = true;
            SearchBox.Text = picked.Word;
            await LoadWordAsync(picked.Word, true, recallMode: true);
        }
    }

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            // Handled is set before awaiting for the same reason as the Tab handlers: the routed
            // event finishes as soon as the method yields.
            e.Handled = true;
            await SearchAsync(SearchBox.Text, true);
        }
        else if (e.Key == Key.Down && SuggestionList.Items.Count > 0)
        {
            SuggestionList.Focus();
            e.Handled = true;
            // Selecting index 0 raises SuggestionList_SelectionChanged, so arrowing into the list
            // loads the first suggestion at once.
            SuggestionList.SelectedIndex = 0;
        }
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        await SearchAsync(SearchBox.Text, true);
    }

    private async void SuggestionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_changingLists) return;
        // The list can hold suggestion items, plain strings or Chinese search results. Each one
        // maps to its word, and anything else maps to null and is ignored.
        var word = SuggestionList.SelectedItem switch
        {
            WordSuggestionItem item => item.Word,
            string text => text,
            ChineseSearchResult chinese => chinese.Word,
            _ => null
        };
        if (word is not null) await LoadWordAsync(word, true, true, null, false, false, false);
    }

    private async void HistoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A history pick copies the word into the search box and runs a full search, just as
        // pressing Enter would.
        if (_changingLists || HistoryList.SelectedItem is not SearchHistoryEntry item) return;
        string word = item.Word;
        SearchBox.Text = word;
        await SearchAsync(word, true);
    }

    private async void HistoryButton_Click(object sender, RoutedEventArgs e)
    {
        var history = new HistoryWindow(this, _preferences);
        // The dialog is modal. A word is taken only when it returns true, so closing or cancelling
        // it skips the search.
        string? pickedWord = history.ShowDialog() == true ? history.SelectedWord : null;
        // 历史窗口可能已删除/清空条目：必须在选词再次落盘前重绘。
        UpdateHistory();
        if (pickedWord != null)
        {
            SearchBox.Text = pickedWord;
            await SearchAsync(pickedWord, true);
        }
    }

    /// <summary>
    /// Reloads the cloud notepad list into the combo. It selects selectId if given, else the saved
    /// notepad, else the first one. Offline mode disables the notepad controls and returns. A
    /// refresh already in progress returns at once without waiting, and a missing token only shows
    /// a sign-in hint.
    /// </summary>
    private async Task RefreshNotepadsAsync(string? selectId = null)
    {
        if (!_allowCloud)
        {
            CloudDetailText.Text = "离线模式";
            EditNotepadButton.IsEnabled = RefreshNotepadsButton.IsEnabled = CreateNotepadButton.IsEnabled = NotepadCombo.IsEnabled = false;
            return;
        }
        if (_refreshing) return;
        if (!_tokens.HasToken)
        {
            SetAccountStatus(InactiveAccountStatus);
            CloudDetailText.Text = "点击标题栏的账号按钮登录墨墨";
            return;
        }
        _refreshing = true;
        // The version and token are saved before the network call so a reply that arrives after an
        // account switch can be recognized and dropped.
        int account = _accountVersion;
        CancellationToken accountToken = _accountCts.Token;
        UpdateTodayStudyButton();
        // The notepad cache is emptied before fetching, so it holds nothing from the previous
        // listing even if the fetch fails.
        _notepadCache.Clear();
        RefreshNotepadsButton.IsEnabled = false;
        SettingsButton.IsEnabled = false;
        try
        {
            // Notepads recorded in _deletedNotepads are filtered out of the server listing, so
            // notepads removed in this session do not show up again.
            CloudNotepad[] pads = (await _api.ListNotepadsAsync(accountToken))
                .Where(pad => !_deletedNotepads.Contains(pad.Id))
                .ToArray();
            if (account != _accountVersion || accountToken.IsCancellationRequested) return;
            _changingLists = true;
            NotepadCombo.ItemsSource = pads;
            // Example: selectId is null and the saved id is missing from the list, so the first
            // notepad is selected. With an empty list nothing is selected, and the saved id
            // becomes null.
            NotepadCombo.SelectedItem = pads.FirstOrDefault(x => x.Id == (selectId ?? _preferences.NotepadId)) ?? pads.FirstOrDefault();
            _changingLists = false;
            _preferences.NotepadId = (NotepadCombo.SelectedItem as CloudNotepad)?.Id;
            _preferences.Save();
            CloudDetailText.Text = pads.Length == 0 ? "还没有云词本，点击新建" : $"{pads.Length} 个云词本";
            SetAccountStatus("已连接");
        }
        catch (OperationCanceledException) when (account != _accountVersion || accountToken.IsCancellationRequested)
        {
        }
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
            // Buttons come back only if no add is in progress. This is why a refresh started by
            // CreateNotepadForCurrentWordAsync leaves Refresh and Settings disabled until that
            // method finishes.
            if (account == _accountVersion)
            {
                _changingLists = false;
                _refreshing = false;
                RefreshNotepadsButton.IsEnabled = !_adding;
                SettingsButton.IsEnabled = !_adding;
                await UpdateMembershipAsync(false);
                UpdateTodayStudyButton();
            }
        }
    }

    private async void RefreshNotepadsButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshNotepadsAsync();
    }

    private async void NotepadCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only user changes of the notepad are saved. The selection set during
        // RefreshNotepadsAsync is skipped here and saved there instead.
        if (_changingLists) return;
        _preferences.NotepadId = (NotepadCombo.SelectedItem as CloudNotepad)?.Id;
        _preferences.Save();
        await UpdateMembershipAsync(false);
    }

    private async void AddButton_Click(object sender, RoutedEventArgs e)
    {
        await AddCurrentWordAsync();
    }

    /// <summary>
    /// Toggles the current word in the selected notepad: it is removed if it is a member, otherwise
    /// it is added. Without a token this opens the account settings instead. Without a selected
    /// notepad it goes to notepad creation.
    /// </summary>
    private async Task AddCurrentWordAsync()
    {
        if (!_allowCloud) return;
        if (_adding || !ValidWord(_word)) return;
        if (_refreshing)
        {
            StatusText.Text = "正在刷新云词本，请稍候。";
            return;
        }
        if (!_tokens.HasToken)
        {
            AccountButton_Click(this, new RoutedEventArgs());
            return;
        }
        if (NotepadCombo.SelectedItem is not CloudNotepad pad)
        {
            await CreateNotepadForCurrentWordAsync();
            return;
        }
        string word = _word;
        AccountCancellation accountScope = default;
        accountScope.account = _accountVersion;
        accountScope.token = _accountCts.Token;
        // The key pairs the notepad id with the upper-cased word, so "Apple" and "apple" count as
        // the same pending write. A second click while one is in flight returns at the Add.
        var key = (pad.Id, word.ToUpperInvariant());
        if (!_pendingNotepadWords.Add(key)) return;
        // The cached _isMember is trusted only when it was computed for this exact word (compared
        // case-sensitively) and this notepad. Otherwise the notepad is read first to decide
        // between adding and removing.
        bool membershipKnown = _membershipWord == word && _membershipPad == pad.Id;
        bool remove = _isMember;
        Vocabulary? knownVocabulary = _vocabulary;
        AddButton.Content = "正在保存…";
        AddButton.IsEnabled = false;
        try
        {
            if (!membershipKnown)
                remove = MaiMemoClient.ContainsWord(await ReadNotepadAsync(pad.Id), word);
            accountScope.token.ThrowIfCancellationRequested();
            // Reuses the loaded vocabulary when its spelling matches ignoring case, and otherwise
            // resolves the word through the API. A word the service does not know raises an
            // exception, which ShowError turns into a status message.
            Vocabulary? vocabulary = knownVocabulary?.Spelling.Equals(word, StringComparison.OrdinalIgnoreCase) == true
                ? knownVocabulary
                : await _api.ResolveWordAsync(word, accountScope.token);
            if (vocabulary is null)
                throw new MaiMemoException("墨墨未收录这个单词，请检查拼写。", null);
            if (remove)
            {
                RemoveWordResult removed = await _api.RemoveFromNotepadAsync(pad.Id, vocabulary.Spelling, accountScope.token);
                // After each awaited write the account scope is checked again, and the method
                // returns without touching the UI if the check fails.
                if (!IsAccountTokenCurrent(ref accountScope)) return;
                ApplyNotepadSnapshot(removed.Notepad);
                StatusText.Text = $"已从「{pad.Title}」移除「{word}」";
            }
            else
            {
                AddWordResult added = await _api.AddToNotepadAsync(pad.Id, vocabulary.Spelling, accountScope.token);
                if (!IsAccountTokenCurrent(ref accountScope)) return;
                ApplyNotepadSnapshot(added.Notepad);
                StatusText.Text = added.AlreadyExisted ? $"「{word}」已在「{pad.Title}」中" : $"已将「{word}」加入「{pad.Title}」";
            }
        }
        catch (OperationCanceledException) when (!IsAccountTokenCurrent(ref accountScope))
        {
        }
        catch (EmptyNotepadException error)
        {
            if (!IsAccountTokenCurrent(ref accountScope)) return;
            if (ConfirmNotepadDeletion.Invoke(this, error.Notepad, 1))
            {
                try
                {
                    await _api.DeleteNotepadAsync(error.Notepad, accountScope.token);
                    if (IsAccountTokenCurrent(ref accountScope)) RemoveNotepadSnapshot(error.Notepad.Id);
                }
                catch (Exception ex)
                {
                    if (IsAccountTokenCurrent(ref accountScope)) ShowError(ex);
                }
                return;
            }
            StatusText.Text = "已取消删除云词本，原单词已保留";
        }
        catch (Exception ex)
        {
            if (IsAccountTokenCurrent(ref accountScope)) ShowError(ex);
        }
        finally
        {
            // The pending key is released only when the account scope still checks out. The
            // membership refresh then runs only for the notepad that was written to, or when that
            // notepad has since been deleted.
            if (IsAccountTokenCurrent(ref accountScope))
            {
                _pendingNotepadWords.Remove(key);
                // Membership is refreshed if the combo still shows the same notepad, or another one
                // after this one was deleted. The user may have switched notepads during the await.
                if ((NotepadCombo.SelectedItem as CloudNotepad)?.Id == pad.Id || _deletedNotepads.Contains(pad.Id))
                    await UpdateMembershipAsync(false);
            }
        }
    }

    private async void CreateNotepadButton_Click(object sender, RoutedEventArgs e)
    {
        await CreateNotepadForCurrentWordAsync();
    }

    /// <summary>
    /// Asks for a title, resolves the current word, creates a notepad containing it, saves its id
    /// as the preferred notepad, and then refreshes the list with it selected. Calls use
    /// CancellationToken.None, so switching accounts does not abort them. _adding together with
    /// SetCloudWriteBusy keeps the cloud controls locked until the finally block.
    /// </summary>
    private async Task CreateNotepadForCurrentWordAsync()
    {
        if (!_allowCloud) return;
        if (_adding) return;
        if (_refreshing)
        {
            StatusText.Text = "正在刷新云词本，请稍候。";
            return;
        }
        if (!_tokens.HasToken)
        {
            AccountButton_Click(this, new RoutedEventArgs());
            return;
        }
        string word = _word;
        if (!ValidWord(word))
        {
            StatusText.Text = "请先查询一个英文单词，再新建云词本。";
            return;
        }
        string? title = InputDialog.Ask(this, "新建墨墨云词本", "新词本将包含当前单词「" + word + "」。", "桌面生词本", "新建并加入");
        // A null title means the dialog was cancelled, so nothing is created.
        if (title == null) return;
        _adding = true;
        SetCloudWriteBusy(true);
        CreateNotepadButton.IsEnabled = false;
        AddButton.IsEnabled = false;
        try
        {
            Vocabulary? vocabulary = await _api.ResolveWordAsync(word, CancellationToken.None);
            if (vocabulary is null)
                throw new MaiMemoException("墨墨未收录这个单词，请先查询其他单词。", null);
            CloudNotepad pad = await _api.CreateNotepadAsync(title, vocabulary.Spelling, CancellationToken.None);
            CacheNotepad(pad);
            _preferences.NotepadId = pad.Id;
            _preferences.Save();
            await RefreshNotepadsAsync(pad.Id);
            // The new notepad's snapshot is applied after the refresh, so the membership state
            // reflects the word it was created with.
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
            await UpdateMembershipAsync(false);
        }
    }

    private void AccountButton_Click(object sender, RoutedEventArgs e)
    {
        EditSettings("墨墨账号");
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        EditSettings("常规");
    }

    /// <summary>
    /// While the settings dialog is open, the global shortcut is released and _editingSettings
    /// makes HotkeyHook ignore hotkeys. The finally block registers the shortcut again from the
    /// possibly changed settings and refreshes double-copy and hover lookup, even if the dialog
    /// throws. With no initial page it opens the update page when an update can be installed, else
    /// the account page when signed out, else the default page.
    /// </summary>
    private void EditSettings(string? initialPage = null)
    {
        // Settings cannot open during a cloud write or refresh, because the dialog can reload the
        // account they depend on.
        if (_adding || _refreshing) return;
        _editingSettings = true;
        ReleaseGlobalShortcut();
        try
        {
            string? page = initialPage ?? (_updates?.CanInstall == true ? "软件更新" : !_tokens.HasToken ? "墨墨账号" : null);
            SettingsDialog.Edit(this, _tokens, _preferences, ValidateGlobalShortcut, ReloadAccountAsync, page, _updates,
                StartOnboarding, ApplySettingsUI, BuildCacheMaintenance());
        }
        finally
        {
            _editingSettings = false;
            RefreshGlobalShortcut();
            RefreshDoubleCopy();
            RefreshHoverLookup();
            QueuePendingUpdateNotice();
        }
    }

    /// <summary>
    /// Passed to the settings dialog as a callback so changes apply while it is open. Turning
    /// recall mode off there also ends an active recall session.
    /// </summary>
    private void ApplySettingsUI()
    {
        ThemeManager.Apply(_preferences.ThemeMode);
        UpdateThemeToggleIcon();
        SyncRecallModeToggle();
        if (!_preferences.RecallModeEnabled && _recallModeActive) StopRecallMode();
        UpdateShortcutHints();
        UpdateExamCountdown(null);
    }

    private void UpdateThemeToggleIcon()
    {
        if (ThemeToggleGlyph == null) return;
        ThemeToggleGlyph.Text = ThemeManager.IsDark ? "\uE706" : "\uE708";
        ThemeToggleButton.ToolTip = ThemeManager.IsDark ? "当前：深色模式（点击切换浅色）" : "当前：浅色模式（点击切换深色）";
    }

    private void ThemeToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // Toggles only between explicit light and dark, so any other stored mode becomes one of
        // these after a click.
        _preferences.ThemeMode = ThemeManager.IsDark ? "light" : "dark";
        _preferences.Save();
        ThemeManager.Apply(_preferences.ThemeMode);
        UpdateThemeToggleIcon();
        // The notes and saved contexts for the current word are rendered again, so the content
        // built in code picks up the new theme.
        if (ValidWord(_word))
        {
            RenderNotes(_word, _displayedNotes, false);
            RenderSavedContexts(_word);
        }
    }

    private void OpenQuickLookupBar()
    {
        if (!_ready) return;
        // The quick lookup bar is created on first use and reused after that. Its callbacks let it
        // play speech, save words and open a word in this window.
        _quickLookupBar ??= new QuickLookupBar(_dictionary, _mnemonics, PlaySpeech, AddHoverWordAsync,
            RestoreAndLoadWord, GetMnemonicAccountKey);
        _quickLookupBar.Popup();
    }

    private void DashboardButton_Click(object sender, RoutedEventArgs e)
    {
        // Progress is loaded for the active account, else the expired one, else the shared
        // "default" key.
        string accountId = (_tokens.ActiveAccount ?? _tokens.ExpiredAccount)?.Id ?? "default";
        FlashcardProgressSnapshot progress = FlashcardProgressStore.Load(_tokens.ProfileDirectory, accountId);
        // The callbacks discard their tasks, so the modal dashboard can start a word load or a
        // review without waiting for it. The review buttons are updated after the dashboard
        // closes.
        LearningDashboardDialog.Build(this, _preferences, progress, _stubbornWords?.Total ?? 0,
            w => _ = LoadWordAsync(w, true, true, null, false, false, true), _contextSentences, _spellingMistakes,
            () => _ = OpenContextSentenceReviewAsync(_contextSentences.List(accountKey: MnemonicAccountKey), null, true), MnemonicAccountKey).ShowDialog();
        UpdateContextReviewButtons();
    }

    /// <summary>
    /// Clears old suggestion buttons on every call. The banner appears only for a query that was
    /// not found and has at least one of up to 5 spelling candidates.
    /// </summary>
    private void RenderSpellingSuggestions(string query, bool notFound)
    {
        SpellingSuggestionPanel.Children.Clear();
        if (!notFound)
        {
            SpellingSuggestionBanner.Visibility = Visibility.Collapsed;
            return;
        }
        IReadOnlyList<string> suggestions = _dictionary.SuggestSpellingCorrections(query, 5);
        if (suggestions.Count == 0)
        {
            SpellingSuggestionBanner.Visibility = Visibility.Collapsed;
            return;
        }
        var pillStyle = TryFindResource("PillButton") as Style;
        foreach (string candidate in suggestions)
        {
            var button = new Button
            {
                Content = candidate,
                FontSize = 12,
                Padding = new Thickness(11, 4, 11, 4),
                Margin = new Thickness(0, 0, 7, 4),
                ToolTip = "点击查询「" + candidate + "」"
            };
            // The pill style is applied only if the resource is found; otherwise the button keeps
            // the default style.
            if (pillStyle != null) button.Style = pillStyle;
            // Each foreach iteration has its own candidate variable, so each button loads its own
            // word.
            button.Click += async (_, _) => await LoadWordAsync(candidate, true, true, null, false, false, true);
            SpellingSuggestionPanel.Children.Add(button);
        }
        SpellingSuggestionBanner.Visibility = Visibility.Visible;
        UiMotion.Reveal(SpellingSuggestionBanner, 4);
    }

    /// <summary>
    /// Suggests saving a word the user keeps looking up. Example: a LookupCount of 3 with the word
    /// not yet in the notepad shows the banner, while a count of 2 hides it. The banner stays
    /// hidden during recall mode and in views other than Word and Examples.
    /// </summary>
    private void UpdateRepeatedWordBanner()
    {
        if (RepeatedWordBanner == null) return;
        if (_recallModeActive || _viewTarget is not (ViewTarget.Word or ViewTarget.Examples) || !ValidWord(_word))
        {
            RepeatedWordBanner.Visibility = Visibility.Collapsed;
            return;
        }
        var history = _preferences.SearchHistory.FirstOrDefault(h => h.Word.Equals(_word, StringComparison.OrdinalIgnoreCase));
        int count = history?.LookupCount ?? 0;
        // Membership counts only when it was computed for this word, compared ignoring case.
        bool alreadySaved = _membershipWord.Equals(_word, StringComparison.OrdinalIgnoreCase) && _isMember;
        if (count >= 3 && !alreadySaved)
        {
            RepeatedWordText.Text = $"已查 {count} 次 · 容易忘记，建议加入云词本巩固";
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
        // Editing a notepad also needs one to be selected, so an empty combo keeps the edit button
        // disabled after a write.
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
        // Alt combinations arrive as Key.System with the real key in SystemKey, so both are
        // normalized before matching.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (HandleOnboardingKey(key))
        {
            e.Handled = true;
            return;
        }

        // Checks run in order: onboarding, then the recall reveal, then the browser back and
        // forward keys, then user shortcuts. A key is handled by the first match only.
        if (_recallModeActive && (_viewTarget is ViewTarget.Word or ViewTarget.Examples) && !SearchBox.IsKeyboardFocusWithin
            && Keyboard.Modifiers == ModifierKeys.None)
        {
            if (key == Key.Enter || key == Key.Space)
            {
                e.Handled = true;
                // Held-down repeats are swallowed without revealing again.
                if (!e.IsRepeat) RevealFromRecallMode();
                return;
            }
        }

        if (key == Key.BrowserBack || key == Key.BrowserForward)
        {
            e.Handled = true;
            await MoveNavigationAsync(key == Key.BrowserBack ? -1 : 1);
            return;
        }

        string? command = ShortcutGestures.Match(_preferences, key, Keyboard.Modifiers);
        if (command != null)
        {
            e.Handled = true;
            await ExecuteShortcutAsync(command);
        }
    }

    private void InstallHotkey()
    {
        // The handle is zero until the window's source exists, and FromHwnd can return null, in
        // which case no hook is added.
        var handle = new WindowInteropHelper(this).Handle;
        _source = HwndSource.FromHwnd(handle);
        _source?.AddHook(HotkeyHook);
        RefreshGlobalShortcut();
    }

    private IntPtr HotkeyHook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Custom message ids are compared only when they are nonzero. Matching work is posted
        // through BeginInvoke so the hook returns before any window work runs.
        if (App.MaintenanceExitMessage != 0 && message == App.MaintenanceExitMessage)
        {
            handled = true;
            Dispatcher.BeginInvoke(new Action(ExitApplication));
            return IntPtr.Zero;
        }
        // WM_GETMINMAXINFO
        if (message == 0x0024 && SetMaximizedBounds(hwnd, lParam))
        {
            handled = true;
            return IntPtr.Zero;
        }
        if (App.ActivateMessage != 0 && message == App.ActivateMessage)
        {
            handled = true;
            Dispatcher.BeginInvoke(new Action(RestoreWindow));
            return IntPtr.Zero;
        }
        // WM_HOTKEY
        if (message == 0x0312)
        {
            // wParam carries the hotkey id, which is looked up in GlobalShortcuts. With no match,
            // the default entry has a null command and the message is left unhandled.
            string? command = GlobalShortcuts.FirstOrDefault(item => item.Item1 == wParam.ToInt32()).Item2;
            if (command != null)
            {
                handled = true;
                // Hotkeys are marked handled but ignored while settings are open or a screen
                // translation is running.
                if (_editingSettings || _screenTranslating) return IntPtr.Zero;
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
                    // Other commands bring the window back. If an owned dialog takes focus, the
                    // command stops there. Otherwise any clipboard text is trimmed and processed,
                    // and the search box is focused with its text selected.
                    RestoreWindow();
                    if (ActivateOwnedDialog()) return;
                    try
                    {
                        if (Clipboard.ContainsText())
                        {
                            await ProcessClipboardTextAsync(Clipboard.GetText().Trim());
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
    /// Only service and argument exceptions show their own message. Cancellation asks the user to
    /// retry, and every other exception, an IOException for example, shows the generic network
    /// message.
    /// </summary>
    private static string UserError(Exception ex) => ex is MaiMemoException or ArgumentException
        ? ex.Message
        : ex is OperationCanceledException
            ? "请求已取消，请重试。"
            : "网络暂时不可用，请稍后重试。";

        private void ShowError(Exception ex) => StatusText.Text = UserError(ex);

}
