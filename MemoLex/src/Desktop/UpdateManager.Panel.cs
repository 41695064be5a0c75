using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MemoLex.Desktop;

internal sealed partial class UpdateManager
{
    /// <summary>
    /// The settings page's update panel: the state of the check with its actions, and the
    /// Preferences update fields, saved as they change. It follows Changed while owner is open.
    /// </summary>
    internal UIElement BuildPanel(Window owner)
    {
        Border Card(UIElement child) => ThemeManager.SoftCard(new()
        {
            Child = child, Padding = new Thickness(15, 13, 15, 13), Margin = new Thickness(0, 0, 0, 12),
            CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1),
        });
        Button Pill(string text)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0) };
            if (Application.Current?.TryFindResource("PillButton") is Style pill) button.Style = pill;
            return button;
        }

        var root = new StackPanel();
        var state = new StackPanel();
        root.Children.Add(Card(state));
        var versions = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
        versions.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
        state.Children.Add(versions);
        var status = InputDialog.Text("");
        state.Children.Add(status);
        var progress = new ProgressBar { Height = 6, Maximum = 100, Margin = new Thickness(0, 8, 0, 0) };
        state.Children.Add(progress);
        var lastCheck = InputDialog.Text("", true);
        lastCheck.FontSize = 12;
        lastCheck.Margin = new Thickness(0, 6, 0, 10);
        state.Children.Add(lastCheck);
        var actions = new WrapPanel();
        state.Children.Add(actions);
        var check = Pill("检查更新");
        if (Application.Current?.TryFindResource("AccentButton") is Style accent) check.Style = accent;
        var download = Pill("下载更新");
        var install = Pill("立即安装");
        var notes = Pill("发布说明");
        foreach (var button in new[] { check, download, install, notes }) actions.Children.Add(button);
        check.Click += async (_, _) => await CheckAsync(true);
        download.Click += async (_, _) => await DownloadAsync();
        install.Click += (_, _) => Install();
        notes.Click += (_, _) =>
        {
            if (Available is { } release) Process.Start(new ProcessStartInfo(release.Page.AbsoluteUri) { UseShellExecute = true });
        };

        var options = new StackPanel();
        root.Children.Add(Card(options));
        var automatic = new CheckBox { Content = "自动检查更新", IsChecked = _preferences.AutomaticUpdates, Margin = new Thickness(0, 0, 0, 8) };
        var automaticDownloads = new CheckBox { Content = "发现新版本后自动下载", IsChecked = _preferences.AutomaticUpdateDownloads, Margin = new Thickness(0, 0, 0, 10) };
        options.Children.Add(automatic);
        options.Children.Add(automaticDownloads);
        ComboBox Choice(string label, (string Id, string Label)[] items, string selected)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var caption = InputDialog.Text(label);
            caption.Width = 90;
            caption.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(caption);
            // The first item stands for a value the list does not know.
            var box = new ComboBox { Width = 180, HorizontalAlignment = HorizontalAlignment.Left };
            foreach (var (id, text) in items) box.Items.Add(new ComboBoxItem { Content = text, Tag = id });
            box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag == selected) ?? box.Items[0];
            row.Children.Add(box);
            options.Children.Add(row);
            return box;
        }
        var frequency = Choice("检查频率", [("daily", "每天"), ("weekly", "每周"), ("startup", "每次启动")], _preferences.UpdateFrequency);
        var source = Choice("下载线路",
            [.. DownloadSources.Select(item => (item.Id, item.Label)), ("auto", "自动选择")], _preferences.UpdateSource);
        options.Children.Add(InputDialog.Text("加速线路由第三方镜像提供；下载的安装包都会校验 SHA-256。", true));

        void Save()
        {
            _preferences.AutomaticUpdates = automatic.IsChecked == true;
            _preferences.AutomaticUpdateDownloads = automaticDownloads.IsChecked == true;
            _preferences.UpdateFrequency = (string)((ComboBoxItem)frequency.SelectedItem).Tag;
            _preferences.UpdateSource = (string)((ComboBoxItem)source.SelectedItem).Tag;
            automaticDownloads.IsEnabled = frequency.IsEnabled = _preferences.AutomaticUpdates;
            if (!_preferences.TrySave()) status.Text = "暂时无法保存更新设置，请检查本机目录权限。";
        }
        foreach (var box in new[] { automatic, automaticDownloads })
        {
            box.Checked += (_, _) => Save();
            box.Unchecked += (_, _) => Save();
        }
        frequency.SelectionChanged += (_, _) => Save();
        source.SelectionChanged += (_, _) => Save();
        automaticDownloads.IsEnabled = frequency.IsEnabled = _preferences.AutomaticUpdates;

        void Refresh()
        {
            versions.Text = "当前版本 " + CurrentVersion +
                (_preferences.LastPublicVersion is { } latest ? " · 最新发布 " + latest : "");
            status.Text = Status;
            progress.Visibility = Progress is null ? Visibility.Collapsed : Visibility.Visible;
            progress.Value = Progress is { Total: > 0 } shown ? shown.Received * 100.0 / shown.Total : 0;
            lastCheck.Text = _preferences.LastSuccessfulUpdateCheck is { } last
                ? "上次检查：" + last.LocalDateTime.ToString("yyyy-MM-dd HH:mm") : "尚未检查过更新";
            check.IsEnabled = !Busy;
            download.Visibility = Available is not null && !CanInstall ? Visibility.Visible : Visibility.Collapsed;
            download.IsEnabled = !Busy;
            install.Visibility = CanInstall ? Visibility.Visible : Visibility.Collapsed;
            notes.Visibility = Available is not null ? Visibility.Visible : Visibility.Collapsed;
        }
        Changed += Refresh;
        owner.Closed += (_, _) => Changed -= Refresh;
        Refresh();
        return root;
    }
}
