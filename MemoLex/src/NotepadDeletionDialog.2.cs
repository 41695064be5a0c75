/*
 * Asks the user to confirm deleting a whole cloud notepad, showing its title and how many words it
 * holds. Confirm shows the dialog modally and returns true only when the delete button set
 * DialogResult. Closing the dialog any other way returns false.
 */
using MemoLex.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MemoLex;

/// <summary>
/// Confirmation before deleting a whole cloud notepad.
/// </summary>
internal static class NotepadDeletionDialog
{
    internal static bool Confirm(Window owner, CloudNotepad pad, int words) =>
        Build(owner, pad, words).ShowDialog() == true;

    internal static Window Build(Window owner, CloudNotepad pad, int words)
    {
        var dialog = InputDialog.Shell(owner, "确认删除整个云词本", out var body);
        dialog.Width = 510;
        body.Children.Add(new TextBlock
        {
            Text = "删除「" + pad.Title + "」？", FontSize = 20, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14)
        });
        body.Children.Add(InputDialog.Text($"当前操作会移除全部 {words} 个单词。这会删除整个云词本及其中的词条和章节，未保存的修改也会丢弃。此操作无法撤销。", false));

        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 0)
        };
        // Cancel is both the default and the cancel button, so Enter and Escape dismiss the dialog
        // without deleting.
        var cancel = new Button { Content = "取消", IsDefault = true, IsCancel = true, Margin = new Thickness(0, 0, 10, 0) };
        cancel.Click += (_, _) => dialog.Close();
        var delete = new Button
        {
            Content = "删除整个云词本",
            Background = new SolidColorBrush(Color.FromRgb(207, 69, 69)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0)
        };
        // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
        delete.Click += (_, _) => dialog.DialogResult = true;
        actions.Children.Add(cancel);
        actions.Children.Add(delete);
        body.Children.Add(actions);
        dialog.RegisterName("CancelNotepadDeletion", cancel);
        dialog.RegisterName("ConfirmNotepadDeletion", delete);
        return dialog;
    }
}
