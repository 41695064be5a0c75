/*
 * Adds the current word to the signed-in account's list of words for new study today, and builds
 * the modal "today's study" planner dialog. Both cloud paths store the version counters and study
 * date before each await and compare them afterwards, so a result that arrives after the account,
 * word or study day has changed is dropped rather than written into `_todayStudyStates`. The add
 * handler runs through a series of gates first: a local learned check, readiness flags, the cached
 * snapshot and the token. Only then does it resolve the word and call `AddToTodayAsync`, and the
 * status it gets back is turned into a user message. The planner handler builds the whole dialog
 * in code on a `StudyPlannerPanel`, wires its handlers and shows it modally. It then disposes the
 * cancellation registration and the linked session in nested `finally` blocks.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using MemoLex.Services;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;

namespace MemoLex;

public partial class MainWindow
{
    /// <summary>
    /// Reads the today status again for `word` after an earlier failed lookup. Nothing is returned;
    /// the outcome reaches the UI only through `LoadTodayStudyStatusAsync` or the error path.
    /// </summary>
    private async Task RetryTodayStudyStatusAsync(string word)
    {
        // Both versions are captured before any await so the checks below can tell whether another
        // action overtook this one.
        var account = _accountVersion;
        var version = _studyReadVersion;
        // Uses the current study-load token when one exists, so a new save that cancels
        // `_studyLoadCts` also stops this retry. Otherwise the account token is used.
        var cancellation = _studyLoadCts?.Token ?? _accountCts.Token;
        try
        {
            // Reuses the cached vocabulary when its spelling matches case-insensitively, which
            // saves a resolve call. For example, a cached "Apple" serves the word "apple".
            var vocabulary = _vocabulary?.Spelling.Equals(word, StringComparison.OrdinalIgnoreCase) == true
                ? _vocabulary
                : await _api.ResolveWordAsync(word, cancellation);
            // Drops the result if any of these changed during the await. For instance, if the user
            // moves to another word while the resolve is in flight, `_word` no longer equals
            // `word` and nothing is cached or loaded.
            if (cancellation.IsCancellationRequested || account != _accountVersion
                || version != _studyReadVersion || word != _word)
            {
                return;
            }

            // The cache is updated only after the staleness check passes, so a stale resolve never
            // replaces the vocabulary for the current word.
            _vocabulary = vocabulary;
            await LoadTodayStudyStatusAsync(word, vocabulary);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Errors are shown only while this retry is still current, so an outdated failure
            // cannot overwrite the state of a newer word or account.
            if (account == _accountVersion && version == _studyReadVersion && word == _word)
            {
                FailTodayStudyLookup(word, exception);
                SetAccountError(exception);
            }
        }
    }

    /// <summary>
    /// Entry point for the add-to-today button. Depending on the cached snapshot, a click either
    /// does nothing, opens the account flow, retries a failed lookup, or writes to (or only
    /// verifies against) the cloud.
    /// </summary>
    private async void AddTodayButton_Click(object sender, RoutedEventArgs e)
    {
        // A word already confirmed as learned locally never triggers a cloud call; the button
        // state is just refreshed.
        if (LocallyConfirmedLearned(_word))
        {
            UpdateTodayStudyButton();
            return;
        }

        // `_adding` blocks a second click while a write is in flight, and `_studyLoadingWord ==
        // _word` blocks clicks while this word's status is still being read.
        if (!_ready || !_allowCloud || _adding || _refreshing || _studyLoadingWord == _word || !ValidWord(_word))
        {
            return;
        }

        UpdateTodayStudyButton();
        _todayStudyStates.TryGetValue(_word, out var snapshot);
        var state = snapshot?.Status;
        // These states mean the word is already handled, and `Missing` means it was not found, so
        // a click does nothing.
        if (state is TodayStudyStatus.Added or TodayStudyStatus.AlreadyToday or TodayStudyStatus.AlreadyLearned
            or TodayStudyStatus.Planned
            || snapshot?.Missing == true)
        {
            return;
        }

        if (!_tokens.HasToken)
        {
            AccountButton_Click(this, new RoutedEventArgs());
            return;
        }

        // A snapshot that carries an error makes the click act as a retry. The snapshot is removed
        // and the status is looked up again instead of writing.
        if (snapshot?.Error != null)
        {
            _todayStudyStates.Remove(_word);
            PrepareTodayStudyLookup(_word, _lookupCts?.Token ?? CancellationToken.None);
            await RetryTodayStudyStatusAsync(_word);
            return;
        }

        // Word, study date and account version are fixed here so that the checks after the await
        // compare against the values at click time.
        var word = _word!;
        var date = _studyDate;
        var account = _accountVersion;
        // For words waiting on verification or sync, the call is only a check. It skips the
        // confirmation prompt and passes `verifyOnly` to the API.
        var verifyOnly = state is TodayStudyStatus.PendingVerification or TodayStudyStatus.SyncRequired;
        _adding = true;
        SetCloudWriteBusy(true);
        AddButton.IsEnabled = false;
        // A null `result` leaves the status text as it is; the `finally` block writes a message
        // only when one was set.
        string? result = null;
        try
        {
            // Declining the prompt returns early, but the `finally` block still resets the flags
            // and shows the cancellation message.
            if (!verifyOnly && !ConfirmTodayStudy(this, word))
            {
                result = $"已取消将「{word}」添加到今日新学。";
                return;
            }

            // Raising `_studyReadVersion` and cancelling the read makes any in-flight status
            // lookup discard its result, so the save does not wait on or race with it.
            _studyReadVersion++;
            _studyLoadCts?.Cancel();
            _studyLoadingWord = null; // Cancel the read instead of making save wait for it.
            _studyWordInFlight = word;
            _studyCts?.Dispose();
            // Each write gets a fresh source linked to the account token, so signing out cancels
            // it. The previous source is disposed first.
            _studyCts = CancellationTokenSource.CreateLinkedTokenSource(_accountCts.Token);
            UpdateTodayStudyButton();
            StatusText.Text = verifyOnly
                ? $"正在核对「{word}」的今日新学状态…"
                : $"正在将「{word}」添加到今日新学…";
            var token = _studyCts.Token;
            var vocabulary = _vocabulary?.Spelling.Equals(word, StringComparison.OrdinalIgnoreCase) == true
                ? _vocabulary
                : await _api.ResolveWordAsync(word, token);
            // A word the service cannot resolve is turned into a NotFound exception, so the shared
            // catch reports it through `UserError`.
            if (vocabulary == null)
            {
                throw new MaiMemoException("墨墨未收录这个单词，请检查拼写。", System.Net.HttpStatusCode.NotFound);
            }

            var saved = await _api.AddToTodayAsync(vocabulary, verifyOnly, token);
            // The snapshot is cached only if the study day and account are unchanged. If the day
            // rolls over during the call, the returned status is not stored against the new day.
            if (date == _studyDate && account == _accountVersion)
            {
                if (saved.Status == TodayStudyStatus.AlreadyLearned)
                {
                    RememberLearnedWord(word);
                }
                // The snapshot records the UTC time, the returned status, no error and
                // not-missing.
                _todayStudyStates[word] = new StudyWordSnapshot(DateTime.UtcNow, saved.Status, null, false);
            }

            // The default branch covers any other status. `AddedCount == 1` separates "added to
            // the plan but not confirmed for today" from a fully unconfirmed outcome.
            result = saved.Status switch
            {
                TodayStudyStatus.Added => $"「{word}」已加入今日新学。",
                TodayStudyStatus.AlreadyToday => $"「{word}」已计划新学，不会重复添加。",
                TodayStudyStatus.Planned => $"「{word}」已计划新学，手机端同步后可查看今日安排。",
                TodayStudyStatus.SyncRequired => $"「{word}」的学习记录还未同步。请先在墨墨 App 同步，再点击核对，不会重复添加。",
                TodayStudyStatus.AlreadyLearned => $"「{word}」已学过或已安排今日复习，无需再加入新学。",
                TodayStudyStatus.NotAdded => $"墨墨本次未添加「{word}」；该词可能已在计划中，或单词上限不足。",
                _ => saved.AddedCount == 1
                    ? $"「{word}」已加入学习计划。请在墨墨 App 同步后，点击核对今日安排。"
                    : $"「{word}」是否加入今日新学还未确认。请在墨墨 App 同步后，点击核对。",
            };
        }
        catch (OperationCanceledException)
        {
            // After a cancellation the write may or may not have reached the server, so the
            // message asks the user to check the result.
            result = "今日新学操作已取消，请在墨墨核对结果。";
        }
        catch (Exception exception)
        {
            result = UserError(exception);
            SetAccountError(exception);
        }
        finally
        {
            // The flags are cleared before `UpdateTodayStudyButton` so the button reflects the
            // idle state. The membership refresh is awaited before that button update.
            _adding = false;
            _studyWordInFlight = null;
            SetCloudWriteBusy(false);
            await UpdateMembershipAsync(false);
            UpdateTodayStudyButton();
            if (result != null)
            {
                StatusText.Text = result;
            }
        }
    }

    /// <summary>
    /// Opens the planner dialog. The `panel` object holds every control and all the state its
    /// handlers share, and the dialog is shown modally.
    /// </summary>
    private void TodayPlanButton_Click(object sender, RoutedEventArgs e)
    {
        var panel = new StudyPlannerPanel();
        panel.Host = this;
        // The offline and no-token checks return before the session is created, so the early exits
        // need no cleanup.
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

        // The session is linked to the account token, so an account change cancels the dialog's
        // work. It is disposed in the outer `finally` once the dialog closes.
        panel.session = CancellationTokenSource.CreateLinkedTokenSource(_accountCts.Token);
        try
        {
            panel.cancellation = panel.session.Token;
            panel.dialog = InputDialog.Shell(this, "今日学习", out _);
            panel.dialog.SizeToContent = SizeToContent.Manual;
            panel.dialog.ResizeMode = ResizeMode.CanResizeWithGrip;
            // The size is clamped to the work area. On an 800-pixel-wide work area, for example,
            // the width becomes min(820, 770) = 770.
            panel.dialog.Width = Math.Min(820, SystemParameters.WorkArea.Width - 30);
            panel.dialog.Height = Math.Min(760, SystemParameters.WorkArea.Height - 24);
            panel.dialog.MinWidth = 570; panel.dialog.MinHeight = 495;
            WindowChrome.GetWindowChrome(panel.dialog).ResizeBorderThickness = new Thickness(6);
            // Cancelling the session closes the dialog through `CloseLater`. The registration is
            // disposed after `ShowDialog` returns, so it cannot fire on a closed dialog.
            var cancellationRegistration = panel.cancellation.Register(panel.CloseLater);
            try
            {
                // The root rows are: the plan summary card, the toolbar, the list card filling the
                // remaining height, and the status line.
                var root = BuildRows(new Thickness(16, 10, 16, 10), GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto);
                InputDialog.SetBody(panel.dialog, root);

                var planCard = new Border
                {
                    Background = Brush("#F4FAFF"), BorderBrush = Brush("#DAEAF7"), BorderThickness = new(1),
                    CornerRadius = new(11), Padding = new(14, 10, 14, 11), Margin = new(0, 0, 0, 10),
                };
                var planStack = new StackPanel();
                planCard.Child = planStack;
                var planHeader = new DockPanel();
                planStack.Children.Add(planHeader);
                panel.refresh = new Button { Content = "刷新", Padding = new(11, 5, 11, 5), VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 0, 0) };
                DockPanel.SetDock(panel.refresh, Dock.Right);
                planHeader.Children.Add(panel.refresh);
                panel.overview = InputDialog.Text("正在读取今日学习…", true);
                panel.overview.FontSize = 13; panel.overview.FontWeight = FontWeights.SemiBold;
                panel.overview.Foreground = Brush("#163952"); panel.overview.LineHeight = 19; panel.overview.VerticalAlignment = VerticalAlignment.Center;
                planHeader.Children.Add(panel.overview);

                // The progress fill starts at zero width inside a clipped track, so it never draws
                // outside the rounded ends.
                panel.studyTrack = new Border { Height = 6, CornerRadius = new(3), Background = Brush("#DFEEF9"), Margin = new(0, 8, 0, 0), ClipToBounds = true };
                panel.studyFill = new Border
                {
                    Height = 6, Width = 0, HorizontalAlignment = HorizontalAlignment.Left,
                    CornerRadius = new(3),
                    Background = new LinearGradientBrush(
                        Color.FromRgb(52, 188, 252), Color.FromRgb(13, 133, 193),
                        new(0, 0), new(1, 0)),
                };
                panel.studyTrack.Child = panel.studyFill;
                planStack.Children.Add(panel.studyTrack);
                root.Children.Add(planCard);

                var listCard = new Grid();
                var listBackground = new Border
                {
                    Background = Brush("#F7FBFE"),
                    BorderBrush = Brush("#DFEAF3"),
                    BorderThickness = new(1),
                    CornerRadius = new(10),
                    Padding = new(9),
                    Child = listCard,
                };
                Grid.SetRow(listBackground, 2); root.Children.Add(listBackground);
                panel.status = InputDialog.Text(string.Empty, true);
                panel.status.Margin = new(0, 5, 0, 0); panel.status.LineHeight = 18; Grid.SetRow(panel.status, 3); root.Children.Add(panel.status);

                // `duePanel` and `addPanel` sit in the same cell of `listCard`, layered on top of
                // each other.
                panel.duePanel = BuildRows(new Thickness(0), GridLength.Auto, new(1, GridUnitType.Star));
                panel.addPanel = BuildRows(new Thickness(0), GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto);
                listCard.Children.Add(panel.duePanel);
                listCard.Children.Add(panel.addPanel);
                // The start state is the first due filter, the first tab, and two empty query
                // strings.
                panel.dueFilter = 0; panel.tab = 0; panel.queries = ["", ""];
                panel.due = StudyList(true); Grid.SetRow(panel.due, 1); panel.duePanel.Children.Add(panel.due);
                panel.dueEmpty = InputDialog.Text(string.Empty, true);
                panel.dueEmpty.Margin = new Thickness(10, 36, 10, 0); panel.dueEmpty.VerticalAlignment = VerticalAlignment.Top;
                // The empty-state text overlays the list's row. Hit testing is turned off so
                // clicks pass through to the list underneath.
                panel.dueEmpty.IsHitTestVisible = false; Grid.SetRow(panel.dueEmpty, 1); panel.duePanel.Children.Add(panel.dueEmpty);
                var searchRow = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
                panel.conceal = new CheckBox
                {
                    Content = "遮住释义",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new(12, 0, 0, 0),
                };
                DockPanel.SetDock(panel.conceal, Dock.Right);
                searchRow.Children.Add(panel.conceal);
                var searchLabel = InputDialog.Text("搜索", true);
                searchLabel.VerticalAlignment = VerticalAlignment.Center; searchLabel.Margin = new(0, 0, 8, 0);
                DockPanel.SetDock(searchLabel, Dock.Left);
                searchRow.Children.Add(searchLabel);
                panel.search = new TextBox { ToolTip = "搜索单词或释义", MinHeight = 30, Padding = new(9, 4, 9, 4) };
                AutomationProperties.SetName(panel.search, "搜索单词或释义");
                searchRow.Children.Add(panel.search);

                var padRow = new DockPanel { Margin = new(0, 0, 0, 7) };
                panel.addPanel.Children.Add(padRow);
                panel.manualButton = new Button { Content = "手动输入", Padding = new(10, 5, 10, 5), VerticalAlignment = VerticalAlignment.Top };
                DockPanel.SetDock(panel.manualButton, Dock.Right); padRow.Children.Add(panel.manualButton);
                var pickerRow = new WrapPanel();
                padRow.Children.Add(pickerRow);
                // The word-book picker shows each item's `Title` property.
                panel.pads = new()
                { DisplayMemberPath = "Title", MinWidth = 136, MaxWidth = 180, Height = 30, Margin = new(0, 0, 6, 0) };
                pickerRow.Children.Add(panel.pads);
                panel.loadPad = StudyButton("读取词本", pickerRow);
                // The random-pick count box takes at most four characters.
                panel.count = new() { Width = 47, Height = 30, MaxLength = 4, ToolTip = "随机选词数量", Padding = new(6, 4, 6, 4), Margin = new(0, 0, 6, 0) };
                pickerRow.Children.Add(panel.count);
                panel.random = StudyButton("随机选词", pickerRow);
                // The manual-entry row starts collapsed; `ToggleManualInput` on the manual button
                // controls it.
                panel.manualRow = new DockPanel
                {
                    Margin = new(0, 0, 0, 7),
                    Visibility = Visibility.Collapsed,
                };
                Grid.SetRow(panel.manualRow, 1); panel.addPanel.Children.Add(panel.manualRow);
                panel.stageWords = new() { Content = "选入待确认", Padding = new(10, 5, 10, 5), Margin = new(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(panel.stageWords, Dock.Right); panel.manualRow.Children.Add(panel.stageWords);
                panel.input = new()
                {
                    AcceptsReturn = true, Height = 46, Padding = new(9, 4, 9, 4), TextWrapping = TextWrapping.Wrap,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto, ToolTip = "手动输入英文单词或短语，换行或用逗号分隔",
                };
                AutomationProperties.SetName(panel.input, "手动输入英文单词或短语");
                panel.manualRow.Children.Add(panel.input);
                panel.manualButton.Click += panel.ToggleManualInput;

                panel.choices = StudyList(false);
                // Extended selection lets Ctrl add single items and Shift select ranges, matching
                // the selection label's tooltip.
                panel.choices.SelectionMode = SelectionMode.Extended;
                Grid.SetRow(panel.choices, 2); panel.addPanel.Children.Add(panel.choices);
                panel.choicesEmpty = InputDialog.Text(string.Empty, true);
                panel.choicesEmpty.Margin = new Thickness(10, 36, 10, 0); panel.choicesEmpty.VerticalAlignment = VerticalAlignment.Top;
                panel.choicesEmpty.IsHitTestVisible = false; Grid.SetRow(panel.choicesEmpty, 2); panel.addPanel.Children.Add(panel.choicesEmpty);
                var controls = new DockPanel { Margin = new(0, 7, 0, 0) };
                Grid.SetRow(controls, 3); panel.addPanel.Children.Add(controls);
                panel.confirm = new Button { Content = "确认添加", Style = (Style)FindResource("AccentButton"), Padding = new(10, 5, 10, 5) };
                DockPanel.SetDock(panel.confirm, Dock.Right); controls.Children.Add(panel.confirm);
                var rightTools = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(rightTools, Dock.Left);
                controls.Children.Add(rightTools);
                panel.selectAll = StudyButton("全选当前结果", rightTools); panel.clear = StudyButton("清除选择", rightTools);
                panel.selection = InputDialog.Text("已选 0 词", true);
                panel.selection.VerticalAlignment = VerticalAlignment.Center; panel.selection.TextWrapping = TextWrapping.NoWrap;
                panel.selection.TextTrimming = TextTrimming.CharacterEllipsis; panel.selection.ToolTip = "按住 Ctrl 多选，按住 Shift 连选";
                controls.Children.Add(panel.selection);

                // Word sets and maps compare keys ordinally, so they are case-sensitive, while
                // `meanings` ignores case.
                panel.plan = null; panel.eligible = new(StringComparer.Ordinal); panel.submitted = new(StringComparer.Ordinal);
                panel.cloudIds = new(StringComparer.Ordinal); panel.meanings = new(StringComparer.OrdinalIgnoreCase);
                panel.dueRows = []; panel.candidateRows = []; panel.loadedPad = null; panel.busy = false; panel.writing = false; panel.updatingSelection = false;
                var modeTabs = StudySegments(["待学词汇", "加入新学"], panel.SelectTab);
                var toolbar = new DockPanel { Margin = new(0, 0, 0, 7) };
                modeTabs.Margin = new(0, 0, 12, 0); DockPanel.SetDock(modeTabs, Dock.Left);
                toolbar.Children.Add(modeTabs);
                toolbar.Children.Add(searchRow);
                Grid.SetRow(toolbar, 1);
                root.Children.Add(toolbar);
                // The due-filter segments take row 0 of `duePanel`, above the due list in row 1.
                panel.duePanel.Children.Add(StudySegments(["全部待学", "待新学", "待复习"], panel.SelectDueFilter));

                // Handlers are attached only after every control and state field exists, so no
                // handler sees a half-built panel.
                panel.studyTrack.SizeChanged += panel.StudyProgressSizeChanged;
                panel.dialog.Loaded += panel.Today_Load;
                panel.refresh.Click += panel.Refresh_Load;
                panel.search.TextChanged += panel.Filter_Changed;
                panel.conceal.Checked += panel.ConcealEntries_Checked;
                panel.conceal.Unchecked += panel.ConcealEntries_Unchecked;
                panel.choices.SelectionChanged += panel.Choices_Changed;
                panel.selectAll.Click += panel.SelectAll_Click;
                panel.clear.Click += panel.ClearSelection_Click;
                panel.choices.PreviewKeyDown += panel.Choices_KeyDown;
                panel.input.TextChanged += panel.Words_Changed;
                panel.pads.SelectionChanged += panel.Notepad_Changed;
                panel.loadPad.Click += panel.Load_Pad;
                panel.random.Click += panel.Random_Pick;
                panel.stageWords.Click += panel.CheckInputClick;
                panel.confirm.Click += panel.ConfirmAndAddAsync;
                panel.dialog.Closing += panel.OnWindowClosing;
                panel.dialog.Closed += panel.CancelSession;
                // The candidate list is filled once with an empty exclusion set before the dialog
                // is shown.
                panel.RefreshChoices(new HashSet<string>());
                // `ShowDialog` blocks until the dialog closes; after that both `finally` blocks
                // run.
                panel.dialog.ShowDialog();
            }
            finally { cancellationRegistration.Dispose(); }
        }
        finally { panel.session?.Dispose(); }
    }

    /// <summary>
    /// Builds a `Grid` with one row per height, in the order given. `BuildRows(m, Auto, Star)`
    /// gives an auto-sized row above a row that fills the rest.
    /// </summary>
    private static Grid BuildRows(Thickness margin, params GridLength[] heights)
    {
        var grid = new Grid { Margin = margin };
        foreach (var height in heights)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = height });
        }

        return grid;
    }
}
