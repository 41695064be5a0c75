/*
 * Builds the stubborn-words window and keeps the per-word today-study button in sync with server
 * status. StubbornPreviewButton_Click assembles the dialog in code and hands its controls to a
 * StubbornListDialog view. It turns off the global shortcut and hover lookup while the dialog is
 * open, then searches the chosen word once it closes. The study-status methods share
 * _todayStudyStates, _studyLoadingWord, _studyReadVersion and _studyLoadCts, and
 * UpdateTodayStudyButton redraws the button from them. PrepareTodayStudyLookup is meant to run
 * before LoadTodayStudyStatusAsync, so that the version and cancellation source belong to the
 * newest lookup and older reads discard their results.
 */
using System.Windows;
using System.Windows.Automation;
using MemoLex.Desktop;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shell;
using MemoLex.Core;
using MemoLex.Services;

namespace MemoLex;

public partial class MainWindow
{
    /// <summary>
    /// Opens one stubborn-words dialog, builds its whole layout in code, and shows it. After the
    /// dialog closes, it searches the word chosen in it, if any.
    /// </summary>
    private async void StubbornPreviewButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A preloaded list is still shown while signed out.
        if ((!_allowCloud || !_tokens.HasToken) && _stubbornWords == null) { AccountButton_Click(sender, e); return; }
        // Only one instance can be open at a time. The finally block clears _stubbornDialog on
        // close, so a second click in the meantime just brings the open window forward.
        if (_stubbornDialog != null) { _stubbornDialog.Activate(); return; }
        // These are snapshots taken before the dialog opens. If the account or its credentials
        // change while it is open, the chosen word is not searched afterwards.
        var accountVersion = _accountVersion;
        var credentialKey = _accountCredentialKey;

