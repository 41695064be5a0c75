/*
 * Drives the two lists of a study-planner panel: a due tab of today's unfinished plan items and an
 * add tab of candidate words the user selects for study. RefreshToday and PrepareSelected fetch
 * data from the API, FetchMeanings fills the meaning cache, and rows are then built and filtered
 * by RefreshDue and RefreshChoices. Both tabs share one search box, and queries keeps the saved
 * text of each tab. Long operations go through RunPendingAction, and SyncWorkspace recomputes
 * which controls are enabled from busy and the current selection.
 */
using System.Collections;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MemoLex.Desktop;
using MemoLex.Services;
using WinForms = System.Windows.Forms;
using Application = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;

namespace MemoLex;

public partial class MainWindow
{
    private sealed partial class StudyPlannerPanel
    {
        void SyncWorkspace()
        {
            var words = choices.SelectedItems.Count;
            selection.Text = $"已选 {words} 词 · Ctrl / Shift 多选";
            // Confirm needs between one and StudyBatchLimit selected words and no running action.
            confirm.IsEnabled = !busy && words is > 0 and <= MaiMemoClient.StudyBatchLimit;
            selectAll.IsEnabled = !busy && choices.Items.Count > 0;
            clear.IsEnabled = !busy && words > 0;
            refresh.IsEnabled = pads.IsEnabled = count.IsEnabled = !busy;
            input.IsEnabled = manualButton.IsEnabled = choices.IsEnabled = refresh.IsEnabled = !busy;
            // Loading a notepad or picking at random needs a notepad to be selected, so handlers
            // may dereference SelectedItem.
            loadPad.IsEnabled = random.IsEnabled = !busy && pads.SelectedItem is CloudNotepad;
            stageWords.IsEnabled = !busy && !string.IsNullOrWhiteSpace(input.Text);
        }

        /// <summary>
        /// Rows are matched back to the selection by Id, so selected words stay selected after the
        /// list is rebuilt or filtered.
        /// </summary>
        internal void RefreshChoices(HashSet<string> selected)
        {
            // The live search box holds the add-tab query only while that tab is shown; otherwise
            // the saved queries[1] is used.
            var query = (tab == 1 ? search.Text : queries[1]).Trim();
            var rows = candidateRows.Where(row => MatchesRowQuery(row, query)).ToArray();
            // The flag makes Choices_Changed ignore the events raised while each row is reselected
            // one by one; SyncWorkspace runs once at the end instead.
            updatingSelection = true;
            choices.ItemsSource = rows;
            foreach (var row in rows.Where(row => selected.Contains(row.Id))) choices.SelectedItems.Add(row);
            updatingSelection = false;
            // An empty message separates "nothing loaded yet" from "the filter matched nothing".
            choicesEmpty.Text = rows.Length > 0 ? "" : candidateRows.Length == 0 ? "选择云词本或手动输入单词" : "未找到匹配的单词";
            SyncWorkspace();
        }

        void RefreshDue()
        {
            var query = (tab == 0 ? search.Text : queries[0]).Trim();
            // dueFilter 0 keeps every row, 1 keeps only rows of kind 新学, and any other value keeps
            // only 复习.
            var rows = dueRows.Where(row => (dueFilter == 0 || row.Kind == (dueFilter == 1 ? "新学" : "复习")) && MatchesRowQuery(row, query)).ToArray();
            due.ItemsSource = rows;
            // No message is shown before a plan has been loaded.
            dueEmpty.Text = rows.Length > 0 ? "" : plan == null ? "" : "没有符合条件的待学词汇";
        }

        void Refresh()
        {
            // The add tab's current selection is captured first so that RefreshChoices can restore
            // it.
            if (tab == 0) RefreshDue();
            else RefreshChoices(SelectedIds().ToHashSet(StringComparer.Ordinal));
        }

        async Task FetchMeanings(IEnumerable<string> words)
        {
            // Spellings are deduplicated ignoring case, and only those not already cached are
            // looked up; the lookup runs on the thread pool with the panel's cancellation token.
            var missing = words.Distinct(StringComparer.OrdinalIgnoreCase).Where(word => !meanings.ContainsKey(word)).ToArray();
            foreach (var item in await Task.Run(() => new MeaningLookupContext { missing = missing, Planner = this }.BuildMeaningDictionary(), cancellation)) meanings[item.Key] = item.Value;
        }

