/*
 * Holds nested helper types for the main window and its study planner panel: Win32 interop
 * structs, small records that pair the window with lookup or account request data, and context
 * classes that carry captured values into async planner actions. Planner actions run through
 * RunPendingAction, which admits one action at a time, records whether it writes, and reports
 * failures unless the planner's cancellation has fired. Checking input merges newly found words
 * into the selection. Confirming a batch submits the selected ids and then refreshes the
 * candidates and today's study. The segment classes keep a row of buttons styled so that only the
 * chosen one looks selected.
 */
using MemoLex.Desktop;
using MemoLex.Services;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Media;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Image = System.Windows.Controls.Image;
using Clipboard = System.Windows.Clipboard;
using Point = System.Windows.Point;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;

namespace MemoLex;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Sequential layout keeps the field order that native calls expect when these structs are
    /// marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct NativePoint { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] struct NativeRect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] struct MonitorInfo { public int Size; public NativeRect Monitor, Work; public uint Flags; }
    [StructLayout(LayoutKind.Sequential)] struct MinMaxInfo { public NativePoint Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize; }
    enum ViewTarget { Word, Examples, Translation, ChineseSearch }
    struct WordLookupState { public MainWindow Window; public string word; }
    struct LookupRequest { public string word; public MainWindow Window; public int version; public int account; public CancellationToken cancellation; }
    struct AccountCancellation { public int account; public CancellationToken token; }
    struct AccountRequest { public HoverBookmark target; public MainWindow Window; public CancellationToken cancellation; }
    private sealed partial class StudyPlannerPanel
    {
        internal void FocusChoices() => choices.Focus();
        internal async void CheckInputClick(object sender, RoutedEventArgs e)
        {
            // The delegate is created once and cached. Passing write as false means the window can
            // still close while this check runs.
            await RunPendingAction("正在核对输入的单词…", CheckInputAction ??= CheckInputWords, false);
        }
        internal async void ConfirmAndAddAsync(object sender, RoutedEventArgs e)
        {
            TodayBatchContext batch = new() { Planner = this };
            batch.ids = SelectedIds();
            // When no plan is loaded, today's plan day from the client is used instead.
            batch.day = plan?.Day ?? MaiMemoClient.TodayPlanDay();
            // An empty selection or a declined dialog returns before any request is made.
            if (batch.ids.Length == 0 || !TodayStudyConfirmationDialog.ConfirmBatch(dialog, batch.ids.Length)) return;
            await RunPendingAction("正在确认并添加新词…", batch.RunBatchAsync, true);
        }
        internal void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            // Closing is refused only during a write that has not been cancelled, so a batch add
            // is not cut off partway.
            if (writing && !cancellation.IsCancellationRequested) args.Cancel = true;
        }
        internal void CancelSession(object sender, EventArgs e) => session.Cancel();
        internal async Task CheckInputWords()
        {
            TodayStudyCandidates result = await Host._api.GetTodayCandidatesAsync(null, input.Text, cancellation);
            HashSet<string> ids = SelectedIds().ToHashSet(StringComparer.Ordinal);
            // The cached filter reads the submitted set each time it runs, so ids added in earlier
            // batches stay excluded.
            foreach (Vocabulary item in result.Words.Where(EligibilityFilter ??= item => !submitted.Contains(item.Id)))
            {
                // Every eligible word is recorded, but it is selected only while the selection is
                // under StudyBatchLimit. Once the limit is reached, new words appear unchecked.
                eligible[item.Id] = item; if (ids.Count < MaiMemoClient.StudyBatchLimit) ids.Add(item.Id);
            }
            ClearSearches(); await RefreshCandidates(ids); input.Clear(); manualRow.Visibility = Visibility.Collapsed; manualButton.Content = "手动输入";
            // Input priority is lower than Loaded and Render, so focus moves after the refreshed
            // list has been laid out.
            Host.Dispatcher.BeginInvoke(FocusChoicesAction ??= () => choices.Focus(), DispatcherPriority.Input);
            status.Text = $"找到 {result.Words.Count} 个可选新词 · {result.Excluded} 个已在计划或未被墨墨收录";
        }
        internal async Task RunPendingAction(string pending, Func<Task> action, bool write = false)
        {
            // A second action is ignored while one is running, and no action starts after
            // cancellation.
            if (busy || cancellation.IsCancellationRequested) return;
            busy = true;
            writing = write;
            status.Text = pending;
            SyncWorkspace();
            // A cancellation exception is swallowed only when the planner's own token fired. Any
            // other OperationCanceledException is shown to the user as an error.
            try { await action(); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception error)
            {
                if (!cancellation.IsCancellationRequested)
                {
                    status.Text = UserError(error);
                    Host.SetAccountError(error);
                }
            }
            finally
            {
                busy = writing = false;
                // After cancellation the workspace is left as it is.
                if (!cancellation.IsCancellationRequested) SyncWorkspace();
            }
        }
    }
    private sealed class MeaningLookupContext
    {
        public string[] missing;
        public StudyPlannerPanel Planner;
        /// <summary>
        /// Keys are case-insensitive, so two missing words that differ only in case make
        /// ToDictionary throw. A word with no dictionary entry maps to an empty meaning.
        /// </summary>
        internal Dictionary<string, string> BuildMeaningDictionary() =>
            missing.ToDictionary(word => word, Planner.MeaningLookup ??= word =>
            {
                // Cancellation is checked before each lookup, so a long list stops early.
                Planner.cancellation.ThrowIfCancellationRequested();
                return Planner.Host._dictionary.Lookup(word)?.DisplayMeaning ?? "";
            }, StringComparer.OrdinalIgnoreCase);
    }
    private sealed class CandidateRowsContext
    {
        public Dictionary<string, WordListRow> existing;
        public StudyPlannerPanel Planner;
        /// <summary>
        /// An existing row is reused by id; otherwise a new row is made with an empty meaning.
        /// </summary>
        internal WordListRow GetOrCreateRow(Vocabulary item) => existing.GetValueOrDefault(item.Id) ?? Planner.Row(item.Id, item.Spelling, "");
    }
    private sealed class TodayBatchContext
    {
        public string[] ids;
        public string day;
        public StudyPlannerPanel Planner;
        internal async Task RunBatchAsync()
        {
            TodayStudyBatch result = await Planner.Host._api.AddTodayBatchAsync(ids, day, Planner.cancellation);
            // Submitted ids are filtered out of later input checks and removed from the cloud and
            // eligible sets before the list is rebuilt with nothing selected.
            Planner.submitted.UnionWith(ids); Planner.cloudIds.ExceptWith(ids);
            foreach (var id in ids) Planner.eligible.Remove(id);
            await Planner.RefreshCandidates(new HashSet<string>());
            Planner.status.Text = result.Summary;
            // A MaiMemoException from this refresh keeps the add's success summary and only notes
            // the stale view. Other exceptions propagate to RunPendingAction.
            try
            {
                await Planner.RefreshToday();
            }
            catch (MaiMemoException)
            {
                Planner.status.Text = $"{result.Summary} · 今日学习暂未刷新";
            }
            // The cached study state of the word on screen is dropped and fetched again, because
            // the new batch may include it.
            if (Planner.Host._word.Length > 0)
            {
                Planner.Host._todayStudyStates.Remove(Planner.Host._word);
                Planner.Host.RetryTodayStudyStatusAsync(Planner.Host._word);
            }
        }
    }
    private sealed class SegmentGroup
    {
        public StackPanel buttons;
        public Action<int> selected;
        internal void ApplySelection(int current)
        {
            // Every child is cast to Button, so a child of any other type would throw.
            for (int index = 0; index < buttons.Children.Count; index++)
            {
                Button button = (Button)buttons.Children[index];
                button.Background = index == current ? Brushes.White : Brushes.Transparent;
                button.Foreground = index == current ? Brush("#0A7FB3") : Brush("#58768E");
                button.FontWeight = index == current ? FontWeights.SemiBold : FontWeights.Normal;
                button.Effect = index == current
                    ? new DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Opacity = 0.09, Color = Color.FromRgb(14, 75, 115) }
                    : null;
            }
        }
    }
    private sealed class SegmentButtonHandler
    {
        public int segment;
        public SegmentGroup Selector;
        internal void OnSegmentClicked(object sender, RoutedEventArgs e)
        {
            // The buttons are restyled before the callback runs.
            Selector.ApplySelection(segment);
            Selector.selected(segment);
        }
    }
}
