using System.Drawing;
using System.Windows.Forms;

namespace MemoLex.Desktop;

/// <summary>
/// The notification-area icon that keeps the app reachable while its window is hidden: a click
/// brings the window back, the menu opens it, the quick lookup bar or the settings, or exits.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu;
    private readonly Icon _image;
    private bool _hintShown;

    internal TrayIcon(Action restore, Action openSettings, Action exit, Action quickLookup)
    {
        // The executable's own icon; the generic application icon when it has none to give.
        var path = Environment.ProcessPath;
        _image = (path is null ? null : Icon.ExtractAssociatedIcon(path)) ?? (Icon)SystemIcons.Application.Clone();
        _menu = new ContextMenuStrip();
        _menu.Items.Add("打开墨墨搜词", null, (_, _) => restore());
        _menu.Items.Add("悬浮快查条", null, (_, _) => quickLookup());
        _menu.Items.Add("设置", null, (_, _) => openSettings());
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("退出", null, (_, _) => exit());
        _icon = new NotifyIcon
        {
            Icon = _image,
            Text = "墨墨搜词 MemoLex",
            ContextMenuStrip = _menu,
            Visible = true
        };
        // The left button restores; the right button opens the menu on its own.
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) restore();
        };
        _icon.BalloonTipClicked += (_, _) => restore();
    }

    /// <summary>
    /// Tells the user once per run that the window went to the tray rather than closing, and how
    /// to look up a word from there.
    /// </summary>
    internal void ShowHiddenHint(string clipboardShortcut)
    {
        if (_hintShown) return;
        _hintShown = true;
        _icon.ShowBalloonTip(4000, "墨墨搜词仍在后台运行",
            $"单击托盘图标即可打开窗口。剪贴板查词：{clipboardShortcut}", ToolTipIcon.Info);
    }

    public void Dispose()
    {
        // Hidden first, so the icon leaves the notification area at once instead of lingering
        // until the pointer passes over it.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
        _image.Dispose();
    }
}
