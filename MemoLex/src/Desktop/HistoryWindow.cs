/*
 * Shows Preferences.SearchHistory as a modal list filtered by the trimmed filter text, with each
 * row giving the word, its display time, its lookup count and a remove button. Fill rebuilds every
 * row from the preferences whenever the filter changes, a word is removed or the history is
 * cleared. The selection is kept across rebuilds by matching the word stored in each item's Tag.
 * Pick copies that Tag into SelectedWord and closes the dialog, while Remove and ClearAll change
 * the preferences and save them right away.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MemoLex.Core;

namespace MemoLex.Desktop;

/// <summary>
/// The whole search history (Preferences.SearchHistory), newest first, with a filter. Picking a
/// word closes the window with it as SelectedWord; entries can be removed one by one or all at
/// once, which is saved at once.
/// </summary>
internal sealed class HistoryWindow
{
    private readonly Window _dialog;
    private readonly Preferences _preferences;
    private readonly TextBox _filter;
    private readonly ListBox _list;
    private readonly TextBlock _summary;
    private readonly Button _clear;

    /// <summary>The word picked, or null when the window was closed without a pick.</summary>
    internal string? SelectedWord { get; private set; }

    internal HistoryWindow(Window owner, Preferences preferences)
    {
        _preferences = preferences;
        // The out value from Shell is discarded, and SizeToContent is switched to Manual so the
        // fixed Width and Height below take effect.
        _dialog = InputDialog.Shell(owner, "搜词历史", out _);
        _dialog.SizeToContent = SizeToContent.Manual;
        _dialog.Width = 480;
        _dialog.Height = 580;

        // The top and bottom parts are docked and added before the list, so the list, added last,
        // fills the space left over.
        var layout = new DockPanel { Margin = new Thickness(24, 8, 24, 22) };
        _filter = new TextBox { Padding = new Thickness(6, 5, 6, 5), ToolTip = "筛选单词" };
        DockPanel.SetDock(_filter, Dock.Top);
        layout.Children.Add(_filter);
        _summary = InputDialog.Text("", true);
        _summary.Margin = new Thickness(0, 8, 0, 8);
        DockPanel.SetDock(_summary, Dock.Top);
        layout.Children.Add(_summary);

        var buttons = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
        _clear = new Button { Content = "清空全部" };
        // The named style is applied only when the application defines it; otherwise the button
        // keeps its default look.
        if (Application.Current?.TryFindResource("PillButton") is Style pill) _clear.Style = pill;
        _clear.Click += (_, _) => ClearAll();
        DockPanel.SetDock(_clear, Dock.Left);
        buttons.Children.Add(_clear);
        var open = new Button { Content = "查询" };
        if (Application.Current?.TryFindResource("AccentButton") is Style accent) open.Style = accent;
        open.Click += (_, _) => Pick();
        DockPanel.SetDock(open, Dock.Right);
        buttons.Children.Add(open);
        DockPanel.SetDock(buttons, Dock.Bottom);
        layout.Children.Add(buttons);

        _list = new ListBox { HorizontalContentAlignment = HorizontalAlignment.Stretch, BorderThickness = new Thickness(1) };
        // These are resource references rather than fixed values, so the brushes follow later
        // changes to those resources.
        _list.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");
        _list.SetResourceReference(Control.BackgroundProperty, "ControlBgBrush");
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        _list.MouseDoubleClick += (_, e) =>
        {
            // Only a double click on a row picks; one on the scroll bar or empty space does not.
            if (ItemsControl.ContainerFromElement(_list, (DependencyObject)e.OriginalSource) is ListBoxItem) Pick();
        };
        // Delete removes the word of the selected row, read from the Tag that Fill sets on each
        // item.
        _list.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { Pick(); e.Handled = true; }
            else if (e.Key == Key.Delete && _list.SelectedItem is ListBoxItem { Tag: string word }) { Remove(word); e.Handled = true; }
        };
        layout.Children.Add(_list);

        _filter.TextChanged += (_, _) => Fill();
        _filter.PreviewKeyDown += (_, e) =>
        {
            // Down moves from the filter into the list; Enter picks the first match.
            if (e.Key == Key.Down && _list.Items.Count > 0)
            {
                // Every item is a ListBoxItem built in Fill, so this cast holds, and focus moves
                // to the row itself.
                _list.SelectedIndex = 0;
                ((ListBoxItem)_list.Items[0]).Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && _list.Items.Count > 0)
            {
                // With nothing selected the index is -1 and becomes 0, the first match; a row
                // already chosen stays chosen.
                _list.SelectedIndex = Math.Max(0, _list.SelectedIndex);
                Pick();
                e.Handled = true;
            }
        };
        InputDialog.SetBody(_dialog, layout);
        _dialog.Loaded += (_, _) => _filter.Focus();
        // Filling before the dialog shows means the list and summary are ready on first display.
        Fill();
    }

    /// <summary>True when a word was picked; closing the window gives false.</summary>
    internal bool? ShowDialog() => _dialog.ShowDialog();

    // Lists the entries whose word contains the filter text, keeping the selection when it is
    // still listed.
    private void Fill()
    {
        // The selected word is read before Items.Clear, which drops the selection.
        var selected = (_list.SelectedItem as ListBoxItem)?.Tag as string;
        // An empty query matches every entry, because Contains("") is true.
        var query = _filter.Text.Trim();
        var entries = _preferences.SearchHistory
            .Where(entry => entry.Word.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        _list.Items.Clear();
        foreach (var entry in entries)
        {
            var item = new ListBoxItem { Content = Row(entry), Tag = entry.Word, Padding = new Thickness(8, 6, 8, 6) };
            _list.Items.Add(item);
            // The old selection is restored with the same case-insensitive rule the filter uses.
            if (entry.Word.Equals(selected, StringComparison.OrdinalIgnoreCase)) _list.SelectedItem = item;
        }
        // The total counts the whole history, not only the filtered rows: with 3 of 12 entries
        // matching, the summary reports 3 found out of 12.
        var total = _preferences.SearchHistory.Count;
        _summary.Text = total == 0 ? "还没有搜词记录。"
            : query.Length == 0 ? $"共 {total} 条记录，双击单词即可查询。"
            : $"找到 {entries.Count} 条（共 {total} 条）。";
        // Clearing is offered only when the history is not empty, whatever the filter shows.
        _clear.IsEnabled = total > 0;
    }

    private UIElement Row(SearchHistoryEntry entry)
    {
        var row = new DockPanel();
        var remove = new Button { Content = "删除", FontSize = 11.5, Padding = new Thickness(8, 2, 8, 2), ToolTip = "从历史中删除" };
        if (Application.Current?.TryFindResource("PillButton") is Style pill) remove.Style = pill;
        // The entry is captured per row, so this button removes its own word even when another row
        // is selected.
        remove.Click += (_, _) => Remove(entry.Word);
        DockPanel.SetDock(remove, Dock.Right);
        row.Children.Add(remove);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var word = new TextBlock { Text = entry.Word, FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        word.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
        text.Children.Add(word);
        var detail = new TextBlock { Text = $"{entry.DisplayTime} · 查过 {entry.LookupCount} 次", FontSize = 11.5 };
        detail.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        text.Children.Add(detail);
        row.Children.Add(text);
        return row;
    }

    private void Pick()
    {
        // With no row selected nothing happens and the dialog stays open.
        if (_list.SelectedItem is not ListBoxItem { Tag: string word }) return;
        SelectedWord = word;
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        _dialog.DialogResult = true;
    }

    private void Remove(string word)
    {
        _preferences.RemoveLookup(word);
        // The change is saved at once, then Fill rebuilds the list from the updated history.
        _preferences.Save();
        Fill();
    }

    private void ClearAll()
    {
        // Declining the confirmation leaves the history untouched; the count in the message covers
        // every entry, not just the filtered ones.
        if (!InputDialog.Confirm(_dialog, "清空搜词历史", $"删除全部 {_preferences.SearchHistory.Count} 条搜词记录？此操作无法撤销。", "清空", "取消")) return;
        _preferences.ClearHistory();
        _preferences.Save();
        Fill();
    }
}
