using System.Windows;
using System.Windows.Controls;
using MemoLex.Core;

namespace MemoLex.Desktop;

/// <summary>What closing the main window should do, and whether to stop asking.</summary>
internal readonly record struct CloseChoice(bool CloseToTray, bool Remember);

/// <summary>
/// Asks, when the main window is closed, whether to hide it in the tray or exit. The caller stores
/// the answer; the same choice can be changed later under 设置 › 常规.
/// </summary>
internal static class CloseBehaviorDialog
{
    /// <summary>
    /// The choice made, or null when the dialog was cancelled or closed. The options start from
    /// the stored preferences.
    /// </summary>
    internal static CloseChoice? Ask(Window owner, Preferences preferences)
    {
        var dialog = InputDialog.Shell(owner, "关闭墨墨搜词", out var body);
        body.Children.Add(InputDialog.Text("关闭窗口时："));
        var tray = new RadioButton { Content = "最小化到托盘", GroupName = "CloseAction", IsChecked = preferences.CloseToTray, Margin = new Thickness(0, 12, 0, 8) };
        var quit = new RadioButton { Content = "退出软件", GroupName = "CloseAction", IsChecked = !preferences.CloseToTray, Margin = new Thickness(0, 0, 0, 8) };
        var remember = new CheckBox { Content = "记住关闭方式，下次不再询问", IsChecked = preferences.RememberCloseAction, Margin = new Thickness(0, 4, 0, 0) };
        body.Children.Add(tray);
        body.Children.Add(quit);
        body.Children.Add(remember);
        var later = InputDialog.Text("之后可在 设置 › 常规 中修改。", true);
        later.Margin = new Thickness(0, 10, 0, 0);
        body.Children.Add(later);

        var ok = new Button { Content = "确定", IsDefault = true };
        ok.Click += (_, _) => dialog.DialogResult = true;
        body.Children.Add(InputDialog.Buttons(dialog, "取消", ok));

        return dialog.ShowDialog() == true
            ? new CloseChoice(tray.IsChecked == true, remember.IsChecked == true)
            : null;
    }
}
