/*
 * Handles the "today's new study" side of the main window: retrying a failed study-status lookup
 * for the current word, adding that word to today's new study through the API, and building the
 * today's-study dialog. The retry and the add handler both snapshot _accountVersion,
 * _studyReadVersion and the word before awaiting, and only apply results or errors if those still
 * match afterwards, so a late answer for an older word or account is dropped. The add handler
 * raises _adding, _studyWordInFlight and the cloud-write busy state before its first await and
 * clears them in finally. The dialog handler builds a resizable dialog with a due-words panel and
 * an add panel, wires their events to shared local state, and blocks in ShowDialog until the
 * dialog closes or the account token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using MemoLex.Services;

namespace MemoLex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reuses the cached vocabulary or resolves the word again, then reloads its status; the load
    /// runs only if the word, account and read version are unchanged after the resolve.
    /// </summary>
    private async Task RetryTodayStudyStatusAsync(string word)
    {
        var account = _accountVersion;
        var version = _studyReadVersion;
        // Prefers the pending study-load token so a newer load or add can cancel this retry;
        // otherwise it falls back to the account token, which must already exist.
        var cancellation = _studyLoadCts?.Token ?? _accountCts!.Token;
        try
        {
            // The spelling match ignores case, so a cached "Apple" is reused for "apple" without a
            // network call.
            var resolved = _vocabulary?.Spelling.Equals(word, StringComparison.OrdinalIgnoreCase) == true
                ? _vocabulary
                : await _api.ResolveWordAsync(word, cancellation);
            // The check against _word is exact and case-sensitive, unlike the spelling match
            // above.
            if (!cancellation.IsCancellationRequested && account == _accountVersion &&
                version == _studyReadVersion && word == _word)
            {
                _vocabulary = resolved;
                await LoadTodayStudyStatusAsync(word, resolved);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            // Errors are shown only while the same word and account are current; a stale failure
            // is ignored.
            if (account == _accountVersion && version == _studyReadVersion && word == _word)
            {
                FailTodayStudyLookup(word, error);
                SetAccountError(error);
            }
        }
    }

    /// <summary>
    /// The guards run in order: a locally confirmed word only refreshes the button, busy or invalid
    /// states return silently, settled cached statuses return, a missing token opens the account
    /// flow, and a cached error triggers a lookup retry instead of a write.
    /// </summary>
    private async void AddTodayButton_Click(object sender, RoutedEventArgs e)
    {
        if (LocallyConfirmedLearned(_word))
        {
            UpdateTodayStudyButton();
            return;
        }
        // Returns while offline, not ready, during another add or refresh, while this word's
        // status is still loading, or for an invalid word; the _adding check blocks a second click
        // during an add.
        if (!_ready || !_allowCloud || _adding || _refreshing ||
            _studyLoadingWord == _word || !ValidWord(_word)) return;
        UpdateTodayStudyButton();
        // When no entry exists, cachedStudyState stays null, so studyStatus is null and falls
        // through to a normal add.
        _todayStudyStates.TryGetValue(_word, out var cachedStudyState);
        var studyStatus = cachedStudyState?.Status;
        // These statuses, or a word marked missing, already settle the word, so no cloud write is
        // made.
        if (studyStatus is TodayStudyStatus.Added or TodayStudyStatus.AlreadyToday
            or TodayStudyStatus.AlreadyLearned or TodayStudyStatus.Planned ||
            cachedStudyState?.Missing == true) return;
        if (!_tokens.HasToken)
        {
            AccountButton_Click(this, new RoutedEventArgs());
            return;
        }
        // Drops the cached error and looks the status up again; the click does not add anything on
        // this path.
        if (cachedStudyState?.Error != null)
        {
            _todayStudyStates.Remove(_word);
            PrepareTodayStudyLookup(_word, _lookupCts?.Token ?? CancellationToken.None);
            await RetryTodayStudyStatusAsync(_word);
            return;
        }
        var word = _word;
        var date = _studyDate;
        var account = _accountVersion;
        // For PendingVerification or SyncRequired the API is asked only to verify, and the
        // confirmation prompt is skipped.
        var verifyOnly = studyStatus is TodayStudyStatus.PendingVerification or
            TodayStudyStatus.SyncRequired;
        _adding = true;
        SetCloudWriteBusy(true);
        AddButton.IsEnabled = false;
        string? message = null;
        try
        {
            // Declining the prompt sets a cancel message; the return still runs finally, which
            // clears the flags and shows it.
            if (!verifyOnly && !ConfirmTodayStudy(this, word))
            {
                message = $"已取消将「{word}」添加到今日新学。";
                return;
            }
            // Bumping the read version and cancelling the pending load makes any running status
            // load or retry discard its result, so it cannot overwrite the add's outcome.
            _studyReadVersion++;
            _studyLoadCts?.Cancel();
            _studyLoadingWord = null;
            _studyWordInFlight = word;
            // The previous source is disposed before it is replaced; the new one is linked to the
            // account token so an account change cancels the write.
            _studyCts?.Dispose();
            _studyCts = CancellationTokenSource.CreateLinkedTokenSource(_accountCts!.Token);
            UpdateTodayStudyButton();
            StatusText.Text = verifyOnly
                ? $"正在核对「{word}」的今日新学状态…"
                : $"正在将「{word}」添加到今日新学…";
            var token = _studyCts.Token;
            var vocabulary = _vocabulary?.Spelling.Equals(word, StringComparison.OrdinalIgnoreCase) == true
                ? _vocabulary
                : await _api.ResolveWordAsync(word, token);
            // A word the API does not know becomes an exception whose message reaches the user
            // through the general catch.
            if (vocabulary == null)
                throw new MaiMemoException("墨墨未收录这个单词，请检查拼写。");
            var result = await _api.AddToTodayAsync(vocabulary, verifyOnly, token);
            // The result is cached under the word with a UTC timestamp only if the study date and
            // account are unchanged; AlreadyLearned is also remembered locally.
            if (date == _studyDate && account == _accountVersion)
            {
                if (result.Status == TodayStudyStatus.AlreadyLearned)
                    RememberLearnedWord(word);
                _todayStudyStates[word] = new StudyWordSnapshot(DateTime.UtcNow, result.Status);
            }
            // Maps each status to a message; for any other status, AddedCount 1 means the word
            // reached the plan but is unconfirmed, while any other count leaves the outcome
            // unknown.
            message = result.Status switch
            {
                TodayStudyStatus.Added => $"「{word}」已加入今日新学。",
                TodayStudyStatus.AlreadyToday => $"「{word}」已计划新学，不会重复添加。",
                TodayStudyStatus.Planned => $"「{word}」已计划新学，手机端同步后可查看今日安排。",
                TodayStudyStatus.SyncRequired =>
                    $"「{word}」的学习记录还未同步。请先在墨墨 App 同步，再点击核对，不会重复添加。",
                TodayStudyStatus.AlreadyLearned =>
                    $"「{word}」已学过或已安排今日复习，无需再加入新学。",
                TodayStudyStatus.NotAdded =>
                    $"墨墨本次未添加「{word}」；该词可能已在计划中，或单词上限不足。",
                _ => result.AddedCount == 1
                    ? $"「{word}」已加入学习计划。请在墨墨 App 同步后，点击核对今日安排。"
                    : $"「{word}」是否加入今日新学还未确认。请在墨墨 App 同步后，点击核对。"
            };
        }
        catch (OperationCanceledException)
        {
            // After cancellation the request may already have reached the server, so the message
            // asks the user to check there.
            message = "今日新学操作已取消，请在墨墨核对结果。";
        }
        catch (Exception error)
        {
            message = UserError(error);
            SetAccountError(error);
        }
        finally
        {
            _adding = false;
            _studyWordInFlight = null;
            SetCloudWriteBusy(false);
            await UpdateMembershipAsync();
            UpdateTodayStudyButton();
            if (message != null) StatusText.Text = message;
        }
    }

    /// <summary>
    /// Offline only shows a hint and a missing token opens the account settings; otherwise it
    /// builds the dialog and shows it modally.
    /// </summary>
    private void TodayPlanButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_allowCloud)
        {
            StatusText.Text = "联网后可查看今日学习";
            return;
        }
        if (!_tokens.HasToken)
        {
            EditSettings("墨墨账号");
            return;
        }
        // The session is linked to the account token; this method disposes it, and the
        // registration below, when ShowDialog returns.
        using var session = CancellationTokenSource.CreateLinkedTokenSource(_accountCts!.Token);
        var cancellation = session.Token;
        var dialog = InputDialog.Shell(this, "今日学习", out var dialogBody);
        dialog.SizeToContent = SizeToContent.Manual;
        dialog.ResizeMode = ResizeMode.CanResizeWithGrip;
        // The size is capped by the work area, e.g. a 800-pixel-wide work area gives 770 rather
        // than 820.
        dialog.Width = Math.Min(820, SystemParameters.WorkArea.Width - 30);
        dialog.Height = Math.Min(760, SystemParameters.WorkArea.Height - 24);
        dialog.MinWidth = 570;
        dialog.MinHeight = 495;
        WindowChrome.GetWindowChrome(dialog).ResizeBorderThickness = new Thickness(6);
        // An account cancellation closes the dialog if it is still open, which makes ShowDialog
        // return.
        using var registration = cancellation.Register(() => { if (dialog.IsVisible) dialog.Close(); });
        // Rows: summary header, tab header, content (takes remaining height), status text.
        var rows = BuildRows(new Thickness(16, 10, 16, 10),
            GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto);
        InputDialog.SetBody(dialog, rows);
        var rhythmShell = new Border
        {
            Background = Brush("#F4FAFF"), BorderBrush = Brush("#DAEAF7"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11), Padding = new Thickness(14, 10, 14, 11),
            Margin = new Thickness(0, 0, 0, 10)
        };
        var rhythmPanel = new StackPanel();
        rhythmShell.Child = rhythmPanel;
        var headerRow = new DockPanel();
        var refresh = new Button { Content = "刷新", Padding = new Thickness(11, 5, 11, 5),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        DockPanel.SetDock(refresh, Dock.Right);
        headerRow.Children.Add(refresh);
        var overview = InputDialog.Text("正在读取今日学习…", true);
        overview.VerticalAlignment = VerticalAlignment.Center;
        overview.FontSize = 13; overview.FontWeight = FontWeights.SemiBold;
        overview.Foreground = Brush("#163952"); overview.LineHeight = 19;
        headerRow.Children.Add(overview);
        rhythmPanel.Children.Add(headerRow);
        var studyTrack = new Border
        {
            Height = 6, CornerRadius = new CornerRadius(3), Background = Brush("#DFEEF9"),
            Margin = new Thickness(0, 8, 0, 0), ClipToBounds = true
        };
        var studyFill = new Border
        {
            Height = 6, Width = 0, HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(3),
            Background = new System.Windows.Media.LinearGradientBrush(
                System.Windows.Media.Color.FromRgb(52, 188, 252), System.Windows.Media.Color.FromRgb(13, 133, 193),
                new System.Windows.Point(0, 0), new System.Windows.Point(1, 0))
        };
        studyTrack.Child = studyFill;
        rhythmPanel.Children.Add(studyTrack);
        rows.Children.Add(rhythmShell);
        var rhythmStudyShell = new Border
        {
            Background = Brush("#F7FBFE"), BorderBrush = Brush("#DFEAF3"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(9)
        };
        // The due panel and the add panel are both placed in this grid's single cell.
        var rhythmStudyHost = new Grid();
        rhythmStudyShell.Child = rhythmStudyHost;
        Grid.SetRow(rhythmStudyShell, 2);
        rows.Children.Add(rhythmStudyShell);
        var status = InputDialog.Text("", true);
        status.Margin = new Thickness(0, 5, 0, 0);
        status.LineHeight = 18;
        Grid.SetRow(status, 3);
        rows.Children.Add(status);

        var duePanel = BuildRows(new Thickness(0), GridLength.Auto, new GridLength(1, GridUnitType.Star));
        var addPanel = BuildRows(new Thickness(0),
            GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto);
        rhythmStudyHost.Children.Add(duePanel);
        rhythmStudyHost.Children.Add(addPanel);

        // dueFilter and tab are segment indexes; queries holds one search text per tab so
        // switching tabs keeps each tab's query.
        var dueFilter = 0;
        var tab = 0;
        string[] queries = ["", ""];
        var due = StudyList(true);
        Grid.SetRow(due, 1);
        duePanel.Children.Add(due);
        // The empty-state text overlays the list in the same row and is not hit-testable, so
        // clicks pass through to the list.
        var dueEmpty = InputDialog.Text("", true);
        dueEmpty.Margin = new Thickness(10, 36, 10, 0);
        dueEmpty.VerticalAlignment = VerticalAlignment.Top;
        dueEmpty.IsHitTestVisible = false;
        Grid.SetRow(dueEmpty, 1);
        duePanel.Children.Add(dueEmpty);

        var candidateHeader = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
        var conceal = new CheckBox { Content = "遮住释义", VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0) };
        DockPanel.SetDock(conceal, Dock.Right);
        candidateHeader.Children.Add(conceal);
        var searchLabel = InputDialog.Text("搜索", true);
        searchLabel.VerticalAlignment = VerticalAlignment.Center;
        searchLabel.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(searchLabel, Dock.Left);
        candidateHeader.Children.Add(searchLabel);
        var search = new TextBox { ToolTip = "搜索单词或释义", MinHeight = 30,
            Padding = new Thickness(9, 4, 9, 4) };
        System.Windows.Automation.AutomationProperties.SetName(search, "搜索单词或释义");
        candidateHeader.Children.Add(search);
        var candidateTools = new DockPanel { Margin = new Thickness(0, 0, 0, 7) };
        addPanel.Children.Add(candidateTools);
        var manualButton = new Button { Content = "手动输入", Padding = new Thickness(10, 5, 10, 5),
            VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(manualButton, Dock.Right);
        candidateTools.Children.Add(manualButton);
        var wordbookActions = new WrapPanel();
        candidateTools.Children.Add(wordbookActions);
        // The combo box shows each Wordbook's Title.
        var pads = new ComboBox { DisplayMemberPath = nameof(Wordbook.Title),
            MinWidth = 136, MaxWidth = 180, Height = 30, Margin = new Thickness(0, 0, 6, 0) };
        wordbookActions.Children.Add(pads);
        var loadPad = StudyButton("读取词本", wordbookActions);
        // MaxLength 4 limits the random count to four typed characters.
        var count = new TextBox { Width = 47, Height = 30, MaxLength = 4, ToolTip = "随机选词数量",
            Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 6, 0) };
        wordbookActions.Children.Add(count);
        var random = StudyButton("随机选词", wordbookActions);
        var manualRow = new DockPanel { Margin = new Thickness(0, 0, 0, 7), Visibility = Visibility.Collapsed };
        Grid.SetRow(manualRow, 1);
        addPanel.Children.Add(manualRow);
        var stageWords = new Button { Content = "选入待确认", Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(stageWords, Dock.Right);
        manualRow.Children.Add(stageWords);
        var input = new TextBox { AcceptsReturn = true, Height = 46, Padding = new Thickness(9, 4, 9, 4),
            TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            ToolTip = "手动输入英文单词或短语，换行或用逗号分隔" };
        System.Windows.Automation.AutomationProperties.SetName(input, "手动输入英文单词或短语");
        manualRow.Children.Add(input);
        // Toggles between Manual and Browse modes, showing or hiding the input row and switching
        // the combo box to the matching wordbook id before updating the mode state.
        manualButton.Click += (_, _) =>
        {
            if (mode != AddMode.Manual)
            {
                mode = AddMode.Manual;
                manualRow.Visibility = Visibility.Visible;
                pads.SelectedValue = ManualWordbookId;
                input.Focus();
            }
            else
            {
                mode = AddMode.Browse;
                manualRow.Visibility = Visibility.Collapsed;
                pads.SelectedValue = ReadWordbookId;
            }
            UpdateModeState();
        };
        var choices = StudyList(false);
        choices.SelectionMode = System.Windows.Controls.SelectionMode.Extended;
        Grid.SetRow(choices, 2);
        addPanel.Children.Add(choices);
        var choicesEmpty = InputDialog.Text("", true);
        choicesEmpty.Margin = new Thickness(10, 36, 10, 0);
        choicesEmpty.VerticalAlignment = VerticalAlignment.Top;
        choicesEmpty.IsHitTestVisible = false;
        Grid.SetRow(choicesEmpty, 2);
        addPanel.Children.Add(choicesEmpty);

        var confirmation = new DockPanel { Margin = new Thickness(0, 7, 0, 0) };
        Grid.SetRow(confirmation, 3);
        addPanel.Children.Add(confirmation);
        var confirm = new Button { Content = "确认添加", Style = (Style)FindResource("AccentButton"),
            Padding = new Thickness(10, 5, 10, 5) };
        DockPanel.SetDock(confirm, Dock.Right);
        confirmation.Children.Add(confirm);
        var candidateActions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(candidateActions, Dock.Left);
        confirmation.Children.Add(candidateActions);
        var selectAll = StudyButton("全选当前结果", candidateActions);
        var clear = StudyButton("清除选择", candidateActions);
        var selection = InputDialog.Text("已选 0 词", true);
        selection.VerticalAlignment = VerticalAlignment.Center;
        selection.TextWrapping = TextWrapping.NoWrap;
        selection.TextTrimming = TextTrimming.CharacterEllipsis;
        selection.ToolTip = "按住 Ctrl 多选，按住 Shift 连选";
        confirmation.Children.Add(selection);

        TodayStudyPlan? plan = null;
        // Word keys in eligible, submitted and cloudIds compare ordinally; meanings ignores case.
        var eligible = new Dictionary<string, Vocabulary>(StringComparer.Ordinal);
        var submitted = new HashSet<string>(StringComparer.Ordinal);
        var cloudIds = new HashSet<string>(StringComparer.Ordinal);
        var meanings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        IReadOnlyList<WordListRow> dueRows = [];
        IReadOnlyList<WordListRow> candidateRows = [];
        object? loadedPad = null;
        var busy = false;
        var writing = false;
        // Set around bulk selection so UpdateSelection is called once afterwards.
        var updatingSelection = false;

        var taskTabs = StudySegments(["待学词汇", "加入新学"], SwitchTab);
        var contentHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 7) };
        taskTabs.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(taskTabs, Dock.Left);
        contentHeader.Children.Add(taskTabs);
        contentHeader.Children.Add(candidateHeader);
        Grid.SetRow(contentHeader, 1);
        rows.Children.Add(contentHeader);
        duePanel.Children.Add(StudySegments(["全部待学", "待新学", "待复习"],
            selected => { dueFilter = selected; RenderStudy(); }));
        studyTrack.SizeChanged += (_, _) => LayoutStudyRhythm();
        dialog.Loaded += (_, _) =>
        {
            if (dialog.WindowState == WindowState.Maximized) dialog.WindowState = WindowState.Normal;
            EnsureWindowInViewport(dialog);
            SelfTestEscapeRouting(dialog);
        };
        refresh.Click += async (_, _) => await LoadStudyOverviewAsync();
        // The typed text is always stored for the current tab, but the list re-renders only when
        // fitting is set and the mode is Browse.
        search.TextChanged += (_, _) =>
        {
            queries[tab] = search.Text;
            if (fitting && mode == AddMode.Browse) RenderStudy();
        };
        conceal.Checked += (_, _) => RenderStudy();
        conceal.Unchecked += (_, _) => RenderStudy();
        choices.SelectionChanged += (_, _) => UpdateSelection();
        selectAll.Click += (_, _) =>
        {
            updatingSelection = true;
            choices.SelectAll();
            updatingSelection = false;
            UpdateSelection();
        };
        clear.Click += (_, _) =>
        {
            updatingSelection = true;
            choices.UnselectAll();
            updatingSelection = false;
            UpdateSelection();
        };
        choices.PreviewKeyDown += (_, key) => KeyboardNavigation.ScrollListBoxRows(choices, key);
        input.TextChanged += (_, _) =>
        {
            if (mode == AddMode.Manual) StageEntries();
        };
        // Ignored outside Browse mode; loadedPad is cleared when the newly selected value fails
        // StudySelected and equals it, then an empty candidate set is submitted.
        pads.SelectionChanged += (_, _) =>
        {
            if (mode != AddMode.Browse) return;
            manualRow.Visibility = Visibility.Collapsed;
            if (!StudySelected(pads.SelectedValue) && loadedPad == pads.SelectedValue)
                loadedPad = null;
            SubmitCandidates(new HashSet<string>());
        };
        loadPad.Click += async (_, _) =>
        {
            mode = AddMode.Browse;
            manualRow.Visibility = Visibility.Collapsed;
            await LoadPadAsync(false);
        };
        random.Click += async (_, _) =>
        {
            mode = AddMode.Browse;
            manualRow.Visibility = Visibility.Collapsed;
            await LoadRandomAsync();
        };
        // Switching to Manual mode here also stages whatever has already been typed.
        stageWords.Click += (_, _) => { mode = AddMode.Manual; StageEntries(); };
        confirm.Click += async (_, _) => await AddSelectedAsync();
        // Closing is cancelled whenever CanClose returns false.
        dialog.Closing += (_, e) => e.Cancel = !CanClose();
        // Both flags are reset once the dialog has closed.
        dialog.Closed += (_, _) => { fitting = false; abandoned = false; };
        // The first render starts without being awaited, so ShowDialog can open the dialog while
        // data loads.
        _ = RenderStudyAsync(new HashSet<string>());
        dialog.ShowDialog();
    }

    /// <summary>
    /// Adds one row per height in order, e.g. three heights give rows 0, 1 and 2 for Grid.SetRow.
    /// </summary>
    private static Grid BuildRows(Thickness margin, params GridLength[] heights)
    {
        var grid = new Grid { Margin = margin };
        foreach (var height in heights) grid.RowDefinitions.Add(new RowDefinition { Height = height });
        return grid;
    }
}
