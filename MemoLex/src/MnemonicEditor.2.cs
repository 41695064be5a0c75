/*
 * Builds, without showing it, a resizable dialog for editing one word's memory note. It holds a
 * type picker whose description follows the selection, a note box, a status line and save buttons.
 * Both save buttons call one local function, which checks the input, disables the content and
 * awaits the caller's save callback with the type, the trimmed text and a sync flag. A busy flag
 * blocks closing while a save is running, and the dialog closes only after the callback succeeds.
 * Key controls are registered by name so other code can find them with FindName.
 */
using MemoLex.Core;
using MemoLex.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MemoLex;

/// <summary>
/// Dialog for one word's local and optional synchronized memory note.
/// </summary>
internal static class MnemonicEditor
{
    internal static IReadOnlyList<string> Types => MnemonicTypes.All;

    internal static Window Build(Window owner, string word, string noteType, string initial,
        bool canSync, Func<string, string, bool, Task> save)
    {
        Window dialog = InputDialog.Shell(owner, "编辑助记 · " + word, out _);
        dialog.Width = 650;
        dialog.Height = 510;
        dialog.MinWidth = 520;
        dialog.MinHeight = 430;
        // Manual sizing keeps the explicit width and height instead of sizing the window to its
        // content.
        dialog.SizeToContent = SizeToContent.Manual;

        Grid content = new() { Margin = new Thickness(24, 18, 24, 22) };
        // The rows hold the type panel, a star row that the note box fills, the status line and
        // the buttons. The type border stays in row 0 by default.
        foreach (var rowHeight in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            content.RowDefinitions.Add(new RowDefinition { Height = rowHeight });

        var typePanel = new StackPanel();
        // The stored type is normalized before it is selected. If the result is not in Types,
        // nothing is selected and the description is computed for null.
        ComboBox type = new()
        {
            ItemsSource = Types,
            SelectedItem = MnemonicTypes.Normalize(noteType),
            Width = 148,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var guidance = InputDialog.Text(MnemonicTypes.Description((string?)type.SelectedItem), false);
        guidance.Margin = new Thickness(0, 6, 0, 0);
        guidance.FontSize = 12;
        // The description is recomputed on each change, so the guidance follows the current
        // selection.
        type.SelectionChanged += (_, _) => guidance.Text = MnemonicTypes.Description(type.SelectedItem as string);
        typePanel.Children.Add(type);
        typePanel.Children.Add(guidance);
        content.Children.Add(new Border
        {
            Child = typePanel,
            Padding = new Thickness(13, 10, 13, 10),
            Margin = new Thickness(0, 0, 0, 12),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromRgb(245, 250, 255)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(220, 236, 247)),
            BorderThickness = new Thickness(1)
        });
        dialog.RegisterName("MnemonicTypeDescription", guidance);

        // The note box takes multiple lines, wraps and scrolls, and MaxLength limits typed input
        // to 20000 characters.
        TextBox text = new()
        {
            Text = initial,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalContentAlignment = VerticalAlignment.Top,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxLength = 20000,
            FontSize = 15,
            FontFamily = new FontFamily("Microsoft YaHei UI")
        };
        Grid.SetRow(text, 1);
        content.Children.Add(text);
        dialog.RegisterName("MnemonicText", text);
        dialog.RegisterName("MnemonicType", type);

        TextBlock status = InputDialog.Text("保存到本地后可离线查看。联网查词时优先显示云端助记；同步到墨墨也会保留本地副本。", true);
        status.Margin = new Thickness(0, 12, 0, 13);
        Grid.SetRow(status, 2);
        content.Children.Add(status);

        StackPanel actions = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetRow(actions, 3);
        content.Children.Add(actions);
        Button cancel = new() { Content = "取消", Margin = new Thickness(0, 0, 8, 0) };
        cancel.Click += (_, _) => dialog.Close();
        actions.Children.Add(cancel);
        Button local = new()
        {
            Content = "保存到本地",
            Margin = new Thickness(0, 0, 8, 0),
            IsDefault = true,
            Style = (Style)Application.Current.FindResource("PillButton")
        };
        actions.Children.Add(local);
        dialog.RegisterName("SaveMnemonicLocal", local);
        // When syncing is unavailable, the sync button is collapsed rather than left out, so its
        // registered name still resolves.
        Button cloud = new()
        {
            Content = "同步到墨墨",
            Style = (Style)Application.Current.FindResource("AccentButton"),
            Visibility = canSync ? Visibility.Visible : Visibility.Collapsed
        };
        actions.Children.Add(cloud);
        dialog.RegisterName("SaveMnemonicCloud", cloud);

        InputDialog.SetBody(dialog, content);
        bool busy = false;
        // While a save is awaiting, every close request is cancelled, including the title-bar
        // close.
        dialog.Closing += (_, e) => { if (busy) e.Cancel = true; };

        async Task SaveAsync(bool sync)
        {
            // Whitespace-only text is rejected, and the saved text is trimmed, so "  note  " is
            // passed as "note".
            if (string.IsNullOrWhiteSpace(text.Text))
            {
                status.Text = "请先填写助记内容。";
                return;
            }
            // A type outside the allowed set is rejected even if the box holds a value.
            if (type.SelectedItem is not string selectedType || !MnemonicTypes.IsAllowed(selectedType))
            {
                status.Text = "请选择助记类型。";
                return;
            }
            busy = true;
            content.IsEnabled = false;
            status.Text = sync ? "正在保存并同步到墨墨…" : "正在保存本地助记…";
            try
            {
                await save(selectedType, text.Text.Trim(), sync);
                // busy must be cleared before Close, or the Closing handler would cancel the
                // close.
                busy = false;
                dialog.Close();
            }
            catch (Exception ex)
            {
                // Messages from these three exception types are shown as they are, and any other
                // failure gets a generic retry message. The dialog stays open for another try.
                status.Text = ex is MaiMemoException or ArgumentException or IOException
                    ? ex.Message : "未能保存助记，请稍后重试。";
            }
            finally
            {
                // Controls are re-enabled after a failure so the user can edit and retry.
                busy = false;
                content.IsEnabled = true;
            }
        }
        local.Click += async (_, _) => await SaveAsync(false);
        cloud.Click += async (_, _) => await SaveAsync(true);
        return dialog;
    }
}