        /// <summary>
        /// An uncached word gets an empty meaning, and concealment follows the checkbox as it is
        /// now.
        /// </summary>
        internal WordListRow Row(string id, string word, string kind = "") => new(word, meanings.GetValueOrDefault(word, ""), Host._onlineDictionary, false, conceal.IsChecked == true) { Id = id, Kind = kind };

        internal async Task RefreshCandidates(HashSet<string> selected)
        {
            // Candidates are ordered by spelling ignoring case, and their meanings are fetched
            // before any row is built.
            var entries = eligible.Values.OrderBy(item => item.Spelling, StringComparer.OrdinalIgnoreCase).ToArray();
            await FetchMeanings(entries.Select(item => item.Spelling));
            // Existing rows, keyed by Id with ordinal comparison, are handed to GetOrCreateRow
            // when the rows are rebuilt.
            var existing = candidateRows.ToDictionary(row => row.Id, StringComparer.Ordinal);
            candidateRows = entries.Select(new CandidateRowsContext { existing = existing, Planner = this }.GetOrCreateRow).ToArray();
            RefreshChoices(selected);
        }

        void ClearSearches()
        {
            // Only the add-tab query is cleared; clearing the visible box raises Filter_Changed,
            // which refreshes the list.
            queries[1] = "";
            if (tab == 1) search.Clear();
        }

        internal void SelectTab(int index)
        {
            // The old tab's text is saved before switching so it can be restored later.
            queries[tab] = search.Text;
            tab = index;
            duePanel.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
            addPanel.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
            // Changing the text fires Filter_Changed, which refreshes the list, so an explicit
            // Refresh is needed only when the text stays the same; this avoids a double refresh.
            if (search.Text != queries[index]) search.Text = queries[index];
            else Refresh();
        }

        internal void SelectDueFilter(int index)
        {
            dueFilter = index;
            RefreshDue();
        }

        void ShowProgress()
        {
            // Before layout the track has no width; StudyProgressSizeChanged calls this again once
            // it does.
            if (studyTrack.ActualWidth <= 0 || plan == null) return;
            // For example, Finished 30 of Target 40 gives 0.75, so a 200-wide track fills to 150;
            // Target 0 gives 0, and overshoot clamps to 1.
            var ratio = plan.Target > 0 ? Math.Clamp(plan.Finished / (double)plan.Target, 0, 1) : 0;
            UiMotion.AnimateWidth(studyFill, studyTrack.ActualWidth * ratio, 320);
        }

        internal void StudyProgressSizeChanged(object sender, SizeChangedEventArgs e) => ShowProgress();

        internal async Task RefreshToday()
        {
            plan = await Host._api.GetTodayPlanAsync(cancellation);
            var needNew = plan.Items.Count(item => item.IsNew && !item.IsFinished);
            var needReview = plan.Items.Count(item => !item.IsNew && !item.IsFinished);
            // A null NewWordsNeeded means the app has not synced today's gap yet.
            var newText = plan.NewWordsNeeded is { } missing ? $"还需加入 {missing} 词" : "新词缺口待同步";
            // When the item count equals the batch limit, the list may be cut off, so a note is
            // appended.
            overview.Text = $"{plan.Day} · 已完成 {plan.Finished}/{plan.Target} · 待新学 {needNew} · 待复习 {needReview} · {newText}"
                + (plan.Items.Count == MaiMemoClient.StudyBatchLimit ? " · 词表最多显示前 1000 条" : "");
            ShowProgress();
            // The random count is prefilled with the gap, capped at StudyBatchLimit.
            if (plan.NewWordsNeeded is { } wanted) count.Text = Math.Min(wanted, MaiMemoClient.StudyBatchLimit).ToString();
            var entries = plan.Items.Where(item => !item.IsFinished).ToArray();
            await FetchMeanings(entries.Select(item => item.Spelling));
            dueRows = entries.Select(item => Row(item.Id, item.Spelling, item.Kind)).ToArray();
            RefreshDue();
        }

        async Task PrepareSelected()
        {
            var pad = pads.SelectedItem as CloudNotepad;
            var result = await Host._api.GetTodayCandidatesAsync(pad!.Id, null, cancellation);
            var selected = SelectedIds().ToHashSet(StringComparer.Ordinal);
            // Cloud words from the previous load are dropped unless still selected; eligible
            // entries from other sources are left alone.
            foreach (var id in cloudIds.Where(id => !selected.Contains(id))) eligible.Remove(id);
            // Ids already submitted are excluded from the new cloud set.
            cloudIds = result.Words.Select(item => item.Id).Where(id => !submitted.Contains(id)).ToHashSet(StringComparer.Ordinal);
            foreach (var entry in result.Words.Where(item => cloudIds.Contains(item.Id))) eligible[entry.Id] = entry;
            // Random_Pick compares against loadedPad to skip reloading the same notepad.
            loadedPad = pad.Id;
            await RefreshCandidates(selected);
            status.Text = $"词本中有 {cloudIds.Count} 个可选新词";
        }

