/*
 * Builds the stubborn-words dialog in code and keeps the "add to today's study" button in step
 * with the current word's study state. Inside the dialog, a local RenderStubbornWords closure
 * rebuilds the rows from StubbornFilteredEntries only when the result set, order key, filter text
 * or count has changed. It is subscribed to StubbornChanged while the dialog is open. A clicked
 * word is searched after the dialog closes, but only if the account session is unchanged. The
 * today-study part keeps a per-day cache of snapshots keyed by word, which a 30-second timer
 * re-checks. Async lookups compare a read version, the account version and the current word, and
 * drop results that no longer match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;
using Microsoft.Web.WebView2.Core;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;

namespace MemoLex;

public partial class MainWindow
{
    /// <summary>
    /// Opens the stubborn-words dialog, or focuses it if it is already open, and on close runs a
    /// search for the word the user clicked. The whole dialog, including its event handlers, is
    /// built here, and the handlers capture local state.
    /// </summary>
    private async void StubbornPreviewButton_Click(object sender, RoutedEventArgs e)
    {
        string? chosen = null;
        // Without cloud access or a token, a list loaded earlier (_stubbornWords non-null) can
        // still be browsed; only when nothing is loaded does the account dialog open instead.
        if (!_allowCloud || !_tokens.HasToken)
        {
            if (_stubbornWords is null) { AccountButton_Click(sender, e); return; }
        }
        // Keeps the dialog to one instance: a second click brings the existing one forward.
        if (_stubbornDialog is not null) { _stubbornDialog.Activate(); return; }
        // These snapshots let the chosen word be discarded after close if the account changed
        // while the dialog was open.
        var sessionVersion = _accountVersion;
        var sessionCredentialKey = _accountCredentialKey;
        var dialog = InputDialog.Shell(this, "顽固单词", out var panel);
        _stubbornDialog = dialog;
        dialog.Width = 730;
        // Height is capped at 650 but leaves 60 pixels of the work area free; for example, a
        // 600-pixel-high work area gives a 540-pixel dialog.
        dialog.Height = Math.Min(650, SystemParameters.WorkArea.Height - 60);
        dialog.MinWidth = 520;
        dialog.MinHeight = 400;
        dialog.SizeToContent = SizeToContent.Manual;
        dialog.ResizeMode = ResizeMode.CanResize;
        WindowChrome.GetWindowChrome(dialog).ResizeBorderThickness = new Thickness(6);
        var layout = new Grid { Margin = new Thickness(23, 17, 23, 21) };
        // Three auto rows (header, then the control box spanning rows 1–2), a star row 3 for the
        // list, and an auto row 4 for the hint line.
        for (var i = 0; i < 3; i++) layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        InputDialog.SetBody(dialog, layout);

        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        layout.Children.Add(top);
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        DockPanel.SetDock(actions, Dock.Right);
        top.Children.Add(actions);
        // Starts disabled; RenderStubbornWords enables it only when there is no load error and at
        // least one word is listed.
        var practice = new Button { Content = "卡片自测", Style = (Style)FindResource("AccentButton"), Padding = new Thickness(15, 8, 15, 8), Margin = new Thickness(0, 0, 8, 0), IsEnabled = false };
        actions.Children.Add(practice);
        var refresh = new Button { Content = "刷新", Padding = new Thickness(13, 8, 13, 8) };
        actions.Children.Add(refresh);
        var titlePanel = new StackPanel();
        titlePanel.Children.Add(new TextBlock { Text = "顽固单词", FontSize = 23, FontWeight = System.Windows.FontWeights.Bold, Foreground = Brush("#0E2B40") });
        var summary = InputDialog.Text("", wrap: false);
        summary.FontSize = 12;
        summary.Margin = new Thickness(0, 3, 0, 0);
        titlePanel.Children.Add(summary);
        top.Children.Add(titlePanel);

        var controlBox = new Border
        {
            Background = Brush("#F5FAFF"),
            BorderBrush = Brush("#DFEDF8"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(13, 10, 13, 10),
            Margin = new Thickness(0, 0, 0, 12),
        };
        Grid.SetRow(controlBox, 1);
        Grid.SetRowSpan(controlBox, 2);
        var controls = new StackPanel();
        controlBox.Child = controls;
        layout.Children.Add(controlBox);

        var filterLine = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        filterLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        filterLine.ColumnDefinitions.Add(new ColumnDefinition());
        controls.Children.Add(filterLine);
        filterLine.Children.Add(new TextBlock { Text = "筛选", VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Brush("#5B7A91") });
        var filter = new TextBox { Padding = new Thickness(10, 7, 10, 7), ToolTip = "输入单词或中文释义" };
        Grid.SetColumn(filter, 1);
        filterLine.Children.Add(filter);
        AutomationProperties.SetName(filter, "筛选顽固单词或释义");

        var orderLine = new Grid();
        for (var i = 0; i < 3; i++) orderLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        orderLine.ColumnDefinitions.Add(new ColumnDefinition());
        controls.Children.Add(orderLine);
        orderLine.Children.Add(new TextBlock { Text = "排序", VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Brush("#5B7A91") });
        var sort = new ComboBox
        {
            Width = 136,
            Height = 34,
            ItemsSource = new[]
            {
                new StubbornSortChoice("review", "复习时间"),
                new StubbornSortChoice("alphabetical", "字母顺序"),
                new StubbornSortChoice("random", "随机轮换"),
            },
            DisplayMemberPath = "Label",
            SelectedValuePath = "Key",
            SelectedValue = _preferences.StubbornSort,
        };
        Grid.SetColumn(sort, 1);
        orderLine.Children.Add(sort);
        AutomationProperties.SetName(sort, "顽固单词排序");
        var direction = new Button
        {
            Width = 66,
            Height = 34,
            Padding = new Thickness(7, 4, 7, 4),
            Margin = new Thickness(7, 0, 0, 0),
            Content = _preferences.StubbornAlphabetDescending ? "Z–A" : "A–Z",
            Visibility = StubbornMode == StubbornSortMode.Alphabetical ? Visibility.Visible : Visibility.Collapsed,
            ToolTip = "切换字母顺序",
        };
        Grid.SetColumn(direction, 2);
        orderLine.Children.Add(direction);
        AutomationProperties.SetName(direction, "切换字母顺序");
        var conceal = new CheckBox
        {
            Content = "遮住释义",
            Style = (Style)FindResource("SwitchCheckBox"),
            IsChecked = _preferences.HideStubbornMeanings,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(12, 0, 0, 0),
        };
        Grid.SetColumn(conceal, 3);
        orderLine.Children.Add(conceal);

        var list = new ListView
        {
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = Brush("#DCE9F3"),
            BorderThickness = new Thickness(1),
        };
        Grid.SetRow(list, 3);
        layout.Children.Add(list);
        VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, System.Windows.Controls.ScrollBarVisibility.Disabled);
        var view = new GridView();
        list.View = view;
        // Keyed case-insensitively, so entries that differ only in letter case collapse into one
        // row, and the first occurrence wins.
        var entries = new Dictionary<string, WordListRow>(StringComparer.OrdinalIgnoreCase);
        // These locals remember what was last rendered, so RenderStubbornWords can skip rebuilding
        // ItemsSource when nothing relevant changed.
        object? displayed = null;
        string? renderedOrder = null;
        string? renderedFilter = null;
        bool definitionsReady = false;
        int visibleCount = 0;

        var wordTemplate = new DataTemplate();
        var wordText = new FrameworkElementFactory(typeof(Button));
        wordText.SetValue(FrameworkElement.StyleProperty, FindResource("StubbornWordButton"));
        // The word is bound to both Content and Tag; the click handler reads Tag to learn which
        // word was pressed.
        wordText.SetBinding(ContentProperty, new System.Windows.Data.Binding("Word"));
        wordText.SetBinding(FrameworkElement.TagProperty, new System.Windows.Data.Binding("Word"));
        wordText.SetValue(BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        wordText.SetValue(BorderThicknessProperty, new Thickness(0));
        wordText.SetValue(ForegroundProperty, Brush("#087FAF"));
        wordText.SetValue(HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Left);
        wordText.SetValue(PaddingProperty, new Thickness(4, 7, 8, 7));
        // Stores the clicked word and closes the dialog; the search itself runs only after the
        // cleanup at the end of the method.
        wordText.AddHandler(Button.ClickEvent, new RoutedEventHandler((button, _) =>
        {
            if (button is Button { Tag: string word })
            {
                chosen = word;
                dialog.Close();
            }
        }));
        view.Columns.Add(new GridViewColumn { Header = "单词", Width = 190, CellTemplate = wordTemplate });
        wordTemplate.VisualTree = wordText;
        GridViewColumn? meaningColumn = null;
        var meaningStyle = new Style(typeof(Button), (Style)FindResource("StubbornWordButton"));
        meaningStyle.Setters.Add(new Setter(BackgroundProperty, System.Windows.Media.Brushes.Transparent));
        meaningStyle.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0)));
        // Rows whose IsConcealed is true get a muted background and foreground, so the hidden
        // meaning cell stands out.
        var concealedTrigger = new DataTrigger { Binding = new System.Windows.Data.Binding("IsConcealed"), Value = true };
        concealedTrigger.Setters.Add(new Setter(BackgroundProperty, Brush("#EEF5FA")));
        concealedTrigger.Setters.Add(new Setter(ForegroundProperty, Brush("#809BB0")));
        meaningStyle.Triggers.Add(concealedTrigger);
        var meaningText = new FrameworkElementFactory(typeof(Button));
        meaningText.SetValue(FrameworkElement.StyleProperty, meaningStyle);
        // An empty binding path puts the whole WordListRow in Tag, which lets the click handler
        // call ToggleMeaning on that row.
        meaningText.SetBinding(FrameworkElement.TagProperty, new System.Windows.Data.Binding());
        meaningText.SetValue(PaddingProperty, new Thickness(7, 7, 7, 7));
        meaningText.SetBinding(ToolTipProperty, new System.Windows.Data.Binding("MeaningTooltip"));
        var meaningBody = new FrameworkElementFactory(typeof(WordListMeaningText));
        meaningBody.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding("DisplayMeaning"));
        meaningBody.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        meaningText.AppendChild(meaningBody);
        meaningText.AddHandler(Button.ClickEvent, new RoutedEventHandler((button, args) =>
        {
            // Marking the click handled stops it from routing further up the tree after the row's
            // meaning has been toggled.
            if (button is Button b && b.Tag is WordListRow row) { row.ToggleMeaning(); args.Handled = true; }
        }));
        meaningColumn = new GridViewColumn { Header = "释义", Width = 440, CellTemplate = new DataTemplate(),
        };
        view.Columns.Add(meaningColumn);
        meaningColumn.CellTemplate.VisualTree = meaningText;
        // Stretches the meaning column to fill the list. For example, a 700-pixel list with the
        // 190-pixel word column gives 700 − 190 − 34 = 476; a result of 260 or less leaves the
        // current width in place.
        list.SizeChanged += (_, _) =>
        {
            if (meaningColumn is null) return;
            var fixedWidth = view.Columns.Where(column => column != meaningColumn).Sum(column => column.ActualWidth);
            var available = list.ActualWidth - fixedWidth - 34;
            if (available > 260) meaningColumn.Width = available;
        };

        var hint = InputDialog.Text("", wrap: false);
        hint.FontSize = 11;
        hint.Margin = new Thickness(0, 11, 0, 0);
        Grid.SetRow(hint, 4);
        layout.Children.Add(hint);

        practice.Click += async (_, _) =>
        {
            // If cloud access or the token has gone away, the dialog closes with a false result
            // and the account flow opens afterwards.
            if (!_allowCloud || !_tokens.HasToken)
            {
                dialog.DialogResult = false;
                await OpenAccountAfterDialogAsync();
                return;
            }
            // Built from the same StubbornFilteredEntries collection that the list renders.
            var studySource = BuildStubbornStudySource(StubbornFilteredEntries());
            if (studySource.Entries.Count == 0) { hint.Text = "请先选择顽固单词"; return; }
            // TryStartingStudyFlow guards against a study flow that is already running; the hint
            // explains which kind is busy, and EndStudyFlow runs in finally even if practice
            // throws.
            if (!TryStartingStudyFlow())
            {
                hint.Text = StudyMutationInProgress
                    ? "正在添加今日新学，完成后将自动开启自测。"
                    : "正在读取墨墨学习状态，请稍后。";
                return;
            }
            try
            {
                await StartStubbornPracticeFlowAsync(studySource);
            }
            finally { EndStudyFlow(); }
        };
        sort.SelectionChanged += async (_, _) =>
        {
            // Persists the new sort, updates the direction toggle's visibility and re-fetches,
            // passing false where the Refresh button passes true.
            SaveStubbornDisplayPreferences();
            direction.Visibility = StubbornMode == StubbornSortMode.Alphabetical ? Visibility.Visible : Visibility.Collapsed;
            await RefreshStubbornWordsAsync(false);
        };
        direction.Click += async (_, _) =>
        {
            _preferences.StubbornAlphabetDescending = !_preferences.StubbornAlphabetDescending;
            _preferences.Save();
            direction.Content = _preferences.StubbornAlphabetDescending ? "Z–A" : "A–Z";
            await RefreshStubbornWordsAsync(false);
        };
        // Toggling concealment needs no re-fetch; HideStubbornMeanings is part of the order key,
        // so the render rebuilds rows with the new concealed state.
        conceal.Checked += (_, _) => { SaveStubbornDisplayPreferences(); RenderStubbornWords(); };
        conceal.Unchecked += (_, _) => { SaveStubbornDisplayPreferences(); RenderStubbornWords(); };
        refresh.Click += async (_, _) => await RefreshStubbornWordsAsync(true);
        // Typing in the filter only re-renders locally and never triggers a network refresh.
        filter.TextChanged += (_, _) => RenderStubbornWords();

        // Updates the summary and the practice button on every call, then rebuilds the rows only
        // if the entries, order key, filter text or visible count differ from the last render.
        void RenderStubbornWords()
        {
            var filterText = filter.Text.Trim();
            var words = StubbornFilteredEntries();
            // Combines the mode, direction and concealment into one comparison key, for example
            // "Alphabetical:True:False".
            var order = $"{StubbornMode}:{_preferences.StubbornAlphabetDescending}:{_preferences.HideStubbornMeanings}";
            definitionsReady = _stubbornError is null;
            summary.Text = _stubbornError ?? StubbornSummaryText(filterText);
            practice.IsEnabled = definitionsReady && words.Count > 0;
            // Reference equality on the entry collection means a new collection from a refresh
            // always forces a rebuild, even if its contents match.
            if (ReferenceEquals(displayed, words)
                && string.Equals(renderedOrder, order, StringComparison.Ordinal)
                && string.Equals(renderedFilter, filterText, StringComparison.Ordinal)
                && visibleCount == words.Count)
                return;

            entries.Clear();
            var rows = new List<WordListRow>();
            foreach (var entry in words)
            {
                // Skips case-insensitive duplicates, so visibleCount can be lower than
                // words.Count; the skip check then fails and the rows are rebuilt on each call.
                if (entries.ContainsKey(entry.Word)) continue;
                var row = new WordListRow(entry, _preferences.HideStubbornMeanings);
                entries[entry.Word] = row;
                rows.Add(row);
            }
            list.ItemsSource = rows;
            displayed = words;
            renderedOrder = order;
            renderedFilter = filterText;
            visibleCount = rows.Count;
        }

        // Background updates re-render the open dialog; the handler is removed in finally, so a
        // closed dialog is no longer touched.
        StubbornChanged += RenderStubbornWords;
        // These names are registered in the dialog's namescope so the controls can be found by
        // name through the dialog.
        dialog.RegisterName("StubbornWordsList", list);
        dialog.RegisterName("StubbornFilter", filter);
        dialog.RegisterName("RefreshStubbornWords", refresh);
        dialog.RegisterName("StubbornListCount", summary);
        dialog.RegisterName("StubbornSort", sort);
        dialog.RegisterName("StubbornSortDirection", direction);
        dialog.RegisterName("HideStubbornMeanings", conceal);
        dialog.RegisterName("StubbornOptions", orderLine);
        dialog.RegisterName("StubbornFlashcards", practice);

        // Marks settings as being edited and suspends the global shortcut and hover lookup while
        // the dialog is shown; the previous flag is restored in finally.
        var editingPreference = _editingSettings;
        _editingSettings = true;
        ReleaseGlobalShortcut();
        if (_hover is { }) _hover.Enabled = false;
        try
        {
            // Fire-and-forget refresh, which passes true when the last load ended in an error; the
            // render right after shows whatever data is already cached.
            _ = RefreshStubbornWordsAsync(_stubbornError is not null);
            RenderStubbornWords();
            // The cleanup below runs once this call returns.
            PresentStubbornWords(dialog);
        }
        finally
        {
            StubbornChanged -= RenderStubbornWords;
            _stubbornDialog = null;
            _editingSettings = editingPreference;
            // Lookups are restored only if the app is not exiting, the window is visible, and
            // settings editing was not already in progress before the dialog opened.
            if (!_exitRequested && IsVisible && !editingPreference)
            {
                RefreshGlobalShortcut();
                RefreshDoubleCopy();
                RefreshHoverLookup();
            }
        }
        // The chosen word is searched only if neither the account version nor the credential key
        // changed during the dialog.
        if (chosen is not null && sessionVersion == _accountVersion && sessionCredentialKey == _tokens.CredentialKey)
            await SearchAsync(chosen, fromNavigation: true);
    }

    /// <summary>
    /// A local confirmation counts only when the session's credential key still matches the token
    /// store; after switching accounts the keys differ, so this returns false.
    /// </summary>
    private bool LocallyConfirmedLearned(string word) =>
        _accountCredentialKey is not null
            && _accountCredentialKey == _tokens.CredentialKey
            && _preferences.IsConfirmedLearned(_tokens.ActiveAccount?.Id, word);

    /// <summary>
    /// Records a learned word for the active account, skipping the save when it is already
    /// confirmed or the session's credential key no longer matches.
    /// </summary>
    private void RememberLearnedWord(string word)
    {
        if (_accountCredentialKey is null || _accountCredentialKey != _tokens.CredentialKey) return;
        var account = _tokens.ActiveAccount;
        if (account is null || _preferences.IsConfirmedLearned(account.Id, word)) return;
        _preferences.ConfirmLearned(account.Id, word);
        _preferences.Save();
    }

    /// <summary>
    /// Every 30 seconds, re-checks the date. If the day rolled over, or the window is active and
    /// the current word's snapshot is stale, it re-fetches. Nothing is fetched while a load or add
    /// is running, before ready, without cloud access or a token, or for an invalid word.
    /// </summary>
    private void StartTodayStudyClock()
    {
        _studyDayTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _studyDayTimer.Tick += (_, _) =>
        {
            var previousDate = _studyDate;
            UpdateTodayStudyButton();
            if (previousDate != _studyDate
                || (IsActive && !FreshStudySnapshot(_word)))
                if (_studyLoadingWord is null && !_adding && _ready && _allowCloud && _tokens.HasToken && ValidWord(_word))
                {
                    // Preparing first cancels any earlier lookup and bumps the read version before
                    // the retry starts.
                    PrepareTodayStudyLookup(_word, _lookupCts?.Token ?? CancellationToken.None);
                    _ = RetryTodayStudyStatusAsync(_word);
                }
        };
        _studyDayTimer.Start();
    }

    private void UpdateTodayStudyButton()
    {
        // The study day is computed in UTC+8, so it rolls over at 16:00 UTC; a new day clears
        // every cached snapshot.
        var today = DateOnly.FromDateTime(DateTimeOffset.UtcNow.ToOffset(
            TimeSpan.FromHours(8)).DateTime);
        if (today != _studyDate)
        {
            _studyDate = today;
            _todayStudyStates.Clear();
        }
        _todayStudyStates.TryGetValue(_word, out var snapshot);
        var locallyLearned = LocallyConfirmedLearned(_word);
        // Local confirmation overrides the cached status, and it also suppresses the loading,
        // error and missing flags below.
        var status = locallyLearned ? TodayStudyStatus.AlreadyLearned : snapshot?.Status;
        var isPlanned = status is TodayStudyStatus.Added or TodayStudyStatus.AlreadyInTodayList or TodayStudyStatus.Planned;
        var isLearned = status == TodayStudyStatus.AlreadyLearned;
        var isPendingVerification = status == TodayStudyStatus.PendingVerification;
        var isSyncRequired = status == TodayStudyStatus.SyncRequired;
        var isLoading = !locallyLearned && _studyLoadingWord == _word;
        var hasLookupError = !locallyLearned && snapshot?.Error is not null;
        var missingVocabulary = !locallyLearned && snapshot?.Missing == true;
        var busyCurrentWord = _studyWordInFlight == _word;
        // Labels are checked in priority order: processing, loading, planned, learned, missing,
        // error, sync required, pending, and the default add label.
        AddTodayButton.Content = busyCurrentWord ? "正在处理…"
            : isLoading ? "正在获取学习状态…"
            : isPlanned ? "已计划新学"
            : isLearned ? "已学过"
            : missingVocabulary ? "墨墨未收录"
            : hasLookupError ? "重新获取学习状态"
            : isSyncRequired ? "核对学习记录"
            : isPendingVerification ? "核对今日新学"
            : "＋ 今日新学";
        // Planned, learned or missing words disable the button, while error, sync-required and
        // pending states stay clickable so the user can re-check.
        AddTodayButton.IsEnabled = _ready && _allowCloud && !_adding && !_refreshing && !isLoading
            && ValidWord(_word) && !isPlanned && !isLearned
            && !missingVocabulary;
        AddTodayButton.ToolTip = locallyLearned
            ? "已在当前账号确认学过，不会再次加入今日新学。"
            : hasLookupError ? snapshot!.Error + "\n点击可刷新学习状态，不会重复添加。"
            : missingVocabulary ? "墨墨词库未收录此拼写。"
            : isLearned ? "该词已有实际学习记录，不能重新作为新学单词添加。"
            : isPlanned
                ? "已加入新学计划，尚未学习；手机端完成自动同步后状态会刷新。"
                : isSyncRequired
                    ? "暂时无法确认学习记录，点击可重新核对，不会重复添加。"
                    : isPendingVerification
                        ? "学习状态还未同步，点击可刷新，不会重复添加。"
                        : "将单词加入墨墨今日新学。";
    }

    /// <summary>
    /// A snapshot is fresh if the word is locally confirmed, or if it is error-free and under 15
    /// seconds old; for example, one checked 20 seconds ago counts as stale.
    /// </summary>
    private bool FreshStudySnapshot(string word) =>
        LocallyConfirmedLearned(word)
        || (_todayStudyStates.TryGetValue(word, out var cached)
            && cached.Error is null
            && DateTime.UtcNow - cached.CheckedAt < TimeSpan.FromSeconds(15));

    /// <summary>
    /// Cancels and disposes the previous lookup's source and bumps _studyReadVersion, so any
    /// in-flight load discards its result. The new source is linked to both the caller's token and
    /// the account token.
    /// </summary>
    private void PrepareTodayStudyLookup(string word, CancellationToken cancellation)
    {
        _studyLoadCts?.Cancel();
        _studyLoadCts?.Dispose();
        _studyReadVersion++;
        _studyLoadCts = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _accountCts!.Token);
        UpdateTodayStudyButton();
        // A word is marked as loading only when a fetch will really happen: cloud access and a
        // token, no fresh snapshot, and no add running for that word.
        _studyLoadingWord = _allowCloud && _tokens.HasToken
            && !FreshStudySnapshot(word) && _studyWordInFlight != word ? word : null;
        UpdateTodayStudyButton();
    }

    /// <summary>
    /// Ignored once the user has moved to another word; otherwise it caches an error snapshot with
    /// no status, which turns the button into a retry.
    /// </summary>
    private void FailTodayStudyLookup(string word, Exception error)
    {
        if (word != _word) return;
        _todayStudyStates[word] = new StudyWordSnapshot(DateTime.UtcNow, null, UserError(error), false);
        _studyLoadingWord = null;
        UpdateTodayStudyButton();
    }

    /// <summary>
    /// Fetches the word's today-study status and caches it, discarding the result if the read
    /// version, the account version or the current word changed while it was awaited.
    /// </summary>
    private async Task LoadTodayStudyStatusAsync(string word, Vocabulary? vocabulary)
    {
        if (word != _word || !_allowCloud || !_tokens.HasToken) return;
        if (FreshStudySnapshot(word) || _studyWordInFlight == word)
        {
            _studyLoadingWord = null;
            UpdateTodayStudyButton();
            return;
        }

        var version = _studyReadVersion;
        var account = _accountVersion;
        // Falls back to the account token when no lookup was prepared.
        var cancellation = _studyLoadCts?.Token ?? _accountCts!.Token;
        _studyLoadingWord = word;
        UpdateTodayStudyButton();
        try
        {
            // A null vocabulary means the word is not in the vocabulary, so a snapshot flagged as
            // missing is cached without calling the API.
            if (vocabulary is null)
            {
                if (version == _studyReadVersion && account == _accountVersion && word == _word)
                    _todayStudyStates[word] = new StudyWordSnapshot(DateTime.UtcNow, null, null, true);
                return;
            }
            var status = await _api.GetTodayStudyStatusAsync(vocabulary, cancellation);
            if (version != _studyReadVersion || account != _accountVersion || word != _word) return;
            // Merges with the cached state: AlreadyLearned is never downgraded, and a NotAdded
            // reply does not replace PendingVerification.
            if (_todayStudyStates.TryGetValue(word, out var current))
            {
                if (current.Status == TodayStudyStatus.AlreadyLearned)
                    status = TodayStudyStatus.AlreadyLearned;
                else if (status == TodayStudyStatus.NotAdded && current.Status == TodayStudyStatus.PendingVerification)
                    status = TodayStudyStatus.PendingVerification;
            }
            // A learned word is persisted locally, so later checks short-circuit through
            // LocallyConfirmedLearned.
            if (status == TodayStudyStatus.AlreadyLearned) RememberLearnedWord(word);
            _todayStudyStates[word] = new StudyWordSnapshot(DateTime.UtcNow, status, null, false);
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // Errors are recorded and reported only when this lookup is still current;
            // cancellations are swallowed silently.
            if (version == _studyReadVersion && account == _accountVersion && word == _word)
            {
                _todayStudyStates[word] = new StudyWordSnapshot(DateTime.UtcNow, null, UserError(error), false);
                SetAccountError(error);
            }
        }
        finally
        {
            // Clears the loading flag only if this lookup is still current; otherwise a newer
            // lookup owns the flag.
            if (version == _studyReadVersion && account == _accountVersion && word == _word)
            {
                _studyLoadingWord = null;
                UpdateTodayStudyButton();
            }
        }
    }
}
