/*
 * Runs window-level actions under one busy guard, submits word batches to today's study and
 * refreshes the views afterwards, rebuilds word list rows while reusing existing row objects, and
 * builds segmented toggle controls. WordPickerRunAsync sets busy, writing and the status text
 * before its action runs and clears them afterwards. The shared cancellation token silences errors
 * and busy-state updates once it is cancelled. The structs mirror native window and monitor
 * layouts.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;
using WinFormsColorDialog = System.Windows.Forms.ColorDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;

namespace MemoLex;

public partial class MainWindow
{
    private async Task WordPickerRunAsync(Func<Task> action, bool write = false, string pending = "等待当前操作完成…")
    {
        // A call made while another is running returns at once without running its action, so it
        // is dropped rather than queued. After cancellation nothing new starts.
        if (busy || cancellation.IsCancellationRequested) return;
        busy = true;
        writing = write;
        status.Text = pending;
        // The flags and pending text are set before UpdateBusyState, so the UI shows the busy
        // state before the action first awaits.
        UpdateBusyState();
        try { await action(); }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Once cancelled, errors are neither shown nor recorded on the account, but the
            // finally block still clears the flags.
            if (cancellation.IsCancellationRequested) return;
            status.Text = UserError(ex);
            account.SetAccountError(ex);
        }
        finally
        {
            busy = writing = false;
            // The flags are cleared even after cancellation, but the busy state is redrawn only
            // while not cancelled.
            if (!cancellation.IsCancellationRequested) UpdateBusyState();
        }
    }

    /// <summary>
    /// Keys compare ignoring case, so two inputs that differ only in case make ToDictionary throw.
    /// A word with no dictionary entry maps to an empty string. Cancellation is checked before each
    /// lookup, so a long list can stop part way.
    /// </summary>
    private Dictionary<string, string> CacheMeaningsByWord(string[] missing) => missing.ToDictionary(
        word => word,
        word =>
        {
            cancellation.ThrowIfCancellationRequested();
            return account._dictionary.Lookup(word)?.DisplayMeaning ?? "";
        },
        StringComparer.OrdinalIgnoreCase);

    private async Task AddBatchAsync(string[] ids, string day)
    {
        // The server call comes first, so if it throws, none of the local sets below change.
        var batch = await account._api.AddTodayBatchAsync(ids, day, cancellation);
        // Submitted ids leave the cloud and eligible sets, so an id in ids ends up only in
        // submitted.
        submitted.UnionWith(ids);
        cloudIds.ExceptWith(ids);
        foreach (var word in ids) eligible.Remove(word);
        await RefreshWordListAsync(new HashSet<string>());
        // If the study refresh fails with MaiMemoException, only a note is appended to the
        // summary. Any other exception propagates to the caller.
        status.Text = batch.Summary;
        // Learning state is non-blocking for submitting candidates: a refresh
        // failure only notes that today's study was not refreshed.
        try { await RefreshCurrentStudyAndTodayAsync(); }
        catch (MaiMemoException) { status.Text = $"{batch.Summary} · 今日学习暂未刷新"; }
        // The current word's cached study state is dropped and reloaded without awaiting. When no
        // word is selected, this step is skipped.
        if (account._word.Length > 0)
        {
            account._todayStudyStates.Remove(account._word);
            _ = account.RetryTodayStudyStatusAsync(account._word);
        }
    }

    private IReadOnlyList<WordListRow> WordRows(Notepad pad)
    {
        // Rows are reused by Id ignoring case, and legacy placeholders are skipped. Duplicate Ids
        // among the reused rows make ToDictionary throw.
        var existing = wordRows.Where(row => !row.IsLegacyPlaceholder)
            .ToDictionary(row => row.Id, StringComparer.OrdinalIgnoreCase);
        // The output follows pad.Items order. For items A and B where only B has a row, the result
        // is a new row for A followed by B's existing row object.
        return pad.Items.Select(item =>
            existing.GetValueOrDefault(item.Id) ?? WordRow(item.Id, item.Spelling, "")).ToArray();
    }

    /// <summary>
    /// Only the glyph "排序" changes the outer margin. The labels default to a single button showing
    /// ariaLabel, and current picks the button highlighted at first; an index out of range
    /// highlights none.
    /// </summary>
    private static FrameworkElement Segment(string glyph, string ariaLabel, Action<int> selected, IEnumerable<string>? labels = null, int current = 0)
    {
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var (label, index) in (labels ?? [ariaLabel]).Select((label, index) => (label, index)))
        {
            var segment = index;
            var item = new Button
            {
                Content = label,
                Background = index == current ? Brushes.White : Brushes.Transparent,
                Foreground = index == current ? Brush("#0A7FB3") : Brush("#58768E"),
                FontWeight = index == current ? FontWeights.SemiBold : FontWeights.Normal,
                Height = 26,
                Padding = new Thickness(12, 0, 12, 0),
                FontSize = 11,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(1),
                Effect = index == current ? new DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Opacity = .09, Color = Color.FromRgb(14, 75, 115) } : null
            };

            // Apply reads buttons.Children when a button is clicked, so it restyles every segment
            // and leaves exactly one highlighted, using the same styling as the initial setup.
            void Apply(int value)
            {
                for (var i = 0; i < buttons.Children.Count; i++)
                {
                    var current = (Button)buttons.Children[i];
                    current.Background = i == value ? Brushes.White : Brushes.Transparent;
                    current.Foreground = i == value ? Brush("#0A7FB3") : Brush("#58768E");
                    current.FontWeight = i == value ? FontWeights.SemiBold : FontWeights.Normal;
                    current.Effect = i == value ? new DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Opacity = .09, Color = Color.FromRgb(14, 75, 115) } : null;
                }
            }

            // The new selection is styled before the callback runs.
            item.Click += (_, _) => { Apply(segment); selected(segment); };
            buttons.Children.Add(item);
        }

        return new Border
        {
            CornerRadius = new CornerRadius(9),
            Background = new SolidColorBrush(Color.FromRgb(243, 247, 251)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(222, 235, 245)),
            BorderThickness = new Thickness(1),
            Height = 30,
            Padding = new Thickness(2),
            Child = buttons,
            ToolTip = ariaLabel,
            Margin = glyph == "排序" ? new Thickness(3, 0, 0, 0) : new Thickness()
        };
    }

    /// <summary>
    /// The field order matches the Win32 MINMAXINFO layout of five points, and sequential struct
    /// layout makes that order matter for marshalling.
    /// </summary>
    private struct MinMaxInfo
    {
        public NativePoint Reserved;
        public NativePoint MaxSize;
        public NativePoint MaxPosition;
        public NativePoint MinTrackSize;
        public NativePoint MaxTrackSize;
    }

    /// <summary>
    /// The fields match the Win32 MONITORINFO layout: the size field, the monitor and work
    /// rectangles, then the flags.
    /// </summary>
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Explicit values keep each member's number fixed even if members are reordered.
    /// </summary>
    private enum ViewTarget
    {
        Word = 0,
        Examples = 1,
        Translation = 2,
        ChineseSearch = 3
    }
}