        async Task LoadNotepads()
        {
            // Notepads already loaded in the main window's combo are reused; the API is called
            // only when there are none.
            var lists = (Host.NotepadCombo.ItemsSource as IEnumerable)?.OfType<CloudNotepad>().ToArray() ?? [];
            if (lists.Length == 0) lists = (await Host._api.ListNotepadsAsync(cancellation)).ToArray();
            pads.ItemsSource = lists;
            // The saved preference is preferred; otherwise the first notepad is used, or none if
            // the list is empty.
            pads.SelectedItem = lists.FirstOrDefault(book => book.Id == Host._preferences.NotepadId) ?? lists.FirstOrDefault();
        }

        internal async void Today_Load(object sender, RoutedEventArgs e) => await RunPendingAction("正在读取今日学习…", async () =>
        {
            try { await RefreshToday(); }
            finally { if (!cancellation.IsCancellationRequested) await LoadNotepads(); }
            status.Text = plan.NewWordsNeeded == null ? "请打开墨墨背单词并同步今日学习数据" : "";
        });
        internal async void Refresh_Load(object sender, RoutedEventArgs e) => await RunPendingAction("正在刷新今日学习…", async () =>
        {
            await RefreshToday();
            // Notepads are fetched only if none are loaded yet.
            if (pads.Items.Count == 0) await LoadNotepads();
            status.Text = "今日学习已刷新";
        });

        internal void Filter_Changed(object sender, TextChangedEventArgs e) => Refresh();

        internal void ConcealEntries_Checked(object sender, RoutedEventArgs e)
        {
            foreach (var item in dueRows.Concat(candidateRows)) item.SetConceal(true);
        }

        internal void ConcealEntries_Unchecked(object sender, RoutedEventArgs e)
        {
            foreach (var item in dueRows.Concat(candidateRows)) item.SetConceal(false);
        }

        /// <summary>
        /// Events raised while RefreshChoices reselects rows are ignored.
        /// </summary>
        internal void Choices_Changed(object sender, SelectionChangedEventArgs e) { if (!updatingSelection) SyncWorkspace(); }
        internal void SelectAll_Click(object sender, RoutedEventArgs e) => choices.SelectAll();
        internal void ClearSelection_Click(object sender, RoutedEventArgs e) => choices.UnselectAll();

        internal void Choices_KeyDown(object sender, System.Windows.Input.KeyEventArgs args)
        {
            // Ctrl+A with exactly the Control modifier selects all, and marking it handled stops
            // the default key handling.
            if (args.Key == System.Windows.Input.Key.A && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            {
                choices.SelectAll();
                args.Handled = true;
            }
        }
        internal void Words_Changed(object sender, TextChangedEventArgs e) => SyncWorkspace();
        internal void Notepad_Changed(object sender, SelectionChangedEventArgs e) => SyncWorkspace();
        internal async void Load_Pad(object sender, RoutedEventArgs e) => await RunPendingAction("正在核对词本中的新词…", PrepareSelected);

        internal async void Random_Pick(object sender, RoutedEventArgs e)
        {
            await RunPendingAction("正在随机选词…", async () =>
            {
                // An invalid count throws before any list state changes.
                if (!int.TryParse(count.Text, out var amount) || amount is < 1 or > MaiMemoClient.StudyBatchLimit) throw new ArgumentException("随机数量请输入 1 到 1000");
                var pad = pads.SelectedItem as CloudNotepad;
                // The chosen notepad is reloaded only if it differs from the one last loaded.
                if (pad!.Id != loadedPad) await PrepareSelected();
                var selected = cloudIds.ToArray();
                // The Id array is shuffled in place; if there are fewer than amount, Take returns
                // all of them.
                Random.Shared.Shuffle(selected);
                var picks = selected.Take(amount).ToHashSet(StringComparer.Ordinal);
                // The old selection and the add-tab filter are cleared so that the new picks are
                // the only ones selected and all of them are shown.
                choices.UnselectAll();
                ClearSearches();
                await RefreshCandidates(picks);
                status.Text = $"已随机选中 {picks.Count} 词，确认后才会添加";
            });
        }
    }
}
