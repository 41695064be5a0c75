/*
 * Builds and shows a modal confirmation before a whole cloud notepad is deleted. The dialog names
 * the notepad's title and word count and warns that the deletion cannot be undone. Confirm returns
 * true only when the red delete button has set DialogResult; cancelling or closing the window
 * yields false.
 */
using MemoLex.Core;
using MemoLex.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MemoLex;

internal static class NotepadDeletionDialog
{
    internal static bool Confirm(Window owner, CloudNotepad pad, int words)
        => Build(owner, pad, words).ShowDialog() == true;

    internal static Window Build(Window owner, CloudNotepad pad, int words)
    {
        var dialog = InputDialog.Shell(owner, "确认删除整个云词本", out var body);
        dialog.Width = 510;
        body.Children.Add(new TextBlock
        {
            Text = "删除「" + pad.Title + "」？", FontSize = 20,
            FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14)
        });
        body.Children.Add(InputDialog.Text(
            $"当前操作会移除全部 {words} 个单词。这会删除整个云词本及其中的词条和章节，未保存的修改也会丢弃。此操作无法撤销。", false));
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 22, 0, 0) };
        // Cancel is both IsDefault and IsCancel, so Enter and Esc each dismiss the dialog without
        // deleting.
        var cancel = new Button { Content = "取消", Margin = new Thickness(0, 0, 10, 0), IsDefault = true, IsCancel = true };
        cancel.Click += (_, _) => dialog.Close();
        var delete = new Button { Content = "删除整个云词本", Background = new SolidColorBrush(Color.FromRgb(207, 69, 69)),
            Foreground = Brushes.White, BorderThickness = new Thickness(0) };
        // On a window shown with ShowDialog, assigning DialogResult closes it and becomes
        // ShowDialog's return value, which Confirm checks.
        delete.Click += (_, _) => { dialog.DialogResult = true; };
        buttons.Children.Add(cancel); buttons.Children.Add(delete);
        body.Children.Add(buttons);
        dialog.RegisterName("CancelNotepadDeletion", cancel);
        dialog.RegisterName("ConfirmNotepadDeletion", delete);
        return dialog;
    }

}