        // The shell is stored at once, so a re-entrant click sees an open dialog before any layout
        // is built.
        var dialog = InputDialog.Shell(this, "顽固单词", out _);
        _stubbornDialog = dialog;
        var view = new StubbornListDialog { owner = this, dialog = dialog };
        // The height is capped to the work area minus 60. For example, a 600-pixel work area gives
        // 540, and the height never goes below MinHeight 400.
        dialog.Width = 730; dialog.Height = Math.Min(650, SystemParameters.WorkArea.Height - 60); dialog.MinWidth = 520; dialog.MinHeight = 400;
        // Size-to-content collapses a resizable window. Set one normal size
        // and expose the resize border on the chromeless shell.
        dialog.SizeToContent = SizeToContent.Manual; dialog.ResizeMode = ResizeMode.CanResize;
        // Without this border the chromeless shell could not be resized by dragging, even though
        // ResizeMode allows it.
        WindowChrome.GetWindowChrome(dialog).ResizeBorderThickness = new Thickness(6);
        var grid = new Grid { Margin = new Thickness(23,17,23,21) };
        // Row layout: 0 is the header, 1–2 hold the toolbar (which spans both), 3 is the
        // star-sized list that takes the remaining height, and 4 is the hint line.
        for (var i = 0; i < 3; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        InputDialog.SetBody(dialog, grid);
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        grid.Children.Add(header);
        var headerActions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(headerActions, Dock.Right);
        header.Children.Add(headerActions);
        // The practice button starts disabled; only the view it is handed to can change that.
        var practiceButton = new Button { Content = "卡片自测", Style = (Style)FindResource("AccentButton"), Padding = new Thickness(15,8,15,8), Margin = new Thickness(0,0,8,0), IsEnabled = false };
        headerActions.Children.Add(practiceButton);
        var refresh = new Button { Content = "刷新", Padding = new Thickness(13,8,13,8) };
        headerActions.Children.Add(refresh);
        var titleStack = new StackPanel();
        titleStack.Children.Add(new TextBlock { Text = "顽固单词", FontSize = 23, FontWeight = FontWeights.Bold, Foreground = Brush("#0E2B40") });
        var count = InputDialog.Text("", false); count.FontSize = 12; count.Margin = new Thickness(0,3,0,0); titleStack.Children.Add(count);
        header.Children.Add(titleStack);
        var toolbar = new Border { Background = Brush("#F5FAFF"), BorderBrush = Brush("#DFEDF8"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11), Padding = new Thickness(13,10,13,10), Margin = new Thickness(0,0,0,12) };
        Grid.SetRow(toolbar, 1); Grid.SetRowSpan(toolbar, 2);
        var toolbarStack = new StackPanel(); toolbar.Child = toolbarStack; grid.Children.Add(toolbar);
        var options = new Grid { Margin = new Thickness(0, 0, 0, 10) }; options.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); options.ColumnDefinitions.Add(new ColumnDefinition());
        toolbarStack.Children.Add(options);
        options.Children.Add(new TextBlock { Text = "筛选", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brush("#5B7A91") });
        var filter = new TextBox { Padding = new Thickness(10, 7, 10, 7), ToolTip = "输入单词或中文释义" };
        Grid.SetColumn(filter, 1); options.Children.Add(filter);
        AutomationProperties.SetName(filter, "筛选顽固单词或释义");
        var sortRow = new Grid(); for (var i = 0; i < 3; i++) sortRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); sortRow.ColumnDefinitions.Add(new ColumnDefinition());
        toolbarStack.Children.Add(sortRow);
        sortRow.Children.Add(new TextBlock { Text = "排序", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brush("#5B7A91") });
        // Each choice pairs a key with a label. SelectedValue binds by key, so the combo opens on
        // the saved StubbornSort preference.
        var sort = new ComboBox { Width = 136, Height = 34, ItemsSource = new[]
        {
            new StubbornSortChoice("review", "复习时间"), new StubbornSortChoice("alphabetical", "字母顺序"), new StubbornSortChoice("random", "随机轮换")
        }, DisplayMemberPath = "Label", SelectedValuePath = "Key", SelectedValue = _preferences.StubbornSort };
        Grid.SetColumn(sort, 1); sortRow.Children.Add(sort);
        AutomationProperties.SetName(sort, "顽固单词排序");
        // The direction toggle is visible only in alphabetical mode, and its label reflects the
        // saved descending flag.
        var direction = new Button { Width = 66, Height = 34, Padding = new Thickness(7, 4, 7, 4), Margin = new Thickness(7,0,0,0), Content = _preferences.StubbornAlphabetDescending ? "Z–A" : "A–Z", Visibility = StubbornMode == StubbornSortMode.Alphabetical ? Visibility.Visible : Visibility.Collapsed, ToolTip = "切换字母顺序" };
        Grid.SetColumn(direction, 2); sortRow.Children.Add(direction);
        AutomationProperties.SetName(direction, "切换字母顺序");
        var conceal = new CheckBox { Content = "遮住释义", Style = (Style)FindResource("SwitchCheckBox"), IsChecked = _preferences.HideStubbornMeanings, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(12,0,0,0) };
        Grid.SetColumn(conceal, 3); sortRow.Children.Add(conceal);
        var list = new ListView { Background = System.Windows.Media.Brushes.White, BorderBrush = Brush("#DCE9F3"), BorderThickness = new Thickness(1) };
        // Recycling virtualization reuses row containers for different items. Any per-row state
        // must therefore live on WordListRow and not on the cell buttons.
        Grid.SetRow(list, 3); grid.Children.Add(list); VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        // With horizontal scrolling disabled, the columns must fit the visible width. The
        // SizeChanged handler below keeps them within it.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        var wordColumns = new GridView();
        list.View = wordColumns;
        var wordButtonTemplate = new FrameworkElementFactory(typeof(Button));
        wordButtonTemplate.SetValue(StyleProperty, FindResource("StubbornWordButton"));
        // Content and Tag both carry the word string, and the click handler checks Tag for it.
        wordButtonTemplate.SetBinding(ContentProperty, new System.Windows.Data.Binding(nameof(WordListRow.Word)));
        wordButtonTemplate.SetBinding(TagProperty, new System.Windows.Data.Binding(nameof(WordListRow.Word)));
        // Give the button a default look while retaining its own adaptive width.
        wordButtonTemplate.SetValue(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        wordButtonTemplate.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        wordButtonTemplate.SetValue(Control.ForegroundProperty, Brush("#087FAF"));
        wordButtonTemplate.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left);
        wordButtonTemplate.SetValue(Control.PaddingProperty, new Thickness(4,7,8,7));
        wordButtonTemplate.AddHandler(Button.ClickEvent, new RoutedEventHandler((button, args) =>
        {
            // Clicks from a button whose Tag is not a string are ignored; all others are forwarded
            // to the view.
            if (button is not Button { Tag: string row }) return;
            view.Choose(button, args);
        }));
        wordColumns.Columns.Add(new GridViewColumn { Header = "单词", Width = 190, CellTemplate = new DataTemplate { VisualTree = wordButtonTemplate } });
        var meaningStyle = new Style(typeof(Button), (Style)FindResource("StubbornWordButton"));
        meaningStyle.Setters.Add(new Setter(BackgroundProperty, System.Windows.Media.Brushes.Transparent));
        meaningStyle.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0)));
        // While a row reports IsConcealed, the meaning button switches to a muted background and
        // text colour.
        var concealedTrigger = new DataTrigger { Binding = new System.Windows.Data.Binding(nameof(WordListRow.IsConcealed)), Value = true };
        concealedTrigger.Setters.Add(new Setter(BackgroundProperty, Brush("#EEF5FA")));
        concealedTrigger.Setters.Add(new Setter(ForegroundProperty, Brush("#809BB0")));
        meaningStyle.Triggers.Add(concealedTrigger);
        var meaningButton = new FrameworkElementFactory(typeof(Button));
        meaningButton.SetValue(StyleProperty, meaningStyle);
        // A Binding with no path binds Tag to the whole WordListRow, so the click handler can
        // reach the row object itself.
        meaningButton.SetBinding(TagProperty, new System.Windows.Data.Binding());
        meaningButton.SetValue(Control.PaddingProperty, new Thickness(7,7,7,7));
        meaningButton.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(nameof(WordListRow.MeaningTooltip)));
        var meaning = new FrameworkElementFactory(typeof(WordListMeaningText));
        meaning.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(WordListRow.DisplayMeaning)));
        meaning.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        meaningButton.AppendChild(meaning);
        meaningButton.AddHandler(Button.ClickEvent, new RoutedEventHandler((button, args) =>
        {
            // Showing or hiding one meaning changes only that row's data, and the trigger above
            // restyles it.
            if (button is not Button { Tag: WordListRow row }) return;
            row.ToggleMeaning();
            // Marking the click handled stops it from reaching other Click handlers further up the
            // tree.
            args.Handled = true;
        }));
        var meaningColumn = new GridViewColumn { Header = "释义", Width = 440, CellTemplate = new DataTemplate { VisualTree = meaningButton } };
        wordColumns.Columns.Add(meaningColumn);
        // Keep the explanation column filling any width not needed by the
        // words column.
        list.SizeChanged += (_, _) =>
        {
            // Guards against an unmeasured width. For example, with ActualWidth 684, a 17-pixel
            // scrollbar and the 190-pixel word column, the meaning column gets 684 − 17 − 190 − 2
            // = 475. Max(0, …) stops a narrow list from producing a negative width.
            if (double.IsFinite(list.ActualWidth))
                meaningColumn.Width = Math.Max(
                    0,
                    list.ActualWidth
                        - SystemParameters.VerticalScrollBarWidth
                        - wordColumns.Columns[0].Width
                        - 2);
        };
        var hint = InputDialog.Text("", false); hint.FontSize = 11; hint.Margin = new Thickness(0,11,0,0); Grid.SetRow(hint, 4); grid.Children.Add(hint);
        // The entries map ignores case, so "Apple" and "apple" resolve to the same row.
        view.entries = new Dictionary<string, WordListRow>(StringComparer.OrdinalIgnoreCase); view.meaningColumn = meaningColumn; view.list = list; view.filter = filter; view.count = count; view.refresh = refresh;
        view.practiceButton = practiceButton; view.hint = hint; view.sort = sort; view.direction = direction; view.conceal = conceal;
        practiceButton.Click += view.Practice;
        sort.SelectionChanged += view.ChangeSort;
        direction.Click += view.ToggleDirection;
        conceal.Checked += view.ToggleConceal; conceal.Unchecked += view.ToggleConceal;
        refresh.Click += view.RefreshClicked;
        filter.TextChanged += view.FilterChanged;
        // Existing bubbles remain bound to their word when refreshed data arrives.
        void OnStubbornChanged() => view.Render();
        StubbornChanged += OnStubbornChanged;
        // The registered names make these controls findable by name within the dialog's namescope.
        dialog.RegisterName("StubbornWordsList", list);
        dialog.RegisterName("StubbornFilter", filter);
        dialog.RegisterName("RefreshStubbornWords", refresh);
        dialog.RegisterName("StubbornListCount", count);
        dialog.RegisterName("StubbornSort", sort);
        dialog.RegisterName("StubbornSortDirection", direction);
        dialog.RegisterName("HideStubbornMeanings", conceal);
        dialog.RegisterName("StubbornOptions", sortRow);
        dialog.RegisterName("StubbornFlashcards", practiceButton);
        // The previous flag is restored on close, not reset to false. This keeps an enclosing
        // settings session intact if one was already active.
        var previousStubbornEditing = _editingSettings;
        _editingSettings = true;
        // ReleaseGlobalShortcut stops the actual hook, not only the
        // setting flag. Closing this modal restores it.
        ReleaseGlobalShortcut(); if (_hover != null) _hover.Enabled = false;
        try
        {
            // This refresh is not awaited. Its results arrive through StubbornChanged, while the
            // direct render below shows the data already loaded. Passing whether a previous error
            // exists lets the refresh react to it.
            RefreshStubbornWordsAsync(_stubbornError != null);
            OnStubbornChanged();
            // The finally block runs only once this call returns, which is when the dialog has
            // closed.
            PresentStubbornWords(dialog);
        }
        finally
        {
            // Unsubscribing keeps later refreshes from rendering into the closed dialog's view.
            StubbornChanged -= OnStubbornChanged;
            _stubbornDialog = null;
            _editingSettings = previousStubbornEditing;
            // Lookups are restored only when the app is not exiting and the window is visible.
            // They are also skipped if an outer settings session was already active, because that
            // session owns their restoration.
            if (!_exitRequested && IsVisible && !previousStubbornEditing)
            { RefreshGlobalShortcut(); RefreshDoubleCopy(); RefreshHoverLookup(); }
        }
        // The chosen word is searched only if the account version and credential key still match
        // the snapshots taken before the dialog opened.
        if (view.chosen is not null && accountVersion == _accountVersion
            && credentialKey == _tokens.CredentialKey)
        {
            await SearchAsync(view.chosen, true);
            // Read after the lookup, which stops any playing pronunciation when it starts.
            if (_preferences.StubbornReadAloud) ReadStubbornWord(view.chosen);
        }
    }

    // The hash is the cloud identity; a display rename must not clear other
    // accounts' immediately-databased confirmations. A token refresh keeps the
    // hash, allowing a restarted service to land with its existing learning.
    private bool LocallyConfirmedLearned(string word) =>
        _accountCredentialKey != null && _accountCredentialKey == _tokens.CredentialKey
        && _preferences.IsConfirmedLearned(_tokens.ActiveAccount?.Id, word);

    /// <summary>
    /// Saves a server-confirmed learned word for the active account. The preferences are written
    /// only when the word was not already confirmed, which avoids repeated saves.
    /// </summary>
    private void RememberLearnedWord(string word)
    {
        // This is the same credential-key guard LocallyConfirmedLearned uses, so stored
        // confirmations only ever come from the current credentials.
        if (_accountCredentialKey == null || _accountCredentialKey != _tokens.CredentialKey) return;
        var account = _tokens.ActiveAccount;
        if (account != null && !_preferences.IsConfirmedLearned(account.Id, word))
        {
            // Saving immediately lets the confirmation survive a restart.
            _preferences.ConfirmLearned(account.Id, word); _preferences.Save();
        }
    }

    /// <summary>
    /// Every 30 seconds the button is redrawn, which also detects a new day. A status re-read is
    /// started when the day has changed or the shown status has gone stale.
    /// </summary>
    private void StartTodayStudyClock()
    {
        _studyDayTimer = new()
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        _studyDayTimer.Tick += (_, _) =>
        {
            // The date is captured before the update, because UpdateTodayStudyButton may roll
            // _studyDate forward and clear the states.
            var date = _studyDate;
            UpdateTodayStudyButton();
            // Because && binds tighter than ||, the trigger is either a day change or "window
            // active and snapshot stale". Either way, no load may already be running, no add may
            // be in progress, and cloud access, a token and a valid word are all required.
            if ((date != _studyDate || IsActive && !FreshStudySnapshot(_word)) && _studyLoadingWord == null && !_adding
                && _ready && _allowCloud && _tokens.HasToken && ValidWord(_word))
            {
                // Date, focus or an expired token only needs another
                // server-verified read. It must not replay or claim a word.
                PrepareTodayStudyLookup(_word, _lookupCts?.Token ?? CancellationToken.None);
                // The returned task is discarded on purpose; the retry's outcome shows up only
                // through the button state.
                _ = RetryTodayStudyStatusAsync(_word);
            }
        };
        _studyDayTimer.Start();
    }

    private void UpdateTodayStudyButton()
    {
        // The day is computed at a fixed UTC+8 offset. For example, 16:30 UTC is 00:30 the next
        // day here, so the study day rolls over at 16:00 UTC.
        var beijingToday = DateOnly.FromDateTime(
            DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).DateTime);
        if (beijingToday != _studyDate)
        {
            _studyDate = beijingToday;
            // Stored statuses belong to one study day, so all of them are dropped when it changes.
            _todayStudyStates.Clear();
        }
        _todayStudyStates.TryGetValue(_word, out var study);
        var localConfirmation = LocallyConfirmedLearned(_word);
        // A local learned confirmation overrides whatever the server last reported.
        var status = localConfirmation ? TodayStudyStatus.AlreadyLearned : study?.Status;
        var planned = status is TodayStudyStatus.Added or TodayStudyStatus.AlreadyToday or TodayStudyStatus.Planned;
        var learned = status == TodayStudyStatus.AlreadyLearned;
        var verifying = status == TodayStudyStatus.PendingVerification;
        var syncRequired = status == TodayStudyStatus.SyncRequired;
        // Loading, failure and missing states are all suppressed while a local confirmation
        // exists.
        var loading = !localConfirmation && _studyLoadingWord == _word;
        var failed = !localConfirmation && study?.Error != null;
        var missing = !localConfirmation && study?.Missing == true;
        // The label is chosen by priority. An add in flight wins, then loading, planned, learned,
        // missing, failed, sync-required and verifying, and the add prompt is the fallback.
        AddTodayButton.Content = _studyWordInFlight == _word ? "正在处理…"
            : loading ? "正在获取学习状态…" : planned ? "已计划新学" : learned ? "已学过"
            : missing ? "墨墨未收录" : failed ? "重新获取学习状态" : syncRequired ? "核对学习记录"
            : verifying ? "核对今日新学" : "＋ 今日新学";
        // The failed, sync-required and verifying states stay clickable so the user can re-check
        // them. Planned, learned and missing words can never be added again.
        AddTodayButton.IsEnabled = _ready && _allowCloud && !_adding && !_refreshing && !loading
            && ValidWord(_word) && !planned && !learned && !missing;
        // The tooltip checks local confirmation first. The study! dereference is only reached when
        // failed is true, which means study is not null.
        AddTodayButton.ToolTip = localConfirmation ? "已在当前账号确认学过，不会再次加入今日新学。"
            : failed ? study!.Error + "\n点击可刷新学习状态，不会重复添加。"
            : missing ? "墨墨词库未收录此拼写。"
            : learned ? "该词已有实际学习记录，不能重新作为新学单词添加。"
            : planned ? "已加入新学计划，尚未学习；手机端完成自动同步后状态会刷新。"
            : syncRequired ? "暂时无法确认学习记录，点击可重新核对，不会重复添加。"
            : verifying ? "学习状态还未同步，点击可刷新，不会重复添加。" : "将单词加入墨墨今日新学。";
    }

    // A successful write can race a slower read. Suppress that read briefly so
    // its older "not added" answer cannot erase the local Beijing-day success.
    private bool FreshStudySnapshot(string word) => LocallyConfirmedLearned(word)
        || (_todayStudyStates.TryGetValue(word, out var state) && state.Error == null
        && DateTime.UtcNow - state.CheckedAt < TimeSpan.FromSeconds(15));

    /// <summary>
    /// Sets up the next status read for a word. It cancels and disposes the previous source and
    /// bumps the read version so that any running load sees itself as stale.
    /// </summary>
    private void PrepareTodayStudyLookup(string word, CancellationToken cancellation)
    {
        // Each search needs its own requests. Linking to the application-long
        // token would reject (not merge) later calls and leave it permanently
        // canceled. The account token still aborts when credentials change.
        _studyLoadCts?.Cancel(); _studyLoadCts?.Dispose();
        _studyReadVersion++;
        // The new source cancels if either the caller's token or the account token fires.
        _studyLoadCts = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _accountCts!.Token);
        // This first redraw can roll the day and clear _todayStudyStates before FreshStudySnapshot
        // is consulted. The second redraw then shows the loading state.
        UpdateTodayStudyButton();
        // No progress is shown when there is no cloud or token, when a snapshot is still fresh, or
        // when an add for this word is already in flight.
        _studyLoadingWord = _allowCloud && _tokens.HasToken && !FreshStudySnapshot(word) && _studyWordInFlight != word ? word : null;
        UpdateTodayStudyButton();
    }

    private void FailTodayStudyLookup(string word, Exception error)
    {
        // Failures for a word that is no longer displayed are dropped.
        if (word != _word) return;
        // Stores an error snapshot with no status and Missing set to false. A snapshot with an
        // error never counts as fresh, so the next tick may retry.
        _todayStudyStates[word] = new(DateTime.UtcNow, null, UserError(error), false);
        _studyLoadingWord = null; UpdateTodayStudyButton();
    }

    /// <summary>
    /// Reads today's study status for the displayed word and stores it, unless a newer lookup, word
    /// or account has taken over in the meantime.
    /// </summary>
    private async Task LoadTodayStudyStatusAsync(string word, Vocabulary? vocabulary)
    {
        if (word != _word || !_allowCloud || !_tokens.HasToken) return;
        // A fresh snapshot or an in-flight add makes a read unnecessary, so only the loading
        // indicator is cleared.
        if (FreshStudySnapshot(word) || _studyWordInFlight == word)
        {
            _studyLoadingWord = null; UpdateTodayStudyButton(); return;
        }
        // Only the newest lookup may show progress or store its result. Aborting
        // the older literal request stops it instead of letting it also claim or
        // verify; direct callers without a preparation token keep a safe read.
        var version = _studyReadVersion;
        var account = _accountVersion;
        // Without a prepared source, the read is still cancelled by an account change.
        var cancellation = _studyLoadCts?.Token ?? _accountCts!.Token;
        _studyLoadingWord = word;
        UpdateTodayStudyButton();
        try
        {
            TodayStudyStatus status;
            // A null vocabulary means the spelling is unknown. It is recorded as Missing without
            // any request, and the finally block still clears the loading state.
            if (vocabulary == null)
            {
                if (IsWordRequestCurrent()) _todayStudyStates[word] = new(DateTime.UtcNow, null, null, true);
                return;
            }
            status = await _api.GetTodayStudyStatusAsync(vocabulary, cancellation);
            // A result that arrives after the word, version or account changed is discarded.
            if (!IsWordRequestCurrent()) return;
            // A queued plan is server-visible before the phone is learned; an
            // older empty read must not make the button falsely invite double-add.
            if (_todayStudyStates.TryGetValue(word, out var current))
            {
                // A learned state is sticky: once recorded, no later read can downgrade it.
                if (current.Status == TodayStudyStatus.AlreadyLearned)
                    status = TodayStudyStatus.AlreadyLearned;
                // Server-backed local verification retains the same word and
                // Beijing day.
                else if (status == TodayStudyStatus.NotAdded
                    && current.Status == TodayStudyStatus.PendingVerification)
                    status = TodayStudyStatus.PendingVerification;
            }
            // Recording a learned word also saves it locally for the current account.
            if (status == TodayStudyStatus.AlreadyLearned) RememberLearnedWord(word);
            // The new CheckedAt timestamp starts the 15-second window in which FreshStudySnapshot
            // suppresses re-reads.
            _todayStudyStates[word] = new(DateTime.UtcNow, status, null, false);
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // Cancellation is swallowed silently. Other errors are stored and reported to the
            // account display, but only when this request is still current.
            if (IsWordRequestCurrent()) { _todayStudyStates[word] = new(DateTime.UtcNow, null, UserError(error), false); SetAccountError(error); }
        }
        finally
        {
            // Only the current request clears the loading state. A stale one would otherwise hide
            // the progress of the newer read.
            if (IsWordRequestCurrent()) { _studyLoadingWord = null; UpdateTodayStudyButton(); }
        }

        // A request stays current only while the same word is shown, no newer read has been
        // prepared, and the account version is unchanged.
        bool IsWordRequestCurrent() => word == _word && version == _studyReadVersion && account == _accountVersion;
    }
}
